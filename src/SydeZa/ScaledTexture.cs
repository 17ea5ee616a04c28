/*
 * Keeps one source texture and at most one resized copy of it. Make replaces that copy, and
 * ResultTexture stays null until Make has run.
 */
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// スケール変更済みテクスチャ
    /// </summary>
    public class ScaledTexture
    {
        UnityEngine.Texture2D orig;
        UnityEngine.Texture2D scaled;

        public ScaledTexture(UnityEngine.Texture2D t)
        {
            orig = t;
        }

        public UnityEngine.Texture2D ResultTexture
        {
            get { return scaled; }
        }

        public void Make(int w, int h)
        {
            // The previous copy is destroyed before it is replaced, so repeated calls do not keep
            // old textures alive.
            if (scaled != null)
                GameObject.DestroyImmediate(scaled);
            // The method is picked by width alone: a 256-wide source with w 512 upscales, and any
            // w up to the source width uses the averaging path.
            if (orig.width < w)
                scaled = TextureUtil.ScaleTexture(orig, w, h);
            else
                scaled = TextureUtil.DownScaleTexture(orig, w, h);
        }
    }
}
