using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.AppDatabase;
using AgentModel.Model.Enums;
using AgentModel.Model.PushPush;
using APIClient.Interfaces;
using Autofac;
using BeltaDex;
using BeltaDex.Helpers;
using BeltaDex.Scheduler.Interfaces;
using BeltaDex.Security.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PushCollect;
using PushQuery;
using PushQuery.Models;
using Repository;
using Repository.Interfaces;
using Xunit;

namespace Tests
{
    // What the program starts once a user is signed in, through its own container (Program.BuildContainer)
    // and ServiceResolver as RunApplication sets them up, against the stand-in server.
    [Collection("Program")]
    public class StartTests
    {
        private const string Inst = "99350001"; // the HIRA stand-in's institution for the test certificate

        private static readonly Lazy<ILifetimeScope> Scope = new Lazy<ILifetimeScope>(() =>
        {
            var url = StandInServerFixture.EnsureStarted();
            BeltaDex.Properties.Settings.Default["APIHost"] = url;
            BeltaDex.Properties.Settings.Default["HiraBaseUrl"] = url + "/hira";
            var scope = Program.BuildContainer().BeginLifetimeScope();
            ServiceResolver.Initialize(scope);
            return scope;
        });

        private static async Task<IRalviTraApiClient> SignedIn()
        {
            _ = Scope.Value;
            var api = ServiceResolver.Resolve<IRalviTraApiClient>();
            await api.SignInAsync("standin", "standin1234");
            return api;
        }

        // a scheduler's timer callback, run once now
        private static Task Tick(object scheduler, string method) =>
            (Task)scheduler.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scheduler, null);

        [Fact]
        public async Task SignIn_AsTheLoginFormDoes_StoresTheTokens_ThenTheRefusedLicenceStaysRefused()
        {
            _ = Scope.Value;
            var api = ServiceResolver.Resolve<IRalviTraApiClient>();
            var settings = ServiceResolver.Resolve<IUserSettingProvider>();
            settings.Logout();

            var wrong = await Assert.ThrowsAsync<APIResponseException>(() => api.SignInAsync("standin", "wrong"));
            Assert.Equal("잘못된 유저 정보입니다. 아이디와 비밀번호를 확인해 주세요.", wrong.Message);
            Assert.False(settings.IsUserTokenAvailable());

            var result = await api.SignInAsync("standin", "standin1234");
            Assert.True(settings.IsUserTokenAvailable());
            Assert.Equal(result.AccessToken, settings.GetAccessToken());

            // MainForm's first signed-in work: the licence request is refused and nothing makes it valid
            var tokens = ServiceResolver.Resolve<ITokenService>();
            try
            {
                await tokens.InitializeLicense();
                Assert.False(tokens.IsLicenseValid());
            }
            finally
            {
                (tokens as IDisposable)?.Dispose();
            }
        }

        [Fact]
        public async Task LocalCollectTick_CollectsTheDueSchedule_AndLocalSyncTick_UploadsWhatIsPending()
        {
            await SignedIn();
            var receiptNo = "S" + Guid.NewGuid().ToString("N").Substring(0, 10);
            using (var scope = ServiceResolver.BeginScope())
            {
                var db = scope.Resolve<PushPushLocalDBContext>();
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "hira");
                var registered = await scope.Resolve<LocalCertificateService>().RegisterAsync(new RegisterRequest
                {
                    CertType = "der",
                    CertFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signCert.der"))),
                    KeyFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signPri.key"))),
                    CertPassword = "test1234!",
                }, "1234567890");
                Assert.True(registered.IsSuccess, registered.Message);
                scope.Resolve<IDataConsentRepository>().Agree(Inst, "1", "test");

                // one daily schedule, due since midnight and not yet run
                db.CollectSchedules.RemoveRange(db.CollectSchedules.Where(x => x.InstitutionNo == Inst));
                db.SaveChanges();
                var created = scope.Resolve<CollectScheduleQueryService>().Create(Inst,
                    new ReqPushCollectSchedule { IsAutoCollect = true, RepeatType = REPEAT_TYPE.DAILY, CollectTime = "00:00" }, true);
                Assert.True(created.IsSuccess, created.Message);

                // a row collected earlier and not yet uploaded
                var now = DateTime.Now;
                var row = new RawWarehousing
                {
                    PharmacyName = "스탠드인약국", InstitutionNo = Inst, SupplierName = "가나약품", SupplierBizNo = "1112233333",
                    ReceiptNo = receiptNo, Seq = "1", ContractMethod = "M1", SupplyType = "출고", EdiCode = "671800060",
                    DrugName = "노바스크정5", StandardCode = "8806419000101", PackageQty = 1, SupplyQty = 30, SupplyDate = DateTime.Today,
                    SupplyUnitPrice = 100, SupplyTotalPrice = 3000, LotNumber = "L1", SignDate = now, CreationDateTime = now, UpdatedAt = now
                };
                row.MakeMd5Checksum();
                db.RawWarehousings.Add(row);
                db.SaveChanges();
            }

            await Tick(ServiceResolver.Resolve<ILocalCollectScheduler>(), "TickAsync");
            using (var scope = ServiceResolver.BeginScope())
            {
                var schedule = scope.Resolve<PushPushLocalDBContext>().CollectSchedules.Single(x => x.InstitutionNo == Inst && !x.IsDeleted);
                Assert.NotNull(schedule.LastSuccessDateTime);
            }

            await Tick(ServiceResolver.Resolve<ILocalSyncScheduler>(), "TickAsync");
            using (var http = new HttpClient())
            {
                var kept = JArray.Parse(await http.GetStringAsync(StandInServerFixture.BaseUrl + "/standin/push/warehousing"));
                Assert.Contains(kept.SelectMany(x => x["warehousings"]), w => (string)w["receiptNo"] == receiptNo);
            }
        }

        [Fact]
        public async Task PrintLogSyncTick_SendsTheUnsyncedLog_AndMarksItSynced()
        {
            await SignedIn();
            int id;
            using (var scope = ServiceResolver.BeginScope())
            {
                var log = new PrintRequestSyncLog
                {
                    RequestJson = JsonConvert.SerializeObject(new PrintRequestSync { PatientName = "홍길동", HospitalName = "스탠드인의원" }),
                    Status = PrintRequestSyncLogStatus.PrintSuccess,
                };
                scope.Resolve<IPrintRequestSyncLogRepository>().Add(log);
                id = log.Id;
            }

            var scheduler = ServiceResolver.Resolve<IPrintLogSyncScheduler>();
            scheduler.InitializePrintLogSyncSchedule();
            await Tick(scheduler, "ExecutePrintLogSyncInternal");

            using (var scope = ServiceResolver.BeginScope())
            {
                var synced = scope.Resolve<AppDBContext>().PrintRequestSyncLog.Single(x => x.Id == id);
                Assert.Equal(PrintRequestSyncLogStatus.Success, synced.Status);
                Assert.NotNull(synced.RequestId);
            }
        }
    }
}
