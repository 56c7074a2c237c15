/*
 * Describes what a tenant may do: whether uploading and downloading are allowed, and a map from
 * connector ids to names. Values are set only by the constructors. Equality compares the two flags
 * and the connector entries by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [Serializable]
    [DataContract]
    public class TenantPermissions : IEquatable<TenantPermissions>
    {
        /// <summary>
        /// Gives a tenant with neither upload nor download and a null connector map, which equals
        /// only another instance whose map is also null.
        /// </summary>
        public TenantPermissions() : this(false, false, null)
        {
        }

        public TenantPermissions(bool upload, bool download, IDictionary<Guid, string> connectors)
        {
            this.Upload = upload;
            this.Download = download;
            this.Connectors = connectors;
        }

        [DataMember]
        public bool Upload { get; private set; }
        
        [DataMember]
        public bool Download { get; private set; }

        [DataMember]
        public IDictionary<Guid, string> Connectors { get; private set; }

        public bool Equals(TenantPermissions other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.Download != other.Download)
            {
                return false;
            }

            if (this.Upload != other.Upload)
            {
                return false;
            }

            if (this.Connectors == null)
            {
                if (other.Connectors != null)
                {
                    return false;
                }
            }
            else
            {
                if (other.Connectors == null)
                {
                    return false;
                }

                if (this.Connectors.Count != other.Connectors.Count)
                {
                    return false;
                }

                // The counts already match and dictionary keys are unique, so finding each entry
                // of this map with the same key and value in the other proves that both maps hold
                // the same pairs. For example, {A:"x"} against {A:"y"} differs on the value and
                // gives false. Values are compared with Equals, so a null value on this side
                // throws.
                if (!this.Connectors.All(kvp => other.Connectors.Any(kvp2 => kvp.Key.Equals(kvp2.Key) && kvp.Value.Equals(kvp2.Value))))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
