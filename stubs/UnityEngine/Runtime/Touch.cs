// Stand-in for the Unity engine: one finger on the screen, set up by the start program.
namespace UnityEngine
{
    public struct Touch
    {
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
    }
}
