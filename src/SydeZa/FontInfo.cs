using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// One caption queued for outlining: its text and style, and the texture made from it.
    /// </summary>
    public class FontInfo
    {
        public string text;
        public int size;
        public float lineSpacing;
        public int outline;
        public Color textColor;
        public Color outlineColor;
        public Rect rectFont;
        public Font font;
        public MotionClip clip;
        public Texture tex;
    }
}
