/*
 * Extends the base skeleton with extra helper bones for the spine, neck, shoulders, arms, thighs
 * and knees, and poses them every frame from the base joints. InitSkeleton appends the helper
 * nodes after the 165 base bones in a fixed order, and CalcSkeletonCore walks that same order with
 * a running id, so the two must stay in step with each other and with ConstBoneNum. Spine helpers
 * follow two cardinal curves through five sampled points. Limb helpers are spread along each
 * segment with interpolated twist and optional bend scaling, four angle bones bulge the elbows and
 * knees, and neck helpers blend between two joints. CreateSkeletonBrush builds an instance with
 * fixed counts and initialises it.
 */
using SydeZa;
using System;

namespace SydeZa
{
	// ============================================================================
	/// <summary>
	/// LaSkeletonBrushのボーン計算部分
	/// </summary>
	public class LaSkeletonBrush : LaSkeleton3Sebo
	{
		// ========================================================================
		// 変数・定数
	    private static string[] s_alphabetJP = new string[]{ "Ａ", "Ｂ", "Ｃ", "Ｄ", "Ｅ", "Ｆ", "Ｇ", "Ｈ", "Ｉ", "Ｊ", "Ｋ", "Ｌ", "Ｍ", "Ｎ", "Ｏ", "Ｐ", "Ｑ", "Ｒ", "Ｓ", "Ｔ", "Ｕ", "Ｖ", "Ｗ", "Ｘ", "Ｙ", "Ｚ" };

		/// <summary>
		/// Helper counts per chain, fixed at construction; they size ConstBoneNum, the loops in
		/// InitSkeleton and the id walk in CalcSkeletonCore.
		/// </summary>
		protected int SeboneNum, KubiNum, JowanBoneNum, ZenwanBoneNum, MomoBoneNum, HizaBoneNum;

		/// <summary>
		/// Indexes NejireAngle, one slot per limb segment and side; Max is the slot count.
		/// </summary>
		private enum ENejire
		{
			/// <summary>
			/// Right jowan segment.
			/// </summary>
			JowanR,
			/// <summary>
			/// Left jowan segment.
			/// </summary>
			JowanL,
			/// <summary>
			/// Right zenwan segment.
			/// </summary>
			ZenwanR,
			/// <summary>
			/// Left zenwan segment.
			/// </summary>
			ZenwanL,
			/// <summary>
			/// Right momo segment.
			/// </summary>
			MomoR,
			/// <summary>
			/// Left momo segment.
			/// </summary>
			MomoL,
			/// <summary>
			/// Right hiza segment.
			/// </summary>
			HizaR,
			/// <summary>
			/// Left hiza segment.
			/// </summary>
			HizaL,
			/// <summary>
			/// Count of segments, used to size NejireAngle.
			/// </summary>
			Max
		}

		/// <summary>
		/// Per-segment twist state kept across frames, passed by ref so updates persist.
		/// </summary>
		public struct SNejire
		{
			/// <summary>
			/// Twist angle from the previous call, used to detect a jump larger than pi.
			/// </summary>
			public float PrevAng;
			/// <summary>
			/// Accumulated offset in whole turns of 2*pi added to the raw twist angle.
			/// </summary>
			public float NejireAng;
		}

		/// <summary>
		/// Curve through five spine sample points; the helper spine bones are placed on it.
		/// </summary>
		private PlotCurve SeboCurve;
		/// <summary>
		/// Curve through points offset from the spine points along an up axis, sampled at the same
		/// t to orient each spine helper.
		/// </summary>
		private PlotCurve SeboUpvCurve;
		/// <summary>
		/// One twist state per ENejire entry.
		/// </summary>
		private SNejire[] NejireAngle;
		/// <summary>
		/// Gates the twist unwrapping in the interpolation methods.
		/// </summary>
		private bool IsNejire;


		/// <summary>
		/// Stretch weight for both arm segments, multiplied by NobikiriValue[0] or [1].
		/// </summary>
		public FloatObj ArmStretch = new FloatObj( 0.2f );
		/// <summary>
		/// Bend offset for the jowan helpers, multiplied by MagariValue.
		/// </summary>
		public FloatObj UpperArmBend = new FloatObj( -0.2f );
		/// <summary>
		/// Per-axis scale reached at full bend on the jowan helpers; 1 means no change on that
		/// axis.
		/// </summary>
		public Vector3Obj UpperArmBendScale = new Vector3Obj( new Float3( 1.0f, 0.4f, 1.6f ) );
		/// <summary>
		/// Bend offset for the zenwan helpers.
		/// </summary>
		public FloatObj LowerArmBend = new FloatObj( -0.3f );
		/// <summary>
		/// Per-axis bend scale for the zenwan helpers.
		/// </summary>
		public Vector3Obj LowerArmBendScale = new Vector3Obj( new Float3( 1.0f, 0.6f, 1.6f ) );
		/// <summary>
		/// Stretch weight for both leg segments, multiplied by NobikiriValue[2] or [3].
		/// </summary>
		public FloatObj KneeStretch = new FloatObj( -0.2f );
		/// <summary>
		/// Bend offset for the momo helpers.
		/// </summary>
		public FloatObj UpperLegBend = new FloatObj( 0.5f );
		/// <summary>
		/// Per-axis bend scale for the momo helpers.
		/// </summary>
		public Vector3Obj UpperLegBendScale = new Vector3Obj( new Float3( 1.0f, 0.25f, 1.6f ) );
		/// <summary>
		/// Bend offset for the hiza helpers.
		/// </summary>
		public FloatObj KneeBend = new FloatObj( 0.2f );
		/// <summary>
		/// Per-axis bend scale for the hiza helpers.
		/// </summary>
		public Vector3Obj KneeBendScale = new Vector3Obj( new Float3( 1.0f, 0.8f, 1.5f ) );

		/// <summary>
		/// The V values drive the four angle bones through calc_hiji_hiza; this one is the arm
		/// stretch weight.
		/// </summary>
		public FloatObj ArmStretchV = new FloatObj( -0.2f );
		public FloatObj ArmBendV = new FloatObj( -0.3f );
		public Vector3Obj ArmBendVScale = new Vector3Obj( new Float3( 1.0f, 0.6f, 1.6f ) );
		/// <summary>
		/// Leg stretch weight for the knee angle bones.
		/// </summary>
		public FloatObj KneeStretchV = new FloatObj( 0.2f );
		public FloatObj KneeBendV = new FloatObj( -0.2f );
		public Vector3Obj KneeBendVScale = new Vector3Obj( new Float3( 1.0f, 0.8f, 1.5f ) );

		/// <summary>
		/// Enables the correction of the six twist reference vectors before the limb helpers are
		/// computed.
		/// </summary>
		public BoolObj KusyaX = new BoolObj( true );

		/// <summary>
		/// When false, both bend methods zero their stretch and bend inputs, leaving only twist and
		/// the length-based bulge.
		/// </summary>
		public BoolObj StretchDeform = new BoolObj( true );


		// ------------------------------------------------------------------------
		/// <summary>
		/// ボーン数計算.
		/// </summary>
		public override int ConstBoneNum
		{
			get
			{
				// 165 base bones plus every helper: spine, neck, both sides of each limb chain,
				// and 4 angle bones. With the factory counts 10, 3, 5, 5, 5, 5 this gives
				// 165+10+3+10+10+10+10+4 = 222, with helper ids from 165 to 221.
				return 165 + SeboneNum + KubiNum + JowanBoneNum * 2 + ZenwanBoneNum * 2 + MomoBoneNum * 2 + HizaBoneNum * 2 + 4;
			}
		}

		// ========================================================================
		/// <summary>
		/// コンストラクタ.
		/// </summary>
		public LaSkeletonBrush( int seboneNum, int kubiNum, int jowanBoneNum, int zenwanBoneNum, int momoBoneNum, int hizaBoneNum )
		{
			SeboneNum = seboneNum;
			KubiNum = kubiNum;
			JowanBoneNum = jowanBoneNum;
			ZenwanBoneNum = zenwanBoneNum;
			MomoBoneNum = momoBoneNum;
			HizaBoneNum = hizaBoneNum;

			// Each curve gets exactly five points, indices 0 to 4, set every frame in
			// CalcSkeletonCore.
			SeboCurve = new PlotCurve( 5, 10 );
			SeboUpvCurve = new PlotCurve( 5, 10 );
			// Zero-initialised, so twist offsets start at 0.
			NejireAngle = new SNejire[ (int)ENejire.Max ];
			// Stays false in this class, so the twist unwrapping branch is skipped.
			IsNejire = false;

		}

		// ========================================================================
		/// <summary>
		/// Skeleton初期化
		/// </summary>
		public override void InitSkeleton()
		{
			// Base bones are created first so the helpers land after them, starting at id 165.
			base.InitSkeleton();

			// 背子骨
			for (int i = 0; i < SeboneNum; i++)
			{
				// Each helper gets a suffix letter 'a'+i; spine and neck helpers use the same name
				// twice, while the limb helpers below swap _r_ and _l_ in the second name. Add
				// order here is the id order CalcSkeletonCore relies on: spine, shoulders R/L,
				// arms R/L, thighs R/L, knees R/L, four angle bones, neck.
				SkeletonData data = new SkeletonData( "sk_sebo_" + ( (char)( (int)'a' + i ) ), "sk_sebo_" + ( (char)( (int)'a' + i ) ), "j_mune", "背子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}

			// 右肩子骨
			for (int i = 0; i < JowanBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_kata_rx_r_" + ( (char)( (int)'a' + i ) ), "d_kata_rx_l_" + ( (char)( (int)'a' + i ) ), "j_kata_r", "右肩子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 左肩子骨
			for (int i = 0; i < JowanBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_kata_rx_l_" + ( (char)( (int)'a' + i ) ), "d_kata_rx_r_" + ( (char)( (int)'a' + i ) ), "j_kata_l", "左肩子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 右腕子骨
			for (int i = 0; i < ZenwanBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_ude_rx_r_" + ( (char)( (int)'a' + i ) ), "d_ude_rx_l_" + ( (char)( (int)'a' + i ) ), "j_ude_r", "右腕子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 左腕子骨
			for (int i = 0; i < ZenwanBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_ude_rx_l_" + ( (char)( (int)'a' + i ) ), "d_ude_rx_r_" + ( (char)( (int)'a' + i ) ), "j_ude_l", "左腕子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 右モモ子骨
			for (int i = 0; i < MomoBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_momo_rx_r_" + ( (char)( (int)'a' + i ) ), "d_momo_rx_l_" + ( (char)( (int)'a' + i ) ), "j_momo_r", "右モモ子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 左モモ子骨
			for (int i = 0; i < MomoBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_momo_rx_l_" + ( (char)( (int)'a' + i ) ), "d_momo_rx_r_" + ( (char)( (int)'a' + i ) ), "j_momo_l", "左モモ子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 右膝子骨骨
			for (int i = 0; i < HizaBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_hiza_rx_r_" + ( (char)( (int)'a' + i ) ), "d_hiza_rx_l_" + ( (char)( (int)'a' + i ) ), "j_hiza_r", "右膝子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 左膝子骨骨
			for (int i = 0; i < HizaBoneNum; i++)
			{
				SkeletonData data = new SkeletonData( "d_hiza_rx_l_" + ( (char)( (int)'a' + i ) ), "d_hiza_rx_r_" + ( (char)( (int)'a' + i ) ), "j_hiza_l", "左膝子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}

			// 右腕角骨
			{
				SkeletonData data = new SkeletonData( "v_ude_r_a", "v_ude_l_a", "j_ude_r", "右腕角骨", 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 左腕角骨
			{
				SkeletonData data = new SkeletonData( "v_ude_l_a", "v_ude_r_a", "j_ude_l", "左腕角骨", 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 右膝角骨
			{
				SkeletonData data = new SkeletonData( "v_hiza_r_a", "v_hiza_l_a", "j_hiza_r", "右膝角骨", 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}
			// 左膝角骨
			{
				SkeletonData data = new SkeletonData( "v_hiza_l_a", "v_hiza_r_a", "j_hiza_l", "左膝角骨", 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}

			// 首子骨
			for (int i = 0; i < KubiNum; i++)
			{
				SkeletonData data = new SkeletonData( "sk_kubi_" + ( (char)( (int)'a' + i ) ), "sk_kubi_" + ( (char)( (int)'a' + i ) ), "j_kubi", "首子骨" + s_alphabetJP[i], 0, 0, 0, 0, 0, 0, ENodeType.Offset );
				Nodes.Add( SkeletonNode.Create( this, ref data ) );
			}

			// Called only after every helper is in Nodes, so the new nodes are present when
			// parents are connected and lengths set.
			InitParentConnect();

			SetAllBoneLength();
		}


		// ========================================================================
		/// <summary>
		/// ボーン計算コア部分.
		/// </summary>
		/// <param name="elapsed"></param>
		public override void CalcSkeletonCore( float elapsed )
		{
			int id;

			// Base bones are posed first; every helper below reads their global matrices.
			base.CalcSkeletonCore( elapsed );

			// 背骨子骨
			{
				Matrix44 mtxMune = GetGlobalMatrix( 44 );
				Matrix44 mtxSebo = GetGlobalMatrix( 159 );
				Matrix44 mtxSeboUpv;
				Float3 head;
				Float3 v0, v1;

				// Curveの点を初期化
				v0 = Float3.Zero;
				// Point 0 sits on bone 44's X axis at bone 135's local X; its up-curve partner
				// lies one Up vector away, on the negative side for points 0 and 1 and the
				// positive side for points 2 to 4.
				v0.X = GetLocalPositionX( 135 );
				Float3.Transform( ref v0, ref mtxMune, out v0 );
				SeboCurve.SetPoint( 0, v0 );

				v1 = v0 - mtxMune.Up;
				SeboUpvCurve.SetPoint( 0, v1 );

				// 背子骨a
				v0 = Float3.Zero;
				// Point 1 uses a fixed fraction of the same offset.
				v0.X = GetLocalPositionX( 135 ) * 0.20618556f;
				Float3.Transform( ref v0, ref mtxMune, out v0 );
				SeboCurve.SetPoint( 1, v0 );

				v1 = v0 - mtxMune.Up;
				SeboUpvCurve.SetPoint( 1, v1 );

				// 背子骨b
				{
					float boneLen = GetBoneLength( 159 );
					v0 = Float3.Zero;
					// Point 2 lies on bone 159's negative X axis at a fixed fraction of its
					// length.
					v0.X = boneLen * -0.28846157f;
					Float3.Transform( ref v0, ref mtxSebo, out v0 );
					SeboCurve.SetPoint( 2, v0 );

					v1 = v0 + mtxSebo.Up;
					SeboUpvCurve.SetPoint( 2, v1 );
				}

				// 背子骨c
				{
					v0 = Float3.Zero;
					v0.X = GetBoneLength( 160 ) * -0.42105263f;
					// Bone 160's matrix is kept for point 4's up offset and the chain start below.
					mtxSeboUpv = GetGlobalMatrix( 160 );
					Float3.Transform( ref v0, ref mtxSeboUpv, out v0 );
					SeboCurve.SetPoint( 3, v0 );

					v1 = v0 + mtxSeboUpv.Up;
					SeboUpvCurve.SetPoint( 3, v1 );
				}

				// 背子骨d
				{
					// Point 4 is bone 52's position.
					head = GetGlobalPosition( 52 );
					SeboCurve.SetPoint( 4, head );
					v1 = head + mtxSeboUpv.Up;
					SeboUpvCurve.SetPoint( 4, v1 );
				}


				// Both curves are computed only after all five points are set; GetPosition below
				// relies on it.
				SeboCurve.CalcCardinal();
				SeboUpvCurve.CalcCardinal();

				// Chain start: one bone-160 length from bone 52 along bone 160's Right axis.
				Float3 baseV = head;
				baseV += mtxSeboUpv.Right * GetBoneLength( 160 );
				for (id = 0; id < SeboneNum; id++)
				{
					// t runs from near 1 down to exactly 0; with SeboneNum 10, id 0 gives 0.9 and
					// id 9 gives 0. A count of 0 skips the loop, so no division by zero happens.
					float t = 1.0f - (float)( id + 1 ) / (float)( SeboneNum );
					Float3 upv = SeboUpvCurve.GetPosition( t );
					Float3 test = SeboCurve.GetPosition( t );
					Matrix44 mat;
					// Orients the helper from the up-curve sample and the direction from this
					// sample back to the previous one, so each bone points along the chain.
					MatrixUtil.LookAtX( out mat, test, upv, baseV - test );
					baseV = test;
					// Spine helpers occupy ids 165 to 165+SeboneNum-1.
					SetGlobalMatrix( id + 165, ref mat );
				}
			}

			// 肩、腕、足ブレンド変形のための下地
			id = SeboneNum;
			// id now points at the first right shoulder helper, matching the add order in
			// InitSkeleton.
			id += 165;	// 一般骨のベースIDを足す

			// Default twist references taken straight from the base joints, used as is when KusyaX
			// is off.
			Float3 jowanR_vec_y = GetGlobalMatrix( 58 ).Up;
			Float3 jowanL_vec_y = GetGlobalMatrix( 73 ).Up;
			Float3 zenwanR_vec_z = GetGlobalMatrix( 89 ).Up;
			Float3 zenwanL_vec_z = GetGlobalMatrix( 113 ).Up;
			Float3 momoR_vec_z = GetGlobalMatrix( 65 ).Backward;
			Float3 momoL_vec_z = GetGlobalMatrix( 80 ).Backward;

			if (KusyaX.Value)
			{
				Float3 v;

				// 右肩行列
				{
					// Bone 63's position in bone 58's local space; after normalising, |v.Y| sets
					// the blend: 0 keeps the Up axis, 1 replaces it fully with -Right*v.Y.
					v = Float3.Transform( GetGlobalPosition( 63 ), Matrix44.Invert( GetGlobalMatrix( 58 ) ) );
					v.Normalize();
					jowanR_vec_y = Float3.Lerp( jowanR_vec_y, -GetGlobalMatrix( 58 ).Right * v.Y, System.Math.Abs( v.Y ) );
				}
				// 左肩行列
				{
					v = Float3.Transform( GetGlobalPosition( 78 ), Matrix44.Invert( GetGlobalMatrix( 73 ) ) );
					v.Normalize();
					jowanL_vec_y = Float3.Lerp( jowanL_vec_y, -GetGlobalMatrix( 73 ).Right * v.Y, System.Math.Abs( v.Y ) );
				}
				// 右腕行列
				{
					v = Float3.Transform( GetGlobalPosition( 95 ), Matrix44.Invert( GetGlobalMatrix( 89 ) ) );
					v.Normalize();
					zenwanR_vec_z = Float3.Lerp( zenwanR_vec_z, -GetGlobalMatrix( 89 ).Right * v.Y, System.Math.Abs( v.Y ) );
				}
				// 左腕行列
				{
					v = Float3.Transform( GetGlobalPosition( 119 ), Matrix44.Invert( GetGlobalMatrix( 113 ) ) );
					v.Normalize();
					zenwanL_vec_z = Float3.Lerp( zenwanL_vec_z, -GetGlobalMatrix( 113 ).Right * v.Y, System.Math.Abs( v.Y ) );
				}
				// 右足Jの曲がる計算用行列
				{
					Matrix44 mtxHara = GetGlobalMatrix( 65 );
					// Cosine between the Right axes of bones 65 and 63; near-parallel axes (|cos|
					// at least 0.9999) skip the correction, avoiding a near-zero cross product as
					// the rotation axis.
					float v2 = Float3.Dot( Float3.Normalize( GetGlobalMatrix( 65 ).Right ), Float3.Normalize( GetGlobalMatrix( 63 ).Right ) );
					if (System.Math.Abs( v2 ) < 0.9999f)
					{
						Float3 vec = Float3.Cross( GetGlobalMatrix( 65 ).Right, GetGlobalMatrix( 63 ).Right );
						vec.Normalize();
						Matrix44 matTmp;
						// Rotates bone 65's matrix by the angle between the two Right axes and
						// uses its Backward as the reference.
						matTmp = Matrix44.CreateFromAxisAngle( vec, UnityEngine.Mathf.Acos( v2 ) );
						mtxHara = mtxHara * matTmp;
						momoR_vec_z = mtxHara.Backward;
					}
				}
				// 左足Jの曲がる計算用行列
				{
					Matrix44 mtxHara = GetGlobalMatrix( 80 );
					float v2 = Float3.Dot( Float3.Normalize( GetGlobalMatrix( 80 ).Right ), Float3.Normalize( GetGlobalMatrix( 78 ).Right ) );
					if (System.Math.Abs( v2 ) < 0.9999f)
					{
						Float3 vec = Float3.Cross( GetGlobalMatrix( 80 ).Right, GetGlobalMatrix( 78 ).Right );
						vec.Normalize();
						Matrix44 matTmp;
						matTmp = Matrix44.CreateFromAxisAngle( vec, UnityEngine.Mathf.Acos( v2 ) );
						mtxHara = mtxHara * matTmp;
						momoL_vec_z = mtxHara.Backward;
					}
				}
			}

			// 右肩Jの曲がる計算
			calc_interp_bone_nobimagari( 62, jowanR_vec_y, GetLocalPositionX( 145 ), id, JowanBoneNum, false, ref NejireAngle[(int)ENejire.JowanR], NobikiriValue[0 ], ArmStretch.Value, MagariValue[0 ], UpperArmBend.Value, UpperArmBendScale.Value );
			id += JowanBoneNum;
			// 左肩Jの曲がる計算
			calc_interp_bone_nobimagari( 77, jowanL_vec_y, GetLocalPositionX( 144 ), id, JowanBoneNum, false, ref NejireAngle[(int)ENejire.JowanL], NobikiriValue[1], ArmStretch.Value, MagariValue[1], UpperArmBend.Value, UpperArmBendScale.Value );
			id += JowanBoneNum;

			// 右腕Jの曲がる計算
			calc_interp_bone_nobimagari( 63, momoR_vec_z, GetLocalPositionY( 145 ), id, ZenwanBoneNum, true, ref NejireAngle[(int)ENejire.ZenwanR], NobikiriValue[0 ], ArmStretch.Value, MagariValue[0 ], LowerArmBend.Value, LowerArmBendScale.Value );
			id += ZenwanBoneNum;
			// 左腕Jの曲がる計算
			calc_interp_bone_nobimagari( 78, momoL_vec_z, GetLocalPositionY( 144 ), id, ZenwanBoneNum, true, ref NejireAngle[(int)ENejire.ZenwanL], NobikiriValue[1], ArmStretch.Value, MagariValue[1], LowerArmBend.Value, LowerArmBendScale.Value );
			id += ZenwanBoneNum;

			// 右足Jの曲がる計算
			calc_interp_bone_nobimagari( 94, zenwanR_vec_z, GetLocalPositionX( 153 ), id, MomoBoneNum, false, ref NejireAngle[(int)ENejire.MomoR], NobikiriValue[2], KneeStretch.Value, MagariValue[2], UpperLegBend.Value, UpperLegBendScale.Value );
			id += MomoBoneNum;
			// 左足Jの曲がる計算
			calc_interp_bone_nobimagari( 118, zenwanL_vec_z, GetLocalPositionX( 152 ), id, MomoBoneNum, false, ref NejireAngle[(int)ENejire.MomoL], NobikiriValue[3], KneeStretch.Value, MagariValue[3], UpperLegBend.Value, UpperLegBendScale.Value );
			id += MomoBoneNum;

			// 右膝Jの曲がる計算
			calc_interp_bone_nobimagari( 95, GetGlobalMatrix( 101 ).Backward, GetLocalPositionY( 153 ), id, HizaBoneNum, true, ref NejireAngle[(int)ENejire.HizaR], NobikiriValue[2], KneeStretch.Value, MagariValue[2], KneeBend.Value, KneeBendScale.Value );
			id += HizaBoneNum;
			// 左膝Jの曲がる計算
			calc_interp_bone_nobimagari( 119, GetGlobalMatrix( 125 ).Backward, GetLocalPositionY( 152 ), id, HizaBoneNum, true, ref NejireAngle[(int)ENejire.HizaL], NobikiriValue[3], KneeStretch.Value, MagariValue[3], KneeBend.Value, KneeBendScale.Value );
			id += HizaBoneNum;

			// 右腕角骨
			calc_hiji_hiza( 62, 63, id, ArmStretchV.Value * NobikiriValue[0], ArmBendV.Value, MagariValue[0], ArmBendVScale.Value, BendMoveElbow.Value, BendScaleElbow.Value );
			// 左腕角骨
			id += 1; calc_hiji_hiza( 77, 78, id, ArmStretchV.Value * NobikiriValue[1], ArmBendV.Value, MagariValue[1], ArmBendVScale.Value, BendMoveElbow.Value, BendScaleElbow.Value );

			// 右膝角骨
			id += 1; calc_hiji_hiza( 94, 95, id, KneeStretchV.Value * NobikiriValue[2], KneeBendV.Value, MagariValue[2], KneeBendVScale.Value, BendMoveKnee.Value, BendScaleKnee.Value );
			// 左膝角骨
			id += 1; calc_hiji_hiza( 118, 119, id, KneeStretchV.Value * NobikiriValue[3], KneeBendV.Value, MagariValue[3], KneeBendVScale.Value, BendMoveKnee.Value, BendScaleKnee.Value );

			// id now points at the first neck helper, the last block InitSkeleton adds.
			id += 1;

			// 首子骨
			{
				// Neck helpers blend from bone 52 toward bone 54.
				Matrix44 mtxUb = GetGlobalMatrix( 52 );
				Matrix44 mtxKubi = GetGlobalMatrix( 54 );
				for (int i = 0; i < KubiNum; i++)
				{
					// With KubiNum 3, t is 2/3, 1/3, then 0, so the last neck helper sits exactly
					// at bone 52.
					float t = 1.0f - (float)( i + 1 ) / (float)( KubiNum );
					Float3 v0 = Float3.Lerp( mtxUb.Translation, mtxKubi.Translation, t );
					Float3 v1 = Float3.Lerp( mtxUb.Up, mtxKubi.Right, t );
					Matrix44 mat;
					// The look direction blends from bone 52's Up to bone 54's Right, with bone
					// 52's Right as the last argument.
					MatrixUtil.LookAtX( out mat, v0, v0 + v1, mtxUb.Right );
					SetGlobalMatrix( id, ref mat );
					id++;
				}
			}
		}

		// ========================================================================
		/// <summary>
		/// Skeletonの計算(ボーンの位置計算).
		/// </summary>
		/// <param name="elapsed">The elapsed time.</param>
		public override void CalcSkeleton( float elapsed )
		{
			// The core pass writes all helper matrices before offset and child nodes are computed.
			CalcSkeletonCore( elapsed );
			CalcOffsetNode();
			CalcChildrenNode( elapsed );

			// Cloth is updated last, after every bone pass for this frame.
			UpdateCloth( elapsed );
		}

		// 肩、膝の曲げ計算
		internal void calc_hiji_hiza( int idJKata, int idJUde, int idVUde, float valueNobi, float valueMagariBend, float valueMagari, Float3 vecScl, float bendMove, float bendScale )
		{
			// Zeroing both inputs leaves only the length-based bulge below.
			if (!StretchDeform.Value)
			{
				valueNobi = 0;
				valueMagari = 0;
			}

			Matrix44 mtx;
			// Sum of the parent's and child's Up axes; it cancels to near zero when they point
			// opposite ways.
			Float3 vec1 = GetGlobalMatrix( idJKata ).Up + GetGlobalMatrix( idJUde ).Up;

			// 参照先が無ければ参照元にあわせる
			if (vec1.Length() < 0.0001f)
			{
				// Falls back to the parent's Up so LookAtX gets a usable vector.
				vec1 = GetGlobalMatrix( idJKata ).Up;
			}

			Float3 vJ = GetGlobalPosition( idJUde );
			Float3 vJ1 = GetGlobalPosition( idJKata );
			// Placed at the child joint, built from vec1 and the vector back to the parent joint.
			MatrixUtil.LookAtX( out mtx, vJ, vJ + vec1, vJ1 - vJ );

			// 肩、膝の長さによって、肩、膝角骨を押して膨らみを大きくする
			float len = ( GetGlobalMatrix( idJKata ).Up - GetGlobalMatrix( idJUde ).Up ).Length();
			// len grows with the angle between the two Up axes. Example: len 0.5, bendScale 0.4
			// gives scaR 1.2; bendMove 0.2 gives moveR -0.1.
			float moveR = -len * bendMove;
			float scaR = 1 + len * bendScale;

			// 伸び値
			// 膨らみ値
			if (valueMagari > 0)
			{
				// With ArmBendVScale (1, 0.6, 1.6) and valueMagari 0.5: Right is scaled by scaR*1,
				// Up by 0.8, Backward by 1.3.
				mtx.Right = mtx.Right * scaR * ( 1 - ( 1 - vecScl.X ) * valueMagari );
				mtx.Up = mtx.Up * ( 1 - ( 1 - vecScl.Y ) * valueMagari );
				mtx.Backward = mtx.Backward * ( 1 - ( 1 - vecScl.Z ) * valueMagari );
				Float3 pos = mtx.Translation;
				// The shift uses Right after scaling, so the offset grows with scaR.
				mtx.Translation = pos + mtx.Right * moveR - mtx.Right * valueMagari * valueMagariBend;
			}
			else
			{
				mtx.Right = mtx.Right * scaR;
				Float3 pos = mtx.Translation;
				// Without bend only Right is scaled, and the stretch value shifts the bone along
				// it.
				mtx.Translation = pos + mtx.Right * moveR - mtx.Right * valueNobi;
			}
			// Written into the angle bone slot id passed by the caller.
			SetGlobalMatrix( idVUde, ref mtx );
		}

		// 肩、腕、膝、足の曲げ計算
		private void calc_interp_bone( int baseBone, Float3 zRef, float boneLength, int boneIndex, int boneNum, bool invNejire, ref SNejire nejireAng )
		{
			Matrix44 mtx0 = GetGlobalMatrix( baseBone );
			Float3 bpos = mtx0.Translation;
			Float3 v0 = mtx0.Right;
			Float3 v1 = mtx0.Backward;
			zRef = zRef - v0 * Float3.Dot( v0, zRef );
			zRef.Normalize();
			float dot = Float3.Dot( v1, zRef );
			float ang2 = 0;
			if (dot < 1.0f)
			{
				ang2 = FloatUtil.acosf( dot );
				if (Float3.Dot( Float3.Cross( v1, zRef ), v0 ) < 0)
				{
					ang2 = -ang2;
				}
			}
			if (IsNejire)
			{
				if (System.Math.Abs( ang2 - nejireAng.PrevAng ) > FloatUtil.MATH_PI)
				{
					if (nejireAng.PrevAng > 0)
						nejireAng.NejireAng += FloatUtil.MATH_2PI;
					else
						nejireAng.NejireAng -= FloatUtil.MATH_2PI;
				}
				nejireAng.PrevAng = ang2;
				ang2 += nejireAng.NejireAng;
			}
			for (int i = 0; i < boneNum; i++)
			{
				float t = (float)( i ) / (float)( boneNum );
				Matrix44 mtx;
				Float3 bp = bpos + v0 * t * boneLength;
				if (invNejire == false)
				{
					t = 1 - t;
				}
				mtx = Matrix44.CreateRotationX( ang2 * t );
				mtx = mtx * mtx0;
				mtx.Translation = bp;
				SetGlobalMatrix( boneIndex + i, ref mtx );
			}
		}

		// 肩、腕、膝、足の曲げ伸ばし計算
		private void calc_interp_bone_nobimagari( int baseBone, Float3 zRef, float boneLength, int boneIndex, int boneNum, bool invNejire, ref SNejire nejireAng, float nobikiriValue, float valueBend, float magariValue, float valueMagariBend, Float3 vecScl )
		{
			// Zeroing both inputs turns off the offset and scaling below, leaving only the twist.
			if (!StretchDeform.Value)
			{
				nobikiriValue = 0;
				magariValue = 0;
			}

			Matrix44 mtx0 = GetGlobalMatrix( baseBone );
			Float3 bpos = mtx0.Translation;
			Float3 v0 = mtx0.Right;
			Float3 v1 = mtx0.Backward;

			// Projects the reference onto the plane perpendicular to the bone's Right axis before
			// measuring the twist.
			zRef = zRef - v0 * Float3.Dot( v0, zRef );
			zRef.Normalize();
			float dot = Float3.Dot( v1, zRef );
			float ang2 = 0;
			// The dot < 1 guard keeps the angle at zero when both axes already line up.
			if (dot < 1.0f)
			{
				ang2 = FloatUtil.acosf( dot );
				// Sign from whether Backward-cross-reference points along or against the Right
				// axis, so the twist is signed.
				if (Float3.Dot( Float3.Cross( v1, zRef ), v0 ) < 0)
				{
					ang2 = -ang2;
				}
			}
			if (IsNejire)
			{
				if (System.Math.Abs( ang2 - nejireAng.PrevAng ) > FloatUtil.MATH_PI)
				{
					if (nejireAng.PrevAng > 0)
						nejireAng.NejireAng += FloatUtil.MATH_2PI;
					else
						nejireAng.NejireAng -= FloatUtil.MATH_2PI;
				}
				nejireAng.PrevAng = ang2;
				ang2 += nejireAng.NejireAng;
			}

			// Offset along the base Up axis combining stretch and bend, applied with weight 1-t.
			Float3 up = mtx0.Up * ( valueBend * nobikiriValue + valueMagariBend * magariValue );

			for (int i = 0; i < boneNum; i++)
			{
				// Example with boneNum 5 and invNejire false: i=0 sits at the base with full twist
				// and no scale or offset; i=4 sits at 0.8 of the length with twist 0.2*ang2 and
				// weight 0.8 for scale and offset.
				float t = i / (float)( boneNum );
				Matrix44 mtx;
				Float3 bp = bpos + v0 * t * boneLength;
				if (invNejire == false)
				{
					t = 1 - t;
				}
				mtx = Matrix44.CreateRotationX( ang2 * t );
				mtx = mtx * mtx0;
				// Scale weight (1-t)*magariValue; e.g. vecScl.Y 0.4, magari 1 and weight 0.8 give
				// Up scaled by 1-0.6*0.8 = 0.52.
				mtx.Right = mtx.Right * ( 1 - ( 1 - vecScl.X ) * ( 1 - t ) * magariValue );
				mtx.Up = mtx.Up * ( 1 - ( 1 - vecScl.Y ) * ( 1 - t ) * magariValue );
				mtx.Backward = mtx.Backward * ( 1 - ( 1 - vecScl.Z ) * ( 1 - t ) * magariValue );
				// Position along the segment uses t from before the flip; the offset uses the
				// flipped t.
				mtx.Translation = bp + up * ( 1 - t );
				SetGlobalMatrix( boneIndex + i, ref mtx );
			}
		}

		// ========================================================================
		/// <summary>
		/// LaSkeletonBrushクラス作成.
		/// </summary>
		public static LaSkeletonBrush CreateSkeletonBrush( bool createChangeBody )
		{
			LaSkeletonBrush r;
			// Spine 10, neck 3 and 5 helpers per limb chain, giving 222 bones in total.
			r = new LaSkeletonBrush( 10, 3, 5, 5, 5, 5 );
			r.InitSkeleton();
			// Called only after InitSkeleton has built the full node list.
			if (createChangeBody) r.MakeChangeBody();
			return r;
		}
	}
}
