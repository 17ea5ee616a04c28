/*
 * Node list whose Find returns the first node with an exactly matching name, or null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
	public class SkeletonNodeList : List<SkeletonNode>
	{
		public SkeletonNodeList()
		{ }

		public SkeletonNode Find(string s)
		{
			foreach (SkeletonNode node in this)
			{
				if (node.Name == s) return node;
			}
			return null;
		}
	}
}
