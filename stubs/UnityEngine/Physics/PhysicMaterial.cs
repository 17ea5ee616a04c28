// Stand-in for the Unity engine: a collider's surface settings (held only).
namespace UnityEngine
{
    public sealed class PhysicMaterial : Object
    {
        public PhysicMaterial(string name)
        {
            this.name = name;
        }

        public float bounciness { get; set; }
        public float staticFriction { get; set; }
        public float dynamicFriction { get; set; }
    }
}
