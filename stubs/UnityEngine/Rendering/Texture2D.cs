// Stand-in for the Unity engine: a texture with real pixels (row 0 at the bottom), coded through System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        Color32[] pixels;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipmap flag is ignored and only one level is stored; Unity builds a mip chain when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color32[width * height];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear) : this(width, height, format, mipmap)
        {
        }

        static byte ToByte(float f)
        {
            return (byte)Math.Round(Math.Min(Math.Max(f, 0f), 1f) * 255f);
        }

        static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        static int Repeat(int v, int n)
        {
            v %= n;
            return v < 0 ? v + n : v;
        }

        Color GetPixel(int x, int y)
        {
            return ToColor(pixels[Repeat(y, height) * width + Repeat(x, width)]);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
                return;
            var c = ToColor32(color);
            if (format == TextureFormat.RGB24)
                c.a = 255;
            pixels[y * width + x] = c;
        }

        /// <summary>
        /// Coordinates outside 0..1 always wrap around, as in Repeat mode; the stub has no
        /// wrapMode, which Unity's sampling follows.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            var a = Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            var b = Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Lerp(a, b, ty);
        }

        static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Only level 0 is kept, whatever the level asked.</summary>
        public Color[] GetPixels(int miplevel)
        {
            var a = new Color[pixels.Length];
            for (int i = 0; i < a.Length; i++)
                a[i] = ToColor(pixels[i]);
            return a;
        }

        /// <summary>
        /// The level is ignored and level 0 is written; Unity writes the level asked.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = ToColor32(colors[i]);
                if (format == TextureFormat.RGB24)
                    c.a = 255;
                pixels[i] = c;
            }
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU here; the stub keeps them only in the array, where
        /// reads already see every write.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>The stand-in has no screen: the pixels read are opaque black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int px = destX + x, py = destY + y;
                    if (px >= 0 && py >= 0 && px < width && py < height)
                        pixels[py * width + px] = new Color32(0, 0, 0, 255);
                }
            }
        }

        /// <summary>Decodes PNG or JPG data; the texture takes the image's size.</summary>
        public bool LoadImage(byte[] data)
        {
            Bitmap bmp;
            int w, h;
            try
            {
                bmp = new Bitmap(new MemoryStream(data));
                w = bmp.Width;
                h = bmp.Height;
            }
            catch (ArgumentException)
            {
                return false;
            }
            using (bmp)
            {
                var raw = new byte[w * h * 4];
                var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, raw, y * w * 4, w * 4);
                bmp.UnlockBits(bits);
                width = w;
                height = h;
                format = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 ? TextureFormat.RGB24 : TextureFormat.ARGB32;
                pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int i = ((h - 1 - y) * w + x) * 4;
                        pixels[y * w + x] = new Color32(raw[i + 2], raw[i + 1], raw[i], raw[i + 3]);
                    }
                }
            }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            return Encode(ImageFormat.Png, null);
        }

        /// <summary>Quality 75, as the engine's default.</summary>
        public byte[] EncodeToJPG()
        {
            var p = new EncoderParameters(1);
            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);
            return Encode(ImageFormat.Jpeg, p);
        }

        byte[] Encode(ImageFormat imageFormat, EncoderParameters parameters)
        {
            var raw = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    raw[i] = c.b;
                    raw[i + 1] = c.g;
                    raw[i + 2] = c.r;
                    raw[i + 3] = c.a;
                }
            }
            using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(raw, y * width * 4, bits.Scan0 + y * bits.Stride, width * 4);
                bmp.UnlockBits(bits);
                var ms = new MemoryStream();
                if (parameters == null)
                    bmp.Save(ms, imageFormat);
                else
                {
                    ImageCodecInfo codec = null;
                    foreach (var c in ImageCodecInfo.GetImageEncoders())
                    {
                        if (c.FormatID == imageFormat.Guid)
                            codec = c;
                    }
                    bmp.Save(ms, codec, parameters);
                }
                return ms.ToArray();
            }
        }

        internal override Object CloneAsset()
        {
            var copy = new Texture2D(width, height, format, false);
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }
    }
}
