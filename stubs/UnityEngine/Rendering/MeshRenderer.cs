// Stand-in for the Unity engine: draws a MeshFilter's mesh (nothing is drawn).
namespace UnityEngine
{
    public sealed class MeshRenderer : Renderer
    {
    }
}
