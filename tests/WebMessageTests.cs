using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AgentModel.Interfaces;
using AgentModel.Model;
using APIClient.Interfaces;
using Autofac;
using BeltaDex;
using BeltaDex.Helpers;
using BeltaDex.CustomControls;
using BeltaDex.UserControls;
using Microsoft.Win32;
using TabName = BeltaDex.UserControls.MainWebViewUserControl.TabName;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program as RunApplication starts it (container, ServiceResolver, MainForm on its own UI thread), signed in
    /// to the stand-in server; the page in the main window is driven through its own buttons.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public static readonly Assembly Program = typeof(ServiceResolver).Assembly;
        public static readonly ApplicationSettingsBase Settings =
            (ApplicationSettingsBase)Program.GetType("BeltaDex.Properties.Settings").GetProperty("Default", Any).GetValue(null);

        private readonly IContainer _container;
        public readonly ILifetimeScope Scope;
        public MainForm Form;
        public MainWebViewUserControl View;

        public readonly MemoryTarget Log = new MemoryTarget { Layout = "${message}" };

        public MainWindow()
        {
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(NLog.LogLevel.Info).WriteTo(Log));
            Settings["APIHost"] = StandInServerFixture.EnsureStarted();
            Settings["HomePageUrl"] = StandInServerFixture.BaseUrl + "/home";
            File.Delete(AgentModel.Common.Constants.CONFIG_JSON_PATH); // the defaults: the operation server
            _container = (IContainer)Program.GetType("BeltaDex.Program").GetMethod("BuildContainer").Invoke(null, null);
            Scope = _container.BeginLifetimeScope();
            ServiceResolver.Initialize(Scope);
            var shown = new ManualResetEventSlim();
            // as on the program's UI thread: the event handler observes on its synchronization context
            UiThread.Invoke(() => Scope.Resolve<IRxEventHandler>());
            Scope.Resolve<IRalviTraApiClient>().SignInAsync("standin", "standin1234").Wait(); // as LoginForm does
            Form = UiThread.Invoke(() =>
            {
                var form = Scope.Resolve<MainForm>();
                form.Shown += (s, e) => shown.Set();
                form.Show();
                return form;
            });
            Assert.True(shown.Wait(60000));
            View = ServiceResolver.Resolve<MainWebViewUserControl>();
            WaitScript("location.href", "/home"); // the page the main window opens with after sign-in
        }

        public void Switch(TabName tab, string readyText)
        {
            Form.SwitchToTab(tab);
            WaitScript("location.hash.toLowerCase() + document.body.innerText", "#/" + tab.ToString().ToLowerInvariant(), readyText);
        }

        public string Eval(string script) => Eval((WebView2)typeof(MainWebViewUserControl).GetField("mainWebView", Any).GetValue(View), script);

        public string Eval(WebView2 webView, string script)
        {
            for (var i = 0; ; i++, Thread.Sleep(100))
                try
                {
                    return JsonConvert.DeserializeObject<string>(webView.CoreWebView2.ExecuteScriptAsync(script).Result) ?? "";
                }
                catch (Exception) when (i < 300) { } // not started yet, or the page is navigating
        }

        /// <summary>The page's text once it holds every one of the given texts.</summary>
        public string WaitText(params string[] texts) => WaitScript("document.body.innerText", texts);

        public string WaitScript(string script, params string[] texts) => Wait(() => Eval(script), texts);

        /// <summary>The texts of the program's open windows of that type once they hold every one of the given texts.</summary>
        public string WaitWindow<T>(params string[] texts) where T : Form => Wait(() => OnUi(() => string.Join("\n",
            Application.OpenForms.OfType<T>().SelectMany(f => Texts(f)))), texts);

        private static System.Collections.Generic.IEnumerable<string> Texts(Control c) =>
            new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts));

        public string LogText() => string.Join("\n", Log.Logs.ToArray());

        public string Wait(Func<string> get, string[] texts)
        {
            var text = "";
            for (var i = 0; i < 600; i++, Thread.Sleep(100))
                if (texts.All((text = get()).Contains)) return text;
            throw new Xunit.Sdk.XunitException("page never showed [" + string.Join(", ", texts) + "]; it shows:\n" + text);
        }

        /// <summary>Posts a message the way the page does.</summary>
        public void Post(string msgType, string body = null) => Eval("chrome.webview.postMessage({ msgType: " + JsonConvert.SerializeObject(msgType)
            + ", body: " + JsonConvert.SerializeObject(body) + " })");

        /// <summary>Types into the page's input (by placeholder or its row's label) and clicks the button with that label.</summary>
        public void Fill(string field, string value) => Eval("(() => { const i = [...document.querySelectorAll('input,select')].find(e => e.placeholder === "
            + JsonConvert.SerializeObject(field) + " || (e.closest('tr') && e.closest('tr').firstChild.textContent === " + JsonConvert.SerializeObject(field)
            + ")); if (i.type === 'checkbox') i.checked = " + JsonConvert.SerializeObject(value) + " === 'true'; else i.value = "
            + JsonConvert.SerializeObject(value) + "; i.dispatchEvent(new Event(i.type === 'checkbox' || i.tagName === 'SELECT' ? 'change' : 'input')); return ''; })()");

        public void Click(string label) => Assert.Equal("ok", Eval("(() => { const b = [...document.querySelectorAll('button')].find(e => e.textContent === "
            + JsonConvert.SerializeObject(label) + "); if (!b) return 'no button'; b.click(); return 'ok'; })()"));

        public T OnUi<T>(Func<T> f) => (T)Form.Invoke(f);

        /// <summary>Answers the program's open dialog of that type as the user would.</summary>
        public void Answer<T>(DialogResult result) where T : Form
        {
            Wait(() => OnUi(() => Application.OpenForms.OfType<T>().Count().ToString()), new[] { "1" });
            OnUi(() => Application.OpenForms.OfType<T>().First().DialogResult = result);
        }

        public static object Field(object o, string name) => o.GetType().GetField(name, Any).GetValue(o);

        public void Dispose()
        {
            try { UiThread.CloseWindows(); } catch { }
            Scope.Dispose();
            _container.Dispose();
            Settings["APIHost"] = Settings.Properties["APIHost"].DefaultValue;
            Settings["HomePageUrl"] = Settings.Properties["HomePageUrl"].DefaultValue;
            Settings["AccessToken"] = null;
            Settings.Save();
        }
    }

    /// <summary>Each job the page asks of the program, through MainWebViewUserControl's message handling.</summary>
    [Collection("ServiceResolver")]
    public class WebMessageTests : IClassFixture<MainWindow>
    {
        private readonly MainWindow _w;

        public WebMessageTests(MainWindow w) => _w = w;

        [Fact]
        public void PrintOptions_SavedOption_IsWhatTheNextGetGives_AndEnglishModeIsAnswered()
        {
            _w.Switch(TabName.PrintOptions, "최대출력매수");
            _w.Fill("최대출력매수", "7");
            _w.Click("저장");
            _w.WaitText("성공: Success");
            _w.Click("다시 불러오기");
            _w.WaitText("최대출력매수");
            Assert.Equal("7", _w.Eval("[...document.querySelectorAll('tr')].find(r => r.firstChild.textContent === '최대출력매수').querySelector('input').value"));

            _w.Post("EnglishModeChanged", "{\"isEnglish\":true}");
            _w.WaitScript("String(document.querySelector('label input').checked)", "true");
        }

        [Fact]
        public void DrugSearch_ListsDrugsFromDruginfoDb_AndPreview_ShowsTheGuideOfTheChosenCodes()
        {
            _w.Switch(TabName.PrintOptions, "약 검색");
            _w.Fill("약품명", "타이레놀");
            _w.Click("검색");
            _w.WaitText("645300650", "타이레놀정500");
            _w.Click("추가");
            _w.Click("미리보기");
            _w.WaitScript("[...document.querySelectorAll('iframe')].map(f => f.contentDocument.body.innerText).join('\\n')", "복약안내문", "타이레놀정500");
        }

        [Fact]
        public void ProgramSettings_Autorun_DirectServer_AndTheCheckOfAMalformedOne()
        {
            var settings = ServiceResolver.Resolve<IUserSettingProvider>();
            _w.Switch(TabName.Setting, "프로그램 설정");
            _w.Fill("AutoRunWhenWindowsStarts", "true");
            _w.Fill("APIServerSelected", "directlyInput");
            _w.Fill("DirectlyInputAPIServerValue", "127.0.0.1 not a url");
            _w.Click("저장");
            _w.Wait(() => _w.LogText(), new[] { "Reconnecting to SignalR server", "[SignalR Client] Restart completed." });
            Assert.Equal("", JsonConvert.DeserializeObject<UserConfig>(settings.GetAgentSetting()).DirectlyInputAPIServerValue); // put back by the check
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.NotNull(run.GetValue(AssemblyInfoHelper.AssemblyTitle));

            _w.Fill("DirectlyInputAPIServerValue", StandInServerFixture.BaseUrl + "/");
            _w.Click("저장");
            _w.WaitText("API 서버\t" + StandInServerFixture.BaseUrl + "/");
            _w.Fill("AutoRunWhenWindowsStarts", "false");
            _w.Fill("APIServerSelected", "operationServer");
            _w.Click("저장");
            _w.Wait(() => (settings.GetApiHost() == StandInServerFixture.BaseUrl).ToString(), new[] { "True" });
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue(AssemblyInfoHelper.AssemblyTitle));
        }

        [Fact]
        public void PrintSettings_PrinterAndPaper_AreSavedAndLoaded()
        {
            _w.Switch(TabName.PrintSettings, "프린터 설정");
            _w.Fill("SelectedPaperSizeName", "A5");
            _w.Fill("A5HeadMargin", "3");
            _w.Click("저장");
            _w.Wait(() => AgentConfig.GetConfig().SelectedPaperSizeName, new[] { "A5" });
            _w.Click("다시 불러오기");
            _w.WaitText("사용자 지정 용지 지원");
            Assert.Equal("3", _w.Eval("[...document.querySelectorAll('tr')].find(r => r.firstChild.textContent === 'A5HeadMargin').querySelector('input').value"));
        }

        [Fact]
        public void SaveAsPdf_WithoutAFolder_IsWarned_AndTheFolderIsChosenInTheDialog()
        {
            _w.Switch(TabName.PrintSettings, "프린터 설정");
            _w.Fill("IsSaveAsPDF", "true");
            _w.Fill("PDFSavePath", "");
            _w.Click("저장");
            _w.WaitWindow<WarningDialog>("PDF 저장 경로가 지정되지 않았습니다.");
            _w.Answer<WarningDialog>(DialogResult.OK);

            _w.Click("PDF 저장 폴더 선택");
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            _w.Wait(() => _w.OnUi(() => // the user picks their home folder and presses OK
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<TreeView>().Any());
                var node = dialog?.Controls.OfType<TreeView>().Single().Nodes.Cast<TreeNode>()
                    .SelectMany(n => n.Nodes.Cast<TreeNode>()).FirstOrDefault(n => n.Text == "Personal");
                if (node == null) return "no dialog";
                node.TreeView.SelectedNode = node;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                return "picked";
            }), new[] { "picked" });
            _w.Wait(() => AgentConfig.GetConfig().PDFSavePath, new[] { personal });
            _w.WaitScript("[...document.querySelectorAll('tr')].find(r => r.firstChild.textContent === 'PDFSavePath').querySelector('input').value", personal);
        }

        [Fact]
        public void SwitchTab_Refresh_SendLog_OpenUrl_UpdateHistory()
        {
            _w.Switch(TabName.PrintOptions, "약 검색");
            _w.Post("SwitchMenuTab", "Setting");
            _w.WaitText("프로그램 설정");
            _w.Eval("window.__before = 'refresh'");
            _w.Click("새로고침");
            _w.WaitScript("String(window.__before) + document.body.innerText", "undefined", "프로그램 설정");

            _w.Post("SendLog", "a line from the page");
            _w.Post("OpenUrl", JsonConvert.SerializeObject(new { Url = _w.Eval("location.href.split('#')[0]") + "#/error", NavigateType = "internal" }));
            _w.WaitText("페이지를 불러오지 못했습니다.");
            Assert.Contains("a line from the page", _w.LogText());
            _w.Post("RefreshPage"); // back to the current tab, which the other tests switch from
            _w.WaitText("프로그램 설정");

            _w.Post("OpenUpdateHistory");
            _w.WaitWindow<UpdateHistory>("업데이트 내역");
        }

        [Fact]
        public void ConfigEdit_ABrokenEdit_IsPutBackFromTheBackup_AndTheDebugFolderOpens()
        {
            var config = AgentModel.Common.Constants.CONFIG_JSON_PATH;
            var broken = Path.Combine(Path.GetTempPath(), "broken-config.json");
            File.WriteAllText(broken, "{ \"IsPrintByPrinter\": ");
            Environment.SetEnvironmentVariable("VISUAL", "cp " + broken); // the editor notepad.exe's stand-in starts
            _w.Switch(TabName.Setting, "도구");
            _w.Click("설정 파일 편집");
            _w.WaitWindow<ToastNotification>("설정 파일 형식이 올바르지 않습니다. 이전 설정으로 복원되었습니다.");
            Assert.NotNull(JsonConvert.DeserializeObject<UserConfig>(File.ReadAllText(config)));
            Assert.False(File.Exists(config + ".bak"));

            _w.Click("디버그 폴더"); // explorer.exe's stand-in shows the program's folder in Chromium
            var folder = "file://" + Application.StartupPath;
            var shown = _w.Wait(() => string.Join("\n", Directory.GetDirectories("/proc").Select(d =>
            { try { return d + " " + File.ReadAllText(d + "/cmdline").Replace('\0', ' '); } catch (IOException) { return ""; } })
                .Where(c => c.Contains(folder))), new[] { folder });
            foreach (var pid in shown.Split('\n').Select(c => c.Split(' ')[0].Substring(6)))
                try { System.Diagnostics.Process.GetProcessById(int.Parse(pid)).Kill(); } catch (Exception) { } // gone already
        }

        [Fact]
        public void Advertisement_InformationRequest_AndClick_AreAnswered()
        {
            var ad = (WebView2)MainWindow.Field(MainWindow.Field(MainWindow.Field(_w.Form, "mainPanel"), "advertisementUserControl"), "AdvertisementWebView");
            _w.Wait(() => _w.Eval(ad, "document.body.innerText"), new[] { "고객센터: " + ServiceResolver.Resolve<IUserSettingProvider>().GetAdvertisementHotLineNumber() });
            _w.Eval(ad, "document.querySelector('a').click()");
            _w.Wait(() => _w.Eval(ad, "document.body.innerText"), new[] { "(Success)" });
        }

        [Fact]
        public void ForceLogout_SignsOut_AndLogout_AsksFirst()
        {
            var settings = ServiceResolver.Resolve<IUserSettingProvider>();
            _w.Switch(TabName.Setting, "계정");
            _w.Click("강제 로그아웃");
            _w.Wait(() => settings.IsUserTokenAvailable().ToString(), new[] { "False" });

            ServiceResolver.Resolve<IRalviTraApiClient>().SignInAsync("standin", "standin1234").Wait();
            _w.Click("로그아웃");
            _w.Answer<ConfirmDialog>(DialogResult.No);
            _w.Click("로그아웃");
            _w.Answer<ConfirmDialog>(DialogResult.Yes);
            _w.WaitWindow<LoginForm>("로그인");
            Assert.False(settings.IsUserTokenAvailable());

            _w.OnUi(() => // signed in again through the sign-in window, for the other jobs
            {
                var login = Application.OpenForms.OfType<LoginForm>().First();
                ((TextBox)MainWindow.Field(login, "userIdTextBox")).Text = "standin";
                ((TextBox)MainWindow.Field(login, "passwordTextBox")).Text = "standin1234";
                ((Button)MainWindow.Field(login, "loginButton")).PerformClick();
                return 0;
            });
            _w.Wait(() => _w.OnUi(() => _w.Form.Visible).ToString(), new[] { "True" });
            _w.WaitScript("location.href", "/home"); // where the main window starts again
        }
    }
}
