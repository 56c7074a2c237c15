/*
 * Sets a service's start type through the Win32 service control manager. ChangeStartMode opens the
 * manager on the controller's machine with connect rights, opens the service with query and
 * change-configuration rights, and calls ChangeServiceConfig so that only the start type changes.
 * Both handles are closed in finally blocks, the service's first and then the manager's, so they
 * are released even when a step throws. GetServiceName supplies the service name and falls back to
 * a private field where the ServiceName property throws NotImplementedException.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules.Helpers
{
    /// <summary>
    /// Changes how the service control manager starts a service. ServiceController can read the
    /// start mode but not set it, so this goes through ChangeServiceConfig.
    /// </summary>
    static class ServiceHelper
    {
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_CONFIG = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        /// <summary>
        /// Passed for a numeric parameter of ChangeServiceConfig, this leaves that setting as it
        /// is. Null does the same for the string parameters.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName,
            string password, string displayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Throws Win32Exception when the manager, the service or the change is refused.
        /// </summary>
        public static void ChangeStartMode(ServiceController serviceController, ServiceStartMode mode)
        {
            // "." is the local machine, which the manager names by null.
            string machineName = serviceController.MachineName == "." ? null : serviceController.MachineName;
            IntPtr scManager = OpenSCManager(machineName, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                // With SetLastError = true, GetLastWin32Error read right after the call gives that
                // call's error code, and Win32Exception builds its message from that code.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                IntPtr service = OpenService(scManager, GetServiceName(serviceController), SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                try
                {
                    // ServiceStartMode's values (Boot 0, System 1, Automatic 2, Manual 3, Disabled
                    // 4) equal the Win32 start-type codes, so the cast passes the start type
                    // straight through. IntPtr.Zero for the tag id asks for no tag.
                    if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }

        private static string GetServiceName(ServiceController serviceController)
        {
            try
            {
                return serviceController.ServiceName;
            }
            catch (NotImplementedException)
            {
                // Mono's ServiceController does not look names up; it keeps the given one in _name.
                var field = typeof(ServiceController).GetField("_name", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                return (string)field.GetValue(serviceController);
            }
        }
    }
}
