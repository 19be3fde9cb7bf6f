using System.ServiceProcess;

namespace BrariVo.Infrastructure.FileWatcher.WinService
{
    static class Program
    {
        /// <summary>
        /// Main entry point for the Windows Service.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new BrariVoDataSyncService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
