using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Model.PushPush;
using HiraClient;
using HiraClient.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using PushCollect;
using PushQuery;
using PushQuery.Models;
using Repository;
using Xunit;

namespace Tests
{
    public class HiraTests : IDisposable
    {
        private const string Inst = "99350001"; // the stand-in's institution for the test certificate (stubs/StandInServer/data/hira.json)
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "pushpush-hira-" + Guid.NewGuid().ToString("N") + ".db");

        private PushPushLocalDBContext NewDb()
        {
            var db = new PushPushLocalDBContext(new DbContextOptionsBuilder<PushPushLocalDBContext>()
                .UseSqlite("Data Source=" + _dbPath).Options);
            db.InitDatabase();
            return db;
        }

        public void Dispose()
        {
            try { File.Delete(_dbPath); } catch (IOException) { }
        }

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

        private static LocalCertificateService CertificateService(PushPushLocalDBContext db) =>
            new LocalCertificateService(new LocalCertificateRepository(db),
                new HiraCertificateVerifier(Client(), NullLogger<HiraCertificateVerifier>.Instance), NullLogger<LocalCertificateService>.Instance);

        private static RegisterRequest Register(string password)
        {
            var m = TestCertificate(password);
            return new RegisterRequest { CertType = m.CertType, CertFile = m.CertFile, KeyFile = m.KeyFile, CertPassword = password };
        }

        [Fact]
        public async Task Certificate_IsRegisteredShownAndDeleted_AndAWrongPasswordIsRefused()
        {
            using (var db = NewDb())
            {
                var service = CertificateService(db);
                var refused = await service.RegisterAsync(Register("wrong-password"), "1234567890");
                Assert.False(refused.IsSuccess);
                Assert.StartsWith("인증서를 읽지 못했습니다", refused.Message);
                Assert.Null(service.Get());

                Assert.True((await service.RegisterAsync(Register("test1234!"), "1234567890")).IsSuccess);
                var shown = service.Get();
                Assert.Equal((Inst, "스탠드인약국"), (shown.InstitutionNo, shown.CertName));
                Assert.NotNull(shown.ExpireDate);
                Assert.NotEqual("test1234!", db.LocalCertificates.Single().ProtectedPassword);

                service.Delete();
                Assert.Null(service.Get());
            }
        }

        private (HiraSessionOpener Opener, ClaimCollector Claims, DataConsentRepository Consents) Jobs(PushPushLocalDBContext db)
        {
            var certificates = new LocalCertificateRepository(db);
            var consents = new DataConsentRepository(db);
            consents.Agree(Inst, "1", "test");
            return (new HiraSessionOpener(certificates, Client()),
                new ClaimCollector(new ClaimStore(db), NullLogger<ClaimCollector>.Instance), consents);
        }

        [Fact]
        public async Task ManualCollect_StoresTheRangesRows_AndASecondRunAddsNone()
        {
            using (var db = NewDb())
            {
                Assert.True((await CertificateService(db).RegisterAsync(Register("test1234!"), "1234567890")).IsSuccess);
                var (opener, claims, consents) = Jobs(db);
                var collector = new WarehousingCollector(db, new LocalCertificateRepository(db), opener, claims, NullLogger<WarehousingCollector>.Instance);
                var service = new ManualCollectService(collector, consents);
                var range = new ReqPushCollect { StartDate = "20261101", EndDate = "20261130" };

                var first = await service.CollectAsync(Inst, range);
                Assert.True(first.IsSuccess, first.Message);
                Assert.Equal((2, 2), (first.FetchedCount, first.AppliedCount));
                // claims: the 3 months up to the range's end (202609..202611)
                Assert.True(first.Claim.IsSuccess, first.Claim.Message);
                Assert.Equal((4, 1, 2, 1), (first.Claim.ProgressCount, first.Claim.ReturnedCount, first.Claim.UnpayableCount, first.Claim.NoteCount));

                var second = await service.CollectAsync(Inst, range);
                Assert.Equal((2, 0), (second.FetchedCount, second.AppliedCount));
                Assert.Equal((2, 4), (db.RawWarehousings.Count(), db.ClaimProgresses.Count()));
            }
        }

        [Fact]
        public async Task LiveClaimQuery_GivesTheMonthsAsked()
        {
            using (var db = NewDb())
            {
                Assert.True((await CertificateService(db).RegisterAsync(Register("test1234!"), "1234567890")).IsSuccess);
                var (opener, claims, consents) = Jobs(db);
                var live = new ClaimLiveService(opener, claims, new ClaimQueryService(db), consents);

                var progress = await live.GetProgressAsync(Inst, "202611", "202611");
                Assert.Equal(new[] { "C26110002", "C26110001" }, progress.Data.Items.Select(i => i.ReceiptNo));
                var unclaimed = (await live.GetUnclaimedAsync(Inst, "202610", "202612")).Data;
                Assert.Equal((2, 1, 2), (unclaimed.UnclaimedNotes.Count, unclaimed.Returned.Count, unclaimed.Unpayable.Count));
            }
        }
    }
}
