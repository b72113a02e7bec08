/*
 * Copies a log folder into a fresh temp directory, zips it as brabenia_<ticket>.zip in the temp
 * path, POSTs the zip with WebClient and parses the reply as JSON. Progress goes through a static
 * notifier at 85, 90 and 95 percent. Any failure is held until the zip and the copy are deleted,
 * then thrown as one exception whose message ends in an id: -11 for copy, zip or upload failures,
 * -10 for failures while reading the reply, or the server's nonzero status. A follow-up web
 * address in the reply is opened on both success and error.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using driverPackageControlCenter;

namespace AlneTia
{
    public class AlneTia
    {
        public delegate void ProgressNotifier(int percent, string text);
        /// <summary>
        /// Shared by all calls; each PackAndUploadLogFiles call replaces it before reporting.
        /// </summary>
        private static ProgressNotifier _progressNotifier;
        public const string LM_SECTION = "FormMain";
        public static string GetTemporaryDirectory()
        {
            // The random name gives each call its own empty folder.
            string tempDirectory = Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// Recurses into subdirectories first, then copies files; CopyTo does not overwrite, so the
        /// target is expected to be empty.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name));
        }

        public static void PackAndUploadLogFiles(string logPath, string url, string ticketID, ProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
            string tmpPath = GetTemporaryDirectory();
            // GetTempPath ends with a separator, so ticket 123 gives <temp>brabenia_123.zip.
            string zipfile = string.Format("{0}brabenia_{1}.zip", Path.GetTempPath(), ticketID);
            string errorMessage = "";
            JObject resp = null;
            System.Exception ex = null;
            try
            {
                // CreateFromDirectory fails if the zip already exists, so a leftover from an
                // earlier run is removed first.
                File.Delete(zipfile);
                _progressNotifier(85, LanguageManager.T(LM_SECTION, "Progress.CopyLogFiles", LanguageManager.MissingTagResponse.Text));
                CopyFilesRecursively(new DirectoryInfo(logPath), new DirectoryInfo(tmpPath));
                _progressNotifier(90, LanguageManager.T(LM_SECTION, "Progress.Packing", LanguageManager.MissingTagResponse.Text));
                System.IO.Compression.ZipFile.CreateFromDirectory(tmpPath, zipfile);

                _progressNotifier(95, LanguageManager.T(LM_SECTION, "Progress.Uploading", LanguageManager.MissingTagResponse.Text));
                WebClient wc = new WebClient();
                // The reply bytes are decoded as ASCII; a reply that is not a JSON object throws
                // here and is reported with id -11.
                resp = JObject.Parse(new ASCIIEncoding().GetString(wc.UploadFile(url, "POST", zipfile)));
            }
            catch (System.Exception e)
            {
                ex = e;
            }

            // Cleanup runs whether or not the upload worked, and its own errors are ignored so
            // they cannot replace the upload result.
            try
            {
                File.Delete(zipfile);
                Directory.Delete(tmpPath, true);
            }
            catch (System.Exception)
            {
                // nothing
            }

            int statusCode = -100;
            try
            {
                if (ex != null)
                {
                    errorMessage = string.Format("{0} (id: -11)", ex.Message);
                }
                else
                {
                    // A missing or non-numeric status throws and is reported with id -10.
                    statusCode = (int)resp["status"];
                    string statusDescription = (string)resp["status_desc"];

                    string followup_url = (string)resp["follow_up_url"];
                    if (statusCode != 0)
                    {
                        // For example, status 3 with description "busy" gives "busy (id: 3)".
                        errorMessage = string.Format("{0} (id: {1})", statusDescription, statusCode);
                    }
                    BRABENIA.App.Log.Debug("followup: " + followup_url);
                    // Open the Followup-URL also in case of an error.
                    if (followup_url != null && followup_url != "")
                    {
                        Uri followupUri;
                        // Only absolute http or https addresses are passed to the shell; anything
                        // else is just logged.
                        if (Uri.TryCreate(followup_url, UriKind.Absolute, out followupUri)
                            && (followupUri.Scheme == Uri.UriSchemeHttp || followupUri.Scheme == Uri.UriSchemeHttps))
                        {
                            BRABENIA.App.Log.Debug("starting: " + followupUri.AbsoluteUri);
                            System.Diagnostics.Process.Start(followupUri.AbsoluteUri);
                        }
                        else
                        {
                            BRABENIA.App.Log.Debug("followup is not a web address: " + followup_url);
                        }
                    }
                    else if (errorMessage == "")
                    {
                        // Reached only when the status is 0 and there is no follow-up address; no
                        // exception follows.
                        MessageBox.Show("No followup url!");
                    }
                }
            }
            catch (System.Exception e)
            {
                errorMessage = string.Format("{0} (id: -10)", e.Message);
            }

            // errorMessage stays empty unless a step failed, so a clean run returns normally.
            if (errorMessage != null && errorMessage != "")
            {
                throw new Exception(errorMessage);
            }
        }
    }
}
