/*
 * Wire types for the Validate call: LoginInfo carries the credentials in, and LoginResult reports
 * whether they were accepted along with the tenant permissions.
 */
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [DataContract]
    public class LoginInfo
    {
        [DataMember]
        public string AgreementId { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Kept as a char array, the same form that the Authentication constructor accepts and
        /// turns into a SecureString.
        /// </summary>
        [DataMember]
        public char[] Password { get; set; }
    }

    [DataContract]
    public class LoginResult
    {
        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public string AgreementId { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public TenantPermissions Permissions { get; set; }
    }
}
