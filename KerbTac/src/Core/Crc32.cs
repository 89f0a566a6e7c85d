/*
 * Computes ZIP-style CRC-32 checksums from a 256-entry lookup table built once when the type is
 * initialised. Compute applies the initial and final inversion. Update carries a raw running
 * value, so callers can feed data in pieces and invert at the end themselves.
 */
namespace KerbTac.Core
{
    /// <summary>IEEE CRC-32 as used by ZIP.</summary>
    public static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        public static uint Compute(byte[] data, int offset, int count)
        {
            return Update(0xFFFFFFFFu, data, offset, count) ^ 0xFFFFFFFFu;
        }

        internal static uint Update(uint crc, byte[] data, int offset, int count)
        {
            // Each step handles one byte: the low byte of the running value XOR the input byte
            // selects the table entry.
            for (var i = offset; i < offset + count; i++)
            {
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        public static uint Compute(byte[] data)
        {
            return Compute(data, 0, data.Length);
        }
    }
}
