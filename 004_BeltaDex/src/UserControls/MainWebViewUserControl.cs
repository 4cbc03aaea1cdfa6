/*
 * Hosts a WebView2 browser that shows either a remote home page or routes of a local React build,
 * and acts as the bridge between that page and the desktop agent. Setting CurrentTab queues a
 * navigation behind a lock, initialises the WebView on demand (and again after a browser process
 * failure), then either loads the home URL with a ten-second timeout or loads index.html and sets
 * a hash route. For some routes it sends the first data message after the page reports
 * ReactIsReady or a wait runs out. Messages posted by the page are dispatched by msgType in
 * HandleWebMessageReceived, which answers through PostWebMessageAsJson or by calling a function on
 * the page's callbackHandler object. XHR requests to the configured API or home host get a bearer
 * token, and PrintPrescriptionGuide renders, converts to PDF and prints a guide, reporting the
 * result to the page or to the named-pipe client.
 */
using APIClient.Helpers;
using APIClient.Interfaces;
using AgentModel.Common;
using AgentModel.Enums;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API;
using AgentModel.Model.API.Responses.DrugInfo;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.AppDatabase;
using AgentModel.Model.DrugInfo.DBContext;
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message;
using AgentModel.Model.WebView2Message.Callback;
using AgentModel.Model.WebView2Message.PostParam;
using AgentModel.Model.WebView2Message.vo;
using AgentModel.MedicationGuide.Extension;
using AgentModel.Services;
using AgentModel.WebView2;
using Microsoft.Web.WebView2.Core;
using NLog;
using Newtonsoft.Json;
using HiraClient.Requests;
using BeltaDex.Common;
using BeltaDex.CustomControls;
using BeltaDex.Helpers;
using BeltaDex.Scheduler.Interfaces;
using BeltaDex.Properties;
using BeltaDex.WebView;
using Repository.Interfaces;
using SignalRClientCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Utils;
using Action = System.Action;

namespace BeltaDex.UserControls
{
    public partial class MainWebViewUserControl : UserControl
    {
        /// <summary>
        /// Set in InitializeWebViewAsync once the React build is found; NavigateToReactPage turns
        /// it into a file URI, so it stays null until initialisation has reached that step.
        /// </summary>
        private string indexHtmlPath;
        /// <summary>
        /// Reset to false by NavigateToPageAsync before every navigation and set to true only by a
        /// ReactIsReady message. NavigateToReactPage polls it so that init messages are not posted
        /// before the page can receive them.
        /// </summary>
        private bool isReactReady = false;
        /// <summary>
        /// Filled by GetMainForm on the first lookup that finds a MainForm. A null result is not
        /// stored, so later calls try FindForm again.
        /// </summary>
        private MainForm currentMainForm; // Cache for MainForm reference

        /// <summary>
        /// Built in the constructor over both database contexts; the SearchDrugInfo message uses it
        /// for the local drug search.
        /// </summary>
        private readonly SearchDrugService _searchDrugService;
        private readonly MedicationService _medicationService;
        private readonly ICachedPillImageBlobRepository _cachedPillImageBlobRepository;
        private readonly ApiConfiguration _apiConfiguration;
        private readonly SignalRClientService _signalRClientService;
        private readonly DatabaseSyncHelper _databaseSyncHelper;
        /// <summary>
        /// Lets only one caller at a time run the core WebView2 initialisation in
        /// EnsureWebViewInitializedAsync. Later callers wait and then see the initialised core.
        /// </summary>
        private readonly SemaphoreSlim _webViewInitLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Held by NavigateToPageAsync for a whole navigation, so tab changes and refreshes run one
        /// after another instead of interleaving Navigate calls and hash changes.
        /// </summary>
        private readonly SemaphoreSlim _navigationLock = new SemaphoreSlim(1, 1);
        protected readonly ICachedPillImageBlobWriteQueue _cachedPillImageBlobWriteQueue;
        protected readonly DrugInfoDBContext _drugInfoDbContext;
        protected readonly PersonalDBContext _personalDbContext;
        protected readonly IUserSettingProvider _userSettingProvider;
        /// <summary>
        /// Set by the CurrentTab setter and by NavigateToHomePage before navigation starts.
        /// NavigateToReactPage's finally block, the EnglishModeChanged message and SwitchLanguage
        /// read it.
        /// </summary>
        private TabName _currentTab;
        /// <summary>
        /// Update history window shared across OpenUpdateHistory messages; a new one is created
        /// only when none exists or the old one was disposed.
        /// </summary>
        private UpdateHistory updateHistory;
        private readonly IRalviTraApiClient _ralviTraApiClient;
        /// <summary>
        /// Shared initialisation task, so callers that arrive while it runs await the same work.
        /// EnsureWebViewInitializedAsync clears it once it has completed, whether it succeeded or
        /// failed.
        /// </summary>
        private Task _initializeTask;
        /// <summary>
        /// Set by WebViewProcessFailed and cleared after a successful initialisation. While true,
        /// IsCoreWebViewReady reports false and the init paths run again. It is volatile so that
        /// reads after an await see the latest write.
        /// </summary>
        private volatile bool _webViewCrashed;
        /// <summary>
        /// Guards RegisterWebViewEvents against subscribing the same handlers twice.
        /// WebViewProcessFailed and UnregisterWebViewEvents clear it so a later registration
        /// subscribes again.
        /// </summary>
        private bool _eventsRegistered;
        /// <summary>
        /// The delegates are stored so the same instances can be removed later. A new method-group
        /// delegate would also remove correctly, but storing them keeps register and unregister
        /// symmetric.
        /// </summary>
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> _webMessageReceivedHandler;
        private EventHandler<CoreWebView2WebResourceRequestedEventArgs> _webResourceRequestedHandler;
        private EventHandler<CoreWebView2ProcessFailedEventArgs> _processFailedHandler;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True for exactly four tabs: GoodsReceipt, Inventory, Order and Claim. These four are
        /// also the hash routes for which NavigateToReactPage waits for ReactIsReady and then posts
        /// a matching Init message carrying the API host.
        /// </summary>
        public static bool IsPlaceholderTab(TabName tab)
        {
            return tab == TabName.GoodsReceipt ||
                   tab == TabName.Inventory ||
                   tab == TabName.Order ||
                   tab == TabName.Claim;
        }

        /// <summary>
        /// Assigning a different tab starts a navigation. Assigning the tab that is already current
        /// does nothing, which is why RefreshPage and NavigateToHomePage call NavigateToPageAsync
        /// directly.
        /// </summary>
        public TabName CurrentTab
        {
            get => _currentTab;
            set
            {
                if (_currentTab != value)
                {
                    Task<bool> checkInternetTask = null;
                    // For Home and Setting the connectivity check starts here, so it runs while
                    // the navigation may still be waiting on _navigationLock. The same task is
                    // passed through to the code that needs the answer.
                    if (value == TabName.Home || value == TabName.Setting)
                    {
                        checkInternetTask = CheckInternetAvailabilityAsync();
                    }

                    // The field changes before the navigation runs, so NavigateToReactPage's
                    // finally block and message handlers already see the new tab during the
                    // navigation.
                    _currentTab = value;
                    // The setter returns at once and the navigation continues asynchronously.
                    // Because of _navigationLock, several quick assignments each navigate in turn,
                    // and the last one decides the final page.
                    _ = NavigateToPageAsync(value, checkInternetTask);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke from the SelectPdfSavePath message. On OK, it
        /// writes the chosen folder into the saved agent config and then resends the full print
        /// settings, so the page shows the new path. Cancel changes nothing.
        /// </summary>
        private void SelectPdfSavePath()
        {
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Select a folder";
                    dialog.ShowNewFolderButton = true;

                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        string selectedFolderPath = dialog.SelectedPath;

                        // The whole config is read, one field is changed and the whole object is
                        // written back, so all other saved settings are kept as they were.
                        var userConfig = AgentConfig.GetConfig();
                        userConfig.PDFSavePath = selectedFolderPath;
                        AgentConfig.SaveConfig(JsonConvert.SerializeObject(userConfig));

                        string messageReceipt = PrepareMessageForPrintSettings();
                        SendMessageToReact(messageReceipt);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure in the dialog or in saving is logged, and the page gets no message
                // in that case.
                logger.Error(ex, "Error opening FolderBrowserDialog");
            }
        }

        /// <summary>
        /// Some dependencies are injected and others come from ServiceResolver. No WebView2 work
        /// happens here; the browser is created lazily by InitializeWebViewAsync or by the first
        /// navigation.
        /// </summary>
        public MainWebViewUserControl(
            IRalviTraApiClient ralviTraApiClient,
            MedicationService medicationService,
            ApiConfiguration apiConfiguration,
            DrugInfoDBContext drugInfoDbContext,
            PersonalDBContext personalDbContext,
            DatabaseSyncHelper databaseSyncHelper,
            ICachedPillImageBlobWriteQueue cachedPillImageBlobWriteQueue)
        {
            _ralviTraApiClient = ralviTraApiClient;
            InitializeComponent();
            _drugInfoDbContext = drugInfoDbContext;
            _personalDbContext = personalDbContext;
            _searchDrugService = new SearchDrugService(_drugInfoDbContext, _personalDbContext);
            _userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
            _medicationService = medicationService;
            _cachedPillImageBlobRepository = ServiceResolver.Resolve<ICachedPillImageBlobRepository>();
            _apiConfiguration = apiConfiguration;
            _signalRClientService = ServiceResolver.Resolve<SignalRClientService>();
            _databaseSyncHelper = databaseSyncHelper;
            _cachedPillImageBlobWriteQueue = cachedPillImageBlobWriteQueue;
            // Removing the WebView2 event handlers on dispose lets the core WebView drop its
            // references to this control.
            Disposed += WebViewUserControlDisposed;
        }

        /// <summary>
        /// Idempotent while the WebView is healthy. It runs in this order: ensure the core exists,
        /// apply settings, check that the React build exists, add the XHR filter, register the
        /// handlers, and only then set IsInitialized. An early return or exception leaves
        /// IsInitialized false, so the next navigation tries again.
        /// </summary>
        public async Task InitializeWebViewAsync()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            // A crashed WebView is reinitialised even if it was marked as initialised before the
            // process failed.
            if (IsInitialized && !_webViewCrashed)
            {
                return;
            }

            // Paired with SetLoading(false) in the finally block, so listeners always get a
            // matching end signal on every exit path.
            SetLoading(true);
            try
            {
                await EnsureWebViewInitializedAsync();
                if (!IsCoreWebViewReady())
                {
                    logger.Warn("[WebView2] Main WebView unavailable after initialization.");
                    return;
                }

                // Enable bidirectional messaging
                var settings = mainWebView.CoreWebView2.Settings;
                settings.AreHostObjectsAllowed = true;
                settings.IsWebMessageEnabled = true;
                settings.IsScriptEnabled = true;
                settings.AreDefaultScriptDialogsEnabled = true;
                settings.AreBrowserAcceleratorKeysEnabled = true;

                // Load local React HTML file
                string reactAppBuildPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "react-app-build");
                // Developer tools and zoom controls are turned off. Zoom is set by DpiHelper after
                // each navigation instead.
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                // Use the actual installation root for the local WebApp assets.
                indexHtmlPath = Path.Combine(reactAppBuildPath, "index.html");

                // Without the local build, a generic error box is shown and the method returns
                // before IsInitialized is set, so every later navigation attempts initialisation
                // again.
                if (!Directory.Exists(reactAppBuildPath) || !File.Exists(indexHtmlPath))
                {
                    MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                    logger.Error($"React app build not found at {reactAppBuildPath}. Please build the React app first.");
                    return;
                }

                WebView2Helpers.DisableInteractionsAsync(mainWebView.CoreWebView2);
                // With the "*" pattern limited to the XmlHttpRequest context, only XHR requests
                // raise WebResourceRequested. That is where WebViewResourceRequested adds the
                // bearer token and routes local push requests.
                mainWebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.XmlHttpRequest);
                // InitializeCoreWebViewAsync may already have registered the handlers;
                // _eventsRegistered makes this second call a no-op in that case.
                RegisterWebViewEvents();

                IsInitialized = true;
                _webViewCrashed = false;
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                logger.Warn(ex, "[WebView2] WebView2 Runtime is not installed.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                logger.Error(ex, "Error initializing WebView2");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// True only after InitializeWebViewAsync has finished all of its steps.
        /// WebViewProcessFailed sets it back to false.
        /// </summary>
        public bool IsInitialized { get; private set; }


        /// <summary>
        /// Raised through SetLoading with true when initialisation, a navigation or a print begins
        /// and with false when it ends. The SendLog message also raises it with false.
        /// </summary>
        public event Action<bool> LoadingChanged;

        /// <summary>
        /// Fills the parent. The inner WebView is docked too only once its core exists.
        /// </summary>
        public void Maximized()
        {
            Dock = DockStyle.Fill;
            if (mainWebView.CoreWebView2 != null)
            {
                mainWebView.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// Returns true only when the home page's first NavigationCompleted reports success. It
        /// returns false when offline, when the WebView is unavailable, when navigation fails, when
        /// ten seconds pass first, or on an exception. NavigateToPageAsync then shows the React
        /// error route.
        /// </summary>
        private async Task<bool> TryNavigateToHomeUrlAsync(Task<bool> checkInternetTask = null)
        {
            SetLoading(true);
            if (checkInternetTask == null)
                checkInternetTask = CheckInternetAvailabilityAsync();

            EventHandler<CoreWebView2NavigationStartingEventArgs> handlerNavigationStartingEvent = null;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handlerNavigationCompletedEvent = null;
            // Cancelled by the completion handler so the timeout task wakes up early and ends
            // quietly through TaskCanceledException.
            var cts = new CancellationTokenSource();

            try
            {
                // Resolves the provider again; this local hides the field of the same name for the
                // rest of the method.
                var _userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
                string url = _userSettingProvider.GetHomePageUrl();
                // The sidebar, which NavigateToPageAsync disabled for Home, is re-enabled before
                // giving up when offline.
                if (!await checkInternetTask)
                {
                    logger.Warn("No network connection available.");
                    SetSideBarPanelEnabledState(true);

                    return false;
                }
                if (!IsCoreWebViewReady())
                {
                    await EnsureWebViewInitializedAsync();
                }

                // tcs is finished by whichever comes first, the completion handler or the timeout.
                // navigationCompleted, changed with Interlocked, makes sure only the first
                // NavigationCompleted does the full handling.
                var tcs = new TaskCompletionSource<bool>();
                int navigationCompleted = 0;

                handlerNavigationStartingEvent = (s, e) =>
                {
                    SetSideBarPanelEnabledState(true);

                };
                handlerNavigationCompletedEvent = async (s, e) =>
                {
                    // Exchange returns the old value, so any call after the first sees 1 and only
                    // re-enables the sidebar.
                    if (Interlocked.Exchange(ref navigationCompleted, 1) == 1)
                    {
                        SetSideBarPanelEnabledState(true);

                        return;
                    }

                    // Both handlers are removed and the timer is cancelled before the zoom await,
                    // so nothing else reacts to this navigation while the zoom is applied.
                    mainWebView.CoreWebView2.NavigationCompleted -= handlerNavigationCompletedEvent;
                    mainWebView.CoreWebView2.NavigationStarting -= handlerNavigationStartingEvent;
                    cts.Cancel();

                    if (e.IsSuccess)
                    {
                        try
                        {
                            // A zoom failure is ignored so a page that did load still counts as a
                            // success.
                            await DpiHelper.ApplyDpiZoomAsync(mainWebView);
                        }
                        catch
                        {
                        }
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        logger.Warn($"Navigation failed: {e.WebErrorStatus}");

                        tcs.TrySetResult(false);
                    }
                    SetSideBarPanelEnabledState(true);

                };
                if (!IsCoreWebViewReady())
                {
                    logger.Warn("[WebView2] Main WebView unavailable before home navigation.");
                    SetSideBarPanelEnabledState(true);
                    return false;
                }

                mainWebView.CoreWebView2.NavigationCompleted += handlerNavigationCompletedEvent;
                mainWebView.CoreWebView2.NavigationStarting += handlerNavigationStartingEvent;
                mainWebView.CoreWebView2.Navigate(url);

                // The timeout runs on this (UI) thread, as it touches the web view and the sidebar.
                _ = Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Delay of ten seconds. When the completion handler cancels the token
                        // first, Delay throws TaskCanceledException, which the empty catch below
                        // absorbs.
                        await Task.Delay(10000, cts.Token);
                        // CompareExchange with equal values serves as an atomic read. Zero means
                        // the completion handler has not run yet, so the wait counts as a timeout.
                        if (Interlocked.CompareExchange(ref navigationCompleted, 0, 0) == 0)
                        {
                            // If the control was disposed during the wait, the handlers are not
                            // touched and only the sidebar is restored.
                            if (!IsWebViewAvailable())
                            {
                                SetSideBarPanelEnabledState(true);
                                return;
                            }

                            mainWebView.CoreWebView2.NavigationCompleted -= handlerNavigationCompletedEvent;
                            mainWebView.CoreWebView2.NavigationStarting -= handlerNavigationStartingEvent;
                            logger.Warn("Navigation timed out.");
                            tcs.TrySetResult(false);
                            SetSideBarPanelEnabledState(true);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }, cts.Token, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

                // Suspends until the completion handler or the timeout sets the result.
                return await tcs.Task;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Navigation to external URL failed");
                return false;
            }
            finally
            {
                // The handlers are removed again on every exit. Removing a delegate that is no
                // longer subscribed has no effect, and any error from a disposed core is
                // swallowed. The finally block also clears the loading state and re-enables the
                // sidebar on every path.
                if (IsWebViewAvailable())
                {
                    try
                    {
                        mainWebView.CoreWebView2.NavigationCompleted -= handlerNavigationCompletedEvent;
                        mainWebView.CoreWebView2.NavigationStarting -= handlerNavigationStartingEvent;
                    }
                    catch
                    {
                    }
                }
                cts.Dispose();
                SetLoading(false);
                SetSideBarPanelEnabledState(true);
            }
        }

        /// <summary>
        /// Makes sure index.html is loaded, waits for its NavigationCompleted, sets
        /// window.location.hash to the route, and for some routes sends the first data message. A
        /// failed navigation becomes an exception that the catch block below sorts into a warning
        /// or an error box.
        /// </summary>
        private async Task NavigateToReactPage(string hash, Task<bool> checkInternetTask = null)
        {
            SetLoading(true);

            var tcs = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;

            // On success the DPI zoom is applied before the result is set, so the hash change and
            // the messages below happen after zooming. A failure is turned into an exception
            // carrying the WebErrorStatus.
            handler = async (s, e) =>
            {
                mainWebView.CoreWebView2.NavigationCompleted -= handler;

                if (e.IsSuccess)
                {
                    await DpiHelper.ApplyDpiZoomAsync(mainWebView);

                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetException(new Exception($"Navigation failed: {e.WebErrorStatus}"));
                }
            };
            if (!IsCoreWebViewReady())
            {
                logger.Warn("[WebView2] Main WebView unavailable before React navigation.");
                SetLoading(false);
                return;
            }

            mainWebView.CoreWebView2.NavigationCompleted += handler;

            string url = new Uri(indexHtmlPath).AbsoluteUri;
            // The page is reloaded only when the control is not already showing index.html. The
            // await below still depends on a NavigationCompleted event arriving for this handler.
            if (mainWebView.Source?.AbsoluteUri != url)
            {
                mainWebView.CoreWebView2.Navigate(url);
            }

            try
            {
                await tcs.Task;
                if (!IsCoreWebViewReady())
                {
                    return;
                }

                //display corresponding page with hash query
                await mainWebView.CoreWebView2.ExecuteScriptAsync($"window.location.hash = '{hash}'");

                switch (hash)
                {
                    case Hash.GoodsReceipt:
                    case Hash.Inventory:
                    case Hash.Order:
                    case Hash.Claim:
                        // Polls every 25 ms for at most 3000 ms, which is 120 rounds, until React
                        // reports ReactIsReady. When the wait runs out, the Init message is still
                        // sent.
                        for (int waited = 0; !isReactReady && waited < 3000 && IsCoreWebViewReady(); waited += 25)
                        {
                            await Task.Delay(25);
                        }
                        if (!IsCoreWebViewReady())
                        {
                            return;
                        }
                        // Each route gets its own Init type: Inventory gives InventoryInit, Order
                        // gives OrderInit and Claim gives ClaimInit. The last branch gives
                        // GoodsReceiptInit, which in this case group is reached only for
                        // GoodsReceipt.
                        SendMessageToReact(JsonConvert.SerializeObject(new
                        {
                            msgType = hash == Hash.Inventory
                                ? "InventoryInit"
                                : hash == Hash.Order
                                    ? "OrderInit"
                                    : hash == Hash.Claim
                                        ? "ClaimInit"
                                        : "GoodsReceiptInit",
                            apiHost = _userSettingProvider.GetApiHost()
                        }));
                        break;
                    case Hash.PrintSettings:
                        // The print settings message, which lists installed printers and trays, is
                        // built on the thread pool while the loop below waits for ReactIsReady, so
                        // both run at the same time.
                        var prepareMessageTask = Task.Run(() => PrepareMessageForPrintSettings());
                        for (int waited = 0; !isReactReady && waited < 3000 && IsCoreWebViewReady(); waited += 25)
                        {
                            await Task.Delay(25);
                        }
                        if (!IsCoreWebViewReady())
                        {
                            return;
                        }

                        string messageReceipt = await prepareMessageTask;
                        SendMessageToReact(messageReceipt);

                        break;
                    case Hash.Setting:

                        // The Setting page gets two messages. First comes a quick one from locally
                        // cached user info, sent without waiting for ReactIsReady. A second one,
                        // built in the background from a server query, replaces it when it
                        // arrives.
                        string message = await PrepareMessageForSettingsAsync(true, checkInternetTask);
                        if (!IsCoreWebViewReady())
                        {
                            return;
                        }
                        SendMessageToReact(message);
                        // The server query runs off the UI thread. Its result is posted back
                        // through SafeBeginInvoke only if the control and WebView still exist, and
                        // every failure on the way is logged as a warning.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                string updateHistoryMessage = await PrepareMessageForSettingsAsync(false, checkInternetTask);
                                if (!IsWebViewAvailable())
                                {
                                    return;
                                }

                                if (IsDisposed || Disposing)
                                {
                                    return;
                                }

                                if (!IsHandleCreated)
                                {
                                    return;
                                }
                                try
                                {
                                    this.SafeBeginInvoke(() =>
                                    {
                                        try
                                        {
                                            if (!IsWebViewAvailable())
                                            {
                                                return;
                                            }
                                            SendMessageToReact(updateHistoryMessage);
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Warn(ex, "Error sending update history message");
                                        }
                                    });
                                }
                                catch (ObjectDisposedException)
                                {
                                    logger.Warn("Control disposed before sending update history message.");
                                }
                                catch (InvalidOperationException)
                                {
                                    logger.Warn("Control handle not created before sending update history message.");
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex, "Error preparing update history message");
                            }
                        });

                        break;
                }
            }

            catch (Exception ex)
            {

                // Connection-type failures are only logged as warnings: a WebSocketException
                // (direct or as inner exception), a TaskCanceledException, or any exception whose
                // text contains "ConnectionAborted" in any case. Everything else shows the generic
                // error box.
                if (ex is WebSocketException
                    || ex is TaskCanceledException
                    || (ex.InnerException != null && ex.InnerException is WebSocketException)
                    || ex.ToString().IndexOf("ConnectionAborted", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    logger.Warn(ex, "Connection aborted while navigating to page.");
                }
                else
                {

                    MessageBox.Show(string.Format(Resources.GenericErrorMessage)); logger.Error(ex, "Error navigating to page.");
                }

            }
            finally
            {
                // For the Setting tab the loading state is left on here. One path that clears it
                // is a SendLog message from the page.
                if (_currentTab != TabName.Setting)
                {
                    SetLoading(false);
                }
            }
        }
        /// <summary>
        /// Runs with _navigationLock held. It starts the connectivity check for Home and Setting,
        /// reinitialises the WebView when needed, stops printer auto-reload, resets isReactReady,
        /// and then maps the tab to the home URL or a React hash route.
        /// </summary>
        private async Task NavigateToPageAsync(TabName tab, Task<bool> checkInternetTask = null)
        {
            await _navigationLock.WaitAsync();
            try
            {
                if (tab == TabName.Home || tab == TabName.Setting)
                {
                    if (checkInternetTask == null)
                    {
                        checkInternetTask = CheckInternetAvailabilityAsync();
                    }
                }

                if (!IsInitialized || _webViewCrashed)
                {
                    await InitializeWebViewAsync();
                    // After initialisation, waits in 50 ms steps for up to 2000 ms (40 rounds) for
                    // the core to become ready, and gives up with an error box if it does not.
                    for (int waited = 0; !IsCoreWebViewReady() && waited < 2000; waited += 50)
                    {
                        await Task.Delay(50);
                    }
                    if (!IsCoreWebViewReady())
                    {
                        MessageBox.Show(string.Format(Resources.GenericErrorMessage));
                        logger.Warn("Error initializing WebView2");
                        return;
                    }
                }

                if (tab == TabName.Home)
                {
                    // The sidebar is disabled only for Home; TryNavigateToHomeUrlAsync re-enables
                    // it on every exit path.
                    SetSideBarPanelEnabledState(false);
                }

                // Printer auto-reload is stopped on every navigation and started again only for
                // the PrintSettings tab.
                PrinterHelper.StopAutoReload();
                // Cleared before loading the new page so that a ReactIsReady from the previous
                // page does not count for this one.
                isReactReady = false;
                switch (tab)
                {

                    case TabName.Home:
                        // When the home page cannot be reached, the local React error route is
                        // shown instead.
                        if (!await TryNavigateToHomeUrlAsync(checkInternetTask))
                        {
                            await NavigateToReactPage(Hash.Error);
                        }
                        break;

                    case TabName.PrintSettings:
                        PrinterHelper.StartAutoReload();
                        await NavigateToReactPage(Hash.PrintSettings);
                        break;
                    case TabName.PrintOptions:
                        {
                            await NavigateToReactPage(Hash.PrintOptions);
                            break;
                        }
                    case TabName.Setting:
                        await NavigateToReactPage(Hash.Setting, checkInternetTask);
                        break;
                    // Blank has no page of its own and uses the same error route.
                    case TabName.Blank:
                        await NavigateToReactPage(Hash.Error);
                        break;
                    case TabName.GoodsReceipt:
                        await NavigateToReactPage(Hash.GoodsReceipt);
                        break;
                    case TabName.Inventory:
                        await NavigateToReactPage(Hash.Inventory);
                        break;
                    case TabName.Order:
                        await NavigateToReactPage(Hash.Order);
                        break;
                    case TabName.Claim:
                        await NavigateToReactPage(Hash.Claim);
                        break;

                }
            }
            finally
            {
                // Released in finally so that an exception in one navigation does not block all
                // later ones.
                _navigationLock.Release();
            }
        }

        /// <summary>
        /// Raises LoadingChanged with no thread marshalling, so handlers run on the caller's
        /// thread.
        /// </summary>
        private void SetLoading(bool value)
        {
            LoadingChanged?.Invoke(value);
        }

        /// <summary>
        /// Every message is a BaseWebMessage whose msgType selects a case and whose body, when
        /// used, is a JSON string or plain text. Replies go out by PostWebMessageAsJson or as calls
        /// to callbackHandler functions on the page. Any exception is logged, and the finally block
        /// re-enables the sidebar after every message.
        /// </summary>
        private async Task HandleWebMessageReceived(CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                if (!IsCoreWebViewReady())
                {
                    logger.Warn("[WebView2] Message received while Main WebView unavailable.");
                    return;
                }

                var message = JsonConvert.DeserializeObject<BaseWebMessage>(args.WebMessageAsJson);
                // May be null when this control is not hosted inside a MainForm; the cases that
                // need the main form check for that.
                var mainForm = GetMainForm();
                AgentModel.Model.WebView2Message.vo.PrintOptions getPrintOptionResult = null;
                // Reads getPrintOptionResult through the closure, so it reports success exactly
                // when that value is not null. The result is serialised, escaped into a
                // single-quoted JavaScript string, and passed to
                // callbackHandler.GetPrintOptionInfo on the UI thread.
                void ReturnPrintOptionInfo()
                {
                    if (IsDisposed || Disposing)
                    {
                        return;
                    }

                    if (!IsHandleCreated)
                    {
                        return;
                    }

                    var callbackResult = new BaseCallBack<AgentModel.Model.WebView2Message.vo.PrintOptions>
                    {
                        IsSuccess = getPrintOptionResult != null,
                        Message = getPrintOptionResult != null ? "Success" : "Failed",
                        Data = getPrintOptionResult,
                        APIHost = _userSettingProvider.GetApiHost()
                    };

                    try
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            try
                            {
                                if (!IsCoreWebViewReady())
                                {
                                    return;
                                }
                                // The JSON is escaped with JavaScriptStringEncode so quotes and
                                // line breaks cannot end the single-quoted literal. The page
                                // function receives a string that it must parse itself.
                                mainWebView.CoreWebView2.ExecuteScriptAsync(
                                    $"callbackHandler.{CallBackType.GetPrintOptionInfo}('{HttpUtility.JavaScriptStringEncode(JsonConvert.SerializeObject(callbackResult))}')");
                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex, "Error sending GetPrintOptionInfo callback");
                            }
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                        logger.Warn("Control disposed before sending GetPrintOptionInfo callback");
                    }
                    catch (InvalidOperationException)
                    {
                        logger.Warn("Control handle not created before sending GetPrintOptionInfo callback");
                    }
                }

                switch (message.msgType)
                {
                    case AgentModel.WebView2.WebMessageType.GetPrintOptionInfo:
                        getPrintOptionResult = _userSettingProvider.GetPrintOptionType(true);
                        // The callback is built on a pool thread, and its BeginInvoke queues the
                        // script call back onto the UI thread.
                        await Task.Run(() => ReturnPrintOptionInfo());
                        break;

                    case AgentModel.WebView2.WebMessageType.SavePrintOptionInfo:
                        {
                            // An empty body saves a default PrintOptions object. The reply's
                            // success flag only shows whether SetPrintOptionType returned a value.
                            var postData = string.IsNullOrWhiteSpace(message.body)
                                ? new AgentModel.Model.WebView2Message.vo.PrintOptions()
                                : JsonConvert.DeserializeObject<AgentModel.Model.WebView2Message.vo.PrintOptions>(message.body);
                            logger.Debug(JsonConvert.SerializeObject(postData));
                            AgentModel.Model.WebView2Message.vo.PrintOptions savePrintOptionResult = _userSettingProvider.SetPrintOptionType(postData);

                            void ReturnSavePrintOptionInfo()
                            {
                                if (IsDisposed || Disposing)
                                {
                                    return;
                                }

                                if (!IsHandleCreated)
                                {
                                    return;
                                }

                                BaseCallBack<string> callbackResult = new AgentModel.WebView2.BaseCallBack<string>()
                                {
                                    IsSuccess = savePrintOptionResult != null,
                                    Message = savePrintOptionResult != null ? "Success" : "Failed",
                                    Data = null,
                                };

                                try
                                {
                                    BeginInvoke((MethodInvoker)delegate
                                    {
                                        try
                                        {
                                            if (!IsWebViewAvailable())
                                            {
                                                return;
                                            }
                                            mainWebView.CoreWebView2.ExecuteScriptAsync(
                                                $"callbackHandler.{CallBackType.SavePrintOptionInfo}('{HttpUtility.JavaScriptStringEncode(JsonConvert.SerializeObject(callbackResult))}')");
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Warn(ex, "Error sending SavePrintOptionInfo callback");
                                        }
                                    });
                                }
                                catch (ObjectDisposedException)
                                {
                                    logger.Warn("Control disposed before sending SavePrintOptionInfo callback");
                                }
                                catch (InvalidOperationException)
                                {
                                    logger.Warn("Control handle not created before sending SavePrintOptionInfo callback");
                                }
                            }
                            // Called on the current thread; the script call is still queued with
                            // BeginInvoke.
                            ReturnSavePrintOptionInfo();
                            break;
                        }
                    case AgentModel.WebView2.WebMessageType.GetPreviewPrescriptionGuide:
                        logger.Info("Message received: GetPreviewPrescriptionGuide");

                        // Reload pharm profile (ManageLogins & ModifyPharmPlace) from server
                        var userInfoTask = _userSettingProvider.LoadUserInfo();

                        // Started at the same time as the user info reload; both are awaited
                        // further down.
                        var checkInternetTaskForGuide = CheckInternetAvailabilityAsync();

                        PreviewPrescriptionGuideParamType postDataGetPreviewPrescriptionGuide =
                            string.IsNullOrWhiteSpace(message.body)
                                ? new PreviewPrescriptionGuideParamType()
                                : JsonConvert.DeserializeObject<PreviewPrescriptionGuideParamType>(message.body);

                        // The default reply is a failure. It is replaced only when the whole try
                        // block below succeeds, so any exception still sends IsSuccess false to
                        // the page.
                        var callbackResultGetPreviewPrescriptionGuide = new BaseCallBack<PrescriptionPrintData>()
                        {
                            IsSuccess = false,
                            Message = "Failed",
                        };

                        bool isOnlineGuide = await checkInternetTaskForGuide;
                        Task<AgentModel.Model.WebView2Message.vo.PrintOptions> serverPrintOptionsTask = null;
                        if (isOnlineGuide)
                        {
                            // The server print options are requested only when online, and they
                            // are awaited later inside the try block.
                            serverPrintOptionsTask = _ralviTraApiClient.PullPrintOptionsAsync(false);
                        }

                        // When the drug database is ready, its delta changes are pulled, with the
                        // online flag passed on. Otherwise a Korean warning toast is shown for
                        // 5000 ms and the sync is skipped, while the preview still goes ahead.
                        var previewDbReady = await _databaseSyncHelper.EnsureDatabaseReadyAsync(15);
                        if (previewDbReady)
                        {
                            await _databaseSyncHelper.GetDrugDbDeltaChangesAsync(isOnlineGuide);
                        }
                        else
                        {
                            ToastNotificationManager.ShowWarning(
                                "데이터가 완전히 동기화되지 않아 일부 정보가 누락되었을 수 있습니다. 인터넷에 연결한 후 다시 로그인해 주세요.",
                                5000);
                            logger.Warn("Drug database delta synchronization was skipped because the database is not available.");
                        }
                        try
                        {
                            await userInfoTask;

                            if (isOnlineGuide && serverPrintOptionsTask != null)
                            {
                                try
                                {
                                    var serverPrintOptions = await serverPrintOptionsTask;
                                    // The server value replaces the preview's 텍스트어드바이스사용여부 only
                                    // when both PreviewOptions and that server value are present.
                                    // Offline errors and server errors leave the local value in
                                    // place.
                                    if (postDataGetPreviewPrescriptionGuide.PreviewOptions != null
                                        && serverPrintOptions?.텍스트어드바이스사용여부 != null)
                                    {
                                        postDataGetPreviewPrescriptionGuide.PreviewOptions.텍스트어드바이스사용여부 =
                                            serverPrintOptions.텍스트어드바이스사용여부;
                                    }
                                }
                                catch (OfflineException ex)
                                {
                                    logger.Warn(ex, "Offline while pulling print options for preview. Using local print options.");
                                }
                                catch (APIResponseException ex) when (ExceptionHelper.IsServerError(ex))
                                {
                                    logger.Warn(ex, "Server error while pulling print options for preview. Using local print options.");
                                }
                            }

                            var bizNo_GetPreviewPrescriptionGuide = _userSettingProvider.GetUserBizNo();
                            var userTextLanguage_GetPreviewPrescriptionGuide = _userSettingProvider.GetPrintTextLanguage();
                            // Builds a sample request for the preview: GetMaxPageCount is fixed at
                            // 2, and each drug code becomes a prescription line with fixed Days
                            // "1", Does "3" and NumberDoses "1". A null PrintType counts as 0.
                            // With no codes the list is null, and a body missing PreviewOptions or
                            // drugCodes throws here and falls to the failure reply.
                            var tempProcessViewModel = new ProcessViewModel
                            {
                                MedicationGuideType = RalvitraRequestConverter.GetMedicalGuideType(
                                    postDataGetPreviewPrescriptionGuide.PreviewOptions.PrintType ?? 0,
                                    _userSettingProvider,
                                    postDataGetPreviewPrescriptionGuide.PreviewOptions),
                                DrugInfoOptions = RalvitraRequestConverter.ConvertPrintOptionToDrugInfoOption(
                                    postDataGetPreviewPrescriptionGuide.PreviewOptions),
                                TextLanguage = userTextLanguage_GetPreviewPrescriptionGuide,
                                GetMaxPageCount = 2,
                                BizNo = bizNo_GetPreviewPrescriptionGuide,
                                RequestBody = new RalvitraRequest
                                {
                                    RescriptionInfoList = postDataGetPreviewPrescriptionGuide.drugCodes.Any()
                                        ? postDataGetPreviewPrescriptionGuide.drugCodes.Select(drugCode => new RalvitraRequest.PrescriptionInfo
                                        {
                                            Edicode = drugCode,
                                            Days = "1",
                                            Does = "3",
                                            NumberDoses = "1",
                                            PrescriptionMsg = "(병원처방용법)"
                                        }).ToList()
                                        : null,
                                }
                            };
                            MedicationGuideViewModel medicalGuideViewModel = await _medicationService.Process(tempProcessViewModel);
                            // ErpData is built from an empty RalvitraRequest because a preview has
                            // no real ERP request. The pills conversion and the server data use
                            // the online flag found above.
                            callbackResultGetPreviewPrescriptionGuide = new BaseCallBack<PrescriptionPrintData>()
                            {
                                IsSuccess = true,
                                Message = "Success",
                                Data = new PrescriptionPrintData
                                {
                                    ErpData = RalvitraRequestConverter.GenerateErpDataType(new RalvitraRequest(), _ralviTraApiClient, _userSettingProvider),
                                    RalvitraData = await RalvitraRequestConverter.GenerateRalvitraServerDataType(_ralviTraApiClient, _userSettingProvider, postDataGetPreviewPrescriptionGuide.PreviewOptions, isOnlineGuide),
                                    A4A5PrescriptionData = new A4A5PrescriptionDataType
                                    {
                                        A4ContentsHeaderSummary = medicalGuideViewModel.A4ContentsHeaderSummary,
                                        Pills = await RalvitraRequestConverter.ConvertPrescriptionsToPills(medicalGuideViewModel.Pills, true, isOnlineGuide),
                                        처방전요약s = medicalGuideViewModel.처방전요약s
                                    },
                                    PrintOptions = postDataGetPreviewPrescriptionGuide.PreviewOptions,
                                    IsOffline = !isOnlineGuide,
                                    APIHost = _userSettingProvider.GetApiHost()
                                }
                            };
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Exception handling retrieving Print Guide Preview");
                        }
                        Newtonsoft.Json.JsonSerializerSettings serializerSettingGetPreviewPrescriptionGuide = new Newtonsoft.Json.JsonSerializerSettings();
                        serializerSettingGetPreviewPrescriptionGuide.Converters = new List<Newtonsoft.Json.JsonConverter>
                        {
                            new HtmlContentConverter()
                        };

                        // The awaits above can take a long time, so the control and the core are
                        // checked again before the reply is sent.
                        if (IsDisposed || Disposing || mainWebView?.CoreWebView2 == null)
                        {
                            logger.Warn("Control disposed during preview generation. Stopping.");
                            return;
                        }

                        // After the awaits this code may be on a pool thread. Invoke runs the
                        // async delegate on the UI thread, but Invoke returns once the delegate
                        // reaches its first await, not when the callback has been sent.
                        if (InvokeRequired)
                        {
                            logger.Info("[GetPreviewPrescriptionGuide] [UI Thread Check] Invoke required. Executing on UI thread...");

                            Invoke(new MethodInvoker(async delegate
                            {
                                if (!IsWebViewAvailable())
                                {
                                    return;
                                }
                                await SendPreviewPrescriptionCallback(callbackResultGetPreviewPrescriptionGuide);
                            }));
                        }
                        else
                        {
                            if (!IsCoreWebViewReady())
                            {
                                return;
                            }
                            logger.Info("[GetPreviewPrescriptionGuide] [UI Thread Check] Already on UI thread. Executing directly...");

                            await SendPreviewPrescriptionCallback(callbackResultGetPreviewPrescriptionGuide);
                        }
                        break;
                    case AgentModel.WebView2.WebMessageType.SearchDrugInfo:
                        // Parse the incoming message body into SearchDrugInfosParam.
                        // If the body is empty, fall back to a new SearchDrugInfosParam instance.
                        SearchDrugInfosParam searchDrugInfosParam =
                            string.IsNullOrWhiteSpace(message.body)
                                ? new SearchDrugInfosParam()
                                : JsonConvert.DeserializeObject<SearchDrugInfosParam>(message.body);

                        // Get the user’s business number for the API call (CompanyBizNo).
                        var bizNo_SearchDrugInfo = _userSettingProvider.GetUserBizNo();

                        try
                        {
                            // Local search by keyword. Each row may carry a thumbnail, a product
                            // code, an EDI code and a modification time.
                            List<SelectizeViewModel> searchDrugResults = await _searchDrugService.SearchDrugThumb(bizNo_SearchDrugInfo, searchDrugInfosParam.keyword);
                            // The distinct, non-blank product codes allow a single batch lookup of
                            // cached images.
                            var requestedProductCodes = searchDrugResults
                                .Select(r => r.productCode)
                                .Where(c => !string.IsNullOrWhiteSpace(c))
                                .Distinct()
                                .ToList();
                            var cachedRows = _cachedPillImageBlobRepository.GetCachedPillImageBlobsByProductCodes(requestedProductCodes);
                            // The per-row tasks below add to it concurrently, so a thread-safe bag
                            // is used. It is handed to the write queue after the reply is sent.
                            var pendingCachedImageBlobs = new ConcurrentBag<CachedPillImageBlob>();
                            // ToDictionary needs ProductCode to be unique among the returned rows;
                            // a duplicate would throw and lead to the failure reply.
                            var cachedDict = cachedRows.ToDictionary(c => c.ProductCode, c => c);

                            // A row that already has a thumbnail keeps it. A row without one but
                            // with a product code uses the cache or the API. All rows run
                            // concurrently, and the API calls go out together.
                            var tasks = searchDrugResults.Select(async row =>
                            {
                                var drugImage = row.thumb ?? string.Empty;
                                var productCode = row.productCode ?? string.Empty;

                                if (string.IsNullOrWhiteSpace(row.thumb) &&
                                    !string.IsNullOrWhiteSpace(productCode))
                                {
                                    if (cachedDict.TryGetValue(productCode, out var existing))
                                    {
                                        // A cached row that has a blob, or that was stored with
                                        // Reason "NOT_FOUND", is used without any network call.
                                        // Its Base64String, or an empty string, becomes the image.
                                        if (existing.Base64Blob != null || existing.Reason == "NOT_FOUND")
                                        {
                                            drugImage = existing.Base64String ?? string.Empty;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // Normally the cached ETag lets the server answer
                                                // NOT_MODIFIED. When the row's modifyAt is newer
                                                // than the cache's ModificationDateTime, the ETag is
                                                // dropped to force a full fetch. For example, a row
                                                // modified at 11:00 against a cache entry written at
                                                // 10:00 is fetched again.
                                                var etag = existing.ETAG;
                                                var modifyAt = TimeHelper.GetLocalTime(row.modifyAt);
                                                if (modifyAt.HasValue && modifyAt.Value > existing.ModificationDateTime)
                                                {
                                                    // Force update if modifyAt is newer than cached DateTime
                                                    etag = null;
                                                }

                                                var result = await _ralviTraApiClient.GetDrugInfoBlobImageByEdiCodeAsync(
                                                    productCode, bizNo_SearchDrugInfo, row.ediCode, eTag: etag, disableLog: true);

                                                if (result is not null)
                                                {
                                                    // On NOT_MODIFIED nothing is queued for writing, and
                                                    // drugImage keeps the value it started with for this
                                                    // row.
                                                    if (result.Reason is not null && result.Reason == "NOT_MODIFIED")
                                                    {
                                                        // No change needed; keep existing image
                                                    }
                                                    else
                                                    {
                                                        // The cached entity is updated in place and queued,
                                                        // so the write queue upserts it with the new ETag,
                                                        // Reason and timestamp.
                                                        existing.Base64Blob = result.Base64Blob;
                                                        existing.Extension = result.Extension;
                                                        existing.ETAG = result.ETAG;
                                                        existing.Reason = result.Reason;
                                                        existing.ModificationDateTime = DateTime.Now;
                                                        pendingCachedImageBlobs.Add(existing);

                                                        drugImage = existing.Base64String;
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // API errors should not be cached; only handle exceptions from API call
                                                // On API error, keep existing image
                                                logger.Warn(ex,
                                                    $"Error retrieving drug image blob for product code: {productCode}");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // A product code with no cache row is fetched without
                                            // an ETag. Whatever comes back, including a Reason
                                            // such as NOT_FOUND, is queued as a new cache row so
                                            // later searches can skip the call.
                                            var result = await _ralviTraApiClient.GetDrugInfoBlobImageByEdiCodeAsync(
                                                productCode, bizNo_SearchDrugInfo, row.ediCode, eTag: null, disableLog: true);

                                            if (result is not null)
                                            {
                                                CachedPillImageBlob pillImage = new CachedPillImageBlob
                                                {
                                                    ProductCode = productCode,
                                                    Base64Blob = result.Base64Blob,
                                                    Extension = result.Extension,
                                                    ETAG = result.ETAG,
                                                    Reason = result.Reason,
                                                    CreationDateTime = DateTime.Now,
                                                    ModificationDateTime = DateTime.Now
                                                };
                                                pendingCachedImageBlobs.Add(pillImage);

                                                drugImage = pillImage.Base64String;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Warn(ex,
                                                $"Error retrieving drug image blob for product code: {productCode}");
                                        }
                                    }
                                }

                                return new DrugSearchResult
                                {
                                    DrugCode = row.ediCode,
                                    DrugEffect = row.effect,
                                    DrugName = row.title,
                                    DrugImage = drugImage
                                };
                            });

                            // WhenAll returns results in the same order as searchDrugResults, so
                            // the page gets rows in search order.
                            var drugSearchResults = (await Task.WhenAll(tasks)).ToList();

                            if (!IsCoreWebViewReady())
                            {
                                logger.Warn("Main WebView unavailable after drug search.");
                                return;
                            }

                            BaseCallBack<List<DrugSearchResult>> callbackResult = new BaseCallBack<List<DrugSearchResult>>()
                            {
                                IsSuccess = true,
                                Message = "Success",
                                Data = drugSearchResults,
                            };

                            // BeginInvoke throws without a window handle, so disposal and handle
                            // state are checked first. In that case the reply is dropped and
                            // nothing is queued for caching.
                            if (IsDisposed || Disposing || !IsHandleCreated || mainWebView?.CoreWebView2 == null)
                            {
                                logger.Warn("Search completed but Control is disposed. Aborting UI update.");
                                return;
                            }
                            BeginInvoke(new MethodInvoker(() =>
                            {
                                try
                                {
                                    if (!IsWebViewAvailable())
                                    {
                                        return;
                                    }
                                    mainWebView.CoreWebView2.ExecuteScriptAsync(
                                        $"callbackHandler.{CallBackType.SearchDrugInfo}('{HttpUtility.JavaScriptStringEncode(JsonConvert.SerializeObject(callbackResult))}')");
                                }
                                catch (Exception ex)
                                {
                                    logger.Warn(ex, "Error sending callback to WebView after drug search");
                                }
                            }));

                            // Enqueue write operation. The background Consumer will upsert into SQLite 
                            // and then update the RAM cache (CachedPillImageBlobService).
                            _cachedPillImageBlobWriteQueue.Enqueue(pendingCachedImageBlobs);
                        }

                        catch (Exception ex)
                        {
                            // After a failure, nothing is sent when the control is gone or has no
                            // handle. Otherwise the page gets a failure reply with null data.
                            if (IsDisposed || Disposing)
                            {
                                return;
                            }

                            if (!IsHandleCreated)
                            {
                                return;
                            }
                            logger.Error(ex, "Failed to search drug info");
                            BaseCallBack<List<DrugSearchResult>> errorResponse = new BaseCallBack<List<DrugSearchResult>>()
                            {
                                IsSuccess = false,
                                Message = "Failed",
                                Data = null
                            };

                            BeginInvoke(new MethodInvoker(() =>
                            {
                                try
                                {
                                    if (!IsWebViewAvailable())
                                    {
                                        return;
                                    }
                                    mainWebView.CoreWebView2.ExecuteScriptAsync(
                                        $"callbackHandler.{CallBackType.SearchDrugInfo}('{HttpUtility.JavaScriptStringEncode(JsonConvert.SerializeObject(errorResponse))}')");
                                }
                                catch (Exception sendEx)
                                {
                                    logger.Warn(sendEx, "Error sending error response to WebView after failed drug search");
                                }
                            }));
                        }

                        break;

                    case AgentModel.WebView2.WebMessageType.RefreshPage:
                        // Reloads the current tab directly, because assigning the same value to
                        // CurrentTab would not navigate.
                        _ = NavigateToPageAsync(CurrentTab);
                        break;

                    case AgentModel.WebView2.WebMessageType.UpdateProgramSetting:
                        {
                            // An empty body is ignored, and every setting stays unchanged.
                            if (string.IsNullOrWhiteSpace(message.body))
                            {
                                break;
                            }

                            var postData = string.IsNullOrWhiteSpace(message.body)
                                ? new ProgramSettingFromWebMessage()
                                : JsonConvert.DeserializeObject<ProgramSettingFromWebMessage>(message.body);

                            // The startup entry follows the flag in both directions: it is added
                            // when true and removed when false.
                            if (postData.AutoRunWhenWindowsStarts)
                            {
                                StartupManager.AddApplicationToStartup(
                                    BeltaDex.Helpers.AssemblyInfoHelper.AssemblyTitle, Application.ExecutablePath);
                            }
                            else
                            {
                                StartupManager.RemoveApplicationFromStartup(BeltaDex.Helpers.AssemblyInfoHelper.AssemblyTitle);
                            }
                            ProgramSettingConfig.SaveConfig(
                                new ProgramSetting
                                {
                                    AutoRunWhenWindowsStarts = postData.AutoRunWhenWindowsStarts,
                                    AlwaysSavePrintOptionsToServer = postData.AlwaysSavePrintOptionsToServer,
                                    KeepInTaskbarWhenMinimizingWindow = postData.KeepInTaskbarWhenMinimizingWindow
                                });

                            // Save API server settings to UserConfig
                            var userConfig = AgentConfig.GetConfig();
                            // The change is detected before the new values overwrite the old ones.
                            // Only a real change of the selected server or of the typed-in value
                            // restarts the SignalR connection, and that restart is not awaited.
                            var apiServerChanged = userConfig.APIServerSelected != postData.APIServerSelected ||
                                                   userConfig.DirectlyInputAPIServerValue != postData.DirectlyInputAPIServerValue;
                            userConfig.APIServerSelected = postData.APIServerSelected;
                            userConfig.DirectlyInputAPIServerValue = postData.DirectlyInputAPIServerValue;
                            AgentConfig.SaveConfig(JsonConvert.SerializeObject(userConfig));
                            
                            if (apiServerChanged)
                            {
                                logger.Info("API server configuration changed. Reconnecting to SignalR server...");
                                _ = _signalRClientService.RestartAsync();
                            }

                            // With the default arguments this does a full server query of user
                            // info and replies with the refreshed settings.
                            string settingsMessage = await PrepareMessageForSettingsAsync();
                            SendMessageToReact(settingsMessage);

                            break;
                        }
                    case AgentModel.WebView2.WebMessageType.Exit:
                        Application.Exit();
                        break;
                    case AgentModel.WebView2.WebMessageType.OpenDebugFolder:
                        string path = Application.StartupPath;
                        Process.Start("explorer.exe", path);
                        break;
                    case AgentModel.WebView2.WebMessageType.OpenDebugLog:

                        // Path.Combine drops the empty middle segment, so the result is log.log
                        // directly under the startup path.
                        string logFilePath = System.IO.Path.Combine(Application.StartupPath, @"", "log.log"); // %AppData%\BeltaDex\log.log
                        if (File.Exists(logFilePath))
                        {
                            // Opened through the shell with the default application for .log
                            // files. Nothing happens when the file does not exist.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = logFilePath
                            });
                        }
                        break;

                    case AgentModel.WebView2.WebMessageType.OpenUpdateHistory:
                        // Reuses one window while it is alive, so repeated messages do not open
                        // duplicates.
                        if (updateHistory == null || updateHistory.IsDisposed)
                        {
                            updateHistory = new BeltaDex.CustomControls.UpdateHistory(ParentForm);
                        }
                        updateHistory.Show();
                        break;

                    case AgentModel.WebView2.WebMessageType.OpenSettingsConfig:
                        // Lets the user edit the config file in Notepad. The steps are: create
                        // defaults if the file is missing, make a .bak copy, wait on a pool thread
                        // for Notepad to close, and check that the text parses as UserConfig.
                        // Valid text is saved; invalid text is replaced by the backup. The backup
                        // is deleted at the end.
                        string configPath = Constants.CONFIG_JSON_PATH;
                        string backupPath = configPath + ".bak";

                        // A missing file is first written with the indented default config, so
                        // Notepad always opens existing JSON.
                        if (!File.Exists(configPath))
                        {
                            try
                            {
                                string defaultJson = JsonConvert.SerializeObject(
                                    AppDefaults.DefaultUserConfig,
                                    Formatting.Indented
                                );

                                File.WriteAllText(configPath, defaultJson);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "Failed to write default config to config.json.");
                                break;
                            }
                        }

                        // Create backup before making changes
                        try
                        {
                            // Overwrites any leftover .bak. If copying fails, Notepad is not
                            // opened.
                            File.Copy(configPath, backupPath, true);
                            logger.Info($"Config backup created: {backupPath}");
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to create config backup.");
                            break;
                        }

                        // The path is quoted so that folder names with spaces reach Notepad as a
                        // single argument.
                        var notepadProcess = Process.Start("notepad.exe", $"\"{configPath}\"");

                        _ = Task.Run(() =>
                        {
                            // Blocks only this pool thread until Notepad exits; the UI stays
                            // responsive.
                            notepadProcess.WaitForExit();
                            try
                            {
                                string content = File.ReadAllText(configPath);
                                // Text that fails to parse throws, and text that parses to null,
                                // such as the JSON literal null, is treated the same way. Both
                                // lead to restoring the backup.
                                var parsed = JsonConvert.DeserializeObject<UserConfig>(content);
                                if (parsed is null)
                                {
                                    throw new Exception("Parsed config is null.");
                                }
                                AgentConfig.SaveConfig(content);
                                logger.Info("Saved config successfully.");
                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex, "Failed to parse/save config. Restoring backup.");

                                try
                                {
                                    // Restore backup
                                    if (File.Exists(backupPath))
                                    {
                                        File.Copy(backupPath, configPath, true);
                                        // Both the file on disk and the saved config are restored
                                        // from the backup, and a Korean error toast is shown
                                        // whether or not a backup existed.
                                        AgentConfig.SaveConfig(File.ReadAllText(backupPath));
                                        logger.Info("Backup config restored successfully.");
                                    }
                                    ToastNotificationManager.ShowError("설정 파일 형식이 올바르지 않습니다. 이전 설정으로 복원되었습니다.", 3000);
                                }
                                catch (Exception restoreEx)
                                {
                                    logger.Error(restoreEx, "Failed to restore backup config after failed config update.");
                                    ToastNotificationManager.ShowError("오류 발생 후 이전 설정을 복원하지 못했습니다. 세부 내용은 로그를 확인해 주세요.", 3000);
                                }
                            }
                            finally
                            {
                                // The backup is removed on every outcome, so a .bak file stays
                                // only if deleting it fails.
                                try
                                {
                                    // Delete backup file
                                    if (File.Exists(backupPath))
                                    {
                                        File.Delete(backupPath);
                                        logger.Info("Deleted config backup file.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Warn(ex, "Failed to delete backup config file.");
                                }
                            }
                        });
                        break;

                    case AgentModel.WebView2.WebMessageType.SendLog:
                        // Clears the loading state and writes the page's text to the log.
                        // SendPreviewPrescriptionCallback's script uses this message to report its
                        // retries.
                        SetLoading(false);
                        if (!string.IsNullOrWhiteSpace(message.body))
                        {
                            logger.Info(message.body);
                        }
                        break;
                    case AgentModel.WebView2.WebMessageType.OpenUrl:
                        try
                        {
                            if (string.IsNullOrWhiteSpace(message.body))
                            {
                                break;
                            }

                            var param = string.IsNullOrWhiteSpace(message.body)
                                ? new GoNavigateParam()
                                : JsonConvert.DeserializeObject<GoNavigateParam>(message.body);

                            // "external" and "ralvitraWithAuth" open the URL outside the WebView.
                            // Any other NavigateType falls through to navigating the WebView
                            // itself further down.
                            if ("external".Equals(param.NavigateType) || "ralvitraWithAuth".Equals(param.NavigateType))
                            {
                                if (string.IsNullOrWhiteSpace(param?.Url))
                                {
                                    break;
                                }

                                try
                                {
                                    // Check if URL requires authentication
                                    if ("ralvitraWithAuth".Equals(param.NavigateType) || UrlHelper.IsAuthenticationRequiredForUrl(param.Url))
                                    {
                                        var _userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
                                        var queryParams = new Dictionary<string, string>
                                        {
                                            {"deviceId", _userSettingProvider.GetDeviceId()},
                                            {"tokenBody", _userSettingProvider.GetAuthenticationToken()},
                                            {"returnUrl", param.Url.Replace("https://www.pharmacy-portal.example", "")}
                                        };

                                        // Open page in user's default browser with authentication query
                                        UrlHelper.OpenUrlWithQuery("https://www.pharmacy-portal.example/Account/LoginByAgent", queryParams);
                                    }
                                    else
                                    {
                                        // Plain external URLs must be absolute and use http, https
                                        // or mailto. Anything else, such as a file path or a
                                        // custom scheme, is logged and not opened.
                                        if (!Uri.TryCreate(param.Url, UriKind.Absolute, out var externalUri)
                                            || (externalUri.Scheme != Uri.UriSchemeHttp
                                                && externalUri.Scheme != Uri.UriSchemeHttps
                                                && externalUri.Scheme != Uri.UriSchemeMailto))
                                        {
                                            logger.Warn($"Refused to open URL with unsupported scheme: {param.Url}");
                                            break;
                                        }

                                        // Open normal URLs directly
                                        ProcessStartInfo startInfo = new ProcessStartInfo
                                        {
                                            FileName = param.Url,
                                            UseShellExecute = true
                                        };
                                        // UseShellExecute hands the URL to the system's default
                                        // browser or mail handler.
                                        Process.Start(startInfo);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, $"Failed to open URL: {param.Url}");
                                }
                                break;
                            }
                            if(!IsCoreWebViewReady())
                            {
                                break;
                            }
                            // Other NavigateType values load the URL inside this WebView,
                            // replacing the current page.
                            mainWebView.CoreWebView2.Navigate(param?.Url);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Failed to navigate to URL: {message.body}");
                        }
                        break;
                    case AgentModel.WebView2.WebMessageType.SwitchMenuTab:
                        // The body must be a TabName member name such as "Inventory", matched
                        // case-sensitively. Enum.TryParse also accepts numeric text, so "3"
                        // selects Setting, and an out-of-range number such as "42" also parses.
                        if (Enum.TryParse<TabName>(message.body, out var targetTab))
                        {
                            if (mainForm != null)
                            {
                                mainForm.SwitchToTab(targetTab);
                            }
                        }
                        else
                        {
                            logger.Warn("[WebView2] Unknown tab in SwitchMenuTab: {0}", message.body);
                        }
                        break;
                    case AgentModel.WebView2.WebMessageType.ForceLogout:
                        // Unlike Logout, this stops SignalR and logs out without asking, then
                        // shows the login form when a main form is present.
                        _signalRClientService.Stop();
                        _userSettingProvider.Logout();
                        // As Logout, without asking: back to the sign-in window
                        mainForm?.Hide();
                        mainForm?.OpenLoginForm();
                        break;
                    case AgentModel.WebView2.WebMessageType.Logout:
                        // Confirm logout from user
                        var logoutConfirmResult = ConfirmDialog.Show(FindForm(),
                            Resources.LogoutConfirm,
                            Resources.LogoutConfirmMessage,
                            Resources.Yes,
                            Resources.No);

                        // Any answer other than Yes, including closing the dialog, cancels the
                        // logout.
                        if (logoutConfirmResult != DialogResult.Yes)
                        {
                            break;
                        }

                        // Without a main form the logout is not performed even after confirmation,
                        // because there is no login window to return to.
                        if (mainForm == null)
                        {
                            break;
                        }

                        // Perform logout operations
                        _signalRClientService.Stop();
                        _userSettingProvider.Logout();

                        logger.Info("User logged out successfully");

                        // Hide main form and navigate to login
                        mainForm.Hide();
                        mainForm.OpenLoginForm();
                        break;

                    case AgentModel.WebView2.WebMessageType.SelectPdfSavePath:
                        // The folder dialog must be opened on the UI thread, and BeginInvoke needs
                        // a live handle, so both are checked first.
                        if (IsDisposed || Disposing)
                        {
                            break;
                        }

                        if (!IsHandleCreated)
                        {
                            break;
                        }

                        BeginInvoke(new MethodInvoker(SelectPdfSavePath));
                        break;

                    case AgentModel.WebView2.WebMessageType.OpenWindowsPrintSettings:
                        {
                            // Runs a test print. It needs the hidden renderer WebView and the
                            // bottom bar from the main form; if either is missing, the page gets a
                            // Korean failure result and an English toast is shown.
                            HiddenWebViewRenderer webViewRenderer = null;
                            BottomBarPanel bottomBarPanel = null;
                            if (mainForm != null)
                            {
                                webViewRenderer = mainForm.GetHiddenWebViewRenderer();
                                bottomBarPanel = mainForm.GetBottomBarPanel();
                            }

                            if (mainForm == null || webViewRenderer == null || bottomBarPanel == null)
                            {
                                string toolsErrorMessage = "There is a problem accessing the tools needed to print the test page.";
                                SendMessageToReact(PrepareMessageForPrintPrintTestPage(false, "테스트 페이지 인쇄 도구에 접근하는 데 문제가 발생했습니다."));
                                ToastNotificationManager.ShowError(toolsErrorMessage, 3000);
                                logger.Error("Failed to retrieve necessary components for printing test page.");
                                break;
                            }

                            string testRequestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"data.json");
                            // The sample request comes from data.json in the application folder. A
                            // missing or invalid file throws and is logged by the outer catch.
                            RalvitraRequest data = JsonConvert.DeserializeObject<RalvitraRequest>(File.ReadAllText(testRequestPath));
                            // Not awaited; the result reaches the page later through
                            // SendPrintResult.
                            _ = HandlePrintTestPage(data, webViewRenderer, bottomBarPanel);
                            break;
                        }
                    case AgentModel.WebView2.WebMessageType.SelectPaperNamesBySettingInfo:
                        {
                            // The page's whole UserConfig replaces the saved one, except for the
                            // API server fields, which are copied from the current config so this
                            // message cannot change them.
                            var currentConfig = AgentConfig.GetConfig();
                            UserConfig postData = string.IsNullOrWhiteSpace(message.body)
                                ? new UserConfig()
                                : JsonConvert.DeserializeObject<UserConfig>(message.body);
                            postData.APIServerSelected = currentConfig.APIServerSelected;
                            postData.DirectlyInputAPIServerValue = currentConfig.DirectlyInputAPIServerValue;

                            List<PaperSource> paperSources = null;
                            bool? isPaperSourceCustomSizeCapable = null;

                            // For A5 printing on a paper size other than "a4", it checks whether
                            // the chosen A5 printer and tray accept a custom size. If not, the A5
                            // paper is set to "a4", and the result is also sent back to the page.
                            if (postData.SelectedPaperSizeName == "A5" && postData.A5PaperSizeName != "a4")
                            {
                                isPaperSourceCustomSizeCapable = UnsupportedCustomSizeManager.SupportsCustomPaperSize(postData.A5SelectedPrinterName, postData.A5TrayName);
                                if (isPaperSourceCustomSizeCapable == false)
                                {
                                    postData.A5PaperSizeName = "a4";  // lower case
                                }
                            }

                            // Saving as PDF without a folder only shows a warning; the config is
                            // saved in both branches.
                            if (postData.IsSaveAsPDF == true && string.IsNullOrEmpty(postData.PDFSavePath))
                            {
                                WarningDialog.Show(FindForm(), Resources.PrintWarningTitle, Resources.PrintWarningMessage, "OK");
                                AgentConfig.SaveConfig(System.Text.Json.JsonSerializer.Serialize(postData));
                            }
                            else
                            {
                                AgentConfig.SaveConfig(System.Text.Json.JsonSerializer.Serialize(postData));
                            }

                            // paperSources is still null, so the tray list is loaded for the
                            // printer that the saved config now selects.
                            string responseJson = PrepareMessageForPrintSettings(paperSources, isPaperSourceCustomSizeCapable);

                            SendMessageToReact(responseJson);

                            break;
                        }
                    case AgentModel.WebView2.WebMessageType.LoadPrintSettings:
                        {
                            string responseJson = PrepareMessageForPrintSettings();

                            SendMessageToReact(responseJson);
                            break;
                        }
                    case AgentModel.WebView2.WebMessageType.EnglishModeChanged:
                        {
                            // The body is expected to look like {"isEnglish":true}. A missing body
                            // or field counts as false, and the flag is echoed back only while the
                            // PrintOptions tab is shown.
                            bool isEnglish = false;
                            if (!string.IsNullOrEmpty(message.body))
                            {
                                dynamic body = JsonConvert.DeserializeObject<dynamic>(message.body);
                                if (body != null && body.isEnglish != null)
                                {
                                    isEnglish = (bool)body.isEnglish;
                                }
                            }

                            if (_currentTab != TabName.PrintOptions)
                            {
                                break;
                            }

                            if (!IsCoreWebViewReady())
                            {
                                return;
                            }

                            SendMessageToReact(JsonConvert.SerializeObject(new
                            {
                                msgType = AgentModel.WebView2.WebMessageType.EnglishModeChanged,
                                isEnglish
                            }));
                            break;
                        }
                    case AgentModel.WebView2.WebMessageType.ReactIsReady:
                        // Ends the wait loops in NavigateToReactPage for the current page.
                        isReactReady = true;
                        break;

                    default:
                        logger.Warn($"Unknown WebMessageType: {message.msgType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to parse message from WebView");
            }
            finally
            {
                // Runs after every message, including the early returns in the cases above.
                SetSideBarPanelEnabledState(true);
            }
        }
        /// <summary>
        /// With onlyCachedValue, only local values are used and no network call is made. Otherwise
        /// user info is queried from the server: with no connectivity task, or when it reports
        /// offline, the query is called with true, and when online with false. Fields that come
        /// back blank, and any failure, fall back to the locally stored values.
        /// </summary>
        private async Task<string> PrepareMessageForSettingsAsync(bool onlyCachedValue = false, Task<bool> checkInternetTask = null)
        {
            var allSetting = BeltaDex.Helpers.ProgramSettingConfig.GetConfig();
            var userConfig = BeltaDex.Helpers.AgentConfig.GetConfig();
            ProgramSettingFromWebMessage programSettingFromWebMessage = new ProgramSettingFromWebMessage
            {
                AlwaysSavePrintOptionsToServer = allSetting.AlwaysSavePrintOptionsToServer,
                AutoRunWhenWindowsStarts = allSetting.AutoRunWhenWindowsStarts,
                KeepInTaskbarWhenMinimizingWindow = allSetting.KeepInTaskbarWhenMinimizingWindow,
                APIServerSelected = userConfig.APIServerSelected,
                DirectlyInputAPIServerValue = userConfig.DirectlyInputAPIServerValue
            };

            if (onlyCachedValue)
            {
                return JsonConvert.SerializeObject(
                    new
                    {
                        userInfo = new
                        {
                            userName = _userSettingProvider?.GetUserPharmName(),
                            customerManagerName = _userSettingProvider?.GetUserMenuName(),
                            customerManagerEmail = _userSettingProvider?.GetUserMenuEmail()
                        },
                        programSetting = programSettingFromWebMessage,
                        moveToModifyPharmProfileUrl = "https://www.pharmacy-portal.example/Profile/ModifyPharmPlace",
                        moveToManageLoginsProfileUrl = "https://www.pharmacy-portal.example/Profile/ManageLogins",
                        apiHost = _userSettingProvider.GetApiHost(),
                        version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                    },
                    Formatting.Indented
                );
            }

            Task<AgentModel.Model.API.Responses.User.APIResponseQueryUserInfo?> ralviTraUserInfoAPIResponse;
            if (checkInternetTask == null)
            {
                ralviTraUserInfoAPIResponse =
                    _ralviTraApiClient.QueryUserInfoAsync(true);
            }
            else if (await checkInternetTask)
            {
                ralviTraUserInfoAPIResponse =
                    _ralviTraApiClient.QueryUserInfoAsync(false);
            }
            else
            {
                ralviTraUserInfoAPIResponse =
                    _ralviTraApiClient.QueryUserInfoAsync(true);
            }
            try
            {
                AgentModel.Model.API.Responses.User.APIResponseQueryUserInfo result = await ralviTraUserInfoAPIResponse;

                // Each field falls back on its own: a server PharmName that is blank uses the
                // local pharmacy name, while a non-blank Email is still taken from the server.
                return JsonConvert.SerializeObject(
                    new
                    {
                        userInfo = new
                        {
                            userName =
                                (!string.IsNullOrWhiteSpace(result?.PharmName)
                                    ? result.PharmName
                                    : _userSettingProvider?.GetUserPharmName()),
                            customerManagerName = (!string.IsNullOrWhiteSpace(result?.DisplayName)
                                ? result.DisplayName
                                : _userSettingProvider?.GetUserMenuName()),
                            customerManagerEmail = (!string.IsNullOrWhiteSpace(result?.Email)
                                ? result.Email
                                : _userSettingProvider?.GetUserMenuEmail())
                        },
                        programSetting = programSettingFromWebMessage,
                        moveToModifyPharmProfileUrl = "https://www.pharmacy-portal.example/Profile/ModifyPharmPlace",
                        moveToManageLoginsProfileUrl = "https://www.pharmacy-portal.example/Profile/ManageLogins",
                        apiHost = _userSettingProvider.GetApiHost(),
                        version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                    },
                    Formatting.Indented);
            }
            catch
            {
                return JsonConvert.SerializeObject(
                    new
                    {
                        userInfo = new
                        {
                            userName = _userSettingProvider?.GetUserPharmName(),
                            customerManagerName =
                                _userSettingProvider?.GetUserMenuName(),
                            customerManagerEmail =
                                _userSettingProvider?.GetUserMenuEmail()
                        },
                        programSetting = programSettingFromWebMessage,
                        moveToModifyPharmProfileUrl = "https://www.pharmacy-portal.example/Profile/ModifyPharmPlace",
                        moveToManageLoginsProfileUrl = "https://www.pharmacy-portal.example/Profile/ManageLogins",
                        apiHost = _userSettingProvider.GetApiHost(),
                        version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                    },
                    Formatting.Indented);
            }
        }

        /// <summary>
        /// Builds the PrintSettingsUpdated message: installed printers, the saved config, trimmed
        /// tray names and whether custom paper sizes work. Trays come from the given list or from
        /// the cache for the printer that matches SelectedPaperSizeName; "A4" picks the A4 printer
        /// and any other value picks the A5 printer. An empty list is treated like none.
        /// </summary>
        private string PrepareMessageForPrintSettings(List<PaperSource> paperSources = null, bool? isPaperSourceCustomSizeCapable = null)
        {
            var printerList = PrinterHelper.GetInstalledPrinters();
            var configUserSetting = AgentConfig.GetConfig();

            // If paperSources not provided, load from printer
            if (paperSources == null || paperSources.Count == 0)
            {
                paperSources = PrinterHelper.LoadPaperSourceListCached(configUserSetting.SelectedPaperSizeName == "A4" ? configUserSetting.A4SelectedPrinterName : configUserSetting.A5SelectedPrinterName); // uses cache
            }

            // For example, sources named " Tray 1", "" and null give ["Tray 1"].
            var traySources = paperSources
                .Where(ps => !string.IsNullOrWhiteSpace(ps.SourceName))
                .Select(ps => ps.SourceName.Trim())
                .ToList();

            // When the caller has not already checked, custom-size support is checked for the
            // saved A5 printer and tray.
            if (!isPaperSourceCustomSizeCapable.HasValue)
            {
                isPaperSourceCustomSizeCapable = UnsupportedCustomSizeManager.SupportsCustomPaperSize(configUserSetting.A5SelectedPrinterName, configUserSetting.A5TrayName);
            }

            return JsonConvert.SerializeObject(
                         new
                         {
                             msgType = "PrintSettingsUpdated",
                             printerList,
                             traySources,
                             configUserSetting,
                             isPaperSourceCustomSizeCapable
                         },
                         Formatting.Indented);
        }
        /// <summary>
        /// The result message of a test print, shown by the print settings page.
        /// </summary>
        private string PrepareMessageForPrintPrintTestPage(bool isSuccess, string message = "")
        {
            return JsonConvert.SerializeObject(
                         new
                         {
                             msgType = "PrintTestPageResult",
                             isSuccess,
                             message
                         },
                         Formatting.Indented);
        }
        /// <summary>The test print's result goes to the page; a pipe request's result goes back to the pipe client that sent it.</summary>
        private void SendPrintResult(RalvitraRequest ralvitraRequest, bool isTestPrint, bool isSuccess, string message)
        {
            if (isTestPrint)
            {
                SendMessageToReact(PrepareMessageForPrintPrintTestPage(isSuccess, message));
                return;
            }
            // The pipe reply carries the success flag, the message and the patient name, and is
            // sent to the pipe connection named in the request.
            var response = JsonConvert.SerializeObject(new { isSuccess, message, ralvitraRequest.PatientName });
            ((Handler.RxEventHandler)ServiceResolver.Resolve<IRxEventHandler>()).ResponseTemplateBodySending(
                new ZenroZo.Request.NamedMessageInfo { Message = response, ConnectionName = ralvitraRequest.NAMEDPIPENAME });
        }

        /// <summary>A printed pipe request is logged as PrintSuccess; PrintLogSyncScheduler uploads it and marks it.</summary>
        private void AddPrintRequestSyncLog(RalvitraRequest ralvitraRequest, string agentVersion, int maxPageCount, TEXT_LANGUAGE textLanguage)
        {
            // The request is copied into a PrintRequestSync. The agent version, the current auth
            // token, the page limit, the language, the patient's birth year and the gender are
            // added, and it is stored as JSON with status PrintSuccess.
            var printRequestSync = AgentModel.Util.ObjectMapper.MapTo<RalvitraRequest, PrintRequestSync>(ralvitraRequest);
            printRequestSync.AgentVersion = agentVersion;
            printRequestSync.TokenBody = _userSettingProvider.GetAuthenticationToken();
            printRequestSync.MaxPageCount = maxPageCount;
            printRequestSync.TextLanguage = textLanguage;
            printRequestSync.BirthYear = ralvitraRequest.GetPatientBirthYear();
            printRequestSync.Gender = ralvitraRequest.PatientGender;
            ServiceResolver.Resolve<IPrintRequestSyncLogRepository>().Add(new PrintRequestSyncLog
            {
                RequestJson = JsonConvert.SerializeObject(printRequestSync),
                Status = PrintRequestSyncLogStatus.PrintSuccess
            });
        }

        /// <summary>
        /// Sends a JSON string that arrives on the page as a parsed object. From another thread,
        /// the post is queued to the UI thread and readiness is checked again there; on the UI
        /// thread it is posted directly. Failures are logged, never thrown.
        /// </summary>
        public void SendMessageToReact(string message)
        {
            if (!IsCoreWebViewReady())
            {
                logger.Warn("[WebView2] Cannot send message because Main WebView is unavailable.");
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    if (IsDisposed || Disposing || !IsHandleCreated)
                    {
                        return;
                    }
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            if (!IsCoreWebViewReady())
                            {
                                return;
                            }
                            mainWebView.CoreWebView2.PostWebMessageAsJson(message);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "[WebView2] Failed to send message to React.");
                        }
                    }));
                }
                else
                {
                    mainWebView.CoreWebView2.PostWebMessageAsJson(message);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[WebView2] Failed to send message to React.");
            }
        }

        /// <summary>
        /// true selects ENGLISH and false selects KOREAN.
        /// </summary>
        public void SwitchLanguage(bool isEnglish)
        {
            SwitchLanguage(isEnglish ? TEXT_LANGUAGE.ENGLISH : TEXT_LANGUAGE.KOREAN);
        }

        /// <summary>
        /// Only the PrintOptions page gets the change. The message carries a boolean for older page
        /// code and also the language as a number and as its enum name.
        /// </summary>
        public void SwitchLanguage(TEXT_LANGUAGE language)
        {
            if (!IsCoreWebViewReady())
            {
                return;
            }

            if (_currentTab == TabName.PrintOptions)
            {
                var message = new
                {
                    msgType = AgentModel.WebView2.WebMessageType.EnglishModeChanged,
                    isEnglish = language == TEXT_LANGUAGE.ENGLISH,
                    textLanguage = (int)language,
                    textLanguageName = language.ToString()
                };
                SendMessageToReact(JsonConvert.SerializeObject(message));
            }
        }

        /// <summary>
        /// Sends the preview result to callbackHandler.GetPreviewPrescriptionGuide through a
        /// script. The script keeps trying while that function does not exist yet, and reports each
        /// try back as a SendLog message.
        /// </summary>
        private async Task SendPreviewPrescriptionCallback(BaseCallBack<AgentModel.Model.WebView2Message.Callback.PrescriptionPrintData> callbackResult)
        {
            // Configure serializer settings
            var serializerSetting = new Newtonsoft.Json.JsonSerializerSettings
            {
                Converters = new List<Newtonsoft.Json.JsonConverter>
                        {
                            new HtmlContentConverter() // Custom converter to parse HtmlContent
                        }
            };
            logger.Info($"[GetPreviewPrescriptionGuide] Preparing to invoke '" +
                $"callbackHandler.{CallBackType.GetPreviewPrescriptionGuide}' with parameters: " +
                $"- Success: {callbackResult.IsSuccess} - Message: {callbackResult.Message}");

            // The HtmlContentConverter is applied while serialising the callback object.
            var serializedCallbackResult = JsonConvert.SerializeObject(
                callbackResult,
                serializerSetting);

            if (!IsCoreWebViewReady())
            {
                logger.Info("[GetPreviewPrescriptionGuide] CoreWebView2 not initialized. Initializing...");
                await EnsureWebViewInitializedAsync();
            }

            // Serialising the JSON text again turns it into a quoted, escaped JavaScript string
            // literal, which is placed directly as the callback's argument. For example,
            // {"IsSuccess":true} becomes "{\"IsSuccess\":true}".
            string encodedSerializedResult = System.Text.Json.JsonSerializer.Serialize(serializedCallbackResult);

            if (!IsCoreWebViewReady())
            {
                logger.Warn("[WebView2] Main WebView unavailable after initialization.");
                return;
            }

            if (_webViewCrashed)
            {
                return;
            }

            try
            {
                // attempt starts at 0 and stops retrying once it reaches 5. That gives at most six
                // checks, one second apart, so the script gives up about five seconds after the
                // first try.
                await mainWebView.CoreWebView2.ExecuteScriptAsync($@"
                    (function() {{
                        const callbackName = '{CallBackType.GetPreviewPrescriptionGuide}';
                        const maxRetries = 5;
                        let attempt = 0;

                        function tryInvokeCallback() {{
                            const cb = callbackHandler?.[callbackName];
                            if (typeof cb === 'function') {{
                                cb({encodedSerializedResult});
                                window.chrome.webview.postMessage({{
                                    msgType: '{AgentModel.WebView2.WebMessageType.SendLog}',
                                    body: '[GetPreviewPrescriptionGuide] Callback executed successfully on attempt ' + (attempt + 1)
                                }});
                            }} else {{
                                if (attempt < maxRetries) {{
                                    window.chrome.webview.postMessage({{
                                        msgType: '{AgentModel.WebView2.WebMessageType.SendLog}',
                                        body: '[GetPreviewPrescriptionGuide] callbackHandler.' + callbackName + ' not a function, retrying attempt ' + (attempt + 1)
                                    }});
                                    attempt++;
                                    setTimeout(tryInvokeCallback, 1000);
                                }} else {{
                                    window.chrome.webview.postMessage({{
                                        msgType: '{AgentModel.WebView2.WebMessageType.SendLog}',
                                        body: '[GetPreviewPrescriptionGuide] callbackHandler.' + callbackName + ' is not a function after ' + maxRetries + ' attempts'
                                    }});
                                }}
                            }}
                        }}

                        tryInvokeCallback();
                    }})()
                ");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[GetPreviewPrescriptionGuide] Failed to execute script for callback invocation.");
            }
        }

        /// <summary>
        /// The field is set directly, bypassing the setter's change check, so the home page is
        /// loaded even when Home is already the current tab.
        /// </summary>
        public async Task NavigateToHomePage()
        {
            _currentTab = TabName.Home;
            await NavigateToPageAsync(TabName.Home);
        }

        /// <summary>
        /// Returns false when no network interface is up, without calling the API. Otherwise it
        /// returns the result of the API health check.
        /// </summary>
        public async Task<bool> CheckInternetAvailabilityAsync()
        {
            if (!NetworkHelper.IsNetworkAvailable())
            {
                logger.Warn("Network interfaces are not available");
                return false;
            }

            if (!await _ralviTraApiClient.HealthCheck())
            {
                logger.Warn("Internet connectivity check failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A test print: test metadata, and the result goes to the page.
        /// </summary>
        public Task HandlePrintTestPage(RalvitraRequest ralvitraRequest, HiddenWebViewRenderer webViewRenderer, BottomBarPanel bottomBarPanel)
            => PrintPrescriptionGuide(ralvitraRequest, webViewRenderer, bottomBarPanel, true);

        /// <summary>
        /// The print pipeline of the test print (test meta, result to the page) and of a request received through the
        /// named pipe (ERP meta, a print-log row, result to the pipe client that sent it).
        /// </summary>
        public async Task PrintPrescriptionGuide(RalvitraRequest ralvitraRequest, HiddenWebViewRenderer webViewRenderer, BottomBarPanel bottomBarPanel, bool isTestPrint)
        {
            try
            {
                logger.Info("Starting Print Test Page process...");
                // The toast shows a generic Korean text for a test print and names the patient for
                // a pipe request.
                ToastNotificationManager.ShowPrint(isTestPrint ? "복약안내문 테스트 출력작업이 시작되었습니다." : $"{ralvitraRequest.PatientName}님의 복약안내문 출력작업이 시작되었습니다.", 3000);

                // The user info reload and the connectivity check start at once and are awaited
                // after the printer check.
                var userInfoTask = _userSettingProvider.LoadUserInfo();
                var checkInternetAvailableTask = CheckInternetAvailabilityAsync();

                var printOptions = _userSettingProvider.GetPrintOptionType(true);
                // A test print uses type 1 when the saved paper size is "A4" and type 3 otherwise.
                // A pipe request uses its own PrintType.
                int printType = isTestPrint ? (AgentConfig.GetConfig().SelectedPaperSizeName == "A4" ? 1 : 3) : (int)ralvitraRequest.PrintType;
                MedicationGuideType medicalGuideType = RalvitraRequestConverter.GetMedicalGuideType(printType, _userSettingProvider, null);
                var config = AgentConfig.GetConfig();
                // The printer comes from the A4 or A5 setting, depending on whether the resolved
                // guide type is an A4 type.
                string selectedPrinterName = MedicationGuideTypeHelper.IsA4(medicalGuideType)
                    ? config.A4SelectedPrinterName
                    : config.A5SelectedPrinterName;

                // Only a test print stops when no printer is chosen; a pipe request goes on to
                // rendering.
                if (isTestPrint && string.IsNullOrWhiteSpace(selectedPrinterName))
                {
                    string noPrinterMessage = "No printer is selected. Please select a printer in the print settings before printing the test page.";
                    SendPrintResult(ralvitraRequest, isTestPrint, false, "선택된 프린터가 없습니다. 테스트 페이지 인쇄를 하기 전에 프린터설정에서 프린터를 선택하세요.");
                    ToastNotificationManager.ShowError(noPrinterMessage, 3000);
                    logger.Warn("Print Test Page process has been aborted due to no printer selected.");
                    return;
                }

                // The print options carry the resolved guide type, so rendering and printing see
                // the same layout.
                printOptions.PrintType = (int)medicalGuideType;
                await userInfoTask;
                bool isInternetAvailable = await checkInternetAvailableTask;

                if (isInternetAvailable)
                {
                    // When online, the server's 텍스트어드바이스사용여부 is adopted and saved locally if it
                    // differs. An exception here is not caught locally and ends the print in the
                    // outer handler.
                    var serverPrintOptions = await _ralviTraApiClient.PullPrintOptionsAsync(false);
                    if (serverPrintOptions?.텍스트어드바이스사용여부 != null
                        && printOptions.텍스트어드바이스사용여부 != serverPrintOptions.텍스트어드바이스사용여부)
                    {
                        printOptions.텍스트어드바이스사용여부 = serverPrintOptions.텍스트어드바이스사용여부;
                        _userSettingProvider.SetPrintOptionType(printOptions);
                    }
                }

                // The page limit is the A4 or A5 option. When that is null, the default option is
                // used, and if the default is also null, GetValueOrDefault gives 0.
                int maxPageCount = MedicationGuideTypeHelper.IsA4(medicalGuideType)
                    ? printOptions.최대출력매수 ?? AppDefaults.DefaultPrintOptions.최대출력매수.GetValueOrDefault()
                    : printOptions.최대출력매수A5 ?? AppDefaults.DefaultPrintOptions.최대출력매수A5.GetValueOrDefault();
                string bizNo = _userSettingProvider.GetUserBizNo();
                TEXT_LANGUAGE textLanguage = _userSettingProvider.GetPrintTextLanguage();

                var processViewModel = new ProcessViewModel
                {
                    MedicationGuideType = medicalGuideType,
                    DrugInfoOptions = RalvitraRequestConverter.ConvertPrintOptionToDrugInfoOption(printOptions),
                    TextLanguage = textLanguage,
                    GetMaxPageCount = maxPageCount,
                    BizNo = bizNo,
                    RequestBody = ralvitraRequest
                };
                MedicationGuideViewModel medicalGuideViewModel = await _medicationService.Process(processViewModel);
                if (!IsCoreWebViewReady())
                {
                    logger.Warn("Main WebView unavailable after medication processing.");
                    return;
                }

                var printData = new PrescriptionPrintData
                {
                    A4A5PrescriptionData = new A4A5PrescriptionDataType
                    {
                        A4ContentsHeaderSummary = medicalGuideViewModel.A4ContentsHeaderSummary,
                        Pills = await RalvitraRequestConverter.ConvertPrescriptionsToPills(medicalGuideViewModel.Pills, true, isInternetAvailable),
                        처방전요약s = medicalGuideViewModel.처방전요약s,
                        MedicationExpirationDate = medicalGuideViewModel.MedicationExpirationDate
                    },
                    ErpData = RalvitraRequestConverter.GenerateErpDataType(ralvitraRequest, _ralviTraApiClient, _userSettingProvider),
                    PrintOptions = printOptions,
                    RalvitraData = await RalvitraRequestConverter.GenerateRalvitraServerDataType(_ralviTraApiClient, _userSettingProvider, null, isInternetAvailable),
                    IsOffline = !isInternetAvailable,
                    APIHost = _userSettingProvider.GetApiHost()
                };
                // A test print gets test metadata; a pipe request gets ERP metadata taken from the
                // request.
                if (isTestPrint) RalvitraRequestConverter.AttachTestPrintMeta(printData);
                else RalvitraRequestConverter.AttachErpPrintMeta(printData, ralvitraRequest);

                if (!IsCoreWebViewReady())
                {
                    logger.Warn("Main WebView unavailable before rendering prescription guide.");
                    return;
                }

                string printDataJson = JsonConvert.SerializeObject(printData, Formatting.Indented);
                var htmlPages = new List<string>();
                // The hidden renderer returns a JSON array of HTML page strings. An empty or null
                // result is reported as a failed render.
                string renderResult = await webViewRenderer.RenderPrescriptionGuideAsync(printDataJson);
                if (!IsCoreWebViewReady())
                {
                    logger.Warn("Main WebView unavailable after rendering print guide.");
                    return;
                }

                if (string.IsNullOrEmpty(renderResult))
                {
                    string renderErrorMessage = "Failed to generate print content. Please try again.";
                    SendPrintResult(ralvitraRequest, isTestPrint, false, "인쇄 내용을 생성하지 못했습니다. 다시 시도해 주세요.");
                    ToastNotificationManager.ShowError(renderErrorMessage, 3000);
                    logger.Warn("Printing test page process has been aborted due to empty render result.");
                    return;
                }

                // The result must deserialise to a list of strings; an empty array leads to the
                // no-content failure below.
                htmlPages.AddRange(System.Text.Json.JsonSerializer.Deserialize<List<string>>(renderResult));
                if (htmlPages == null || !htmlPages.Any())
                {
                    string noContentMessage = "No print content is available at the moment. Please try again.";
                    SendPrintResult(ralvitraRequest, isTestPrint, false, "현재 인쇄할 내용이 없습니다. 다시 시도해 주세요.");
                    ToastNotificationManager.ShowError(noContentMessage, 3000);
                    logger.Warn("Printing test page process has been aborted due to no HTML content generated.");
                    return;
                }

                // With a one-time non-Korean print, the bottom bar switches back to Korean here.
                // This print still uses the textLanguage read earlier.
                bool isOneTimePrint = _userSettingProvider.GetOneTimePrint();
                if (textLanguage != TEXT_LANGUAGE.KOREAN && isOneTimePrint)
                {
                    bottomBarPanel.RevertToKoreanAfterOneTimePrint();
                }

                // The HTML pages are turned into a single PDF with PuppeteerSharp, with the online
                // flag passed on.
                byte[] pdfBytes = await PdfUtils.GeneratePdfByPuppeteerSharp(htmlPages, medicalGuideType, ralvitraRequest, false, isInternetAvailable, true);
                if (!IsCoreWebViewReady())
                {
                    logger.Warn("Main WebView unavailable after PDF generation.");
                    return;
                }

                try
                {
                    // Only a successful print of a pipe request is logged for sync. Success
                    // messages are in English and the failure message is in Korean.
                    bool isPrinted = PdfUtils.PrintPdf(pdfBytes, config, medicalGuideType, printOptions, ralvitraRequest, !isTestPrint);
                    if (isPrinted && !isTestPrint) AddPrintRequestSyncLog(ralvitraRequest, printData.AgentVersion, maxPageCount, textLanguage);
                    SendPrintResult(ralvitraRequest, isTestPrint, isPrinted, isPrinted ? (isTestPrint ? "Test page printed successfully." : "Printed successfully.") : "PDF 문서를 인쇄하지 못했습니다. 프린터설정을 확인하고 다시 시도해 주세요.");
                }
                catch (Exception ex)
                {
                    string printErrorMessage = "Failed to print the PDF document. Please check the printer settings and try again.";
                    SendPrintResult(ralvitraRequest, isTestPrint, false, "PDF 문서를 인쇄하지 못했습니다. 프린터설정을 확인하고 다시 시도해 주세요.");
                    ToastNotificationManager.ShowError(printErrorMessage, 3000);
                    logger.Error(ex, "Printing test page process has failed due to unexpected exception.");
                }
            }
            catch (Exception ex)
            {
                string unexpectedErrorMessage = "An unexpected error occurred while printing the test page. Please try again.";
                SendPrintResult(ralvitraRequest, isTestPrint, false, isTestPrint ? "테스트 페이지 인쇄 중 예상치 못한 오류가 발생했습니다. 다시 시도해 주세요." : "복약안내문 인쇄 중 예상치 못한 오류가 발생했습니다.");

                // Exceptions caused by Windows application control are explained in a Korean
                // message box, with a separate text when Smart App Control is on. All other
                // exceptions show a toast.
                bool isBlocked = PuppeteerHost.IsApplicationControlBlocked(ex);
                bool isSmartAppControlEnabled = false;
                if (isBlocked)
                {
                    isSmartAppControlEnabled = PuppeteerHost.IsSmartAppControlEnabled();
                }

                if (isBlocked && isSmartAppControlEnabled)
                {
                    MessageBox.Show(
                        "Windows Smart App Control에서 필독 에이전트 실행에 필요한 구성 요소를 차단하여 출력할 수 없습니다.\n\nSmart App Control을 비활성화한 후 필독 에이전트를 다시 실행해 주세요.",
                        "출력이 차단되었습니다",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
                else if (isBlocked)
                {
                    MessageBox.Show(
                        "Windows 보안 설정에서 필독 에이전트 실행에 필요한 구성 요소를 차단하여 출력할 수 없습니다.\n\nWindows 보안 설정을 확인한 후 필독 에이전트를 다시 실행해 주세요.",
                        "출력이 차단되었습니다",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
                else
                {
                    ToastNotificationManager.ShowError(unexpectedErrorMessage, 3000);
                }

                logger.Error(ex, "Printing test page process has failed due to unexpected exception.");
            }
            finally
            {
                // Raises LoadingChanged(false) on every exit, including the early returns above.
                SetLoading(false);
            }
        }

        /// <summary>
        /// NavigateToPageAsync maps each tab to a page: Home loads the remote home URL, Blank uses
        /// the error route, and the others use the Hash route of the same name.
        /// </summary>
        public enum TabName
        {
            Home,
            PrintSettings,
            PrintOptions,
            Setting,
            Blank,
            GoodsReceipt,
            Inventory,
            Order,
            Claim
        }
        /// <summary>
        /// Route values assigned to window.location.hash in the React page and compared in
        /// NavigateToReactPage's switch; changing one changes the React route it opens.
        /// </summary>
        public static class Hash
        {
            public const string PrintSettings = "/printSettings";
            public const string PrintOptions = "/printOptions";
            public const string Setting = "/setting";
            /// <summary>
            /// Shown for the Blank tab and whenever the home page cannot be reached.
            /// </summary>
            public const string Error = "/error";
            public const string GoodsReceipt = "/goodsReceipt";
            public const string Inventory = "/inventory";
            public const string Order = "/order";
            public const string Claim = "/claim";
        }


        /// <summary>
        /// Lookups that find no MainForm are retried on the next call, because null is not cached.
        /// </summary>
        private MainForm GetMainForm()
        {
            // Cache MainForm reference for better performance
            if (currentMainForm != null)
            {
                return currentMainForm;
            }

            var mainForm = FindForm() as MainForm;
            currentMainForm = mainForm;
            return mainForm;
        }

        /// <summary>
        /// Does nothing when the control has no MainForm or the form has no sidebar.
        /// </summary>
        private void SetSideBarPanelEnabledState(bool isEnabled)
        {
            var mainForm = GetMainForm();
            if (mainForm != null)
            {
                var sideBar = mainForm.GetSideBar();
                if (sideBar != null)
                {
                    sideBar.Enabled = isEnabled;
                }
            }
        }

        /// <summary>
        /// Lets other code reapply the DPI zoom, for example after a display change; failures are
        /// only logged.
        /// </summary>
        public async Task ApplyDpiZoomAsync()
        {
            if (!IsCoreWebViewReady())
            {
                return;
            }

            try
            {
                await DpiHelper.ApplyDpiZoomAsync(mainWebView);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to re-apply main WebView zoom.");
            }
        }

        /// <summary>
        /// Double-checked initialisation: a fast return without the lock when the core exists and
        /// has not crashed, then the same check again under the lock. Concurrent callers share
        /// _initializeTask. Its exception reaches each caller, and the task is cleared once
        /// completed, so a failed attempt can be retried.
        /// </summary>
        private async Task EnsureWebViewInitializedAsync()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            if (mainWebView.CoreWebView2 != null && !_webViewCrashed)
            {
                return;
            }

            await _webViewInitLock.WaitAsync();
            try
            {
                if (mainWebView.CoreWebView2 != null && !_webViewCrashed)
                {
                    return;
                }

                if (_initializeTask == null)
                {
                    _initializeTask = InitializeCoreWebViewAsync();
                }

                await _initializeTask;
            }
            finally
            {
                if (_initializeTask?.IsCompleted == true)
                {
                    _initializeTask = null;
                }

                _webViewInitLock.Release();
            }
        }

        /// <summary>
        /// Only checks that the control is alive, so it stays true after a crash.
        /// IsCoreWebViewReady also needs a working core.
        /// </summary>
        private bool IsWebViewAvailable()
        {
            return !IsDisposed && !Disposing && mainWebView != null;
        }

        private bool IsCoreWebViewReady()
        {
            return IsWebViewAvailable()
                && !_webViewCrashed
                && mainWebView.CoreWebView2 != null;
        }

        /// <summary>
        /// Gets the shared WebView2 environment and creates the core. The state is checked again
        /// after each await, because another path or disposal may have changed it in between.
        /// Handlers are then registered and the crash flag is cleared.
        /// </summary>
        private async Task InitializeCoreWebViewAsync()
        {
            if (!IsWebViewAvailable())
            {
                return;
            }

            var environment = await WebView2EnvironmentProvider.GetEnvironmentAsync();

            if (mainWebView.CoreWebView2 != null && !_webViewCrashed)
            {
                return;
            }

            await mainWebView.EnsureCoreWebView2Async(environment);

            if (!IsWebViewAvailable())
            {
                return;
            }

            RegisterWebViewEvents();
            _webViewCrashed = false;
        }

        /// <summary>
        /// Every ProcessFailed kind is treated as a crash. The control is marked crashed and
        /// uninitialised, so the next navigation or initialisation starts over, and the handlers
        /// are removed with _eventsRegistered cleared, so registration subscribes them again.
        /// </summary>
        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            _webViewCrashed = true;
            IsInitialized = false;
            if (mainWebView?.CoreWebView2 != null)
            {
                mainWebView.CoreWebView2.WebMessageReceived -= _webMessageReceivedHandler;
                mainWebView.CoreWebView2.WebResourceRequested -= _webResourceRequestedHandler;
                mainWebView.CoreWebView2.ProcessFailed -= _processFailedHandler;
            }
            _eventsRegistered = false;
            logger.Warn(
                "[WebView2] ProcessFailed detected. Kind={Kind}, Reason={Reason} BrowserCrashed={Crashed}",
                e.ProcessFailedKind,
                e.Reason,
                _webViewCrashed);
        }

        /// <summary>
        /// Called on dispose. A null stored delegate is skipped, failures are logged, and the
        /// registration flag is always cleared.
        /// </summary>
        private void UnregisterWebViewEvents()
        {
            if (!IsWebViewAvailable())
            {
                return;
            }

            if (mainWebView.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                if (_webMessageReceivedHandler != null)
                {
                    mainWebView.CoreWebView2.WebMessageReceived -= _webMessageReceivedHandler;
                }

                if (_webResourceRequestedHandler != null)
                {
                    mainWebView.CoreWebView2.WebResourceRequested -= _webResourceRequestedHandler;
                }

                if (_processFailedHandler != null)
                {
                    mainWebView.CoreWebView2.ProcessFailed -= _processFailedHandler;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[WebView2] Failed to unregister events.");
            }

            _eventsRegistered = false;
        }

        /// <summary>
        /// Needs a ready core. The delegates are kept in fields so that WebViewProcessFailed and
        /// UnregisterWebViewEvents can remove exactly these subscriptions.
        /// </summary>
        private void RegisterWebViewEvents()
        {
            if (!IsCoreWebViewReady())
            {
                return;
            }

            if (_eventsRegistered)
            {
                return;
            }

            _webMessageReceivedHandler = WebViewMessageReceived;
            _webResourceRequestedHandler = WebViewResourceRequested;
            _processFailedHandler = WebViewProcessFailed;

            mainWebView.CoreWebView2.WebMessageReceived += _webMessageReceivedHandler;
            mainWebView.CoreWebView2.WebResourceRequested += _webResourceRequestedHandler;
            mainWebView.CoreWebView2.ProcessFailed += _processFailedHandler;

            _eventsRegistered = true;
        }

        /// <summary>
        /// The async void event bridge; it catches everything so that a failing message cannot
        /// raise an unhandled exception from the event.
        /// </summary>
        private async void WebViewMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                await HandleWebMessageReceived(args);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[WebView2] Error handling WebMessageReceived event.");
            }
        }

        /// <summary>
        /// Runs for XHR requests only, because of the filter. Requests to neither the local push
        /// router nor the configured API or home host pass through unchanged. Matching requests get
        /// the access token as a bearer header, and local push requests are answered asynchronously
        /// through a deferral.
        /// </summary>
        private void WebViewResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var requestUri))
            {
                return;
            }

            bool isLocalPushRequest = PushLocalApiRouter.ShouldHandle(requestUri);
            if (!isLocalPushRequest && !IsAgentServiceRequest(requestUri))
            {
                return;
            }

            string accessToken = null;
            // The token is read up to three times. After the first and second misses the thread
            // sleeps 500 ms and then 1000 ms, so at most 1.5 s is spent blocking. If the third
            // read is still blank, the request goes out without a header.
            var retryDelaysMilliseconds = new[] { 500, 1000 };

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                accessToken = _userSettingProvider.GetAccessToken();

                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    break;
                }

                if (attempt < 3)
                {
                    logger.Warn(
                        "[WebViewResourceRequested] Access token not available. Retry {Attempt}/{MaxAttempts} after {Delay} ms.",
                        attempt,
                        3,
                        retryDelaysMilliseconds[attempt - 1]);

                    Thread.Sleep(retryDelaysMilliseconds[attempt - 1]);
                }
            }

            logger.Info(
                "[WebViewResourceRequested] Access token {Status}.",
                string.IsNullOrWhiteSpace(accessToken) ? "not available" : "retrieved successfully");

            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                args.Request.Headers.SetHeader("Authorization", "Bearer " + accessToken);
            }

            if (!isLocalPushRequest)
            {
                return;
            }

            // The deferral keeps the request open until HandleLocalPushRequestAsync has set a
            // response and completed it.
            var deferral = args.GetDeferral();
            _ = HandleLocalPushRequestAsync(args, deferral);
        }

        /// <summary>
        /// A request belongs to the agent's services when its origin matches the configured API
        /// host or the home page URL.
        /// </summary>
        private bool IsAgentServiceRequest(Uri requestUri)
        {
            return MatchesConfiguredHost(requestUri, _userSettingProvider.GetApiHost())
                || MatchesConfiguredHost(requestUri, _userSettingProvider.GetHomePageUrl());
        }

        /// <summary>
        /// A configured absolute URL with a host matches only when scheme, host and port all agree,
        /// ignoring case and path; an https base on port 8443 does not match the same host over
        /// http or on port 443. A blank value never matches, and other values are compared with the
        /// request's Host or Authority.
        /// </summary>
        private static bool MatchesConfiguredHost(Uri requestUri, string configured)
        {
            if (string.IsNullOrWhiteSpace(configured))
            {
                return false;
            }

            configured = configured.Trim();
            if (Uri.TryCreate(configured, UriKind.Absolute, out var configuredUri)
                && !string.IsNullOrEmpty(configuredUri.Host))
            {
                return Uri.Compare(requestUri, configuredUri, UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            }

            return string.Equals(requestUri.Host, configured, StringComparison.OrdinalIgnoreCase)
                || string.Equals(requestUri.Authority, configured, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The deferral is completed in finally, so the request never stays pending, even when the
        /// router throws.
        /// </summary>
        private async Task HandleLocalPushRequestAsync(
            CoreWebView2WebResourceRequestedEventArgs args,
            CoreWebView2Deferral deferral)
        {
            try
            {
                await PushLocalApiRouter.HandleAsync(mainWebView.CoreWebView2.Environment, args);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[WebView2] 로컬 push 요청 처리 실패");
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Unsubscribes from the core's events during disposal; errors are logged so that disposal
        /// can finish.
        /// </summary>
        private void WebViewUserControlDisposed(object sender, EventArgs e)
        {
            try
            {
                UnregisterWebViewEvents();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[WebView2] Error during control disposal cleanup.");
            }
        }
    }
    }
