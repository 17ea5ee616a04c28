// Stand-in for the Unity engine: a joint's angle limit in degrees.
namespace UnityEngine
{
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
}
