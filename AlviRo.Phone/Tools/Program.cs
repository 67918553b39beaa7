/*
 * Sets up a per-user working folder under local application data with a CACHE subfolder, and maps
 * device-side isolated storage file names onto paths in that cache. The static constructor leaves
 * both path fields empty and creates the shared datastore manager. CreateEnv must run before the
 * path helpers, since they build on DIR_XAP_CACHE.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Security;

using System.Windows.Forms;
using Microsoft.SmartDevice.Connectivity;
using System.Security.Cryptography;
using System.IO.Compression;

namespace AlviRo.Phone.Tools
{
    public class WP7Program
    {
        #region public variables

        static WP7Program()
        {
            APPLICATION_STARTPATH = "";
            DIR_XAP_CACHE = "";
            // The manager is created with the invariant culture's LCID.
            manager = new DatastoreManager(CultureInfo.InvariantCulture.LCID);
        }

        public delegate void ApplicationSelectedDelegate(XapFile app);

        public static String APPLICATION_STARTPATH;
        public static String DIR_XAP_CACHE;

        #endregion

        #region public methods

        /// <summary>
        /// Removes the "Publisher/{Guid}/LocalState" prefix by its length alone, without checking
        /// that the name really starts with it, then trims backslashes. With a 36-character Guid,
        /// the first 57 characters are dropped. A shorter name makes Remove throw.
        /// </summary>
        public static string CalculateIsoStorePartialFolder(XapFile _app, RemoteFileInfo _info)
        {
            String BasePath = "Publisher/" + _app.Guid + @"/LocalState";
            return _info.Name.Remove(0, BasePath.Length).Trim(@"\".ToCharArray());
        }

        /// <summary>
        /// Drops the remote "/{Guid}/LocalState" prefix by length, trims slashes from the
        /// remainder, and places it under the cache's own {Guid}/LocalState folder.
        /// </summary>
        public static string CalculateLocalPathForFile(Device _device, XapFile _app, RemoteFileInfo _info)
        {
            String BasePath = Path.Combine(DIR_XAP_CACHE, _app.Guid + @"/LocalState");

            String remoteBasePath = "/" + _app.Guid + @"/LocalState";
            return Path.Combine(BasePath, _info.Name.Remove(0, remoteBasePath.Length).Trim("/".ToCharArray()));
        }

        /// <summary>
        /// Copies recursively, overwriting files that already exist and creating target folders as
        /// needed.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        public static void CreateEnv()
        {
            String programDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            String resourcesDir = Path.Combine(programDir, "Resources");
            APPLICATION_STARTPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WP7XapEmu");
            if (APPLICATION_STARTPATH == "")
                APPLICATION_STARTPATH = programDir;
            DIR_XAP_CACHE = Path.Combine(APPLICATION_STARTPATH, "CACHE");

            if (Directory.Exists(resourcesDir) == true)
            {
                CopyAll(new DirectoryInfo(resourcesDir), new DirectoryInfo(DIR_XAP_CACHE));
                try
                {
                    // Removing Resources after the copy keeps it from being copied again on the
                    // next start. A failed delete is ignored, so the copy repeats and overwrites
                    // the cache files.
                    Directory.Delete(resourcesDir, true);
                }
                catch
                {
                }
            }

            if (Directory.Exists(DIR_XAP_CACHE) == false)
            {
                Directory.CreateDirectory(DIR_XAP_CACHE);
            }
        }

        #endregion

        #region public variables

        public static DatastoreManager manager;

        public delegate void oDelegate(object value);
        public delegate void ooDelegate(object o, object value);

        #endregion
    }
}
