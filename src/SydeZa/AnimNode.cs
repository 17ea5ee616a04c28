/*
 * Defines the abstract animation channel, which targets an accessor name and an axis and yields
 * either a scalar or a quaternion for a local frame. Also provides a helper that maps an axis
 * letter to EAnimAxis.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SydeZa
{
    internal static class AnimAxis
    {
        private static Dictionary<string, int> axisTable;

        /// <summary>
        /// Only the exact strings "X", "Y" and "Z" map to axes. Anything else, including lower case
        /// or null, falls to EAnimAxis.None.
        /// </summary>
        public static EAnimAxis Parse(string s)
        {
            EAnimAxis rc;
            switch (s)
            {
                case "X":
                    rc = EAnimAxis.X;
                    break;
                case "Y":
                    rc = EAnimAxis.Y;
                    break;
                case "Z":
                    rc = EAnimAxis.Z;
                    break;
                default:
                    rc = EAnimAxis.None;
                    break;
            }
            return rc;
        }

    }
    
    public abstract class AnimNode
	{
        public string		TargetName;		// アクセサ名
        public EAnimAxis	TargetAxis;		// 軸名

        abstract public float GetValue(float localFrame);			// アクセスして値を得る
        
        // tag を除いた value を返す
        abstract public float GetValue(float localFrame, ref string tag);
	    
        /// <summary>
        /// Scalar subclasses return identity here, and quaternion subclasses return 0 from both
        /// GetValue forms.
        /// </summary>
        abstract public Quat GetQuat(float localFrame);

        // 自分のタイプを返す
        abstract public EAnimType AnimationType
        {
            get;
        }
        
        abstract public AnimNode Clone();
    }
}
