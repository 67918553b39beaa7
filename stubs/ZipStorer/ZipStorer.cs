// Replacement for ZipStorer, the small zip reader that XapFile.GetEntryMemoryStream calls
// (Open, ReadCentralDir, ExtractFile, Close): each call is handed on to the framework's ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        public struct ZipFileEntry
        {
            public string FilenameInZip;
            internal ZipArchiveEntry Entry;
        }

        private ZipArchive archive;

        public static ZipStorer Open(string path, FileAccess access)
        {
            FileStream stream = new FileStream(path, FileMode.Open, access);
            return new ZipStorer { archive = new ZipArchive(stream, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update) };
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
            }
            return entries;
        }

        public bool ExtractFile(ZipFileEntry entry, Stream stream)
        {
            using (Stream data = entry.Entry.Open())
            {
                data.CopyTo(stream);
            }
            // This stub always returns true, where the real ZipStorer returns false for an entry
            // compressed by a method other than store or deflate.
            return true;
        }

        public void Close()
        {
            archive.Dispose();
        }
    }
}
