/*
 * Wraps one reader port in a single access object chosen once at construction, either from the
 * forced access setting or, in auto mode, from whether the session is remote and whether the port
 * supports the device interface. Every other member forwards to that stored object, casting it per
 * call to either ReaderDeviceObj or ReaderDeviceInterfaceObj. Name, platform, status, ATR, info
 * refresh and image name need only the base type. Details, display, buzzer, logging and license
 * calls need the interface type.
 */
using BRABENIA;
using System;
using System.Diagnostics;
using static driverPackageControlCenter.Core.ReaderDeviceObj;

namespace driverPackageControlCenter.Core
{
    public class ReaderData
    {
        /// <summary>
        /// Assigned on every constructor path, so it is not null after construction; all forwarders
        /// read it through GetReaderDeviceObj.
        /// </summary>
        public ReaderDeviceObj _readerDeviceObj;
        public ReaderDeviceObj.EReaderConnectionStatus LastKnownStatus = ReaderDeviceObj.EReaderConnectionStatus.Unknown;

        public ReaderData(uint readerPort)
        {
            // A forced method in the parameter settings overrides detection; the default label
            // shares the Auto branch, so any unlisted value also falls back to detection.
            switch (BRABENIA.ParameterManager.ForceReaderAccess)
            {
                case BRABENIA.ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfaceFile:
                    _readerDeviceObj = new ReaderDeviceInterfaceFile(readerPort);
                    break;
                case BRABENIA.ParameterManager.ForceReaderAccessMethode.ForceDeviceInterfacePCSC:
                    _readerDeviceObj = new ReaderDeviceInterfacePcSc(readerPort, true);
                    break;
                case BRABENIA.ParameterManager.ForceReaderAccessMethode.ForceRawPCSC:
                    _readerDeviceObj = new ReaderNoDeviceInterfacePcSc(readerPort);
                    break;
                case BRABENIA.ParameterManager.ForceReaderAccessMethode.Auto:
                default:
                    // auto
                    if (Tools.ToolHelper.IsRemoteSession(true))
                    {
                        App.Log.Debug("OK, is remote session. Checking now for DeviceInterface....");
                        // Remote sessions are probed per port: a port that supports the device
                        // interface gets the PC/SC device interface object, otherwise the plain
                        // PC/SC object without it.
                        if (ReaderDeviceInterfacePcSc.IsDeviceInterfaceSupported(readerPort))
                        {
                            App.Log.Debug("OK, DeviceInterface supported....");
                            _readerDeviceObj = new ReaderDeviceInterfacePcSc(readerPort, true);
                        }
                        else
                        {
                            App.Log.Debug("OK, DeviceInterface NOT supported....");
                            _readerDeviceObj = new ReaderNoDeviceInterfacePcSc(readerPort);
                        }
                    }
                    else
                    {
                        // Local sessions skip the probe and always use the file-based device
                        // interface object.
                        _readerDeviceObj = new ReaderDeviceInterfaceFile(readerPort);
                    }
                    break;
            }
        }


        /*
         *  Forwarders to device class - HERE - no own functionality but simplify usage
         */
        #region Forwarders

        public T GetReaderDeviceObj<T>()
        {
            // Casting through object makes this a runtime check: if the stored object is not a T,
            // it throws InvalidCastException instead of returning null, so a forwarder asking for
            // ReaderDeviceInterfaceObj fails when the chosen access object is not of that type.
            return (T)(_readerDeviceObj as object);
        }
        public string ReaderName { get => GetReaderDeviceObj<ReaderDeviceObj>().ReaderName; }
        public ReaderDeviceObj.EReaderPlatform ReaderPlatform { get => GetReaderDeviceObj<ReaderDeviceObj>().ReaderPlatform; }

        public ReaderDeviceObj.EReaderConnectionStatus GetConnectionStatus(bool update)
        {
            // With update true the reader info is refreshed first and its bool result is
            // discarded; with false the status already held by the access object is returned as
            // is.
            if (update)
            {
                UpdateReaderInfo();
            }
            return GetReaderDeviceObj<ReaderDeviceObj>().ConnectionStatus;
        }
        public string ReaderTestTag { get
            {
                string tag = "";
                // Any exception from reading Serial, including a failed cast, yields _no_serial_
                // plus the current Unix time in seconds, so the tag is never empty but changes
                // from second to second when it falls back.
                try
                {
                    tag = Serial;
                }
                catch
                {
                    tag = string.Format("_no_serial_{0}", DateTimeOffset.Now.ToUnixTimeSeconds());
                }
                return tag;
            } 
        }

        /// <summary>
        /// Like every forwarder below that casts to ReaderDeviceInterfaceObj, this throws
        /// InvalidCastException when the stored access object is not of that type.
        /// </summary>
        public ReaderDeviceObj.FunctionData GetFunctionDataByFunctionID(uint fid)
        {
            return GetReaderDeviceObj<ReaderDeviceInterfaceObj>().GetFunctionDataByFunctionID(fid);
        }
        public ReaderDeviceObj.FunctionData GetFunctionData(uint i)
        {
            return GetReaderDeviceObj<ReaderDeviceInterfaceObj>().GetFunctionData(i);
        }

        public string Function0 => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().Function0;
        public BRABENIA.Version FirmwareVersion => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().FirmwareVersion;

        public string PcScReaderName => GetReaderDeviceObj<ReaderDeviceObj>().PcScReaderName;
        public string PcScATR => GetReaderDeviceObj<ReaderDeviceObj>().ATR;

        public bool InfoInterfaceSupported => GetReaderDeviceObj<ReaderDeviceObj>().IsInfoInterfaceSupported();
        public bool UpdateReaderInfo()
        {
            return GetReaderDeviceObj<ReaderDeviceObj>().UpdateReaderInfo();
        }

        public string Serial => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().Serial;
        public string ProductString => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().ProductString;
        public string HWtag => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().HWtag;

        public uint DisplayBacklight => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DisplayBacklight;
        public uint DisplayTimeOut => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DisplayTimeOut;
        public uint BuzzerOnOff => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().BuzzerOnOff;
        public uint DisplayContrast => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DisplayContrast;

        public string Base64String => GetReaderDeviceObj<ReaderDeviceInterfaceObj>().Base64String;

        public bool IsReaderFeature(ReaderDeviceObj.EReaderFeature readerFeature)
        {
            return GetReaderDeviceObj<ReaderDeviceInterfaceObj>().IsReaderFeature(readerFeature);
        }

        public uint GetPnpID()
        {
            return GetReaderDeviceObj<ReaderDeviceInterfaceObj>().GetPnpID();
        }
        public string GetReaderImageResourceName()
        {
            return GetReaderDeviceObj<ReaderDeviceObj>().GetReaderImageResourceName();
        }
        public void SetDisplayContrast(uint displayContrast)
        {
            GetReaderDeviceObj<ReaderDeviceInterfaceObj>().SetDisplayContrast(displayContrast);
        }
        public void SetDisplayBacklight(uint displayBackLight)
        {
            GetReaderDeviceObj<ReaderDeviceInterfaceObj>().SetDisplayBacklight(displayBackLight);
        }
        /// <summary>
        /// Takes a bool while the BuzzerOnOff getter returns a uint; the conversion between them is
        /// left to the access object.
        /// </summary>
        public void SetBuzzerOnOff(bool onOff)
        {
            GetReaderDeviceObj<ReaderDeviceInterfaceObj>().SetBuzzerOnOff(onOff);
        }
        public void SetDisplayTimeout(uint displayTimeOut)
        {
            GetReaderDeviceObj<ReaderDeviceInterfaceObj>().SetDisplayTimeout(displayTimeOut);
        }
        public void SetUmdfLoggingLevel(uint logLevel)
        {
            GetReaderDeviceObj<ReaderDeviceInterfaceObj>().SetUmdfLoggingLevel(logLevel);
        }



        /// <summary>
        /// Passes the function ID and license block straight through and returns the access
        /// object's result unchanged.
        /// </summary>
        public bool ActiveFunctionLicense(uint fid, BRABENIA.MemBlock licenseData)
        {
            return GetReaderDeviceObj<ReaderDeviceInterfaceObj>().ActiveFunctionLicense(fid, licenseData);
        }

        /// <summary>
        /// Has no body, so calling it or Resume leaves the access object untouched.
        /// </summary>
        public void Suspend()
        {

        }

        public void Resume()
        {

        }


        #endregion
        /*
        * END Forwards
        */
    }
}
