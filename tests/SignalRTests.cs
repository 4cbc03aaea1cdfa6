using System.Threading.Tasks;
using BeltaDex.Helpers;
using SignalRClientCore;
using Xunit;

namespace Tests
{
    [Collection("ServiceResolver")]
    public class SignalRTests
    {
        [Fact]
        public async Task DeviceSync_SentThroughTheHub_BringsThePersonalDbUpToDate()
        {
            using (var program = new ProgramScope())
            {
                await program.SignIn();
                await program.Settings.LoadUserInfo();
                var settings = program.Settings;
                // As MainForm wires it after sign-in.
                var databaseSyncHelper = program.Get<DatabaseSyncHelper>();
                var service = program.Get<SignalRClientService>();
                service.OnProcessSyncAsync = () => databaseSyncHelper.StartDatabaseSyncSequentiallyAsync();
                await service.StartAsync();   // joining runs the sync once
                Assert.True(settings.IsLocalPersonalDBAvailable());

                settings.SetIsLocalPersonalDBAvailable(false);
                await ProgramScope.Post("/standin/device-sync/" + settings.GetDeviceId());
                await ProgramScope.Until(settings.IsLocalPersonalDBAvailable);
                await service.StopAsync();
            }
        }
    }
}
