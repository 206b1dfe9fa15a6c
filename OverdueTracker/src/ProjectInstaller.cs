/*
 * Installer that installation tools find through RunInstaller(true); its designer part registers
 * the service to run under the LocalSystem account.
 */
#pragma warning disable 1591
using System.ComponentModel;
using System.Configuration.Install;

namespace OverdueTracker
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
#pragma warning restore 1591
