/*
 * Node layering a LaTransformObj of edits on its local matrix, read back as LocalMatrixMul =
 * Transform.Matrix × LocalMatrix; the Move methods add deltas to that transform.
 */
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// <para>骨格モデルの構成要素。オフセットを扱うクラス	</para>
	/// <para>表示しない、移動回転スケール用に1つのMatrixを持つ</para>
	/// </summary>
	public class SkeletonOffset : SkeletonNode
	{
		/// <summary>骨格モデルの構成要素。オフセットを扱うクラス	</summary>
		/// <param name="skel"></param>
		public SkeletonOffset(Skeleton skel) : base(skel)
		{
		}

		public override SkeletonOffset IsSkeletonOffset()
		{
			return this;
		}

		public Matrix44 LocalMatrixMul
		{
			get { return Transform.Matrix * LocalMatrix; }
		}

		public void MoveScaling(Float3 move)		// スケール
		{
			// スケールは元から加算
			Transform.Scaling.Value += move;
		}

		public void MoveRotation(Float3 move)		// 回転
		{
			// 独立骨格の場合は回転は独立しているので加算
			Matrix44 mat = Transform.Matrix;
			// Rotates about the transform's current axes, then stores Euler angles;
			// MoveRotationAngle adds to the angles directly.
			mat = mat
				* Matrix44.CreateFromAxisAngle(mat.Right, move.X)
				* Matrix44.CreateFromAxisAngle(mat.Up, move.Y)
				* Matrix44.CreateFromAxisAngle(mat.Backward, move.Z);

			Transform.Rotation.Value = MatrixUtil.GetEulerAngle(mat);
		}

		public void MoveRotationAngle(Float3 move)		// 回転
		{
			// 独立骨格の場合は回転は独立しているので加算
			Transform.Rotation.Value += move;
		}

		public void MoveTranslation(Float3 move)		// 位置移動
		{
			Matrix44 mat = Matrix44.Identity;
			if (Parent != null)
			{
				mat = Parent.GlobalMatrix;
			}
			// Maps a world delta into the parent's frame, scale removed and as a direction only;
			// with identity matrices it is added unchanged.
			mat = mat * OwnerSkeleton.Matrix;
			MatrixUtil.RemoveScale(ref mat);
			mat = Matrix44.Invert(mat);

			Transform.Translation.Value += Float3.TransformNormal(move, mat);
		}

		public LaTransformObj Transform = new LaTransformObj();
	}
}
