/*
 * Adds a damped spring wobble to a cluster of mesh vertices. Init stores each cluster vertex's
 * starting position and its ring of neighbours. Each frame, Deform turns the vertex's movement
 * since the previous frame into spring velocity and offset. Update then adds that offset to
 * ControlMesh.PositionDeformed, split into tangent and normal parts with separate gains. Deform
 * must run before Update within a frame, and Reset makes movement count for nothing during the
 * next three Update calls.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	/**
	 * 頂点をぷるぷるさせる
	 */
	public class VertexPuruPuru
	{
		/// <summary>
		/// Per-vertex state, indexed in the same order as clus.Indices.
		/// </summary>
		internal struct PuruVertInfo{
			public Float3 Velocity;
			public Float3 DeformPos;
			public Float3 PrevPos;
			public int[] AroundIndex;
			public Float3 Normal;
		}
		private bool m_isMute;
		private PuruVertInfo[] m_puruVertInfo;
		/// <summary>
		/// Update calls remaining during which movement is ignored; Reset sets it to 3.
		/// </summary>
		private int m_coolDown;

		/// <summary>
		/// Gain from movement to velocity: a 0.1-unit step at elapsed 1/60 subtracts 0.1 from
		/// velocity in that direction, so the offset lags opposite to the motion.
		/// </summary>
		public float Influence = 60.0f;
		/// <summary>
		/// Gains for the part of the offset perpendicular to the normal and for the part along it.
		/// </summary>
		public float AmplitudeH = 1.0f;
		public float AmplitudeV = 0.1f;
		/// <summary>
		/// Pull per second back toward zero offset.
		/// </summary>
		public float Spring = 200.0f;
		public float Attenuation = 0.1f;
		/// <summary>
		/// Caps on velocity length and offset length; longer vectors are rescaled to the cap and
		/// keep their direction.
		/// </summary>
		public float MaxSpeed = 100.0f;
		public float MaxDeform = 1.0f;

		public VertexPuruPuru()
		{
		}

		public bool IsMute
		{
			get{ return m_isMute; }
			set{ m_isMute = value; }
		}

		/**
		 * 変形不可な頂点を登録する
		 */
		public void Init(ControlMesh shell, PointCluster clus)
		{
			// 変形情報初期化
			m_puruVertInfo = new PuruVertInfo[clus.Indices.Length];
			for (int i = 0; i < clus.Indices.Length; i++)
			{
				m_puruVertInfo[i].PrevPos = shell.PositionDeformed[clus.Indices[i]];
				// Ring of neighbouring vertex indices, used by calc_normal.
				m_puruVertInfo[i].AroundIndex = shell.GetAroundIndices(clus.Indices[i]);
			}
		}
		/**
		 * リセットする
		 */
		public void Reset()
		{
			for (int i = 0; i < m_puruVertInfo.Length; i++)
			{
				m_puruVertInfo[i].DeformPos = Float3.Zero;
				m_puruVertInfo[i].Velocity = Float3.Zero;
			}

			m_coolDown = 3;
		}

		/**
		 * 変形処理
		 */
		public void Deform(ControlMesh shell, PointCluster clus, float elapsed)
		{
			if (IsMute){
				return;
			}

			int vertNum = clus.Indices.Length;

			Float3[] pos = shell.PositionDeformed;
			int[] idx = clus.Indices;

			// シリアル実行
			for (int i = 0; i < vertNum; i++)
			{
				deform_vert(ref pos[idx[i]], ref m_puruVertInfo[i],
					shell,
					elapsed);
			}
		}

		// 頂点変形処理
		internal void deform_vert( ref Float3 pos, ref PuruVertInfo info, ControlMesh shell ,float elapsed)
		{
			// diff is this frame's movement; it is zeroed during cool-down, so a jump right after
			// Reset adds no velocity.
			Float3 diff = pos - info.PrevPos;
			if (m_coolDown > 0){
				diff = Float3.Zero;
			}

			// ドップラー系の計算に比例している
			info.Velocity -= diff * Influence * elapsed;

			// ばね定数をはたらかせる
			info.Velocity -= info.DeformPos * Spring * elapsed;

			// 抵抗
			info.Velocity.X = FloatUtil.Attenuation(info.Velocity.X, elapsed * Attenuation);
			info.Velocity.Y = FloatUtil.Attenuation(info.Velocity.Y, elapsed * Attenuation);
			info.Velocity.Z = FloatUtil.Attenuation(info.Velocity.Z, elapsed * Attenuation);

			// 最大速度制限
			float len = info.Velocity.Length();
			if (MaxSpeed < len){
				info.Velocity = info.Velocity / len * MaxSpeed;
			}

			// 変形量の計算
			info.DeformPos += info.Velocity * elapsed;

			// 変形限界
			float len2 = info.DeformPos.Length();
			if (MaxDeform < len2){
				info.DeformPos = info.DeformPos / len2 * MaxDeform;
			}

			// Stored before Update adds the offset to the mesh.
			info.PrevPos = pos;

			// 法線方向
			Float3 nor = calc_normal( ref info.AroundIndex ,shell );
			nor.Normalize();
			info.Normal = nor;
		}

		/**
		 * 変形を反映する
		 */
		public void Update(Patch patch, ControlMesh shell, PointCluster clus)
		{
			if (IsMute)
			{
				return;
			}
			if (patch == null)
			{
				return;
			}
			
			// 変形反映
			int vertNum = clus.Indices.Length;
			int[] idx = clus.Indices;

			float amp_h = AmplitudeH;
			float amp_v = AmplitudeV;

			for (int i = 0; i < vertNum; i++)
			{
				Float3 nor = m_puruVertInfo[i].Normal;

				// Splits the offset: the normal component is scaled by AmplitudeV and the rest by
				// AmplitudeH, so with the defaults the tangential wobble is ten times stronger.
				float dot = Float3.Dot(m_puruVertInfo[i].DeformPos, nor);
				shell.PositionDeformed[idx[i]] += (m_puruVertInfo[i].DeformPos - nor * dot) * amp_h;
				shell.PositionDeformed[idx[i]] += nor * dot * amp_v;
			}

			if (m_coolDown > 0)
			{
				m_coolDown--;
			}
		}

		// 法線計算
		private Float3 calc_normal(ref int[] aAround, ControlMesh mesh)
		{
			// Sums the cross products of consecutive ring positions, including the wrap-around
			// pair, which gives twice the ring polygon's vector area along its normal; an empty
			// ring would index out of range.
			int max = aAround.Length;
			Float3[] poss = mesh.PositionDeformed;

			Float3 a, b;
			int t0 = aAround[max - 1];
			int t1 = aAround[0];
			Float3.Cross( ref poss[t0], ref poss[t1], out a );
			for (int i = 0; i < max-1; i++)
			{
				t0 = aAround[i];
				t1 = aAround[i+1];

				Float3.Cross( ref poss[t0], ref poss[t1], out b );
				a += b;
			}

			return a;
		}

	}
}
