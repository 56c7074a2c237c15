/*
 * Holds one named status value and raises StatusChanged on a thread-pool task whenever a different
 * value is assigned; assigning an equal value does nothing. As an IStatusManager<T>, it can be
 * added to an aggregated manager as a child.
 */
using System;
using System.Threading.Tasks;

namespace mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager {
    public class SimpleStatusManager<T> : IStatusManager<T> {
        private readonly string name;

        /// <summary>
        /// Starts at the default of T.
        /// </summary>
        public SimpleStatusManager(string name) : this( name, default(T)) { }

        public SimpleStatusManager(string name, T initialStatus)
        {
            this.name = name;
            status = initialStatus;
        }

        public event StatusChangedEventHandler<T> StatusChanged;

        public string Name {
            get { return name; }
        }

        private T status;

        public T Status {
            get { return status; }
            set {
                if ( !status.Equals(value)) {
                    status = value;

                    Task.Run(() => {
                        if (StatusChanged != null)
                            StatusChanged(this);
                    });
                }
            }
        }

        public override string ToString()
        {
            return "[" + Status.ToString() + "] " + name;
        }
    }
}
