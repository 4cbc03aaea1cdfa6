using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Model.PushPush;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PushCollect;
using PushQuery;
using PushQuery.Models;
using PushQuery.Reference;
using PushSync;
using Repository;
using Xunit;

namespace Tests
{
    public class PushTests : IDisposable
    {
        private readonly string _inst = "T" + Guid.NewGuid().ToString("N").Substring(0, 9);
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "pushpush-" + Guid.NewGuid().ToString("N") + ".db");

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

        /// <summary>입고 한 줄을 수집기(WarehousingCollector.MapToEntity)처럼 만든다.</summary>
        private RawWarehousing Row(string receiptNo, string drugName, DateTime supplyDate)
        {
            var now = DateTime.Now;
            var row = new RawWarehousing
            {
                PharmacyName = "테스트약국", InstitutionNo = _inst, SupplierName = "가나약품", SupplierBizNo = "1112233333",
                ReceiptNo = receiptNo, Seq = "1", ContractMethod = "M1", SupplyType = "출고", EdiCode = "671800060",
                DrugName = drugName, StandardCode = "8806419000101", PackageQty = 1, SupplyQty = 30, SupplyDate = supplyDate,
                SupplyUnitPrice = 100, SupplyTotalPrice = 3000, LotNumber = "L1",
                SignDate = now, CreationDateTime = now, UpdatedAt = now
            };
            row.MakeMd5Checksum();
            return row;
        }

        [Fact]
        public async Task SyncWorker_RetriesAFailedUpload_ThenSendsOnlyNewRows()
        {
            var baseUrl = StandInServerFixture.EnsureStarted();
            var http = new HttpClient();
            var endpoint = new SyncEndpoint { ApiHost = baseUrl, AccessToken = "not-a-token" };
            var uploader = new HttpSyncUploader(() => endpoint, () => http);
            using (var db = NewDb())
            {
                db.LocalCertificates.Add(new LocalCertificate { InstitutionNo = _inst, CertType = "DER", CertFile = "x", CertName = "테스트" });
                db.DataConsents.Add(new DataConsent { InstitutionNo = _inst, IsAgreed = true, AgreedAt = DateTime.Now });
                db.RawWarehousings.AddRange(Row("R1", "가나정", DateTime.Today), Row("R2", "다라정", DateTime.Today));
                db.SaveChanges();

                // The stand-in refuses the token (401): nothing is marked, the failure is counted.
                Assert.True((await new SyncWorker(db, uploader).RunAsync(DateTime.Now)).HasFailure);
                Assert.Equal(1, db.SyncStates.Find(nameof(RawWarehousing)).ConsecutiveFailureCount);

                var signIn = await http.PostAsync(baseUrl + "/api/auth/signin",
                    new StringContent("{\"userId\":\"standin\",\"password\":\"standin1234\"}", Encoding.UTF8, "application/json"));
                endpoint.AccessToken = (string)JObject.Parse(await signIn.Content.ReadAsStringAsync())["data"]["accessToken"];
                Assert.False((await new SyncWorker(db, uploader).RunAsync(DateTime.Now)).HasFailure);

                db.RawWarehousings.Add(Row("R3", "마바정", DateTime.Today));
                db.SaveChanges();
                await new SyncWorker(db, uploader).RunAsync(DateTime.Now);

                var kept = JArray.Parse(await http.GetStringAsync(baseUrl + "/standin/push/warehousing"))
                    .Where(x => (string)x["institutionNo"] == _inst).ToList();
                Assert.Equal(new[] { "R1,R2", "R3" }, kept.Select(x => string.Join(",", x["warehousings"].Select(w => (string)w["receiptNo"]))));
                Assert.Equal(0, db.SyncStates.Find(nameof(RawWarehousing)).ConsecutiveFailureCount);
            }
        }

        /// <summary>수집 자리: 불린 기간만 남기고 성공을 돌려준다.</summary>
        private class RecordingCollector : WarehousingCollector
        {
            public readonly List<(DateTime From, DateTime To)> Calls = new List<(DateTime, DateTime)>();
            public RecordingCollector() : base(null, null, null, null, null) { }

            public override Task<CollectResult> CollectAsync(string institutionNo, DateTime from, DateTime to,
                CancellationToken ct = default, bool collectClaims = false)
            {
                Calls.Add((from, to));
                return Task.FromResult(CollectResult.Ok(1, 1, 1));
            }
        }

        [Fact]
        public async Task CreatedSchedule_RunsOnceAtItsTime()
        {
            using (var db = NewDb())
            {
                new DataConsentRepository(db).Agree(_inst, "v1", "tester");
                var created = new CollectScheduleQueryService(db).Create(_inst, new ReqPushCollectSchedule
                {
                    IsAutoCollect = true, RepeatType = REPEAT_TYPE.DAILY, CollectTime = "09:00"
                }, true);
                Assert.True(created.IsSuccess, created.Message);

                var collector = new RecordingCollector();
                var runner = new CollectTickRunner(db, collector, new DataConsentRepository(db), null);
                var day = new DateTime(2026, 3, 2);

                Assert.Equal(0, (await runner.RunDueAsync(day.AddHours(9).AddMinutes(-1), 7)).RanCount);
                Assert.Equal(1, (await runner.RunDueAsync(day.AddHours(9), 7)).SucceededCount);
                Assert.Equal((day.AddDays(-6), day), collector.Calls.Single());
                Assert.Equal(0, (await runner.RunDueAsync(day.AddHours(10), 7)).RanCount);
            }
        }

        [Fact]
        public void WarehousingList_FiltersBySupplyDate_AndAnEmptyRangeGivesAnEmptyList()
        {
            using (var db = NewDb())
            {
                db.RawWarehousings.AddRange(Row("R1", "가나정", new DateTime(2026, 3, 1)),
                    Row("R2", "다라정", new DateTime(2026, 3, 31)), Row("R3", "마바정", new DateTime(2026, 4, 1)));
                db.SaveChanges();
                var service = new WarehousingQueryService(db);

                var march = service.GetList(_inst, new WarehousingListQuery { FromDate = "20260301", ToDate = "20260331" });
                Assert.Equal(new[] { "R2", "R1" }, march.Items.Select(x => x.ReceiptNo));
                Assert.Equal(2, march.TotalCount);
                Assert.Empty(service.GetList(_inst, new WarehousingListQuery { FromDate = "20250101", ToDate = "20250131" }).Items);
            }
        }

        [Fact]
        public async Task DrugPriceCut_IsMatchedToPurchases_AndAReferenceOutageThrowsUnavailable()
        {
            var baseUrl = StandInServerFixture.EnsureStarted();
            var http = new HttpClient();
            using (var db = NewDb())
            {
                // The stand-in's 671800060 went from 468 (2024-01-01) to 421 (2025-04-01).
                db.RawWarehousings.Add(Row("R1", "가나정", new DateTime(2025, 2, 10)));
                db.SaveChanges();
                var service = new DrugPriceQueryService(db, new HttpReferenceDataSource(() => new ApiEndpoint { ApiHost = baseUrl }, () => http));

                var item = (await service.GetListAsync(_inst, new DrugPriceQuery(), new DateTime(2025, 4, 15))).Items.Single();
                Assert.Equal((468m, 421m, true, 1), (item.BeforePrice.Value, item.AfterPrice, item.IsPriceCut, item.WarehousingCount));

                var down = new DrugPriceQueryService(db, new HttpReferenceDataSource(() => new ApiEndpoint { ApiHost = "http://127.0.0.1:9" }, () => http));
                await Assert.ThrowsAsync<ReferenceUnavailableException>(() => down.GetListAsync(_inst, new DrugPriceQuery(), new DateTime(2025, 4, 15)));
            }
        }
    }
}
