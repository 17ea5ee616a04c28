/*
 * A rotation channel holding quaternion keys. It evaluates them through QuatMotion.CalcQuat when
 * any exist and otherwise returns StaticValue. Both scalar getters return 0.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SydeZa
{
    public class AnimNodeQuat : AnimNode
    {
        public List<QuatMotion.QuatKey> QuatKeys = new List<QuatMotion.QuatKey>();
        /// <summary>
        /// Defaults to identity, so a keyless node that nobody sets yields no rotation.
        /// </summary>
        public Quat                     StaticValue = Quat.Identity;

        override public float GetValue(float localFrame)
        {
            return 0.0f;
		}
		
		override public float GetValue(float localFrame, ref string tag)
        {
            return 0.0f;
		}
	    
        override public Quat GetQuat(float localFrame)
        {
			if (QuatKeys.Count > 0)
			{
				return QuatMotion.CalcQuat(localFrame, QuatKeys);
			}
			else
			{
				return StaticValue;
			}
        }

        // 自分のタイプを返す
        override public EAnimType AnimationType
        {
            get
            {
                return EAnimType.Quat;
            }
        }

        /// <summary>
        /// The list is new but its keys are shared with the source; StaticValue is copied from the
        /// source.
        /// </summary>
        override public AnimNode Clone()
        {       
            AnimNodeQuat node = new AnimNodeQuat();
            
            node.TargetName = this.TargetName;
            node.TargetAxis = this.TargetAxis;
            node.QuatKeys.AddRange(this.QuatKeys);
            node.StaticValue = this.StaticValue;
            
            return node;
        }
    }
}
