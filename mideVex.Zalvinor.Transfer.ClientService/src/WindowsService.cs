/*
 * Runs the transfer client as a Windows service that reports its start and stop state to the
 * Service Control Manager and shuts itself down when it has no work. OnStart calls StartProcedure,
 * which checks write access to four data directories and then builds the shared static components
 * in dependency order: status manager, StateManager, ExternalCommunicationManager, and
 * InternalCommunicationServer hosted through a WCF ServiceHost, then Scheduler. StopCheck is wired
 * to client, task, authentication and configuration events, and also runs once ten seconds after
 * startup. It stops the service when no client is connected and nothing needs to run. OnStop calls
 * StopProcedure, which disposes whatever was created.
 */
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientService.Modules;
using mideVex.Zalvinor.Transfer.ClientShared;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using mideVex.Zalvinor.Transfer.Shared;
using Util = mideVex.Zalvinor.Transfer.ClientShared.Util;

namespace mideVex.Zalvinor.Transfer.ClientService
{
    /// <summary>
    /// Mirrors the Win32 SERVICE_STATUS structure; sequential layout keeps the field order that the
    /// native SetServiceStatus call expects when the struct is marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    };

    /// <summary>
    /// Values match the Win32 service state constants, so they can be written straight into
    /// dwCurrentState.
    /// </summary>
    public enum ServiceState
    {
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    };

    public class WindowsService : ServiceBase
    {
        private IContainer components;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a status update failed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Replaced by serviceHostFaulted when the host faults, so readers must not cache the
        /// reference.
        /// </summary>
        private static ServiceHost serviceHost { get; set; }

        /// <summary>
        /// These static properties stay null until StartProcedure reaches them; an early return or
        /// exception leaves later ones null, which is why StopProcedure null-checks each one.
        /// </summary>
        internal static ZalvinorAggregatedStatusManager CentralStatusManager { get; private set; }
        internal static StateManager StateManager { get; private set; }
        internal static InternalCommunicationServer InternalCommunicationServer { get; private set; }
        internal static ExternalCommunicationManager ExternalCommunicationManager { get; private set; }
        internal static Scheduler Scheduler { get; private set; }

        public WindowsService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The service is reported as running once StartProcedure returns, including when startup
        /// failed and a Stop was queued on a background task.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            serviceStatus.dwWaitHint = 10000; // 10 seconds
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            StartProcedure();

            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void OnStop()
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 10000; // 10 seconds
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            StopProcedure();

            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Directory checks come first so that no component is created when the service cannot
        /// write its data, logs or downloads.
        /// </summary>
        public void StartProcedure()
        {
            Log.Initialize();

            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Log.ErrorLog.InfoFormat("Starting ZALVINOR Transfer service [version: {0}]", version);

            try
            {
                // All four directories are checked before acting, so every missing permission is
                // logged rather than only the first.
                bool noDirectoryWriteAccess = false;
                string writeAccessError;
                if (!Util.HasDirectoryWriteAccess(Util.ApplicationDataDirectoryPath, out writeAccessError))
                {
                    noDirectoryWriteAccess = true;
                    Log.ErrorLog.ErrorFormat("No write access to application data directory: {0}.\nError: {1}", Util.ApplicationDataDirectoryPath, writeAccessError);
                }
                if (!Util.HasDirectoryWriteAccess(Util.LogDirectoryPath, out writeAccessError))
                {
                    noDirectoryWriteAccess = true;
                    Log.ErrorLog.ErrorFormat("No write access to log directory: {0}\nError: {1}", Util.LogDirectoryPath, writeAccessError);
                }
                if (!Util.HasDirectoryWriteAccess(Util.DownloadMetaDataDirectoryPath, out writeAccessError))
                {
                    noDirectoryWriteAccess = true;
                    Log.ErrorLog.ErrorFormat("No write access to download meta data directory: {0}\nError: {1}", Util.DownloadMetaDataDirectoryPath, writeAccessError);
                }
                if (!Util.HasDirectoryWriteAccess(Util.DownloadDataDirectoryPath, out writeAccessError))
                {
                    noDirectoryWriteAccess = true;
                    Log.ErrorLog.ErrorFormat("No write access to download data directory: {0}\nError: {1}", Util.DownloadDataDirectoryPath, writeAccessError);
                }
                if (noDirectoryWriteAccess)
                {
                    Log.ErrorLog.Error("Some directories could not verify write access. Shutting down ZALVINOR Transfer.");

                    // Stop runs on a background task instead of inline, so the stop request is
                    // issued outside the OnStart call that is still in progress.
                    Task.Run(() =>
                    {
                        Stop();
                    });
                    return;
                }

                CentralStatusManager = new ZalvinorAggregatedStatusManager("Central Status Manager");

                // StateManager must exist before the external manager because its Authentication
                // is passed in on the next lines.
                StateManager = new StateManager();

                //verify that the backend service is online
                ExternalCommunicationManager = new ExternalCommunicationManager();
                ExternalCommunicationManager.SetAuthentication(StateManager.Authentication);
                // If this throws, the catch below logs a fatal error and stops the service.
                ExternalCommunicationManager.VerifyConnection();

                InternalCommunicationServer = new InternalCommunicationServer();

                // this sets the web interface to the permissions of the API key. It does not change the API key's permissions
                StateManager.TenantPermissionsChanged += new TenantPermissionsChangedDelegate(InternalCommunicationServer.OnTenantPermissionsChanged);
                ExternalCommunicationManager.VersionInformationUpdated += InternalCommunicationServer.OnVersionInformationUpdated;

                // This ServiceHost constructor hosts the single InternalCommunicationServer
                // instance, so every client connection shares its state.
                serviceHost = new ServiceHost(InternalCommunicationServer);
                serviceHost.Faulted += serviceHostFaulted;
                serviceHost.Open();
                InternalCommunicationServer.ClientTimeOut = TimeSpan.FromMinutes(1);
                
                Scheduler = new Scheduler();
                // One explicit call applies the current authentication and configuration right
                // away instead of waiting for the first change event.
                Scheduler.OnAuthenticationOrConfigurationChanged(); //update task based on configuration

                // Each of these events re-runs StopCheck, so the service exits as soon as the last
                // client leaves or the last running task ends.
                InternalCommunicationServer.ClientUnregistered += InternalCommunicationServer_ClientUnregistered;
                ExternalCommunicationManager.DownloadTaskEnded += StopCheck;
                ExternalCommunicationManager.UploadTaskEnded += StopCheck;
                StateManager.AuthenticationChanged += StopCheck;
                StateManager.ConfigurationChanged += StopCheck;

                /// we give our UI a few seconds to connect to us. If it doesn't connect, we shut down again and 
                /// save resources
                Task.Run(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                    // If a client has registered within the ten seconds, ClientCount is nonzero
                    // and the service keeps running.
                    StopCheck();
                });
                
            }
            catch (Exception e)
            {
                // Any exception during startup ends up here, so no component created later than
                // the failing step exists.
                Log.ErrorLog.Fatal("An unexpected exception was thrown during start of ZALVINOR Transfer service.", e);

                Task.Run(() =>
                {
                    Stop();
                });
            }

            Log.ErrorLog.Info("ZALVINOR Transfer started");
        }

        /// <summary>
        /// The client id is not needed; only the remaining client count matters.
        /// </summary>
        private void InternalCommunicationServer_ClientUnregistered(Guid clientId)
        {
            StopCheck();
        }

        /// <summary>
        /// Waits one minute on a background task, then builds a fresh host on the same server
        /// instance; the new host is subscribed to this handler too, so each later fault schedules
        /// another retry.
        /// </summary>
        private void serviceHostFaulted(object sender, EventArgs e)
        {
            Log.ErrorLog.Error(
                "Service host for internal communication faulted. Trying to restart it in one minute.");

            Task.Run(() =>
            {
                Thread.Sleep(TimeSpan.FromMinutes(1));

                try
                {
                    //restart service host
                    serviceHost = new ServiceHost(InternalCommunicationServer);
                    serviceHost.Faulted += serviceHostFaulted;
                    serviceHost.Open();
                }
                catch (Exception ex)
                {
                    Log.ErrorLog.Error("Second try for starting the service host for internal communication failed.", ex);
                }

            });
        }

        /// <summary>
        /// Disposes the scheduler, the state manager, then the communication server, and closes the
        /// host last; each step is skipped when startup never created that component.
        /// </summary>
        protected void StopProcedure()
        {
            Log.ErrorLog.Info("Stopping ZALVINOR Transfer service");

            if (Scheduler != null)
            {
                Scheduler.Dispose();
            }

            if (StateManager != null)
            {
                StateManager.Dispose();
            }

            if (InternalCommunicationServer != null)
            {
                InternalCommunicationServer.Dispose();
            }

            if (serviceHost != null)
            {
                // A faulted host can only be aborted; Close would throw.
                if (serviceHost.State == CommunicationState.Faulted)
                    serviceHost.Abort();
                else
                    serviceHost.Close();
            }

            Log.ErrorLog.Info("ZALVINOR Transfer stopped");
        }

        /// <summary>
        /// Stops only when no client is connected and either there is no authentication or the
        /// configuration is not activated and neither upload nor download runs. Example:
        /// ClientCount 0, authentication set, Activated false, UploadRunning true gives !(false ||
        /// true || false) = false, so the service stays up.
        /// </summary>
        public void StopCheck()
        {
            if (InternalCommunicationServer.ClientCount == 0)
            {
                if (StateManager.Authentication == null
                            || !(StateManager.Configuration.Activated || ExternalCommunicationManager.UploadRunning || ExternalCommunicationManager.DownloadRunning))
                {
                    Log.ErrorLog.Info("ZALVINOR Transfer service has detected that it has no pending tasks and no clients connected.");
                    Stop();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName identifies the service to the Service Control Manager and has to match the
        /// installed service name.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "ZalvinorTransferClientService";
        }
    }
}
