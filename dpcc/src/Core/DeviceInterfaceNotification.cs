/*
 * Reports smart-card readers plugged in or out: a message-only window registers for the device
 * interface class of smart-card readers and raises the two events on WM_DEVICECHANGE.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace driverPackageControlCenter.Core
{
    public static class DeviceInterfaceNotification
    {
        /// <summary>
        /// Raised from WndProc on the thread that created the hidden window; with no subscribers,
        /// the null-conditional invoke does nothing.
        /// </summary>
        public static event Action OnDevSmartCardReaderPlugged;
        public static event Action OnDevSmartCardReaderUnPlugged;

        private static readonly Guid GUID_DEVINTERFACE_SMARTCARD_READER = new Guid("50DD5230-BA8A-11D1-BF5D-0000F805F530");
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        private static HwndSource _hwndSource = null;

        /// <summary>
        /// Sequential layout makes this struct match the native DEV_BROADCAST_DEVICEINTERFACE
        /// header, so it can be passed by reference to RegisterDeviceNotification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// This field starts a variable-length name. A registration filter needs only the
            /// header, so the field stays zero.
            /// </summary>
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE notificationFilter, int flags);

        /// <summary>
        /// The hook only sees WM_DEVICECHANGE if this thread pumps messages, as the WPF UI thread
        /// does.
        /// </summary>
        public static void RegisterDeviceSmartCardNotification()
        {
            // A second call returns here, so the hook and the registration are added only once.
            if (_hwndSource != null)
                return;

            // HWND_MESSAGE (-3) as parent makes a message-only window.
            _hwndSource = new HwndSource(new HwndSourceParameters("DeviceInterfaceNotification") { ParentWindow = new IntPtr(-3) });
            _hwndSource.AddHook(WndProc);

            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
            // Marshal.SizeOf gives the size of the marshaled struct, which the API reads to know
            // the filter's length.
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = GUID_DEVINTERFACE_SMARTCARD_READER;
            // Flags 0 means hRecipient is a window handle.
            RegisterDeviceNotification(_hwndSource.Handle, ref filter, 0);
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // Only arrival and complete removal raise events. Other device-change codes, such
                // as a query to remove, pass without one.
                if ((int)wParam == DBT_DEVICEARRIVAL)
                    OnDevSmartCardReaderPlugged?.Invoke();
                else if ((int)wParam == DBT_DEVICEREMOVECOMPLETE)
                    OnDevSmartCardReaderUnPlugged?.Invoke();
            }
            // handled stays false, so WPF still passes the message on to default processing.
            return IntPtr.Zero;
        }
    }
}
