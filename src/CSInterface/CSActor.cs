/*
 * Wraps a ClipActor, exposing its mixer, skeleton and pause flag, and loads motion data into it. A
 * load clears the mixer's clips, reads the whole source into memory and lets a CmtBinFileImporter
 * fill the mixer from a memory copy. On success it places the skeleton root at the importer's
 * arrangement rotation and translation.
 */
using System.IO;
using SydeZa;

namespace CSInterface
{
    public class CSActor
    {
        private ClipActor _actor;

        public CSActor(ClipActor actor)
        {
            _actor = actor;
        }

        public ActionMixer Mixer { get { return _actor.Mixer; } }
        public LaTransformObj RootTransform { get { return _actor.Skeleton.RootTransform; } }
        public Vector3Obj OffsetTranslation { get { return _actor.Skeleton.OffsetTranslation; } }
        public Vector3Obj OffsetRotation { get { return _actor.Skeleton.OffsetRotation; } }
        public LaSkeleton3Sebo Skeleton { get { return _actor.Skeleton; } }
        public bool IsPause
        {
            get { return _actor.IsPause; }
            set { _actor.IsPause = value; }
        }


        public bool LoadMotion(string filename)
        {
            bool ret = false;
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            if(fs!=null)
            {
                ret = LoadMotion(fs);
                fs.Close();
            }
            return ret;
        }
        public bool LoadMotion(Stream s)
        {
            // Clearing happens before the import, so the clips are gone even when Load then
            // returns false.
            _actor.Mixer.Clips.Clear();

            // The buffer is sized from s.Length, so the stream must report a length; reading
            // starts at its current position.
            byte[] data = new byte[s.Length];
            s.Read(data, 0, (int)s.Length);

            CmtBinFileImporter imp = new CmtBinFileImporter();

			MemoryStream ms = new MemoryStream(data);

			bool b = imp.Load(ms, _actor.Mixer);
            ms.Close();
            if (b)
            {
                // Overrides motion's arrangement transform.
                _actor.Skeleton.RootTransform.Rotation.Value = imp.ArrangeRotation.Value;
                _actor.Skeleton.RootTransform.Translation.Value = imp.ArrangeTranslation.Value;
            }
            return b;
        }
    }
}
