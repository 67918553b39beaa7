/*
 * Lists a zip archive's entries by reading headers from a file stream until none is returned, then
 * serves an entry's uncompressed content by name from that same stream, which must stay open.
 */
using System.Collections.Generic;
using System.IO;


namespace AlviRo.Phone.Tools
{
    public class ZipArchive
    {
        List<ZipArchiveFile> _Files;
        FileStream _Stream;

        public ZipArchive(FileStream stream)
        {
            _Files = new List<ZipArchiveFile>();
            _Stream = stream;
            ZipArchiveFile f;
            while ((f = ZipArchiveFile.ReadHeader(stream)) != null)
                _Files.Add(f);
        }

        public Stream GetFileStream(string filename)
        {
            // Names match ignoring case, and the first match wins; null means no entry matched.
            foreach (ZipArchiveFile f in _Files)
                if (string.Compare(f.Name, filename, true) == 0)
                    return f.GetUncompressedStream(_Stream);
            return null;
        }
    }
}
