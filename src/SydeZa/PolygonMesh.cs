using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeZa
{
	/// <summary>
	/// ポリゴンメッシュ
	/// Corner data (PositionIndex, NormalIndex, UVIndex) is face-major: the corners of face 0,
	/// then those of face 1, and so on, FaceVertNum giving the count of each face.
	/// </summary>
	public class PolygonMesh : Geometry
	{
		protected int[] m_posIdx;
		protected int[] m_normalIdx;
		protected int[] m_uvIdx;
		int[] m_colorIdx;
		int[] m_faceVertNum;

		Float3[] m_normals;
		public Float2[] UV;
		Float3[] m_tangents;

		List<PolygonPart> m_parts = new List<PolygonPart>();
		List<IndexedShapeData> m_shapeList;
		LaVertex[] m_laVertices;

		int[] m_cornerPoint;
		NeighborPolygon[] m_pointNeighborPolygon;
		Dictionary<ConnectTargetInfo, List<SConnect>> m_connectPoints = new Dictionary<ConnectTargetInfo, List<SConnect>>();
		SEdge[] m_edgeIndex;
		bool[] m_edgeFlag;
		int[] m_edgeFlagIndex;
		int[] m_dirUEdge;

		public PolygonMesh()
		{
		}

		public int[] FaceVertNum
		{
			get { return m_faceVertNum; }
			set { m_faceVertNum = value; }
		}

		public int PolygonNum
		{
			get { return m_faceVertNum.Length; }
		}

		public int[] PositionIndex
		{
			get { return m_posIdx; }
			set { m_posIdx = value; }
		}

		public int[] NormalIndex
		{
			get { return m_normalIdx; }
		}

		public int[] UVIndex
		{
			get { return m_uvIdx; }
		}

		public int[] ColorIndex
		{
			get { return m_colorIdx; }
		}

		public Float3[] Normals
		{
			get { return m_normals; }
			set { m_normals = value; }
		}

		public Float3[] Tangents
		{
			get { return m_tangents; }
			set { m_tangents = value; }
		}

		public List<PolygonPart> Parts
		{
			get { return m_parts; }
		}

		public List<IndexedShapeData> ShapeList
		{
			get { return m_shapeList; }
			set { m_shapeList = value; }
		}

		public LaVertex[] LaVertices
		{
			get { return m_laVertices; }
			set { m_laVertices = value; }
		}

		/// <summary>
		/// Vertices on the open border (on an edge of one face only), made by MakeEdge; the
		/// points at which shells are joined.
		/// </summary>
		public int[] CornerPoint
		{
			get { return m_cornerPoint; }
		}

		public Dictionary<ConnectTargetInfo, List<SConnect>> ConnectPoints
		{
			get { return m_connectPoints; }
		}

		/// <summary>
		/// The faces around each vertex, made by MakeEdge.
		/// </summary>
		public NeighborPolygon[] PointNeighborPolygon
		{
			get { return m_pointNeighborPolygon; }
		}

		/// <summary>
		/// Every edge once, made by MakeEdgeIndex; EdgeFlag marks the border edges and
		/// EdgeFlagIndex gives the edge of each corner (from it to the next corner).
		/// </summary>
		public SEdge[] EdgeIndex
		{
			get { return m_edgeIndex; }
			set { m_edgeIndex = value; }
		}

		public bool[] EdgeFlag
		{
			get { return m_edgeFlag; }
			set { m_edgeFlag = value; }
		}

		public int[] EdgeFlagIndex
		{
			get { return m_edgeFlagIndex; }
			set { m_edgeFlagIndex = value; }
		}

		public int[] DirUEdge
		{
			get { return m_dirUEdge; }
			set { m_dirUEdge = value; }
		}

		/// <summary>
		/// Sets the vertex data and clears the faces; AddPolygonPart adds them.
		/// </summary>
		public void SetDataSource(Float3[] positions, Float3[] normals, Float2[] uv, List<IndexedShapeData> shapeList, EnvlNodeData[] envlNode)
		{
			Positions = positions;
			m_normals = normals;
			UV = uv;
			m_shapeList = shapeList;
			EnvelopeNode = envlNode;
			m_faceVertNum = new int[0];
			m_posIdx = new int[0];
			m_normalIdx = null;
			m_uvIdx = null;
		}

		/// <summary>
		/// Copies the vertices, faces and parts of src, and the faces around each vertex and the border
		/// vertices that src.MakeEdge made.
		/// </summary>
		public void SetDataSource(PolygonMesh src)
		{
			Positions = src.Positions.ToArray();
			m_normals = src.m_normals == null ? null : src.m_normals.ToArray();
			UV = src.UV == null ? null : src.UV.ToArray();
			EnvelopeNode = src.EnvelopeNode;
			m_faceVertNum = src.m_faceVertNum.ToArray();
			m_posIdx = src.m_posIdx.ToArray();
			m_normalIdx = src.m_normalIdx == null ? null : src.m_normalIdx.ToArray();
			m_uvIdx = src.m_uvIdx == null ? null : src.m_uvIdx.ToArray();
			m_parts.Clear();
			foreach (PolygonPart part in src.m_parts)
			{
				m_parts.Add(part.Clone(this));
			}
			m_cornerPoint = src.m_cornerPoint;
			m_pointNeighborPolygon = src.m_pointNeighborPolygon;
		}

		/// <summary>
		/// Appends faces; normalIdx and uvIdx may be null.
		/// </summary>
		public PolygonPart AddPolygonPart(string name, int[] faceVertNum, int[] posIdx, int[] normalIdx, int[] uvIdx)
		{
			PolygonPart part = new PolygonPart(this, name, null,
				m_faceVertNum.Length, faceVertNum.Length,
				m_posIdx.Length, posIdx.Length,
				m_normalIdx == null ? 0 : m_normalIdx.Length, normalIdx == null ? 0 : normalIdx.Length,
				m_uvIdx == null ? 0 : m_uvIdx.Length, uvIdx == null ? 0 : uvIdx.Length,
				0, 0);
			m_faceVertNum = m_faceVertNum.Concat(faceVertNum).ToArray();
			m_posIdx = m_posIdx.Concat(posIdx).ToArray();
			if (normalIdx != null)
			{
				m_normalIdx = m_normalIdx == null ? normalIdx.ToArray() : m_normalIdx.Concat(normalIdx).ToArray();
			}
			if (uvIdx != null)
			{
				m_uvIdx = m_uvIdx == null ? uvIdx.ToArray() : m_uvIdx.Concat(uvIdx).ToArray();
			}
			m_parts.Add(part);
			return part;
		}

		/// <summary>
		/// Smooth normals, one per position: the sum of the corner cross products of the faces
		/// around it (counter-clockwise faces seen from the front give front-facing normals).
		/// NormalIndex becomes a copy of PositionIndex.
		/// </summary>
		public void CalcNormal()
		{
			Float3[] normals = new Float3[Positions.Length];
			int offset = 0;
			foreach (int num in m_faceVertNum)
			{
				Float3 n = Float3.Zero;
				for (int i = 0; i < num; i++)
				{
					Float3 p0 = Positions[m_posIdx[offset + i]];
					Float3 p1 = Positions[m_posIdx[offset + (i + 1) % num]];
					Float3 p2 = Positions[m_posIdx[offset + (i + num - 1) % num]];
					n += Float3.Cross(p1 - p0, p2 - p0);
				}
				for (int i = 0; i < num; i++)
				{
					normals[m_posIdx[offset + i]] += n;
				}
				offset += num;
			}
			for (int i = 0; i < normals.Length; i++)
			{
				if (normals[i].LengthSquared() > 0)
				{
					normals[i].Normalize();
				}
			}
			m_normals = normals;
			m_normalIdx = m_posIdx.ToArray();
			foreach (PolygonPart part in m_parts)
			{
				part.NormalIndexOffset = part.PositionIndexOffset;
				part.NormalIndexLength = part.PositionIndexLength;
			}
		}

		/// <summary>
		/// Unit tangents along increasing U, one per position; without UV nothing is made.
		/// </summary>
		public void CalcTangent()
		{
			if (UV == null || m_uvIdx == null)
			{
				return;
			}
			Float3[] tangents = new Float3[Positions.Length];
			int offset = 0;
			foreach (int num in m_faceVertNum)
			{
				for (int i = 0; i < num; i++)
				{
					int c0 = offset + i;
					int c1 = offset + (i + 1) % num;
					int c2 = offset + (i + num - 1) % num;
					Float3 e1 = Positions[m_posIdx[c1]] - Positions[m_posIdx[c0]];
					Float3 e2 = Positions[m_posIdx[c2]] - Positions[m_posIdx[c0]];
					Float2 t0 = UV[m_uvIdx[c0]];
					Float2 t1 = UV[m_uvIdx[c1]];
					Float2 t2 = UV[m_uvIdx[c2]];
					float du1 = t1.X - t0.X, dv1 = t1.Y - t0.Y;
					float du2 = t2.X - t0.X, dv2 = t2.Y - t0.Y;
					float det = du1 * dv2 - du2 * dv1;
					if (det != 0)
					{
						tangents[m_posIdx[c0]] += (e1 * dv2 - e2 * dv1) / det;
					}
				}
				offset += num;
			}
			for (int i = 0; i < tangents.Length; i++)
			{
				if (tangents[i].LengthSquared() > 0)
				{
					tangents[i].Normalize();
				}
			}
			m_tangents = tangents;
		}

		/// <summary>
		/// Numbers the edges in the order they are met; the result gives each corner the edge from
		/// it to the next corner of its face.
		/// </summary>
		int[] corner_edge(List<SEdge> edges)
		{
			Dictionary<long, int> map = new Dictionary<long, int>();
			int[] ret = new int[m_posIdx.Length];
			int offset = 0;
			foreach (int num in m_faceVertNum)
			{
				for (int i = 0; i < num; i++)
				{
					SEdge e = new SEdge(m_posIdx[offset + i], m_posIdx[offset + (i + 1) % num]);
					long key = ((long)e.Index1 << 32) | (uint)e.Index2;
					int idx;
					if (!map.TryGetValue(key, out idx))
					{
						idx = edges.Count;
						map.Add(key, idx);
						edges.Add(e);
					}
					ret[offset + i] = idx;
				}
				offset += num;
			}
			return ret;
		}

		/// <summary>
		/// Faces around each vertex (PointNeighborPolygon) and the border vertices (CornerPoint).
		/// </summary>
		public void MakeEdge()
		{
			NeighborPolygon[] around = new NeighborPolygon[VertexNum];
			int offset = 0;
			for (int f = 0; f < m_faceVertNum.Length; f++)
			{
				int num = m_faceVertNum[f];
				PolygonNode node = new PolygonNode(f);
				node.FaceNum = num;
				node.IndexOffset = offset;
				for (int i = 0; i < num; i++)
				{
					around[m_posIdx[offset + i]].AddPolygon(node);
				}
				offset += num;
			}
			m_pointNeighborPolygon = around;

			List<SEdge> edges = new List<SEdge>();
			int[] cornerEdge = corner_edge(edges);
			int[] faces = new int[edges.Count];
			foreach (int e in cornerEdge)
			{
				faces[e]++;
			}
			List<int> border = new List<int>();
			for (int e = 0; e < edges.Count; e++)
			{
				if (faces[e] == 1)
				{
					border.Add(edges[e].Index1);
					border.Add(edges[e].Index2);
				}
			}
			m_cornerPoint = border.Distinct().ToArray();
		}

		public void MakeEdgeIndex()
		{
			List<SEdge> edges = new List<SEdge>();
			m_edgeFlagIndex = corner_edge(edges);
			int[] faces = new int[edges.Count];
			foreach (int e in m_edgeFlagIndex)
			{
				faces[e]++;
			}
			m_edgeIndex = edges.ToArray();
			m_edgeFlag = faces.Select((n) => n == 1).ToArray();
		}

		/// <summary>
		/// The selected vertices joined by face edges, in order along the chain: from an end of
		/// it (or anywhere on a loop) as far as it goes. Null when nothing is selected.
		/// </summary>
		public List<int> GetRunVertices(int[] selected)
		{
			if (selected == null || selected.Length == 0)
			{
				return null;
			}
			HashSet<int> select = new HashSet<int>(selected);
			Dictionary<int, List<int>> link = new Dictionary<int, List<int>>();
			foreach (int v in select)
			{
				link.Add(v, new List<int>());
			}
			int offset = 0;
			foreach (int num in m_faceVertNum)
			{
				for (int i = 0; i < num; i++)
				{
					int a = m_posIdx[offset + i];
					int b = m_posIdx[offset + (i + 1) % num];
					if (a != b && select.Contains(a) && select.Contains(b) && !link[a].Contains(b))
					{
						link[a].Add(b);
						link[b].Add(a);
					}
				}
				offset += num;
			}

			// An end of the chain if there is one, else a vertex on a loop, else the first.
			int start = -1;
			foreach (int v in selected)
			{
				if (start < 0 && link[v].Count == 1)
				{
					start = v;
				}
			}
			foreach (int v in selected)
			{
				if (start < 0 && link[v].Count > 1)
				{
					start = v;
				}
			}
			if (start < 0)
			{
				start = selected[0];
			}
			List<int> run = new List<int>();
			HashSet<int> visited = new HashSet<int>();
			int cur = start;
			while (cur >= 0)
			{
				run.Add(cur);
				visited.Add(cur);
				int next = -1;
				foreach (int n in link[cur])
				{
					if (!visited.Contains(n))
					{
						next = n;
						break;
					}
				}
				cur = next;
			}
			return run;
		}

		/// <summary>
		/// Joins the meshes in list order: vertices, normals and UV one after another, and the
		/// corner indices of each mesh moved past those of the meshes before it (when offsetIndex).
		/// Normals or UV are kept only when every mesh has them. With copyParts the parts come too.
		/// </summary>
		public static PolygonMesh Merge(List<PolygonMesh> meshes, bool copyParts, bool offsetIndex)
		{
			PolygonMesh dst = new PolygonMesh();
			bool hasNormal = meshes.All((m) => m.m_normals != null && m.m_normalIdx != null);
			bool hasUV = meshes.All((m) => m.UV != null && m.m_uvIdx != null);
			List<Float3> positions = new List<Float3>();
			List<Float3> normals = new List<Float3>();
			List<Float2> uv = new List<Float2>();
			List<int> faceVertNum = new List<int>();
			List<int> posIdx = new List<int>();
			List<int> normalIdx = new List<int>();
			List<int> uvIdx = new List<int>();
			foreach (PolygonMesh m in meshes)
			{
				int posOfs = offsetIndex ? positions.Count : 0;
				int norOfs = offsetIndex ? normals.Count : 0;
				int uvOfs = offsetIndex ? uv.Count : 0;
				if (copyParts)
				{
					foreach (PolygonPart p in m.m_parts)
					{
						PolygonPart c = p.Clone(dst);
						c.Material = p.Material;
						c.PolygonOffset += faceVertNum.Count;
						c.PositionIndexOffset += posIdx.Count;
						c.NormalIndexOffset += posIdx.Count;
						c.UVIndexOffset += posIdx.Count;
						dst.m_parts.Add(c);
					}
				}
				faceVertNum.AddRange(m.m_faceVertNum);
				posIdx.AddRange(m.m_posIdx.Select((i) => i + posOfs));
				positions.AddRange(m.Positions);
				if (hasNormal)
				{
					normalIdx.AddRange(m.m_normalIdx.Select((i) => i + norOfs));
					normals.AddRange(m.m_normals);
				}
				if (hasUV)
				{
					uvIdx.AddRange(m.m_uvIdx.Select((i) => i + uvOfs));
					uv.AddRange(m.UV);
				}
			}
			dst.Positions = positions.ToArray();
			dst.m_faceVertNum = faceVertNum.ToArray();
			dst.m_posIdx = posIdx.ToArray();
			if (hasNormal)
			{
				dst.m_normals = normals.ToArray();
				dst.m_normalIdx = normalIdx.ToArray();
			}
			if (hasUV)
			{
				dst.UV = uv.ToArray();
				dst.m_uvIdx = uvIdx.ToArray();
			}
			return dst;
		}

		/// <summary>
		/// One Catmull-Clark step as weights over src (src[i] stands for vertex i of this mesh):
		/// the vertex points, then one point per edge (in corner_edge order), then one per face.
		/// </summary>
		internal SubVertexList CreateSubVertex(SubVertexList src)
		{
			int vertNum = VertexNum;
			List<SEdge> edges = new List<SEdge>();
			int[] cornerEdge = corner_edge(edges);
			int edgeNum = edges.Count;
			int faceNum = m_faceVertNum.Length;
			SubVertexList dst = new SubVertexList(vertNum + edgeNum + faceNum);

			// 面の点
			int[] edgeFaces = new int[edgeNum];
			int offset = 0;
			for (int f = 0; f < faceNum; f++)
			{
				int num = m_faceVertNum[f];
				for (int i = 0; i < num; i++)
				{
					dst[vertNum + edgeNum + f].Add(src[m_posIdx[offset + i]], 1.0f / num);
					edgeFaces[cornerEdge[offset + i]]++;
				}
				offset += num;
			}

			// 辺の点: inner edges (two faces) also take the two face points
			for (int e = 0; e < edgeNum; e++)
			{
				float w = edgeFaces[e] == 2 ? 0.25f : 0.5f;
				dst[vertNum + e].Add(src[edges[e].Index1], w);
				dst[vertNum + e].Add(src[edges[e].Index2], w);
			}
			offset = 0;
			for (int f = 0; f < faceNum; f++)
			{
				int num = m_faceVertNum[f];
				for (int i = 0; i < num; i++)
				{
					int e = cornerEdge[offset + i];
					if (edgeFaces[e] == 2)
					{
						dst[vertNum + e].Add(dst[vertNum + edgeNum + f], 0.25f);
					}
				}
				offset += num;
			}

			// 頂点の点
			int[] vertFaces = new int[vertNum];
			int[] vertEdges = new int[vertNum];
			int[] vertBorders = new int[vertNum];
			foreach (int p in m_posIdx)
			{
				vertFaces[p]++;
			}
			for (int e = 0; e < edgeNum; e++)
			{
				vertEdges[edges[e].Index1]++;
				vertEdges[edges[e].Index2]++;
				if (edgeFaces[e] != 2)
				{
					vertBorders[edges[e].Index1]++;
					vertBorders[edges[e].Index2]++;
				}
			}
			for (int v = 0; v < vertNum; v++)
			{
				int n = vertFaces[v];
				if (n == 0 || vertBorders[v] > 0)
				{
					// A border vertex with two border edges takes 3/4 of itself and 1/8 of each
					// border neighbour (added below); other border vertices stay where they are.
					dst[v].Add(src[v], vertBorders[v] == 2 ? 0.75f : 1.0f);
				}
				else
				{
					dst[v].Add(src[v], (n - 3.0f) / n + 1.0f / n);
				}
			}
			offset = 0;
			for (int f = 0; f < faceNum; f++)
			{
				int num = m_faceVertNum[f];
				for (int i = 0; i < num; i++)
				{
					int v = m_posIdx[offset + i];
					if (vertBorders[v] == 0)
					{
						float n = vertFaces[v];
						dst[v].Add(dst[vertNum + edgeNum + f], 1.0f / (n * n));
					}
				}
				offset += num;
			}
			for (int e = 0; e < edgeNum; e++)
			{
				int a = edges[e].Index1;
				int b = edges[e].Index2;
				if (vertBorders[a] == 0)
				{
					float n = vertFaces[a];
					dst[a].Add(src[b], 1.0f / (n * vertEdges[a]));
				}
				else if (vertBorders[a] == 2 && edgeFaces[e] != 2)
				{
					dst[a].Add(src[b], 0.125f);
				}
				if (vertBorders[b] == 0)
				{
					float n = vertFaces[b];
					dst[b].Add(src[a], 1.0f / (n * vertEdges[b]));
				}
				else if (vertBorders[b] == 2 && edgeFaces[e] != 2)
				{
					dst[b].Add(src[a], 0.125f);
				}
			}
			return dst;
		}

		/// <summary>
		/// Four corners per source corner: the vertex, the point of the edge to the next corner,
		/// the face point and the point of the edge from the previous corner.
		/// </summary>
		internal int[] subPositionIndex()
		{
			int vertNum = VertexNum;
			List<SEdge> edges = new List<SEdge>();
			int[] cornerEdge = corner_edge(edges);
			int facePoint = vertNum + edges.Count;
			int[] ret = new int[m_posIdx.Length * 4];
			int offset = 0;
			for (int f = 0; f < m_faceVertNum.Length; f++)
			{
				int num = m_faceVertNum[f];
				for (int i = 0; i < num; i++)
				{
					int c = offset + i;
					ret[c * 4 + 0] = m_posIdx[c];
					ret[c * 4 + 1] = vertNum + cornerEdge[c];
					ret[c * 4 + 2] = facePoint + f;
					ret[c * 4 + 3] = vertNum + cornerEdge[offset + (i + num - 1) % num];
				}
				offset += num;
			}
			return ret;
		}

		internal int[] subFaceVertexNum(int num)
		{
			int[] ret = new int[num];
			for (int i = 0; i < num; i++)
			{
				ret[i] = 4;
			}
			return ret;
		}

		/// <summary>
		/// UV split linearly in the layout of subPositionIndex: the old UV, then for each face its
		/// centre and the middle of each of its edges.
		/// </summary>
		internal void subUV(out Float2[] uv, out int[] uvIdx)
		{
			List<Float2> list = new List<Float2>(UV);
			uvIdx = new int[m_uvIdx.Length * 4];
			int offset = 0;
			foreach (int num in m_faceVertNum)
			{
				float cx = 0, cy = 0;
				for (int i = 0; i < num; i++)
				{
					cx += UV[m_uvIdx[offset + i]].X;
					cy += UV[m_uvIdx[offset + i]].Y;
				}
				int center = list.Count;
				list.Add(new Float2(cx / num, cy / num));
				int middle = list.Count;
				for (int i = 0; i < num; i++)
				{
					Float2 a = UV[m_uvIdx[offset + i]];
					Float2 b = UV[m_uvIdx[offset + (i + 1) % num]];
					list.Add(new Float2((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f));
				}
				for (int i = 0; i < num; i++)
				{
					int c = offset + i;
					uvIdx[c * 4 + 0] = m_uvIdx[c];
					uvIdx[c * 4 + 1] = middle + i;
					uvIdx[c * 4 + 2] = center;
					uvIdx[c * 4 + 3] = middle + (i + num - 1) % num;
				}
				offset += num;
			}
			uv = list.ToArray();
		}

		/// <summary>
		/// Catmull-Clark subdivision in place, level times: every corner becomes a quad. Normals
		/// are dropped (CalcNormal makes them again).
		/// </summary>
		public void Subdivision(int level)
		{
			for (int l = 0; l < level; l++)
			{
				bool existUV = UV != null && m_uvIdx != null;
				SubPolygonMesh sub = SubPolygonMesh.Create(this, existUV, 1);
				Float3[] positions = new Float3[sub.VertexNum];
				for (int i = 0; i < positions.Length; i++)
				{
					positions[i] = sub.SubVertexList[i].CalcPosition(Positions);
				}

				List<PolygonPart> parts = new List<PolygonPart>();
				for (int i = 0; i < m_parts.Count; i++)
				{
					PolygonPart s = sub.Parts[i];
					PolygonPart part = new PolygonPart(this, s.Name, null,
						s.PolygonOffset, s.PolygonNum, s.PositionIndexOffset, s.PositionIndexLength,
						0, 0,
						existUV ? s.PositionIndexOffset : 0, existUV ? s.PositionIndexLength : 0,
						0, 0);
					part.Material = m_parts[i].Material;
					parts.Add(part);
				}
				m_parts.Clear();
				m_parts.AddRange(parts);

				Positions = positions;
				m_posIdx = sub.m_posIdx;
				m_faceVertNum = sub.FaceVertNum;
				UV = sub.UV;
				m_uvIdx = sub.m_uvIdx;
				m_normals = null;
				m_normalIdx = null;
			}
		}
	}
}
