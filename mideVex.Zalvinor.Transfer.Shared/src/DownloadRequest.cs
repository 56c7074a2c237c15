/*
 * Request body for a download call, giving the caller's login and the connector to fetch from.
 */
using System;
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [DataContract]
    public class DownloadRequest
    {
        [DataMember]
        public LoginInfo Auth { get; set; }

        [DataMember]
        public Guid ConnectorId { get; set; }
    }
}
