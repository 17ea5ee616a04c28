/*
 * Describes one run of faces inside a PolygonMesh and turns it into render data. The part's
 * offsets and lengths select its faces in Mesh.FaceVertNum and its slices of the mesh's per-corner
 * position, normal, UV and color index arrays. MakeControlPointIndex merges corners that share a
 * position and have near-equal normal and UV, using a RegVtxList, and fills FaceIndices,
 * ControlPointIndex and CornerControlPoint. TriangleIndex, VertexNum and ConnectPolygon read those
 * arrays, so MakeControlPointIndex must run first; TriangleIndex runs it on demand. ConnectPolygon
 * then maps the mesh's position-level connections onto vertex indices of parts in other meshes.
 */
namespace SydeZa
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Serialization;
	using UnityEngine;

	/// <summary>
	/// メッシュのポリゴングループ
	/// 同じマテリアルが適用されるポリゴンがグルーピングされている.
	/// </summary>
	public class PolygonPart
	{
		public string Name;

		public PolygonMesh Mesh;

		public LaMaterial Material = new LaMaterial();

		/// <summary>
		/// First face of this part in Mesh.FaceVertNum; the PolygonNum faces starting here belong
		/// to it.
		/// </summary>
		public int PolygonOffset;

		public int PolygonNum;

		/// <summary>
		/// Start of this part's corners in Mesh.PositionIndex; the normal, UV and color pairs below
		/// do the same for their index arrays. PositionIndexLength also sizes FaceIndices and the
		/// merged-vertex list, so it must cover every corner of the part.
		/// </summary>
		public int PositionIndexOffset;

		public int PositionIndexLength;

		public int NormalIndexOffset;

		public int NormalIndexLength;

		public int UVIndexOffset;

		public int UVIndexLength;

		public int ColorIndexOffset;

		public int ColorIndexLength;

		/// <summary>
		/// 正規化した頂点リスト
		/// このリストによってポリゴンの構成がされます
		/// </summary>
		public int[] ControlPointIndex;

		/// <summary>
		/// Merged-vertex indices whose position appears in Mesh.CornerPoint; empty when the mesh
		/// lists none.
		/// </summary>
		public int[] CornerControlPoint;

		/// <summary>
		/// One entry per part-local corner, in face order, holding that corner's merged-vertex
		/// index.
		/// </summary>
		public int[] FaceIndices;

		/// <summary>
		/// Keyed by a part of another mesh; each stored SConnect pairs a vertex index of this part
		/// with one of that part.
		/// </summary>
		private Dictionary<PolygonPart, List<SConnect>> m_connectPoints = new Dictionary<PolygonPart, List<SConnect>>();

		public PolygonPart(PolygonMesh mesh, string name, LaMaterial mtl, int polygonOffset, int polygonNum, int positionIndexOffset, int positionIndexLength, int normalIndexOffset, int normalIndexLength, int uvIndexOffset, int uvIndexLength, int colorIndexOffset, int colorIndexLength)
		{
			Mesh = mesh;
			Name = name;
			PolygonOffset = polygonOffset;
			PolygonNum = polygonNum;
			PositionIndexOffset = positionIndexOffset;
			PositionIndexLength = positionIndexLength;
			NormalIndexOffset = normalIndexOffset;
			NormalIndexLength = normalIndexLength;
			UVIndexOffset = uvIndexOffset;
			UVIndexLength = uvIndexLength;
			ColorIndexOffset = colorIndexOffset;
			ColorIndexLength = colorIndexLength;
		}

		/// <summary>
		/// Counts corners minus two per face, e.g. faces of 3 and 4 corners give 1 + 2 = 3
		/// triangles.
		/// </summary>
		public int TriangleNum
		{
			get
			{
				int count = 0;
				int polygonNum = this.PolygonNum;
				int[] faceVertNum = this.Mesh.FaceVertNum;
				for (int i = 0; i < polygonNum; i++)
				{
					count += faceVertNum[i + this.PolygonOffset] - 2;
				}

				return count;
			}
		}

		public int[] TriangleIndex
		{
			get
			{
				// The merged-vertex data is built on first use; later reads reuse it until
				// MakeControlPointIndex is called again.
				if (FaceIndices == null)
				{
					MakeControlPointIndex();
				}

				var count = this.TriangleNum * 3;
				var offset = 0;
				var indices = new int[count];
				count = 0;
				var polygonNum = this.PolygonNum;
				var faceVertNum = this.Mesh.FaceVertNum;
				// Splits each face into a strip that alternates between the two ends of its corner
				// loop. For a quad with corners 0..3, j=0 yields corners 3,1,0 and j=1 yields
				// 2,1,3, so each triangle lists its corners in the reverse of the face's order. A
				// new array is built on every read.
				for (int i = 0; i < polygonNum; i++)
				{
					int cornerCount = faceVertNum[i + this.PolygonOffset];
					int triangleCount = cornerCount - 2;
					for (int j = 0; j < triangleCount; j++)
					{
						bool evenStep = (j & 1) == 0;
						for (int k = 0; k < 3; k++)
						{
							int relativeCorner = 0;
							if (evenStep)
							{
								if (k != 0)
								{
									if (k != 1)
									{
										if (k == 2)
										{
											relativeCorner = -(j / 2);
										}
									}
									else
									{
										relativeCorner = j / 2 + 1;
									}
								}
								else
								{
									relativeCorner = -(j / 2) - 1;
								}
							}
							else
							{
								if (k != 0)
								{
									if (k != 1)
									{
										if (k == 2)
										{
											relativeCorner = -((j + 1) / 2);
										}
									}
									else
									{
										relativeCorner = (j + 1) / 2;
									}
								}
								else
								{
									relativeCorner = (j + 1) / 2 + 1;
								}
							}

							// Adding cornerCount before the modulo keeps the negative offsets in range,
							// so -1 maps to the face's last corner.
							var shiftedCorner = relativeCorner + cornerCount;
							var cornerIndex = offset + shiftedCorner % cornerCount;
							indices[count] = this.FaceIndices[cornerIndex];
							count++;
						}
					}

					// offset marks where the next face's corners start inside FaceIndices.
					offset += this.Mesh.FaceVertNum[i + this.PolygonOffset];
				}

				return indices;
			}
		}

		public int VertexNum
		{
			get
			{
				// Needs MakeControlPointIndex to have run; before that ControlPointIndex is null.
				return this.ControlPointIndex.Length;
			}
		}

		/// <summary>
		/// このポリゴングループを複製する
		/// </summary>
		public PolygonPart Clone(PolygonMesh mesh)
		{
			// The new part gets the ranges and name but no merged-vertex arrays or connections
			// until MakeControlPointIndex and ConnectPolygon run on it.
			return new PolygonPart(mesh, this.Name, this.Material.Clone(), this.PolygonOffset, this.PolygonNum, this.PositionIndexOffset, this.PositionIndexLength, this.NormalIndexOffset, this.NormalIndexLength, this.UVIndexOffset, this.UVIndexLength, this.ColorIndexOffset, this.ColorIndexLength);
		}

		/// <summary>
		/// コントロールポイントとのインデックスマップを作る
		/// </summary>
		public void MakeControlPointIndex()
		{
			// One bucket per mesh position, and room for one merged vertex per corner in the worst
			// case.
			RegVtxList regVtxList = new RegVtxList(this.Mesh.Positions.Length, this.PositionIndexLength);
			int cornerOffset = 0;
			int polygonNum = this.PolygonNum;
			HashSet<int> cornerSet = new HashSet<int>();
			Dictionary<int, int> cornerPoints = new Dictionary<int, int>();
			if (this.Mesh.CornerPoint != null)
			{
				// Used only as a lookup set; a repeated position in Mesh.CornerPoint makes Add
				// throw.
				foreach (var key in this.Mesh.CornerPoint)
				{
					cornerPoints.Add(key, key);
				}
			}

			var faceIndices = new int[this.PositionIndexLength];
			// One struct is reused for every corner; Identity starts it with zero UV, so without a
			// UV index the UV stays zero, and color never takes part in merging.
			var vertex = RegVtx.Identity;
			var hasUV = this.Mesh.UVIndex != null && this.UVIndexLength > 0;
			var hasColor = this.Mesh.ColorIndex != null && this.ColorIndexLength > 0;
			var hasUVOrColor = hasUV || hasColor;
			for (int i = 0; i < polygonNum; i++)
			{
				int cornerCount = this.Mesh.FaceVertNum[i + this.PolygonOffset];
				for (int j = 0; j < cornerCount; j++)
				{
					int corner = j + cornerOffset;
					vertex.PositionIndex = this.Mesh.PositionIndex[corner + this.PositionIndexOffset];
					vertex.Normal = this.Mesh.Normals[this.Mesh.NormalIndex[corner + this.NormalIndexOffset]].vector3;
					// RegVtx overwrites CPIndex with its cpIndex argument, so a newly stored
					// vertex keeps the part-local corner rather than this offset value.
					vertex.CPIndex = corner + this.PositionIndexOffset;
					int vertexIndex;
					if (hasUVOrColor)
					{
						if (hasUV)
						{
							vertex.UV = this.Mesh.UV[this.Mesh.UVIndex[corner + this.UVIndexOffset]].vector2;
						}

						// Returns an existing vertex index when this position already has a
						// near-equal normal and UV, otherwise a new one.
						vertexIndex = regVtxList.RegVtx(ref vertex, corner);
					}
					else
					{
						vertex.UV = Vector2.zero;
						vertexIndex = regVtxList.RegVtx(ref vertex, corner);
					}

					faceIndices[corner] = vertexIndex;
					int item;
					if (cornerPoints.TryGetValue(vertex.PositionIndex, out item))
					{
						cornerSet.Add(vertexIndex);
					}
				}

				cornerOffset += cornerCount;
			}

			this.CornerControlPoint = cornerSet.ToArray<int>();
			this.FaceIndices = faceIndices;
			// For each merged vertex in creation order, the part-local corner that first produced
			// it.
			this.ControlPointIndex = regVtxList.VertexList.Take(regVtxList.VertexNum).Select((x) => x.CPIndex).ToArray();
		}

		public Dictionary<PolygonPart, List<SConnect>> ConnectPoints
		{
			get
			{
				return this.m_connectPoints;
			}
		}

		public void ConnectPolygon()
		{
			// SelfID and TargetID are compared with position indices, while the pairs stored in
			// m_connectPoints use vertex indices. This part and every target part need
			// CornerControlPoint built first. Entries accumulate across calls; nothing here clears
			// m_connectPoints.
			foreach (KeyValuePair<ConnectTargetInfo, List<SConnect>> connects in this.Mesh.ConnectPoints)
			{
				var polyMesh = connects.Key.PolyMesh;
				var cnctList = connects.Value;
				foreach (SConnect sconnect in cnctList)
				{
					foreach (int cornerPoint in this.CornerControlPoint)
					{
						var positionIndex = this.Mesh.PositionIndex[this.ControlPointIndex[cornerPoint]];
						if (sconnect.SelfID == positionIndex)
						{
							foreach (var targetPart in polyMesh.Parts)
							{
								PolygonPart key = null;
								List<SConnect> list = null;
								foreach (var targetCornerPoint in targetPart.CornerControlPoint)
								{
									// Every matching corner in every target part is recorded, so
									// one position can yield several pairs.
									if (sconnect.TargetID == polyMesh.PositionIndex[targetPart.ControlPointIndex[targetCornerPoint]])
									{
										key = targetPart;
										if (!this.m_connectPoints.TryGetValue(key, out list))
										{
											list = new List<SConnect>();
											this.m_connectPoints.Add(key, list);
										}

										list.Add(new SConnect(cornerPoint, targetCornerPoint));
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
