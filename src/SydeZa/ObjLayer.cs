/*
 * Answers name-based queries about a Unity transform hierarchy: finding nodes, bone lengths, and
 * local or world positions, with the actor matrix taken from the Skeleton. Searches start at the
 * C3DNnb source node when one is set, otherwise at RootNode. Position queries prefer a node's
 * C3DNode initial matrices and fall back to the live transform with z negated.
 */
using UnityEngine;
using System.Xml.XPath;

namespace SydeZa
{
	public class ObjLayer
	{
		public Transform RootNode;
		public C3DNnb nnb;
		public Skeleton Skel;
		public ObjLayer(Transform root,C3DNnb n,Skeleton s)
		{
			RootNode = root;
			nnb = n;
			Skel = s;
		}

		public Transform FindNode(string name)
		{
			return FindNode(RootNode, name);
		}

		/// <summary>
		/// Depth-first, pre-order search that checks f before its children and returns the first
		/// match, so a later or deeper node with the same name is never reached.
		/// </summary>
		Transform FindNode(Transform f, string name)
		{
			if (f.name == name)
			{
				return f;
			}
			for (int cc = 0; cc < f.childCount; cc++)
			{
				Transform n = f.GetChild(cc);
				Transform ff = FindNode(n, name);
				if (ff != null)
				{
					return ff;
				}
			}
			return null;
		}

		public Transform GetBasicRootNode()
		{
			if (nnb != null)
			{
				return nnb.GetSrcNode().transform;
			}
			return RootNode;
		}

		public Transform FindNodeNnbSurpport(string name)
		{
			Transform rootNode = GetBasicRootNode();
			return FindNode(rootNode, name);
		}

		/// <summary>
		/// Uses initial world translations when both nodes carry a C3DNode, otherwise live world
		/// positions, e.g. (0,0,0) and (3,4,0) give 5. Returns 1.0 when either name is not found.
		/// </summary>
		public float GetBoneLength(string boneA,string boneB)
		{
			Transform nodeA = FindNodeNnbSurpport(boneA);
			Transform nodeB = FindNodeNnbSurpport(boneB);

			if (nodeA != null && nodeB != null)
			{


				C3DNode ccnodeA = nodeA.gameObject.GetComponent<C3DNode>();
				C3DNode ccnodeB = nodeB.gameObject.GetComponent<C3DNode>();

				if (ccnodeA != null && ccnodeB != null)
				{
					return (ccnodeA.InitialWorldMatrix.Translation - ccnodeB.InitialWorldMatrix.Translation).Length();
				}
				else
				{
					Vector3 vA = nodeA.position;
					Vector3 vB = nodeB.position;
					return (vA - vB).magnitude;
				}
			}

			return 1.0f;
		}
		
		public Vector3 GetLocalPosition(string name)
		{
			Transform node = FindNodeNnbSurpport(name);
			if (node != null)
			{
				C3DNode ccnode = node.gameObject.GetComponent<C3DNode>();
				if (ccnode != null)
				{
					return ccnode.InitialTranslation.vector3;
				}
				else
				{

					Vector3 ret = node.localPosition;
					// Only this fallback path negates z; localPosition (1,2,3) yields (1,2,-3).
					ret.z = -ret.z;
					return ret;
				}
			}
			// A missing node returns zero, the same result as a node at the origin.
			return Vector3.zero;
		}

		public Vector3 GetWorldPosition(string name)
		{
			Transform node = FindNodeNnbSurpport(name);
			if (node != null)
			{
				C3DNode ccnode = node.gameObject.GetComponent<C3DNode>();
				if (ccnode != null)
				{
					return ccnode.InitialWorldMatrix.Translation.vector3;
				}
				else
				{
					Vector3 ret = node.position;
					ret.z = -ret.z;
					return ret;
				}
			}
			return Vector3.zero;
		}

		public Matrix44 GetActorMatrix()
		{
			return Skel.Matrix;
		}
	}
}
