using System.IO;
using System.Threading.Tasks;
using BeltaDex;
using BeltaDex.Helpers;
using NLog;
using PuppeteerSharp;
using Xunit;

namespace Tests
{
    // The start's own steps on this Linux (Program.RunApplication); sign-in and the schedulers' ticks are
    // in ApiClientTests and PushRouterTests.
    [Collection("ServiceResolver")]
    public class StartTests
    {
        [Fact]
        public async Task StartSteps_UiScale_ChromiumCheckWithTheSystemBrowser_AndTheShippedPaperList()
        {
            using (var program = new ProgramScope())
            {
                var logger = LogManager.GetCurrentClassLogger();
                DpiHelper.InitializeUiScale();

                // Debian's Chromium, found where the check looks and not taken for a broken download
                await Program.CheckAndDownloadChromiumAvailable(program.Client, logger);
                var revision = new BrowserFetcherCustom(new BrowserFetcherOptions { Path = FileUtils.GetChromiumPath() }).RevisionInfo("884014");
                Assert.True(revision.Local);
                Assert.Empty(PuppeteerHost.CheckMissingChromiumFiles(Path.GetDirectoryName(revision.ExecutablePath)));
                Assert.True(await PuppeteerHost.WarmUpAsync(true, logger));

                UnsupportedCustomSizeManager.Load(); // throws without the file beside the exe
            }
        }
    }
}
