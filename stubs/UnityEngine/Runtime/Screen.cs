// Stand-in for the Unity engine: the window, sized by the start program.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static bool fullScreen { get; set; }
        /// <summary>Settable by the start program.</summary>
        public static float dpi { get; set; }
        public static ScreenOrientation orientation { get; set; }
        public static int sleepTimeout { get; set; }

        static Screen()
        {
            Reset();
        }

        internal static void Reset()
        {
            width = 1024;
            height = 768;
            fullScreen = false;
            dpi = 96f;
            orientation = ScreenOrientation.Unknown;
            sleepTimeout = SleepTimeout.SystemSetting;
        }

        /// <summary>The monitor's mode: 1920x1080.</summary>
        public static Resolution currentResolution
        {
            get { return new Resolution { width = 1920, height = 1080 }; }
        }

        /// <summary>
        /// Width and height change at once here; Unity applies the switch when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}
