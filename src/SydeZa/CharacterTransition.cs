/*
 * Holds the offset data for a transition between character motions and builds the matrices that
 * place the next motion relative to the current pose. Offset positions come from CharacterMotion
 * node positions plus any animation curves named OffsetTranslation and OffsetRotation in the
 * motion. CalcMotionStartMatrix should run before GetMotionStartMatrix, GetMotionEndMatrix or
 * MotionPlayMatrix, since all three multiply by the MotionStartInvertMatrix it stores; each then
 * applies AddOffsetMatrix and OffsetMatrix after it.
 */
using System;
using UnityEngine;

/// <summary>
/// 遷移情報
/// </summary>
namespace SydeZa
{
    // 姿勢遷移クラス.
    public class CharacterTransition : Transition
    {
        /// <summary>
        /// 移動用アニメーションノードの名称.
        /// </summary>
        private const string nameTranslation = "OffsetTranslation";

        /// <summary>
        /// 回転用アニメーションノードの名称.
        /// </summary>
        private const string nameRotation = "OffsetRotation";

        /// <summary>
        /// オフセット演算用の基準モーションに紐づいたLA骨格ID.
        /// </summary>
        public AnimTransformID RefMotionID;

        /// <summary>
        /// モーション終了姿勢に対しての座標変換.
        /// </summary>
        public LaTransformObj OffsetTransform = new LaTransformObj();

        /// <summary>
        /// モーション終了姿勢に対しての上乗せ座標変換. 
        /// </summary>
        public LaTransformObj AddOffsetTransform = new LaTransformObj();

        /// <summary>
        /// 遷移先モーションの行列逆変換.
        /// </summary>
        public Matrix44 MotionStartInvertMatrix = Matrix44.Identity;

        /// <summary>
        /// オフセットの自動計算を行うか否か.
        /// </summary>
        public bool AutoCalcOffset = true;

        /// <summary>
        /// Y成分を無視するか否か.
        /// </summary>
        public bool IgnoreY = true;

        /// <summary>
        /// 遷移区間.
        /// </summary>
        private TimeRange _range = new TimeRange(-8.0f, 16.0f);

        /// <summary>
        /// 現在のモーションの位置補正時間情報.
        /// </summary>
        public float ShiftBlend = 8.0f;

        /// <summary>
        /// 次のモーションの位置補正時間情報. 
        /// </summary>
        public float NextBlend = 16.0f;

        /// <summary>
        /// 遷移区間.
        /// </summary>
        public override TimeRange Range
        {
            // Range is rebuilt from the two blend fields on every read; with the defaults
            // ShiftBlend 8 and NextBlend 16 it gives -8 to 16.
            get
            {
                _range.Start= -ShiftBlend;
                _range.End=NextBlend;
                return _range;
            }

            set
            {
                // Setting the range writes back to the fields, so Start -5 and End 12 make
                // ShiftBlend 5 and NextBlend 12, and the next read returns the same range.
                _range = value;
                ShiftBlend = -_range.Start;
                NextBlend = _range.End;
            }
        }

        /// <summary>
        /// 行列XYZ関係.
        /// </summary>
        public Matrix44 OffsetMatrix
        {
            get { return OffsetTransform.Matrix; }
            set { OffsetTransform.Matrix = value; }
        }

        /// <summary>
        /// 行列XYZ関係.
        /// </summary>
        public Matrix44 AddOffsetMatrix
        {
            get { return AddOffsetTransform.Matrix; }
            set { AddOffsetTransform.Matrix = value; }
        }

        /// <summary>
        /// Samples every curve in the motion that targets name and puts each value on its axis.
        /// Axes without a curve stay 0, and if two curves target the same axis the later one in
        /// AnimationList wins.
        /// </summary>
        private Float3 GetOffsetValue(string name, LaMotion motion, float motionFrame)
        {
            Float3 offset = Float3.Zero;

            foreach (var an in motion.AnimationList)
            {
                if (an.TargetName == name)
                {
                    switch (an.TargetAxis)
                    {
                        case EAnimAxis.X:
                            offset.X = an.GetValue(motionFrame);
                            break;
                        case EAnimAxis.Y:
                            offset.Y = an.GetValue(motionFrame);
                            break;
                        case EAnimAxis.Z:
                            offset.Z = an.GetValue(motionFrame);
                            break;
                    }
                }
            }

            return offset;
        }

        private Matrix44 CalcOffsetMatrix(LaMotion motion, float motionFrame, AnimTransformID motionID, bool ignoreY)
        {
            // Requires motion.ExtData to be a CharacterMotion; otherwise cm is null and the
            // GetNodePos call throws.
            CharacterMotion cm = motion.ExtData as CharacterMotion;

            Float3 rot0 = Float3.Zero;

            Float3 trn = cm.GetNodePos(motionID, motionFrame);
            Float3 trn0 = cm.GetNodePos(AnimTransformID.t_hara, motionFrame);

            Float3 offset = GetOffsetValue(nameTranslation, motion, motionFrame);
            Float3 lanOffset = GetOffsetValue(nameRotation, motion, motionFrame);

            Matrix44 mat_lanOffset = MatrixUtil.RotationXYZ(lanOffset);
            // Turns the reference node about the t_hara position by the offset rotation, then adds
            // the offset translation. With zero rotation, trn (2,1,3) and offset (1,0,0) give
            // (3,1,3), which ignoreY turns into (3,0,3).
            trn = Float3.TransformNormal(trn - trn0, mat_lanOffset) + trn0 + offset;

            if (ignoreY)
            {
                trn.Y = 0.0f;
            }

		    // rot0 is zero, so mtx starts as a zero-angle rotation and the result carries the
		    // offset rotation plus trn as its translation.
		    Float3 rot = rot0 * (float)Math.PI / 180;       
   			Matrix44 mtx;
            MatrixUtil.RotationXYZ( out mtx, rot );
		    
            mtx *= mat_lanOffset;
            mtx.Translation=trn;
       
            return mtx;
        }

        /// <summary>
        /// Stores the inverse of the translation to the reference node's position at the start
        /// frame, so that position maps to the origin; (4,2,-1) with IgnoreY gives a translation by
        /// (-4,0,1). The first motion uses identity, and a motion without CharacterMotion data
        /// keeps the previous value.
        /// </summary>
        internal void CalcMotionStartMatrix(bool isFirst,LaMotion motion, float startMotionFrame)
        {
            CharacterMotion cm = motion.ExtData as CharacterMotion;           
            if (isFirst)
            {
                MotionStartInvertMatrix = Matrix44.Identity;
            }
            else
            {
                if (cm != null)
                {
                    Float3 trn = cm.GetNodePos(RefMotionID, startMotionFrame);
			
		            if ( IgnoreY )
		            {
			            trn.Y=0.0f;
		            }
		
		            //変換.
		            MotionStartInvertMatrix = Matrix44.Invert(Matrix44.CreateTranslation(trn));
                }
            }
        }

        // モーション取得用行列.
        internal Matrix44 GetMotionStartMatrix( AnimTransformID refMotionID, LaMotion motion, float startMotionFrame, bool isIgnoreY)
        {
            Matrix44 m0 = CalcOffsetMatrix(motion, startMotionFrame, refMotionID, isIgnoreY);

            return m0 * MotionStartInvertMatrix * AddOffsetMatrix * OffsetMatrix;
        }

        /// <summary>
        /// Same formula as GetMotionStartMatrix, evaluated at the end frame.
        /// </summary>
        internal Matrix44 GetMotionEndMatrix(AnimTransformID refMotionID, LaMotion motion, float endMotionFrame, bool isIgnoreY)
        {
            Matrix44 m0 = CalcOffsetMatrix(motion, endMotionFrame, refMotionID, isIgnoreY);

            return m0 * MotionStartInvertMatrix * AddOffsetMatrix * OffsetMatrix;
        }

        /// <summary>
        /// モーション再生用の行列.
        /// </summary>
        public Matrix44 MotionPlayMatrix { get { return MotionStartInvertMatrix * AddOffsetMatrix * OffsetMatrix; } }

        /// <summary>
        /// オフセット行列(位置補正用).
        /// </summary>
        public Matrix44 CalcOffsetMatrixPosModify(LaSkeleton skelL, LaMotion motion, float motionFrame)
        {
            CharacterMotion cm = motion.ExtData as CharacterMotion;

            Float3 offset = GetOffsetValue( nameTranslation , motion ,motionFrame );
            Float3 lanOffset = GetOffsetValue( nameRotation, motion, motionFrame );

            Matrix44 mat_lanOffset = MatrixUtil.RotationXYZ(lanOffset); ;
            mat_lanOffset.Translation=offset;

            Float3 trn0 = cm.GetNodePos(AnimTransformID.t_hara, motionFrame);
            
            // Moves the pivot of the offset rotation to the t_hara position. A point at trn0 maps
            // to R·trn0 − R·trn0 + trn0 + offset = trn0 + offset, so it is only shifted, never
            // swung.
            mat_lanOffset.Translation=-Float3.TransformNormal( trn0, mat_lanOffset ) + trn0 + mat_lanOffset.Translation;
            
            return mat_lanOffset;
        }

        /// <summary>
        /// オフセット行列(位置補正用).
        /// </summary>
        public Matrix44 CalcOffsetMatrixPosModify(Float3 posCtr, LaMotion motion, float motionFrame)
        {
            Float3 offset = GetOffsetValue(nameTranslation, motion, motionFrame);
            Float3 lanOffset = GetOffsetValue(nameRotation, motion, motionFrame);
            // Same pivot correction with a caller-supplied centre; the matrix comes from
            // LaTransform.FromSRT with unit scale instead of MatrixUtil.RotationXYZ.
            LaTransform laTransform = LaTransform.FromSRT(Float3.One, lanOffset, offset);
            Matrix44 mat_lanOffset = laTransform.Matrix;

            // 核となる座標を合わせる.
            mat_lanOffset.Translation = -Float3.TransformNormal(posCtr, mat_lanOffset) + posCtr + mat_lanOffset.Translation;

            return mat_lanOffset;
        }
    }
}
