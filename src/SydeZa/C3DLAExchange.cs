/*
 * Carries poses and bone measurements between a hierarchy of Unity Transforms held by an ObjLayer
 * (the C3D side) and an LaSkeleton3Sebo (the LA side). The constructor stores the layer and
 * skeleton. CreateRelation then pairs the 22 named bones of the static table into NodeOffset
 * entries and fills C3DNodeArray in ID order. CreateRelationHand does the same for finger bones.
 * SetBoneLengthToLA copies measured lengths into the skeleton. ToLA poses the LA skeleton from C3D
 * world matrices, solving several twist joints by a shrinking three-way search, and then stores a
 * per-entry correction (matDif). ToC3D and ToC3DPosition write rotations and the root position
 * back the other way. CreateRelation must run before ToLA, ToC3D, RecalcRelation and
 * ToC3DPosition, because they index m_nodeOffsets and C3DNodeArray directly.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace SydeZa
{
	/// <summary>
	/// C3Dのモーション情報→LAボーンへの変換
	/// </summary>
	internal class C3DLAExchange
	{

		//--------------------------------------------
		//デフォルト設定
		//--------------------------------------------

		//腰骨用 [ Hips_BB_ ]に対するオフセット回転
		static Float3 ofsRotHara = new Float3(90, -90, 0);
		//腕用 [ RightArm_BB_ ]に対するオフセット回転
		static Float3 ofsRotAsiR = new Float3(0, -90, 32.5f);
		//腕用 [ LeftArm_BB_ ]に対するオフセット回転
		static Float3 ofsRotAsiL = new Float3(0, -90, 32.5f);
		//手首用[ RightHand_BB_ ]に対するオフセット回転
		static Float3 ofsRotTeR = new Float3(90, 180, 0);
		//手首用[ LeftHand_BB_ ]に対するオフセット回転
		static Float3 ofsRotTeL = new Float3(90, 0, 0);

		//-------------------------

		/// <summary>
		/// ここで対応関係を強制的に作成している
		/// </summary>
		private static RelationNodeNames[] s_nodeNames = new RelationNodeNames[(int)REL.Count] {
			new RelationNodeNames("j_kosi",     "hips_bb_",		   		-90, 0,  0, true, true),
			new RelationNodeNames("j_sebo_b",   "spine_bb_",       		-90, 0,  0, false, true),
			new RelationNodeNames("j_sebo_m",   "spine1_bb_",       	-90, 0,  0, false, true),
			new RelationNodeNames("j_sebo_t",   "spine2_bb_",      		-90, 0,  0, false, true),
			new RelationNodeNames("j_kubi",     "neck_bb_",          	 90, 0,  0, false, true),
			new RelationNodeNames("j_kao",      "head_bb_",           	-90, 0,  90, false, true),
			new RelationNodeNames("j_sako_r",   "rightshoulder_bb_",      0, 0, 180, false, true),
			new RelationNodeNames("j_sako_l",   "leftshoulder_bb_",     -180, 0,   0, false, true),
			new RelationNodeNames("j_kata_r",   "rightarm_bb_",         -90, 0, 180, false, true),
			new RelationNodeNames("j_kata_l",   "leftarm_bb_",          -90, 0,   0, false, true),
			new RelationNodeNames("j_ude_r",    "rightforearm_bb_",     -90, 0, 180, false, true),
			new RelationNodeNames("j_ude_l",    "leftforearm_bb_",      -90, 0,   0, false, true),
			new RelationNodeNames("j_te_r",     "righthand_bb_",        -90, 0, 180, false, true),
			new RelationNodeNames("j_te_l",     "lefthand_bb_",         -90, 0,   0, false, true),
			new RelationNodeNames("j_momo_r",   "rightupleg_bb_",       -90, 0, 180, false, false),
			new RelationNodeNames("j_momo_l",   "leftupleg_bb_",        -90, 0,   0, false, false),
			new RelationNodeNames("j_hiza_r",   "rightleg_bb_",         -90, 0, 180, false, false),
			new RelationNodeNames("j_hiza_l",   "leftleg_bb_",          -90, 0,   0, false, false),
			new RelationNodeNames("j_kaka_r",   "rightfoot_bb_",        -90, 0, 180, false, false),
			new RelationNodeNames("j_kaka_l",   "leftfoot_bb_",         -90, 0,   0, false, false),
			new RelationNodeNames("j_tuma_r",   "righttoebase_bb_",     -90, 0, 180, false, false),
			new RelationNodeNames("j_tuma_l",   "lefttoebase_bb_",      -90, 0,   0, false, false)
		};
		/// <summary>
		/// 右手左手を乗っ取って変換するかどうか
		/// </summary>
		private bool IsConvertHand = false;


		/// <summary>
		/// Returns the field's own List instance rather than a copy, so callers see it cleared and
		/// refilled whenever CreateRelation runs.
		/// </summary>
		public List<NodeOffset> GetNodeOffsets()
		{
			return m_nodeOffsets;
		}
		private NodeOffset GetNodeOffset( string name )
		{
			// Linear search comparing the paired C3D transform's name; the first match wins and
			// null comes back when nothing matches, including when the list is empty.
			foreach( var n in m_nodeOffsets ) {
				if( name == n.c3dNode.name ) return n;
			}
			return null;
		}

		private static int GetNodeOffsetNum()
		{
			// Counts rows of the static table, not the entries actually kept in m_nodeOffsets,
			// which can be fewer when some bones were not found.
			return s_nodeNames.Length;
		}
		private static string GetNodeOffsetName( int index )
		{
			// Valid indices run from zero to the table length minus one; anything else throws
			// IndexOutOfRangeException.
			return s_nodeNames[ index ].c3dBone;
		}


		/// <summary>
		/// 現在のC3Dノードが持つボーン長＞ＬＡのスケルトン長へ転送
		/// </summary>
		public void SetBoneLengthToLA()
		{
			// Writes measured distances into numbered BoneLen slots, divides the first 28 slots by
			// BaseScaling, and copies them into a BoneInfo. It then sets the three spine segments
			// and the finger data directly on the skeleton.
			var objLayer = m_objLayer;
			var skel = (LaSkeleton3Sebo)m_laSkel;
			// A non-null nnb selects the branches in which the spine chain starts at spine_bb_
			// instead of hips_bb_.
			var nnb = objLayer.nnb;

			var boneInfo = new BoneInfo();
			// scaleMatrix is never changed below, so the TransformNormal calls pass their vectors
			// through unchanged.
			Matrix44 scaleMatrix = Matrix44.Identity;

			skel.BoneLen[0].Value = objLayer.GetBoneLength("hips_bb_", "hips_end_bb_");
			if (nnb != null)
			{
				// The chest length is the sum of three segments ending at the neck; without nnb
				// the first segment is measured from the hips instead.
				skel.BoneLen[1].Value = 
					objLayer.GetBoneLength("spine_bb_", "spine1_bb_") +
					objLayer.GetBoneLength("spine1_bb_", "spine2_bb_") +
					objLayer.GetBoneLength("spine2_bb_", "neck_bb_");
			}
			else
			{
				skel.BoneLen[1].Value =
					objLayer.GetBoneLength("hips_bb_", "spine1_bb_") +
					objLayer.GetBoneLength("spine1_bb_", "spine2_bb_") +
					objLayer.GetBoneLength("spine2_bb_", "neck_bb_");
			}

			skel.BoneLen[2].Value = objLayer.GetBoneLength("neck_bb_", "head_bb_");
			skel.BoneLen[3].Value = objLayer.GetBoneLength("head_bb_", "head_end_bb_");

			// Neck-to-shoulder offset built from two GetLocalPosition results; slots 5, 6 and 7
			// receive X, Z and −Y, so an offset of (1,2,3) is stored as 1, 3, −2.
			Float3 uppa = (Float3)(objLayer.GetLocalPosition("rightshoulder_bb_") - objLayer.GetLocalPosition("neck_bb_"));
			uppa = Float3.TransformNormal(uppa, scaleMatrix);

			skel.BoneLen[4].Value = objLayer.GetBoneLength("rightshoulder_bb_", "rightarm_bb_");
			skel.BoneLen[5].Value = uppa.X;
			skel.BoneLen[6].Value = uppa.Z;
			skel.BoneLen[7].Value = -uppa.Y;

			skel.BoneLen[8].Value = objLayer.GetBoneLength("rightarm_bb_", "rightforearm_bb_");
			skel.BoneLen[9].Value = objLayer.GetBoneLength("rightforearm_bb_", "righthand_bb_");
			skel.BoneLen[10].Value = objLayer.GetBoneLength("righthand_bb_", "righthandthumb4_bb_");
			// Slot 12, later used for both Mata lengths, is fixed at 0.00001 rather than measured.
			skel.BoneLen[12].Value = 0.00001f;

			// Same X, Z, −Y swizzle as the shoulder, applied to the offset from hips_end_bb_ to
			// the right upper leg.
			uppa = (Float3)(objLayer.GetLocalPosition("rightupleg_bb_") - objLayer.GetLocalPosition("hips_end_bb_"));
			uppa = Float3.TransformNormal(uppa, scaleMatrix);
			skel.BoneLen[13].Value = uppa.X;
			skel.BoneLen[14].Value = uppa.Z;
			skel.BoneLen[15].Value = -uppa.Y;

			skel.BoneLen[16].Value = objLayer.GetBoneLength("rightleg_bb_", "rightupleg_bb_");
			skel.BoneLen[17].Value = objLayer.GetBoneLength("rightfoot_bb_", "rightleg_bb_");
			skel.BoneLen[21].Value = objLayer.GetBoneLength("rightfoot_bb_", "righttoebase_bb_");
			skel.BoneLen[22].Value = objLayer.GetBoneLength("righttoebase_bb_", "righttoebase_end_bb_");


			// Only the Y of this position is used, as the toe height in slot 23. It defaults to
			// the right toe's world position.
			Float3 rootPos = (Float3)objLayer.GetWorldPosition("righttoebase_bb_");
			if (nnb != null)
			{
				Matrix44 matToeInNNB = Matrix44.Identity;

				// When the toe matrix is found in nnb, the toe translation from nnb plus the
				// offset between the two spine roots replaces the default.
				if (nnb.FindMatrixByName("righttoebase_bb_", out matToeInNNB, true))
				{
					var posToeInNnb = matToeInNNB.Translation;
					var posHipsDst = nnb.GetDstSpineRoot();
					var posHipsSrc = nnb.GetSrcSpineRoot();
					if (posHipsDst != null && posHipsSrc)
					{
						// Difference of the initial world translations: a destination root at
						// (0,100,0) and a source root at (0,90,0) shift the toe by (0,10,0).
						var ofsBetweenHips = posHipsDst.InitialWorldMatrix.Translation - posHipsSrc.InitialWorldMatrix.Translation;
						
						rootPos = posToeInNnb + ofsBetweenHips;
					}
					else if (posHipsDst != null && posHipsSrc != null)
					{
						var nnbHipsScaled = GetWorldMatrix(nnb.GetDstSpineRoot().transform, true).Translation;
						var srcHipsScaled = GetWorldMatrix(nnb.GetSrcSpineRoot().transform, true).Translation;
						var ofsBetweenHips = nnbHipsScaled - srcHipsScaled;

						rootPos = posToeInNnb + ofsBetweenHips;
					}
				}
			}
			skel.BoneLen[23].Value = rootPos.Y;
			

			// Example: with BaseScaling 10, a measured 25 becomes 2.5. Every slot from 0 to 27 is
			// divided, including slots not written here (such as 25–27), so BoneLen must hold at
			// least 28 entries.
			float toScale = 1.0f / skel.BaseScaling;
			var len = skel.BoneLen;
			for (int i = 0; i < 28; ++i)
			{
				len[i].Value *= toScale;
			}

			boneInfo.KosiLen = len[0].Value;	// 腰
			boneInfo.MuneLen = len[1].Value;	// 胸
			boneInfo.KubiLen = len[2].Value;	// 首
			// Slots 25–27 keep whatever value the skeleton already held, divided by BaseScaling in
			// the loop above.
			boneInfo.KubiOffset.X = len[25].Value;
			boneInfo.KubiOffset.Y = len[26].Value;
			boneInfo.KubiOffset.Z = len[27].Value;
			boneInfo.KaoLen = len[3].Value;	// 頭

			// Both sides share the right-side measurements; the left offset mirrors the right by
			// negating Z, so a slot-7 value of 0.3 gives Z 0.3 on the right and −0.3 on the left.
			boneInfo.SakoLLen = len[4].Value;      //  左肩から左腕への距離（長さ）
			boneInfo.SakoRLen = len[4].Value;      //  右肩（鎖骨）から右腕への距離（長さ）
			boneInfo.SakoLOffset.X = len[5].Value;    //  左肩のオフセットX
			boneInfo.SakoLOffset.Y = len[6].Value;    //  左肩のオフセットY
			boneInfo.SakoLOffset.Z = -len[7].Value;    //  左肩のオフセットZ
			boneInfo.SakoROffset.X = len[5].Value;    //  右肩のオフセットX
			boneInfo.SakoROffset.Y = len[6].Value;    //  右肩のオフセットY
			boneInfo.SakoROffset.Z = len[7].Value;    //  右肩のオフセットZ


			boneInfo.KataLLen = len[8].Value;      //  左肩関節より下（肘関節より上）の左肩までの距離
			boneInfo.UdeLLen = len[9].Value;      //  肘関節より下（手首関節より上）の左腕の長さ
			boneInfo.KataRLen = len[8].Value;      //  右肩関節より下（肘関節より上）の右肩までの距離
			boneInfo.UdeRLen = len[9].Value;      //  肘関節より下（手首関節より上）の右腕の長さ
			boneInfo.TeLLen = len[10].Value;      //  左手の長さ
			boneInfo.TeRLen = len[10].Value;      //  右手の長さ
			boneInfo.MataLLen = len[12].Value;      //  左股から左脚への距離（長さ-）
			boneInfo.MataRLen = len[12].Value;      //  右股から右脚への距離（長さ）
			// Hip offsets use the same mirroring, with Z negated for the left side only.
			boneInfo.MataLOffset.X = len[13].Value;    //  左股のオフセットX
			boneInfo.MataLOffset.Y = len[14].Value;    //  左股のオフセットY
			boneInfo.MataLOffset.Z = -len[15].Value;    //  左股のオフセットZ
			boneInfo.MataROffset.X = len[13].Value;    //  右股のオフセットX
			boneInfo.MataROffset.Y = len[14].Value;    //  右股のオフセットY
			boneInfo.MataROffset.Z = len[15].Value;    //  右股のオフセットZ

			boneInfo.MomoLLen = len[16].Value;      //  股関節より下（腿関節より上）の左股間までの距離
			boneInfo.HizaLLen = len[17].Value;      //  膝関節より下（足首関節より上）の左足の長さ
			boneInfo.MomoRLen = len[16].Value;      //  右股関節より下（腿関節より上）の右股間までの距離
			boneInfo.HizaRLen = len[17].Value;      //  膝関節より下（足首関節より上）の右足の長さ
			boneInfo.KakaLLen = len[21].Value;      //  左かかと（足首関節から足先の長さ）
			boneInfo.KakaRLen = len[21].Value;      //  右かかと（足首関節から足先の長さ）
			boneInfo.TumaLLen = len[22].Value;      //  左つま先（つま先から足先の長さ）
			boneInfo.TumaRLen = len[22].Value;      //  右つま先（つま先から足先の長さ）
			// Both toe heights come from the single right-toe value in slot 23.
			boneInfo.TumaLHeight = len[23].Value; //  足首関節からつま先の高さ
			boneInfo.TumaRHeight = len[23].Value; //  足首関節からつま先の高さ

			// Applied after the scaling loop, so BoneInfo receives values already divided by
			// BaseScaling.
			skel.SetBoneInfo(boneInfo);

			// Nodes 158–160 get the three spine segments one by one, scaled the same way; the
			// first segment again starts at spine_bb_ or hips_bb_ depending on nnb.
			if (nnb != null)
			{
				// NNファイルについていたSpineボーンは追加にしか使われないので、BaseScalingの値は出力した値を元に戻す
				skel.SetBoneLength( 158, objLayer.GetBoneLength("spine_bb_", "spine1_bb_") * toScale);
			}
			else
			{
				skel.SetBoneLength(158, objLayer.GetBoneLength("hips_bb_", "spine1_bb_") * toScale);
			}
			skel.SetBoneLength(159, objLayer.GetBoneLength("spine1_bb_", "spine2_bb_") * toScale);
			skel.SetBoneLength(160, objLayer.GetBoneLength("spine2_bb_", "neck_bb_") * toScale);

			// Finger data is written only when the skeleton has an AdditionalBoneHand. Roots (the
			// *1 bones) give positions, and each LA segment a/b/c takes its length from the next
			// C3D bone (2, 3, 4), which is the child's local offset from that joint.
			var hand = skel.AdditionalBoneList.Find(typeof(AdditionalBoneHand)) as AdditionalBoneHand;
			if (hand != null)
			{
				SetFingerPosition( "c_middle_finger_r", "righthandmiddle1_bb_", objLayer, true );
				SetFingerPosition( "c_fore_finger_r", "righthandindex1_bb_", objLayer, true );
				SetFingerPosition( "c_ring_finger_r", "righthandring1_bb_", objLayer, true );
				SetFingerPosition( "c_little_finger_r", "righthandpinky1_bb_", objLayer, true );
				SetFingerPosition( "c_thumb_r", "righthandthumb1_bb_", objLayer, true );

				SetFingerPosition( "c_middle_finger_l", "lefthandmiddle1_bb_", objLayer, false );
				SetFingerPosition( "c_fore_finger_l", "lefthandindex1_bb_", objLayer, false );
				SetFingerPosition( "c_ring_finger_l", "lefthandring1_bb_", objLayer, false );
				SetFingerPosition( "c_little_finger_l", "lefthandpinky1_bb_", objLayer, false );
				SetFingerPosition( "c_thumb_l", "lefthandthumb1_bb_", objLayer, false );
			

				// ボーンをまとめて 右
				SetFingerLength( "j_middle_finger_r_a", "righthandmiddle2_bb_", objLayer, true );
				SetFingerLength( "j_middle_finger_r_b", "righthandmiddle3_bb_", objLayer, true );
				SetFingerLength( "j_middle_finger_r_c", "righthandmiddle4_bb_", objLayer, true );

				SetFingerLength( "j_fore_finger_r_a", "righthandindex2_bb_", objLayer, true );
				SetFingerLength( "j_fore_finger_r_b", "righthandindex3_bb_", objLayer, true );
				SetFingerLength( "j_fore_finger_r_c", "righthandindex4_bb_", objLayer, true );

				SetFingerLength( "j_ring_finger_r_a", "righthandring2_bb_", objLayer, true );
				SetFingerLength( "j_ring_finger_r_b", "righthandring3_bb_", objLayer, true );
				SetFingerLength( "j_ring_finger_r_c", "righthandring4_bb_", objLayer, true );

				SetFingerLength( "j_little_finger_r_a", "righthandpinky2_bb_", objLayer, true );
				SetFingerLength( "j_little_finger_r_b", "righthandpinky3_bb_", objLayer, true );
				SetFingerLength( "j_little_finger_r_c", "righthandpinky4_bb_", objLayer, true );

				SetFingerLength( "j_thumb_r_a", "righthandthumb2_bb_", objLayer, true );
				SetFingerLength( "j_thumb_r_b", "righthandthumb3_bb_", objLayer, true );
				SetFingerLength( "j_thumb_r_c", "righthandthumb4_bb_", objLayer, true );

				// ボーンをまとめて 左
				SetFingerLength( "j_middle_finger_l_a", "lefthandmiddle2_bb_", objLayer, false );
				SetFingerLength( "j_middle_finger_l_b", "lefthandmiddle3_bb_", objLayer, false );
				SetFingerLength( "j_middle_finger_l_c", "lefthandmiddle4_bb_", objLayer, false );

				SetFingerLength( "j_fore_finger_l_a", "lefthandindex2_bb_", objLayer, false );
				SetFingerLength( "j_fore_finger_l_b", "lefthandindex3_bb_", objLayer, false );
				SetFingerLength( "j_fore_finger_l_c", "lefthandindex4_bb_", objLayer, false );

				SetFingerLength( "j_ring_finger_l_a", "lefthandring2_bb_", objLayer, false );
				SetFingerLength( "j_ring_finger_l_b", "lefthandring3_bb_", objLayer, false );
				SetFingerLength( "j_ring_finger_l_c", "lefthandring4_bb_", objLayer, false );

				SetFingerLength( "j_little_finger_l_a", "lefthandpinky2_bb_", objLayer, false );
				SetFingerLength( "j_little_finger_l_b", "lefthandpinky3_bb_", objLayer, false );
				SetFingerLength( "j_little_finger_l_c", "lefthandpinky4_bb_", objLayer, false );

				SetFingerLength( "j_thumb_l_a", "lefthandthumb2_bb_", objLayer, false );
				SetFingerLength( "j_thumb_l_b", "lefthandthumb3_bb_", objLayer, false );
				SetFingerLength( "j_thumb_l_c", "lefthandthumb4_bb_", objLayer, false );
			}
		}
		private void SetFingerPosition( string laBone, string bbone, ObjLayer objLayer, bool isRight )
		{
			// Returns without changes if the C3D bone, the skeleton, the hand bone list entry or
			// the LA node is missing.
			var node = objLayer.FindNodeNnbSurpport( bbone );
			if( node != null )
			{
				var skel = m_laSkel;
				if( skel != null ) 
				{
					float toScale = 1.0f / skel.BaseScaling;

					var hand = skel.AdditionalBoneList.Find(typeof(AdditionalBoneHand)) as AdditionalBoneHand;
					if (hand != null)
					{
						var laNode = hand.FindNode(laBone);
						if (laNode != null)
						{
							// Scaled by 1/BaseScaling with Z negated. The right hand also negates
							// X and Y, so a local (1,2,3) becomes (−1,−2,−3) on the right and
							// (1,2,−3) on the left.
							var pos = node.localPosition * toScale;
							pos.z = -pos.z;
							if (isRight) {
								pos.x = -pos.x; pos.y = -pos.y;
							}
							else {
									
							}

							// SkeletonOffset nodes take the value as their transform translation;
							// other node types get LocalPosition.
							var laOfs = laNode as SkeletonOffset;
							if (laOfs != null) laOfs.Transform.Translation.Value = new Float3( pos.x, pos.y, pos.z );
							else laNode.LocalPosition = new Float3( pos.x, pos.y, pos.z );
						}
					}
				}
			}
		}
		private void SetFingerLength( string laBone, string bbone, ObjLayer objLayer, bool isRight )
		{
			// The length is the magnitude of the C3D bone's local position divided by BaseScaling:
			// a local (0,3,4) with BaseScaling 10 gives 0.5.
			var node = objLayer.FindNodeNnbSurpport( bbone );

			if(node != null)
			{
				var skel = m_laSkel;
				if( skel != null ) {
					float toScale = 1.0f / skel.BaseScaling;
					// 指のボーンなら、Ｚ方向にだけ伸ばす
					for (int i=0; i<skel.AdditionalBoneList.Count; ++i)
					{
						var bone = skel.AdditionalBoneList[i];
						var hand = bone as AdditionalBoneHand;
						if(hand != null)
						{
							var laNode = hand.FindNode(laBone);
							if(laNode != null)
							{
								var laBoneNode = laNode as SkeletonBone;
								if (laBoneNode != null)
								{
									laBoneNode.BoneLength.Value = node.localPosition.magnitude * toScale;
								}
							}
						}
					}
				}
			}
		}


		public void CreateRelation( LaSkeleton3Sebo skelL )
		{
			// Replaces the skeleton given to the constructor; later calls all use this one.
			m_laSkel = skelL;

			m_nodeOffsets.Clear();

			// Pairs whose LA or C3D node is not found are skipped, so a list index equals its REL
			// value only when all 22 pairs exist. Later code indexes by REL and by fixed numbers,
			// so it relies on every pair being found.
			for( int i=0; i<(int)REL.Count; ++i ) {
				var names = s_nodeNames[i];

				var node = new NodeOffset();

				node.laNode = m_laSkel.FindNode( names.laBone );
				node.c3dNode = m_objLayer.FindNodeNnbSurpport( names.c3dBone );
				if( node.c3dNode != null )
				{
					// TargetNode stays null when the C3D transform has no C3DNode component.
					node.TargetNode = node.c3dNode.gameObject.GetComponent<C3DNode>();
				}
				
				// Starts from the fixed table rotation; matDif starts as identity so that ToC3D
				// works before ToLA has computed a correction.
				node.offsetMatrix = names.ofsMatrix;
				node.IsTranslate = names.IsTranslate;
				node.UseRotDif = names.UseRotDif;

				node.matDif = Matrix44.Identity;
				if( node.laNode != null && node.c3dNode != null ) {
					m_nodeOffsets.Add( node );
				}
			}

			// レンダー用に特化したボーン名に変更
			string[] bbone = new string[22] {
					// 体幹
					"hips_bb_",
					"spine_bb_",
					"spine1_bb_",
					"spine2_bb_",
					"neck_bb_",
					"head_bb_",

					// 右手
					"rightshoulder_bb_",
					"rightarm_bb_",
					"rightforearm_bb_",
					"righthand_bb_",

					// 左手
					"leftshoulder_bb_",
					"leftarm_bb_",
					"leftforearm_bb_",
					"lefthand_bb_",

					// 右足
					"rightupleg_bb_",
					"rightleg_bb_",
					"rightfoot_bb_",
					"righttoebase_bb_",

					// 左足
					"leftupleg_bb_",
					"leftleg_bb_",
					"leftfoot_bb_",
					"lefttoebase_bb_"
				};

			// The bbone array order must match the ID enum, because slot i is looked up by ID
			// value. A name that is not found leaves null, and later GetWorldMatrix calls on that
			// slot fail.
			for(int i=0; i<(int)ID.Count; ++i)
			{
				C3DNodeArray[i] = m_objLayer.FindNodeNnbSurpport(bbone[i]);
			}

			//---- 左右の腕足のジョイント位置を、バックファイルのポーズ（初期姿勢）に
			var swapRotArray = new int[4] { 18, 19, 20, 21 };

			// Indices 18–21 are J_KAKA_R, J_KAKA_L, J_TUMA_R and J_TUMA_L; their table offsets are
			// replaced by offsets measured from the current pose.
			for (int i = 0; i < 4; ++i)
			{
				var idx = swapRotArray[i];

				var rot = ConvHand(m_nodeOffsets[idx].c3dNode.rotation);
				Matrix44 matC3D = new Matrix44(Matrix4x4.TRS(Vector3.zero, rot, Vector3.one));
				// The LA global matrix is turned by π radians (180°) about Y before comparison.
				Matrix44 matLA = m_nodeOffsets[idx].laNode.GlobalMatrix * Matrix44.CreateRotationY((float)Math.PI);

				// initC3D is recorded only for these four entries.
				m_nodeOffsets[idx].initC3D = matC3D;

				//---- init = C3D * Invert( LA⇒C3D変換 )で求めるとLAの現在のボーンは[ XYZ/0 ]になるように回転する
				//---- Offsetから求めた場合は、offset = Invert(LA) * C3D　で初期化して[ XYZ/0 ]になるように回転

				// C3D * Invert( LA )で求めるとLAの現在のボーンは XYZ/0 になるように回転する
				Matrix44 matOffset = matC3D * Matrix44.Invert(matLA);
				// offset = C3D × inverse(LA), so offset × LA reproduces the C3D rotation, which is
				// the product ToC3D forms. Translation is zeroed and scale removed so that only
				// rotation remains.
				matOffset.Translation = Float3.Zero;
				MatrixUtil.RemoveScale(ref matOffset);
				m_nodeOffsets[idx].offsetMatrix = matOffset;
			}

		}
		public void CreateRelationHand()
		{
			// Entries are kept even when a node is not found; ToLAHand checks for nulls instead.
			// The first segment of each finger has IsTranslate set, and the right-hand first
			// segments carry a 180,180,0 offset while the left ones use none.
			m_nodeOffsetsHand.Clear();
			// レトポ用に便利な対応関係を作成
			var nodeNames = new RelationNodeNames[] {
					new RelationNodeNames("j_middle_finger_r_a","righthandmiddle1_bb_",    180, 180,  0, true, false),
					new RelationNodeNames("j_middle_finger_r_b","righthandmiddle2_bb_",  0,   0,  0, false, false),
					new RelationNodeNames("j_middle_finger_r_c","righthandmiddle3_bb_",  0,   0,  0, false, false),

					new RelationNodeNames("j_fore_finger_r_a","righthandindex1_bb_",       180, 180,  0, true, false),
					new RelationNodeNames("j_fore_finger_r_b","righthandindex2_bb_", 0,  0,  0, false, false),
					new RelationNodeNames("j_fore_finger_r_c","righthandindex3_bb_", 0,  0,  0, false, false),

					new RelationNodeNames("j_ring_finger_r_a",  "righthandring1_bb_", 180, 180,  0, true, false),
					new RelationNodeNames("j_ring_finger_r_b",  "righthandring2_bb_", 0,  0,  0, false, false),
					new RelationNodeNames("j_ring_finger_r_c",  "righthandring3_bb_", 0,  0,  0, false, false),

					new RelationNodeNames("j_little_finger_r_a","righthandpinky1_bb_",180, 180,  0, true, false),
					new RelationNodeNames("j_little_finger_r_b","righthandpinky2_bb_",  0,  0,  0, false, false),
					new RelationNodeNames("j_little_finger_r_c","righthandpinky3_bb_",  0,  0,  0, false, false),

					new RelationNodeNames("j_thumb_r_a",      "righthandthumb1_bb_", 180, 180,  0, true, false),
					new RelationNodeNames("j_thumb_r_b",      "righthandthumb2_bb_",  0,  0,  0, false, false),
					new RelationNodeNames("j_thumb_r_c",      "righthandthumb3_bb_",  0,  0,  0, false, false),

					new RelationNodeNames("j_middle_finger_l_a","lefthandmiddle1_bb_",   0,  0,  0, true, false),
					new RelationNodeNames("j_middle_finger_l_b","lefthandmiddle2_bb_", 0,  0,  0, false, false),
					new RelationNodeNames("j_middle_finger_l_c","lefthandmiddle3_bb_", 0,  0,  0, false, false),

					new RelationNodeNames("j_fore_finger_l_a",  "lefthandindex1_bb_",      0,  0,  0, true, false),
					new RelationNodeNames("j_fore_finger_l_b",  "lefthandindex2_bb_", 0,  0,  0, false, false),
					new RelationNodeNames("j_fore_finger_l_c",  "lefthandindex3_bb_", 0,  0,  0, false, false),

					new RelationNodeNames("j_ring_finger_l_a",  "lefthandring1_bb_",  0,  0,  0, true, false),
					new RelationNodeNames("j_ring_finger_l_b",  "lefthandring2_bb_",0,  0,  0, false, false),
					new RelationNodeNames("j_ring_finger_l_c",  "lefthandring3_bb_",0,  0,  0, false, false),

					new RelationNodeNames("j_little_finger_l_a","lefthandpinky1_bb_", 0,  0,  0, true, false),
					new RelationNodeNames("j_little_finger_l_b","lefthandpinky2_bb_",0,  0,  0, false, false),
					new RelationNodeNames("j_little_finger_l_c","lefthandpinky3_bb_",0,  0,  0, false, false),

					new RelationNodeNames("j_thumb_l_a",        "lefthandthumb1_bb_",   0,  0,  0, true, false),
					new RelationNodeNames("j_thumb_l_b",        "lefthandthumb2_bb_",0,  0,  0, false, false),
					new RelationNodeNames("j_thumb_l_c",        "lefthandthumb3_bb_",0,  0,  0, false, false),
				};
			// Requires m_laSkel and m_objLayer; FindNode is called on the skeleton without a null
			// check.
			int num = nodeNames.Length;
			for (int i = 0; i < num; ++i)
			{
				var names = nodeNames[i];

				var node = new NodeOffset();

				node.laNode = m_laSkel.FindNode(names.laBone);
				node.c3dNode = m_objLayer.FindNodeNnbSurpport(names.c3dBone);

				node.offsetMatrix = names.ofsMatrix;
				node.IsTranslate = names.IsTranslate;
				m_nodeOffsetsHand.Add(node);
			}
		}

		/// <summary>
		/// Same offset computation as the foot loop in CreateRelation, here for J_KUBI, J_SEBO_B,
		/// J_SEBO_M, J_SEBO_T, J_SAKO_R and J_SAKO_L, and without recording initC3D.
		/// </summary>
		public void RecalcRelation()
		{
			//---- 左右の腕足のジョイント位置を、バックファイルのポーズ（初期姿勢）に
			var swapRotArray = new int[6] { 4, 1,2,3, 6 ,7 };
			int num = swapRotArray.Length;

			for (int i = 0; i < num; ++i)
			{
				var idx = swapRotArray[i];

				var rot = ConvHand(m_nodeOffsets[idx].c3dNode.rotation);
				Matrix44 matC3D = new Matrix44(Matrix4x4.TRS(Vector3.zero, rot, Vector3.one));
				Matrix44 matLA = m_nodeOffsets[idx].laNode.GlobalMatrix * Matrix44.CreateRotationY((float)Math.PI);

				//---- init = C3D * Invert( LA⇒C3D変換 )で求めるとLAの現在のボーンは[ XYZ/0 ]になるように回転する
				//---- Offsetから求めた場合は、offset = Invert(LA) * C3D　で初期化して[ XYZ/0 ]になるように回転

				// C3D * Invert( LA )で求めるとLAの現在のボーンは XYZ/0 になるように回転する
				Matrix44 matOffset = matC3D * Matrix44.Invert(matLA);
				matOffset.Translation = Float3.Zero;
				MatrixUtil.RemoveScale(ref matOffset);
				m_nodeOffsets[idx].offsetMatrix = matOffset;
			}
		}

		/// <summary>
		/// 右手左手変換
		/// </summary>
		/// <returns></returns>
		Quaternion ConvHand( Quaternion q )
		{
			// q and −q are the same rotation, so (x,y,−z,−w) equals (−x,−y,z,w), which is the
			// rotation mirrored through the XY plane, matching the Z flip of the Vector3 overload.
			if( IsConvertHand )
			{
				q.z = -q.z;
				q.w = -q.w;
			}
			return q;
		}
		/// <summary>
		/// 右手左手変換
		/// </summary>
		/// <returns></returns>
		Vector3 ConvHand( Vector3 v )
		{
			if( IsConvertHand )
			{
				// Applied only when the instance was built with isConvHand true; otherwise the
				// vector is returned unchanged.
				v.z = -v.z;
			}
			return v;
		}

		/// <summary>
		/// ＬＡボーン＞C3Dボーンへの転送
		/// </summary>
		public void ToC3D()
		{
			//---- 回転だけのLAの状態＞Ｃ３Ｄへ転送
			int num = m_nodeOffsets.Count;
			// For each pair, the desired world rotation is matDif × (offset × LA render matrix),
			// and multiplying by the inverse parent rotation turns it into a local rotation (local
			// × parent = world in this product order). Entries run in table order, hips first, and
			// each reads its parent's current rotation, so the order matters when a parent is also
			// in the list.
			for (int i = 0; i < num; ++i)
			{
				var node = m_nodeOffsets[i];

				// Requires a parent transform; a C3D root bone with no parent would fail here.
				var rot = ConvHand(node.c3dNode.parent.rotation);
				Matrix44 matParent = Matrix44.CreateFromQuaternion( rot );

				Matrix44 matOfs = node.offsetMatrix * node.laNode.ForRenderMatrix;

				MatrixUtil.RemoveScale(ref matOfs);

				var matResult = node.matDif * ( matOfs * Matrix44.Invert( matParent ) );
				var qResult = Quat.CreateFromRotationMatrix(matResult);
				// The result is converted back, because the input rotations were converted into LA
				// handedness by ConvHand.
				qResult = ConvHand(qResult.quaternion);
				node.c3dNode.localRotation = qResult.quaternion;
			}
		}
		
		public void ToC3DPosition(C3DNnb nnb, float baseScale, float unitScale)
		{
			// ルートは原点へ配置
			var objRoot = m_objLayer.RootNode;
			// The root is reset to the origin with identity rotation before any offset is applied,
			// so results do not depend on earlier calls.
			objRoot.position = Vector3.zero;
			objRoot.rotation = Quaternion.identity;
			var objRootNode = objRoot.GetComponent<C3DNode>();
			
			// Example: baseScale 2 and unitScale 0.5 give projScale 1.
			var projScale = (baseScale * unitScale);

			if(nnb != null)
			{
				if (nnb.GetDstSpineRoot() != null)
				{
					// Spineボーンの生成オフセット
					Float3 posOfs = ((nnb.DstSpineRoot.GetWorldMatrix().Translation - nnb.DstNode.LocalTranslation) / projScale);
					Float3 pos = m_nodeOffsets[0].laNode.ForRenderMatrix.Translation;
					Float3 posSub = pos - posOfs;
					
					if (MeshDeform.AlwaysScalable)
					{
						Float3 rootPos = m_laSkel.RootTransform.Translation.Value;
						// Scales about the skeleton root and then by unitScale: root (0,0,0),
						// posSub (1,2,0), baseScale 2 and unitScale 0.5 give (2,4,0) and then
						// (1,2,0).
						posSub = rootPos + ( posSub - rootPos) * baseScale;
						posSub = posSub * unitScale;
					}

					nnb.DstNode.LocalTranslation = posSub;
				}
			}
			else
			{
				// Without nnb, the root moves by the LA hip position minus the C3D hip's initial
				// world position; this relies on C3DNodeArray[0] (hips) having been filled by
				// CreateRelation.
				C3DNode objHip = C3DNodeArray[0].GetComponent<C3DNode>();
				var posHipInit = objHip.InitialWorldMatrix.Translation;
				var posLaHip = this.m_nodeOffsets[0].laNode.ForRenderMatrix.Translation;
				var posSub = posLaHip - posHipInit;

				if (MeshDeform.AlwaysScalable)
				{
					Float3 rootPos = m_laSkel.RootTransform.Translation.Value;
					posSub = rootPos + ( posSub - rootPos) * baseScale;
					posSub = posSub * unitScale;
				}

				objRootNode.LocalTranslation = posSub;
			}
		}

		void BlendToC3D(float blend)
		{
		}
		
		Matrix44 GetWorldMatrix( Transform node, bool isInit )
		{
			// With isInit it returns the stored initial world matrix, otherwise the current one.
			// It throws when the transform has no C3DNode component.
			var n = node.gameObject.GetComponent<C3DNode>();
			if( n != null )
			{
				if (isInit) return n.InitialWorldMatrix;
				return n.GetWorldMatrix();
			}
			else
			{
				throw new System.Exception("aaa");
			}
		}

		/// <summary>
		/// 階層構造を使わない姿勢の変換
		/// </summary>
		/// <param name="isInit">バインドポーズ（初期姿勢）を使う</param>
		public void ToLA(bool isInit)
		{
			// Does nothing without a skeleton.
			if( m_laSkel == null ) return;

			if (m_objLayer.nnb != null)
			{
				var nnb = m_objLayer.nnb;
				var hipsDst = nnb.GetDstSpineRoot();
				var hipsSrc = nnb.GetSrcSpineRoot();
				if (hipsDst != null && hipsSrc)
				{
					var ofsBetweenHips = hipsDst.InitialWorldMatrix.Translation - hipsSrc.InitialWorldMatrix.Translation;

					// The offset is added to the current position, so each call shifts the basic
					// root node again by the same amount.
					m_objLayer.GetBasicRootNode().position += ofsBetweenHips.vector3;
				}
				else if (hipsDst != null && hipsSrc != null)
				{
					var ofsBetweenHips = nnb.GetDstSpineRoot().GetScaledTranslate() - nnb.GetSrcSpineRoot().GetScaledTranslate();
					
					m_objLayer.GetBasicRootNode().position += ofsBetweenHips.vector3;
				}
			}

			// Outside init mode the skeleton root matrix maps C3D world data into LA space through
			// its inverse.
			Matrix44 matRoot = m_laSkel.RootTransform.Matrix;
				
			// In init mode the root becomes a 180° Y turn scaled by 10, so its inverse maps a
			// world point (10,0,0) to (1,0,0) and then to (−1,0,0).
			if (isInit)
			{
				//---- Ｙ軸 180度回転
				matRoot = Matrix44.CreateRotationY((float)Math.PI);
				// スケーリング
				matRoot *= Matrix44.CreateScale(10.0f);
			}

			var matInv = Matrix44.Invert(matRoot);

			var nodes = m_laSkel.Nodes;

			if (m_objLayer.nnb != null)
			{
				// Node 1 is placed at the spine (Mune0) with nnb and at the hips (Kosi) without
				// it.
				nodes[1].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.Mune0], isInit).Translation, matInv);
			}
			else
			{
				nodes[1].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.Kosi], isInit).Translation, matInv);
			}

			//---- facial関連
			var headNode = GetWorldMatrix(C3DNodeArray[(int)ID.Kao], isInit);
			// Node 7 is placed 100 units along the head's Forward axis from the head position.
			Float3 neckUp = headNode.Translation + headNode.Forward * 100.0f;
			nodes[7].LocalPosition = Float3.Transform(neckUp, matInv);

			//---- 体
			nodes[2].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.Kubi], isInit).Translation, matInv);
			nodes[3].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.TeR], isInit).Translation, matInv);
			nodes[4].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.TeL], isInit).Translation, matInv);
			nodes[5].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.KakaR], isInit).Translation, matInv);
			nodes[6].LocalPosition = Float3.Transform(GetWorldMatrix(C3DNodeArray[(int)ID.KakaL], isInit).Translation, matInv);

			nodes[9].LocalPosition = new Float3(0.0f, 5.0f, 0.0f);
			nodes[10].LocalPosition = new Float3(5.0f, 0.0f, 0.0f);

			//---- 腰付近の値
			nodes[15].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[16].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[17].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[18].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);

			nodes[22].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[20].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			
			nodes[14].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[13].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);

			nodes[162].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);

			//---- スカートボーン関連
			nodes[26].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[27].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[28].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[29].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[30].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[31].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[32].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[33].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[34].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[35].LocalPosition = new Float3(0.0f, 0.0f, 0.0f);
			nodes[36].LocalPosition = new Float3(0, 0.5f, 0);

			// Nodes 11, 12, 163 and 164 are zeroed only in init mode; without nnb, 11 and 12 are
			// overwritten later by the shoulder correction.
			if (isInit)
			{
				nodes[12].LocalPosition = new Float3(0, 0, 0);
				nodes[11].LocalPosition = new Float3(0, 0, 0);

				nodes[163].LocalPosition = new Float3(0, 0, 0);
				nodes[164].LocalPosition = new Float3(0, 0, 0);
			}

			//---- 腰
			var hip0 = MatrixUtil.RotationXYZ(ofsRotHara)
						* Matrix44.Invert(m_nodeOffsets[(int)REL.J_KOSI].offsetMatrix)
						* GetWorldMatrix(C3DNodeArray[(int)ID.Kosi], isInit)
						* matInv;
			// The inverse of the hip's table offset undoes the offset that ToC3D applies, and
			// matInv moves the C3D hip world matrix into LA space.
			SetRotationLA(37, hip0);

			nodes[38].Rotation = new Float3(0.0f, 0.0f, 0.0f);
			nodes[39].Rotation = new Float3(0.0f, 0.0f, 0.0f);
			nodes[40].Rotation = new Float3(0.0f, 0.0f, 0.0f);
			nodes[25].Rotation = new Float3(0.0f, 0.0f, 0.0f);
			
			var ude = MatrixUtil.RotationXYZ(ofsRotAsiL)
						* (Matrix44.Invert(m_nodeOffsets[(int)REL.J_KAKA_L].offsetMatrix)
						* GetWorldMatrix(C3DNodeArray[(int)ID.KakaL], isInit)
						) 
						* matInv;
			// Node 121 takes the left foot (KakaL) world rotation; its J_KAKA_L offset is the one
			// measured in CreateRelation.
			SetRotationLA(121, ude);

			SetIdentityLA(122);
			SetIdentityLA(123);
			
			var asi = MatrixUtil.RotationXYZ(ofsRotAsiR)
						* (Matrix44.Invert(m_nodeOffsets[(int)REL.J_KAKA_R].offsetMatrix)
							* GetWorldMatrix(C3DNodeArray[(int)ID.KakaR], isInit)
						) 
						* matInv;
			// Node 97 does the same for the right foot with J_KAKA_R.
			SetRotationLA(97, asi);

			SetIdentityLA(98);
			SetIdentityLA(99);

			SetIdentityLA(84);
			SetIdentityLA(85);
			SetIdentityLA(86);
			SetIdentityLA(69);
			SetIdentityLA(70);
			SetIdentityLA(71);

			SetIdentityLA(50);
			SetIdentityLA(51);

			SetIdentityLA(46);
			SetRotationLA(47, 0, 90, 0);

			SetIdentityLA(41);
			SetIdentityLA(42);
			SetRotationLA(43, 0, 90, 0);

			SetRotationLA(93, 0, 0, 90);
			SetRotationLA(117, 0, 0, 90);

			SetIdentityLA(67);
			SetIdentityLA(68);
						
			SetIdentityLA(82);
			SetIdentityLA(83);

			SetIdentityLA(81);
			SetIdentityLA(66);

			SetIdentityLA(132);
			SetIdentityLA(133);
			SetIdentityLA(134);

			SetIdentityLA(108);
			SetIdentityLA(109);
			SetIdentityLA(110);
			
			// The fixed parts are computed before the searches below, because those searches read
			// global matrices built on them.
			m_laSkel.CalcSkeleton( 0.0f );

			m_laSkel.CalcRightFoot();

			float joyR = 0;// 足⇒つま先ボーン⇒回転　のジョイントによる回転
			float lenJoyR = 10;

			var l_momoR = GetWorldMatrix(C3DNodeArray[(int)ID.MomoR], isInit) * matInv;
			var l_hizaR = GetWorldMatrix(C3DNodeArray[(int)ID.HizaR], isInit) * matInv;
			var l_kakaR = GetWorldMatrix(C3DNodeArray[(int)ID.KakaR], isInit) * matInv;

			Float3 forward_fL = Float3.Normalize(l_momoR.Forward);

			// 足と足のつま先が平行になったら板挟みになって回れなくなるのでベクトルを補正する
			Float3 dirR = Float3.Normalize(l_kakaR.Translation - l_momoR.Translation);
			Float3 dirToeR = Float3.Normalize(l_hizaR.Translation - l_momoR.Translation);
			// |cos| between thigh-to-foot and thigh-to-knee; when it is below 0.999 the target
			// blends toward −Right of the thigh.
			float dotDirR = Mathf.Abs(Float3.Dot( dirR, dirToeR) );
			float threshR = 0.999f;
			float blendR = 0.9f;
			float progressR = 0.0f;
			if( dotDirR < threshR )
			{
				// progress = 1 − clamp((d − 0.9)/0.1). For d = 0.95 progress is 0.5; for d ≤ 0.9
				// it is 1, so the target is fully −Right and node 94's Right is compared.
				progressR = 1.0f - FloatUtil.Clamp( (dotDirR-blendR) / (1.0f - blendR), 0, 1f);

				forward_fL = Float3.Normalize(Float3.Lerp(forward_fL, Float3.Normalize(-l_momoR.Right), progressR));
			}
			int loop = 20;
			// Each pass tries joyR − step, joyR and joyR + step on node 93's Y angle, keeping the
			// candidate whose node-94 direction best matches the target. On equal scores the
			// earlier candidate wins because the comparison is strict.
			for (int k = 0; k < loop; ++k)
			{

				var angleY = -10.0f;
				var idY = 0;
				for (int i = 0; i < 3; ++i)
				{
					var x = joyR + ((i - 1) * lenJoyR);
					SetRotationLA(93, 0, x, 90);
					m_laSkel.CalcRightFoot();

					Float3 baseDir = Float3.Normalize(Float3.Lerp(m_laSkel.GetGlobalMatrix(94).Up, m_laSkel.GetGlobalMatrix(94).Right, progressR));
					float dot = Float3.Dot(forward_fL, baseDir);

					if (angleY < dot)
					{
						angleY = dot;
						idY = i;
					}
				}

				joyR += (idY - 1) * lenJoyR;
				// The step of 10 is halved only when k > 10 (passes 11–19), so it ends at 10/512 ≈
				// 0.0195.
				if (k > loop / 2) lenJoyR *= 0.5f;
			}
			SetRotationLA(93, 0, joyR, 90);
			m_laSkel.CalcRightFoot();

			m_laSkel.CalcLeftFoot();

			float joyL = 0;// 足⇒つま先ボーン⇒回転　のジョイントによる回転
			float lenJoyL = 10;

			var r_momoL = GetWorldMatrix(C3DNodeArray[(int)ID.MomoL], isInit) * matInv;
			var r_hizaL = GetWorldMatrix(C3DNodeArray[(int)ID.HizaL], isInit) * matInv;
			var r_kakaL = GetWorldMatrix(C3DNodeArray[(int)ID.KakaL], isInit) * matInv;
			// The left leg uses the thigh's Backward as its base target and blends toward +Right
			// instead of −Right.
			Float3 forward_fR = r_momoL.Backward;
			forward_fR.Normalize();
			Float3 dirR_Left = r_momoL.Right;
			dirR_Left.Normalize();

			// 足と足のつま先が平行になったら板挟みになって回れなくなるのでベクトルを補正する
			Float3 dirL = Float3.Normalize(r_kakaL.Translation - r_momoL.Translation);
			Float3 dirToeL = Float3.Normalize(r_hizaL.Translation - r_momoL.Translation);
			float dotDirL = Mathf.Abs(Float3.Dot(dirL, dirToeL));
			float threshL = 0.999f;
			float blendL = 0.9f;
			float progressL = 0.0f;
			if (dotDirL < threshL)
			{
				progressL = 1.0f - FloatUtil.Clamp((dotDirL-blendL) / (1.0f - blendL), 0, 1f);

				forward_fR = Float3.Normalize(Float3.Lerp(forward_fR, Float3.Normalize(r_momoL.Right), progressL));
			}


			// Same search as the right leg, on node 117 with node 118 measured.
			for (int k=0; k<loop; ++k)
			{
				var angleY = -10.0f;
				var idY=0;
				for (int i=0; i<3; ++i)
				{
					var x = joyL + ((i - 1) * lenJoyL);
					SetRotationLA(117, 0, x, 90);
					m_laSkel.CalcLeftFoot();

					var baseDir = Float3.Normalize( Float3.Lerp(m_laSkel.GetGlobalMatrix(118).Up, m_laSkel.GetGlobalMatrix(118).Right, progressL) );
					var dot = Float3.Dot(forward_fR, baseDir);
					
					if (angleY < dot)
					{
						angleY = dot;
						idY = i;
					}
				}

				joyL += (idY - 1) * lenJoyL;
				if(k > loop/2 )lenJoyL *= 0.5f;
			}
			SetRotationLA(117, 0, joyL, 90);
			m_laSkel.CalcLeftFoot();

			m_laSkel.CalcMuneKosi3Sebo();

			float joyM0 = 0;// 腰骨⇒腰1ボーン⇒回転　のジョイントによる回転
			float lenJoyM0 = 90;

			var l_koshi1= GetWorldMatrix(C3DNodeArray[(int)ID.Mune2],isInit)
								* matInv;

			// Target for the spine twist: the Up axis of the C3D Mune2 bone, compared with node
			// 160's Forward.
			Float3 forward_f0 = l_koshi1.Up;
			forward_f0.Normalize();

			for (int k=0; k<12; ++k)
			{
				var angle0 = -1.0f;
				var id0=0;
				for (int i=0; i<3; ++i)
				{
					var x = joyM0 + ((i - 1) * lenJoyM0);
					SetRotationLA(46, 0, x, 0);
					m_laSkel.CalcMuneKosi3Sebo();

					var tgt = Float3.Normalize(m_laSkel.GetGlobalMatrix(160).Forward);

					var dot = Float3.Dot(forward_f0, tgt);
					if (angle0 < dot)
					{
						angle0 = dot;
						id0 = i;
					}
				}

				joyM0+= (id0 - 1) * lenJoyM0;
				// The step starts at 90 and halves every pass, so 12 passes end at 90/2048 ≈
				// 0.044, and the reachable range is just under ±180.
				lenJoyM0 *= 0.5f;
			}
			SetRotationLA(46, 0, joyM0, 0);

			// Init mode without nnb only: nodes 11 and 12 take the C3D shoulder (KataR/KataL)
			// positions expressed in the frames of nodes 57 and 72 as computed by the fresh
			// CalcSkeleton.
			if (isInit && m_objLayer.nnb == null)
			{
				//---- 座標補正
				m_laSkel.CalcSkeleton(0.0f);
				var matBefore0 = m_laSkel.GetGlobalMatrix(57);

				var matAfter0 = GetWorldMatrix(C3DNodeArray[(int)ID.KataR], isInit)
										* matInv;

				var fix0 = Float3.Transform(matAfter0.Translation, Matrix44.Invert(matBefore0));
				nodes[11].LocalPosition = fix0;

				//---- 座標補正
				var matBefore1 = m_laSkel.GetGlobalMatrix(72);

				var matAfter1 = GetWorldMatrix(C3DNodeArray[(int)ID.KataL], isInit)
									* matInv;

				var fix1 = Float3.Transform(matAfter1.Translation, Matrix44.Invert(matBefore1));
				nodes[12].LocalPosition = fix1;
			}

			m_laSkel.CalcMuneKosi3Sebo();
                                              
			float l_joy0 = 0;	// 胸1ボーン⇒胸2ボーン⇒回転　のジョイントによる回転
			float len_joy0 = 90;

			var neckM = GetWorldMatrix(C3DNodeArray[(int)ID.Kao], isInit)
				* matInv;
			// Lerp with t = 0 returns its first argument, so both targets are the Right axes of
			// the head and neck.
			Float3 forward_t0 = Float3.Lerp( neckM.Right, neckM.Backward, 0.0f );
			forward_t0.Normalize();

			var muneM = GetWorldMatrix(C3DNodeArray[(int)ID.Kubi], isInit)
				* matInv;
			Float3 forward_t1 = Float3.Lerp( muneM.Right, muneM.Backward, 0.0f );
			forward_t1.Normalize();


			for (int k=0; k<12; ++k)
			{
				var angle0 = -1.0f;
				var id0=0;
				for (int i=0; i<3; ++i)
				{
					var x = l_joy0 + ((i - 1) * len_joy0);

					SetRotationLA(50, 0, x, 0);
					m_laSkel.CalcKubi3Sebo();

					var up_u0 = Float3.Normalize( m_laSkel.GetGlobalMatrix(54).Up );
					var tc1 = Float3.Normalize( m_laSkel.GetGlobalMatrix(52).Right );
					
					// The score adds two dot products, so it ranges from −2 to 2; node 50's Y
					// angle is searched with the same halving as the spine.
					var dot = Float3.Dot(forward_t0, up_u0)
							+ Float3.Dot(forward_t1, tc1);

					if (angle0 < dot)
					{
						angle0 = dot;
						id0 = i;
					}
				}

				l_joy0+= (id0 - 1) * len_joy0;
				len_joy0 *= 0.5f;
			}
			SetRotationLA(50, 0, l_joy0, 0);

			m_laSkel.CalcKubi3Sebo();
			m_laSkel.CalcRightArm3Sebo();


			float l_joyR = 0;	// 腕⇒手首1ボーン⇒回転　のジョイントによる回転
			float len_joyR = 10;

			var kubiM = GetWorldMatrix(C3DNodeArray[(int)ID.KataR], isInit)
								* matInv;
			var hijiM = GetWorldMatrix(C3DNodeArray[(int)ID.HijiR], isInit)
								* matInv;
			var udeM =  GetWorldMatrix(C3DNodeArray[(int)ID.TeR], isInit)
								* matInv;

			// Default target is the shoulder's Up axis. When the elbow is bent (|cos| < 0.999), it
			// blends toward the cross product of shoulder-to-hand and shoulder-to-elbow, which is
			// the arm plane's normal.
			Float3 forward_fR_up = Float3.Normalize( kubiM.Up );
			Float3 jiku_f0 = Float3.Normalize( udeM.Translation - kubiM.Translation );
			Float3 jiku_f1 = Float3.Normalize( hijiM.Translation - kubiM.Translation );
			float dot_jiku = Mathf.Abs(Float3.Dot(jiku_f0, jiku_f1));
			float thresh = 0.999f;
			float blend = 0.9f;
			if( dot_jiku < thresh )
			{
				// t = clamp((d − 0.9)/0.1): d = 0.95 gives an even mix, and d ≤ 0.9 uses the cross
				// product alone.
				dot_jiku = FloatUtil.Clamp( (dot_jiku-blend) / (1.0f - blend), 0, 1f);
				forward_fR_up = Float3.Lerp( Float3.Cross( jiku_f0, jiku_f1 ), forward_fR_up, dot_jiku );
			}


			for (int k=0; k<20; ++k)
			{
				var angleY = -10.0f;
				var idY=0;
				for (int i=0; i<3; ++i)
				{
					var x = l_joyR + ((i - 1) * len_joyR);
					// Searches node 66's X angle against node 62's Forward; the step halves after
					// pass 10 as in the legs.
					SetRotationLA(66, x, 0, 0);
					m_laSkel.CalcRightArm3Sebo();

					var baseDirY = Float3.Normalize( m_laSkel.GetGlobalMatrix(62).Forward );
					var dot = Float3.Dot(forward_fR_up, baseDirY);
					
					if (angleY < dot)
					{
						angleY = dot;
						idY = i;
					}
				}

				l_joyR += (idY - 1) * len_joyR;
				if(k >10 ) len_joyR *= 0.5f;
			}
			SetRotationLA(66, l_joyR, 0, 0);
			m_laSkel.CalcRightArm3Sebo();
			
			//---- 左腕
			m_laSkel.CalcLeftArm3Sebo();

			float l_joyL = 0;	// 腕⇒手首1ボーン⇒回転　のジョイントによる回転
			float len_joyL = 10;

			var kubiL = GetWorldMatrix(C3DNodeArray[(int)ID.KataL], isInit)
								* matInv;

			var hijiL = GetWorldMatrix(C3DNodeArray[(int)ID.HijiL], isInit)
								* matInv;

			var udeL =  GetWorldMatrix(C3DNodeArray[(int)ID.TeL], isInit)
								* matInv;

			Float3 forward_fL_up = Float3.Normalize( kubiL.Up );
			Float3 jiku_fL0 = Float3.Normalize( udeL.Translation - kubiL.Translation );
			Float3 jiku_fL1 = Float3.Normalize( hijiL.Translation - kubiL.Translation );
			float dot_jikuL = Mathf.Abs(Float3.Dot(jiku_fL0, jiku_fL1));
			float threshArmL = 0.999f;
			float blendArmL = 0.9f;
			if( dot_jikuL < threshArmL )
			{
				dot_jikuL= FloatUtil.Clamp( (dot_jikuL-blendArmL) / (1.0f - blendArmL), 0, 1f);
				forward_fL_up = Float3.Lerp( Float3.Cross(jiku_fL0, jiku_fL1), forward_fL_up, dot_jikuL );
			}

			for (int k=0; k<20; ++k)
			{
				var angleY = -10.0f;
				var idY=0;
				for (int i=0; i<3; ++i)
				{
					var x = l_joyL + ((i - 1) * len_joyL);
					// The left arm repeats the search on node 81, measured at node 77.
					SetRotationLA(81, x, 0, 0);
					m_laSkel.CalcLeftArm3Sebo();

					var baseDirY = Float3.Normalize( m_laSkel.GetGlobalMatrix(77).Forward );
					var dot = Float3.Dot(forward_fL_up, baseDirY);
					
					if (angleY < dot)
					{
						angleY = dot;
						idY = i;
					}
				}

				l_joyL += (idY - 1) * len_joyL;
				if(k >10 ) len_joyL *= 0.5f;
			}
			SetRotationLA(81, l_joyL, 0, 0);
			m_laSkel.CalcLeftArm3Sebo();


			//---- 右 腕⇒手首
			var r_te0 = MatrixUtil.RotationXYZ(ofsRotTeR);
			m_laSkel.CalcRightArm();
			
			Matrix44 teRot;
			// In init mode the hand's local rotation is conjugated by the fixed offset (offset ×
			// rot × inverse offset). Otherwise the hand's world matrix is taken relative to LA
			// node 64's global matrix.
			if (isInit)
			{
				var quat = ConvHand(C3DNodeArray[(int)ID.TeR].localRotation);

				var rot = new Matrix44( Matrix4x4.TRS( Vector3.zero, quat, Vector3.one) );

				teRot = r_te0 * rot * Matrix44.Invert(r_te0);
			}
			else {
				teRot = r_te0 * GetWorldMatrix(C3DNodeArray[(int)ID.TeR], isInit)
					* matInv
					* Matrix44.Invert(m_laSkel.GetGlobalMatrix(64));

			}
			SetRotationLA( 67, teRot );

			//---- 左 腕⇒手首
			var l_te0 = MatrixUtil.RotationXYZ(ofsRotTeL);
			m_laSkel.CalcLeftArm();

			Matrix44 teRotL;
			if( isInit )
			{
				var quat = ConvHand(C3DNodeArray[(int)ID.TeL].localRotation);

				Matrix44 rot = new Matrix44( Matrix4x4.TRS( Vector3.zero, quat, Vector3.one) );

				teRotL = l_te0 * rot * Matrix44.Invert(l_te0);
			}
			else {
				// Same as the right hand, relative to node 79, written to node 82.
				teRotL = l_te0 * GetWorldMatrix(C3DNodeArray[(int)ID.TeL], isInit)
					* matInv
					* Matrix44.Invert(m_laSkel.GetGlobalMatrix(79));
			}
			SetRotationLA(82, teRotL );
			
			// Recomputed and copied for rendering so that the ForRenderMatrix read below reflects
			// this pose.
			m_laSkel.CalcSkeleton(0.0f);
			m_laSkel.CopyForRender(m_laSkel.RootTransform.Matrix);
			
			//---- 補正値（CalcSkeleton時に変更された分）を再計算
			int num = m_nodeOffsets.Count;
			// Solving C3D = matDif × (offset × LA) for matDif means ToC3D reproduces the current
			// C3D rotation right after ToLA. Leg entries (UseRotDif false in the table) keep their
			// previous matDif.
			for (int i = 0; i < num; ++i)
			{
				var node = m_nodeOffsets[i];

				// 基本的には回転状態を保つために計算する
				if (node.UseRotDif)
				{
					// c3D=m_dif*(ofs*la)　から m_dif求める
					var rot = ConvHand(node.c3dNode.rotation);
					Matrix44 matC3D = new Matrix44(Matrix4x4.TRS(Vector3.zero, rot, Vector3.one));
					Matrix44 matOfs = node.offsetMatrix * node.laNode.ForRenderMatrix;
					
					node.matDif = matC3D * Matrix44.Invert(matOfs);
					MatrixUtil.RemoveScale(ref node.matDif);
				}
			}
		}
		void ToLARootMove()
		{
		}

		public void ToLAHand()
		{
			//---- オブジェクトのロールが回転しないように
			Matrix44 laWorld = m_objLayer.GetActorMatrix();

			int num = m_nodeOffsetsHand.Count;
			for (int i = 0; i < num; ++i)
			{
				var node = m_nodeOffsetsHand[i];

				var offsetNode = node.laNode as SkeletonOffset;
				if (offsetNode != null)
				{
					if (node.c3dNode != null)
					{
						// First segments convert the C3D world rotation into the LA parent's frame
						// (offset × C3D × inverse actor × inverse parent global). Later segments
						// copy the C3D local rotation directly, and both are written as Euler
						// angles.
						if (node.IsTranslate)
						{
							var rot = ConvHand(node.c3dNode.rotation);
							Matrix44 matC3D = new Matrix44(Matrix4x4.TRS(Vector3.zero, rot, Vector3.one));
							Matrix44 matAnswer = node.offsetMatrix * matC3D * Matrix44.Invert( laWorld ) * Matrix44.Invert(offsetNode.Parent.GlobalMatrix);
							offsetNode.Transform.Rotation.Value = MatrixUtil.GetEulerAngle(matAnswer);
						}
						else
						{
							var rot = ConvHand(node.c3dNode.localRotation);
							Matrix44 matC3D = new Matrix44(Matrix4x4.TRS(Vector3.zero, rot, Vector3.one));
							offsetNode.Transform.Rotation.Value = MatrixUtil.GetEulerAngle(matC3D);
						}
					}
				}
			}
			
			// 再計算しておく
			m_laSkel.CalcSkeleton(0);
			m_laSkel.CopyForRender(m_laSkel.RootTransform.Matrix);
		}
		void RemoveRootRotation()
		{

		}
		private void SetRotationLA( int nodeID, Matrix44 mat ) {
			var ofs = mat;
			// Scale is stripped because matInv carries a 1/10 scale in init mode and the joint
			// should receive rotation only.
			MatrixUtil.RemoveScale( ref ofs );
			m_laSkel.SetLocalMatrixAndRotation( nodeID, ofs );
		}
		private void SetRotationLA( int nodeID, float rotX, float rotY, float rotZ ) {
			Float3 v;
			v.X = rotX; v.Y = rotY; v.Z = rotZ;
			// The requested angles pass through Vector3Util.RotationGimbalAvoid together with the
			// node's current rotation before the matrix is built.
			v = Vector3Util.RotationGimbalAvoid( m_laSkel.Nodes[nodeID].Rotation, v );

			m_laSkel.SetLocalMatrixAndRotation( nodeID, MatrixUtil.RotationXYZ( v ) );
		}
		private void SetIdentityLA( int nodeID ) {
			// Resets both the local matrix and the stored angles to zero.
			m_laSkel.SetLocalMatrixAndRotation( nodeID, Matrix44.Identity, 0, 0, 0 );
		}
		/// <summary>
		/// Pairs one LA skeleton node with one C3D transform, plus the rotations needed to map
		/// between them.
		/// </summary>
		public class NodeOffset {
			public SkeletonNode laNode;		// LAボーン

			public Transform	c3dNode;	// C3Dボーン
			/// <summary>
			/// Rotation that, multiplied as offset × LA matrix, gives the C3D rotation; from the
			/// table or measured in CreateRelation and RecalcRelation.
			/// </summary>
			public Matrix44 	offsetMatrix;
			/// <summary>
			/// Read only by ToLAHand, where it selects the world-rotation path over the local one.
			/// </summary>
			public bool			IsTranslate;
			/// <summary>
			/// When true, ToLA recomputes matDif for this entry.
			/// </summary>
			public bool			UseRotDif;
			/// <summary>
			/// Set only for the four foot and toe entries in CreateRelation.
			/// </summary>
			public Matrix44 initC3D;
			/// <summary>
			/// Left-multiplied in ToC3D; identity until ToLA computes it.
			/// </summary>
			public Matrix44 matDif;
			public C3DNode TargetNode;
		}
		//--------------------------

		/// <summary>
		/// 対応関係を整理する
		/// </summary>
		private class RelationNodeNames
		{
			public string laBone;
			public string c3dBone;
			public Matrix44 ofsMatrix;
			public bool IsTranslate;
			public bool UseRotDif;
			public RelationNodeNames(string la, string c3d, float rotX, float rotY, float rotZ, bool isTrans, bool useRotDif )
			{
				laBone = la;
				c3dBone = c3d;
				// The three angles are turned into a matrix once, at construction.
				ofsMatrix = MatrixUtil.RotationXYZ(rotX, rotY, rotZ);
				IsTranslate = isTrans;
				UseRotDif = useRotDif;
			}
		};

		//--------------------------------------------
		//基準ボーン
		enum ID
		{
			//---- 基本的なマッピング
			Kosi,
			/// <summary>
			/// Order must match the bbone array in CreateRelation, since values index C3DNodeArray.
			/// </summary>
			Mune0,
			Mune1,
			Mune2,
			Kubi,
			Kao,
			SakoR,
			KataR,
			HijiR,
			TeR,
			SakoL,
			KataL,
			HijiL,
			TeL,
			MomoR,
			HizaR,
			KakaR,
			TumaR,
			MomoL,
			HizaL,
			KakaL,
			TumaL,
			
			/// <summary>
			/// Count (22) sizes C3DNodeArray and bounds the lookup loop.
			/// </summary>
			Count,
		}

		enum REL
		{
			/// <summary>
			/// Order must match the rows of s_nodeNames; values also index m_nodeOffsets in ToLA.
			/// </summary>
			J_KOSI,
			J_SEBO_B,
			J_SEBO_M,
			J_SEBO_T,
			J_KUBI,
			J_KAO,
			J_SAKO_R,
			J_SAKO_L,
			J_KATA_R,
			J_KATA_L,
			J_UDE_R,
			J_UDE_L,
			J_TE_R,
			J_TE_L,
			J_MOMO_R,
			J_MOMO_L,
			J_HIZA_R,
			J_HIZA_L,
			J_KAKA_R,
			J_KAKA_L,
			J_TUMA_R,
			J_TUMA_L,
			/// <summary>
			/// Count (22) sizes s_nodeNames; an initializer with a different row count would not
			/// compile.
			/// </summary>
			Count,
		}

		// 受け取ったメッシュモデルの階層情報
		private Transform[] C3DNodeArray = new Transform[(int)ID.Count];

		private class BlendNode
		{
			public REL m_rel;
			public float m_blendRatio;
			public BlendNode(REL rel, float blend)
			{
				m_rel = rel;
				m_blendRatio = blend;
			}
		}
		//-------------------------


		//--------------------------

		public C3DLAExchange(bool isConvHand, ObjLayer layer)
		{
			IsConvertHand = isConvHand;
			m_objLayer = layer;
			// Null when layer.Skel is another type; ToLA then returns at once, and CreateRelation
			// replaces the value with its argument.
			m_laSkel = layer.Skel as LaSkeleton3Sebo;
		}
		
		private LaSkeleton3Sebo m_laSkel;
		private ObjLayer m_objLayer;
		
		//--------------------------------------------

		private List<NodeOffset> m_nodeOffsets = new List<NodeOffset>();
		/// <summary>
		/// Filled by CreateRelationHand and read only by ToLAHand.
		/// </summary>
		private List<NodeOffset> m_nodeOffsetsHand = new List<NodeOffset>();
		
		private Matrix44 m_matInitKakaR;
		private Matrix44 m_matInitKakaL;
		private Matrix44 m_matInitTumaR;
		private Matrix44 m_matInitTumaL;
	}
}
