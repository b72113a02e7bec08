/*
 * Runs a smart card reader check on a background thread and writes diagnostic XML reports about
 * the system, USB tree and reader registry keys. StartTest stores the reader data and starts a
 * thread running ReaderTestThread, which opens a per-reader protocol log and calls the steps in a
 * fixed order: open context, wait for card, read the ATR, disconnect. Each step reports progress
 * through _testStepDelegate and the shared _percentage counter. The steps also share _scardContext
 * and _scardCardReader, so each step depends on the ones before it. The static report methods all
 * write through one static _xmlWriter, so they must run one after another. GetLastTestResult later
 * reads the outcome back by scanning the log for the OK and error tags.
 */
namespace driverPackageControlCenter.Tools
{
  using driverPackageControlCenter.Core;
  using PCSC;
  using PCSC.Exceptions;
  using BRABENIA;
  using System;
  using System.Threading;
  using System.Xml;
  using static driverPackageControlCenter.Core.UmdfException;

  public class ReaderTest
  {
    #region Variables

    /// <summary>
    /// Progress callback raised on the test thread. Status is null when only the bar advances, as
    /// in TestWait, and userInteraction is true only for the insert-card prompt.
    /// </summary>
    public delegate void OnTestStep(uint percentage, string status, bool userInteraction);
    /// <summary>
    /// Raised once at the end of ReaderTestThread with true only when every step passed; a cancel
    /// and a failure both give false.
    /// </summary>
    public delegate void OnTestFinished(bool ok);

    /// <summary>
    /// Both delegates are invoked from _testThread, not the caller's thread, so handlers that touch
    /// UI run off the UI thread.
    /// </summary>
    public OnTestStep      _testStepDelegate   = null;
    public OnTestFinished  _testFinishedDelegate = null;

    public Thread          _testThread         = null;
    /// <summary>
    /// Per-reader protocol log path built from the reader's test tag; the closing line written to
    /// it carries the result tag.
    /// </summary>
    public string          _protocolFile       = "";

    public ISCardContext   _scardContext       = null;
    public ICardReader     _scardCardReader    = null;
    public ReaderData      _readerData         = null;

    /// <summary>
    /// Progress counter shared by all steps: TestWait adds one per tick, the card wait loop wraps
    /// it from 80 back to 20, and a successful connect sets it to 80.
    /// </summary>
    public uint            _percentage = 0; 
    /// <summary>
    /// Null while ReaderTestThread is running its steps, then true or false; IsTestRunning reads
    /// it.
    /// </summary>
    public bool?           _testOK = null;

    /// <summary>
    /// Set by Cancel from another thread and read by CheckCancel and the card wait loop; StartTest
    /// clears it.
    /// </summary>
    public bool            _requestCancel = false;

    public BrabeniaLogger      _log = null;

    public const string    LM_SECTION = "ReaderTest";

    /// <summary>
    /// In seconds; compared against whole elapsed seconds in StepWaitForCard.
    /// </summary>
    public const uint      WAIT_FOR_CARD_TIME = 60;

    /// <summary>
    /// GetLastTestResult searches log lines for these texts; the closing log lines of
    /// ReaderTestThread contain the same text.
    /// </summary>
    public const string    TAG_TEST_OK         = "(TOK)";
    public const string    TAG_TEST_ERR        = "(TER)";

    #endregion

    #region Functions

    /// <summary>
    /// Returns at once; the test runs on a new thread. The cancel flag is cleared first so that a
    /// cancel left over from an earlier run does not stop this one at the first CheckCancel, and
    /// the last result so that IsTestRunning reports this run from the start.
    /// </summary>
    public void StartTest(ReaderData readerData)
    {
      _requestCancel = false;
      _testOK = null;

      _readerData = readerData;
      _testThread = new Thread(ReaderTestThread);
      _testThread.Start();
    }

    public void ReaderTestThread()
    {
      try
      {
        // Each reader gets its own protocol file, keyed by its test tag.
        _protocolFile = BRABENIA.ParameterManager.TestLogFilePath(_readerData.ReaderTestTag);

        App.Log.Info("Starting reader test for {0}", _readerData.ReaderName);

        _log = new BrabeniaLogger(_protocolFile, BrabeniaLogger.LOG_ATTRIB_DATETIME, (uint)BRABENIA.ParameterManager.LogLevelReaderTest);
        _log.Start();

        SysInfo.WtsSessionData sessionData = SysInfo.GetWtsSessionData();

        // Firmware, serial and product come from the reader's info interface only when it is
        // supported; otherwise they are logged as "unknown".
        string firmware = (_readerData.InfoInterfaceSupported) ? _readerData.FirmwareVersion.GetAsString(4) : "unknown";
        string serial   = (_readerData.InfoInterfaceSupported) ? _readerData.Serial : "unknown";
        string product  = (_readerData.InfoInterfaceSupported) ? _readerData.ProductString : "unknown";

        _log.Info("---------------------------------------------------");
        _log.Info("Starting Test at: {0}", DateTime.Now.ToString("dd.MM.yyyy - HH:mm:ss"));
        _log.Info(" - ReaderName:       {0}", _readerData.ReaderName);
        _log.Info(" - Firmware Version: {0}", firmware);
        _log.Info(" - Serial:           {0}", serial);
        _log.Info(" - ProductString:    {0}", product);
        _log.Info(" - PC/SC Name:       {0}", _readerData.PcScReaderName);
        _log.Info(" - Remote:           {0}", ToolHelper.IsRemoteSession());
        _log.Info(" - Protocol  :       {0}", sessionData._protocolType);
        _log.Info(" - Session:          {0}", sessionData._sessionId);
        _log.Info(" - LogLevel:         {0}", BRABENIA.ParameterManager.LogLevelReaderTest);

        // Reset before the steps so IsTestRunning reports true while they run and progress starts
        // at zero.
        _testOK = null;
        _percentage = 0;
        // The order matters: StepWaitForCard uses the context from StepOpenReader, and the last
        // two steps use the reader connection it makes. CheckCancel between steps turns a cancel
        // into a UmdfException with reason UserCancel, which is handled below.
        StepOpenReader();
        CheckCancel();
        StepWaitForCard();
        CheckCancel();
        StepGetATR();
        CheckCancel();
        StepCloseReader();

        _testStepDelegate?.Invoke(100, LanguageManager.T(LM_SECTION, "Message.TestResult.OK"), false);
        _testOK = true;
      }
      catch (UmdfException umdfEx)
      {
        // A UmdfException with reason UserCancel shows the canceled message; any other reason
        // shows the failed message.
        _log.Info("#Exception (umdf), e:" + umdfEx.Message);
        if (umdfEx.Reason == EReason.UserCancel)
          _testStepDelegate?.Invoke(100, LanguageManager.T(LM_SECTION, "Message.TestResult.CanceledByUser"), false);
        else
          _testStepDelegate?.Invoke(100, LanguageManager.T(LM_SECTION, "Message.TestResult.Failed"), false);
        _testOK = false;
      }
      catch (Exception e)
      {
        // Every other exception ends here and is reported as failed. This includes a rethrown
        // PCSCException and the "Can't connect" exception from StepWaitForCard.
        _log.Info("#Exception, e:" + e.Message);
        _testStepDelegate?.Invoke(100, LanguageManager.T(LM_SECTION, "Message.TestResult.Failed"), false);
        _testOK = false;
      }

      // Runs after success and after either catch block, so the reader is resumed whatever the
      // outcome.
      _readerData.Resume();

      // These closing lines hold the tag texts that GetLastTestResult looks for.
      if (_testOK == true)
        _log.Info("Test sucessfully finished! (TOK)");
      else
        _log.Info("Test failed! (TER)");

      _log.Info("---------------------------------------------------");
      _log.Stop();
      _log = null;

      _testFinishedDelegate?.Invoke(_testOK == true);
    }

    /// <summary>
    /// Moves progress one point per 100 ms tick. For example, TestWait(20) takes about two seconds
    /// and raises _percentage by 20. A null status means only the percentage changes.
    /// </summary>
    public void TestWait(uint percent)
    {
      for (uint count = 0; count < percent; count++)
      {
        _testStepDelegate?.Invoke(_percentage++, null, false);
        Thread.Sleep(100);
      }
    }

    public void StepOpenReader()
    {
      try
      {
        // Uses user scope; the context is kept in _scardContext for the later steps.
        _scardContext = ContextFactory.Instance.Establish(SCardScope.User);

        _log.Info("Try to open pc/sc subsystem...");
        // Progress starts at 0; this call reports 0 and TestWait(20) then carries _percentage to
        // 21.
        _testStepDelegate?.Invoke(_percentage++, LanguageManager.T(LM_SECTION, "Message.TestStep.OpenReader"), false);
        TestWait(20);

        _log.Info("Reader sucessfully opened");
      }
      catch (Exception e)
      {
        // Logs the error and rethrows, so ReaderTestThread reports the test as failed.
        _log.Info("#ERROR opening reader");
        UmdfException.LogException(e);
        throw e;
      }
    }

    /// <summary>
    /// Polls until a connect succeeds, the timeout passes or a cancel is requested. Each pass tries
    /// a shared connect; while the connect fails with one of two retryable codes, the pass sleeps
    /// 200 ms and the loop tries again.
    /// </summary>
    public void StepWaitForCard()
    {
      DateTime start = DateTime.Now;
      bool timedOut = false;

      bool connected = false;

      _log.Info("Start waiting for card...");
      _log.Debug("Try to connect to card....");

      uint count = 0;
      uint ask = 0;
      while ((!timedOut) && (!connected) && (!_requestCancel))
      {
        try
        {
          // Post-increment compares the old value, so the prompt shows on passes 4, 8, 12 and so
          // on. On each of those passes ask becomes 4 and is then reset to 0. This is the only
          // place where userInteraction is true.
          if (ask++ == 3)
          {
            _testStepDelegate?.Invoke(_percentage++, LanguageManager.T(LM_SECTION, "Message.TestStep.InsertCard"), true);
            ask = 0;
          }

          // Shared mode with any protocol; connect failures arrive as PCSCException and are sorted
          // below.
          _scardCardReader = _scardContext.ConnectReader(_readerData.PcScReaderName, SCardShareMode.Shared, SCardProtocol.Any);
          
          _log.Info("Connect succeeded");
          _testStepDelegate?.Invoke(_percentage++, LanguageManager.T(LM_SECTION, "Message.TestStep.CardConnected"), false);

          _log.Debug("Before wait...");
          TestWait(1);
          _log.Debug("After wait...");

          string swVersion = "unknown/not supported";
          string hwVersion = "unknown/not supported";
          string vendor    = "unknown/not supported";
          string serial    = "unknown/not supported";

          // All four strings are assigned only after all four reads, so a failure on any read
          // leaves all of them at the placeholder text and the exception is dropped.
          try
          {
            byte[] bVersion = _scardCardReader.GetAttrib(SCardAttribute.VendorIfdVersion);
            byte[] bType = _scardCardReader.GetAttrib(SCardAttribute.VendorIfdType);
            byte[] bVendor = _scardCardReader.GetAttrib(SCardAttribute.VendorName);
            byte[] bSerial = _scardCardReader.GetAttrib(SCardAttribute.VendorIfdSerialNo);

            // The version attribute is logged as hex bytes; the other three are decoded with
            // Encoding.Default, which on .NET Framework is the system ANSI code page.
            swVersion = MemBlock.ToHexString(bVersion);
            hwVersion = System.Text.Encoding.Default.GetString(bType);
            vendor    = System.Text.Encoding.Default.GetString(bVendor);
            serial    = System.Text.Encoding.Default.GetString(bSerial);
          }
          catch (Exception) 
          { 
          }

          _log.Info("Attributes:");
          _log.Info(" - SCARD_ATTR_VENDOR_NAME:          " + vendor);
          _log.Info(" - SCARD_ATTR_VENDOR_IFD_TYPE:      " + hwVersion);
          _log.Info(" - SCARD_ATTR_VENDOR_IFD_VERSION:   " + swVersion);
          _log.Info(" - SCARD_ATTR_VENDOR_IFD_SERIAL_NO: " + serial);

          connected = true;
        }
        catch (PCSCException e)
        {
          // These two codes are treated as "not ready yet": wait 200 ms and loop again. Any other
          // code is logged and rethrown, which ends the test as failed.
          switch (e.SCardError)
          {
            case SCardError.ReaderUnavailable:
            case SCardError.RemovedCard:
              Thread.Sleep(200);
              break;
            default:
              _log.Debug(String.Format("## Exception: e=[{0}], mgs=[{1}]", e.SCardError, e.Message));
              throw e;
          }
        }
        catch (Exception e)
        {
          _log.Info("#Error - Connecting card");
          throw e;
        }

        // Elapsed time is truncated to whole seconds, so the loop stops on the first check at or
        // after 60 seconds.
        int actWait = (int)(DateTime.Now - start).TotalSeconds;
        timedOut = (actWait >= WAIT_FOR_CARD_TIME);      // Timeout was reached

        _log.Debug(String.Format("Waiting for card now for {0} seconds", actWait));

        // Keeps the bar moving during a long wait without entering the 80–100 range kept for the
        // final steps; at 80 it drops back to 20.
        if (_percentage >= 80)
          _percentage = 20;

        count++;
      }

      if (timedOut)
        _log.Info("#Error - Timeout waiting for card");

      // Reached after a timeout or a cancel without a connection; the exception makes
      // ReaderTestThread report failure.
      if (!connected)
      {
        _log.Info("#Error - card is not connected");
        throw new Exception("Can't connect");
      }

      _log.Info("OK, card sucessfully connected");

      // The last steps fill 80–100: StepGetATR reports 80, and its TestWait(10) reports 80 to 89.
      // StepCloseReader's TestWait(10) then reports 90 to 99, and ReaderTestThread finally reports
      // 100.
      _percentage = 80;
    }

    public void StepGetATR()
    {
      // The ATR is read from the reader status through the context, not through the connected
      // reader object.
      SCardReaderState state = _scardContext.GetReaderStatus(_readerData.PcScReaderName);

      MemBlock mb = new MemBlock(state.Atr);

      _log.Info("ATR: {0}", mb.GetAsString());
      _testStepDelegate?.Invoke(_percentage, LanguageManager.T(LM_SECTION, "Message.TestStep.ATR").Replace("{atr}", mb.GetAsString()), false);

      TestWait(10);
    }

    public void StepCloseReader()
    {
      _log.Info("Disconnecting reader");
      // The Reset disposition resets the card when the connection is released.
      _scardCardReader.Disconnect(SCardReaderDisposition.Reset);

      TestWait(10);
    }

    /// <summary>
    /// The running steps see the flag only at CheckCancel and at the top of each pass of the card
    /// wait loop, so the current step finishes before the test stops; Cancel waits for that.
    /// </summary>
    public void Cancel()
    {
      int count = 0;
      _log?.Info("#ERROR - User cancle pressed");
      _requestCancel = true;
      while ((_testOK == null) && (count++ < 500))
      {
        TestWait(10);
      }
    }

    public void CheckCancel()
    {
      // Throws the reason that ReaderTestThread maps to the canceled-by-user message.
      if (_requestCancel)
        throw new UmdfException(EReason.UserCancel);
    }

    public bool IsTestRunning()
    {
      return (_testOK == null);
    }

    #endregion

    #region Reader Report

    /// <summary>
    /// Writes sys.xml, usb.xml and reg.xml in turn into the application log directory. They run in
    /// sequence because they share the static _xmlWriter. An exception from the USB or registry
    /// report reaches the caller.
    /// </summary>
    public static void CreateReportFiles()
    {
      CreateSystemReport();
      CreateUsbReport();
      CreateRegReport();
    }

    public static void CreateSystemReport()
    {
      try
      {
        // Version data comes from the Wow6432Node view of CurrentVersion. If any value is missing,
        // ToString on null throws, the catch below swallows it, and no sys.xml is created because
        // the writer is opened only afterwards.
        string regHive = @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion";
        var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regHive);

        string product = regKey.GetValue("ProductName").ToString();
        string major   = regKey.GetValue("CurrentMajorVersionNumber").ToString();
        string minor   = regKey.GetValue("CurrentMinorVersionNumber").ToString();
        string build   = regKey.GetValue("CurrentBuild").ToString();
        string UBR     = regKey.GetValue("UBR").ToString();

        _xmlWriter = XmlWriter.Create(String.Format("{0}\\sys.xml", ParameterManager.AppLogDir));

        _xmlWriter.WriteStartDocument(false);
        _xmlWriter.WriteStartElement("SYSTEM");

        _xmlWriter.WriteStartElement("WINDOWS");
        _xmlWriter.WriteAttributeString("PRODUCT", product);
        _xmlWriter.WriteAttributeString("MAJOR_VERSION", major);
        _xmlWriter.WriteAttributeString("MINOR_VERSION", minor);
        _xmlWriter.WriteAttributeString("BUILD", build);
        _xmlWriter.WriteAttributeString("UBR", UBR);
        _xmlWriter.WriteEndElement();   // WINDOWS

        _xmlWriter.WriteStartElement("PCSC");
        // A separate context is used only for this listing and is disposed afterwards. Each reader
        // is written with its name and its ATR as hex.
        using (ISCardContext sCardContext = ContextFactory.Instance.Establish(SCardScope.User))
        {
          string[] readers = sCardContext.GetReaders();
          foreach (string readerName in readers)
          {
            SCardReaderState state = sCardContext.GetReaderStatus(readerName);
            _xmlWriter.WriteStartElement("READER");

            _xmlWriter.WriteAttributeString("NAME", readerName);
            _xmlWriter.WriteAttributeString("ATR", MemBlock.ToHexString(state.Atr));

            _xmlWriter.WriteEndElement(); // READER
          }
        }
        _xmlWriter.WriteEndElement(); // PCSC
        _xmlWriter.WriteEndElement(); // SYSTEM
        _xmlWriter.WriteEndDocument();

        _xmlWriter.Close();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Has no exception handling, so a failure here propagates out of CreateReportFiles before the
    /// registry report runs.
    /// </summary>
    public static void CreateUsbReport()
    {
      _xmlWriter = XmlWriter.Create(String.Format("{0}\\usb.xml", ParameterManager.AppLogDir));

      _xmlWriter.WriteStartDocument(false);
      _xmlWriter.WriteStartElement("USB_TREE");

      // One HOST_CONTROLLER element per controller, carrying its root hub's port count. Each root
      // port is walked at depth 0, and the console output mirrors the XML.
      foreach (USB.USBController hostController in USB.GetHostControllers())
      {
        USB.USBHub RootHub = hostController.GetRootHub();
        Console.WriteLine("HostController: {0} ({1} Ports)", hostController.Name, RootHub.GetPorts().Count);
        _xmlWriter.WriteStartElement("HOST_CONTROLLER");
        _xmlWriter.WriteAttributeString("NAME", hostController.Name);
        _xmlWriter.WriteAttributeString("PORT_COUNT", RootHub.GetPorts().Count.ToString());

        foreach (USB.USBPort port in RootHub.GetPorts())
        {
          EnumUsbPort(port, 0);
        }
        _xmlWriter.WriteEndElement();
      }
      _xmlWriter.WriteEndElement();
      _xmlWriter.WriteEndDocument();
      _xmlWriter.Close();
    }

    /// <summary>
    /// Hubs become HUB elements that nest their ports, walked at depth + 1. A port with a device
    /// becomes a DEVICE element, and a port where GetDevice returns null writes nothing. The depth
    /// only sets the indentation of the console output.
    /// </summary>
    public static void EnumUsbPort(USB.USBPort port, int deepth)
    {
      string prefix = "";
      for (int d = 0; d < deepth; d++)
        prefix += " ";

      if (port.IsHub)
      {
        _xmlWriter.WriteStartElement("HUB");
        USB.USBHub DeviceHub = port.GetHub();
        for (int i = 0; i < deepth; i++) { Console.Write(" "); }
        Console.WriteLine(prefix + "  - HUB : {0} ({1} ports, powerd: {2})",
          DeviceHub.HubDeviceDesc, DeviceHub.GetPorts().Count, DeviceHub.IsBusPowered);
        _xmlWriter.WriteAttributeString("NAME", DeviceHub.HubDeviceDesc);
        _xmlWriter.WriteAttributeString("PORT_COUNT", DeviceHub.GetPorts().Count.ToString());

        foreach (USB.USBPort hubPort in DeviceHub.GetPorts())
          EnumUsbPort(hubPort, deepth + 1);

        _xmlWriter.WriteEndElement();
      }
      else
      {
        USB.USBDevice DeviceInfo = port.GetDevice();
        if (DeviceInfo != null)
        {
          _xmlWriter.WriteStartElement("DEVICE");

          if (DeviceInfo.DeviceName.Contains("DALTAVIK SCT")) { prefix += "=====>"; }
          else prefix += "      ";

          _xmlWriter.WriteAttributeString("NAME", DeviceInfo.DeviceName);
          _xmlWriter.WriteAttributeString("CONNECTED", port.IsDeviceConnected.ToString());
          _xmlWriter.WriteAttributeString("SERIAL", DeviceInfo.DeviceSerialNumber);
          _xmlWriter.WriteAttributeString("SPEED", port.Speed);
          _xmlWriter.WriteAttributeString("PORT_NUMBER", DeviceInfo.PortNumber.ToString());
          // IDs are written as four-digit uppercase hex; for example, 255 becomes "0x00FF".
          _xmlWriter.WriteAttributeString("VENDOR", String.Format("0x{0:X4}", DeviceInfo.DeviceDescriptor.idVendor));
          _xmlWriter.WriteAttributeString("PRODUCT", String.Format("0x{0:X4}", DeviceInfo.DeviceDescriptor.idProduct));

          _xmlWriter.WriteEndElement();
        }
      }
    }

    /// <summary>
    /// Dumps the access rules of every key under the smart card reader registry subtree into
    /// reg.xml.
    /// </summary>
    static void CreateRegReport()
    {
      _xmlWriter = XmlWriter.Create(String.Format("{0}\\reg.xml", ParameterManager.AppLogDir));

      _xmlWriter.WriteStartDocument(false);
      _xmlWriter.WriteStartElement("REG_TREE");

      ProcessRegTree(@"SOFTWARE\Microsoft\Cryptography\Calais\Readers");

      _xmlWriter.WriteEndElement();
      _xmlWriter.WriteEndDocument();
      _xmlWriter.Close();
    }

    /// <summary>
    /// Walks the tree depth first. ProcessRegHive closes its HIVE element before the recursion, so
    /// the HIVE elements come out flat in pre-order, each with its full PATH. Any exception
    /// silently ends the walk of that key's subtree.
    /// </summary>
    static void ProcessRegTree(string regHive)
    {
      try
      {
        var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regHive, false);
        ProcessRegHive(regHive);

        string[] subKeyNames = regKey.GetSubKeyNames();

        foreach (var subKeyName in subKeyNames)
        {
          ProcessRegTree(regHive + "\\" + subKeyName);
        }
      }
      catch (Exception)
      {
      }
    }

    static void ProcessRegHive(string regHive)
    {
      _xmlWriter.WriteStartElement("HIVE");
      _xmlWriter.WriteAttributeString("PATH", regHive);

      string keyName = regHive;
      Console.WriteLine("{0}]", regHive);
      var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName, false);
      var security = regKey.GetAccessControl();

      var rule = new System.Security.AccessControl.RegistryAccessRule(
        "Everyone",
        System.Security.AccessControl.RegistryRights.FullControl,
        System.Security.AccessControl.InheritanceFlags.ContainerInherit,
        System.Security.AccessControl.PropagationFlags.None,
        System.Security.AccessControl.AccessControlType.Allow);

      try
      {
        regKey.SetAccessControl(security);
      }
      catch (UnauthorizedAccessException uex)
      {
        Console.WriteLine(uex.Message);
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
      }
      // Reopens the key and lists both explicit and inherited rules, with identities translated to
      // NTAccount names.
      regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName);
      security = regKey.GetAccessControl();

      foreach (System.Security.AccessControl.RegistryAccessRule acctRule in
               security.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
      {
        string userName = acctRule.IdentityReference.ToString();
        Console.WriteLine("{0},{1},{2},{3},{4},{5}",
          acctRule.IdentityReference,
          acctRule.AccessControlType,
          acctRule.RegistryRights,
          acctRule.InheritanceFlags,
          acctRule.PropagationFlags,
          acctRule.IsInherited);

        // Element names are written exactly as spelled here, so anything that reads reg.xml must
        // use the same spellings.
        _xmlWriter.WriteStartElement("ACCESS_ENTRY");
        _xmlWriter.WriteElementString("IDENTIDY_REFERENCE", acctRule.IdentityReference.ToString());
        _xmlWriter.WriteElementString("ACCESS_COMTROL_TYPE", acctRule.AccessControlType.ToString());
        _xmlWriter.WriteElementString("REGISTRY_RIGHT", acctRule.RegistryRights.ToString());
        _xmlWriter.WriteElementString("INSTANCE_FLAG", acctRule.InheritanceFlags.ToString());
        _xmlWriter.WriteElementString("IROPAGATION_FLAG", acctRule.PropagationFlags.ToString());
        _xmlWriter.WriteElementString("IS_INHERITED", acctRule.IsInherited.ToString());
        _xmlWriter.WriteEndElement();
      }
      _xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// The first log line that carries either tag decides the result. If no line has a tag, or the
    /// file cannot be read, the result is null and the exception is logged. A line with both tags
    /// counts as failed because the error check runs second.
    /// </summary>
    public static bool? GetLastTestResult(string serial)
    {
      bool? result = null;
      
      string filePath = ParameterManager.TestLogFilePath(serial);
      try
      {
        foreach (string line in System.IO.File.ReadLines(filePath))
        {
          if (line.Contains(TAG_TEST_OK)) result = true;
          if (line.Contains(TAG_TEST_ERR)) result = false;

          if (result != null) break;
        }
      }
      catch (Exception e)
      {
        UmdfException.LogException(e, "ReaderTest.GetLastTestResult");
      }

      return (result);
    }

    /// <summary>
    /// File.GetLastWriteTime does not throw for a missing file; it returns a fixed earliest file
    /// time instead.
    /// </summary>
    public static DateTime GetLastTestDateTime(string serial)
    {
      String filePath = ParameterManager.TestLogFilePath(serial);

      return (System.IO.File.GetLastWriteTime(filePath));
    }

    #endregion

    /// <summary>
    /// Shared by all report methods, and each one replaces it with a new writer. Report generation
    /// must therefore never run twice at once.
    /// </summary>
    public static XmlWriter _xmlWriter;
  }
}
