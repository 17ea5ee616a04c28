/*
 * Builds a subdivided copy of a PolygonMesh and binds other meshes' vertices to its surface.
 * Create derives the subdivided vertex list, indices, per-part ranges and, optionally, UVs from
 * the source mesh; each subdivided vertex is a weighted mix of source vertices. Attach collects
 * the vertices of visible faces and evaluates them against a patch's positions and normals. It
 * then calls AttachVertex for every vertex of the given meshes and of their shapes. AttachVertex
 * picks the nearest sampled vertex by a mix of lateral and along-normal distance, then refines a
 * (u,v) point on the neighbouring quads through GetNearSub, halving the step on each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SydeZa
{
	/**
	 * 分割ポリゴンモデル
	 */
	public class SubPolygonMesh : PolygonMesh
	{
		/// <summary>
		/// Weights in the distance score: lateral offset from a normal line counts three times as
		/// much as distance along it; ratioDepth is also the first (u,v) step in AttachVertex.
		/// </summary>
		const float ratioDistance = 0.75f;
		const float ratioDepth = 0.25f;
		/// <summary>
		/// One weighted mix of source vertices for each subdivided vertex.
		/// </summary>
		private SubVertexList m_subVertexList;
		/// <summary>
		/// Each level multiplies a face's vertex count by 4 in Attach.
		/// </summary>
		int SubdivisionLevel;

		public SubPolygonMesh()
		{
		}

		public override int VertexNum
		{
			get
			{
				return m_subVertexList.Count;
			}
		}

		public SubVertexList SubVertexList
		{
			get
			{
				return m_subVertexList;
			}
		}

		/// <summary>
		/// Identity mapping: source vertex i maps to itself with weight 1, so the subdivision
		/// starts directly from the source mesh.
		/// </summary>
		static public SubPolygonMesh Create( PolygonMesh src ,bool existUV,int level)
		{
			SubVertexList subvts = new SubVertexList(src.Positions.Length);
			for (int i = 0, l = src.Positions.Length; i < l; i++)
			{
				subvts[i].Add(i,1);
			}
			return Create( src, subvts, existUV, level );
		}

		/**
		 * 生成
		 */
		static public SubPolygonMesh Create( PolygonMesh src ,SubVertexList srcSubVertex,bool existUV,int level)
		{
			SubPolygonMesh dst = new SubPolygonMesh();
			dst.SubdivisionLevel = level;
			dst.m_subVertexList = src.CreateSubVertex( srcSubVertex );
			dst.m_posIdx = src.subPositionIndex();
			int faces = src.PositionIndex.Length;
			dst.FaceVertNum = src.subFaceVertexNum(faces);

			// offset counts corners in the subdivided mesh; each part's range begins where the
			// previous one ended, with four-times-larger values passed alongside. Parts with 12
			// and 8 corners get offsets 0 and 12, with 48 and 32 in the scaled pair.
			int offset = 0;
			foreach( PolygonPart p in src.Parts )
			{
				int vertNum = 0;
				for( int i = 0; i < p.PolygonNum; i++ )
				{
					vertNum += src.FaceVertNum[p.PolygonOffset + i];
				}
				PolygonPart sub = new PolygonPart(	dst, p.Name, p.Material.Clone(),
											offset, vertNum, offset*4, vertNum*4,
											0,0,0,0,0,0 );
				offset += vertNum;
				dst.Parts.Add( sub );
			}

			// UV
			if ( existUV ){
				// The UV arrays stay unset when existUV is false.
				src.subUV( out dst.UV ,out dst.m_uvIdx );
			}
			return dst;
		}

		/*
		 * 頂点を接続
		 *
		 *	x0			x0'	x1'
		 *	^			v  v
		 *	*-------p	*--*--p
		 *	|  ^		|  |  ^
		 *	v	|		*--*--+v
		 *	|	+p		|v	|
		 *	*-------p	*--*--p
		 *	  x1
		 */
		internal void GetNearSub( ref Float3 pos, float u, float v, float acRatio,
			SubVertex s, PolygonNode node,
			Float3[] basePos, Float3[] baseDir,
			ref float nearDist,ref PolygonNode ansNode, ref SubVertex ansSub,
			ref float nearU, ref float nearV,
			ref Float3 ansBasePos,ref Float3 ansBaseDir,
			ref float localNear,bool checkCtr)
		{
			// Samples a 3x3 grid around (u,v) spaced by acRatio: dir % 3 and dir / 3 give offsets
			// -1, 0 or 1 in u and v, and dir 4 is the centre, which callers skip with checkCtr
			// false.
			for( int dir = 0; dir < 9; dir++ )
			{
				if (!checkCtr && dir == 4){
					continue;
				}
				float uu = u + (dir % 3 - 1) * acRatio;
				float vv = v + (dir / 3 - 1) * acRatio;

				s.Clear();
				// The sample is a bilinear mix of the quad's four corners; at uu = vv = 0.5 each
				// corner weighs 0.25. uu and vv are not clamped, so samples may fall outside the
				// quad.
				s.Add( m_subVertexList[ m_posIdx[ node.IndexOffset + 0 ] ], (1 - uu) * (1 - vv) );
				s.Add( m_subVertexList[ m_posIdx[ node.IndexOffset + 1 ] ], (uu)     * (1 - vv) );
				s.Add( m_subVertexList[ m_posIdx[ node.IndexOffset + 2 ] ], (uu)     * (vv)     );
				s.Add( m_subVertexList[ m_posIdx[ node.IndexOffset + 3 ] ], (1 - uu) * (vv)     );
				Float3 subpos = s.CalcPosition( basePos );
				Float3 subdir = s.CalcPosition( baseDir );

				// 手先までの距離を求める
				float depth = Vector3Util.DistanceLineAndPoint(ref pos, ref subpos, ref subdir);

				// 距離
				float len = (pos - (subpos + subdir * depth)).Length();
				// Score: 0.75 times the distance from pos to the line along subdir, plus 0.25
				// times the along-line distance scaled by that direction's length; with a unit
				// direction, len 2 and depth 4 give 2.5.
				float dist = len * ratioDistance + Math.Abs(depth* subdir.Length()) * ratioDepth;
				// nearDist is shared across calls and decides the answer; localNear is per pass
				// and only sets where the next, finer grid is centred.
				if (dist < nearDist)
				{
					nearDist = dist;
					ansNode = node;
					// Cloned because s is a scratch object reused for every sample.
					ansSub = s.Clone();
					nearU = uu;
					nearV = vv;
					ansBasePos = subpos;
					ansBaseDir = subdir;
				}
				if (dist < localNear)
				{
					localNear = dist;
					nearU = uu;
					nearV = vv;
				}
			}
		}

		/**
		 * 付着する頂点を生成する
		 */
		internal LaVertex AttachVertex( Float3 pos, Float3[] subPos, Float3[] subDir, int[] subIdx,
			int faceCount,bool[] usePolygon,int accuracy,
			Float3[] basePos, Float3[] baseDir, Float3[] baseTangent )
		{
			int subPosNum = subPos.Length;
			LaVertex attVert;

			attVert = new LaVertex();

			// 最も近いスケルトンを探す(大雑把に)
			float nearDist = float.MaxValue;
			// First pass finds the sampled vertex with the lowest score; if subPos is empty,
			// nearIdx stays -1 and the LaVertex is returned unfilled.
			int nearIdx = -1;
			for (int i = 0; i < subPosNum; i++)
			{
				// 手先までの距離を求める
				float depth = Vector3Util.DistanceLineAndPoint(ref pos, ref subPos[i], ref subDir[i]);

				// 距離
				float len = (pos - (subPos[i] + subDir[i] * depth)).Length();
				float dist = len * ratioDistance + Math.Abs(depth * subDir[i].Length()) * ratioDepth;
				if (dist < nearDist)
				{
					nearDist = dist;
					nearIdx = i;
				}
			}
			if (nearIdx >= 0)
			{
				int pointKey = subIdx[nearIdx];

				NeighborPolygon neighborPolygon = PointNeighborPolygon[pointKey];

				List<PolygonNode> neighbor = neighborPolygon.Polygons;
				int neighborNum = neighbor.Count;

				PolygonNode nearPoly = PolygonNode.Invalid;
				SubVertex sEx = new SubVertex();
				// If no quad sample beats the first pass, the answer stays this vertex's own
				// weights at its sampled position.
				SubVertex nearSub = m_subVertexList[ pointKey ];
				float nearU = 0.5f;
				float nearV = 0.5f;
				// The first grid step is 0.25 and it halves after each pass: 0.25, 0.125, 0.0625
				// for accuracy 3.
				float acRatio = ratioDepth;
				Float3 basePos2 = subPos[ nearIdx ];
				Float3 baseDir2 = subDir[ nearIdx ];

				for (int acu = 0; acu < accuracy; acu++)
				{
					float minU = 0.5f, minV = 0.5f;
					float localNear = float.MaxValue;
					// Once a quad has won, later passes refine only that quad; until then every
					// visible neighbour is tried with its centre included.
					if (nearPoly.Index != PolygonNode.InvalidIndex){
						PolygonNode n = nearPoly;
						GetNearSub(ref pos, nearU, nearV, acRatio, sEx,
							n,
							basePos, baseDir, 
							ref nearDist, ref nearPoly, ref nearSub,
							ref minU, ref minV,
							ref basePos2, ref baseDir2,
							ref localNear, false);
					}else{
						// 近い(と思われる)面のみ近くなる点を求めて補間
						for (int i = 0; i < neighborNum; i++)
						{
							PolygonNode n = neighbor[i];

							// 表示する面でなければならない
							if (usePolygon[n.Index / faceCount] == false){
								continue;
							}

							GetNearSub(ref pos, nearU, nearV, acRatio, sEx,
								n,
								basePos, baseDir, 
								ref nearDist, ref nearPoly, ref nearSub,
								ref minU, ref minV,
								ref basePos2, ref baseDir2,
								ref localNear, true);

						}
					}
					// The next pass centres on this pass's best sample, even when it did not beat
					// the overall best.
					nearU = minU;
					nearV = minV;

					acRatio *= 0.5f;
				}

				// 面までの距離
				attVert.Depth = Vector3Util.DistanceLineAndPoint(ref pos, ref basePos2, ref baseDir2);

				// 面上の４頂点によるウェイト：上位４頂点
				attVert.WeightNum = nearSub.Weights.Count;
				attVert.Weights = nearSub.Weights.ToArray();
				attVert.Indices = nearSub.Indices.ToArray();

				// 付着開始時の頂点座標
				attVert.SetFitVertex( basePos, baseDir, baseTangent, pos);
			}

			return attVert;
		}

		/**
		 * 面に付着する
		 */
		internal void Attach( List<PolygonMesh> meshes, Patch patch , int accuracy )
		{
			Float3[] pos = patch.Positions;
			Float3[] nor = patch.Normals;
			Float3[] tan = patch.Tangents;

			// 近接保てん用のデータを生成する
			MakeEdge();

			// 分割数
			int dv = 1;
			// dv = 4^SubdivisionLevel sub-faces for each source face; level 2 gives 16.
			for( int i = 0; i < SubdivisionLevel; i++ )
			{
				dv *= 4;
			}

			// スケルトンを構成する頂点を重複を排除して求める
			int faceIndex = 0;
			int fo = 0;
			HashSet<int> vertSet = new HashSet<int>();
			bool[] usePolygon = new bool[patch.FaceVertNum.Length];
			// fo walks m_posIdx in step with the faces: at level 1, a 4-corner face takes 16
			// indices. Faces are numbered across shells in ShellList order, and usePolygon records
			// which ones belong to visible shells.
			foreach( AtModel aModel in patch.ShellList )
			{
				if ( aModel.Visibility.Value ){
					foreach( int v in aModel.Shell.FaceVertNum )
					{
						for( int i = 0; i < v * dv; i++ )
						{
							// The set drops vertices shared by several faces, so each one is
							// scored only once in AttachVertex.
							vertSet.Add( m_posIdx[ fo + i ] );
						}
						fo += v * dv;
						usePolygon[faceIndex] = true;
						faceIndex++;
					}
				}else{
					foreach( int v in aModel.Shell.FaceVertNum )
					{
						fo += v * dv;
						usePolygon[faceIndex] = false;
						faceIndex++;
					}
				}	
			}
			int[] subIdx = vertSet.ToArray();
			int subPosNum = subIdx.Length;
			Float3[] subPos = new Float3[subPosNum];
			Float3[] subDir = new Float3[subPosNum];
			for( int i = 0; i < subPosNum; i++ )
			{
				// Each sampled vertex is evaluated against the patch's current positions and
				// normals.
				subPos[i] = m_subVertexList[subIdx[i]].CalcPosition(pos);
				subDir[i] = m_subVertexList[subIdx[i]].CalcPosition(nor);
			}

			foreach( PolygonMesh m in meshes )
			{
				// 付着情報の生成
				int vertNum = m.VertexNum;
				LaVertex[] attVert = new LaVertex[vertNum];
				for( int i = 0; i < vertNum; i++ )
				{
					// Every vertex of each mesh, and of each of its shapes, is bound independently
					// against the same sampled set.
					attVert[i] = AttachVertex( m.Positions[i], subPos, subDir, subIdx, dv, usePolygon, accuracy,	pos, nor, tan );
				}
				m.LaVertices = attVert;

				foreach( IndexedShapeData s in m.ShapeList )
				{
					int vertNum2 = s.Positions.Length;
					LaVertex[] attVert2 = new LaVertex[vertNum2];
					for( int i = 0; i < vertNum2; i++ )
					{
						attVert2[i] = AttachVertex( s.Positions[i], subPos, subDir, subIdx, dv, usePolygon, accuracy, pos, nor, tan );
					}
					s.LaVertices = attVert2;
				}
			}
		}

	}
}
