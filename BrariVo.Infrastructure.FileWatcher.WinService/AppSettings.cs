/*
 * Holds a user name and two integer identifiers as plain settings.
 */
namespace BrariVo.Infrastructure.FileWatcher.WinService
{
    internal class AppSettings
    {
        public string User { get; set; }

        public int ManufacturerID { get; set; }

        public int CompanyID { get; set; }
    }
}
