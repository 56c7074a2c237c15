/*
 * Encrypts byte arrays and UTF-8 strings with Windows DPAPI in two layers, machine scope inside
 * and current-user scope outside, both keyed with the entropy given to the constructor; decryption
 * peels the layers in reverse order.
 */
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

        public byte[] Protect(byte[] unprotectedData)
        {
            byte[] protectedData = ProtectedData.Protect(unprotectedData, additionalEntropy, DataProtectionScope.LocalMachine);

            return ProtectedData.Protect(protectedData, additionalEntropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            // The user layer was applied last, so it must come off first; a different user,
            // machine or entropy makes ProtectedData throw a CryptographicException.
            byte[] machineProtectedData = ProtectedData.Unprotect(protectedData, additionalEntropy, DataProtectionScope.CurrentUser);

            return ProtectedData.Unprotect(machineProtectedData, additionalEntropy, DataProtectionScope.LocalMachine);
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
