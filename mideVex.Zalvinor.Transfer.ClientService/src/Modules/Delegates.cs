namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    //this communicates to the client (via InternalCommunicationServer) that new tenant permissions are now available
    public delegate void TenantPermissionsChangedDelegate(mideVex.Zalvinor.Transfer.Shared.TenantPermissions tenantPermissions);

    /// <summary>
    /// Passes the result of a version check to its subscribers.
    /// </summary>
    internal delegate void VersionCheckEventHandler(Zalvinor.Transfer.Shared.VersionCheckResult versionCheckResult);
}
