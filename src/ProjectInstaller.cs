/*
 * Installer found by installation tools through RunInstaller; its designer part registers the
 * service to run as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Melralia.China.Client.U2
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
