// Stand-in for the Unity engine: log lines go to Engine.Log.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Engine.Log.WriteLine(message == null ? "Null" : message.ToString());
        }

        internal static void LogError(object message)
        {
            Engine.Log.WriteLine("Error: " + (message == null ? "Null" : message.ToString()));
        }
    }
}
