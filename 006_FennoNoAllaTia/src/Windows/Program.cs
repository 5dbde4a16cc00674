/*
 * Configures log4net from the application's config file, then runs Service as a Windows service.
 */
using System.ServiceProcess;

namespace FennoNo.AllaTia.Windows
{
    static class Program
    {
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            ServiceBase.Run(new Service());
        }
    }
}
