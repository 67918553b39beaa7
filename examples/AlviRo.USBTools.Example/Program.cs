using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlviRo.USBTools;

namespace AlviRo.USBTools.Example
{
    /// <summary>
    /// Looks up the USB device whose VID and PID are given in hex, then registers for device-change
    /// notifications and hands over an arrival message as Windows would.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            uint vid = uint.Parse(args[0], NumberStyles.HexNumber);
            uint pid = uint.Parse(args[1], NumberStyles.HexNumber);
            DeviceProperties device = new DeviceProperties();
            if (!PhoneDevices.GetUSBDevice(vid, pid, ref device, true))
            {
                Console.WriteLine("No device VID_{0:X4}&PID_{1:X4} is present", vid, pid);
                return;
            }
            Console.WriteLine("Friendly name: {0}\nType: {1}\nClass: {2}\nManufacturer: {3}\nLocation: {4}\nPath: {5}\nPhysical object: {6}\nDescription: {7}\nCOM port: {8}",
                device.FriendlyName, device.DeviceType, device.DeviceClass, device.DeviceManufacturer, device.DeviceLocation,
                device.DevicePath, device.DevicePhysicalObjectName, device.DeviceDescription, device.COMPort);

            // Stands for the handle of the window that Windows would notify.
            IntPtr window = new IntPtr(1);
            using (PhoneDevices devices = new PhoneDevices())
            {
                devices.USBDeviceAttached += (sender, e) => Console.WriteLine("Event: USB device attached");
                Console.WriteLine("Registered: {0}, hooked: {1}", devices.RegisterForDeviceChange(true, window), devices.IsQueryHooked);

                // WM_DEVICECHANGE with DBT_DEVICEARRIVAL, LParam pointing at a broadcast header for a device interface (type 5).
                IntPtr header = Marshal.AllocHGlobal(12);
                Marshal.WriteInt32(header, 0, 12);
                Marshal.WriteInt32(header, 4, 5);
                Marshal.WriteInt32(header, 8, 0);
                Message message = Message.Create(window, 0x219, new IntPtr(0x8000), header);
                devices.ProcessWindowsMessage(ref message);
                Marshal.FreeHGlobal(header);

                Console.WriteLine("Unregistered: {0}, hooked: {1}", devices.RegisterForDeviceChange(false, window), devices.IsQueryHooked);
            }
        }
    }
}
