/*
 * Tests for the App's ui.dat message dispatch, the German language lookup, logger message counts,
 * MemBlock bit access and global settings change notices. Each test instance creates its own temp
 * directory, points App's static logger there and writes a small language file. It then
 * initialises LanguageManager from that directory, and Dispose removes it. Dispatch tests swap the
 * static App.ShowMessageHandler to capture ids and null it afterwards. Tests that need App
 * internals build an App without running its constructor and reach private members by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using BRABENIA;
using driverPackageControlCenter;
using Xunit;

namespace dpui.Tests
{
    public class DpuiTests : IDisposable
    {
        /// <summary>
        /// Registration runs once, before the first instance is built, so it comes ahead of the
        /// Setup call that first names App.
        /// </summary>
        static DpuiTests()
        {
            WpfApplicationLoader.Register();
        }

        /// <summary>
        /// The GUID in "N" form gives 32 hex digits without dashes, so every instance gets a
        /// directory of its own.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dpui.Tests." + Guid.NewGuid().ToString("N"));

        // The constructor is compiled before the static one runs, so it must not name App itself.
        public DpuiTests() => Setup();

        void Setup()
        {
            Directory.CreateDirectory(_dir);
            App.__log = new BrabeniaLogger(Path.Combine(_dir, "dpui.log"), 0, 0);
            // The language file is written before LanguageManager.Init reads the directory. The
            // source's \\n puts a literal backslash-n into the file, which the first test expects
            // back as a real newline.
            File.WriteAllText(Path.Combine(_dir, "dp_de.lan"),
                "[file]\nid=de\nversion=1\nlanguage=Deutsch\ndate=2024-01-01\n" +
                "[AppUiManager]\nMessage.5.Text=<b>Bitte PIN eingeben</b>\\nam Kartenleser (ä)\n");
            LanguageManager.Init(_dir);
            LanguageManager.SetDefaultLanguage("de");
        }

        /// <summary>
        /// The recursive delete also takes the log, the language file and ui.dat with it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Records each id passed to the handler, in call order. The lock guards the list in case
        /// the handler is called from another thread, and the finally clears the handler even if
        /// run throws.
        /// </summary>
        static List<int> Dispatched(Action run)
        {
            var ids = new List<int>();
            App.ShowMessageHandler = id => { lock (ids) ids.Add(id); };
            try { run(); } finally { App.ShowMessageHandler = null; }
            return ids;
        }

        [Fact]
        public void UiDatMessage_IsReadFromTheWatchedFileAndTurnedIntoTheShownText()
        {
            // App's constructor hooks WPF's dispatcher, so the watcher runs on an App made without it.
            var app = (App)FormatterServices.GetUninitializedObject(typeof(App));
            // Points the uninitialized App at the temp ui.dat, which is created empty before the
            // watch starts.
            typeof(App).GetField("__datFileFilePath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, Path.Combine(_dir, "ui.dat"));
            File.WriteAllText(Path.Combine(_dir, "ui.dat"), "");
            var got = new ManualResetEventSlim();
            int msgID = -1;
            App.ShowMessageHandler = id => { msgID = id; got.Set(); };
            // The wait gives the watcher up to 10 seconds to report the #5 written below.
            typeof(App).GetMethod("StartWatch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);

            File.WriteAllText(Path.Combine(_dir, "ui.dat"), "#5\r\n");

            Assert.True(got.Wait(10000));
            App.ShowMessageHandler = null;
            Assert.Equal(5, msgID);
            // The lookup MainWindow.onShowMessageExec makes before it shows the text.
            Assert.Equal("<b>Bitte PIN eingeben</b>\nam Kartenleser (ä)",
                LanguageManager.T(App.LM_SECTION, string.Format("Message.{0}.Text", msgID), LanguageManager.MissingTagResponse.Text));
        }

        [Theory]
        [InlineData(new[] { "#5", "#5", "#6" }, new[] { 5, 6 })]          // a repeated id is dispatched once
        [InlineData(new[] { "#100", "#100" }, new[] { 100, 100 })]         // the test message always
        [InlineData(new[] { "#5", "#0", "#0" }, new[] { 5, 0 })]           // 0 closes, once
        [InlineData(new[] { "#abc", "ready", " #7" }, new int[0])]         // no number or no leading '#': dropped
        public void UiDatMessages_AreDispatchedByTheirIdRules(string[] texts, int[] expected)
        {
            var app = (App)FormatterServices.GetUninitializedObject(typeof(App));
            // An uninitialized App holds 0 here, and the third row shows a repeated 0 is dropped,
            // so -1 keeps a first #0 from counting as a repeat. Trace: #5, #0, #0 dispatches 5,
            // then 0, and drops the second 0.
            typeof(App).GetField("_lastID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, -1);
            var onChanged = typeof(App).GetMethod("OnUiNotifyFileChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            var ids = Dispatched(() =>
            {
                foreach (string text in texts)
                {
                    File.WriteAllText(Path.Combine(_dir, "ui.dat"), text);
                    // Calling the handler directly with a Changed event for ui.dat makes each
                    // dispatch finish before the next write, with no watcher involved.
                    onChanged.Invoke(app, new object[] { null, new FileSystemEventArgs(WatcherChangeTypes.Changed, _dir, "ui.dat") });
                }
            });
            Assert.Equal(expected, ids);
        }

        [Fact]
        public void MessageIdWithoutText_ShowsTheMissingTagText()
        {
            // The file defines only Message.5.Text, so id 9 falls back to the missing-tag text.
            Assert.Equal("# missing tag #", LanguageManager.T(App.LM_SECTION, "Message.9.Text", LanguageManager.MissingTagResponse.Text));
        }

        [Fact]
        public void MessageCount_CountsTheLevelsUpToTheGivenOne()
        {
            var log = new BrabeniaLogger(Path.Combine(_dir, "count.log"), 0, 0);
            log.Debug("d");
            log.Warning("w");
            log.Error("e1");
            log.Error("e2");
            // Trace: one Debug, one Warning and two Error calls give 2 at Error and 4 at All.
            Assert.Equal(2u, log.GetMessageCount((uint)BrabeniaLogger.Level.Error));
            Assert.Equal(4u, log.GetMessageCount((uint)BrabeniaLogger.Level.All));
        }

        [Fact]
        public void MemBlockBit_ReadsBackTheBitThatWasSet()
        {
            // Trace: "00 00" is two bytes. Bit 0 is the top bit of the first byte (0x80) and bit 9
            // is the second-highest bit of the second byte (0x40). The string keeps a trailing
            // space.
            var block = new MemBlock("00 00");
            block.SetBit(0, true);
            block.SetBit(9, true);
            Assert.Equal(1, block.GetBit(0));
            Assert.Equal(1, block.GetBit(9));
            Assert.Equal("80 40 ", block.GetAsString());
            block.SetBit(0, false);
            Assert.Equal(0, block.GetBit(0));
        }

        [Fact]
        public void GlobalSettings_AreKeptAndReadBackAfterTheChangeNotice()
        {
            // This test uses the real driver package data directory, not the temp one, so
            // DimDesktop is restored in finally.
            Directory.CreateDirectory(ParameterManager.DriverPackageDataDir);
            GlobalSettings.Setup();
            int before = ParameterManager.DimDesktop;
            int readBack = -1;
            var got = new ManualResetEventSlim();
            GlobalSettings.SettingsChangedDelegate onChanged = () => { readBack = ParameterManager.DimDesktop; got.Set(); };
            GlobalSettings.SettingsChangedHandler += onChanged;
            try
            {
                // As MainWindow.onDimSliderChanged does it.
                ParameterManager.DimDesktop = before == 3 ? 4 : 3;
                GlobalSettings.SettingsChanged("dpui");

                // The notice may arrive on another thread, hence the wait before reading readBack.
                Assert.True(got.Wait(10000));
                Assert.Equal(before == 3 ? 4 : 3, readBack);
                Assert.EndsWith("#dpui", File.ReadAllText(ParameterManager.GlobalSettingsChangedDataFileNamePath));
            }
            finally
            {
                GlobalSettings.SettingsChangedHandler -= onChanged;
                ParameterManager.DimDesktop = before;
            }
        }
    }
}
