namespace AlviRo.USBTools
{
    /// <summary>
    /// The properties of a USB device that PhoneDevices.GetUSBDevice fills in; what it cannot read
    /// keeps the value the caller gave.
    /// </summary>
    public struct DeviceProperties
    {
        public string FriendlyName;
        public string DeviceType;
        public string DeviceClass;
        public string DeviceManufacturer;
        public string DeviceLocation;
        public string DevicePath;
        public string DevicePhysicalObjectName;
        public string DeviceDescription;
        public string COMPort;
    }

    public static class Guids
    {
        /// <summary>
        /// The enumerator handed to SetupDiGetClassDevs: the USB bus.
        /// </summary>
        public const string USBDevice = "USB";
    }
}
