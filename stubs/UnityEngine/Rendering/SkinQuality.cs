// Stand-in for the Unity engine: how many bones may move a vertex.
namespace UnityEngine
{
    public enum SkinQuality
    {
        Bone4 = 4,
    }
}
