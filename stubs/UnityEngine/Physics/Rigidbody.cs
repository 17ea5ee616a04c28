// Stand-in for the Unity engine: a body's physics settings, held only (nothing moves it); its
// position and rotation are those of its transform.
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        Rigidbody()
        {
            mass = 1f;
            angularDrag = 0.05f;
            useGravity = true;
        }

        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; }
        public bool useGravity { get; set; }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }
}
