using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Model;
using AgentModel.Model.API;
using AgentModel.Model.API.Requests.Auth;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Interfaces;
using APIClient;
using NLog;
using Newtonsoft.Json;
using Utils;
using Xunit;

namespace Tests
{
    // Test double until 004's UserSettingProvider compiles: Get<Name>() answers what Set<Name>() or a preset stored
    // (in memory), anything else its type's default. Also stands for IRxEventHandler (events unused here).
    public class SettingsDouble : DispatchProxy
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static T Create<T>(out SettingsDouble store) where T : class
        {
            var proxy = Create<T, SettingsDouble>();
            store = (SettingsDouble)(object)proxy;
            return proxy;
        }

        protected override object Invoke(MethodInfo m, object[] args)
        {
            var name = m.Name.Substring(3);
            if (m.Name.StartsWith("Set") && args.Length == 1) { Values[name] = args[0]; return m.ReturnType == typeof(void) ? null : args[0]; }
            return Values.TryGetValue(name, out var v) ? v : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    public class ApiClientTests
    {
        public static ApiConfiguration Config(string baseUrl) => new ApiConfiguration
        {
            BaseUrl = baseUrl, TimeoutMs = 30000,
            AuthSigninEndpoint = "/api/auth/signin", AuthMigrationSigninEndpoint = "/api/auth/migration-signin",
            AuthRefreshEndpoint = "/api/auth/refresh", AuthRalvitraTokensEndpoint = "/api/auth/ralvitra-tokens",
            LicenseIssueEndpoint = "/api/license/issue", LicenseRefreshEndpoint = "/api/license/refresh",
            UpdateDbDrugEndpoint = "/api/druginfo/db/update", QueryUserInfoEndpoint = "/api/me", DashboardEndpoint = "/api/dashboard",
            QueryUserLogoImageEndpoint = "/api/me/image/logo", QueryUserStampImageEndpoint = "/api/me/image/stamp",
            CheckPersonalDbEndpoint = "/api/me/personal-db/check", DownloadPersonalDbEndpoint = "/api/me/personal-db/download",
            DrugInfoBlobImageEndpoint = "/api/druginfo/blob/image/pill/encoded/{productCode}",
            DrugInfoBlobImageByEdiCodeEndpoint = "/api/druginfo/blob/image/pill/encoded/edi/{bizNo}/{ediCode}/{productCode}",
            HealthCheckEndpoint = "/api/health", SettingsSyncStatusEndpoint = "/api/settings-sync/status",
            UpdateSyncStatusEndpoint = "/api/settings-sync/update", PullPrintOptionsEndpoint = "/api/me/print-options",
            DeviceRegistrationEndpoint = "/api/devices/register", UpdateDeviceReleaseVersionEndpoint = "/api/devices/release-version",
            DrugDbDeltaChangesEndpoint = "/api/me/druginfo/delta", PrintLogEndpoint = "/api/print-logs", PrintLogBatchEndpoint = "/api/print-logs/batch",
        };

        public static IUserSettingProvider NewSettings(string baseUrl, out SettingsDouble store)
        {
            var settings = SettingsDouble.Create<IUserSettingProvider>(out store);
            store.Values["AgentSetting"] = JsonConvert.SerializeObject(new UserConfig { APIServerSelected = "operationServer" });
            store.Values["APIHost"] = baseUrl;
            store.Values["SignalRHubName"] = "/hubs/agent";
            store.Values["DeviceId"] = Guid.NewGuid().ToString("N");
            return settings;
        }

        public static RalviTraApiClient NewClient(string baseUrl, IUserSettingProvider settings)
        {
            var config = Config(baseUrl);
            var executor = new ApiExecutor(config, LogManager.GetCurrentClassLogger(), settings, SettingsDouble.Create<IRxEventHandler>(out _));
            return new RalviTraApiClient(config, LogManager.GetCurrentClassLogger(), settings, executor);
        }

        public static async Task<(RalviTraApiClient, SettingsDouble)> SignedIn()
        {
            var client = NewClient(StandInServerFixture.EnsureStarted(), NewSettings(StandInServerFixture.BaseUrl, out var store));
            await client.SignInAsync("standin", "standin1234");
            return (client, store);
        }

        [Fact]
        public async Task SignIn_AuthToken_UserInfo_LogoAndStampWithETag()
        {
            var client = NewClient(StandInServerFixture.EnsureStarted(), NewSettings(StandInServerFixture.BaseUrl, out var store));
            var refused = await Assert.ThrowsAsync<APIResponseException>(() => client.SignInAsync("standin", "wrong"));
            Assert.Contains("잘못된 유저", refused.Message);
            Assert.False(store.Values.ContainsKey("AccessToken"));

            var tokens = await client.SignInAsync("standin", "standin1234");
            Assert.Equal(tokens.AccessToken, store.Values["AccessToken"]);
            Assert.NotNull(JwtHelper.GetTokenExpirationInUtc((string)store.Values["RefreshToken"]));
            Assert.True(JwtHelper.IsJwtFormat(await client.AuthRalviTraTokensAsync("device-1")));
            Assert.Equal("1018212345", (await client.QueryUserInfoAsync()).BizNo);

            var logo = await client.QueryUserLogoImageAsync();
            var stamp = await client.QueryUserStampImageAsync();
            Assert.NotEmpty(logo);
            Assert.NotEmpty(stamp);
            Assert.NotNull(store.Values["UserLogoETAG"]);
            // Same ETag again: the server answers 304 and the client hands back what it holds.
            var kept = new byte[] { 1, 2, 3 };
            store.Values["UserLogoBase64Blob"] = FileHelper.ConvertBytesToBase64(kept, "png");
            Assert.Equal(kept, await client.QueryUserLogoImageAsync());
        }

        [Fact]
        public async Task AccessToken_NearExpiry_IsRefreshedBeforeTheCall()
        {
            const string url = "http://127.0.0.1:5081";
            var dll = Path.Combine(StandInServerFixture.RepoRoot, "stubs", "StandInServer", "bin", "Debug", "net10.0", "StandInServer.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(dll) };
            psi.EnvironmentVariables["StandIn__AccessTokenSeconds"] = "240";
            using (var server = Process.Start(psi))
            using (var http = new HttpClient())
            {
                try
                {
                    for (var i = 0; i < 100; i++)
                    {
                        try { await http.GetStringAsync(url + "/api/health"); break; } catch (HttpRequestException) { Thread.Sleep(200); }
                    }
                    var client = NewClient(url, NewSettings(url, out var store));
                    await client.SignInAsync("standin", "standin1234");
                    var first = (string)store.Values["AccessToken"];
                    Assert.Equal("스탠드인약국", (await client.QueryUserInfoAsync()).PharmName);
                    Assert.NotEqual(first, store.Values["AccessToken"]);
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public async Task Licence_IsRefused_AsAnApiRefusal_NotAsValid()
        {
            var (client, _) = await SignedIn();
            var issue = await Record.ExceptionAsync(() => client.IssueLicenseAsync("device-1"));
            var refresh = await Record.ExceptionAsync(() => client.RefreshLicenseAsync("device-1", "any-licence-token"));
            foreach (var ex in new[] { issue, refresh })
            {
                Assert.IsType<APIResponseException>(ex);
                Assert.Contains("라이선스", ex.Message);
            }
        }

        [Fact]
        public async Task DrugDb_Download_PersonalDb_AndDeltaChanges()
        {
            var (client, _) = await SignedIn();
            var update = await client.UpdateDrugDatabaseAsync();
            var dbFile = FileHelper.DownloadAndExtractDBFile(update.CDNFileUrl, update.IsZipCompress);
            Assert.True(FileHelper.IsValidDatabaseFile(dbFile));
            Assert.Equal(update.SHA1Hash, FileHelper.GetFileSha1(dbFile));

            var check = await client.CheckPersonalDbAsync();
            var personal = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            FileHelper.SaveFile(await client.DownloadPersonalDbAsync(), personal);
            Assert.Equal(check.SHA1Hash, FileHelper.GetFileSha1(personal));
            File.Delete(personal);

            var delta = await client.GetDrugDbDeltaChangesAsync(new List<string> { "drug_mapping", "pill_info" }, "1018212345");
            Assert.Equal(new[] { "drug_mapping", "pill_info" }, delta.Select(d => d.EntityType));
            Assert.All(delta, d => Assert.True(d.Count > 0 && d.Changes.Count == d.Count));
        }

        [Fact]
        public async Task PillImages_ByProductAndByEdiCode_WithETag()
        {
            var (client, _) = await SignedIn();
            var byProduct = await client.GetDrugInfoBlobImageAsync("199303108");
            Assert.NotEmpty(byProduct.Base64Blob);
            Assert.Equal("NOT_MODIFIED", (await client.GetDrugInfoBlobImageAsync("199303108", byProduct.ETAG)).Reason);
            var byEdi = await client.GetDrugInfoBlobImageByEdiCodeAsync("", "1018212345", "645300650");
            Assert.Equal(byProduct.Base64Blob, byEdi.Base64Blob);
            Assert.Equal("NOT_FOUND", (await client.GetDrugInfoBlobImageAsync("000000000")).Reason);
        }

        [Fact]
        public async Task PrintOptions_PrintLogs_HealthCheck_Device_SettingsSync_Dashboard()
        {
            var (client, store) = await SignedIn();
            Assert.Equal(2, (await client.PullPrintOptionsAsync()).최대출력매수);
            Assert.Contains("최대출력매수", await client.PullPrintOptionsJsonAsync());

            var marks = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
            Assert.Equal("SUCC", (await client.SyncPrintLogAsync(new PrintRequestSync { TokenBody = marks[0] })).ResultCode);
            var batch = await client.SyncPrintLogBatchAsync(marks.Skip(1).Select(m => new PrintRequestSync { TokenBody = m }).ToList());
            Assert.Equal(2, batch.SuccessCount);
            using (var http = new HttpClient())
            {
                var kept = await http.GetStringAsync(StandInServerFixture.BaseUrl + "/standin/print-logs");
                Assert.All(marks, m => Assert.Contains(m, kept));
            }

            Assert.True(await client.HealthCheck());
            var deviceId = (string)store.Values["DeviceId"];
            var registered = await client.DeviceRegistrationAsync(new APIRequestDeviceRegistration { DeviceId = deviceId, UserId = "standin", AgentVersion = "2.1.0" });
            Assert.Equal(200, registered.DeviceRegistration.ResultCode);
            var release = await client.UpdateDeviceReleaseVersionAsync(new APIRequestDeviceReleaseVersion { DeviceId = deviceId, UserId = "standin", ReleaseVersion = "2.1.0" });
            Assert.Equal(200, release.DeviceReleaseVersion.ResultCode);
            Assert.True((await client.CheckSettingsSyncStatusAsync(deviceId, "standin")).SyncStatus);
            Assert.NotEmpty((await client.QueryDashboardAsync()).Notices);
        }
    }
}
