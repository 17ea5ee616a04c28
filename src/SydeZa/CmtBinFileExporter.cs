/*
 * Turns an ActionMixer into a named node tree and writes it with XmlTreeBinary.WriteBin, using the
 * static headerCmt that CmtBinFileImporter.Load also passes to ReadBin. Export puts the clips
 * under an Actor node next to an Arrange transform, and ExportGeneral puts them under a General
 * node; both build the same root and version block. ExportMixerClips writes each clip's ranges,
 * optional blend, timer, mixer parameters, animation nodes, extra data and part nodes. Animation
 * nodes go through AddAnimNode to AddFCurve or AddQuat. AddFCurve may swap a curve for the thinned
 * copy from Compress, which depends on the shared static IsCompressEnable.
 */
using System;
using System.Collections.Generic;


using System.Xml.Serialization;

using UnityEngine;

namespace SydeZa
{
    /// <summary>バイナリ書き込み .cmt</summary>
    public class CmtBinFileExporter
    {
        /// <summary>キーを間引いた圧縮</summary>
        /// <remarks>
        /// キーの前後の値が等しい時は、前後のキーの中間のキーのみを出力
        /// 後々の編集予定のデータは強制的に圧縮しないでください
        /// フレームが飛んでしまい補間が乱れてしまいます
        /// </remarks>
        public static bool IsCompressEnable = true;

        /// ヘッダ
        public static string headerCmt = "cmt 0100";
        //--------------------------------
        /// <summary>ノードセット追加</summary>
        private static void AddAnimNode(XmlTreeBinary.Node parant, AnimNode animNode)
        {
            {
                // Both casts give null for a node of any other type, and for a null animNode, so
                // such nodes write nothing and are never touched.
                AnimNodeFCurve node = animNode as AnimNodeFCurve;
                AnimNodeQuat quat = animNode as AnimNodeQuat;
                if (node != null)
                {// レコードされた単体の時
                    AddFCurve(parant, node.FCurve, animNode.TargetName, animNode.TargetAxis);
                }
                else if (quat != null)
                {// レコードされた単体の時
                    AddQuat(parant, quat.QuatKeys, animNode.TargetName,
                        animNode.TargetAxis);
                }
            }
        }
        /// <summary>
        /// Returns a new curve that keeps only the keys still marked enabled after three passes: a
        /// leading flat run, a trailing flat run and interior flat triples. The source curve is
        /// left unchanged. Example with values 5,5,5,7,7,7 and every LeftSlope 0: the leading pass
        /// clears keys 0 and 1, the trailing pass clears 5 and 4, and the middle pass clears 1 and
        /// 4. Only keys 2 and 3 remain, so each step keeps just the keys at its change point.
        /// </summary>
        private static SydeZa.LaFCurve Compress(LaFCurve curve)
        {
            // キーの数が０なら書き込みを省略
            if (curve.KeyCount == 0)
            {// 書き込まず終了
                // AddFCurve returns early on zero keys, so this null never reaches it from that
                // path.
                return null;
            }
            
            int keyCount = curve.KeyCount;
            // One tolerance serves both tests: two values count as equal, and a LeftSlope counts
            // as flat, when the absolute difference is under 0.0001.
            float epsilon = 1e-4f;

            LaFCurve newCurve = new LaFCurve();

            // Each flag says whether the key at the same index survives. All start true and the
            // passes only ever clear them, so pass order does not change the result.
            bool[] abEnableKeys = new bool[curve.KeyCount];
            // 圧縮処理 
            for (int i = 0; i < keyCount; i++)
            {
                abEnableKeys[i] = true;
            }
            { // 先頭
                LaFCurve.LaFCurveKey key = curve.Keys[0];
                float value = key.Value;
                // The leading run is trimmed only when the first key is itself flat. Each
                // following key that matches it in value and is flat clears its predecessor, so
                // the last key of the run is the one kept.
                if (Mathf.Abs(key.LeftSlope) < epsilon)
                {
                    for (int i = 1; i < keyCount; i++)
                    {
                        LaFCurve.LaFCurveKey key0 = curve.Keys[i];
                        if (Mathf.Abs(key0.Value - value) < epsilon
                            && Mathf.Abs(key0.LeftSlope) < epsilon)
                        {// 余計なキー圧縮
                            abEnableKeys[i - 1] = false;
                        }
                        else
                        {
                            // Stops at the first key that differs, so only a run touching the
                            // start of the curve is thinned here.
                            break;
                        }
                    }
                }
            }
            { // 終端
                LaFCurve.LaFCurveKey key = curve.Keys[keyCount - 1];
                float value = key.Value;
                // This mirrors the leading pass from the end. Each earlier matching flat key
                // clears its successor, so the first key of the trailing run is the one kept.
                if (Mathf.Abs(key.LeftSlope) < epsilon)
                {
                    for (int i = keyCount - 2; i >= 0; i--)
                    {
                        LaFCurve.LaFCurveKey key0 = curve.Keys[i];
                        if (Mathf.Abs(key0.Value - value) < epsilon
                            && Mathf.Abs(key0.LeftSlope) < epsilon)
                        {// 余計なキー圧縮
                            abEnableKeys[i + 1] = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            {{ // 中間
                // Checks every window of three neighbours against the original values, not the
                // current flags, so a long flat stretch clears all its inner keys. With fewer than
                // three keys the loop does not run.
                for (int i = 0; i < keyCount - 2; i++)
                {
                    LaFCurve.LaFCurveKey key0 = curve.Keys[i];
                    LaFCurve.LaFCurveKey key1 = curve.Keys[i + 1];
                    LaFCurve.LaFCurveKey key2 = curve.Keys[i + 2];
                    if (Mathf.Abs(key0.Value - key1.Value) < epsilon
                        && Mathf.Abs(key1.Value - key2.Value) < epsilon
                        && Mathf.Abs(key0.LeftSlope) < epsilon
                        && Mathf.Abs(key1.LeftSlope) < epsilon
                        && Mathf.Abs(key2.LeftSlope) < epsilon)
                    {// 余計なキー圧縮
                        // Only the middle key of a flat triple is cleared; the two outer keys
                        // still bound the stretch.
                        abEnableKeys[i + 1] = false;
                    }
                }
            }}
            // 使われてないキーを数える
            List<LaFCurve.LaFCurveKey> linkcedKeys = new List<LaFCurve.LaFCurveKey>();

            for (int i = 0; i < keyCount; i++)
            {
                if (abEnableKeys[i])
                {
                    LaFCurve.LaFCurveKey key = curve.Keys[i];
                    linkcedKeys.Add(key);
                }
            }
            // All keys can be cleared. For values 5,5,5 that are all flat, the leading pass clears
            // 0 and 1 and the trailing pass clears 2 and 1. Keeping key 0 means the result never
            // has zero keys.
            if (linkcedKeys.Count == 0)
            {
                linkcedKeys.Add(curve.Keys[0]);
            }

            // The surviving keys keep their original frames, so the gaps between frames widen
            // where keys were dropped.
            newCurve.Keys.AddRange(linkcedKeys);
            // AutoSlope runs only after the full thinned key set is in place on the new curve.
            newCurve.AutoSlope();
            return newCurve;
        }
        /// <summary>アニメーションカーブ追加</summary>
        private static void AddFCurve(XmlTreeBinary.Node parant, LaFCurve fcurve,
                            string type, EAnimAxis axis)
        {
            // キーの数が０なら書き込みを省略
            if (fcurve.KeyCount == 0)
            {// 書き込まず終了
                // An empty curve gets no FCurve node at all. The reader then never sees it, and
                // that slot stays unset on load.
                return;
            }
            // Type and Axis are attributes. Each is left out when empty or None, and the reader
            // checks for both before it uses them.
            XmlTreeBinary.Node node = parant.AddChild("FCurve");
            if (!string.IsNullOrEmpty(type))
            {
                node.AddAttribute("Type", type);
            }
            if (axis != EAnimAxis.None)
            {
                node.AddAttribute("Axis", axis.ToString());
            }

            // Each array is one column of per-key data at the same index. They are written as
            // separate child nodes rather than one record per key.
            float[]     frame = new float[fcurve.KeyCount];
            float[]     value = new float[fcurve.KeyCount];
            float[]     leftSlope = new float[fcurve.KeyCount];
            float[]     rightSlope = new float[fcurve.KeyCount];
            string[]    Interp = new string[fcurve.KeyCount];
            bool[]      breakKey = new bool[fcurve.KeyCount];
            string[]    tag = new string[fcurve.KeyCount];

            bool enableBreakKey = false;
            bool enableExtTag = false;

            bool isConstantInterpolation = true;
            // The same pass that copies the keys also records whether any key uses a break flag,
            // has a tag or is not Constant. These three flags pick both the compression path and
            // which optional children are written.
            for (int i = 0; i < fcurve.KeyCount; i++)
            {
                LaFCurve.LaFCurveKey key = fcurve.Keys[i];
                frame[i] = key.Frame;
                value[i] = key.Value;
                leftSlope[i] = key.LeftSlope;
                rightSlope[i] = key.RightSlope;
                Interp[i] = key.Interp.ToString();
                breakKey[i] = key.BreakKey;
                tag[i] = key.Tag;

                if (key.BreakKey)
                {
                    enableBreakKey = true;
                }
                if (!string.IsNullOrEmpty(key.Tag))
                {
                    enableExtTag = true;
                }
                if (key.Interp != FCurveInterpolation.Constant)
                {
                    isConstantInterpolation = false;
                }
            }
            // Compression runs only when every key is Constant, no key has a break flag or a tag,
            // and the static switch is on. Curves that carry interpolation or per-key extras are
            // always written key for key.
            if (isConstantInterpolation && (!enableBreakKey) && (!enableExtTag) && IsCompressEnable)
            {
                // Compress cannot return null here, because the zero-key case already returned
                // above.
                fcurve = Compress(fcurve);

                // The arrays are rebuilt at the thinned length, because the earlier ones still
                // hold every original key.
                frame = new float[fcurve.KeyCount];
                value = new float[fcurve.KeyCount];
                leftSlope = new float[fcurve.KeyCount];
                rightSlope = new float[fcurve.KeyCount];
                Interp = new string[fcurve.KeyCount];
                breakKey = new bool[fcurve.KeyCount];
                tag = new string[fcurve.KeyCount];

                for (int i = 0; i < fcurve.KeyCount; i++)
                {
                    LaFCurve.LaFCurveKey key = fcurve.Keys[i];
                    frame[i] = key.Frame;
                    value[i] = key.Value;
                    leftSlope[i] = key.LeftSlope;
                    rightSlope[i] = key.RightSlope;
                    Interp[i] = key.Interp.ToString();
                    breakKey[i] = key.BreakKey;
                    tag[i] = key.Tag;
                }
                
            }


            // Frame and Value are always written. The reader takes its key count from the Frame
            // array's length.
            node.AddChild("Frame", frame);
            node.AddChild("Value", value);

            // Slopes and interpolation modes are written only when some key is not Constant; the
            // reader takes every key as Constant when these children are absent.
            if (!isConstantInterpolation)
            {
                node.AddChild("LeftSlope", leftSlope);
                node.AddChild("RightSlope", rightSlope);
                node.AddChild("Interp", Interp);
            }

            // ブレーク情報が使われてる時のみ書き出す
            if (enableBreakKey)
            {
                // BreakKey is written as a bool array here. The reader also accepts a byte array
                // for the same child.
                node.AddChild("BreakKey", breakKey);
            }
            if (enableExtTag)
            {
                // Tags are written only when at least one key has a non-empty tag, so null entries
                // appear only alongside at least one real tag.
                node.AddChild("Tag", tag);
            }
        }
        /// <summary>クォータニオンキー追加</summary>
        private static void AddQuat(XmlTreeBinary.Node parant, List<QuatMotion.QuatKey> quatKeys, 
                                string type, EAnimAxis axis)
        {
            // キーの数が０なら書き込みを省略
            if (quatKeys.Count == 0)
            {// 書き込まず終了
                // With no keys, no QuatKeys node is written for this target.
                return;
            }
            XmlTreeBinary.Node node = parant.AddChild("QuatKeys");
            if (!string.IsNullOrEmpty(type))
            {
                node.AddAttribute("Type", type);
            }
            if (axis != EAnimAxis.None)
            {
                node.AddAttribute("Axis", axis.ToString());
            }
            // Quaternion keys are never thinned; the frame and value of each key are written at
            // the same index of two parallel arrays.
            int     count = quatKeys.Count;
            float[] frame = new float[count];
            Quat[]  value = new Quat[count];
            for (int i = 0; i < count; i++)
            {
                QuatMotion.QuatKey key = quatKeys[i];
                frame[i] = key.Frame;
                value[i] = key.Value;
            }

            node.AddChild("Frame", frame);
            node.AddChild("Value", value);
        }
        /// <summary>
        /// Two vectors match when the length of their difference is under 0.00001. For example,
        /// (1,1,1.000001) matches Float3.One, so its scale is not written.
        /// </summary>
        private static bool isEqual(Float3 a, Float3 b)
        {
            return Mathf.Abs((a - b).Length()) < 1e-05f;
        }

        //--------------------------------
        /// <summary>アクションミキサー書き出し</summary>
        private static void ExportMixerClips(XmlTreeBinary.Node parent, ActionMixer mixer)
        {
            // Each clip becomes one ActionNodeClip node, written in list order, which is the order
            // the importer adds clips back to the mixer.
            foreach (MotionClip actionNode in mixer.Clips)
            {
                XmlTreeBinary.Node clipNode = parent.AddChild("ActionNodeClip");
                clipNode.AddAttribute("Name", actionNode.Name);

                {// タイムクリップ
                    XmlTreeBinary.Node node = clipNode.AddChild("TimeClip");
                    node.AddChild("Start", actionNode.TimeRange.Start);
                    node.AddChild("End", actionNode.TimeRange.End);
                    // Rate is fixed at 60 here for both ranges, not taken from the clip;
                    // loadTimeClip and loadMotionClip read only Start and End.
                    node.AddChild("Rate", 60f);
                }
                {// モーションクリップ
                    XmlTreeBinary.Node node = clipNode.AddChild("MotionClip");
                    node.AddChild("Start", actionNode.MotionRange.Start);
                    node.AddChild("End", actionNode.MotionRange.End);
                    node.AddChild("Rate", 60f);
                }

                // モーションブレンド
                {
                    // A blend node is written only for a CharacterTransition. Any other transition
                    // type, or none, leaves MotionBlend out, and the importer then sets the clip's
                    // Transition to null.
                    CharacterTransition node = actionNode.Transition as CharacterTransition;
                    if (node != null)
                    {
                        XmlTreeBinary.Node blendNode = clipNode.AddChild("MotionBlend");
                        {// 適応
                            XmlTreeBinary.Node child = blendNode.AddChild("RefMotionID");
                            // The enum is stored as an int, and loadMotionBlend casts it back
                            // through int to AnimTransformID.
                            child.Value = (int)node.RefMotionID;
                        }
                        {
                            XmlTreeBinary.Node child = blendNode.AddChild("ShiftBlend");
                            child.Value = node.ShiftBlend;
                        }
                        {
                            XmlTreeBinary.Node child = blendNode.AddChild("NextBlend");
                            child.Value = node.NextBlend;
                        }
                        XmlTreeBinary.Node offsetNode = blendNode.AddChild("AddOffsetTransform");
                        {
                            XmlTreeBinary.Node child = offsetNode.AddChild("Scaling");
                            child.Value = node.AddOffsetTransform.Scaling.Value;
                        }
                        {
                            XmlTreeBinary.Node child = offsetNode.AddChild("Rotation");
                            child.Value = node.AddOffsetTransform.Rotation.Value;
                        }
                        {
                            XmlTreeBinary.Node child = offsetNode.AddChild("Translation");
                            child.Value = node.AddOffsetTransform.Translation.Value;
                        }
                    }
                }
                {// トラックタイマー情報
                    XmlTreeBinary.Node node = clipNode.AddChild("TimeInfo");
                    XmlTreeBinary.Node child = node.AddChild("Current");
                    // Current is written from Motion.Start, not from any playback position, so it
                    // always equals Start. loadTimeInfo ignores it.
                    child.Value = actionNode.Motion.Start;
                    {
			            XmlTreeBinary.Node child0 = node.AddChild("Start");
                        child0.Value = actionNode.Motion.Start;
		            }
                    {
			            XmlTreeBinary.Node child0 = node.AddChild("End");
                        child0.Value = actionNode.Motion.End;
		            }
                    {
			            XmlTreeBinary.Node child0 = node.AddChild("Rate");
                        child0.Value = actionNode.Motion.FrameRate;
		            }
                }
                {// アニメーション情報
                    XmlTreeBinary.Node node = clipNode.AddChild("AnimInfo");
                    {// パラメーター書き出し
                        // Every clip receives the full set of mixer parameters, so the same
                        // parameter values are repeated once per clip.
                        foreach (KeyValuePair<string, ValueObj> pair in mixer.Parameters)
                        {
                            // The kinds are tried in order: single value, then vector, then
                            // quaternion. A parameter of none of these kinds still gets a Param
                            // node with its name, but no value is set on it.
                            SingleValueObj objS = pair.Value.IsStructSingleObj();
                            Vector3Obj objV = pair.Value.IsVector3Obj();
                            QuatObj objQ = pair.Value.IsQuatObj();
                            // 書き出し
                            XmlTreeBinary.Node child = node.AddChild("Param");
                            child.AddAttribute("Name", pair.Key);
                            if (!string.IsNullOrEmpty(pair.Value.Tag))
                            {
                                child.AddAttribute("Tag", pair.Value.Tag);
                            }
                            if (objS != null)
                            {
                                child.Value = objS.GetSingleValue();
                            }
                            else if (objV != null)
                            {
                                child.Value = objV.Value;
                            }
                            else if (objQ != null)
                            {
                                child.Value = objQ.Value;
                            }
                        }
                    }
                    // パラメーター情報書き出し
                    {
                        // Clip-level animation nodes are written straight under AnimInfo, each
                        // through the same FCurve or Quat dispatch used for part nodes.
                        foreach (AnimNode node0 in actionNode.Motion.AnimationList)
                        {
                            AddAnimNode(node, node0);
                        }
                    }
                    
                }
                {// 追加データ情報書き出し
                    // An AdditionalData node is written even when the clip has no entries, so the
                    // reader always finds the container.
                    XmlTreeBinary.Node node = clipNode.AddChild("AdditionalData");
                    foreach (KeyValuePair<string, string> pair in actionNode.AdditionalData)
                    {
                        XmlTreeBinary.Node child = node.AddChild("Data");
                        child.Value = pair.Value;
                        child.AddAttribute("Name", pair.Key);
                    }
                }
                {// モーション情報
                    CharacterMotion extMotion = actionNode.Motion.ExtData as CharacterMotion;
                    
                    // Part nodes are written only when the motion's ExtData is a CharacterMotion;
                    // the cast returns null for any other type.
                    if (extMotion != null)
                    foreach (AnimTransform motionNode in extMotion.MotionNodes)
                    {
                        // Each part is written as a Node with its Name attribute. The importer
                        // rebuilds one AnimTransform per Node in this order.
                        XmlTreeBinary.Node node = clipNode.AddChild("Node");
                        node.AddAttribute("Name", motionNode.Name);
                        if (motionNode.IsExtension)
                        {
                            // Only the attribute's presence matters; the importer sets IsExtension
                            // true whenever IsExtension exists, whatever its value.
                            node.AddAttribute("IsExtension", "1");
                        }

                        // デフォルト値じゃないならスケール情報を書き出す
                        if (!isEqual(Float3.One, motionNode.Scaling))
                        {
                            node.AddChild("Scaling", motionNode.Scaling);
                        }
                        // デフォルト値じゃないなら角度情報を書き出し
                        if (!isEqual(Float3.Zero, motionNode.Rotation))
                        {
                            node.AddChild("Rotation", motionNode.Rotation);
                        }
                        // デフォルト値じゃないなら移動量情報を書き出し
                        if (!isEqual(Float3.Zero, motionNode.Translation))
                        {
                            node.AddChild("Translation", motionNode.Translation);
                        }
                        // アニメーションノードの書き出し
                        for (int i = 0; i < (int)AnimTransform.EParam.Count; i++)
                        {
                            // Empty slots write nothing, because AddAnimNode ignores a null or
                            // unmatched node.
                            AddAnimNode(node, motionNode.Animations[i]);
                        }
                    }
                }
            }
        }
        
        /// <summary>WhiteCanvas書き出し</summary>
        public static void Export(string fileName, ActionMixer mixer, LaTransformObj form)
        {
            // Builds the whole tree in memory first; nothing reaches the file until WriteBin at
            // the end.
            XmlTreeBinary xt = new XmlTreeBinary();
            //書き出し開始
            xt.Root = new XmlTreeBinary.Node("celsysdocument");
            // The root name and this version attribute are what the importer checks for; only the
            // root name is compared on load.
            xt.Root.Attributes.Add(new XmlTreeBinary.Attribute("version", "1.0.0")); ;

            {// バージョン情報を書き出し
                XmlTreeBinary.Node node0 = xt.Root.AddChild("Version-Information");
                node0.AddChild("Software", "CLIP STUDIO ACTION for UNITY");
                node0.AddChild("Version", "0.1.0");
            }
            {// アクター情報を書き出し
                XmlTreeBinary.Node node = xt.Root.AddChild("Actor");
                {// アレンジ情報書き出し
                    XmlTreeBinary.Node arrangeNode = node.AddChild("Arrange");
                    {// スケール
                        XmlTreeBinary.Node child = arrangeNode.AddChild("Scaling");
                        // The Arrange transform is written from form's three vector values without
                        // a default check, so all three are always present.
                        child.Value = form.Scaling.Value;
                    }
                    {// 回転量
                        XmlTreeBinary.Node child = arrangeNode.AddChild("Rotation");
                        child.Value = form.Rotation.Value;
                    }
                    {// 移動量
                        XmlTreeBinary.Node child = arrangeNode.AddChild("Translation");
                        child.Value = form.Translation.Value;
                    }
                }
                // アクションノードクリップ
                ExportMixerClips(node, mixer);
            }

            // The tree is written with the shared header, which the importer passes to ReadBin to
            // accept the file.
            xt.WriteBin(fileName, headerCmt);
        }
        /// <summary>WhiteCanvas書き出し</summary>
        public static void ExportGeneral(string fileName, ActionMixer mixer)
        {
            // Same as Export, but with no Arrange transform. The clips go under a General node, so
            // on load they are treated as non-character clips.
            XmlTreeBinary xt = new XmlTreeBinary();
            //書き出し開始
            xt.Root = new XmlTreeBinary.Node("celsysdocument");
            xt.Root.Attributes.Add(new XmlTreeBinary.Attribute("version", "1.0.0")); ;

            {// バージョン情報を書き出し
                XmlTreeBinary.Node node0 = xt.Root.AddChild("Version-Information");
                node0.AddChild("Software", "CLIP STUDIO ACTION for UNITY");
                node0.AddChild("Version", "0.1.0");
            }
            {// ジェネラル情報を書き出し
                // On load this node sends its clips to loadGeneral, so any MotionBlend and Node
                // children they carry are ignored.
                XmlTreeBinary.Node node = xt.Root.AddChild("General");
                // アクションノードクリップ
                ExportMixerClips(node, mixer);
            }

            // Uses the same header as Export, so both outputs pass the same ReadBin check.
            xt.WriteBin(fileName, headerCmt);
        }
    }
}
