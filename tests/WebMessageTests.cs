using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AgentModel.Interfaces;
using APIClient.Interfaces;
using Autofac;
using BeltaDex;
using BeltaDex.Helpers;
using BeltaDex.UserControls;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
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

        public MainWindow()
        {
            Settings["APIHost"] = StandInServerFixture.EnsureStarted();
            _container = (IContainer)Program.GetType("BeltaDex.Program").GetMethod("BuildContainer").Invoke(null, null);
            Scope = _container.BeginLifetimeScope();
            ServiceResolver.Initialize(Scope);
            var rxReady = new ManualResetEventSlim();
            var signedIn = new ManualResetEventSlim();
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                // as on the program's UI thread: the event handler observes on its synchronization context
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Scope.Resolve<IRxEventHandler>();
                rxReady.Set();
                signedIn.Wait();
                File.AppendAllText("/tmp/web_ui.log", "resolving\n");
                try { Form = Scope.Resolve<MainForm>(); } catch (Exception ex) { File.AppendAllText("/tmp/web_ui.log", ex + "\n"); }
                File.AppendAllText("/tmp/web_ui.log", "resolved\n");
                Form.Shown += (s, e) => shown.Set();
                Application.ThreadException += (s, e) => File.AppendAllText("/tmp/web_ui.log", e.Exception + "\n");
                try { Application.Run(Form); } catch (Exception ex) { File.AppendAllText("/tmp/web_ui.log", ex + "\n"); }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            rxReady.Wait();
            Scope.Resolve<IRalviTraApiClient>().SignInAsync("standin", "standin1234").Wait(); // as LoginForm does
            signedIn.Set();
            Assert.True(shown.Wait(60000));
            View = ServiceResolver.Resolve<MainWebViewUserControl>();
        }

        public void Switch(MainWebViewUserControl.TabName tab, string readyText)
        {
            Form.SwitchToTab(tab);
            WaitText(readyText);
        }

        public string Eval(string script)
        {
            var webView = (WebView2)typeof(MainWebViewUserControl).GetField("mainWebView", Any).GetValue(View);
            for (var i = 0; webView.CoreWebView2 == null && i < 300; i++) Thread.Sleep(100);
            return JsonConvert.DeserializeObject<string>(webView.CoreWebView2.ExecuteScriptAsync(script).Result) ?? "";
        }

        /// <summary>The page's text once it holds every one of the given texts.</summary>
        public string WaitText(params string[] texts) => WaitText("document.body.innerText", texts);

        public string WaitText(string script, params string[] texts)
        {
            var text = "";
            for (var i = 0; i < 600; i++, Thread.Sleep(100))
                if (texts.All((text = Eval(script)).Contains)) return text;
            throw new Xunit.Sdk.XunitException("page never showed [" + string.Join(", ", texts) + "]; it shows:\n" + text);
        }

        /// <summary>Types into the page's input (by placeholder or its row's label) and clicks the button with that label.</summary>
        public void Fill(string field, string value) => Eval("(() => { const i = [...document.querySelectorAll('input,select')].find(e => e.placeholder === "
            + JsonConvert.SerializeObject(field) + " || (e.closest('tr') && e.closest('tr').firstChild.textContent === " + JsonConvert.SerializeObject(field)
            + ")); if (i.type === 'checkbox') i.checked = " + JsonConvert.SerializeObject(value) + " === 'true'; else i.value = "
            + JsonConvert.SerializeObject(value) + "; i.dispatchEvent(new Event(i.type === 'checkbox' || i.tagName === 'SELECT' ? 'change' : 'input')); return ''; })()");

        public void Click(string label) => Assert.Equal("ok", Eval("(() => { const b = [...document.querySelectorAll('button')].find(e => e.textContent === "
            + JsonConvert.SerializeObject(label) + "); if (!b) return 'no button'; b.click(); return 'ok'; })()"));

        public T OnUi<T>(Func<T> f) => (T)Form.Invoke(f);

        public void Dispose()
        {
            try { Form.Invoke(new Action(() => Form.Dispose())); } catch { }
            Scope.Dispose();
            _container.Dispose();
            Settings["APIHost"] = Settings.Properties["APIHost"].DefaultValue;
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
        public void PrintOptions_SavedOption_IsWhatTheNextGetGives()
        {
            _w.Switch(MainWebViewUserControl.TabName.PrintOptions, "최대출력매수");
            _w.Fill("최대출력매수", "7");
            _w.Click("저장");
            _w.WaitText("성공: Success");
            _w.Click("다시 불러오기");
            _w.WaitText("최대출력매수");
            Assert.Equal("7", _w.Eval("[...document.querySelectorAll('tr')].find(r => r.firstChild.textContent === '최대출력매수').querySelector('input').value"));
        }

        [Fact]
        public void DrugSearch_ListsDrugsFromDruginfoDb_AndPreview_ShowsTheGuideOfTheChosenCodes()
        {
            _w.Switch(MainWebViewUserControl.TabName.PrintOptions, "약 검색");
            _w.Fill("약품명", "타이레놀");
            _w.Click("검색");
            _w.WaitText("645300650", "타이레놀정500");
            _w.Click("추가");
            _w.Click("미리보기");
            _w.WaitText("[...document.querySelectorAll('iframe')].map(f => f.contentDocument.body.innerText).join('\\n')", "복약안내문", "타이레놀정500");
        }
    }
}
