/*
 * The GUI's side of the duplex contract with the service. Connect opens a channel to the
 * service's internal endpoint (the client endpoint for IVAXTransferInternalServer in App.config)
 * and registers; the service then calls back through IVAXTransferInternalClient. Setting
 * KeepAliveTimeOut starts a timer that calls KeepAlive and registers again when the service no
 * longer knows this client. It uses no WPF type.
 */
using mideVex.Zalvinor.Transfer.ClientGUI.Util;
using mideVex.Zalvinor.Transfer.ClientShared.Communication;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using mideVex.Zalvinor.Transfer.Shared;
using System;
using System.ServiceModel;
using System.Threading;

namespace mideVex.Zalvinor.Transfer.ClientGUI
{
    /// <summary>
    /// The callback target is dispatched with concurrent calls allowed and without the UI
    /// synchronization context, so UpdateStatus and the other callbacks run on WCF threads and do
    /// not have to wait for the UI thread, even while that thread is blocked inside a proxy call.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class InternalCommunicationClient : IVAXTransferInternalClient, IDisposable
    {
        /// <summary>
        /// Makes Connect and the unregister-and-close step of Dispose run one at a time, so a
        /// timer-driven reconnect and a disposal never replace or abort channelFactory while the
        /// other is using it.
        /// </summary>
        private readonly object connectionLock = new object();
        private DuplexChannelFactory<IVAXTransferInternalServer> channelFactory;
        private Timer keepAliveTimer;
        private TimeSpan keepAliveTimeOut;

        public InternalCommunicationClient()
        {
            // The status stays Working until the service sends its first UpdateStatus or a failed
            // Connect sets Error.
            StatusManager = new SimpleStatusManager<ZalvinorStatus>(GetType().Name, ZalvinorStatus.Working);
        }

        public event UpgradeRequiredDelegate UpgradeRequired;

        public SimpleStatusManager<ZalvinorStatus> StatusManager { get; private set; }

        public IVAXTransferInternalServer Proxy { get; private set; }

        public Guid? ClientId { get; private set; }

        public bool IsConnected { get; private set; }

        public TenantPermissions TenantPermissions { get; private set; }

        /// <summary>
        /// The interval of the KeepAlive calls; setting it (re)starts the timer.
        /// </summary>
        public TimeSpan KeepAliveTimeOut
        {
            get { return keepAliveTimeOut; }
            set
            {
                keepAliveTimeOut = value;
                if (keepAliveTimer == null)
                {
                    // The first tick comes after one interval and then one comes every interval on
                    // a thread-pool thread. With TimeSpan.Zero the timer fires once at once,
                    // because a zero period does not repeat.
                    keepAliveTimer = new Timer(state => KeepAlive(), null, value, value);
                }
                else
                {
                    // A later assignment reschedules the existing timer instead of creating a
                    // second one.
                    keepAliveTimer.Change(value, value);
                }
            }
        }

        /// <summary>
        /// Opens the channel and registers. A service that can't be reached leaves IsConnected false
        /// and the status at Error.
        /// </summary>
        public void Connect()
        {
            lock (connectionLock)
            {
                // Aborting the previous factory first means a reconnect starts from a fresh
                // channel, and IsConnected stays false until registration succeeds.
                CloseChannel();
                try
                {
                    // The InstanceContext wrapping this object makes it the receiver of the
                    // service's callbacks. "*" takes the contract's client endpoint from the
                    // configuration.
                    channelFactory = new DuplexChannelFactory<IVAXTransferInternalServer>(new InstanceContext(this), "*");
                    Proxy = channelFactory.CreateChannel();
                    // The id returned here is passed to every later call on the proxy, such as
                    // KeepAlive, UploadNow and GetConfiguration.
                    ClientId = Proxy.RegisterClient();
                    IsConnected = true;
                }
                catch (Exception)
                {
                    // A failure while creating the channel or while registering ends here. Because
                    // IsConnected is false, the next KeepAlive tick tries Connect again.
                    IsConnected = false;
                    StatusManager.Status = ZalvinorStatus.Error;
                }
            }
        }

        /// <summary>
        /// A reconnect happens if the client is not connected, if the service answers false (it no
        /// longer knows this ClientId), or if the call throws because the channel faulted or the
        /// service is gone. Overlapping ticks are serialized by the lock in Connect.
        /// </summary>
        private void KeepAlive()
        {
            try
            {
                if (!IsConnected || !Proxy.KeepAlive(ClientId.Value))
                {
                    Connect();
                }
            }
            catch (Exception)
            {
                Connect();
            }
        }

        private void CloseChannel()
        {
            IsConnected = false;
            if (channelFactory != null)
            {
                // Abort does not wait on the service, so it also works when the channel is faulted
                // or the service cannot be reached.
                channelFactory.Abort();
                channelFactory = null;
            }
        }

        #region IVAXTransferInternalClient

        public void UpdateStatus(ZalvinorStatus status)
        {
            StatusManager.Status = status;
        }

        public void UpdateVersionInfo(VersionCheckResult versionCheckResult)
        {
            // Only UpgradeRequired raises the event. UpgradeAvailable, None and a null result are
            // ignored.
            if (versionCheckResult != null && versionCheckResult.RequiredAction == VersionCheckRequiredAction.UpgradeRequired && UpgradeRequired != null)
            {
                UpgradeRequired(versionCheckResult.NewestVersion);
            }
        }

        public void ServiceInitiatedShutdown()
        {
            // Marking the client disconnected makes the next KeepAlive tick try Connect. That
            // attempt leaves the status at Error until the service can be reached again.
            IsConnected = false;
            StatusManager.Status = ZalvinorStatus.Error;
        }

        public void SetTenantPermissions(TenantPermissions tenantPermissions)
        {
            TenantPermissions = tenantPermissions;
        }

        #endregion

        public void Dispose()
        {
            // The timer is stopped first so that no further tick starts a Connect while the client
            // is being torn down.
            if (keepAliveTimer != null)
            {
                keepAliveTimer.Dispose();
                keepAliveTimer = null;
            }

            lock (connectionLock)
            {
                try
                {
                    // The client unregisters only when it is registered. Any error is swallowed
                    // because the service may already be gone, and CloseChannel aborts the factory
                    // in every case.
                    if (IsConnected)
                    {
                        Proxy.UnregisterClient(ClientId.Value);
                        channelFactory.Close();
                    }
                }
                catch (Exception)
                {
                }

                CloseChannel();
            }
        }
    }
}
