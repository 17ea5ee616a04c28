/*
 * Turns indexed mesh data into Unity triangle meshes one corner at a time: each triangle index,
 * with its normal and UV looked up per corner or per position as IndexType says, is registered
 * with a RegVtxList that returns the new vertex index. The triangle list is cut into several
 * meshes once a chunk reaches the vertex cap, and each mesh records maps back to the original
 * positions. With invertZ, positions and normals are mirrored on Z and the winding is flipped
 * together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa {
	public class MeshConverter
	{
		public MeshConverter() { }

		/// <summary>
		/// Unity 用のメッシュに変換する
		/// </summary>
		public static List<TriangleMesh> Convert(MeshData data , bool invertZ)
		{
			return data.Convert(invertZ);
		}

		public class TriangleMesh
		{
			public Vector3[]     pos;
			public Vector3[]     normal;
			public Vector2[]     uv;
			public int[]         triangle;

			/// <summary>
			/// 元のモデルの参照モデルとのマッピング情報
			/// </summary>
			public int[]         positonMap;

			public int[][]       origIdxToNewIdx;

			public TriangleMesh() 
			{
			}

			/// <summary>
			/// Swaps the second and third corner of each triangle; mirroring one axis reverses
			/// winding, so this pairs with InvertZ.
			/// </summary>
			public void InvertTriangle() 
			{
				var n = triangle.Length/3;
				for(int i = 0 ; i < n ; ++i) {
					var t = triangle[i*3+1];
					triangle[i*3+1] = triangle[i*3+2];
					triangle[i*3+2] = t;
				}
			}

			public void InvertZ() 
			{
				for(int i = 0 ; i < pos.Length ; ++i) {
					// Vector3 is a struct, so it is edited through a copy and written back.
					var tmp = pos[i];
					tmp.z  = - tmp.z;
					pos[i] = tmp;
				}
				for(int i = 0 ; i < normal.Length ; ++i) {
					var tmp = normal[i];
					tmp.z  = - tmp.z;
					normal[i] = tmp;
				}
			}

		}

		public class MeshData
		{
			public List<Vector3> pos;

			public IndexType normalIT;
			public List<Vector3> normal;

			public IndexType uvIT;
			public List<Vector2> uv;

			public List<int> triangle;

			public MeshData(List<Vector3> ipos, IndexType inormalIT, List<Vector3> inormal, IndexType iuvIT, List<Vector2> iuv, List<int> itriangle) {
				pos      = ipos;
				normalIT = inormalIT;
				normal   = inormal;
				uvIT     = iuvIT;
				uv       = iuv;
				triangle = itriangle;
			}

			public List<TriangleMesh> Convert(bool invertZ)
			{
				var fnum = triangle.Count;
				var start = 0;

				var ret = new List<TriangleMesh>();

				// The break below waits for a triangle's last corner, so a chunk can reach 65000
				// vertices, still under the 65535 reachable by 16-bit indices.
				const int InitalMaxVertexIndex = 64998;	// 最大頂点数。
				var maxIndex = InitalMaxVertexIndex;

				while (start < fnum)
				{
					var oldIdxToNewIdx = new int[fnum];

					var rgl = new RegVtxList(pos.Count, triangle.Count);
					
					for (var i = start; i < fnum; i++)
					{
						var vtx = RegVtx.Identity;

						vtx.PositionIndex = triangle[i];
						// Face means one value per triangle corner and Vertex one per position;
						// any other IndexType leaves the RegVtx.Identity default.
						switch (normalIT)
						{
						case (IndexType.Face):		{ vtx.Normal = normal[i];						} break;
						case (IndexType.Vertex):	{ vtx.Normal = normal[vtx.PositionIndex];		} break;
						}

						switch (uvIT)
						{
						case (IndexType.Face):		{ vtx.UV = uv[i];							} break;
						case (IndexType.Vertex):	{ vtx.UV = uv[vtx.PositionIndex];			} break;
						}

						oldIdxToNewIdx[i] = rgl.RegVtx(ref vtx , i);

						// Advances together with i so the next chunk resumes right after the
						// break.
						start++;

						if (maxIndex <= rgl.VertexNum && i % 3 == 2)
						{
							break;
						}
					}

					var num = rgl.VertexNum;
					
					// この mesh で使用されているからを作る
					var m = new TriangleMesh();
					m.positonMap = new int[num];
					m.pos        = new Vector3[num];
					m.normal     = new Vector3[num];
					m.uv         = new Vector2[num];

					for(var i = 0 ; i < num; ++i) {
						m.pos[i] = pos[rgl.VertexList[i].PositionIndex];
						m.normal[i] = rgl.VertexList[i].Normal;
						m.uv[i] = rgl.VertexList[i].UV;
						m.positonMap[i] = rgl.VertexList[i].PositionIndex;
					}

					var posNum = pos.Count;
					m.origIdxToNewIdx = new int[posNum][];
					for(var i = 0 ; i < posNum; ++i) {
						// Positions unused in this chunk keep a null entry.
						if (rgl.PosIdxList[i] != null)
						{
							var newIdxs = new int[rgl.PosIdxList[i].Count];
							for (var j = 0; j < newIdxs.Length; j++)
							{
								newIdxs[j] = rgl.PosIdxList[i][j].ThisIndex;
							}
							m.origIdxToNewIdx[i] = newIdxs;
						}
					}

					m.triangle   = oldIdxToNewIdx;

					if(invertZ) {
						m.InvertTriangle();
						m.InvertZ();
					}

					ret.Add(m);
				}

				return ret;
			}
		}
	}
}
