/*
 * Entry point: passes one Service to ServiceBase.Run, which blocks until the service control
 * manager stops it.
 */
using System.Configuration.Install;
using System.ServiceProcess;


namespace galbeRa {
    static class ServiceStarter {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new Service() };
            ServiceBase.Run(ServicesToRun);
        }
       
    }
}
