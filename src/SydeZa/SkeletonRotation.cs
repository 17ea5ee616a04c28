using UnityEngine;

namespace SydeZa
{
	/// <summary>		
	/// <para>骨格モデルの構成要素。回転を扱うクラス		</para>
	/// </summary>
	public class SkeletonRotation : SkeletonNode
	{
		/// <summary>骨格モデルの構成要素。回転を扱うクラス			</summary>
		/// <param name="skel"></param>
		public SkeletonRotation(Skeleton skel) : base(skel)	{}

		private Float3 m_rot = Float3.Zero;
		/// <summary>
		/// Keeps the rotation, unlike the base node, which always returns zero.
		/// </summary>
		public override Float3 Rotation
		{
			set { m_rot = value; }
			get { return m_rot; }
		}
	}
}
