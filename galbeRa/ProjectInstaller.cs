/*
 * Installs the executable as an automatically starting Windows service under the LocalSystem
 * account, named and described from configuration constants. It starts the service after
 * installation and stops it before uninstall. Both installers are added to Installers so the
 * install framework runs the account and service registration together.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using _mivivia_BusinessServiceLibrary;



namespace galbeRa {
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;


        public ProjectInstaller() {
            process = new ServiceProcessInstaller();
            process.Account = ServiceAccount.LocalSystem;            
            service = new ServiceInstaller();
            // The same constant is the event source name that Service.GetEventLog registers.
            service.ServiceName = ConfigurationEntries.cnServiceName;
            service.DisplayName = ConfigurationEntries.cnServiceName;
            service.Description = ConfigurationEntries.cnServiceDescription;
            service.StartType = ServiceStartMode.Automatic;
            Installers.Add(process);
            Installers.Add(service);
        }


        protected override void OnAfterInstall(IDictionary savedState) {
            base.OnAfterInstall(savedState);
            // Start only sends the request and returns; failures inside OnStart are handled and
            // logged by the service itself.
            ServiceController sc = new ServiceController(service.ServiceName);
            sc.Start();    
        }


        /// <summary>
        /// A running service is stopped before the base uninstall removes its registration, while
        /// the name can still be resolved; Stop on a stopped service would throw.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState) {
            ServiceController sc = new ServiceController(service.ServiceName);
            if (sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
            base.OnBeforeUninstall(savedState);
        }
    }
}
