/*
 * Settings read by Start. Each SyncKeys key is formatted, with RootFolderPath, into the local
 * folder paths, and its value names the storage subfolder.
 */
using System.Collections.Generic;

namespace BrariVo.Infrastructure.FileService.FileWatcher
{
    public class FileWatcherSettings
    {
        public IDictionary<string,string> SyncKeys { get; set; }
        public string RootFolderPath { get; set; }
        public string ImagesFolderPathFormat { get; set; }
        public string FlipbooksFolderPathFormat { get; set; }
        public string ImportsFolderPathFormat { get; set; }
        public bool DeleteFileAfterSync { get; set; }

        public FileWatcherSettings()
        {
            // Files are deleted after upload unless this is turned off. With SyncKeys left empty,
            // Start watches nothing.
            DeleteFileAfterSync = true;
            SyncKeys = new Dictionary<string, string>();
        }
    }
}
