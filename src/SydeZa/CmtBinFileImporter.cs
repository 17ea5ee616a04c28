/*
 * Reads a node tree from a stream with XmlTreeBinary.ReadBin and the exporter's header, and
 * rebuilds its clips into an ActionMixer. Load sends each General or Camera node to loadGeneral,
 * whose clips are non-character, and each Actor node to loadActor, whose clips are character
 * clips; an Actor node's Arrange transform goes into the three public fields. loadActionNodeClip
 * routes each child by name to a small loader. Missing children leave constructor defaults, and
 * unknown names are skipped. Every clip is appended to mixer.Clips, and UpdateClipOffset runs once
 * after all nodes are read.
 */
using System;
using System.Collections.Generic;


using System.IO;
using System.Xml.Serialization;
using System.Globalization;

namespace SydeZa
{
    /// <summary>バイナリ読み込み .cmt</summary>
    internal class CmtBinFileImporter
    {
        /// <summary>
        /// These start as scale one and zero rotation and translation, and change only when
        /// loadArrange meets a matching child. A file with no Arrange leaves whatever values the
        /// instance already holds.
        /// </summary>
        public Vector3Obj ArrangeScaling = new Vector3Obj(Float3.One);
        public Vector3Obj ArrangeRotation = new Vector3Obj(Float3.Zero);
        public Vector3Obj ArrangeTranslation = new Vector3Obj(Float3.Zero);

        /// <summary>
        /// Only Start and End are read; the Rate child that the exporter writes is ignored.
        /// </summary>
        private void loadTimeClip(XmlTreeBinary.Node node, MotionClip actionNode)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch(child.Name)
                {
                case "Start":
                    // Child values are boxed objects, so each cast is an unbox. A value stored as
                    // any type other than float throws InvalidCastException.
                    actionNode.TimeRange.Start = (float)child.Value;
                    break;
                case "End":
                    actionNode.TimeRange.End = (float)child.Value;
                    break;
                }
            }
        }
        private void loadMotionClip(XmlTreeBinary.Node node, MotionClip actionNode)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "Start":
                    actionNode.MotionRange.Start = (float)child.Value;
                    break;
                case "End":
                    actionNode.MotionRange.End = (float)child.Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Reads optional X, Y and Z attributes into obj with the invariant culture, so a decimal
        /// point parses the same under every locale. An absent attribute leaves that component as
        /// it was.
        /// </summary>
        private void loadXYZ(XmlTreeBinary.Node node, Vector3Obj obj)
        {
            XmlTreeBinary.Attribute x
                = node.Attributes["X"];
            XmlTreeBinary.Attribute y
                = node.Attributes["Y"];
            XmlTreeBinary.Attribute z
                = node.Attributes["Z"];
            if (x != null)
            {
                obj.X = float.Parse(x.Value, CultureInfo.InvariantCulture);
            }
            if (y != null)
            {
                obj.Y = float.Parse(y.Value, CultureInfo.InvariantCulture);
            }
            if (z != null)
            {
                obj.Z = float.Parse(z.Value, CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Fills the existing transform of the blend in place; children that are absent keep its
        /// current values.
        /// </summary>
        private void loadAddOffsetTransform(XmlTreeBinary.Node node, LaTransformObj form)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "Scaling":
                    form.Scaling.Value = (Float3)child.Value;
                    break;
                case "Rotation":
                    form.Rotation.Value = (Float3)child.Value;
                    break;
                case "Translation":
                    form.Translation.Value = (Float3)child.Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Always returns a new CharacterTransition, even when the node has no children, in which
        /// case it holds only its constructor defaults.
        /// </summary>
        private Transition loadMotionBlend(XmlTreeBinary.Node node)
        {
            // 書き込むモーションブレンドクラスはキャラクタートランジションのみ
            CharacterTransition motionBlend = new CharacterTransition();
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "RefMotionID":
                    // The value is unboxed to int and then cast to the enum, mirroring the
                    // exporter's int cast.
                    motionBlend.RefMotionID = (AnimTransformID)(int)child.Value;
                    break;
                case "ShiftBlend":
                    motionBlend.ShiftBlend = (float)child.Value;
                    break;
                case "NextBlend":
                    motionBlend.NextBlend = (float)child.Value;
                    break;
                case "AddOffsetTransform":
                    // The offset is read into the transition's own AddOffsetTransform object, not
                    // into a new one.
                    loadAddOffsetTransform(child, motionBlend.AddOffsetTransform);
                    break;
                default: break;
                }
            }
            return motionBlend;
        }

        /// <summary>アニメーションカーブ読み込み</summary>
        private void loadFCurve(XmlTreeBinary.Node node, LaFCurve curve)
        {
            float[]     frame = null;
            float[]     value = null;
            float[]     leftSlope = null;
            float[]     rightSlope = null;
            string[]    Interp = null;
            bool[]      breakKey = null;
            byte[]      breakKey2 = null;
            string[]    tag = null;
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "Frame":
                    frame = (float[])child.Value;
                    break;
                case "Value":
                    value = (float[])child.Value;
                    break;
                case "LeftSlope":
                    leftSlope = (float[])child.Value;
                    break;
                case "RightSlope":
                    rightSlope = (float[])child.Value;
                    break;
                case "Interp":
                    Interp = (string[])child.Value;
                    break;
                case "BreakKey":
                    // The break flags may be stored as bool or byte. Each as-cast gives null for
                    // the other type, so only the matching branch below runs.
                    breakKey = child.Value as bool[];
                    breakKey2 = child.Value as byte[];
                    break;
                case "Tag":
                    tag = (string[])child.Value;
                    break;
                default: break;
                }
            }
            // The count comes only from Frame, which the exporter always writes for a non-empty
            // curve.
            int count = frame.Length;
            LaFCurve.LaFCurveKey[] keys = new LaFCurve.LaFCurveKey[count];
            for(int i = 0; i < count; i++)
	        {
                // Every key object is created first, so each column below only overwrites fields
                // and absent columns leave defaults.
                keys[i] = new LaFCurve.LaFCurveKey();
	        }
            if (frame != null)
            {
                for (int i = 0; i < count; i++)
                {
                    keys[i].Frame = frame[i];
                }
            }
            if (value != null)
            {
                for (int i = 0; i < count; i++)
                {
                    keys[i].Value = value[i];
                }
            }
            if (leftSlope != null)
            {
                for (int i = 0; i < count; i++)
                {
                    keys[i].LeftSlope = leftSlope[i];
                }
            }
            if (rightSlope != null)
            {
                for (int i = 0; i < count; i++)
                {
                    keys[i].RightSlope = rightSlope[i];
                }
            }
            if (Interp != null)
            {
                for (int i = 0; i < count; i++)
                {
                    // Interpolation is stored as the enum's name. A name outside these three
                    // leaves that key's default Interp unchanged.
                    switch (Interp[i])
                    {
                    case "Constant":
                        keys[i].Interp = FCurveInterpolation.Constant;
                        break;
                    case "Linear":
                        keys[i].Interp = FCurveInterpolation.Linear;
                        break;
                    case "Hermite":
                        keys[i].Interp = FCurveInterpolation.Hermite;
                        break;
                    default:
                        break;
                    }
                }
            }
            else
            {
                // The exporter leaves Interp out only when every key is Constant.
                for (int i = 0; i < count; i++)
                {
                    keys[i].Interp = FCurveInterpolation.Constant;
                }
            }
            if (breakKey != null)
            {
                for (int i = 0; i < count; i++)
                {// 古い形式
                    keys[i].BreakKey = breakKey[i];
                }
            }
            if (breakKey2 != null)
            {
                for (int i = 0; i < count; i++)
                {// 新しい形式
                    // In the byte form, any non-zero byte counts as a break, so 0 gives false and
                    // 1 or 255 gives true.
                    keys[i].BreakKey = (breakKey2[i] != 0);
                }
            }
            if (tag != null)
            {
                for (int i = 0; i < count; i++)
                {
                    keys[i].Tag = tag[i];
                }
            }

            // AutoSlope runs only after all keys are in the curve.
            curve.Keys.AddRange(keys);
            curve.AutoSlope();
        }
        /// <summary>回転キー読み込み</summary>
        private void loadQuatKeys(XmlTreeBinary.Node node, List<QuatMotion.QuatKey> keys)
        {
            // Works like loadFCurve: Frame sets the count, and each new key starts as identity at
            // frame 0 until its columns are applied.
            float[] frame = null;
            Quat[] value = null;

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "Frame":
                    frame = (float[])child.Value;
                    break;
                case "Value":
                    value = (Quat[])child.Value;
                    break;
                }
            }
            int count = frame.Length;
            QuatMotion.QuatKey[] newKeys = new QuatMotion.QuatKey[count];
            for (int i = 0; i < count; i++)
            {
                newKeys[i] = new QuatMotion.QuatKey(Quat.Identity, 0);
            }
            if (frame != null)
            {
                for (int i = 0; i < count; i++)
                {
                    newKeys[i].Frame = frame[i];
                }
            }
            if (value != null)
            {
                for (int i = 0; i < count; i++)
                {
                    newKeys[i].Value = value[i];
                }
            }

            // Keys are appended, so a second QuatKeys node for the same target adds to the keys
            // already loaded.
            keys.AddRange(newKeys);
        }
        /// <summary>
        /// Same parsing as loadXYZ, but applied to the value passed in, which is then returned.
        /// Absent attributes keep that value's components.
        /// </summary>
        private Float3 getXYZ(XmlTreeBinary.Node node, Float3 value)
        {
            XmlTreeBinary.Attribute x
                = node.Attributes["X"];
            XmlTreeBinary.Attribute y
                = node.Attributes["Y"];
            XmlTreeBinary.Attribute z
                = node.Attributes["Z"];
            if (x != null)
            {
                value.X = float.Parse(x.Value, CultureInfo.InvariantCulture);
            }
            if (y != null)
            {
                value.Y = float.Parse(y.Value, CultureInfo.InvariantCulture);
            }
            if (z != null)
            {
                value.Z = float.Parse(z.Value, CultureInfo.InvariantCulture);
            }
            return value;
        }
        /// <summary>アクションノード読み込み</summary>
        /// <param name="node">cmt node file info</param>
        private void loadNode(XmlTreeBinary.Node node, List<AnimTransform>  listNode)
        {
            // One AnimTransform is built per Node child and added to listNode in document order.
            // Its transform is taken from the Scaling, Rotation and Translation children when they
            // are present.
            AnimTransform pose = new AnimTransform();
            pose.Name = node.Attributes["Name"].Value;
            XmlTreeBinary.Attribute Extension = node.Attributes["IsExtension"];
            if (Extension != null)
            {
                // Presence alone sets the flag; the attribute's text is never read.
                pose.IsExtension = true;
            }
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {// スケール情報
                case "Scaling":
                    pose.Scaling = (Float3)child.Value;
                    break;
                case "Rotation":
                    pose.Rotation = (Float3)child.Value;
                    break;
                case "Translation":
                    pose.Translation = (Float3)child.Value;
                    break;
                case "FCurve":
                    {
                        AnimNodeFCurve record0 = new AnimNodeFCurve();
                        // アニメーションカーブ
                        loadFCurve(child, record0.FCurve);
                        // タイプ
                        if (child.Attributes["Type"] != null)
                        {
                            record0.TargetName = child.Attributes["Type"].Value;
                        }
                        // 軸
                        if (child.Attributes["Axis"] != null)
                        {
                            record0.TargetAxis
                                = AnimAxis.Parse(child.Attributes["Axis"].Value);
                        }
                        // ポーズに当てはめる
                        int animNo = 0;
                        // The slot index is a base from Type plus an offset from Axis. Rotation
                        // with Y gives 3 + 1 = 4, and Translation with Z gives 6 + 2 = 8. An
                        // unknown Type keeps base 0, and a missing or None axis adds nothing, so
                        // such curves land in the Scaling slots.
                        switch (record0.TargetName)
                        {
                        case "Scaling":
                            animNo = 0;
                            break;
                        case "Rotation":
                            animNo = 3;
                            break;
                        case "Translation":
                            animNo = 6;
                            break;
                        }
                        switch (record0.TargetAxis)
                        {
                        case EAnimAxis.X:
                            break;
                        case EAnimAxis.Y:
                            animNo++;
                            break;
                        case EAnimAxis.Z:
                            animNo += 2;
                            break;
                        }
                        // A later curve with the same Type and Axis replaces the earlier one in
                        // that slot.
                        pose.Animations[animNo] = record0;
                    }
                    break;
                default: break;
                }
            }


            listNode.Add(pose);
        }
        /// <summary>トラックタイマー情報読み込み</summary>
        private void loadTimeInfo(XmlTreeBinary.Node node, LaMotion motion)
        {
            // Reads the motion's start, end and frame rate; the Current child is ignored.
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "Start":
                    motion.Start = (float)child.Value;
                    break;
                case "End":
                    motion.End = (float)child.Value;
                    break;
                case "Rate":
                    motion.FrameRate = (float)child.Value;
                    break;
                }
            }
        }
        /// <summary>アニメーション情報読み込み</summary>
        private void loadAnimInfo(XmlTreeBinary.Node node, LaMotion motion, ActionMixer mixer)
        {
            {
                // The first pass creates animation nodes from FCurve and QuatKeys children. Params
                // are handled in a second pass so that their FindAnimNode lookups see every node
                // from this AnimInfo, whatever its place in the child order.
                foreach (XmlTreeBinary.Node child in node.ChildNodes)
                {
                    switch (child.Name)
                    {
                    case "FCurve":
                        {
                            AnimNodeFCurve record0 = new AnimNodeFCurve();
                            // アニメーションカーブ
                            loadFCurve(child, record0.FCurve);
                            // タイプ
                            record0.TargetName = child.Attributes["Type"].Value;
                            // 軸
                            if (child.Attributes["Axis"] != null)
                            {
                                // Without an Axis attribute, TargetAxis keeps the new node's
                                // default.
                                record0.TargetAxis = AnimAxis.Parse(child.Attributes["Axis"].Value);
                            }
                            // モーションノードにアニメーションをセット
                            motion.AnimationList.Add(record0);
                        }
                        break;
                    case "QuatKeys":
                        {
                            // An existing AnimNodeQuat with this Type is reused, and its keys are
                            // extended; only if none exists is a new one created and listed.
                            AnimNodeQuat record0 = motion.FindAnimNode(child.Attributes["Type"].Value,
                                                                EAnimAxis.None)
                                                                as AnimNodeQuat;
                            if(record0 == null)
                            {
                                record0 = new AnimNodeQuat();
                                // タイプ
                                record0.TargetName = child.Attributes["Type"].Value;
                                motion.AnimationList.Add(record0);
                            }
                            // クォータニオンキー
                            loadQuatKeys(child, record0.QuatKeys);
                        }
                        break;
                    default: break;
                    }
                }
                foreach (XmlTreeBinary.Node child in node.ChildNodes)
                {
                    switch (child.Name)
                    {
                    case "Param":
                        {// パラメータに反映
                            string name = child.Attributes["Name"].Value;
                            // Only parameters already registered on the mixer receive values, so
                            // they must exist before Load. Names with no match are skipped
                            // silently.
                            ValueObj param = mixer.GetParam(name);
                            if (param != null)
                            {
                                // 単体の数値？
                                SingleValueObj objS = param.IsStructSingleObj();
                                // 三次元ベクトル？
                                Vector3Obj objV = param.IsVector3Obj();
                                // クォーダニオン？
                                QuatObj objQ = param.IsQuatObj();
                                if (objS != null)
                                {// 直接数値が入ってる
                                    // A single value is written to the parameter and stored as the
                                    // static value of the matching curve node. If no such node
                                    // exists, one is created without keys.
                                    float value = (float)child.Value;
                                    // 書き込み
                                    objS.SetSingleValue(value);
                                    // レコードされたアニメがあるなら
                                    // アニメーションノードに同じ数値をセット
                                    AnimNodeFCurve recordedMotion
                                        = motion.FindAnimNode(name) as AnimNodeFCurve;
                                    // なければ
                                    if (recordedMotion == null)                                        {
                                        recordedMotion = new AnimNodeFCurve();
                                        // タイプ
                                        recordedMotion.TargetName = name;
                                        motion.AnimationList.Add(recordedMotion);
                                    }
                                    recordedMotion.StaticValue = value;
                                }
                                else if(objV != null)
                                {// ベクトルに数値が入っている
                                    // A vector parameter is split into three per-axis curve nodes.
                                    // For (1,2,3), the X node gets StaticValue 1, Y gets 2 and Z
                                    // gets 3, and a missing node is created for each axis.
                                    Float3 value = (Float3)child.Value;
                                    // 書き込み
                                    objV.Value = value;

                                    // X軸
                                    AnimNodeFCurve recordedMotion
                                        = motion.FindAnimNode(name, EAnimAxis.X) as AnimNodeFCurve;
                                    // なければ
                                    if (recordedMotion == null)
                                    {
                                        recordedMotion = new AnimNodeFCurve();
                                        // タイプ
                                        recordedMotion.TargetName = name;
                                        recordedMotion.TargetAxis = EAnimAxis.X;
                                        motion.AnimationList.Add(recordedMotion);
                                    }
                                    recordedMotion.StaticValue = objV.X;

                                    // Y軸
                                    recordedMotion
                                        = motion.FindAnimNode(name, EAnimAxis.Y) as AnimNodeFCurve;
                                    // なければ
                                    if (recordedMotion == null)
                                    {
                                        recordedMotion = new AnimNodeFCurve();
                                        // タイプ
                                        recordedMotion.TargetName = name;
                                        recordedMotion.TargetAxis = EAnimAxis.Y;
                                        motion.AnimationList.Add(recordedMotion);
                                    }
                                    recordedMotion.StaticValue = objV.Y;

                                    // Z軸
                                    recordedMotion
                                        = motion.FindAnimNode(name, EAnimAxis.Z) as AnimNodeFCurve;
                                    // なければ
                                    if (recordedMotion == null)
                                    {
                                        recordedMotion = new AnimNodeFCurve();
                                        // タイプ
                                        recordedMotion.TargetName = name;
                                        recordedMotion.TargetAxis = EAnimAxis.Z;
                                        motion.AnimationList.Add(recordedMotion);
                                    }
                                    recordedMotion.StaticValue = objV.Z;
                                }
                                else if (objQ != null)
                                {// クォータニオンに数値が入っている
                                    // A quaternion parameter uses a single AnimNodeQuat looked up
                                    // by name alone, with no axis split.
                                    Quat value = (Quat)child.Value;

                                    // 書き込み
                                    objQ.Value = value;

                                    AnimNodeQuat recordedMotion
                                        = motion.FindAnimNode(name) as AnimNodeQuat;
                                    // なければ
                                    if (recordedMotion == null)
                                    {
                                        recordedMotion = new AnimNodeQuat();
                                        // タイプ
                                        recordedMotion.TargetName = name;
                                        motion.AnimationList.Add(recordedMotion);
                                    }
                                    recordedMotion.StaticValue = objQ.Value;
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>アレンジ情報読み込み</summary>
        private void loadArrange(XmlTreeBinary.Node node)
        {
            // Writes into the shared Arrange fields, so a later Arrange node overrides an earlier
            // one.
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "Scaling":
                    ArrangeScaling.Value = (Float3)child.Value;
                    break;
                case "Rotation":
                    ArrangeRotation.Value = (Float3)child.Value;
                    break;
                case "Translation":
                    ArrangeTranslation.Value = (Float3)child.Value;
                    break;
                }
            }
        }
        /// <summary>追加データ情報読み込み</summary>
        private void loadAdditionalData(XmlTreeBinary.Node node, MotionClip actionNode)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                if(child.Name == "Data")
                {
                    // The entry's value is the child's value as a string, which is null when it
                    // holds any other type.
                    actionNode.AdditionalData.Add(child.Attributes["Name"].Value,
                                                    child.Value as string);
                }
            }
        }


        /// <summary>アクションノードクリップ読み込み</summary>
        /// <param name="node">cmt node file info</param>
        /// <param name="mixer">action mixer</param>
        /// <param name="isCharacter">Character Action</param>
        private void loadActionNodeClip(XmlTreeBinary.Node node,
                    ActionMixer mixer, bool isCharacter)
        {
            // The clip is built fresh from its Name attribute. Child nodes are handled in document
            // order, and the finished clip is appended to the mixer's list.
            MotionClip actionNode = new MotionClip();
            actionNode.Name = node.Attributes["Name"].Value;

            // Part nodes collect here and become the motion's ExtData only for character clips.
            // For other clips they are parsed and then dropped.
            List<AnimTransform> newList = new List<AnimTransform>();
            
            // モーションブレンド(トランジション）
            Transition motionBlend = null;

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                case "TimeClip":
                    // タイムクリップ
                    loadTimeClip(child, actionNode);
                    break;
                case "MotionClip":
                    // モーションクリップ
                    loadMotionClip(child, actionNode);
                    break;
                case "MotionBlend":
                    // モーションブレンド
                    if (isCharacter)
                    {
                        // Blend data is read only for character clips. Other clips skip the node
                        // and end up with a null Transition.
                        motionBlend = loadMotionBlend(child);
                    }
                    break;
                case "TimeInfo":
                    // トラックタイマー情報
                    loadTimeInfo(child, actionNode.Motion);
                    break;
                case "AnimInfo":
                    // アニメーション情報
                    loadAnimInfo(child, actionNode.Motion, mixer);
                    break;
                case "AdditionalData":
                    // 追加データ情報
                    loadAdditionalData(child, actionNode);
                    break;
                case "Node":
                    // パーツ情報
                    loadNode(child, newList);
                    break;
                default: break;
                }
            }
            if (isCharacter)
            {
                // Character clips always get a CharacterMotion, even when the list is empty.
                actionNode.Motion.ExtData = new CharacterMotion(newList);
            }

            // The transition is assigned unconditionally, so any earlier Transition on the clip is
            // replaced, by null when no blend was read.
            actionNode.Transition = motionBlend;

            // モーションノードを追加
            mixer.Clips.Add(actionNode);
        }

        private void loadGeneral(XmlTreeBinary.Node node, ActionMixer mixer)
        {
            // リストから
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                // Every clip under a General or Camera node is loaded as non-character, so its
                // MotionBlend and Node children have no effect.
                if(child.Name == "ActionNodeClip")
                {
                    loadActionNodeClip(child, mixer, false);
                }
            }
        }
        private void loadActor(XmlTreeBinary.Node node, ActionMixer mixer)
        {
            // Clips and Arrange are handled in document order; Arrange fills only the shared
            // fields, never any clip.
            foreach (XmlTreeBinary.Node node0 in node.ChildNodes)
            {// 更新
                if (node0.Name == "ActionNodeClip")
                {
                    loadActionNodeClip(node0, mixer, true);
                }
                else if(node0.Name == "Arrange")
                {
                    loadArrange(node0);
                }
            }
        }
        public bool Load(string filename, ActionMixer mixer)
	    {
            // The stream is disposed when the call returns, whatever the result.
            using (FileStream s = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return Load(s, mixer);
            }
        }
        public bool Load(Stream s, ActionMixer mixer)
        {
            // ノードツリー
            XmlTreeBinary xt = new XmlTreeBinary();
            bool isCompressed = false;

            // バイナリでの読み込み
            if (xt.ReadBin(s, CmtBinFileExporter.headerCmt, out isCompressed))
            {
                XmlTreeBinary.Node rootNode = xt.Root;
                // Children are read only when the root name matches the one the exporter writes.
                // Other top-level names are skipped.
                if (rootNode.Name == "celsysdocument")
                {
                    foreach (XmlTreeBinary.Node node in rootNode.ChildNodes)
                    {
                        if (node.Name == "General" || node.Name == "Camera")
                        {// カメラ
                            loadGeneral(node, mixer);
                        }
                        else if (node.Name == "Actor")
                        {// アクター
                            loadActor(node, mixer);
                        }
                    }
                }
                // クリップのオフセットを更新
                mixer.UpdateClipOffset();

                // True is returned whenever ReadBin succeeds, even if the root name did not match
                // and no clip was added.
                return true;
            }
            return false;
        }
       
    }
}
