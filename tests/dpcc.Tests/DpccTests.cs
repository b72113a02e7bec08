using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BRABENIA;
using driverPackageControlCenter;
using Xunit;

namespace dpcc.Tests
{
    // Runs dpcc's own code beneath the windows. App derives from WPF's Application, which Mono
    // lacks: every class that logs through App.Log needs that base type to load, so an empty
    // System.Windows.Application is handed to the loader; nothing here calls into WPF.
    public class DpccTests : IDisposable
    {
        static DpccTests()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (!e.Name.StartsWith("PresentationFramework,")) return null;
                var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
                var tb = ab.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Application", TypeAttributes.Public);
                tb.DefineDefaultConstructor(MethodAttributes.Public);
                tb.CreateType();
                return ab;
            };
        }

        readonly string _dir = Path.Combine(Path.GetTempPath(), "dpcc.Tests." + Guid.NewGuid().ToString("N"));

        // The constructor is compiled before the static one runs, so it must not name App itself.
        public DpccTests() => Setup();

        void Setup()
        {
            Directory.CreateDirectory(_dir);
            App.__log = new BrabeniaLogger(Path.Combine(_dir, "dpcc.log"), 0, 0);
        }

        public void Dispose() => Directory.Delete(_dir, true);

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
