/*
 * Entry point that hands one WindowsService instance to the service control manager.
 * ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace mideVex.Zalvinor.Transfer.ClientService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] 
            { 
                new WindowsService()
            };

            ServiceBase.Run(servicesToRun);
        }
    }
}
