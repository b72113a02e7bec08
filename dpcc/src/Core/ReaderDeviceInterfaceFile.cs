/*
 * Talks to a card reader's driver through a device file named after its port, sending raw control
 * codes with DeviceIoControl. Each call to the instance DevIoControl opens the device and runs the
 * command through the static DevIoControl under a lock on the handle. It then closes the device,
 * and any failure marks the reader as not connected and is logged rather than thrown. GetPnpID
 * uses that path to read a four-byte ID. The constructor starts a background loop that refreshes
 * reader info every half second and raises the ATR-changed callback whenever the ATR string
 * differs from the last one seen.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace driverPackageControlCenter.Core
{
    public class ReaderDeviceInterfaceFile : ReaderDeviceInterfaceObj
    {
        /// <summary>
        /// Replaced by every OpenDevice and disposed by CloseDevice, so it is only meant to be used
        /// between those two calls.
        /// </summary>
        private SafeFileHandle _umdfFileHandle;
        /// <summary>
        /// The error CreateFile left when it gave an invalid handle.
        /// </summary>
        private uint _lastDeviceError;
        /// <summary>
        /// Held from OpenDevice to CloseDevice, so the polling thread and a command do not open
        /// and close each other's handle.
        /// </summary>
        private readonly object _deviceLock = new object();
        public Thread _atrThread;
        /// <summary>
        /// Checked after each loop pass, so setting it true ends AtrThread only after the current
        /// half-second cycle.
        /// </summary>
        public bool _exitAtrThread;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr SecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint ioControlCode, byte[] inBuffer, uint nInBufferSize, byte[] outBuffer, uint nOutBufferSize, ref uint pBytesReturned, IntPtr overlapped);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint GetLastError();

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern byte CloseHandle(SafeFileHandle hDevice);

        /// <summary>
        /// Starts polling at once, so the ATR callback can fire as soon as an instance exists.
        /// </summary>
        public ReaderDeviceInterfaceFile(uint port) : base(port)
        {
            _exitAtrThread = false;
            _atrThread = new Thread(new ThreadStart(AtrThread));
            _atrThread.IsBackground = true;
            _atrThread.Start();
        }

        public override uint GetPnpID()
        {
            uint pnpID = 0;

            App.Log.Debug("ReaderDeviceInterfaceFile.GetPnpID () - Start");
            try
            {
                // Ten bytes are offered, but the static DevIoControl shrinks outBuffer to the
                // bytes actually returned, so only a reply of exactly four bytes passes the length
                // check below.
                byte[] inBuffer = new byte[10];
                byte[] outBuffer = new byte[10];

                App.Log.Debug("ReaderData.GetPnpID () - Start");
                this.DevIoControl(UmdfCtrl.IOCTL_CJ_GET_PNP_ID, inBuffer, ref outBuffer);

                if (outBuffer.Length != 4)
                {
                    throw new Exception(String.Format("Inv. response len should=4 / is={0}", outBuffer.Length));
                }

                // Assembles the ID little-endian by walking from the last byte to the first: bytes
                // {0x01,0x02,0x03,0x04} give 0x04030201.
                for (Int32 bytesLoop = outBuffer.Length - 1; bytesLoop >= 0; bytesLoop--)
                {
                    pnpID = (pnpID << 8) + outBuffer[bytesLoop];
                }
            }
            catch (Exception e)
            {
                // Any failure, including a wrong reply length, is logged and 0 is returned, so a
                // caller sees 0 for errors as well as for a real zero ID.
                UmdfException.LogException(e);
            }
            App.Log.Debug("ReaderDeviceInterfaceFile.GetPnpID (pnpID={0}) - Stop", pnpID);

            return pnpID;
        }

        /// <summary>
        /// Opens, sends and closes for each command, so no handle is held between commands; errors
        /// are logged and downgrade _connectionStatus instead of reaching the caller.
        /// </summary>
        public override void DevIoControl(uint rawControlCode, byte[] inBuffer, ref byte[] outBuffer)
        {
            try
            {
                lock (_deviceLock)
                {
                    this.OpenDevice();
                    DevIoControl(_umdfFileHandle, rawControlCode, inBuffer, ref outBuffer);
                    this.CloseDevice();
                }
            }
            catch (UmdfException e)
            {
                _connectionStatus = EReaderConnectionStatus.NotConnected;
                UmdfException.LogException(e);
            }
            catch (Exception e)
            {
                _connectionStatus = EReaderConnectionStatus.NotConnected;
                UmdfException.LogException(e);
            }
        }

        /// <summary>
        /// A null buffer is passed with length zero. On failure it throws UmdfException carrying
        /// the Win32 error code. On success outBuffer is resized to the count the driver wrote, for
        /// example 4 out of a 10-byte buffer.
        /// </summary>
        public static void DevIoControl(SafeFileHandle fileHandle, uint rawControlCode, byte[] inBuffer, ref byte[] outBuffer)
        {
            uint numOut = 0;
            uint inBufferLen = 0;
            uint outBufferLen = 0;
            bool ret = false;

            if (inBuffer != null)
            {
                inBufferLen = (uint)inBuffer.Length;
            }
            if (outBuffer != null)
            {
                outBufferLen = (uint)outBuffer.Length;
            }

            App.Log.Debug("ReaderDeviceInterfaceFile.DevIoControl - Start");
            App.Log.Debug(" -> controlcode= {0}", rawControlCode);
            App.Log.Debug(" -> inBufferLen= {0}", inBufferLen);
            App.Log.Debug(" -> outBufferLen= {0}", outBufferLen);

            // Serializes calls that share the same handle object.
            lock (fileHandle)
            {
                ret = DeviceIoControl(fileHandle, rawControlCode, inBuffer, inBufferLen, outBuffer, outBufferLen, ref numOut, IntPtr.Zero);
            }

            App.Log.Debug(" <- ret= {0}", ret);
            App.Log.Debug(" <- nOutLen= {0}", numOut);

            if (ret == false)
            {
                uint lastErrorNum = (uint)Marshal.GetLastWin32Error();

                throw new UmdfException(UmdfException.EReason.DeviceIoCtrl, lastErrorNum.ToString());
            }

            Array.Resize(ref outBuffer, (int)numOut);

            App.Log.Debug("ReaderDeviceInterfaceFile.DevIoControl - Stop");
        }

        public string GetDeviceName()
        {
            // The name is one-based: port 0 opens \\.\cjumdf_1.
            return String.Format("\\\\.\\cjumdf_{0}", _readerPort + 1);
        }

        public void OpenDevice()
        {
            this.OpenDevice(this.GetDeviceName());
        }

        public void OpenDevice(string fileName)
        {
            // Opens the existing device file for synchronous I/O, as DeviceIoControl is called
            // without an overlapped structure; an invalid handle is a failed open.
            _umdfFileHandle = CreateFile(fileName, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);

            if (_umdfFileHandle.IsInvalid)
            {
                _lastDeviceError = (uint)Marshal.GetLastWin32Error();
                throw new UmdfException(UmdfException.EReason.DeviceErrorOpen, _lastDeviceError.ToString());
            }
        }

        public void CloseDevice()
        {
            try
            {
                // Skips handles that never opened or are already closed, and any exception from
                // Dispose is swallowed, so closing never throws.
                if (_umdfFileHandle.IsInvalid == false && _umdfFileHandle.IsClosed == false)
                {
                    _umdfFileHandle.Dispose();
                }
            }
            catch (Exception)
            { }
        }

        public void AtrThread()
        {
            // Together with the sleep at the top of each pass, the first poll comes about one
            // second after construction.
            Thread.Sleep(500);

            string oldAtr = "";

            do
            {
                // Exceptions inside one pass are dropped so the loop keeps polling.
                try
                {
                    Thread.Sleep(500);

                    // Every status falls to the default branch, so reader info is refreshed on
                    // every pass.
                    switch (_connectionStatus)
                    {
                        default:
                            UpdateReaderInfo();
                            break;
                    }

                    string tmpAtr = ATR;
                    // oldAtr starts empty, so the first non-empty ATR fires the callback, while an
                    // unchanged ATR fires nothing.
                    if (tmpAtr != oldAtr)
                    {
                        oldAtr = tmpAtr;
                        _delegateOnAtrChanged?.Invoke(tmpAtr);
                    }
                }
                catch (Exception)
                { }

            } while (_exitAtrThread == false);
        }

        /// <summary>
        /// Only logs its start and stop, and always returns true.
        /// </summary>
        public bool UpdateATR()
        {
            try
            {
                App.Log.Debug("ReaderDeviceInterfaceFile.UpdateATR () - Start");
            }
            catch (UmdfException e)
            {
                App.Log.Error("#UmdfException in ReaderDeviceInterfaceFile.UpdateATR ()");
                UmdfException.LogException(e);
            }
            catch (Exception e)
            {
                App.Log.Error("#Exception in ReaderDeviceInterfaceFile.UpdateATR ()");
                UmdfException.LogException(e);
            }
            App.Log.Debug("ReaderDeviceInterfaceFile.UpdateATR () - Stop");
            return true;
        }
    }
}
