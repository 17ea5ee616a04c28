/*
 * Collision node that groups child primitives behind a bounding sphere around a point attached to
 * a skeleton node. ResolveCollision passes a cloth node to the children only when collision_check
 * finds that node inside the sphere, beside a neighbour inside it, or passing into it during the
 * step. Reset and Update move the sphere with its node and then reset or update every child, so
 * one call on the root reaches the whole tree.
 */
using System.Collections.Generic;

namespace SydeZa
{
	public class ClothCollisionCluster : ClothCollisionPrimitive
	{
		private Float3 m_vecLocalPosition;
		private Float3 m_vecPosition;
		private Float3 m_vecPrevPosition;
	    private List<ClothCollisionPrimitive> m_ctCCP = new List<ClothCollisionPrimitive>();
		private SkeletonNode m_node;
		private float m_fRadius;
		/// <summary>
		/// Static and set only by skip_cluster_check, so while it is true every cluster skips its
		/// bounding test.
		/// </summary>
		private static bool m_bSkipClusterCheck;

		private ClothCollisionCluster(Float3 vecLocalPosition, SkeletonNode node, float fRadius)
		{
			m_vecLocalPosition = vecLocalPosition;
			m_node = node;
			m_fRadius = fRadius;
		}

        public List<ClothCollisionPrimitive> Collisions {
            get { return m_ctCCP; }
        }

        /// <summary>
        /// Flattens the tree depth first, each cluster before its children, into the caller's list.
        /// </summary>
        public override void CollectCollision(List<ClothCollisionPrimitive> listColi)
        {
            listColi.Add(this);
            foreach (var coll in m_ctCCP)
            {
                coll.CollectCollision(listColi);
            }
        }

		/// <summary>
		/// With bExternalCollision set, the new cluster is also registered with ExternalCollision.
		/// </summary>
		public static ClothCollisionCluster Create(SkeletonNode node, float fRadius, Float3 vecLocalPosition, bool bExternalCollision)
		{
			ClothCollisionCluster cluster = new ClothCollisionCluster(vecLocalPosition, node, fRadius);
			if(bExternalCollision){
				ExternalCollision.Get().AddCollision(cluster);
			}
			return cluster;
		}

		/// <summary>
		/// With no node, the sphere position is left as is; the children are reset either way.
		/// </summary>
		public override void Reset()
		{
			if (m_node != null)
			{
				m_vecPosition = Float3.Transform(m_vecLocalPosition,
			                                 m_node.GlobalMatrix);
				
				Float3.Transform(ref m_vecLocalPosition, ref m_node.GlobalMatrix, out m_vecPosition);
				
				m_vecPrevPosition = m_vecPosition;
			}
			
			for (int i = 0; i < m_ctCCP.Count; i++)
			{
				m_ctCCP[i].Reset();
			}
		}

		public override void Update()
		{
			if (m_node != null)
			{
				m_vecPrevPosition = m_vecPosition;

				Float3.Transform(ref m_vecLocalPosition, ref m_node.GlobalMatrix, out m_vecPosition);
			}
			
			for (int i = 0; i < m_ctCCP.Count; i++)
			{
				m_ctCCP[i].Update();
			}
		}

		 /// <summary>
		 /// Children are reached only through this gate, so a missed check means none of this
		 /// cluster's primitives act on the node.
		 /// </summary>
		 public override void ResolveCollision(ref ClothNode node, float fMass)
		{
			if (collision_check(ref node))
			{
				for (int i = 0; i < m_ctCCP.Count; i++)
				{
					m_ctCCP[i].ResolveCollision(ref node, fMass);
				}
			}
		}

		public void AddPrimitive(ClothCollisionPrimitive pCCP)
		{
			m_ctCCP.Add(pCCP);
		}

		private static void skip_cluster_check(bool bSkip)
		{
			m_bSkipClusterCheck = bSkip;
		}

		private ClothNode.NEIGHBOR_NODE[] s_checkList = new ClothNode.NEIGHBOR_NODE[] { ClothNode.NEIGHBOR_NODE.RIGHT, ClothNode.NEIGHBOR_NODE.LEFT };

		/// <summary>
		/// Returns true when there is no node, since the sphere then has no position to test
		/// against.
		/// </summary>
		bool collision_check(ref ClothNode node)
		{
			if (m_bSkipClusterCheck)
			{
				return true;
			}
			
			if (m_node == null)
			{
				return true;
			}

			Float3 dR = node.Position - m_vecPosition;
			float R = m_fRadius * m_fRadius;
			if (Float3.Dot(dR, dR) <= R)
			{
				return true;
			}

			if (static_collision_check(node))
			{
				return true;
			}
			// Checks only the RIGHT and LEFT neighbours held in s_checkList, so a neighbour inside
			// the sphere still lets the node through.
			for (int i = 0; i < 2; i++)
			{
				if (static_collision_check(node.Neighbor(s_checkList[i])))
				{
					return true;
				}
			}
			
			// Swept test of the node against the moving sphere: solves |dR2 + t*dR1|² = R for t,
			// and the node passes when entry falls within 0 to 1.
			Float3 dR1 = node.Displacement - (m_vecPosition - m_vecPrevPosition);
			//Vert.PrevPos - Origin.PrevPos
			Float3 dR2 = node.PrevPosition - m_vecPrevPosition;
			
			float A = Float3.Dot(dR1, dR1);
			float B = Float3.Dot(dR2, dR1);
			float C = Float3.Dot(dR2, dR2);
			
			float A1 = 2.0f * B;
			float C1 = C - R;
			
			float t2 = A1 * A1 - 4.0f * A * C1;
			if (t2 >= 0)
			{
				// Takes the smaller root, the moment of entry; a root outside 0 to 1 means entry
				// happened before or after this step.
				float t3 = (-A1 - FloatUtil.sqrtf(t2)) / (2.0f * A);
				if (0 <= t3 && t3 <= 1)
				{
					return true;
				}
			}
			return false;
		}

		private bool static_collision_check(ClothNode pNode)
		{
			if (pNode == null)
			{
				return false;
			}
			
			Float3 dR = pNode.Position - m_vecPosition;
			float fR = m_fRadius * m_fRadius;
			if (Float3.Dot(dR, dR) <= fR)
			{
				return true;
			}
			
			return false;
		}
	}
}
