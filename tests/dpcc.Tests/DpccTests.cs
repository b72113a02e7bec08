using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BRABENIA;
using driverPackageControlCenter;
using driverPackageControlCenter.Core;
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

        // A reader on port 0 as ReaderPnpManager builds it, PC/SC forced; the stand-in answers
        // the info control code (0x1773 -> 3235276) from the file PCSC_READERS names.
        ReaderData ConnectReader()
        {
            string file = Path.Combine(_dir, "readers.ini");
            File.WriteAllText(file, "[Other Reader 2]\n[DALTAVIK SCT Test 1]\natr=3B8F8001\ncontrol.3235276="
                + "{\"reader\":{\"status\":2,\"product_name\":\"SCT Test\",\"serial\":\"4711\",\"firmware_version\":\"03050100\",\"atr\":\"3b8f8001\"},\"eca\":{\"hwstring\":\"ECA-1\"}}\n");
            Environment.SetEnvironmentVariable("PCSC_READERS", file);
            ParameterManager.SetParamInt(ParameterManager.ERegFolder.dpcc, ParameterManager.REG_ENT_FORCE_READER_ACCESS_METHODE, (int)ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfacePCSC);
            var reader = new ReaderData(0);
            // The ATR poll runs for the process's life; in a test run it must not keep it alive.
            ((ReaderDeviceInterfacePcSc)reader._readerDeviceObj)._atrThread.IsBackground = true;
            return reader;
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

        [Fact]
        public void ReaderOverPcsc_GivesTheConnectedReadersData()
        {
            ReaderData reader = ConnectReader();
            Assert.Equal("SCT Test", reader.ReaderName);
            Assert.Equal("4711", reader.Serial);
            Assert.Equal("ECA", reader.HWtag);
            Assert.Equal("3.5.1", reader.FirmwareVersion.GetAsString(3));
            // The ATR poll rewrites it as spaced hex once it runs.
            Assert.Equal("3B8F8001", reader.PcScATR.Replace(" ", ""));
        }

        // A port takes the vendor's reader whose name ends in its number (port + 1); other
        // readers and ports without one are not supported.
        [Theory]
        [InlineData(0u, true)]
        [InlineData(1u, false)]
        public void PcscProbe_MatchesVendorReaderByPort(uint port, bool supported)
        {
            ConnectReader();
            Assert.Equal(supported, ReaderDeviceInterfacePcSc.IsDeviceInterfaceSupported(port));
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

            var obj = new ServerReaderFunctionObj(ConnectReader(), 2, "f2");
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
