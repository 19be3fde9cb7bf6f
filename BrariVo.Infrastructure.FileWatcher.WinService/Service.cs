/*
 * Runs the data sync. Start builds folder settings under a root folder, posts the company ID and
 * secret key to a remote endpoint to fetch sync keys, and starts a blob-backed file watcher with
 * them. It then posts a status report and schedules a timer that posts again about every ten
 * minutes. Stop halts the watcher, clears the settings and timer under timerLock, and deletes the
 * whole root folder. Errors from the watcher and from that deletion are forwarded through
 * OnLogError.
 */
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using BrariVo.Domain.Common;
using BrariVo.Domain.Shared;
using BrariVo.Infrastructure.FileService.BlobStorage;
using BrariVo.Infrastructure.FileService.FileWatcher;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Timers;

namespace BrariVo.Infrastructure.FileWatcher.WinService
{
    public class Service
    {
        /// <summary>
        /// Path.Combine puts separators between the placeholders, giving {0}\{1}\imports on
        /// Windows; only the images format gets a trailing separator.
        /// </summary>
        private static readonly string importFolderPathFormat = Path.Combine("{0}", "{1}", "imports");
        private static readonly string imagesFolderPathFormat = Path.Combine("{0}", "{1}", "images") + Path.DirectorySeparatorChar;
        private static readonly string flipbooksFolderPathFormat = Path.Combine("{0}", "{1}", "flipbooks");
        private FileWatcherService<CloudBlockBlob, CloudBlobDirectory> fileWatcher;
        private string rootFolderPath;
        /// <summary>
        /// One-shot status timer, replaced after each report and disposed both by TimerElapsed and
        /// by Stop.
        /// </summary>
        Timer timer;
        /// <summary>
        /// Null before Start and after Stop; TimerElapsed reads it under timerLock to decide
        /// whether to reschedule.
        /// </summary>
        FileWatcherSettings appSettings;
        private readonly object timerLock = new object();

        private void ScheduleServiceStatusCheckTimer()
        {
            DateTime now = DateTime.Now;
            DateTime scheduledTime = DateTime.Now.AddMinutes(10);

            if (now > scheduledTime)
            {
                scheduledTime = scheduledTime.AddMinutes(10);
            }

            // Interval is the gap to scheduledTime: about 600000 ms for ten minutes, a little less
            // because DateTime.Now is read again.
            double tickTime = (scheduledTime - DateTime.Now).TotalMilliseconds;
            // Each schedule creates a new timer; with no SynchronizingObject, Elapsed runs on a
            // thread-pool thread.
            timer = new Timer(tickTime);
            timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            // Start the timer
            timer.Start();
        }

        /// <summary>
        /// Stopping and disposing the firing timer first makes each timer tick once, even though
        /// AutoReset keeps its default of true.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop(); // Just for safety
            timer.Dispose();
            try
            {
                SaveStatus();
            }
            finally
            {
                // A failed report still schedules the next one, unless the service has stopped.
                lock (timerLock)
                    if (appSettings != null) ScheduleServiceStatusCheckTimer();
            }
        }

        /// <summary>
        /// Posts the company ID, assembly version and sync-key values as JSON to the status
        /// endpoint and blocks until the request completes; the response status code is ignored.
        /// </summary>
        private void SaveStatus()
        {
            string currentVersion = typeof(Program).Assembly.FullName.Split(',')[1].Replace("Version=", "").Trim();
            using (HttpClient httpClient = new HttpClient())
            {
                // The base URL and endpoint paths come from appSettings in the config file; a
                // missing base URL key makes new Uri throw.
                httpClient.BaseAddress = new Uri(ConfigurationManager.AppSettings["DataSyncEndpointsBaseUrl"]);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Only the dictionary's values are sent, not its keys, and CompanyID goes as the
                // setting's string.
                var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    CompanyId = Properties.Settings.Default.CompanyID,
                    Version = currentVersion,
                    ManufacturersSyncKeys = appSettings.SyncKeys.Values.ToList(),
                }));
                using (var payload = new ByteArrayContent(content))
                {
                    payload.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // Wait blocks the calling thread, either Start's thread or a timer thread, and
                    // wraps failures in an AggregateException.
                    httpClient.PostAsync(ConfigurationManager.AppSettings["SaveStatusLogsEndpointUrl"], payload).Wait();
                }
            }
        }

        /// <summary>
        /// Settings and sync keys must exist before fileWatcher.Start, and appSettings must be
        /// non-null before the first timer so rescheduling continues. A failure fetching keys
        /// throws before the watcher starts; a failure in the first SaveStatus leaves the watcher
        /// running with no timer.
        /// </summary>
        public bool Start()
        {
            BlobStorageService blobService = new BlobStorageService(ConfigurationManager.ConnectionStrings["BlobStorageConnection"].ConnectionString);
            fileWatcher = new FileWatcherService<CloudBlockBlob, CloudBlobDirectory>(blobService);
            appSettings = new FileWatcherSettings();
            // Uses a fixed fallback path when the setting is null or empty.
            rootFolderPath = string.IsNullOrEmpty(Properties.Settings.Default.RootFolderPath) ? @"C:\DataSynq" : Properties.Settings.Default.RootFolderPath;
            // Strips one trailing separator so the formats, which add their own, yield single
            // separators: C:\Data\ becomes C:\Data.
            if (rootFolderPath.EndsWith(Path.DirectorySeparatorChar.ToString())) rootFolderPath = rootFolderPath.Substring(0, rootFolderPath.Length - 1);
            appSettings.RootFolderPath = rootFolderPath;
            appSettings.ImportsFolderPathFormat = importFolderPathFormat;
            appSettings.ImagesFolderPathFormat = imagesFolderPathFormat;
            appSettings.FlipbooksFolderPathFormat = flipbooksFolderPathFormat;

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri(ConfigurationManager.AppSettings["DataSyncEndpointsBaseUrl"]);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    companyId = Properties.Settings.Default.CompanyID,
                    secretKey = Properties.Settings.Default.ApiSecretKey,
                }));
                using (var payload = new ByteArrayContent(content))
                {
                    payload.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // Result blocks until the response arrives; a non-success status throws
                    // ArgumentException carrying the code, which fails the start.
                    var response = httpClient.PostAsync(ConfigurationManager.AppSettings["GetSyncKeysEndpointUrl"], payload).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is read as a JSON object of string to string.
                        appSettings.SyncKeys = Helpers.DeserializeFromJson<Dictionary<string, string>>(response.Content.ReadAsStringAsync().Result);
                    }
                    else
                        throw new ArgumentException($"Failure getting synchronization keys for current company. Remote service returned {response.StatusCode} code.");
                }
            }
            // Refuses to start the watcher with zero keys.
            if (appSettings.SyncKeys.Count == 0) throw new ArgumentException("Not found synchronization keys for current company");
            // Subscribed before Start so errors raised while the watcher starts are forwarded.
            fileWatcher.OnLogError += FileWatcher_OnLogError;
            fileWatcher.Start(appSettings);
            // The first status report goes out at once; later ones come from the timer.
            SaveStatus();
            ScheduleServiceStatusCheckTimer();
            return true;
        }

        /// <summary>
        /// Needs a completed Start, since fileWatcher and timer are used without null checks.
        /// Clearing appSettings inside the lock stops a TimerElapsed that is still in SaveStatus
        /// from scheduling a new timer after this one is disposed.
        /// </summary>
        public bool Stop()
        {
            fileWatcher.Stop();
            fileWatcher.OnLogError -= FileWatcher_OnLogError;
            fileWatcher = null;
            lock (timerLock)
            {
                appSettings = null;
                timer.Stop();
                timer.Dispose();
            }

            // Delete(true) removes the root folder with all its files and subfolders; failures
            // such as a locked file are reported through OnLogError, not thrown.
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(rootFolderPath ?? "");

            try
            {
                di.Delete(true);
            }
            catch(Exception ex)
            {
                RaiseOnLogErrorEvent(new LogEventErrorArgs("Error deleting directory " + rootFolderPath, ex, null));
            }
            return true;
        }

        /// <summary>
        /// Opens the config of this executable by joining the base directory and the domain's
        /// friendly name, then encrypts connectionStrings with the DPAPI provider and saves it to
        /// disk; an already protected section is left alone.
        /// </summary>
        private static void EncryptConnectionString()
        {
            // Use EXE file name to open the configuration file
            // and get reference to the ConnectionStringsSection.
            System.Configuration.Configuration config =
              ConfigurationManager.OpenExeConfiguration(
                AppDomain.CurrentDomain.BaseDirectory +
                AppDomain.CurrentDomain.FriendlyName);

            ConnectionStringsSection cs =
              config.GetSection("connectionStrings")
              as ConnectionStringsSection;

            // Check whether the section is protected.
            // If not, protect and save it.
            if (!cs.SectionInformation.IsProtected)
            {
                cs.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                // Saving the configuration file encrypts
                // the ConnectionStringsSection.
                config.Save();
            }
        }

        /// <summary>
        /// Unprotects the section only in the in-memory Configuration; DPAPI ties decryption to the
        /// machine or user that encrypted it.
        /// </summary>
        private static void DecryptConnectionString()
        {
            // Use EXE file name to open the configuration file
            // and get reference to the ConnectionStringsSection.
            System.Configuration.Configuration config =
              ConfigurationManager.OpenExeConfiguration(
                AppDomain.CurrentDomain.BaseDirectory +
                AppDomain.CurrentDomain.FriendlyName);

            ConnectionStringsSection cs =
              config.GetSection("connectionStrings")
              as ConnectionStringsSection;

            // Check whether the section is protected.
            // If so, unprotect it.
            if (cs.SectionInformation.IsProtected)
            {
                // Unprotecting section.
                cs.SectionInformation.UnprotectSection();
                // The configuration is not saved, so the
                // encrypted file stays as it is.
            }
        }

        /// <summary>
        /// Watcher errors and root-folder deletion failures both arrive here with this Service as
        /// sender.
        /// </summary>
        public event EventHandler<LogEventErrorArgs> OnLogError;

        /// <summary>
        /// Re-raises watcher errors with this Service, not the watcher, as sender.
        /// </summary>
        private void FileWatcher_OnLogError(object sender, LogEventErrorArgs args)
        {
            OnLogError?.Invoke(this, args);
        }

        private void RaiseOnLogErrorEvent(LogEventErrorArgs args)
        {
            OnLogError?.Invoke(this, args);
        }
    }

    /// <summary>
    /// Typed form of the status fields: integer company ID, sync-key list and version string.
    /// </summary>
    public class StatusModel
    {
        public int CompanyId { get; set; }

        public List<string> ManufacturersSyncKeys { get; set; }

        public string Version { get; set; }
    }
}
