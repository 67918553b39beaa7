/*
 * Extension methods on device file entries that read the extension and the part of the name after
 * the isolated-storage folder.
 */
using System.IO;
using Microsoft.SmartDevice.Connectivity;

namespace AlviRo.Phone.Tools
{
    public static class CoreConExtensions
    {
        private const string IsolatedStoreKeyword = @"IsolatedStore\";
        private static int IsolatedStoreIndexPadding;

        public static string GetExtension(this RemoteFileInfo fileInfo)
        {
            return Path.GetExtension(fileInfo.Name);
        }

        public static string GetRelativePath(this RemoteFileInfo fileInfo)
        {
            string path = fileInfo.Name;
            // The keyword is 14 characters long, so "...\IsolatedStore\dir\f.txt" yields
            // "dir\f.txt". Without the keyword, IndexOf gives -1 and the result starts at
            // character 13.
            return path.Substring(path.IndexOf(IsolatedStoreKeyword) + IsolatedStoreIndexPadding);
        }

        static CoreConExtensions()
        {
            IsolatedStoreIndexPadding = IsolatedStoreKeyword.Length;
        }
    }
}
