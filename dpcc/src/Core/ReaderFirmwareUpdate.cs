/*
 * Runs a reader firmware update from a container file. StartFirmwareUpdate reads version.xml and
 * collects the key file plus each module's binary and signature, then starts a worker thread while
 * a second thread reports progress. The worker sends, in order, the key update, a delete of all
 * modules, each module load and the module-store info, recording the current step in _status and
 * _statusData. NotifyThread polls those fields every 500 ms, turns them into a percentage and
 * localized text for the step delegate, and calls the finished delegate once a Finished status
 * appears. The two threads share these fields without locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Xml;

using driverPackageControlCenter.Tools;
using driverPackageControlCenter.Core;
using BRABENIA;
using static driverPackageControlCenter.Core.ReaderDeviceObj;

namespace driverPackageControlCenter.Core
{
    public class ReaderFirmwareUpdate
    {
        /// <summary>
        /// userInteraction is true only while modules are being deleted.
        /// </summary>
        public delegate void OnFirmwareUpdateStep(uint percentage, string status, bool userInteraction);
        public delegate void OnFirmwareUpdateFinished(bool ok);

        /// <summary>
        /// StartFirmwareUpdate adds handlers with +=, so a second call on the same object adds
        /// handlers rather than replacing them.
        /// </summary>
        public OnFirmwareUpdateStep _firmwareUpdateStepDelegate = null;
        public OnFirmwareUpdateFinished _firmwareUpdateFinishedDelegate = null;

        public Thread _firmwareUpdateThread;
        public Thread _notifyThread;

        public ReaderData _readerData;
        public List<ReaderModule> _moduleList;
        public string _keyFile;
        public MemBlock _keyData;

        /// <summary>
        /// Written by the worker and read by NotifyThread; only the two Finished values end the
        /// progress loop.
        /// </summary>
        public enum Status
        {
            Prepare = 0,
            UpdateKeys,
            DeleteModules,
            LoadModules,
            FinishedSucessfull,
            FinishedError
        }
        public uint _percentage = 0;
        public BRABENIA.BrabeniaLogger _log;
        public Status _status = Status.Prepare;
        /// <summary>
        /// Index of the module being loaded during LoadModules, and -1 otherwise.
        /// </summary>
        public int _statusData = 0;

        private const string LAN_SECTION = "WindowFirmwareUpdate";

        /// <summary>
        /// Tag bytes: BINARY and SIGNATURE start the two parts of a module frame, and BUFFER starts
        /// each chunk sent in a remote session.
        /// </summary>
        private const byte BINARY = 0x10;
        private const byte SIGNATURE = 0x11;
        private const byte BUFFER = 0x20;

        /// <summary>
        /// Taken from version.xml and written back to the reader by StepSetModuleStoreInfo.
        /// </summary>
        private BRABENIA.Version _modStoreVersion;

        /// <summary>
        /// When brabeniaFileName is null, the package is the update server's local file for the
        /// reader's product string. A missing tag, attribute or file makes parsing throw. The catch
        /// logs it and sets FinishedError, which ends the notify thread, if it was started, with a
        /// false result.
        /// </summary>
        public void StartFirmwareUpdate(
            ReaderData readerData,
            string brabeniaFileName,
            OnFirmwareUpdateStep firmwareUpdateStepDelegate,
            OnFirmwareUpdateFinished firmwareUpdateFinishedDelegate)
        {
            try
            {
                string updateFilePath = "";
                _readerData = readerData;
                _firmwareUpdateStepDelegate += firmwareUpdateStepDelegate;
                _firmwareUpdateFinishedDelegate += firmwareUpdateFinishedDelegate;

                _log = new BRABENIA.BrabeniaLogger(ParameterManager.FirmwareUpdateLogFile);
                _log.Start();
                _log.Info("----------------------------------------------");
                _log.Info("Starting firmware update");
                _log.Info(" - reader:        {0}", _readerData.ReaderName);
                _log.Info(" - ProductString: {0}", _readerData.ProductString);
                _log.Info(" - serial:        {0}", _readerData.Serial);

                _moduleList = new List<ReaderModule>();

                // Started before the package is parsed, so the Prepare phase is shown while the
                // file is read.
                _notifyThread = new Thread(NotifyThread);
                _notifyThread.Start();

                if (null == brabeniaFileName)
                {
                    updateFilePath = App.UpdateServerManager.GetServerObject(ServerObject.ObjectType.ReaderFirmware, _readerData.ProductString).LocalFilePath;
                }
                else
                {
                    updateFilePath = brabeniaFileName;
                }

                _log.Info("update file:   {0}", updateFilePath);
                BRABENIA.TransferFileContainer updateContainer = new BRABENIA.TransferFileContainer(updateFilePath);

                // Each of the four tags must exist; otherwise Item(0) returns null and reading
                // InnerText throws.
                string versionStr = TransferContainerDescriptor.memBlockToString(updateContainer.GetFileData("version.xml"));
                System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                xmldoc.LoadXml(versionStr);
                string hw_string = xmldoc.DocumentElement.GetElementsByTagName("hw_string").Item(0).InnerText;
                string requires_bc = xmldoc.DocumentElement.GetElementsByTagName("requires_bc").Item(0).InnerText;
                string version = xmldoc.DocumentElement.GetElementsByTagName("version").Item(0).InnerText;
                string mod_struct = xmldoc.DocumentElement.GetElementsByTagName("mod_struct").Item(0).InnerText;

                _modStoreVersion = new BRABENIA.Version(version);

                _log.Info("Firmware update file information:");
                _log.Info(" - hw_string:   {0}", hw_string);
                _log.Info(" - requires_bc: {0}", requires_bc);
                _log.Info(" - version:     {0}", _modStoreVersion.GetAsString());
                _log.Info(" - mod_struct:  {0}", mod_struct);

                _log.Info("Enumerate modules:");

                foreach (System.Xml.XmlNode node in xmldoc.DocumentElement.ChildNodes)
                {
                    if (node.Name == "modules")
                    {
                        // One key file per modules element; a later modules element would replace
                        // it.
                        _keyFile = node.Attributes["keyfile"].Value;
                        _keyData = updateContainer.GetFileData(_keyFile);
                        _log.Info(" - key file: {0} / {1} bytes", _keyFile, _keyData.Length);

                        for (int i = 0; i < node.ChildNodes.Count; i++)
                        {
                            XmlNode mod = node.ChildNodes[i];
                            // Only elements named module become ReaderModule entries, and any
                            // child other than binary, signature or desc is ignored.
                            if (mod.Name == "module")
                            {
                                ReaderModule rm = new ReaderModule();
                                _moduleList.Add(rm);
                                rm._force = Convert.ToInt32(mod.Attributes["force"].Value);
                                rm._fName = mod.Attributes["fname"].Value;
                                _log.Info(" - module");
                                _log.Info("   - name:   {0}", rm._fName);
                                _log.Info("   - force:  {0}", rm._force);


                                for (int j = 0; j < mod.ChildNodes.Count; j++)
                                {
                                    XmlNode modNode = mod.ChildNodes[j];
                                    switch (modNode.Name)
                                    {
                                        case "binary":
                                            rm._fileNameBinary = modNode.InnerText;
                                            rm._fileDataBinary = updateContainer.GetFileData(rm._fileNameBinary);
                                            break;

                                        case "signature":
                                            rm._fileNameSignature = modNode.InnerText;
                                            rm._fileDataSignature = updateContainer.GetFileData(rm._fileNameSignature);
                                            break;

                                        case "desc":
                                            rm._desc = modNode.InnerText;
                                            break;
                                    };
                                }
                            }
                        }
                    }
                }

                // The worker starts only after all module data is in memory.
                _firmwareUpdateThread = new Thread(ReaderFirmwareUpdateThread);
                _firmwareUpdateThread.Start();
            }
            catch (Exception exp)
            {
                UmdfException.LogException(exp, "ReaderFirmwareUpdate.StartFirmwareUpdate");

                _log.Fatal("##################################");
                _log.Fatal("# Exception: {0}", exp.Message);
                _log.Fatal("#  - source: {0}", exp.Source);
                _log.Fatal("##################################");

                SetUiStatus(Status.FinishedError);
            }
        }

        /// <summary>
        /// The steps run in a fixed order. An exception from any step skips the remaining ones and
        /// ends with FinishedError. On success there is a one-second wait before
        /// FinishedSucessfull.
        /// </summary>
        public void ReaderFirmwareUpdateThread()
        {
            try
            {
                StepUpdateKeys();
                StepDeleteAllModules();
                StepLoadModules();
                StepSetModuleStoreInfo();

                Thread.Sleep(1000);
                SetUiStatus(Status.FinishedSucessfull);
            }
            catch (UmdfException exp)
            {
                UmdfException.LogException(exp, "ReaderFirmwareUpdate.StartFirmwareUpdate");

                _log.Fatal("##################################");
                _log.Fatal("# UmdfException");
                _log.Fatal("#  - reason: {0}", exp.Reason);
                _log.Fatal("#  - umsg:   {0}", exp.UmdfMessage);
                _log.Fatal("#  - source: {0}", exp.Source);
                _log.Fatal("##################################");

                SetUiStatus(Status.FinishedError);
            }
            catch (Exception exp)
            {
                UmdfException.LogException(exp, "ReaderFirmwareUpdate.StartFirmwareUpdate");

                _log.Fatal("##################################");
                _log.Fatal("# Exception: {0}", exp.Message);
                _log.Fatal("#  - source: {0}", exp.Source);
                _log.Fatal("##################################");

                SetUiStatus(Status.FinishedError);
            }

            _log.Info("Status: {0}", _status);
            _log.Info("----------------------------------------------");
        }

        /// <summary>
        /// Sends the whole key file in one control call, then pauses two seconds before the delete
        /// step.
        /// </summary>
        public void StepUpdateKeys()
        {
            _log.Info("Start Update Keys...");
            SetUiStatus(Status.UpdateKeys);
            //
            // Issue Keys update IOCTL
            _readerData.GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DevIoControlCheckRsp(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_FIRMWARE_UPDATE_KEY, _keyData.Data, "IOCTL_CJ_FIRMWARE_UPDATE_KEY");
            Thread.Sleep(2000);
            _log.Info("Keys sucessfully updated!");
        }
        /// <summary>
        /// Sends the delete code with an empty input.
        /// </summary>
        public void StepDeleteAllModules()
        {
            _log.Info("Start Delete Modules...");
            SetUiStatus(Status.DeleteModules);

            _readerData.GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DevIoControlCheckRsp(ReaderDeviceObj.UmdfCtrl.IOCTL_CJ_FIRMWARE_DELETE_MODULE, new byte[0], "IOCTL_CJ_FIRMWARE_DELETE_MODULE");
            _log.Info("Modules sucessfully deleted!");
        }

        /// <summary>
        /// Records each module's index before loading it, so NotifyThread can place the bar in that
        /// module's slice.
        /// </summary>
        public void StepLoadModules()
        {
            _log.Info("Start Loading Modules...");
            for (int i = 0; i < _moduleList.Count; i++)
            {
                SetUiStatus(Status.LoadModules, i);
                LoadModuleToReader(_moduleList[i]);
            }
            // let firmware store and validate modules ... so wait some extra time
            Thread.Sleep(1000);
            _log.Info("Modules sucessfully loaded!");
        }

        /// <summary>
        /// Builds one frame: BINARY, the binary length as four big-endian bytes and the binary,
        /// then SIGNATURE, the signature length in the same form and the signature. For a 300-byte
        /// binary the frame starts 10 00 00 01 2C. The frame is always 10 bytes longer than the
        /// binary plus the signature.
        /// </summary>
        public void LoadModuleToReader(ReaderModule module)
        {
            _log.Info("Start Loading Module: {0}", module._fName);
            MemBlock mb = new BRABENIA.MemBlock();

            uint bLength = (uint)module._fileDataBinary.Length;
            uint sLength = (uint)module._fileDataSignature.Length;

            mb.Add(BINARY);
            mb.Add((byte)((bLength >> 24) & 0xff));
            mb.Add((byte)((bLength >> 16) & 0xff));
            mb.Add((byte)((bLength >> 8) & 0xff));
            mb.Add((byte)((bLength) & 0xff));
            mb.Add(module._fileDataBinary);
            mb.Add(SIGNATURE);
            mb.Add((byte)((sLength >> 24) & 0xff));
            mb.Add((byte)((sLength >> 16) & 0xff));
            mb.Add((byte)((sLength >> 8) & 0xff));
            mb.Add((byte)((sLength) & 0xff));
            mb.Add(module._fileDataSignature);

            // split for usb/remote (<0x0000ff00+10) /buffer 0x0000ff00
            if (ToolHelper.IsRemoteSession(true))
            {
                _log.Info("Loading via remote");

                // Remote sessions send the frame in chunks of at most 0xFC00 (64512) bytes, each
                // led by BUFFER and its offset as four big-endian bytes. A 100000-byte frame goes
                // as 64512 bytes at offset 0, then 35488 bytes at offset 0x0000FC00.
                uint offset = 0;
                // We use 0xFC00 for payload
                uint maxPacketLength = 0xFC00;
                uint maxPackageLength = 0;

                maxPackageLength = maxPacketLength;
                MemBlock outRsp = new MemBlock(10);
                do
                {
                    uint remainingLength = (uint)mb.Length - offset;
                    // The smaller of what remains and the chunk limit, so the last chunk carries
                    // the tail.
                    uint packageLength = (remainingLength >= maxPackageLength) ? maxPackageLength : remainingLength;

                    MemBlock pkgBlockNx = new MemBlock();
                    pkgBlockNx.Add(BUFFER);
                    pkgBlockNx.Add((byte)((offset >> 24) & 0xff));
                    pkgBlockNx.Add((byte)((offset >> 16) & 0xff));
                    pkgBlockNx.Add((byte)((offset >> 8) & 0xff));
                    pkgBlockNx.Add((byte)((offset) & 0xff));
                    pkgBlockNx.Add(mb.Mid((int)offset, (int)packageLength));

                    // Chunks use DevIoControl rather than DevIoControlCheckRsp; outRsp receives
                    // the reply, but nothing here examines it.
                    _readerData.GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DevIoControl(UmdfCtrl.IOCTL_CJ_FIRMWARE_LOAD_MODULE_BUFFER, pkgBlockNx.Data, ref outRsp.m_aData);
                    offset += packageLength;
                } while (offset < mb.Length);

                // After the last chunk, the load command carries a block built from "20" instead
                // of the module data.
                MemBlock ctlBlockNx = new BRABENIA.MemBlock("20");
                _readerData.GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DevIoControlCheckRsp(UmdfCtrl.IOCTL_CJ_FIRMWARE_LOAD_MODULE, ctlBlockNx.Data, "IOCTL_CJ_FIRMWARE_LOAD_MODULE");
            }
            else
            {
                _log.Info("loading direct");
                // Outside a remote session, the whole frame goes in one checked call.
                _readerData.GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DevIoControlCheckRsp(UmdfCtrl.IOCTL_CJ_FIRMWARE_LOAD_MODULE, mb.Data, "IOCTL_CJ_FIRMWARE_LOAD_MODULE");
            }

            // Called once per loaded module, on both paths.
            ReaderPnpManager.pnpManager.IncreasePnpID();

            _log.Info("Module sucessfully loaded");
        }

        /// <summary>
        /// Builds 12 bytes: four version bytes from _modStoreVersion, the fixed 01 00 00 00, then
        /// the time in little-endian order. Only the low 16 bits of the Unix time are kept, so the
        /// last two bytes are always 00. For example, low bits 0xA1B2 give B2 A1 00 00.
        /// </summary>
        public void StepSetModuleStoreInfo()
        {
            _log.Info("Start setting ModuleStoreInfo ...");

            MemBlock mb = new MemBlock();
            // set embedded version to NOW
            // casting to 16 bit range due to fw...
            uint unixTimeS = (uint)(DateTimeOffset.Now.ToUnixTimeSeconds() & 0xffff);

            // reader store version
            for (int i = 0; i < 4; i++)
            {
                mb.Add((byte)_modStoreVersion._version[i]);
            }

            // header version ??
            mb.Add("01 00 00 00");

            // 32bit unix timestamp
            for (int c = 0; c < 4; c++)
            {
                byte by = (byte)((unixTimeS) & 0xff);
                mb.Add(by);
                unixTimeS >>= 8;
            }

            _readerData.GetReaderDeviceObj<ReaderDeviceInterfaceObj>().DevIoControlCheckRsp(UmdfCtrl.IOCTL_CJ_FIRMWARE_SET_MODSTORE_INFO, mb.Data, "IOCTL_CJ_FIRMWARE_SET_MODSTORE_INFO");
            _log.Info("ModuleStoreInfo sucessfully set!");
        }


        /// <summary>
        /// Only records the step; NotifyThread picks it up on its next poll, so a step shorter than
        /// 500 ms may never be shown.
        /// </summary>
        public void SetUiStatus(Status status, int extra = -1)
        {
            _status = status;
            _statusData = extra;
        }

        /// <summary>
        /// Advances the bar by one and jumps back to lower when the value leaves [lower, upper], so
        /// the bar cycles within that range for as long as a step lasts. For (2, 19) it climbs to
        /// 19 and then restarts at 2. A range of (25, 25) pins it at 25.
        /// </summary>
        private void SetPercentLimit(uint lower, uint upper)
        {
            _percentage++;
            if ((_percentage < lower) || (_percentage > upper))
            {
                _percentage = lower;
            }
        }

        /// <summary>
        /// loadProgress is 75 divided by the module count once the modules load, as the thread
        /// starts before version.xml fills the list. Three modules give 25 each, and seven give 10
        /// by integer division.
        /// </summary>
        public void NotifyThread()
        {
            string statusText = "";

            bool finished = false;
            uint loadProgress = 0;

            uint lowerPercent = 0;
            uint upperPercent = 0;

            bool userInteraction = false;

            try
            {
                if (_moduleList.Count > 0)
                {
                    loadProgress = (uint)(75 / _moduleList.Count);
                }
                else
                {
                    loadProgress = 75;
                }


                do
                {
                    userInteraction = false;

                    switch (_status)
                    {
                        // prepare/verify => 0 - 2%
                        case Status.Prepare:
                            SetPercentLimit(0, 2);
                            statusText = LanguageManager.T(LAN_SECTION, "Text.Status.Prepare", LanguageManager.MissingTagResponse.Text);
                            break;

                        // Updating Keys => 2-19%
                        case Status.UpdateKeys:
                            SetPercentLimit(2, 19);
                            statusText = LanguageManager.T(LAN_SECTION, "Text.Status.UpdateKeys", LanguageManager.MissingTagResponse.Text);
                            break;

                        case Status.DeleteModules:
                            SetPercentLimit(25, 25);
                            statusText = LanguageManager.T(LAN_SECTION, "Text.Status.DeleteModules", LanguageManager.MissingTagResponse.Text);
                            userInteraction = true;
                            break;

                        case Status.LoadModules:
                            loadProgress = (uint)(75 / _moduleList.Count);
                            // Module i cycles between 25 + loadProgress·i and one slice higher;
                            // with three modules, module 1 runs from 50 to 75.
                            lowerPercent = (uint)(loadProgress * Math.Max(_statusData, 0)) + 25;
                            upperPercent = lowerPercent + loadProgress;
                            SetPercentLimit(lowerPercent, upperPercent);
                            statusText = LanguageManager.T(LAN_SECTION, "Text.Status.LoadModules", LanguageManager.MissingTagResponse.Text);
                            break;

                        case Status.FinishedError:
                            _percentage = 100;
                            statusText = LanguageManager.T(LAN_SECTION, "Text.Status.FinishedError", LanguageManager.MissingTagResponse.Text);
                            finished = true;
                            break;

                        case Status.FinishedSucessfull:
                            _percentage = 100;
                            statusText = LanguageManager.T(LAN_SECTION, "Text.Status.FinishedSucessfull", LanguageManager.MissingTagResponse.Text);
                            finished = true;
                            break;
                    };

                    // Invoked from this thread every 500 ms, even when nothing has changed.
                    _firmwareUpdateStepDelegate?.Invoke(_percentage, statusText, userInteraction);
                    Thread.Sleep(500);
                } while (!finished);
            }
            catch (Exception exp)
            {
                UmdfException.LogException(exp);

                _log.Fatal("##################################");
                _log.Fatal("# Exception: {0}", exp.Message);
                _log.Fatal("#  - source: {0}", exp.Source);
                _log.Fatal("##################################");
            }

            // Fires once, on this thread, after the loop ends or an exception stops it. It passes
            // true only for FinishedSucessfull.
            _firmwareUpdateFinishedDelegate?.Invoke(_status == Status.FinishedSucessfull);
        }

        /// <summary>
        /// One firmware module from version.xml. The data blocks stay null if the module has no
        /// binary or signature element, and _force holds the parsed force attribute.
        /// </summary>
        public class ReaderModule
        {
            public string _fileNameBinary = null;
            public MemBlock _fileDataBinary = null;
            public string _fileNameSignature = null;
            public MemBlock _fileDataSignature = null;
            public string _fName = null;
            public string _desc = null;
            public int _force = 0;
        }


    }
}
