/*
 * A scalar animation channel that evaluates its curve when the curve has keys and otherwise
 * returns the fixed StaticValue. Its quaternion query always returns identity.
 */
using System.Reflection.Emit;
using UnityEngine;

namespace SydeZa
{
    public class AnimNodeFCurve : AnimNode
    {
        public float		StaticValue;
        public LaFCurve     FCurve = new LaFCurve();

        override public float GetValue(float localFrame)
        {
            // LaFCurve.GetValue returns 0 for a keyless curve, so that case is routed to
            // StaticValue instead.
            if (FCurve.KeyCount > 0)
            {
				return FCurve.GetValue(localFrame);
			}
			else
			{
				return StaticValue;
			}
		}
		
		override public float GetValue(float localFrame, ref string tag)
        {
            if (FCurve.KeyCount > 0)
            {
				return FCurve.GetValue(localFrame, ref tag);
			}
			else
			{
				// With no keys, the tag argument keeps whatever value the caller passed in.
				return StaticValue;
			}
		}
	    
        override public Quat GetQuat(float localFrame)
        {
        	// ここ呼ばれないはず
            return Quat.Identity;
        }

        // 自分のタイプを返す
        override public EAnimType AnimationType
        {
            get
            {
                return EAnimType.FCurve;
            }
        }
        
        /// <summary>
        /// StaticValue is copied, so a clone of a keyless node returns the same value.
        /// </summary>
        override public AnimNode Clone()
        {       
            AnimNodeFCurve node = new AnimNodeFCurve();
            
            node.TargetName = this.TargetName;
            node.TargetAxis = this.TargetAxis;
            // LaFCurve.Clone clones every key, so edits to the copy's keys do not reach this node.
            node.FCurve = this.FCurve.Clone();
            node.StaticValue = this.StaticValue;
            
            return node;
        }
    }
}
