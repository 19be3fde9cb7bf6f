/*
 * RunInstaller(true) lets installation tools find this; InitializeComponent adds the process and
 * service installers.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace BrariVo.Infrastructure.FileWatcher.WinService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
