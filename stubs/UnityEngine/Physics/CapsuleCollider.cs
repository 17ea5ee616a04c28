// Stand-in for the Unity engine: a capsule collider; it holds its settings (rays pass through it).
namespace UnityEngine
{
    public sealed class CapsuleCollider : Collider
    {
        CapsuleCollider()
        {
            radius = 0.5f;
            height = 2f;
        }

        public float radius { get; set; }
        public float height { get; set; }
    }
}
