/*
 * Fetches an application's catalog details over HTTP and caches them on disk, in a folder named by
 * the application Guid under WP7Program.DIR_XAP_CACHE. SaveApplicationData downloads the detail
 * XML. LoadApplicationInfoFromString then writes it as app.xml, parses it and, for an Icon element
 * under the root, downloads the image to app.png through DownloadIconImage and ReadResponseBody.
 * Failures surface as a false return except in ClearCache.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace AlviRo.Phone.Tools
{
    public class MarketplaceAccess
    {
        private const string APP_DETAIL_URL = "http://catalog.zune.net/v4.0/zh-CN/apps/{0}?version=latest&clientType=WinMobile%207.1";
        /// <summary>
        /// Only placeholder {1}, the icon id, is used; string.Format ignores the extra Guid
        /// argument.
        /// </summary>
        private const string IMAGE_URL = "http://image.catalog.zune.net/v4.0/zh-CN/image/{1}?width=160&height=120";

        public void ClearCache(Guid appId)
        {
            // The recursive delete removes the folder with everything in it; a missing folder
            // throws.
            Directory.Delete(GetCachePath(appId),true);
        }

        public string GetCachePath(Guid appId)
        {
            return Path.Combine(WP7Program.DIR_XAP_CACHE, appId.ToString());
        }

        private bool LoadApplicationInfoFromString(string str, Guid appid, bool loadImage)
        {
            // save
            string cachedir = GetCachePath(appid);
            if (!Directory.Exists(cachedir))
            {
                Directory.CreateDirectory(cachedir);
            }
            // The raw text is saved before parsing, so even a response that fails to parse stays
            // cached.
            File.WriteAllText(Path.Combine(cachedir, "app.xml"), str);
            
            // parse
            XmlDocument xmldoc = null;
            // A parse error is swallowed but leaves an empty document whose DocumentElement is
            // null, so the next block throws and the method returns false.
            try
            {
                xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(str);
            }
            catch (Exception)
            {
            }

            try
            {

                XmlNamespaceManager xnm = new XmlNamespaceManager(xmldoc.NameTable);
                xnm.AddNamespace("Default", "http://schemas.zune.net/catalog/apps/2008/02");
                xnm.AddNamespace("r", "http://schemas.zune.net/reviews/2008/02"); 

                foreach (XmlNode node in xmldoc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Icon":
                            {
                                // Remove drops the first 9 characters, the length of "urn:uuid:",
                                // by position without checking them; text shorter than that
                                // throws, giving false.
                                string icourl = node.ChildNodes.Item(0).InnerText;
                                icourl = string.Format(IMAGE_URL,appid.ToString(),icourl.Remove(0,"urn:uuid:".Length));
                                // The download result is ignored, so a failed icon download still
                                // leads to true.
                                DownloadIconImage(icourl, Path.Combine(cachedir, "app.png"));
                            }
                            break;
                    }
                }
            }
            catch
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Reads a stream of unknown length into an exactly sized array. The 32 KB buffer doubles
        /// when it is full and a one-byte probe finds more data. For example, 40000 bytes fill
        /// 32768, the probe forces growth to 65536, and the rest is read and trimmed to 40000.
        /// Empty input gives an empty array.
        /// </summary>
        private static byte[] ReadResponseBody(Stream inputStream)
        {
            int bufferSize = 1024 * 32;
            byte[] body = new byte[bufferSize];

            int n;
            int offset = 0;

            while ((n = inputStream.Read(body, offset, body.Length - offset)) > 0)
            {
                offset += n;
                if (offset == body.Length)
                {
                    int b = inputStream.ReadByte();
                    if (b == -1)
                    {
                        return body;
                    }
                    var newBody = new byte[body.Length * 2];
                    Array.Copy(body, newBody, body.Length);
                    newBody[offset] = (byte)b;
                    body = newBody;
                    offset++;
                }
            }

            var shortBody = new byte[offset];
            Array.Copy(body, shortBody, offset);
            return shortBody;
        }

        public bool SaveApplicationData(Guid appId)
        {
            var request =
               (HttpWebRequest)WebRequest.Create(String.Format(APP_DETAIL_URL, appId.ToString()));
            request.Method = "GET";
            try
            {
                string str;
                // Any failure in the request, the read or the cache write inside
                // LoadApplicationInfoFromString becomes false.
                using (WebResponse res = request.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    str = reader.ReadToEnd();
                }

                return LoadApplicationInfoFromString(str, appId, true);
            }
            catch
            {
                return false;
            }
        }

        private bool DownloadIconImage(string imageUrl, string saveFilePath)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(imageUrl);
                request.Method = "GET";
                byte[] body;
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    body = ReadResponseBody(stream);
                }
                // A StreamWriter with append set to false creates or truncates the file; only its
                // underlying stream is used, and disposing the BinaryWriter closes it.
                using (var bw = new BinaryWriter(new StreamWriter(saveFilePath, false).BaseStream))
                {
                    bw.Write(body, 0, body.Length);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
