/*
 * Checks behaviour of the running service and its helpers through the single service that
 * ServiceFixture starts for the "Service" collection. The tests cover how combined status values
 * rank, that a download never writes outside the download folder, how UniqueifyPath picks free
 * file names, and that DPAPI data comes back only with the same entropy.
 */
using mideVex.Zalvinor.Transfer.ClientService;
using mideVex.Zalvinor.Transfer.ClientService.Modules.Helpers;
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace mideVex.Zalvinor.Transfer.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    [Collection("Service")]
    public class RuleTests
    {
        private readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes in the one ServiceFixture shared by every class in the "Service"
        /// collection, so the service and the backend persist from one test to the next.
        /// </summary>
        public RuleTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void AggregatedStatusFollowsPriority()
        {
            // Status changes can reach the aggregate later, so each step polls with WaitFor rather
            // than asserting at once; Normal plus Ok must give Ok.
            var aggregated = new ZalvinorAggregatedStatusManager("test");
            var first = new SimpleStatusManager<ZalvinorStatus>("first", ZalvinorStatus.Normal);
            var second = new SimpleStatusManager<ZalvinorStatus>("second", ZalvinorStatus.Ok);
            aggregated.AddStatusManager(first);
            aggregated.AddStatusManager(second);
            ServiceFixture.WaitFor(() => aggregated.Status == ZalvinorStatus.Ok);

            // A SoftError in one manager must make the whole Error, even though the other stays
            // Ok.
            first.Status = ZalvinorStatus.SoftError;
            ServiceFixture.WaitFor(() => aggregated.Status == ZalvinorStatus.Error);

            // Working in one manager must outrank the SoftError in the other.
            second.Status = ZalvinorStatus.Working;
            ServiceFixture.WaitFor(() => aggregated.Status == ZalvinorStatus.Working);

            // A flag combination that includes Configuring must map to Configuration.
            first.Status = ZalvinorStatus.Unspecified | ZalvinorStatus.Configuring;
            ServiceFixture.WaitFor(() => aggregated.Status == ZalvinorStatus.Configuration);
        }

        [Fact]
        public void DownloadRefusesNamesOutsideTheFolder()
        {
            Directory.CreateDirectory(service.Outbox);
            // A sibling such as "download2" shares its start with "download", so
            // "../download2/escaped.txt" catches a check that only compares the string prefix.
            var sibling = Path.GetFileName(service.DownloadFolder) + "2";
            foreach (var name in new[] { "../escaped.txt", "../" + sibling + "/escaped.txt" })
            {
                // EscapeDataString turns "/" into "%2F", so the name with ".." is stored as a
                // single file inside the outbox.
                var stored = Path.Combine(service.Outbox, Uri.EscapeDataString(name));
                File.WriteAllText(stored, "escaped");
                // The sibling folder exists, so a missing target directory cannot be the reason
                // nothing was written.
                Directory.CreateDirectory(Path.Combine(service.Root, sibling));
                service.SetConfiguration(false, null);

                Assert.True(service.Proxy.DownloadNow(service.ClientId));
                ServiceFixture.WaitForTransfers();

                // GetFullPath resolves the "..", so this checks the place the escaped name would
                // actually land.
                Assert.False(File.Exists(Path.GetFullPath(Path.Combine(service.DownloadFolder, name))));
                // The refused file must stay in the outbox and must not be consumed.
                Assert.True(File.Exists(stored));
                // Removed so the next name and later tests start with an empty outbox.
                File.Delete(stored);
            }
        }

        [Fact]
        public void UniqueifyPathKeepsFreePathAndAvoidsTakenOnes()
        {
            var path = Path.Combine(service.Root, "report.xml");
            // A free path comes back unchanged.
            Assert.Equal(path, Util.UniqueifyPath(path));

            File.WriteAllText(path, "");
            var second = Util.UniqueifyPath(path);
            // Once "report.xml" exists, the name gains a "report_" suffix and keeps its extension.
            Assert.StartsWith(Path.Combine(service.Root, "report_"), second);
            Assert.EndsWith(".xml", second);

            File.WriteAllText(second, "");
            var third = Util.UniqueifyPath(path);
            // With both names taken, a third call must yield yet another name that is still free.
            Assert.NotEqual(second, third);
            Assert.False(File.Exists(third));
        }

        [Fact]
        public void DpapiRoundTripNeedsTheSameEntropy()
        {
            var protectedData = new DpapiWrapper(new byte[] { 1, 2, 3 }).ProtectString("token");

            Assert.Equal("token", new DpapiWrapper(new byte[] { 1, 2, 3 }).UnprotectToString(protectedData));
            // Different entropy makes Unprotect throw CryptographicException, not return other
            // text.
            Assert.Throws<CryptographicException>(() => new DpapiWrapper(new byte[] { 9 }).UnprotectToString(protectedData));
        }
    }
}
