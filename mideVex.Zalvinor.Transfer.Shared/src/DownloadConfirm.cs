/*
 * Request body for the download confirmation call: the caller's login, the connector, and the id
 * of the item being confirmed.
 */
using System;
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [DataContract]
    public class DownloadConfirm
    {
        [DataMember]
        public LoginInfo Auth { get; set; }

        [DataMember]
        public Guid ConnectorId { get; set; }

        [DataMember]
        public Guid Id { get; set; }
    }
}
