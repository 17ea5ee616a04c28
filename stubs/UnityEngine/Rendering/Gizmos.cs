// Stand-in for the Unity engine: editor scene-view drawing (never shown in a player).
namespace UnityEngine
{
    public static class Gizmos
    {
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
