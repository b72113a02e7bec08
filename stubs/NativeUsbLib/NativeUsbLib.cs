// Stand-in for NativeUsbLib, the USB device tree library: only the members SystemAnalyzer.AnalyzeUSB
// reads. A USB bus is a device and is not rebuilt: Refresh finds no controller here, so the
// analysis reports an empty tree.
using System.Collections.Generic;
using NativeUsbLib.WinApis.UsbApi;
using NativeUsbLib.WinApis.UsbIoControl;
using NativeUsbLib.WinApis.UsbSpec;

namespace NativeUsbLib
{
    public class UsbBus
    {
        public List<UsbController> Controller { get; } = new List<UsbController>();

        /// <summary>
        /// Refresh only empties Controller, unlike NativeUsbLib, which fills it with the machine's
        /// host controllers and their hub trees.
        /// </summary>
        public void Refresh()
        {
            Controller.Clear();
        }
    }

    public class UsbController
    {
        public string DeviceDescription { get; set; }
        public string DevicePath { get; set; }
        public string DriverKey { get; set; }
        public int AdapterNumber { get; set; }
        public List<UsbHub> Hubs { get; } = new List<UsbHub>();
    }

    public class Device
    {
        public int AdapterNumber { get; set; }
        public bool IsConnected { get; set; }
        public string DevicePath { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceDescription { get; set; }
        public string Product { get; set; }
        public UsbConnectionStatus Status { get; set; }
        public UsbDeviceSpeed Speed { get; set; }
        public string UsbDevicePath { get; set; }
        public string DriverKey { get; set; }
        public string InstanceId { get; set; }
        public string FriendlyName { get; set; }
        public string SerialNumber { get; set; }
        public UsbDeviceDescriptor DeviceDescriptor { get; set; }
        public List<UsbConfigurationDescriptor> ConfigurationDescriptors { get; } = new List<UsbConfigurationDescriptor>();
    }

    public class UsbHub : Device
    {
        public bool IsRootHub { get; set; }
        public bool IsBusPowered { get; set; }
        public string Name { get; set; }
        public int PortCount { get; set; }
        public UsbNodeInformation NodeInformation { get; set; } = new UsbNodeInformation();
        public UsbHubCapabilitiesEx UsbHubCapabilitiesEx { get; set; } = new UsbHubCapabilitiesEx();
        public List<Device> ChildDevices { get; } = new List<Device>();
    }
}

namespace NativeUsbLib.WinApis.UsbIoControl
{
    public enum UsbConnectionStatus { NoDeviceConnected, DeviceConnected }

    public class UsbNodeInformation
    {
        public UsbHubInformation HubInformation { get; set; } = new UsbHubInformation();
    }

    public class UsbHubInformation
    {
        public UsbHubDescriptor HubDescriptor { get; set; } = new UsbHubDescriptor();
    }

    public class UsbHubCapabilitiesEx
    {
        public uint CapabilityFlags { get; set; }
    }
}

namespace NativeUsbLib.WinApis.UsbApi
{
    public enum UsbDeviceSpeed { UsbLowSpeed, UsbFullSpeed, UsbHighSpeed, UsbSuperSpeed }
}

namespace NativeUsbLib.WinApis.UsbSpec
{
    public class UsbHubDescriptor
    {
        public byte DescriptorType { get; set; }
        public byte PowerOnToPowerGood { get; set; }
        public byte HubControlCurrent { get; set; }
    }

    public class UsbDeviceDescriptor
    {
        public ushort idVendor { get; set; }
        public ushort idProduct { get; set; }
    }

    public class UsbConfigurationDescriptor
    {
        public byte bDescriptorType { get; set; }
        public byte MaxPower { get; set; }
    }
}
