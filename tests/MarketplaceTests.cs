/*
 * Tests MarketplaceAccess and XapFile against a local CatalogServer that serves files from a temp
 * folder. Each test instance gets new app and icon Guids, its own catalog folder and its own
 * cache. The default web proxy is pointed at the server, so the library's catalog URLs reach it
 * unchanged. Publish writes the details and, if asked, the icon that the server will answer with.
 */
using System;
using System.IO;
using System.Net;
using AlviRo.Phone.Tools;
using Xunit;
using ZuneCatalog;

namespace AlviRo.Tests
{
    public class MarketplaceTests
    {
        readonly Guid id = Guid.NewGuid();
        readonly Guid iconId = Guid.NewGuid();
        readonly string catalog = RegFileAssociationTests.TempDir();
        readonly MarketplaceAccess access = new MarketplaceAccess();

        public MarketplaceTests()
        {
            WP7Program.DIR_XAP_CACHE = RegFileAssociationTests.TempDir();
            // Port 0 takes a free port. DefaultWebProxy applies to every WebRequest of the
            // process, so all catalog requests go to this server from here on.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", new CatalogServer(0, catalog).Port);
        }

        void Publish(Guid app, string details, bool icon)
        {
            // The default details name iconId as the app's icon. Its png is published only when
            // icon is true; otherwise the server answers the icon request with 404.
            File.WriteAllText(Path.Combine(catalog, app + ".xml"), details ?? "<entry xmlns=\"http://schemas.zune.net/catalog/apps/2008/02\"><Icon><id>urn:uuid:" + iconId + "</id></Icon></entry>");
            if (icon)
                File.WriteAllBytes(Path.Combine(catalog, iconId + ".png"), new byte[] { 137, 80, 78, 71 });
        }

        [Fact]
        public void SaveApplicationDataFetchesDetailsAndIcon()
        {
            Publish(id, null, true);
            Assert.True(access.SaveApplicationData(id));
            string cached = access.GetCachePath(id);
            Assert.Contains(iconId.ToString(), File.ReadAllText(Path.Combine(cached, "app.xml")));
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(cached, "app.png")));

            // ClearCache is expected to remove the app's whole cache folder, not only the files in
            // it.
            access.ClearCache(id);
            Assert.False(Directory.Exists(cached));
        }

        [Fact]
        public void XapFileByGuidAsksTheCatalogWhenNotCached()
        {
            Publish(id, null, true);
            XapFile app = new XapFile(id);
            // Details that carry no title or description give the name Unknown and, as
            // description, the app's Guid as text.
            Assert.Equal("Unknown", app.Name);
            Assert.Equal(id.ToString(), app.Description);
            Assert.True(File.Exists(Path.Combine(access.GetCachePath(id), "app.png")));
        }

        [Fact]
        public void SaveApplicationDataErrorPaths()
        {
            // The catalog does not know the app.
            Assert.False(access.SaveApplicationData(id));

            // Details that are not XML are still written.
            Guid broken = Guid.NewGuid();
            Publish(broken, "not xml", false);
            Assert.False(access.SaveApplicationData(broken));
            Assert.Equal("not xml", File.ReadAllText(Path.Combine(access.GetCachePath(broken), "app.xml")));

            // An icon that fails to download does not fail the details.
            Publish(id, null, false);
            Assert.True(access.SaveApplicationData(id));
            // The details were saved, yet no app.png was written for the missing icon.
            Assert.False(File.Exists(Path.Combine(access.GetCachePath(id), "app.png")));
        }
    }
}
