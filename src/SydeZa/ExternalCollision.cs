/*
 * Keeps one shared registry of collision primitives for every cloth, with a flag per primitive
 * recording whether the last Check found it relevant near a sphere. Cloth skeletons call Check
 * with their bounding sphere, then resolve only the flagged primitives by index.
 */
using System;
using System.Collections.Generic;

namespace SydeZa
{
	public class ExternalCollision
	{
		private List<ClothCollisionPrimitive> m_ctCollisions = new List<ClothCollisionPrimitive>();
		/// <summary>
		/// Only grows, so it can be longer than the primitive list; flag i matches primitive i as
		/// of the last Check.
		/// </summary>
		private List<bool> m_ctCheckFlags = new List<bool>();
		
		private ExternalCollision(){}
		
		private static ExternalCollision Instance = new ExternalCollision();
		
		public static ExternalCollision Get()
		{
			return Instance;
		}
		
		/// <summary>
		/// Ignores null and any primitive already held, compared by reference.
		/// </summary>
		public void AddCollision( ClothCollisionPrimitive pCP )
		{
			if ( pCP != null )
			{
				bool bFind = false;
				foreach (var cp in m_ctCollisions)
				{
					if (cp == pCP)
					{
						bFind = true;
					}
				}
				if (!bFind)
				{
					m_ctCollisions.Add(pCP);
				}
			}
		}

		/// <summary>
		/// Later primitives shift down, so their flags are out of step until the next Check.
		/// </summary>
		public void RemoveCollision( ClothCollisionPrimitive pCP )
		{
			m_ctCollisions.Remove(pCP);
		}

		/// <summary>
		/// Pads the flags to the primitive count, then sets each flag from that primitive's own
		/// Check result.
		/// </summary>
		public void Check(Float3 vecCenter, float fRadius)
		{
			while (m_ctCheckFlags.Count < m_ctCollisions.Count)
				m_ctCheckFlags.Add(false);
			for (int i=0; i<m_ctCollisions.Count; i++)
			{
				m_ctCheckFlags[i] = m_ctCollisions[i].Check(vecCenter,fRadius);
			}
		}

		public int CollisionsNum { get { return m_ctCollisions.Count; } }
		public bool IsChecked(int nIndex)
		{
			return m_ctCheckFlags[nIndex];
		}
		public ClothCollisionPrimitive GetCollision(int nIndex)
		{
			return m_ctCollisions[nIndex];
		}
	}
}
