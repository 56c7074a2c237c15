/*
 * Sets up one shared test environment for every test. It creates a unique temp root, writes the
 * backend settings, starts the HTTP backend on loopback, deletes the stored authentication and
 * configuration, starts the service in process and connects one internal client. Tests then change
 * settings through Configure, which holds the configuration lock for each call, and wait on
 * outcomes by polling with WaitFor or WaitForTransfers. Parallel runs are off for the whole
 * assembly because every test shares this one service and its static communication manager.
 */
using mideVex.Zalvinor.Transfer.ClientGUI;
using mideVex.Zalvinor.Transfer.ClientService;
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Communication;
using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;
using mideVex.Zalvinor.Transfer.Stubs.Backend;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mideVex.Zalvinor.Transfer.Tests
{
    /// <summary>
    /// Binds ServiceFixture to the "Service" name, so xUnit creates it once for the collection and
    /// disposes it after the last test.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Starts the backend stand-in and the service once, as the service host would, and keeps one
    /// client registered, so StopCheck never ends the test process.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// These constants must match the account that WriteBackendSettings writes, since
        /// Authenticate and the folder paths use them.
        /// </summary>
        public const string AgreementId = "1000";
        public const string UserName = "tester";
        public const string Password = "hemmelig_æøå";
        public static readonly Guid ConnectorId = new Guid("0d5c3f1e-8a44-4b0e-9f1a-2b7c6d5e4f30");

        private readonly HttpListener backend;

        public ServiceFixture()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
            Root = Path.Combine(Path.GetTempPath(), "ZalvinorTransferTests-" + Guid.NewGuid().ToString("N"));
            // CreateDirectory also creates Root, since it builds every missing parent folder.
            Directory.CreateDirectory(DownloadFolder);
            // The settings file must exist before the backend is started with its path.
            WriteBackendSettings("1.0.0.0");
            backend = ZalvinorBackend.Start(Path.Combine(Root, "backend.xml"), "http://127.0.0.1:18734/");

            // Done before the service starts, so it does not load authentication or configuration
            // left from an earlier run.
            File.Delete(Util.AuthenticationFilePath);
            File.Delete(Util.ConfigurationFilePath);
            new WindowsService().StartProcedure();

            Client = new InternalCommunicationClient();
            Client.Connect();
            Client.KeepAliveTimeOut = TimeSpan.FromSeconds(5);
        }

        public string Root { get; private set; }

        public InternalCommunicationClient Client { get; private set; }

        public IVAXTransferInternalServer Proxy
        {
            get { return Client.Proxy; }
        }

        public Guid ClientId
        {
            get { return Client.ClientId.Value; }
        }

        public string DownloadFolder
        {
            get { return Path.Combine(Root, "download"); }
        }

        /// <summary>
        /// For example, Root/data/outbox/1000/&lt;connector id&gt;; "data" matches the dataFolder
        /// attribute written to the settings.
        /// </summary>
        public string Outbox
        {
            get { return Path.Combine(Root, "data", "outbox", AgreementId, ConnectorId.ToString()); }
        }

        public string Uploaded(string section, string fileName)
        {
            return Path.Combine(Root, "data", "upload", AgreementId, section, fileName);
        }

        /// <summary>
        /// A client older than minimumVersion is told to upgrade.
        /// </summary>
        public void WriteBackendSettings(string minimumVersion)
        {
            // {0} fills both newestVersion and minimumVersion, so the two are always equal.
            File.WriteAllText(Path.Combine(Root, "backend.xml"), string.Format(
                "<backend dataFolder=\"data\" newestVersion=\"{0}\" minimumVersion=\"{0}\">" +
                "<account agreementId=\"{1}\" userName=\"{2}\" password=\"{3}\" upload=\"true\" download=\"true\">" +
                "<connector id=\"{4}\" name=\"Documents\" /></account></backend>",
                minimumVersion, AgreementId, UserName, Password, ConnectorId));
        }

        /// <summary>
        /// Runs the call while holding the configuration lock, as the configuration window does.
        /// </summary>
        public T Configure<T>(Func<IVAXTransferInternalServer, T> call)
        {
            // The test fails here if another holder already has the lock.
            Assert.True(Proxy.AcquireConfigurationLock(ClientId));
            try
            {
                return call(Proxy);
            }
            finally
            {
                // Runs in finally, so a failing call does not leave the lock held for later tests.
                Proxy.ReleaseConfigurationLock(ClientId);
            }
        }

        public bool Authenticate(string password)
        {
            return Configure(p => p.Authenticate(ClientId, AgreementId, UserName, password.ToCharArray()));
        }

        /// <summary>
        /// Authenticates and sets a configuration with the download connector and the given ones.
        /// </summary>
        public void SetConfiguration(bool activated, Action<ConfigurationModel> adjust, params ConnectorConfigurationModel[] connectors)
        {
            // Authenticates with the correct password first; each Configure below takes and
            // releases the lock separately.
            Assert.True(Authenticate(Password));
            // The tray sends back the permissions it read, as the service replaces the whole model.
            var configuration = new ConfigurationModel { Activated = activated, TenantPermissions = Configure(p => p.GetConfiguration(ClientId)).TenantPermissions };
            // The generic download connector always comes first, followed by any given connectors.
            var all = new List<ConnectorConfigurationModel> { new ConnectorConfigurationModel { Type = ConnectorType.Generic, Path = DownloadFolder } };
            all.AddRange(connectors);
            configuration.ConnectorConfiguration = all;
            // adjust runs last, so it can change anything built above, including the connector
            // list.
            if (adjust != null)
            {
                adjust(configuration);
            }

            Assert.True(Configure(p => p.SetConfiguration(ClientId, configuration)));
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is checked before the deadline, so a condition that holds passes even
            // when it arrives late; otherwise the test fails after 30 seconds, polling every 100
            // ms.
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "condition not met in time");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Waits until the transfers started by the last call have ended.
        /// </summary>
        public static void WaitForTransfers()
        {
            // The pause gives the transfer time to set its running flags; without it, both flags
            // could still read false and the wait would end before any transfer starts.
            Thread.Sleep(500);
            WaitFor(() => !WindowsService.ExternalCommunicationManager.UploadRunning && !WindowsService.ExternalCommunicationManager.DownloadRunning);
        }

        public void Dispose()
        {
            // Only the backend listener is closed here.
            backend.Close();
        }
    }
}
