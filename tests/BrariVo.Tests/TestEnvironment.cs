using BrariVo.Infrastructure.FileService.BlobStorage;
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace BrariVo.Tests
{
    /// <summary>
    /// What the tests share: the service's own connection string (Azurite on this machine),
    /// fresh names, throw-away folders and a wait for what the watchers do on their own threads.
    /// </summary>
    internal static class TestEnvironment
    {
        public static BlobStorageService NewBlobService()
        {
            return new BlobStorageService(ConfigurationManager.ConnectionStrings["BlobStorageConnection"].ConnectionString);
        }

        public static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), NewName("brarivo-tests-"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }

            return true;
        }

        /// <summary>Writes a file outside the watched folders, then moves it in whole.</summary>
        public static void DropFile(string folder, string fileName, string content = "data")
        {
            string staged = Path.Combine(Path.GetTempPath(), NewName("staged-"));
            File.WriteAllText(staged, content);
            File.Move(staged, Path.Combine(folder, fileName));
        }
    }
}
