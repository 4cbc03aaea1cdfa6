using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
        private const string Inst = "12345678";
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
        private static RawWarehousing Row(string receiptNo, string drugName, DateTime supplyDate, DateTime? expiration = null)
        {
            var now = DateTime.Now;
            var row = new RawWarehousing
            {
                PharmacyName = "테스트약국", InstitutionNo = Inst, SupplierName = "가나약품", SupplierBizNo = "1112233333",
                ReceiptNo = receiptNo, Seq = "1", ContractMethod = "M1", SupplyType = "출고", EdiCode = "641900010",
                DrugName = drugName, StandardCode = "8806419000101", PackageQty = 1, SupplyQty = 30, SupplyDate = supplyDate,
                SupplyUnitPrice = 100, SupplyTotalPrice = 3000, LotNumber = "L1", ExpirationDate = expiration,
                SignDate = now, CreationDateTime = now, UpdatedAt = now
            };
            row.MakeMd5Checksum();
            return row;
        }

        /// <summary>서버 /push/sync/* 자리: 받은 본문을 남기고, fail 이 켜져 있으면 500.</summary>
        private class SyncServer : HttpMessageHandler
        {
            public readonly List<(string Path, JObject Body)> Received = new List<(string, JObject)>();
            public bool Fail;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                if (Fail) return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("down") };
                var body = JObject.Parse(await request.Content.ReadAsStringAsync());
                Received.Add((request.RequestUri.AbsolutePath, body));
                var rows = (JArray)(body["warehousings"] ?? body["schedules"] ?? body["rows"] ?? new JArray());
                var json = "{\"success\":true,\"message\":\"OK\",\"data\":{\"appliedCount\":" + rows.Count + ",\"acceptedLocalId\":" + ((long?)body["maxLocalId"] ?? 0) + "}}";
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            }
        }

        [Fact]
        public async Task SyncWorker_RetriesAFailedUpload_ThenSendsOnlyNewRows()
        {
            var server = new SyncServer { Fail = true };
            var http = new HttpClient(server);
            var uploader = new HttpSyncUploader(() => new SyncEndpoint { ApiHost = "http://127.0.0.1:5080", AccessToken = "t" }, () => http);
            using (var db = NewDb())
            {
                db.LocalCertificates.Add(new LocalCertificate { InstitutionNo = Inst, CertType = "PFX", CertFile = "x", CertName = "테스트" });
                db.DataConsents.Add(new DataConsent { InstitutionNo = Inst, IsAgreed = true, AgreedAt = DateTime.Now });
                db.RawWarehousings.AddRange(Row("R1", "가나정", DateTime.Today), Row("R2", "다라정", DateTime.Today));
                db.SaveChanges();

                var failed = await new SyncWorker(db, uploader).RunAsync(DateTime.Now);
                Assert.True(failed.HasFailure);
                Assert.Equal(1, db.SyncStates.Find(nameof(RawWarehousing)).ConsecutiveFailureCount);

                server.Fail = false;
                var first = await new SyncWorker(db, uploader).RunAsync(DateTime.Now);
                Assert.False(first.HasFailure);
                Assert.Equal(2, server.Received.Single(x => x.Path == "/push/sync/warehousing").Body["warehousings"].Count());

                db.RawWarehousings.Add(Row("R3", "마바정", DateTime.Today));
                db.SaveChanges();
                server.Received.Clear();
                await new SyncWorker(db, uploader).RunAsync(DateTime.Now);

                var sent = server.Received.Single();
                Assert.Equal("/push/sync/warehousing", sent.Path);
                Assert.Equal("R3", (string)sent.Body["warehousings"].Single()["receiptNo"]);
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
                new DataConsentRepository(db).Agree(Inst, "v1", "tester");
                var created = new CollectScheduleQueryService(db).Create(Inst, new ReqPushCollectSchedule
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

                var march = service.GetList(Inst, new WarehousingListQuery { FromDate = "20260301", ToDate = "20260331" });
                Assert.Equal(new[] { "R2", "R1" }, march.Items.Select(x => x.ReceiptNo));
                Assert.Equal(2, march.TotalCount);
                Assert.Empty(service.GetList(Inst, new WarehousingListQuery { FromDate = "20250101", ToDate = "20250131" }).Items);
            }
        }

        /// <summary>기준정보 서버 자리: /api/reference/price-history 에 약가 이력을 답하거나, down 이면 503.</summary>
        private class ReferenceServer : HttpMessageHandler
        {
            public bool Down;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                if (Down) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("") };
                Assert.Equal("/api/reference/price-history", request.RequestUri.AbsolutePath);
                Assert.Equal("Bearer t", request.Headers.Authorization.ToString());
                var body = JObject.Parse(await request.Content.ReadAsStringAsync());
                Assert.Equal("641900010", (string)body["ediCodes"].Single());
                var json = "{\"success\":true,\"data\":[" +
                    "{\"ediCode\":\"641900010\",\"appliedDate\":\"2025-06-01\",\"price\":1000,\"benefitType\":\"급여\"}," +
                    "{\"ediCode\":\"641900010\",\"appliedDate\":\"2026-03-01\",\"price\":900,\"benefitType\":\"급여\"}]}";
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            }
        }

        [Fact]
        public async Task DrugPriceCut_IsMatchedToPurchases_AndAReferenceOutageThrowsUnavailable()
        {
            var server = new ReferenceServer();
            var http = new HttpClient(server);
            var reference = new HttpReferenceDataSource(() => new ApiEndpoint { ApiHost = "http://127.0.0.1:5080", AccessToken = "t" }, () => http);
            using (var db = NewDb())
            {
                db.RawWarehousings.Add(Row("R1", "가나정", new DateTime(2026, 2, 10)));
                db.SaveChanges();
                var service = new DrugPriceQueryService(db, reference);

                var list = await service.GetListAsync(Inst, new DrugPriceQuery(), new DateTime(2026, 3, 15));
                var item = list.Items.Single();
                Assert.Equal(1000m, item.BeforePrice);
                Assert.Equal(900m, item.AfterPrice);
                Assert.True(item.IsPriceCut);
                Assert.Equal(1, item.WarehousingCount);

                server.Down = true;
                await Assert.ThrowsAsync<ReferenceUnavailableException>(() => service.GetListAsync(Inst, new DrugPriceQuery(), new DateTime(2026, 3, 15)));
            }
        }
    }
}
