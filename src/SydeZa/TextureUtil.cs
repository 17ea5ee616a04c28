/*
 * Resizes a texture by filling a new mipmapped texture of the same format, pixel by pixel, from
 * bilinear samples of the source. Each pixel takes either one sample or the average of a 4×4 grid
 * of samples.
 */
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// テクスチャ関連便利メソッド集.
    /// </summary>
    public class TextureUtil
    {

        /// <summary>
        /// テクスチャのスケール変更.
        /// http://answers.unity3d.com/questions/12703/how-to-increase-the-resolution-of-a-texture-without.html
        /// </summary>
        /// <param name="source">コピー元テクスチャ</param>
        /// <param name="targetWidth">変更先サイズ</param>
        /// <param name="targetHeight">変更先サイズ</param>
        /// <returns>変更後のテクスチャ</returns>
        public static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
        {
            Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);
            Color[] rpixels = result.GetPixels(0);
            // incX reduces to 1/targetWidth, so column x samples at u = x/targetWidth; with
            // targetWidth 4 that is 0, 0.25, 0.5 and 0.75. The row is the integer quotient
            // px/targetWidth, scaled the same way by incY.
            float incX = (((float)1) / source.width) * ((float)source.width / targetWidth);
            float incY = (((float)1) / source.height) * ((float)source.height / targetHeight);
            for (int px = 0; px < rpixels.Length; px++)
            {
                rpixels[px] = source.GetPixelBilinear(incX * ((float)px % targetWidth), incY * Mathf.Floor(px / targetWidth));
            }
            // SetPixels writes mip level 0 only; Apply uploads it and by default recalculates the
            // lower mip levels.
            result.SetPixels(rpixels, 0);
            result.Apply();
            return result;
        }

        public static Texture2D DownScaleTexture(Texture2D source, int targetWidth, int targetHeight)
        {
            Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);
            Color[] rpixels = result.GetPixels(0);
            float incX = (((float)1) / source.width) * ((float)source.width / targetWidth);
            float incY = (((float)1) / source.height) * ((float)source.height / targetHeight);
            // smpN 2 gives a 4×4 grid of smpM = 16 samples per pixel. Each sample is offset by (lx
            // − 2)/4 of a target texel, that is −0.5, −0.25, 0 and 0.25 texel in each direction.
            int smpN = 2;
            int smpM = (smpN * 2) * (smpN * 2);

            for (int px = 0; px < rpixels.Length; px++)
            {
                float u = incX * ((float)px % targetWidth);
                float v = incY * Mathf.Floor(px / targetWidth);

                Vector4 c = Vector4.zero;
                for (int lx = 0; lx < smpN * 2; lx++)
                {
                    for (int ly = 0; ly < smpN * 2; ly++)
                    {
                        Color col = source.GetPixelBilinear(u + incX * (lx - smpN) / (float)(smpN * 2), v + incY * (ly - smpN) / (float)(smpN * 2));
                        c.x += col.r;
                        c.y += col.g;
                        c.z += col.b;
                        c.w += col.a;
                    }
                }

                // The four channels are summed into a Vector4 and divided by 16 to give the mean
                // colour, which Unity converts back to Color on assignment.
                rpixels[px] = c / smpM;
            }
            result.SetPixels(rpixels, 0);
            result.Apply();
            return result;
        }
    }
}
