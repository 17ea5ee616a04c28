/*
 * Checks the binary and text scene formats, the motion file formats and the scene loaders by
 * building data in memory, writing it, reading it back and comparing. The tree tests serialize an
 * XmlTreeBinary with CscuBuilder.Bytes under a header string and parse it again with ReadBin,
 * expecting that same header. The motion tests export and import an ActionMixer, reaching internal
 * importer types through reflection. The scene tests share the engine's global scene. Each one
 * calls NewScene first to reset the scene, capture the log and add a main camera, then loads a
 * scene file and advances frames with Engine.Run before checking the objects that were built.
 */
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
	/// <summary>
	/// Writes the tree to bytes under the header and parses them into a new tree, failing the test
	/// if ReadBin returns false; the out flag is not checked.
	/// </summary>
	static XmlTreeBinary ReadBack(XmlTreeBinary tree, string header)
	{
		XmlTreeBinary back = new XmlTreeBinary();
		bool flag;
		// The same header goes to both the writer and the reader, so this helper only covers
		// matching headers; WrongHeaderGivesFalse covers a mismatch.
		Assert.True(back.ReadBin(new MemoryStream(CscuBuilder.Bytes(tree, header)), header, out flag));
		return back;
	}

	[Fact]
	public void EachValueTypeRoundTrips()
	{
		// One value of each kind the format stores, including a string array holding null and an
		// empty string, and a bare null as the last entry.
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
			// A null value only has to come back as null; any other value must keep its exact
			// runtime type, so a byte that came back as an int would fail here.
			if (values[i] == null)
				Assert.Null(v);
			else
				Assert.Equal(values[i].GetType(), v.GetType());
			// For arrays, xUnit compares element by element, so array values pass when their
			// contents match rather than their references.
			Assert.Equal(values[i], v);
		}
	}

	[Fact]
	public void NamesAttributesAndOrderRoundTrip()
	{
		XmlTreeBinary tree = new XmlTreeBinary();
		tree.Root = new XmlTreeBinary.Node("celsysdocument");
		// Adds the root's attribute directly to the collection and the child's through
		// AddAttribute, so both ways of adding attributes are covered.
		tree.Root.Attributes.Add(new XmlTreeBinary.Attribute("version", "1.0.0"));
		XmlTreeBinary.Node c = tree.Root.AddChild("キャラ");
		c.AddAttribute("alias", "表情");
		// Adds B before A, so the assert below shows that child order is preserved rather than
		// sorted.
		c.AddChild("B");
		c.AddChild("A");

		// Uses the "cmt 0100" header for both writing and reading, unlike the other tree tests.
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
		// A missing attribute name gives null from the indexer rather than an exception, both on a
		// tree built in memory and on one read back.
		Assert.Null(node.Attributes["UUID"]);
		Assert.Null(ReadBack(new XmlTreeBinary { Root = node }, "cscu0100").Root.Attributes["UUID"]);
	}

	[Fact]
	public void WrongHeaderGivesFalse()
	{
		XmlTreeBinary tree = new XmlTreeBinary { Root = new XmlTreeBinary.Node("celsysdocument") };
		bool flag;
		XmlTreeBinary other = new XmlTreeBinary();
		// Bytes written under "cscu0100" are read expecting "cmt 0100", so ReadBin must refuse
		// them.
		Assert.False(other.ReadBin(new MemoryStream(CscuBuilder.Bytes(tree, "cscu0100")), "cmt 0100", out flag));
		// Plain XML text is not in the binary form, so ReadBin must return false.
		Assert.False(other.ReadBin(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<celsysdocument/>")), "cscu0100", out flag));
		// After both failed reads, Root must still be unset.
		Assert.Null(other.Root);
	}

	// CmtBinFileImporter and CSCUExtructObj are internal to the project's assembly.
	static object Call(string type, string method, params object[] args)
	{
		// Finds the type by its full name in the same assembly as XmlTreeBinary.
		Type t = typeof(XmlTreeBinary).Assembly.GetType("SydeZa." + type);
		try
		{
			// Picks the overload from the runtime types of the arguments, except that any Stream
			// counts as Stream so that a MemoryStream matches a Stream parameter. A null argument
			// would throw at a.GetType(). The non-public constructor is allowed, and for a static
			// method Invoke ignores the instance.
			return t.GetMethod(method, args.Select(a => a is Stream ? typeof(Stream) : a.GetType()).ToArray())
				.Invoke(Activator.CreateInstance(t, true), args);
		}
		catch (TargetInvocationException e)
		{
			// Rethrows the exception from inside the invoked method, so xUnit reports it instead
			// of the reflection wrapper.
			throw e.InnerException;
		}
	}

	/// <summary>
	/// Builds a fresh set of parameters on each call, so the exporting and importing mixers never
	/// share the same objects.
	/// </summary>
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
		// The chained assignment sets all three starts to 0; the next line sets all three ends to
		// 60.
		clip.TimeRange.Start = clip.MotionRange.Start = clip.Motion.Start = 0;
		clip.TimeRange.End = clip.MotionRange.End = clip.Motion.End = 60;
		clip.Motion.FrameRate = 30;
		// Each of the three keys has a different interpolation. Only the first key has a tag and
		// only the second a break flag, so the asserts can tell whether these values stay attached
		// to the right keys.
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
		// Every key Constant: written without slopes and modes, read back as steps.
		arm.Animations[(int)AnimTransform.EParam.rotx] = Curve("Rotation", EAnimAxis.X,
			new[] { 5f, 5f, 5f, 10f, 10f, 20f, 20f }.Select((v, i) => new LaFCurve.LaFCurveKey(i * 10, v) { Interp = FCurveInterpolation.Constant }).ToArray());
		// The arm transform goes into ExtData, so the export must also write the extension motion
		// nodes.
		clip.Motion.ExtData = new CharacterMotion(new List<AnimTransform> { arm });
		clip.Transition = new CharacterTransition { ShiftBlend = 4, NextBlend = 12, RefMotionID = (AnimTransformID)3 };
		clip.AdditionalData["text"] = "こんにちは";
		mixer.Clips.Add(clip);
		// The exporter writes to a path, so a temporary file carries the data across; it is
		// deleted after the import.
		string path = Path.GetTempFileName();
		CmtBinFileExporter.Export(path, mixer, new LaTransformObj());

		ActionMixer back = new ActionMixer();
		back.RegistParams(Parameters());
		// Load is internal and is called through Call with a string and an ActionMixer, which
		// picks the matching overload.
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
		// The tag survives only on the first key; keys without one come back as null.
		Assert.Equal(new[] { "開", null, null }, face.Keys.Select(k => k.Tag));
		AnimNodeQuat quat = (AnimNodeQuat)c.Motion.AnimationList.OfType<AnimNodeQuat>().Single();
		Assert.Equal(new[] { 0f, 60f }, quat.QuatKeys.Select(k => k.Frame));
		Assert.Equal(new Quat(0, 0.6f, 0, 0.8f), quat.QuatKeys[1].Value);
		// The static value read back equals the 2f given to the Face parameter in Parameters.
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
		LaFCurve step = ((AnimNodeFCurve)node.Animations[(int)AnimTransform.EParam.rotx]).FCurve;
		Assert.All(step.Keys, k => Assert.Equal(FCurveInterpolation.Constant, k.Interp));
		// The keys lie at frames 0, 10, …, 60 with values 5, 5, 5, 10, 10, 20, 20. Under step
		// interpolation, frame 25 holds the value of key 20, which is 5. Frame 30 is exactly on a
		// key with 10. Frame 45 holds key 40's value of 10, and frame 60 gives 20.
		Assert.Equal(new[] { 5f, 5f, 10f, 10f, 20f }, new[] { 0f, 25f, 30f, 45f, 60f }.Select(f => step.GetValue(f)));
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
				<Param Name=""Unknown"" Value=""1""/>
				<Param Name=""Position"" X=""4"" Y=""5"" Z=""6""/></AnimInfo>
			<BodyRotationDif><QuatKeys Type=""hips_bb_""><Quat-Key X=""0"" Y=""0"" Z=""0"" W=""1"">0</Quat-Key></QuatKeys></BodyRotationDif>
			</ActionNodeClip></Camera></celsysdocument>";
		ActionMixer mixer = new ActionMixer();
		mixer.RegistParams(Parameters());
		// ReadXml must still succeed even though the Param named Unknown matches no registered
		// parameter.
		Assert.True(new CMTFile().ReadXml(cmt, mixer));
		MotionClip clip = mixer.Clips.Single();
		Assert.Equal(new[] { "cut1" }, mixer.Clips.Select(c => c.Name));
		// The mixer's end frame follows the clip's End of 90.
		Assert.Equal(90f, mixer.EndFrame);
		LaFCurve fov = ((AnimNodeFCurve)clip.Motion.FindAnimNode("FovY")).FCurve;
		Assert.Equal(new[] { 30f, 60f }, fov.Keys.Select(k => k.Value));
		Assert.Equal(new[] { FCurveInterpolation.Linear, FCurveInterpolation.Constant }, fov.Keys.Select(k => k.Interp).ToArray());
		// The key's Tag "a" and Mouth "o" are combined into one tag, "a>o".
		Assert.Equal("a>o", fov.Keys[0].Tag);
		Assert.Single(((AnimNodeQuat)clip.Motion.FindAnimNode("Turn")).QuatKeys);
		// Quat keys under BodyRotationDif can be found by FindAnimNode like those under AnimInfo.
		Assert.Single(((AnimNodeQuat)clip.Motion.FindAnimNode("hips_bb_")).QuatKeys);
		// The Position parameter now holds the X, Y and Z from the file, replacing the (1,2,3) set
		// by Parameters.
		Assert.Equal(new Float3(4, 5, 6), mixer.GetParam("Position").IsVector3Obj().Value);
		// The Y axis node of Position takes the file's Y of 5 as its static value.
		Assert.Equal(5f, ((AnimNodeFCurve)clip.Motion.FindAnimNode("Position", EAnimAxis.Y)).StaticValue);
	}

	// An empty scene with a main camera; what the engine logs is kept.
	static StringWriter NewScene()
	{
		// Clears the whole scene and everything kept from earlier tests, so every scene test
		// starts empty.
		Engine.Reset();
		StringWriter log = new StringWriter();
		// Sends the engine's log to this writer, so tests can search it for "Exception" after
		// running frames.
		Engine.Log = log;
		GameObject camera = new GameObject("Main Camera");
		// The MainCamera tag makes Camera.main return this camera.
		camera.tag = "MainCamera";
		camera.AddComponent<Camera>();
		return log;
	}

	// A loader with the caption font that the players give it.
	static CSCUFileBin Loader()
	{
		// The caption font object is a template kept inactive, so it does not show up in the scene
		// itself.
		CSCUFileBin loader = new CSCUFileBin();
		loader.CaptionFont = new GameObject("font");
		loader.CaptionFont.AddComponent<TextMesh>().font = new Font();
		loader.CaptionFont.SetActive(false);
		return loader;
	}

	/// <summary>
	/// Asserts that the object exists, using its name as the failure message; the component it
	/// returns can still be null if the object lacks one.
	/// </summary>
	static T Find<T>(string name) where T : Component
	{
		GameObject go = GameObject.Find(name);
		Assert.True(go != null, name);
		return go.GetComponent<T>();
	}

	[Fact]
	public void BinaryCscuBuildsTheScene()
	{
		StringWriter log = NewScene();
		CSCUFileBin loader = Loader();
		// An empty file dictionary means everything the scene needs must come from the binary
		// bytes themselves.
		Assert.True(loader.Load(CscuBuilder.Bytes(CscuBuilder.Scene(), "cscu0100"), new Dictionary<string, byte[]>()));

		TimeKeeper keeper = Find<TimeKeeper>("TimeKeeper");
		Assert.Equal(new[] { 0f, 4f, 30f }, new[] { keeper.StartTime, keeper.EndTime, keeper.FrameRate });
		Assert.Equal(new[] { "始まり", "end" }, keeper.Labels.Select(l => l.Name));
		Assert.Equal(90f, keeper.Labels[1].Frame);
		Assert.Equal(new Color(0.5f, 0.25f, 1f, 1f), Camera.main.backgroundColor);
		// The audio clip must come out with 4 samples, 1 channel and 8000 Hz.
		Assert.Equal(new[] { 4, 1, 8000 }, new[] { loader.outAudioClip.samples, loader.outAudioClip.channels, loader.outAudioClip.frequency });
		Assert.Equal(2, loader.textureList["skin.png"].tex.width);

		C3DNode arm = Find<C3DNode>("chr1_arm");
		Assert.Equal("chr1_arm-uuid", arm.UUID);
		Assert.Equal(new Float3(0, 10, 0), arm.LocalTranslation);
		// The bone lies three levels below the character root, with intermediate objects in
		// between.
		Assert.Equal("chr1", arm.transform.parent.parent.parent.name);

		GameObject body = GameObject.Find("chr1_bodyMesh");
		Assert.NotNull(body.GetComponent<C3DMesh>());
		Mesh mesh = body.GetComponent<MeshFilter>().sharedMesh;
		Assert.Equal(4, mesh.vertices.Length);
		// Two triangles, 0-1-2 and 0-2-3, cover the four vertices of the quad.
		Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.GetIndices(0));
		Assert.Equal(new Vector2(1, 1), mesh.uv[2]);
		SkinnedMeshRenderer skin = body.GetComponent<SkinnedMeshRenderer>();
		Assert.Equal(new[] { arm.transform }, skin.bones);
		Material material = skin.sharedMaterials.Single();
		// The material takes the very texture instance from the loader's texture list, not a copy.
		Assert.Same(loader.textureList["skin.png"].tex, material.mainTexture);
		Assert.Equal("Toon/Normal Outline Transparent", material.shader.name);
		Assert.Equal(new Color(1, 0.5f, 0.25f, 1), material.color);
		Material room = Find<MeshRenderer>("room_bodyMesh").sharedMaterials.Single();
		Assert.Equal("Custom/Const", room.shader.name);
		// The room and the character share one texture instance.
		Assert.Same(material.mainTexture, room.mainTexture);

		Assert.NotNull(Find<CharacterBehaviour>("chr1").MotionBytes);
		Assert.Equal("__GroupRoot-uuid", Find<RoomObjectBehaviour>("room").BGRootUUID);
		Assert.NotNull(Find<SmallObjectBehaviour>("cup").MotionBytes);
		Assert.NotNull(Find<CaptionBehaviour>("caption").MotionBytes);
		CameraBehaviour cameraMotion = Camera.main.GetComponent<CameraBehaviour>();
		Assert.Equal(new[] { 640, 480 }, new[] { cameraMotion.ScreenWidth, cameraMotion.ScreenHeight });

		// One second of play: frame 60 of 120 on the 60-frame clock the motions use.
		Engine.Run(30);
		// Any exception the engine logged while playing fails the test, and the whole log is shown
		// as the message.
		Assert.False(log.ToString().Contains("Exception"), log.ToString());
		Assert.Equal("clip1", Find<CharacterBehaviour>("chr1").Actor.Mixer.Clips.Single().Name);
		// sin(π/8) ≈ 0.383 is the z component of a quaternion for a 45° turn about z; it is
		// checked to two decimals, and the sign is ignored.
		Assert.Equal(Math.Sin(Math.PI / 8), Math.Abs(arm.transform.localRotation.z), 2);
		// The cup's group root is expected at x = 60 in file units times UnitScale, checked to one
		// decimal.
		Assert.Equal(60f * ClipObject.UnitScale, GameObject.Find("cup").transform.FindChild("__GroupRoot").position.x, 1);
		// The camera may play the frame before the time keeper's.
		Assert.InRange(cameraMotion.FovY.Value, 44.5f, 45f);
		Assert.InRange(cameraMotion.Position.Value.Z, 445f, 450f);
		Assert.Equal("こんにちは", Find<GUIText>("caption").text);
	}

	// A character model without a "__GroupRoot" child and without options plays without an
	// exception.
	[Fact]
	public void CharacterWithoutGroupRootPlays()
	{
		StringWriter log = NewScene();
		// Only a file name is set, with no motion bytes, options or group root, and the model must
		// still play three frames without an exception.
		new GameObject("model").AddComponent<CharacterBehaviour>().filename = "model";
		Engine.Run(3);
		Assert.False(log.ToString().Contains("Exception"), log.ToString());
	}

	[Fact]
	public void BinaryCscuLoadsWithoutAMainCamera()
	{
		StringWriter log = NewScene();
		// DestroyImmediate removes the camera at once, so Camera.main is already null when Load
		// runs.
		UnityEngine.Object.DestroyImmediate(Camera.main.gameObject);
		CSCUFileBin loader = Loader();
		Assert.True(loader.Load(CscuBuilder.Bytes(CscuBuilder.Scene(), "cscu0100"), new Dictionary<string, byte[]>()));
		Assert.NotNull(Find<TimeKeeper>("TimeKeeper"));
		Engine.Run(5);
		Assert.False(log.ToString().Contains("Exception"), log.ToString());
	}

	// A BG whose first layout moves room_arm 5 along z and whose second, chosen by the Layout
	// curve from frame 60 on, leaves it; room_arm is also a movable part at rest. Under the second
	// layout the arm is back at its place.
	[Fact]
	public void BgLayoutSwitchPutsBackANodeTheNewLayoutLeaves()
	{
		StringWriter log = NewScene();
		XmlTreeBinary scene = CscuBuilder.Scene();
		// Removes the caption so that this test needs no caption font and calls a plain
		// CSCUFileBin.
		scene.Root.ChildNodes.RemoveAll(n => n.Name == "Caption");
		XmlTreeBinary.Node bg = scene.Root.ChildNodes.First(n => n.Name == "BG");
		bg.ChildNodes.First(n => n.Name == "Motion").Value = CscuBuilder.Motion("General", clip =>
			CscuBuilder.Curve(clip.AddChild("AnimInfo"), "Layout", null, 0f, 1f));
		Matrix44 moved = Matrix44.Identity;
		// Sets M43 to 5 on an identity matrix. The assert below expects a local z of -5, so this z
		// comes through with its sign flipped.
		moved.M43 = 5;
		XmlTreeBinary.Node layouts = bg.AddChild("LayoutPresetList");
		// The first preset moves room_arm and the second lists no nodes at all.
		foreach (string[] uuids in new[] { new[] { "room_arm-uuid" }, new string[0] })
		{
			XmlTreeBinary.Node p = layouts.AddChild("LayoutPreset");
			// The count is taken after AddChild, so the presets are named layout1 and layout2.
			p.AddAttribute("Name", "layout" + layouts.ChildNodes.Count);
			p.AddChild("NodeUUIDs", uuids);
			// There is one offset per UUID, so the second preset gets empty arrays.
			p.AddChild("OffsetMatrices", uuids.Select(u => moved).ToArray());
			p.AddChild("InvisibleList", new string[0]);
		}
		// A movable preset for room_arm with a single identity offset at time index 0 and a base
		// scale of 1.
		XmlTreeBinary.Node door = bg.AddChild("MovablePresetList").AddChild("MovablePreset");
		door.AddAttribute("Name", "door");
		door.AddAttribute("NodeUUID", "room_arm-uuid");
		door.AddChild("TimeIndices", new[] { 0 });
		door.AddChild("OffsetMatrices", new[] { Matrix44.Identity });
		door.AddChild("BaseScales", new[] { 1f });
		Assert.True(new CSCUFileBin().Load(CscuBuilder.Bytes(scene, "cscu0100"), new Dictionary<string, byte[]>()));

		// After 10 frames the first layout still applies and holds room_arm at -5 in z.
		Engine.Run(10);
		Assert.Equal(-5f, Find<Transform>("room_arm").localPosition.z, 4);
		// Runs 30 more frames, to 40 in all. By then the second layout is active and must put
		// room_arm back at 0.
		Engine.Run(30);
		Assert.False(log.ToString().Contains("Exception"), log.ToString());
		Assert.Equal(0f, Find<Transform>("room_arm").localPosition.z, 4);
	}

	[Fact]
	public void CscuWithAnotherHeaderIsRefused()
	{
		NewScene();
		// A header other than "cscu0100" makes Load return false, and it must build nothing, not
		// even the TimeKeeper.
		Assert.False(new CSCUFileBin().Load(CscuBuilder.Bytes(CscuBuilder.Scene(), "cscu0099"), new Dictionary<string, byte[]>()));
		Assert.True(GameObject.Find("TimeKeeper") == null);
	}

	[Fact]
	public void TextCscuBuildsTheScene()
	{
		StringWriter log = NewScene();
		XmlTreeBinary scene = CscuBuilder.Scene();
		// The text loader gets the character motion as a separate entry named "_chr1.cmt", taken
		// from the Motion value of the binary scene's Character node.
		byte[] motion = (byte[])scene.Root.ChildNodes.First(n => n.Name == "Character").ChildNodes.First(n => n.Name == "Motion").Value;
		CSCUFile loader = new CSCUFile();
		Assert.True(loader.Load(CscuBuilder.Xml(scene), new Dictionary<string, byte[]> { { "_chr1.cmt", motion } }));

		TimeKeeper keeper = Find<TimeKeeper>("TimeKeeper");
		Assert.Equal(new[] { 0f, 4f, 30f }, new[] { keeper.StartTime, keeper.EndTime, keeper.FrameRate });
		Assert.Equal("chr1_arm", Find<Transform>("chr1_arm").name);
		// The text loader gives the same bone position as the binary test, read here through the
		// Transform as a Vector3.
		Assert.Equal(new Vector3(0, 10, 0), Find<Transform>("chr1_arm").localPosition);
		GameObject body = GameObject.Find("chr1_bodyMesh");
		Assert.Equal(4, body.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
		Assert.Equal(2, body.GetComponent<Renderer>().sharedMaterials.Single().mainTexture.width);
		Assert.Equal(2, Find<Renderer>("room_bodyMesh").sharedMaterials.Single().mainTexture.width);
		Assert.NotNull(GameObject.Find("cup_bodyMesh"));
		Assert.NotNull(Camera.main.GetComponent<CameraBehaviour>());

		Engine.Run(30);
		Assert.False(log.ToString().Contains("Exception"), log.ToString());
		Assert.Equal("clip1", Find<CharacterBehaviour>("chr1").Actor.Mixer.Clips.Single().Name);
	}

	[Fact]
	public void ExtructObjectSplitsTheScene()
	{
		XmlTreeBinary scene = CscuBuilder.Scene();
		// Extracting "cup" with true keeps the Camera node, while the chr1 call below passes false
		// and gets none.
		XmlTreeBinary cup = (XmlTreeBinary)Call("CSCUExtructObj", "ExtructObject", scene, "cup", true);
		Assert.Equal(new[] { "Version-Information", "Scene", "Camera", "SmallObject", "TextureList" }, cup.Root.ChildNodes.Select(n => n.Name));
		// Index 3 is the SmallObject node in the order asserted above.
		Assert.Equal("cup", cup.Root.ChildNodes[3].Attributes["alias"].Value);
		// Only the texture that the scene uses, skin.png, is copied into the extracted list.
		Assert.Equal(new[] { "skin.png" }, cup.Root.ChildNodes[4].ChildNodes.Select(n => n.Attributes["name"].Value));
		// The extracted node is a separate node, not the same instance as the one in the source
		// tree.
		Assert.NotSame(scene.Root.ChildNodes.First(n => n.Name == "SmallObject"), cup.Root.ChildNodes[3]);

		XmlTreeBinary chr = (XmlTreeBinary)Call("CSCUExtructObj", "ExtructObject", scene, "chr1", false);
		Assert.Equal(new[] { "Version-Information", "Scene", "Character", "TextureList" }, chr.Root.ChildNodes.Select(n => n.Name));

		// The part loads on its own.
		NewScene();
		CSCUFileBin loader = new CSCUFileBin();
		Assert.True(loader.Load(CscuBuilder.Bytes(chr, "cscu0100"), new Dictionary<string, byte[]>()));
		Assert.NotNull(Find<CharacterBehaviour>("chr1"));
		// Loading the character part must not bring in the cup.
		Assert.True(GameObject.Find("cup") == null);
	}
}
