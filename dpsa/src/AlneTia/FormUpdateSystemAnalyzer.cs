/*
 * Downloads the analyzer named by the /sa= switch to App.SystemAnalyzerExe() and shows the
 * progress. The dialog ends with OK when the file arrived and with Abort when the download failed.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using BRABENIA;
using driverPackageControlCenter;

namespace AlneTia
{
    public class FormUpdateSystemAnalyzer : Form
    {
        public const string LM_SECTION = "FormUpdateSystemAnalyzer";

        private Label labelStatus;
        private ProgressBar progressBarStatus;
        /// <summary>
        /// The download is started from the UI thread in formOnShown, so WebClient raises its
        /// progress and completion events back on that thread, and the handlers can set the
        /// controls directly.
        /// </summary>
        private WebClient _webClient = new WebClient();

        public FormUpdateSystemAnalyzer()
        {
            InitializeComponent();
            Text = LanguageManager.T(LM_SECTION, "WinTitle", LanguageManager.MissingTagResponse.Text);
            labelStatus.Text = LanguageManager.T(LM_SECTION, "labelStatus", LanguageManager.MissingTagResponse.Text);
            // ProgressPercentage goes straight into the bar, whose default range is 0 to 100.
            _webClient.DownloadProgressChanged += (s, e) => progressBarStatus.Value = e.ProgressPercentage;
            _webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
        }

        private void formOnShown(object sender, EventArgs e)
        {
            App.Log.Info("Downloading " + App.GetUpdateUrl() + " to " + App.SystemAnalyzerExe());
            // The download starts only once the dialog is visible, and the caller's ShowDialog
            // stays blocked until the completion handler sets a DialogResult.
            _webClient.DownloadFileAsync(new Uri(App.GetUpdateUrl()), App.SystemAnalyzerExe());
        }

        private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Setting DialogResult on a modal form closes it, and ShowDialog hands OK back to
                // the caller, which then starts the downloaded file.
                DialogResult = DialogResult.OK;
                return;
            }
            App.Log.Error("Download failed: " + e.Error.Message);
            MessageBox.Show(LanguageManager.T(LM_SECTION, "Error.Download.Message", LanguageManager.MissingTagResponse.Text).Replace("{ERR_INFO}", e.Error.Message), LanguageManager.T(LM_SECTION, "Error.Download.WinTitle", LanguageManager.MissingTagResponse.Text), MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Abort;
        }

        private void InitializeComponent()
        {
            labelStatus = new Label();
            progressBarStatus = new ProgressBar();
            SuspendLayout();

            labelStatus.AutoSize = true;
            labelStatus.Location = new System.Drawing.Point(24, 24);
            labelStatus.Name = "labelStatus";

            progressBarStatus.Location = new System.Drawing.Point(24, 56);
            progressBarStatus.Name = "progressBarStatus";
            progressBarStatus.Size = new System.Drawing.Size(456, 22);

            ClientSize = new System.Drawing.Size(504, 104);
            Controls.Add(labelStatus);
            Controls.Add(progressBarStatus);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = LM_SECTION;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Shown += new EventHandler(formOnShown);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
