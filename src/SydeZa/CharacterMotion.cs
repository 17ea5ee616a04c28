/*
 * Wraps a list of animation nodes as character motion data and drives a skeleton from it at a
 * given frame. The constructor marks nodes whose names appear in achVecTnames as global. It places
 * each node that has a constant node ID and whose name equals an AnimTransformID member name into
 * a 100-slot array indexed by that member's value, and files unmatched extension nodes by name.
 * Play and PlayBlend both go through PlayInternal. PlayInternal samples all nodes at the frame,
 * copies slots 0–72 into the skeleton's MotionSetInfo array, and then writes positions, rotation
 * chains and optionally bone lengths from that array onto the skeleton or its change-body
 * skeleton. The blend path uses the same math but calls the skeleton's blend setters with a ratio
 * instead of overwriting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{

    /// <summary>
    /// キャラクター専用のモーション情報.
    /// </summary>
    public class CharacterMotion : ExtMotionData
    {
        /// <summary>
        /// 骨情報が入っているか否か.
        /// </summary>
        public bool BoneInfoExist;
    
        /// <summary>
        /// モーションLAノードのリスト.
        /// </summary>
	    public List<AnimTransform> MotionNodes = new List<AnimTransform>();

        /// <summary>
        /// モーション拡張ノードのリスト.
        /// </summary>
        public Dictionary<string, AnimTransform> ExtMotionNodes = new Dictionary<string, AnimTransform>();

        /// <summary>
        /// 骨格ノードリスト.
        /// </summary>
        private AnimTransform[] _laSkeletonNodes = new AnimTransform[100];

        /// <summary>
        /// ラッパー付コンストラクタ.
        /// </summary>
        public CharacterMotion(List<AnimTransform> nodeList)
        {
            // The list is stored by reference, not copied, so the IsGlobal and NodeID changes
            // below land on the caller's node objects.
            MotionNodes = nodeList;
            
            int num = MotionNodes.Count;
            int cnt = CharacterMotion.achVecTnames.Length;
            for (int i = 0; i < num; i++)
            {
                AnimTransform lan = MotionNodes[i];
            
                for (int j=0;j<cnt;j++)
                {                
                    if (lan.Name == achVecTnames[j])
                    {
                        lan.IsGlobal = true;
                    }
                }
            }

            int nExistNum = 0;
            // Second pass: nodes the skeleton recognises (NodeID >= 0) go into the slot array, the
            // rest go to ExtMotionNodes only if flagged as extensions, and nodes that are neither
            // stay in MotionNodes alone.
            foreach (AnimTransform lan in MotionNodes)
            {
                // NodeID is overwritten on every construction, including each Clone of this
                // motion.
                lan.NodeID = LaSkeleton3Sebo.GetConstNodeID(lan.Name);
                if (lan.NodeID >= 0)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        // Enum.GetName returns the member name for value i, or null when i has no
                        // member, so a node lands in slot i only when its name is exactly that
                        // member name; break stops at the first match.
                        if (lan.Name == Enum.GetName(typeof(AnimTransformID), i))
                        {
                            _laSkeletonNodes[i] = lan;

                            // A slot from 74 up counts as carrying bone data only if the sum of
                            // the absolute X, Y and Z translation is above zero. For example, (0,
                            // 0.5, -0.2) sums to 0.7 and sets BoneInfoExist, while (0, 0, 0) does
                            // not.
                            if (i >= 74)
                            {
                                float sum = Math.Abs(lan.Translation.X) + Math.Abs(lan.Translation.Y) + Math.Abs(lan.Translation.Z);
                                if (sum > 0)
                                {
                                    nExistNum++;
                                    BoneInfoExist = true;
                                }
                            }
                            break;
                        }
                    }
                }
                else if (lan.IsExtension)
                {
                    // Indexer assignment, so a later extension node with the same name replaces an
                    // earlier one instead of throwing.
                    ExtMotionNodes[lan.Name] = lan;
                }
            }
        }

        /// <summary>
        /// Names checked by the constructor; matching nodes get IsGlobal, which makes PlayInternal
        /// transform their position by matOfs before setting it.
        /// </summary>
        static private string[] achVecTnames = { "t_hara", "t_kubi", "t_eye", "t_mune", "t_te_l", "t_te_r", "t_asi_l", "t_asi_r" };


        /// <summary>
        /// LA骨格ノードリスト.
        /// </summary>
        public AnimTransform[] LaSkeletonNodes { get { return _laSkeletonNodes; } }

        /// <summary>
        /// クローンを作成.
        /// </summary>
        public override ExtMotionData Clone()
        {
            // The clone is built over the same list, so both instances share and re-flag the same
            // AnimTransform objects; only the slot array and extension dictionary are new.
            return new CharacterMotion(MotionNodes);
        }

        /// <summary>
        /// 位置を取得します.
        /// </summary>
        /// <param name="id">骨ID.</param>
        /// <param name="frame">フレーム</param>
        public Float3 GetNodePos(AnimTransformID id, float frame)
        {
            // Indexes the 100-slot array by the enum value, so a value of 100 or more throws
            // IndexOutOfRangeException, while an empty slot yields Float3.Zero rather than an
            // error.
            AnimTransform node=_laSkeletonNodes[(int)id];
            if (node != null)
            {
                return node.CalcPosition(frame);
            }
            return Float3.Zero;
        }

        /// <summary>
        /// 回転を取得します.
        /// </summary>
        /// <param name="id">骨ID.</param>
        /// <param name="frame">フレーム</param>
        public Float3 GetNodeRot(AnimTransformID id, float frame)
        {        
            // Same lookup as GetNodePos but samples the node's rotation instead of its position.
            AnimTransform node=_laSkeletonNodes[(int)id];
            if (node != null)
            {
                return node.CalcRotation(frame);
            }
            return Float3.Zero;
        }

        /// <summary>
        /// モーション再生.
        /// </summary>
        /// @param frame フレーム
        /// @param skelL 骨格データ
        /// @param matOfs 行列オフセット
        public void Play(float frame, LaSkeleton skelL, Matrix44 matOfs)
        {
            // Non-blend path; the ratio 1.0 is passed along but only the blend setters read it.
            PlayInternal(frame, skelL,matOfs,false,1.0f);
        }

        public void PlayBlend(float frame, LaSkeleton skelL, Matrix44 matOfs, float blendRatio)
        {
            // A ratio of zero or below leaves the skeleton untouched; positive ratios go to the
            // blend setters.
            if (blendRatio > 0.0f)
            {
                PlayInternal(frame, skelL, matOfs, true, blendRatio);
            }
        }
        
        private void PlayInternal(float frame, LaSkeleton skelL,Matrix44 matOfs,bool isBlend,float blendRatio)
        {
      		// infoStock is the skeleton's own array, so the Set calls below write skeleton state
      		// that the position and rotation code then reads back.
      		LaTransformObj[] infoStock=skelL.MotionSetInfo;

            // モーション情報の取得.
            foreach(AnimTransform lan in MotionNodes)
            {
                // Every node is advanced to this frame before anything is read, so infoStock
                // receives current values.
                lan.Update(frame);
            }

            //数値の設定.
            for (int i = 0; i < 73; i++)
            {
                // Only slots 0–72 are copied, and infoStock must hold at least 73 entries; empty
                // slots leave the previous contents of infoStock[i] in place.
                if (_laSkeletonNodes[i] != null)
                {
                    _laSkeletonNodes[i].Set(infoStock[i]);
                }
            }

            // ラッパー参照取得.
            LaSkeleton skel = skelL.LaChangeBody;
            LaSkeleton laT;
            // The change-body skeleton becomes the target only when it exists and ChangeBodyEnable
            // is set; the same test later decides whether bone lengths are touched.
            if ( (skel != null) && skelL.ChangeBodyEnable.Value)
            {
                laT=skel;
            }
            else
            { 
                laT=skelL;
            }

            Float3 centerF3 = Float3.Zero;

            //姿勢の登録.
            if (!isBlend)
            {
                // Positions for slots 0–35: global nodes are moved into offset space by matOfs,
                // translation included, and the others are passed through as they are. A slot is
                // skipped if it is empty or if the skeleton had no node ID for it.
                for (int i = 0; i <= 35; i++)
                {
                    AnimTransform lan = _laSkeletonNodes[i];
                    if ((lan != null) && (lan.NodeID >= 0))
                    {
                        if (lan.IsGlobal)
                        {
                            Float3 pos = infoStock[i].Translation.Value - centerF3;
                            Float3.Transform(ref pos, ref matOfs, out pos);
                            laT.SetLocalPosition(lan.NodeID, ref pos);
                        }
                        else
                        {
                            laT.SetLocalPosition(lan.NodeID, infoStock[i].Translation.Value);
                        }
                    }
                }
            }
            else
            {
                // Same selection as the non-blend loop, but each position is mixed into the
                // current one by blendRatio.
                for (int i = 0; i <= 35; i++)
                {
                    AnimTransform an = _laSkeletonNodes[i];
                    if ((an != null) && (an.NodeID >= 0))
                    {
                        if (an.IsGlobal)
                        {
                            Float3 pos = infoStock[i].Translation.Value - centerF3;
                            Float3.Transform(ref pos, ref matOfs, out pos);
                            laT.BlendLocalPosition(an.NodeID, ref pos, blendRatio);
                        }
                        else
                        {
                            laT.BlendLocalPosition(an.NodeID, infoStock[i].Translation.Value, blendRatio);
                        }
                    }
                }            
            }

            // Slots 16 and 17 are set again with the offset-transformed position after the loop.
            // This uses SetLocalPosition even on the blend path, so these two are fully replaced
            // whenever the flag is on.
            if (skelL.IsGroundHeightMoveByOffset.Value)
            {
                AnimTransform lanL = _laSkeletonNodes[16];
                if ((lanL != null) && (lanL.NodeID >= 0))
                {
                    Float3 pos = infoStock[16].Translation.Value - centerF3;
                    Float3.Transform(ref pos, ref matOfs, out pos);
                    laT.SetLocalPosition(lanL.NodeID, ref pos);
                }

                AnimTransform lanR = _laSkeletonNodes[17];
                if ((lanR != null) && (lanR.NodeID >= 0))
                {
                    Float3 pos = infoStock[17].Translation.Value - centerF3;
                    Float3.Transform(ref pos, ref matOfs, out pos);
                    laT.SetLocalPosition(lanR.NodeID, ref pos);
                }
            }

            // 姿勢の回転情報の登録.
            if (!isBlend)
            {
                var omtx = matOfs;
                
                // Zeroing the translation keeps only the rotation part of matOfs, so the rotation
                // chains are turned by the offset without being moved.
                omtx.Translation=Float3.Zero;

                MotionSetRotationTerm( laT, omtx,infoStock );
                                
                // Bone data is written only when the change-body skeleton is the target; if the
                // motion has no bone data, the target's bone info is reset instead.
                if( ( skel != null ) && skelL.ChangeBodyEnable.Value)
                {
                    if (BoneInfoExist)
                    {
                        MotionSetBoneLength(laT);
                    }
                    else
                    {
                        laT.ResetBoneInfo();
                    }
                }
            }
            else
            {
                var omtx = matOfs;
                omtx.Translation=Float3.Zero;

                MotionSetRotationBlend(laT, omtx, infoStock, blendRatio);
                                
                // Blend counterpart of the block above: bone lengths or the reset are also mixed
                // in by blendRatio.
                if( ( skel != null ) && skelL.ChangeBodyEnable.Value)
                {
                    if (BoneInfoExist)
                    {
                        MotionSetBoneLengthBlend(laT, blendRatio);                        
                    }
                    else
                    {
                        laT.ResetBoneInfoBlend( blendRatio );
                    }
                }            
            }
        }

		/// <summary>
		/// Copies the translations of slots 74–99 directly from the nodes (already updated in
		/// PlayInternal) as local positions, then has the skeleton recompute all bone lengths once
		/// at the end.
		/// </summary>
		private void MotionSetBoneLength(LaSkeleton skel)
		{
			for(int i=74;i<=99;i++)
			{
                AnimTransform lan=_laSkeletonNodes[i];
                if ((lan!=null) && (lan.NodeID >= 0))
                {                                        
					skel.SetLocalPosition( lan.NodeID,lan.Translation);
                }
			}
			skel.SetAllBoneLength();
        }

		/// <summary>
		/// Each position is mixed in by blendRatio, but SetAllBoneLength still runs once on the
		/// blended result.
		/// </summary>
		private void MotionSetBoneLengthBlend(LaSkeleton skel, float blendRatio)
		{
			for(int i=74;i<=99;i++)
			{
                AnimTransform lan = _laSkeletonNodes[i];
                if ((lan != null) && (lan.NodeID >= 0))
                {                    
					skel.BlendLocalPosition(lan.NodeID, lan.Translation,blendRatio);
                }
            }
			skel.SetAllBoneLength();
        }
        
        /// <summary>
        /// Builds rotation matrices from infoStock entries and writes them to fixed skeleton node
        /// IDs. Rotation values are converted from degrees to radians, so 90 becomes about 1.5708.
        /// For chains, each new rotation is multiplied on the left of a running product;
        /// intermediate skeleton nodes are set to identity and the full product goes on the chain's
        /// last node.
        /// </summary>
        private void MotionSetRotationTerm(LaSkeleton skel, Matrix44 matRot, LaTransformObj[] motionSetInfo)
		{        
            Matrix44 idMtx = Matrix44.Identity;
            // Entry 40 alone goes to skeleton node 25, composed with the offset rotation.
            LaTransformObj info= motionSetInfo[40];
            Matrix44 mtx;
            MatrixUtil.RotationXYZ(out mtx, info.Rotation.Value * (float)Math.PI / 180);
        	mtx *= matRot;
            skel.SetLocalMatrix(25, ref mtx);
              
    		//腕の回転
            var mtx_rot = matRot;

            // mtx_rot starts from the offset rotation and gathers entries 36, 37, 38 and 39 in
            // turn; both right-side branches below start from this combined product.
            LaTransformObj tmp_m = motionSetInfo[36];
            Matrix44 mtmp;
            MatrixUtil.RotationXYZ(out mtmp, tmp_m.Rotation.Value*(float)Math.PI/180 );
            mtx_rot=mtmp* mtx_rot;

            skel.SetLocalMatrix(37, ref idMtx);

            //左腕
            LaTransformObj nTransL = motionSetInfo[37];

            Matrix44 mtxL;
            MatrixUtil.RotationXYZ(out mtxL,nTransL.Rotation.Value*(float)Math.PI/180 );
            mtx_rot=mtxL*mtx_rot;
            
            skel.SetLocalMatrix(38, ref idMtx);

            LaTransformObj nTransL0=motionSetInfo[38];

            Matrix44 mtxL0;
            MatrixUtil.RotationXYZ(out mtxL0, nTransL0.Rotation.Value*(float)Math.PI/180 );
            mtx_rot=mtxL0*mtx_rot;

            skel.SetLocalMatrix(39, ref idMtx);
            
            LaTransformObj nTransL1=motionSetInfo[39];
            Matrix44 mtxL1;
            MatrixUtil.RotationXYZ(out mtxL1,nTransL1.Rotation.Value*(float)Math.PI/180 );
            mtx_rot=mtxL1*mtx_rot;

            skel.SetLocalMatrix(40, ref idMtx);

			//右腕
            LaTransformObj nTransR=motionSetInfo[55];
            Matrix44 mtxR;
            MatrixUtil.RotationXYZ(out mtxR,nTransR.Rotation.Value*(float)Math.PI/180 );
            // First branch: entry 55 then 56 on top of the shared product; the total goes on node
            // 47 while node 46 gets identity.
            Matrix44 mtxR_tmp = mtxR * mtx_rot;
            
            skel.SetLocalMatrix(46, ref idMtx);
            
            LaTransformObj nTransR0 = motionSetInfo[56];
            Matrix44 mtxR0;
            MatrixUtil.RotationXYZ(out mtxR0,nTransR0.Rotation.Value * (float)Math.PI / 180 );
            Matrix44 mtxR_tmp1 = mtxR0 * mtxR_tmp;
            
            skel.SetLocalMatrix(47, ref mtxR_tmp1);

            LaTransformObj nTransR1=motionSetInfo[57];
            Matrix44 mtxR1;
            MatrixUtil.RotationXYZ(out mtxR1,nTransR1.Rotation.Value*(float)Math.PI/180 );
            // Second branch restarts from mtx_rot rather than mtxR_tmp and stacks 57, 58 and 59,
            // putting the total on node 43 with nodes 41 and 42 reset.
            Matrix44 mtxR1_tmp=mtxR1*mtx_rot;
            
            skel.SetLocalMatrix(41, ref idMtx);

            LaTransformObj nTRL2=motionSetInfo[58];
            Matrix44 mtxRL2;
            MatrixUtil.RotationXYZ(out mtxRL2,nTRL2.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxRL2_tmp=mtxRL2*mtxR1_tmp;
            
            skel.SetLocalMatrix(42, ref idMtx);

            LaTransformObj nTR2=motionSetInfo[59];
            Matrix44 mtxR2;
            MatrixUtil.RotationXYZ(out mtxR2,nTR2.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxR2_tmp=mtxR2*mtxRL2_tmp;
            skel.SetLocalMatrix(43, ref mtxR2_tmp);

    		//首
            LaTransformObj nTKL=motionSetInfo[53];
            // Entry 53 may be null; in that case skeleton node 50 keeps its current rotation.
            if ( nTKL != null )
            {
                // SetLocalRotation receives the raw Rotation value, without the degree-to-radian
                // conversion used on the matrix paths.
                skel.SetLocalRotation( 50,nTKL.Rotation.Value );
            }

            LaTransformObj nTKR=motionSetInfo[67];
            skel.SetLocalRotation( 66,nTKR.Rotation.Value );

            LaTransformObj nTKR0=motionSetInfo[66];
            skel.SetLocalRotation( 81,nTKR0.Rotation.Value );
            
            // These pairs are combined without the offset rotation: 65 on top of 64 goes to node
            // 68, and 63 on top of 62 goes to node 83, with nodes 67 and 82 set to identity.
            LaTransformObj nTKR0x=motionSetInfo[64];
            Matrix44 mtxKR0x;
            MatrixUtil.RotationXYZ( out mtxKR0x,nTKR0x.Rotation.Value*(float)Math.PI/180 );
            skel.SetLocalMatrix( 67,ref idMtx );

            LaTransformObj nTKR1x=motionSetInfo[65];
            Matrix44 mtxKR1x;
            MatrixUtil.RotationXYZ( out mtxKR1x,nTKR1x.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxKR1x_tmp=mtxKR1x*mtxKR0x;
            skel.SetLocalMatrix( 68,ref mtxKR1x_tmp );

            LaTransformObj nTKR2x=motionSetInfo[62];
            Matrix44 mtxKR2x;
            MatrixUtil.RotationXYZ(out mtxKR2x,nTKR2x.Rotation.Value*(float)Math.PI/180 );
            skel.SetLocalMatrix( 82,ref idMtx );

            LaTransformObj nTKR3x=motionSetInfo[63];
            Matrix44 mtxKR3x;
            MatrixUtil.RotationXYZ(out mtxKR3x,nTKR3x.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxKR3x_tmp=mtxKR3x*mtxKR2x;
            skel.SetLocalMatrix( 83,ref mtxKR3x_tmp );

            LaTransformObj nTER=motionSetInfo[60];
            skel.SetLocalRotation( 93,nTER.Rotation.Value );
            LaTransformObj nTEL=motionSetInfo[61];
            skel.SetLocalRotation( 117,nTEL.Rotation.Value );

    		//足の回転
            LaTransformObj nLegA=motionSetInfo[44];
            // Both leg chains start again from matRot, not from the arm product: 44, 45 and 46 end
            // on node 99, while 41, 42 and 43 end on node 123.
            Matrix44 mtxLegA;
            MatrixUtil.RotationXYZ(out mtxLegA,nLegA.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxLegA_tmp=mtxLegA*matRot;
            skel.SetLocalMatrix(97, ref idMtx);

            LaTransformObj nLegA0=motionSetInfo[45];
            Matrix44 mtxLegA0;
            MatrixUtil.RotationXYZ(out mtxLegA0,nLegA0.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxLegA0_tmp=mtxLegA0*mtxLegA_tmp;
            skel.SetLocalMatrix(98, ref idMtx);

            LaTransformObj nLegA1=motionSetInfo[46];
            Matrix44 mtxLegA1;
            MatrixUtil.RotationXYZ(out mtxLegA1, nLegA1.Rotation.Value * (float)Math.PI / 180 );
            Matrix44 mtxLegA1_tmp=mtxLegA1*mtxLegA0_tmp;
            skel.SetLocalMatrix( 99,ref mtxLegA1_tmp );

            LaTransformObj nLegB=motionSetInfo[41];
            Matrix44 mtxLegB;
            MatrixUtil.RotationXYZ(out mtxLegB, nLegB.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxLegB_tmp=mtxLegB*matRot;
            skel.SetLocalMatrix(121, ref idMtx );

            LaTransformObj nLegB0=motionSetInfo[42];
            Matrix44 mtxLegB0;
            MatrixUtil.RotationXYZ(out mtxLegB0, nLegB0.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxLegB0_tmp=mtxLegB0*mtxLegB_tmp;
            skel.SetLocalMatrix(122, ref idMtx );

            LaTransformObj nLegB1=motionSetInfo[43];
            Matrix44 mtxLegB1;
            MatrixUtil.RotationXYZ(out mtxLegB1,nLegB1.Rotation.Value*(float)Math.PI/180 );
            Matrix44 mtxLegB1_tmp=mtxLegB1*mtxLegB0_tmp;
            skel.SetLocalMatrix(123, ref mtxLegB1_tmp);
		}

		/// <summary>
		/// Computes the same products as MotionSetRotationTerm but sets no identity matrices and
		/// blends only each chain's final node. Intermediate nodes such as 37–40, 46, 67, 97 and
		/// 121 therefore keep whatever they already hold.
		/// </summary>
		private void MotionSetRotationBlend(LaSkeleton skel, Matrix44 matRot, LaTransformObj[] motionSetInfo, float blendRatio)
        {   
            LaTransformObj infoUdeLh = motionSetInfo[40];
            Matrix44 mtx;
            MatrixUtil.RotationXYZ(out mtx, infoUdeLh.Rotation.Value * (float)Math.PI / 180);
            mtx *= matRot;
            // Nodes 25, 47 and 43 are blended through BlendLocalRotation with a matrix, while 68,
            // 83, 99 and 123 go through BlendLocalMatrix.
            skel.BlendLocalRotation(25, ref mtx, blendRatio);

            //腕の回転

            var mtx_rot = matRot;

            LaTransformObj tmp_m = motionSetInfo[36];
            Matrix44 mtmp;
            MatrixUtil.RotationXYZ(out mtmp, tmp_m.Rotation.Value * (float)Math.PI / 180);
            mtx_rot = mtmp * mtx_rot;

            //左腕
            LaTransformObj nTransL = motionSetInfo[37];
            Matrix44 mtxL;
            MatrixUtil.RotationXYZ(out mtxL, nTransL.Rotation.Value * (float)Math.PI / 180);
           mtx_rot = mtxL * mtx_rot;
                        
            LaTransformObj nTransL0 = motionSetInfo[38];
            Matrix44 mtxL0;
            MatrixUtil.RotationXYZ(out mtxL0, nTransL0.Rotation.Value * (float)Math.PI / 180);
            mtx_rot = mtxL0 * mtx_rot;
                        
            LaTransformObj nTransL1 = motionSetInfo[39];
            Matrix44 mtxL1;
            MatrixUtil.RotationXYZ(out mtxL1, nTransL1.Rotation.Value * (float)Math.PI / 180);
            mtx_rot = mtxL1 * mtx_rot;

            //右腕
            LaTransformObj nTransR = motionSetInfo[55];
            Matrix44 mtxR;
            MatrixUtil.RotationXYZ(out mtxR, nTransR.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxR_tmp = mtxR * mtx_rot;
                        
            LaTransformObj nTransR0 = motionSetInfo[56];
            Matrix44 mtxR0;
            MatrixUtil.RotationXYZ(out mtxR0, nTransR0.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxR_tmp1 = mtxR0 * mtxR_tmp;
                        
            skel.BlendLocalRotation(47, ref mtxR_tmp1, blendRatio);

            LaTransformObj nTransR1 = motionSetInfo[57];
            Matrix44 mtxR1;
            MatrixUtil.RotationXYZ(out mtxR1, nTransR1.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxR1_tmp = mtxR1 * mtx_rot;
                        
            LaTransformObj nTRL2 = motionSetInfo[58];
            Matrix44 mtxRL2;
            MatrixUtil.RotationXYZ(out mtxRL2, nTRL2.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxRL2_tmp = mtxRL2 * mtxR1_tmp;
                        
            LaTransformObj nTR2 = motionSetInfo[59];
            Matrix44 mtxR2;
            MatrixUtil.RotationXYZ(out mtxR2, nTR2.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxR2_tmp = mtxR2 * mtxRL2_tmp;
            skel.BlendLocalRotation(43, ref mtxR2_tmp, blendRatio);

            //首
            LaTransformObj nTKL = motionSetInfo[53];
            // As in the non-blend path, a null entry 53 leaves node 50 untouched, and the neck and
            // eye entries are passed as raw Rotation values.
            if (nTKL != null)
            {
                skel.BlendLocalRotation(50, nTKL.Rotation.Value, blendRatio);
            }

            LaTransformObj nTKR = motionSetInfo[67];
            skel.BlendLocalRotation(66, nTKR.Rotation.Value, blendRatio);

            LaTransformObj nTKR0 = motionSetInfo[66];
            skel.BlendLocalRotation(81, nTKR0.Rotation.Value, blendRatio);
            
            LaTransformObj nTKR0x = motionSetInfo[64];
            Matrix44 mtxKR0x;
            MatrixUtil.RotationXYZ(out mtxKR0x, nTKR0x.Rotation.Value * (float)Math.PI / 180);

            LaTransformObj nTKR1x = motionSetInfo[65];
            Matrix44 mtxKR1x;
            MatrixUtil.RotationXYZ(out mtxKR1x, nTKR1x.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxKR1x_tmp = mtxKR1x * mtxKR0x;
            skel.BlendLocalMatrix(68, ref mtxKR1x_tmp, blendRatio);

            LaTransformObj nTKR2x = motionSetInfo[62];
            Matrix44 mtxKR2x;
            MatrixUtil.RotationXYZ(out mtxKR2x, nTKR2x.Rotation.Value * (float)Math.PI / 180);

            LaTransformObj nTKR3x = motionSetInfo[63];
            Matrix44 mtxKR3x;
            MatrixUtil.RotationXYZ(out mtxKR3x, nTKR3x.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxKR3x_tmp = mtxKR3x * mtxKR2x;
            skel.BlendLocalMatrix(83, ref mtxKR3x_tmp, blendRatio);

            LaTransformObj nTER = motionSetInfo[60];
            skel.BlendLocalRotation(93, nTER.Rotation.Value, blendRatio);
            LaTransformObj nTEL = motionSetInfo[61];
            skel.BlendLocalRotation(117, nTEL.Rotation.Value, blendRatio);

            //足の回転
            LaTransformObj nLegA = motionSetInfo[44];
            Matrix44 mtxLegA;
            MatrixUtil.RotationXYZ(out mtxLegA, nLegA.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxLegA_tmp = mtxLegA * matRot;
           
            LaTransformObj nLegA0 = motionSetInfo[45];
            Matrix44 mtxLegA0;
            MatrixUtil.RotationXYZ(out mtxLegA0, nLegA0.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxLegA0_tmp = mtxLegA0 * mtxLegA_tmp;

            LaTransformObj nLegA1 = motionSetInfo[46];
            Matrix44 mtxLegA1;
            MatrixUtil.RotationXYZ(out mtxLegA1, nLegA1.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxLegA1_tmp = mtxLegA1 * mtxLegA0_tmp;
            skel.BlendLocalMatrix(99, ref mtxLegA1_tmp, blendRatio);

            LaTransformObj nLegB = motionSetInfo[41];
            Matrix44 mtxLegB;
            MatrixUtil.RotationXYZ(out mtxLegB, nLegB.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxLegB_tmp = mtxLegB * matRot;

            LaTransformObj nLegB0 = motionSetInfo[42];
            Matrix44 mtxLegB0;
            MatrixUtil.RotationXYZ(out mtxLegB0, nLegB0.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxLegB0_tmp = mtxLegB0 * mtxLegB_tmp;

            LaTransformObj nLegB1 = motionSetInfo[43];
            Matrix44 mtxLegB1;
            MatrixUtil.RotationXYZ(out mtxLegB1, nLegB1.Rotation.Value * (float)Math.PI / 180);
            Matrix44 mtxLegB1_tmp = mtxLegB1 * mtxLegB0_tmp;
            skel.BlendLocalMatrix(123, ref mtxLegB1_tmp, blendRatio);

		}
    }
}
