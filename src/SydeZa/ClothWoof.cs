/*
 * Holds one row of cloth nodes. Nearly every method applies one per-node operation to each node in
 * index order, so ClothSkeleton can drive a whole row with one call. The pairwise helpers add
 * collisions within the row and against another row.
 */
namespace SydeZa
{
	public class ClothWoof
	{
		private ClothNode[] m_pNodes = null;
		/// <summary>
		/// Set by create_node to the array length; loops use it as the bound, so they do nothing
		/// before create_node.
		/// </summary>
		private int	NumNodes;
		
	    public ClothWoof()
	    {}
	    
		public ClothNode[] Nodes { get { return m_pNodes; } }

		internal void create_node( int nNumOfNodes )
		{
			NumNodes = nNumOfNodes;
			m_pNodes = new ClothNode[nNumOfNodes];
			for (int i = 0; i < NumNodes; i++)
				m_pNodes[i] = new ClothNode();
		}

		internal void set_skeleton_node( int nNodeIndex, SkeletonNode node )
		{
			m_pNodes[nNodeIndex].SkeletonNode = node;
		}

		internal void finalize_connect_node()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].InitConnection();
		}

		internal void set_self_collision( int nNodeIndex, float fRadius )
		{
			m_pNodes[nNodeIndex].CollisionRadius = fRadius;
			// Repulsion is fixed at 6 whatever the radius.
			m_pNodes[nNodeIndex].CollisionReplusion = 6;
		}

		/// <summary>
		/// Sets the same spring and slack on every node of the row.
		/// </summary>
		internal void set_stability( float fSpring, float fSlack, float fLimit )
		{
			for ( int i = 0; i < NumNodes; i++ )
			{
				m_pNodes[i].StabilitySpring = fSpring;
				m_pNodes[i].StabilitySlack = fSlack;
			}
		}
		internal void reset()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].Reset();
		}

		internal void freeze()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].Freeze();
		}

		internal void unfreeze()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].Unfreeze();
		}

		internal void update_freeze()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].UpdateFreeze();
		}

		internal void root_move()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].RootMove();
		}

		public void ApplyForce( Float3 vecExternalForce, float fTwistSpring, float fTwistSlack, float fInvTime, float fMass )
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].ApplyForce( vecExternalForce, fTwistSpring, fTwistSlack, fInvTime, fMass );
		}

		public void ApplyStability()
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].ApplyStability();
		}

		internal void move_1( float fTimeStep, float fInvTime, float fInvMass, float fAirDamper, float fSpryness )
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].move_1( fTimeStep, fInvTime, fInvMass, fAirDamper, fSpryness );
		}

		internal void move_2( float fTimeStep, float fInvTime, float fInvMass )
		{
			for ( int i = 0; i < NumNodes; i++ )
				m_pNodes[i].move_2( fTimeStep, fInvTime, fInvMass );
		}

		internal void kizuna( float fInvTime, float fSpryness )
		{
			for ( int i = 0; i < NumNodes; i++ )
			{
				m_pNodes[i].Kizuna( fInvTime, fSpryness );
			}
		}

		/// <summary>
		/// A null primitive is skipped; nodes are passed by ref, so the primitive may replace the
		/// array element.
		/// </summary>
		internal void resolve_collision( ClothCollisionPrimitive pCCP, float fMass )
		{
			if ( pCCP != null )
			{
				for (int i = 0; i < NumNodes; i++)
					pCCP.ResolveCollision( ref m_pNodes[i], fMass );
			}
		}

		/// <summary>
		/// Visits each unordered pair once; e.g. 4 nodes give pairs
		/// (0,1),(0,2),(0,3),(1,2),(1,3),(2,3), six calls.
		/// </summary>
		internal void bidirectional_self_collision()
		{
			//安定化弾性を受けない場合でも当たり判定は取る、そちらの方が自然っぽい動きになる
			for (int i = 0; i < NumNodes; i++)
			{
				ClothNode iNode = m_pNodes[i];
				for (int j = i + 1; j < NumNodes; j++)
				{
					iNode.BidirectinalSelfCollision( ref m_pNodes[j]);
				}
			}
		}

		/// <summary>
		/// For each of this row's nodes, the other row runs its own nodes against it, giving
		/// NumNodes times the other row's node count calls.
		/// </summary>
		internal void self_collision( ClothWoof woof )
		{
			for ( int i = 0; i < NumNodes; i++ )
				woof.self_collision( m_pNodes[i] );
		}

		public void UpdateSkeleton()
		{
			for( int i=0; i<NumNodes; i++ )
				m_pNodes[i].UpdateSkeleton();
		}

		private ClothNode node( int nIndex )
		{
			return m_pNodes[nIndex];
		}
		
		private int num_of_nodes() 
		{ 
			return NumNodes; 
		}
		
		/// <summary>
		/// Each node of this row checks against the given node, which comes from another row.
		/// </summary>
		private void self_collision( ClothNode node )
		{
			//安定化弾性を受けない場合でも当たり判定は取る
			for (int i = 0; i < NumNodes; i++)
				m_pNodes[i].self_collision(node);
		}
	}
}
