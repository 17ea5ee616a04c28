// Stand-in for the Unity engine: how a submesh's indices are read.
namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Lines = 3,
    }
}
