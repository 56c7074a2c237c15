using mideVex.Zalvinor.Transfer.ClientGUI;
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;
using System;
using System.IO;
using Xunit;

namespace mideVex.Zalvinor.Transfer.Tests
{
    /// <summary>
    /// One test per job of the service, driven through the internal endpoint as the tray does.
    /// </summary>
    [Collection("Service")]
    public class JobTests
    {
        private readonly ServiceFixture service;

        public JobTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StartOpensEndpointAndRegisteredClientGetsStatus()
        {
            Assert.True(service.Client.IsConnected);
            // The status leaves Working only once the service has pushed its status through the
            // UpdateStatus callback, and the log line shows that startup ran.
            ServiceFixture.WaitFor(() => service.Client.StatusManager.Status != ZalvinorStatus.Working);
            Assert.Contains("ZALVINOR Transfer started", File.ReadAllText(Util.ErrorLogPath));
        }

        [Fact]
        public void AuthenticateAcceptsGoodCredentialsAndRefusesWrongPassword()
        {
            // The wrong password is tried first so that IsAuthenticated is still false. Only the
            // good credentials must leave the authentication file behind.
            Assert.False(service.Authenticate("wrong"));
            Assert.False(service.Proxy.IsAuthenticated());

            Assert.True(service.Authenticate(ServiceFixture.Password));
            Assert.True(service.Proxy.IsAuthenticated());
            Assert.True(File.Exists(Util.AuthenticationFilePath));
        }

        [Fact]
        public void ConfigurationLockIsExclusiveAndConfigurationIsSavedAndReadBack()
        {
            // A second registered client is refused the lock while the fixture's client holds it.
            // The lock is released before the second client is disposed and unregisters, so later
            // tests can acquire it.
            using (var second = new InternalCommunicationClient())
            {
                second.Connect();
                Assert.True(service.Proxy.AcquireConfigurationLock(service.ClientId));
                Assert.False(second.Proxy.AcquireConfigurationLock(second.ClientId.Value));
                service.Proxy.ReleaseConfigurationLock(service.ClientId);
            }

            service.SetConfiguration(false, c => c.Interval = 42);

            // The configuration is read back through the service rather than from the saved
            // object, so the asserts show what was stored. The fixture's generic connector on
            // DownloadFolder must survive the round trip.
            var read = service.Configure(p => p.GetConfiguration(service.ClientId));
            Assert.Equal(42u, read.Interval);
            Assert.Contains(read.ConnectorConfiguration, c => c.Type == ConnectorType.Generic && c.Path == service.DownloadFolder);
            Assert.True(File.Exists(Util.ConfigurationFilePath));
        }

        [Fact]
        public void VerifyDirectoryWriteAccessAcceptsWritableAndRefusesMissingFolder()
        {
            Assert.True(service.Configure(p => p.VerifyDirectoryWriteAccess(service.ClientId, service.Root)).IsValid);

            var missing = service.Configure(p => p.VerifyDirectoryWriteAccess(service.ClientId, Path.Combine(service.Root, "missing")));
            Assert.False(missing.IsValid);
            Assert.NotEmpty(missing.Message);
        }

        [Fact]
        public void UploadNowSendsConnectorFoldersInTheirSectionsAndArchives()
        {
            var purchaseOrders = CreateFolder("po");
            var shipments = CreateFolder("shipment");
            var taxInvoices = CreateFolder("tax");
            var archive = CreateFolder("archive");
            WriteOldFile(Path.Combine(purchaseOrders, "order.xml"), 10);
            WriteOldFile(Path.Combine(purchaseOrders, "ordre_æøå.xml"), 10);
            WriteOldFile(Path.Combine(shipments, "shipment.xml"), 10);
            WriteOldFile(Path.Combine(taxInvoices, "invoice.xml"), 10);
            // At 2048 bytes this file is expected to stay in its folder and never reach the
            // backend, while the 10-byte files are uploaded.
            WriteOldFile(Path.Combine(taxInvoices, "large.xml"), 2048);
            // UploadDelay in the tests' App.config is not a number, so the 5-second default holds it back.
            File.WriteAllBytes(Path.Combine(shipments, "fresh.xml"), new byte[10]);
            service.SetConfiguration(false, null,
                new ConnectorConfigurationModel { Type = ConnectorType.PurchaseOrder, Path = purchaseOrders, UseArchive = true, ArchivePath = archive },
                new ConnectorConfigurationModel { Type = ConnectorType.Shipment, Path = shipments },
                new ConnectorConfigurationModel { Type = ConnectorType.TaxInvoice, Path = taxInvoices });

            Assert.True(service.Proxy.UploadNow(service.ClientId));
            // The test first waits for one known upload, then for all transfers, so every
            // connector has finished before the asserts run.
            ServiceFixture.WaitFor(() => File.Exists(service.Uploaded("TaxInvoice", "invoice.xml")));
            ServiceFixture.WaitForTransfers();

            Assert.True(File.Exists(service.Uploaded("PurchaseOrder", "order.xml")));
            Assert.True(File.Exists(service.Uploaded("PurchaseOrder", Uri.EscapeDataString("ordre_æøå.xml"))));
            Assert.True(File.Exists(service.Uploaded("Shipment", "shipment.xml")));
            // With UseArchive the uploaded purchase order is moved to the archive folder. The
            // shipment connector has no archive, so its uploaded file must be gone from the source
            // folder.
            Assert.True(File.Exists(Path.Combine(archive, "order.xml")));
            Assert.False(File.Exists(Path.Combine(shipments, "shipment.xml")));
            Assert.True(File.Exists(Path.Combine(taxInvoices, "large.xml")));
            Assert.False(File.Exists(service.Uploaded("TaxInvoice", "large.xml")));
            Assert.True(File.Exists(Path.Combine(shipments, "fresh.xml")));
            Assert.False(File.Exists(service.Uploaded("Shipment", "fresh.xml")));
        }

        [Fact]
        public void DownloadNowWritesOutboxDocumentsAndConfirmsThem()
        {
            Directory.CreateDirectory(service.Outbox);
            File.WriteAllText(Path.Combine(service.Outbox, "letter.txt"), "letter");
            service.SetConfiguration(false, null);

            Assert.True(service.Proxy.DownloadNow(service.ClientId));
            ServiceFixture.WaitFor(() => !File.Exists(Path.Combine(service.Outbox, "letter.txt")));

            Assert.Equal("letter", File.ReadAllText(Path.Combine(service.DownloadFolder, "letter.txt")));
        }

        [Fact]
        public void ActivatedConfigurationRunsTheJobPeriodicallyAndByCron()
        {
            Directory.CreateDirectory(service.Outbox);
            try
            {
                File.WriteAllText(Path.Combine(service.Outbox, "periodic.txt"), "periodic");
                service.SetConfiguration(true, c => c.Interval = 60);
                ServiceFixture.WaitFor(() => File.Exists(Path.Combine(service.DownloadFolder, "periodic.txt")));

                // In the seconds-first seven-field cron form, 0/2 in the seconds field fires every
                // two seconds.
                service.SetConfiguration(true, c => { c.UseCron = true; c.CronExpression = "0/2 * * * * ? *"; });
                // Any transfer still running from the periodic schedule finishes before cron.txt
                // is written.
                ServiceFixture.WaitForTransfers();
                File.WriteAllText(Path.Combine(service.Outbox, "cron.txt"), "cron");
                ServiceFixture.WaitFor(() => File.Exists(Path.Combine(service.DownloadFolder, "cron.txt")));
            }
            finally
            {
                // The configuration is switched back to inactive so that no scheduled job runs
                // into later tests that share the service.
                service.SetConfiguration(false, null);
            }
        }

        [Fact]
        public void UpgradeRequiredAnswerReachesTheClient()
        {
            Version required = null;
            mideVex.Zalvinor.Transfer.ClientGUI.Util.UpgradeRequiredDelegate handler = v => required = v;
            service.Client.UpgradeRequired += handler;
            service.WriteBackendSettings("2.0.0.0");
            try
            {
                // While an upgrade is required, IsAuthenticated must answer false. The version
                // answer reaches the client through UpdateVersionInfo, which raises
                // UpgradeRequired with the newest version recorded by the handler.
                Assert.False(service.Proxy.IsAuthenticated());
                ServiceFixture.WaitFor(() => required != null);
                Assert.Equal(new Version(2, 0, 0, 0), required);
            }
            finally
            {
                service.Client.UpgradeRequired -= handler;
                service.WriteBackendSettings("1.0.0.0");
                // IsAuthenticated is called again after the settings are restored, and its result
                // is ignored, so the service talks to the backend once more under the restored
                // versions.
                service.Proxy.IsAuthenticated();
            }
        }

        private string CreateFolder(string name)
        {
            // The GUID suffix gives each call its own folder, so tests and reruns sharing Root do
            // not see each other's files.
            var path = Path.Combine(service.Root, name + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a file old enough to pass the upload delay.
        /// </summary>
        private static void WriteOldFile(string path, int size)
        {
            File.WriteAllBytes(path, new byte[size]);
            // Backdating by one hour puts the file well past the 5-second upload delay, so it
            // counts as ready to upload.
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-1));
        }
    }
}
