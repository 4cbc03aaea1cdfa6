using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HiraClient;
using HiraClient.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests
{
    public class HiraTests
    {
        // tests/data/hira: a self-made test certificate (CN=TEST-PHARMACY-0001), key encrypted with PBES2/SEED, password test1234!
        private static HiraCertificateMaterial TestCertificate(string password)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "hira");
            return new HiraCertificateMaterial
            {
                CertType = HiraCertTypes.DerKey,
                CertFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signCert.der"))),
                KeyFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signPri.key"))),
                Password = password,
            };
        }

        private static HiraApiClient Client() =>
            new HiraApiClient(NullLogger<HiraApiClient>.Instance, 30) { BaseUrl = StandInServerFixture.EnsureStarted() + "/hira" };

        [Fact]
        public async Task Login_ThenQueries_GiveTheRowsOfThePeriodAsked()
        {
            using (var session = await Client().LoginAsync(TestCertificate("test1234!")))
            {
                Assert.Equal("99350001", session.InstitutionNo);
                var receipts = await session.SearchReceiptsAsync(new HiraReceiptRequest { StartDate = "20261101", EndDate = "20261130" });
                Assert.Equal(new[] { "R2026111201", "R2026112001" }, receipts.Details.Select(d => d.MsupRcvNo));
                var progress = await session.SearchClaimProgressAsync("202611");
                Assert.Equal(58600m, progress.Rows.Single(r => r.Status == "반송").TotalAmount);
                var unclaimed = await session.SearchUnclaimedAsync("202610", "202612");
                Assert.True(unclaimed.IsSuccess);
                Assert.Equal((2, 1, 2), (unclaimed.UnclaimedNotes.Count, unclaimed.Returned.Count, unclaimed.Unpayable.Count));
            }
        }
    }
}
