/*
 * Registers the executable as a Windows service that starts automatically under the LocalSystem
 * account.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using AvSrvEngine;

namespace UpdaterSvc
{
    /// <summary>
    /// Installer tooling only runs installer classes that carry this attribute set to true.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class WinServiceInstaller : Installer
    {
        public WinServiceInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            
            var serviceInstaller = new ServiceInstaller();
            // Builds the service name as the fixed prefix, a space, then the engine's display
            // name, so "X" becomes "AvUpdSrv X".
            serviceInstaller.ServiceName = string.Format("{0} {1}","AvUpdSrv",Engine.DisplayName);
            serviceInstaller.DisplayName = Engine.DisplayName;
            serviceInstaller.Description = "Antivirus Update Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
