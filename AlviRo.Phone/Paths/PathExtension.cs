/*
 * Gets the final directory name of a path, for both directory paths and file paths.
 */
using System;
using System.IO;

namespace AlviRo.Phone.Paths
{
    internal static class PathExtension
    {
        public static string GetLeafDirectoryName(string path)
        {
            // An existing directory gets a trailing separator so GetDirectoryName keeps it:
            // "C:\a\b" becomes "C:\a\b\", which yields "b".
            if (Directory.Exists(path) && !path.EndsWith(DirectorySeparatorString))
                path = path + Path.DirectorySeparatorChar;
            return Path.GetFileName(Path.GetDirectoryName(path).TrimEnd(Path.DirectorySeparatorChar));
        }

        static readonly string DirectorySeparatorString;

        static PathExtension()
        {
            DirectorySeparatorString = Convert.ToString(Path.DirectorySeparatorChar);
        }
    }
}
