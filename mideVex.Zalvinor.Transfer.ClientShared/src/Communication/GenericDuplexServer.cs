/*
 * Keeps a table of duplex clients keyed by a generated Guid, each mapped to the callback channel
 * taken from the current WCF call, and lets the host call one client or all of them. Clients enter
 * through RegisterClient, refresh their channel with KeepAlive and leave through UnregisterClient.
 * They are also dropped when their channel is no longer open, or, if ClientTimeOut is positive,
 * when a background thread finds no life sign within that time. Each change raises its event on a
 * thread-pool task, so handlers run after the call returns and in no set order. Dispose stops the
 * timer and closes every stored channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;

namespace mideVex.Zalvinor.Transfer.ClientShared.Communication
{
    /// <summary>
    /// Single instance mode makes one object serve every call, so the client tables are shared with
    /// the time-out thread and the event tasks, and each access takes a lock on them.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class GenericDuplexServer<T> : IDuplexServer, IDisposable
    {
        private Dictionary<Guid, T> clients = new Dictionary<Guid, T>();
        private TimeSpan clientTimeOut = TimeSpan.Zero;
        /// <summary>
        /// Time of each client's last register or keep-alive, filled only while the time-out thread
        /// runs; when both locks are needed, this one is always taken before clients.
        /// </summary>
        private Dictionary<Guid, DateTime> clientLifeSigns = new Dictionary<Guid, DateTime>();

        private ClientEventHandler ClientRegisteredHandler;
        private ClientEventHandler ClientUnregisteredHandler;
        private ClientEventHandler KeepAliveHandledHandler;

        public delegate void ClientEventHandler(Guid clientId);

        public event ClientEventHandler ClientRegistered {
            add { ClientRegisteredHandler += value; }
            remove { ClientRegisteredHandler -= value; }
        }

        public event ClientEventHandler ClientUnregistered {
            add { ClientUnregisteredHandler += value; }
            remove { ClientUnregisteredHandler -= value; }
        }

        public event ClientEventHandler KeepAliveHandled {
            add { KeepAliveHandledHandler += value; }
            remove { KeepAliveHandledHandler -= value; }
        }

        /// <summary>
        /// Zero turns the time-out off. Only a change across zero starts or stops the thread;
        /// changing one positive value to another is picked up when the thread next wakes. Negative
        /// values throw.
        /// </summary>
        public TimeSpan ClientTimeOut {
            get {
                return clientTimeOut;
            }
            set {
                if (value < TimeSpan.Zero)
                    throw new InvalidOperationException("Value must be TimeSpan.Zero or greater.");

                TimeSpan previousTimeOut = clientTimeOut;
                clientTimeOut = value;

                if (previousTimeOut == TimeSpan.Zero
                    && clientTimeOut > TimeSpan.Zero) {
                    // Hooking RefreshLifeSign to these events makes each register and keep-alive
                    // stamp the client's current time.
                    ClientRegistered += RefreshLifeSign;
                    KeepAliveHandled += RefreshLifeSign;
                    clientTimeOutThread = new Thread(ClientTimeOutRoutine);
                    clientTimeOutThread.Name = "ZALVINOR Transfer Windows Service - Client time out";
                    clientTimeOutThread.IsBackground = true;
                    clientTimeOutThread.Start();
                } else if (previousTimeOut > TimeSpan.Zero
                    && clientTimeOut == TimeSpan.Zero) {

                    ClientRegistered -= RefreshLifeSign;
                    KeepAliveHandled -= RefreshLifeSign;
                    clientTimeOutThread.Abort();
                }
            }
        }

        public int ClientCount {
            get { return clients.Count; }
        }

        public void Dispose()
        {
            // Setting ClientTimeOut to zero here stops the timer before the channels are closed;
            // the cast requires every stored value to be an IClientChannel.
            lock ( clients ) {

                ClientTimeOut = TimeSpan.Zero;

                foreach ( T value in clients.Values ) {
                    IClientChannel channel = (IClientChannel)value;
                    channel.Close();
                    channel.Dispose();
                }
            }
        }

        public Guid RegisterClient()
        {
            Guid id = GetNewID();
            // Only valid inside a service operation, where OperationContext.Current holds the
            // caller's callback channel.
            T value = OperationContext.Current.GetCallbackChannel<T>();

            lock ( clients ) {
                clients[id] = value;
            }

            // Raised on a task after the lock is left, so the id is returned without waiting for
            // handlers.
            Task.Run(() => {
                if (ClientRegisteredHandler != null)
                    ClientRegisteredHandler(id);
            });

            return id;
        }

        /// <summary>
        /// The event fires even when the id was not known.
        /// </summary>
        public void UnregisterClient(Guid id)
        {
            lock ( clients ) {
                if ( clients.ContainsKey(id) )
                    clients.Remove(id);
            }

            Task.Run(() => {
                if (ClientUnregisteredHandler != null)
                    ClientUnregisteredHandler(id);
            });
        }

        /// <summary>
        /// Swaps in the caller's current callback channel so later calls reach its latest
        /// connection. Unknown ids, such as ones already timed out, get false and raise no event.
        /// </summary>
        public bool KeepAlive(Guid id)
        {
            lock ( clients ) {
                if ( clients.ContainsKey( id ) ) {
                    T value = OperationContext.Current.GetCallbackChannel<T>();
                    clients[id] = value;

                    Task.Run(() => {
                        if (KeepAliveHandledHandler != null)
                            KeepAliveHandledHandler(id);
                    });

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Draws new Guids until one is not already in the table.
        /// </summary>
        private Guid GetNewID()
        {
            Guid newGuid;
            lock ( clients ) {
                do {
                    newGuid = Guid.NewGuid();
                } while ( clients.ContainsKey( newGuid ) );
            }
            return newGuid;
        }

        private Thread clientTimeOutThread;

        /// <summary>
        /// First gives every present client a fresh life sign, then loops until aborted. Each pass
        /// starts from a full ClientTimeOut sleep and shortens it to the nearest pending expiry:
        /// with a 60 second time-out and a client last seen 45 seconds ago, the next sleep is 15
        /// seconds. Expired clients are unregistered, clients without a life sign get one now, and
        /// life signs of clients no longer present are dropped. Abort ends the loop through the
        /// caught exception.
        /// </summary>
        private void ClientTimeOutRoutine()
        {
            try {

                lock (clientLifeSigns) {
                    lock (clients) {
                        foreach (Guid id in clients.Keys) {
                            clientLifeSigns[id] = DateTime.Now;
                        }
                    }
                }

                TimeSpan sleepTime = ClientTimeOut;

                while (true) {
                    Thread.Sleep(sleepTime);
                    sleepTime = ClientTimeOut;

                    lock (clientLifeSigns) {
                        HashSet<Guid> unknownLifeSigns = new HashSet<Guid>(clientLifeSigns.Keys);

                        lock (clients) {
                            List<Guid> expiredClients = new List<Guid>();

                            foreach (Guid cId in clients.Keys) {
                                if (clientLifeSigns.ContainsKey(cId)) {
                                    DateTime clientLifeSign = clientLifeSigns[cId];
                                    unknownLifeSigns.Remove(cId);
                                    TimeSpan timeSinceClientCalled = DateTime.Now - clientLifeSign;
                                    if (timeSinceClientCalled >= ClientTimeOut) {
                                        expiredClients.Add(cId);
                                        clientLifeSigns.Remove(cId);
                                    } else {
                                        TimeSpan untilTimeOut = ClientTimeOut - timeSinceClientCalled;
                                        if (untilTimeOut >= TimeSpan.Zero
                                            && untilTimeOut < sleepTime) {
                                            sleepTime = untilTimeOut;
                                        }
                                    }
                                } else {
                                    // Covers clients added while timing was off, or whose register
                                    // event task has not run yet.
                                    RefreshLifeSign(cId);
                                }
                            }

                            // Removed after the loop, because changing clients while enumerating
                            // its keys would throw.
                            foreach (Guid id in expiredClients) {
                                UnregisterClient(id);
                            }
                        }

                        foreach (Guid id in unknownLifeSigns) {
                            clientLifeSigns.Remove(id);
                        }
                    }
                }
            } catch (ThreadAbortException) {
            }
        }

        private void RefreshLifeSign(Guid clientId)
        {
            lock (clientLifeSigns) {
                clientLifeSigns[clientId] = DateTime.Now;
            }
        }

        /// <summary>
        /// The action runs while the lock is held. A client whose channel is not open, or that is
        /// not an IClientChannel at all, is unregistered instead of called.
        /// </summary>
        public void CallClient(Guid clientId, Action<T> action)
        {
            lock ( clients ) {
                if ( clients.ContainsKey(clientId)) {
                    T client = clients[clientId];
                    IClientChannel clientChannel = client as IClientChannel;
                    if ( clientChannel != null
                        && clientChannel.State == CommunicationState.Opened )
                        action(client);
                    else
                        UnregisterClient(clientId);
                }
            }
        }

        /// <summary>
        /// Clients with channels that are not open are gathered first and removed after the
        /// enumeration, since removing during it would throw.
        /// </summary>
        public void ForEachClient(Action<KeyValuePair<Guid, T>> action)
        {
            lock ( clients ) {
                    HashSet<Guid> itemsToRemove = new HashSet<Guid>();
                    foreach (KeyValuePair<Guid, T> client in clients) {
                        IClientChannel channel = client.Value as IClientChannel;

                        if (channel != null
                            && channel.State == CommunicationState.Opened) {
                            action(client);
                        } else {
                            itemsToRemove.Add(client.Key);
                        }
                    }

                    foreach (Guid id in itemsToRemove)
                    UnregisterClient(id);
                }
        }

        public bool IsClientKnown(Guid clientId)
        {
            lock ( clients ) {
                return clients.ContainsKey(clientId);
            }
        }
    }
}
