// Stand-in for the Unity engine: how the lines of a text block line up.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
