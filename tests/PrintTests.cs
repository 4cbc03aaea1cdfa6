using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.AppDatabase;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message;
using APIClient.Interfaces;
using Autofac;
using BeltaDex;
using BeltaDex.Helpers;
using BeltaDex.NamedPipeServer;
using BeltaDex.Providers;
using BeltaDex.Scheduler.Interfaces;
using BeltaDex.UserControls;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Repository.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program as Program.RunApplication joins it (container, pipe server, signed-in MainForm), started once for
    /// the print tests; a print request goes in through a pipe client and ends as a PDF from the CUPS `PDF` queue.
    /// </summary>
    public sealed class PrintProgram
    {
        public const string PipeName = "PrintTestsPipe";
        public static readonly string SavedPdfDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "print-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        public static readonly string CupsPdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        public ILifetimeScope Scope;
        public MainForm Form;

        public PrintProgram()
        {
            StandInServerFixture.EnsureStarted();
            var dbg = new NLog.Config.LoggingConfiguration(); dbg.AddRuleForAllLevels(new NLog.Targets.FileTarget("f") { FileName = "/tmp/print_test.log" }); NLog.LogManager.Configuration = dbg; // DEBUG
            var started = new TaskCompletionSource<bool>();
            var ui = new Thread(() =>
            {
                try
                {
                    // RxEventHandler takes the UI thread's context when it is made, as under Program.Main.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    // Program and the settings are internal to the program.
                    var settings = (System.Configuration.SettingsBase)typeof(MainForm).Assembly.GetType("BeltaDex.Properties.Settings").GetProperty("Default").GetValue(null);
                    settings["APIHost"] = StandInServerFixture.BaseUrl;
                    var buildContainer = typeof(MainForm).Assembly.GetType("BeltaDex.Program").GetMethod("BuildContainer");
                    Scope = ((IContainer)buildContainer.Invoke(null, null)).BeginLifetimeScope();
                    ServiceResolver.Initialize(Scope);
                    new ReqTemplateNamedPipeServer(PipeName, Scope.Resolve<NLog.ILogger>(), Scope.Resolve<IRxEventHandler>(), null).StartServer();
                    Task.Run(() => Scope.Resolve<IRalviTraApiClient>().SignInAsync("standin", "standin1234")).Wait();
                    SetPrinter("PDF");
                    Form = Scope.Resolve<MainForm>();
                    Form.Shown += (s, e) => started.TrySetResult(true);
                    Application.Run(Form);
                }
                catch (Exception ex) { started.TrySetException(ex); }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(started.Task.Wait(TimeSpan.FromSeconds(60)), "the main window did not show");
            // The signed-in work brings the drug and personal databases down; the web views load the page.
            ServiceResolver.Resolve<DatabaseSyncHelper>().StartDatabaseSyncSequentiallyAsync().Wait(TimeSpan.FromSeconds(120));
            var webView = (MainWebViewUserControl)Form.Invoke(new Func<Control>(() => Find(Form)));
            for (var i = 0; i < 300 && !webView.IsInitialized; i++) Thread.Sleep(200);
        }

        private static Control Find(Control parent) =>
            parent is MainWebViewUserControl ? parent : parent.Controls.Cast<Control>().Select(Find).FirstOrDefault(c => c != null);


        public static void SetPrinter(string name)
        {
            var config = JsonConvert.DeserializeObject<UserConfig>(AgentConfig.ReadConfigJson());
            config.SelectedPaperSizeName = "A4";
            config.A4SelectedPrinterName = name;
            config.A5SelectedPrinterName = name;
            config.IsSaveAsPDF = true;
            config.PDFSavePath = SavedPdfDir;
            AgentConfig.SaveConfig(JsonConvert.SerializeObject(config));
        }

        /// <summary>Sends one request through a pipe client and returns the reply the program sends back.</summary>
        public static JObject Send(JObject request)
        {
            var reply = new TaskCompletionSource<string>();
            var client = new NamedPipeClient<string>(PipeName, ".");
            client.ServerMessage += (c, m) => reply.TrySetResult(m);
            client.Start();
            client.PushMessage(request.ToString());
            Assert.True(reply.Task.Wait(TimeSpan.FromSeconds(120)), "no reply from the program");
            client.Stop();
            return JObject.Parse(reply.Task.Result);
        }

        public static JObject Request(string patientName)
        {
            var request = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
            request["PatientName"] = patientName;
            return request;
        }

        /// <summary>The text of the guides saved as PDF (save-as-PDF on) since <paramref name="since"/>.</summary>
        public static string[] SavedTexts(DateTime since) => Directory.GetFiles(SavedPdfDir, "*.pdf")
            .Where(f => File.GetLastWriteTime(f) >= since).Select(f => Run("pdftotext", $"\"{f}\" -")).ToArray();

        /// <summary>Waits for the CUPS queue to finish and returns the PDFs it wrote since <paramref name="since"/> (pages drawn as images).</summary>
        public static string[] Printed(DateTime since)
        {
            for (var i = 0; i < 100 && Run("lpstat", "-W not-completed -o PDF").Trim() != ""; i++) Thread.Sleep(100);
            Thread.Sleep(300);
            return Directory.GetFiles(CupsPdfDir, "*.pdf").Where(f => File.GetLastWriteTime(f) >= since && new FileInfo(f).Length > 0).ToArray();
        }

        public static string Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }

    public class PrintTests : IClassFixture<PrintProgram>
    {
        private readonly PrintProgram _program;

        public PrintTests(PrintProgram program) { _program = program; }

        [Fact]
        public async Task PipeRequest_PrintsTheGuide_LogsItAndReplies()
        {
            var since = DateTime.Now.AddSeconds(-1);
            var name = "홍길동" + Guid.NewGuid().ToString("N").Substring(0, 4);

            var reply = PrintProgram.Send(PrintProgram.Request(name));

            Assert.True((bool)reply["isSuccess"], reply.ToString());
            var text = Assert.Single(PrintProgram.SavedTexts(since));
            Assert.Contains(name, text);
            Assert.Contains("타이레놀", text);
            Assert.Contains("무코스타", text);
            Assert.NotEmpty(PrintProgram.Printed(since));
            var repository = ServiceResolver.Resolve<IPrintRequestSyncLogRepository>();
            var row = repository.GetUnsyncedPrintRequestLogsAsync().Single(r => r.RequestJson.Contains(name));
            Assert.Equal("645300650", (string)JObject.Parse(row.RequestJson)["PrescriptionList"][0]["EDI_CODE"]);

            // The scheduler's run uploads the row to the server and marks it.
            var scheduler = ServiceResolver.Resolve<IPrintLogSyncScheduler>();
            scheduler.InitializePrintLogSyncSchedule();
            await (Task)scheduler.GetType().GetMethod("ExecutePrintLogSyncInternal", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scheduler, null);
            Assert.Equal(PrintRequestSyncLogStatus.Success, repository.GetById(row.Id).Status);
            using (var http = new HttpClient())
                Assert.Contains(name, await http.GetStringAsync(StandInServerFixture.BaseUrl + "/standin/print-logs"));
        }
    }
}
