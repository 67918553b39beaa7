/*
 * Renders a byte count as text in b, KB, MB or GB, choosing the unit by 1024-based thresholds and
 * dividing as float.
 */
using System;

namespace AlviRo.Phone.Tools
{
    public static class ByteFormatter
    {
        // constants with type long, to avoid (int/int)
        private const long KilobyteSize = 1024;
        private const long MegabyteSize = 1024 * 1024;
        private const long GigabyteSize = 1024 * 1024 * 1024;
        private const string ByteFormatString = "{0} b";
        private const string KilobyteFormatString = "{0:0} KB";
        private const string MegabyteFormatString = "{0:0.##} MB";
        private const string GigabyteFormatString = "{0:0.###.###} GB";

        /// <summary>
        /// Each branch covers the range below the next unit, so negative sizes fall into bytes. KB
        /// shows no decimals, so 1536 gives 1.5, printed as "2 KB"; 1572864 gives "1.5 MB".
        /// </summary>
        public static string ToString(long size)
        {
            if(size < KilobyteSize)
            {
                return String.Format(ByteFormatString, size);
            }
            if (size >= KilobyteSize && size < MegabyteSize)
            {
                return String.Format(KilobyteFormatString, size / (float)KilobyteSize);
            }
            if (size >= MegabyteSize && size < GigabyteSize)
            {
                return String.Format(MegabyteFormatString, size / (float)MegabyteSize);
            }
            return String.Format(GigabyteFormatString, size / (float)GigabyteSize);
        }
    }
}
