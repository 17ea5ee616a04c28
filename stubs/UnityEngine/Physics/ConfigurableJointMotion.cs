// Stand-in for the Unity engine: how a configurable joint lets an axis move.
namespace UnityEngine
{
    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
    }
}
