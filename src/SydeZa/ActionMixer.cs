/*
 * Holds an ordered list of motion clips and a table of named parameters. It finds the clip that
 * covers a given frame and recomputes the placement offset that each clip's transition applies.
 * UpdateClipOffset makes two passes over Clips in list order. The first pass calls
 * CalcMotionStartMatrix on every clip that has a CharacterTransition. The second gives each
 * auto-offset clip an offset built from its predecessor's end state and its own start, so every
 * predecessor has already been through the first pass. MixerResult is a plain value bundle of
 * previous, current and next clips with their frames and two weights.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace SydeZa
{
#region モーション合成結果

    public struct MixerResult
    {
		public MotionClip	PrevClip;
		public MotionClip	CurrentClip;
		public MotionClip	NextClip;

		public float PrevFrame;
		public float CurrentFrame;
		public float NextFrame;

		public float PrevWeight;
		public float NextWeight;

		// DO NOT delete
		private static MixerResult	s_identity = new MixerResult();
		/// <summary>
		/// Returns a default-valued struct, with null clips and every frame and weight at zero.
		/// Because it is a struct, each caller gets its own copy.
		/// </summary>
		public	static MixerResult	Identity	{ get { return s_identity; } }
	}
#endregion

#region ActionMixer

	// モーションブレンダー制御
	public class ActionMixer
	{
		#region member

		/// <summary>
		/// Kept in timeline order: EndFrame reads only the last entry, and UpdateClipOffset pairs
		/// each clip with the one just before it by index.
		/// </summary>
		public List<MotionClip>	Clips = new List<MotionClip>();

		Dictionary<string, ValueObj> dicParams = new Dictionary<string, ValueObj>();

		#endregion

		public Dictionary<string, ValueObj> Parameters
		{
		    get
		    {
			    return this.dicParams;
		    }
		}

		//
		// 初期化
		//
		public void RegistParams(Dictionary<string, ValueObj> paramMap)
		{
			// Replaces the whole table with clones of the caller's values. Each clone is keyed by
			// its own Name, not by the source dictionary's key, so two values that share a Name
			// make Add throw.
			this.dicParams.Clear();
			
			foreach (KeyValuePair<string, ValueObj> pair in paramMap)
			{
				ValueObj typeParam = pair.Value.Clone();
				this.dicParams.Add(typeParam.Name, typeParam);
			}
		}

		//
		// 個別設定
		//
		public ValueObj GetParam(string s)
		{
			ValueObj param = null;
			// An unregistered name gives null rather than an exception.
			if (this.dicParams.TryGetValue(s, out param))
			{
				return param;
			}
			return null;
		}
		
		//
		// 最終フレーム
		//
		public float EndFrame
		{
			get
			{
				// An empty list gives 0. Otherwise the result is the end of the last clip's
				// TimeRange, which is the timeline end only while the clips stay ordered.
				if (this.Clips.Count > 0)
				{
					return this.Clips[this.Clips.Count - 1].TimeRange.End;
				}
				return 0.0f;
			}
		}
		
		//
		// 任意のフレームのクリップ取得
		//
		public MotionClip GetCurrentFrameClip(float frame)
		{
			// Linear scan that returns the first clip whose TimeRange.Check accepts the frame, so
			// where ranges overlap the earlier clip wins. Returns null when no range matches.
			for (int i = 0; i < this.Clips.Count; ++i)
			{
				MotionClip clip = this.Clips[i];
				
				if (clip.TimeRange.Check(frame) == true)
				{
					return clip;
				}
			}
			
			return null;
		}

		//
		// オフセットした位置を計算する
		//
		public void UpdateClipOffset()
		{
			// オフセット位置を計算
			for (int i = 0; i < this.Clips.Count; ++i)
			{
				MotionClip	clip = this.Clips[i];

				CharacterTransition	trans = clip.Transition as CharacterTransition;
				
				if (trans != null)
				{
					// The whole list goes through this call before any offset is built, so when
					// the second pass looks at a clip's predecessor, both clips have already been
					// handled here.
					trans.CalcMotionStartMatrix(i == 0, clip.Motion, clip.StartMotionFrame);
				}
			}
			
			// オフセット調整
			for (int i = 0; i < this.Clips.Count; ++i)
			{
				MotionClip	clip = this.Clips[i];
				// A clip whose motion has no CharacterMotion ext data keeps whatever offset it
				// already had.
				CharacterMotion	motionExt = clip.Motion.ExtData as CharacterMotion;

				if (motionExt == null)
					continue;
					
				CharacterTransition	trans = clip.Transition as CharacterTransition;
				
				if (trans != null)
				{
					// オフセットキャラクターの場合
					if (trans.AutoCalcOffset == true)
					{
						// The first clip has no predecessor, so its offset is simply reset to
						// identity.
						if (i == 0)
						{
							trans.OffsetTransform.SetIdentity();
						}
						else
						{
							// 前のクリップ
							MotionClip	prevClip = this.Clips[i - 1];
							
							CharacterMotion prevMotionExt = prevClip.Motion.ExtData as CharacterMotion;
							CharacterTransition prevTrans = prevClip.Transition as CharacterTransition;
							
							// オフセットをクリアしてポジション検索
							trans.OffsetTransform.SetIdentity();
							// The offset has already been cleared here, so a predecessor without
							// CharacterMotion data or a CharacterTransition leaves this clip at
							// identity rather than at a stale value.
							if (prevMotionExt == null || prevTrans == null)
								continue;
							
							// 前のクリップの終端に対してのべた乗せ行列
							Matrix44	prevMtx = prevTrans.GetMotionEndMatrix(trans.RefMotionID, prevClip.Motion, prevClip.EndMotionFrame, trans.IgnoreY);
														
							// 前のクリップの終端行列。これは反転しない。
							Matrix44			motionEndMtx = Matrix44.Identity;
							{
								float frame = prevClip.EndMotionFrame;
								Float3	rot = prevMotionExt.GetNodeRot(AnimTransformID.n_hara_a, frame);
								// Rotation of AnimTransformID.n_hara_a at the previous clip's last
								// motion frame, multiplied by that clip's MotionStartInvertMatrix.
								motionEndMtx = MatrixUtil.RotationXYZ(rot) * prevTrans.MotionStartInvertMatrix;
							}

							// 現在のクリップの始端行列
							Matrix44			motionStartMtx = Matrix44.Identity;
							{
								float frame = clip.StartMotionFrame;
								Float3	rot = motionExt.GetNodeRot(AnimTransformID.n_hara_a, frame);
								// Built the same way for this clip at its first motion frame, so
								// the axes of the two matrices can be compared directly.
								motionStartMtx = MatrixUtil.RotationXYZ(rot) * trans.MotionStartInvertMatrix;
							}

							// モーション開始時と終了時の向きの入れ替え。Z軸回りに 180度回転させるかどうかの判定。
							float	modifyAngle = 0f;
							Float3	f1 = Float3.Zero;
							Float3	f2 = Float3.Zero;
							// 両クリップの向きベクトル
							Float3	dir1 = motionEndMtx.Forward;
							Float3	dir2 = motionStartMtx.Forward;

							// Y is zeroed on both forward and right vectors, so the length test
							// below measures only their horizontal (XZ) extent.
							dir1.Y = 0f;
							dir2.Y = 0f;
							
							Float3	axis1 = motionEndMtx.Right;
							Float3	axis2 = motionStartMtx.Right;
							
							axis1.Y = 0f;
							axis2.Y = 0f;

							// XZ平面で向きベクトルが Z 軸が X 軸により近い場合
							if (axis1.Length() + axis2.Length() < dir1.Length() + dir2.Length())
							{
								// 向きベクトル行列のままで内積をして判定
								f1 = motionEndMtx.Forward;
								f2 = motionStartMtx.Forward;
							}
							else
							{
								// Z軸とX軸を反転し、直交性を保った状態で内積して判定
								f1 = motionEndMtx.Right;
								f2 = motionStartMtx.Right;
							}
							// A negative dot product means the end and start orientations face
							// opposite ways, so the offset gains a half turn. For example, (0,0,1)
							// against (0,0,-1) gives -1, which sets 180.
							if (Float3.Dot(f1, f2) < 0f)
							{
								modifyAngle = 180f;
							}

							// クリップ間ブレンド行列を先ほどの反転を使ってXZの平行移動を00タイミングとるように計算
							trans.OffsetTransform.Translation.Value = prevMtx.Translation;
							// Translation is copied from prevMtx. Rotation is about Y only: the
							// yaw of prevMtx.Forward plus the half-turn correction, passed through
							// FloatUtil.LimitAngle.
							trans.OffsetTransform.Rotation.Value = Float3.UnitY * FloatUtil.LimitAngle(Vector3Util.GetDirToRotY(prevMtx.Forward) + modifyAngle);
						}
					}
				}
			}
		}
	}

#endregion
}
