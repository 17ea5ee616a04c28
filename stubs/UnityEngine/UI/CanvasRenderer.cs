// Stand-in for the Unity engine: what draws a UI element on its canvas (nothing is drawn).
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        CanvasRenderer()
        {
        }
    }
}
