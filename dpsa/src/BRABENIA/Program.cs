/*
 * Entry point: installs global exception handlers, reads run-mode flags from the executable name,
 * starts the log and loads UI texts with language fallbacks. If a /sa= argument is given, it runs
 * the update dialog, starts the updated analyzer with the remaining arguments and exits. Otherwise
 * it handles elevation by a forced restart, a user prompt or no check at all. A restart ends this
 * instance; if not restarted, it shows the acceptance dialog and runs the main form.
 */
using driverPackageControlCenter;
using AlneTia;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BRABENIA
{
    static class Program
    {
        public const string LM_SECTION = "App";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // SetUnhandledExceptionMode must be called before any window is created, so the
            // handlers are set up first.
            Application.ThreadException += new ThreadExceptionEventHandler(Form1_UIThreadException);

            // Add the event handler for handling non-UI thread exceptions to the event.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var exeName = App.GetExeFileNameWithoutExtension().Split('_');
            App.__noAdmin = exeName.Any("_n".Contains);
            App.__admin = exeName.Any("_a".Contains);
            App.__t0 = exeName.Any("_t0".Contains);
            App.__t1 = exeName.Any("_t1".Contains);
            // The flags are set before the log starts, and the log starts before language loading,
            // because everything below logs through App.Log.
            App.StartLog();

            LanguageManager.InitFromResources();
            // Tries the configured language, then "en", then "de". If none loads, a fixed English
            // message box is shown and the program exits.
            LanguageManager.SetDefaultLanguage(ParameterManager.ActiveLanguageID);
            if (!LanguageManager.IsOK)
            {
                LanguageManager.SetDefaultLanguage("en");
            }
            if (!LanguageManager.IsOK)
            {
                LanguageManager.SetDefaultLanguage("de");
            }
            if (!LanguageManager.IsOK)
            {
                MessageBox.Show("Can't load language data.", "Driver Package Installation Helper", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            App.Log.Info($"Starting LogFileUploader V {versionInfo.FileVersion}");
            App.Log.Info($"IsAdministrator: {App.IsAdministrator()}");
            App.Log.Info($"noAdmin: {App.__noAdmin}");
            App.Log.Info($"Admin: {App.__admin}");
            App.Log.Info($"t0:  {App.__t0}");
            App.Log.Info($"t1:  {App.__t1}");
            App.Log.Info($"sa:  {App.GetUpdateUrl()}");
            App.Log.Info($"lan: {ParameterManager.ActiveLanguageID}");
            App.Log.Info($"lan-ok: {LanguageManager.IsOK}");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Update mode ends the process either way; the analyzer is started only when the
            // dialog returns OK, and the /sa= switch is not forwarded to it.
            if (App.GetUpdateUrl() != "")
            {
                App.Log.Info("Updating sa version...");
                var FormUpdateSA = new FormUpdateSystemAnalyzer();
                if (FormUpdateSA.ShowDialog() == DialogResult.OK)
                {
                    App.Log.Info("OK, sa successfully updated!");
                    var saApp = new Process();
                    saApp.StartInfo.FileName = App.SystemAnalyzerExe();
                    saApp.StartInfo.Arguments = App.GetParamListWithoutUpdateParam();
                    saApp.Start();
                }
                else
                {
                    App.Log.Info("Error, updateing sa!");
                }
                return;
            }
            
            // __noAdmin skips every elevation check. __admin restarts elevated without asking.
            // Otherwise, a non-administrator is asked first. After a restart this instance stops
            // its log and exits, and the new process continues.
            if (!App.__noAdmin)
            {
                if (App.__admin)
                {
                    if (!App.IsAdministrator())
                    {
                        // The current instance exits whether or not the elevated start succeeded.
                        StartElevated();
                        App.Log.Info("-------------------------------------------------");
                        App.StopLog();
                        return;
                    }
                }
                else
                {
                    if (App.IsAdministrator() == false)
                    {
                        App.Log.Info("Asking user to elevate app...");
                        // The dialog title has {VERSION} replaced with the assembly version.
                        if (MessageBox.Show(
                            LanguageManager.T(LM_SECTION, "Message.AskForAdmin.Message", LanguageManager.MissingTagResponse.Text), 
                            LanguageManager.T(LM_SECTION, "Message.AskForAdmin.WinTitle", LanguageManager.MissingTagResponse.Text).Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString()), MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                            == DialogResult.Yes)
                        {
                            StartElevated();
                            App.Log.Info("-------------------------------------------------");
                            App.StopLog();
                            return;
                        }
                        else
                        {
                            App.Log.Info("User decided to run app not elevated...");
                        }
                    }
                }
            }

            var formAccept = new AlneTia.FormAccept();
            // Any result other than OK ends the program before the main form is created.
            if (formAccept.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // Exceptions escaping the message loop are swallowed so that StopLog below still runs.
            try
            {
                Application.Run(new FormMain());
            } catch (Exception)
            {
            }

            App.StopLog();
        }
 

        /// <summary>
        /// Relaunches this executable with the "runas" verb, which requests elevation, and forwards
        /// every argument after index 0 with a leading space. If elevation is declined or the start
        /// fails, an exception is thrown, caught, logged and shown in an error box. Returns true
        /// only when a process object was obtained.
        /// </summary>
        private static bool StartElevated()
        {
            App.Log.Info("OK, starting app elevated...");

            Process p = null;
            try
            {
                ProcessStartInfo procInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                procInfo.Verb = "runas";
                string[] args = Environment.GetCommandLineArgs();
                for (int i=1; i< args.Length; i++)
                {
                    procInfo.Arguments += " " + args[i];
                }
                p = Process.Start(procInfo); // Start with elevated rights..
                if (p == null)
                {
                    App.Log.Fatal("Can't start process");
                }
                else
                {
                    App.Log.Info("Process started elevated");
                }
            }
            catch (Exception ex)
            {
                App.Log.Fatal("Can't start process (e: " + ex.Message);
                MessageBox.Show("Kann Anwendung nicht starten!", "DALTAVIK SCT - SystemAnalyzer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return p != null;
        }


        /// <summary>
        /// Shows the full exception text and leaves the application running. If that box can't be
        /// shown, it tries a plain fallback box and then always calls Application.Exit.
        /// </summary>
        private static void Form1_UIThreadException(object sender, ThreadExceptionEventArgs t)
        {
            try
            {
                MessageBox.Show("An Forms error occurred with the following information:\n\n" + t.Exception?.ToString());
            }
            catch
            {
                try
                {
                    MessageBox.Show("Fatal Windows Forms Error", "Fatal Windows Forms Error",
                        MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Shows only the stack trace. If ExceptionObject is not an Exception, the cast throws and
        /// the fallback box is shown before Application.Exit.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // All exceptions that cannot be caught end here...
            // We cannot prevent from being closing...

            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                MessageBox.Show("An application error occurred with the following information:\n\n" + "Stack Trace:\n" + ex.StackTrace);
            }
            catch (Exception exc)
            {
                try
                {
                    MessageBox.Show("Fatal Non-UI Error", "Fatal Non-UI Error. Could not write the error to the event log. Reason: "
                        + exc.Message, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }
        }
    }
}
