/*
 * Holds one cloth as rows (woofs) of ClothNode built from ClothPartData, and steps it each frame.
 * init copies the spring parameters and may pick a skeleton node as the bounding-sphere center for
 * the shared external collisions. It then creates each woof's nodes bound to named skeleton nodes,
 * wires neighbor links from each node's Neighbor table, finalizes the connections and adds a floor
 * plane. Update moves the roots in woof 0, then for each later woof applies forces, integrates,
 * resolves self, floor, external and passed-in collisions, and finishes integration. Last, every
 * woof writes back to its skeleton nodes.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace SydeZa
{
	public class ClothSkeleton
	{
		private ClothWoof[] m_pWoof = null;
		private int	m_nNumOfWoof;

		//SDK付属のパラメータ制
		private float m_fSpryness;
		private float	m_fAirDamper;
		
		private float	m_fTwistSpring;
		private float	m_fTwistSlack;
		
		private ClothCollisionPrimitive		m_pFloorCollision = null;
		private SkeletonNode m_pBoundingSphereSkeletonNode;
		private float	m_fBoundingSphereRadius;

		/// <summary>
		/// Static, so the floor-collision switch applies to every instance at once.
		/// </summary>
		private static bool s_bIFC = true;

		/// <summary>
		/// Used as the Y component of gravity; the default points down along Y.
		/// </summary>
		private float m_gravity = -9.8f;
		
	    public ClothSkeleton()
		{
		}
		
		public ClothWoof[] Woofs { get { return m_pWoof; } }
		public float Spryness    { get { return m_fSpryness; } set { m_fSpryness = value; } }
		public float AirDamper   { get { return m_fAirDamper; } set { m_fAirDamper = value; } }
		public float TwistSpring { get { return m_fTwistSpring; } set { m_fTwistSpring = value; } }
		public float TwistSlack  { get { return m_fTwistSlack; } set  {	m_fTwistSlack = value; } }
		public float Gravity { get { return m_gravity; } set { m_gravity = value; } }

		/// <summary>
		/// Must run before the other members, because the woof array is created only here. The
		/// bounding-sphere node is set only if UseCollision names an existing node, with radius 0.
		/// Node parameters and links are set in a second pass, so every woof exists before a link
		/// points into a later one.
		/// </summary>
		public void init( ClothPartData data, Skeleton skel )
		{
			m_fSpryness = data.Spryness;
			m_fAirDamper = data.AirDamper;
	
			m_fTwistSpring = data.TwistSpring;
			m_fTwistSlack = data.TwistSlack;
	
			if ( !string.IsNullOrEmpty(data.UseCollision) )
			{
				int nNodeID = skel.GetNodeID(data.UseCollision);
				if ( nNodeID >= 0 )
				{
					m_pBoundingSphereSkeletonNode = skel.Nodes[nNodeID];
					m_fBoundingSphereRadius = 0.0f;
				}
			}
	
			m_nNumOfWoof = data.Woofs.Count;
			m_pWoof = new ClothWoof[m_nNumOfWoof];
			
			for ( int i=0; i<m_nNumOfWoof; i++ )
			{
				m_pWoof[i] = new ClothWoof();
				
				ClothWoofData cwd = data.Woofs[i];
				
				//generate node
				CreateNode( i, cwd.Nodes.Count );
				
				//top layer
				for ( int j=0; j<cwd.Nodes.Count; j++)
				{
				    // The FindNode result is stored as is, without a check.
				    SetSkeletonNode( i, j, skel.FindNode(cwd.Nodes[j].NodeName) );
				}
			}
			
			for ( int i=0; i<m_nNumOfWoof; i++ )
			{
				ClothWoof cw = m_pWoof[i];
				ClothWoofData cwd = data.Woofs[i];
				
				for (int j=0; j<cw.Nodes.Length; j++)
				{
					ClothNodeData nd = cwd.Nodes[j];
					cw.Nodes[j].StabilitySpring = nd.StabilitySpring;
					cw.Nodes[j].StabilitySlack = nd.StabilitySlack;
					cw.Nodes[j].BendSpring = nd.BendSpring;
					
					cw.Nodes[j].CollisionRadius = nd.CollisionRadius;
					cw.Nodes[j].CollisionReplusion = nd.CollisionReplusion;
					
					connect_node( i, j, nd.Neighbor );
				}
			}
			
			finalize_connect_node();

			// Floor plane on the first skeleton node with an up normal; the last two arguments are
			// passed through unchanged.
			m_pFloorCollision = ClothCollisionPlane.Create(skel.Nodes[0], Float3.Up, 0, 1500);
		}

		public void CreateNode( int nWoof, int nNumOfNode )
		{
			m_pWoof[nWoof].create_node( nNumOfNode );
		}

		/// <summary>
		/// rowCol holds four (row, col) neighbors in the order right, right-below, below,
		/// below-left, with row -1 meaning none, and must have at least four entries. When both
		/// right and below exist, the right neighbor also gets a LEFT_BELOW link to the below
		/// neighbor, which closes the cell's other diagonal.
		/// </summary>
		private void connect_node( int C_row, int C_col, RowCol[] rowCol )
		{
		    int N_row_r = rowCol[0].Row;
		    int N_col_r = rowCol[0].Col;
		    int N_row_rb = rowCol[1].Row;
		    int N_col_rb = rowCol[1].Col;
		    int N_row_b = rowCol[2].Row;
		    int N_col_b = rowCol[2].Col;
		    int N_row_bl = rowCol[3].Row;
		    int N_col_bl = rowCol[3].Col;
		    
			if (N_row_r != -1)
				connect_node( ClothNode.NEIGHBOR_NODE.RIGHT, C_row, C_col, N_row_r, N_col_r );
			if (N_row_rb!= -1)
				connect_node( ClothNode.NEIGHBOR_NODE.RIGHT_BELOW, C_row, C_col, N_row_rb,N_col_rb );
			if (N_row_b != -1)
			{
				connect_node( ClothNode.NEIGHBOR_NODE.BELOW, C_row, C_col, N_row_b, N_col_b );
				if(N_row_r != -1)
					connect_node( ClothNode.NEIGHBOR_NODE.LEFT_BELOW,N_row_r,N_col_r,N_row_b,N_col_b );
			}
			if (N_row_bl != -1)
				connect_node( ClothNode.NEIGHBOR_NODE.BELOW_L, C_row, C_col, N_row_bl, N_col_bl );
		}

		/// <summary>
		/// One-way link: only node1 records node2 as its neighbor in direction nDir.
		/// </summary>
		private void connect_node( ClothNode.NEIGHBOR_NODE nDir,int  nWoof1, int nNode1, int nWoof2, int nNode2 )
		{
			ClothNode node1 = m_pWoof[nWoof1].Nodes[nNode1];
			ClothNode node2 = m_pWoof[nWoof2].Nodes[nNode2];
			node1.SetNeighborNode( nDir, node2 );
		}

		/// <summary>
		/// Links a 2x2 cell given its corners: 11 top-left, 12 top-right, 21 bottom-left, 22
		/// bottom-right.
		/// </summary>
		private void connect_node( int nWoof11, int nNode11, int nWoof12, int nNode12,
			int nWoof21, int nNode21, int nWoof22, int nNode22 )
		{
			ClothNode node11 = m_pWoof[nWoof11].Nodes[nNode11];
			ClothNode node12 = m_pWoof[nWoof12].Nodes[nNode12];

			ClothNode node21 = m_pWoof[nWoof21].Nodes[nNode21];
			ClothNode node22 = m_pWoof[nWoof22].Nodes[nNode22];

			node11.SetNeighborNode(ClothNode.NEIGHBOR_NODE.RIGHT, node12);
			node11.SetNeighborNode(ClothNode.NEIGHBOR_NODE.RIGHT_BELOW, node22);
			node11.SetNeighborNode(ClothNode.NEIGHBOR_NODE.BELOW, node21);

			node12.SetNeighborNode( ClothNode.NEIGHBOR_NODE.LEFT_BELOW, node21 );
			node12.SetNeighborNode( ClothNode.NEIGHBOR_NODE.BELOW, node22 );

			node21.SetNeighborNode( ClothNode.NEIGHBOR_NODE.RIGHT, node22 );
		}
		/// <summary>
		/// Same wiring as the cell overload above, except that 12 links to 22 as BELOW_L instead of
		/// BELOW.
		/// </summary>
		private void connect_node_left( int nWoof11, int nNode11, int nWoof12, int nNode12,
			int nWoof21, int nNode21, int nWoof22, int nNode22 )
		{
			ClothNode node11 = m_pWoof[nWoof11].Nodes[nNode11];
			ClothNode node12 = m_pWoof[nWoof12].Nodes[nNode12];

			ClothNode node21 = m_pWoof[nWoof21].Nodes[nNode21];
			ClothNode node22 = m_pWoof[nWoof22].Nodes[nNode22];

			node11.SetNeighborNode(ClothNode.NEIGHBOR_NODE.RIGHT, node12);
			node11.SetNeighborNode(ClothNode.NEIGHBOR_NODE.RIGHT_BELOW, node22);
			node11.SetNeighborNode(ClothNode.NEIGHBOR_NODE.BELOW, node21);

			node12.SetNeighborNode( ClothNode.NEIGHBOR_NODE.LEFT_BELOW, node21 );
			node12.SetNeighborNode( ClothNode.NEIGHBOR_NODE.BELOW_L, node22 );

			node21.SetNeighborNode( ClothNode.NEIGHBOR_NODE.RIGHT, node22 );
		}

		/// <summary>
		/// Resets every node before each woof runs InitConnection on its nodes.
		/// </summary>
		private void finalize_connect_node()
		{
			Reset();
			for ( int i = 0; i < m_nNumOfWoof; i++ )
				m_pWoof[i].finalize_connect_node();
		}


		public void SetSkeletonNode( int nRow, int nCol, SkeletonNode node )
		{
			m_pWoof[nRow].set_skeleton_node( nCol, node );
		}

		public void Reset()
		{
			for ( int i = 0; i < m_nNumOfWoof; i++ )
			{
				m_pWoof[i].reset();
			}
		}

		/// <summary>
		/// fInvFrameStep is 60 divided by fFrameStep: with fFrameStep 60, fFrameStepX is 1 and
		/// fTimeStep is 1, and with 30 they are 2 and 0.5. Gravity is scaled by 0.1 and added to
		/// the external force. Woof 0 only runs root_move and is not simulated. Woofs step one
		/// after another, so woof j collides against earlier woofs that have already moved this
		/// step.
		/// </summary>
		public void Update( Float3 vecExternalForce, float fFrameStep, ClothCollisionPrimitive coliPrim )
		{
			Float3 vecGravity = Float3.Zero;
			vecGravity.Y = m_gravity;
			
			m_pWoof[0].root_move();
			
			float fInvMass = 0.1f;
			Float3 vecExternalAndGravity = vecExternalForce + vecGravity*0.1f;

			int i,j,k;
			float fInvFrameStep = 60.0f/fFrameStep;
			float fFrameStepX = fInvFrameStep * 1.0f;
			float fTimeStep = 1.0f / fFrameStepX;
			
			float fInvTimeMax = 10;
			
			ExternalCollision ec = null;
			if (m_pBoundingSphereSkeletonNode != null)
			{
				ec = ExternalCollision.Get();
				Float3 vecCenter = m_pBoundingSphereSkeletonNode.GlobalPosition;
				ec.Check( vecCenter, m_fBoundingSphereRadius );
			}
				// The floor plane is refreshed every call, even when s_bIFC is off.
				m_pFloorCollision.Update();
			
			// Runs exactly one pass.
			for ( i = 0; i < 1; i ++)
			{
				for (j = 1; j < m_nNumOfWoof; j++)
				{
					m_pWoof[j].ApplyStability();
					m_pWoof[j].ApplyForce( vecExternalAndGravity, m_fTwistSpring, m_fTwistSlack, fFrameStepX, 0.1f );
					m_pWoof[j].move_1( fTimeStep, fFrameStepX, fInvTimeMax, m_fAirDamper, m_fSpryness );
					
					m_pWoof[j].kizuna( fFrameStepX, m_fSpryness );
			
					m_pWoof[j].bidirectional_self_collision();
					for (k = 0; k<j; k++)
					{
						m_pWoof[j].self_collision( m_pWoof[k] );
					}
					
					if ( s_bIFC )
					{
						m_pWoof[j].resolve_collision( m_pFloorCollision, fInvMass );
					}
					
					if (ec != null)
					{
						int max = ec.CollisionsNum;
						for (k=0; k<max; k++)
						{
							// Only primitives flagged by the preceding Check around the bounding
							// sphere are resolved.
							if (ec.IsChecked(k))
							{
								m_pWoof[j].resolve_collision( ec.GetCollision(k), fInvMass );
							}
						}
					}
					m_pWoof[j].resolve_collision( coliPrim, fInvMass );
					
					m_pWoof[j].move_2( fTimeStep, fFrameStepX, fInvTimeMax );
				}
			}
		// Write-back runs after every woof has stepped and includes woof 0.
		for (i = 0; i < m_nNumOfWoof; i++)
		{
			m_pWoof[i].UpdateSkeleton();
		}
	}

	public void Freeze()
	{
		for (int i = 0; i < m_nNumOfWoof; i++)
		{
			m_pWoof[i].freeze();
		}
	}

	public void Unfreeze()
	{
		for (int i = 0; i < m_nNumOfWoof; i++)
		{
			m_pWoof[i].unfreeze();
		}
	}

	public void UpdateFreeze()
	{
		for (int i = 0; i < m_nNumOfWoof; i++)
		{
			m_pWoof[i].update_freeze();
		}
	}
	
	/// <summary>
	/// Sets the floor-collision switch for all instances.
	/// </summary>
	private static void enable_IFC( bool bEnable )
	{ 
		s_bIFC = bEnable; 
	}
	
	/// <summary>
	/// Sets the radius for one node; ClothWoof fixes its repulsion.
	/// </summary>
	private void set_self_collision( int nRow, int nCol, float fRadius )
	{
		m_pWoof[nRow].set_self_collision( nCol, fRadius );
	}
	}
}
