/*
 * Hosts the WCF duplex endpoint that local client applications use to talk to the service. A
 * client registers, then must take the configuration lock before it may authenticate, read or
 * write configuration, or check directory access, while upload and download requests are refused
 * as long as anyone holds the lock. Each path that changes the lock runs under a monitor on the
 * configurationLock object and calls UpdateStatus, which sets this module's own status manager.
 * Central status changes, tenant permission changes and version check results are pushed to all
 * registered clients, and a newly registered client receives all three at once.
 */
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Communication;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;
using mideVex.Zalvinor.Transfer.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Util = mideVex.Zalvinor.Transfer.ClientShared.Util;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    /// <summary>
    /// Single instance context makes one object serve every session, so the lock state and event
    /// handlers are shared by all clients and calls can arrive concurrently;
    /// IncludeExceptionDetailInFaults sends exception details back to callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class InternalCommunicationServer : GenericDuplexServer<IVAXTransferInternalClient>, IVAXTransferInternalServer, IDuplexServer, ClientShared.Communication.StatusManager.IStatusManagerProvider<ZalvinorStatus>
    {
        /// <summary>
        /// Holds the Id of the client that owns configuration rights, or null when free; the
        /// instance itself also serves as the monitor for every lock check.
        /// </summary>
        internal class ConfigurationLock
        {
            public Guid? Id { get; set; }
        }

        /// <summary>
        /// Registers this module's status manager with the central one, then subscribes to its own
        /// registration events and to central status changes, which are later forwarded to clients.
        /// </summary>
        public InternalCommunicationServer()
        {
            statusManager = new ClientShared.Communication.StatusManager.SimpleStatusManager<ZalvinorStatus>(this.GetType().Name);

            WindowsService.CentralStatusManager.AddStatusManager(statusManager);

            this.ClientRegistered += OnClientRegistered;
            this.ClientUnregistered += OnClientUnregistered;

            // Listen for updates from the status managers
            WindowsService.CentralStatusManager.StatusChanged += OnStatusChanged;
        }

        /// <summary>
        /// Lock-free subscription: reads the current delegate, builds a combined one and swaps it
        /// in with CompareExchange, retrying whenever another thread changed the field in between
        /// so no handler is lost.
        /// </summary>
        public event ClientEventHandler ConfigurationLockAcquired
        {
            add
            {
                ClientEventHandler publisher = this.configurationLockAcquired;

                ClientEventHandler comparand;
                do
                {
                    comparand = publisher;
                    ClientEventHandler newHandler = (ClientEventHandler)Delegate.Combine(comparand, value);
                    publisher = System.Threading.Interlocked.CompareExchange(ref this.configurationLockAcquired, newHandler, comparand);
                }
                while ((object)publisher != (object)comparand);
            }
            remove
            {
                ClientEventHandler publisher = this.configurationLockAcquired;

                ClientEventHandler comparand;
                do
                {
                    comparand = publisher;
                    ClientEventHandler newHandler = (ClientEventHandler)Delegate.Remove(comparand, value);
                    publisher = System.Threading.Interlocked.CompareExchange(ref this.configurationLockAcquired, newHandler, comparand);
                }
                while ((object)publisher != (object)comparand);
            }
        }

        /// <summary>
        /// Same compare-and-swap pattern as ConfigurationLockAcquired, over the released handler
        /// field.
        /// </summary>
        public event ClientEventHandler ConfigurationLockReleased
        {
            add
            {
                ClientEventHandler publisher = this.configurationLockReleased;

                ClientEventHandler comparand;
                do
                {
                    comparand = publisher;
                    ClientEventHandler newHandler = (ClientEventHandler)Delegate.Combine(comparand, value);
                    publisher = System.Threading.Interlocked.CompareExchange(ref this.configurationLockReleased, newHandler, comparand);
                }
                while ((object)publisher != (object)comparand);
            }
            remove
            {
                ClientEventHandler publisher = this.configurationLockReleased;

                ClientEventHandler comparand;
                do
                {
                    comparand = publisher;
                    ClientEventHandler newHandler = (ClientEventHandler)Delegate.Remove(comparand, value);
                    publisher = System.Threading.Interlocked.CompareExchange(ref this.configurationLockReleased, newHandler, comparand);
                }
                while ((object)publisher != (object)comparand);
            }
        }

        // From IDuplexServer
        public ClientShared.Communication.StatusManager.IStatusManager<ZalvinorStatus> StatusManager
        {
            get { return statusManager; }
        }

        // Provide method for client to check result of duplex authentication
        public bool IsAuthenticated()
        {
            // Returns false rather than throwing while the external communication manager has not
            // been created.
            return WindowsService.ExternalCommunicationManager != null && WindowsService.ExternalCommunicationManager.Authenticate();
        }

        // Provide method for client to acquire lock for modifying configuration
        public bool AcquireConfigurationLock(Guid clientId)
        {
            // Re-entrant per client: with Id null the caller gets the lock; a second call by the
            // holder returns true again but raises no event and no status update; any other client
            // gets false. An unknown clientId is refused before the lock state is looked at.
            lock (configurationLock)
            {
                // clientId is known
                if (!IsClientKnown(clientId)) return false;

                // No one has a lock, or it's our lock.
                if (configurationLock.Id != null && configurationLock.Id != clientId)
                {
                    return false;
                }

                // Handlers run on a thread-pool task, so they cannot block the calling client or
                // run inside this monitor; the delegate is copied to a local before the null
                // check.
                if (configurationLock.Id == null)
                {
                    // Assign lock to this client.
                    configurationLock.Id = clientId;

                    // Notify listeners, if any
                    Task.Run(() => { var handler = configurationLockAcquired; if (handler != null) handler(clientId); });

                    // Update the overall system status
                    UpdateStatus();
                }

                return true;
            }
        }

        // Provide method for client to release lock for modifying configuration
        public void ReleaseConfigurationLock(Guid clientId)
        {
            lock (configurationLock)
            {
                // A release by any client other than the holder, or when nobody holds the lock, is
                // silently ignored.
                if (configurationLock.Id == clientId)
                {
                    configurationLock.Id = null;

                    // Notify listeners, if any
                    Task.Run(() => { var handler = configurationLockReleased; if (handler != null) handler(clientId); });

                    // Update the overall system status
                    UpdateStatus();
                }
            }
        }

        // Provide method for client to perform authentication
        public bool Authenticate(Guid clientId, string agreementId, string userName, char[] password)
        {
            // Like GetConfiguration, SetConfiguration and VerifyDirectoryWriteAccess, this
            // requires the caller to hold the configuration lock; otherwise it throws a
            // FaultException wrapping InvalidOperationException so WCF returns a typed fault to
            // the client.
            lock (configurationLock)
            {
                // Require the configuration lock
                if (configurationLock.Id != clientId)
                {
                    InvalidOperationException lockException = new InvalidOperationException("Configuration lock has not been acquired by calling client.");
                    throw new FaultException<InvalidOperationException>(lockException);
                }

                // Stores the credentials first so the Authenticate call right after checks the new
                // ones.
                WindowsService.ExternalCommunicationManager.SetAuthentication(agreementId, userName, password);
                var result = WindowsService.ExternalCommunicationManager.Authenticate();
                return result;
            }
        }

        // Provide method for client to retrieve Configuration Data
        public ConfigurationModel GetConfiguration(Guid clientId)
        {
            lock(configurationLock)
            {
                if (configurationLock.Id != clientId)
                {
                    InvalidOperationException lockException = new InvalidOperationException("Configuration lock has not been acquired by calling client.");
                    throw new FaultException<InvalidOperationException>(lockException);
                }

                // Returns the state manager's configuration object itself; WCF serializes it for
                // the remote caller.
                return WindowsService.StateManager.Configuration;
            }
        }

        // Provide method for client to check whether we can write to a specified directory
        public ValidationMessage VerifyDirectoryWriteAccess(Guid clientId, string directoryPath)
        {
            lock (configurationLock)
            {
                if (configurationLock.Id != clientId)
                {
                    InvalidOperationException lockException = new InvalidOperationException("Configuration lock has not been acquired by calling client.");
                    throw new FaultException<InvalidOperationException>(lockException);
                }

                // Only InvalidOperationException from the access check is turned into a typed
                // fault; any other exception leaves as a general fault.
                try
                {
                    string message;
                    var valid = Util.HasDirectoryWriteAccess(directoryPath, out message);

                    return new ValidationMessage()
                    {
                        IsValid = valid,
                        Message = message
                    };
                }
                catch (InvalidOperationException invalidOperation)
                {
                    throw new FaultException<InvalidOperationException>(invalidOperation);
                }
            }
        }

        // Provide method for client to update Configuration Data
        public bool SetConfiguration(Guid clientId, ConfigurationModel newConfiguration)
        {
            lock (configurationLock)
            {
                if (configurationLock.Id != clientId)
                {
                    InvalidOperationException lockException = new InvalidOperationException("Configuration lock has not been acquired by calling client.");
                    throw new FaultException<InvalidOperationException>(lockException);
                }

                // Passes the state manager's success flag straight back to the client.
                var result = WindowsService.StateManager.UpdateConfiguration(newConfiguration);

                return result;
            }
        }

        // Provide method for client to initiate an upload now
        public bool UploadNow(Guid clientId)
        {
            lock (configurationLock)
            {
                // The opposite check to the configuration calls: the request is refused while any
                // client holds the lock, the caller included, so a transfer is not started during
                // configuration.
                if (configurationLock.Id != null)
                {
                    InvalidOperationException lockException = new InvalidOperationException("ZALVINOR Transfer is currently being configured.");
                    throw new FaultException<InvalidOperationException>(lockException);
                }

                var result = WindowsService.ExternalCommunicationManager.UploadNow();
                return result;
            }
        }

        // Provide method for client to initiate a download now
        public bool DownloadNow(Guid clientId)
        {
            lock (configurationLock)
            {
                if (configurationLock.Id != null)
                {
                    InvalidOperationException lockException = new InvalidOperationException("ZALVINOR Transfer is currently being configured.");
                    throw new FaultException<InvalidOperationException>(lockException);
                }

                var result = WindowsService.ExternalCommunicationManager.DownloadNow();
                return result;
            }
        }

        // Send current status and version info to newly connected clients
        private void OnClientRegistered(Guid clientId)
        {
            // Sends the new client the central status, the last version check result and the
            // tenant permissions in one CallClient callback, so it starts in step with clients
            // registered earlier.
            CallClient(clientId, (client) =>
            {
                client.UpdateStatus(WindowsService.CentralStatusManager.Status);
                client.UpdateVersionInfo(WindowsService.ExternalCommunicationManager.LastVersionCheckResult);

                TenantPermissions tenantPermissions = WindowsService.StateManager.TenantPermissions;
                client.SetTenantPermissions(tenantPermissions);
            });
        }

        // Release the configuration lock if the client holds it
        private void OnClientUnregistered(Guid clientId)
        {
            lock (configurationLock)
            {
                // Frees a lock left by a client that disconnects, so configuration is not blocked
                // for everyone else.
                if (configurationLock.Id != null && configurationLock.Id == clientId)
                {
                    configurationLock.Id = null;
                    UpdateStatus();
                }
            }
        }

        // Handle a change in the status manager
        internal void OnStatusChanged(ClientShared.Communication.StatusManager.IStatusManager<ZalvinorStatus> statusManager)
        {
            // Broadcasts the status of the manager that raised the change to every registered
            // client.
            Action<KeyValuePair<Guid, IVAXTransferInternalClient>> forOne = clientEntry =>
            {
                IVAXTransferInternalClient client = clientEntry.Value;
                client.UpdateStatus(statusManager.Status);
            };

            ForEachClient(forOne);
        }

        /// <summary>
        /// Pushes new tenant permissions to every registered client through ForEachClient.
        /// </summary>
        internal void OnTenantPermissionsChanged(TenantPermissions tenantPermissions)
        {
            Action<KeyValuePair<Guid, IVAXTransferInternalClient>> forOne = clientEntry =>
            {
                IVAXTransferInternalClient client = clientEntry.Value;
                client.SetTenantPermissions(tenantPermissions);
            };

            ForEachClient(forOne);
        }

        /// <summary>
        /// Pushes a new version check result to every connected client.
        /// </summary>
        internal void OnVersionInformationUpdated(VersionCheckResult versionCheckResult)
        {
            ForEachClient(clientEntry => clientEntry.Value.UpdateVersionInfo(versionCheckResult));
        }

        // Update my own status based on status of various subordinate components
        private void UpdateStatus()
        {
            // Callers often already hold configurationLock; C# lock is re-entrant for the same
            // thread, so the nested lock succeeds. The result is Configuring while any client
            // holds the lock and Unspecified otherwise, replacing the previous value.
            lock (statusManager)
            {
                ZalvinorStatus newStatus = ZalvinorStatus.Unspecified;

                lock (configurationLock)
                {
                    if (configurationLock.Id != null)
                    {
                        newStatus |= ZalvinorStatus.Configuring;
                    }
                }

                statusManager.Status = newStatus;
            }
        }

        /// <summary>
        /// Readonly because only its Id ever changes, which keeps the same object usable as the
        /// monitor.
        /// </summary>
        internal readonly ConfigurationLock configurationLock = new ConfigurationLock();

        private ClientShared.Communication.StatusManager.SimpleStatusManager<ZalvinorStatus> statusManager;

        /// <summary>
        /// Backing delegates for the two custom events; written only through the CompareExchange
        /// loops above and copied to a local before each invocation.
        /// </summary>
        private ClientEventHandler configurationLockAcquired;
        private ClientEventHandler configurationLockReleased;
    }
}
