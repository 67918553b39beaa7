// Stand-in for Microsoft.SmartDevice.Connectivity, the Windows Phone device connectivity API.
// No phone, emulator or connectivity service is reachable here, so it offers one platform with
// two devices, an emulator and a phone, each running OS 7.10. What is installed on a device is
// kept in memory for the life of the process, whichever DatastoreManager asks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SmartDevice.Connectivity
{
    public class ObjectId
    {
        private readonly string id;

        public ObjectId(string id)
        {
            this.id = id;
        }

        public override string ToString()
        {
            return id;
        }
    }

    public class DatastoreManager
    {
        private static readonly Platform[] platforms =
        {
            new Platform("Windows Phone 7", new Device("Windows Phone Emulator"), new Device("Windows Phone Device"))
        };

        public DatastoreManager(int locale)
        {
        }

        public Platform[] GetPlatforms()
        {
            return platforms;
        }

        public Platform GetPlatform(ObjectId id)
        {
            return platforms.First(p => p.Id.ToString() == id.ToString());
        }
    }

    public class Platform
    {
        private readonly Device[] devices;

        internal Platform(string name, params Device[] devices)
        {
            Id = new ObjectId(name);
            this.devices = devices;
        }

        public ObjectId Id { get; private set; }

        public Device[] GetDevices()
        {
            return devices;
        }

        public Device GetDevice(ObjectId id)
        {
            return devices.First(d => d.Id.ToString() == id.ToString());
        }
    }

    public class Device
    {
        private readonly Dictionary<Guid, RemoteApplication> applications = new Dictionary<Guid, RemoteApplication>();
        private bool connected;

        internal Device(string name)
        {
            Id = new ObjectId(name);
            Name = name;
        }

        public ObjectId Id { get; private set; }
        public string Name { get; private set; }

        public bool IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// Connect only sets a flag in this stub, where the real Device opens a connection to the
        /// phone or emulator.
        /// </summary>
        public void Connect()
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        public SystemInfo GetSystemInfo()
        {
            Connected();
            return new SystemInfo { OSMajor = 7, OSMinor = 10 };
        }

        public bool IsApplicationInstalled(Guid productId)
        {
            Connected();
            return applications.ContainsKey(productId);
        }

        public RemoteApplication GetApplication(Guid productId)
        {
            Connected();
            return applications[productId];
        }

        /// <summary>
        /// As on a device, the package must exist and the product must not be installed already.
        /// </summary>
        public RemoteApplication InstallApplication(Guid productId, Guid instanceId, string genre, string iconPath, string xapPath)
        {
            Connected();
            if (!File.Exists(xapPath))
                throw new FileNotFoundException("The package to install was not found.", xapPath);
            if (applications.ContainsKey(productId))
                throw new InvalidOperationException("The application is already installed.");
            // The real install copies the package to the device. This stub only checks that the
            // file exists and records the product, ignoring the instance id, genre and icon.
            RemoteApplication application = new RemoteApplication(this, productId);
            applications.Add(productId, application);
            return application;
        }

        internal void Remove(Guid productId)
        {
            applications.Remove(productId);
        }

        private void Connected()
        {
            if (!connected)
                throw new InvalidOperationException("The device is not connected.");
        }
    }

    public class SystemInfo
    {
        public int OSMajor { get; internal set; }
        public int OSMinor { get; internal set; }
    }

    public class RemoteApplication
    {
        private readonly Device device;
        private readonly Guid productId;

        internal RemoteApplication(Device device, Guid productId)
        {
            this.device = device;
            this.productId = productId;
        }

        public void Uninstall()
        {
            device.Remove(productId);
        }

        /// <summary>
        /// Nothing runs on this stand-in, so there is no instance to stop.
        /// </summary>
        public void TerminateRunningInstances()
        {
        }
    }

    public class RemoteFileInfo
    {
        public RemoteFileInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
