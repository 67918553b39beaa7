/*
 * Runs the phone tools from the command line. CreateEnv sets up the cache folder before any
 * XapFile is made. The argument is then read either as a product Guid, which is looked up and
 * printed, or as a .xap path. For a path, the package is opened into the cache and its manifest is
 * read again through Utils. Its icon is extracted, and the app is installed on the first device
 * Utils lists.
 */
using System;
using System.IO;
using AlviRo.Phone.Tools;

namespace AlviRo.Phone.Example
{
    /// <summary>
    /// Opens the .xap given as argument, prints what it holds and installs it on the first device;
    /// given a product Guid instead, looks the app up and prints what was found.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            WP7Program.CreateEnv();
            Console.WriteLine("Cache: " + WP7Program.DIR_XAP_CACHE);

            Guid productId;
            // A product Guid needs no package file. XapFile finds the app in the cache or asks the
            // catalog for it, and the run ends after printing.
            if (Guid.TryParse(args[0], out productId))
            {
                Print(new XapFile(productId));
                return;
            }

            string xap = args[0];
            XapFile app = new XapFile(xap);
            Print(app);

            Guid? guid;
            Version platform;
            // The product id and platform version read here are what InstallApplication needs
            // below. For a package without a manifest, guid comes back empty and platform null.
            Utils.ReadWMAppManifestXaml(xap, out guid, out platform);
            Console.WriteLine("Utils: {0} by {1}, version {2}, \"{3}\", ProductID {4}, platform {5}", Utils.GetNameByApp(xap), Utils.GetAuthorByApp(xap), Utils.GetVersionByApp(xap), Utils.GetDescriptionByApp(xap), guid, platform);

            string icon = Utils.ExtractIconFile(xap);
            Console.WriteLine("Icon extracted to {0} ({1} bytes)", icon, new FileInfo(icon).Length);

            DeviceInfo[] devices = Utils.GetDevices();
            foreach (DeviceInfo device in devices)
                Console.WriteLine("Device: {0} (platform {1})", device, device.PlatformId);

            // The first listed device gets the app. The icon passed is the file just extracted,
            // and the genre is the one XapFile read.
            Utils.InstallApplication(devices[0], guid.Value, platform, app.Genre, icon, xap);
            Console.WriteLine("Installed on " + devices[0]);
        }

        static void Print(XapFile app)
        {
            Console.WriteLine("Name: {0}\nGuid: {1}\nAuthor: {2}\nPublisher: {3}\nVersion: {4}\nGenre: {5}\nDescription: {6}\nIcon: {7}\nFolder: {8}",
                app.Name, app.Guid, app.Author, app.Publisher, app.Version, app.Genre, app.Description, app.Icon, app.FilePath);
            foreach (string file in Directory.GetFiles(app.FilePath))
                Console.WriteLine("  " + Path.GetFileName(file));
        }
    }
}
