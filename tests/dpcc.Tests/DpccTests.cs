using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BRABENIA;
using driverPackageControlCenter;
using driverPackageControlCenter.Core;
using driverPackageControlCenter.Tools;
using Xunit;

namespace dpcc.Tests
{
    public class DpccTests : IDisposable
    {
        static DpccTests()
        {
            WpfApplicationLoader.Register();
        }

        readonly string _dir = Path.Combine(Path.GetTempPath(), "dpcc.Tests." + Guid.NewGuid().ToString("N"));

        // The constructor is compiled before the static one runs, so it must not name App itself.
        public DpccTests() => Setup();

        void Setup()
        {
            Directory.CreateDirectory(_dir);
            App.__log = new BrabeniaLogger(Path.Combine(_dir, "dpcc.log"), 0, 0);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            RemoveSettings();
        }

        // The settings the tests write (Mono keeps the registry under ~/.mono/registry).
        static void RemoveSettings()
        {
            var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ParameterManager.GetFolderPath(ParameterManager.ERegFolder.dpcc), true);
            key?.DeleteValue(ParameterManager.REG_ENT_VERSION_FILE_URL, false);
            key?.DeleteValue(ParameterManager.REG_ENT_FORCE_READER_ACCESS_METHODE, false);
            key?.DeleteValue(ParameterManager.REG_ENT_FORCE_REMOTE, false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
        }

        const string AppKey = @"Software\dpcc.Tests";

        // The version file, reached as App_onStartup does: VersionFileUrl names it, Setup loads it.
        void LoadVersionFile(string licenceUrl)
        {
            string file = Path.Combine(_dir, "version.json");
            File.WriteAllText(file, "{\"reader\":{\"OLD\":{\"version\":\"3.4.9\"},\"NEW\":{\"version\":\"3.6.0\"},\"BAD\":{\"version\":\"3.x\"}},"
                + "\"application\":{\"IN\":{\"version\":\"2.0.0\",\"filesize\":0,\"type\":0,\"check\":\"HKEY_CURRENT_USER\\\\Software\\\\dpcc.Tests\\\\IN\"},"
                + "\"OUT\":{\"version\":\"2.0.0\",\"filesize\":0,\"type\":0,\"check\":\"HKEY_CURRENT_USER\\\\Software\\\\dpcc.Tests\\\\OUT\"}},"
                + "\"urls\":{\"lc\":\"" + licenceUrl + "\"}}");
            ParameterManager.SetParam(ParameterManager.ERegFolder.dpcc, ParameterManager.REG_ENT_VERSION_FILE_URL, new Uri(file).AbsoluteUri);
            App.UpdateServerManager.Setup();
            for (int i = 0; i < 100 && App.UpdateServerManager.VersionFileStatus != UmdfUpdateServerManager.Status.Downloaded; i++)
                System.Threading.Thread.Sleep(100);
        }

        [Fact]
        public void VersionFile_OffersOnlyTheNewerFirmware()
        {
            LoadVersionFile("");
            Assert.Equal(UmdfUpdateServerManager.Status.Downloaded, App.UpdateServerManager.VersionFileStatus);
            var local = new BRABENIA.Version("3.5.1");
            // As PageReaderConnected.SetupComponentUpdateInfo: offered when the reader's version is lower.
            Func<string, bool> offered = id => local < App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.ReaderFirmware, id)._versionOnServer;
            Assert.False(offered("OLD"));
            Assert.True(offered("NEW"));
            // A malformed version reads as 0.0.0.0 and is never offered.
            Assert.False(offered("BAD"));
        }

        [Fact]
        public void AppsFromTheVersionFile_InstalledOnlyWhenTheirCheckKeyHoldsAVersion()
        {
            LoadVersionFile("");
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppKey + @"\IN").SetValue("VERSION", "1.5.0");
            // As MainPageApps.UpdateMode asks: installed shows Installed/Uninstall, else Download.
            Assert.True(App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, "IN").IsAppLocalInstalled());
            Assert.False(App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.Application, "OUT").IsAppLocalInstalled());
        }

        [Fact]
        public void VersionFileNotJson_FailsTheAttempt()
        {
            File.WriteAllText(Path.Combine(_dir, "bad.json"), "{\"reader\":");
            ParameterManager.SetParam(ParameterManager.ERegFolder.dpcc, ParameterManager.REG_ENT_VERSION_FILE_URL, new Uri(Path.Combine(_dir, "bad.json")).AbsoluteUri);
            var manager = new UmdfUpdateServerManager();
            Assert.False(manager.SetupEx());
            Assert.Equal(UmdfUpdateServerManager.Status.Error, manager.VersionFileStatus);
        }

        // In a remote session each port's reader, as ReaderPnpManager builds it, is looked up over
        // PC/SC, here pcscd with the virtual readers of vpcd: dpcc lists both but takes neither
        // for a port, as they are not the vendor's.
        [Fact]
        public void ReadersInRemoteSession_SeeThePcscReadersButTakeNoneOfAnotherVendor()
        {
            App.__log = new BrabeniaLogger(Path.Combine(_dir, "dpcc.log"), 0, (uint)BrabeniaLogger.Level.Debug);
            App.__log.Start();
            ParameterManager.ForceRemote = ParameterManager.EForceRemote.ForceRemote;
            foreach (uint port in new uint[] { 0, 1 })
                Assert.Equal("", new ReaderData(port).PcScReaderName);
            App.__log.Stop();

            string log = File.ReadAllText(Path.Combine(_dir, "dpcc.log"));
            Assert.Contains(" - [Virtual PCD 00 00]", log);
            Assert.Contains(" - [Virtual PCD 00 01]", log);
        }

        // The reader test on a reader that holds no card, vpcd's first one (dpcc takes no virtual
        // reader for a port, so its PC/SC name is set here): the card never connects and the test
        // fails, at once under pcsc-lite, which reports no card rather than a removed one. Run
        // again, it counts as running from the start (its thread waits here for dpcc's log), and
        // Cancel waits for the run to end; pressed after the end, Cancel returns.
        [Fact]
        public void ReaderTest_WithoutCard_FailsAndARunAgainCanBeCancelled()
        {
            ParameterManager.SetParamInt(ParameterManager.ERegFolder.dpcc, ParameterManager.REG_ENT_FORCE_READER_ACCESS_METHODE, (int)ParameterManager.ForceReaderAccessMethode.ForceRawPCSC);
            var reader = new ReaderData(0);
            ((ReaderNoDeviceInterfacePcSc)reader._readerDeviceObj)._pcScDeviceName = "Virtual PCD 00 00";
            var test = new ReaderTest();
            test.StartTest(reader);
            test._testThread.Join();

            string log = File.ReadAllText(test._protocolFile);
            Assert.Contains("Start waiting for card", log);
            Assert.DoesNotContain("Connect succeeded", log);
            Assert.Contains(ReaderTest.TAG_TEST_ERR, log);

            lock (App.__log)
            {
                test.StartTest(reader);
                Assert.True(test.IsTestRunning());
            }
            test.Cancel();
            Assert.False(test.IsTestRunning());
            test._testThread.Join();
            test.Cancel();
            File.Delete(test._protocolFile);
        }

        // A command to a reader that is gone (vpcd has no third reader): connecting fails after
        // the context is made, and the context is released all the same.
        [Fact]
        public void ReaderCommand_ToAReaderThatIsGone_ReleasesItsContext()
        {
            var reader = new ReaderDeviceInterfacePcSc(0, false) { _pcScDeviceName = "Virtual PCD 00 02" };
            byte[] answer = new byte[10];
            reader.DevIoControl(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_GET_PNP_ID, null, ref answer);
            var context = (PCSC.ISCardContext)typeof(ReaderDeviceInterfacePcSc).GetField("_scardContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
            Assert.Throws<PCSC.Exceptions.PCSCException>(() => context.GetReaders());
        }

        // The reader object as dpcc's reader pages use it, with the reader's info answer set and
        // the control codes it sends kept.
        class SentToReader : ReaderDeviceInterfacePcSc
        {
            public byte[] Sent;
            public SentToReader() : base(0, false) { }
            public override void DevIoControl(uint rawControlCode, byte[] inBuffer, ref byte[] outBuffer) => Sent = inBuffer;
        }

        [Fact]
        public void EcaReader_HasItsKeypadAndGetsTheDisplayTimeoutAsTerminatedText()
        {
            var reader = new SentToReader();
            reader._jsonReaderInfo = Newtonsoft.Json.Linq.JObject.Parse("{\"reader\":{\"platform\":\"ECA\"},\"eca\":{\"hardware\":{\"features\":{\"keypad\":1}}}}");
            Assert.True(reader.IsReaderFeature(ReaderDeviceObj.EReaderFeature.KeyPad));

            reader.SetDisplayTimeout(2);
            Assert.Equal(0, reader.Sent[reader.Sent.Length - 1]);
            Assert.Equal(2, (int)Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.ASCII.GetString(reader.Sent, 0, reader.Sent.Length - 1))["display_timeout"]);
        }

        // A firmware container whose header is shorter than the 1058 bytes read for it: the entry
        // table and the files start at its header size.
        [Fact]
        public void FirmwareContainer_WithAShortHeader_GivesItsFiles()
        {
            byte[] content = new byte[900 + 288 + 5];
            BitConverter.GetBytes((ushort)900).CopyTo(content, 4);
            BitConverter.GetBytes((ushort)1).CopyTo(content, 20);
            System.Text.Encoding.ASCII.GetBytes("version.xml").CopyTo(content, 900 + 8);
            BitConverter.GetBytes(900 + 288).CopyTo(content, 900 + 264);
            BitConverter.GetBytes(5).CopyTo(content, 900 + 268);
            for (int i = 0; i < 5; i++)
                content[900 + 288 + i] = (byte)("<v/>\n"[i] ^ 0x75);
            string file = Path.Combine(_dir, "fw.brabenia");
            using (var stream = File.Create(file))
            {
                stream.Write(new byte[] { 0x23, 0xA6, 0x59, 0xD5 }, 0, 4);
                using (var gzip = new GZipStream(stream, CompressionMode.Compress))
                    gzip.Write(content, 0, content.Length);
            }

            var container = new TransferFileContainer(file);
            Assert.Equal("<v/>\n", TransferContainerDescriptor.memBlockToString(container.GetFileData("version.xml")));
        }

        // The progress of a firmware update with three modules, from the notify thread that
        // starts before version.xml fills the module list: the last module stays within 75-100.
        [Fact]
        public void FirmwareUpdateProgress_OfTheLastOfThreeModules_StaysWithin100()
        {
            var update = new ReaderFirmwareUpdate { _moduleList = new System.Collections.Generic.List<ReaderFirmwareUpdate.ReaderModule>(), _log = App.__log };
            uint highest = 0;
            update._firmwareUpdateStepDelegate = (percentage, status, userInteraction) => highest = Math.Max(highest, percentage);
            update._notifyThread = new System.Threading.Thread(update.NotifyThread);
            update._notifyThread.Start();
            System.Threading.Thread.Sleep(100);  // as while the package is read
            for (int i = 0; i < 3; i++)
                update._moduleList.Add(new ReaderFirmwareUpdate.ReaderModule());
            update.SetUiStatus(ReaderFirmwareUpdate.Status.LoadModules, 2);
            System.Threading.Thread.Sleep(1200);
            update.SetUiStatus(ReaderFirmwareUpdate.Status.FinishedSucessfull);
            update._notifyThread.Join();

            Assert.InRange(highest, 75u, 100u);
        }

        [Fact]
        public void LicenceCheck_RefusedByTheServer_LeavesTheFunctionUnlicensed()
        {
            // The licence server is the version file's lc URL, here a listener on this machine
            // that, like the stand-in, always refuses (-3002).
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            string query = null;
            listener.BeginGetContext(ar =>
            {
                var ctx = listener.EndGetContext(ar);
                query = ctx.Request.Url.Query;
                byte[] answer = System.Text.Encoding.UTF8.GetBytes("{\"status\":\"-3002\"}");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }, null);
            LoadVersionFile($"http://127.0.0.1:{port}/lc?ctid={{CTID}}&fid={{FID}}&hwid={{HWID}}&wait={{WAIT}}");

            // Serial and hardware tag come from the reader's answer to the info control code, which
            // only the vendor's reader gives; here that answer is set in its place.
            ParameterManager.SetParamInt(ParameterManager.ERegFolder.dpcc, ParameterManager.REG_ENT_FORCE_READER_ACCESS_METHODE, (int)ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfacePCSC);
            var reader = new ReaderData(0);
            ((ReaderDeviceInterfaceObj)reader._readerDeviceObj)._jsonReaderInfo = Newtonsoft.Json.Linq.JObject.Parse("{\"reader\":{\"serial\":\"4711\"},\"eca\":{\"hwstring\":\"ECA-1\"}}");
            var obj = new ServerReaderFunctionObj(reader, 2, "f2");
            var status = ServerReaderFunctionObj.OnlineLicenseStatus.Unknown;
            obj.StartCheck(ServerReaderFunctionObj.Modus.CheckOnce, (o, s) => status = s);
            obj._requestThread.Join();
            listener.Stop();

            Assert.Equal("?ctid=4711&fid=2&hwid=ECA&wait=0", query);
            Assert.Equal(ServerReaderFunctionObj.OnlineLicenseStatus.NotLicensed, status);
            Assert.Equal(ServerReaderFunctionObj.OnlineLicenseStatus.NotLicensed, obj._onlineLicenseStatus);
        }

        [Fact]
        public void LanguageDataBesideDpcc_GivesTheMainWindowCaptionsPerLanguage()
        {
            // dpcc reads the .lan files from its own folder, where the build puts them (CodeBase:
            // the test runner loads a shadow copy).
            Assert.True(LanguageManager.Init(Path.GetDirectoryName(new Uri(typeof(LanguageManager).Assembly.CodeBase).LocalPath)));

            Assert.True(LanguageManager.SetDefaultLanguage("de"));
            string de = LanguageManager.T(MainWindow.LM_SECTION, "labTabCardReader", LanguageManager.MissingTagResponse.Null);
            Assert.True(LanguageManager.SetDefaultLanguage("en"));
            string en = LanguageManager.T(MainWindow.LM_SECTION, "labTabCardReader", LanguageManager.MissingTagResponse.Null);

            Assert.False(string.IsNullOrEmpty(de));
            Assert.False(string.IsNullOrEmpty(en));
            Assert.NotEqual(de, en);
        }
    }
}
