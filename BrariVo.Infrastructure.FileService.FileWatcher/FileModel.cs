/*
 * A queued file: its bare file name, used as the upload name, and its full local path.
 */
namespace BrariVo.Infrastructure.FileService.FileWatcher
{
    public class FileModel
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
    }
}
