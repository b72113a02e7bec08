/*
 * Collects diagnostics for one ticket and shows their progress. The constructor writes two
 * embedded helper executables to disk. It then takes the ticket ID from the executable's name,
 * from auto-analyze mode, or from a ticket dialog. On load the form enters Running, which starts a
 * short timer; the timer runs Exec, which analyzes the system, writes the report, copies the setup
 * log into the log folder, and uploads that folder unless the ID is empty. Closing the form
 * deletes the helpers.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

using driverPackageControlCenter;
using BRABENIA;

namespace AlneTia
{
  public class FormMain : Form
  { public bool _useDevServer;
    /// <summary>
    /// Marker in the executable's file name before the ticket ID; the ID runs to the next
    /// EXE_PARAM_SEPERATOR or to the end of the name.
    /// </summary>
    public const string EXE_TICKETID_PRE      = "_tn_";
    public const string EXE_NO_ADMIN         = "_n";
    public const string EXE_ADMIN             = "_a";
    public const string EXE_T0                = "_t0";
    public const string EXE_T1                = "_t1";
    public const string EXE_PARAM_SEPERATOR   = "_";
    public const string LOG_FILE_NAME         = "sysinfos.log";

    public bool _autoAnalyze    = false;
    /// <summary>
    /// The state decides the flow. null means no ticket was chosen, and the form closes on load. An
    /// empty string means the logs are only saved locally. Any other value, including "aa", is sent
    /// as the ticket for the upload.
    /// </summary>
    public string _ticketID  = null;
    public const string LM_SECTION = "FormMain";
    public string LogFilePath
    { get { return @"C:\ProgramData\DALTAVIK EVRIVIK\Log"; } }
    public string LogFilePathName
    { get { return LogFilePath + @"\" + LOG_FILE_NAME; } }
    private System.Windows.Forms.Timer _startTimer = new System.Windows.Forms.Timer();
    private ToolTip _toolTip;
    private WorkingMode _workingMode = WorkingMode.Unknown;
    /// <summary>
    /// Embedded under "&lt;namespace&gt;.exe.&lt;name&gt;", written to SystemAnalyzer.GetExeDir()
    /// by ExeExtract, which makes that folder, and deleted with it by ExeCleanup.
    /// </summary>
    private readonly string[] _exeFiles = new string[] { "WinScardHelper32.exe", "WinScardHelper64.exe" };

    private System.ComponentModel.IContainer components = null;
    private Button buttonMain;
    private ProgressBar progressBarStatus;
    private Label labelStatus;

    public FormMain()
    {
      App.Log.Info("FormMain.FormMain () - Start");
      InitializeComponent();

      if (App.IsAdministrator())
        Text = LanguageManager.T( LM_SECTION, "WinTitleAdmin", LanguageManager.MissingTagResponse.Text).Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
      else
        Text = LanguageManager.T(LM_SECTION, "WinTitleNoAdmin", LanguageManager.MissingTagResponse.Text).Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString());

      buttonMain.Text = driverPackageControlCenter.LanguageManager.T( LM_SECTION, "buttonMain.Start", LanguageManager.MissingTagResponse.Text);
      // If extraction fails, an error is shown and Close is called, but construction still goes
      // on.
      ExeExtract();
      bool ticketIdInFileName = false;
      var exeFileName = App.GetExeFileNameWithoutExtension();
      string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
      App.Log.Info(String.Format(" - exe: {0}",exe));
      App.Log.Info(String.Format(" - exeFileName: {0}",exeFileName));
      int index = exeFileName.IndexOf( EXE_TICKETID_PRE);
      // Example: for "tool_tn_12345_a" the marker is found at 4, the text after it is "12345_a",
      // and cutting at the next "_" gives "12345". A marker at position 0 is ignored, because the
      // test needs an index greater than zero.
      if( index > 0)
      { var ticketIdString = exeFileName.Substring( index + EXE_TICKETID_PRE.Length);
        index = ticketIdString.IndexOf( EXE_PARAM_SEPERATOR);
        if (index > -1)
          ticketIdString = ticketIdString.Substring( 0, index);
        App.Log.Info(String.Format("extracted ticketID string: {0}", ticketIdString));
        try
        { 
          // When the extracted ID itself ends in EXE_NO_ADMIN, that many characters are removed
          // from its end; a flag after the separator was already cut off above.
          if( ticketIdString.EndsWith( EXE_NO_ADMIN))
            ticketIdString = ticketIdString.Substring( 0, ticketIdString.Length - EXE_NO_ADMIN.Length);
          _ticketID = ticketIdString;
          // CheckTicketID can throw an exception if invalid.
          FormEnterTicket.CheckTicketID( _ticketID);
          ticketIdInFileName = true;
          App.Log.Info(String.Format("ticketID  is valid: {0}", _ticketID));
        }
        catch (Exception)
        { MessageBox.Show( LanguageManager.T( LM_SECTION, "Error.InvTicketNumber.Message", LanguageManager.MissingTagResponse.Text).Replace( "{TICKET_ID}", _ticketID), LanguageManager.T( LM_SECTION, "Error.InvTicketNumber.WinTitle", LanguageManager.MissingTagResponse.Text), MessageBoxButtons.OK, MessageBoxIcon.Error);
          App.Log.Warning(String.Format("# ticketID number is invalid: {0}", _ticketID));
          // After an invalid ID the flag stays false, so outside auto-analyze mode the ticket
          // dialog below still asks for one.
          _ticketID = "";
        }
      }
      else
      { App.Log.Info("no valid ticket header");
        // Auto-analyze mode skips the dialog and uses "aa" as a non-empty ticket, so the logs are
        // uploaded.
        if( App.IsAutoAnalyze())
          _ticketID = "aa";
      }
      App.Log.Info(String.Format(" - ticketIdInFileName: {0}", ticketIdInFileName.ToString()));

      if( !ticketIdInFileName && !App.IsAutoAnalyze())
      { FormEnterTicket dlg = new FormEnterTicket();
        // OK takes the typed ticket. No sets an empty ID, which means save only. Any other result
        // leaves _ticketID unchanged, deletes the helpers and closes.
        switch( dlg.ShowDialog())
        {
          case DialogResult.OK:
            _ticketID = dlg.TicketID;
            App.Log.Info(String.Format("ticketID id from dialog: {0}", _ticketID));
            break;
          case DialogResult.No:
            _ticketID = "";
            App.Log.Info("no ticketID");
            break;
          default:
            App.Log.Info("dialog canceled -> closeing tool");
            ExeCleanup();
            Close();
            return;
        }
      }
      App.Log.Info("FormMain.FormMain () - Stop");
    }

    /// <summary>
    /// True only for the empty string; a null ID is not counted as save-only.
    /// </summary>
    public bool isOnlyCreateLogFile()
    { return _ticketID == ""; }

    /// <summary>
    /// Overwrites any existing file of the same name. If the resource is missing, resource is null,
    /// so CopyTo throws and ExeExtract reports the error.
    /// </summary>
    public void WriteResourceToFile(string fileName)
    {
      string resourceName = String.Format("{0}.exe.{1}", typeof(FormMain).Namespace, fileName);
      using ( var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
      { using ( FileStream fs =  new FileStream( SystemAnalyzer.GetExeDir() + @"\" + fileName, FileMode.Create, FileAccess.Write))
          resource.CopyTo(fs);
      }
    }

    public void ExeExtract()
    {
      try
      { Directory.CreateDirectory( SystemAnalyzer.GetExeDir());
        foreach( string filename in _exeFiles)
          WriteResourceToFile( filename);
      }
      catch( Exception )
      { MessageBox.Show( LanguageManager.T( LM_SECTION, "Error.Extract.Message", LanguageManager.MissingTagResponse.Text), LanguageManager.T( LM_SECTION, "Error.Extract.WinTitle", LanguageManager.MissingTagResponse.Text), MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
      }
    }
    public void ExeCleanup()
    {
      // Each deletion has its own try, so one locked or missing file does not stop the others.
      foreach ( string filename in _exeFiles)
      { try { File.Delete( SystemAnalyzer.GetExeDir() + @"\" + filename); }
        catch( Exception ) { }
      }
      try { Directory.Delete( SystemAnalyzer.GetExeDir()); }
      catch( Exception ) { }
    }

    /// <summary>
    /// Callback used by the analyzer and the uploader. percent must lie within the progress bar's
    /// range, 0 to 100 by default, or setting Value throws. The DoEvents calls let the window
    /// repaint and take input while the work runs on the UI thread.
    /// </summary>
    public void ProgressNotifier( int percent, string text)
    { Application.DoEvents();
      labelStatus.Text = text;
      _toolTip = new ToolTip();
      _toolTip.ToolTipIcon = ToolTipIcon.Info;
      _toolTip.IsBalloon = false;
      _toolTip.ShowAlways = false;
      _toolTip.SetToolTip( labelStatus, text);
      progressBarStatus.Value = percent;
      Application.DoEvents();
    }
    private void buttonMain_Click(object sender, EventArgs e)
    {
      switch( _workingMode)
      {
        case WorkingMode.WaitToStart:
          // The _startTimer is used to give a chance of repainting the form. Otherwise form will be repainted only after the end of the inner dowork function.
          setMode( WorkingMode.Running);
          break;
        case WorkingMode.Running:
          setMode( WorkingMode.Cancelling);
          break;
        case WorkingMode.Finished:
          setMode( WorkingMode.Exit);
          return;
      }
    }

    /// <summary>
    /// Runs on the UI thread from the start timer's tick. Every exception from analyzing, writing
    /// or uploading is handled here: it is logged, shown, and the bar is set to 100. That way the
    /// caller's setMode(Finished) still follows.
    /// </summary>
    private void Exec()
    {
      DateTime startTime = DateTime.Now;
      try 
      { 
        // The analyzer gets mode 1 when App.IsAppsOnly() is true, otherwise mode 0.
        string report = SystemAnalyzer.Analyze( App.IsAppsOnly() ? SystemAnalyzer.AnalyzeMode.AnalyzeAppsOnly : SystemAnalyzer.AnalyzeMode.AnalyzeAll, ProgressNotifier).ToString();
        try
        { File.WriteAllText( LogFilePathName, report); }
        catch( Exception exep)
        {
          // If the text write fails, the report is written as ASCII bytes to the same path plus
          // ".bin". The first error is then rethrown to the outer handler.
          File.WriteAllBytes( LogFilePathName + ".bin", System.Text.Encoding.ASCII.GetBytes(report));
          throw exep;
        }
        try
        { File.Copy( Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\INF\setupapi.dev.log", LogFilePath + @"\" + @"setupapi.dev.log", true);
        } catch {} // it is not a file that causes the app to crash.
        if (!isOnlyCreateLogFile())
          AlneTia.PackAndUploadLogFiles( LogFilePath, App.GetServerUrl(), _ticketID, new AlneTia.ProgressNotifier( ProgressNotifier));
        // {MS} becomes the whole milliseconds elapsed since Exec began; a run of 2.5 seconds shows
        // 2500.
        ProgressNotifier( 100, LanguageManager.T( LM_SECTION, "Progress.Finished", LanguageManager.MissingTagResponse.Text).Replace("{MS}", ((int)(DateTime.Now - startTime).TotalMilliseconds).ToString()));

        if(isOnlyCreateLogFile())
          MessageBox.Show( LanguageManager.T( LM_SECTION, "Message.LogFileSaved.Message", LanguageManager.MissingTagResponse.Text).Replace( "{LOG_FILE_PATH}", LogFilePathName), LanguageManager.T( LM_SECTION, "Message.LogFileSaved.WinTitle", LanguageManager.MissingTagResponse.Text), MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      catch (Exception ex)
      { 
        App.Log.Fatal( "#ERROR in :  FormMain.Exec ()");
        App.Log.Fatal( "#ex: " + ex.Message);
        App.Log.Fatal( "#->: " + ex.StackTrace);
        MessageBox.Show( LanguageManager.T( LM_SECTION, "Error.Exception.Message", LanguageManager.MissingTagResponse.Text).Replace("{ERR_INFO}", ex.Message), LanguageManager.T( LM_SECTION, "Error.Exception.WinTitle", LanguageManager.MissingTagResponse.Text), MessageBoxButtons.OK, MessageBoxIcon.Error);
        ProgressNotifier( 100, LanguageManager.T( LM_SECTION, "Progress.Error", LanguageManager.MissingTagResponse.Text).Replace("{ERR_INFO}", ex.Message));
      }
      // setMode(Finished) runs right after Exec and replaces this caption.
      buttonMain.Text = LanguageManager.T( LM_SECTION, "buttonMain.Stop", LanguageManager.MissingTagResponse.Text);
    }
    
    private void formOnLoaded(object sender, EventArgs e)
    {
      // A null ID means no ticket was chosen, so the tool closes without collecting anything.
      if( _ticketID == null)
      { Close();
        return;
      }
      labelStatus.Text = LanguageManager.T( LM_SECTION, "labStatus.TicketID", LanguageManager.MissingTagResponse.Text).Replace("{TICKET_ID}", _ticketID);
      // Collection starts as soon as the form loads, without waiting for a click.
      setMode( WorkingMode.Running);
    }
    
    private void formOnActivated(object sender, EventArgs e)
    { 
    }

    /// <summary>
    /// Unknown holds only until the first setMode call.
    /// </summary>
    private enum WorkingMode { WaitToStart, Running, Cancelling, Finished, Exit, Unknown};
    /// <summary>
    /// Stores the new mode first, then updates the button to match it. Running disables the button
    /// and starts a 100 ms timer. Finished enables the button again, and the next click moves to
    /// Exit.
    /// </summary>
    private void setMode( WorkingMode workingMode)
    { switch( _workingMode = workingMode)
      {
        case WorkingMode.WaitToStart:
          buttonMain.Text = isOnlyCreateLogFile() ? LanguageManager.T( LM_SECTION, "buttonMain.WaitToStart.CreateOnly", LanguageManager.MissingTagResponse.Text) : LanguageManager.T( LM_SECTION, "buttonMain.WaitToStart.CreateAndUpload", LanguageManager.MissingTagResponse.Text);
          buttonMain.Enabled = true;
          break;
        case WorkingMode.Running:
          buttonMain.Text = LanguageManager.T( LM_SECTION, "buttonMain.Running", LanguageManager.MissingTagResponse.Text);
          buttonMain.Enabled = false;
          Application.DoEvents();
          _startTimer.Tick += new EventHandler( ( object myObject,
                                      EventArgs myEventArgs ) =>
          { _startTimer.Stop();
            Exec();
            setMode( WorkingMode.Finished);
          } );
          _startTimer.Interval = 100;
          _startTimer.Start();
          break;
        case WorkingMode.Cancelling:
          buttonMain.Text = LanguageManager.T( LM_SECTION, "buttonMain.Cancelling", LanguageManager.MissingTagResponse.Text);
          buttonMain.Enabled = false;
          break;
        case WorkingMode.Finished:
          buttonMain.Text = LanguageManager.T( LM_SECTION, "buttonMain.Finished", LanguageManager.MissingTagResponse.Text);
          buttonMain.Enabled = true;
          // With auto-close, the form shuts as soon as the work ends, and formClosing still
          // removes the helpers.
          if( App.IsAutoClose())
            Close();
          break;
        case WorkingMode.Exit:
          Close();
          break;
      }
    }

    private void formClosed( object sender, FormClosedEventArgs e)
    {
    }
    
    /// <summary>
    /// Runs on every close path, including dialog cancel, auto-close and Exit, so the extracted
    /// helpers are always deleted.
    /// </summary>
    private void formClosing( object sender, FormClosingEventArgs e)
    { ExeCleanup();
    }

    protected override void Dispose( bool disposing)
    { if( disposing && components != null)
        components.Dispose();
      base.Dispose( disposing);
    }

    private void InitializeComponent()
    { System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( FormMain));
      buttonMain = new Button();
      progressBarStatus = new ProgressBar();
      labelStatus = new Label();
      SuspendLayout();

      buttonMain.Location = new System.Drawing.Point( 64, 149);
      buttonMain.Margin = new Padding( 4);
      buttonMain.Name = "buttonMain";
      buttonMain.Size = new System.Drawing.Size( 597, 41);
      buttonMain.TabIndex = 0;
      buttonMain.Text = "# Log Datein erstellen und hochladen";
      buttonMain.UseVisualStyleBackColor = true;
      buttonMain.Click += new EventHandler( buttonMain_Click);

      progressBarStatus.Location = new System.Drawing.Point( 64, 84);
      progressBarStatus.Margin = new Padding( 4);
      progressBarStatus.Name = "progressBarStatus";
      progressBarStatus.Size = new System.Drawing.Size( 597, 22);
      progressBarStatus.TabIndex = 2;

      labelStatus.AutoSize = true;
      labelStatus.Font = new System.Drawing.Font( "Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      labelStatus.Location = new System.Drawing.Point( 64, 28);
      labelStatus.Margin = new Padding( 4, 0, 4, 0);
      labelStatus.Name = "labelStatus";
      labelStatus.Size = new System.Drawing.Size( 79, 20);
      labelStatus.TabIndex = 3;
      labelStatus.Text = "# Status";

      AutoScaleDimensions = new System.Drawing.SizeF( 8F, 16F);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new System.Drawing.Size( 712, 240);
      Controls.Add( labelStatus);
      Controls.Add( progressBarStatus);
      Controls.Add( buttonMain);
      Icon = ((System.Drawing.Icon)(resources.GetObject( "$this.Icon")));
      Margin = new Padding( 4);
      Name = LM_SECTION;
      Text = "# DALTAVIK EVRIVIK autoAnalyzer";
      TopMost = true;
      Activated += new EventHandler( formOnActivated);
      FormClosing += new FormClosingEventHandler( formClosing);
      FormClosed += new FormClosedEventHandler( formClosed);
      Load += new EventHandler( formOnLoaded);
      ResumeLayout( false);
      PerformLayout();
    }
  }
}
