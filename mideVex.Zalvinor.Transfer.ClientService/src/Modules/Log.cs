/*
 * Static access point for the service's log4net loggers: Initialize loads the configuration file,
 * and each property looks its logger up by name on every access.
 */
using log4net;
using log4net.Config;
using mideVex.Zalvinor.Transfer.ClientShared;
using System.IO;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    static class Log
    {
        static bool transactionLogging = false;

		public static void Initialize()
		{
            var configurationFile = new FileInfo(Util.LogConfigurationPath);
            // ConfigureAndWatch reloads the configuration whenever the file changes, so logging
            // can be adjusted without restarting the service.
            XmlConfigurator.ConfigureAndWatch(configurationFile);
		}

        // Quick access to different log implementations
        internal static ILog DebugLog
        {
            get { return log4net.LogManager.GetLogger("Debug"); }
        }
        internal static ILog ErrorLog
        {
            get { return log4net.LogManager.GetLogger("Error"); }
        }
        internal static ILog TransactionLog
        {
            get
            {
                // Until the state manager exists, transaction logging stays off and the Null
                // logger is returned; the setting is re-read on every access.
                var configurationActive = false;
                var stateManager = WindowsService.StateManager;
                if (stateManager != null)
                {
                    configurationActive = stateManager.Configuration.EnableTransactionLogging;
                }

                if (configurationActive)
                {
                    return log4net.LogManager.GetLogger("Transaction");
                }
                else
                {
                    return log4net.LogManager.GetLogger("Null");
                }
            }
        }
    }
}
