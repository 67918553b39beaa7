/*
 * Moves an XPathNavigator toward a slash-separated path from wherever it stands. Both methods
 * first climb ancestors until the node name equals some segment. They then descend child by child
 * through the following segments until the name equals the last segment, leaving the navigator at
 * the deepest node reached. They only move the navigator and create no nodes.
 */
using System.Xml.XPath;

namespace AlviRo.Phone.XmlPaths
{
    internal class RegistrationHelper
    {
        public static void NavigateToPath(XPathNavigator nav, string path)
        {
            if (nav == null)
                return;

            string[] folders = path.Split('/');
            int index = folders.Length - 1;
            string lastNodeName = folders[folders.Length - 1];
            bool breakFlag = false;
            // Stops at the root if no ancestor matches any segment.
            while (!breakFlag)
            {
                // Segments are scanned from the end, so the deepest matching segment wins: with
                // "a/b/a" at an a node, index becomes 2 and no descent follows.
                for (int i = folders.Length - 1; i >= 0; i--)
                {
                    if (nav.Name == folders[i])
                    {
                        breakFlag = true;
                        index = i;
                        break;
                    }
                }
                if (!breakFlag && !nav.MoveToParent())
                    return;
            }

            // Stops at the deepest node reached when a child is missing or the segments run out.
            while (nav.Name != lastNodeName)
            {
                try
                {
                    if (nav.MoveToChild(folders[index + 1], string.Empty))
                        ++index;
                    else
                    {
                        // A segment containing "[@Path" is replaced by the literal "path" and the
                        // child lookup is retried once.
                        if (folders[index + 1].Contains("[@Path"))
                        {
                            folders[index + 1] = "path";
                        }
                        if (!nav.MoveToChild(folders[index + 1], string.Empty))
                            return;
                        ++index;
                    }
                }
                catch { return; }
            }
        }

        /// <summary>
        /// Like NavigateToPath, but when a child is missing it moves to the same-index segment of
        /// fallbackPath instead, which must have at least as many segments.
        /// </summary>
        public static void NavigateOrInsertPath(XPathNavigator nav, string path, string fallbackPath)
        {
            // A null navigator throws here, since the first Name access lies outside the try.
            string[] folders = path.Split('/');
            int index = folders.Length - 1;
            string lastNodeName = folders[folders.Length - 1];
            bool breakFlag = false;
            while (!breakFlag)
            {
                for (int i = folders.Length - 1; i >= 0; i--)
                {
                    if (nav.Name == folders[i])
                    {
                        breakFlag = true;
                        index = i;
                        break;
                    }
                }
                if (!breakFlag && !nav.MoveToParent())
                    return;
            }
            while (nav.Name != lastNodeName)
            {
                try
                {
                    if (nav.MoveToChild(folders[index + 1], string.Empty))
                        ++index;
                    else
                    {
                        string[] fallbackFolders = fallbackPath.Split('/');
                        // Only this step uses the fallback, and index still advances along path,
                        // so with "a/b/c" and fallback "a/x/c" the navigator goes from a to x to
                        // c.
                        if (!nav.MoveToChild(fallbackFolders[index + 1], string.Empty))
                            return;
                        ++index;
                    }
                }
                catch { return; }
            }
        }
    }
}
