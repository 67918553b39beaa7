/*
 * Tests PhoneDevices without real hardware: device lookups read a text file named by
 * ALVIRO_USB_DEVICES, each line an instance ID followed by nine pipe-separated properties, and
 * window messages are built by hand over a native header block. ListDevices writes that file and
 * sets the variable, so it must run before GetUSBDevice in a test. The registration test follows
 * IsQueryHooked through RegisterForDeviceChange and Dispose, and the message test checks which
 * codes raise which events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlviRo.USBTools;
using Xunit;

namespace AlviRo.Tests
{
    public class USBToolsTests
    {
        static void ListDevices(params string[] lines)
        {
            // Each call gets its own temp folder, so a test never reads an earlier test's list.
            string path = Path.Combine(RegFileAssociationTests.TempDir(), "devices.txt");
            File.WriteAllLines(path, lines);
            // The variable is set for this whole process, so it holds for every later lookup.
            Environment.SetEnvironmentVariable("ALVIRO_USB_DEVICES", path);
        }

        [Fact]
        public void GetUSBDeviceReadsTheMatchingDevice()
        {
            // The first line has a different VID; the second is lower case with a revision suffix,
            // yet 0x45E and 0x4EC still match it.
            ListDevices(@"USB\VID_0421&PID_0661|Lumia||||||||COM3",
                @"usb\vid_045e&pid_04ec&rev_0100|Zune HD|0x22|WPD|Microsoft|Port_#0002|PCIROOT(0)#USB(2)|\Device\USBPDO-7|Windows Phone|COM7");
            DeviceProperties device = new DeviceProperties();
            Assert.True(PhoneDevices.GetUSBDevice(0x45E, 0x4EC, ref device, true));
            // Fields after the ID map in order to FriendlyName, DeviceType, DeviceClass,
            // manufacturer, location, path, physical object name, description and COMPort.
            Assert.Equal(new[] { "Zune HD", "0x22", "WPD", "Microsoft", "Port_#0002", "PCIROOT(0)#USB(2)", @"\Device\USBPDO-7", "Windows Phone", "COM7" },
                new[] { device.FriendlyName, device.DeviceType, device.DeviceClass, device.DeviceManufacturer, device.DeviceLocation, device.DevicePath, device.DevicePhysicalObjectName, device.DeviceDescription, device.COMPort });
        }

        [Fact]
        public void GetUSBDeviceMissesAbsentDevicesAndKeepsThePortUnasked()
        {
            // The HID line has the same VID and PID but is not the one read, since FriendlyName
            // ends up "Zune".
            ListDevices(@"HID\VID_045E&PID_04EC|Mouse", @"USB\VID_045E&PID_04EC|Zune|||||||Phone|COM7");
            DeviceProperties device = new DeviceProperties { COMPort = "kept", DeviceClass = "kept" };
            // A PID that no line carries returns false.
            Assert.False(PhoneDevices.GetUSBDevice(0x45E, 0x4ED, ref device, true));
            Assert.True(PhoneDevices.GetUSBDevice(0x45E, 0x4EC, ref device, false));
            // DeviceClass keeps its value where the line's field is empty, and COMPort keeps it
            // because the last argument false leaves the port unread.
            Assert.Equal(new[] { "Zune", "kept", "kept" }, new[] { device.FriendlyName, device.DeviceClass, device.COMPort });
        }

        [Fact]
        public void RegisterForDeviceChangeHoldsAndReleasesARegistration()
        {
            PhoneDevices devices = new PhoneDevices();
            Assert.True(devices.RegisterForDeviceChange(true, new IntPtr(1)));
            Assert.True(devices.IsQueryHooked);
            Assert.True(devices.RegisterForDeviceChange(false, new IntPtr(1)));
            Assert.False(devices.IsQueryHooked);
            // Unregistering when no registration is held returns false.
            Assert.False(devices.RegisterForDeviceChange(false, new IntPtr(1)));

            devices.RegisterForDeviceChange(true, new IntPtr(1));
            // Dispose drops a held registration without an explicit unregister call.
            devices.Dispose();
            Assert.False(devices.IsQueryHooked);
        }

        [Fact]
        public void ProcessWindowsMessageRaisesDeviceInterfaceEvents()
        {
            PhoneDevices devices = new PhoneDevices();
            List<string> raised = new List<string>();
            devices.USBDeviceAttached += (s, e) => raised.Add("attached");
            devices.USBDeviceQueryRemove += (s, e) => raised.Add("query remove");
            devices.USBDeviceRemoved += (s, e) => raised.Add("removed");

            // Only message 0x219 with device type 5 raises events: codes 0x8000, 0x8001 and 0x8004
            // give attached, query remove and removed in that order, while device type 2 and
            // message 0x218 raise nothing.
            Send(devices, 0x219, 0x8000, 5);
            Send(devices, 0x219, 0x8001, 5);
            Send(devices, 0x219, 0x8004, 5);
            Send(devices, 0x219, 0x8000, 2);
            Send(devices, 0x218, 0x8000, 5);
            Assert.Equal(new[] { "attached", "query remove", "removed" }, raised);
        }

        static void Send(PhoneDevices devices, int msg, int code, int deviceType)
        {
            // The header is three 32-bit ints: its own size 12, the device type, then zero.
            IntPtr header = Marshal.AllocHGlobal(12);
            Marshal.WriteInt32(header, 0, 12);
            Marshal.WriteInt32(header, 4, deviceType);
            Marshal.WriteInt32(header, 8, 0);
            // The event code goes in WParam and the header pointer in LParam.
            Message message = Message.Create(new IntPtr(1), msg, new IntPtr(code), header);
            devices.ProcessWindowsMessage(ref message);
            // The block is freed once the call returns, so the header is valid only during
            // ProcessWindowsMessage.
            Marshal.FreeHGlobal(header);
        }
    }
}
