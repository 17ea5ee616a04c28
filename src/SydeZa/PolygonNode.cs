/*
 * Describes one face inside flattened polygon index arrays. IndexOffset is where its corners start
 * in posIdx, and FaceNum is how many corners it has. The queries walk the corners cyclically with
 * modulo, so the last corner connects back to the first.
 */
using UnityEngine;
using System;

namespace SydeZa
{
	public struct PolygonNode
	{
		public int Index;
		public int FaceNum;
		public int IndexOffset;

		public PolygonNode(int index)
		{
			Index = index;
			FaceNum = 0;
			IndexOffset = 0;
		}
		/// <summary>
		/// The offset is the sum of the earlier faces' corner counts. For example, faceVertNum
		/// {3,4,4} with index 2 gives offset 7 and FaceNum 4. The cost grows with index.
		/// </summary>
		public PolygonNode(int index, PolygonMesh mesh)
		{
			int[] faceVertNum = mesh.FaceVertNum;
			Index = index;
			FaceNum = faceVertNum[index];
			IndexOffset = 0;
			for (int i = 0; i < index; ++i) {
				IndexOffset += faceVertNum[i];
			}
		}

		/// <summary>
		/// Identity is the default value (index 0, no corners). Invalid has index -1, matching
		/// InvalidIndex.
		/// </summary>
		private static PolygonNode s_identity = new PolygonNode();
		private static PolygonNode s_invalid = new PolygonNode(-1);
		public static PolygonNode Identity
		{
			get
			{
				return s_identity;
			}
		}
		public static PolygonNode Invalid
		{
			get
			{
				return s_invalid;
			}
		}
		public static int InvalidIndex
		{
			get
			{
				return -1;
			}
		}

		public bool IsInclude(int idx, int[] posIdx)
		{
			for (int i = 0; i < FaceNum; ++i) {
				if (idx == posIdx[IndexOffset + i])
					return true;
			}
			return false;
		}
		public bool IsInclude(SEdge edge, int[] posIdx)
		{
			SEdge checkEdge = new SEdge(0, 0);
			for (int i = 0; i < FaceNum; ++i) {
				// Checks every side, including the closing one from the last corner back to the
				// first.
				checkEdge.Set(posIdx[IndexOffset + i], posIdx[IndexOffset + (i + 1) % FaceNum]);
				if (edge.IsEqual(checkEdge))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns positions in posIdx, not vertex ids. Index2 is the next corner if it matches,
		/// and otherwise the previous one. If Index1 is not on the face, (0,0) is returned.
		/// </summary>
		public SEdge GetControlPointEdge(SEdge pointEdge, int[] posIdx)
		{
			SEdge ret = new SEdge(0, 0);
			for (int i = 0; i < FaceNum; ++i) {
				if (posIdx[IndexOffset + i] == pointEdge.Index1) {
					ret.Index1 = IndexOffset + i;
					int inext = (i + 1) % FaceNum;
					if (posIdx[IndexOffset + inext] == pointEdge.Index2) {
						ret.Index2 = IndexOffset + inext;
					} else {
						ret.Index2 = IndexOffset + (i + FaceNum - 1) % FaceNum;
					}
					break;
				}
			}
			return ret;
		}

		/// <summary>
		/// Lists the face's vertices starting at idx1. The walk goes forward when idx2 follows
		/// idx1, and backward otherwise. For example, corners {5,6,7,8} with idx1 6 and idx2 5 give
		/// {6,5,8,7}.
		/// </summary>
		public int[] GetEdgeRoundIndex(int idx1, int idx2, int[] posIdx)
		{
			int index = 0;
			bool order = false;
			for (int i = 0; i < FaceNum; ++i) {
				if (posIdx[IndexOffset + i] == idx1) {
					index = i;
					if (posIdx[IndexOffset + ((i + 1) % FaceNum)] != idx2) {
						order = true;
					}
					break;
				}
			}
			int[] ret = new int[FaceNum];
			if (!order) {
				for (int i = 0; i < FaceNum; ++i) {
					ret[i] = posIdx[IndexOffset + ((index + i) % FaceNum)];
				}
			} else {
				for (int i = 0; i < FaceNum; ++i) {
					ret[i] = posIdx[IndexOffset + ((index + FaceNum - i) % FaceNum)];
				}
			}
			return ret;
		}

		internal int[] get_vertex_round_index(int idx1, int[] posIdx)
		{
			int index = 0;
			for (int i = 0; i < FaceNum; ++i) {
				if (posIdx[IndexOffset + i] == idx1) {
					index = i;
					break;
				}
			}
			int[] ret = new int[FaceNum];
			for (int i = 0; i < FaceNum; ++i) {
				ret[i] = posIdx[IndexOffset + ((index + i) % FaceNum)];
			}
			return ret;
		}

		/// <summary>
		/// Sums the cross product at every corner, using the next and previous neighbours, then
		/// normalizes. This gives an averaged normal for non-planar faces with more than three
		/// corners.
		/// </summary>
		public Float3 CalcNormal(int[] posIdx, Float3[] position)
		{
			Float3 n = Float3.Zero;
			for (int i = 0; i < FaceNum; ++i) {
				Float3 p0 = position[posIdx[IndexOffset + i]];
				Float3 p1 = position[posIdx[IndexOffset + ((i + 1) % FaceNum)]];
				Float3 p2 = position[posIdx[IndexOffset + ((i + FaceNum - 1) % FaceNum)]];
				n = n + Float3.Cross(p1 - p0, p2 - p0);
			}
			n.Normalize();
			return n;
		}
	}
}
