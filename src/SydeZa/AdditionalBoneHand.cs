/*
 * Builds a fixed set of extra finger bones for both hands inside an existing Skeleton and
 * recomputes their pose on every update. Build copies the 82 entries of s_handInitData into new
 * skeleton nodes, adding a numeric suffix to every name if any name is already taken, and attaches
 * the two roots to the existing j_te_r_scl and j_te_l_scl nodes. The nodes are stored in
 * m_listNode in table order, and Update, SetDefault and calcBendNull reach them by fixed index,
 * with 0 as the right root and 41 as the left root. Update first computes global matrices down
 * each root's tree. It then places every d_ joint helper node between the two bones that meet at
 * that joint, narrowing and shifting the helper as the bend passes BendAngle. Remove detaches the
 * nodes and unregisters this object from the skeleton.
 */
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// 指追加ボーン
	/// </summary>
	public class AdditionalBoneHand : AdditionalBone
	{
		/// <summary>
		/// Holds the created nodes in the same order as s_handInitData, so an index into this list
		/// is also a table index. Update and SetDefault index into it directly, so Build must have
		/// filled it first.
		/// </summary>
		private SkeletonNodeList m_listNode = new SkeletonNodeList();
		/// <summary>
		/// Read only by SetDefault, which resets just this hand. Build and Update always handle
		/// both hands.
		/// </summary>
		private ELR m_useHand = ELR.R;

		/// <summary>
		/// Only stored by Build and ModifyOnlyZRotation.
		/// </summary>
		public BoolObj OnlyRotZ = new BoolObj(true);	//回転さす軸Zのみ
		/// <summary>
		/// The angle between neighbouring bones' up axes at which a joint helper starts to deform.
		/// calcBendNull caps it at 179.
		/// </summary>
		public FloatObj BendAngle = new FloatObj(30);	//曲げ開始する角度を指定
		/// <summary>
		/// Offset along the helper's right axis, multiplied by the bend rate. At rate 0.4 the
		/// helper moves by 0.02 along its scaled right axis, because the value is subtracted.
		/// </summary>
		public FloatObj BendMove = new FloatObj(-0.05f);		//むくませる為に移動さす量
		/// <summary>
		/// The per-axis scale factors a joint helper reaches at full bend (rate 1). Between 0 and 1
		/// they are blended linearly from 1.
		/// </summary>
		public Vector3Obj BendScale = new Vector3Obj(new Float3(0.2f, 0.5f, 1));	//最大値 ( X: スケール(横幅), Y: スケール(縦幅), Z: スケール(前後幅))

		/// <summary>
		/// 構築
		/// </summary>
		public AdditionalBoneHand(Skeleton skel) : base(skel)
		{
			// Name is the base class's public field. It identifies this handler by its class name.
			Name = "AdditionalBoneHand";
		}

		/// <summary>
		/// Values follow the table's order, so casting a member to int gives its index into
		/// s_handInitData and NodeList. Each hand has a root, then eight entries per finger: chain,
		/// bones A to C, effector D, and joint helpers A to C.
		/// </summary>
		public enum FingerID
		{
			CFingerR,
			CThumbR,			JThumbRA,			JThumbRB,			JThumbRC,			JThumbRD,			DThumbRA,			DThumbRB,			DThumbRC,
			CForeFingerR,		JForeFingerRA,		JForeFingerRB,		JForeFingerRC,		JForeFingerRD,		DForeFingerRA,		DForeFingerRB,		DForeFingerRC,
			CMiddleFingerR,		JMiddleFingerRA,	JMiddleFingerRB,	JMiddleFingerRC,	JMiddleFingerRD,	DMiddleFingerRA,	DMiddleFingerRB,	DMiddleFingerRC,
			CRingFingerR,		JRingFingerRA,		JRingFingerRB,		JRingFingerRC,		JRingFingerRD,		DRingFingerRA,		DRingFingerRB,		DRingFingerRC,
			CLittleFingerR,		JLittleFingerRA,	JLittleFingerRB,	JLittleFingerRC,	JLittleFingerRD,	DLittleFingerRA,	DLittleFingerRB,	DLittleFingerRC,

			/// <summary>
			/// Left root. Its value is 41, the index Update passes to CalcChildNode for the left
			/// tree.
			/// </summary>
			CFingerL,
			CThumbL,			JThumbLA,			JThumbLB,			JThumbLC,			JThumbLD,			DThumbLA,			DThumbLB,			DThumbLC,
			CForeFingerL,		JForeFingerLA,		JForeFingerLB,		JForeFingerLC,		JForeFingerLD,		DForeFingerLA,		DForeFingerLB,		DForeFingerLC,
			CMiddleFingerL,		JMiddleFingerLA,	JMiddleFingerLB,	JMiddleFingerLC,	JMiddleFingerLD,	DMiddleFingerLA,	DMiddleFingerLB,	DMiddleFingerLC,
			CRingFingerL,		JRingFingerLA,		JRingFingerLB,		JRingFingerLC,		JRingFingerLD,		DRingFingerLA,		DRingFingerLB,		DRingFingerLC,
			CLittleFingerL,		JLittleFingerLA,	JLittleFingerLB,	JLittleFingerLC,	JLittleFingerLD,	DLittleFingerLA,	DLittleFingerLB,	DLittleFingerLC,
		};

		#region 初期化スケルトン用データテーブル
		/// <summary>
		/// Each entry gives the node name, the matching node on the other hand, the parent name, a
		/// label, pose values and a node type. Every parent appears before its children, which
		/// Build relies on when it looks up parents by name during creation.
		/// </summary>
		static SkeletonData[] s_handInitData = {
		/* 右指 */  new SkeletonData("c_finder_r", "c_finder_l", "j_te_r_scl", "右指ルート", 90,0,0 , 0,0,0, ENodeType.RootAdditional),
		/* 右親指*/ new SkeletonData("c_thumb_r", "c_thumb_l", "c_finder_r", "右親指チェイン", -101.01f, 32.7582f, -27.956f, 0.0151f, 0, -0.9889f, ENodeType.RootAdditional),
					new SkeletonData("j_thumb_r_a", "j_thumb_l_a", "c_thumb_r", "右親指Ａ",             9.016f,  0,        0,       0, 0,       0,       0,       ENodeType.BoneAdditional),
					new SkeletonData("j_thumb_r_b", "j_thumb_l_b", "j_thumb_r_a", "右親指Ｂ",           4.135f,  -0.0093f, -0.0218f, -5.3005f,    9.0162f,    0,        0,         ENodeType.BoneAdditional),
					new SkeletonData("j_thumb_r_c", "j_thumb_l_c", "j_thumb_r_b", "右親指Ｃ",           3.816f,  -0.2966f, -1.3159f, -14.8264f,   4.1347f,    0,        0, 		ENodeType.BoneAdditional),
		/* 右親指Ｄ*/ new SkeletonData("j_thumb_r_d", "j_thumb_l_d", "j_thumb_r_c", "右親指Ｄ",     0, 0,         0,		 3.816f,    0, 		0,			ENodeType.Effector),
		/* 右親指関*/ new SkeletonData("d_thumb_r_a", "d_thumb_l_a", "j_thumb_r_a", "右親指関節Ａ", 0, 0,         0,       0,         0, 		0,		ENodeType.Null),
		/* 右親指関*/ new SkeletonData("d_thumb_r_b", "d_thumb_l_b", "j_thumb_r_b", "右親指関節Ｂ", 0, 0,         0,       0,         0,        	0,		ENodeType.Null),
		/* 右親指関*/ new SkeletonData("d_thumb_r_c", "d_thumb_l_c", "j_thumb_r_c", "右親指関節Ｃ", 0, 0,         0,       0,         0,       	0,		ENodeType.Null),
		
		/* 右人さし*/ new SkeletonData("c_fore_finger_r", "c_fore_finger_l", "c_finder_r", "右人差し指チェイン", -0.0036f,  0.3305f, -1.5288f, 11.0189f, -2.7525f, -4.2423f, ENodeType.RootAdditional),
		/* 右人指Ａ*/ new SkeletonData("j_fore_finger_r_a", "j_fore_finger_l_a", "c_fore_finger_r", "右人差し指Ａ",  4.513f,   0,       0, 		0,       0,        0,         0,         ENodeType.BoneAdditional),
		/* 右人指Ｂ*/ new SkeletonData("j_fore_finger_r_b", "j_fore_finger_l_b", "j_fore_finger_r_a", "右人差し指Ｂ",  3.38f,   -0.0002f, -0.1122f, 1.6686f,   4.5132f,  0,         0,			ENodeType.BoneAdditional),
		/* 右人指Ｃ*/ new SkeletonData("j_fore_finger_r_c", "j_fore_finger_l_c", "j_fore_finger_r_b", "右人差し指Ｃ",  3.031f,  -1.4118f,  1.1061f, -18.0028f,  3.3801f,  0,         0, 			ENodeType.BoneAdditional),
		/* 右Ｄ    */ new SkeletonData("j_fore_finger_r_d", "j_fore_finger_l_d", "j_fore_finger_r_c", "右人差し指Ｄ",    0, 0, 		0,		3.031f,    0,        0,			ENodeType.Effector),
		/* 右人さし*/ new SkeletonData("d_fore_finger_r_a", "d_fore_finger_l_a", "j_fore_finger_r_a", "右人差し指関節Ａ", 0, 0,         0,       0,         0, 		0,		ENodeType.Null),
		/* 右人さし*/ new SkeletonData("d_fore_finger_r_b", "d_fore_finger_l_b", "j_fore_finger_r_b", "右人差し指関節Ｂ", 0, 0,         0,       0,         0,        	0,		ENodeType.Null),
		/* 右人さし*/ new SkeletonData("d_fore_finger_r_c", "d_fore_finger_l_c", "j_fore_finger_r_c", "右人差し指関節Ｃ", 0, 0,         0,       0,         0,       	0,		ENodeType.Null),
		
		/* 右中指*/ new SkeletonData("c_middle_finger_r", "c_middle_finger_l", "c_finder_r", "右中指チェイン",  0,        -0.0055f,  -0.0025f,   11.0189f,   -2.7525f,      -1.1154f,      ENodeType.RootAdditional),
		/* 右中指Ａ*/ new SkeletonData("j_middle_finger_r_a", 	"j_middle_finger_l_a", 	"c_middle_finger_r", 	"右中指Ａ", 	4.973f,  0,         0, 		0,         0, 		 0,             0,             ENodeType.BoneAdditional),
		/* 右中指Ｂ*/ new SkeletonData("j_middle_finger_r_b", 	"j_middle_finger_l_b", 	"j_middle_finger_r_a", 	"右中指Ｂ",  3.515f,  0,         0, 		0.0958f,    4.9732f,    0,             0, 			ENodeType.BoneAdditional),
		/* 右中指Ｃ*/ new SkeletonData("j_middle_finger_r_c", 	"j_middle_finger_l_c", 	"j_middle_finger_r_b", 	"右中指Ｃ",  3.314f,  1.0037f,   0.0005f,    -16.9923f,  3.5152f,   0,             0, 		ENodeType.BoneAdditional),
		/* 右Ｄ    */ new SkeletonData("j_middle_finger_r_d", 	"j_middle_finger_l_d", 	"j_middle_finger_r_c", 	"右中指Ｄ",  0,           0,         0, 		3.314f,    0,          0,			ENodeType.Effector),
		/* 右中指関*/ new SkeletonData("d_middle_finger_r_a", 	"d_middle_finger_l_a", 	"j_middle_finger_r_a", 	"右中指関節Ａ", 0,         0,         0, 		         0,         0,          0,			ENodeType.Null),
		/* 右中指関*/ new SkeletonData("d_middle_finger_r_b", 	"d_middle_finger_l_b", 	"j_middle_finger_r_b", 	"右中指関節Ｂ", 0,         0,         0,                   0,         0,          0,		    ENodeType.Null),
		/* 右中指関*/ new SkeletonData("d_middle_finger_r_c", 	"d_middle_finger_l_c", 	"j_middle_finger_r_c", 	"右中指関節Ｃ", 0,         0,         0, 		         0,         0, 	 	0,		    ENodeType.Null),
		
		/* 右薬指*/ new SkeletonData("c_ring_finger_r", 	"c_ring_finger_l", 	"c_finder_r", 	"右薬指チェイン",           -0.0004f,  -0.2613f,  0.1166f,  10.3452f,   -3.0652f, 		1.8616f,       ENodeType.RootAdditional),
		/* 右薬指Ａ*/ new SkeletonData("j_ring_finger_r_a", 	"j_ring_finger_l_a", 	"c_ring_finger_r", 	"右薬指Ａ", 	4.767f,    0,         0,       	 0,       	0,       	0,             0, 			ENodeType.BoneAdditional),
		/* 右薬指Ｂ*/ new SkeletonData("j_ring_finger_r_b", 	"j_ring_finger_l_b", 	"j_ring_finger_r_a", 	"右薬指Ｂ",  3.452f,   -0.0003f,  0.1553f,  -0.2156f,    4.7673f, 	0,             0, 			ENodeType.BoneAdditional),
		/* 右薬指Ｃ*/ new SkeletonData("j_ring_finger_r_c", 	"j_ring_finger_l_c", 	"j_ring_finger_r_b", 	"右薬指Ｃ",  3.151f,   0.0355f,   0.7183f,  -15.8618f,   3.4519f, 	 0,             0, 			ENodeType.BoneAdditional),
		/* 右Ｄ    */ new SkeletonData("j_ring_finger_r_d", 	"j_ring_finger_l_d", 	"j_ring_finger_r_c", 	"右薬指Ｄ",    0,      0,          0,		3.151f,    0,       	0,			ENodeType.Effector),
		/* 右薬指関*/ new SkeletonData("d_ring_finger_r_a", 	"d_ring_finger_l_a", 	"j_ring_finger_r_a", 	"右薬指関節Ａ", 0,      0,          0,       	0,         0,       	0,			ENodeType.Null),
		/* 右薬指関*/ new SkeletonData("d_ring_finger_r_b", 	"d_ring_finger_l_b", 	"j_ring_finger_r_b", 	"右薬指関節Ｂ", 0, 		0,          0,       	0,         0,      	0,			ENodeType.Null),
		/* 右薬指関*/ new SkeletonData("d_ring_finger_r_c", 	"d_ring_finger_l_c", 	"j_ring_finger_r_c", 	"右薬指関節Ｃ", 0, 		0,          0,       	0,         0,        	0,			ENodeType.Null),
		
		/* 右子指*/ new SkeletonData("c_little_finger_r", 	"c_little_finger_l", 	"c_finder_r", 	"右子指チェイン",           -0.0008f,  -0.4396f,   0.0379f,  9.0287f,  -3.5036f, 		4.6655f,       ENodeType.RootAdditional),
		/* 右子指Ａ*/ new SkeletonData("j_little_finger_r_a", 	"j_little_finger_l_a", 	"c_little_finger_r", 	"右子指Ａ", 	4.028f,    0,          0, 	 		0,        0,      	0,             0, 			ENodeType.BoneAdditional),
		/* 右子指Ｂ*/ new SkeletonData("j_little_finger_r_b", 	"j_little_finger_l_b", 	"j_little_finger_r_a", 	"右子指Ｂ",  2.96f,    -0.0016f,   0.3597f,  -0.0895f,  4.0279f,   0,             0, 			ENodeType.BoneAdditional),
		/* 右子指Ｃ*/ new SkeletonData("j_little_finger_r_c", 	"j_little_finger_l_c", 	"j_little_finger_r_b", 	"右子指Ｃ",  2.766f,   7.4258f,   1.4029f,  -16.6572f, 2.9598f, 	0,             0, 			ENodeType.BoneAdditional),
		/* 右Ｄ    */ new SkeletonData("j_little_finger_r_d", 	"j_little_finger_l_d", 	"j_little_finger_r_c", 	"右子指Ｄ",    0,      0,          0, 		2.766f,    0,      	0,			ENodeType.Effector),
		/* 右子指関*/ new SkeletonData("d_little_finger_r_a", 	"d_little_finger_l_a", 	"j_little_finger_r_a", 	"右子指関節Ａ", 0,      0,          0, 	  	0,         0,      	0,			ENodeType.Null),
		/* 右子指関*/ new SkeletonData("d_little_finger_r_b", 	"d_little_finger_l_b", 	"j_little_finger_r_b", 	"右子指関節Ｂ", 0,      0,          0, 	  	0,         0,      	0,			ENodeType.Null),
		/* 右子指関*/ new SkeletonData("d_little_finger_r_c", 	"d_little_finger_l_c", 	"j_little_finger_r_c", 	"右子指関節Ｃ", 0,      0,          0, 	  	0,         0,      	0,			ENodeType.Null),
		
		
		/* 左指 */  new SkeletonData("c_finder_l", "c_finder_r", "j_te_l_scl", "左指ルート", -90,0,0 , 0,0,0, ENodeType.RootAdditional),
		/* 左親指*/ new SkeletonData("c_thumb_l", "c_thumb_r", "c_finder_l", "左親指チェイン", 101.01f, -32.7582f, -27.956f, 0.0151f, 0, 0.9889f, ENodeType.RootAdditional),
					new SkeletonData("j_thumb_l_a", "j_thumb_r_a", "c_thumb_l", "左親指Ａ",            9.016f,   0,         0,	 	 0,        0, 		0,        	 0, 			ENodeType.BoneAdditional),
					new SkeletonData("j_thumb_l_b", "j_thumb_r_b", "j_thumb_l_a", "左親指Ｂ",          4.135f,   0.0093f, 	0.0218f, -5.3005f,   9.0162f,   0,             0, 			ENodeType.BoneAdditional),
					new SkeletonData("j_thumb_l_c", "j_thumb_r_c", "j_thumb_l_b", "左親指Ｃ",          3.816f,   0.2966f, 	1.3159f, -14.8264f,  4.1347f,   0,             0, 			ENodeType.BoneAdditional),
		/* 左親指Ｄ*/ new SkeletonData("j_thumb_l_d", "j_thumb_r_d", "j_thumb_l_c", "左親指Ｄ",     0, 		   0,   	0,		 3.816f,   0, 			0,			ENodeType.Effector),
		/* 左親指関*/ new SkeletonData("d_thumb_l_a", "d_thumb_r_a", "j_thumb_l_a", "左親指関節Ａ", 0, 		   0,   	0,       0,        0, 			0,			ENodeType.Null),
		/* 左親指関*/ new SkeletonData("d_thumb_l_b", "d_thumb_r_b", "j_thumb_l_b", "左親指関節Ｂ", 0,   		   0,   	0,       0,        0, 	       	0,			ENodeType.Null),
		/* 左親指関*/ new SkeletonData("d_thumb_l_c", "d_thumb_r_c", "j_thumb_l_c", "左親指関節Ｃ", 0,   		   0,   	0,       0,        0,      		0,			ENodeType.Null),
		
		/* 左人さし*/ new SkeletonData("c_fore_finger_l", "c_fore_finger_r", "c_finder_l", "左人差し指チェイン", 	0.0036f,   -0.3305f,   -1.5288f,  11.0189f,  -2.7525f,   4.2423f,  ENodeType.RootAdditional),
		/* 左人指Ａ*/ new SkeletonData("j_fore_finger_l_a", "j_fore_finger_r_a", "c_fore_finger_l", "左人差し指Ａ", 4.513f, 	 0,          0,       0,         0, 		    0,      		0, 			ENodeType.BoneAdditional),
		/* 左人指Ｂ*/ new SkeletonData("j_fore_finger_l_b", "j_fore_finger_r_b", "j_fore_finger_l_a", "左人差し指Ｂ",  3.38f,  0.0002f,    0.1122f, 1.6686f,    4.5132f,  0,         		0,			ENodeType.BoneAdditional),
		/* 左人指Ｃ*/ new SkeletonData("j_fore_finger_l_c", "j_fore_finger_r_c", "j_fore_finger_l_b", "左人差し指Ｃ",  3.031f, 1.4118f,   -1.1061f, -18.0028f,  3.3801f,  0,         		0, 			ENodeType.BoneAdditional),
		/* 左Ｄ    */ new SkeletonData("j_fore_finger_l_d", "j_fore_finger_r_d", "j_fore_finger_l_c", "左人差し指Ｄ",    0, 0,         0,		3.031f,    0,        0,			ENodeType.Effector),
		/* 左人さし*/ new SkeletonData("d_fore_finger_l_a", "d_fore_finger_r_a", "j_fore_finger_l_a", "左人差し指関節Ａ", 0, 0,         0,       0,         0, 		0,			ENodeType.Null),
		/* 左人さし*/ new SkeletonData("d_fore_finger_l_b", "d_fore_finger_r_b", "j_fore_finger_l_b", "左人差し指関節Ｂ", 0, 0,         0,       0,         0,        	0,			ENodeType.Null),
		/* 左人さし*/ new SkeletonData("d_fore_finger_l_c", "d_fore_finger_r_c", "j_fore_finger_l_c", "左人差し指関節Ｃ", 0, 0,         0,       0,         0,       	0,			ENodeType.Null),
		
		/* 左中指*/ new SkeletonData("c_middle_finger_l", "c_middle_finger_r", "c_finder_l", "左中指チェイン",    0,     0.0055f,   -0.0025f,   11.0189f,  -2.7525f,       1.1154f,       ENodeType.RootAdditional),
		/* 左中指Ａ*/ new SkeletonData("j_middle_finger_l_a", 	"j_middle_finger_r_a", 	"c_middle_finger_l", 	"左中指Ａ", 	4.973f,    0,          0,	 	         0,         0, 		   0, 				0, 			ENodeType.BoneAdditional),
		/* 左中指Ｂ*/ new SkeletonData("j_middle_finger_l_b", 	"j_middle_finger_r_b", 	"j_middle_finger_l_a", 	"左中指Ｂ",  3.515f,    0,          0,	 	         0.0958f,   4.9732f, 	   0, 				0, 			ENodeType.BoneAdditional),
		/* 左中指Ｃ*/ new SkeletonData("j_middle_finger_l_c", 	"j_middle_finger_r_c", 	"j_middle_finger_l_b", 	"左中指Ｃ",  3.314f,  -1.0037f,   -0.0005f,       -16.9923f,   3.5152f,  	   0, 				0, 			ENodeType.BoneAdditional),
		/* 左Ｄ    */ new SkeletonData("j_middle_finger_l_d", 	"j_middle_finger_r_d", 	"j_middle_finger_l_c", 	"左中指Ｄ",    0,      0,          0, 		         3.314f,    0, 		   0,			ENodeType.Effector),
		/* 左中指関*/ new SkeletonData("d_middle_finger_l_a", 	"d_middle_finger_r_a", 	"j_middle_finger_l_a", 	"左中指関節Ａ", 0,      0,          0, 	  	         0,         0,       	   0,			ENodeType.Null),
		/* 左中指関*/ new SkeletonData("d_middle_finger_l_b", 	"d_middle_finger_r_b", 	"j_middle_finger_l_b", 	"左中指関節Ｂ", 0, 	    0,          0, 	  	         0,         0, 		   0,			ENodeType.Null),
		/* 左中指関*/ new SkeletonData("d_middle_finger_l_c", 	"d_middle_finger_r_c", 	"j_middle_finger_l_c", 	"左中指関節Ｃ", 0,      0,          0, 	  	         0,         0,          0,			ENodeType.Null),
		
		/* 左薬指*/ new SkeletonData("c_ring_finger_l", 	"c_ring_finger_r", 	"c_finder_l", 	"左薬指チェイン",               0.0004f,  0.2613f,   0.1166f,   10.3452f,  -3.0652f,   	-1.8616f,       ENodeType.RootAdditional),
		/* 左薬指Ａ*/ new SkeletonData("j_ring_finger_l_a", 	"j_ring_finger_r_a", 	"c_ring_finger_l", 	"左薬指Ａ", 	4.767f,   0,         0,	 	          0,       	0,      	0, 				0, 			ENodeType.BoneAdditional),
		/* 左薬指Ｂ*/ new SkeletonData("j_ring_finger_l_b", 	"j_ring_finger_r_b", 	"j_ring_finger_l_a", 	"左薬指Ｂ",  3.452f,  0.0003f,  -0.1553f,  	-0.2156f,    4.7673f,  	0,             	0, 			ENodeType.BoneAdditional),
		/* 左薬指Ｃ*/ new SkeletonData("j_ring_finger_l_c", 	"j_ring_finger_r_c", 	"j_ring_finger_l_b", 	"左薬指Ｃ",  3.151f,   -0.0355f, -0.7183f, 	 -15.8618f,  3.4519f,  	0,             	0, 			ENodeType.BoneAdditional),
		/* 左Ｄ    */ new SkeletonData("j_ring_finger_l_d", 	"j_ring_finger_r_d", 	"j_ring_finger_l_c", 	"左薬指Ｄ",    0,      0,         0, 		3.151f,    0,       	0,			ENodeType.Effector),
		/* 左薬指関*/ new SkeletonData("d_ring_finger_l_a", 	"d_ring_finger_r_a", 	"j_ring_finger_l_a", 	"左薬指関節Ａ", 0,      0,         0, 	  	0,         0,      	0,			ENodeType.Null),
		/* 左薬指関*/ new SkeletonData("d_ring_finger_l_b", 	"d_ring_finger_r_b", 	"j_ring_finger_l_b", 	"左薬指関節Ｂ", 0, 		0,         0, 	  	0,         0,      	0,			ENodeType.Null),
		/* 左薬指関*/ new SkeletonData("d_ring_finger_l_c", 	"d_ring_finger_r_c", 	"j_ring_finger_l_c", 	"左薬指関節Ｃ", 0, 		0,         0, 	  	0,         0,        	0,			ENodeType.Null),
		
		/* 左子指*/ new SkeletonData("c_little_finger_l", 	"c_little_finger_r", 	"c_finder_l", 	"左子指チェイン",              0.0008f,  0.4396f,   0.0379f,    9.0287f,   -3.5036f,  -4.6655f,       ENodeType.RootAdditional),
		/* 左子指Ａ*/ new SkeletonData("j_little_finger_l_a", 	"j_little_finger_r_a", 	"c_little_finger_l", 	"左子指Ａ", 	4.028f,   0,         0, 	 	0,        0,      	0,        0, 			ENodeType.BoneAdditional),
		/* 左子指Ｂ*/ new SkeletonData("j_little_finger_l_b", 	"j_little_finger_r_b", 	"j_little_finger_l_a", 	"左子指Ｂ",  2.96f,    0.0016f,  -0.3597f,    -0.0895f,   4.0279f,  	0,        0, 			ENodeType.BoneAdditional),
		/* 左子指Ｃ*/ new SkeletonData("j_little_finger_l_c", 	"j_little_finger_r_c", 	"j_little_finger_l_b", 	"左子指Ｃ",  2.766f,  -7.4258f,  -1.4029f, 	 -16.6572f,  2.9598f, 	0,        0, 			ENodeType.BoneAdditional),
		/* 左Ｄ    */ new SkeletonData("j_little_finger_l_d", 	"j_little_finger_r_d", 	"j_little_finger_l_c", 	"左子指Ｄ",    0,      0,         0, 		2.766f,  0,       	0,			ENodeType.Effector),
		/* 左子指関*/ new SkeletonData("d_little_finger_l_a", 	"d_little_finger_r_a", 	"j_little_finger_l_a", 	"左子指関節Ａ", 0,      0,         0, 	  	0,       0,      	0,			ENodeType.Null),
		/* 左子指関*/ new SkeletonData("d_little_finger_l_b", 	"d_little_finger_r_b", 	"j_little_finger_l_b", 	"左子指関節Ｂ", 0, 		0,         0, 	  	0,       0,      	0,			ENodeType.Null),
		/* 左子指関*/ new SkeletonData("d_little_finger_l_c", 	"d_little_finger_r_c", 	"j_little_finger_l_c", 	"左子指関節Ｃ", 0, 		0,         0, 	  	0,       0,        	0,			ENodeType.Null),
		};
		#endregion

		/// <summary>
		/// Supplies the list that the base FindNode searches.
		/// </summary>
		public override SkeletonNodeList NodeList {
			get { return m_listNode; }
		}

		/// <summary>
		/// 使用する手
		/// </summary>
		public ELR UseHand{
			get { return m_useHand; }
			set { m_useHand = value; }
		}
		/// <summary>
		/// 構築
		/// </summary>
		public override bool Build()
		{
			// Build multiplies both the table translations and the bone lengths by this factor, so
			// a table length of 4.0 becomes 0.34.
			float SCALE = 0.085f;
			string namePost = string.Empty;
			// Suffix counter. Its value becomes the suffix only after a clash is found.
			int no = 0;
			// Tries suffixes in the order "", "0", "1", and so on, until no table name plus that
			// suffix exists in the skeleton. One earlier build leads to "0"; two lead to "1".
			for(;;){
				bool isExist = false;

				for(int i=0; i<s_handInitData.Length; i++){
					// A single clash is enough to reject the whole suffix, so every node of one
					// build shares the same suffix.
					if(Skel.FindNode(s_handInitData[i].Name+namePost)!=null){ isExist = true; break; }
				}

				if(isExist == false){ break; }
				namePost = no.ToString();
				++no;
			}

			// Creation runs in table order, so each parent already exists, under its suffixed
			// name, when its children look it up.
			for(int i=0; i<s_handInitData.Length; i++){
				//スケルトンノード生成
				SkeletonData dat = s_handInitData[i];
				SkeletonNode node = SkeletonNode.Create(Skel, ref dat);
				// Every created node is renamed with the suffix, including the roots.
				node.Name = node.Name+namePost;

				// Adding the node to the skeleton before later iterations run lets their
				// Skel.FindNode calls find it as a parent.
				Skel.Nodes.Add(node);
				
				//親をスケルトンに登録
				if(dat.ParentName=="j_te_r_scl" || dat.ParentName=="j_te_l_scl"){
					// The two roots attach to the existing hand nodes, which are not part of this
					// build and so carry no suffix.
					node.ModifyParent(Skel.FindNode(dat.ParentName));
				}else{
					// Every other node attaches to a node created earlier in this loop, found by
					// its suffixed name.
					node.ModifyParent(Skel.FindNode(dat.ParentName+namePost));
				}

				//ローカルマトリックス設定
				Matrix44 m = Matrix44.Identity;
				// Table rotations are in degrees and are converted to radians before the rotation
				// matrix is built.
				Float3 rot = dat.Rotation*Mathf.Deg2Rad; 
				MatrixUtil.RotationXYZ(out m, ref rot);
				// The roots keep only their rotation, so they sit at the hand node's origin. Every
				// other node gets the table translation scaled by SCALE.
				if(dat.ParentName=="j_te_r_scl" || dat.ParentName=="j_te_l_scl"){
				}else{
					m.Translation = dat.Translation*SCALE;
				}
				// Offset nodes keep their pose in Transform with an identity LocalMatrix, and
				// CalcChildNode reads Transform.Matrix for them. Other nodes keep the pose in
				// LocalMatrix.
				SkeletonOffset offset = node as SkeletonOffset;
				if(offset!=null){
					SkeletonBone bone = node.IsSkeletonBone();
					if(bone!=null){
						// Only nodes that are both offsets and bones get a length. CalcChildNode
						// later uses it to place child bones and effectors at the bone's tip.
						bone.BoneLength.Value = dat.Length*SCALE;
					}
					offset.LocalMatrix = Matrix44.Identity;
					offset.Transform.Matrix = m;
				}else{
					node.LocalMatrix = m;
				}		

				//リストに登録
				m_listNode.Add(node);
			}
			
			//スケルトンに登録
			Skel.AdditionalBoneList.Add(this);

			// Reapplies the current OnlyRotZ value.
			ModifyOnlyZRotation(OnlyRotZ.Value);
			// Computes every global matrix and joint helper right away, so the new nodes are posed
			// without waiting for the next update.
			Update(0);
			// Every path through the code shown returns true.
			return true;
		}
		/// <summary>
		/// Z軸のみか
		/// </summary>
		public void ModifyOnlyZRotation(bool b)
		{
			OnlyRotZ.Value = b;
		}
		/// <summary>
		/// 撤去
		/// </summary>
		public override void Remove()
		{
			// Detaches the nodes from their parents and takes them out of Skel.Nodes and m_listNode.
			foreach(SkeletonNode node in m_listNode){
				node.ModifyParent(null);
				Skel.Nodes.Remove(node);
			}
			// Replaced with a fresh list rather than emptied in place. Update and SetDefault need
			// another Build before they can run.
			m_listNode = new SkeletonNodeList();

			// Unregisters this object, undoing the Add done at the end of Build.
			Skel.AdditionalBoneList.Remove(this);
		}
		/// <summary>
		/// Resets the rotations of the chosen hand's offset nodes to the values stored in their
		/// creation data.
		/// </summary>
		public void SetDefault()
		{
			int firstIdx = 0;
			int endIdx = 0;
			// Right covers table indices 0 to 36 and left covers 41 to 77. Each span runs from the
			// hand root through the little finger's C bone (33+3 and 41+36). Any other UseHand
			// value leaves both bounds at 0, so only the right root is reset.
			switch(UseHand){
				case ELR.R:
					firstIdx = 0;
					endIdx = 36;
					break;
				case ELR.L:
					firstIdx = 41;
					endIdx = 77;
					break;
			}

			// The end index is inclusive.
			for(int i=firstIdx; i<=endIdx; i++){
				SkeletonOffset offset = NodeList[i] as SkeletonOffset;
				if(offset!=null){
					// The creation rotation is copied as stored in the table, without the
					// degree-to-radian conversion Build applies when it builds the matrix.
					offset.Transform.Rotation.Value = offset.CreationData.Rotation;
				}
			}
		}
		/// <summary>
		/// 更新
		/// </summary>
		public override void Update(float elapsed)
		{
			//計算
			CalcChildNode(m_listNode[0]);
			// Index 0 is the right root and 41 the left. Both trees must be computed before the
			// calcBendNull calls, which read the GlobalMatrix of the bones.
			CalcChildNode(m_listNode[41]);

			// For a finger starting at offset f, the joints are (f, f+1, helper f+5), (f+1, f+2,
			// helper f+6) and (f+2, f+3, helper f+7). For the right thumb, f is 1, giving helpers
			// 6, 7 and 8.
			calcBendNull(NodeList[0+1],			NodeList[0+2],			NodeList[0+6]);
			calcBendNull(NodeList[0+2],			NodeList[0+3],			NodeList[0+7]);
			calcBendNull(NodeList[0+3],			NodeList[0+4],			NodeList[0+8]);

			// Right forefinger: f is 9, with helpers 14 to 16.
			calcBendNull(NodeList[0+9],			NodeList[0+10],			NodeList[0+14]);
			calcBendNull(NodeList[0+10],		NodeList[0+11],			NodeList[0+15]);
			calcBendNull(NodeList[0+11],		NodeList[0+12],			NodeList[0+16]);

			// Right middle finger: f is 17, with helpers 22 to 24.
			calcBendNull(NodeList[0+17],		NodeList[0+18],			NodeList[0+22]);
			calcBendNull(NodeList[0+18],		NodeList[0+19],			NodeList[0+23]);
			calcBendNull(NodeList[0+19],		NodeList[0+20],			NodeList[0+24]);

			// Right ring finger: f is 25, with helpers 30 to 32.
			calcBendNull(NodeList[0+25],		NodeList[0+26],			NodeList[0+30]);
			calcBendNull(NodeList[0+26],		NodeList[0+27],			NodeList[0+31]);
			calcBendNull(NodeList[0+27],		NodeList[0+28],			NodeList[0+32]);

			// Right little finger: f is 33, with helpers 38 to 40.
			calcBendNull(NodeList[0+33],		NodeList[0+34],			NodeList[0+38]);
			calcBendNull(NodeList[0+34],		NodeList[0+35],			NodeList[0+39]);
			calcBendNull(NodeList[0+35],		NodeList[0+36],			NodeList[0+40]);

			// The same pattern for the left hand, shifted by 41. The left thumb uses 42, 43 and
			// helper 47.
			calcBendNull(NodeList[41+1],		NodeList[41+2],			NodeList[41+6]);
			calcBendNull(NodeList[41+2],		NodeList[41+3],			NodeList[41+7]);
			calcBendNull(NodeList[41+3],		NodeList[41+4],			NodeList[41+8]);

			calcBendNull(NodeList[41+9],		NodeList[41+10],		NodeList[41+14]);
			calcBendNull(NodeList[41+10],		NodeList[41+11],		NodeList[41+15]);
			calcBendNull(NodeList[41+11],		NodeList[41+12],		NodeList[41+16]);

			calcBendNull(NodeList[41+17],		NodeList[41+18],		NodeList[41+22]);
			calcBendNull(NodeList[41+18],		NodeList[41+19],		NodeList[41+23]);
			calcBendNull(NodeList[41+19],		NodeList[41+20],		NodeList[41+24]);

			calcBendNull(NodeList[41+25],		NodeList[41+26],		NodeList[41+30]);
			calcBendNull(NodeList[41+26],		NodeList[41+27],		NodeList[41+31]);
			calcBendNull(NodeList[41+27],		NodeList[41+28],		NodeList[41+32]);

			calcBendNull(NodeList[41+33],		NodeList[41+34],		NodeList[41+38]);
			calcBendNull(NodeList[41+34],		NodeList[41+35],		NodeList[41+39]);
			calcBendNull(NodeList[41+35],		NodeList[41+36],		NodeList[41+40]);
		}
		/// <summary>
		/// ノードのグローバル行列計算
		/// </summary>
		protected void CalcChildNode(SkeletonNode skelNode)
		{
			// Computes a node's global matrix from its parent's, then recurses, so every parent is
			// computed before its children.
			SkeletonOffset offset = skelNode as SkeletonOffset;
			if(offset!=null){
				// For a root, the parent is the existing hand node. If that is not a bone, the
				// translation override below is skipped.
				SkeletonBone parentBone = offset.Parent.IsSkeletonBone();
				if(skelNode.IsSkeletonBone()!=null && parentBone!=null){
					// A bone under another bone starts at the parent's tip. For example,
					// j_thumb_r_b gets its X translation from j_thumb_r_a's BoneLength, overriding
					// the table value.
					offset.Transform.Translation.X = parentBone.BoneLength.Value;
				}

				// Multiplies the local matrix first, then the parent's global matrix.
				offset.GlobalMatrix = offset.Transform.Matrix * skelNode.Parent.GlobalMatrix;
			}else if(skelNode.Type==ENodeType.Null){
			}else if(skelNode.Type==ENodeType.Effector){
				// Effectors are placed at their parent bone's tip, using BoneLength along local X.
				// If the parent is not a bone, the effector's global matrix is left unchanged.
				SkeletonNode parent = skelNode.Parent;
				SkeletonBone bone = parent.IsSkeletonBone();
				if(bone!=null){
					Float3 localPos = Float3.Zero;

					localPos.X = bone.BoneLength.Value;
					skelNode.LocalPosition = localPos;
					skelNode.GlobalMatrix = skelNode.LocalMatrix * skelNode.Parent.GlobalMatrix;
				}
			}else{
				// Any other node type uses its own LocalMatrix.
				skelNode.GlobalMatrix = skelNode.LocalMatrix * skelNode.Parent.GlobalMatrix;
			}

			// Recurses into every child listed on the node.
			foreach(SkeletonNode childNode in skelNode.Children){
				CalcChildNode(childNode);
			}
		}
		/// <summary>
		/// ひじ演算用
		/// </summary>
		private void calcBendNull(SkeletonNode nodePrev, SkeletonNode nodeNext, SkeletonNode nodeVUde)
		{
			#region //ひじ掌からの角度計算
			// Capping the angle at 179 keeps the divisor 180-ANGLE at 1 or more in the rate
			// formula.
			float ANGLE = Mathf.Min(179, BendAngle.Value);		//曲げ開始する角度を指定
			Float3 nodePrevUp = Float3.Normalize(nodePrev.GlobalMatrix.Up);
			Float3 nodeUp = Float3.Normalize(nodeNext.GlobalMatrix.Up);
			// The rate is (angleHit-ANGLE)/(180-ANGLE), clamped below at 0. With BendAngle 30, an
			// angle of 90 gives 60/150 = 0.4, an angle of 20 gives 0, and an angle of 180 gives 1.
			float angleHit = Vector3Util.Get2VectorAngle(nodePrevUp, nodeUp);				//肘と「腕と掌」

			//0～１の値に変換。■0 (どう曲げても角度は変わらない) ～ １(肘の角度は一番きつくなる)
			float rate = Mathf.Max(0, (angleHit - ANGLE)/(180-ANGLE));
			#endregion

			//肘押し出し値
			float MOVE = BendMove.Value;
			// With the default (0.2, 0.5, 1) at rate 0.4, the right axis scale factor is 1-0.8*0.4
			// = 0.68, the up axis is 0.8, and the backward axis stays 1.
			Float3 SCALE = BendScale.Value;

			#region //どちらの指の先が上向きかを考慮したマトリクスを作成
			Matrix44 m;
			// Sums of the two bones' axes give a direction halfway between them.
			Float3 x = nodePrev.GlobalMatrix.Right + nodeNext.GlobalMatrix.Right;
			Float3 y = nodePrev.GlobalMatrix.Up + nodeNext.GlobalMatrix.Up;
			// If the up axes nearly cancel, because the bones point in opposite directions, the
			// previous bone's up axis is used instead of a near-zero vector.
			if(y.Length() < 0.0001f) y = nodePrev.GlobalMatrix.Up;

			// The helper sits at the next bone's origin, the joint where the two bones meet.
			Float3 origin = nodeNext.GlobalMatrix.Translation;
			// Builds m at the joint from the averaged up direction y and the averaged right
			// direction x.
			MatrixUtil.LookAtX(out m, origin, origin+y, x);
			#endregion

			#region // 曲げる
			// For unit up axes, this is the chord between them. At 90 degrees it is about 1.414,
			// giving scaleAdd of about 2.414, so the helper widens as the joint bends.
			float len = (nodePrev.GlobalMatrix.Up - nodeNext.GlobalMatrix.Up).Length();
			float scaleAdd = 1 + len;

			// The rate is never negative, so this branch handles any bend past BendAngle and the
			// else branch handles rate 0.
			if(rate>0){
				// At rate 0.4 with the defaults, the right axis becomes scaleAdd*0.68, the up axis
				// 0.8 and the backward axis 1.
				m.Right   = m.Right  *scaleAdd * (1-(1-SCALE.X)*rate);	//X軸
				m.Up      = m.Up     * (1-(1-SCALE.Y)*rate);			//Y軸
				m.Backward= m.Backward*(1-(1-SCALE.Z)*rate);			//Z軸

				Float3 pos = m.Translation;
				// The shift is measured along the already scaled right axis. With BendMove -0.05
				// and rate 0.4, the helper moves by 0.02 times that axis.
				m.Translation = pos - m.Right*MOVE*rate;				//再度押し出し
			}
			else{
				// Only the width grows here. The rate is 0, so the translation line that follows
				// leaves the position unchanged.
				m.Right   = m.Right  *scaleAdd;							//X軸
				Float3 pos = m.Translation;
				m.Translation = pos - m.Right*MOVE*rate;				//再度押し出し
			}
			#endregion

			// Applies the length of nodePrev's global up axis as a scale, carrying the chain's
			// scale into the helper.
			MatrixUtil.ApplyScale(ref m, nodePrev.GlobalMatrix.Up.Length());
			// The result is written straight to GlobalMatrix, because CalcChildNode sets nothing
			// for Null nodes that are not offsets.
			nodeVUde.GlobalMatrix = m;
		}
	}
}
