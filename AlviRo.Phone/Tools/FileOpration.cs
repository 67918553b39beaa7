/*
 * Splits backslash-separated paths into file name and extension by plain string splitting; forward
 * slashes are not treated as separators.
 */
using System;

namespace AlviRo.Phone.Tools
{
    public class FileOpration
    {
        public static string GetFileNameExtFromPath(string filePath)
        {
            string[] result = filePath.Split(new char[] {'\\'});

            return result[result.Length - 1];
        }

        /// <summary>
        /// Joins every dot-separated part but the last and drops the dots, so "a.b.xap" gives "ab"
        /// and a name with no dot gives an empty string.
        /// </summary>
        public static string GetFileNameFromPath(string filePath)
        {
            string[] result = GetFileNameExtFromPath(filePath).Split('.');
            string ret = "";

            for (int i = 0; i < result.Length - 1; i++)
            {
                ret += result[i];
            }

            return ret;
        }

        public static string GetFileExtFromPath(string filePath)
        {
            string[] result = GetFileNameExtFromPath(filePath).Split('.');

            return result[result.Length - 1];
        }

        /// <summary>
        /// The comparison is case-sensitive, so "APP.XAP" returns false.
        /// </summary>
        public static Boolean IsXapFile(string filePath)
        {
            if (GetFileExtFromPath(filePath) == "xap")
            {
                return true;
            }
            return false;
        }
    }
}
