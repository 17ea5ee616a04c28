namespace SydeZa
{
//--------------------------------------------------------------------

/// <summary>
/// ポリゴンの点のクラスタ
/// </summary>
/// <remarks>
/// ポリゴンの点の集合。
/// </remarks>
	public class PointCluster
	{
		/// <summary>
		/// ポイントクラスターの名称
		/// </summary>
		public string Name;
		
		/// <summary>
		/// ポイントクラスターが持つインデックスの集合
		/// </summary>
		public int[] Indices;
		
		/// <summary>
		/// ポイントクラスターが持つ揺れのデータ
		/// </summary>
		public VertexPuruPuru PuruPuru;
	}
	
	/// <summary>
	/// Face indices grouped under a name, with no sway data.
	/// </summary>
	public class PolygonCluster
	{
		public string Name;

		public int[] Indices;
	}
}
