/*
 * Mutable bundle of what a deployment needs: the target device, the application Guid, the version,
 * icon and xap strings, and a callback that receives an Exception when the work completes. The
 * constructor only assigns, and each property stays settable afterwards.
 */
using System;

namespace AlviRo.Phone.Tools
{
    public class DeployArguments
    {
        public DeviceInfo DeviceInfo { get; set; }
        public Guid Guid { get; set; }
        public string Icon { get; set; }
        public OnCompleteAction OnCompleted { get; set; }
        public Version Version { get; set; }
        public string Xap { get; set; }

        public delegate void OnCompleteAction(Exception ex);

        public DeployArguments(DeviceInfo deviceInfo, Guid guid, Version version, string icon, string xap, OnCompleteAction onCompleted)
        {
            DeviceInfo = deviceInfo;
            Guid = guid;
            Version = version;
            Icon = icon;
            Xap = xap;
            OnCompleted = onCompleted;
        }
    }
}
