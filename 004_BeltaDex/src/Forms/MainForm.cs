using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AgentModel.Common;
using AgentModel.Events;
using AgentModel.Interfaces;
using APIClient.Interfaces;
using BeltaDex.Common;
using BeltaDex.CustomControls;
using BeltaDex.Handler;
using BeltaDex.Helpers;
using BeltaDex.Scheduler.Interfaces;
using BeltaDex.Security.Interfaces;
using BeltaDex.UserControls;
using BeltaDex.WebView;
using NLog;
using SignalRClientCore;
using AgentModel.Model.NamedPipe;
using TabName = BeltaDex.UserControls.MainWebViewUserControl.TabName;

namespace BeltaDex
{
    /// <summary>
    /// The main window: title bar, side bar, the rounded main panel with the web views, the bottom
    /// bar and a tray icon. While nobody is signed in it stays hidden behind the LoginForm it owns.
    /// Once a user is signed in it starts the background work (token and licence refresh, the
    /// local collect, push sync and print-log schedulers, the pill image write queue, the database
    /// sync, the notice check and the SignalR client) and answers the events of IRxEventHandler and
    /// ApiAuthEvents. Closing the window hides it to the tray; the tray menu ends the program.
    /// </summary>
    public class MainForm : Form
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly TitleBar titleBar;
        private readonly Panel sideBar;
        private readonly MainPanel mainPanel;
        private readonly Panel bottomBarHost;
        private readonly BottomBarPanel bottomBarPanel;
        private readonly HiddenWebViewRenderer hiddenWebViewRenderer;
        private readonly NotifyIcon trayIcon;
        private readonly Dictionary<TabName, CustomButton> tabButtons = new Dictionary<TabName, CustomButton>();

        private readonly IUserSettingProvider userSettingProvider;
        private readonly RxEventHandler rxEventHandler;
        private LoginForm loginForm;
        private ITokenService tokenService;
        private ILocalCollectScheduler localCollectScheduler;
        private ILocalSyncScheduler localSyncScheduler;
        private IPrintLogSyncScheduler printLogSyncScheduler;
        private ICachedPillImageBlobWriteQueue cachedPillImageBlobWriteQueue;
        private SignalRClientService signalRClientService;
        private bool isSignedIn;
        private bool isExiting;

        public MainForm()
        {
            userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
            // The status events are raised by the handler class, not declared on IRxEventHandler.
            rxEventHandler = (RxEventHandler)ServiceResolver.Resolve<IRxEventHandler>();

            SuspendLayout();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = DpiHelper.Scale(new Size(1130, 720));
            BackColor = PdColors.ShellBg;
            Font = new Font("Malgun Gothic", 9F);
            Text = "필독 에이전트 v2";
            Icon = AppIconProvider.GetIcon();

            titleBar = new TitleBar { Dock = DockStyle.Top };
            titleBar.EnsureCurrentForm(this);

            mainPanel = new MainPanel { Dock = DockStyle.Fill, BackColor = PdColors.ShellBg };
            mainPanel.TabChanged += UpdateSideBarSelection;

            sideBar = CreateSideBar();

            bottomBarPanel = new BottomBarPanel();
            bottomBarHost = new Panel { Dock = DockStyle.Bottom, Height = DpiHelper.Scale(64), BackColor = PdColors.ShellBg };
            bottomBarHost.Controls.Add(bottomBarPanel);
            bottomBarHost.Resize += (s, e) => LayoutBottomBar();

            hiddenWebViewRenderer = ServiceResolver.Resolve<HiddenWebViewRenderer>();

            // Docking takes the controls from the last added: title bar, side bar, bottom bar,
            // then the main panel fills what is left.
            Controls.Add(mainPanel);
            Controls.Add(bottomBarHost);
            Controls.Add(sideBar);
            Controls.Add(titleBar);
            Controls.Add(hiddenWebViewRenderer);
            ResumeLayout(false);

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("열기", null, (s, e) => RestoreFromTray());
            trayMenu.Items.Add("종료", null, (s, e) => ExitApplication());
            trayIcon = new NotifyIcon
            {
                Icon = Icon,
                Text = Text,
                ContextMenuStrip = trayMenu,
                Visible = true,
            };
            trayIcon.DoubleClick += (s, e) => RestoreFromTray();

            rxEventHandler.LicenseStatusChangedEvent += RxEventHandler_LicenseStatusChanged;
            rxEventHandler.AccessRefreshTokenStatusChangedEvent += RxEventHandler_AccessRefreshTokenStatusChanged;
            rxEventHandler.AuthenticationTokenStatusChangedEvent += RxEventHandler_AuthenticationTokenStatusChanged;
            // A directly entered API server the client cannot use is reported with the client's message.
            rxEventHandler.InvalidUrlDetectedEvent += (s, e) => ToastNotificationManager.ShowWarning(e.Message, 3000);
            rxEventHandler.ApiResponseNotFoundEvent += (s, e) => ToastNotificationManager.ShowWarning(e.Message, 3000);
            ApiAuthEvents.InvalidUserDetected += ApiAuthEvents_InvalidUserDetected;
            DatabaseSyncHelper.DrugInfoDatabaseSynchronized += DatabaseSyncHelper_DrugInfoDatabaseSynchronized;
        }

        // ------------------------------------------------------------------
        // Members used by the title bar, the web view and Program
        // ------------------------------------------------------------------
        public HiddenWebViewRenderer GetHiddenWebViewRenderer() => hiddenWebViewRenderer;

        public BottomBarPanel GetBottomBarPanel() => bottomBarPanel;

        public Panel GetSideBar() => sideBar;

        public void EnsureSystemTrayIconVisible()
        {
            trayIcon.Visible = true;
        }

        public void SwitchToTab(TabName tab)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SwitchToTab(tab)));
                return;
            }
            mainPanel.HandleTabChange(tab);
        }

        public void ShowAllElementsSmooth()
        {
            if (IsDisposed || Disposing) return;
            titleBar.ShowAllElementsSmooth();
            mainPanel.ShowMainContentSmooth();
            LayoutBottomBar();
        }

        /// <summary>
        /// Shows the sign-in window in place of this one. The signed-in work that depends on the
        /// user's tokens stops; the schedulers keep their timers, which a later sign-in re-arms.
        /// </summary>
        public void OpenLoginForm()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(OpenLoginForm));
                return;
            }

            isSignedIn = false;
            rxEventHandler.InvokeProcessingReceivedMessageEvent -= RxEventHandler_InvokeProcessingReceivedMessage;
            (tokenService as IDisposable)?.Dispose();
            tokenService = null;

            if (loginForm == null || loginForm.IsDisposed)
            {
                loginForm = new LoginForm { Owner = this };
                loginForm.SignedIn += LoginForm_SignedIn;
                loginForm.FormClosing += LoginForm_FormClosing;
            }
            loginForm.Show();
            loginForm.Activate();
        }

        // ------------------------------------------------------------------
        // Start and sign-in
        // ------------------------------------------------------------------
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SplashForm.CloseSplashForm();
            bottomBarPanel.SetMainWebView(mainPanel.GetWebViewUserControl());
            _ = InitializeHiddenWebViewRendererAsync();

            if (!userSettingProvider.IsUserTokenAvailable() && !await TryMigrationSignInAsync())
            {
                Hide();
                OpenLoginForm();
                return;
            }

            await OnSignedInAsync();
        }

        private async void LoginForm_SignedIn()
        {
            await OnSignedInAsync();
        }

        private async Task OnSignedInAsync()
        {
            isSignedIn = true;
            loginForm?.Hide();

            ShowInTaskbar = true;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            ShowAllElementsSmooth();

            await userSettingProvider.LoadUserInfo();
            await PullPrintOptionsIfFlaggedAsync();
            bottomBarPanel.InitializeRuntimeSettings();
            StartSignedInWork();

            // The page opens at home, the first time and after a logout (in place of the
            // previous user's page).
            mainPanel.HandleTabChange(TabName.Home, changeWebViewPage: false);
            await mainPanel.ResetTabPanel();
        }

        private void StartSignedInWork()
        {
            var apiClient = ServiceResolver.Resolve<IRalviTraApiClient>();

            tokenService = ServiceResolver.Resolve<ITokenService>();
            tokenService.InitializeAccessTokenRefresh();
            _ = tokenService.InitializeLicense();
            tokenService.InitializeAuthenticationTokenRefresh();

            // Print requests from the named pipe are taken while a user is signed in.
            rxEventHandler.InvokeProcessingReceivedMessageEvent -= RxEventHandler_InvokeProcessingReceivedMessage;
            rxEventHandler.InvokeProcessingReceivedMessageEvent += RxEventHandler_InvokeProcessingReceivedMessage;

            // A repeated Initialize after a new sign-in replaces the scheduler's earlier timer.
            localCollectScheduler = localCollectScheduler ?? ServiceResolver.Resolve<ILocalCollectScheduler>();
            localCollectScheduler.InitializeLocalCollectSchedule();
            localSyncScheduler = localSyncScheduler ?? ServiceResolver.Resolve<ILocalSyncScheduler>();
            localSyncScheduler.InitializeLocalSyncSchedule();
            if (printLogSyncScheduler == null)
            {
                // Its timer keeps re-arming itself for the rest of the process.
                printLogSyncScheduler = ServiceResolver.Resolve<IPrintLogSyncScheduler>();
                printLogSyncScheduler.InitializePrintLogSyncSchedule();
            }
            // The queue starts writing on its own timer when it is created.
            cachedPillImageBlobWriteQueue = cachedPillImageBlobWriteQueue ?? ServiceResolver.Resolve<ICachedPillImageBlobWriteQueue>();

            var databaseSyncHelper = ServiceResolver.Resolve<DatabaseSyncHelper>();
            _ = databaseSyncHelper.StartDatabaseSyncSequentiallyAsync();

            _ = NoticeNotifier.NotifyRecentAsync(apiClient);

            // A device sync from the server (and each (re)connect) brings the local databases,
            // the user's personal database among them, up to date again; a sync already running
            // is joined rather than started twice.
            signalRClientService = ServiceResolver.Resolve<SignalRClientService>();
            signalRClientService.OnProcessSyncAsync = () => databaseSyncHelper.StartDatabaseSyncSequentiallyAsync();
            _ = signalRClientService.StartAsync();
        }

        /// <summary>
        /// After the V1 migration found no v2 sign-in, the V1 agent's token signs the user in.
        /// </summary>
        private async Task<bool> TryMigrationSignInAsync()
        {
            if (AppInstallHelper.GetFlagState() != "needToMigrationSignIn")
            {
                return false;
            }

            try
            {
                string tokenPath = Constants.RALVITRA_AGENT_V1_TOKEN;
                if (!File.Exists(tokenPath))
                {
                    return false;
                }

                var apiClient = ServiceResolver.Resolve<IRalviTraApiClient>();
                var result = await apiClient.MigrationSignInAsync(File.ReadAllText(tokenPath).Trim());
                if (string.IsNullOrEmpty(result?.AccessToken))
                {
                    return false;
                }

                logger.Info("Signed in with the V1 agent token");
                AppInstallHelper.WriteFlag("needToPullPrintOptions");
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Migration sign-in failed");
                return false;
            }
        }

        /// <summary>
        /// The first sign-in after the V1 migration takes the print options kept on the server and
        /// marks the migration completed.
        /// </summary>
        private async Task PullPrintOptionsIfFlaggedAsync()
        {
            var flag = AppInstallHelper.GetFlagState();
            if (flag != "needToPullPrintOptions" && flag != "needToMigrationSignIn")
            {
                return;
            }

            try
            {
                var apiClient = ServiceResolver.Resolve<IRalviTraApiClient>();
                var printOptions = await apiClient.PullPrintOptionsAsync();
                if (printOptions != null)
                {
                    userSettingProvider.SetPrintOptionType(printOptions);
                }
                AppInstallHelper.WriteFlag("completed");
                logger.Info("Print options pulled after the V1 migration");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to pull print options after the V1 migration");
            }
        }

        private async Task InitializeHiddenWebViewRendererAsync()
        {
            try
            {
                await hiddenWebViewRenderer.InitializeAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to initialize the hidden web view renderer");
            }
        }

        // ------------------------------------------------------------------
        // Events
        // ------------------------------------------------------------------
        /// <summary>A licence that is not valid is reported with the token service's status text.</summary>
        private void RxEventHandler_LicenseStatusChanged(object sender, LicenseStatusChangedEvent e)
        {
            logger.Info($"License status changed: valid={e.IsValid}, offline={e.IsOffline}, {e.Message}");
            if (e.IsValid) return;

            string status = tokenService?.GetLicenseStatus() ?? e.Message;
            if (e.IsOffline) ToastNotificationManager.ShowWarning(status, 5000);
            else ToastNotificationManager.ShowError(status, 5000);
        }

        private void RxEventHandler_AccessRefreshTokenStatusChanged(object sender, AccessRefreshTokenStatusChangedEvent e)
        {
            logger.Info($"Access token status changed: offline={e.IsOffline}, {e.Message}");
            ReturnToLoginIfTokensGone(e.IsOffline);
        }

        private void RxEventHandler_AuthenticationTokenStatusChanged(object sender, AuthenticationTokenStatusChangedEvent e)
        {
            logger.Info($"Authentication token status changed: offline={e.IsOffline}, {e.Message}");
            ReturnToLoginIfTokensGone(e.IsOffline);
        }

        /// <summary>A refresh that failed online with no usable token left means the user is signed out.</summary>
        private void ReturnToLoginIfTokensGone(bool isOffline)
        {
            if (!isOffline && isSignedIn && !userSettingProvider.IsUserTokenAvailable())
            {
                ApiAuthEvents_InvalidUserDetected();
            }
        }

        /// <summary>The server no longer accepts the user: sign out and show the sign-in window.</summary>
        private void ApiAuthEvents_InvalidUserDetected()
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ApiAuthEvents_InvalidUserDetected));
                return;
            }
            if (!isSignedIn) return;

            logger.Warn("Invalid user detected - returning to the sign-in window");
            signalRClientService?.Stop();
            userSettingProvider.Logout();
            Hide();
            OpenLoginForm();
        }

        /// <summary>A print request received through the named pipe.</summary>
        private void RxEventHandler_InvokeProcessingReceivedMessage(object sender, RalvitraRequest request)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() => _ = ProcessPrintRequestAsync(request)));
        }

        /// <summary>The ERP print: the test print's pipeline with the request received.</summary>
        private Task ProcessPrintRequestAsync(RalvitraRequest request)
        {
            return mainPanel.GetWebViewUserControl().PrintPrescriptionGuide(request, hiddenWebViewRenderer, bottomBarPanel, false);
        }

        private void DatabaseSyncHelper_DrugInfoDatabaseSynchronized()
        {
            bottomBarPanel.ReloadLanguages();
        }

        private void LoginForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the sign-in window keeps the program in the tray.
            if (e.CloseReason == CloseReason.UserClosing && !isExiting)
            {
                e.Cancel = true;
                loginForm.Hide();
                EnsureSystemTrayIconVisible();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !isExiting)
            {
                // The title bar's close button sends the window to the tray.
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                EnsureSystemTrayIconVisible();
                return;
            }

            StopBackgroundWork();
            base.OnFormClosing(e);
        }

        private void RestoreFromTray()
        {
            if (!isSignedIn)
            {
                OpenLoginForm();
                return;
            }
            ShowInTaskbar = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            ShowAllElementsSmooth();
        }

        private void ExitApplication()
        {
            isExiting = true;
            AppState.IsShuttingDown = true;
            StopBackgroundWork();
            trayIcon.Visible = false;
            Application.Exit();
        }

        private void StopBackgroundWork()
        {
            rxEventHandler.LicenseStatusChangedEvent -= RxEventHandler_LicenseStatusChanged;
            rxEventHandler.AccessRefreshTokenStatusChangedEvent -= RxEventHandler_AccessRefreshTokenStatusChanged;
            rxEventHandler.AuthenticationTokenStatusChangedEvent -= RxEventHandler_AuthenticationTokenStatusChanged;
            rxEventHandler.InvokeProcessingReceivedMessageEvent -= RxEventHandler_InvokeProcessingReceivedMessage;
            ApiAuthEvents.InvalidUserDetected -= ApiAuthEvents_InvalidUserDetected;
            DatabaseSyncHelper.DrugInfoDatabaseSynchronized -= DatabaseSyncHelper_DrugInfoDatabaseSynchronized;

            try
            {
                signalRClientService?.Stop();
                localCollectScheduler?.Stop();
                localSyncScheduler?.Stop();
                (tokenService as IDisposable)?.Dispose();
                tokenService = null;
                cachedPillImageBlobWriteQueue?.Dispose();
                cachedPillImageBlobWriteQueue = null;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error while stopping background work");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------------
        // Side bar and bottom bar
        // ------------------------------------------------------------------
        private Panel CreateSideBar()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Left,
                Width = DpiHelper.Scale(168),
                BackColor = PdColors.ShellBg,
                Padding = new Padding(DpiHelper.Scale(12), DpiHelper.Scale(12), DpiHelper.Scale(12), 0),
            };

            var tabs = new (TabName Tab, string Text)[]
            {
                (TabName.Home, "홈"),
                (TabName.PrintSettings, "프린터 설정"),
                (TabName.PrintOptions, "출력 옵션"),
                (TabName.GoodsReceipt, "입고"),
                (TabName.Inventory, "재고"),
                (TabName.Order, "주문"),
                (TabName.Claim, "청구"),
                (TabName.Setting, "설정"),
            };

            // Top-docked buttons stack from the last added, so they are added in reverse.
            for (int i = tabs.Length - 1; i >= 0; i--)
            {
                var tab = tabs[i].Tab;
                var button = new CustomButton
                {
                    Text = tabs[i].Text,
                    Dock = DockStyle.Top,
                    Height = DpiHelper.Scale(40),
                    BorderRadius = 6,
                    BorderSize = 0,
                    BackgroundColor = PdColors.ShellBg,
                    BorderColor = PdColors.ShellBg,
                    HoverColor = PdColors.Ink100,
                    TextColor = PdColors.Ink900,
                    Font = new Font("Malgun Gothic", 10F),
                    Cursor = Cursors.Hand,
                };
                button.Click += (s, e) => SwitchToTab(tab);
                tabButtons[tab] = button;
                panel.Controls.Add(button);
            }

            UpdateSideBarSelection(TabName.Home);
            return panel;
        }

        private void UpdateSideBarSelection(TabName current)
        {
            foreach (var pair in tabButtons)
            {
                bool selected = pair.Key == current;
                pair.Value.BackgroundColor = selected ? Color.White : PdColors.ShellBg;
                pair.Value.BorderColor = selected ? PdColors.Ink300 : PdColors.ShellBg;
                pair.Value.BorderSize = selected ? 1 : 0;
            }
        }

        private void LayoutBottomBar()
        {
            int gutter = DpiHelper.Scale(20);
            bottomBarPanel.Bounds = new Rectangle(0, 0, Math.Max(1, bottomBarHost.Width - gutter), bottomBarHost.Height);
            bottomBarPanel.UpdateBottomBarPanelSize(bottomBarHost.Width);
        }
    }
}
