using System.Collections.Generic;
using UnityEngine;

namespace CSPluginCore
{
	/// <summary>
	/// One joint of a BVH capture: its transform, whether the rig has it, and its place in the tree.
	/// The root is its own ParentInfo.
	/// </summary>
	public class NodeInfo
	{
		public string Name;
		public Transform Trans;
		public bool IsExist;
		public NodeInfo ParentInfo;
		public List<NodeInfo> InfoChildren = new List<NodeInfo>();

		public NodeInfo(string name)
		{
			Name = name;
		}
	}
}
