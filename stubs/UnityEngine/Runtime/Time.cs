// Stand-in for the Unity engine: frame time, advanced by Engine.Frame by a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get { return Engine.FixedDeltaTime; } }
        internal static int frameCount;

        internal static void BeginFrame(float frameTime)
        {
            frameCount++;
            deltaTime = frameTime;
            time += frameTime;
        }

        internal static void Reset()
        {
            frameCount = 0;
            deltaTime = 0f;
            time = 0f;
        }
    }
}
