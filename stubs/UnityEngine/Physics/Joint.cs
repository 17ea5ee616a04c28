// Stand-in for the Unity engine: the base of the joints; it holds the connection (nothing is simulated).
namespace UnityEngine
{
    public class Joint : Component
    {
        internal Joint()
        {
            autoConfigureConnectedAnchor = true;
        }

        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; }
    }
}
