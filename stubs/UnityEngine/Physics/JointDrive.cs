// Stand-in for the Unity engine: a joint drive's settings, and what a drive drives.
namespace UnityEngine
{
    public struct JointDrive
    {
        public JointDriveMode mode { get; set; }
        public float positionSpring { get; set; }
    }

    public enum JointDriveMode
    {
        PositionAndVelocity = 3,
    }
}
