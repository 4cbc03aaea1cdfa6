using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SignalRClientCore;
using Xunit;

namespace Tests
{
    public class SignalRTests
    {
        [Fact]
        public async Task DeviceSync_SentThroughTheHub_RunsOnProcessSync()
        {
            var baseUrl = StandInServerFixture.EnsureStarted();
            var settings = ApiClientTests.NewSettings(baseUrl, out var store);
            var api = ApiClientTests.NewClient(baseUrl, settings);
            await api.SignInAsync("standin", "standin1234");
            var deviceId = (string)store.Values["DeviceId"];
            var service = new SignalRClientService(settings, new SignalRConnectionFactory());
            var runs = 0;
            var synced = new TaskCompletionSource<bool>();
            service.OnProcessSyncAsync = () => { if (Interlocked.Increment(ref runs) == 2) synced.TrySetResult(true); return Task.CompletedTask; };

            await service.StartAsync();
            Assert.Equal(1, runs);   // the sync run after joining
            using (var http = new HttpClient())
                (await http.PostAsync($"{baseUrl}/standin/device-sync/{deviceId}", null)).EnsureSuccessStatusCode();
            Assert.Same(synced.Task, await Task.WhenAny(synced.Task, Task.Delay(TimeSpan.FromSeconds(15))));
            Assert.False((await api.CheckSettingsSyncStatusAsync(deviceId, "standin")).SyncStatus);
            await service.StopAsync();
        }
    }
}
