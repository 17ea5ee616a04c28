/*
 * Rebuilds a polygon mesh's deformed vertex positions each update and keeps its shape targets and
 * per-vertex tangents. UpdateDeform copies the base Positions into m_positionDeformed, then adds
 * shape offsets, move offsets, the model transform and the envelope, stopping at the requested
 * ConstructionHistory stage. Each shape is sparse: vertex indices paired with absolute target
 * positions. The editing methods bake pending MoveVertex offsets into a shape and then zero
 * MoveVertex. MakeTangentEdge picks one outgoing edge per vertex into DirUEdge, and
 * SetTangentFromDirUEdge rebuilds tangents from those edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeZa
{
	public class ControlMesh : PolygonMesh
	{
		public enum ETangentCalcType { A, B }
		bool m_normalizedDepth = false;//For Action
		ETangentCalcType m_tangentType = ETangentCalcType.A;

		/// <summary>
		/// Defaults to bilinear weight interpolation and a linear weight of 0, which in linear mode
		/// selects the first shape alone.
		/// </summary>
		public ControlMesh()
		{
			m_shapeWeight.InterpType.Value = (int)EShapeWeightInterpType.SHAPE_INTERP_BILINEAR;
			m_shapeWeight.AnimMode = EShapeAnimMode.SHAPE_ANIM_AVERAGE;
			m_shapeWeight.LinearWeight.Value = 0.0f;
		}

		bool m_normalizedTangent = true;
		public bool NormalizedTangent
		{
			get { return m_normalizedTangent; }
			set { m_normalizedTangent = value; }
		}

		#region ACTION
		public bool NormalizedDepth
		{
			get { return m_normalizedDepth; }
			set { m_normalizedDepth = value; }
		}
		public ETangentCalcType TangentType
		{
			get { return m_tangentType; }
			set { m_tangentType = value; }
		}

		string m_connectTarget;
		public string ConnectTarget
		{
			get { return m_connectTarget; }
			set { m_connectTarget = value; }
		}

		public int GetShapeIndex(string name)
		{
			for (int i = 0; i < ShapeList.Count; i++)
			{
				if (ShapeList[i].Name == name)
					return i;
			}
			return -1;
		}

		public IndexedShapeData FindShape(string name)
		{
			for (int i = 0; i < ShapeList.Count; i++)
			{
				if (ShapeList[i].Name == name)
					return ShapeList[i];
			}
			return null;
		}
		#endregion ACTION

		#region 形状アニメ

		public ShapeWeight ShapeWeight
		{
			get { return m_shapeWeight; }
			set { m_shapeWeight = value; }
		}

		ShapeWeight m_shapeWeight = new ShapeWeight();//テールシフトからもらう

		#endregion

		
		//==================================================
		#region Update

		public void InitFirstVertex()//initialize 02/12
		{
			//Positionはフレームごとに変化する
			m_positionTmp = m_positionDeformed.ToArray();
			
			// m_positionDeformed must already exist, so UpdateDeform has to run first. MoveVertex
			// is reset to zero offsets before the tangents are rebuilt from DirUEdge.
			CalcTangent();
			if (Tangents == null)
				Tangents = new Float3[m_positionDeformed.Length];

			MoveVertex = new Float3[m_positionDeformed.Length];
			SetTangentFromDirUEdge();
		}

		/// <summary>
		/// 面数
		/// </summary>
		public int FaceIndicesSum
		{
			get
			{
				// This is the length of the flat PositionIndex array, which is the sum of the
				// corner counts of all faces.
				return PositionIndex.Length;
			}
		}

		//無変形で全体テールシフトしていた
		public virtual void Update(Patch patch, AtModel atModel, float elapsed, Skeleton skel, ConstructionHistory ch)
		{
			UpdateDeform(patch, atModel, elapsed, skel, ch);
		}
		#endregion

		#region 形状
		/// <summary>
		/// パッチ形状初期化
		/// </summary>
		public void UpdateDeform(Patch patch, AtModel atModel, float elapsed, Skeleton skel, ConstructionHistory ch)
		{
			// 変形済み座標 当該パッチ.初期化
			if (m_positionDeformed == null)
			{
				m_positionDeformed = new Float3[Positions.Length];
			}
			// Base positions are copied in on every call, so the previous frame's offsets are
			// discarded before the stages below add theirs.
			Positions.CopyTo(m_positionDeformed, 0);

			// スキップ処理
			if (ch == ConstructionHistory.None)
				return;

			// 形状アニメ 更新
			UpdateShape();
			// Shape and MoveVertex offsets are added before UpdateTransform, and UpdateEnvl runs
			// after it. Modeling stops after the transform, while Animation and Result also apply
			// the envelope.
			UpdateMoveVertex();
			UpdateTransform(atModel);

			if (ch == ConstructionHistory.Modeling)
				return;

			UpdateEnvl(skel, 1.0f);

			if (ch == ConstructionHistory.Animation)//animation
				return;

			if (ch == ConstructionHistory.Result)//result
				return;
		}

		public void SetTangentFromDirUEdge()
		{
			// For vertex i, DirUEdge holds the start index at i*2 and the end index at i*2+1. Each
			// tangent therefore points along that vertex's chosen edge in the current deformed
			// positions.
			if (TangentType == ETangentCalcType.A && DirUEdge != null)
			{
				int count = VertexNum;

				var dir_u_edge = DirUEdge;
				if (NormalizedTangent)
				{
					for (int i = 0; i < count; i++)
					{
						Tangents[i] = m_positionDeformed[dir_u_edge[i * 2 + 1]] - m_positionDeformed[dir_u_edge[i * 2 + 0]];
						Tangents[i].Normalize();
					}
				}
				else
				{
					for (int i = 0; i < count; i++)
					{
						Tangents[i] = m_positionDeformed[dir_u_edge[i * 2 + 1]] - m_positionDeformed[dir_u_edge[i * 2 + 0]];
					}
				}
			}
		}

		public void MakeTangentEdge()
		{
			if (m_uvIdx != null && m_uvIdx.Count() > 0 && UV != null && UV.Length > 1)//2016/02/02 uvが0なら接線計算できない
			{
				CalcTangent();//接線計算 方向曲線作成時
				DirUEdge = new int[m_positionDeformed.Length * 2];
				float[] length = new float[m_positionDeformed.Length];
				for (int i = 0; i < m_positionDeformed.Count(); i++)
				{
					// Starting at float.MinValue means a vertex's first edge is always taken, even
					// when its dot product is negative.
					length[i] = float.MinValue;//ゼロ強制ではなくマイナス
				}

				int polOffset = 0;
				for (int i = 0; i < FaceVertNum.Count(); i++)
				{
					int polCount = FaceVertNum[i];
					for (int j = 0; j < polCount; j++)
					{
						int p0Index = PositionIndex[polOffset + j];
						// The modulo wraps the last corner back to the first. For example, face
						// 4,7,9 yields edges 4→7, 7→9 and 9→4.
						int p1Index = PositionIndex[polOffset + (j + 1) % polCount];

						Float3 vector = m_positionDeformed[p1Index] - m_positionDeformed[p0Index];
						vector.Normalize();

						float dot = Float3.Dot(Tangents[p0Index], vector);
						// Each vertex keeps the outgoing edge best aligned with its tangent across
						// all faces. Using <= lets a later equal edge replace an earlier one. A
						// vertex that starts no edge keeps the pair (0,0).
						if (length[p0Index] <= dot)
						{
							length[p0Index] = dot;
							DirUEdge[p0Index * 2 + 0] = p0Index;
							DirUEdge[p0Index * 2 + 1] = p1Index;
						}
					}
					polOffset += polCount;
				}
			}
			else
			{
			}
		}
		#endregion

		//--------------------------
		//shapes

		/// <summary>
		/// シェイプ生成(差分)
		/// </summary>
		public IndexedShapeData MakeShape()
		{
			// Builds a shape from the pending MoveVertex offsets but does not add it to ShapeList.
			// Vertices with a nonzero offset get absolute targets, and MoveVertex is then cleared.
			IndexedShapeData result = new IndexedShapeData();
			Positions.CopyTo(m_positionDeformed, 0);
			int ptNum = VertexNum;

			List<Float3> shapePositions = new List<Float3>();
			List<int> indices = new List<int>();

			for (int i = 0; i < ptNum; i++)
			{
				if (MoveVertex[i].Length() > 0)
				{
					shapePositions.Add(m_positionDeformed[i] + MoveVertex[i]);
					indices.Add(i);
				}
			}
			result.Positions = shapePositions.ToArray();
			result.PositionIndices = indices.ToArray();

			m_existMoveVertex = false;
			for (int i = 0; i < ptNum; i++)
			{
				MoveVertex[i] = Float3.Zero;
			}
			return result;
		}

		public IndexedShapeData OverrideShape(IndexedShapeData shape)
		{
			Positions.CopyTo(m_positionDeformed, 0);	//元々のシェープに戻して再度計算
			// Each target becomes an offset from base and is added to the pending offset. For
			// example, base (1,0,0), target (1,2,0) and pending (0,1,0) give (0,3,0).
			for (int i=0; i<shape.PositionIndices.Length; ++i)
			{
				int idx				= shape.PositionIndices[i];
				MoveVertex[idx]		+= shape.Positions[i] - m_positionDeformed[idx];
			}
			return MakeShape();
		}

		public void AddShape0()
		{
			// The empty Default shape gets weight 0, so adding it changes no positions.
			if (ShapeList.Count==0)
			{
				IndexedShapeData shape = new IndexedShapeData("Default");
				shape.Positions = new Float3[0];
				shape.PositionIndices = new int[0];
				ShapeList.Add(shape);
				ShapeWeight.Weights.Add(new FloatObj(0f));
			}
		}

		public IndexedShapeData AddShape(IndexedShapeData shape)
		{
			int vertNum = VertexNum;
			// Pending offsets are dropped first, so the new shape holds only the given targets,
			// measured against the current Positions.
			for (int i = 0; i < vertNum; i++)
				MoveVertex[i] = Float3.Zero;

			for (int i = 0; i < shape.PositionIndices.Length; i++)
			{
				int idx = shape.PositionIndices[i];
				MoveVertex[idx] = shape.Positions[i] - Positions[idx];
			}
			IndexedShapeData r = AddShape();

			if(r!=null)
				r.Name = shape.Name;
			
			return r;
		}

		public IndexedShapeData AddShape()
		{
			IndexedShapeData result = new IndexedShapeData(ShapeList.Count.ToString());
			int ptNum = VertexNum;

			List<Float3> shapePositions = new List<Float3>();
			List<int> indices = new List<int>();

			for (int i = 0; i < ptNum; i++)
			{
				// Offsets of length 0.0001 or less count as unmoved and are left out.
				if (MoveVertex[i].Length() > 0.0001f)
				{
					shapePositions.Add(Positions[i] + MoveVertex[i]);
					indices.Add(i);
				}
			}

			result.Positions = shapePositions.ToArray();
			result.PositionIndices = indices.ToArray();
			ShapeList.Add(result);

			// Weights are indexed by shape, so each shape needs one. New entries start at 1.0, so
			// a new shape applies fully in weighted mode.
			while (m_shapeWeight.Weights.Count < ShapeList.Count)
			{
				//ノリでシェープを加えていくと、ウエイトの数が四元数スプラインの変数の数と食い違うので足す
				m_shapeWeight.Weights.Add(new FloatObj(1.0f));
			}

			m_existMoveVertex = false;
			for (int i = 0; i < ptNum; i++)
			{
				MoveVertex[i] = Float3.Zero;
			}

			return result;
		}

		//ドラッグで移動した点の集合にシェイプがあるので、まるごと削除する処理
		public void RemoveTagDeform(int shapeID)
		{
			// Removes every entry whose vertex is in SelectPoints, so those vertices fall back to
			// the base position when the shape is applied.
			IndexedShapeData shape = ShapeList[shapeID];
			List<Float3> newPos = shape.Positions.ToList();
			List<int> newIndex = shape.PositionIndices.ToList();

			for (int i = 0; i < newIndex.Count; i++)
			{
				int idx = newIndex[i];
				foreach (int p in SelectPoints)
				{
					if (idx == p)
					{
						newPos.RemoveAt(i);
						newIndex.RemoveAt(i);
						// After RemoveAt, the loop steps back so it checks the entry that shifted
						// into slot i. Both lists lose the same slot, which keeps them aligned.
						i--;
						break;
					}
				}
			}
			shape.Positions = newPos.ToArray();
			shape.PositionIndices = newIndex.ToArray();
		}

		public void ReplaceShape(int id)//シェイプのリセット
		{
			int count = VertexNum;
			IndexedShapeData shape = ShapeList[id];
			List<int> index = new List<int>();
			List<Float3> pos = new List<Float3>();
			// The shape is rebuilt as base positions overridden by its stored targets, plus
			// pending MoveVertex. Only vertices more than 0.0001 from base are kept, so a target
			// cancelled by MoveVertex is dropped.
			Float3[] nowPos = Positions.ToArray();
			for (int i = 0; i < shape.PositionIndices.Length; i++)
			{
				int ver = shape.PositionIndices[i];
				nowPos[ver] = shape.Positions[i];
			}
			for (int i = 0; i < count; i++)
			{
				nowPos[i] += MoveVertex[i];
				if ((nowPos[i] - Positions[i]).Length() > 0.0001f)
				{
					index.Add(i);
					pos.Add(nowPos[i]);
				}
			}
			shape.PositionIndices = index.ToArray();
			shape.Positions = pos.ToArray();

			m_existMoveVertex = false;
			for (int i = 0; i < count; i++)
			{
				MoveVertex[i] = Float3.Zero;
			}
		}

		public void ReplaceShape(IndexedShapeData dst, IndexedShapeData src)
		{
			// The arrays are shared, not copied, so element changes made through one shape show in
			// the other.
			dst.PositionIndices = src.PositionIndices;
			dst.Positions = src.Positions;
		}

		//--------------------------
		//Update

		void UpdateShape()
		{
			if (ShapeList != null && ShapeList.Count > 0)
			{
				if(m_shapeWeight.InterpType.Value == (int)EShapeWeightInterpType.SHAPE_INTERP_LIENAR)
					update_shape_linear();
				else
					update_shape_weight();
			}
		}

		void update_shape_linear()
		{
			float linearWeight				= m_shapeWeight.LinearWeight.Value;
			int num							= ShapeList.Count();
			float num_f						= num;
			int fraction					= (int)linearWeight;
			float fraction_f				= fraction;
            float wf1, wf2; int shape1, shape2;

            // With 3 shapes, a linear weight of 1.25 gives shape 1 a weight of 0.75 and shape 2 a
            // weight of 0.25. A weight of 0 or below uses shape 0 alone, and num-1 or above uses
            // the last shape alone. In both clamped cases shape2 equals shape1 with weight 0, so
            // the second loop adds nothing.
            if (linearWeight <= 0)
			{
				linearWeight	= 0;
				wf1				= 1.0f;
				wf2				= 0f;
				shape1			= 0;
				shape2			= 0;
			}
			else if(linearWeight >= num_f - 1)
			{
				linearWeight	= num_f;
				wf1				= 1.0f;
				wf2				= 0f;
				shape1			= num - 1;
				shape2			= num - 1;
			}
			else
			{
				wf1				= 1.0f - (linearWeight - fraction_f);
				wf2				= linearWeight - fraction_f;
				shape1			= fraction;
				shape2			= fraction + 1;
			}

			int targetIndicesNum = ShapeList[shape1].PositionIndices.Length;
			for (int i = 0; i < targetIndicesNum; i++)
			{
				int pointIndex = ShapeList[shape1].PositionIndices[i];
				// Target minus base, scaled by the weight, is added to m_positionDeformed, so it
				// stacks on any earlier offsets.
				m_positionDeformed[pointIndex] += (ShapeList[shape1].Positions[i] -	Positions[pointIndex]) * wf1;
			}

			targetIndicesNum = ShapeList[shape2].PositionIndices.Length;
			for (int i = 0; i < targetIndicesNum; i++)
			{
				int pointIndex = ShapeList[shape2].PositionIndices[i];
				m_positionDeformed[pointIndex] +=(ShapeList[shape2].Positions[i] -	Positions[pointIndex]) * wf2;
			}
		}

		void update_shape_weight()
		{
			int shapeCount = ShapeList.Count();
			for (int s = 0; s < shapeCount; s++)
			{
				float weight = m_shapeWeight.Weights[s].Value;
				// Shapes with zero weight are skipped. Negative weights push vertices away from
				// the target.
				if (Math.Abs(weight) > 0.0f)
				{
					var Indices = ShapeList[s].PositionIndices;
					var Shapes = ShapeList[s].Positions;
					for (int i = 0, row = Indices.Length; i < row; i++)
					{
						int pointIndex = Indices[i];
						m_positionDeformed[pointIndex] += (Shapes[i] - Positions[pointIndex]) * weight;
					}
				}
			}
		}

		public void UpdatePuruPuru(Patch patch, float elapsed)
		{
			foreach (var cluster in PointClusters)
			{
				if (cluster.PuruPuru != null)
				{
					// Each cluster's PuruPuru is deformed with the elapsed time before it is
					// updated.
					cluster.PuruPuru.Deform(this, cluster, elapsed);
					cluster.PuruPuru.Update(patch, this, cluster);
				}
			}
		}

		public int[] GetAroundIndices(int idx)
		{
			// The neighbours are looked up through PointNeighborPolygon together with the flat
			// PositionIndex array.
			return PointNeighborPolygon[idx].NeighborPoints(PositionIndex);
		}
	}
}
