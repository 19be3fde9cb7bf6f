/*
 * Drives the Windows service class with its App.config settings against a data-sync API process
 * started by scripts/services.sh, whose status reports are written to .run/datasync-status.jsonl.
 * The tests check that Start fetches the sync keys, creates each key's folders and posts a status
 * report, that Stop removes the root folder, that the report timer is replaced even when a report
 * fails, and which errors stop a start. TearDown stops any service that a test left running.
 */
using BrariVo.Infrastructure.FileWatcher.WinService;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Timer = System.Timers.Timer;
using WinServiceSettings = BrariVo.Infrastructure.FileWatcher.WinService.Properties.Settings;

namespace BrariVo.Tests
{
    /// <summary>
    /// The service with its App.config values, against the stand-in data-sync API and its
    /// stubs/datasync-companies.json (company 1: acme and globex; company 2: no keys).
    /// </summary>
    [TestFixture]
    public class ServiceTests
    {
        /// <summary>
        /// The file holds one JSON object per line, and the tests read the last line as the latest
        /// report.
        /// </summary>
        private static readonly string statusFile = Path.Combine(TestContext.CurrentContext.WorkDirectory, ".run", "datasync-status.jsonl");
        /// <summary>
        /// This is assigned only after Start returns true, so TearDown stops only services that
        /// actually started.
        /// </summary>
        private Service service;

        /// <summary>
        /// Under the test runner the settings provider reads the runner's own config, not App.config:
        /// the service's values are copied in from App.config's applicationSettings.
        /// </summary>
        [OneTimeSetUp]
        public void LoadServiceSettings()
        {
            // Each value is written through the settings indexer, as the raw XML text App.config
            // holds for it.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/" + typeof(WinServiceSettings).FullName);
            foreach (SettingElement setting in section.Settings)
                WinServiceSettings.Default[setting.Name] = setting.Value.ValueXml.InnerText;
        }

        [TearDown]
        public void TearDown()
        {
            if (service != null)
                service.Stop();
            service = null;
        }

        private static ArgumentException StartRefused(string companyId, string secretKey)
        {
            WinServiceSettings settings = WinServiceSettings.Default;
            // The configured pair is saved first and restored in finally, so later tests see the
            // App.config values even if Assert.Throws fails.
            string configuredCompanyId = settings.CompanyID, configuredSecretKey = settings.ApiSecretKey;
            settings["CompanyID"] = companyId;
            settings["ApiSecretKey"] = secretKey;
            try
            {
                // Start throws the ArgumentException synchronously, before any watcher begins.
                return Assert.Throws<ArgumentException>(() => new Service().Start());
            }
            finally
            {
                settings["CompanyID"] = configuredCompanyId;
                settings["ApiSecretKey"] = configuredSecretKey;
            }
        }

        private void StartService()
        {
            var started = new Service();
            Assert.IsTrue(started.Start());
            service = started;
        }

        [Test]
        public void StartFetchesTheKeysCreatesTheFoldersAndPostsItsStatus()
        {
            StartService();

            string root = WinServiceSettings.Default.RootFolderPath;
            // Company 1 owns both "acme" and "globex", so each gets all three kind folders.
            foreach (string folder in new[] { "acme", "globex" })
                foreach (string kind in new[] { "imports", "images", "flipbooks" })
                    Assert.IsTrue(Directory.Exists(Path.Combine(root, folder, kind)), folder + "/" + kind);

            JObject status = JObject.Parse(File.ReadLines(statusFile).Last());
            Assert.AreEqual("1", (string)status["CompanyId"]);
            // The reported version is the service assembly's version.
            Assert.AreEqual(typeof(Service).Assembly.GetName().Version.ToString(), (string)status["Version"]);
            // The report carries the sync keys themselves, not the folder names they map from.
            CollectionAssert.AreEquivalent(new[] { "synckey-acme", "synckey-globex" }, status["ManufacturersSyncKeys"].ToObject<string[]>());
        }

        [Test]
        public void StopDeletesTheRootFolder()
        {
            StartService();
            service.Stop();
            service = null;

            Assert.IsFalse(Directory.Exists(WinServiceSettings.Default.RootFolderPath));
        }

        [Test]
        public void AStatusReportThatFailsStillSchedulesTheNextOne()
        {
            StartService();
            // The private field name "timer" is read through reflection, so renaming the field
            // breaks this test.
            FieldInfo timerField = typeof(Service).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);
            var first = (Timer)timerField.GetValue(service);
            string workDirectory = TestContext.CurrentContext.WorkDirectory;
            // The API's process id comes from its pid file; killing the process makes the next
            // status report fail.
            Process api = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(workDirectory, ".run", "datasync-api.pid"))));
            api.Kill();
            api.WaitForExit();
            try
            {
                // An interval of 1 ms makes the current timer fire almost at once.
                first.Interval = 1;
                // The test waits until the service has put a new Timer into the field.
                TestEnvironment.WaitFor(() => timerField.GetValue(service) != first);

                var next = (Timer)timerField.GetValue(service);
                Assert.AreNotSame(first, next);
                Assert.IsTrue(next.Enabled);
            }
            finally
            {
                // The API is restarted in finally, so later tests still have it even if an assert
                // failed.
                Process.Start(new ProcessStartInfo("bash", "scripts/services.sh start") { WorkingDirectory = workDirectory, UseShellExecute = false }).WaitForExit();
            }
        }

        [Test]
        public void ErrorsAreLoggedUnderTheSourceTheInstallerRegisters()
        {
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            // The event log source must equal the service name that the installer registers.
            Assert.AreEqual(installer.ServiceName, new BrariVoDataSyncService().EventLog.Source);
        }

        [Test]
        public void AStartIsStoppedByARefusedKeyOrAnEmptyKeyMap()
        {
            // A wrong secret is refused with a message containing "Unauthorized", while company 2,
            // which has an empty key map, gets the exact "not found" message.
            StringAssert.Contains("Unauthorized", StartRefused("1", "wrong-secret").Message);
            Assert.AreEqual("Not found synchronization keys for current company", StartRefused("2", "no-keys-secret").Message);
        }
    }
}
