/*
 * Plugins found through their extension and language attributes. One importer passes .cscu files
 * to the application and remembers the last filename. The assembly importer keeps parsed trees by
 * filename across imports and hands the whole set to the assembly mode. MotionMirror mirrors every
 * clip of every actor, and View switches the viewer mode. The remaining menu commands return true
 * without doing anything.
 */
using System;
using System.Collections.Generic;


using CSInterface;
using CSPlugin;

namespace CSBasicPlugin
{
    [CSExtension(".cscu")]
    [CSLanguage("CSCU Import")]
    internal class CSCUImportPlugin : CSImportPlugin
    {
        /// <summary>
        /// Static and shared by all instances. It is set before the import runs, so it holds the
        /// last filename even if that import failed.
        /// </summary>
        public static String importedFilename = null;
        public CSCUImportPlugin()
        {
        }

        public bool Import(string filename)
        {
            importedFilename = filename;
            return CSApplication.ImportCSCU(filename);
        }
    }

    [CSLanguage("CSCU Assembly")]
    [CSExtension(".cscu")]
    public class CSCUAssemblyPlugin : CSImportPlugin
    {
        /// <summary>
        /// Kept for the lifetime of the plugin and keyed by filename. Importing the same file again
        /// replaces its tree, while a failed read leaves any earlier entry in place.
        /// </summary>
        Dictionary<String,SydeZa.XmlTreeBinary> dicLoaded = new Dictionary<string,SydeZa.XmlTreeBinary>();

	    public CSCUAssemblyPlugin()
	    {
	    }

        public bool Import(string filename)
        {
            SydeZa.XmlTreeBinary tree = new SydeZa.XmlTreeBinary();

            bool process;
            if (tree.ReadBin(filename, "cscu0100", out process))
            {
                dicLoaded[filename] = tree;
            }

            // The mode switch and the dictionary hand-off happen even when the read failed, and
            // Import always reports true.
            CSCSCUAssemblyMode mode = CSApplication.SetCurrentMode(typeof(CSCSCUAssemblyMode).Name) as CSCSCUAssemblyMode;
            mode.SetCSCUDictionary(dicLoaded);
            return true;
        }
    }

    [CSLanguage("MotionEdit")]
    public class MotionEditPlugin: CSMenuCommandPlugin
    {
	    public MotionEditPlugin()
	    {
	    }

        public bool Execute()
        {
            return true;
        }
    }
    [CSLanguage("MotionEdit/MotionMirror")]
    public class MotionMirrorPlugin : CSMenuCommandPlugin
    {
        public MotionMirrorPlugin()
	    {
	    }
        /// <summary>
        /// Mirrors each clip, then the transition offsets and the offset-track curves, by negating
        /// the X translation and the Y rotation.
        /// </summary>
        public bool Execute()
        {
            SydeZa.MotionMirror mirror = new SydeZa.MotionMirror();
            try
            {


            List<CSActor> actors = CSApplication.GetActors();
            foreach (CSActor actor in actors)
            {
                foreach (SydeZa.MotionClip clip in actor.Mixer.Clips)
                {
                    mirror.Apply(clip.Motion);
                    mirror.ApplyFingerBB(clip.Motion);

                    SydeZa.CharacterTransition transition = clip.Transition as SydeZa.CharacterTransition;
                    if (transition != null)
                    {
                        SydeZa.Vector3Obj tVec = transition.AddOffsetTransform.Translation;
                        tVec.X = -tVec.X;
                        SydeZa.Vector3Obj rVec = transition.AddOffsetTransform.Rotation;
                        rVec.Y = -rVec.Y;
                    }

                    SydeZa.AnimNodeFCurve animCurve_tX = clip.Motion.FindAnimNode(actor.OffsetTranslation.Name, SydeZa.EAnimAxis.X) as SydeZa.AnimNodeFCurve;
                    if (animCurve_tX != null)
                    {
                        // Called with -1 and 0, the same negation that is applied to the
                        // transition's X translation.
                        animCurve_tX.FCurve.ScaleOffset(-1, 0);
                    }

                    SydeZa.AnimNodeFCurve animCurve_rY = clip.Motion.FindAnimNode(actor.OffsetRotation.Name, SydeZa.EAnimAxis.Y) as SydeZa.AnimNodeFCurve;
                    if (animCurve_rY != null)
                    {
                        animCurve_rY.FCurve.ScaleOffset(-1, 0);
                    }
                }
                // Called once per actor, after all of its clips have been changed.
                actor.Mixer.UpdateClipOffset();

                // アクターのルートの初期回転・移動も合わせて左右反転させる。
                actor.RootTransform.Translation.X = -actor.RootTransform.Translation.X;
                actor.RootTransform.Rotation.Y = -actor.RootTransform.Rotation.Y;
            }
            }
            catch(Exception e)
            {
                CSApplication.Log("EXCEPTION " + e.Message);
            }

	        // すべてのクリップと、FKキャラのモーションを左右反転させる。
            return true;
        }
    }

    [CSLanguage("MotionEdit/Ragdoll")]
    public class RagdollPlugin : CSMenuCommandPlugin
    {
        public bool Execute()
        {
            return true;
        }
    }

    [CSLanguage("MotionEdit/MotionPath")]
    public class MotionPathPlugin : CSMenuCommandPlugin
    {
	    public MotionPathPlugin()
	    {
	    }
	    public bool Execute()
        {
            return true;
        }
    }
    [CSLanguage("MotionEdit/Constraint")]
    public class MotionConstraintPlugin : CSMenuCommandPlugin
    {
	    public MotionConstraintPlugin()
	    {
	    }
	    public bool Execute()
        {
            return true;
        }
    }
    [CSLanguage("MotionEdit/Offset")]
    public class MotionOffsetPlugin : CSMenuCommandPlugin
    {
	    public MotionOffsetPlugin()
	    {
	    }
        public bool Execute()
        {
            return true;
        }
    }

    [CSLanguage("View")]
    public class ViewMenu : CSMenuCommandPlugin
    {
	    public ViewMenu()
	    {
	    }
        public bool Execute()
        {
            // Switches the application to view mode by the mode type's name.
            CSApplication.CurrentMode = typeof(CSViewMode).Name;
            return true;
        }
    }
    [CSLanguage("View/Tracking")]
    public class ViewTrackingMenu : CSMenuCommandPlugin
    {
	    public ViewTrackingMenu()
	    {
	    }
        public bool Execute()
        {
            return true;
        }
    }
    [CSLanguage("View/Dolly")]
    public class ViewDollyMenu : CSMenuCommandPlugin
    {
	    public ViewDollyMenu()
	    {
	    }
        public bool Execute()
        {
            return true;
        }
    }
    [CSLanguage("View/Orbit")]
    public class ViewOrbitMenu : CSMenuCommandPlugin
    {
	    public ViewOrbitMenu()
	    {
	    }
        public bool Execute()
        {
            return true;
        }
    }
}
