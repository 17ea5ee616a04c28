/*
 * Mirrors character motion by copying transform values and animation curves from source nodes to
 * destination nodes, under rules loaded from two text resources: one for skeleton nodes and one
 * for extra finger nodes. Apply and ApplyFingerBB take a snapshot of the source nodes, look up
 * each rule's source in the snapshot and its destination among the live nodes, and let
 * ApplyTransform write the scaled and offset values. ApplyAnim does the same for each animated
 * channel.
 */
using SydeZa;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

namespace SydeZa
{
    class MotionMirror
    {
        MotionMirrorRule mirrorRule;
        MotionMirrorRule mirrorRuleFingerBB;
        static Dictionary<string, int> gx = null;

        public MotionMirror()
        {
            TextAsset ta = Resources.Load("standard_mrf") as TextAsset;
            TextAsset tb = Resources.Load("finger_bb_mrf") as TextAsset;
            mirrorRule = new MotionMirrorRule();
            // The finger rules are read only when the skeleton rules load; otherwise mirrorRule is
            // set to null.
            if (mirrorRule.Load(new StreamReader(new MemoryStream(ta.bytes))))
            {
                mirrorRuleFingerBB = new MotionMirrorRule();
                mirrorRuleFingerBB.Load(new StreamReader(new MemoryStream(tb.bytes)));
            }
            else
            {
                mirrorRule = null;
            }
        }

        private void ApplyAnim(AnimTransform src, AnimTransform dst, AnimTransform.EParam param, float scale, float offset)
        {
            // The enum value indexes Animations; a channel is written only when both sides hold an
            // FCurve node.
            var anSrc = src.Animations[(int)param] as AnimNodeFCurve;
            var anDst = dst.Animations[(int)param] as AnimNodeFCurve;
            if (anSrc != null && anDst != null)
            {
                // The source curve is cloned before scaling, so the source animation stays
                // unchanged.
                var fc = anSrc.FCurve.Clone();
                fc.ScaleOffset(scale, offset);
                anDst.FCurve = fc;
                CSInterface.CSApplication.Log("SRC : " + src.Name + " DST : " + dst.Name + " : " + param.ToString() + " SCALE : " + scale + " OFFSET : " + offset);
            }
        }

        private void ApplyTransform(AnimTransform src, AnimTransform dst, MotionMirrorRule.Rule rule)
        {
            if (src != null && dst != null)
            {
                // Only "scl", "rot" and "etrn" are handled; any other ParamName, or a missing node
                // on either side, changes nothing. Each case sets the static value and then the
                // three matching curves.
                switch (rule.ParamName)
                {
                    case "scl":
                        dst.Scaling = src.Scaling * rule.Scale + rule.Offset;
                        ApplyAnim(src, dst, AnimTransform.EParam.sclx, rule.Scale.X, rule.Offset.X);
                        ApplyAnim(src, dst, AnimTransform.EParam.scly, rule.Scale.Y, rule.Offset.Y);
                        ApplyAnim(src, dst, AnimTransform.EParam.sclz, rule.Scale.Z, rule.Offset.Z);
                        break;
                    case "rot":
                        dst.Rotation = src.Rotation * rule.Scale + rule.Offset;
                        ApplyAnim(src, dst, AnimTransform.EParam.rotx, rule.Scale.X, rule.Offset.X);
                        ApplyAnim(src, dst, AnimTransform.EParam.roty, rule.Scale.Y, rule.Offset.Y);
                        ApplyAnim(src, dst, AnimTransform.EParam.rotz, rule.Scale.Z, rule.Offset.Z);
                        break;
                    case "etrn":
                        dst.Translation = src.Translation * rule.Scale + rule.Offset;
                        ApplyAnim(src, dst, AnimTransform.EParam.posx, rule.Scale.X, rule.Offset.X);
                        ApplyAnim(src, dst, AnimTransform.EParam.posy, rule.Scale.Y, rule.Offset.Y);
                        ApplyAnim(src, dst, AnimTransform.EParam.posz, rule.Scale.Z, rule.Offset.Z);
                        break;
                }
            }
        }

        public void Apply(LaMotion motion)
        {
            var cm = motion.ExtData as CharacterMotion;
            if (cm != null)
            {
                AnimTransform[] src = cm.LaSkeletonNodes;
                // Snapshot of every node: with rules for both left-to-right and right-to-left, the
                // second rule must read the original pose, not the one the first rule just wrote.
                AnimTransform[] srccopy = new AnimTransform[src.Length];

                for (int i = 0; i < src.Length; i++)
                    if (src[i] != null)
                        srccopy[i] = src[i].Clone();

                // Rules run in file order, so a later rule for the same destination and parameter
                // overwrites an earlier one.
                foreach (var mr in mirrorRule.Rules)
                {
                    AnimTransform srcCopy = null;
                    // Source and destination are each the first node carrying the rule's name; a
                    // name missing from the motion leaves that side null.
                    for( int i = 0; i < srccopy.Length; i++)
                    {
                        if (srccopy[i] != null && mr.SrcName == srccopy[i].Name)
                        {
                            srcCopy = srccopy[i];
                            break;
                        }
                    }
                    AnimTransform dst = null;
                    for (int i = 0; i < src.Length; i++)
                    {
                        if(src[i] != null && mr.DstName == src[i].Name)
                        {
                            dst = src[i];
                            break;
                        }
                    }
                    ApplyTransform(srcCopy, dst, mr);
                }
            }
        }

        public void ApplyFingerBB(LaMotion motion)
        {
            var cm = motion.ExtData as CharacterMotion;
            if (cm != null)
            {
                // Same snapshot-then-write scheme, with nodes looked up by dictionary key instead
                // of a linear search.
                Dictionary<string, AnimTransform> src = cm.ExtMotionNodes;
                Dictionary<string, AnimTransform> srccopy = new Dictionary<string,AnimTransform>();
                foreach( var r in src)
                    srccopy[r.Key] = r.Value.Clone();

                foreach (var mr in mirrorRuleFingerBB.Rules)
                {
                    AnimTransform srcCopy = null;
                    if (srccopy.ContainsKey(mr.SrcName))
                    {
                        srcCopy = srccopy[mr.SrcName];
                    }
                    AnimTransform dst = null;
                    if (src.ContainsKey(mr.DstName))
                    {
                        dst = src[mr.DstName];
                    }
                    ApplyTransform(srcCopy, dst, mr);
                }
            }
        }
    }
}
