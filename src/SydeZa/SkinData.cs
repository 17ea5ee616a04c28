using UnityEngine;
namespace SydeZa
{
	/// <summary>
	/// Skin の情報
	/// </summary>
	public class SkinData {
		/// <summary>
		/// 影響を受けるノード
		/// </summary>
		public C3DNode                   node;
		/// <summary>
		/// ワールド空間内の位置行列 ( bind_shape_matrix )
		/// </summary>
		public Matrix4x4                   bindmatrix;
		/// <summary>
		/// 逆行列 ( inv_bind_matrix ) 
		/// </summary>
		public Matrix4x4                   offsetmatrix;
		/// <summary>
		/// Bone indices that go with the entries of weight at the same positions.
		/// </summary>
		public int[]                     index;
		/// <summary>
		/// ウエイト値。影響度を現す。
		/// </summary>
		public float[]                   weight;
	}
}
