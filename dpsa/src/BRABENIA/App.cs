/*
 * Holds static state and helpers shared across the process: starting and stopping the log,
 * run-mode flags, command-line switch lookups, per-user registry settings and choice of the upload
 * server URL. Program.Main sets the flags and starts the log before anything reads App.Log.
 * GetServerUrl prefers a /url= argument. Without one, it picks a default based on the flags or on
 * whether a machine-wide registry key exists, and a per-user registry value can override that
 * default.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Security.Principal;

namespace BRABENIA
{
    public class App
    {
        /// <summary>
        /// Null until StartLog runs; Log returns it without a check, so earlier callers get null.
        /// </summary>
        public static BrabeniaLogger __log = null;

        public const string REG_MAIN_PATH_LFU = "SOFTWARE\\DALTAVIK SCT\\SupportTool";
        public const string DEFAULT_URL_T0 = "https://support.vendor.example/uploads/ul.php";
        public const string DEFAULT_URL_T1 = "https://dp.vendor.example/sa/ul";
        public const string MAX_EXE_FILE_NAME = "";
        public const string REG_TAG_URL = "url";
        public const string REG_MAIN_PATH_DRIVER_PACKAGE = "SOFTWARE\\DALTAVIK SCT\\cyberJackDriverPackage";

        public static BrabeniaLogger Log { get { return __log; } }
        public static bool __noAdmin = false;
        public static bool __admin = false;
        /// <summary>
        /// Select the default upload URL in GetServerUrl, which sets one of them itself when both
        /// are false.
        /// </summary>
        public static bool __t0 = false;
        public static bool __t1 = false;
        public static string __updateUrl = "";

        /// <summary>
        /// The log file name is the assembly name plus "admin" or "non_admin", so elevated and
        /// non-elevated runs write separate files. Each run appends to its file, which is capped at
        /// 65535 bytes.
        /// </summary>
        public static void StartLog()
        {
                uint logFileMaxSizeBytes = 65535;
                __log = new BrabeniaLogger(string.Format(ParameterManager.AppLogDir + "\\{0}.{1}.log", Path.GetFileName(Assembly.GetExecutingAssembly().GetName().Name), (App.IsAdministrator()?"admin":"non_admin")), appendToLogOnStart: true, logFileMaxSizeBytes: logFileMaxSizeBytes);
                Log.Start();
                Log.Info("-------------------------------------------------");
        }

        public static void StopLog()
        {
            Log.Info("-------------------------------------------------");

            Log.Stop();
        }
        /// <summary>
        /// Returns defaultValue when the per-user key is missing (the null key throws and is
        /// caught), when the value is missing, or when it isn't a string (the cast throws).
        /// </summary>
        public static string GetParam(string param, string defaultValue)
        {
            string ret = defaultValue;
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(REG_MAIN_PATH_LFU, false))
                    ret = (string)rk.GetValue(param);
                if (ret == null)
                {
                    ret = defaultValue;
                }
            }
            catch (Exception)
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "/AA" does not count; the same holds for the
        /// other switch checks.
        /// </summary>
        public static bool IsAutoAnalyze()
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                if (s == "/aa")
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsAutoClose()
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                if (s == "/ac")
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsAppsOnly()
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                if (s == "/ao")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the 64-bit registry view so a 32-bit process also sees the 64-bit key. Only the
        /// key's existence matters, and any exception counts as not installed.
        /// </summary>
        public static bool IsDriverPackageInstalled()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey pathKey = baseKey.OpenSubKey(REG_MAIN_PATH_DRIVER_PACKAGE, false))
                if (pathKey != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// If /sa= appears more than once, the last one wins; "/sa=abc" yields "abc", and "" means
        /// no update was requested.
        /// </summary>
        public static string GetUpdateUrl()
        {
            string ret = "";
            string[] args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                if (s.StartsWith("/sa="))
                {
                    ret = s.Substring(4);
                }
            }
            return ret;
        }

        /// <summary>
        /// Skips the executable path at index 0 and every /sa= argument, adding a space after each
        /// one. For example, "/aa /sa=x /ac" becomes "/aa /ac ". Arguments are appended as is,
        /// without re-quoting.
        /// </summary>
        public static string GetParamListWithoutUpdateParam()
        {
            string ret = "";
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                string s = args[i];
                if (!s.StartsWith("/sa="))
                {
                    ret += s;
                    ret += " ";
                }
            }
            return ret;
        }

        /// <summary>
        /// Example without /url= and with both flags false: if the driver package key exists, __t1
        /// is set and the result is the "url" registry value or DEFAULT_URL_T1. Setting the flag
        /// makes later calls reuse that choice. __t0 is checked last, so when both flags are set,
        /// its default wins.
        /// </summary>
        public static string GetServerUrl()
        {
            string ret = "";
            string[] args = Environment.GetCommandLineArgs();
            foreach (string s in args)
            {
                if (s.StartsWith("/url="))
                {
                    ret = s.Substring(5);
                }
            }
            if (ret == "")
            {
                if (!__t0 && !__t1)
                {
                    if (App.IsDriverPackageInstalled())
                    {
                        __t1 = true;
                    }
                    else
                    {
                        __t0 = true;
                    }
                }
                if (__t1)
                {
                    ret = GetParam(REG_TAG_URL, DEFAULT_URL_T1);
                }
                if (__t0)
                {
                    ret = GetParam(REG_TAG_URL, DEFAULT_URL_T0);
                }
            }
            return ret;
        }

        public static string GetExeFileNameWithoutExtension()
        {
            return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Creates the download directory on every call so the returned path always has an existing
        /// folder; CreateDirectory does nothing if it already exists.
        /// </summary>
        public static string SystemAnalyzerExe() 
        {
            System.IO.Directory.CreateDirectory(ParameterManager.DriverPackageDownloadDir);
            return ParameterManager.DriverPackageDownloadDir + "\\sa.exe";
        }
    }
}
