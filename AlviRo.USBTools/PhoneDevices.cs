/*
 * Watches for Windows device-interface arrival and removal broadcasts, and separately looks up a
 * present USB device by vendor and product ID through SetupAPI. A window handle is registered with
 * RegisterForDeviceChange; the owning window must then pass each message it receives to
 * ProcessWindowsMessage, which turns three WM_DEVICECHANGE event codes into the attached,
 * query-remove and removed events. The registration handle is the only instance state:
 * IsQueryHooked reports it, and Dispose or the finalizer unregister it. GetUSBDevice is static and
 * does not depend on registration; it walks the present devices, matches a hardware ID, and fills
 * a DeviceProperties with registry properties and optionally the COM port name.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using System.Management;
using System.Text;

namespace AlviRo.USBTools
{
    /// <summary>
    /// Detects the attached USB devices on the host PC
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class PhoneDevices : IDisposable
    {
        // The windows API handle for this device event HANDLE
        private IntPtr m_deviceEventHandle;

        // Events raised by this client object
        public event USBDeviceEventHandler USBDeviceAttached;
        /// <summary>
        /// Raised for DBT_DEVICEREMOVECOMPLETE broadcasts whose header type is a device interface.
        /// </summary>
        public event USBDeviceEventHandler USBDeviceRemoved;
        /// <summary>
        /// Raised for DBT_DEVICEQUERYREMOVE broadcasts whose header type is a device interface.
        /// </summary>
        public event USBDeviceEventHandler USBDeviceQueryRemove;

        /// <summary>
        /// Compared through IntPtr.ToInt64, so a handle of -1 matches in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        const long INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Used as a byte count for the unmanaged property buffer and its reads, and as the
        /// character capacity of the StringBuilder that receives the port name.
        /// </summary>
        const int MAX_STRING = 1024; // Arbitrary size for maximum string return value (npp)

        /// <summary>
        /// True from a successful registration until RegisterForDeviceChange(false, ...) clears the
        /// handle.
        /// </summary>
        public bool IsQueryHooked
        {
            get
            {
                if (m_deviceEventHandle == IntPtr.Zero)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// With Register true, builds an interface-type notification filter, copies it to unmanaged
        /// memory and registers the given window handle, returning whether a notification handle
        /// came back. With Register false the handle argument is ignored and any held registration
        /// is released.
        /// </summary>
        public Boolean RegisterForDeviceChange(Boolean Register, IntPtr handle)
        {
            bool retValue = false;
            if (Register)
            {
                long error; // Error log

                // Setup the packet structure
                NativeMethods.DeviceNotificationFilter filter = new NativeMethods.DeviceNotificationFilter();
                // Marshaled size of the filter: three ints (12 bytes), 16 GUID bytes and 128
                // Unicode chars (256 bytes), giving 284; the same value goes in Size and sizes the
                // buffer.
                int size = Marshal.SizeOf(filter);
                filter.Size = size;
                // Only the device type is filled in; flag 4 below asks for every interface class,
                // so the GUID bytes are not used to narrow the registration.
                filter.DeviceType = (int)NativeMethods.DeviceBroadcastType.DBT_DEVTYP_DEVICEINTERFACE;

                // Make space for the notification - allocate memory for the notification filter structure
                IntPtr buffer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(filter, buffer, true);

                // Register the window for notifications of all device interface classes
                m_deviceEventHandle = NativeMethods.RegisterDeviceNotification(handle, buffer, 4); // DEVICE_NOTIFY_ALL_INTERFACE_CLASSES

                // A zero handle means registration failed; IsQueryHooked reads this same field, so
                // it reports false after a failure.
                retValue = (m_deviceEventHandle != IntPtr.Zero);
                if (!retValue)
                    error = Marshal.GetLastWin32Error();

                // The unmanaged copy is released right after the register call on both the success
                // and failure paths.
                Marshal.FreeHGlobal(buffer);
            }
            else
            {
                // Unregisters only when a handle is held, so a second call, such as Dispose
                // followed by the finalizer, does not unregister twice and returns false.
                if (m_deviceEventHandle != IntPtr.Zero)
                {
                    retValue = NativeMethods.UnregisterDeviceNotification(m_deviceEventHandle);
                }
                // Cleared whether or not the unregister call succeeded.
                m_deviceEventHandle = IntPtr.Zero;
            }

            return retValue;
        }

        /// <summary>
        /// Must be called from the window procedure of the window passed to
        /// RegisterForDeviceChange; WParam carries the event code and LParam points to a broadcast
        /// header whose device type is the int at byte offset 4. Each matching notification gets a
        /// fresh USBDeviceEventArgs, and an event with no subscribers is skipped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void ProcessWindowsMessage(ref Message m)
        {
            // This method traps Windows Device notification broadcast messages
            if (m.Msg == NativeMethods.DeviceChangeMessage)
            {
                NativeMethods.DeviceBroadcastType deviceType;
                USBDeviceEventArgs e;
                switch (m.WParam.ToInt32())
                {
                    // Registered Device has been installed
                    case 0x8000: // DBT_DEVICEARRIVAL
                        // The header is read only inside these three cases, which carry a
                        // broadcast header in LParam; other event codes reach the default branch
                        // without touching LParam.
                        deviceType = (NativeMethods.DeviceBroadcastType)Marshal.ReadInt32(m.LParam, 4);
                        // Notifications whose header type is not 5 (device interface) produce no
                        // event.
                        if (deviceType == NativeMethods.DeviceBroadcastType.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            e = new USBDeviceEventArgs();
                            if (USBDeviceAttached != null)
                                USBDeviceAttached(this, e);
                        }
                        break;
                    // Registered device is trying to be removed
                    case 0x8001: // DBT_DEVICEQUERYREMOVE
                        deviceType = (NativeMethods.DeviceBroadcastType)Marshal.ReadInt32(m.LParam, 4);
                        if (deviceType == NativeMethods.DeviceBroadcastType.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            e = new USBDeviceEventArgs();
                            if (USBDeviceQueryRemove != null)
                                USBDeviceQueryRemove(this, e);
                        }
                        break;
                    // Registered device has been removed
                    case 0x8004: // DBT_DEVICEREMOVECOMPLETE
                        deviceType = (NativeMethods.DeviceBroadcastType)Marshal.ReadInt32(m.LParam, 4);
                        if (deviceType == NativeMethods.DeviceBroadcastType.DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            e = new USBDeviceEventArgs();
                            if (USBDeviceRemoved != null)
                                USBDeviceRemoved(this, e);
                        }
                        break;
                    // Any other WM_DEVICECHANGE event code is ignored.
                    default:
                        break;
                }
            }
        } // End WindowProc

        // Find a present USB device by its vendor and product IDs and read its properties,
        // optionally including the COM port assigned to it
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static public Boolean GetUSBDevice(uint VID, uint PID, ref DeviceProperties DP, Boolean GetCOMPort)
        {
            // Allocated before the try so the finally block frees it on every exit, including the
            // early false return and exceptions. The method returns true only when a present
            // device's hardware ID contains the VID/PID text; it stops at the first such device,
            // and DP fields whose property reads fail keep whatever value they had.
            IntPtr detailDataBuffer = Marshal.AllocHGlobal(MAX_STRING);
            IntPtr deviceInfoSet = IntPtr.Zero;
            Boolean found = false;

            // Get the list of present devices, then walk it with SetupDiEnumDeviceInfo
            // looking for a device whose hardware ID matches.
            try
            {
                string enumerator = Guids.USBDevice;
                // For VID 0x1234 and PID 0xAB this gives "VID_1234&PID_00AB", lowered next to
                // "vid_1234&pid_00ab"; X4 pads to four uppercase hex digits.
                string matchDevice = "VID_" + VID.ToString("X4") + "&PID_" + PID.ToString("X4");
                matchDevice = matchDevice.ToLowerInvariant();
                // With no class GUID and DIGCF_ALLCLASSES, only the enumerator string limits the
                // list; DIGCF_PRESENT keeps only devices that are currently present.
                deviceInfoSet = NativeMethods.SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, 6); // DIGCF_PRESENT | DIGCF_ALLCLASSES
                if (deviceInfoSet.ToInt64() == INVALID_HANDLE_VALUE)
                    return false;

                bool hasNext = true;
                uint iter = 0;
                // Ends when SetupDiEnumDeviceInfo fails for an index past the last device, or
                // through a break once a match is found.
                while (hasNext)
                {
                    uint size = 0, type = 0;
                    NativeMethods.DeviceInfoData info = new NativeMethods.DeviceInfoData();
                    // Size must be set before each enumeration call; with Pack = 1 the marshaled
                    // size is 28 bytes in a 32-bit process and 32 in a 64-bit one.
                    info.Size = (uint)Marshal.SizeOf(info);

                    hasNext = NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, iter, ref info);
                    if (hasNext)
                    {
                        // Sizing call with no buffer: it fails and reports the needed byte count
                        // in size. Any error other than ERROR_INSUFFICIENT_BUFFER skips the
                        // device.
                        NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 1, ref type, IntPtr.Zero, 0, ref size); // SPDRP_HARDWAREID
                        // Read immediately after the call, before another P/Invoke can replace the
                        // last error.
                        NativeMethods.Win32Error lastError = (NativeMethods.Win32Error)Marshal.GetLastWin32Error();
                        if (lastError == NativeMethods.Win32Error.ERROR_INSUFFICIENT_BUFFER)
                        {
                            // Properties larger than the 1024-byte buffer are skipped rather than
                            // read.
                            if (size > MAX_STRING)
                                found = false;
                            else if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 1, ref type, detailDataBuffer, MAX_STRING, ref size))
                            {
                                // PtrToStringAuto stops at the first null character, so the
                                // comparison uses the first string in the returned buffer, in the
                                // same character set that CharSet.Auto chose for the call.
                                string deviceIDStr = Marshal.PtrToStringAuto(detailDataBuffer);
                                deviceIDStr = deviceIDStr.ToLowerInvariant();
                                // A substring test, so an ID such as
                                // "usb\vid_1234&pid_00ab&rev_0100" matches the example value.
                                if (deviceIDStr.Contains(matchDevice))
                                {
                                    // Device detection completed
                                    found = true;
                                    // Each read reuses the same buffer and size variable,
                                    // overwriting the previous property; a read that fails leaves
                                    // the matching DP field unchanged.
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 12, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_FRIENDLYNAME
                                        DP.FriendlyName = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 25, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_DEVTYPE
                                        DP.DeviceType = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 7, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_CLASS
                                        DP.DeviceClass = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 11, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_MFG
                                        DP.DeviceManufacturer = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 13, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_LOCATION_INFORMATION
                                        DP.DeviceLocation = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 35, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_LOCATION_PATHS
                                        DP.DevicePath = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 14, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_PHYSICAL_DEVICE_OBJECT_NAME
                                        DP.DevicePhysicalObjectName = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref info, 0, ref type, detailDataBuffer, MAX_STRING, ref size)) // SPDRP_DEVICEDESC
                                        DP.DeviceDescription = Marshal.PtrToStringAuto(detailDataBuffer);
                                    if (GetCOMPort)
                                    {
                                        // Read the port name from the device's hardware registry key
                                        IntPtr hDevRegKey = NativeMethods.SetupDiOpenDevRegKey(deviceInfoSet, ref info, 1, 0x0, 1, 0x20019); // DICS_FLAG_GLOBAL, DIREG_DEV, KEY_READ
                                        // Leaving here exits the device loop with found already
                                        // true and COMPort not set.
                                        if (hDevRegKey.ToInt64() == INVALID_HANDLE_VALUE)
                                            break;
                                        uint valueType;
                                        StringBuilder sb = new StringBuilder(MAX_STRING);
                                        uint capacity = (uint)sb.Capacity;
                                        // A zero return is ERROR_SUCCESS; on any other result
                                        // COMPort stays unchanged.
                                        int result = NativeMethods.RegQueryValueExW(hDevRegKey, "PortName", 0, out valueType, sb, ref capacity);
                                        if (result == 0)
                                            DP.COMPort = sb.ToString();
                                        // The key is closed whether or not the query succeeded.
                                        NativeMethods.RegCloseKey(hDevRegKey);
                                    }

                                    // Stops at the first matching device, so later devices with
                                    // the same IDs are never examined.
                                    break;
                                }
                                else
                                {
                                    found = false;
                                }
                            }
                        }
                    }
                    // Advances to the next index for every device, including those skipped or not
                    // matched.
                    iter++;
                }
                // Reached only after the list is exhausted with no match, so found is false here;
                // the true cases leave the loop through a break.
                return found;
            }
            catch (Exception exc)
            {
                // Exceptions propagate to the caller after the finally block has run.
                throw (exc);
            }
            finally
            {
                // Call the native extension library to destroy the targeted device info list
                NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                // Releases the buffer allocated at the start of the method.
                Marshal.FreeHGlobal(detailDataBuffer);
            }
        }

        // Destructor
        ~PhoneDevices()
        {
            // Releases the registration if Dispose was not called; the zero handle argument is not
            // used on the unregister path.
            RegisterForDeviceChange(false, IntPtr.Zero);
        }
        // Interface to dispose of the current event-catching device
        public void Dispose()
        {
            // Same unregister path as the finalizer; since the field is cleared, a later finalizer
            // run does no further unregistering.
            RegisterForDeviceChange(false, IntPtr.Zero);
            GC.Collect();
        }

        // Native Windows declarations used for device detection
        private class NativeMethods
        {
            /// <summary>
            /// Decimal form of WM_DEVICECHANGE (0x0219), compared against Message.Msg.
            /// </summary>
            public const int DeviceChangeMessage = 537;

            public enum DeviceBroadcastType : uint
            {
                /// <summary>
                /// Matches the device type read at offset 4 of a broadcast header and the type
                /// placed in the registration filter.
                /// </summary>
                DBT_DEVTYP_DEVICEINTERFACE = 5
            }

            /// <summary>
            /// The int from Marshal.GetLastWin32Error is cast to this enum before comparison.
            /// </summary>
            public enum Win32Error : long
            {
                ERROR_INSUFFICIENT_BUFFER = 122
            }

            [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true)]
            public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

            [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", SetLastError = true)]
            public static extern bool UnregisterDeviceNotification(IntPtr handle);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
            public static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref DeviceInfoData deviceInfoData);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref DeviceInterfaceData deviceInterfaceData);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, ref DevicePathDetail deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, ref DeviceInfoData deviceInfoData);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto)]
            public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

            /// <summary>
            /// String-enumerator overload used by GetUSBDevice; both overloads bind the same
            /// export, with CharSet.Auto selecting its character width.
            /// </summary>
            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto)]
            public static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);

            /// <summary>
            /// Returns false when the buffer is too small or absent, with the required byte count
            /// written to requiredSize.
            /// </summary>
            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, uint property, ref uint propertyRegDataType, IntPtr propertyBuffer, uint propertyBufferSize, ref uint requiredSize);

            [DllImport("setupapi.dll", EntryPoint = "CM_Get_Parent")]
            public static extern int CM_Get_Parent(out uint parentDevInst, uint devInst, int flags);

            [DllImport("setupapi.dll", EntryPoint = "CM_Get_Device_ID", CharSet = CharSet.Auto)]
            public static extern int CM_Get_Device_ID(uint devInst, IntPtr buffer, int bufferLen, int flags);

            /// <summary>
            /// The loader adds the .dll extension to this library name.
            /// </summary>
            [DllImport("Setupapi", EntryPoint = "SetupDiOpenDevRegKey", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr SetupDiOpenDevRegKey(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, uint scope, uint hwProfile, uint keyType, uint samDesired);

            /// <summary>
            /// Bound explicitly to the Unicode export so the StringBuilder receives UTF-16 text.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int RegQueryValueExW(IntPtr hKey, string valueName, uint reserved, out uint type, StringBuilder data, ref uint dataSize);

            [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
            public static extern int RegCloseKey(IntPtr hKey);

            /// <summary>
            /// Explicit offsets 0, 4 and 8 lay out a 12-byte header whose device type sits at
            /// offset 4, the offset read in ProcessWindowsMessage.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            private struct BroadcastHeader
            {
                [FieldOffset(0)]
                public int Size;
                [FieldOffset(4)]
                public int DeviceType;
                [FieldOffset(8)]
                public int Reserved;

                public BroadcastHeader(int deviceType)
                {
                    // Evaluates to 12, the sum of the three int fields.
                    Size = Marshal.SizeOf(typeof(BroadcastHeader));
                    DeviceType = deviceType;
                    Reserved = 0;
                }
            }

            public struct InterfaceBroadcast
            {
                public int Size;
                public int Flags;
                public int Reserved;
                public IntPtr FirstHandle;
                public IntPtr SecondHandle;
                public Guid InterfaceClassGuid;
                public long ReservedLong;
                public byte FirstFlag;
                public byte SecondFlag;
            }

            public struct DeviceRecord
            {
                public int Size;
                public int Type;
                public int Flags;
                public int Status;
                public short Data;
            }

            public struct DeviceClassGuids
            {
                public const string ClassGuidOne = "53f56307-b6bf-11d0-94f2-00a0c91efb8b";
                public const string ClassGuidTwo = "3abf6f2d-71c4-462a-8a92-1e6861e6af27";
                public const string ClassGuidThree = "2C7089AA-2E0E-11D1-B114-00C04FC2AAE4";
                public const string ClassGuidFour = "4D36E978-E325-11CE-BFC1-08002BE10318";
                public const string ClassGuidFive = "86E0D1E0-8089-11D0-9CE4-08003E301F73";
                public const string ClassGuidSix = "97F76EF0-F883-11D0-AF1F-0000F800845C";
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct DeviceInterfaceData
            {
                public uint Size;
                public Guid InterfaceClassGuid;
                public uint Flags;
                private IntPtr Reserved;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DeviceInterfaceDetail
            {
                public int Size;
                public int Reserved;
                public int Flags;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
                public char[] DevicePathBuffer;
            }

            /// <summary>
            /// Pack = 1 with a trailing IntPtr gives 4 + 16 + 4 + pointer-size bytes, the value
            /// written to Size before each enumeration.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct DeviceInfoData
            {
                public uint Size;
                public Guid ClassGuid;
                public uint DevInst;
                public IntPtr Reserved;
            }

            /// <summary>
            /// With CharSet.Unicode each of the 128 chars marshals as 2 bytes, giving the 284-byte
            /// total used during registration.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DeviceNotificationFilter
            {
                public int Size;
                public int DeviceType;
                public int Reserved;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
                public byte[] DeviceGuidBytes;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
                public char[] NameBuffer;
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct DevicePathDetail
            {
                public uint Size;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string DevicePath;
            }

            public struct DeviceStatusRecord
            {
                public int StatusCode;
                public int ProblemCode;
                public int Capabilities;
                public int Address;
                public int Reserved;
            }

            public struct DeviceHandleInfo
            {
                public int Size;
                public int Flags;
                public int Reserved;
            }
        }

        // Event data passed to the USB device event handlers
        public class USBDeviceEventArgs : EventArgs
        {
            /// <summary>
            /// Both flags start false for each notification, because a new instance is created per
            /// raised event.
            /// </summary>
            public Boolean Cancel, HookQueryRemove;

            public USBDeviceEventArgs()
            {
                this.Cancel = false;
                this.HookQueryRemove = false;
            }
        }

        // Handler for any USB device event
        public delegate void USBDeviceEventHandler(Object sender, USBDeviceEventArgs e);
    }
}
