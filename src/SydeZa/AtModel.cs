/*
 * Stores one skeleton-offset entry for action tests: an attached shell, how it connects to base or
 * current position, and per-entry visibility, vertex-connection and connection-length values.
 */
namespace SydeZa
{
//--------------------------------------------------------------------

/// <summary>
/// アクションテスト用ローカルボーンに関するデータクラス
/// </summary>
	public class AtModel : SkeletonOffset
	{
		public enum EConnectionType
		{
			BasePosition,
			CurrentPosition,
			BaseToCurrentPosition,
			CurrentToBasePosition
		}
		
		public AtModel( Skeleton skel ) : base( skel )
		{
		}
		
		public LaShell Shell;

		private AtModel.EConnectionType m_connectionType;
		
		public AtModel.EConnectionType ConnectionType
		{
			get { return m_connectionType; }
			set { m_connectionType = value; }
		}
		
		/// <summary>
		/// Defaults are visible, not connected to vertices, and a connection length of 0.1.
		/// </summary>
		public BoolObj Visibility = new BoolObj( true );
		public BoolObj IsConnectVertex = new BoolObj( false );
		public FloatObj ConnectLength = new FloatObj( 0.1f );
	}
}
