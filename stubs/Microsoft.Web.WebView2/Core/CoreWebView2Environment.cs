// STAND-IN: Microsoft.Web.WebView2's environment. There is no WebView2 runtime on Linux; each CoreWebView2
// runs its own Debian Chromium (/usr/bin/chromium) through PuppeteerSharp. Nothing downloads a browser.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal const string ChromiumPath = "/usr/bin/chromium";

        static readonly List<IBrowser> Launched = new List<IBrowser>();

        readonly string[] _arguments;

        static CoreWebView2Environment()
        {
            // Chromium is a child process: it goes when the program goes.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                lock (Launched)
                    foreach (var browser in Launched)
                        try { browser.Process?.Kill(); } catch { }
            };
        }

        CoreWebView2Environment(string[] arguments)
        {
            _arguments = arguments;
        }

        /// <summary>
        /// browserExecutableFolder and userDataFolder are not used: the browser is Debian's Chromium, and
        /// each view's browser keeps its profile in a temporary folder (two Chromium processes cannot
        /// share one profile).
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield();
            if (!File.Exists(ChromiumPath))
                throw new WebView2RuntimeNotFoundException("Chromium was not found at " + ChromiumPath + " (apt-get install chromium).");
            var arguments = (options?.AdditionalBrowserArguments ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new CoreWebView2Environment(arguments);
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }

        /// <summary>A headful browser shows one app window at <paramref name="bounds"/>.</summary>
        internal async Task<IBrowser> LaunchAsync(bool headless, Rectangle bounds)
        {
            var args = new List<string> { "--no-sandbox", "--test-type" };
            args.AddRange(_arguments);
            if (!headless)
            {
                args.Add("--app=data:text/html,");
                args.Add($"--window-position={bounds.X},{bounds.Y}");
                args.Add($"--window-size={bounds.Width},{bounds.Height}");
            }

            var options = new LaunchOptions
            {
                ExecutablePath = ChromiumPath,
                Headless = headless,
                Args = args.ToArray(),
                IgnoredDefaultArgs = new[] { "--enable-automation" },
            };
            if (!headless)
                options.DefaultViewport = null;

            var launched = await Puppeteer.LaunchAsync(options).ConfigureAwait(false);
            lock (Launched)
                Launched.Add(launched);
            return launched;
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message)
        {
        }
    }
}
