/*
 * Reads an XML motion document into an ActionMixer, and separately cuts a single object out of a
 * parsed XmlTreeBinary scene tree. For reading, Load gets the text from a Unity TextAsset or from
 * the file system and hands it to ReadXml. ReadXml walks Camera and Actor elements down through
 * loadActionNodeClip into per-section loaders, which fill a new MotionClip and append it to
 * mixer.Clips. Several loaders look up a curve or quaternion track by target name and axis before
 * creating one, so later elements can add to tracks made by earlier ones. Parameter values are
 * also written into the mixer's own parameter objects, and Arrange transforms are stored in fields
 * of the CMTFile instance. CSCUExtructObj is independent: it picks top-level nodes by name or
 * alias and builds a reduced tree with a matching texture list.
 */
using UnityEngine;

using System.Collections.Generic;
using System;
using System.Xml;
using System.IO;
using System.Globalization;

namespace SydeZa
{
    /// <summary>
    /// Parses one motion document per call into a caller-supplied ActionMixer. The only state it
    /// keeps between calls is the three Arrange fields, which Actor Arrange elements overwrite axis
    /// by axis and which are never reset, so reusing an instance carries earlier placements
    /// forward.
    /// </summary>
    public class CMTFile
    {

        /// <summary>
        /// Starts at Float3.One so an Arrange Scaling element that gives only some axes leaves the
        /// rest at unit scale; e.g. Scaling with only Y="2" yields (1, 2, 1).
        /// </summary>
        public Vector3Obj ArrangeScaling = new Vector3Obj(Float3.One);
        /// <summary>
        /// Rotation and translation start at zero and are filled by loadArrange through loadXYZ,
        /// which writes only the axes present as attributes.
        /// </summary>
        public Vector3Obj ArrangeRotation = new Vector3Obj(Float3.Zero);
        public Vector3Obj ArrangeTranslation = new Vector3Obj(Float3.Zero);

        public CMTFile()
        {
        }

        /// <summary>
        /// Reads the Start and End children of a TimeClip element into the clip's TimeRange and
        /// ignores other children; a missing child leaves that bound at whatever MotionClip
        /// initialized it to. Numbers are parsed with the invariant culture, so '.' is the decimal
        /// separator whatever the system locale.
        /// </summary>
        void loadTimeClip(XmlNode node, MotionClip actionNode)
        {

            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Start":
                        actionNode.TimeRange.Start = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;

                    case "End":
                        actionNode.TimeRange.End = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }


        /// <summary>
        /// Same Start/End pattern as loadTimeClip, but it fills MotionRange; the two ranges come
        /// from separate elements and are set independently.
        /// </summary>
        void loadMotionClip(XmlNode node, MotionClip actionNode)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Start":
                        actionNode.MotionRange.Start = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;

                    case "End":
                        actionNode.MotionRange.End = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes each X, Y and Z attribute that is present straight into the target object and
        /// leaves absent axes untouched; e.g. an element with only X="0.5" changes X and keeps Y
        /// and Z. A present but non-numeric attribute makes float.Parse throw.
        /// </summary>
        void loadXYZ(XmlNode node, Vector3Obj obj)
        {
            XmlAttribute xmlX = node.Attributes["X"];
            XmlAttribute xmlY = node.Attributes["Y"];
            XmlAttribute xmlZ = node.Attributes["Z"];

            if (xmlX != null) obj.X = float.Parse(xmlX.Value, CultureInfo.InvariantCulture);
            if (xmlY != null) obj.Y = float.Parse(xmlY.Value, CultureInfo.InvariantCulture);
            if (xmlZ != null) obj.Z = float.Parse(xmlZ.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Routes the Scaling, Rotation and Translation children into the matching members of the
        /// transform through loadXYZ, so any axis the file does not give keeps the transform's
        /// existing value.
        /// </summary>
        void loadAddOffsetTransform(XmlNode node, LaTransformObj form)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Scaling":
                        loadXYZ(cnode, form.Scaling);
                        break;
                    case "Rotation":
                        loadXYZ(cnode, form.Rotation);
                        break;
                    case "Translation":
                        loadXYZ(cnode, form.Translation);
                        break;
                }
            }
        }


        /// <summary>
        /// Builds a CharacterTransition from a MotionBlend element and returns it as a Transition.
        /// Children not listed are skipped, and a field whose child is absent stays at the value
        /// the constructor gave it.
        /// </summary>
        Transition loadMotionBlend(XmlNode node)
        {
            CharacterTransition trans = new CharacterTransition();
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "RefMotionID":
                        // The text is parsed as a plain integer and cast to the enum; the cast
                        // does not check the number against the enum's defined members.
                        trans.RefMotionID = (AnimTransformID)int.Parse(cnode.InnerText);
                        break;
                    case "ShiftBlend":
                        trans.ShiftBlend = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "NextBlend":
                        trans.NextBlend = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "AddOffsetTransform":
                        loadAddOffsetTransform(cnode, trans.AddOffsetTransform);
                        break;
                }
            }
            return trans;
        }


        /// <summary>
        /// Appends one key per Fcurve-Key child to the given curve, in document order. The element
        /// text is the key's frame and every other property comes from optional attributes, so a
        /// bare key gets Interp Default plus LaFCurveKey's initial slopes and value.
        /// </summary>
        void loadFCurve(XmlNode node, LaFCurve curve)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {

                // Any other child is skipped, including whitespace and comment nodes.
                if (cnode.Name != "Fcurve-Key")
                    continue;

                LaFCurve.LaFCurveKey key = new LaFCurve.LaFCurveKey();
                key.Frame = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                key.Interp = FCurveInterpolation.Default;

                XmlAttribute xmlBreah = cnode.Attributes["Break-Slope"];
                XmlAttribute xmlIntp = cnode.Attributes["Interpolation"];
                XmlAttribute xmlLeft = cnode.Attributes["Left-Slope"];
                XmlAttribute xmlRight = cnode.Attributes["Right-Slope"];
                XmlAttribute xmlValue = cnode.Attributes["Value"];
                XmlAttribute xmlTag = cnode.Attributes["Tag"];
                XmlAttribute xmlCat = cnode.Attributes["Category"];
                XmlAttribute xmlEye = cnode.Attributes["Eye"];
                XmlAttribute xmlMouth = cnode.Attributes["Mouth"];

                // bool.Parse accepts only "true" or "false" in any letter case; other text throws
                // FormatException.
                if (xmlBreah != null)
                    key.BreakKey = bool.Parse(xmlBreah.Value);

                if (xmlIntp != null)
                {
                    // Only these three spellings are recognized, and the match is case-sensitive;
                    // any other value keeps FCurveInterpolation.Default.
                    switch (xmlIntp.Value)
                    {
                        case "CONSTANT":
                            key.Interp = FCurveInterpolation.Constant;
                            break;
                        case "LINEAR":
                            key.Interp = FCurveInterpolation.Linear;
                            break;
                        case "HERMITE":
                            key.Interp = FCurveInterpolation.Hermite;
                            break;
                    }
                }

                if (xmlLeft != null)
                    key.LeftSlope = float.Parse(xmlLeft.Value, CultureInfo.InvariantCulture);

                if (xmlRight != null)
                    key.RightSlope = float.Parse(xmlRight.Value, CultureInfo.InvariantCulture);

                if (xmlValue != null)
                    key.Value = float.Parse(xmlValue.Value, CultureInfo.InvariantCulture);

                if (xmlTag != null)
                    key.Tag = xmlTag.Value;

                // Category, Eye and Mouth are appended to the tag in this fixed order, each after
                // a '>' separator; e.g. Tag="a", Category="b", Mouth="c" produces "a>b>c".
                if (xmlCat != null)
                    key.Tag += ">" + xmlCat.Value;

                if (xmlEye != null)
                    key.Tag += ">" + xmlEye.Value;

                if (xmlMouth != null)
                    key.Tag += ">" + xmlMouth.Value;

                curve.AddKeyFrame(key, false);

            }
        }

        /// <summary>
        /// Appends a key for every Quat-Key child in document order, without sorting or merging.
        /// All four of X, Y, Z and W are required, because reading Value from a missing attribute
        /// throws NullReferenceException. The element text is passed as the key's second
        /// constructor argument.
        /// </summary>
        void loadQuatKeys(XmlNode node, List<QuatMotion.QuatKey> keys)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                if (cnode.Name == "Quat-Key")
                {
                    // The Quat.Identity start does not affect the result, since all four
                    // components are overwritten below.
                    Quat value = Quat.Identity;
                    value.X = float.Parse(cnode.Attributes["X"].Value, CultureInfo.InvariantCulture);
                    value.Y = float.Parse(cnode.Attributes["Y"].Value, CultureInfo.InvariantCulture);
                    value.Z = float.Parse(cnode.Attributes["Z"].Value, CultureInfo.InvariantCulture);
                    value.W = float.Parse(cnode.Attributes["W"].Value, CultureInfo.InvariantCulture);
                    QuatMotion.QuatKey key = new QuatMotion.QuatKey(value, float.Parse(cnode.InnerText, CultureInfo.InvariantCulture));
                    keys.Add(key);
                }
            }
        }

        /// <summary>
        /// Returns the given value with X, Y and Z replaced by whichever attributes exist. Unlike
        /// loadXYZ it hands back the result for the caller to assign; e.g. getXYZ(node, Float3.One)
        /// on a node with only Z="3" returns (1, 1, 3).
        /// </summary>
        Float3 getXYZ(XmlNode node, Float3 value)
        {
            XmlAttribute xmlX = node.Attributes["X"];
            XmlAttribute xmlY = node.Attributes["Y"];
            XmlAttribute xmlZ = node.Attributes["Z"];

            if (xmlX != null) value.X = float.Parse(xmlX.Value, CultureInfo.InvariantCulture);
            if (xmlY != null) value.Y = float.Parse(xmlY.Value, CultureInfo.InvariantCulture);
            if (xmlZ != null) value.Z = float.Parse(xmlZ.Value, CultureInfo.InvariantCulture);

            return value;
        }
        /// <summary>
        /// Four-component counterpart of getXYZ; callers pass the current quaternion so that absent
        /// attributes keep its components.
        /// </summary>
        Quat getQuat(XmlNode node, Quat value)
        {
            XmlAttribute xmlX = node.Attributes["X"];
            XmlAttribute xmlY = node.Attributes["Y"];
            XmlAttribute xmlZ = node.Attributes["Z"];
            XmlAttribute xmlW = node.Attributes["W"];

            if (xmlX != null) value.X = float.Parse(xmlX.Value, CultureInfo.InvariantCulture);
            if (xmlY != null) value.Y = float.Parse(xmlY.Value, CultureInfo.InvariantCulture);
            if (xmlZ != null) value.Z = float.Parse(xmlZ.Value, CultureInfo.InvariantCulture);
            if (xmlW != null) value.W = float.Parse(xmlW.Value, CultureInfo.InvariantCulture);

            return value;
        }

        /// <summary>
        /// Builds one AnimTransform from a Node element and appends it to listNode; the Name
        /// attribute is required. Static Scaling, Rotation and Translation children fill missing
        /// axes from defaults (one for scale, zero otherwise). Each Fcurve child is placed into a
        /// fixed slot of Animations chosen from its Type and Axis.
        /// </summary>
        void loadNode(XmlNode node, List<AnimTransform> listNode)
        {

            AnimTransform animNode = new AnimTransform();

            animNode.Name = node.Attributes["Name"].Value;

            // Only the presence of IsExtension is tested, so IsExtension="false" still sets the
            // flag.
            XmlAttribute xmlNodeIsExt = node.Attributes["IsExtension"];
            if (xmlNodeIsExt != null)
                animNode.IsExtension = true;


            foreach (XmlNode expChildNode in node.ChildNodes)
            {

                switch (expChildNode.Name)
                {
                    case "Scaling":
                        animNode.Scaling = getXYZ(expChildNode, Float3.One);
                        break;
                    case "Rotation":
                        animNode.Rotation = getXYZ(expChildNode, Float3.Zero);
                        break;
                    case "Translation":
                        animNode.Translation = getXYZ(expChildNode, Float3.Zero);
                        break;

                    case "Fcurve":
                        AnimNodeFCurve fcurve = new AnimNodeFCurve();
                        loadFCurve(expChildNode, fcurve.FCurve);
                        fcurve.TargetName = expChildNode.Attributes["Type"].Value;
                        if (expChildNode.Attributes["Axis"] != null)
                            fcurve.TargetAxis = AnimAxis.Parse(expChildNode.Attributes["Axis"].Value);

                        // Slots follow a 3×3 layout: base 0 for Scaling, 3 for Rotation and 6 for
                        // Translation, plus 0, 1 or 2 for X, Y or Z; e.g. Type="Rotation" with
                        // Axis="Y" gives 3 + 1 = 4. A Type outside the three keeps base 0, and an
                        // axis other than X, Y or Z adds nothing.
                        int index = 0;
                        switch (fcurve.TargetName)
                        {
                            case "Scaling":
                                index = 0;
                                break;

                            case "Rotation":
                                index = 3;
                                break;

                            case "Translation":
                                index = 6;
                                break;
                        }

                        switch (fcurve.TargetAxis)
                        {
                            case EAnimAxis.X:
                                index += 0;
                                break;
                            case EAnimAxis.Y:
                                index += 1;
                                break;
                            case EAnimAxis.Z:
                                index += 2;
                                break;
                        }
                        // Assigning by index means a later Fcurve with the same Type and Axis
                        // replaces an earlier one in that slot.
                        animNode.Animations[index] = (fcurve);
                        break;
                }
            }

            listNode.Add(animNode);
        }

        /// <summary>
        /// Merges a CameraInfo element into the motion. Fcurve children add their keys to the
        /// existing curve with the same Type and Axis, creating that curve only when it is absent.
        /// Every other child name is looked up as a mixer parameter and becomes constant single or
        /// per-axis curves holding the attribute values; names the mixer does not know are skipped.
        /// </summary>
        void loadCameraInfo(XmlNode node, ActionMixer mixer, LaMotion motion)
        {

            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Fcurve":
                        {
                            // Without an Axis attribute, the curve is matched and created with
                            // EAnimAxis.None.
                            EAnimAxis axis = EAnimAxis.None;

                            if (cnode.Attributes["Axis"] != null)
                                axis = AnimAxis.Parse(cnode.Attributes["Axis"].Value);

                            AnimNodeFCurve fcurve = motion.FindAnimNode(cnode.Attributes["Type"].Value, axis) as AnimNodeFCurve;
                            if (fcurve == null)
                            {
                                fcurve = new AnimNodeFCurve();
                                fcurve.TargetName = cnode.Attributes["Type"].Value;
                                fcurve.TargetAxis = axis;
                                motion.AnimationList.Add(fcurve);
                            }
                            loadFCurve(cnode, fcurve.FCurve);
                        }
                        break;

                    default:
                        {
                            ValueObj obj = mixer.GetParam(cnode.Name);
                            if (obj != null)
                            {

                                // Here the mixer parameter itself is not changed; only the
                                // motion's curves receive the value. The single-value and Vector3
                                // checks are separate ifs, not an else-if chain as in
                                // loadAnimInfo.
                                SingleValueObj objSingle = obj.IsStructSingleObj();
                                if (objSingle != null)
                                {
                                    AnimNodeFCurve fcurve = motion.FindAnimNode(obj.Name, EAnimAxis.None) as AnimNodeFCurve;
                                    if (fcurve == null)
                                    {
                                        fcurve = new AnimNodeFCurve();
                                        fcurve.TargetName = obj.Name;
                                        motion.AnimationList.Add(fcurve);
                                    }
                                    fcurve.StaticValue = float.Parse(cnode.Attributes["Value"].Value, CultureInfo.InvariantCulture);
                                }
                                Vector3Obj objVector3 = obj.IsVector3Obj();
                                if (objVector3 != null)
                                {
                                    // One curve per axis, keyed by parameter name plus X, Y or Z;
                                    // the element must carry all three attributes, or reading
                                    // Value throws.
                                    string[] axisname = { "X", "Y", "Z" };
                                    for (int i = 0; i < 3; i++)
                                    {
                                        AnimNodeFCurve fcurve = motion.FindAnimNode(obj.Name, AnimAxis.Parse(axisname[i])) as AnimNodeFCurve;
                                        if (fcurve == null)
                                        {
                                            fcurve = new AnimNodeFCurve();
                                            fcurve.TargetName = obj.Name;
                                            fcurve.TargetAxis = AnimAxis.Parse(axisname[i]);
                                            motion.AnimationList.Add(fcurve);
                                        }
                                        fcurve.StaticValue = float.Parse(cnode.Attributes[axisname[i]].Value, CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Reads Start, End and Rate into the motion; children that are absent leave those values
        /// as LaMotion initialized them.
        /// </summary>
        void loadTimeInfo(XmlNode node, LaMotion motion)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Start":
                        motion.Start = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "End":
                        motion.End = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "Rate":
                        motion.FrameRate = float.Parse(cnode.InnerText, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        void loadAnimInfo(XmlNode node, LaMotion motion, ActionMixer mixer)
        {
            // The first pass creates tracks. Each Fcurve child always becomes a new curve with no
            // merging, while QuatKeys children add keys to the quaternion track of that Type,
            // creating it if needed.
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Fcurve":
                        AnimNodeFCurve fcurve = new AnimNodeFCurve();
                        loadFCurve(cnode, fcurve.FCurve);
                        fcurve.TargetName = cnode.Attributes["Type"].Value;
                        if (cnode.Attributes["Axis"] != null)
                            fcurve.TargetAxis = AnimAxis.Parse(cnode.Attributes["Axis"].Value);
                        motion.AnimationList.Add(fcurve);
                        break;
                    case "QuatKeys":
                        AnimNodeQuat rotationQuat = motion.FindAnimNode(cnode.Attributes["Type"].Value, EAnimAxis.None) as AnimNodeQuat;
                        if (rotationQuat == null)
                        {
                            rotationQuat = new AnimNodeQuat();
                            rotationQuat.TargetName = cnode.Attributes["Type"].Value;
                            motion.AnimationList.Add(rotationQuat);
                        }
                        loadQuatKeys(cnode, rotationQuat.QuatKeys);
                        break;
                }
            }

            // Params are handled only after all tracks exist. A Param can then find a curve
            // created by an Fcurve that appears later in the file, instead of creating its own
            // track alongside it.
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    // A Param whose Name the mixer does not know is skipped. Otherwise its value
                    // goes both into the mixer's parameter and into the motion as a static value.
                    case "Param":
                        String name = cnode.Attributes["Name"].Value;
                        ValueObj obj = mixer.GetParam(name);
                        if (obj == null)
                            break;
                        SingleValueObj objSingle = obj.IsStructSingleObj();
                        Vector3Obj objVector3 = obj.IsVector3Obj();
                        QuatObj objQuat = obj.IsQuatObj();

                        // The first matching kind wins, checked in this order: single value, then
                        // Vector3, then quaternion.
                        if (objSingle != null)
                        {
                            float val = float.Parse(cnode.Attributes["Value"].Value, CultureInfo.InvariantCulture);
                            objSingle.SetSingleValue(val);
                            AnimNodeFCurve fcurve = motion.FindAnimNode(name) as AnimNodeFCurve;
                            if (fcurve == null)
                            {
                                fcurve = new AnimNodeFCurve();
                                fcurve.TargetName = name;
                                motion.AnimationList.Add(fcurve);
                            }
                            fcurve.StaticValue = val;
                        }
                        else if (objVector3 != null)
                        {

                            // Starting from objVector3.Value means missing X, Y or Z attributes
                            // keep the parameter's current components. The per-axis static values
                            // below are then taken from the updated parameter.
                            objVector3.Value = getXYZ(cnode, objVector3.Value);
                            {
                                AnimNodeFCurve fcurve = motion.FindAnimNode(name, EAnimAxis.X) as AnimNodeFCurve;
                                if (fcurve == null)
                                {
                                    fcurve = new AnimNodeFCurve();
                                    fcurve.TargetName = name;
                                    fcurve.TargetAxis = EAnimAxis.X;
                                    motion.AnimationList.Add(fcurve);
                                }
                                fcurve.StaticValue = objVector3.X;
                            }
                            {
                                AnimNodeFCurve fcurve = motion.FindAnimNode(name, EAnimAxis.Y) as AnimNodeFCurve;
                                if (fcurve == null)
                                {
                                    fcurve = new AnimNodeFCurve();
                                    fcurve.TargetName = name;
                                    fcurve.TargetAxis = EAnimAxis.Y;
                                    motion.AnimationList.Add(fcurve);
                                }
                                fcurve.StaticValue = objVector3.Y;
                            }
                            {
                                AnimNodeFCurve fcurve = motion.FindAnimNode(name, EAnimAxis.Z) as AnimNodeFCurve;
                                if (fcurve == null)
                                {
                                    fcurve = new AnimNodeFCurve();
                                    fcurve.TargetName = name;
                                    fcurve.TargetAxis = EAnimAxis.Z;
                                    motion.AnimationList.Add(fcurve);
                                }
                                fcurve.StaticValue = objVector3.Z;
                            }
                        }
                        else if (objQuat != null)
                        {
                            // The same idea for quaternions: absent components keep the
                            // parameter's current values before the whole quaternion becomes the
                            // track's static value.
                            objQuat.Value = getQuat(cnode, objQuat.Value);
                            AnimNodeQuat rotationQuat = motion.FindAnimNode(name) as AnimNodeQuat;
                            if (rotationQuat == null)
                            {
                                rotationQuat = new AnimNodeQuat();
                                rotationQuat.TargetName = name;
                                motion.AnimationList.Add(rotationQuat);
                            }
                            rotationQuat.StaticValue = objQuat.Value;
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Handles a BodyRotationDif element. QuatKeys children merge into the quaternion track of
        /// the given Type. Any other child that names a quaternion parameter of the mixer updates
        /// only that parameter and adds nothing to the motion.
        /// </summary>
        void loadBodyRotationDif(XmlNode node, LaMotion motion, ActionMixer mixer)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "QuatKeys":
                        AnimNodeQuat rotationQuat = motion.FindAnimNode(cnode.Attributes["Type"].Value, EAnimAxis.None) as AnimNodeQuat;
                        if (rotationQuat == null)
                        {
                            rotationQuat = new AnimNodeQuat();
                            rotationQuat.TargetName = cnode.Attributes["Type"].Value;
                            motion.AnimationList.Add(rotationQuat);
                        }
                        loadQuatKeys(cnode, rotationQuat.QuatKeys);
                        break;

                    // Unknown names, and parameters that are not quaternions, are ignored.
                    default:
                        ValueObj obj = mixer.GetParam(cnode.Name);
                        if (obj != null)
                        {
                            QuatObj objQuat = obj.IsQuatObj();
                            if (objQuat != null)
                            {
                                objQuat.Value = getQuat(cnode, objQuat.Value);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Copies an Arrange element's transform into this instance's shared fields rather than
        /// into a clip. When there are several Arrange elements, each later one overwrites the axes
        /// it specifies.
        /// </summary>
        void loadArrange(XmlNode node)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "Scaling":
                        loadXYZ(cnode, ArrangeScaling);
                        break;
                    case "Rotation":
                        loadXYZ(cnode, ArrangeRotation);
                        break;
                    case "Translation":
                        loadXYZ(cnode, ArrangeTranslation);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds one MotionClip from an ActionNodeClip element and appends it to mixer.Clips, so
        /// clips end up in document order; the Name attribute is required. Children are processed
        /// in file order and all feed the same actionNode.Motion, so CameraInfo and BodyRotationDif
        /// can extend tracks created by an earlier AnimInfo.
        /// </summary>
        void loadActionNodeClip(XmlNode node, ActionMixer mixer, bool isCharacter)
        {

            MotionClip actionNode = new MotionClip();
            actionNode.Name = node.Attributes["Name"].Value;

            List<AnimTransform> list = new List<AnimTransform>();

            // Stays null for camera clips; for an actor clip, the last MotionBlend child wins.
            Transition trans = null;

            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "TimeClip":
                        loadTimeClip(cnode, actionNode);
                        break;
                    case "MotionClip":
                        loadMotionClip(cnode, actionNode);
                        break;
                    case "MotionBlend":
                        if (isCharacter)
                            trans = loadMotionBlend(cnode);
                        break;
                    case "TimeInfo":
                        loadTimeInfo(cnode, actionNode.Motion);
                        break;
                    case "AnimInfo":
                        loadAnimInfo(cnode, actionNode.Motion, mixer);
                        break;
                    case "BodyRotationDif":
                        loadBodyRotationDif(cnode, actionNode.Motion, mixer);
                        break;
                    case "CameraInfo":
                        loadCameraInfo(cnode, mixer, actionNode.Motion);
                        break;
                    case "Node":
                        loadNode(cnode, list);
                        break;
                }
            }

            // Node transforms are attached only to actor clips, wrapped in a CharacterMotion built
            // from the list.
            if (isCharacter)
            {
                actionNode.Motion.ExtData = new CharacterMotion(list);
            }
            actionNode.Transition = trans;

            mixer.Clips.Add(actionNode);
        }

        /// <summary>
        /// Camera elements contribute only ActionNodeClip children, loaded with isCharacter false
        /// so MotionBlend is not read.
        /// </summary>
        void loadCamera(XmlNode node, ActionMixer mixer)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "ActionNodeClip":
                        loadActionNodeClip(cnode, mixer, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Actor elements load their clips as character clips and may also set the shared Arrange
        /// transform; neither depends on the other, so their order in the file does not matter.
        /// </summary>
        void loadActor(XmlNode node, ActionMixer mixer)
        {

            foreach (XmlNode cnode in node.ChildNodes)
            {
                switch (cnode.Name)
                {
                    case "ActionNodeClip":
                        loadActionNodeClip(cnode, mixer, true);
                        break;

                    case "Arrange":
                        loadArrange(cnode);
                        break;
                }
            }
        }

        /// <summary>
        /// Tries a Unity resource first. Resources.Load looks the name up under a Resources folder,
        /// with the path given without its extension, and the as-cast yields null if nothing is
        /// found or the asset is not a TextAsset. Otherwise the name is read as a file path, and
        /// File.ReadAllText throws if the file cannot be read.
        /// </summary>
        public bool Load(string filename, ActionMixer mixer)
        {
            TextAsset asset = Resources.Load(filename) as TextAsset;
            if (asset != null)
            {
                return ReadXml(asset.text, mixer);
            }

            string text = File.ReadAllText(filename);
            if (text != null)
            {
                return ReadXml(text, mixer);
            }

            return false;
        }

        /// <summary>
        /// Parses the text and appends clips to the mixer without clearing the ones already there.
        /// LoadXml throws XmlException on malformed text; otherwise the method returns true, even
        /// when no matching root or children were found.
        /// </summary>
        public bool ReadXml(string text, ActionMixer mixer)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            // Enumerating the document visits its top-level nodes, such as the XML declaration and
            // the root element; only an element with the expected root name is processed.
            foreach (XmlNode nodeRoot in doc)
            {
                if (nodeRoot.Name == "celsysdocument")
                {
                    foreach (XmlNode nodeFile in nodeRoot.ChildNodes)
                    {
                        if (nodeFile.Name == "Camera")
                        {
                            loadCamera(nodeFile, mixer);
                        }
                        else if (nodeFile.Name == "Actor")
                        {
                            loadActor(nodeFile, mixer);
                        }
                    }
                }
            }

            // Runs once, after every clip from this document has been added, so it sees the
            // complete clip list.
            mixer.UpdateClipOffset();
            return true;
        }


    }

    /// <summary>
    /// Helper that works on XmlTreeBinary trees: it sorts the top-level children of a document root
    /// by kind and can extract one aliased object into a new, smaller document.
    /// </summary>
    class CSCUExtructObj
    {
        public CSCUExtructObj()
        {
        }

        /// <summary>
        /// Sorts the children of orig.Root by element name into the caller's lists, appending
        /// without clearing them. For Scene, only the last one is kept in the ref argument. Names
        /// not listed are ignored, and the result is always true.
        /// </summary>
        public bool GetElements(XmlTreeBinary orig, ref XmlTreeBinary.Node scene, ref List<XmlTreeBinary.Node> cameras, ref List<XmlTreeBinary.Node> characters, ref List<XmlTreeBinary.Node> smallobject, ref List<XmlTreeBinary.Node> bg)
        {
            foreach (XmlTreeBinary.Node root in orig.Root.ChildNodes)
            {
                switch (root.Name)
                {
                    case "Scene":
                        scene = root;
                        break;

                    case "Camera":
                        cameras.Add(root);
                        break;

                    case "Character":
                        characters.Add(root);
                        break;

                    case "SmallObject":
                        smallobject.Add(root);
                        break;

                    case "BG":
                        bg.Add(root);
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a new tree under a root with the same name ReadXml expects. Its children come in
        /// this order: version information, scene, the camera when extendCamera is set, then the
        /// object whose alias matches, followed by a trimmed texture list. For each kind the last
        /// matching top-level element wins; if no alias matches, neither the object nor a texture
        /// list is added.
        /// </summary>
        public XmlTreeBinary ExtructObject(XmlTreeBinary orig, String alias, bool extendCamera)
        {
            XmlTreeBinary.Node versionNode = null;
            XmlTreeBinary.Node cameraNode = null;
            XmlTreeBinary.Node sceneNode = null;
            XmlTreeBinary.Node objNode = null;
            XmlTreeBinary.Node texListNode = null;

            foreach (XmlTreeBinary.Node root in orig.Root.ChildNodes)
            {
                if (root.Name == "Version-Information")
                {
                    versionNode = root;
                }
                if (root.Name == "Scene")
                {
                    sceneNode = root;
                }
                // The camera copied for extendCamera is the last Camera element, whatever its
                // alias.
                if (root.Name == "Camera")
                {
                    cameraNode = root;
                }
                if (root.Name == "Camera" || root.Name == "Character" || root.Name == "SmallObject" || root.Name == "BG")
                {
                    XmlTreeBinary.Attribute attr = root.Attributes["alias"];
                    if (attr.Value == alias)
                    {
                        objNode = root;
                    }

                }
                if (root.Name == "TextureList")
                {
                    texListNode = root;
                }
            }

            XmlTreeBinary extNode = new XmlTreeBinary();
            XmlTreeBinary.Node newRootNode = new XmlTreeBinary.Node("celsysdocument");
            extNode.Root = newRootNode;

            if (versionNode != null)
                newRootNode.ChildNodes.Add(versionNode.Clone());

            if (sceneNode != null)
                newRootNode.ChildNodes.Add(sceneNode.Clone());

            if (extendCamera && cameraNode != null)
                newRootNode.ChildNodes.Add(cameraNode.Clone());

            if (objNode != null)
            {
                newRootNode.ChildNodes.Add(objNode.Clone());
                newRootNode.ChildNodes.Add(MakeTextureList(objNode, texListNode));
            }


            return extNode;
        }

        /// <summary>
        /// Walks the subtree depth first and collects texture names into the set, which removes
        /// duplicates. A Texture element contributes its name attribute, and a FaceTexMap
        /// contributes the non-empty value attribute of each KeyValue child.
        /// </summary>
        void CollectTextureName(XmlTreeBinary.Node node, HashSet<string> hashSet)
        {
            if (node.Name == "Texture")
            {
                hashSet.Add(node.Attributes["name"].Value);
            }
            else if (node.Name == "FaceTexMap")
            {
                foreach (XmlTreeBinary.Node nodeKV in node.ChildNodes)
                {
                    if (nodeKV.Name == "KeyValue")
                    {
                        XmlTreeBinary.Attribute attrValue = nodeKV.Attributes["value"];
                        if (attrValue != null && !String.IsNullOrEmpty(attrValue.Value))
                        {
                            hashSet.Add(attrValue.Value);
                        }
                    }
                }
            }

            // Recursion continues below every node, including Texture and FaceTexMap, so textures
            // nested under them are found too.
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                CollectTextureName(child, hashSet);
            }
        }

        /// <summary>
        /// Returns a new TextureList holding a copy of the first entry in nodeTexList whose name
        /// matches each collected name; names with no entry are dropped. E.g. names {a, b} against
        /// a list of b, c, a yield copies of the a and b entries. Entries follow the HashSet's
        /// enumeration order, which is not guaranteed to match document order.
        /// </summary>
        XmlTreeBinary.Node MakeTextureList(XmlTreeBinary.Node nodeSrc, XmlTreeBinary.Node nodeTexList)
        {
            HashSet<string> hashSet = new HashSet<string>();
            CollectTextureName(nodeSrc, hashSet);

            XmlTreeBinary.Node targetList = new XmlTreeBinary.Node("TextureList");
            foreach (string texName in hashSet)
            {
                foreach (XmlTreeBinary.Node childTexNode in nodeTexList.ChildNodes)
                {
                    XmlTreeBinary.Attribute nameAttr = childTexNode.Attributes["name"];
                    if (nameAttr != null && nameAttr.Value == texName)
                    {
                        targetList.ChildNodes.Add(childTexNode.Clone());
                        break;
                    }
                }
            }

            return targetList;
        }
    }
}
