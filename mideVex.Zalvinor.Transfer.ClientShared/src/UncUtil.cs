namespace mideVex.Zalvinor.Transfer.ClientShared
{
    using System;
    using System.Runtime.InteropServices;
    using System.IO;

    /// <summary>
    /// Static Utility class that provides method to translate mapped drive paths to their full UNC paths
    /// </summary>
    public static class UncUtil
    {
        private const Int32 NO_ERROR = 0;
        /// <summary>
        /// Returned when the buffer is too small; the call updates the size argument to the size it
        /// needs.
        /// </summary>
        private const Int32 ERROR_MORE_DATA = 234;
        /// <summary>
        /// Returned when the path is not on a mapped network drive, such as a plain local path.
        /// </summary>
        private const Int32 ERROR_NOT_CONNECTED = 2250;

        private const Int32 UNIVERSAL_NAME_INFO_LEVEL = 0x00000001;
        private const Int32 CONNECT_LOCALDRIVE = 0x00000100;
        private const Int32 CONNECT_INTERACTIVE = 0x00000008;
        private const Int32 CONNECT_PROMPT = 0x00000010;
        private const Int32 RESOURCE_GLOBALNET = 0x00000002;
        private const Int32 RESOURCETYPE_ANY = 0x00000000;
        private const Int32 RESOURCEDISPLAYTYPE_GENERIC = 0x00000000;
        private const Int32 RESOURCEUSAGE_CONNECTABLE = 0x00000001;

        /// <summary>
        /// The WNetGetUniversalName function takes a drive-based path for a network resource and returns an 
        /// information structure that contains a more universal form of the name.
        /// http://msdn.microsoft.com/en-us/library/aa385432(VS.85).aspx
        /// </summary>
        /// <param name="lpLocalPath">Pointer to a null-terminated string that is a drive-based path for a network resource.</param>
        /// <param name="dwInfoLevel">Specifies the type of structure to be returned in the lpBuffer parameter </param>
        /// <param name="lpBuffer">Pointer to the address of a buffer that receives the structure specified by the dwInfoLevel parameter</param>
        /// <param name="lpBufferSize">Specifies the size, in bytes, of the buffer pointed to by the lpBuffer parameter</param>
        /// <returns>If the function succeeds, the return value is NO_ERROR.
        /// If the function fails, the return value may be one of the following error codes
        /// http://msdn.microsoft.com/en-us/library/aa385231(VS.85).aspx
        /// </returns>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetGetUniversalName(string lpLocalPath, int dwInfoLevel,
            ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Overload taking a raw buffer, used for the second attempt once the required size is
        /// known.
        /// </summary>
        [DllImport("mpr", CharSet = CharSet.Auto)]
        private static extern int WNetGetUniversalName(string lpLocalPath,
           int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Only used to test whether a remote name can be connected to; with flags 0 no drive
        /// letter is mapped.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetUseConnection(IntPtr hwndOwner, ref NETRESOURCE lpNetResource,
            string lpPassword, string lpUserId, int dwFlags, string lpAccessName, string lpBufferSize,
            string lpResult);

        /// <summary>
        /// Simple method to check if given path is UNC or not.
        /// this method doesn't check if given UNC path is valid one or not
        /// </summary>
        /// <param name="path">Pointer to a null-terminated string that is a drive-based path for a network resource.</param>
        /// <returns>true if path parameter starts with '\\' (i.e. UNC) else false</returns>
        public static bool IsUNCPath(string path)
        {
            // Needs two leading backslashes and another backslash from index 2 on, so
            // "\\server\share" passes and "\\server" and "\folder\sub" fail. Throws on null.
            return path.StartsWith(@"\\") && path.IndexOf(@"\", 2) > -1;
        }

        /// <summary>
        /// Gets the /UNC path from Mapped Drive path
        /// </summary>
        /// <param name="mappedDrive">Pointer to a null-terminated string that is a drive-based path for a network resource.</param>
        /// <returns>Value of lpUniversalName member of the structure pointed to by the lpBuffer parameter upon success</returns>
        /// <exception cref="System.Exception:">Thrown when error occures. Actual exception depends on the function call that failed.
        /// The method uses Windows API call WNetGetUniversalName() which passes all the exceptions of this function
        /// http://msdn.microsoft.com/en-us/library/aa385432(VS.85).aspx</exception>
        public static string GetUNCPath(string mappedDrive)
        {
            // Holds only a string pointer, so the first call nearly always reports ERROR_MORE_DATA
            // and fills uniSize with the real size.
            UNIVERSAL_NAME_INFO uni = new UNIVERSAL_NAME_INFO();
            try
            {
                // first try with the structure itself as buffer
                int uniSize = Marshal.SizeOf(uni);
                int retVal = WNetGetUniversalName(mappedDrive, UNIVERSAL_NAME_INFO_LEVEL, ref uni, ref uniSize);

                // if the buffer wasn't big enough, retry with one that is the right size
                if (ERROR_MORE_DATA == retVal)
                {
                    // allocate the correct size buffer
                    IntPtr uniPtr = Marshal.AllocHGlobal(uniSize);
                    // The unmanaged buffer must be freed even if marshalling fails.
                    try
                    {
                        // get the structure
                        retVal = WNetGetUniversalName(mappedDrive, UNIVERSAL_NAME_INFO_LEVEL, uniPtr, ref uniSize);

                        // The structure is read from the buffer only after a successful call; its
                        // string points into the buffer, so it is copied before the free.
                        if (retVal == NO_ERROR)
                        {
                            // transfer the returned structure
                            uni = (UNIVERSAL_NAME_INFO)Marshal.PtrToStructure(uniPtr, typeof(UNIVERSAL_NAME_INFO));
                        }
                    }
                    finally
                    {
                        // ensure resource cleanup
                        Marshal.FreeHGlobal(uniPtr);
                    }
                }

                // Every failure maps to an empty string, so callers cannot tell "not mapped" apart
                // from other errors.
                switch (retVal)
                {
                    case NO_ERROR:
                        return uni.lpUniversalName;

                    case ERROR_NOT_CONNECTED:
                        // Actual Path instead of Mapped Drive is passed, so there is no UNC path to return
                        return string.Empty;

                    default:
                        return string.Empty;
                }
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace; no exception is wrapped.
                throw;
            }
        }

        /// <summary>
        /// Method to check if given UNC path exists in the network
        /// </summary>
        /// <param name="uncpath"></param>
        /// <returns></returns>
        public static bool ResourceExists(string uncpath)
        {
            // Trim ending '\'
            if (uncpath.EndsWith(@"\"))
                uncpath = uncpath.Remove(uncpath.Length - 1, 1);

            // After the trailing backslash is trimmed, UNC paths are tested by connecting and all
            // others by Directory.Exists.
            if (IsUNCPath(uncpath))
            {
                try
                {
                    NETRESOURCE nr = new NETRESOURCE(uncpath);
                    // Any resource type is accepted, so a share or a printer name both count as
                    // existing.
                    nr.dwType = RESOURCETYPE_ANY;

                    // Passing null credentials uses the current user's, so the result depends on
                    // the account that runs the check.
                    Int32 retVal = WNetUseConnection(IntPtr.Zero, ref nr, null, null, 0, null, null, null);

                    // 0 means connected successfully, so return true
                    if (retVal == NO_ERROR)
                    {
                        return true;
                    }
                    else
                        return false;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                // Local and mapped paths are checked without going through the network provider.
                return Directory.Exists(uncpath);
            }
        }

        #region Private Types, has to be here for the DLL imports to work.
        /// <summary>
        /// wrapper class for http://msdn.microsoft.com/en-us/library/aa385353(VS.85).aspx
        /// The NETRESOURCE structure is used by the WNetAddConnection2,
        /// WNetAddConnection3, WNetGetResourceInformation, WNetGetResourceParent,
        /// WNetOpenEnum, WNetUseConnection, and WNetGetUniversalName functions.
        /// </summary>
        private struct NETRESOURCE
        {
            /// <summary>
            /// Field order and types must match the native structure, because it is passed by
            /// reference to the API.
            /// </summary>
            public Int32 dwScope;
            public Int32 dwType;
            public Int32 dwDisplayType;
            public Int32 dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="remotename">Remote path to connect to</param>
            internal NETRESOURCE(string remotename)
            {
                this.dwScope = 0;
                this.dwType = 0;
                this.dwDisplayType = 0;
                this.dwUsage = 0;
                this.lpLocalName = "";
                this.lpRemoteName = remotename;
                this.lpComment = "";
                this.lpProvider = null;
            }
        }

        /// <summary>
        /// wrapper class for http://msdn.microsoft.com/en-us/library/aa385433(VS.85).aspx
        /// Contains the value of the converted UNC path name. This structure is 
        /// used by the WNetGetUniversalName function.
        /// </summary>
        private struct UNIVERSAL_NAME_INFO
        {
            /// <summary>
            /// LPTStr follows the CharSet used by the call that fills it.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }
        #endregion
    }

}
