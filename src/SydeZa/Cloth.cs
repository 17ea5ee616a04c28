/*
 * Builds and drives one simulated cloth from a skeleton and a list of cloth parts, with one
 * ClothSkeleton per part and an optional tree of collision primitives. Create builds the skeletons
 * through Init, and InitCollision can then attach a root ClothCollisionCluster. Each Update first
 * moves the colliders and then steps every skeleton with the summed external force, the shared
 * frame step and that collision tree. Freeze and Unfreeze switch the skeletons between simulated
 * and frozen updates. The global external force and the frame step are static, so every Cloth
 * instance shares them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
	public class Cloth
	{
		/// <summary>
		/// Holds one entry per element of the clothParts list, in the same order; it stays null
		/// when Create returns no cloth.
		/// </summary>
		private ClothSkeleton[]  m_pClothSkeletons     = null;
		private int              m_nNumOfClothSkeletons  = 0;
		/// <summary>
		/// Root of the collision tree, set only by InitCollision; until then it is null, and Update
		/// still passes that null to each skeleton.
		/// </summary>
		private ClothCollisionPrimitive m_pClothCollisions     = null;
		private bool             m_bFreeze             = false;
		private Float3 m_vecLocalExternalForce = Float3.Zero;
		/// <summary>
		/// Static, so its value is added to the local force of every Cloth instance.
		/// </summary>
		private static Float3 m_vecGlobalExternalForce = Float3.Zero;
		private static float          m_fGlobalFrameStep     = 1.0f;

		public ClothSkeleton[] ClothSkeletons
		{
			get { return m_pClothSkeletons; }
		}

		private Cloth()
		{

		}

		/// <summary>
		/// Returns null when clothParts is empty, so callers must check the result; a null list
		/// throws on the Count read.
		/// </summary>
		public static Cloth Create(Skeleton skel, List<ClothPartData> clothParts)
		{
			Cloth pCloth = null;
			if (clothParts.Count > 0)
			{
				pCloth = new Cloth();
				pCloth.Init(skel, clothParts);
			}
			return pCloth;
		}

		/// <summary>
		/// Unfreezes first so the frozen flag and the skeletons agree, then resets the colliders
		/// before the skeletons that collide with them.
		/// </summary>
		public void Reset()
		{
			Unfreeze();
			
			if (m_pClothCollisions != null)
			{
				m_pClothCollisions.Reset();
			}
			
			for (int i = 0; i < m_nNumOfClothSkeletons; i++)
			{
				m_pClothSkeletons[i].Reset();
			}
		}

		/// <summary>
		/// Colliders are updated before the skeletons so each skeleton tests against collider
		/// positions and movement from this frame, not the previous one.
		/// </summary>
		public void Update()
		{
			if (m_pClothCollisions != null)
			{
				m_pClothCollisions.Update();
			}
			
			if (!m_bFreeze)
			{
				// Example: a global force of (0,-9.8,0) plus a local force of (1,0,0) gives
				// (1,-9.8,0) for every skeleton in this step.
				Float3 vecExternalForce = m_vecGlobalExternalForce + m_vecLocalExternalForce;
				
				for (int i = 0; i < m_nNumOfClothSkeletons; i++)
				{
					m_pClothSkeletons[i].Update(vecExternalForce, m_fGlobalFrameStep, m_pClothCollisions);
				}
			}
			else
			{
				for (int i = 0; i < m_nNumOfClothSkeletons; i++)
				{
					m_pClothSkeletons[i].UpdateFreeze();
				}
			}			
		}

		/// <summary>
		/// The flag makes repeated calls harmless: skeletons are frozen only on the change from
		/// unfrozen to frozen, and Unfreeze works the same way.
		/// </summary>
		public void Freeze()
		{
			if (!m_bFreeze)
			{
				for (int i = 0; i < m_nNumOfClothSkeletons; i++)
				{
					m_pClothSkeletons[i].Freeze();
				}
				m_bFreeze = true;
			}
		}

		public void Unfreeze()
		{
			if (m_bFreeze)
			{
				for (int i = 0; i < m_nNumOfClothSkeletons; i++)
				{
					m_pClothSkeletons[i].Unfreeze();
				}
				m_bFreeze = false;
			}
		}

		public bool IsFreeze
		{
			get { return m_bFreeze; }
		}

		public Float3 LocalExternalForce
		{
			get { return m_vecLocalExternalForce; }
			set { m_vecLocalExternalForce = value; }
		}

		/// <summary>
		/// Although it is an instance property, it reads and writes the static field, so setting it
		/// through any Cloth changes the force for all of them.
		/// </summary>
		public Float3 GlobalExternalForce
		{
			get { return m_vecGlobalExternalForce; }
			set { m_vecGlobalExternalForce = value; }
		}

		/// <summary>
		/// Clamps the step to the range -1 to 1: 2.5 is stored as 1, -3 as -1 and 0.4 as 0.4.
		/// </summary>
		public static void SetGlobalFrameStep(float fStep)
		{
			m_fGlobalFrameStep = fStep;
			if (m_fGlobalFrameStep > 1.0f)
			{
				m_fGlobalFrameStep = 1.0f;
			}
			else if (m_fGlobalFrameStep < -1.0f)
			{
				m_fGlobalFrameStep = -1.0f;
			}
		}

		private void Init(Skeleton pSkeleton, List<ClothPartData> clothParts)
		{
			if (clothParts.Count > 0)
			{
				m_nNumOfClothSkeletons = clothParts.Count;
				if (m_nNumOfClothSkeletons > 0)
				{
					m_pClothSkeletons = new ClothSkeleton[m_nNumOfClothSkeletons];
					for (int i = 0; i < m_nNumOfClothSkeletons; i++)
					{
						m_pClothSkeletons[i] = new ClothSkeleton();
						m_pClothSkeletons[i].init(clothParts[i], pSkeleton);
					}
				}
			}
		}

		/// <summary>
		/// Builds a two-level tree: a root cluster of radius 0 that holds one child cluster per
		/// group, each with that group's spheres and capsules. Calling it again replaces the
		/// previous tree.
		/// </summary>
		public void InitCollision(Skeleton skel, ClothCollisionData data)
		{
			ClothCollisionData Coli = data;

			int numGroup = Coli.Groups.Count;

			ClothCollisionCluster mainCluster;
			if (!string.IsNullOrEmpty(Coli.Name))
			{
				mainCluster = ClothCollisionCluster.Create(null, 0f, Float3.Zero, false);
				mainCluster.Name = Coli.Name;
			}
			else
			{
				int nodeID = skel.GetNodeID(Coli.Name);
				SkeletonNode pnode = null;
				if (nodeID != -1)
				{
					pnode = skel.Nodes[nodeID];
				}
				// The root cluster is registered with ExternalCollision only when a skeleton node
				// was found for it.
				mainCluster = ClothCollisionCluster.Create(pnode, 0f, Float3.Zero, pnode != null);
			}
			m_pClothCollisions = mainCluster;

			for (int i = 0; i < numGroup; i++)
			{
				ClothCollisionGroupData group = Coli.Groups[i];
				Float3 offset = group.Offset;

                SkeletonNode pnode = null;
                int nodeID = skel.GetNodeID(group.Name);
				// GetNodeID returns -1 for an unknown name; the group cluster then has a null
				// node, and its cluster check accepts every cloth node.
				if (nodeID != -1)
				{
                    pnode = skel.Nodes[nodeID];
				}

				// Group radius and offset set the bounding sphere that the cluster tests before
				// trying its own primitives.
				ClothCollisionCluster cluster = ClothCollisionCluster.Create(pnode, group.Radius, offset, false);

				int numSphere = group.Spheres.Count;
				for (int num = 0; num < numSphere; num++)
				{
					ClothCollisionSphereData sldata = group.Spheres[num];
					ClothCollisionPrimitive ccp = ClothCollisionSphere.Create(sldata.Sphere);
					cluster.AddPrimitive(ccp);
				}

				int numCapsule = group.Capsules.Count;
				for (int num = 0; num < numCapsule; num++)
				{
					ClothCollisionCapsuleData sldata = group.Capsules[num];
					ClothCollisionPrimitive ccp = ClothCollisionCapsule.Create(sldata.Capsule);
					cluster.AddPrimitive(ccp);
				}

				mainCluster.AddPrimitive(cluster);
			}
		}
	}
}
