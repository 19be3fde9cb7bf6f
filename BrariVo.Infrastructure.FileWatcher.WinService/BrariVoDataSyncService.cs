/*
 * Windows service shell that hands its start and stop to a Service instance and writes that
 * instance's reported errors to the Windows event log as Error entries. The error handler is
 * attached before Start and detached after Stop or when Start throws.
 */
using BrariVo.Domain.Common;
using BrariVo.Domain.Shared;
using BrariVo.Infrastructure.FileService.FileWatcher;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.ServiceProcess;
using System.Timers;

namespace BrariVo.Infrastructure.FileWatcher.WinService
{
    public partial class BrariVoDataSyncService : ServiceBase
    {
        private readonly Service fileWatchService;

        public BrariVoDataSyncService()
        {
            InitializeComponent();
            fileWatchService = new Service();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                fileWatchService.OnLogError += FileWatcher_OnLogError;
                fileWatchService.Start();
            }
            catch (Exception)
            {
                // Detach so a failed start leaves no handler behind; rethrowing makes the start
                // fail instead of running half-started.
                fileWatchService.OnLogError -= FileWatcher_OnLogError;
                throw;
            }
        }

        protected override void OnStop()
        {
            fileWatchService.Stop();
            fileWatchService.OnLogError -= FileWatcher_OnLogError;
        }

        private void FileWatcher_OnLogError(object sender, LogEventErrorArgs args)
        {
            EventLog.WriteEntry(args.Message + ". Exception: " + args.Exception.ToJSON(), EventLogEntryType.Error);
        }
    }
}
