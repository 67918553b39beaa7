/*
 * Reads metadata and images out of XAP packages and deploys packages to devices through the
 * SmartDevice connectivity API. Each XAP reader opens the package as a zip, takes the
 * WMAppManifest.xml entry or an image entry, and turns any failure into null or default results
 * instead of an exception. The deployment methods resolve a DeviceInfo produced by GetDevices back
 * into a Device by its platform and device ids, connect, remove any installed copy with the same
 * GUID and install the new package. InstallApplication disconnects when done, while
 * MultiInstallApplication leaves the device connected and returns the installed application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.XPath;

using Microsoft.SmartDevice.Connectivity;


namespace AlviRo.Phone.Tools
{
    /// <summary>
    /// Utilities for working with Windows Phone 7 connected devices.
    /// </summary>
    public static class Utils
    {
        private const string ApplicationIconFileName = "ApplicationIcon.png";
        /// <summary>
        /// Selects the first App element anywhere in the manifest; the Author, Description, Title,
        /// Version and ProductID readers below all take their attribute from that node.
        /// </summary>
        private const string AppNodeXPath = "//App";
        private const string AppPlatformVersionAttribute = "AppPlatformVersion";
        private const string DefaultAppIconResourceName = "Microsoft.Phone.DefaultAppIcon.png";
        private const string ProductIdAttribute = "ProductID";
        private const string ManifestFileName = "WMAppManifest.xml";

        /// <summary>
        /// Retrieves the list of devices of all platforms.
        /// </summary>
        /// <returns>list of devices</returns>
        public static DeviceInfo[] GetDevices()
        {
            List<DeviceInfo> result = new List<DeviceInfo>();

            var dataStoreManager = new DatastoreManager(CultureInfo.CurrentUICulture.LCID);

            // Walks every platform and each of its devices into one flat list, which is empty when
            // no devices are registered. Ids are stored as strings and turned back into ObjectId
            // values by the install methods.
            foreach (var platform in dataStoreManager.GetPlatforms())
            {
                foreach (var device in platform.GetDevices())
                    result.Add(new DeviceInfo(platform.Id.ToString(), device.Id.ToString(), device.Name));
            }

            return result.ToArray();
        }


        /// <summary>
        /// Installs app on a device
        /// </summary>
        /// <param name="deviceInfo">Target Device</param>
        /// <param name="appGuid">Application GUID</param>
        /// <param name="appVersion">Version of the application</param>
        /// <param name="applicationGenre">Application Genre.</param>
        /// <param name="iconFile">PNG icon file.</param>
        /// <param name="xapFile">The full path to the XAP file to deploy to the device.</param>
        public static void InstallApplication(DeviceInfo deviceInfo, Guid appGuid, Version appVersion, string applicationGenre, string iconFile, string xapFile)
        {
            var dataStoreManager = new DatastoreManager(CultureInfo.CurrentUICulture.LCID);

            // Looks the device up by the string ids carried in DeviceInfo, so the ids are expected
            // in the form GetDevices produces.
            Device device = dataStoreManager.GetPlatform(new ObjectId(deviceInfo.PlatformId)).GetDevice(new ObjectId(deviceInfo.DeviceId));

            // Connects only when not already connected, before any query is sent to the device.
            if (!device.IsConnected())
                device.Connect();

            SystemInfo systemInfo = device.GetSystemInfo();
            // Builds a two-part Version from the device OS; for example, OSMajor 7 and OSMinor 10
            // give 7.10.
            var firmwareVersion = new Version(systemInfo.OSMajor, systemInfo.OSMinor);

            // Rejects an app whose version is newer than the device OS: appVersion 7.1 against
            // firmware 7.0 compares greater and throws. Version comparison ranks an undefined
            // build below any defined one, so 7.1.0 also compares greater than 7.1.
            if (appVersion.CompareTo(firmwareVersion) > 0)
            {
                // Disconnects here because this throw lies outside the try whose finally would
                // otherwise do it.
                device.Disconnect();
                throw new Exception(string.Format(CultureInfo.CurrentUICulture, Resources.XapNotSupportedOnDevice));
            }

            try
            {
                // An existing copy with the same GUID is removed first, so the install works as a
                // reinstall or upgrade.
                if (device.IsApplicationInstalled(appGuid))
                {
                    device.GetApplication(appGuid).Uninstall();
                }

                device.InstallApplication(appGuid, appGuid, applicationGenre, iconFile, xapFile);
            }
            finally
            {
                // Also reached when the uninstall or install throws, so the device is never left
                // connected.
                device.Disconnect();
            }
        }


        /// <summary>
        /// Reads the GUID of plugin from WMAppManifest.xml on disk.
        /// </summary>
        /// <param name="xapGuid">[Out parameter] The app GUID.</param>
        /// <param name="appManifestVersion">[Out parameter] The app manifest version.</param>
        /// <param name="xapPath">The XAP path.</param>
        public static void ReadWMAppManifestXaml(string xapPath, out Guid? xapGuid, out Version appManifestVersion)
        {
            // Out parameters must be assigned before the try. These defaults are what the caller
            // sees when the file cannot be opened or parsed, so xapGuid is never null.
            xapGuid = Guid.Empty;
            appManifestVersion = null;

            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);
                    using (Stream wmAppManifeststream = zip.GetFileStream(ManifestFileName))
                    {
                        var xpath = new XPathDocument(wmAppManifeststream);
                        XPathNavigator nav = xpath.CreateNavigator();

                        XPathNavigator appNode = nav.SelectSingleNode(AppNodeXPath);
                        // A missing or malformed ProductID throws here and is swallowed below,
                        // which leaves Guid.Empty and a null version.
                        xapGuid = new Guid(appNode.GetAttribute(ProductIdAttribute, string.Empty));

                        // Moves from the document root to its first child node and reads
                        // AppPlatformVersion there, not on the App node. If this parse fails,
                        // xapGuid keeps the value already read and appManifestVersion stays null.
                        nav.MoveToFirstChild();
                        appManifestVersion = new Version(nav.GetAttribute(AppPlatformVersionAttribute, string.Empty));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the author of the app from WMAppManifest.xml.
        /// </summary>
        /// <param name="xapPath">Xap path.</param>
        public static string GetAuthorByApp(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);

                    using (Stream wmAppManifestStream = zip.GetFileStream(ManifestFileName))
                    {
                        var xPath = new XPathDocument(wmAppManifestStream);
                        XPathNavigator nav = xPath.CreateNavigator();

                        XPathNavigator appNode = nav.SelectSingleNode(AppNodeXPath);
                        // GetAttribute returns an empty string when the attribute is absent. A
                        // missing App node makes appNode null and ends in the catch, so callers
                        // can tell an empty attribute from an unreadable package.
                        return appNode.GetAttribute("Author", string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file, no manifest entry or malformed XML, yields
                // null.
                return null;
            }
        }

        /// <summary>
        /// Reads the description of the app from WMAppManifest.xml.
        /// </summary>
        /// <returns>The description by app.</returns>
        /// <param name="xapPath">Xap path.</param>
        public static string GetDescriptionByApp(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);

                    using (Stream wmAppManifestStream = zip.GetFileStream(ManifestFileName))
                    {
                        var xPath = new XPathDocument(wmAppManifestStream);
                        XPathNavigator nav = xPath.CreateNavigator();

                        XPathNavigator appNode = nav.SelectSingleNode(AppNodeXPath);
                        // Same lookup as GetAuthorByApp, on the Description attribute: empty when
                        // the attribute is absent, null on any failure.
                        return appNode.GetAttribute("Description", string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Installs app on a device, replacing a running or installed copy, and leaves the device connected.
        /// </summary>
        /// <returns>The install application.</returns>
        /// <param name="deviceInfo">Device info.</param>
        /// <param name="appGuid">App GUI.</param>
        /// <param name="applicationGenre">Application genre.</param>
        /// <param name="iconFile">Icon file.</param>
        /// <param name="xapFile">Xap file.</param>
        public static RemoteApplication MultiInstallApplication(DeviceInfo deviceInfo, Guid appGuid, string applicationGenre, string iconFile, string xapFile)
        {
            var dataStoreManager = new DatastoreManager(CultureInfo.CurrentUICulture.LCID);

            Device device = dataStoreManager.GetPlatform(new ObjectId(deviceInfo.PlatformId)).GetDevice(new ObjectId(deviceInfo.DeviceId));

            // Connects without checking the current state and never disconnects, so the device
            // stays connected after the method returns.
            device.Connect();

            if (device.IsApplicationInstalled(appGuid))
            {
                RemoteApplication remoteApp = device.GetApplication(appGuid);
                // Running instances are terminated before the existing copy is uninstalled.
                remoteApp.TerminateRunningInstances();
                remoteApp.Uninstall();
            }

            return device.InstallApplication(appGuid, appGuid, applicationGenre, iconFile, xapFile);
        }

        /// <summary>
        /// Reads the title of the app from WMAppManifest.xml.
        /// </summary>
        /// <param name="xapPath">Xap path.</param>
        public static string GetNameByApp(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);

                    using (Stream wmAppManifestStream = zip.GetFileStream(ManifestFileName))
                    {
                        var xPath = new XPathDocument(wmAppManifestStream);
                        XPathNavigator nav = xPath.CreateNavigator();

                        XPathNavigator appNode = nav.SelectSingleNode(AppNodeXPath);
                        // Same lookup as GetAuthorByApp, on the Title attribute: empty when the
                        // attribute is absent, null on any failure.
                        return appNode.GetAttribute("Title", string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the version of the app from WMAppManifest.xml.
        /// </summary>
        /// <param name="xapPath">Xap path.</param>
        public static string GetVersionByApp(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);

                    using (Stream wmAppManifestStream = zip.GetFileStream(ManifestFileName))
                    {
                        var xPath = new XPathDocument(wmAppManifestStream);
                        XPathNavigator nav = xPath.CreateNavigator();

                        XPathNavigator appNode = nav.SelectSingleNode(AppNodeXPath);
                        // Returns the manifest's Version attribute as raw text, without parsing it
                        // into a Version: empty when the attribute is absent, null on any failure.
                        return appNode.GetAttribute("Version", string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the game background image of the app to a temporary file.
        /// </summary>
        public static string ExtractGameBackGroundFile(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);
                    // A null stream means the package has no Background.png entry, so the embedded
                    // default background is used instead.
                    Stream stream = zip.GetFileStream("Background.png");

                    if (stream == null)
                    {
                        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlviRo.Phone.Tools.Resources.ApplicationGameBackground.png");
                    }

                    // GetTempFileName creates an empty file with a unique name, which
                    // FileMode.Create then overwrites. Nothing here deletes the file, so it
                    // remains until the caller removes it.
                    string tempFilePath = Path.GetTempFileName();
                    using (stream)
                    using (FileStream tempFile = new FileStream(tempFilePath, FileMode.Create))
                    {
                        // The copy runs inside the block that keeps the XAP file stream open. If
                        // the fallback resource is also missing, stream is null here, CopyTo
                        // throws and the method returns null.
                        stream.CopyTo(tempFile);
                    }

                    return tempFilePath;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the game icon of the app to a temporary file.
        /// </summary>
        public static string ExtractGameIconFile(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);
                    // Falls back to the embedded default game icon when the package has no
                    // ApplicationGameIcon.png entry, and otherwise follows
                    // ExtractGameBackGroundFile step for step.
                    Stream stream = zip.GetFileStream("ApplicationGameIcon.png");

                    if (stream == null)
                    {
                        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlviRo.Phone.Tools.Resources.ApplicationGameIcon.png");
                    }

                    string tempFilePath = Path.GetTempFileName();
                    using (stream)
                    using (FileStream tempFile = new FileStream(tempFilePath, FileMode.Create))
                    {
                        stream.CopyTo(tempFile);
                    }

                    return tempFilePath;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the icon of the app to a temporary file.
        /// </summary>
        /// <param name="xapPath">Xap path.</param>
        public static string ExtractIconFile(string xapPath)
        {
            try
            {
                using (FileStream fs = new FileStream(xapPath, FileMode.Open, FileAccess.Read))
                {
                    var zip = new ZipArchive(fs);
                    // Falls back to the embedded default icon when the package has no
                    // ApplicationIcon.png entry. As in the other extractors, the caller receives a
                    // temporary file path, or null on any failure.
                    Stream stream = zip.GetFileStream(ApplicationIconFileName);

                    if (stream == null)
                    {
                        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlviRo.Phone.Tools.Resources.ApplicationIcon.png");
                    }

                    string tempFilePath = Path.GetTempFileName();
                    using (stream)
                    using (FileStream tempFile = new FileStream(tempFilePath, FileMode.Create))
                    {
                        stream.CopyTo(tempFile);
                    }

                    return tempFilePath;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
