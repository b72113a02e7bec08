/*
 * Exercises the analyzer from the test thread: its start and ticket dialogs, the main form, the
 * analysis report, log copying and upload, the server URL choice and the update switch. Modal
 * dialogs block the test, so a WhenShown handler is queued first; its timer fires inside the
 * dialog's loop and clicks a named button. Reader service answers are swapped by pointing
 * CTAPI_SERVICE_DIR at folders of XML files. Uploads run against HTTP servers on loopback ports
 * that FreePrefix picks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AlneTia;
using BRABENIA;
using driverPackageControlCenter;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dpsa.Tests
{
    /// <summary>
    /// Tests in one collection run one after another, which these need because they share static
    /// App flags, the current-user registry, environment variables and the thread's open forms.
    /// </summary>
    [Collection("dpsa")]
    public class DpsaTests
    {
        /// <summary>
        /// Runs once before any test: English is chosen and the language resources loaded before
        /// the first form or dialog takes its texts from LanguageManager, and the log is started.
        /// </summary>
        static DpsaTests()
        {
            ParameterManager.ActiveLanguageID = "en";
            App.StartLog();
            LanguageManager.InitFromResources();
            LanguageManager.SetDefaultLanguage("en");
        }

        /// <summary>
        /// Runs action on the first open form of type T once the message loop of a dialog runs.
        /// </summary>
        private static void WhenShown<T>(Action<T> action) where T : Form
        {
            // A WinForms timer ticks on the message loop of the thread that started it, so Tick
            // runs on the test thread only while a dialog opened there pumps messages, and may
            // touch the form directly.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Only visible forms count: a FormMain that is constructed but never shown is
                // skipped, even when T is Form.
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // Stopped before the action, because the action may open another modal loop in
                    // which this timer would otherwise tick again.
                    timer.Stop();
                    action(form);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Finds the button by name among the form's direct children, so a wrong name or a control
        /// that is not a button throws; PerformClick runs the button's Click handlers as a user's
        /// click would.
        /// </summary>
        private static void Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>
        /// With false the licence is declined and no ticket dialog may follow; with true the ticket
        /// dialog must appear, and the test cancels it. Both handlers are queued before Main,
        /// because Main does not return while its dialogs are open.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartShowsLicenceAndOnlyAcceptingOpensMainWindow(bool accept)
        {
            string licence = null;
            bool ticketAsked = false;
            WhenShown<FormAccept>(f =>
            {
                licence = f.Controls["textBoxLicense"].Text;
                Click(f, accept ? "buttonAccept" : "buttonCancel");
            });
            if (accept)
                WhenShown<FormEnterTicket>(f =>
                {
                    ticketAsked = true;
                    Click(f, "buttonCancel");
                });

            // Main is static and non-public, so it is called through reflection with no arguments,
            // on the test thread where the queued timers find its dialogs.
            typeof(BRABENIA.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            // The licence text is read while the dialog is still open, before the click closes it.
            Assert.StartsWith("DALTAVIK EVRIVIK System Analyzer - terms of use", licence);
            Assert.Equal(accept, ticketAsked);
        }

        [Theory]
        [InlineData("12345", true)]
        [InlineData("12a45", false)]
        [InlineData("", false)]
        public void CheckTicketIDRefusesAnythingButDigits(string ticketID, bool valid)
        {
            // Refusal is signalled by an exception; Record.Exception returns null when the call
            // completes, so valid means nothing was thrown.
            var ex = Record.Exception(() => FormEnterTicket.CheckTicketID(ticketID));
            Assert.Equal(valid, ex == null);
        }

        /// <summary>
        /// Each row types 4711 and presses one button: OK keeps the typed ticket, No gives an empty
        /// ticket and Cancel leaves it null.
        /// </summary>
        [Theory]
        [InlineData("4711", "buttonOK", "4711")]
        [InlineData("4711", "buttonNo", "")]
        [InlineData("4711", "buttonCancel", null)]
        public void TicketDialogSetsTheTicketOfTheRun(string typed, string button, string ticketID)
        {
            WhenShown<FormEnterTicket>(f =>
            {
                f.Controls["textBoxTicketID"].Text = typed;
                Click(f, button);
            });

            // The FormMain constructor opens the ticket dialog itself, so the queued handler
            // answers it before the constructor returns.
            var form = new FormMain();

            Assert.Equal(ticketID, form._ticketID);
            // Only the empty ticket from No marks the run as log-only; for null from Cancel the
            // comparison with "" is false, as the flag must be.
            Assert.Equal(ticketID == "", form.isOnlyCreateLogFile());
        }

        [Fact]
        public void TicketInTheExeNameKeepsItsDigitsBeforeTheNoAdminFlag()
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath);
            // The copy's name carries ticket 4711 followed by the _n flag, and only the digits are
            // expected back.
            File.Copy(Path.Combine(dir, "dpsa.exe"), Path.Combine(dir, "dpsa_tn_4711_n.exe"), true);
            // The new domain's base directory is dpsa's folder, where CreateMainForm finds the
            // renamed copy; its statics start empty, so the log and languages are set up again
            // inside it.
            AppDomain domain = AppDomain.CreateDomain("dpsa_tn_4711_n", null, dir, null, false);
            // DoCallBack runs the static method in the new domain, which hands its result back as
            // a string in domain data; the domain is unloaded afterwards.
            domain.DoCallBack(RenamedExe.CreateMainForm);
            string ticketID = (string)domain.GetData("ticketID");
            AppDomain.Unload(domain);

            Assert.Equal("4711", ticketID);
        }

        /// <summary>
        /// Runs in the second domain through reflection only, so dpsa is loaded from the renamed copy.
        /// </summary>
        private static class RenamedExe
        {
            public static void CreateMainForm()
            {
                Assembly dpsa = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dpsa_tn_4711_n.exe"));
                // Repeats the static constructor's setup for this domain: the log, the language
                // resources and English.
                dpsa.GetType("BRABENIA.App").GetMethod("StartLog").Invoke(null, null);
                dpsa.GetType("driverPackageControlCenter.LanguageManager").GetMethod("InitFromResources").Invoke(null, null);
                dpsa.GetType("driverPackageControlCenter.LanguageManager").GetMethod("SetDefaultLanguage", new[] { typeof(string) }).Invoke(null, new object[] { "en" });
                object form = Activator.CreateInstance(dpsa.GetType("AlneTia.FormMain"));
                form.GetType().GetMethod("ExeCleanup").Invoke(form, null);
                // _ticketID is read after ExeCleanup and stored under "ticketID" for the calling
                // domain to fetch.
                AppDomain.CurrentDomain.SetData("ticketID", form.GetType().GetField("_ticketID").GetValue(form));
            }
        }

        /// <summary>
        /// Answers the ticket dialog with No, runs a full analysis and samples each section: the
        /// host name, a non-empty process list, no USB controllers, a non-zero reader status, this
        /// process among the helper's entries, and 80 as the last progress value.
        /// </summary>
        [Fact]
        public void AnalysisCollectsSystemProcessesReadersUsbAndHelperData()
        {
            WhenShown<FormEnterTicket>(f => Click(f, "buttonNo"));
            var form = new FormMain();
            var progress = new System.Collections.Generic.List<int>();

            JObject report = SystemAnalyzer.Analyze(SystemAnalyzer.AnalyzeMode.AnalyzeAll, (percent, text) => progress.Add(percent));

            Assert.Equal(Environment.MachineName, (string)report["system"]["item_0"]["CSName"]);
            Assert.True((int)report["processes"]["count"] > 0);
            Assert.Equal(0, (int)report["usb"]["controllers"]["count"]);
            Assert.NotEqual(0, (int)report["base_components"]["readers"]["status"]);
            JObject helper = (JObject)report["pcsc"]["winscard"]["i32"];
            // Entries are named item_0 to item_{count-1} and the pid is stored as a string, so the
            // current id is compared as text.
            Assert.Contains(Enumerable.Range(0, (int)helper["count"]), i => (string)helper["item_" + i]["pid"] == Process.GetCurrentProcess().Id.ToString());
            Assert.Equal(80, progress.Last());
        }

        [Fact]
        public void AnalysisReportsTheReaderServiceAnswersAndTheDriversDeviceFiles()
        {
            // The example answer files are found five folders above the test assembly's folder,
            // located through CodeBase.
            string example = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DpsaTests).Assembly.CodeBase).LocalPath), "../../../../../stubs/ole32/example");
            string onlyTypes = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(onlyTypes);
            // This folder holds only the connected-readers answer, so the reader lookup made
            // against it must fail.
            File.Copy(Path.Combine(example, "GET_CONNECTED_READERS.xml"), Path.Combine(onlyTypes, "GET_CONNECTED_READERS.xml"));
            Directory.CreateDirectory(ParameterManager.DriverPackageUmdfLogDir);
            string deviceFile = ParameterManager.DriverPackageUmdfLogDir + "dm_9.json";
            // A device file for port 9 that the report's device_info section must pick up from the
            // UMDF log folder.
            File.WriteAllText(deviceFile, "{\"port\": 9, \"serial\": \"dpsa-test\"}");

            Environment.SetEnvironmentVariable("CTAPI_SERVICE_DIR", example);
            JObject report = SystemAnalyzer.Analyze(SystemAnalyzer.AnalyzeMode.AnalyzeAll, (percent, text) => { });
            Environment.SetEnvironmentVariable("CTAPI_SERVICE_DIR", onlyTypes);
            JObject missingType = BCReaderManager.GetReaderDataJson();
            // The variable and files are reset before any assertion, so a failing assertion leaves
            // none of them for later tests.
            Environment.SetEnvironmentVariable("CTAPI_SERVICE_DIR", null);
            File.Delete(deviceFile);
            Directory.Delete(onlyTypes, true);

            JToken readers = report["base_components"]["readers"];
            Assert.Equal(2, (int)readers["count"]);
            Assert.Equal("Example Reader B", (string)readers["reader_1"]["NAME"]);
            Assert.Equal(3, (int)report["base_components"]["system"]["LOG_LEVEL"]);
            Assert.Equal("1.0.0", (string)report["base_components"]["system"]["SERVICE_VERSION"]);
            Assert.Equal(unchecked((int)0x80004005), (int)missingType["status"]);
            // The failing lookup gives the HRESULT as status and, as status_desc, the runtime's
            // message for that same code.
            Assert.Equal(Marshal.GetExceptionForHR(unchecked((int)0x80004005)).Message, (string)missingType["status_desc"]);
            JObject devices = (JObject)report["device_info"];
            // Other device files may share the folder, so all count dev_ entries are searched for
            // the test's serial.
            Assert.Contains(Enumerable.Range(0, (int)devices["count"]), i => (string)devices["dev_" + i]["serial"] == "dpsa-test");
        }

        /// <summary>
        /// Copies the example answers, putting a tab before each element that starts a line and
        /// adding an empty LOG_PATH element. The parsed reader name and log level must not change,
        /// and LOG_PATH must read as an empty string.
        /// </summary>
        [Fact]
        public void IndentedReaderServiceAnswersGiveTheSameReport()
        {
            string example = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DpsaTests).Assembly.CodeBase).LocalPath), "../../../../../stubs/ole32/example");
            string indented = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(indented);
            foreach (string file in Directory.GetFiles(example))
                File.WriteAllText(Path.Combine(indented, Path.GetFileName(file)), File.ReadAllText(file).Replace("\r\n<", "\r\n\t<"));
            File.WriteAllText(Path.Combine(indented, "GET_SYS_CONFIG.xml"), File.ReadAllText(Path.Combine(indented, "GET_SYS_CONFIG.xml")).Replace("</SYS_CONFIG>", "<LOG_PATH/></SYS_CONFIG>"));

            Environment.SetEnvironmentVariable("CTAPI_SERVICE_DIR", indented);
            JObject readers = BCReaderManager.GetReaderDataJson();
            JObject system = BCSystemConfigObj.GetSysConfig();
            Environment.SetEnvironmentVariable("CTAPI_SERVICE_DIR", null);
            Directory.Delete(indented, true);

            Assert.Equal("Example Reader B", (string)readers["reader_1"]["NAME"]);
            Assert.Equal(3, (int)system["LOG_LEVEL"]);
            Assert.Equal("", (string)system["LOG_PATH"]);
        }

        /// <summary>
        /// Puts "this run" in the Windows INF setup log and "earlier run" in the copy in the run's
        /// log folder; after Exec the copy must hold the new text.
        /// </summary>
        [Fact]
        public void SavingAgainReplacesTheEarlierCopyOfTheSetupLog()
        {
            WhenShown<FormEnterTicket>(f => Click(f, "buttonNo"));
            var form = new FormMain();
            string setupLog = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\INF\setupapi.dev.log";
            Directory.CreateDirectory(Path.GetDirectoryName(setupLog));
            File.WriteAllText(setupLog, "this run");
            Directory.CreateDirectory(form.LogFilePath.Replace('\\', '/'));
            File.WriteAllText(form.LogFilePath + @"\setupapi.dev.log", "earlier run");
            // Closes whichever form becomes visible first during Exec; FormMain itself is never
            // shown, so it is not the one closed.
            WhenShown<Form>(f => f.Close());

            // Exec is private, so it is called through reflection on the test thread; any form it
            // shows is closed by the queued timer.
            typeof(FormMain).GetMethod("Exec", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            File.Delete(setupLog);

            Assert.Equal("this run", File.ReadAllText(form.LogFilePath + @"\setupapi.dev.log"));
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port; the listener stops at once so the
        /// caller can bind that port itself.
        /// </summary>
        private static string FreePrefix()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return string.Format("http://127.0.0.1:{0}/", port);
        }

        /// <summary>
        /// A fresh folder holding one sysinfos.log with an empty JSON object, for the upload to
        /// pack.
        /// </summary>
        private static string LogFolder()
        {
            string logs = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "sysinfos.log"), "{}");
            return logs;
        }

        /// <summary>
        /// The archive must reach the server's received folder as brabenia_123.zip, named after
        /// ticket 123, and the upload must show a form, which the timer closes.
        /// </summary>
        [Fact]
        public void UploadSendsTheZippedLogsToTheServer()
        {
            string prefix = FreePrefix();
            string received = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var server = UploadServer.Program.Start(prefix, received);
            bool noticeShown = false;
            WhenShown<Form>(f =>
            {
                noticeShown = true;
                f.Close();
            });

            AlneTia.AlneTia.PackAndUploadLogFiles(LogFolder(), prefix + "ul", "123", (p, t) => { });
            server.Stop();

            Assert.True(File.Exists(Path.Combine(received, "brabenia_123.zip")));
            Assert.True(noticeShown);
        }

        /// <summary>
        /// The first upload reaches a listener that answers with status 3 and the text busy; the
        /// second finds nothing listening on the port.
        /// </summary>
        [Fact]
        public void UploadErrorsCarryTheServerStatusOrTheTransferFailure()
        {
            string prefix = FreePrefix();
            var busy = new HttpListener();
            busy.Prefixes.Add(prefix);
            busy.Start();
            busy.BeginGetContext(r =>
            {
                var context = busy.EndGetContext(r);
                // The request body is read to its end before the answer is written, so the client
                // finishes sending the archive.
                context.Request.InputStream.CopyTo(Stream.Null);
                byte[] answer = Encoding.ASCII.GetBytes("{\"status\": 3, \"status_desc\": \"busy\", \"follow_up_url\": \"\"}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }, null);

            var refused = Record.Exception(() => AlneTia.AlneTia.PackAndUploadLogFiles(LogFolder(), prefix, "1", (p, t) => { }));
            busy.Stop();
            var unreachable = Record.Exception(() => AlneTia.AlneTia.PackAndUploadLogFiles(LogFolder(), prefix, "2", (p, t) => { }));

            // The message joins status_desc with the status as id; a failed transfer ends with id
            // -11 instead.
            Assert.Equal("busy (id: 3)", refused.Message);
            Assert.EndsWith("(id: -11)", unreachable.Message);
        }

        /// <summary>
        /// Without a registry URL, t0 selects DEFAULT_URL_T0 even when t1 is also set, and t1 alone
        /// selects DEFAULT_URL_T1. A URL stored under REG_TAG_URL is returned whatever the flags.
        /// </summary>
        [Theory]
        [InlineData(true, false, null, App.DEFAULT_URL_T0)]
        [InlineData(false, true, null, App.DEFAULT_URL_T1)]
        [InlineData(true, true, null, App.DEFAULT_URL_T0)]
        [InlineData(false, true, "http://127.0.0.1:1/ul", "http://127.0.0.1:1/ul")]
        public void ServerUrlFollowsTheFlagsUnlessTheUserSetsOne(bool t0, bool t1, string userUrl, string expected)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(App.REG_MAIN_PATH_LFU))
            {
                // The value is removed for rows without a user URL, so one left by an earlier row
                // cannot take precedence over the flags.
                if (userUrl == null)
                    key.DeleteValue(App.REG_TAG_URL, false);
                else
                    key.SetValue(App.REG_TAG_URL, userUrl);
            }
            App.__t0 = t0;
            App.__t1 = t1;

            Assert.Equal(expected, App.GetServerUrl());
            Registry.CurrentUser.CreateSubKey(App.REG_MAIN_PATH_LFU).DeleteValue(App.REG_TAG_URL, false);
        }

        /// <summary>
        /// Serves an executable as sa.exe from a loopback server and starts dpsa.exe under mono
        /// with /sa= pointing at it plus a data file path. The test passes once the downloaded
        /// program has written that file.
        /// </summary>
        [Fact]
        public void UpdateSwitchDownloadsTheAnalyzerAndStartsItWithoutTheSwitch()
        {
            string prefix = FreePrefix();
            string served = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(served);
            // The new "analyzer" is the WinScardHelper stand-in: it writes its data file, named by
            // the argument that follows the /sa= switch.
            using (var helper = typeof(App).Assembly.GetManifestResourceStream("AlneTia.exe.WinScardHelper32.exe"))
            using (var file = File.Create(Path.Combine(served, "sa.exe")))
                helper.CopyTo(file);
            string dataFile = Path.Combine(served, "started.dat");
            var server = UploadServer.Program.Start(prefix, served);
            string dpsaDir = Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath);

            // The working directory is dpsa's folder, so the relative dpsa.exe resolves; the data
            // file path is the argument left after the /sa= switch.
            var dpsa = Process.Start(new ProcessStartInfo("mono", string.Format("dpsa.exe /sa={0}sa.exe {1}", prefix, dataFile)) { WorkingDirectory = dpsaDir, UseShellExecute = false });
            // Polls up to 300 times at 200 ms, about 60 s, for the started program's file.
            for (int i = 0; i < 300 && !File.Exists(dataFile); i++)
                System.Threading.Thread.Sleep(200);
            server.Stop();
            // dpsa gets 5 s more to exit and is killed otherwise, so it does not outlive the test.
            if (!dpsa.WaitForExit(5000))
                dpsa.Kill();

            Assert.True(File.Exists(dataFile));
        }

        /// <summary>
        /// Two records go into one block, and GetTlvObj finds each by tag in the joined data;
        /// reaching 0x5B means stepping over the 200-byte record first.
        /// </summary>
        [Fact]
        public void BitsAndRecordsReadBackAsWritten()
        {
            var bits = new MemBlock(2);
            bits.SetBit(10, true);
            var records = new MemBlock();
            new TlvObj(0x5A, new byte[200]).AddTo(records);
            new TlvObj(0x5B, new byte[] { 0x33 }).AddTo(records);

            Assert.Equal(1, bits.GetBit(10));
            Assert.Equal(200, TlvObj.GetTlvObj(records.Data, 0x5A, 0).Length);
            Assert.Equal(0x33, TlvObj.GetTlvObj(records.Data, 0x5B, 0).Data[0]);
        }

        /// <summary>
        /// The Version equality operators take null on the left without throwing: null equals null,
        /// and a parsed version is not equal to null.
        /// </summary>
        [Fact]
        public void NullVersionsAreEqual()
        {
            BRABENIA.Version none = null;

            Assert.True(none == null);
            Assert.False(none != null);
            Assert.False(new BRABENIA.Version("1.0") == null);
        }
    }
}
