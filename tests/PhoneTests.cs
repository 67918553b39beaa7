using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using AlviRo.Phone.Tools;
using Microsoft.SmartDevice.Connectivity;
using Xunit;

namespace AlviRo.Tests
{
    public class PhoneTests
    {
        /// <summary>
        /// {0} is the product Guid, wrapped in literal braces by the doubled {{ }}, and {1} is
        /// AppPlatformVersion. The App element resets the default namespace to empty, so App and
        /// its children are in no namespace while Deployment is in the deployment one.
        /// </summary>
        internal const string Manifest = "<Deployment xmlns=\"http://schemas.microsoft.com/windowsphone/2009/deployment\" AppPlatformVersion=\"{1}\"><App xmlns=\"\" ProductID=\"{{{0}}}\" Title=\"Sample\" Version=\"1.2.0.0\" Genre=\"apps.normal\" Author=\"Alvi\" Description=\"Demo\" Publisher=\"AlviRo\"><IconPath>ApplicationIcon.png</IconPath><Tasks><DefaultTask Name=\"_default\" /></Tasks></App></Deployment>";

        readonly Guid id = Guid.NewGuid();
        readonly string cache = RegFileAssociationTests.TempDir();

        public PhoneTests()
        {
            WP7Program.DIR_XAP_CACHE = cache;
        }

        /// <summary>
        /// Writes a .xap of name and content pairs, the content text or bytes.
        /// </summary>
        internal static string MakeXap(string fileName, params object[] entries)
        {
            string path = Path.Combine(RegFileAssociationTests.TempDir(), fileName);
            using (var zip = new System.IO.Compression.ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // Entries come in pairs, name then content, so entries must hold an even count.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    // A byte[] is written as it is. Anything else is cast to string and written as
                    // UTF-8, so a value of another type throws InvalidCastException.
                    byte[] content = entries[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)entries[i + 1]);
                    using (Stream entry = zip.CreateEntry((string)entries[i]).Open())
                        entry.Write(content, 0, content.Length);
                }
            }
            return path;
        }

        string AppXap(string platform = "7.1", params object[] entries)
        {
            object[] all = new object[entries.Length + 2];
            all[0] = "WMAppManifest.xml";
            all[1] = string.Format(Manifest, id, platform);
            entries.CopyTo(all, 2);
            // Every package is named My App.xap, each in a new temp folder, so the file name alone
            // tells the cached copies apart by nothing.
            return MakeXap("My App.xap", all);
        }

        [Fact]
        public void CreateEnvMakesTheCacheInLocalApplicationData()
        {
            string data = RegFileAssociationTests.TempDir();
            // On Unix the local application data folder follows XDG_DATA_HOME. Setting it here
            // lets the test predict where CreateEnv puts WP7XapEmu/CACHE. It stays set for the
            // rest of the process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            WP7Program.CreateEnv();
            Assert.Equal(Path.Combine(data, "WP7XapEmu", "CACHE"), WP7Program.DIR_XAP_CACHE);
            Assert.True(Directory.Exists(WP7Program.DIR_XAP_CACHE));
        }

        [Fact]
        public void OpenXapReadsTheManifestAndReplacesTheCachedCopy()
        {
            // A file placed in the app's cache folder before opening must be gone afterwards. This
            // shows the folder is replaced rather than added to.
            string stale = Path.Combine(cache, id.ToString(), "stale.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(stale));
            File.WriteAllText(stale, "");

            XapFile app = new XapFile(AppXap());

            Assert.Equal(id, app.Guid);
            Assert.Equal(new[] { "Sample", "Alvi", "1.2.0.0", "Demo", "AlviRo", "apps.normal", "ApplicationIcon.png" },
                new[] { app.Name, app.Author, app.Version, app.Description, app.Publisher, app.Genre, app.Icon });
            Assert.False(app.IsFromMarketPlace);
            Assert.Equal(Path.Combine(cache, id.ToString()), app.FilePath);
            Assert.True(File.Exists(Path.Combine(app.FilePath, "WMAppManifest.xml")));
            Assert.False(File.Exists(stale));
            // The cache folder follows the product id, not the package file name My App.xap.
            Assert.False(Directory.Exists(Path.Combine(cache, "MyApp")));

            // Looked up again by its product Guid, the app comes from the cache.
            Assert.Equal("Sample", new XapFile(id).Name);
        }

        [Fact]
        public void OpenMarketplaceXapReadsItsManifest()
        {
            string manifest = "<Marketplace><Title>Market App</Title><DeploymentInformation><Author>Seller</Author></DeploymentInformation><Description>Bought</Description><IconPath>x.png</IconPath>"
                + "<CatalogInformation><Category><Text>Games</Text></Category></CatalogInformation><Application><Version>2.0</Version><TotalSize>1536</TotalSize><ClientType>WP</ClientType></Application></Marketplace>";
            // The second argument names the cache folder for a package whose manifest has no
            // ProductID.
            XapFile app = new XapFile(MakeXap("market.xap", "WMAppManifest.Marketplace.xml", manifest), "market");

            Assert.True(app.IsFromMarketPlace);
            // The icon is expected as ApplicationIcon.png although the manifest names x.png. A
            // TotalSize of 1536 bytes shows as 2 KB, the same text ByteFormatter gives for 1536
            // below.
            Assert.Equal(new[] { "Market App", "Seller", "Bought", "ApplicationIcon.png", "Games", "2.0", "2 KB", "WP" },
                new[] { app.Name, app.Author, app.Description, app.Icon, app.Category, app.Version, app.PackageSize, app.ClientTypes });
            // Without a ProductID it keeps its own folder rather than one shared by all such packages.
            Assert.Equal(Path.Combine(cache, "market"), app.FilePath);
        }

        [Fact]
        public void OpenMissingXapThrowsAndLeavesTheCacheEmpty()
        {
            // The missing file must throw before anything is written, so no folder for it appears
            // in the cache.
            Assert.Throws<FileNotFoundException>(() => new XapFile(Path.Combine(cache, "none.xap")));
            Assert.Empty(Directory.GetFileSystemEntries(cache));
        }

        [Fact]
        public void NameIsReadFromAResourceDll()
        {
            // AppResLib.dll is read from beside the test assembly and packed into the .xap as a
            // resource library.
            byte[] dll = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(PhoneTests).Assembly.Location), "AppResLib.dll"));
            XapFile app = new XapFile(AppXap("7.1", "AppResLib.dll", dll));

            // String id 100 falls in string table block 7, which holds ids 96 to 111, at index 4.
            app.Name = "@AppResLib.dll,-100";
            Assert.Equal("Resource Title", app.Name);
            // An id that the string table does not hold keeps the raw value.
            app.Name = "@AppResLib.dll,-101";
            Assert.Equal("@AppResLib.dll,-101", app.Name);
        }

        [Fact]
        public void UtilsReadTheManifestFromTheXap()
        {
            string xap = AppXap();
            Assert.Equal(new[] { "Sample", "Alvi", "Demo", "1.2.0.0" },
                new[] { Utils.GetNameByApp(xap), Utils.GetAuthorByApp(xap), Utils.GetDescriptionByApp(xap), Utils.GetVersionByApp(xap) });
            Guid? guid;
            Version platform;
            Utils.ReadWMAppManifestXaml(xap, out guid, out platform);
            Assert.Equal(id, guid);
            Assert.Equal(new Version(7, 1), platform);

            string missing = Path.Combine(cache, "none.xap");
            // new XapFile throws FileNotFoundException for a missing package. The Utils readers
            // are expected to give null, Guid.Empty and a null platform instead.
            Assert.Null(Utils.GetNameByApp(missing));
            Utils.ReadWMAppManifestXaml(missing, out guid, out platform);
            Assert.Equal(Guid.Empty, guid);
            Assert.Null(platform);
        }

        [Fact]
        public void ExtractImagesFallsBackToTheBuiltInDefaults()
        {
            byte[] icon = { 1, 2, 3 };
            // This package holds its own ApplicationIcon.png but no game icon or background.
            string xap = AppXap("7.1", "ApplicationIcon.png", icon);

            Assert.Equal(icon, File.ReadAllBytes(Utils.ExtractIconFile(xap)));
            Assert.Equal(BuiltIn("ApplicationGameIcon.png"), File.ReadAllBytes(Utils.ExtractGameIconFile(xap)));
            Assert.Equal(BuiltIn("ApplicationGameBackground.png"), File.ReadAllBytes(Utils.ExtractGameBackGroundFile(xap)));
            // A package without an icon gets the one built into the tools assembly.
            Assert.Equal(BuiltIn("ApplicationIcon.png"), File.ReadAllBytes(Utils.ExtractIconFile(AppXap())));
        }

        static byte[] BuiltIn(string name)
        {
            MemoryStream copy = new MemoryStream();
            // GetManifestResourceStream gives null for an unknown name, so a misspelt resource
            // fails here with NullReferenceException.
            typeof(Utils).Assembly.GetManifestResourceStream("AlviRo.Phone.Tools.Resources." + name).CopyTo(copy);
            // An empty resource would match an empty extracted file, so the resource must hold
            // bytes for the comparisons to mean anything.
            Assert.NotEqual(0, copy.Length);
            return copy.ToArray();
        }

        static Device Find(DeviceInfo info)
        {
            // A new DatastoreManager is enough, since the stub's platforms, and with them its
            // devices and installed apps, are static and shared with those Utils reached.
            return new DatastoreManager(0).GetPlatform(new ObjectId(info.PlatformId)).GetDevice(new ObjectId(info.DeviceId));
        }

        /// <summary>
        /// Whether the device, which the install must have left disconnected, holds the app.
        /// </summary>
        bool InstalledOnDisconnected(DeviceInfo info)
        {
            Device device = Find(info);
            Assert.False(device.IsConnected());
            // The stub's IsApplicationInstalled throws on a device that is not connected. The
            // device is disconnected again afterwards, leaving it as Utils did.
            device.Connect();
            bool installed = device.IsApplicationInstalled(id);
            device.Disconnect();
            return installed;
        }

        [Fact]
        public void InstallReplacesAnInstalledCopyAndDisconnects()
        {
            DeviceInfo[] devices = Utils.GetDevices();
            Assert.Equal(new[] { "Windows Phone Emulator", "Windows Phone Device" }, Array.ConvertAll(devices, d => d.ToString()));

            string xap = AppXap();
            Utils.InstallApplication(devices[0], id, new Version(7, 1), "apps.normal", null, xap);
            // The stub's InstallApplication throws for a product already installed. The second
            // call passes only if Utils removes the first copy before installing.
            Utils.InstallApplication(devices[0], id, new Version(7, 1), "apps.normal", null, xap);
            Assert.True(InstalledOnDisconnected(devices[0]));
        }

        [Fact]
        public void InstallRefusesANewerPlatformAndDisconnects()
        {
            DeviceInfo phone = Utils.GetDevices()[1];
            // Assert.Throws wants exactly Exception, not a subclass. Platform 8.0 must be refused
            // against the phone's 7.10.
            Exception refused = Assert.Throws<Exception>(() => Utils.InstallApplication(phone, id, new Version(8, 0), "apps.normal", null, AppXap("8.0")));
            Assert.Equal("This application targets a newer Windows Phone platform than the device runs.", refused.Message);
            Assert.False(InstalledOnDisconnected(phone));
        }

        [Fact]
        public void MultiInstallReplacesAnInstalledCopyAndStaysConnected()
        {
            DeviceInfo emulator = Utils.GetDevices()[0];
            string xap = AppXap();
            // Both calls return the installed application.
            Assert.NotNull(Utils.MultiInstallApplication(emulator, id, "apps.normal", null, xap));
            Assert.NotNull(Utils.MultiInstallApplication(emulator, id, "apps.normal", null, xap));
            Device device = Find(emulator);
            // Unlike InstallApplication, MultiInstallApplication leaves the device connected. The
            // test disconnects it itself so the shared stub device is as the other tests expect
            // it.
            Assert.True(device.IsConnected() && device.IsApplicationInstalled(id));
            device.Disconnect();
        }

        static XmlDocument ManifestDocument()
        {
            string path = Path.Combine(RegFileAssociationTests.TempDir(), "WMAppManifest.xml");
            // GetDocumentFromPath loads from a file, so the manifest is written out first. An
            // empty Guid fills ProductID, and the platform is 7.1.
            File.WriteAllText(path, string.Format(Manifest, Guid.Empty, "7.1"));
            return ManifestHelper.GetDocumentFromPath(path);
        }

        [Fact]
        public void ManifestHelperEditsAttributesAndNodes()
        {
            XmlDocument doc = ManifestDocument();
            // Paths given to these helpers start below App: an empty path means App itself,
            // Tasks/DefaultTask its default task. ChangNodeValue instead takes an XPath from the
            // document root.
            ManifestHelper.CreateAttributeInApp(doc, "HubType", "1");
            ManifestHelper.CreateAttribueAnyWhereUnderApp(doc, "Tasks/DefaultTask", "ActivationPolicy", "Resume");
            ManifestHelper.CreateAttributeInTask(doc, "NavigationPage", "Main.xaml");
            ManifestHelper.ChangeAttributeValue(doc, "Tasks/DefaultTask", "Name", "_main");
            // IconPath has no attribute None, so this delete is expected to change nothing. The
            // node's text is checked at the end.
            ManifestHelper.DeleteAttribueAnyWhereUnderApp(doc, "IconPath", "None");
            ManifestHelper.DeleteAttribueAnyWhereUnderApp(doc, "", "Genre");
            ManifestHelper.ChangNodeValue(doc, "//App/IconPath", "Icon.png");

            Assert.True(ManifestHelper.IsAttributeEqulValue(doc, "", "HubType", "1"));
            Assert.True(ManifestHelper.IsAttributeEqulValue(doc, "Tasks/DefaultTask", "ActivationPolicy", "Resume"));
            Assert.True(ManifestHelper.IsAttributeEqulValue(doc, "Tasks/DefaultTask", "NavigationPage", "Main.xaml"));
            Assert.True(ManifestHelper.IsAttributeEqulValue(doc, "Tasks/DefaultTask", "Name", "_main"));
            Assert.False(ManifestHelper.IsAttributeEqulValue(doc, "Tasks/DefaultTask", "Name", "_default"));
            // A deleted attribute reads back as null.
            Assert.Null(ManifestHelper.GetAttributeUnderNode(doc, "", "Genre"));
            Assert.Equal("Icon.png", ManifestHelper.GetNodeUnderApp(doc, "IconPath").InnerText);
        }

        [Fact]
        public void ManifestHelperLeavesMissingAttributesAndNodesAlone()
        {
            XmlDocument doc = ManifestDocument();
            string before = doc.OuterXml;
            // Changing an attribute that is not there adds nothing. Creating one that exists
            // (Title) does not overwrite it, so the document text stays the same.
            ManifestHelper.ChangeAttributeValue(doc, "Tasks/DefaultTask", "Missing", "x");
            ManifestHelper.CreateAttributeInApp(doc, "Title", "Twice");
            Assert.Equal(before, doc.OuterXml);
            Assert.False(ManifestHelper.IsAttributeEqulValue(doc, "", "Missing", ""));
            // Unlike the attribute calls above, changing a missing node throws
            // NullReferenceException.
            Assert.Throws<NullReferenceException>(() => ManifestHelper.ChangNodeValue(doc, "//App/Missing", "x"));

            // A document without App leaves nothing to compare or change.
            XmlDocument empty = new XmlDocument();
            empty.LoadXml("<Deployment />");
            Assert.False(ManifestHelper.IsAttributeEqulValue(empty, "Tasks", "Name", ""));
            Assert.Throws<NullReferenceException>(() => ManifestHelper.DeleteAttribueAnyWhereUnderApp(empty, "Tasks", "Name"));
        }

        /// <summary>
        /// Walks from the start node through the internal RegistrationHelper; a walk that does not
        /// return fails instead of hanging the run.
        /// </summary>
        static string Navigate(string method, string start, params object[] paths)
        {
            // Each walk starts in the tree Root/A/{C, D}. nav is moved in place, so its Name
            // afterwards shows where the walk stopped. The root node's name is empty.
            XPathNavigator nav = new XPathDocument(new StringReader("<Root><A><C /><D /></A></Root>")).CreateNavigator().SelectSingleNode(start);
            // GetMethod finds only public methods by name. Invoke with a null target calls the
            // method as static, with the navigator followed by the path strings.
            var walk = typeof(Utils).Assembly.GetType("AlviRo.Phone.XmlPaths.RegistrationHelper").GetMethod(method);
            // Waiting at most 5 seconds turns an endless walk into a failure; the walk's thread is
            // left running. An exception inside the walk comes out of Wait as AggregateException.
            Assert.True(Task.Run(() => walk.Invoke(null, new object[] { nav }.Concat(paths).ToArray())).Wait(5000), method + " hangs");
            return nav.Name;
        }

        [Fact]
        public void RegistrationHelperStopsWhereThePathCannotGoOn()
        {
            // No ancestor is named in the path: the walk stops at the root.
            Assert.Equal("", Navigate("NavigateToPath", "//C", "X/Y"));
            Assert.Equal("", Navigate("NavigateOrInsertPath", "//C", "X/Y", "X/Y"));
            // A child missing from both paths stops the walk where it is, not under the wrong parent.
            Assert.Equal("A", Navigate("NavigateToPath", "/Root", "Root/A/B/C"));
            Assert.Equal("A", Navigate("NavigateOrInsertPath", "/Root", "Root/A/B/C", "Root/A/E/C"));
            // The fallback segment is taken, and the walk ends with the segments.
            Assert.Equal("D", Navigate("NavigateOrInsertPath", "/Root", "Root/A/B", "Root/A/D"));
        }

        [Fact]
        public void IsolatedStoragePathsDropTheirPrefix()
        {
            XapFile app = new XapFile { Guid = id };
            // The Publisher part, the Guid folder and LocalState are cut from the remote name. The
            // rest keeps the backslashes it came with: Publisher/{id}/LocalState\a\b.txt gives
            // a\b.txt.
            Assert.Equal(@"a\b.txt", WP7Program.CalculateIsoStorePartialFolder(app, new RemoteFileInfo("Publisher/" + id + @"/LocalState\a\b.txt")));
            // The expected path is built with Path.Combine, so its separators are those of the
            // platform the test runs on.
            Assert.Equal(Path.Combine(cache, id + "/LocalState", "a/b.txt"),
                WP7Program.CalculateLocalPathForFile(null, app, new RemoteFileInfo("/" + id + "/LocalState/a/b.txt")));

            RemoteFileInfo file = new RemoteFileInfo(@"Apps\IsolatedStore\data\notes.txt");
            // The part up to and including IsolatedStore is cut, leaving data\notes.txt.
            Assert.Equal(@"data\notes.txt", file.GetRelativePath());
            Assert.Equal(".txt", file.GetExtension());
        }

        [Fact]
        public void FileNameAndSizeHelpers()
        {
            Assert.Equal("a.b.xap", FileOpration.GetFileNameExtFromPath(@"C:\apps\a.b.xap"));
            // The extension goes and the remaining dot is removed too, so a.b.xap gives ab, not
            // a.b.
            Assert.Equal("ab", FileOpration.GetFileNameFromPath(@"C:\apps\a.b.xap"));
            Assert.Equal("xap", FileOpration.GetFileExtFromPath(@"C:\apps\a.b.xap"));
            Assert.True(FileOpration.IsXapFile(@"C:\apps\a.xap"));
            // The extension check is case-sensitive: a.XAP is not taken.
            Assert.False(FileOpration.IsXapFile(@"C:\apps\a.XAP"));

            // ByteFormatter uses the current culture's decimal separator, so the invariant culture
            // is set to get 1.5 rather than 1,5. 1536 is 1.5 × 1024 yet shows as 2 KB, while
            // 1572864, which is 1.5 × 1048576, keeps its decimal as 1.5 MB.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(new[] { "512 b", "2 KB", "1.5 MB" },
                new[] { ByteFormatter.ToString(512), ByteFormatter.ToString(1536), ByteFormatter.ToString(1572864) });
        }
    }
}
