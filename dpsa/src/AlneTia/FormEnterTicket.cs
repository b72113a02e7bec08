/*
 * Asks for the support ticket ID. OK takes a valid ID, No saves the logs without an upload and
 * Cancel ends the tool; the outcome is reported through DialogResult and TicketID.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using driverPackageControlCenter;

namespace AlneTia
{
    /// <summary>
    /// OK closes the form only after TicketID passes CheckTicketID, while No and Cancel close it
    /// through their preset DialogResult values, and Escape maps to Cancel.
    /// </summary>
    public class FormEnterTicket : Form
    {
        public const string LM_SECTION = "FormEnterTicket";

        private Label labelTicketID;
        private TextBox textBoxTicketID;
        private Button buttonOK;
        private Button buttonNo;
        private Button buttonCancel;

        public string TicketID
        {
            // Trimmed, so " 123 " is checked and returned as "123".
            get { return textBoxTicketID.Text.Trim(); }
        }

        public FormEnterTicket()
        {
            InitializeComponent();
            Text = LanguageManager.T(LM_SECTION, "WinTitle", LanguageManager.MissingTagResponse.Text);
            labelTicketID.Text = LanguageManager.T(LM_SECTION, "labelTicketID", LanguageManager.MissingTagResponse.Text);
            buttonOK.Text = LanguageManager.T(LM_SECTION, "buttonOK", LanguageManager.MissingTagResponse.Text);
            buttonNo.Text = LanguageManager.T(LM_SECTION, "buttonNo", LanguageManager.MissingTagResponse.Text);
            buttonCancel.Text = LanguageManager.T(LM_SECTION, "buttonCancel", LanguageManager.MissingTagResponse.Text);
        }

        /// <summary>
        /// A ticket ID is a number of digits; anything else throws.
        /// </summary>
        public static void CheckTicketID(string ticketID)
        {
            // Only ASCII '0' to '9' pass: "", "12a" and other Unicode digits all throw.
            if (string.IsNullOrEmpty(ticketID) || !ticketID.All(c => c >= '0' && c <= '9'))
                throw new ArgumentException("invalid ticket ID: " + ticketID);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                CheckTicketID(TicketID);
                // Setting DialogResult closes the modal form; when the check throws, the form
                // stays open so the entry can be corrected.
                DialogResult = DialogResult.OK;
            }
            catch (Exception)
            {
                // The error texts come from FormMain's section, with {TICKET_ID} replaced by the
                // trimmed entry.
                MessageBox.Show(LanguageManager.T(FormMain.LM_SECTION, "Error.InvTicketNumber.Message", LanguageManager.MissingTagResponse.Text).Replace("{TICKET_ID}", TicketID), LanguageManager.T(FormMain.LM_SECTION, "Error.InvTicketNumber.WinTitle", LanguageManager.MissingTagResponse.Text), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void InitializeComponent()
        {
            labelTicketID = new Label();
            textBoxTicketID = new TextBox();
            buttonOK = new Button();
            buttonNo = new Button();
            buttonCancel = new Button();
            SuspendLayout();

            labelTicketID.AutoSize = true;
            labelTicketID.Location = new System.Drawing.Point(24, 24);
            labelTicketID.Name = "labelTicketID";

            textBoxTicketID.Location = new System.Drawing.Point(24, 52);
            textBoxTicketID.Name = "textBoxTicketID";
            textBoxTicketID.Size = new System.Drawing.Size(456, 22);
            textBoxTicketID.TabIndex = 0;

            buttonOK.Location = new System.Drawing.Point(24, 96);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new System.Drawing.Size(144, 32);
            buttonOK.TabIndex = 1;
            buttonOK.Click += new EventHandler(buttonOK_Click);

            buttonNo.DialogResult = DialogResult.No;
            buttonNo.Location = new System.Drawing.Point(180, 96);
            buttonNo.Name = "buttonNo";
            buttonNo.Size = new System.Drawing.Size(144, 32);
            buttonNo.TabIndex = 2;

            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(336, 96);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(144, 32);
            buttonCancel.TabIndex = 3;

            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(504, 148);
            Controls.Add(labelTicketID);
            Controls.Add(textBoxTicketID);
            Controls.Add(buttonOK);
            Controls.Add(buttonNo);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = LM_SECTION;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
