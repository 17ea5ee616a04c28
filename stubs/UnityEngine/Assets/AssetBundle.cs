// Stand-in for the Unity engine: AssetBundle, a plain holder. Its main asset is the bundle's bytes
// read as an AudioClip where they are one (WAV or Ogg), otherwise null. Unload holds nothing to
// release.
namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Object main;

        internal AssetBundle(Object mainAsset)
        {
            main = mainAsset;
        }

        public Object mainAsset
        {
            get { return main; }
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }
}
