// Stand-in for the Unity engine: assets read from a Resources folder (beside the program unless Root is set).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>The Resources folder; null means "Resources" beside the program.</summary>
        public static string Root { get; set; }

        static string Folder
        {
            get { return Root ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"); }
        }

        /// <summary>A Texture2D from a .png or .jpg, else a TextAsset, from the file whose name without extension matches.</summary>
        public static Object Load(string path)
        {
            if (path.Length == 0)
                return null;
            string dir = Path.Combine(Folder, Path.GetDirectoryName(path) ?? "");
            string name = Path.GetFileName(path);
            if (!Directory.Exists(dir))
                return null;
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, (a, b) => Depth(a).CompareTo(Depth(b)) != 0 ? Depth(a).CompareTo(Depth(b)) : string.CompareOrdinal(a, b));
            foreach (var f in files)
            {
                if (Path.GetFileNameWithoutExtension(f) != name)
                    continue;
                var bytes = File.ReadAllBytes(f);
                string ext = Path.GetExtension(f).ToLowerInvariant();
                Object asset;
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                {
                    var tex = new Texture2D(1, 1);
                    tex.LoadImage(bytes);
                    asset = tex;
                }
                else
                    asset = new TextAsset(bytes);
                asset.name = name;
                return asset;
            }
            return null;
        }

        static int Depth(string path)
        {
            return path.Split(Path.DirectorySeparatorChar).Length;
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path) as T;
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Find(type, true);
        }

        public static void UnloadUnusedAssets()
        {
            GC.Collect();
        }
    }
}
