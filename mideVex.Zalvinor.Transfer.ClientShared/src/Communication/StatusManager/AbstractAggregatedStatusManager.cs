/*
 * Combines the status of named child managers into one status. Each added child's StatusChanged is
 * routed to OnAggregatedStatusChanged, which, under the lock that guards the child table, asks the
 * subclass's CalculateStatus for a value. The Status setter raises StatusChanged on a task only
 * when that value differs from the current one. Subclasses build CalculateStatus from All and Any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager {
    public abstract class AbstractAggregatedStatusManager<T> : IStatusManager<T> {
        public AbstractAggregatedStatusManager(string name)
        {
            this.name = name;
            // Holds the default of T until the first child is added.
            status = default(T);
        }

        private string name;

        public event StatusChangedEventHandler<T> StatusChanged;

        public string Name {
            get { return name; }
        }

        private T status;

        public T Status {
            get { return status; }
            private set
            {
                if ( !status.Equals(value)) {
                    status = value;
                    // Handlers run on a thread-pool task, not on the thread that set the status.
                    Task.Run(() => {
                        if (StatusChanged != null)
                            StatusChanged(this);
                    });
                }
            }
        }

        protected abstract T CalculateStatus();

        /// <summary>
        /// With no children this returns true for any value, as Enumerable.All does on an empty
        /// set.
        /// </summary>
        public bool All(T status)
        {
            lock ( statusManagers ) {
                return statusManagers.Values.All( x => x.Status.Equals(status));
            }
        }
        
        public bool Any(T status)
        {
            lock ( statusManagers ) {
                return statusManagers.Values.Any( x => x.Status.Equals(status));
            }
        }

        /// <summary>
        /// Keyed by child Name; adding a second child with the same name throws from
        /// Dictionary.Add.
        /// </summary>
        private Dictionary<string, IStatusManager<T>> statusManagers = new Dictionary<string, IStatusManager<T>>();

        public void AddStatusManager(IStatusManager<T> statusManager)
        {
            lock ( statusManagers ) {
                statusManager.StatusChanged += OnAggregatedStatusChanged;
                statusManagers.Add(statusManager.Name, statusManager);
                // Recomputes at once so the new child counts without waiting for its next change.
                OnAggregatedStatusChanged(statusManager);
            }
        }

        public void RemoveStatusManager(IStatusManager<T> statusManager)
        {
            lock ( statusManagers ) {
                // Children whose names are not in the table are ignored and trigger no
                // recomputation.
                if ( statusManagers.ContainsKey(statusManager.Name)) {
                    statusManager.StatusChanged -= OnAggregatedStatusChanged;
                    statusManagers.Remove(statusManager.Name);
                    OnAggregatedStatusChanged(statusManager);
                }
            }
        }

        protected void OnAggregatedStatusChanged(IStatusManager<T> changedStatusManager)
        {
            lock ( statusManagers ) {
                T aggregatedStatus = CalculateStatus();
                if ( ! Status.Equals(aggregatedStatus))
                    Status = aggregatedStatus;
            }
        }

        public override string ToString()
        {
            return "[" + Status.ToString() + "] " + name;
        }
    }
}
