/*
 * Pairs an AtModel with a PolygonMesh so the pair can act as a value key: two instances are equal
 * when both fields match, and the hash XORs the two field hashes, so both fields must be non-null
 * before hashing.
 */
namespace SydeZa
{
//----------------------------------------------------------------------------------------
/// <summary>
/// アクションテスト用接続対象情報クラス
/// </summary>
/// <remarks>
/// アクションテスト機能用の接続対象情報クラス。<br/>
/// </remarks>
	public class ConnectTargetInfo
	{
		public ConnectTargetInfo( AtModel atModel, PolygonMesh polyMesh )
		{
			AtModel = atModel;
			PolyMesh = polyMesh;
		}
		
		public AtModel AtModel;
		public PolygonMesh PolyMesh;

		public override bool Equals( object obj )
		{
			ConnectTargetInfo cti = obj as ConnectTargetInfo;
			if ( cti == null )
				return false;
			if ( AtModel != cti.AtModel )
				return false;
			if ( PolyMesh != cti.PolyMesh )
				return false;
			return true;
		}
		
		public override int GetHashCode()
		{
			return AtModel.GetHashCode() ^ PolyMesh.GetHashCode();
		}
	}	
}
