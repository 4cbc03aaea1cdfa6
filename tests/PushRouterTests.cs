using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Interfaces;
using AgentModel.Model.PushPush;
using Autofac;
using BeltaDex.Helpers;
using BeltaDex.Scheduler;
using BeltaDex.Scheduler.Interfaces;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// pushpush.db's path is fixed beside the program (FileUtils.GetDatabaseFolderPath): a file already there
    /// is put aside for the run and put back after it.
    /// </summary>
    public class PushPushDbAside : IDisposable
    {
        public static readonly string DbPath = Path.Combine(AgentModel.Util.FileUtils.GetDatabaseFolderPath(), "pushpush.db");
        private readonly string _aside = DbPath + ".before-tests";

        public PushPushDbAside()
        {
            if (File.Exists(DbPath) && !File.Exists(_aside)) File.Move(DbPath, _aside);
        }

        public static void Delete()
        {
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(DbPath + suffix);
        }

        public void Dispose()
        {
            Delete();
            if (File.Exists(_aside)) File.Move(_aside, DbPath);
        }
    }

    /// <summary>The page's /push/* requests, through PushLocalApiRouter as MainWebViewUserControl hands them on.</summary>
    [Collection("ServiceResolver")]
    public class PushRouterTests : IClassFixture<PushPushDbAside>, IDisposable
    {
        private const string Inst = "99350001"; // the HIRA stand-in's institution for the test certificate
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly Assembly Program = typeof(ServiceResolver).Assembly;
        private static readonly ApplicationSettingsBase Settings =
            (ApplicationSettingsBase)Program.GetType("BeltaDex.Properties.Settings").GetProperty("Default", Any).GetValue(null);

        private readonly string _baseUrl = StandInServerFixture.EnsureStarted();
        private readonly IContainer _container;
        private readonly ILifetimeScope _scope;
        private readonly CoreWebView2Environment _env = CoreWebView2Environment.CreateAsync().Result;

        public PushRouterTests()
        {
            PushPushDbAside.Delete();
            Settings["APIHost"] = _baseUrl;
            Settings["HiraBaseUrl"] = _baseUrl + "/hira";
            // as RunApplication does
            _container = (IContainer)Program.GetType("BeltaDex.Program").GetMethod("BuildContainer").Invoke(null, null);
            _scope = _container.BeginLifetimeScope();
            ServiceResolver.Initialize(_scope);
        }

        public void Dispose()
        {
            // a collection's upload runs on after the answer (RequestSyncNow): it ends before the file goes
            var sync = ServiceResolver.Resolve<ILocalSyncScheduler>();
            for (var i = 0; i < 100 && (int)typeof(LocalSyncScheduler).GetField("_running", Any).GetValue(sync) != 0; i++) Thread.Sleep(100);
            _scope.Dispose();
            _container.Dispose();
            foreach (var name in new[] { "APIHost", "HiraBaseUrl" }) Settings[name] = Settings.Properties[name].DefaultValue;
            Settings["AccessToken"] = null;
            Settings.Save();
        }

        /// <summary>One request as MainWebViewUserControl gets it from the page; the JSON the router answers.</summary>
        private async Task<JObject> Send(string method, string pathAndQuery, object body = null)
        {
            var headers = (CoreWebView2HttpRequestHeaders)Activator.CreateInstance(typeof(CoreWebView2HttpRequestHeaders), Any, null,
                new object[] { new Dictionary<string, string>() }, null);
            var content = body == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
            var request = Activator.CreateInstance(typeof(CoreWebView2WebResourceRequest), Any, null,
                new object[] { _baseUrl + pathAndQuery, method, content, headers }, null);
            var args = (CoreWebView2WebResourceRequestedEventArgs)Activator.CreateInstance(typeof(CoreWebView2WebResourceRequestedEventArgs), Any, null,
                new[] { request }, null);
            Assert.True(PushLocalApiRouter.ShouldHandle(new Uri(_baseUrl + pathAndQuery)));
            await PushLocalApiRouter.HandleAsync(_env, args);
            var stream = (Stream)typeof(CoreWebView2WebResourceResponse).GetProperty("Content", Any).GetValue(args.Response);
            return JObject.Parse(new StreamReader(stream, Encoding.UTF8).ReadToEnd());
        }

        private static object Certificate(string password)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "hira");
            return new
            {
                certType = "DER", certPassword = password,
                certFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signCert.der"))),
                keyFile = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "signPri.key"))),
            };
        }

        /// <summary>The test certificate registered and data transfer agreed, as the page does it.</summary>
        private async Task Register()
        {
            Assert.True((bool)(await Send("POST", "/push/certificate", Certificate("test1234!")))["isSuccess"]);
            Assert.True((bool)(await Send("PUT", "/push/consent", new { isAgreed = true, termsVersion = "1" }))["isSuccess"]);
        }

        private Task<JObject> Collect(string from, string to) => Send("POST", "/push/collect", new { startDate = from, endDate = to });

        private static IEnumerable<string> Col(JToken items, string name) => items.Select(x => (string)x[name]);

        // ── certificate, collection, live claims ──

        [Fact]
        public async Task Certificate_IsRegisteredShownAndDeleted_AndAWrongPasswordIsRefused()
        {
            Assert.Equal("404", (string)(await Send("GET", "/push/certificate"))["responseCode"]);
            var refused = await Send("POST", "/push/certificate", Certificate("wrong-password"));
            Assert.False((bool)refused["isSuccess"]);
            Assert.StartsWith("인증서를 읽지 못했습니다", (string)refused["message"]);

            Assert.True((bool)(await Send("POST", "/push/certificate", Certificate("test1234!")))["isSuccess"]);
            var shown = (await Send("GET", "/push/certificate"))["data"];
            Assert.Equal((Inst, "스탠드인약국"), ((string)shown["institutionNo"], (string)shown["certName"]));
            Assert.NotEqual("test1234!", _scope.Resolve<PushPushLocalDBContext>().LocalCertificates.Single().ProtectedPassword);

            Assert.True((bool)(await Send("DELETE", "/push/certificate"))["isSuccess"]);
            Assert.Equal("404", (string)(await Send("GET", "/push/certificate"))["responseCode"]);
        }

        [Fact]
        public async Task Collect_StoresTheRangesRows_AndASecondRunAddsNone()
        {
            await Register();
            var first = (await Collect("20261101", "20261130"))["data"];
            Assert.Equal((2, 2, true), ((int)first["fetchedCount"], (int)first["appliedCount"], (bool)first["claim"]["isSuccess"]));
            var second = (await Collect("20261101", "20261130"))["data"];
            Assert.Equal((2, 0), ((int)second["fetchedCount"], (int)second["appliedCount"]));
            Assert.Equal(2, _scope.Resolve<PushPushLocalDBContext>().RawWarehousings.Count());
        }

        [Fact]
        public async Task LiveClaims_GiveTheMonthsAsked()
        {
            await Register();
            var progress = (await Send("GET", "/push/claim-progress?fromMonth=202611&toMonth=202611"))["data"];
            Assert.Equal(new[] { "C26110002", "C26110001" }, Col(progress["items"], "receiptNo"));
            var unclaimed = (await Send("GET", "/push/claim-unclaimed?fromMonth=202610&toMonth=202612"))["data"];
            Assert.Equal((2, 1, 2), (unclaimed["unclaimedNotes"].Count(), unclaimed["returned"].Count(), unclaimed["unpayable"].Count()));
        }

        // ── the pharmacy-data jobs ──

        [Fact]
        public async Task PurchaseListAndSummary_FilterTheRange_AndAnEmptyRangeGivesAnEmptyList()
        {
            await Register();
            await Collect("20261001", "20261231");
            var november = (await Send("GET", "/push?fromDate=20261101&toDate=20261130"))["data"];
            Assert.Equal(new[] { "R2026112001", "R2026111201" }, Col(november["items"], "receiptNo"));
            var supplier = (await Send("GET", "/push?fromDate=20261001&toDate=20261231&supplierName=" + Uri.EscapeDataString("가나약품")))["data"];
            Assert.Equal(3, (int)supplier["totalCount"]);
            var byCompany = (await Send("GET", "/push/summary?groupBy=company&fromDate=20261001&toDate=20261231"))["data"];
            Assert.Equal(new[] { 3, 2 }, byCompany.Select(x => (int)x["itemCount"]).OrderByDescending(x => x));

            var empty = await Send("GET", "/push?fromDate=20250101&toDate=20250131");
            Assert.True((bool)empty["isSuccess"]);
            Assert.Empty(empty["data"]["items"]);
            Assert.Empty((await Send("GET", "/push/summary?fromDate=20250101&toDate=20250131"))["data"]);
        }

        [Fact]
        public async Task Expiration_IsListedByBand()
        {
            await Register();
            await Collect("20261001", "20261231");
            // 시험시럽 (2027-11-30) in the within-a-year band while it is under a year away; the return is no stock
            var bands = (await Send("GET", "/push/expiration"))["data"];
            Assert.Equal(4, (int)bands["totalCount"]);
            var year = (await Send("GET", "/push/expiration?bucket=5"))["data"]["items"];
            Assert.All(year, x => Assert.InRange(DateTime.Parse((string)x["expirationDate"]), DateTime.Today.AddMonths(6), DateTime.Today.AddDays(365)));
            Assert.Equal((int)bands["bucketCounts"].Single(x => (int)x["bucket"] == 5)["count"], year.Count());
        }

        [Fact]
        public async Task SavedClaims_AreReadForTheMonthsAsked()
        {
            await Register();
            await Collect("20261101", "20261130");
            var progress = (await Send("GET", "/push/claim-progress/saved?fromMonth=202611&toMonth=202611"))["data"];
            Assert.Equal(new[] { "C26110002", "C26110001" }, Col(progress["items"], "receiptNo"));
            var unclaimed = (await Send("GET", "/push/claim-unclaimed/saved?fromMonth=202609&toMonth=202611"))["data"];
            Assert.Equal((1, 1, 2), (unclaimed["unclaimedNotes"].Count(), unclaimed["returned"].Count(), unclaimed["unpayable"].Count()));
            Assert.Empty((await Send("GET", "/push/claim-progress/saved?fromMonth=202501&toMonth=202501"))["data"]["items"]);
        }

        /// <summary>Purchases of the stand-in's reference drugs, put in as WarehousingCollector.MapToEntity does.</summary>
        private void PutPurchases()
        {
            var db = _scope.Resolve<PushPushLocalDBContext>();
            RawWarehousing Row(string receiptNo, string edi, string name, string lot, DateTime supplyDate)
            {
                var row = new RawWarehousing
                {
                    PharmacyName = "스탠드인약국", InstitutionNo = Inst, SupplierName = "가나약품", SupplierBizNo = "1018100001",
                    ReceiptNo = receiptNo, Seq = "1", ContractMethod = "1", SupplyType = "출고", EdiCode = edi, DrugName = name,
                    StandardCode = "88" + edi, PackageQty = 1, SupplyQty = 30, SupplyDate = supplyDate, SupplyUnitPrice = 100,
                    SupplyTotalPrice = 3000, LotNumber = lot, SignDate = DateTime.Now, CreationDateTime = DateTime.Now, UpdatedAt = DateTime.Now
                };
                row.MakeMd5Checksum();
                return row;
            }
            db.RawWarehousings.AddRange(Row("R1", "671800060", "노바스크정5밀리그램", "N1", new DateTime(2025, 2, 10)),
                Row("R2", "642102570", "무코스타정100밀리그램(레바미피드)", "M24011", new DateTime(2025, 1, 20)));
            db.SaveChanges();
        }

        [Fact]
        public async Task DrugPriceAndRecall_MatchTheReferenceData_AndAnOutageAnswersUnavailable()
        {
            await Register();
            PutPurchases();
            // the stand-in's 671800060 went from 468 to 421 on 2025-04-01
            var price = (await Send("GET", "/push/drug-price?months=36"))["data"]["items"].Single();
            Assert.Equal(("671800060", 468m, 421m, true), ((string)price["ediCode"], (decimal)price["beforePrice"], (decimal)price["afterPrice"], (bool)price["isPriceCut"]));
            var recall = (await Send("GET", "/push/recall"))["data"]["items"].Single();
            Assert.Equal(("M24011", "LotMatch"), ((string)recall["recallLotNumber"], ((PushQuery.Models.PushRecallMatchType)(int)recall["matchType"]).ToString()));

            Settings["APIHost"] = "http://127.0.0.1:9";
            var down = await Send("GET", "/push/drug-price?months=36");
            Assert.Equal((false, "기준정보를 불러오지 못했습니다. 인터넷 연결을 확인해 주세요."), ((bool)down["isSuccess"], (string)down["message"]));
            Assert.False((bool)(await Send("GET", "/push/recall"))["isSuccess"]);
        }

        [Fact]
        public async Task ProcessStatus_MarksPriceAndRecallRows()
        {
            await Register();
            PutPurchases();
            Assert.True((bool)(await Send("PUT", "/push/drug-price/process", new { ediCode = "671800060", isProcessed = true }))["isSuccess"]);
            Assert.Equal(0, (int)(await Send("GET", "/push/drug-price?months=36"))["data"]["unprocessedCount"]);
            var id = (long)(await Send("GET", "/push/recall"))["data"]["items"][0]["id"];
            Assert.True((bool)(await Send("PUT", "/push/recall/process", new { ids = new[] { id }, isProcessed = true }))["isSuccess"]);
            Assert.True((bool)(await Send("GET", "/push/recall"))["data"]["items"][0]["isProcessed"]);
            Assert.Equal("404", (string)(await Send("PUT", "/push/drug-price/process", new { ediCode = "000000000", isProcessed = true }))["responseCode"]);
        }

        [Fact]
        public async Task Schedules_AreCreatedReadUpdatedDeleted_AndTheTimerRunsADueOne()
        {
            await Register();
            var created = (await Send("POST", "/push/collect-schedule", new { isAutoCollect = true, repeatType = 1, collectTime = "00:00" }))["data"];
            var id = (long)created["scheduleId"];
            Assert.Equal("매일 00:00", (string)(await Send("GET", "/push/collect-schedule/" + id))["data"]["repeatDescription"]);

            // what LocalCollectScheduler's timer does on a tick: today's 00:00 has passed, so the schedule runs, once
            var scheduler = (LocalCollectScheduler)ServiceResolver.Resolve<ILocalCollectScheduler>();
            var tick = typeof(LocalCollectScheduler).GetMethod("TickAsync", Any);
            await (Task)tick.Invoke(scheduler, null);
            var ran = (await Send("GET", "/push/collect-schedule"))["data"].Single();
            Assert.True(ran["lastSuccessAt"].Type == JTokenType.Date, ran.ToString());
            await (Task)tick.Invoke(scheduler, null);
            Assert.Equal((DateTime?)ran["lastRunAt"], (DateTime?)(await Send("GET", "/push/collect-schedule"))["data"].Single()["lastRunAt"]);

            var updated = await Send("PUT", "/push/collect-schedule/" + id, new { isAutoCollect = true, repeatType = 1, collectTime = "23:30" });
            Assert.Equal("매일 23:30", (string)updated["data"]["repeatDescription"]);
            Assert.True((bool)(await Send("DELETE", "/push/collect-schedule/" + id))["isSuccess"]);
            Assert.Empty((await Send("GET", "/push/collect-schedule"))["data"]);
        }

        [Fact]
        public async Task Consent_IsAgreedRevokedAndItsDataPurged()
        {
            await Register();
            await Collect("20261101", "20261130");
            Assert.True((bool)(await Send("GET", "/push/consent"))["data"]["isAgreed"]);

            var purged = (await Send("DELETE", "/push/consent/data"))["data"];
            Assert.Equal((true, 2 + 4 + 1 + 2 + 1), ((bool)purged["isAgreed"], (int)purged["purgedCount"]));
            Assert.Empty((await Send("GET", "/push?fromDate=20261101&toDate=20261130"))["data"]["items"]);

            await Collect("20261101", "20261130");
            var revoked = (await Send("PUT", "/push/consent", new { isAgreed = false, deleteCollected = true }))["data"];
            Assert.Equal((true, false, 10), ((bool)revoked["agreed"], (bool)revoked["isAgreed"], (int)revoked["purgedCount"]));
            Assert.False((bool)(await Collect("20261101", "20261130"))["data"]["isSuccess"]);
        }

        [Fact]
        public async Task Mode_IsLocal()
        {
            Assert.True((bool)(await Send("GET", "/push/mode"))["data"]["isLocal"]);
        }

        /// <summary>Upload after a collection: LocalSyncScheduler → SyncWorker → HttpSyncUploader → the stand-in's /push/sync/*.</summary>
        [Fact]
        public async Task Sync_AfterACollection_SendsOnlyNewRowsTheSecondTime()
        {
            var http = new HttpClient();
            var signIn = await http.PostAsync(_baseUrl + "/api/auth/signin",
                new StringContent("{\"userId\":\"standin\",\"password\":\"standin1234\"}", Encoding.UTF8, "application/json"));
            var settings = _scope.Resolve<IUserSettingProvider>();
            settings.SetAccessToken((string)JObject.Parse(await signIn.Content.ReadAsStringAsync())["data"]["accessToken"]);
            async Task<List<JToken>> Kept(string kind) => JArray.Parse(await http.GetStringAsync(_baseUrl + "/standin/push/" + kind))
                .Where(x => (string)x["institutionNo"] == Inst).ToList();
            async Task<List<string>> Uploaded(Func<Task> collect)
            {
                var before = (await Kept("warehousing")).Count;
                var metaBefore = (await Kept("certificate-meta")).Count;
                await collect();
                // certificate meta is the run's last upload
                for (var i = 0; i < 100 && (await Kept("certificate-meta")).Count == metaBefore; i++) await Task.Delay(100);
                await Task.Delay(500);
                return (await Kept("warehousing")).Skip(before).SelectMany(x => Col(x["warehousings"], "receiptNo")).ToList();
            }

            await Register();
            Assert.Equal(new[] { "R2026100501", "R2026100501" }, await Uploaded(() => Collect("20261001", "20261031")));
            Assert.Equal(new[] { "R2026111201", "R2026112001" }, (await Uploaded(() => Collect("20261001", "20261130"))).OrderBy(x => x));
        }
    }
}
