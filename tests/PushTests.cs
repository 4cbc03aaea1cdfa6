using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AgentModel.Model.PushPush;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PushSync;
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
        public async Task SyncWorker_RetriesAFailedUpload()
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

                var kept = JArray.Parse(await http.GetStringAsync(baseUrl + "/standin/push/warehousing"))
                    .Where(x => (string)x["institutionNo"] == _inst).ToList();
                Assert.Equal(new[] { "R1,R2" }, kept.Select(x => string.Join(",", x["warehousings"].Select(w => (string)w["receiptNo"]))));
                Assert.Equal(0, db.SyncStates.Find(nameof(RawWarehousing)).ConsecutiveFailureCount);
            }
        }
    }
}
