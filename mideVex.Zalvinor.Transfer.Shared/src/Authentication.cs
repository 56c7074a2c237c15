/*
 * Holds an agreement id, user name and password for one login, with the password kept in memory as
 * a SecureString and each instance stamped with the executing assembly's version. During
 * serialization the hooks copy the password into a plain char array just before it is written and
 * wipe that array afterwards. On read they rebuild the SecureString from the array and then wipe
 * the array.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [Serializable]
    [DataContract]
    public class Authentication : IEquatable<Authentication>
    {
        [DataMember]
        private string agreementId;

        [DataMember]
        private string userName;

        // We are going to use a SecureString to hold the password, but when serializing we need to use the unsafe method since SecureString is not itself serializable
        [DataMember]
        private char[] unsafePassword;

        /// <summary>
        /// Not a data member, so after deserialization it is set only by OnDeserialized; if no
        /// password array arrived, it stays null.
        /// </summary>
        private SecureString password;

        public Authentication(string agreementId, string userName, SecureString password)
        {
            this.agreementId = agreementId;
            this.userName = userName;
            this.password = password;

            // Records the version of the assembly running this code; a deserialized instance
            // carries the sender's value instead, because the data contract serializer does not
            // run constructors.
            this.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Converts the array into a read-only SecureString; a null array throws
        /// ArgumentNullException.
        /// </summary>
        public Authentication(string agreementId, string userName, char[] password) : this(agreementId, userName, Util.ToSecureString(password))
        {
            
        }

        [DataMember]
        public Version Version { get; set; }

        public string AgreementId
        {
            get
            {
                return this.agreementId;
            }
        }

        public string UserName
        {
            get
            {
                return this.userName;
            }
        }

        public SecureString Password
        {
            get
            {
                return this.password;
            }
        }

        public bool Equals(Authentication other)
        {
            // Passwords are compared by reference, so two instances that hold the same text in
            // separate SecureString objects are not equal.
            return other != null && this.agreementId == other.agreementId && this.userName == other.userName && this.password == other.password;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (this.unsafePassword != null)
            {
                this.password = Util.ToSecureString(this.unsafePassword);
                DestroyUnsafePassword();
            }
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext c)
        {

        }

        [OnSerialized]
        private void OnSerialized(StreamingContext c)
        {
            if (this.unsafePassword != null)
            {
                DestroyUnsafePassword();
            }
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext c)
        {
            // Throws ArgumentNullException when no password is set; the plain copy made here lasts
            // only until OnSerialized wipes it.
            this.unsafePassword = Util.GetChars(this.password);
        }

        /// <summary>
        /// Overwrites each character with zero before dropping the reference, so the plain copy
        /// does not stay readable in the array until it is collected.
        /// </summary>
        private void DestroyUnsafePassword()
        {
            for (int i = 0; i < this.unsafePassword.Length; ++i)
            {
                this.unsafePassword[i] = '\0';
            }

            this.unsafePassword = null;
        }
    }
}
