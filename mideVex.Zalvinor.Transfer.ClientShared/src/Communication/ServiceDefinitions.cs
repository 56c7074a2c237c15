namespace mideVex.Zalvinor.Transfer.ClientShared.Communication
{
    using mideVex.Zalvinor.Transfer.ClientShared.Data;
    using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;
    using mideVex.Zalvinor.Transfer.Shared;
    using System.ServiceModel;

    /// <summary>
    /// Callback contract: all calls are one-way, so the service never waits for the client to
    /// answer.
    /// </summary>
    [ServiceContract]
    public interface IVAXTransferInternalClient
    {
        /// <summary>
        /// Reports the status to the Client. Makes use of debug mode as well, so the Client can log the status updates nicely in debug mode. 
        /// </summary>
        /// <param name="status"></param>
        [OperationContract(IsOneWay = true)]
        void UpdateStatus(ZalvinorStatus status);

        [OperationContract(IsOneWay = true)]
        void UpdateVersionInfo(VersionCheckResult versionCheckResult);

        [OperationContract(IsOneWay = true)]
        void ServiceInitiatedShutdown();

        [OperationContract(IsOneWay = true)]
        void SetTenantPermissions(TenantPermissions tenantPermissions);
    }

    /// <summary>
    /// Sessionful duplex contract; clients must implement IVAXTransferInternalClient to connect.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IVAXTransferInternalClient))]
    public interface IVAXTransferInternalServer : IDuplexServer
    {

        [OperationContract(IsOneWay = false)]
        bool IsAuthenticated();

        /// <summary>
        /// Returns false if another client id already holds the lock; configuration changes depend
        /// on holding it.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool AcquireConfigurationLock(System.Guid clientId);

        [OperationContract(IsOneWay = true)]
        void ReleaseConfigurationLock(System.Guid clientId);

        /// <summary>
        /// The password is sent as a char array rather than a string, so the caller can clear its
        /// copy afterwards.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool Authenticate(System.Guid clientId, string agreementId, string userName, char[] password);

        [OperationContract(IsOneWay = false)]
        ConfigurationModel GetConfiguration(System.Guid clientId);

        /// <summary>
        /// Asks the given directory to verify write permissions for the service user account.
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        [OperationContract(IsOneWay = false)]
        ValidationMessage VerifyDirectoryWriteAccess(System.Guid clientId, string directoryPath);

        [OperationContract(IsOneWay = false)]
        bool SetConfiguration(System.Guid clientId, ConfigurationModel newConfiguration);

        [OperationContract(IsOneWay = false)]
        bool UploadNow(System.Guid clientId);

        [OperationContract(IsOneWay = false)]
        bool DownloadNow(System.Guid clientId);

    }
}
