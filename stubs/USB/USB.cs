// Stand-in for the USB device tree helper class USB: only the members ReaderTest's USB report reads. A USB bus is a device and is not rebuilt: no host controller is found here, so the report is an empty tree.
using System.Collections.Generic;

public class USB
{
    public static List<USBController> GetHostControllers()
    {
        return new List<USBController>();
    }

    public class USBController
    {
        public string Name { get; set; }
        public USBHub RootHub { get; set; } = new USBHub();

        public USBHub GetRootHub()
        {
            return RootHub;
        }
    }

    public class USBHub
    {
        public string HubDeviceDesc { get; set; }
        public bool IsBusPowered { get; set; }
        public List<USBPort> Ports { get; } = new List<USBPort>();

        public List<USBPort> GetPorts()
        {
            return Ports;
        }
    }

    public class USBPort
    {
        public bool IsHub { get { return Hub != null; } }
        public bool IsDeviceConnected { get { return Device != null || Hub != null; } }
        public string Speed { get; set; }
        public USBHub Hub { get; set; }
        public USBDevice Device { get; set; }

        public USBHub GetHub()
        {
            return Hub;
        }

        public USBDevice GetDevice()
        {
            return Device;
        }
    }

    public class USBDevice
    {
        public string DeviceName { get; set; }
        public string DeviceSerialNumber { get; set; }
        public int PortNumber { get; set; }
        public USBDeviceDescriptor DeviceDescriptor { get; set; } = new USBDeviceDescriptor();
    }

    public class USBDeviceDescriptor
    {
        public ushort idVendor { get; set; }
        public ushort idProduct { get; set; }
    }
}
