/*
 * Hosts a WebView2 that shows a local React build and trades web messages with it.
 * InitializeWebViewAsync gets the shared environment, sets browser options, hides the view, raises
 * LoadingChanged(true), attaches the two core handlers and navigates to the build's index.html.
 * The NavigationCompleted handler applies DPI zoom, hides scrollbars, waits up to five seconds for
 * the page's ready flag, routes to the advertisement hash and then shows the view and clears
 * loading. WebMessageReceived opens clicked web links in the default browser and answers
 * information requests with the hotline number and remote support URL. IsWebViewReady guards later
 * script calls and posts against disposal or a missing core.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AgentModel.Interfaces;
using AgentModel.WebView2;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using NLog;
using BeltaDex.Helpers;
using BeltaDex.Properties;
using BeltaDex.WebView;

namespace BeltaDex.UserControls
{
    public partial class AdvertisementUserControl : UserControl
    {
        public string TabName { get; set; } = "advertisement";

        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        // Initialization state
        public bool IsInitialized { get; private set; }

        // Event registration flag
        private bool _eventsRegistered;

        // Loading event
        public event Action<bool> LoadingChanged;
        
        public AdvertisementUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the WebView2 control for displaying the Advertisement UI.
        /// </summary>
        public async Task InitializeWebViewAsync()
        {
            // Once IsInitialized is set, later calls return at once. It is set after navigating
            // and also after reporting a missing build, so neither case is retried; only the two
            // catch blocks leave it false.
            if (IsInitialized) return;
            try
            {
                // Ensure CoreWebView2 environment is ready
                var env = await WebView2EnvironmentProvider.GetEnvironmentAsync();
                // CoreWebView2 stays null until this await completes, so every settings line and
                // handler subscription below depends on it.
                await AdvertisementWebView.EnsureCoreWebView2Async(env);
            
                // Configure WebView2 settings
                var settings = AdvertisementWebView.CoreWebView2.Settings;
                settings.AreHostObjectsAllowed                = true;
                settings.IsWebMessageEnabled                  = true;
                settings.IsScriptEnabled                      = true;
                settings.AreDefaultScriptDialogsEnabled       = true;
                settings.AreBrowserAcceleratorKeysEnabled     = true;
            
                // React app path
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string reactAppPath = Path.Combine(baseDirectory, "react-app-build");
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
            
                string indexPath = Path.Combine(reactAppPath, "index.html");
            
                // A missing folder and a missing index.html get the same message box and log line,
                // and no navigation starts.
                if (Directory.Exists(reactAppPath))
                {
                    if (File.Exists(indexPath))
                    {
                        // The view is hidden and loading raised before navigating. The finally
                        // block of the NavigationCompleted handler shows it again and clears
                        // loading.
                        setLoading(true);
                        AdvertisementWebView.Visible = false;
                        
                        var userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();

                        // Event Registration
                        if (!_eventsRegistered)
                        {
                            AdvertisementWebView.CoreWebView2.NavigationCompleted += advertisementWebView_NavigationCompleted;
                            AdvertisementWebView.CoreWebView2.WebMessageReceived += advertisementWebView_WebMessageReceived;
                            _eventsRegistered = true;
                        }

                        // Disable interactions before navigation
                        WebView2Helpers.DisableInteractionsAsync(AdvertisementWebView.CoreWebView2);
                        
                        AdvertisementWebView.CoreWebView2.Navigate(new Uri(indexPath).AbsoluteUri);
                    }
                    else
                    {
                        MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                        logger.Error($"React app build not found at {reactAppPath}. Please build the React app first.");
                    }
                }
                else
                {
                    MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                    logger.Error($"React app build not found at {reactAppPath}. Please build the React app first.");
                }

                IsInitialized = true;
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException runtimeEx)
            {
                // A missing runtime is only logged as a warning, with no message box, and
                // IsInitialized stays false.
                logger.Warn(runtimeEx, "[WebView2] WebView2 Runtime is not installed.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                logger.Error(ex, "Error initializing WebView2");
            }
        }

        public void Maximized()
        {
            // The control always fills its parent, but the inner view is docked only after its
            // core exists.
            this.Dock = DockStyle.Fill;

            if (AdvertisementWebView.CoreWebView2 != null)
            {
                AdvertisementWebView.Dock = DockStyle.Fill;
            }
        }

        private void advertisementWebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // React에서 받은 메시지 처리
                var json = e.WebMessageAsJson;
                // WebMessageAsJson is the JSON text of what the page posted. A literal JSON null
                // yields null here, while malformed JSON throws and is caught by the outer
                // handler.
                var message = JsonConvert.DeserializeObject<AdWebMessage>(json);
                if (message == null)
                {
                    logger.Warn("[Advertisement] Received null WebMessage.");
                    return;
                }

                switch (message.msgType)
                {
                    case AdWebMessageType.ClickEvent:
                        try
                        {
                            // Only absolute http or https URIs are launched. Relative links and
                            // other schemes such as file: or mailto: are logged and dropped.
                            if (Uri.TryCreate(message.body, UriKind.Absolute, out Uri adUri)
                                && (adUri.Scheme == Uri.UriSchemeHttp || adUri.Scheme == Uri.UriSchemeHttps))
                            {
                                // UseShellExecute hands the URL to the shell, which opens it in
                                // the user's default browser.
                                var psi = new ProcessStartInfo
                                {
                                    FileName = adUri.AbsoluteUri,
                                    UseShellExecute = true
                                };
                                Process.Start(psi);
                            }
                            else
                            {
                                logger.Warn("[Advertisement] Ignored non-web advertisement link.");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to open advertisement URL.");
                        }

                        // The reply sits outside the inner try, so "Success" is posted even when
                        // the link was ignored or failed to open.
                        sendMessageToReact("{\"type\": \"ClickedEventResult\", \"status\": \"Success\"}");
                        break;
                    case AdWebMessageType.InformationRequest:
                        var userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
                        var hotLineNumber = userSettingProvider.GetAdvertisementHotLineNumber();
                        var remoteSupportUrl = userSettingProvider.GetAdvertisementRemoteSupportUrl();
                        // The reply is built as JSON text but sent with PostWebMessageAsString, so
                        // the page receives a string it must parse itself.
                        var messageJson = $"{{\"type\": \"Information\", \"hotLineNumber\": \"{hotLineNumber}\", \"remoteSupportUrl\": \"{remoteSupportUrl}\"}}";
            
                        sendMessageToReact(messageJson);
                        break;
                    default:
                        logger.Warn($"[Advertisement] Unknown message type: {message.msgType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Advertisement] Failed to deserialize WebMessage.");
            }
        }

        private void sendMessageToReact(string message)
        {
            if (!IsWebViewReady()) return;
            AdvertisementWebView.CoreWebView2.PostWebMessageAsString(message);
        }

        private void setLoading(bool value)
        {
            // Subscribers run on the calling thread, which is the thread that raised the event
            // here.
            LoadingChanged?.Invoke(value);
        }

        private async void advertisementWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The handler detaches itself first, so it runs for the first completed navigation
            // only. _eventsRegistered stays true, so it is not attached again.
            AdvertisementWebView.CoreWebView2.NavigationCompleted -= advertisementWebView_NavigationCompleted;
            // On a failed navigation the method returns before the try, so this branch clears
            // loading but does not make the view visible.
            if (!e.IsSuccess)
            {
                MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                logger.Error($"Navigation failed: {e.WebErrorStatus}");
                setLoading(false); // Hide loading indicator in case of failure
                return;
            }

            try
            {
                // React 앱에 설정 데이터를 전달할 준비
                await DpiHelper.ApplyDpiZoomAsync(AdvertisementWebView);
                // Readiness is checked again after the await, because the control may have been
                // disposed while it was pending.
                if (!IsWebViewReady()) return;
                await HideScrollbarsAsync();

                // React 앱의 window '__APP_READY__' 준비 대기
                var waitForReady = @"
                    new Promise(resolve => {
                        if (window.__APP_READY__) return resolve();
                        const observer = new MutationObserver(() => {
                            if (window.__APP_READY__) {
                                observer.disconnect();
                                resolve();
                            }
                        });
                        observer.observe(document.body, { childList: true, subtree: true });
                    });
                ";

                // The page script resolves when window.__APP_READY__ is set, re-checking on every
                // DOM change under body. The call is raced against a 5000 ms delay, and a timeout
                // only logs a warning before the code continues.
                var readyTask = AdvertisementWebView.CoreWebView2.ExecuteScriptAsync(waitForReady);
                var completed = await Task.WhenAny(readyTask, Task.Delay(5000));
                if (completed != readyTask)
                {
                    logger.Warn("[Advertisement] Wait React ready timed out.");
                }
                else
                {
                    await readyTask;
                }

                // The hash route is set whether or not the ready signal arrived in time.
                await AdvertisementWebView.CoreWebView2.ExecuteScriptAsync("window.location.hash = '/advertisement';");

                if (!IsWebViewReady()) return;

                var userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
                userSettingProvider.GetAdvertisementHotLineNumber();
                userSettingProvider.GetAdvertisementRemoteSupportUrl();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error after navigation.");
            }
            finally
            {
                // The finally block runs after every path past the failure check, including the
                // early returns. The view is revealed through RunOnUIThread, which does nothing if
                // the control is disposed.
                RunOnUIThread(() =>
                {
                    AdvertisementWebView.Visible = true;
                    setLoading(false);
                });
            }
        }

        /// <summary>
        /// Off the UI thread the action is queued with BeginInvoke and this method returns without
        /// waiting. On the UI thread it runs inline. It is dropped silently while disposing or
        /// disposed, or before the view's handle exists.
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            if (IsDisposed || Disposing) return;
            if (!AdvertisementWebView.IsHandleCreated) return;

            if (AdvertisementWebView.InvokeRequired)
            {
                AdvertisementWebView.BeginInvoke(action);
                return;
            }

            action();
        }

        private bool IsWebViewReady()
        {
            // The null-conditional access covers both a missing control field and a core that has
            // not been created yet.
            return !IsDisposed && !Disposing && AdvertisementWebView?.CoreWebView2 != null;
        }

        private async Task HideScrollbarsAsync()
        {
            try
            {
                // The style element has a fixed id, so repeated calls reuse it and overwrite its
                // text instead of stacking duplicate styles.
                await AdvertisementWebView.CoreWebView2.ExecuteScriptAsync(@"(() => {
                        const css = 'html,body{overflow:hidden!important;}' +
                                    '::-webkit-scrollbar{width:0!important;height:0!important;}';
                        let el = document.getElementById('__pd_no_scroll__');
                        if (!el) {
                            el = document.createElement('style');
                            el.id = '__pd_no_scroll__';
                            document.head.appendChild(el);
                        }
                        el.textContent = css;
                    })();");
            }
            catch (Exception ex)
            {
                // Script failures are only logged, so a page that cannot be styled still loads
                // normally.
                logger.Warn(ex, "Failed to hide advertisement scrollbars.");
            }
        }

        /// <summary>
        /// Public re-entry point for zoom and scrollbar hiding, for example after a DPI change. It
        /// does nothing until the core is ready and only logs failures.
        /// </summary>
        public async Task ApplyDpiZoomAsync()
        {
            if (!IsWebViewReady()) return;
            try
            {
                await DpiHelper.ApplyDpiZoomAsync(AdvertisementWebView);
                await HideScrollbarsAsync();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to re-apply advertisement WebView zoom.");
            }
        }
    }
}
