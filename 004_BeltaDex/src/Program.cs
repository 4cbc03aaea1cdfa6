/*
 * Starts the agent process and owns its global error handling. Main sets up Sentry event filtering
 * and the UI and domain exception hooks, then RunApplication runs startup in a fixed order:
 * single-instance mutex, config recovery and settings upgrade, one-time config.json and settings
 * migrations under one lock, UI context and scaling, font and WebView2 prerequisites, background
 * update and URL checks, the container, a named-pipe server, a blocking Chromium check and the
 * main form's message loop. HandleException decides whether to ignore, notify, report or exit. The
 * migration methods coordinate through install-flag states.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autofac;
using AgentModel.Model;
using AgentModel.Model.API;
using AgentModel.Services;
using AgentModel.Model.DrugInfo.DBContext;
using AgentModel.Common;
using AgentModel.Interfaces;
using AgentModel.Model.WebViewAdapter.Webview2;
using BeltaDex.Common;
using BeltaDex.NamedPipeServer;
using BeltaDex.Handler;
using SignalRClientCore;
using SignalRClientCore.Interfaces;
using BeltaDex.Providers;
using BeltaDex.Helpers;
using NLog;
using Repository;
using Repository.Interfaces;
using BeltaDex.Scheduler.Interfaces;
using BeltaDex.WebView;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using System.Configuration;
using Newtonsoft.Json.Linq;
using System.Security;
using System.Threading;
using System.Reflection;
using System.IO;
using Microsoft.Extensions.Logging;
using NLogLevel = NLog.LogLevel;
using System.Web;
using Velopack;
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.InteropServices;
using System.Reactive;
using Velopack.Locators;
using Velopack.Logging;
using System.Reactive.Disposables;
using Microsoft.Web.WebView2.Core;
using static BeltaDex.WebView.HiddenWebViewRenderer;
using NuGet.Versioning;
using System.Net.Http;
using Velopack.Sources;
using HiraClient;
using APIClient;
using System.Net.Security;
using BeltaDex.CustomControls;
using Utils;
using System.Drawing.Printing;
using Sentry;
using BeltaDex.Security;
using System.Collections.Concurrent;
using BeltaDex.UserControls;
using System.Data.Common;
using PushQuery;
using BeltaDex.Scheduler;

namespace BeltaDex
{
    static class Program
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One HttpClient is shared by the reference-data source and the sync uploader registered
        /// in BuildContainer, so every request they make is bounded by this 30-second timeout.
        /// </summary>
        private static readonly HttpClient ReferenceHttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        /// <summary>
        /// Serializes the settings migrations and saves. C# lock is re-entrant on the same thread,
        /// so UpgradeApplicationSettings can take it again while RunApplication already holds it
        /// without deadlocking.
        /// </summary>
        private static readonly object _settingsLock = new object();
        /// <summary>
        /// One permit, so only one CheckAppUpdatesAsync runs at a time; a second caller waits for
        /// the first to finish rather than skipping.
        /// </summary>
        private static readonly SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// IoC container
        /// </summary>
        private static IContainer Container { get; set; }

        /// <summary>
        /// SignalR 클라이언트 서비스
        /// </summary>
        public static SignalRClientService SignalR;

        /// <summary>
        /// 단일 인스턴스 실행을 보장하기 위한 뮤텍스
        /// </summary>
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// 필독에이전트 인스턴스 실행을 구분하기 위한 전역 뮤텍스 이름
        /// <para>(단일 인스턴스 체크에 사용)</para>
        /// <para>(값이 바뀌면 안됨)</para>
        /// </summary>
        private const string MutexName = "XFzX0hlCaLoUW8HVwrAX";

        /// <summary>
        /// 로그아웃 후 재시작을 식별하기 위한 플래그 파일 경로
        /// </summary>
        public const string RESTART_FLAG_FILE = "restart_after_logout_flag";

        /// <summary>
        /// 글로벌 예외 처리 핸들러 - UI 스레드
        /// </summary>
        private static void GlobalThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            // Non-terminating, so the user is asked whether to continue, and the app keeps running
            // on Yes.
            HandleException(e.Exception, "UI Thread Error", isTerminating: false);
        }

        private static void GlobalDomainExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; if it is not an Exception the cast gives null
            // and HandleException returns without logging or exiting.
            HandleException(e.ExceptionObject as Exception, "Background Thread Error", isTerminating: true);
        }

        private static void GlobalTaskExceptionHandler(object sender, UnobservedTaskExceptionEventArgs e)
        {
            e.SetObserved();
            HandleException(e.Exception, "Async Task Error", isTerminating: false);
        }

        /// <summary>
        /// Filters run in order and the first match decides: shutdown-time, ignored,
        /// divide-by-zero, disk-full and printer faults end with a log, sometimes with a toast.
        /// Out-of-memory only adds a memory snapshot and then falls through to the generic path,
        /// which logs, reports to Sentry and shows a dialog. If handling itself throws,
        /// panic_log.txt is written and the process is forced to exit.
        /// </summary>
        private static void HandleException(Exception ex, string source, bool isTerminating)
        {
            if (ex == null)
                return;

            // An AppShuttingDownException, either thrown directly or as one of the direct inner
            // exceptions of an AggregateException, is dropped before anything else, even before
            // the shutdown flag is set.
            if (ex is AppShuttingDownException ||
                (ex is AggregateException aggregateEx && aggregateEx.InnerExceptions.Any(e => e is AppShuttingDownException)))
            {
                logger.Info("Ignore exception during shutdown.");
                return;
            }

            // A terminating fault marks the app as shutting down first, so the shutdown-related
            // filter just below can already suppress this same exception.
            if (isTerminating)
                AppState.IsShuttingDown = true;

            try
            {
                // Shutdown-correlated Chromium/TCP/IPC faults: log and suppress locally
                // instead of forwarding a 0-participant crash event to Sentry.
                if (AppState.IsShuttingDown && ExceptionHelper.IsShutdownRelatedException(ex))
                {
                    logger.Warn(ex, "[Shutdown] Ignored shutdown-related exception.");
                    return;
                }

                // The ignore list is checked only after the shutdown filter, so a shutdown-related
                // fault is logged as a shutdown warning rather than as an ignored exception.
                if (ExceptionHelper.IsIgnoredException(ex))
                {
                    logger.Info($"[Ignored Exception] Source={source} | Message={ex.Message}");
                    return;
                }

                // Divide-by-zero, at the top or anywhere inside, is logged as a warning and
                // swallowed: no Sentry report, no dialog, no exit, even when isTerminating is
                // true.
                if (ex is DivideByZeroException ||
                    ExceptionHelper.HasInnerException<DivideByZeroException>(ex))
                {
                    logger.Warn(ex, "[DivideByZero] Ignored DivideByZeroException.");
                    return;
                }

                // There is no return in this branch: after the memory snapshot the exception goes
                // on through the disk, printer and generic steps, so it is still reported and
                // shown.
                if (ex is OutOfMemoryException ||
                    ExceptionHelper.HasInnerException<OutOfMemoryException>(ex))
                {
                    try
                    {
                        using (var process = Process.GetCurrentProcess())
                        {
                            // Each size is integer-divided down to megabytes; for example a
                            // working set of 1,572,864,000 bytes logs as 1500MB, and anything
                            // under 1 MiB logs as 0MB.
                            logger.Error(
                                "[OutOfMemory] OutOfMemoryException detected. " +
                                $"WorkingSet={process.WorkingSet64 / 1024 / 1024}MB | " +
                                $"PrivateMemory={process.PrivateMemorySize64 / 1024 / 1024}MB | " +
                                $"VirtualMemory={process.VirtualMemorySize64 / 1024 / 1024}MB | " +
                                $"ManagedMemory={GC.GetTotalMemory(false) / 1024 / 1024}MB | " +
                                $"Is64BitProcess={Environment.Is64BitProcess} | " +
                                $"Is64BitOS={Environment.Is64BitOperatingSystem} | " +
                                $"Source={source}"
                            );
                        }
                    }
                    catch (Exception memEx)
                    {
                        logger.Warn(memEx, "[OutOfMemory] Failed to collect memory information.");
                    }
                }

                // Disk-full faults are logged and may show a toast, then return without a Sentry
                // report or dialog, so a terminating disk-full fault does not reach ForceExit
                // here.
                if (ExceptionHelper.IsDiskFullException(ex))
                {
                    logger.Warn(ex, "[Disk Space] Insufficient disk space detected.");

                    // The toast is gated by ShouldNotify under its own key with a five-minute
                    // window, while the warning above is logged on every occurrence.
                    if (ExceptionHelper.ShouldNotify("DiskSpace", TimeSpan.FromMinutes(5)))
                    {
                        ToastNotificationManager.ShowError(
                            "저장 공간이 부족합니다.\n디스크 공간을 확보한 후 다시 시도해 주세요.",
                            5000
                        );
                    }

                    return;
                }

                // Printer faults found by HasInnerException are handled like disk-full ones: a
                // warning log, a toast gated to a one-minute window, and no report, dialog or
                // exit.
                if (ExceptionHelper.HasInnerException<InvalidPrinterException>(ex))
                {
                    logger.Warn(ex, "[Printer] Printer-related exception detected.");

                    if (ExceptionHelper.ShouldNotify("PrinterError", TimeSpan.FromMinutes(1)))
                    {
                        ToastNotificationManager.ShowWarning(
                            "프린터 연결 또는 설정을 확인해 주세요.",
                            3000
                        );
                    }

                    return;
                }

                // Only exceptions that passed every filter above reach this log, the Sentry report
                // and the dialog.
                logger.Error(
                    ex,
                    $"[Exception Caught] Source={source} | " +
                    $"Terminating={isTerminating} | " +
                    $"Thread={Thread.CurrentThread.ManagedThreadId} | " +
                    $"TargetSite={ex.TargetSite}"
                );

                SentrySdk.CaptureException(ex);

                // Terminating errors show only an OK button and exit afterwards; non-terminating
                // ones ask Yes/No, where Yes keeps the app running and No exits.
                var result = MessageBox.Show(
                    (isTerminating
                        ? "알 수 없는 오류가 발생하여 프로그램을 종료해야 합니다."
                        : "오류가 발생했으나 계속 진행할 수 있습니다.")
                    + "\n\n오류 내용: " + ex.Message
                    + "\n(이 오류는 개발팀에 자동으로 보고되었습니다.)\n\n"
                    + "계속 하시겠습니까?",
                    "오류 알림",
                    isTerminating
                        ? MessageBoxButtons.OK
                        : MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error
                );

                // result is ignored for terminating errors, since with OK only the dialog cannot
                // return No.
                if (isTerminating || result == DialogResult.No)
                {
                    logger.Info("User chose to exit or error was fatal.");
                    ForceExit();
                }
            }
            catch (Exception fatal)
            {
                try
                {
                    // The relative path resolves against the current working directory; a failure
                    // to write it is swallowed so that ForceExit still runs.
                    System.IO.File.WriteAllText("panic_log.txt", fatal.ToString());
                }
                catch { }

                ForceExit();
            }
        }

        /// <summary>
        /// Flushes NLog and waits up to two seconds for Sentry to send queued events; the finally
        /// makes Environment.Exit(1) run even when either flush throws.
        /// </summary>
        private static void ForceExit()
        {
            // Set first so exceptions raised during teardown meet the shutdown filters in
            // HandleException and are not reported again.
            AppState.IsShuttingDown = true;

            try
            {
                LogManager.Shutdown();
                SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }
            finally
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// 설정과 필요한 디렉터리를 복구한 뒤 메인 런타임을 시작합니다.
        /// </summary>
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        static void Main()
        {
            logger.Info("Initializing Sentry for error tracking");

#pragma warning disable CS0618
            // Initialized before the exception hooks and before RunApplication, so failures
            // anywhere in startup can be captured.
            SentrySdk.Init(options =>
            {
                options.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";

                // Five percent of transactions are traced and profiling is switched off.
                options.TracesSampleRate = 0.05;
                options.ProfilesSampleRate = 0.0;

                // Returning null drops the event. Events with an exception are first checked by
                // type and, if kept, get extra diagnostics; then any event is dropped when one of
                // its texts matches an ignore phrase.
                options.SetBeforeSend((sentryEvent, hint) =>
                {
                    // Filter by exception type first (see Helpers/ExceptionHelper.cs).
                    var eventException = sentryEvent.Exception;
                    if (eventException != null)
                    {
                        if (ExceptionHelper.ShouldIgnoreSentryException(eventException))
                            return null;

                        ExceptionHelper.AddSentryDiagnostics(sentryEvent, eventException);
                    }

                    var ignoreMessages = ExceptionHelper.GetIgnoreMessages();
                    // The four candidates are the formatted message, the exception message, the
                    // base exception message and the logger name. Null or empty candidates never
                    // match, and matching is a case-insensitive substring test; for example an
                    // ignore phrase "timeout" drops an event whose base message is "Connection
                    // Timeout expired".
                    if (new[]
                        {
                            sentryEvent.Message?.Formatted,
                            eventException?.Message,
                            eventException?.GetBaseException()?.Message,
                            sentryEvent.Logger
                        }
                        .Any(m => !string.IsNullOrEmpty(m) && ignoreMessages.Any(x => m.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)))
                        return null;

                    return sentryEvent;
                });
            });
#pragma warning restore CS0618

            // CatchException sends UI-thread exceptions to Application.ThreadException instead of
            // the domain handler. This mode must be set before any window is created, which is why
            // it comes before RunApplication opens the splash or dialogs.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new ThreadExceptionEventHandler(GlobalThreadExceptionHandler);
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(GlobalDomainExceptionHandler);

            try
            {
                // Anything that escapes RunApplication, including corrupted-state exceptions that
                // the attributes allow this method to catch, is treated as terminating.
                RunApplication();
            }
            catch (Exception ex)
            {
                HandleException(ex, "Native/CSE Crash", isTerminating: true);
            }
        }

        /// <summary>
        /// 앱 기동 중 네이티브/CSE 예외를 포함한 실제 시작 로직
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        private static void RunApplication()
        {
            LogManager.Setup();

            // Declared outside the try so the finally can tell whether this process owns the mutex
            // and must release it, or only holds a handle to dispose.
            bool createdNew = false;

            try
            {
                LogManager.Setup();
                logger.Info("Application starting...");
                logger.Info($"Application version: {Assembly.GetExecutingAssembly().GetName().Version}");

                logger.Info("Initializing Velopack update system");
                // Velopack handles its install and update hook arguments here, so this runs before
                // the single-instance check and before any UI.
                VelopackApp.Build()
                    .SetLogger(new BeltaDex.NlogTarget.NLogVelopackLogger())
                    .Run();

                // 단일 인스턴스 체크 (try-finally로 감싸서 뮤텍스 정리 보장)
                try
                {
                    // With initiallyOwned set to true, createdNew set to true means this thread
                    // owns the named mutex until the finally releases it.
                    singleInstanceMutex = new Mutex(true, MutexName, out createdNew);

                    // A single retry after 3 seconds covers an instance that is still exiting. The
                    // first handle is disposed before reopening, so this process keeps only one
                    // handle.
                    if (!createdNew)
                    {
                        logger.Info("Another instance is already running. Retrying in 3 seconds...");
                        Thread.Sleep(3000);

                        singleInstanceMutex.Dispose();
                        singleInstanceMutex = new Mutex(true, MutexName, out createdNew);
                    }

                    // Still not the first owner: the notice appears only when a license token is
                    // stored, and otherwise this second instance exits silently; the finally
                    // disposes the handle.
                    if (!createdNew)
                    {
                        logger.Info("Another instance is already running");

                        if (!string.IsNullOrEmpty(Properties.Settings.Default.LicenseToken))
                        {
                            MessageBox.Show("필독에이전트 v2는 이미 실행 중입니다.");
                        }
                        return;
                    }
                }
                catch (Exception mutexEx)
                {
                    logger.Error(mutexEx, "Error checking for single instance");
                    // On a mutex error startup continues without owning the mutex, and the finally
                    // then only disposes the handle; the named-pipe check later still stops a
                    // second server from starting.
                    createdNew = false;
                }

                // Runs before any Properties.Settings read below, including the upgrade check.
                BeltaDex.Helpers.ConfigRecoveryService.EnsureConfigSafe();

                lock (_settingsLock)
                {
                    UpgradeApplicationSettings();
                }

                // Only on Windows 7 or earlier is the protocol set forced to TLS 1.0, 1.1 and 1.2;
                // other systems keep the framework default.
                if (WindowHelper.IsWindows7OrBelow())
                {
                    logger.Info("Windows 7 or below detected, configuring TLS security protocols");
                    System.Net.ServicePointManager.SecurityProtocol =
                        System.Net.SecurityProtocolType.Tls |
                        System.Net.SecurityProtocolType.Tls11 |
                        System.Net.SecurityProtocolType.Tls12;
                }

                var configPath = Constants.CONFIG_JSON_PATH;
                // Runs only on a first start with no install flag: config.json is rebuilt from the
                // copy stored in AgentSetting, or from the defaults when that is blank, and then
                // the flag is created. A failed write is logged but the flag is still created, so
                // the rebuild is not tried again; only a failed delete skips the flag.
                if (!AppInstallHelper.FlagExists())
                {
                    try
                    {
                        if (System.IO.File.Exists(configPath))
                        {
                            // Removed before writing, so if the write below fails no config.json
                            // remains rather than a stale one.
                            System.IO.File.Delete(configPath);
                        }

                        try
                        {
                            string prev = Properties.Settings.Default.AgentSetting;

                            if (!string.IsNullOrWhiteSpace(prev))
                            {
                                System.IO.File.WriteAllText(configPath, prev);
                            }
                            else
                            {
                                string defaultJson = JsonConvert.SerializeObject(AppDefaults.DefaultUserConfig, Formatting.Indented);
                                System.IO.File.WriteAllText(configPath, defaultJson);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to write default config to config.json.");
                        }

                        AppInstallHelper.CreateFlag();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Failed to initialize config.json from default.");
                    }
                }

                // The order of these three steps matters. RemoveBottomPrintOptionsKeys writes
                // "migrated" only in states that MigrateUserConfigsV1IfNeeded still treats as
                // unfinished. The seeding step then reads the PrintOptionType that the first step
                // may have rewritten.
                lock (_settingsLock)
                {
                    RemoveBottomPrintOptionsKeys();
                }

                lock (_settingsLock)
                {
                    MigrateUserConfigsV1IfNeeded();
                }

                lock (_settingsLock)
                {
                    SeedDigitalBagReceiptOptions();
                }

                logger.Info("Configuring application UI settings");
                // Visual styles and the text rendering default must be set before the first window
                // is created, that is, before the font dialog and the splash below.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // This thread's UI context, for RxEventHandler (resolved below) to capture: no
                // window is made on this thread before it when the splash is skipped.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                DpiHelper.InitializeUiScale();
                // A positive forced scale means a debug override is active; it is logged as a
                // warning so the value is not taken for the display's real scale.
                if (DpiHelper.ForcedScaleForDebug > 0f)
                {
                    logger.Warn($"UI scale FORCED to {DpiHelper.UiScale:0.###} " +
                                $"by RALVITRA_UI_SCALE={DpiHelper.ForcedScaleForDebug:0.###} " +
                                "(debug build only — 실제 디스플레이 배율이 아닙니다)");
                }
                else
                {
                    logger.Info($"UI scale initialized to {DpiHelper.UiScale:0.###}");
                }

                bool shouldExit = false;
                // The font check runs on a pool thread, but this thread blocks on it through
                // GetAwaiter().GetResult(), so shouldExit is set before it is read below.
                Task.Run(async () =>
                {
                    try
                    {
                        if (!FontHelper.IsFontInstalled())
                        {
                            logger.Info("Font not found. Asking user...");

                            // No owner window is passed, since no form exists yet at this point.
                            if (ConfirmDialog.Show(null, "글꼴 설치 알림",
                                    "시스템에 나눔글꼴이 설치되어 있지 않습니다.\r\n설치 하시겠습니까?",
                                    "예", "아니요") == System.Windows.Forms.DialogResult.Yes)
                            {
                                logger.Info("User confirmed font installation");
                                await FontHelper.DownloadAndInstallFontAsync();
                                // After an accepted download and install, startup returns without
                                // showing the splash or the main form.
                                shouldExit = true;
                                return;
                            }
                            else
                            {
                                logger.Info("User declined font installation");
                            }
                        }
                        else
                        {
                            logger.Info("Font already installed");
                        }
                    }
                    catch (ObjectDisposedException disposedEx)
                    {
                        // Like any other font failure this is only logged, and startup continues
                        // without the font.
                        logger.Error(disposedEx, "[FontCheckInstall] ObjectDisposedException during font check/install");
                    }
                    catch (Exception fontEx)
                    {
                        logger.Error(fontEx, "Font check/install failed");
                    }
                }).GetAwaiter().GetResult();

                if (shouldExit)
                    return;

                try
                {
                    // IsRestartAfterLogout also deletes its flag file, so only the first launch
                    // after a logout skips the splash.
                    if (IsRestartAfterLogout())
                    {
                        logger.Info("Application restarting after logout - skipping splash screen");
                        SplashForm.SetRestartingStatus(true);
                    }
                    else
                    {
                        logger.Info("Showing splash screen on startup");
                        SplashForm.SetRestartingStatus(false);
                        // The match is done on the lower-cased command line, so text such as
                        // "Install" or "--uninstall" anywhere in it marks a non-regular startup.
                        SplashForm.SetRegularStartup(
                            !Environment.CommandLine.ToLower().Contains("install") &&
                            !Environment.CommandLine.ToLower().Contains("uninstall"));
                        SplashForm.ShowSplashForm();
                    }
                }
                catch (Exception splashEx)
                {
                    logger.Error(splashEx, "Failed to handle splash screen");
                }

                try
                {
                    // Runtime provisioning is tried only on Windows 7 and on Windows 10 or 11; on
                    // any other version this step is skipped.
                    if (WebView2RuntimeManager.IsWindows7() || WebView2RuntimeManager.IsWindows10Or11())
                    {
                        if (!WebView2RuntimeManager.IsRuntimeReady())
                        {
                            // Blocks until the runtime is ready and reports progress through the
                            // splash. Any failure shows an error and ends startup before the
                            // container is built.
                            WebView2RuntimeManager.EnsureRuntimeAsync(
                                updateStatus: SplashForm.UpdateStatusSafe
                            ).GetAwaiter().GetResult();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"필수 구성 요소를 준비하는 중 오류가 발생했습니다.\n\n{ex.Message}",
                        "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Not awaited: the update check runs alongside the rest of startup, and its errors
                // are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await CheckAppUpdatesAsync();
                    }
                    catch (Exception checkEx)
                    {
                        logger.Error(checkEx, "Error checking for updates");
                    }
                });

                // Also not awaited. If the stored server choice is "directlyInput" but the URL is
                // not an absolute URI, for example "api.local" with no scheme, the file is
                // rewritten to "operationServer" with an empty custom URL.
                Task.Run(() =>
                {
                    if (System.IO.File.Exists(configPath))
                    {
                        try
                        {
                            UserConfig userConfig = JsonConvert.DeserializeObject<UserConfig>(System.IO.File.ReadAllText(configPath));
                            // A file whose JSON is the literal null deserializes to null and is
                            // left as it is.
                            if (userConfig != null &&
                                userConfig.APIServerSelected == "directlyInput" &&
                                !Uri.IsWellFormedUriString(userConfig.DirectlyInputAPIServerValue, UriKind.Absolute))
                            {
                                logger.Warn($"Invalid Directly Input API Server URL: {userConfig.DirectlyInputAPIServerValue}. Switching to API operation server.");
                                userConfig.DirectlyInputAPIServerValue = "";
                                userConfig.APIServerSelected = "operationServer";

                                var directlyJson = JsonConvert.SerializeObject(userConfig, Formatting.Indented);
                                System.IO.File.WriteAllText(configPath, directlyJson);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Checking Directly Input API Server URL failed:");
                        }
                    }
                });

                // Built only after the config and settings steps, because factories such as
                // ApiConfiguration read Properties.Settings when they are first resolved.
                Container = BuildContainer();

                // Sets the shutdown flag before closing the Puppeteer browser, so exceptions
                // raised by that teardown count as shutdown-related.
                Application.ApplicationExit += async (s, e) =>
                {
                    AppState.IsShuttingDown = true;
                    await PuppeteerHost.CloseAsyncSafe();
                    logger.Info("Application exit event triggered");
                };

                logger.Info("Starting application with dependency container");
                // Every lifetime-scoped service that the pipe server and the main form use comes
                // from this one scope and ends when the using block is left after the message
                // loop.
                using (var scope = Container.BeginLifetimeScope())
                {
                    logger.Info("Initializing service resolver");
                    ServiceResolver.Initialize(scope);

                    logger.Info("Clearing access token");
                    // Resolved only to construct the singleton provider; the returned instance is
                    // not kept.
                    scope.Resolve<IUserSettingProvider>();

                    // Second guard after the mutex: if a pipe with this name already exists,
                    // another server is listening, so startup stops before starting one.
                    if (NamedPipeHelper.IsPipeExist(Constants.DEFAULT_PIPENAME))
                    {
                        SplashForm.CloseSplashForm();
                        logger.Warn($"Named pipe '{Constants.DEFAULT_PIPENAME}' already exists despite mutex check. Application is likely already running.");
                        MessageBox.Show("본 애플리케이션이 이미 실행 중이거나 명명된 파이프가 사용 중입니다.\n실행 중인 애플리케이션을 다시 실행하기 전에 종료해 주세요.",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        logger.Info("Application exiting due to existing namedpie instance");
                        return;
                    }

                    var _logger = scope.Resolve<NLog.ILogger>();
                    // This is the first resolve of the singleton RxEventHandler, done on the UI
                    // thread after its synchronization context was installed, which is the context
                    // it captures.
                    var _handler = scope.Resolve<IRxEventHandler>();
                    var _client = scope.Resolve<APIClient.Interfaces.IRalviTraApiClient>();

                    logger.Info($"Starting named pipe server '{Constants.DEFAULT_PIPENAME}'");
                    // Requests arriving on the pipe are passed to the handler resolved above; the
                    // server is started before the Chromium check, so it can accept requests while
                    // that blocks.
                    var server = new ReqTemplateNamedPipeServer(Constants.DEFAULT_PIPENAME, _logger, _handler, null);
                    server.StartServer();

                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Startup waits synchronously for Chromium to be checked, downloaded or
                    // repaired before the main form appears.
                    // On the pool, so its awaits do not wait for this (blocked) UI thread.
                    Task.Run(() => CheckAndDownloadChromiumAvailable(_client, logger)).Wait();
                    stopwatch.Stop();
                    logger.Info($"Total time taken to check and initiate Chromium download if needed: {stopwatch.ElapsedMilliseconds} ms");

                    logger.Info("Resolving main form and starting application");
                    // Loaded just before the main form, after the Chromium step has finished.
                    BeltaDex.Helpers.UnsupportedCustomSizeManager.Load();
                    logger.Info($"Loaded unsupported custom paper models");

                    // Blocks until the main form closes; the form and its lifetime-scoped
                    // dependencies come from this scope.
                    Application.Run(scope.Resolve<MainForm>());
                }

                logger.Info("Application main loop exited, shutting down");
            }
            catch (Exception ex)
            {
                // Reported as terminating, which normally ends the process inside ForceExit. The
                // lines after it run only when HandleException returns, for example when the
                // exception was filtered as shutdown-related.
                HandleException(ex, "Main Loop Fatal", isTerminating: true);
                logger.Error(ex, "Unhandled exception in Main method");
                SplashForm.CloseSplashForm();
                MessageBox.Show("처리되지 않은 오류가 발생했습니다", "심각한 오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 뮤텍스 정리
                if (createdNew && singleInstanceMutex != null)
                {
                    try
                    {
                        logger.Info("Releasing single instance mutex");
                        // ReleaseMutex must run on the owning thread; this finally runs on the
                        // same thread that created the mutex with initial ownership.
                        singleInstanceMutex.ReleaseMutex();
                        singleInstanceMutex.Dispose();
                    }
                    catch (Exception releaseEx)
                    {
                        logger.Error(releaseEx, "Error releasing mutex");
                    }
                }
                else if (!createdNew && singleInstanceMutex != null)
                {
                    // A handle that never owned the mutex is only disposed, since releasing a
                    // mutex that is not owned throws.
                    try
                    {
                        singleInstanceMutex.Dispose();
                    }
                    catch (Exception disposeEx)
                    {
                        logger.Error(disposeEx, "Error disposing mutex");
                    }
                }

                // Runs on every exit path, including the early returns, so the splash is closed
                // and NLog is flushed before the process ends.
                SplashForm.CloseSplashForm();
                LogManager.Shutdown();
            }
        }

        /// <summary>
        /// Registers the program's services; RunApplication builds its container with it (and the tests too).
        /// </summary>
        public static IContainer BuildContainer()
        {
            // Lifetimes matter here. InstancePerLifetimeScope types are shared inside the single
            // scope that RunApplication opens, SingleInstance types live as long as the container,
            // InstancePerDependency types are new on each resolve, and MainForm, registered with
            // no lifetime, gets Autofac's per-dependency default.
            logger.Info("Building dependency injection container");
            var builder = new ContainerBuilder();

            logger.Info("Registering AppDBContext");
            // OnActivated runs InitDatabase once for each new instance, which means once per
            // lifetime scope, right after construction.
            builder.RegisterType<AppDBContext>().AsSelf().OnActivated(e =>
            {
                logger.Info("Initializing application database");
                e.Instance.InitDatabase();
            }).InstancePerLifetimeScope();

            logger.Info("Registering DrugInfoDBContext");
            builder.RegisterType<DrugInfoDBContext>().AsSelf().OnActivated(e =>
            {
                logger.Info("Initializing drug info information database");
                e.Instance.InitDatabase();
            }).InstancePerLifetimeScope();

            logger.Info("Registering PersonalDBContext");
            builder.RegisterType<PersonalDBContext>().AsSelf().OnActivated(e =>
            {
                logger.Info("Initializing personal information database");
                string dbPath = PersonalDBContext.PersonalDBFilePath;

                // An existing file that fails validation is deleted so that InitDatabase recreates
                // it empty; a missing file goes straight to InitDatabase.
                if (System.IO.File.Exists(dbPath))
                {
                    if (!Utils.FileHelper.IsValidDatabaseFile(dbPath))
                    {
                        logger.Warn("Personal database is corrupted. Recreating database.");
                        System.IO.File.Delete(dbPath);
                    }
                }

                e.Instance.InitDatabase();
            }).InstancePerLifetimeScope();

            logger.Info("Registering repositories and services");
            // Shared within the scope, so services resolved in the same scope work against the
            // same repository instance.
            builder.RegisterType<DrugInfoSynchronizeRepository>().As<IDrugInfoSynchronizeRepository>()
                .InstancePerLifetimeScope();

            logger.Info("Registering PushPushLocalDBContext");
            builder.RegisterType<AgentModel.Model.PushPush.PushPushLocalDBContext>().AsSelf().OnActivated(e =>
            {
                logger.Info("Initializing pushpush local database");
                e.Instance.InitDatabase();
            }).InstancePerLifetimeScope();

            builder.RegisterType<PersonalSynchronizeRepository>().As<IPersonalSynchronizeRepository>()
                .InstancePerLifetimeScope();

            // The recall identity-asset blob store (file + SQLite-index, user-data local bootstrap)
            // and its delta-change log (device_change_logs outbox). Registered as local repositories
            // (NOT AgentModel services — distinct from admin-ui's recall_index, not a clone of
            // V2RecallIndexService). The blobstore's pill-axes-version source is the existing
            // IRalviTraApiClient, injected as IRalviTraApiReader for the on-demand bootstrap.
            builder.RegisterType<CachedPillImageBlobRepository>().As<ICachedPillImageBlobRepository>()
                .InstancePerLifetimeScope();
            // Like the other repositories here, one instance per lifetime scope.
            builder.RegisterType<PersonalDeltaChangeLogRepository>().As<IPersonalDeltaChangeLogRepository>()
                .InstancePerLifetimeScope();
            builder.RegisterType<PrintRequestSyncLogRepository>().As<IPrintRequestSyncLogRepository>()
                .InstancePerLifetimeScope();
            builder.RegisterType<LocalCertificateRepository>().As<ILocalCertificateRepository>()
                .InstancePerLifetimeScope();
            builder.RegisterType<DataConsentRepository>().As<IDataConsentRepository>()
                .InstancePerLifetimeScope();

            // 로깅 서비스 등록
            builder.RegisterGeneric(typeof(Logger<>))
                .As(typeof(ILogger<>))
                .InstancePerLifetimeScope();

            // HIRA API 클라이언트 등록 (just-in-time 약가 조회용)
            // 생성자가 ILogger<HiraApiClient>를 요구하므로 컨테이너 해석으로 주입하고, 타임아웃만 기존 값 유지
            builder.Register(c => new HiraApiClient(c.Resolve<ILogger<HiraApiClient>>(), 120) { BaseUrl = Properties.Settings.Default.HiraBaseUrl })
                .AsSelf()
                .InstancePerLifetimeScope();

            // info.hira.or.kr TLS certificate issuer verifier for HIRA session setup
            builder.RegisterType<HiraClient.HiraCertificateVerifier>()
                .As<HiraClient.IHiraCertificateVerifier>()
                .InstancePerLifetimeScope();

            // ----- Claims collection (HIRA purchase-details pull) -----
            builder.RegisterType<PushCollect.LocalCertificateService>().AsSelf()
                .InstancePerLifetimeScope();
            // The collection services are lifetime-scoped, so services resolved together in one
            // scope share one ClaimStore and one session opener.
            builder.RegisterType<PushCollect.HiraSessionOpener>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<PushCollect.ClaimStore>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<PushCollect.ClaimCollector>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<PushCollect.WarehousingCollector>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<PushCollect.CollectTickRunner>().AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<PushQuery.WarehousingQueryService>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<PushQuery.ExpirationQueryService>().AsSelf()
                .InstancePerLifetimeScope();

            // Local browse views (local-first receiving / disposal). IPC-only,
            // resolved per request inside ExecuteQueryEndpointInternalAsync — mirrors the
            // WarehousingQueryService registration above.
            builder.RegisterType<PushQuery.ClaimQueryService>().AsSelf()
                .InstancePerLifetimeScope();
            // Live (re-derived) disposal — the success claims.
            builder.RegisterType<PushQuery.ClaimLiveService>().AsSelf()
                .InstancePerLifetimeScope();

            // Reference data (development/reference/type-tree-spec.md):
            // PC-local SQLite cache populated on demand; a successful pull
            // overwrites that device's rows only. Token + host are read through
            // lambdas so the source tracks the user's current login session —
            // never captured once at startup.
            builder.Register<PushQuery.Reference.IReferenceDataSource>(c =>
            {
                // This factory runs once because of SingleInstance. The settings provider it
                // captures is itself a singleton, so holding it here does not keep a shorter-lived
                // scope alive.
                var settings = c.Resolve<IUserSettingProvider>();

                return new PushQuery.Reference.HttpReferenceDataSource(
                    endpoint: () => new PushQuery.Reference.ApiEndpoint
                    {
                        ApiHost = settings.GetApiHost(),
                        AccessToken = settings.GetAccessToken(),
                    },
                    httpClient: () => ReferenceHttpClient);
            }).As<PushQuery.Reference.IReferenceDataSource>().SingleInstance();

            // Drug policy reference (약가기준) + recall flags.
            builder.RegisterType<PushQuery.DrugPriceQueryService>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<PushQuery.RecallQueryService>().AsSelf()
                .InstancePerLifetimeScope();

            // Process-status freshness context for the claims-list banner (warehousing-spec.md:
            // "the last successful snapshot time ... kept in the local process metadata").
            builder.RegisterType<PushQuery.ProcessStatusService>().AsSelf()
                .InstancePerLifetimeScope();

            // Manual collection "now" (warehousing-spec.md manual-collection-button):
            // claim window by 처방·조제일자 + 입고 date window, fanned out per-entity concurrency 1.
            builder.RegisterType<PushQuery.ManualCollectService>().AsSelf()
                .InstancePerLifetimeScope();

            // Collection controls: effective schedule state for the settings screen.
            builder.RegisterType<PushQuery.CollectScheduleQueryService>().AsSelf()
                .InstancePerLifetimeScope();

            // Sync uploader: POSTs /sync/upload with the caller's bearer token.
            builder.Register<PushSync.ISyncUploader>(c =>
            {
                // Same pattern as the reference-data source: one uploader for the container, with
                // host and token read again through the endpoint lambda on each call, and the
                // shared 30-second HttpClient.
                var settings = c.Resolve<IUserSettingProvider>();

                return new PushSync.HttpSyncUploader(
                    endpoint: () => new PushSync.SyncEndpoint
                    {
                        ApiHost = settings.GetApiHost(),
                        AccessToken = settings.GetAccessToken(),
                    },
                    clientFactory: () => ReferenceHttpClient);
            }).As<PushSync.ISyncUploader>().SingleInstance();

            // A new worker per lifetime scope, while the uploader it may receive stays the single
            // container-wide instance.
            builder.RegisterType<PushSync.SyncWorker>().AsSelf()
                .InstancePerLifetimeScope();

            // Must stay a singleton: the SingleInstance factories above and the singleton
            // RxEventHandler hold it for the whole life of the container.
            builder.RegisterType<UserSettingProvider>().As<IUserSettingProvider>()
                .SingleInstance();
            builder.RegisterType<BeltaDex.Scheduler.CachedPillImageBlobWriteQueue>()
                .As<BeltaDex.Scheduler.Interfaces.ICachedPillImageBlobWriteQueue>()
                .SingleInstance();

            // 새로운 서비스들을 먼저 등록
            logger.Info("Registering MedicationService and dependencies");
            // One factory for the container; the open-generic Logger<T> registrations above create
            // their loggers through it.
            builder.RegisterType<Microsoft.Extensions.Logging.LoggerFactory>()
                .As<Microsoft.Extensions.Logging.ILoggerFactory>()
                .SingleInstance();

            builder.RegisterType<AgentModel.MedicationGuide.RaltavelPrescriptionsMapper>()
                .As<AgentModel.Interfaces.IRaltavelPrescriptionsMapper>()
                .InstancePerLifetimeScope();

            // MedicationService 먼저 등록 (IDrugInfoSynchronizeRepository, IPersonalSynchronizeRepository, IRaltavelPrescriptionsMapper 의존)
            builder.RegisterType<MedicationService>().AsSelf().InstancePerLifetimeScope();

            // A singleton keeps one debounce pipeline and its captured context for the whole run.
            // Autofac gives a singleton the root ILifetimeScope, so the handler resolves
            // SettingsManager from the container root, not from the scope opened in
            // RunApplication.
            builder.RegisterType<RxEventHandler>().As<IRxEventHandler>().SingleInstance();

            logger.Info("Configuring API client with settings from application configuration");
            // The settings are read when this singleton is first resolved, not at registration,
            // and later changes to them during the run are not picked up.
            builder.Register(c => new ApiConfiguration
            {
                BaseUrl = Properties.Settings.Default.APIHost,
                TimeoutMs = Properties.Settings.Default.APITimeoutMs,
                IgnoreSslErrors = Properties.Settings.Default.APIIgnoreSslErrors,
                AuthSigninEndpoint = Properties.Settings.Default.APIAuthSigninEndpoint,
                AuthMigrationSigninEndpoint = Properties.Settings.Default.APIAuthMigrationSigninEndpoint,
                LicenseIssueEndpoint = Properties.Settings.Default.APILicenseIssueEndpoint,
                LicenseRefreshEndpoint = Properties.Settings.Default.APILicenseRefreshEndpoint,
                UpdateDbDrugEndpoint = Properties.Settings.Default.APIUpdateDbDrugEndpoint,
                QueryUserInfoEndpoint = Properties.Settings.Default.APIQueryUserInfoEndpoint,
                DashboardEndpoint = Properties.Settings.Default.APIDashboardEndpoint,
                QueryUserLogoImageEndpoint = Properties.Settings.Default.APIQueryUserLogoImageEndpoint,
                QueryUserStampImageEndpoint = Properties.Settings.Default.APIQueryUserStampImageEndpoint,
                AuthRalvitraTokensEndpoint = Properties.Settings.Default.APIAuthRalvitraTokensEndpoint,
                AuthRefreshEndpoint = Properties.Settings.Default.APIAuthRefreshEndpoint,
                NetworkCheckIP = Properties.Settings.Default.NetworkCheckIP,
                CheckPersonalDbEndpoint = Properties.Settings.Default.APICheckPersonalDbEndpoint,
                DownloadPersonalDbEndpoint = Properties.Settings.Default.APIDownloadPersonalDbEndpoint,
                DrugInfoBlobImageEndpoint = Properties.Settings.Default.APIDrugInfoBlobImageEndpoint, // 에이전트가 호출하는 url은 서버DB에 저장된 각 약품의 개별 이미지 url(WEB으로 바로 접근가능한 EX. https://xxx.blob.core.windows.net/product_info/40/upload/img_file/20181130_093418_6383.jpg)이 아닌 API서버경로를 호출하여 이미지 목록을 가져와야함,
                HealthCheckEndpoint = Properties.Settings.Default.APIHealthCheckEndpoint,
                SettingsSyncStatusEndpoint = Properties.Settings.Default.APISettingsSyncStatusEndpoint,
                UpdateSyncStatusEndpoint = Properties.Settings.Default.APIUpdateSyncStatusEndpoint,
                PullPrintOptionsEndpoint = Properties.Settings.Default.APIPullPrintOptionsEndpoint,
                DeviceRegistrationEndpoint = Properties.Settings.Default.APIDeviceRegistrationEndpoint,
                UpdateDeviceReleaseVersionEndpoint = Properties.Settings.Default.APIUpdateDeviceReleaseVersionEndpoint,
                DrugDbDeltaChangesEndpoint = Properties.Settings.Default.APIDrugDbDeltaChangesEndpoint,
                DrugInfoBlobImageByEdiCodeEndpoint = Properties.Settings.Default.APIDrugInfoBlobImageByEdiCodeEndpoint,
                PrintLogEndpoint = Properties.Settings.Default.APIPrintLogEndpoint,
                PrintLogBatchEndpoint = Properties.Settings.Default.APIPrintLogBatchEndpoint,
            }).SingleInstance();

            // NLog 인스턴스 등록
            builder.Register(c => LogManager.GetCurrentClassLogger())
                .As<NLog.ILogger>()
                .InstancePerLifetimeScope();

            logger.Info("Registering API client");
            builder.RegisterType<ApiExecutor>()
                .As<APIClient.Interfaces.IApiExecutor>()
                .SingleInstance();

            // Singleton, and it depends on the singleton executor and configuration, so all
            // callers share one client.
            builder.RegisterType<RalviTraApiClient>()
                .As<APIClient.Interfaces.IRalviTraApiClient>()
                .SingleInstance();

            logger.Info("Registering license service");

            // A new TokenService on every resolve, so no token state is shared between consumers
            // through the container.
            builder.RegisterType<TokenService>()
                .As<BeltaDex.Security.Interfaces.ITokenService>()
                .InstancePerDependency();

            logger.Info("Registering MainWebViewUserControl");
            builder.RegisterType<MainWebViewUserControl>().AsSelf().InstancePerLifetimeScope();

            logger.Info("Registering HiddenWebViewRenderer");
            // One hidden renderer for the container, shared by everything that resolves it.
            builder.RegisterType<HiddenWebViewRenderer>().AsSelf().SingleInstance();

            logger.Info("Registering SignalR client service");
            builder.RegisterType<SignalRConnectionFactory>().As<ISignalRConnectionFactory>().SingleInstance();
            // The SignalR service and its connection factory are singletons, so the whole process
            // shares one client.
            builder.RegisterType<SignalRClientService>().AsSelf().SingleInstance();

            logger.Info("Registering Print log sync scheduler");
            // Per dependency: each consumer gets its own scheduler instance, unlike the local
            // collect and sync schedulers below, which are singletons.
            builder.RegisterType<PrintLogSyncScheduler>().As<IPrintLogSyncScheduler>().InstancePerDependency();

            logger.Info("Registering local collect scheduler");
            builder.RegisterType<LocalCollectScheduler>().As<ILocalCollectScheduler>().SingleInstance();

            logger.Info("Registering local sync scheduler");
            builder.RegisterType<LocalSyncScheduler>().As<ILocalSyncScheduler>().SingleInstance();

            logger.Info("Registering DatabaseSyncHelper");
            builder.RegisterType<BeltaDex.Helpers.DatabaseSyncHelper>()
                .AsSelf().SingleInstance();

            logger.Info("Registering main application form");
            // Resolved once in RunApplication, inside the scope it opens, so its lifetime-scoped
            // dependencies come from that scope.
            builder.RegisterType<MainForm>().AsSelf();

            logger.Info("Building dependency container");
            // Autofac does not check the registrations at build time, so a missing dependency
            // fails only when something is resolved.
            return builder.Build();
        }

        /// <summary>
        /// 애플리케이션 설정 업그레이드 처리
        /// </summary>
        private static void UpgradeApplicationSettings()
        {
            try
            {
                logger.Info("Checking if settings upgrade is needed");
                // CheckAppUpdatesAsync sets this flag before an update restarts the app. When it
                // is true, values from the previous version's user.config are copied into the
                // current one, the flag is cleared and saved so this runs once, and other version
                // folders are pruned.
                if (Properties.Settings.Default.UpgradeRequired)
                {
                    logger.Info("Settings upgrade required - upgrading from previous version");
                    // Defensive: never let an unreadable stored config block startup.
                    BeltaDex.Helpers.ConfigRecoveryService.PreUpgradeSanitize();

                    // Upgrade must come after the sanitize step, since it reads the previous
                    // version's stored settings.
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.UpgradeRequired = false;
                    lock (_settingsLock)
                    {
                        UserConfigMigrationHelper.SafeSaveSettings();
                    }
                    // Runs after the save, so the upgraded values are written to the current
                    // version's folder before the other folders are deleted.
                    RemoveOldUserConfigs();
                    logger.Info("Settings upgraded successfully");
                }
                else
                {
                    logger.Info("No settings upgrade needed");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error upgrading application settings");
            }
        }

        /// <summary>
        /// 애플리케이션 업데이트 확인 및 처리
        /// </summary>
        private static async Task CheckAppUpdatesAsync()
        {
            // The permit is held for the whole check, including the download and the UI prompt,
            // and the finally releases it on every path, including the early returns.
            await _updateLock.WaitAsync();
            try
            {
                logger.Info("Checking for pending updates and new versions");

                // The update source is fixed in code, and a new manager is created on each check.
                var updateManager = new UpdateManager(
                    "https://agent-update.example/acceptance-releases/");

                // Runs that Velopack does not see as installed skip updating entirely.
                if (!updateManager.IsInstalled)
                {
                    logger.Info("Application is not installed - skipping update check");
                    return;
                }

                // An update downloaded earlier and still waiting is applied at once.
                // UpgradeRequired is saved first so the restarted version migrates its settings;
                // then the shutdown flag is set and, after a one-second pause, the app exits into
                // the updater.
                if (updateManager.UpdatePendingRestart != null)
                {
                    Properties.Settings.Default.UpgradeRequired = true;

                    lock (_settingsLock)
                    {
                        UserConfigMigrationHelper.SafeSaveSettings();
                    }

                    logger.Info("Pending update found - applying updates");

                    AppState.IsShuttingDown = true;
                    await Task.Delay(1000);
                    updateManager.ApplyUpdatesAndRestart(updateManager.UpdatePendingRestart);
                    return;
                }

                logger.Info("Checking for new updates");
                var newUpdate = await updateManager.CheckForUpdatesAsync();

                // A null result means nothing newer is offered, and no download starts.
                if (newUpdate == null)
                {
                    logger.Info("No updates available. Running latest version.");
                    return;
                }

                // The version can be null when the target release is missing; the log line then
                // shows an empty value.
                var newVersion = newUpdate.TargetFullRelease?.Version;
                logger.Info($"New version found: {newVersion}");

                try
                {
                    logger.Info("Downloading updates silently...");
                    await updateManager.DownloadUpdatesAsync(newUpdate);
                    logger.Info("Update downloaded successfully - waiting for restart");

                    // Only an open main form can host the prompt. If none is open yet, for example
                    // while startup still blocks on Chromium, the downloaded update waits and is
                    // applied by the pending-restart branch on the next launch.
                    var mainForm = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (mainForm == null)
                    {
                        return;
                    }

                    logger.Info("Update ready - pending restart");

                    // Invoke runs this on the UI thread and blocks this pool thread until the user
                    // closes the message box, while the update lock stays held.
                    mainForm.Invoke(new MethodInvoker(() =>
                    {
                        MessageBox.Show(
                            Properties.Resources.UpdateReadyMessage,
                            Properties.Resources.UpdateReady,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);

                        // Checked again after the prompt; if nothing is pending any more, the app
                        // simply keeps running.
                        if (updateManager.UpdatePendingRestart != null)
                        {
                            logger.Info("User acknowledged update - applying and restarting");
                            AppState.IsShuttingDown = true;
                            // Blocks the UI thread for one second before exiting into the updater.
                            Task.Delay(1000).Wait();
                            updateManager.ApplyUpdatesAndRestart(updateManager.UpdatePendingRestart);
                        }
                    }));
                }
                catch (Exception downloadEx)
                {
                    logger.Error(downloadEx, "Error downloading updates");
                }
            }
            catch (System.IO.FileNotFoundException fnfEx)
                when (fnfEx.Message.IndexOf(".nupkg", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Velopack RD-003 (latest-full per-release nupkg missing) or any other required local package absent.
                // Treat as transient — next CheckAppUpdate cycle will retry. Benign, do NOT rethrow / surface to UI.
                logger.Warn(fnfEx,
                    "[Velopack] Required local package is missing. Update will be retried later.");
            }
            catch (Exception ex)
            {
                // URLs in the message are masked before it is logged, but the exception object is
                // still passed to the logger.
                var maskedMessage = MaskHelper.MaskUrlsInMessage(ex.Message);
                logger.Error(ex, maskedMessage);
            }
            finally
            {
                _updateLock.Release();
            }
        }

        /// <summary>
        /// 로그아웃 후 재시작인지 확인하고 플래그 파일 삭제
        /// </summary>
        public static bool IsRestartAfterLogout()
        {
            // The flag file sits in the user's temp folder under a fixed name and is consumed here
            // so it affects one startup. If the delete fails, the error is logged and true is
            // still returned, so the next startup also skips the splash.
            string flagPath = Path.Combine(Path.GetTempPath(), RESTART_FLAG_FILE);
            bool isRestartAfterLogout = File.Exists(flagPath);

            if (isRestartAfterLogout)
            {
                try
                {
                    File.Delete(flagPath);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to delete restart flag file");
                }
            }

            return isRestartAfterLogout;
        }

        /// <summary>
        /// Two paths. Without a local install of the pinned revision, it downloads Chromium (or
        /// restores it from a cached zip offline), then ensures and warms Puppeteer. With an
        /// install, it checks for missing files and, if any, kills Chromium, closes Puppeteer,
        /// deletes the folder and downloads again before ensuring and warming. Each failure is
        /// logged and the method returns normally, so startup continues. The logger parameter hides
        /// the class logger.
        /// </summary>
        public static async Task CheckAndDownloadChromiumAvailable(APIClient.Interfaces.IRalviTraApiClient apiClient, NLog.ILogger logger)
        {
            var chromiumPath = BeltaDex.Helpers.FileUtils.GetChromiumPath();
            var browserFetcher = new Helpers.BrowserFetcherCustom(new PuppeteerSharp.BrowserFetcherOptions
            {
                Path = chromiumPath
            });

            // One pinned revision string, used for the local check and for both downloads.
            var revision = "884014";
            var revisionInfo = browserFetcher.RevisionInfo(revision);
            string cachedZip = BrowserFetcherCustom.GetCachedChromiumArchive();
            // A cached archive counts only when its path is non-empty and the file exists; it is
            // what lets both branches go ahead without internet.
            bool hasCache = !string.IsNullOrEmpty(cachedZip) && System.IO.File.Exists(cachedZip);

            if (!revisionInfo.Local)
            {
                logger.Info($"Chromium not found locally at: {chromiumPath}. Starting download...");
                try
                {
                    bool isInternetAvailable = await InternetConnectionHelper.CheckInternetAvailability(apiClient);

                    // No internet and no cache: a toast says that first-time print setup needs a
                    // connection, and startup goes on without Chromium.
                    if (!isInternetAvailable && !hasCache)
                    {
                        ToastNotificationManager.ShowError("인쇄 서비스를 처음 설정하려면 인터넷 연결이 필요합니다.", 3000);
                        logger.Warn("No internet and no cached Chromium available.");
                        return;
                    }

                    if (!isInternetAvailable && hasCache)
                    {
                        logger.Warn("Chromium not found locally. Using cached zip for offline recovery.");
                    }
                    else
                    {
                        logger.Info($"Chromium not found locally at: {chromiumPath}. Starting download...");
                    }

                    // Three-minute cap: a timeout shows up as OperationCanceledException and ends
                    // this attempt without retrying.
                    var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));

                    try
                    {
                        logger.Info("Preparing Chromium...");
                        await browserFetcher.DownloadAsync(revision, cts.Token);
                        logger.Info($"Chromium download completed.");
                    }
                    catch (ObjectDisposedException ode)
                    {
                        logger.Error(ode, "Chromium download failed with ObjectDisposedException");
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        logger.Error("Chromium download timed out (3 minutes).");
                        return;
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, "Failed to download Chromium");
                        return;
                    }
                    finally
                    {
                        cts.Cancel();
                    }

                    logger.Info($"Chromium downloaded successfully to: {chromiumPath}");

                    // Create an independent browser instance after downloading Chromium.
                    await BeltaDex.Helpers.PuppeteerHost.EnsureChromiumAvailableAsync(needCheckMissingChromiumFiles: true, apiClient, logger);

                    // Warm-up gets the internet flag read before the download. A false result only
                    // logs a warning, and a retry is left to the next print or browser start.
                    bool warmed = await BeltaDex.Helpers.PuppeteerHost.WarmUpAsync(isInternetAvailable, logger);
                    if (warmed)
                    {
                        logger.Info("Chromium already available. Puppeteer warmed up at startup."); return;
                    }
                    else
                    {
                        logger.Warn(
                            "Puppeteer warm-up failed at startup. It will retry during the next print or browser initialization.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to download Chromium");
                }

                return;
            }

            // Validate the existing Chromium installation
            try
            {
                // The internet check runs even when no file is missing, because warm-up below
                // needs the flag.
                bool isInternetAvailable = await InternetConnectionHelper.CheckInternetAvailability(apiClient);

                // Looks for missing files in the folder that holds the revision's executable.
                List<string> missingFiles =
                    Helpers.PuppeteerHost.CheckMissingChromiumFiles(Path.GetDirectoryName(revisionInfo.ExecutablePath));

                if (missingFiles.Count > 0)
                {
                    logger.Warn("Missing files detected: {MissingFiles}",
                        string.Join(", ", missingFiles));

                    // With files missing and neither internet nor cache, repair is abandoned and
                    // the existing install is not warmed.
                    if (!isInternetAvailable && !hasCache)
                    {
                        logger.Warn("No internet and no cached Chromium → cannot repair.");
                        return;
                    }
                    else if (!isInternetAvailable && hasCache)
                    {
                        logger.Warn("Repairing Chromium using cached zip (offline mode).");
                    }

                    // Reset Puppeteer references before deleting the Chromium directory
                    // Otherwise, File in use Error occurs
                    try
                    {
                        // Processes are killed before Puppeteer is closed, so no Chromium process
                        // keeps files open. If the directory still cannot be deleted after five
                        // attempts, the repair is abandoned.
                        BeltaDex.Helpers.PuppeteerHost.KillChromiumProcesses(logger);

                        await BeltaDex.Helpers.PuppeteerHost.CloseAsyncSafe();

                        // Puppeteer 해제가 비동기로 완료되므로 파일 잠금 해제를 폴링으로 확인하며 재시도한다.
                        if (!await BeltaDex.Helpers.PuppeteerHost.TryDeleteChromiumDirectoryAsync(
                                chromiumPath, logger, maxAttempts: 5))
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "[Chromium Check] Failed to repair Chromium.");
                        return;
                    }

                    logger.Info("[Chromium Check] Re-downloading Chromium due to missing files...");

                    // Same three-minute cap as the first install, but failures here are logged as
                    // warnings and warm-up is skipped.
                    var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));

                    try
                    {
                        logger.Info("Downloading Chromium...");
                        await browserFetcher.DownloadAsync(revision, cts.Token);
                        logger.Info($"Chromium download completed.");
                    }
                    catch (OperationCanceledException)
                    {
                        logger.Warn("Chromium download timed out (3 minutes).");
                        return;
                    }
                    catch (Exception exception)
                    {
                        logger.Warn(exception, "Failed to download Chromium on startup app, the download will be retried later.");
                        return;
                    }
                    finally
                    {
                        cts.Cancel();
                    }

                    logger.Info("[Chromium Check] Chromium repaired successfully.");
                }

                // Reached when no files were missing and after a successful repair; the
                // missing-file check is skipped because it has just been done.
                await BeltaDex.Helpers.PuppeteerHost.EnsureChromiumAvailableAsync(needCheckMissingChromiumFiles: false, apiClient, logger);
                bool warmedUp = await BeltaDex.Helpers.PuppeteerHost.WarmUpAsync(isInternetAvailable, logger);
                if (warmedUp)
                {
                    logger.Info("Chromium already available. Puppeteer warmed up at startup."); return;
                }
                else
                {
                    logger.Warn(
                        "Puppeteer warm-up failed at startup. It will retry during the next print or browser initialization.");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to check and download Chromium at startup");
            }
        }

        /// <summary>
        /// Keeps only the current version folder and the one FindPreviousVersion picks; every other
        /// subfolder, including names that are not versions, is deleted recursively. For example,
        /// with folders 1.2.0, 1.3.0, 1.4.0 and backup, running 1.4.0 with previous 1.3.0 deletes
        /// 1.2.0 and backup. A folder that fails to delete is logged, and the loop goes on.
        /// </summary>
        public static void RemoveOldUserConfigs()
        {
            logger.Info("[CONFIG] Start removing outdated user config folders");

            try
            {
                var root = UserConfigMigrationHelper.GetUserConfigRootPath();
                // No version folders there (Mono keeps user.config elsewhere): nothing to clean.
                if (!System.IO.Directory.Exists(root))
                    return;
                var currentVersion = UserConfigMigrationHelper.GetCurrentAppVersion();

                var versions = UserConfigMigrationHelper.GetVersionFolders(root);

                var previousVersion =
                    UserConfigMigrationHelper.FindPreviousVersion(versions, currentVersion);

                logger.Info($"[CONFIG] Keeping current version: {currentVersion}");

                if (previousVersion != null)
                    logger.Info($"[CONFIG] Keeping previous version: {previousVersion}");

                var allDirs = System.IO.Directory.GetDirectories(root);

                foreach (var dir in allDirs)
                {
                    var name = System.IO.Path.GetFileName(dir);

                    // previousVersion may be null; null never equals a parsed version, so in that
                    // case only the current version's folder is kept.
                    if (Version.TryParse(name, out var version) &&
                        (version == currentVersion || version == previousVersion))
                        continue;

                    try
                    {
                        System.IO.Directory.Delete(dir, true);
                        logger.Info("[CONFIG] Deleted old config folder: " + name);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "[CONFIG] Failed to delete folder: " + name);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "[CONFIG] Failed to clean up user config folders");
            }
        }

        /// <summary>
        /// PrintOptionType(JSON 문자열)에 들어 있던 하단 인쇄 옵션(용지 크기, 조제약 투약강조 종류/수량)을
        /// 개별 설정으로 이관하고 PrintOptionType 에서는 제거합니다.
        /// <para>
        /// 설치 플래그가 이미 이관 이후 상태이면 건너뛰고, 그 외에는 처리 후 이관 완료 플래그를 기록합니다.
        /// </para>
        /// </summary>
        public static void RemoveBottomPrintOptionsKeys()
        {
            try
            {
                logger.Info($"[RemoveBottomPrintOptionsKeys] Start migrating Bottom Print Options");

                // 플래그 확인
                var flag = AppInstallHelper.GetFlagState();
                // Any of these four states means this migration is done; any other state,
                // including no flag at all, runs it.
                if (flag == "migrated" ||
                    flag == "completed" ||
                    flag == "needToPullPrintOptions" ||
                    flag == "needToMigrationSignIn")
                {
                    logger.Info($"[RemoveBottomPrintOptionsKeys] Migration already completed. Skip");
                    return;
                }

                // PrintOptionType 제거
                var statusJson = Properties.Settings.Default.PrintOptionType;
                // A JSON null or empty text gives a null status, which ends the method before the
                // flag is written, so the migration is tried again on the next start.
                var status = JsonConvert.DeserializeObject<AgentModel.Model.WebView2Message.vo.LegacyPrintOptionType>(statusJson);

                if (status is null)
                {
                    logger.Info($"[RemoveBottomPrintOptionsKeys] PrintOptionType is null. Skip migration");
                    return;
                }

                var changed = false;
                var needsLegacyCleanup = false;

                // 용지 크기
                if (!string.IsNullOrWhiteSpace(status.SizeOption))
                {
                    Properties.Settings.Default.SizeOption = status.SizeOption;
                    changed = true;
                }

                string legacyMedicineType = null;
                string legacyQuantity = null;

                // 하단(조제약 투약강조) Print Options 는 PrintOptionType(JSON 문자열) 안의
                // MedicineTypeOption / QuantityLimit 키에서 관리했습니다.
                //
                // 단, 과거 버전에서는 Settings.Designer.cs에 "MedicineTypeOption" / "QuantityLimit"
                // 강 타입 설정이 별도로 존재했으며, 사용자 로컬 user.config 파일에 남아있던
                // 값으로 PrintOptionType이 동기화되어 있었다. 해당 강 타입 설정은 Designer 에서
                // 제거됐으므로 레거시 user.config 에서 직접 읽어 와 마이그레이션 소스로 사용한다.
                if (string.IsNullOrWhiteSpace(status.MedicineTypeOption) || !status.QuantityLimit.HasValue)
                {
                    try
                    {
                        // The legacy file is read only when the stored JSON lacks a type or a
                        // quantity, and its values fill only the missing ones.
                        var localConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                        (legacyMedicineType, legacyQuantity) = UserConfigMigrationHelper.ReadLegacyMedicineTypeAndQuantity(localConfig.FilePath);
                    }
                    catch (Exception configEx)
                    {
                        logger.Fatal(configEx, $"[RemoveBottomPrintOptionsKeys] Failed to load legacy user.config");
                    }
                }

                // The stored value wins over the legacy one; for example a stored type plus a
                // legacy type keeps the stored one and needs no legacy cleanup.
                var medicineType = !string.IsNullOrWhiteSpace(status.MedicineTypeOption)
                    ? status.MedicineTypeOption
                    : legacyMedicineType;

                if (!string.IsNullOrWhiteSpace(medicineType))
                {
                    // Only the four known labels set a checkbox, and the kinds-count label has two
                    // spellings. An unknown label sets nothing but still counts as a change.
                    switch (medicineType)
                    {
                        case "전체 조제약":
                            Properties.Settings.Default.TotalCountOfMedicineChecked = true;
                            break;

                        case "전체 투약일":
                            Properties.Settings.Default.TotalDosingDateChecked = true;
                            break;

                        case "약품 종류수":
                        case "약품 종류 수":
                            Properties.Settings.Default.NumberOfMedicineKindsChecked = true;
                            break;

                        case "가루•시럽약 갯수":
                            Properties.Settings.Default.TotalCountOfPowderAndSyrupsChecked = true;
                            break;
                    }

                    // The type came from the legacy file, so that file has to be cleaned
                    // afterwards.
                    if (string.IsNullOrWhiteSpace(status.MedicineTypeOption))
                    {
                        needsLegacyCleanup = true;
                    }

                    changed = true;
                }

                var qty = status.QuantityLimit;
                // For example, no stored limit and a legacy "5" gives 5. A non-numeric legacy
                // value leaves no limit, so the quantity step is skipped.
                if (qty is null && !string.IsNullOrEmpty(legacyQuantity) && int.TryParse(legacyQuantity, out int parsedQty))
                {
                    qty = parsedQty;
                }

                if (qty.HasValue)
                {
                    // -1 means unlimited and is replaced by the matching default quantity. For
                    // example, the total-dosing-days type with -1 stores
                    // TotalDosingDateDefaultQuantity, and with 7 stores 7. When medicineType is
                    // null, no case matches and only the change flag is set.
                    bool isUnlimited = qty.GetValueOrDefault() == -1;

                    switch (medicineType)
                    {
                        case "전체 조제약":
                            Properties.Settings.Default.TotalCountOfMedicineQuantityLimit =
                                isUnlimited ? Properties.Settings.Default.TotalCountOfMedicineDefaultQuantity : qty.Value;
                            break;

                        case "전체 투약일":
                            Properties.Settings.Default.TotalDosingDateQuantityLimit =
                                isUnlimited ? Properties.Settings.Default.TotalDosingDateDefaultQuantity : qty.Value;
                            break;

                        case "약품 종류수":
                        case "약품 종류 수":
                            Properties.Settings.Default.NumberOfMedicineKindsQuantityLimit =
                                isUnlimited ? Properties.Settings.Default.NumberOfMedicineKindsDefaultQuantity : qty.Value;
                            break;

                        case "가루•시럽약 갯수":
                            Properties.Settings.Default.TotalCountOfPowderAndSyrupsQuantityLimit =
                                isUnlimited ? Properties.Settings.Default.TotalCountOfPowderAndSyrupsDefaultQuantity : qty.Value;
                            break;
                    }

                    if (status.QuantityLimit is null)
                    {
                        needsLegacyCleanup = true;
                    }

                    changed = true;
                }

                // The moved keys and print-mode flags are nulled and left out when the JSON is
                // written again, so only the other properties of LegacyPrintOptionType that are
                // still set remain in PrintOptionType.
                if (changed)
                {
                    status.SizeOption = null;
                    status.MedicineTypeOption = null;
                    status.QuantityLimit = null;
                    status.ShowPrintAlert = null;
                    status.OneTimePrint = null;
                    status.ContinuousPrint = null;

                    Properties.Settings.Default.PrintOptionType = JsonConvert.SerializeObject(status, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                    });
                }

                if (needsLegacyCleanup)
                {
                    // 레거시 user.config 의 MedicineTypeOption / QuantityLimit 강 타입 설정을 파일에서
                    // 직접 제거하고 (제거하지 않으면 간헐적으로 발생하던 ConfigurationErrorsException 방지),
                    // 제거한 설정이 다시 Settings.Default에 로드되지 않도록 다시 로드한다.
                    try
                    {
                        UserConfigMigrationHelper.SafeSaveSettings();
                        UserConfigMigrationHelper.RemoveLegacyMedicineTypeAndQuantitySettings();
                        // Reload runs after the legacy keys are removed from the file, so
                        // Settings.Default does not hold the old values in memory. Values changed
                        // above are saved before this reload, so they are kept.
                        Properties.Settings.Default.Reload();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"[RemoveBottomPrintOptionsKeys] Failed to remove legacy MedicineTypeOption / QuantityLimit");
                    }
                }

                // A save is made only when something moved or legacy keys were removed.
                if (changed || needsLegacyCleanup)
                {
                    UserConfigMigrationHelper.SafeSaveSettings();
                }
                else
                {
                    logger.Info($"[RemoveBottomPrintOptionsKeys] No migration needed");
                }

                // 설치 플래그는 완료 상태일 때 덮어쓰지 않습니다.
                if (flag != "completed" &&
                    flag != "needToPullPrintOptions" &&
                    flag != "needToMigrationSignIn")
                {
                    // The three later states are never overwritten; a missing flag, or any other
                    // state that reaches this line, becomes "migrated".
                    AppInstallHelper.WriteFlag("migrated");
                }

                logger.Info($"[RemoveBottomPrintOptionsKeys] Migration completed successfully");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, $"[RemoveBottomPrintOptionsKeys] Unexpected error while migrating Bottom Print Options");
            }
        }

        /// <summary>
        /// 사전 업그레이드(pre-upgrade) 1회성 마이그레이션: 이 빌드의 디스플레이 전용 하단
        /// (조제약 투약강조) 영역은 단일 공유 진료내역서 카드를 재사용할 수 없게 되었으므로,
        /// 저장된 공유 PrintOptionType 의 진료내역서 옵션을 디지털가방 전용 키
        /// (<c>ReceiptOptionKeys.ToDigitalBagKey</c>)로 복제합니다. <c>RemoveBottomPrintOptionsKeys()</c> 와 달리
        /// 하단 설정은 지우지 않고, 기존 디지털가방 값은 덮어쓰지 않는 증분(additive) 방식으로 동작합니다.
        /// </summary>
        public static void SeedDigitalBagReceiptOptions()
        {
            try
            {
                var statusJson = Properties.Settings.Default.PrintOptionType;
                // A blank setting means there is nothing to copy from.
                if (string.IsNullOrWhiteSpace(statusJson))
                {
                    logger.Info($"[SeedDigitalBagReceiptOptions] No stored Print Options. Skip");
                    return;
                }

                // Works on the raw JSON, so keys unknown to any model class are kept, unlike the
                // typed round trip in RemoveBottomPrintOptionsKeys.
                var root = JObject.Parse(statusJson);

                var seeded = 0;
                foreach (var key in ReceiptOptionKeys.SplitKeys)
                {
                    var digitalBagKey = ReceiptOptionKeys.ToDigitalBagKey(key);

                    // Fill only missing or null dedicated keys.
                    if (root[digitalBagKey] != null && root[digitalBagKey].Type != JTokenType.Null)
                    {
                        continue;
                    }

                    // A shared key that is missing or null has nothing to seed and is skipped.
                    var sharedValue = root[key];
                    if (sharedValue == null || sharedValue.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    // A detached copy is stored. For example, a shared true with no digital-bag
                    // entry seeds true, while an existing digital-bag false stays false.
                    root[digitalBagKey] = sharedValue.DeepClone();
                    seeded++;
                }

                // Nothing is saved when no key was seeded, so repeat runs leave the settings
                // untouched.
                if (seeded == 0)
                {
                    logger.Info($"[SeedDigitalBagReceiptOptions] No migration needed");
                    return;
                }

                // Written back compact, without indentation.
                Properties.Settings.Default.PrintOptionType = root.ToString(Formatting.None);
                UserConfigMigrationHelper.SafeSaveSettings();

                logger.Info($"[SeedDigitalBagReceiptOptions] Seeded {seeded} digital-bag receipt options from shared values");
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, $"[SeedDigitalBagReceiptOptions] Unexpected error while seeding digital-bag receipt options");
            }
        }

        /// <summary>
        /// V1/V2 간 설정 마이그레이션 처리
        /// </summary>
        public static void MigrateUserConfigsV1IfNeeded()
        {
            const string logPrefix = "[MigrateUserConfigsV1IfNeeded]";

            try
            {
                var flagState = AppInstallHelper.GetFlagState();
                // The three terminal states skip the migration and only delete a leftover V2
                // installer. Otherwise, a missing V1 export deletes the old folder and marks
                // "completed", an empty export is marked "completed" and deleted, and a readable
                // one is migrated.
                if (flagState == "completed" ||
                    flagState == "needToPullPrintOptions" ||
                    flagState == "needToMigrationSignIn")
                {
                    logger.Info("{LogPrefix} V1 migration already completed. Skip", logPrefix);

                    // V2 업데이트 설치파일 삭제
                    var v2InstallerPath = UserConfigMigrationHelper.GetV2InstallerOfUpdating();

                    if (File.Exists(v2InstallerPath))
                    {
                        try { File.Delete(v2InstallerPath); }
                        catch (Exception delEx) { logger.Warn(delEx, "{LogPrefix} Failed to remove V2 installer at {InstallerPath}", logPrefix, v2InstallerPath); }
                    }

                    return;
                }

                var migrationV1ConfigJsonPath = UserConfigMigrationHelper.GetV1MigrationConfigPath();
                // With no export file there is nothing to migrate, so the old migration folder is
                // removed and the flag is set to "completed" even if that delete fails.
                if (!File.Exists(migrationV1ConfigJsonPath))
                {
                    logger.Info("{LogPrefix} V1 migration config file does not exist", logPrefix);
                    var folderPath = UserConfigMigrationHelper.GetRalviTraFolderPath();

                    if (Directory.Exists(folderPath))
                    {
                        try
                        {
                            Directory.Delete(folderPath, true);
                            logger.Info("{LogPrefix} Deleted old migration folder at {FolderPath}", logPrefix, folderPath);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "{LogPrefix} Failed to delete migration folder at {FolderPath}", logPrefix, folderPath);
                        }
                    }

                    // 마이그레이션 완료 플래그 설정
                    AppInstallHelper.WriteFlag("completed");
                    return;
                }

                var v1Config = File.ReadAllText(migrationV1ConfigJsonPath);
                if (string.IsNullOrWhiteSpace(v1Config))
                {
                    logger.Warn("{LogPrefix} V1 migration config file is empty", logPrefix);

                    // The flag is written before the empty file is deleted, so a failed delete
                    // does not cause a retry.
                    AppInstallHelper.WriteFlag("completed");

                    try
                    {
                        File.Delete(migrationV1ConfigJsonPath);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "{LogPrefix} Failed to delete empty migration config file", logPrefix);
                    }

                    return;
                }

                // The same JSON is read as two shapes. If either fails to bind, the method returns
                // without writing a flag, so the migration runs again on the next launch; invalid
                // JSON throws and has the same effect through the outer catch.
                var v1ConfigToken = JObject.Parse(v1Config);

                var userConfig = v1ConfigToken.ToObject<UserConfig>();
                var v2Config = v1ConfigToken.ToObject<V2MigrationConfig>();

                if (v2Config == null)
                {
                    logger.Warn("{LogPrefix} Failed to deserialize V2MigrationConfig", logPrefix);
                    return;
                }

                if (userConfig == null)
                {
                    logger.Warn("{LogPrefix} Failed to deserialize UserConfig", logPrefix);
                    return;
                }

                // The A5 settings are remapped before the agent settings are migrated from this
                // object.
                UserConfigMigrationHelper.RemapA5Settings(userConfig);
                logger.Info("{LogPrefix} V1 migration config loaded successfully", logPrefix);

                var isAgentMigrated = UserConfigMigrationHelper.MigrationAgentSettings(userConfig);
                var isUserMigrated = UserConfigMigrationHelper.MigrationUserSettings(v2Config);

                // App settings(config.json) save failed: V1 token/profile left in place, next launch retries migration.
                if (!isAgentMigrated || !isUserMigrated)
                {
                    logger.Error("{LogPrefix} Migration failed. Config file will not be deleted.", logPrefix);
                    return;
                }

                try
                {
                    // The export is deleted only after both migrations report success.
                    File.Delete(migrationV1ConfigJsonPath);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "{LogPrefix} Failed to delete migration config file.", logPrefix);
                }

                // V1 파일 MIGRATION_RALVITRA_AGENT_TOKEN_FILE에 복사
                var v1FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenroZo");
                try
                {
                    // Any existing token copy is deleted first, then the V1 token file, if
                    // present, is copied in its place; if the V1 token is absent, the old copy is
                    // still removed.
                    var migration_token_path = Constants.RALVITRA_AGENT_V1_TOKEN;
                    if (File.Exists(migration_token_path))
                    {
                        File.Delete(migration_token_path);
                    }

                    var ralvitra_token_path = Path.Combine(v1FolderPath, "RALVITRA.TOKEN");
                    if (File.Exists(ralvitra_token_path))
                    {
                        File.Copy(ralvitra_token_path, migration_token_path);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "{LogPrefix} Failed to delete migration config file.", logPrefix);
                }

                // 2. 구 버전 제거
                var uninstallerPath = Path.Combine(v1FolderPath, "uninst.exe");

                // The V1 uninstaller is started silently with /S and is not awaited, so this
                // startup continues while it runs.
                if (File.Exists(uninstallerPath))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = uninstallerPath,
                            Arguments = $"/S",
                            UseShellExecute = true
                        });

                        logger.Info("{LogPrefix} Started V1 uninstaller at {UninstallerPath}", logPrefix, uninstallerPath);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "{LogPrefix} Failed to start V1 uninstaller", logPrefix);
                    }
                }
                else
                {
                    logger.Warn("{LogPrefix} V1 uninstaller not found at {UninstallerPath}", logPrefix, uninstallerPath);
                }

                logger.Info("{LogPrefix} V1 migration completed successfully", logPrefix);

                // 플래그 설정(Navi에 마이그레이션 완료시점에 WARNING 메시지를 띄울 목적)
                // 로그인표 존재하지 않으면 로그인 필요 상태로 플래그 설정
                if (string.IsNullOrEmpty(Properties.Settings.Default.AccessToken))
                {
                    AppInstallHelper.WriteFlag("needToMigrationSignIn");
                }
                else
                {
                    AppInstallHelper.WriteFlag("needToPullPrintOptions");
                }

                // Not awaited: the toast appears after three seconds, from a pool thread.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    ToastNotificationManager.ShowInfo("이전 버전에서 설정이 성공적으로 이전되었습니다. 이전 버전 제거 작업이 진행됩니다.", duration: 3000);
                });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "{LogPrefix} Failed to migrate V1 user configs", logPrefix);
            }
        }
    }
}
