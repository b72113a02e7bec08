/*
 * Shows the licence text in a read-only box and ends with OK when the user accepts or Cancel when
 * they decline. The constructor builds the controls and loads the licence text for the active
 * language. It then sets the window title and button captions from the language tables. The title
 * is chosen by whether the process runs as administrator. The outcome is reported only through
 * DialogResult.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BRABENIA;
using driverPackageControlCenter;

namespace AlneTia
{
    public class FormAccept : Form
    {
        /// <summary>
        /// Section name for the language-table lookups; InitializeComponent also uses it as the
        /// form's Name.
        /// </summary>
        public const string LM_SECTION = "FormAccept";

        private System.ComponentModel.IContainer components = null;
        private Button buttonAccept;
        private Button buttonCancel;
        private TextBox textBoxLicense;

        public FormAccept()
        {
            App.Log.Info("FormAccept.FormAccept() - Start");
            InitializeComponent();
            ReadText(ParameterManager.ActiveLanguageID);
            Text += string.Format(" V. {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            if (App.IsAdministrator())
                Text = LanguageManager.T(LM_SECTION, "WinTitleAdmin", LanguageManager.MissingTagResponse.Text).Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            else
                Text = LanguageManager.T(LM_SECTION, "WinTitleNoAdmin", LanguageManager.MissingTagResponse.Text).Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            buttonAccept.Text = LanguageManager.T(LM_SECTION, "buttonAccept", LanguageManager.MissingTagResponse.Text);
            buttonCancel.Text = LanguageManager.T(LM_SECTION, "buttonCancel", LanguageManager.MissingTagResponse.Text);
            App.Log.Info("FormAccept.FormAccept() - Stop");
        }

        /// <summary>
        /// Loads the embedded resource license_{langID}.txt and decodes it as UTF-8 into the
        /// licence box. Any failure is logged and retried once with "en". A missing resource counts
        /// as a failure: GetManifestResourceStream returns null, so CopyTo throws. If "en" fails
        /// too, the box keeps the text it already had.
        /// </summary>
        public void ReadText(string langID)
        {
            App.Log.Info("FormAccept.ReadText(lid='" + langID + "') - Start");
            try
            {
                string resourceName = string.Format("AlneTia.txt.license_{0}.txt", langID);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        textBoxLicense.Text = Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log.Info("#Exception: " + ex.Message);
                // This test ends the recursion, because the "en" attempt never retries itself.
                if (langID != "en")
                    ReadText("en");
            }
        }
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // On a modal form, setting DialogResult closes it and makes ShowDialog return this
            // value.
            DialogResult = DialogResult.Cancel;
        }

        private void buttonAccept_Click(object sender, EventArgs e)
        {
            // OK is the only result that means the licence was accepted.
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            buttonAccept = new Button();
            buttonCancel = new Button();
            textBoxLicense = new TextBox();
            SuspendLayout();

            buttonAccept.Location = new System.Drawing.Point(87, 606);
            buttonAccept.Margin = new Padding(4, 4, 4, 4);
            buttonAccept.Name = "buttonAccept";
            buttonAccept.Size = new System.Drawing.Size(184, 39);
            buttonAccept.TabIndex = 0;
            buttonAccept.Text = "# Akzeptieren";
            buttonAccept.UseVisualStyleBackColor = true;
            buttonAccept.Click += new EventHandler(buttonAccept_Click);

            buttonCancel.Location = new System.Drawing.Point(296, 606);
            buttonCancel.Margin = new Padding(4, 4, 4, 4);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(256, 39);
            buttonCancel.TabIndex = 1;
            buttonCancel.Text = "# Ablehnen und Beenden";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new EventHandler(buttonCancel_Click);

            textBoxLicense.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            textBoxLicense.Location = new System.Drawing.Point(87, 41);
            textBoxLicense.Margin = new Padding(4, 4, 4, 4);
            textBoxLicense.Multiline = true;
            textBoxLicense.Name = "textBoxLicense";
            textBoxLicense.ReadOnly = true;
            textBoxLicense.ScrollBars = ScrollBars.Both;
            textBoxLicense.Size = new System.Drawing.Size(1272, 530);
            textBoxLicense.TabIndex = 2;

            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1457, 672);
            Controls.Add(textBoxLicense);
            Controls.Add(buttonCancel);
            Controls.Add(buttonAccept);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(4, 4, 4, 4);
            Name = LM_SECTION;
            Text = "# DALTAVIK EVRIVIK Support Tool";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
