/*
 * Turns an ActionMixer's clip list into a pose for a given frame. Play and PlayCharacter share the
 * same selection: they find the current clip, then previous and next clips that overlap it through
 * transition ranges, each with a blend weight, and record these in a MixerResult. Play applies
 * only the animated parameters. PlayCharacter hands its result to PlayFromResult, which also poses
 * the skeleton. PlayDicParam writes each clip's animated values into the mixer's bound parameters
 * and copies them into the caller's dicParams.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// 実行結果から実際に再生.
    /// </summary>
    internal static class MotionPlayer
    {
        /// <summary>
        /// ActionMixerからキャラモーションを生成する.
        /// </summary>
        /// <param name="mixer">アクションミキサー</param>
        /// <param name="frame">再生フレーム</param>
        /// <param name="dicParams">パラメータ格納先のハッシュテーブル</param>
        /// <returns>再生結果</returns>
        public static MixerResult Play(ActionMixer mixer, float frame, Dictionary<string, ValueObj> dicParams)
        {
            // The searches below treat the clip list as ordered by time. With no clips the
            // identity result is returned unchanged.
            MixerResult meta = MixerResult.Identity;

            // メインクリップチェック
            MotionClip prevClip = null;
            float prevFrame = 0.0f;
            float prevWeight = 0.0f;
            MotionClip currentClip = null;
            float currentFrame = 0.0f;
            MotionClip nextClip = null;
            float nextFrame = 0.0f;
            float nextWeight = 0.0f;

            int index = 0;
            // The first clip whose range contains frame becomes current. index keeps its position
            // for the neighbour checks.
            for (index = 0; index < mixer.Clips.Count; index++)
            {
                MotionClip clip = mixer.Clips[index];
                if (clip.TimeRange.Check(frame))
                {
                    //再生中クリップ見つけた＝再生中クリップ
                    currentClip = clip;
                    currentFrame = currentClip.GetMotionFrame(frame);
                    break;
                }
            }

            // 待機中クリップチェック
            if ((currentClip == null) && (mixer.Clips.Count > 0))
            {
                //再生中ではない場合、再生前待機中か再生後待機中
                MotionClip clip = mixer.Clips[0];
                // Before the first clip's start, the first clip plays. Otherwise the backward
                // search takes the latest clip that has already ended; index becomes -1 if none
                // has, leaving currentClip null.
                if (frame < clip.TimeRange.Start)
                {
                    //再生前待機中：リストの先頭＝再生中クリップ
                    currentClip = clip;
                    currentFrame = currentClip.GetMotionFrame(frame);
                    index = 0;
                }
                else
                {
                    //再生後待機中:リストを逆方向に探す
                    for (index = mixer.Clips.Count - 1; 0 <= index; index--)
                    {
                        clip = mixer.Clips[index];
                        if (clip.TimeRange.End <= frame)
                        {
                            //再生中クリップ見つけた＝再生中クリップ
                            currentClip = clip;
                            currentFrame = currentClip.GetMotionFrame(frame);
                            break;
                        }
                    }
                }
            }

            // index equals Count only when the list is empty, so this block runs whenever there is
            // at least one clip.
            if (index < mixer.Clips.Count)
            {
                // 前クリップチェック
                if (index - 1 >= 0)
                {
                    MotionClip clip = mixer.Clips[index - 1];
                    // The previous clip fades out across the current clip's transition range,
                    // measured from the previous clip's end. With range -10..10 and end 100, frame
                    // 95 gives time -5 and alpha 1 - 5/20 = 0.75; frame 110 gives 0, so no
                    // previous clip is set. A range under 1e-05 wide leaves alpha 0, so there is
                    // no blend.
                    float time = frame - clip.TimeRange.End;
                    if (currentClip.Transition != null)
                    {
                        //ブレンドして再生しなければならない
                        float offsetT = -currentClip.Transition.Range.Start;
                        float beginT = currentClip.Transition.Range.End;
                        float allT = offsetT + beginT;
                        float alpha = 0.0f;
                        if (allT > 1e-05f)
                        {
                            alpha = 1.0f - (time + offsetT) / allT;
                        }
                        if ((alpha > 0.0f) && (FloatUtil.IsInvalid(alpha) == false))
                        {
                            prevClip = clip;
                            // The previous clip is held at its last motion frame while it fades
                            // out.
                            prevFrame = clip.EndMotionFrame;
                            prevWeight = alpha;
                        }
                    }
                }
                // 後クリップチェック
                if (index + 1 < mixer.Clips.Count)
                {
                    // The next clip fades in across its own transition range, measured from its
                    // start. With range -10..10 and start 200, frame 195 gives (-5 + 10) / 20 =
                    // 0.25. At or before frame 190 alpha is not positive, so no next clip is set.
                    float time = frame - mixer.Clips[index + 1].TimeRange.Start;
                    MotionClip clip = mixer.Clips[index + 1];
                    if (clip.Transition != null)
                    {
                        //ブレンドして再生しなければならない
                        float offsetT = -clip.Transition.Range.Start;
                        float beginT = clip.Transition.Range.End;
                        float allT = offsetT + beginT;
                        float alpha = 0.0f;
                        if (allT > 1e-05f)
                        {
                            alpha = (time + offsetT) / allT;
                        }
                        if ((alpha > 0.0f) && (FloatUtil.IsInvalid(alpha) == false))
                        {
                            nextClip = clip;
                            // The next clip is held at its first motion frame while it fades in.
                            nextFrame = clip.StartMotionFrame;
                            nextWeight = alpha;
                        }
                    }
                }
                // ブレンドを合わせて再生
                if (currentClip != null)
                {
                    // The previous clip is written at full weight first, then the current clip is
                    // blended over it at 1 - prevWeight. A prevWeight of 0.75 keeps 75% of the
                    // previous values.
                    if (prevClip != null)
                    {
                        PlayDicParam(mixer, prevClip, prevFrame, 1.0f, dicParams);
                        PlayDicParam(mixer, currentClip, currentFrame, 1.0f - prevWeight, dicParams);
                    }
                    else
                    {
                        PlayDicParam(mixer, currentClip, currentFrame, 1.0f, dicParams);
                    }
                    if (nextClip != null)
                    {
                        PlayDicParam(mixer, nextClip, nextFrame, nextWeight, dicParams);
                    }
                }
                meta.PrevClip = prevClip;
                meta.PrevFrame = prevFrame;
                meta.PrevWeight = prevWeight;
                meta.CurrentClip = currentClip;
                meta.CurrentFrame = currentFrame;
                meta.NextClip = nextClip;
                meta.NextFrame = nextFrame;
                meta.NextWeight = nextWeight;
            }
            return meta;
        }

        /// <summary>
        /// Uses the same clip selection as Play, except that the previous clip is looked for only
        /// when the current clip has a transition. The result goes through PlayFromResult, so
        /// skeleton and parameters are posed together.
        /// </summary>
        public static MixerResult PlayCharacter(ActionMixer mixer, LaSkeleton skel, float frame, Dictionary<string, ValueObj> dicParams)
        {
            MixerResult meta = MixerResult.Identity;
            // メインクリップチェック
            MotionClip prevClip = null;
            float prevFrame = 0.0f;
            float prevWeight = 0.0f;
            MotionClip currentClip = null;
            float currentFrame = 0.0f;
            MotionClip nextClip = null;
            float nextFrame = 0.0f;
            float nextWeight = 0.0f;

            int index = 0;
            for (index = 0; index < mixer.Clips.Count; index++)
            {
                MotionClip clip = mixer.Clips[index];
                if (clip.TimeRange.Check(frame))
                {
                    //再生中クリップ見つけた＝再生中クリップ
                    currentClip = clip;
                    currentFrame = currentClip.GetMotionFrame(frame);
                    break;
                }
            }

            // 待機中クリップチェック
            if ((currentClip == null) && (mixer.Clips.Count > 0))
            {
                //再生中ではない場合、再生前待機中か再生後待機中
                MotionClip clip = mixer.Clips[0];
                if (frame < clip.TimeRange.Start)
                {
                    //再生前待機中：リストの先頭＝再生中クリップ
                    currentClip = clip;
                    currentFrame = currentClip.GetMotionFrame(frame);
                    index = 0;
                }
                else
                {
                    //再生後待機中:リストを逆方向に探す
                    for (index = mixer.Clips.Count - 1; 0 <= index; index--)
                    {
                        clip = mixer.Clips[index];
                        if (clip.TimeRange.End <= frame)
                        {
                            //再生中クリップ見つけた＝再生中クリップ
                            currentClip = clip;
                            currentFrame = currentClip.GetMotionFrame(frame);
                            break;
                        }
                    }
                }
            }

            if (index < mixer.Clips.Count)
            {
                // 前クリップチェック
                if ((index - 1 >= 0) && (currentClip.Transition != null))
                {
                    MotionClip clip = mixer.Clips[index - 1];
                    float time = frame - clip.TimeRange.End;
                    //ブレンドして再生しなければならない
                    float offsetT = -currentClip.Transition.Range.Start;
                    float beginT = currentClip.Transition.Range.End;
                    float allT = offsetT + beginT;
                    float alpha = 0.0f;
                    if (allT > 1e-05f)
                    {
                        alpha = 1.0f - (time + offsetT) / allT;
                    }
                    if ((alpha > 0.0f) && (FloatUtil.IsInvalid(alpha) == false))
                    {
                        prevClip = clip;
                        prevFrame = clip.EndMotionFrame;
                        prevWeight = alpha;
                    }

                }
                // 後クリップチェック
                if (index + 1 < mixer.Clips.Count)
                {
                    MotionClip clip = mixer.Clips[index + 1];
                    float time = frame - mixer.Clips[index + 1].TimeRange.Start;
                    if (clip.Transition != null)
                    {
                        //ブレンドして再生しなければならない
                        float offsetT = -clip.Transition.Range.Start;
                        float beginT = clip.Transition.Range.End;
                        float allT = offsetT + beginT;
                        float alpha = 0.0f;
                        if (allT > 1e-05f)
                        {
                            alpha = (time + offsetT) / allT;
                        }
                        if ((alpha > 0.0f) && (FloatUtil.IsInvalid(alpha) == false))
                        {
                            nextClip = clip;
                            nextFrame = clip.StartMotionFrame;
                            nextWeight = alpha;
                        }
                    }
                }
                meta.PrevClip = prevClip;
                meta.PrevFrame = prevFrame;
                meta.PrevWeight = prevWeight;
                meta.CurrentClip = currentClip;
                meta.CurrentFrame = currentFrame;
                meta.NextClip = nextClip;
                meta.NextFrame = nextFrame;
                meta.NextWeight = nextWeight;
                // An empty mixer never reaches this point: the identity result is returned and
                // nothing is posed.
                PlayFromResult(meta, mixer, skel, dicParams);
            }
            return meta;
        }

        /// <summary>
        /// Poses skel and dicParams from an already chosen result without selecting clips again, so
        /// a stored MixerResult can be replayed. Without a current clip nothing happens. Each
        /// skeleton call is followed by the matching PlayDicParam, so parameters are layered in the
        /// same order and with the same weights as the bones.
        /// </summary>
        public static void PlayFromResult(MixerResult result, ActionMixer mixer, LaSkeleton skel, Dictionary<string, ValueObj> dicParams)
        {
            MotionClip currentClip = result.CurrentClip;
            float currentFrame = result.CurrentFrame;
            MotionClip prevClip = result.PrevClip;
            float prevFrame = result.PrevFrame;
            float prevWeight = result.PrevWeight;
            MotionClip nextClip = result.NextClip;
            float nextFrame = result.NextFrame;
            float nextWeight = result.NextWeight;
            if (currentClip != null)
            {
                CharacterMotion curr = currentClip.Motion.ExtData as CharacterMotion;
                CharacterTransition currTrans = currentClip.Transition as CharacterTransition;
                if (prevClip != null)
                {
                    // 前クリップ計算
                    CharacterMotion prev = prevClip.Motion.ExtData as CharacterMotion;
                    CharacterTransition prevTrans = prevClip.Transition as CharacterTransition;
                    // The previous clip may have no transition, in which case no offset is applied
                    // to it. The current clip is assumed to have one.
                    Matrix44 prevOffset = Matrix44.Identity;
                    if (prevTrans != null)
                    {
                        // With a transition, the previous clip's offset includes its
                        // MotionPlayMatrix; without one, it stays the identity.
                        prevOffset = prevTrans.CalcOffsetMatrixPosModify(skel, prevClip.Motion, prevFrame) * prevTrans.MotionPlayMatrix;
                    }
                    Matrix44 currOffset = currTrans.CalcOffsetMatrixPosModify(skel, currentClip.Motion, currentFrame);
                    // The previous pose is written at full weight with Play before the current
                    // clip blends over it with PlayBlend. In the reverse order the full-weight
                    // write would wipe out the blend.
                    prev.Play(prevFrame, skel, prevOffset);
                    PlayDicParam(mixer, prevClip, prevFrame, 1.0f, dicParams);
                    curr.PlayBlend(currentFrame, skel, currOffset * currTrans.MotionPlayMatrix, 1.0f - prevWeight);
                    PlayDicParam(mixer, currentClip, currentFrame, 1.0f - prevWeight, dicParams);
                }
                else
                {
                    // 前クリップ無し
                    Matrix44 offset = Matrix44.Identity;
                    // Without a transition, the current clip plays with the identity offset.
                    if (currTrans != null)
                    {
                        offset = currTrans.CalcOffsetMatrixPosModify(skel, currentClip.Motion, currentFrame);
                        curr.Play(currentFrame, skel, offset * currTrans.MotionPlayMatrix);
                    }
                    else
                    {
                        curr.Play(currentFrame, skel, offset);
                    }
                    PlayDicParam(mixer, currentClip, currentFrame, 1.0f, dicParams);
                }
                // The next clip blends over whatever the steps above produced, at nextWeight.
                if (nextClip != null)
                {
                    // 後クリップ計算
                    // あくまでオーバーレイさせるモーションなので、オフセットは考えない
                    CharacterMotion next = nextClip.Motion.ExtData as CharacterMotion;
                    CharacterTransition Nexttrans = nextClip.Transition as CharacterTransition;
                    Matrix44 nextOffset = Matrix44.Identity;
                    if (Nexttrans != null)
                    {
                        nextOffset = Nexttrans.CalcOffsetMatrixPosModify(skel, nextClip.Motion, nextFrame);
                        next.PlayBlend(nextFrame, skel, nextOffset * Nexttrans.MotionPlayMatrix, nextWeight);
                    }
                    else
                    {
                        next.PlayBlend(nextFrame, skel, nextOffset, nextWeight);
                    }
                    PlayDicParam(mixer, nextClip, nextFrame, nextWeight, dicParams);
                }
            }
        }

        /// <summary>
        /// Writes the clip's animation nodes at frame into the mixer's bound parameter objects,
        /// then copies each result to the object of the same name in dicParams. A node is skipped
        /// when its target name is missing from either table. A blend of 1 overwrites; below 1 the
        /// mixer's current value moves toward the animated one, so current 2, animated 6 and blend
        /// 0.25 give 3.
        /// </summary>
        public static void PlayDicParam(ActionMixer mixer, MotionClip clip, float frame, float blend, Dictionary<string, ValueObj> dicParams)
        {
            bool isBlend = blend < 1.0f;
            // 既にbindされているターゲットにのみアニメーション
            foreach (AnimNode node in clip.Motion.AnimationList)
            {
                ValueObj targetObj = null;
                // 既にbindされていないターゲットは無視
                if (mixer.Parameters.TryGetValue(node.TargetName, out targetObj) == false)
                {
                    continue;
                }
                // ターゲットにbindされている値オブジェクトを取得できているか？
                ValueObj srcObj = null;
                if (dicParams.TryGetValue(node.TargetName, out srcObj) == false)
                {
                    continue;
                }
                // bindされているのと同じか
                if ((targetObj != null) && (srcObj != null))
                {
                    // 実行先データの型をチェック
                    SingleValueObj singleObj = targetObj.IsStructSingleObj();
                    if (singleObj != null)
                    {
                        // GetValue also updates the target's Tag by reference. The Tag is copied
                        // along with the value, which is how the value's tag, such as the one
                        // ClipActor uses to pick a face texture, reaches dicParams.
                        float value = node.GetValue(frame, ref singleObj.Tag);
                        if (isBlend)
                        {
                            singleObj.SetSingleValue(Mathf.Lerp(singleObj.GetSingleValue(), value, blend));
                        }
                        else
                        {
                            singleObj.SetSingleValue(value);
                        }
                        // 再生先が単純型値の場合で、結果を格納できる先の型も単純型値なら、結果を反映
                        if (srcObj.IsStructSingleObj() != null)
                        {
                            srcObj.IsStructSingleObj().SetSingleValue(singleObj.GetSingleValue());
                            srcObj.Tag = singleObj.Tag;
                        }
                    }
                    // Each of the three kinds is tested on its own. For a vector target, each node
                    // drives only the axis named by TargetAxis, so a full vector needs one node
                    // per axis.
                    Vector3Obj vec3Obj = targetObj.IsVector3Obj();
                    if (vec3Obj != null)
                    {
                        switch (node.TargetAxis)
                        {
                            case EAnimAxis.X:
                                if (isBlend)
                                {
                                    vec3Obj.Value.X = Mathf.Lerp(vec3Obj.Value.X, node.GetValue(frame), blend);
                                }
                                else
                                {
                                    vec3Obj.Value.X = node.GetValue(frame);
                                }
                                break;
                            case EAnimAxis.Y:
                                if (isBlend)
                                {
                                    vec3Obj.Value.Y = Mathf.Lerp(vec3Obj.Value.Y, node.GetValue(frame), blend);
                                }
                                else
                                {
                                    vec3Obj.Value.Y = node.GetValue(frame);
                                }
                                break;
                            case EAnimAxis.Z:
                                if (isBlend)
                                {
                                    vec3Obj.Value.Z = Mathf.Lerp(vec3Obj.Value.Z, node.GetValue(frame), blend);
                                }
                                else
                                {
                                    vec3Obj.Value.Z = node.GetValue(frame);
                                }
                                break;
                        }
                        // 再生先がベクトル型の場合で、結果を格納できる先の型もベクトル型なら、結果を反映
                        if (srcObj.IsVector3Obj() != null)
                        {
                            srcObj.IsVector3Obj().Value = vec3Obj.Value;
                        }
                    }
                    // 実行先データの型をチェック
                    QuatObj quatObj = targetObj.IsQuatObj();
                    if (quatObj != null)
                    {
                        if (isBlend)
                        {
                            // Rotations blend by spherical interpolation rather than component by
                            // component.
                            quatObj.Value = Quat.Slerp(quatObj.Value, node.GetQuat(frame), blend);
                        }
                        else
                        {
                            quatObj.Value = node.GetQuat(frame);
                        }
                        // 再生先がベクトル型の場合で、結果を格納できる先の型もクォータニオン型なら、結果を反映
                        if (srcObj.IsQuatObj() != null)
                        {
                            srcObj.IsQuatObj().Value = quatObj.Value;
                        }
                    }
                }
            }
        }
    }
}
