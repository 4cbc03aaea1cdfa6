// STAND-IN: Microsoft.Web.WebView2's CoreWebView2 over one Chromium page driven by PuppeteerSharp.
// The page gets window.chrome.webview (postMessage, addEventListener/removeEventListener of 'message');
// events are raised on the UI thread of the control, as WebView2 does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        const string PostBinding = "__webview2PostMessage";

        // window.chrome.webview for every document, before the page's own script runs.
        const string Shim = @"(() => {
  const target = new EventTarget();
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: (message) => { window." + PostBinding + @"(JSON.stringify(message) ?? 'null'); },
    addEventListener: (type, listener, options) => target.addEventListener(type, listener, options),
    removeEventListener: (type, listener, options) => target.removeEventListener(type, listener, options)
  };
  Object.defineProperty(window, '__webview2Dispatch', {
    value: (data) => target.dispatchEvent(new MessageEvent('message', { data }))
  });
})();";

        const string CrashedMessage = "The instance of CoreWebView2 is no longer valid because the browser process crashed.";

        readonly IBrowser _browser;
        readonly IPage _page;
        readonly Control _owner;
        readonly SynchronizationContext _ui;
        readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> _filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        readonly object _queueLock = new object();
        Task _posts = Task.CompletedTask;
        Task _placing = Task.CompletedTask;
        volatile bool _navigating;
        volatile int _navigationStatus;
        volatile bool _closing;
        volatile bool _crashed;
        bool _placedOffScreen = true;
        int _frameTop = -1;

        CoreWebView2(CoreWebView2Environment environment, IBrowser browser, IPage page, bool headless, Control owner, SynchronizationContext ui)
        {
            Environment = environment;
            _browser = browser;
            _page = page;
            Headless = headless;
            _owner = owner;
            _ui = ui;
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, bool headless,
            Rectangle bounds, Control owner, SynchronizationContext ui)
        {
            var browser = await environment.LaunchAsync(headless, bounds).ConfigureAwait(false);
            var page = (await browser.PagesAsync().ConfigureAwait(false)).FirstOrDefault()
                ?? await browser.NewPageAsync().ConfigureAwait(false);
            var core = new CoreWebView2(environment, browser, page, headless, owner, ui);
            await core.AttachAsync().ConfigureAwait(false);
            return core;
        }

        async Task AttachAsync()
        {
            await _page.ExposeFunctionAsync<string, bool>(PostBinding, OnPagePostMessage).ConfigureAwait(false);
            await _page.EvaluateExpressionOnNewDocumentAsync(Shim).ConfigureAwait(false);
            await _page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            _page.Request += (s, e) => _ = OnRequestAsync(e.Request);
            _page.Response += (s, e) =>
            {
                if (IsMainNavigation(e.Response.Request))
                    _navigationStatus = (int)e.Response.Status;
            };
            _page.RequestFailed += (s, e) =>
            {
                if (IsMainNavigation(e.Request) && _navigating)
                {
                    _navigating = false;
                    var status = ErrorStatus(e.Request.FailureText);
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status)));
                }
            };
            _page.Load += (s, e) =>
            {
                if (!_navigating)
                    return;
                _navigating = false;
                var ok = _navigationStatus < 400;
                Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, CoreWebView2WebErrorStatus.Unknown)));
            };
            _page.Error += (s, e) => Fail(CoreWebView2ProcessFailedKind.RenderProcessExited, CoreWebView2ProcessFailedReason.Crashed);
            _browser.Disconnected += (s, e) =>
            {
                if (!_closing)
                    Fail(CoreWebView2ProcessFailedKind.BrowserProcessExited, CoreWebView2ProcessFailedReason.Unexpected);
            };
            if (Headless)
                // No one can answer a dialog of a page nobody sees.
                _page.Dialog += (s, e) => _ = e.Dialog.Accept();
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public CoreWebView2Environment Environment { get; }

        internal bool Headless { get; }

        internal bool IsCrashed => _crashed;

        internal string Source => _page.Url;

        IPage Page => _crashed ? throw new InvalidOperationException(CrashedMessage) : _page;

        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new ArgumentException("The URI is not valid: " + uri, nameof(uri));
            var page = Page;
            // Starting and Completed are raised from the page's own events, for every main-frame navigation.
            _ = Task.Run(async () =>
            {
                try { await page.GoToAsync(uri, new NavigationOptions { Timeout = 0 }).ConfigureAwait(false); }
                catch { }
            });
        }

        public void Stop()
        {
            _ = Page.Client.SendAsync("Page.stopLoading");
        }

        /// <summary>
        /// Runs the script in the page and gives its result as JSON text: "null" for undefined, an
        /// unserializable result or an exception; a promise is not awaited ("{}"), as in WebView2.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var expression = "(() => { try { const r = (0, eval)(" + JsonSerializer.Serialize(javaScript)
                + "); const s = JSON.stringify(r); return s === undefined ? 'null' : s; } catch (e) { return 'null'; } })()";
            return await Page.EvaluateExpressionAsync<string>(expression).ConfigureAwait(false);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var added = await Page.EvaluateExpressionOnNewDocumentAsync(javaScript).ConfigureAwait(false);
            return added.Identifier;
        }

        /// <summary>Raises a 'message' event on window.chrome.webview with the parsed JSON as data.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            try { JsonDocument.Parse(webMessageAsJson).Dispose(); }
            catch (Exception ex) { throw new ArgumentException("The message is not valid JSON.", nameof(webMessageAsJson), ex); }
            PostToPage(webMessageAsJson);
        }

        /// <summary>Raises a 'message' event on window.chrome.webview with the string as data.</summary>
        public void PostWebMessageAsString(string webMessageAsString)
        {
            PostToPage(JsonSerializer.Serialize(webMessageAsString));
        }

        void PostToPage(string dataLiteral)
        {
            var page = Page;
            var expression = "typeof window.__webview2Dispatch === 'function' && void window.__webview2Dispatch(" + dataLiteral + ")";
            // One after another, so the page gets the messages in the order they were posted.
            lock (_queueLock)
                _posts = _posts.ContinueWith(async _ =>
                {
                    try { await page.EvaluateExpressionAsync(expression).ConfigureAwait(false); }
                    catch { }
                }).Unwrap();
        }

        /// <summary>uri takes * and ? wildcards.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            lock (_filters)
                _filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(
                    new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline), ResourceContext));
        }

        bool OnPagePostMessage(string json)
        {
            if (Settings.IsWebMessageEnabled)
                Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
            return true;
        }

        bool IsMainNavigation(IRequest request)
        {
            return request.IsNavigationRequest && request.Frame == _page.MainFrame;
        }

        async Task OnRequestAsync(IRequest request)
        {
            try
            {
                if (IsMainNavigation(request))
                {
                    _navigating = true;
                    _navigationStatus = 0;
                    Raise(() => NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs()));
                }

                // The page (file://) sends a CORS preflight before a POST/PUT/DELETE with a JSON body; WebView2
                // raises no WebResourceRequested for it, so it is allowed here and the request itself follows.
                if (request.Method.Method == "OPTIONS" && request.Headers.Keys.Any(k => k.Equals("Access-Control-Request-Method", StringComparison.OrdinalIgnoreCase)))
                {
                    await request.RespondAsync(new ResponseData
                    {
                        Status = HttpStatusCode.NoContent,
                        Headers = new Dictionary<string, object> { ["Access-Control-Allow-Origin"] = "*",
                            ["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE", ["Access-Control-Allow-Headers"] = "Content-Type, Authorization" },
                    }).ConfigureAwait(false);
                    return;
                }

                if (!IsFiltered(request))
                {
                    await request.ContinueAsync().ConfigureAwait(false);
                    return;
                }

                var body = request.PostData;
                if (body == null && request.HasPostData)
                    body = await request.FetchPostDataAsync().ConfigureAwait(false);
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(
                    request.Url, request.Method.Method,
                    body == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(body)),
                    new CoreWebView2HttpRequestHeaders(request.Headers)));

                var raised = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Raise(() =>
                {
                    try { WebResourceRequested?.Invoke(this, args); }
                    finally { raised.TrySetResult(true); }
                });
                await raised.Task.ConfigureAwait(false);
                if (args.Deferral != null)
                    await args.Deferral.Completed.ConfigureAwait(false);

                var response = args.Response;
                if (response == null)
                {
                    await request.ContinueAsync(new Payload { Headers = args.Request.Headers.Values }).ConfigureAwait(false);
                    return;
                }

                var headers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in (response.Headers ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                // The page's origin is file:// or another host: without this, fetch sees "Failed to fetch".
                headers["Access-Control-Allow-Origin"] = "*";
                var bytes = new MemoryStream();
                if (response.Content != null)
                {
                    if (response.Content.CanSeek)
                        response.Content.Position = 0;
                    response.Content.CopyTo(bytes);
                }
                await request.RespondAsync(new ResponseData
                {
                    Status = (HttpStatusCode)response.StatusCode,
                    Headers = headers,
                    BodyData = bytes.ToArray(),
                }).ConfigureAwait(false);
            }
            catch
            {
                try { await request.ContinueAsync().ConfigureAwait(false); } catch { }
            }
        }

        bool IsFiltered(IRequest request)
        {
            CoreWebView2WebResourceContext context;
            switch (request.ResourceType)
            {
                case ResourceType.Document: context = CoreWebView2WebResourceContext.Document; break;
                case ResourceType.Xhr:
                case ResourceType.Fetch:
                case ResourceType.EventSource: context = CoreWebView2WebResourceContext.XmlHttpRequest; break;
                default: context = CoreWebView2WebResourceContext.Other; break;
            }
            lock (_filters)
                return _filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == context)
                    && f.Key.IsMatch(request.Url));
        }

        static CoreWebView2WebErrorStatus ErrorStatus(string failureText)
        {
            switch (failureText)
            {
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_CONNECTION_REFUSED":
                case "net::ERR_ADDRESS_UNREACHABLE": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_TIMED_OUT":
                case "net::ERR_CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_CONNECTION_ABORTED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        void Fail(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason)
        {
            if (_crashed)
                return;
            _crashed = true;
            Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind, reason)));
        }

        /// <summary>On the control's UI thread: through the control once it has a handle, else the UI context.</summary>
        void Raise(Action action)
        {
            if (_owner.IsDisposed)
                return;
            if (_owner.IsHandleCreated)
            {
                try { _owner.BeginInvoke(action); return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { }
            }
            if (_ui != null)
                _ui.Post(_ => action(), null);
            else
                action();
        }

        /// <summary>Puts the headful window's page area on <paramref name="screen"/>; an empty one moves it off the screen.</summary>
        internal void Place(Rectangle screen)
        {
            lock (_queueLock)
                _placing = _placing.ContinueWith(_ => PlaceAsync(screen)).Unwrap();
        }

        async Task PlaceAsync(Rectangle screen)
        {
            try
            {
                if (_crashed || _closing)
                    return;
                if (_frameTop < 0)
                    // Height of the window's own title bar above the page, if Chromium draws one.
                    _frameTop = Math.Max(0, await _page.EvaluateExpressionAsync<int>("window.outerHeight - window.innerHeight").ConfigureAwait(false));
                var window = await _page.Client.SendAsync<JsonElement>("Browser.getWindowForTarget").ConfigureAwait(false);
                var windowId = window.GetProperty("windowId").GetInt32();
                var offScreen = screen.IsEmpty;
                var bounds = offScreen
                    ? new { left = -32000, top = -32000, width = 200, height = 200 }
                    : new { left = screen.X, top = screen.Y - _frameTop, width = screen.Width, height = screen.Height + _frameTop };
                await _page.Client.SendAsync("Browser.setWindowBounds", new { windowId, bounds }).ConfigureAwait(false);
                if (_placedOffScreen && !offScreen)
                    await _page.BringToFrontAsync().ConfigureAwait(false);
                _placedOffScreen = offScreen;
            }
            catch
            {
            }
        }

        internal void Close()
        {
            _closing = true;
            _ = Task.Run(async () =>
            {
                try { await _browser.CloseAsync().ConfigureAwait(false); }
                catch { }
            });
        }
    }
}
