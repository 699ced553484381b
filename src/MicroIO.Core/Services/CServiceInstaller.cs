/*
 * Registers the derived service with the installer, running as LocalSystem and set to start
 * automatically, under the names the derived class supplies.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace MicroIO.Core.Services
{
    /// <summary>
    /// Installs the service under ServiceName, run as LocalSystem and started automatically.
    /// </summary>
    public abstract class CServiceInstaller : Installer
    {
        protected CServiceInstaller()
        {
            // ServiceName and ServiceDisplayName are read in this base constructor, so overrides
            // must not depend on state the derived constructor sets.
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = ServiceName,
                DisplayName = ServiceDisplayName,
                StartType = ServiceStartMode.Automatic
            });
        }

        public abstract string ServiceName { get; }

        public abstract string ServiceDisplayName { get; }
    }
}
