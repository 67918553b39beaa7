using System.IO;
using System.IO.Compression;
using System.Text;

namespace AlviRo.Phone.Tools
{
    /// <summary>
    /// One entry of a zip archive, as its local file header describes it.
    /// </summary>
    public class ZipArchiveFile
    {
        private const int LocalFileHeaderSignature = 0x04034b50;

        private int _Method;
        private int _CompressedSize;
        private long _DataOffset;

        public string Name { get; private set; }

        /// <summary>
        /// Reads the local file header at the stream's position and leaves the stream after the
        /// entry's data; returns null where the entries end, at the central directory or the end
        /// of the stream.
        /// </summary>
        public static ZipArchiveFile ReadHeader(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
            if (stream.Length - stream.Position < 30 || reader.ReadInt32() != LocalFileHeaderSignature)
                return null;

            ZipArchiveFile file = new ZipArchiveFile();
            reader.ReadInt32(); // version needed, flags
            file._Method = reader.ReadUInt16();
            reader.ReadInt64(); // time, date, crc
            file._CompressedSize = reader.ReadInt32();
            reader.ReadInt32(); // uncompressed size
            int nameLength = reader.ReadUInt16();
            int extraLength = reader.ReadUInt16();
            file.Name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            file._DataOffset = stream.Position + extraLength;
            stream.Position = file._DataOffset + file._CompressedSize;
            return file;
        }

        /// <summary>
        /// The entry's bytes, stored (method 0) or deflated (method 8).
        /// </summary>
        public Stream GetUncompressedStream(Stream stream)
        {
            stream.Position = _DataOffset;
            Stream data = new MemoryStream(new BinaryReader(stream, Encoding.UTF8, true).ReadBytes(_CompressedSize));
            return _Method == 8 ? new DeflateStream(data, CompressionMode.Decompress) : data;
        }
    }
}
