using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SydeZa;
using UnityEngine;
using Xunit;

public class CscuFormatTests
{
	static XmlTreeBinary ReadBack(XmlTreeBinary tree, string header)
	{
		XmlTreeBinary back = new XmlTreeBinary();
		bool flag;
		Assert.True(back.ReadBin(new MemoryStream(CscuBuilder.Bytes(tree, header)), header, out flag));
		return back;
	}

	[Fact]
	public void EachValueTypeRoundTrips()
	{
		object[] values =
		{
			(byte)1, (ushort)2, 3, 4u, 5.5f, "名前", new byte[] { 1, 2, 255 }, new[] { -1, 7 }, new[] { 0.25f, -8f },
			new[] { "開", null, "" }, new[] { true, false }, new[] { new Float2(1, 2) }, new Float3(1, 2, 3),
			new[] { new Float3(4, 5, 6) }, new Quat(0.5f, 0.5f, 0.5f, 0.5f), new[] { Quat.Identity },
			new Matrix44(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16), new[] { Matrix44.Identity },
			new Vector3(1, 2, 3), new[] { new Vector3(-1, 0, 1) }, null,
		};
		XmlTreeBinary tree = new XmlTreeBinary();
		tree.Root = new XmlTreeBinary.Node("celsysdocument");
		foreach (object v in values)
			tree.Root.AddChild("Value", v);

		XmlTreeBinary back = ReadBack(tree, "cscu0100");
		Assert.Equal(values.Length, back.Root.ChildNodes.Count);
		for (int i = 0; i < values.Length; i++)
		{
			object v = back.Root.ChildNodes[i].Value;
			if (values[i] == null)
				Assert.Null(v);
			else
				Assert.Equal(values[i].GetType(), v.GetType());
			Assert.Equal(values[i], v);
		}
	}

	[Fact]
	public void NamesAttributesAndOrderRoundTrip()
	{
		XmlTreeBinary tree = new XmlTreeBinary();
		tree.Root = new XmlTreeBinary.Node("celsysdocument");
		tree.Root.Attributes.Add(new XmlTreeBinary.Attribute("version", "1.0.0"));
		XmlTreeBinary.Node c = tree.Root.AddChild("キャラ");
		c.AddAttribute("alias", "表情");
		c.AddChild("B");
		c.AddChild("A");

		XmlTreeBinary.Node root = ReadBack(tree, "cmt 0100").Root;
		Assert.Equal("celsysdocument", root.Name);
		Assert.Equal("1.0.0", root.Attributes["version"].Value);
		XmlTreeBinary.Node back = root.ChildNodes.Single();
		Assert.Equal("キャラ", back.Name);
		Assert.Equal("表情", back.Attributes["alias"].Value);
		Assert.Equal(new[] { "B", "A" }, back.ChildNodes.Select(n => n.Name));
	}

	[Fact]
	public void AbsentAttributeIsNull()
	{
		XmlTreeBinary.Node node = new XmlTreeBinary.Node("Bone");
		node.AddAttribute("name", "hips");
		Assert.Null(node.Attributes["UUID"]);
		Assert.Null(ReadBack(new XmlTreeBinary { Root = node }, "cscu0100").Root.Attributes["UUID"]);
	}

	[Fact]
	public void WrongHeaderGivesFalse()
	{
		XmlTreeBinary tree = new XmlTreeBinary { Root = new XmlTreeBinary.Node("celsysdocument") };
		bool flag;
		XmlTreeBinary other = new XmlTreeBinary();
		Assert.False(other.ReadBin(new MemoryStream(CscuBuilder.Bytes(tree, "cscu0100")), "cmt 0100", out flag));
		Assert.False(other.ReadBin(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<celsysdocument/>")), "cscu0100", out flag));
		Assert.Null(other.Root);
	}

	// CmtBinFileImporter and CSCUExtructObj are internal to the project's assembly.
	static object Call(string type, string method, params object[] args)
	{
		Type t = typeof(XmlTreeBinary).Assembly.GetType("SydeZa." + type);
		try
		{
			return t.GetMethod(method, args.Select(a => a is Stream ? typeof(Stream) : a.GetType()).ToArray())
				.Invoke(Activator.CreateInstance(t, true), args);
		}
		catch (TargetInvocationException e)
		{
			throw e.InnerException;
		}
	}

	static Dictionary<string, ValueObj> Parameters()
	{
		return new Dictionary<string, ValueObj>
		{
			{ "Face", new FloatObj("Face", 2f) },
			{ "Position", new Vector3Obj("Position", new Float3(1, 2, 3)) },
			{ "Turn", new QuatObj { Name = "Turn", Value = new Quat(0, 0.6f, 0, 0.8f) } },
		};
	}

	static AnimNodeFCurve Curve(string target, EAnimAxis axis, params LaFCurve.LaFCurveKey[] keys)
	{
		AnimNodeFCurve node = new AnimNodeFCurve { TargetName = target, TargetAxis = axis };
		node.FCurve.Keys.AddRange(keys);
		return node;
	}

	[Fact]
	public void CmtExportThenImportGivesTheSameClips()
	{
		ActionMixer mixer = new ActionMixer();
		mixer.RegistParams(Parameters());
		MotionClip clip = new MotionClip { Name = "歩く" };
		clip.TimeRange.Start = clip.MotionRange.Start = clip.Motion.Start = 0;
		clip.TimeRange.End = clip.MotionRange.End = clip.Motion.End = 60;
		clip.Motion.FrameRate = 30;
		clip.Motion.AnimationList.Add(Curve("Face", EAnimAxis.None,
			new LaFCurve.LaFCurveKey(0, 1) { Interp = FCurveInterpolation.Linear, Tag = "開" },
			new LaFCurve.LaFCurveKey(30, 4) { Interp = FCurveInterpolation.Hermite, BreakKey = true },
			new LaFCurve.LaFCurveKey(60, 2) { Interp = FCurveInterpolation.Constant }));
		AnimNodeQuat turn = new AnimNodeQuat { TargetName = "Turn" };
		turn.QuatKeys.Add(new QuatMotion.QuatKey(Quat.Identity, 0));
		turn.QuatKeys.Add(new QuatMotion.QuatKey(new Quat(0, 0.6f, 0, 0.8f), 60));
		clip.Motion.AnimationList.Add(turn);
		AnimTransform arm = new AnimTransform { Name = "arm", IsExtension = true, Translation = new Float3(0, 5, 0) };
		arm.Animations[(int)AnimTransform.EParam.rotz] = Curve("Rotation", EAnimAxis.Z,
			new LaFCurve.LaFCurveKey(0, 0) { Interp = FCurveInterpolation.Linear },
			new LaFCurve.LaFCurveKey(60, 90) { Interp = FCurveInterpolation.Linear });
		clip.Motion.ExtData = new CharacterMotion(new List<AnimTransform> { arm });
		clip.Transition = new CharacterTransition { ShiftBlend = 4, NextBlend = 12, RefMotionID = (AnimTransformID)3 };
		clip.AdditionalData["text"] = "こんにちは";
		mixer.Clips.Add(clip);
		string path = Path.GetTempFileName();
		CmtBinFileExporter.Export(path, mixer, new LaTransformObj());

		ActionMixer back = new ActionMixer();
		back.RegistParams(Parameters());
		Assert.True((bool)Call("CmtBinFileImporter", "Load", path, back));
		File.Delete(path);

		MotionClip c = back.Clips.Single();
		Assert.Equal("歩く", c.Name);
		Assert.Equal(new[] { 0f, 60f, 0f, 60f, 30f }, new[] { c.TimeRange.Start, c.TimeRange.End, c.Motion.Start, c.Motion.End, c.Motion.FrameRate });
		LaFCurve face = ((AnimNodeFCurve)c.Motion.FindAnimNode("Face")).FCurve;
		Assert.Equal(new[] { 0f, 30f, 60f }, face.Keys.Select(k => k.Frame));
		Assert.Equal(new[] { 1f, 4f, 2f }, face.Keys.Select(k => k.Value));
		Assert.Equal(new[] { FCurveInterpolation.Linear, FCurveInterpolation.Hermite, FCurveInterpolation.Constant }, face.Keys.Select(k => k.Interp).ToArray());
		Assert.Equal(new[] { false, true, false }, face.Keys.Select(k => k.BreakKey));
		Assert.Equal(new[] { "開", null, null }, face.Keys.Select(k => k.Tag));
		AnimNodeQuat quat = (AnimNodeQuat)c.Motion.FindAnimNode("Turn");
		Assert.Equal(new[] { 0f, 60f }, quat.QuatKeys.Select(k => k.Frame));
		Assert.Equal(new Quat(0, 0.6f, 0, 0.8f), quat.QuatKeys[1].Value);
		Assert.Equal(2f, ((AnimNodeFCurve)c.Motion.FindAnimNode("Face")).StaticValue);
		Assert.Equal(new Float3(1, 2, 3), back.GetParam("Position").IsVector3Obj().Value);
		Assert.Equal(new Quat(0, 0.6f, 0, 0.8f), back.GetParam("Turn").IsQuatObj().Value);
		Assert.Equal("こんにちは", c.AdditionalData["text"]);
		CharacterTransition blend = (CharacterTransition)c.Transition;
		Assert.Equal(new[] { 4f, 12f }, new[] { blend.ShiftBlend, blend.NextBlend });
		Assert.Equal((AnimTransformID)3, blend.RefMotionID);
		AnimTransform node = ((CharacterMotion)c.Motion.ExtData).ExtMotionNodes["arm"];
		Assert.Equal(new Float3(0, 5, 0), node.Translation);
		LaFCurve rot = ((AnimNodeFCurve)node.Animations[(int)AnimTransform.EParam.rotz]).FCurve;
		Assert.Equal(new[] { 0f, 90f }, rot.Keys.Select(k => k.Value));
	}

	[Fact]
	public void CmtTextIsRead()
	{
		string cmt = @"<celsysdocument version=""1.0.0""><Camera><ActionNodeClip Name=""cut1"">
			<TimeClip><Start>0</Start><End>90</End></TimeClip><MotionClip><Start>0</Start><End>90</End></MotionClip>
			<TimeInfo><Start>0</Start><End>90</End><Rate>30</Rate></TimeInfo>
			<AnimInfo><Fcurve Type=""FovY""><Fcurve-Key Value=""30"" Interpolation=""LINEAR"" Tag=""a"" Mouth=""o"">0</Fcurve-Key>
				<Fcurve-Key Value=""60"" Interpolation=""CONSTANT"">90</Fcurve-Key></Fcurve>
				<QuatKeys Type=""Turn""><Quat-Key X=""0"" Y=""0"" Z=""0"" W=""1"">0</Quat-Key></QuatKeys>
				<Param Name=""Position"" X=""4"" Y=""5"" Z=""6""/></AnimInfo>
			</ActionNodeClip></Camera></celsysdocument>";
		ActionMixer mixer = new ActionMixer();
		mixer.RegistParams(Parameters());
		Assert.True(new CMTFile().ReadXml(cmt, mixer));
		MotionClip clip = mixer.Clips.Single();
		Assert.Equal(new[] { "cut1" }, mixer.Clips.Select(c => c.Name));
		Assert.Equal(90f, mixer.EndFrame);
		LaFCurve fov = ((AnimNodeFCurve)clip.Motion.FindAnimNode("FovY")).FCurve;
		Assert.Equal(new[] { 30f, 60f }, fov.Keys.Select(k => k.Value));
		Assert.Equal(new[] { FCurveInterpolation.Linear, FCurveInterpolation.Constant }, fov.Keys.Select(k => k.Interp).ToArray());
		Assert.Equal("a>o", fov.Keys[0].Tag);
		Assert.Single(((AnimNodeQuat)clip.Motion.FindAnimNode("Turn")).QuatKeys);
		Assert.Equal(new Float3(4, 5, 6), mixer.GetParam("Position").IsVector3Obj().Value);
		Assert.Equal(5f, ((AnimNodeFCurve)clip.Motion.FindAnimNode("Position", EAnimAxis.Y)).StaticValue);
	}
}
