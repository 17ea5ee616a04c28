// Stand-in for the Unity engine: texture pixel formats (every one is kept as 8-bit RGBA here).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }
}
