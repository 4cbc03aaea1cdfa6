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
using AgentModel.Model.WebView2Message.Callback;
using BeltaDex;
using BeltaDex.Handler;
using BeltaDex.Helpers;
using BeltaDex.NamedPipeServer;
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
    public sealed class PrintProgram : IDisposable
    {
        public const string PipeName = "PrintTestsPipe";
        public static readonly string SavedPdfDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "print-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        public static readonly string CupsPdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        private ProgramScope _program;
        public MainForm Form;

        public PrintProgram()
        {
            StandInServerFixture.EnsureStarted();
            var started = new TaskCompletionSource<bool>();
            // RxEventHandler takes the UI thread's context when it is made, as under Program.Main.
            UiThread.Post(() =>
            {
                try
                {
                    _program = new ProgramScope();
                    new ReqTemplateNamedPipeServer(PipeName, _program.Get<NLog.ILogger>(), _program.Get<IRxEventHandler>(), null).StartServer();
                    Task.Run(() => _program.SignIn()).Wait();
                    SetPrinter("PDF");
                    Form = _program.Get<MainForm>();
                    Form.Shown += (s, e) => started.TrySetResult(true);
                    Form.Show();
                }
                catch (Exception ex) { started.TrySetException(ex); }
            });
            Assert.True(started.Task.Wait(TimeSpan.FromSeconds(60)), "the main window did not show");
            // The signed-in work brings the drug and personal databases down; the web views load the page.
            ServiceResolver.Resolve<DatabaseSyncHelper>().StartDatabaseSyncSequentiallyAsync().Wait(TimeSpan.FromSeconds(120));
            var webView = (MainWebViewUserControl)Form.Invoke(new Func<Control>(() => Find(Form)));
            for (var i = 0; i < 300 && !webView.IsInitialized; i++) Thread.Sleep(200);
        }

        public void Dispose()
        {
            UiThread.CloseWindows();
            _program.Dispose();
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

        /// <summary>Sends messages in a row through one pipe client and returns the replies the program sends back.</summary>
        public static JObject[] Send(params object[] requests)
        {
            var replies = new System.Collections.Concurrent.BlockingCollection<string>();
            var client = new NamedPipeClient<string>(PipeName, ".");
            client.ServerMessage += (c, m) => replies.Add(m);
            client.Start();
            foreach (var request in requests) client.PushMessage(request.ToString());
            // A message that is not a request gets no reply.
            var result = requests.OfType<JObject>().Select(r => replies.TryTake(out var m, TimeSpan.FromSeconds(120)) ? JObject.Parse(m) : null).ToArray();
            client.Stop();
            return result;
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

    [Collection("ServiceResolver")]
    public class PrintTests : IClassFixture<PrintProgram>
    {
        private readonly PrintProgram _program;

        public PrintTests(PrintProgram program) { _program = program; }

        private static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 4);

        [Fact]
        public async Task TwoPipeRequestsInARow_PrintTwoGuides_LogThemUploadAndReply()
        {
            var since = DateTime.Now;
            var names = new[] { NewName("홍길동"), NewName("김환자") };

            var second = PrintProgram.Request(names[1]);
            second.Remove("PatientBirthYear"); // its year then comes from the yymmdd birth date
            var replies = PrintProgram.Send(PrintProgram.Request(names[0]), second);

            Assert.All(replies, r => Assert.True((bool)r["isSuccess"], r?.ToString()));
            Assert.Equal(names, replies.Select(r => (string)r["PatientName"]).OrderBy(n => Array.IndexOf(names, n)));
            var texts = PrintProgram.SavedTexts(since);
            foreach (var name in names)
            {
                var text = Assert.Single(texts, t => t.Contains(name));
                Assert.Contains("타이레놀정500", text);
                Assert.Contains("노바스크정5", text);
                Assert.Contains("무코스타정100", text);
            }
            Assert.True(PrintProgram.Printed(since).Length >= 2);
            var repository = ServiceResolver.Resolve<IPrintRequestSyncLogRepository>();
            var rows = repository.GetUnsyncedPrintRequestLogsAsync().Where(r => names.Any(r.RequestJson.Contains)).ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal("645300650", (string)JObject.Parse(rows[0].RequestJson)["PrescriptionList"][0]["EDI_CODE"]);
            Assert.All(rows, r => Assert.Equal("1985", (string)JObject.Parse(r.RequestJson)["BirthYear"]));

            // The scheduler's run uploads the rows to the server and marks them.
            var scheduler = ServiceResolver.Resolve<IPrintLogSyncScheduler>();
            scheduler.InitializePrintLogSyncSchedule();
            await (Task)scheduler.GetType().GetMethod("ExecutePrintLogSyncInternal", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scheduler, null);
            Assert.All(rows, r => Assert.Equal(PrintRequestSyncLogStatus.Success, repository.GetById(r.Id).Status));
            using (var http = new HttpClient())
            {
                var uploaded = await http.GetStringAsync(StandInServerFixture.BaseUrl + "/standin/print-logs");
                Assert.All(names, n => Assert.Contains(n, uploaded));
            }
        }

        [Fact]
        public void MissingReceiptKeysAndAnUnknownEdiCode_StillPrint_AndBadJsonIsDropped()
        {
            var since = DateTime.Now;
            var received = new System.Collections.Concurrent.ConcurrentQueue<RalvitraRequest>();
            var handler = (RxEventHandler)ServiceResolver.Resolve<IRxEventHandler>();
            EventHandler<RalvitraRequest> capture = (s, r) => received.Enqueue(r);
            handler.InvokeProcessingReceivedMessageEvent += capture;
            var name = NewName("영수증");
            var request = PrintProgram.Request(name);
            request.Remove("CardPaidAmount");
            request["ReceiptIssueDate"] = null;
            ((JArray)request["RescriptionInfoList"])[1]["Edicode"] = "999999999";

            var reply = PrintProgram.Send("{ not json", request).Single();
            handler.InvokeProcessingReceivedMessageEvent -= capture;

            Assert.True((bool)reply["isSuccess"], reply.ToString());
            var got = Assert.Single(received);
            Assert.Equal(new[] { "CardPaidAmount", "ReceiptIssueDate" }, got.MissingReceiptKeys);
            var data = new PrescriptionPrintData();
            RalvitraRequestConverter.AttachErpPrintMeta(data, got);
            Assert.Equal("erp", data.PrintSource);
            Assert.Equal(got.MissingReceiptKeys, data.Receipt.MissingKeys);
            // The drug the database lacks keeps the name the request gave it, without guidance.
            var text = Assert.Single(PrintProgram.SavedTexts(since), t => t.Contains(name));
            Assert.Contains("노바스크정5밀리그램", text);
            Assert.DoesNotContain("NV / 5", text);
            Assert.Contains("무코스타정100", text);
        }

        [Fact]
        public void WithoutAnInstalledPrinter_TheRequestFails_AndIsNotLogged()
        {
            var name = NewName("무프린터");
            PrintProgram.SetPrinter("NoSuchPrinter");
            try
            {
                var reply = PrintProgram.Send(PrintProgram.Request(name)).Single();

                Assert.False((bool)reply["isSuccess"]);
                Assert.DoesNotContain(ServiceResolver.Resolve<IPrintRequestSyncLogRepository>().GetAll(), r => r.RequestJson.Contains(name));
            }
            finally { PrintProgram.SetPrinter("PDF"); }
        }

        [Fact]
        public void EnglishForOnePrint_PrintsTheGuideInEnglish_ThenTurnsBackToKorean()
        {
            var since = DateTime.Now;
            var settings = ServiceResolver.Resolve<IUserSettingProvider>();
            settings.SetPrintLanguageCode("en");
            settings.SetOneTimePrint(true);
            var name = NewName("Eng");
            try
            {
                Assert.True((bool)PrintProgram.Send(PrintProgram.Request(name)).Single()["isSuccess"]);

                var text = Assert.Single(PrintProgram.SavedTexts(since), t => t.Contains(name));
                Assert.Contains("Medication Guide", text);
                Assert.Contains("Tylenol Tab. 500mg", text);
                Assert.Contains("Lowers blood pressure", text);
                Assert.Equal(TEXT_LANGUAGE.KOREAN, settings.GetPrintTextLanguage());
            }
            finally
            {
                settings.SetOneTimePrint(false);
                settings.SetPrintLanguageCode("ko");
            }
        }
    }
}
