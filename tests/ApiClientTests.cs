using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using AgentModel.Common;
using AgentModel.Events;
using AgentModel.Interfaces;
using AgentModel.MedicationGuide;
using AgentModel.Model;
using AgentModel.Model.API.Requests.Auth;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.AppDatabase;
using AgentModel.Model.DrugInfo.DBContext;
using AgentModel.Model.MedicationGuide;
using APIClient.Interfaces;
using Autofac;
using BeltaDex;
using BeltaDex.Handler;
using BeltaDex.Helpers;
using BeltaDex.Scheduler;
using BeltaDex.Scheduler.Interfaces;
using BeltaDex.Security.Interfaces;
using Newtonsoft.Json;
using Repository.Interfaces;
using Utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's services as Program.BuildContainer() registers them (ServiceResolver initialised as RunApplication
    /// does), with Properties.Settings' APIHost on the stand-in. What the program stores (user settings, its databases,
    /// config.json and downloads beside the test dll) starts empty and is removed again on Dispose.
    /// </summary>
    public sealed class ProgramScope : IDisposable
    {
        private readonly IContainer _container;
        public readonly ILifetimeScope Scope;

        public ProgramScope(string apiHost = null)
        {
            Clean();
            BeltaDex.Properties.Settings.Default["APIHost"] = apiHost ?? StandInServerFixture.EnsureStarted();
            _container = Program.BuildContainer();
            Scope = _container.BeginLifetimeScope();
            ServiceResolver.Initialize(Scope);
            Get<IRxEventHandler>();   // as RunApplication resolves it first, on the thread it keeps its context from
        }

        public T Get<T>() => Scope.Resolve<T>();
        public IUserSettingProvider Settings => Get<IUserSettingProvider>();
        public IRalviTraApiClient Client => Get<IRalviTraApiClient>();
        public Task SignIn() => Client.SignInAsync("standin", "standin1234");

        public void Dispose()
        {
            Scope.Dispose();
            _container.Dispose();
            Clean();
        }

        private static void Clean()
        {
            BeltaDex.Properties.Settings.Default.Reset();
            // Mono keeps the user settings in <LocalApplicationData>/<company>/<exe name>_<evidence>/user.config.
            var settingsDirs = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                .SelectMany(d => Directory.GetDirectories(d, "Tests_*"));
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var d in settingsDirs.Concat(new[] { AgentModel.Util.FileUtils.GetDatabaseFolderPath(), Path.Combine(dir, "Downloads"), Path.Combine(dir, "ExtractedDB"), Path.Combine(dir, "Files") }))
                if (Directory.Exists(d)) Directory.Delete(d, true);
            File.Delete(Constants.CONFIG_JSON_PATH);
        }

        public static async Task Post(string path) =>
            (await new HttpClient().PostAsync(StandInServerFixture.BaseUrl + path, null)).EnsureSuccessStatusCode();

        public static async Task Until(Func<bool> done, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
            Assert.True(done());
        }
    }

    // Tests that build the program's container share its process-wide settings, files and ServiceResolver: one at a time.
    [Collection("ServiceResolver")]
    public class ApiClientTests
    {
        [Fact]
        public async Task SignIn_UserInfoWithLogoAndStamp_ETag_SignOut()
        {
            using (var program = new ProgramScope())
            {
                var settings = program.Settings;
                var refused = await Assert.ThrowsAsync<APIResponseException>(() => program.Client.SignInAsync("standin", "wrong"));
                Assert.Contains("잘못된 유저", refused.Message);
                Assert.False(settings.IsUserTokenAvailable());

                await program.SignIn();
                Assert.True(settings.IsUserTokenAvailable());
                await settings.LoadUserInfo();
                Assert.Equal("스탠드인약국", settings.GetUserPharmName());

                // The print data fetches logo and stamp into the settings; unchanged ETags keep what is held.
                var withLogo = new AgentModel.Model.WebView2Message.vo.PrintOptions { 약국정보표시방법 = true, 기본도장이미지사용여부 = true };
                var data = await RalvitraRequestConverter.GenerateRalvitraServerDataType(program.Client, settings, withLogo, true);
                Assert.StartsWith("data:image/png;base64,", data.Logo);
                Assert.StartsWith("data:image/png;base64,", data.PharmStampImage);
                var etag = settings.GetUserLogoETAG();
                settings.SetUserLogoBase64Blob("kept");
                await RalvitraRequestConverter.GenerateRalvitraServerDataType(program.Client, settings, withLogo, true);
                Assert.Equal("kept", settings.GetUserLogoBase64Blob());
                await ProgramScope.Post("/standin/images/bump");
                await RalvitraRequestConverter.GenerateRalvitraServerDataType(program.Client, settings, withLogo, true);
                Assert.NotEqual(etag, settings.GetUserLogoETAG());
                Assert.StartsWith("data:image/png;base64,", settings.GetUserLogoBase64Blob());

                settings.Logout();
                Assert.False(settings.IsUserTokenAvailable());
                Assert.Null(settings.GetUserPharmName());
            }
        }

        [Fact]
        public async Task Tokens_RefreshedNearExpiry_ByApiExecutorAndTokenServiceTimers()
        {
            // A second stand-in whose access tokens live 4 minutes: inside the 5 minutes before expiry that both refresh.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dll = Path.Combine(StandInServerFixture.RepoRoot, "stubs", "StandInServer", "bin", "Debug", "net10.0", "StandInServer.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(dll) };
            psi.EnvironmentVariables["StandIn__AccessTokenSeconds"] = "240";
            using (var server = Process.Start(psi))
            using (var program = new ProgramScope(url))
            {
                try
                {
                    await ProgramScope.Until(() => { try { return new HttpClient().GetStringAsync(url + "/api/health").Result == "OK"; } catch { return false; } });
                    var settings = program.Settings;
                    await program.SignIn();
                    var first = settings.GetAccessToken();
                    Assert.Equal("1018212345", (await program.Client.QueryUserInfoAsync()).BizNo);
                    var second = settings.GetAccessToken();
                    Assert.NotEqual(first, second);

                    var tokens = program.Get<ITokenService>();
                    tokens.InitializeAccessTokenRefresh();
                    tokens.InitializeAuthenticationTokenRefresh();
                    await ProgramScope.Until(() => settings.GetAccessToken() != second && JwtHelper.IsJwtFormat(settings.GetAuthenticationToken()));
                    ((IDisposable)tokens).Dispose();
                }
                finally
                {
                    server.Kill();
                    server.WaitForExit();
                    Directory.Delete(Path.Combine(Path.GetTempPath(), "standin-server-" + server.Id), true);
                }
            }
        }

        [Fact]
        public async Task Licence_RefusedByTheServer_IsNotTakenAsValid()
        {
            using (var program = new ProgramScope())
            {
                await program.SignIn();
                var events = new List<LicenseStatusChangedEvent>();
                ((RxEventHandler)program.Get<IRxEventHandler>()).LicenseStatusChangedEvent += (s, e) => events.Add(e);
                var tokens = program.Get<ITokenService>();

                // A stored token the licence key did not sign counts as expired; the new request is refused.
                program.Settings.SetLicenseToken(program.Settings.GetAccessToken());
                Assert.False(await tokens.InitializeLicense());
                Assert.False(await tokens.RefreshLicense());
                Assert.False(tokens.IsLicenseValid());
                Assert.True(tokens.IsLicenseExpired());
                Assert.Contains("라이선스", events[0].Message);
                Assert.All(events, e => Assert.False(e.IsValid || e.IsOffline));
                ((IDisposable)tokens).Dispose();
            }
        }

        [Fact]
        public async Task DrugDb_FirstDownloadAndUpdate_PersonalDb_DeltaChanges()
        {
            using (var program = new ProgramScope())
            {
                await program.SignIn();
                await program.Settings.LoadUserInfo();
                var sync = program.Get<DatabaseSyncHelper>();
                await sync.StartDatabaseSyncSequentiallyAsync();
                Assert.True(program.Settings.IsLocalDrugInfoDBAvailable() && program.Settings.IsLocalPersonalDBAvailable());
                Assert.NotNull(program.Get<DrugInfoDBContext>().ProductInfos.Find("199303108"));
                var first = FileHelper.GetFileSha1(DrugInfoDBContext.DrugInfoDBFilePath);

                var synchronized = 0;
                Action count = () => synchronized++;
                DatabaseSyncHelper.DrugInfoDatabaseSynchronized += count;
                await ProgramScope.Post("/standin/druginfo/bump");
                await sync.StartDatabaseSyncSequentiallyAsync();
                DatabaseSyncHelper.DrugInfoDatabaseSynchronized -= count;
                Assert.Equal(1, synchronized);
                Assert.Equal((await program.Client.UpdateDrugDatabaseAsync()).SHA1Hash, FileHelper.GetFileSha1(DrugInfoDBContext.DrugInfoDBFilePath));
                Assert.NotEqual(first, FileHelper.GetFileSha1(DrugInfoDBContext.DrugInfoDBFilePath));
                // A local file deleted after the sync is downloaded again.
                File.Delete(DrugInfoDBContext.DrugInfoDBFilePath);
                await sync.StartDatabaseSyncSequentiallyAsync();
                Assert.Equal((await program.Client.UpdateDrugDatabaseAsync()).SHA1Hash, FileHelper.GetFileSha1(DrugInfoDBContext.DrugInfoDBFilePath));

                await sync.GetDrugDbDeltaChangesAsync(true);
                Assert.NotNull(program.Get<IPersonalDeltaChangeLogRepository>().GetLatestSyncedAtByUserBizNo("1018212345"));
            }
        }

        [Fact]
        public async Task PillImages_FetchedIntoTheLocalCache()
        {
            using (var program = new ProgramScope())
            {
                await program.SignIn();
                await program.Settings.LoadUserInfo();
                var pill = new PillViewModel { 약품이미지 = new RequestIdentity { ProductCode = "199303108", EdiCode = "645300650", PharmBizNo = "1018212345", 터울Base64 = false } };
                var pills = await RalvitraRequestConverter.ConvertPrescriptionsToPills(new List<PillViewModel> { pill }, false, true);
                Assert.StartsWith("data:image/png;base64,", pills[0].약품이미지.drugImageBase64);

                ((IDisposable)program.Get<ICachedPillImageBlobWriteQueue>()).Dispose();   // writes what it holds
                var cached = program.Get<ICachedPillImageBlobRepository>().GetCachedPillImageBlobByProductCode("199303108");
                Assert.NotNull(cached.ETAG);
                // The by-product variant (no caller in the program) answers the same image.
                Assert.Equal(cached.Base64Blob, (await program.Client.GetDrugInfoBlobImageAsync("199303108")).Base64Blob);
            }
        }

        [Fact]
        public async Task PrintOptionsPulled_PrintLogsUploaded()
        {
            using (var program = new ProgramScope())
            {
                await program.SignIn();
                program.Settings.SetPrintOptionType(await program.Client.PullPrintOptionsAsync());
                Assert.Equal(2, program.Settings.GetPrintOptionType().최대출력매수);

                var marks = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
                var logs = program.Get<IPrintRequestSyncLogRepository>();
                foreach (var mark in marks)
                    logs.Add(new PrintRequestSyncLog { Status = PrintRequestSyncLogStatus.PrintSuccess, RequestJson = JsonConvert.SerializeObject(new PrintRequestSync { TokenBody = mark }) });
                // The scheduler's timer run (hours apart): health check, then the unsynced rows in batches.
                var scheduler = program.Get<IPrintLogSyncScheduler>();
                scheduler.InitializePrintLogSyncSchedule();
                await (Task)typeof(PrintLogSyncScheduler).GetMethod("ExecutePrintLogSyncInternal", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scheduler, null);
                Assert.Empty(logs.GetUnsyncedPrintRequestLogsAsync());
                var kept = await new HttpClient().GetStringAsync(StandInServerFixture.BaseUrl + "/standin/print-logs");
                Assert.All(marks, m => Assert.Contains(m, kept));
            }
        }

        [Fact]
        public async Task CallsNoCallerMakes_DeviceSettingsSyncSinglePrintLogDashboard_MigrationSignIn()
        {
            using (var program = new ProgramScope())
            {
                var client = program.Client;
                // MainForm signs in with the V1 agent's token when the install flag says needToMigrationSignIn.
                Assert.NotNull((await client.MigrationSignInAsync("standin-v1-agent-token")).AccessToken);
                Assert.True(program.Settings.IsUserTokenAvailable());

                var deviceId = program.Settings.GetDeviceId();
                Assert.Equal(200, (await client.DeviceRegistrationAsync(new APIRequestDeviceRegistration { DeviceId = deviceId, UserId = "standin", AgentVersion = "2.1.0" })).DeviceRegistration.ResultCode);
                Assert.Equal(200, (await client.UpdateDeviceReleaseVersionAsync(new APIRequestDeviceReleaseVersion { DeviceId = deviceId, UserId = "standin", ReleaseVersion = "2.1.0" })).DeviceReleaseVersion.ResultCode);
                Assert.True((await client.CheckSettingsSyncStatusAsync(deviceId, "standin")).SyncStatus);
                Assert.Equal("SUCC", (await client.SyncPrintLogAsync(new PrintRequestSync { TokenBody = Guid.NewGuid().ToString() })).ResultCode);
                // NoticeNotifier (MainForm, after sign-in) reads the notices of the dashboard.
                Assert.NotEmpty((await client.QueryDashboardAsync()).Notices);
            }
        }
    }
}
