/*
 * Plain data holder pairing a texture's name and raw bytes with its Texture2D and pixel counts.
 */
using UnityEngine;

namespace SydeZa
{
    public class CSCUTextureInfo
    {
        public string     name;
        public byte[]     bytes;
        public Texture2D  tex;
        public int        PixelCount;
        public int        TransparentCount;
        public int        TransparentZeroCount;

        /// <summary>
        /// Derived from TransparentCount alone, so a zero or negative count reads as false.
        /// </summary>
        public bool IsTransparentExist { get { return TransparentCount > 0; } }
    }
}
