/*
 * An animation group extended with a frame range, a frame rate and an optional extension-data
 * slot, which ActionMixer reads as CharacterMotion.
 */
using System.Reflection.Emit;

namespace SydeZa
{
	public class LaMotion : AnimNodeGroup
	{
        public float Start;
        public float End;
        public float FrameRate;
        
        public ExtMotionData ExtData 
        {
        	get {return extData;}
        	set {extData = value;}
        }
        private ExtMotionData extData;
	}
}
