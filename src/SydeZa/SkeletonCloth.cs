/*
 * Bone node keeping bone length and tip behaviour but reporting display type Null.
 */
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// アバター状の体(以下chest)を持った布(からだベースの布オブジェクト)
	/// </summary>
	public class SkeletonCloth : SkeletonBone
	{
		public SkeletonCloth(Skeleton skel) : base(skel) { }

		public override ENodeDispType NodeDispType
		{
			get { return ENodeDispType.Null; }
		}
	}
}
