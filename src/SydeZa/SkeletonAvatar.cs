/*
 * Extends the LaSkeletonBrush skeleton with seventeen extra nodes for head, face, eyes, a hat
 * anchor and scaled hand tips, and poses them by hand each frame. InitSkeleton appends one node
 * per s_SkeletonAvatarInitData row and records its index in m_boneID; every later lookup goes
 * through that array. CalcSkeleton runs the base core pass, then sets each extra node's global as
 * local × parent global. Eye shape comes from the m_eyeTrn values and head offsets from the face
 * shell's shape weights, and the generic additional-bone, offset, child and cloth passes run last.
 */
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// アバターリグ 頭骨コア＋胴体付き
	/// </summary>
	public class SkeletonAvatar : LaSkeletonBrush
	{
		/// <summary>
		/// Indexes both m_boneID and s_SkeletonAvatarInitData, so table rows must stay in this
		/// order; biMax (17) sizes both arrays.
		/// </summary>
		private enum AvatarBoneID
		{
			/// <summary>
			/// 頭骨チェインＡ
			/// </summary>
			biCHeadA,
			/// <summary>
			/// 頭骨Ａ
			/// </summary>
			biJHeadA,
			/// <summary>
			/// 頭エフェクタＡ
			/// </summary>
			biEHeadA,
			/// <summary>
			/// 目チェインＡ
			/// </summary>
			biCEyeA,
			/// <summary>
			/// 目骨Ａ
			/// </summary>
			biJEyeA,
			/// <summary>
			/// 顔骨(スケール対応)
			/// </summary>
			biEEyeA,
			/// <summary>
			/// 左目チェイン
			/// </summary>
			biCEyeL,
			/// <summary>
			/// 左目骨
			/// </summary>
			biJEyeL,
			/// <summary>
			/// 右目チェイン
			/// </summary>
			biCEyeR,
			/// <summary>
			/// 右目骨
			/// </summary>
			biJEyeR,
			/// <summary>
			/// 目ヌルＡ
			/// </summary>
			biDEyeA,
			/// <summary>
			/// 目ヌルＢ
			/// </summary>
			biDEyeB,
			/// <summary>
			/// 左目オブジェクト
			/// </summary>
			biOEyeL,
			/// <summary>
			/// 右目オブジェクト
			/// </summary>
			biOEyeR,
			/// <summary>
			/// 帽子ヌルＡ
			/// </summary>
			biDHatA,
			/// <summary>
			/// 左手骨先
			/// </summary>
			biJTeLScl,
			/// <summary>
			/// 右手骨先
			/// </summary>
			biJTeRScl,
			biMax
		}
		
		/// <summary>
		/// Index into Nodes of each avatar node, filled by InitSkeleton; every entry is 0 until
		/// then.
		/// </summary>
		private int[] m_boneID = new int[(int)AvatarBoneID.biMax];
		/// <summary>
		/// Rotations are in degrees. Nodes keep references to these static objects, so every
		/// SkeletonAvatar shares them. Parents j_kao, j_te_l and j_te_r come from the base
		/// skeleton.
		/// </summary>
		public static SkeletonData[] s_SkeletonAvatarInitData = new SkeletonData[(int)AvatarBoneID.biMax]
		{
			new SkeletonData("c_head_a","c_head_a","j_kao","頭骨チェインＡ",45,90,-45,-0.433f,-0.365f,0.000f,ENodeType.Rotation),
				new SkeletonData("j_head_a","j_head_a","c_head_a","頭骨Ａ",0.000f,0.000f,90.000f,0.000f,0.000f,0.000f,ENodeType.Bone),
					new SkeletonData("e_head_a","e_head_a","j_head_a","頭エフェクタＡ",0.000f,0.000f,0.000f,2.200f,0.000f,0.000f,ENodeType.Rotation),
						new SkeletonData("c_eye_a","c_eye_a","e_head_a","目チェインＡ",0.000f,0.000f,-90.000f,-2.200f,0.000f,0.000f,ENodeType.Rotation),
							new SkeletonData("j_eye_a","j_eye_a","c_eye_a","目骨Ａ",0.000f,0.000f,90.000f,0.000f,0.000f,0.000f,ENodeType.Bone),
								new SkeletonData("e_eye_a","e_eye_a","j_eye_a","顔骨(スケール対応)",0.000f,0.000f,0.000f,2.200f,0.000f,0.000f,ENodeType.Null),

									new SkeletonData("c_eye_l","c_eye_r","e_eye_a","左目チェイン",-90,25,-90,-0.9392f,0.0074f,-0.275f,ENodeType.Rotation),
										new SkeletonData("j_eye_l","j_eye_r","c_eye_l","左目骨",0.000f,0.000f,90.000f,0.000f,0.000f,0.000f,ENodeType.Bone),
									new SkeletonData("c_eye_r","c_eye_l","e_eye_a","右目チェイン",-90,-25,-90,-0.9392f,0.0074f,-0.275f,ENodeType.Rotation),
										new SkeletonData("j_eye_r","j_eye_l","c_eye_r","右目骨",0.000f,0.000f,90.000f,0.000f,0.000f,0.000f,ENodeType.Bone),
									new SkeletonData("d_eye_a","d_eye_a","j_kao","目ヌルＡ",45,90,-45,0.000f,0.000f,0.000f,ENodeType.Rotation),
										new SkeletonData("d_eye_b","d_eye_b","d_eye_a","目ヌルＢ",0.000f,0.000f,0.000f,0.000f,1.1272f,0.1409f,ENodeType.Rotation),
											new SkeletonData("o_eye_l","o_eye_r","d_eye_b","左目オブジェクト",0.000f,16.000f,0.000f,-0.460f,-0.230f,-0.759f,ENodeType.Null),
											new SkeletonData("o_eye_r","o_eye_l","d_eye_b","右目オブジェクト",0.000f,-16.000f,0.000f,0.460f,-0.230f,-0.759f,ENodeType.Null),

									new SkeletonData("d_hat_a","d_hat_a","j_kao","帽子ヌルＡ",0.000f,0.000f,0.000f,0.000f,0.000f,0.000f,ENodeType.Null),

						new SkeletonData("j_te_l_scl","j_te_r_scl","j_te_l","左手骨先",0.000f,0.000f,0.000f,0.000f,0.000f,0.000f,ENodeType.Bone),
						new SkeletonData("j_te_r_scl","j_te_l_scl","j_te_r","右手骨先",0.000f,0.000f,0.000f,0.000f,0.000f,0.000f,ENodeType.Bone)
		};

		/// <summary>
		/// CalcSkeleton applies this to copies of the base j_te_l and j_te_r globals and writes
		/// them to the two *_scl nodes.
		/// </summary>
		public FloatObj JTeScale = new FloatObj(1.0f);

		/// <summary>
		/// Field initializers have already made the 26 EyeTrn objects, so each slot aliases one
		/// field object and writes through EyeTrn[i].Value change that object.
		/// </summary>
		public SkeletonAvatar(int seboneNum,int kubiNum,int jowanBoneNum,int zenwanBoneNum,int momoBoneNum,int hizaBoneNum) : base(seboneNum,kubiNum,jowanBoneNum,zenwanBoneNum,momoBoneNum,hizaBoneNum)
		{
			m_eyeTrn[0]  = EyeTrn0;
			m_eyeTrn[1]  = EyeTrn1;
			m_eyeTrn[2]  = EyeTrn2;
			m_eyeTrn[3]  = EyeTrn3;
			m_eyeTrn[4]  = EyeTrn4;
			m_eyeTrn[5]  = EyeTrn5;
			m_eyeTrn[6]  = EyeTrn6;
			m_eyeTrn[7]  = EyeTrn7;
			m_eyeTrn[8]  = EyeTrn8;
			m_eyeTrn[9]  = EyeTrn9;
			m_eyeTrn[10] = EyeTrn10;
			m_eyeTrn[11] = EyeTrn11;
			m_eyeTrn[12] = EyeTrn12;
			m_eyeTrn[13] = EyeTrn13;
			m_eyeTrn[14] = EyeTrn14;
			m_eyeTrn[15] = EyeTrn15;
			m_eyeTrn[16] = EyeTrn16;
			m_eyeTrn[17] = EyeTrn17;
			m_eyeTrn[18] = EyeTrn18;
			m_eyeTrn[19] = EyeTrn19;
			m_eyeTrn[20] = EyeTrn20;
			m_eyeTrn[21] = EyeTrn21;
			m_eyeTrn[22] = EyeTrn22;
			m_eyeTrn[23] = EyeTrn23;
			m_eyeTrn[24] = EyeTrn24;
			m_eyeTrn[25] = EyeTrn25;
		}

		public override int ConstBoneNum
		{
			// With CreateSkeletonAvatar's counts (10, 3, 5, 5, 5, 5) this is 165 + 10 + 3 + 40 + 4
			// + 17 = 239.
			get { return 165 + SeboneNum + KubiNum + JowanBoneNum * 2 + ZenwanBoneNum * 2 + MomoBoneNum * 2 + HizaBoneNum * 2 + 4 + (int)AvatarBoneID.biMax; }
		}
		
		public Matrix44 EyeLMatrix
		{
			set { SetLocalMatrix(m_boneID[(int)AvatarBoneID.biOEyeL], value); }
			get { return GetLocalMatrix(m_boneID[(int)AvatarBoneID.biOEyeL]); }
		}
		public Matrix44 EyeRMatrix
		{
			set { SetLocalMatrix(m_boneID[(int)AvatarBoneID.biOEyeR], value); }
			get { return GetLocalMatrix(m_boneID[(int)AvatarBoneID.biOEyeR]); }
		}
		public void SetEyeRGlobalMatrix(Matrix44 mat)
		{
			//親スケルトンが割れてるのでダミーを作る
			Matrix44 matParentRelative = GetGlobalMatrix(m_boneID[(int)AvatarBoneID.biDEyeB]);
			// The local matrix becomes mat relative to d_eye_b's global, while the stored global
			// keeps d_eye_b's axes and takes only mat's position.
			Matrix44 inv = Matrix44.Invert(matParentRelative);
			SetLocalMatrix(m_boneID[(int)AvatarBoneID.biOEyeR], mat * inv);
			matParentRelative.Translation = mat.Translation;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biOEyeR], ref matParentRelative);
		}
		/// <summary>
		/// Same as SetEyeRGlobalMatrix, for o_eye_l.
		/// </summary>
		public void SetEyeLGlobalMatrix(Matrix44 mat)
		{
			//親スケルトンが割れてるのでダミーを作る
			Matrix44 matParentRelative = GetGlobalMatrix(m_boneID[(int)AvatarBoneID.biDEyeB]);
			Matrix44 inv = Matrix44.Invert(matParentRelative);
			SetLocalMatrix(m_boneID[(int)AvatarBoneID.biOEyeL], mat * inv);
			matParentRelative.Translation = mat.Translation;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biOEyeL], ref matParentRelative);
		}

		private bool		m_eyeTargetEnable = false;
		private float		m_eyeTargetDegree = 0.0f;

		/// <summary>
		/// While null, CalcSkeleton leaves d_eye_b and d_hat_a at their stored local matrices.
		/// </summary>
		private LaShell		m_shellFace = null;
		public LaShell ShellFace
		{
			set { m_shellFace = value; }
		}

		/// <summary>
		/// CalcSkeleton reads slots 0 to 5 for eye rotation and axis scale and 23 to 25 for eye
		/// chain offsets.
		/// </summary>
		public enum EEyeTrn : int
		{
			et0 = 0,
			et1,
			et2,
			et3,
			et4,
			et5,
			et6,
			et7,
			et8,
			et9,
			et10,
			et11,
			et12,
			et13,
			et14,
			et15,
			et16,
			et17,
			et18,
			et19,
			et20,
			et21,
			et22,
			et23,
			et24,
			et25,
			etMax,
		}

		private FloatObj EyeTrn0 = new FloatObj(0.0f);
		private FloatObj EyeTrn1 = new FloatObj(0.0f);
		private FloatObj EyeTrn2 = new FloatObj(0.0f);
		private FloatObj EyeTrn3 = new FloatObj(0.0f);
		private FloatObj EyeTrn4 = new FloatObj(0.0f);
		private FloatObj EyeTrn5 = new FloatObj(0.0f);
		private FloatObj EyeTrn6 = new FloatObj(0.0f);
		private FloatObj EyeTrn7 = new FloatObj(0.0f);
		private FloatObj EyeTrn8 = new FloatObj(0.0f);
		private FloatObj EyeTrn9 = new FloatObj(0.0f);
		private FloatObj EyeTrn10 = new FloatObj(0.0f);
		private FloatObj EyeTrn11 = new FloatObj(0.0f);
		private FloatObj EyeTrn12 = new FloatObj(0.0f);
		private FloatObj EyeTrn13 = new FloatObj(0.0f);
		private FloatObj EyeTrn14 = new FloatObj(0.0f);
		private FloatObj EyeTrn15 = new FloatObj(0.0f);
		private FloatObj EyeTrn16 = new FloatObj(0.0f);
		private FloatObj EyeTrn17 = new FloatObj(0.0f);
		private FloatObj EyeTrn18 = new FloatObj(0.0f);
		private FloatObj EyeTrn19 = new FloatObj(0.0f);
		private FloatObj EyeTrn20 = new FloatObj(0.0f);
		private FloatObj EyeTrn21 = new FloatObj(0.0f);
		private FloatObj EyeTrn22 = new FloatObj(0.0f);
		private FloatObj EyeTrn23 = new FloatObj(0.0f);
		private FloatObj EyeTrn24 = new FloatObj(0.0f);
		private FloatObj EyeTrn25 = new FloatObj(0.0f);

		private FloatObj[] m_eyeTrn = new FloatObj[(int)EEyeTrn.etMax];
		public FloatObj[] EyeTrn
		{
			set { m_eyeTrn = value; }
			get { return m_eyeTrn; }
		}
		/// <summary>
		/// All zeros until SetDefaultEyeParam runs, so an earlier ResetEyeParam sets every eye
		/// value to 0.
		/// </summary>
		private float[] m_defaultEyeParam = new float[(int)EEyeTrn.etMax];
		public void SetDefaultEyeParam()
		{
			for(int i = 0; i < (int)EEyeTrn.etMax; i++)
			{
				m_defaultEyeParam[i] = m_eyeTrn[i].Value;
			}
		}
		public void ResetEyeParam()
		{
			for(int i = 0; i < (int)EEyeTrn.etMax; i++)
			{
				m_eyeTrn[i].Value = m_defaultEyeParam[i];
			}
		}

		/// <summary>
		/// Enters at c_eye_a, so j_eye_a and everything below it, plus d_eye_a, d_eye_b and
		/// d_hat_a, carry it.
		/// </summary>
		private FloatObj		m_scaleSkJKao = new FloatObj(1.0f);						// j_kao以降に掛けるスケール.
		public float SkJKaoScale
		{
			set { m_scaleSkJKao.Value = value; }
			get { return m_scaleSkJKao.Value; }
		}
		public FloatObj SkJKaoScaleObj
		{
			// Returns the held object, so a caller bound to it sees later SkJKaoScale writes.
			get { return m_scaleSkJKao; }
		}

		public override void InitSkeleton()
		{
			base.InitSkeleton();

			// Base nodes already exist, so each avatar node's index is Nodes.Count just before it
			// is added.
			for(int i = 0; i < (int)AvatarBoneID.biMax; i++)
			{
				m_boneID[i] = Nodes.Count;
				Nodes.Add( SkeletonNode.Create( this, ref s_SkeletonAvatarInitData[i] ) );
			}

			InitParentConnect();

			// Runs only after all avatar nodes exist, since it reads their positions through
			// m_boneID.
			SetAllBoneLength ( );
		}

		public override void SetAllBoneLength ( )
		{
			base.SetAllBoneLength ( );

			// A bone's tip lies along its X axis, so each length equals the child effector's X
			// offset: 2.2 for j_head_a and j_eye_a from the table; the eye bones use a fixed 1.4.
			SetBoneLength ( m_boneID[(int)AvatarBoneID.biJHeadA], GetLocalPositionX(m_boneID[(int)AvatarBoneID.biEHeadA]) );
			SetBoneLength ( m_boneID[(int)AvatarBoneID.biJEyeA], GetLocalPositionX(m_boneID[(int)AvatarBoneID.biEEyeA]) );
			SetBoneLength ( m_boneID[(int)AvatarBoneID.biJEyeL], 1.4f );
			SetBoneLength ( m_boneID[(int)AvatarBoneID.biJEyeR], 1.4f );
		}

		public override void CalcSkeleton(float elapsed)
		{
			// Uses CalcSkeletonCore, not the base CalcSkeleton; the steps below go parent before
			// child because each reads the global set just before it.
			base.CalcSkeletonCore(elapsed);

			// 頭骨チェインＡ
			Matrix44 matJKao = GetGlobalMatrix((int)SKELETON_INDEX.J_KAO);
			Matrix44 matJTeL = GetGlobalMatrix((int)SKELETON_INDEX.J_TE_L);
			MatrixUtil.ApplyScale ( ref matJTeL, JTeScale.Value );
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biJTeLScl], ref matJTeL);
			Matrix44 matJTeR = GetGlobalMatrix((int)SKELETON_INDEX.J_TE_R);
			MatrixUtil.ApplyScale ( ref matJTeR, JTeScale.Value );
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biJTeRScl], ref matJTeR);

			Matrix44 wm;
			// wm is j_kao's global turned 180° about X and 90° about Z; c_head_a, d_eye_a and
			// d_hat_a use it as their parent frame.
			MatrixUtil.RotationXYZ ( out  wm, new Float3( 180.0f * Mathf.Deg2Rad, 0.0f * Mathf.Deg2Rad, 90.0f * Mathf.Deg2Rad ) );
			wm = wm * matJKao;

			// 頭骨チェイン
			Matrix44 matCHeadA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biCHeadA]);
			matCHeadA = matCHeadA * wm;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biCHeadA], ref matCHeadA);

			// 頭骨Ａ
			Matrix44 matJHeadA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biJHeadA]);
			matJHeadA = matJHeadA * matCHeadA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biJHeadA], ref matJHeadA);

			// 頭エフェクタＡ
			Matrix44 matEHeadA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biEHeadA]);
			matEHeadA = matEHeadA * matJHeadA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biEHeadA], ref matEHeadA);

			// 目チェインＡ
			Matrix44 matCEyeA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biCEyeA]);
			matCEyeA = matCEyeA * matEHeadA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biCEyeA], ref matCEyeA);

			// The inverse comes from the unscaled matrix; it later carries the same scale over to
			// wm.
			Matrix44 matInvCEyeA = Matrix44.Invert(matCEyeA);
			Matrix44 matScaledCEyeA = matCEyeA;
			MatrixUtil.ApplyScale ( ref matScaledCEyeA, m_scaleSkJKao.Value );

			// 目骨Ａ
			Matrix44 matJEyeA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biJEyeA]);
			matJEyeA = matJEyeA * matScaledCEyeA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biJEyeA], ref matJEyeA);

			// 顔骨(スケール対応)
			Matrix44 matEEyeA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biEEyeA]);
			matEEyeA = matEEyeA * matJEyeA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biEEyeA], ref matEEyeA);

			// 左目チェイン
			Matrix44 matCEyeL = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biCEyeL]);
			// Slots 23 to 25 offset the table translation; the left chain subtracts slot 24 from Y
			// where the right one adds it.
			Float3 posEyeL = matCEyeL.Translation;
			posEyeL.X += EyeTrn[23].Value;
			posEyeL.Y += -EyeTrn[24].Value;
			posEyeL.Z += EyeTrn[25].Value;
			matCEyeL.Translation = posEyeL;
			matCEyeL = matCEyeL * matEEyeA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biCEyeL], ref matCEyeL);

			// 左目骨
			Matrix44 matEyeL;
			// The stored local matrix is ignored: X rotation is slot 2 × 5°, Y is −slot 3 × 5°, Z
			// is 90° + slot 0 × 5°, so slot 0 = 1 gives 95° here and 85° on the right eye.
			MatrixUtil.RotationXYZ ( out matEyeL, m_eyeTrn[2].Value * 5.0f*Mathf.Deg2Rad, -m_eyeTrn[3].Value * 5.0f*Mathf.Deg2Rad, ( 90 + m_eyeTrn[0].Value * 5.0f)*Mathf.Deg2Rad );
			// Up shrinks by 0.2 per slot 1 and 0.1 per slot 4, Backward by 0.2 per slot 1 and 0.1
			// per slot 5; slot 1 = 1 alone gives 0.8, slot 1 = 5 alone gives 0.
			matEyeL.Up = matEyeL.Up * (1 - m_eyeTrn[1].Value*0.2f - m_eyeTrn[4].Value*0.1f);
			matEyeL.Backward = matEyeL.Backward * (1 - m_eyeTrn[1].Value * 0.2f - m_eyeTrn[5].Value * 0.1f);
			matEyeL *= matCEyeL;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biJEyeL], ref matEyeL);

			// 右目チェイン
			Matrix44 matCEyeR = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biCEyeR]);
			Float3 posEyeR = matCEyeR.Translation;
			posEyeR.X += EyeTrn[23].Value;
			posEyeR.Y += EyeTrn[24].Value;
			posEyeR.Z += EyeTrn[25].Value;
			matCEyeR.Translation = posEyeR;
			matCEyeR = matCEyeR * matEEyeA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biCEyeR], ref matCEyeR);

			Matrix44 matEyeR;
			// X rotation and the slot 0 term change sign versus the left eye; Y rotation and axis
			// scales match.
			MatrixUtil.RotationXYZ ( out matEyeR, (-m_eyeTrn[2].Value * 5.0f*Mathf.Deg2Rad), -m_eyeTrn[3].Value * 5.0f*Mathf.Deg2Rad, ( 90 - m_eyeTrn[0].Value * 5.0f)*Mathf.Deg2Rad );
			matEyeR.Up = matEyeR.Up * (1 - m_eyeTrn[1].Value*0.2f - m_eyeTrn[4].Value*0.1f);
			matEyeR.Backward = matEyeR.Backward * (1 - m_eyeTrn[1].Value * 0.2f - m_eyeTrn[5].Value * 0.1f);
 			matEyeR *= matCEyeR;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biJEyeR], ref matEyeR);		// 右目骨
			
			// inv(c_eye_a) × scaled c_eye_a isolates the scale, so d_eye_a and d_hat_a, which do
			// not descend from c_eye_a, get the face bones' scale.
			wm = wm * matInvCEyeA * matScaledCEyeA;
			Matrix44 matDEyeA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biDEyeA]);
			matDEyeA = matDEyeA * wm;

			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biDEyeA], ref matDEyeA);
			Matrix44 m = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biDEyeB]);
			// M42 and M43 are Y and Z translation: weight 1 lowers Y by 0.1739 per unit (1 gives
			// 0.9533) and weight 4 raises Z by 0.0783; index 4 needs five weights.
			if (m_shellFace != null && m_shellFace.ShapeWeight.Weights.Count >= 5)
			{
				m.M42 = 1.1272f + m_shellFace.ShapeWeight.Weights[1].Value * -0.1739f;
				m.M43 = 0.1409f + m_shellFace.ShapeWeight.Weights[4].Value * 0.0783f;
			}
			m = m * matDEyeA;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biDEyeB], ref m);

			Matrix44 matDHatA = GetLocalMatrix(m_boneID[(int)AvatarBoneID.biDHatA]);
			// Only weight 1 is read; it sets X translation outright, −0.1739 per unit.
			if (m_shellFace != null && m_shellFace.ShapeWeight.Weights.Count > 1)
			{
				matDHatA.M41 = m_shellFace.ShapeWeight.Weights[1].Value * -0.1739f;
			}
			matDHatA = matDHatA * wm;
			SetGlobalMatrix(m_boneID[(int)AvatarBoneID.biDHatA], ref matDHatA);

			// Runs only after every avatar node above has this frame's global.
			UpdateAdditionalBone(elapsed);

			CalcOffsetNode();
			CalcChildrenNode(elapsed);

			UpdateCloth(elapsed);
		}

		public override void SetBoneInfo ( BoneInfo info )
		{
			base.SetBoneInfo ( info );

			// Only right-side values are read; slots 11 and 18 to 20 are not written here and keep
			// their previous values.
			BoneLen[0].Value = info.KosiLen;
			BoneLen[1].Value = info.MuneLen;
			BoneLen[2].Value = info.KubiLen;
			BoneLen[3].Value = info.KaoLen;
			BoneLen[4].Value = info.SakoRLen;
			BoneLen[5].Value = info.SakoROffset.X;
			BoneLen[6].Value = info.SakoROffset.Y;
			BoneLen[7].Value = info.SakoROffset.Z;
			BoneLen[8].Value = info.KataRLen;
			BoneLen[9].Value = info.UdeRLen;
			BoneLen[10].Value = info.TeRLen;
			BoneLen[12].Value = info.MataRLen;
			BoneLen[13].Value = info.MataROffset.X;
			BoneLen[14].Value = info.MataROffset.Y;
			BoneLen[15].Value = info.MataROffset.Z;
			BoneLen[16].Value = info.MomoRLen;
			BoneLen[17].Value = info.HizaRLen;
			BoneLen[21].Value = info.KakaRLen;
			BoneLen[22].Value = info.TumaRLen;
			BoneLen[23].Value = info.TumaRHeight;
		}

		public static SkeletonAvatar CreateSkeletonAvatar ( bool createChangeBody )
		{
			SkeletonAvatar skelAvatar = new SkeletonAvatar(10, 3, 5, 5, 5, 5);
			// InitSkeleton runs before the optional MakeChangeBody, so the node list is complete
			// when that is called.
			skelAvatar.InitSkeleton();

			if (createChangeBody)
			{
				skelAvatar.MakeChangeBody();
			}

			return skelAvatar;
		}
	}
}
