/*
 * Pairs a file's name with its full path; properties only.
 */
namespace BrariVo.Infrastructure.FileWatcher.WinService
{
    internal class FileModel
    {
        public string FileName { get; set; }

        public string FullPath { get; set; }
    }
}
