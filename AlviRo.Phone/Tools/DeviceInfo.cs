/*
 * Immutable description of a device by platform id, device id and display name; ToString returns
 * only the name, so formatting or list display shows the device name.
 */
namespace AlviRo.Phone.Tools
{
    public class DeviceInfo
    {
        public string DeviceId { get; private set; }
        public string DeviceName { get; private set; }
        public string PlatformId { get; private set; }

        public DeviceInfo(string platformId, string deviceid, string deviceName)
        {
            PlatformId = platformId;
            DeviceId = deviceid;
            DeviceName = deviceName;
        }

        public override string ToString()
        {
            return DeviceName;
        }
    }
}
