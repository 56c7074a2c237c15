/*
 * Installer found by installation tools through RunInstaller. Its constructor applies the service
 * account and the service names.
 */
using System.Configuration.Install;

namespace mideVex.Zalvinor.Transfer.ClientService
{
    using System.ComponentModel;

    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
