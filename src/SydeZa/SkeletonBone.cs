/*
 * Node with a length whose tip lies BoneLength along its global Right axis; length 1.4 with an
 * unscaled Right axis puts the tip 1.4 units from the node.
 */
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// 骨格モデルの構成要素。Boneを扱うクラス。実際に骨っぽく描画する
	/// </summary>
	public class SkeletonBone : SkeletonOffset
	{
		/// <summary>
		/// SkeletonNode.Create overwrites this with SkeletonData.Length, which defaults to 1.
		/// </summary>
		public FloatObj BoneLength = new FloatObj(2.0f);	// 骨の長さ

		/// <summary>骨格モデルの構成要素。Boneを扱うクラス			</summary>
		/// <param name="skel"></param>
		public SkeletonBone(Skeleton skel) : base(skel) {}

		public override SkeletonBone IsSkeletonBone()
		{
			return this;
		}
		public override ENodeDispType NodeDispType
		{
			get { return ENodeDispType.Bone; }
		}

		public override Float3 GetBoneTip()
		{
			return GlobalMatrix.Translation + GlobalMatrix.Right * BoneLength.Value;	// 自分前方ベクトルで指定距離伸ばす
		}
		public override Matrix44 BoneTipMatrix
		{
			get
			{
				Matrix44 m = GlobalMatrix;
				m.Translation += GlobalMatrix.Right * BoneLength.Value;
				return m;
			}
		}
	}
}
