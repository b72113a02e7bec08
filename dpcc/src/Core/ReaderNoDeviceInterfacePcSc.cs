/*
 * Represents a card reader that is reached only through PC/SC and has no device interface of its
 * own. The constructor matches the reader names listed by the PC/SC service to find the one that
 * belongs to this object's port. When it finds one, it marks the reader connected and starts a
 * background thread that polls that reader every half second. The thread stores the latest
 * answer-to-reset as a hex string in _atr, which the ATR property returns, and calls the base
 * class's ATR-changed delegate whenever the value differs. The reader name also selects a pseudo
 * hardware tag, and that tag selects the device image.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Threading;
using BRABENIA;
using PCSC;

namespace driverPackageControlCenter.Core
{
    /// <summary>
    /// Card reader device object
    /// </summary>
    public class ReaderNoDeviceInterfacePcSc : ReaderDeviceObj
    {
        /// <summary>
        /// Started only when a PC/SC name was found. As a background thread it loops until the
        /// process ends and does not hold the process open.
        /// </summary>
        public Thread _atrThread  = null;
        /// <summary>
        /// An empty string means no matching PC/SC reader was found for this port. ReaderName,
        /// PcScReaderName, the polling thread and the image lookup all read this value.
        /// </summary>
        public string _pcScDeviceName = "";
        ISCardContext _scardContext = null;
        ICardReader _scardCardReader = null;
        /// <summary>
        /// Last ATR seen by the polling thread, as hex. Only that thread writes it, and the ATR
        /// property reads it from any thread. It starts empty, so the first non-empty reading
        /// counts as a change.
        /// </summary>
        public string _atr = "";

        public ReaderNoDeviceInterfacePcSc(uint port)
            : base(port)
        {
            App.Log.Debug(string.Format("ReaderNoDeviceInterfacePcSc.ReaderNoDeviceInterfacePcSc (p={0}) - Start", port));

            _isLinuxMac = true;
            // The lookup runs first because both the thread start and the Connected status depend
            // on a non-empty result. If nothing matches, the connection status stays whatever the
            // base constructor set.
            _pcScDeviceName = GetPcScDeviceName();
            if (_pcScDeviceName != "")
            {
                _atrThread = new Thread(new ThreadStart(AtrThread));
                _atrThread.IsBackground = true;
                _atrThread.Start();
                _connectionStatus = EReaderConnectionStatus.Connected;
            }

            App.Log.Debug("ReaderNoDeviceInterfacePcSc.ReaderNoDeviceInterfacePcSc (pcsc-rn=" + _pcScDeviceName + ") - Stop");
        }

        public override string ReaderName
        {
            get
            {
                return _pcScDeviceName;
            }
        }

        public override EReaderPlatform ReaderPlatform
        {
            get
            {
                return EReaderPlatform.ECA;
            }
        }

        public override string PcScReaderName
        {
            get
            {
                return _pcScDeviceName;
            }
        }

        /// <summary>
        /// PC/SC-only readers track no PnP ID, so the value is always 0.
        /// </summary>
        public override uint GetPnpID()
        {
            return 0;
        }

        /// <summary>
        /// Matching is case-sensitive against lower-case words, and the checks run in order so the
        /// first hit wins. For example, a name containing both "standard" and "one" gives RFS. A
        /// name with none of the words gives an empty tag, and a null name throws.
        /// </summary>
        public static string GetPseudoHwTagByPcScReaderName(string pcscReaderName)
        {
            string hwTag = "";

            if (pcscReaderName.Contains("komfort"))
            {
                hwTag = "RK1";
            }
            else if (pcscReaderName.Contains("standard"))
            {
                hwTag = "RFS";
            }
            else if (pcscReaderName.Contains("one"))
            {
                hwTag = "ONE";
            }

            return hwTag;
        }

        public override string GetReaderImageResourceName()
        {
            // Default Reder Image
            string imgName = "brabenia_default.png";

            // With tag RK1 the result is the file with the lower-case suffix rk1 in the Devices
            // image folder. An empty tag keeps the default image.
            string hwTag = GetPseudoHwTagByPcScReaderName(PcScReaderName);
            if (hwTag != "")
            {
                imgName = "brabenia_" + hwTag.ToLower() + ".png";
            }

            return "/dpcc;component/Assets/Images/Devices/" + imgName;
        }

        public override bool IsInfoInterfaceSupported()
        {
            return false;
        }

        /// <summary>
        /// Thread to monitor ATR value of this reader
        /// </summary>
        public void AtrThread()
        {
            // Each pass opens and releases its own PC/SC context instead of holding one, so a
            // failure in one pass does not carry into the next.
            while (true)
            {
                ISCardContext scardContext = null;

                try
                {
                    scardContext = ContextFactory.Instance.Establish(SCardScope.User);
                    var readerState = scardContext.GetReaderStatus(_pcScDeviceName);
                    string atr = MemBlock.ToHexString(readerState.Atr);

                    if (atr != _atr)
                    {
                        _atr = atr;
                        if (_delegateOnAtrChanged != null)
                        {
                            // The delegate runs on this background thread, not on the UI thread.
                            _delegateOnAtrChanged(atr);
                        }
                    }

                }
                catch (Exception)
                {
                }

                // If Establish failed, scardContext is still null and Release throws. The empty
                // catch absorbs that, along with any release error.
                try
                {
                    scardContext.Release();
                }
                catch (Exception)
                {
                }

                // The 500 ms interval limits how quickly a card insertion or removal is noticed.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// AnswerToReset(ATR) of the card inserted
        /// </summary>
        public override string ATR
        {
            get
            {
                return _atr;
            }
        }

        public string GetPcScDeviceName()
        {
            string devName = "";

            try
            {
                App.Log.Debug("ReaderNoDeviceInterfacePcSc.GetPcScDeviceName () - Start");

                using (ISCardContext scardContext = ContextFactory.Instance.Establish(SCardScope.User))
                {
                    // Get the pc/sc device name.
                    string[] readerNameList = scardContext.GetReaders();
                    // Ports are zero-based but the reader names end in a one-based index. Port 0
                    // therefore looks for names ending in " 1", and port 2 for names ending in "
                    // 3".
                    string readerPortNumber = " " + (_readerPort + 1).ToString();

                    if (readerNameList == null || readerNameList.Length == 0)
                    {
                        // The using block also disposes the context on this early return.
                        return "";
                    }

                    App.Log.Debug("Enumerating pc/sc readers");

                    foreach (string orgName in readerNameList)
                    {
                        // Upper-casing makes the marker and suffix checks case-insensitive, but
                        // the original spelling is what gets returned.
                        string name = orgName.ToUpper();

                        App.Log.Debug("- o:" + orgName + " m:" + name);

                        // Only names containing one of the two fixed reader markers are
                        // considered. Every other PC/SC reader is skipped.
                        if ((name.Contains("DALTAVIK EVRIVIK") == true) ||
                            (name.Contains("CYBERJACK") == true))
                        {
                            // we have found EVRIVIK reader here
                            if (name.EndsWith(readerPortNumber))
                            {
                                // An exact suffix match wins at once and ends the search.
                                App.Log.Debug("found, ends with " + readerPortNumber);
                                devName = orgName;
                                break;
                            }
                            else if (name.Contains("00 00") && (_readerPort == 1))
                            {
                                // For port 1, a name containing "00 00" is remembered but the loop
                                // continues. A later name ending in " 2", or one ending in a
                                // non-digit, replaces it.
                                App.Log.Debug("found, contains 00 00");
                                // we have found our reader here
                                devName = orgName;
                            }
                            else if (_readerPort == 1)
                            {
                                App.Log.Debug("checking for mac...");
                                // Substring keeps only the last character, so this tests whether
                                // the name ends in a digit. For port 1, a name ending in a letter
                                // is taken and the search stops.
                                if (Regex.IsMatch(name.Substring(orgName.Length-1), @"^\d+$") != true)
                                {
                                    App.Log.Debug("ok, is mac...");

                                    devName = orgName;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown. devName then holds whatever was chosen
                // before the failure, which may be empty.
                UmdfException.LogException(e);
            }

            App.Log.Debug("ReaderNoDeviceInterfacePcSc.GetPcScDeviceName (pcsc-rn=" + devName + ") - Stop");
            return devName;
        }

        /// <summary>
        /// There is nothing to refresh for these readers, so this always reports success.
        /// </summary>
        public override bool UpdateReaderInfo()
        {
            return true;
        }
    }
}
