using System.Security.Cryptography;
using System.Text;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules.Helpers
{
    class DpapiWrapper
    {
        public DpapiWrapper(byte[] additionalEntropy)
        {
            this.additionalEntropy = additionalEntropy;
        }

        /// <summary>
        /// Wraps the data twice: first with machine scope, then with current-user scope over that
        /// result, using the same entropy both times.
        /// </summary>
        public byte[] Protect(byte[] unprotectedData)
        {
            byte[] protectedData = ProtectedData.Protect(unprotectedData, additionalEntropy, DataProtectionScope.LocalMachine);

            byte[] protectedData2 = ProtectedData.Protect(protectedData, additionalEntropy, DataProtectionScope.CurrentUser);

            return protectedData2;
        }

        /// <summary>
        /// Removes the layers in reverse order. This fails unless it runs as the same user, on the
        /// same machine and with the same entropy that Protect used.
        /// </summary>
        public byte[] Unprotect(byte[] protectedData)
        {
            byte[] unprotectedData2 = ProtectedData.Unprotect(protectedData, additionalEntropy, DataProtectionScope.CurrentUser);

            byte[] unprotectedData = ProtectedData.Unprotect(unprotectedData2, additionalEntropy, DataProtectionScope.LocalMachine);

            return unprotectedData;
        }

        public byte[] ProtectString(string plainTextString)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainTextString);
            return Protect(plainBytes);
        }

        public string UnprotectToString(byte[] protectedData)
        {
            byte[] plainBytes = Unprotect(protectedData);
            return Encoding.UTF8.GetString(plainBytes);
        }

        private byte[] additionalEntropy;
    }
}
