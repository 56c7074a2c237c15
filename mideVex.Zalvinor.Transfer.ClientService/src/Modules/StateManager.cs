/*
 * Holds the service's authentication and configuration, persists both to files and raises change
 * events. Authentication is serialized and passed through DpapiWrapper before it is written.
 * Configuration is written as serialized text, and only when authentication exists and validation
 * passes. The setters save first and then raise their events on a thread-pool task, so subscribers
 * such as the scheduler and the status updater run after the setter returns. Tenant permissions
 * live inside the configuration and are reset whenever authentication is cleared.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using mideVex.Zalvinor.Transfer.ClientService.Modules.Helpers;
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;
using mideVex.Zalvinor.Transfer.Shared;
using Util = mideVex.Zalvinor.Transfer.ClientShared.Util;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    internal class StateManager : IStatusManagerProvider<ZalvinorStatus>, IDisposable
    {
        private readonly SimpleStatusManager<ZalvinorStatus> statusManager;
        private Authentication authentication;
        private ConfigurationModel configuration;
        private readonly DpapiWrapper dpapiWrapper;

        public StateManager()
        {
            // The same wrapper, built from these bytes, protects the authentication file on save
            // and unprotects it on load.
            var entropy = Encoding.UTF8.GetBytes(
            @"
            Q: What did Eve hear from Alice and Bob?
            A: Hopefully nothing!
            ");
            dpapiWrapper = new DpapiWrapper(entropy);

            statusManager = new SimpleStatusManager<ZalvinorStatus>(GetType().Name);
            WindowsService.CentralStatusManager.AddStatusManager(StatusManager);

            // Authentication must be loaded before configuration, because LoadConfiguration reads
            // Authentication to decide whether to clear the tenant permissions.
            LoadAuthentication();
            LoadConfiguration();

            // Status is recomputed after each change event, and once now for the state just
            // loaded.
            ConfigurationChanged += UpdateStatus;
            AuthenticationChanged += UpdateStatus;
            UpdateStatus();
        }

        public event TenantPermissionsChangedDelegate TenantPermissionsChanged;
        public event Action AuthenticationChanged;
        public event Action ConfigurationChanged;

        public ConfigurationModel Configuration
        {
            get
            {
                return configuration;
            }
            // Private, so outside callers go through UpdateConfiguration, which validates first.
            // Saving happens synchronously. ConfigurationChanged is raised on a task, so the
            // caller is not held up by handlers such as the scheduler restart.
            private set
            {
                configuration = value;

                SaveConfiguration();

                // We don't want calling code kept waiting for compeletion of event callback code
                Task.Run(() => { if (ConfigurationChanged != null) ConfigurationChanged(); });
            }
        }

        public Authentication Authentication
        {
            get
            {
                return authentication;
            }
            set
            {
                // Clearing authentication also sets fresh tenant permissions through the property
                // below. That raises TenantPermissionsChanged and ConfigurationChanged when the
                // fresh object differs from the current permissions.
                if (value == null)
                {
                    TenantPermissions = new TenantPermissions();
                }

                authentication = value;

                // With a null value, SaveAuthentication deletes the authentication file instead of
                // writing it.
                SaveAuthentication();

                // We don't want calling code kept waiting for compeletion of event callback code
                Task.Run(() => { if (AuthenticationChanged != null) AuthenticationChanged(); });
            }
        }

        public TenantPermissions TenantPermissions
        {
            get
            {
                // Permissions are read from the current configuration, so this depends on a
                // configuration having been loaded.
                return Configuration.TenantPermissions;
            }
            set
            {
                var currentTenant = Configuration.TenantPermissions;
                // Assigning equal permissions does nothing, and no events fire. On a change, the
                // permissions inside the configuration are replaced and both events are raised on
                // one task, TenantPermissionsChanged first.
                if (!currentTenant.Equals(value))
                {
                    Configuration.TenantPermissions = value;

                    // We don't want calling code kept waiting for compeletion of event callback code
                    Task.Run(() =>
                    {
                        if (TenantPermissionsChanged != null)
                        {
                            TenantPermissionsChanged(TenantPermissions);
                        }
                        if (ConfigurationChanged != null)
                        {
                            ConfigurationChanged();
                        }
                    });
                }
            }
        }

        public IStatusManager<ZalvinorStatus> StatusManager
        {
            get { return statusManager; }
        }

        internal bool UpdateConfiguration(ConfigurationModel newConfiguration)
        {
            string validateError;
            // Only a configuration that passes Validate is assigned, and so saved and announced.
            // On failure the current configuration stays in place and the error is logged.
            if (newConfiguration.Validate(out validateError))
            {
                Configuration = newConfiguration;
                return true;
            }

            Log.ErrorLog.Error("Unable to update configuration." + "\n" + "Error: " + validateError);
            return false;
        }

        internal void LoadAuthentication()
        {
            try
            {
                Log.DebugLog.Info("LoadAuthentication");
                string authFilePath = Util.AuthenticationFilePath;
                if (File.Exists(authFilePath))
                {
                    Log.DebugLog.Info("LoadAuthentication from path: " + authFilePath);
                    var protectedBytes = File.ReadAllBytes(authFilePath);
                    // Unprotecting, deserializing and assigning happen in that order. Any failure
                    // is caught below and leaves authentication null, the same as a missing file.
                    var data = dpapiWrapper.UnprotectToString(protectedBytes);
                    var auth = Util.DataContractDeserialize<Authentication>(data);
                    authentication = auth;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(authFilePath))
                    {
                        Log.DebugLog.Info("LoadAuthentication failed. Path is null or empty.");
                    }
                    else
                    {
                        Log.DebugLog.Info("LoadAuthentication failed. Path doen not exist: '" + authFilePath + "'.");
                    }
                    authentication = null;
                }
            }
            catch (Exception exception)
            {
                Log.DebugLog.Info("LoadAuthentication Exception: " + exception.Message);
                Log.ErrorLog.Error("Authentication file exists, but loading failed.", exception);
                authentication = null;
            }
        }

        private void SaveAuthentication()
        {
            var authenticationFilePath = Util.AuthenticationFilePath;

            if (Authentication == null)
            {
                if (File.Exists(authenticationFilePath))
                {
                    File.Delete(authenticationFilePath);
                }
            }
            else
            {
                try
                {
                    Log.DebugLog.Info("Saving authentication.");
                    // Stamps the running assembly's version into the object before serializing, so
                    // the written file carries the version of the build that wrote it.
                    Authentication.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    var authenticationData = Util.DataContractSerialize(Authentication);
                    var protectedBytes = dpapiWrapper.ProtectString(authenticationData);
                    File.WriteAllBytes(authenticationFilePath, protectedBytes);
                }
                catch (Exception exception)
                {
                    Log.ErrorLog.Error("Saving authentication failed.", exception);
                }
            }
        }

        internal void LoadConfiguration()
        {
            // On a reload, when a configuration is already present, the in-memory tenant
            // permissions are captured so that they can be restored after the file is read. On the
            // first load the configuration is still null, so the values from the file are used.
            TenantPermissions currentTenantPermisions = null;
            if (configuration != null)
            {
                currentTenantPermisions = TenantPermissions;
            }

            var configurationFilePath = Util.ConfigurationFilePath;

            if (File.Exists(configurationFilePath))
            {
                try
                {
                    var configurationText = File.ReadAllText(configurationFilePath);
                    configuration = Util.DataContractDeserialize<ConfigurationModel>(configurationText);
                }
                catch (Exception exception)
                {
                    Log.ErrorLog.Error("Configuration file exists, but loading failed.", exception);
                    // An unreadable file falls back to default settings instead of failing
                    // construction.
                    configuration = new ConfigurationModel();
                }
            }
            else
            {
                configuration = new ConfigurationModel();
            }

            // Without authentication, the permissions are reset to an empty set, whatever the file
            // contained.
            if (Authentication == null)
            {
                Configuration.TenantPermissions = new TenantPermissions();
            }
            else if (currentTenantPermisions != null)
            {
                Configuration.TenantPermissions = currentTenantPermisions;
            }
        }

        private void SaveConfiguration()
        {
            var configurationFilePath = Util.ConfigurationFilePath;

            try
            {
                // Nothing is written while unauthenticated, so configuration changes made before
                // login stay in memory only.
                if (Authentication != null)
                {
                    Log.ErrorLog.Info("Saving configuration.");
                    string errorMessage;
                    if (Configuration.Validate(out errorMessage))
                    {
                        Configuration.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                        var configurationText = Util.DataContractSerialize(Configuration);
                        File.WriteAllText(configurationFilePath, configurationText);
                        // The start mode follows Activated: Automatic when activated, Manual
                        // otherwise. The service name used here must match the ServiceName set by
                        // the installer.
                        if (Configuration.Activated)
                        {

                            using (ServiceController sc = new ServiceController("ZalvinorTransferClientService"))
                            {
                                ServiceHelper.ChangeStartMode(sc, ServiceStartMode.Automatic);
                            }
                        }
                        else
                        {
                            using (ServiceController sc = new ServiceController("ZalvinorTransferClientService"))
                            {
                                ServiceHelper.ChangeStartMode(sc, ServiceStartMode.Manual);
                            }
                        }
                        
                    }
                    else
                    {
                        Log.ErrorLog.Error("Saving aborted. Configuration did not validate." + "Error: " + errorMessage);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.ErrorLog.Error("Saving configuration failed.", exception);
            }
        }

        private void UpdateStatus()
        {
            // The lock serializes status updates, because change events run on separate tasks and
            // may overlap.
            lock (statusManager)
            {
                string errorMessage;
                var isValidConfiguration = Configuration != null && Configuration.Validate(out errorMessage);
                // Normal requires both a valid configuration and stored authentication. Anything
                // else is reported as Error.
                if (isValidConfiguration && Authentication != null)
                {
                    statusManager.Status = ZalvinorStatus.Normal;
                }
                else
                {
                    statusManager.Status = ZalvinorStatus.Error;
                }
            }
        }

        public void Dispose()
        {
            // Both are saved on shutdown. The configuration save still applies its authentication
            // and validation checks.
            SaveAuthentication();
            SaveConfiguration();
        }
    }
}
