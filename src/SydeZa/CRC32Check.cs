/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320) of a byte range. The constructor
 * builds a 256-entry lookup table once, so each input byte then costs a single table lookup.
 */
using System;


namespace SydeZa
{
    class CRC32Check
    {
        uint[] crc_table = new uint[256];

        public CRC32Check()
        {
            for (uint i = 0; i < 256; i++) {
                uint c = i;

                for (int j = 0; j < 8; j++) {
                    c = ((c & 1) != 0) ? (0xedb88320 ^ (c >> 1)) : (c >> 1);
                }
            
                crc_table[i] = c;
            }
        }
        public uint crc32(Byte[] buf)
        {
            return crc32(buf, 0, buf.Length);
        }

        public uint crc32(Byte[] buf, int offset, int len)
        {
            uint c = 0xffffffff;
        
            for (int i=0; i < len; ++i) {
                int index = offset + i;
                c = crc_table[(c ^ buf[index]) & 0xff] ^ (c >> 8);
            }

            // An empty range (len 0) returns 0, because the all-ones start value is inverted
            // straight back.
            return c ^ 0xffffffff;
        }
    }
}
