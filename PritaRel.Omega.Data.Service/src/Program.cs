/*
 * Configures log4net from the application config file, then hands the process to the service
 * manager to run a single Service.
 */
using System.ServiceProcess;

namespace PritaRel.Omega.Data.Service
{
    static class Program
    {
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            ServiceBase.Run(new ServiceBase[] { new Service() });
        }
    }
}
