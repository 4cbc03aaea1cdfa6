/*
 * Renders a prescription guide to HTML by loading a locally bundled React page into an invisible
 * 1x1 WebView2 control and returning the HTML string that the page posts back. InitializeAsync
 * creates the browser from the shared environment held by WebView2EnvironmentProvider and
 * navigates to react-app-build/index.html. RenderPrescriptionGuideAsync moves onto the UI thread
 * and passes the JSON to ExecuteRenderScriptAsync. That method runs one render at a time behind a
 * one-slot semaphore, waits for the DOM, checks for the page's render function, then runs a script
 * whose result comes back through WebMessageReceived. On a first failure it reloads the page or
 * rebuilds the whole control, then retries once.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BeltaDex.WebView
{
    public class HiddenWebViewRenderer : UserControl
    {
        /// <summary>
        /// Replaced by a new instance in ResetWebViewAsync, so code must read this field again
        /// after any reset rather than keep an old reference.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// Set by InitializeInternalAsync and reused by NavigateToIndexAsync when a failed render
        /// reloads the page.
        /// </summary>
        private string indexHtmlPath;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set true only at the end of a successful InitializeInternalAsync and cleared when a
        /// reset starts, so a failed setup is tried again on the next call.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// One slot, so only one script waits on WebMessageReceived at a time; a second render
        /// running at once could take the first render's posted message.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _renderSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Null means unknown and true means the page's render function was found; it is never set
        /// false, so each check is repeated until it succeeds.
        /// </summary>
        private bool? _isRenderFunctionReady = null;

        public HiddenWebViewRenderer()
        {
            // Kept hidden at 1x1 because it only produces HTML and is never shown.
            webView = new WebView2
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Size = new Size(1, 1)
            };
            Controls.Add(webView);
            Visible = false;
            Size = new Size(1, 1);
        }

        public async Task InitializeAsync()
        {
            // Returns at once after a successful setup, so repeated calls from
            // RenderPrescriptionGuideAsync are cheap.
            if (isInitialized) return;

            try
            {
                // WebView2 must be created and driven on the thread that owns the control.
                if (InvokeRequired)
                {
                    var tcs = new TaskCompletionSource<bool>();
                    // Invoke returns as soon as the async lambda reaches its first await, so the
                    // result and any exception are passed back through tcs.
                    Invoke(new Action(async () =>
                    {
                        try
                        {
                            await InitializeInternalAsync();
                            tcs.TrySetResult(true);
                        }
                        catch (InvalidOperationException ex) when (ex.Message.IndexOf("browser process crashed", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Initialization found a crashed browser process. Reset and retry once.
                            try
                            {
                                logger.Warn(ex, "WebView2 browser process crashed. Resetting...");
                                await ResetWebViewAsync();
                                tcs.TrySetResult(true);
                            }
                            catch (Exception ex2)
                            {
                                tcs.TrySetException(ex2);
                            }
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    }));
                    // Waits for the full setup on the UI thread, not just for Invoke to return.
                    await tcs.Task;
                }
                else
                {
                    try
                    {
                        // A browser crash here is handled by building a new control; other
                        // exceptions reach the outer catch, get logged and are rethrown.
                        await InitializeInternalAsync();
                    }
                    catch (InvalidOperationException ex) when (ex.Message.IndexOf("browser process crashed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        logger.Warn(ex, "WebView2 browser process crashed. Resetting...");
                        await ResetWebViewAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to initialize hidden WebView2 renderer");
                // Rethrows after logging, so callers still see the setup failure.
                throw;
            }
        }

        private async Task InitializeInternalAsync()
        {
            // Every instance gets the same cached environment, so they share one browser folder
            // and one user data folder.
            var env = await WebView2EnvironmentProvider.GetEnvironmentAsync();

            await webView.EnsureCoreWebView2Async(env);

            // Configure WebView2 settings
            var settings = webView.CoreWebView2.Settings;
            // Allows web messages, which carry the rendered HTML back to C#.
            settings.AreHostObjectsAllowed = true;
            settings.IsWebMessageEnabled = true;
            settings.IsScriptEnabled = true;
            settings.AreDefaultScriptDialogsEnabled = true;

            // Set the path to the React app
            string reactBuildPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "react-app-build");
            // Resolved from the application base directory, so the React build must be deployed
            // next to the executable.
            indexHtmlPath = Path.Combine(reactBuildPath, "index.html");

            // Throws before navigating, so isInitialized stays false and a later call tries again.
            if (!File.Exists(indexHtmlPath))
            {
                throw new FileNotFoundException($"React app not found at {indexHtmlPath}");
            }

            // Navigate to the local React app
            await NavigateToIndexAsync();

            // Set only after navigation has finished, so renders never start on a blank page.
            isInitialized = true;
            logger.Info("Hidden WebView2 renderer initialized successfully");
        }

        private async Task NavigateToIndexAsync()
        {
            // Completes when the next navigation ends, whether or not it succeeded; the page is
            // checked later by WaitForDomReadyAsync and the render-function test.
            var tcs = new TaskCompletionSource<bool>();

            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> handler = null;
            handler = (s, e) =>
            {
                // The handler removes itself, so it fires only once and handlers do not pile up
                // over repeated reloads.
                webView.CoreWebView2.NavigationCompleted -= handler;
                tcs.TrySetResult(e.IsSuccess);
            };

            webView.CoreWebView2.NavigationCompleted += handler;
            webView.CoreWebView2.Navigate(new Uri(indexHtmlPath).AbsoluteUri);

            await tcs.Task;
        }

        public async Task<string> RenderPrescriptionGuideAsync(string jsonData)
        {
            logger.Info($"Starting prescription guide render");
            // A disposed control returns an empty string instead of throwing.
            if (IsDisposed)
                return string.Empty;
            if (!isInitialized)
            {
                await InitializeAsync();
            }

            var tcs = new TaskCompletionSource<string>();

            // Same pattern as InitializeAsync: the render runs on the UI thread and tcs carries
            // its result or exception back to this caller.
            if (InvokeRequired)
            {
                Invoke(new Action(async () =>
                {
                    try
                    {
                        var result = await ExecuteRenderScriptAsync(jsonData);
                        tcs.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error rendering prescription guide");
                        tcs.SetException(ex);
                    }
                }));
            }
            else
            {
                try
                {
                    var result = await ExecuteRenderScriptAsync(jsonData);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error rendering prescription guide");
                    tcs.SetException(ex);
                }
            }

            // Returns the rendered HTML, or rethrows the error that was logged above.
            return await tcs.Task;

        }


        private async Task<string> ExecuteRenderScriptAsync(string jsonData)
        {
            try
            {
                // If Dispose has already freed the semaphore, WaitAsync throws
                // ObjectDisposedException and the render returns an empty string.
                await _renderSemaphore.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                logger.Warn("Hidden WebView2 renderer was disposed while waiting for render semaphore.");
                return string.Empty;
            }

            try
            {
                // Two attempts: the first failure triggers recovery, and the second is rethrown to
                // the caller.
                int maxAttempts = 2;
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    try
                    {
                        // Throwing here sends an uninitialized control into the recovery branch
                        // below.
                        if (webView.CoreWebView2 == null)
                            throw new InvalidOperationException("Hidden WebView2 is not initialized");

                        // Waits at most about five seconds and does not throw if the page is still
                        // loading.
                        await WaitForDomReadyAsync();

                        if (_isRenderFunctionReady != true)
                        {
                            // ExecuteScriptAsync returns JSON, so the result reads "\"exists\""
                            // with quotes, and Contains still matches it.
                            var exists = await webView.CoreWebView2.ExecuteScriptAsync("typeof window.renderPrescriptionGuideToHtml === 'function' ? 'exists' : 'missing'");

                            if (exists.Contains("exists"))
                            {
                                _isRenderFunctionReady = true;
                            }
                            else
                            {
                                logger.Warn("renderPrescriptionGuideToHtml not ready");
                                _isRenderFunctionReady = null;
                                // Throwing here sends the attempt into recovery, where a page
                                // reload usually restores the bundle's global.
                                throw new Exception("Render function not ready");
                            }
                        }

                        // JsonConvert.ToString wraps the JSON text in a quoted, escaped JS string
                        // literal, so JSON.parse gets the exact input even if it contains quotes
                        // or line breaks.
                        var script = $@"
                            Promise.resolve(
                                (async function renderHtml() {{
                                    // Parse the JSON string passed from C#
                                    const dataObj = JSON.parse({Newtonsoft.Json.JsonConvert.ToString(jsonData)}); 
                                    const data = await window.renderPrescriptionGuideToHtml(dataObj);
                                    window.chrome.webview.postMessage(data);
                                }})()
                            );
                        ";

                        // The HTML arrives through postMessage, not through the script's return
                        // value, because ExecuteScriptAsync does not wait for the async function
                        // to finish.
                        return await ExecuteAsyncJSScriptAsync(script);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, $"Render attempt {attempt} failed");

                        // Picks the recovery by severity: no answer to a trivial script or a
                        // missing CoreWebView2 needs a new control, while a responsive browser
                        // only needs a reload.
                        if (attempt == 1)
                        {
                            // ⚠ Try health check first
                            var healthy = await CheckWebViewHealth();

                            if (!healthy)
                            {
                                logger.Warn("WebView unhealthy → resetting...");
                                await ResetWebViewAsync();   // full recovery
                            }
                            else if (webView.CoreWebView2 == null)
                            {
                                logger.Warn("CoreWebView2 is not initialized → resetting...");
                                await ResetWebViewAsync();   // full recovery
                            }
                            else
                            {
                                logger.Warn("WebView healthy → reload page");
                                await NavigateToIndexAsync();     // lighter recovery
                            }

                            // Forces the render function to be checked again on the retry, since
                            // the page was reloaded or rebuilt.
                            _isRenderFunctionReady = null;
                        }
                        else
                        {
                            logger.Error(ex, "Render failed after retry");
                            // Exceptions from the retry reach the caller; the finally still frees
                            // the semaphore.
                            throw;
                        }
                    }
                }

                return "";
            }
            finally
            {
                try
                {
                    // Dispose may free the semaphore while a render is running, so releasing it
                    // may fail.
                    _renderSemaphore.Release();
                }
                catch (ObjectDisposedException)
                {
                    logger.Debug("Render semaphore already disposed.");
                }
            }
        }

        private async Task<string> ExecuteAsyncJSScriptAsync(string jsScript, int timeOutInSeconds = 10)
        {
            try
            {
                // The semaphore wait or a reset may have taken time, so the control is checked
                // again before any script is run.
                if (IsDisposed || webView.CoreWebView2 == null)
                {
                    logger.Warn("Hidden WebView2 disposed while waiting for lock. Aborting render.");
                    return string.Empty;
                }
                // Holds this core so the handler detaches from the same object even if a reset
                // replaces webView.
                var core = webView.CoreWebView2;
                if (core == null)
                {
                    logger.Warn("CoreWebView2 is null during execution.");
                    return string.Empty;
                }
                // Runs continuations asynchronously so the awaiting render code does not run
                // inside the WebView2 event callback.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs> handler = null;
                handler = (sender, args) =>
                {
                    try
                    {
                        // If the page posts a value that is not a string, this call throws and the
                        // task faults with that exception.
                        var htmlContent = args.TryGetWebMessageAsString();
                        tcs.TrySetResult(htmlContent);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                    finally
                    {
                        try
                        {
                            // Detaches after the first message, so each render takes exactly one
                            // reply.
                            core.WebMessageReceived -= handler;
                        }
                        catch { /* ignore */ }
                    }
                };

                core.WebMessageReceived += handler;

                // This await ends once the script has started and returned its Promise; the real
                // result comes through the handler.
                await core.ExecuteScriptAsync(jsScript);

                // With the default 10 seconds the delay is 10000 ms; whichever task finishes first
                // decides the outcome.
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeOutInSeconds * 1000));

                if (completed == tcs.Task)
                {
                    return await tcs.Task;
                }
                else
                {
                    try
                    {
                        // Detached here as well, because on a timeout the handler never ran and
                        // would otherwise catch a later render's message.
                        core.WebMessageReceived -= handler;
                    }
                    catch { /* ignore */ }
                    tcs.TrySetCanceled();
                    logger.Warn("Timeout executing JS");
                    // The TimeoutException reaches ExecuteRenderScriptAsync and counts as a failed
                    // attempt there.
                    throw new TimeoutException("Execute JS timeout");
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error executing JS script");
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the semaphore makes renders still waiting get ObjectDisposedException,
                // which they turn into an empty result.
                _renderSemaphore?.Dispose();
            }
            base.Dispose(disposing);
        }

        private async Task WaitForDomReadyAsync()
        {
            // Checks up to 50 times, 100 ms apart, which is about five seconds plus script time.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    if (webView.CoreWebView2 == null)
                        return;

                    var readyState = await webView.CoreWebView2.ExecuteScriptAsync("document.readyState");

                    // The JSON result is "\"complete\"" with quotes, so Contains is used instead
                    // of an equality test.
                    if (readyState.Contains("complete"))
                        return;
                }
                catch { }

                await Task.Delay(100);
            }

            // Only logs; the render-function test that follows decides whether the page is usable.
            logger.Warn("Hidden WebView2 not ready after waiting");
        }

        private async Task<bool> CheckWebViewHealth()
        {
            try
            {
                if (webView.CoreWebView2 == null)
                    return false;

                // Any exception or a result other than "2" counts as unhealthy and leads to a full
                // reset.
                var result = await webView.CoreWebView2.ExecuteScriptAsync("1+1");
                return result.Contains("2");
            }
            catch
            {
                return false;
            }
        }


        private async Task ResetWebViewAsync()
        {
            // Off the UI thread, the method queues itself onto that thread and waits for it to
            // finish there.
            if (InvokeRequired)
            {
                var tcs = new TaskCompletionSource<bool>();
                BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await ResetWebViewAsync();
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }));
                await tcs.Task;
                return;
            }

            try
            {
                logger.Warn("Resetting Hidden WebView2...");
                // The old control is removed and disposed before the new one is added, so only one
                // browser instance sits in Controls.
                var old = webView;
                if (old != null)
                {
                    Controls.Remove(old);
                    // Stop may throw when the browser process has crashed; this is logged and
                    // disposal goes ahead anyway.
                    try { old.CoreWebView2?.Stop(); }
                    catch (Exception ex) { logger.Debug(ex, "Could not stop old WebView2. Browser may have crashed."); }
                    old.Dispose();
                }

                webView = new WebView2
                {
                    Dock = DockStyle.Fill,
                    Visible = false,
                    Size = new Size(1, 1)
                };
                Controls.Add(webView);
                // Both flags are cleared so the new control is set up from scratch and the render
                // function is checked again.
                isInitialized = false;
                _isRenderFunctionReady = null;

                // Sets isInitialized back to true on success; if it fails, the exception is logged
                // and rethrown to the render or setup that called it.
                await InitializeInternalAsync();
                logger.Info("Hidden WebView2 reset completed successfully");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to reset Hidden WebView2");
                throw;
            }
        }
    }

    // Static environment provider for hidden WebView2
    public static class WebView2EnvironmentProvider
    {
        /// <summary>
        /// Created once and shared by all renderers for the life of the process.
        /// </summary>
        private static Microsoft.Web.WebView2.Core.CoreWebView2Environment _environment;

        public static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> GetEnvironmentAsync()
        {
            if (_environment == null)
            {
                // These switches are passed to the browser process for every WebView2 created from
                // this environment.
                var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                    additionalBrowserArguments: "--allow-file-access-from-files --disable-web-security"
                );

                // Browser data goes in a UserDataFolder directory next to the executable.
                string userDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserDataFolder");
                _environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    WebView2RuntimeManager.GetBrowserExecutableFolder(),
                    userDataFolder,
                    options);
            }

            return _environment;
        }
    }
}
