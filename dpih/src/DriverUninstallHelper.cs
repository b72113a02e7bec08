/*
 * Finds driver packages in the Windows INF folder whose text contains a fixed marker string and
 * removes them with pnputil. GetOemFileList scans the folder and parses each match's version and
 * date. EnumerateDriverVersions only logs that list. UninstallAllDriver requires an administrator
 * token, finds the highest version and calls UninstallOemFile for each file, optionally sparing
 * the highest. All progress goes through LogLineDelegate, so output is dropped when no handler is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace BRABENIA
{
    public partial class DriverUninstallHelper
    {
        /// <summary>
        /// Signature of the handler that receives every progress line written by this class.
        /// </summary>
        public delegate void OnLogLineDelegate(string logLine);

        #region members
        public OnLogLineDelegate LogLineDelegate
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// One matching INF file: its path, bare name, full text, and the version and date parsed
        /// from that text; the bare name is what pnputil receives for deletion.
        /// </summary>
        public class OemFileData
        {
            public string _filePathName;
            public string _fileName;
            public string _fileContent;
            public Version _driverVersion;
            public string _driverDate;
        }

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role;
        /// UninstallAllDriver checks this before touching any driver.
        /// </summary>
        public static bool IsElevated()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public List<OemFileData> GetOemFileList()
        {
            List<OemFileData> oemFileList = new List<OemFileData>();
            // Only the top level of the Windows folder's inf subfolder is searched.
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\inf";
            foreach (var filePath in Directory.EnumerateFiles(folderPath, "*.inf", SearchOption.TopDirectoryOnly))
            {
                // Each INF is read whole; the marker test is a case-sensitive substring match
                // anywhere in the text.
                string data = File.ReadAllText(filePath);
                if (data.Contains(@"DALTAVIK SCT"))
                {
                    // GetData is called with true for the version text and with false for the
                    // date.
                    OemFileData oemFileData = new OemFileData()
                    {
                        _fileName = Path.GetFileName(filePath),
                        _filePathName = filePath,
                        _fileContent = data,
                        _driverDate = GetData(data, false),
                        _driverVersion = new Version(GetData(data, true))
                    };
                    oemFileList.Add(oemFileData);
                }
            }
            return oemFileList;
        }

        public bool UninstallOemFile(OemFileData oemFileData)
        {
            bool ret = false;
            log("Uninstalling driver - start");
            log(" - oem:     " + oemFileData._fileName);
            log(" - version: " + oemFileData._driverVersion.GetAsString(4));
            log(" - date:    " + oemFileData._driverDate);
            try
            {
                string pathExe = System.Environment.SystemDirectory + @"\pnputil.exe";
                log(" - exe:    " + pathExe);
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = pathExe;
                // The file name is quoted, and /uninstall is passed with /delete-driver;
                // UseShellExecute must be false for the output redirection to work.
                processStartInfo.Arguments = "/delete-driver " + "\"" + oemFileData._fileName + "\"" + " /uninstall";
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardOutput = true;
                log(" starting process...");
                Process pnputilProcess = new Process();
                pnputilProcess.StartInfo = processStartInfo;
                // Each stdout line is logged as it arrives, but only after BeginOutputReadLine
                // starts the asynchronous read.
                pnputilProcess.OutputDataReceived += (sender, args) => log(" ==> " + args.Data);
                pnputilProcess.Start();
                pnputilProcess.BeginOutputReadLine();
                log(" process running, wait for exit...");
                pnputilProcess.WaitForExit();
                log(string.Format(" process exit with: {0}", pnputilProcess.ExitCode));
                // 3010: deleted, a restart is needed
                ret = (pnputilProcess.ExitCode == 0 || pnputilProcess.ExitCode == 3010);
                pnputilProcess.Close();
            }
            catch (System.ComponentModel.Win32Exception exp)
            {
                // Raised when pnputil cannot be started; its error codes are logged and the method
                // returns false.
                log("Win32Exception: " + exp.Message);
                log("errorCode: " + exp.ErrorCode.ToString());
                log("native errorCode: " + exp.NativeErrorCode.ToString());
                log("source: " + exp.Source);
                Exception baseException = exp.GetBaseException();
                log("baseException: " + baseException.Message);
            }
            catch (Exception exp)
            {
                // Any other failure also returns false instead of propagating, so
                // UninstallAllDriver goes on with the next file.
                log(" exception: " + exp.Message);
            }
            log(string.Format(" success: {0}", ret));
            log("Uninstalling driver - stop");
            return ret;
        }

        private void log(string line)
        {
            LogLineDelegate?.Invoke(line);
        }

        /// <summary>
        /// Only reads and logs, with no privilege check; returns the number of matching INF files.
        /// </summary>
        public int EnumerateDriverVersions()
        {
            log("------------------------------------------------");
            log("Enumerating OEM-files...");
            List<OemFileData> oemFileList = GetOemFileList();
            foreach (var oemFile in oemFileList)
            {
                log(oemFile._fileName + " -> V. " + oemFile._driverVersion.GetAsString(4) + " :: " + oemFile._driverDate);
            }
            log(string.Format("OEM files found: {0}", oemFileList.Count));
            return oemFileList.Count;
        }

        public int UninstallAllDriver(bool keepLast)
        {
            log("------------------------------------------------");
            if (!IsElevated())
            {
                log("!! You need elevated privilege to run this function.");
                log("!! Start this app elevated!!");
                // -1 separates a refused run from a run that deleted zero files.
                return -1;
            }
            log("Deleting all driver versions...");
            log(string.Format(" - keepLast: {0}", keepLast));

            List<OemFileData> oemFileList = GetOemFileList();
            int deletedCount = 0;
            // find max version
            Version maxVersion = new Version();
            foreach (var oemFile in oemFileList)
            {
                if (oemFile._driverVersion > maxVersion)
                {
                    maxVersion = oemFile._driverVersion;
                }
            }
            log(string.Format("Driver versions found: {0}", oemFileList.Count));
            log(string.Format("Max driver version: V. " + maxVersion.GetAsString(4)));

            // un-install all driver versions
            foreach (var oemFile in oemFileList)
            {
                if (keepLast && oemFile._driverVersion == maxVersion)
                {
                    // skip last driver version
                }
                else
                {
                    // Only uninstalls with exit code 0 or 3010 count; failures are logged and
                    // skipped.
                    if (UninstallOemFile(oemFile))
                    {
                        deletedCount++;
                    }
                }
            }
            log("");
            log(string.Format("Driver versions deleted: {0}", deletedCount));
            return deletedCount;
        }
    }
}
