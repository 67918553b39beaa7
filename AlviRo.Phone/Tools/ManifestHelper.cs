/*
 * Loads an XML manifest and reads or edits attributes on the first App element found anywhere in
 * it and on nodes below App. Two lookup styles coexist: XPathNavigator moves match child local
 * names in the empty namespace, while GetNodeUnderApp matches qualified node names, and
 * GetAttributeUnderNode and the change, compare and delete methods build on it. In both styles, a
 * path segment that matches no child is skipped rather than failing. Some methods swallow every
 * exception, while others let it reach the caller.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace AlviRo.Phone.Tools
{
    public class ManifestHelper
    {
        public static XmlDocument GetDocumentFromPath(string path)
        {
            var doc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the file refers
            // to.
            doc.XmlResolver = null;
            doc.Load(path);

            return doc;
        }

        /// <summary>
        /// Adds the attribute on App wherever it stands; if App is missing or the attribute exists, the
        /// exception is swallowed and nothing changes.
        /// </summary>
        public static void CreateAttributeInApp(XmlDocument document, string attributeName, string value)
        {
            try
            {
                XPathNavigator navigator = document.CreateNavigator();
                XPathNavigator appnav = navigator.SelectSingleNode("//App");

                appnav.CreateAttribute(string.Empty, attributeName, string.Empty, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks nodePath segment by segment. A failed MoveToChild leaves the navigator in place,
        /// so with "Tasks/DefaultTask" and no Tasks element, the attribute lands on a DefaultTask
        /// directly under App, or on App itself.
        /// </summary>
        public static void CreateAttribueAnyWhereUnderApp(XmlDocument document, string nodePath, string attributeName, string value)
        {
            try
            {
                XPathNavigator navigator = document.CreateNavigator();
                XPathNavigator appnav = navigator.SelectSingleNode("//App");
                string[] paths = nodePath.Split('/');

                foreach (string t in paths)
                {
                    appnav.MoveToChild(t, string.Empty);
                }

                appnav.CreateAttribute(string.Empty, attributeName, string.Empty, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Throws if App is absent or the resolved node is not an element.
        /// </summary>
        public static void DeleteAttribueAnyWhereUnderApp(XmlDocument document, string nodePath, string attributeName)
        {
            XmlNode node = GetNodeUnderApp(document, nodePath);
            var element = (XmlElement)node;
            if (element.HasAttribute(attributeName))
            {
                element.RemoveAttribute(attributeName);
            }
        }

        /// <summary>
        /// Same walk as above with a fixed Tasks/DefaultTask path, but nothing is caught, so a
        /// missing App or a failed attribute creation throws to the caller.
        /// </summary>
        public static void CreateAttributeInTask(XmlDocument document, string attributeName, string value)
        {
            XPathNavigator navigator = document.CreateNavigator();
            XPathNavigator appnav = navigator.SelectSingleNode("//App");
            appnav.MoveToChild("Tasks", string.Empty);
            appnav.MoveToChild("DefaultTask", string.Empty);

            appnav.CreateAttribute(string.Empty, attributeName, string.Empty, value);

        }

        /// <summary>
        /// Unmatched segments are skipped rather than failing, so the result may be App itself or a
        /// shallower node; returns null if App is missing.
        /// </summary>
        public static XmlNode GetNodeUnderApp(XmlDocument document, string nodePath)
        {
            XmlNode node = document.SelectSingleNode("//App");
            string[] paths = nodePath.Split('/');

            // The outer loop advances one segment per pass whether or not a child matched,
            // comparing qualified names, so a prefixed element only matches a prefixed segment.
            for (int i = 0; node != null && i < paths.Length; i++)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == paths[i])
                    {
                        node = child;
                        break;
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// Returns null when App is missing or when the resolved node has no attribute of that
        /// qualified name.
        /// </summary>
        public static XmlAttribute GetAttributeUnderNode(XmlDocument document, string nodePath, string attributeName)
        {
            XmlNode node = GetNodeUnderApp(document, nodePath);
            XmlAttribute attri = null;
            if (node != null)
            {
                foreach (XmlAttribute attr in node.Attributes)
                {
                    if (attr.Name == attributeName)
                    {
                        attri = attr;
                        break;
                    }
                }
            }
            return attri;
        }

        /// <summary>
        /// Only updates an existing attribute; a missing one yields null, and the resulting
        /// exception is swallowed, so no attribute is created.
        /// </summary>
        public static void ChangeAttributeValue(XmlDocument document, string nodePath, string attributeName, string value)
        {
            try
            {
                XmlAttribute attribute = GetAttributeUnderNode(document, nodePath, attributeName);
                attribute.Value = value;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the other methods, the XPath is evaluated from the document root, not from App;
        /// if nothing matches, node stays null and the call throws.
        /// </summary>
        public static void ChangNodeValue(XmlDocument document, string nodeXPath, string value)
        {
            XPathNavigator navigator = document.CreateNavigator();
            XPathNavigator node = navigator.SelectSingleNode(nodeXPath);
            node.SetValue(value);
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive comparison; a missing attribute or a missing App gives
        /// false rather than an error.
        /// </summary>
        public static bool IsAttributeEqulValue(XmlDocument document, string nodePath, string attributeName, string value)
        {
            XmlAttribute attribute = GetAttributeUnderNode(document, nodePath, attributeName);
            var isEqul = false;
            if (attribute != null)
            {
                if (attribute.Value == value)
                {
                    isEqul = true;
                }
            }
            return isEqul;
        }
    }
}
