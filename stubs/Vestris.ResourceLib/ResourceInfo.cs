// Replacement for Vestris.ResourceLib, as far as XapFile.Name uses it: ResourceInfo loads the
// string tables (RT_STRING) from the resource section of a PE file, whose headers
// System.Reflection.Metadata's PEReader reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Text;

namespace Vestris.ResourceLib
{
    public static class Kernel32
    {
        public enum ResourceTypes
        {
            RT_STRING = 6
        }
    }

    /// <summary>
    /// One string table block: block n holds the ids (n-1)*16 to (n-1)*16+15.
    /// </summary>
    public class StringResource
    {
        public Dictionary<ushort, string> Strings { get; private set; }

        internal StringResource(int block, byte[] section, int offset)
        {
            Strings = new Dictionary<ushort, string>();
            for (int i = 0; i < 16; i++)
            {
                // Each string is a UTF-16 character count followed by that many characters; empty ones hold no id.
                int length = BitConverter.ToUInt16(section, offset);
                if (length > 0)
                {
                    Strings.Add((ushort)((block - 1) * 16 + i), Encoding.Unicode.GetString(section, offset + 2, length * 2));
                }
                offset += 2 + length * 2;
            }
        }
    }

    public class ResourceInfo : IDisposable
    {
        private readonly List<StringResource> strings = new List<StringResource>();

        /// <summary>
        /// Only string tables are loaded, so they are what every type gives.
        /// </summary>
        public List<StringResource> this[Kernel32.ResourceTypes type]
        {
            get { return strings; }
        }

        public void Load(string filename)
        {
            using (PEReader reader = new PEReader(File.OpenRead(filename)))
            {
                int rva = reader.PEHeaders.PEHeader.ResourceTableDirectory.RelativeVirtualAddress;
                byte[] section = reader.GetSectionData(rva).GetContent().ToArray();
                // The resource tree has three levels: type, name (the block number), language.
                foreach (KeyValuePair<int, int> type in Entries(section, 0))
                {
                    if (type.Key != (int)Kernel32.ResourceTypes.RT_STRING)
                        continue;
                    foreach (KeyValuePair<int, int> block in Entries(section, type.Value))
                    {
                        foreach (KeyValuePair<int, int> language in Entries(section, block.Value))
                        {
                            // A data entry starts with the RVA of the block's data.
                            strings.Add(new StringResource(block.Key, section, BitConverter.ToInt32(section, language.Value) - rva));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The entries of the resource directory at offset: each id with the offset of what it points at.
        /// </summary>
        private static IEnumerable<KeyValuePair<int, int>> Entries(byte[] section, int offset)
        {
            int count = BitConverter.ToUInt16(section, offset + 12) + BitConverter.ToUInt16(section, offset + 14);
            for (int i = 0; i < count; i++)
            {
                int entry = offset + 16 + i * 8;
                yield return new KeyValuePair<int, int>(BitConverter.ToInt32(section, entry), BitConverter.ToInt32(section, entry + 4) & 0x7FFFFFFF);
            }
        }

        public void Dispose()
        {
        }
    }
}
