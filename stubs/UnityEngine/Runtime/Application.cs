// Stand-in for the Unity engine: the running program; platform and folders are settings of the stand-in.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string m_TemporaryCachePath;

        /// <summary>Set by the start program; a Linux player unless it says otherwise.</summary>
        public static RuntimePlatform platform { get; set; }

        static Application()
        {
            Reset();
        }

        internal static void Reset()
        {
            platform = RuntimePlatform.LinuxPlayer;
            m_TemporaryCachePath = null;
        }

        static string Folder(string path, string name)
        {
            if (path == null)
                path = Path.Combine(Path.Combine(Path.GetTempPath(), "unity-stand-in"), name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string dataPath
        {
            get { return Folder(null, "Data"); }
        }

        public static string temporaryCachePath
        {
            get { return Folder(m_TemporaryCachePath, "Cache"); }
            set { m_TemporaryCachePath = value; }
        }

        /// <summary>
        /// The index is ignored, unlike Unity, which loads the level it names.
        /// </summary>
        public static void LoadLevel(int index)
        {
            Engine.RequestLevelLoad();
        }

        public static void Quit()
        {
            Engine.QuitRequested = true;
        }

        /// <summary>
        /// Only logs the URL; Unity opens it.
        /// </summary>
        public static void OpenURL(string url)
        {
            Engine.Log.WriteLine("OpenURL: " + url);
        }

        public static bool HasProLicense()
        {
            return false;
        }
    }
}
