/*
 * Binds one reader port to a PC/SC reader whose name contains the vendor string, and sends vendor
 * control codes to that reader. The constructor resolves the reader name once. Unless told not to,
 * it also starts a thread that polls the card's ATR every 500 ms and raises _delegateOnAtrChanged
 * when the ATR changes. Each DevIoControl call opens a fresh context and connection, runs one
 * Control through DevIoControlExec, then disconnects, so no PC/SC handle is held between calls.
 * _atr is shared by the polling thread, UpdateReaderInfo and the ATR property.
 */
using System;
using System.Linq;

using PCSC;
using PCSC.Exceptions;


using BRABENIA;
using static driverPackageControlCenter.Core.ReaderDeviceObj;

namespace driverPackageControlCenter.Core
{
    public class ReaderDeviceInterfacePcSc : ReaderDeviceInterfaceObj
    {
        /// <summary>
        /// Created by ConnectToReader and released by DisConnectFromReader, so it is only in use
        /// during a single DevIoControl call.
        /// </summary>
        private ISCardContext _scardContext = null;
        private ICardReader _scardCardReader = null;
        /// <summary>
        /// Runs AtrThread. Stays null when the constructor was told not to start it or when no
        /// reader name was found.
        /// </summary>
        public System.Threading.Thread _atrThread = null;
        /// <summary>
        /// An empty string means no matching reader; IsConnected and DevIoControl both test for it.
        /// </summary>
        public string _pcScDeviceName = "";
        /// <summary>
        /// Hex ATR, written by the polling thread and by UpdateReaderInfo and read through the ATR
        /// property.
        /// </summary>
        public string _atr = "";

        /// <summary>
        /// The polling thread starts only when a reader name was found, so a port without a reader
        /// never polls.
        /// </summary>
        public ReaderDeviceInterfacePcSc(uint port, bool startAtrThread = true) : base(port)
        {
            _pcScDeviceName = GetPcScDeviceName();
            // _isLinuxMac is static, so clearing it here changes ScardCtrlCode for every reader
            // object.
            _isLinuxMac = false;

            if( startAtrThread && ("" != _pcScDeviceName) )
            {
                _atrThread = new System.Threading.Thread(AtrThread);
                _atrThread.IsBackground = true;
                _atrThread.Start();
            }
        }
        /// <summary>
        /// True only if a reader name was resolved. The reader itself is not contacted.
        /// </summary>
        public bool IsConnected()
        {
            return ("" != _pcScDeviceName);
        }


        /// <summary>
        /// Probes a port with a throwaway object built without the ATR thread, so probing starts no
        /// polling. Returns true only when a reader name is found and UpdateReaderInfo succeeds.
        /// Any exception is logged and yields false.
        /// </summary>
        public static bool IsDeviceInterfaceSupported(uint port)
        {
            bool supported = false;

            App.Log.Debug(string.Format("ReaderDeviceInterfacePcSc.IsDeviceInterfaceSupported (pn={0}) - Start", port));

            try
            {
                App.Log.Debug("Creating access-object...");
                ReaderDeviceInterfacePcSc dev = new ReaderDeviceInterfacePcSc(port, false);
                App.Log.Debug("OK, created");
                if (dev.IsConnected())
                {
                    App.Log.Debug("OK, connected!");
                    App.Log.Debug("Before, UpdateReaderInfo()");
                    supported = dev.UpdateReaderInfo();
                    App.Log.Debug("After, UpdateReaderInfo()");
                }
                else
                {
                    App.Log.Debug("NOT connected!");
                }
            }
            catch (Exception exp)
            {
                UmdfException.LogException(exp, "ReaderDeviceInterfacePcSc.IsDeviceInterfaceSupported");
            }

            App.Log.Debug(string.Format("ReaderDeviceInterfacePcSc.IsDeviceInterfaceSupported (isSupported={0}) - Stop", supported));
            return supported;
        }

        
        /// <summary>
        /// Re-resolves the reader name if it was empty, connects, runs the control code and always
        /// disconnects afterwards. _connectionStatus becomes Connected only when the control call
        /// returns. An UmdfException sets NotConnected, while other exceptions leave the value
        /// ConnectToReader returned. Errors are logged, not thrown, and outBuffer keeps its old
        /// contents on failure.
        /// </summary>
        public override void DevIoControl(uint rawControlCode, byte[] inBuffer, ref byte[] outBuffer)
        {
            try
            {
                App.Log.Debug("ReaderDeviceInterfacePcSc.DevIoControl () - Start");
                if ("" == _pcScDeviceName)
                {
                    _pcScDeviceName = GetPcScDeviceName();
                }

                _connectionStatus = ConnectToReader();
                DevIoControlExec(rawControlCode, inBuffer, ref outBuffer);
                _connectionStatus = EReaderConnectionStatus.Connected;
            }
            catch (UmdfException excp)
            {
                _connectionStatus = EReaderConnectionStatus.NotConnected;
                UmdfException.LogException(excp);
            }
            catch (Exception excp)
            {
                UmdfException.LogException(excp);
            }
            try
            {
                // Runs after failures too; any error from disconnecting is ignored.
                DisConnectFromReader();
            }
            catch
            { 
            }
            App.Log.Debug(string.Format("ReaderDeviceInterfacePcSc.DevIoControl (cs={0}) - Stop", _connectionStatus));
        }

        /// <summary>
        /// Always returns 0 for this interface.
        /// </summary>
        public override uint GetPnpID()
        {
            uint pnpID = 0;
            return pnpID;
        }

        /// <summary>
        /// After the base call, reads reader.atr from _jsonReaderInfo and upper-cases it. If the
        /// base call succeeds but the atr entry is missing, the result stays true and _atr keeps
        /// its old value. If the base call throws, the result is false.
        /// </summary>
        public override bool UpdateReaderInfo()
        {
            bool ok = false;
            try
            {
                ok = base.UpdateReaderInfo();
                _atr = ((string)_jsonReaderInfo["reader"]["atr"]).ToUpper();
            }
            catch(Exception)
            {
            }
            return ok;
        }

        /// <summary>
        /// Opens a new user-scope context on every call. With no card present (empty ATR) it
        /// connects in direct mode, which PC/SC allows without a card, so control codes still reach
        /// the reader. With a card present it connects shared with any protocol. A sharing
        /// violation maps to Locked; every other failure maps to NotConnected.
        /// </summary>
        public EReaderConnectionStatus ConnectToReader()
        {
            App.Log.Debug("ReaderDeviceInterfacePcSc.ConnectToReader - Start ()");
            EReaderConnectionStatus cstat;
            cstat = EReaderConnectionStatus.Unknown;

            try
            {
                // _isLinuxMac is forced off before connecting, so later ScardCtrlCode calls
                // produce the shifted form of the code.
                if( _isLinuxMac )
                {
                    _isLinuxMac = false;
                    App.Log.Debug("Linux/Mac activated => deactivate");
                }
                App.Log.Debug(string.Format("isLinuxMac={0}", _isLinuxMac));
                SCardShareMode shareMode = SCardShareMode.Shared;
                SCardProtocol protMode = SCardProtocol.Unset;

                _scardContext = ContextFactory.Instance.Establish(SCardScope.User);

                App.Log.Debug("dn=" + _pcScDeviceName);
                if (_scardContext.GetReaderStatus(_pcScDeviceName).Atr.Length == 0)
                {
                    shareMode = SCardShareMode.Direct;
                    // Any is chosen only when _isLinuxMac is set; otherwise direct mode uses
                    // Unset.
                    protMode = _isLinuxMac ? SCardProtocol.Any : SCardProtocol.Unset;
                }
                else
                {
                    shareMode = SCardShareMode.Shared;
                    protMode = SCardProtocol.Any;
                }

                App.Log.Debug(" -using reader: [" + _pcScDeviceName + "]");
                _scardCardReader = _scardContext.ConnectReader(_pcScDeviceName, shareMode, protMode);
                cstat = EReaderConnectionStatus.Connected;
                App.Log.Debug("ReaderDeviceInterfacePcSc.ConnectToReader - Stop ()");
            }
            catch( PCSCException exp )
            {
                UmdfException.LogException(exp, "DeviceAccessPcSc.ConnectToDevice");
                switch( exp.SCardError)
                {
                    default:
                        cstat = EReaderConnectionStatus.NotConnected;
                        break;

                    case SCardError.SharingViolation:	// SHARING_VIOLATION
                        cstat = EReaderConnectionStatus.Locked;
                        break;

                    case SCardError.UnknownReader:	// UNKNOWN_READER
                        cstat = EReaderConnectionStatus.NotConnected;
                        break;
                }
            }
            catch (Exception exp)
            {
                UmdfException.LogException(exp, "ReaderDeviceInterfacePcSc.ConnectToDevice");
                cstat = EReaderConnectionStatus.NotConnected;
            }
            return cstat;
        }

        /// <summary>
        /// Leaves the card as it is and releases the context, also when there is no connection to
        /// disconnect. Any exception is swallowed.
        /// </summary>
        public void DisConnectFromReader()
        {
            try
            {
                try
                {
                    _scardCardReader.Disconnect(SCardReaderDisposition.Leave);
                }
                finally
                {
                    _scardContext.Release();
                }
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Sends one control code with an 8192-byte receive buffer, turning a null input into an
        /// empty array. The byte count returned by Control becomes the block's Length before the
        /// data is handed back. Exceptions are logged and rethrown so DevIoControl can set the
        /// status.
        /// </summary>
        public void DevIoControlExec(uint controlCode, byte[] inBuffer, ref byte[] outBuffer)
        {
            App.Log.Debug(string.Format("ReaderDeviceInterfacePcSc.DevIoControlExec (c: {0}) - Start", controlCode));
            try
            {
                if (null == inBuffer)
                {
                    inBuffer = new byte[0];
                }
                MemBlock outMemBlock = new MemBlock(8192);

                App.Log.Debug("Before Control");
                int result = _scardCardReader.Control((IntPtr)controlCode, inBuffer, outMemBlock.Data);
                App.Log.Debug("After Control");

                outMemBlock.Length = result;
                outBuffer = outMemBlock.Data;
            }
            catch (Exception excp)
            {
                UmdfException.LogException(excp, "ReaderDeviceInterfacePcSc.DevIoControlExec");
                throw excp;
            }

            App.Log.Debug("ReaderDeviceInterfacePcSc.DevIoControlExec () - Stop");
        }

        /// <summary>
        /// Lists readers in a short-lived context and picks the first one whose name contains the
        /// vendor string and ends with a space plus port+1. Port 0 looks for a name ending in " 1";
        /// port 2 looks for " 3". Returns an empty string when no reader exists, none matches, or
        /// PC/SC fails.
        /// </summary>
        public string GetPcScDeviceName()
        {
            try
            {
                App.Log.Debug(string.Format("ReaderDeviceInterfacePcSc.GetPcScDeviceName(rp:{0})", _readerPort));
                using (ISCardContext ctx = ContextFactory.Instance.Establish(SCardScope.User))
                {
                    string[] readers = ctx.GetReaders();
                    string portReaderPostfix = " " + (_readerPort + 1);
                    if ((null == readers) || (readers.Length == 0))
                    {
                        App.Log.Debug("ReaderList ist empty :(");
                        return "";
                    }

                    App.Log.Debug("Searching for portstring [" + portReaderPostfix + "]");
                    App.Log.Debug("Enumerating pc/sc devices");
                    foreach (var reader in readers)
                    {
                        App.Log.Debug(" - [" + reader + "]");
                        if (!reader.Contains("DALTAVIK SCT"))
                        {
                            App.Log.Debug(" => no DALTAVIK SCT reader -> skipping");
                            continue;
                        }

                        if (reader.EndsWith(portReaderPostfix))
                        {
                            App.Log.Debug("OK, using  [" + reader + "]");
                            return reader;
                        }

                        // havin to use && to get a security
			            // else check for MS-MAC-RDP-Client implementing 
			            // "CJ3k - 0"
			            // "MSFTH - 0"
			            // SCARD_E_NO_READERS_AVAILABLE or something like this "CJ3k" will be added to the autodetect-list 
			            // but "MSFTH" will be detected with other -if readers are already connected-
			            // => to avoid an issue we have to check for last digit is char or as a second check:
			            // digits are not used as reader no> 9 is possible so task now is:
			            // check for last char then check if port is 0
                        char postSign = reader[reader.Length - 1];
                        App.Log.Debug("Checking for special case MS-MAC-RDP Client...");
                        // Only port 0 accepts a vendor reader whose name does not end in a digit.
                        // For any other port such a name is skipped.
                        if( (0 == _readerPort) && (!Char.IsNumber(postSign)) )
                        {
                            App.Log.Debug("OK, using  [" + reader + "] for mac");
                            return reader;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                UmdfException.LogException(exp);
            }

            App.Log.Debug("OK, no reader found");
            return "";
        }

        /// <summary>
        /// Runs for as long as the process lives, on its own context. Every 500 ms it reads the ATR
        /// as hex and, when it differs from _atr, stores it and invokes _delegateOnAtrChanged on
        /// this thread, not the UI thread. Errors such as a vanished reader are ignored and polling
        /// continues.
        /// </summary>
        public void AtrThread()
        {
            ISCardContext ctx = ContextFactory.Instance.Establish(SCardScope.User);
            while(true)
            {
                try
                {
                    string currAtr = MemBlock.ToHexString(ctx.GetReaderStatus(_pcScDeviceName).Atr);
                    if( currAtr != _atr )
                    {
                        _atr = currAtr;
                        _delegateOnAtrChanged?.Invoke(currAtr);
                    }
                }
                catch( Exception )
                {
                }
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Returns the last ATR seen, without querying the reader.
        /// </summary>
        public override string ATR
        {
            get
            {
                return _atr;
            }
        }
    }
}
