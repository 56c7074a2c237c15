/*
 * Answers a client version check with the action the client must take and the newest available
 * version; equality compares both values.
 */
using System;
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [Serializable]
    [DataContract]
    public class VersionCheckResult : IEquatable<VersionCheckResult>
    {
        public VersionCheckResult(VersionCheckRequiredAction requiredAction, Version newestVersion)
        {
            this.RequiredAction = requiredAction;
            this.NewestVersion = newestVersion;
        }

        [DataMember]
        public VersionCheckRequiredAction RequiredAction { get; private set; }

        [DataMember]
        public Version NewestVersion { get; private set; }


        public bool Equals(VersionCheckResult other)
        {
            if (other == null)
            {
                return false;
            }

            // Version overloads == to compare by value and to treat two nulls as equal, so results
            // that hold separate but equal Version objects match.
            return this.RequiredAction == other.RequiredAction && this.NewestVersion == other.NewestVersion;
        }
    }

    /// <summary>
    /// In JSON responses these values are written as numbers, so reordering the members changes
    /// what clients receive.
    /// </summary>
    public enum VersionCheckRequiredAction
    {
        None,
        UpgradeRequired,
        UpgradeAvailable,
        ServiceUnavailable,
        ServiceMaintenance
    }
}
