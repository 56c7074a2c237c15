/*
 * Helpers that move a password between char arrays and SecureString, plus a check for absolute
 * http or https addresses.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace mideVex.Zalvinor.Transfer.Shared
{
    public static class Util
    {
        /// <summary>
        /// Pins the array so its address stays fixed while the SecureString copies the characters,
        /// then makes the result read-only so that later changes throw InvalidOperationException.
        /// The caller's array is not cleared.
        /// </summary>
        public static SecureString ToSecureString(this char[] text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            SecureString result;

            unsafe
            {
                fixed (char* textPtr = text)
                {
                    result = new SecureString(textPtr, text.Length);
                }
            }

            result.MakeReadOnly();

            return result;
        }

        /// <summary>
        /// Returns a managed copy that the caller must clear itself, as Authentication does. The
        /// unmanaged buffer is zeroed and freed in the finally block, so it is released even if the
        /// copy throws.
        /// </summary>
        public static char[] GetChars(this SecureString secure)
        {
            if (secure == null)
            {
                throw new ArgumentNullException("secure");
            }

            var sourcePtr = IntPtr.Zero;
            var returnValue = new char[secure.Length];

            try
            {
                sourcePtr = Marshal.SecureStringToCoTaskMemUnicode(secure);
                Marshal.Copy(sourcePtr, returnValue, 0, secure.Length);
            }
            finally
            {
                Marshal.ZeroFreeCoTaskMemUnicode(sourcePtr);
            }

            return returnValue;
        }

        public static bool IsValidUrl(string url)
        {
            // http://stackoverflow.com/questions/7578857/how-to-check-whether-a-string-is-a-valid-http-url
            Uri uriResult;

            // A relative string such as "docs/a.txt", or null, fails TryCreate; an absolute
            // address with another scheme, such as ftp, passes TryCreate but is rejected by the
            // scheme check.
            if (Uri.TryCreate(url, UriKind.Absolute, out uriResult))
            {
                if (uriResult.Scheme.Equals("http", StringComparison.InvariantCultureIgnoreCase) || uriResult.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
