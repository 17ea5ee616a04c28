/*
 * Infinite plane collider fixed to a skeleton node, which pushes nodes on its negative side back
 * along the normal. Update rebuilds the world-space plane from the node's matrix, and
 * ResolveCollision needs it to have run first.
 */
using UnityEngine;

namespace SydeZa
{
	class ClothCollisionPlane : ClothCollisionPrimitive
	{
		private PlaneF m_vecPlane;
		private PlaneF m_vecGlobalPlane;
		private SkeletonNode          m_node;
		private float            m_fReplusion;
		
		private ClothCollisionPlane(
			SkeletonNode node,
			Float3 vecNormal,
			float fDistance,
			float fReplusion)
		{
			// Stored with D = -fDistance, so normal * -D is a point on the plane at fDistance
			// along the normal.
			m_vecPlane = new PlaneF(vecNormal, -fDistance);
			m_node = node;
			m_fReplusion = fReplusion;
		}
		public static ClothCollisionPlane Create(SkeletonNode node, Float3 vecNormal, float fDistance)
		{
			return new ClothCollisionPlane(node, vecNormal, fDistance, 2000.0f);
		}
		public static ClothCollisionPlane Create(SkeletonNode node, Float3 vecNormal, float fDistance, float fReplusion)
		{
			return new ClothCollisionPlane(node, vecNormal, fDistance, fReplusion);
		}

		public override void Update()
		{
			Float3 normal = m_vecPlane.Normal;
			// A point on the local plane is transformed together with the normal, and D is then
			// recomputed from them in world space.
			Float3 point = normal * -m_vecPlane.D;

			Float3.TransformNormal(ref normal, ref m_node.GlobalMatrix, out normal);
			Float3.Transform(ref point, ref m_node.GlobalMatrix, out point);

			float distance = Float3.Dot(point, normal);
			
			m_vecGlobalPlane.Normal = normal;
			m_vecGlobalPlane.D = -distance;
		}

		public override void ResolveCollision(ref ClothNode node, float fMass)
		{
			Float4 ppos = Float4.Zero;
			ppos.X =node.Position.X;
			ppos.Y = node.Position.Y;
			ppos.Z = node.Position.Z;
			ppos.W = 1.0f;
			
			float fDotPosY = 0.0f;
			Float3 pos = node.Position;
			// A negative signed distance means the node is behind the plane; the force grows with
			// depth, and the velocity is cut to 60% to damp bouncing.
			fDotPosY = m_vecGlobalPlane.DotCoordinate(pos);
			
			if (fDotPosY < 0.0f)
			{
				Float3 force = m_vecGlobalPlane.Normal * (fMass * m_fReplusion * (-fDotPosY));
				node.Force += force;
				node.Velocity *= 0.6f;
			}
		}

		public override float Replusion
		{
			get { return m_fReplusion; }
			set { m_fReplusion = value; }
		}
	}
}
