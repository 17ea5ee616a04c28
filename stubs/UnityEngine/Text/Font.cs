// Stand-in for the Unity engine: a font; every font is a dynamic one of size 16 (no glyphs are made).
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public bool dynamic
        {
            get { return true; }
        }

        public int fontSize
        {
            get { return 16; }
        }
    }
}
