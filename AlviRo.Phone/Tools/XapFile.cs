using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.XPath;

using Microsoft.SmartDevice.Connectivity;

using Vestris.ResourceLib;
using ICSharpCode.SharpZipLib.Zip;

namespace AlviRo.Phone.Tools
{
	/// <summary>
	/// Represents a .xap file. Unzips the file in a folder inside WP7 tools cache and reads the info from the WMAppManifest.xml
	/// or WMAppManifest.Marketplace.xml.
	/// </summary>
	public class XapFile : INotifyPropertyChanged
	{
		/// <summary>
		/// Create empty XapFile for the sake of XML serialization
		/// </summary>
		public XapFile()
		{
			
		}

		/// <summary>
		/// It's an XAP file identified by its product Guid
		/// </summary>
		/// <param name="productId"></param>
		public XapFile(Guid productId)
		{
			// Only the name is initialised here; every other backing field stays null until the
			// manifest is read.
			_name = string.Empty;
			Setup(productId);
		}

		/// <summary>
		/// It's a file from file system
		/// </summary>
		/// <param name="file">path to .xap file</param>
		public XapFile(string file)
		{
            _name = string.Empty;
            // Strips every ".xap" and every space from the file name, so "My App.xap" gives the
            // cache folder name "MyApp".
            string name = Path.GetFileName(file).Replace(".xap", "").Replace(" ", "");
            Setup(file, name);
		}

        /// <summary>
        /// Takes the cache folder name directly instead of deriving it from the file name.
        /// </summary>
        public XapFile(string file, string AppName)
        {
            _name = string.Empty;
            Setup(file, AppName);
        }

		/// <summary>
		/// Copies the configuration files (.xap) from file to the XapCache folder
		/// </summary>
		private string CopyFilesToCache(string fileName, string folderName)
		{
			// save the file to the cache directory.
			FilePath = Path.Combine(WP7Program.DIR_XAP_CACHE, folderName);

			// create the XapCache directory if necessary
			if (!Directory.Exists(FilePath))
				Directory.CreateDirectory(FilePath);

			// copy the xap to XapCache
			File.Copy(fileName, Path.Combine(FilePath, "source.xap"), true);

			// unzip the xap file
            using (StreamReader stream = new StreamReader(fileName))
            {
                using (ZipInputStream unzipper = new ZipInputStream(stream.BaseStream))
                {
                    ZipEntry file;
                    while ((file = unzipper.GetNextEntry()) != null)
                    {
                        // Entry names use forward slashes; Path.Combine keeps any ".." parts,
                        // which IsInsideFolder resolves below.
                        string uncompressedDir = Path.Combine(FilePath, Path.GetDirectoryName(file.Name));
                        string uncompressedPath = Path.Combine(uncompressedDir, Path.GetFileName(file.Name));

                        // need to create the directories first
                        if ((Path.GetFileName(file.Name).ToLower().EndsWith(".xml") || Path.GetFileName(file.Name).ToLower().EndsWith(".dll") || Path.GetFileName(file.Name).ToLower().EndsWith(".png") || Path.GetFileName(file.Name).ToLower().EndsWith(".wav"))
                            && IsInsideFolder(FilePath, uncompressedPath))
                        {
                            if (!Directory.Exists(uncompressedDir))
                                Directory.CreateDirectory(uncompressedDir);

                            // sometimes directories appear as blank files
                            if (uncompressedPath != string.Empty)
                            {
                                using (FileStream streamWriter = File.Create(uncompressedPath))
                                {
                                    // Read returns 0 at the end of the current entry, not the end
                                    // of the archive, which ends this loop.
                                    int size = 2048;
                                    byte[] data = new byte[2048];
                                    while (true)
                                    {
                                        size = unzipper.Read(data, 0, data.Length);
                                        if (size > 0)
                                        {
                                            streamWriter.Write(data, 0, size);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    streamWriter.Close();
                                }
                            }
                        }
                    }
                    unzipper.Close();
                }
            }
			return FilePath;
		}

		private static bool IsInsideFolder(string folder, string path)
		{
			// The trailing separator keeps "C:\cache\ab" from matching "C:\cache\abc\f.xml". The
			// comparison ignores case.
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads the informations of the xap from the XapCache folder, saving the application data there if it's missing
		/// </summary>
		private void Setup(Guid productId)
		{
			// infer xap location
			Guid = productId;
            // The cache folder is keyed by the product Guid, matching the folder name the
            // file-based Setup moves to.
            FilePath = Path.Combine(WP7Program.DIR_XAP_CACHE, Guid.ToString());

			// save the application data if no manifest is cached
			if (!Directory.Exists(FilePath) || (!File.Exists(Path.Combine(FilePath, "WMAppManifest.Marketplace.xml")) && !File.Exists(Path.Combine(FilePath, "WMAppManifest.xml"))))
			{
				// Only called when neither manifest is in the cache; ReadManifest below reads
				// whatever is there afterwards.
				MarketplaceAccess marketplace = new MarketplaceAccess();
				marketplace.SaveApplicationData(productId);
			}
            // Without any manifest, the properties are set through their setters, so the interface
            // is notified of both values.
            if (!ReadManifest(FilePath))
			{ // lets make it cheap
				Name = "Unknown";
                Description = productId.ToString();
				
			}
		}

        /// <summary>
        /// Informations of the xap, based on file
        /// </summary>
        /// <param name="file">path to xap file</param>
        private void Setup(string file, string AppName)
        {
            // Fails before anything is copied, so a missing file leaves the cache untouched.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }

            // The product Guid is not known until the manifest is read, so the files are unpacked
            // under AppName first.
            string folder = CopyFilesToCache(file, AppName);

            // The result is ignored. Guid is set only by the WMAppManifest.xml branch, so a
            // Marketplace-only package has none and stays in its AppName folder.
            ReadManifest(folder);
            if (Guid == Guid.Empty)
                return;
            string renamedFolder = Path.Combine(WP7Program.DIR_XAP_CACHE, Guid.ToString());

            // delete target folder if already exists
            if (Directory.Exists(renamedFolder))
            {
                // An existing cache for the same product is replaced as a whole, not merged.
                Directory.Delete(renamedFolder, true);
            }

            Directory.Move(FilePath, renamedFolder);
            // Later lookups, such as Name resolving a resource dll, rely on FilePath pointing at
            // the renamed folder.
            FilePath = renamedFolder;

        }

		private bool ReadManifest(string folder)
		{
			// WMAppManifest.xml - user generated xap
			// WMAppManifest.Marketplace.xml - free from marketplace
			// find the manifest file, if not leave
			string manifestFile = Path.Combine(folder, "WMAppManifest.xml");
			// WMAppManifest.xml wins when both manifests exist; false is returned only when
			// neither is present.
			if (File.Exists(manifestFile))
			{ // standard app
				using (StreamReader reader = new StreamReader(manifestFile))
				{
					// Backing fields are written directly here, so no PropertyChanged events fire;
					// only Name goes through its setter, which resolves a title held in a resource dll.
					_isFromMarketPlace = false;
					XmlReaderSettings settings = new XmlReaderSettings();
					// DTDs are ignored and no resolver is set, so parsing never fetches external
					// documents.
					settings.DtdProcessing = DtdProcessing.Ignore;
					settings.XmlResolver = null;
					XPathDocument doc = new XPathDocument(XmlReader.Create(reader, settings));
					// Finds the un-namespaced "App" element wherever it stands, as Utils does; without
					// one this is null and the reads below throw.
					XPathNavigator rootNavigator = doc.CreateNavigator().SelectSingleNode("//App");

					// The Guid constructor throws FormatException unless ProductID is in a GUID
					// format.
					this.Guid = new Guid(rootNavigator.GetAttribute("ProductID", string.Empty));
					Name = rootNavigator.GetAttribute("Title", string.Empty);

					// XPathNavigator.ToString returns the text value of the IconPath element.
					_iconPath = rootNavigator.SelectSingleNode("IconPath").ToString();
					_version = rootNavigator.GetAttribute("Version", string.Empty); // 2.0.x.0  string
					_author = rootNavigator.GetAttribute("Author", string.Empty);
					_description = rootNavigator.GetAttribute("Description", string.Empty);
					_publisher = rootNavigator.GetAttribute("Publisher", string.Empty);
					_genre = rootNavigator.GetAttribute("Genre", string.Empty);
				}
				return true;
			}
			manifestFile = Path.Combine(folder, "WMAppManifest.Marketplace.xml");
			if (!File.Exists(manifestFile))
			{ // nothing found, let's go
				return false;
			}
			// Unlike the other branch, this goes through the setter and raises IsFromMarketPlace.
			IsFromMarketPlace = true;
			StreamReader stream = new StreamReader(manifestFile);
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(stream.ReadToEnd());
				XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("x", "http://schemas.ms.com/ds/2009/1");
				ns.AddNamespace("x2", "http://schemas.microsoft.com/windowsphone/2009/deployment");
				// Matching uses node.Name, which includes any namespace prefix, so prefixed
				// elements fall through the switch.
				foreach (XmlNode node in doc.DocumentElement)
				{
					switch (node.Name)
					{
						case "DeploymentInformation":
							_author = node.FirstChild.InnerText;
							break;
						case "Title":
							_name = node.InnerText;
							break;
						case "Description":
							_description = node.InnerText;
							break;
						case "Publisher":
							_publisher = node.InnerText;
							break;
						case "IconPath":
							// The element's text is ignored; the icon is always taken to be
							// ApplicationIcon.png.
							_iconPath = "ApplicationIcon.png";
							break;
						case "CatalogInformation":
							if (node.HasChildNodes)
							{
								// Only the first child is scanned; with several Text nodes the
								// last one wins.
								foreach (XmlNode textNode in node.ChildNodes[0].ChildNodes)
								{
									if (textNode.Name == "Text")
									{
										_category = textNode.InnerText;
									}
								}
							}
							break;
						case "Application":
							foreach (XmlNode appNode in node.ChildNodes)
							{
								switch (appNode.Name)
								{
									case "Version":
										_version = appNode.InnerText;
										break;
									case "IconUrl":
										_marketUrl = appNode.InnerText;
										break;
									case "TotalSize":
										// TotalSize is a byte count; Convert.ToInt64 throws on
										// empty or non-numeric text, and the exception leaves this
										// method.
										_packageSize = ByteFormatter.ToString(Convert.ToInt64(appNode.InnerText)); // bytes 
										break;
									case "ClientType":
										// Xbox, WP
										_clientTypes = appNode.InnerText;
										break;
								}
							}
							break;
					}
				}
			}
			finally
			{
				if (stream != null)
					stream.Dispose();
			}
			
			return true;
		}

		/// <summary>
		/// Returns a memory stream for a file from xap
		/// </summary>
		/// <param name="fileName">Only filename (like sample.png), not the whole path</param>
		/// <returns>Memory stream for requested file, if it exists, null otherwise</returns>
		private Stream GetEntryMemoryStream(string fileName)
		{
            MemoryStream ms = null;

            // The copy of the package that CopyFilesToCache keeps in FilePath is opened as the archive.
            ZipStorer zip = ZipStorer.Open(Path.Combine(FilePath, "source.xap"), FileAccess.Read);
            List<ZipStorer.ZipFileEntry> dir = zip.ReadCentralDir();

            foreach (ZipStorer.ZipFileEntry entry in dir)
            {
                // Matches on file name only, case-sensitive, so entries in different folders
                // collide and the last match is returned; null when none match.
                if (Path.GetFileName(entry.FilenameInZip) == fileName)
                {
                    ms = new MemoryStream(2048);
                    zip.ExtractFile(entry, ms);
                    ms.Seek(0, SeekOrigin.Begin);
                }
            }
            zip.Close();

			return ms;
		}

		#region properties
		/// <summary>
		/// From WMAppManifest.xml attribute Author
		/// </summary>
		public string Author
		{
			get { return _author; }
			set
			{
				// Raises PropertyChanged only when the value actually changes (ordinal string
				// comparison).
				if (_author != value)
				{
					_author = value;
					OnPropertyChanged("Author");
				}
			}
		}

		/// <summary>
		/// From WMAppManifest.xml attribute Description
		/// </summary>
		public string Description
		{
			get { return _description; }
			set
			{
				if (_description != value)
				{
					_description = value;
					OnPropertyChanged("Description");
				}
			}
		}

		/// <summary>
		/// Folder where xap is stored in users desktop 
		/// [XapCache]\[ProductID]
		/// </summary>
		public string FilePath { get; private set; }

		/// <summary>
		/// From WMAppManifest.xml attribute Genre
		/// </summary>
		public string Genre
		{
			get { return _genre; }
			set
			{
				if (_genre != value)
				{
					_genre = value;
					OnPropertyChanged("Genre");
				}
			}
		}

		/// <summary>
		/// From WMAppManifest.xml attribute productID
		/// </summary>
		public Guid Guid { get; set; }

		/// <summary>
		/// From WMAppManifest.xml property IconPath, but special, like WPSimpleCalc_Original.4E61222B.Resources.SimpleCalc.resources.dll, 334
		/// </summary>
		public string Icon
		{
			get { return _iconPath; }
			set
			{
				if (_iconPath != value)
				{
					_iconPath = value;
					OnPropertyChanged("Icon");
				}
			}
		}

        public bool IsFromMarketPlace
        {
            get { return _isFromMarketPlace; }
            set
            {
                if (_isFromMarketPlace != value)
                {
                    _isFromMarketPlace = value;
                    OnPropertyChanged("IsFromMarketPlace");
                }
            }
        }

		/// <summary>
		/// From WMAppManifest.xml attribute title, special, based on icon
		/// </summary>
		public string Name
		{
			get { return _name; }
			set
			{
				if (_name != value)
				{
					_name = value;
					try
					{
						// "@MyApp.dll,-200" gives tk[0] = "MyApp.dll", resolved against FilePath,
						// and tk[1] = "-200", whose Substring(1) is string id 200.
						if (_name.StartsWith("@") && _name.Contains(".dll"))
						{ // extract the name from dll file
							// @MyApp/Assets/Resources/MyAppResources.dll,-200 where -200 is id of the string in stringtable 
							// load dll in ResLib and get the name, we are just going to read it and save it, it won't change (usually)
							string[] tk = _name.Substring(1).Split(",".ToCharArray());
							string file = Path.Combine(FilePath, tk[0]);
							// Throws for ids above 65535 or non-numeric text; the catch below
							// keeps the raw value in _name and still notifies it.
							ushort stringId = Convert.ToUInt16(tk[1].Substring(1));
							if (File.Exists(file))
							{
                                using (ResourceInfo info = new ResourceInfo())
                                {
                                    info.Load(file);
                                    foreach (StringResource resource in info[Kernel32.ResourceTypes.RT_STRING])
                                    {
                                        if (resource.Strings.ContainsKey(stringId))
                                        {
                                            // TryGetValue writes the resolved string straight into
                                            // _name.
                                            resource.Strings.TryGetValue(stringId, out _name);
                                            // The resolved name is notified below like any other.
                                            break;
                                        }
                                    }
                                }
							}
						}
						// Reached with the resolved name, or with the raw value when it is not a
						// resource reference or the id is not found.
						OnPropertyChanged("Name");
					}
					catch (Exception)
					{
						OnPropertyChanged("Name");
					}
				}
			}
		}

		/// <summary>
		/// From WMAppManifest.xml attribute Publisher
		/// </summary>
		public string Publisher
		{
			get { return _publisher; }
			set
			{
				if (_publisher != value)
				{
					_publisher = value;
					OnPropertyChanged("Publisher");
				}
			}
		}

		/// <summary>
		/// From WMAppManifest.xml attribute Version
		/// </summary>
		public string Version
		{
			get { return _version; }
			set
			{
				if (_version != value)
				{
					_version = value;
					OnPropertyChanged("Version");
				}
			}
		}
		#endregion

        /// <summary>
        /// From WMAppManifest.Marketplace.xml attribute http://schemas.microsoft.com/windowsphone/2009/deployment:IconUrl
        /// </summary>
        public string MarketUrl
        {
            get { return _marketUrl; }
            set
            {
                if (_marketUrl != value)
                {
                    _marketUrl = value;
                    OnPropertyChanged("MarketUrl");
                }
            }
        }

        public string PackageSize
        {
            get { return _packageSize; }
            set
            {
                if (_packageSize != value)
                {
                    _packageSize = value;
                    OnPropertyChanged("PackageSize");
                }
            }
        }

        public string ClientTypes
        {
            get { return _clientTypes; }
            set
            {
                if (_clientTypes != value)
                {
                    _clientTypes = value;
                    OnPropertyChanged("ClientTypes");
                }
            }
        }

		public RemoteApplication CurrentApplication
		{
			get { return _currentApp; }
			set
			{
				if (_currentApp != value)
				{
					_currentApp = value;
					OnPropertyChanged("CurrentApplication");
				}
			}
		}

		public string ImageSource
		{
			get { return _imageSource; }
			set
			{
				if (_imageSource != value)
				{
					_imageSource = value;
					OnPropertyChanged("ImageSource");
				}
			}
		}

		public string Category
		{
			get { return _category; }
			set
			{
				if (_category != value)
				{
					_category = value;
					OnPropertyChanged("Category");
				}
			}
		}

        public bool IsConnected
        {
            get { return _connected; }
            set { if (_connected != value) { _connected = value; OnPropertyChanged("IsConnected"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region backings
        /// <summary>
        /// Defaults to false and is set only by ReadManifest or the setter.
        /// </summary>
        private bool _isFromMarketPlace = false;
        private string _name;
        private string _author;
        private string _description;
        private string _genre;
        private string _publisher;
        private string _version;
        private string _iconPath;
        private string _category;
        private string _marketUrl;
        private string _packageSize;
        private string _imageSource;
        public string _clientTypes;
        private bool _connected = false;

        private RemoteApplication _currentApp;
        #endregion
    }
}
