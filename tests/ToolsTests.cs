using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ToolsTests
{
	static T Find<T>() where T : UnityEngine.Object
	{
		return UnityEngine.Object.FindObjectOfType<T>();
	}

	// The baked grey of the vertices whose normals face +x (towards the box) and -x (away from it).
	static float[] BakedGrey(params string[] input)
	{
		Program.Run(new[] { "ao" }.Concat(input).ToArray(), TextWriter.Null);
		var mesh = Find<AOVertex>().GetComponent<MeshFilter>().sharedMesh;
		var n = mesh.normals;
		var c = mesh.colors;
		return new[] { 1f, -1f }.Select(side => Enumerable.Range(0, n.Length).Where(i => n[i].x * side > 0.9f).Average(i => c[i].r)).ToArray();
	}

	[Fact]
	public void AoBakeDarkensVerticesFacingTheOtherCollider()
	{
		var grey = BakedGrey("--click", "50,50");
		Assert.InRange(grey[0], 0f, 0.3f);
		Assert.Equal(1f, grey[1]);
		// A ray length of 0.11 (slider at its left end) no longer reaches the box 0.2 away, and no
		// ray hits the sphere it leaves, at the poles either.
		BakedGrey("--click", "1,116", "--click", "50,50");
		Assert.All(Find<AOVertex>().GetComponent<MeshFilter>().sharedMesh.colors, c => Assert.Equal(1f, c.r));
	}

	[Fact]
	public void DataGridSlidersChangeTheLinesAndCellsFollow()
	{
		// CountX slider at its middle: 51 columns; SizeX at a quarter: 2.5 wide. The click lands in
		// the second cell of the first layout, which is now in the first cell.
		Program.Run(new[] { "datagrid", "--click", "200,115", "--click", "150,15", "--click", "280,474", "--type", "abc" }, TextWriter.Null);
		var grid = Find<DataGridView>();
		var mesh = grid.GetComponent<MeshFilter>().sharedMesh;
		Assert.Equal(52 * 11, mesh.vertexCount);
		Assert.Equal((51 * 11 + 52 * 10) * 2, mesh.GetIndices(0).Length);
		Assert.Equal(127.5f, mesh.vertices.Max(v => v.x));
		var values = (string[])typeof(DataGridView).GetField("values", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grid);
		Assert.Equal("abc", values[0]);
		Assert.Equal(1, values.Count(v => v != ""));
	}

	[Fact]
	public void WrapSceneWrapsTypedTextToTheScreenWidth()
	{
		Program.Run(new[] { "wrap", "--screen", "200,300", "--click", "10,10", "--type", "The quick brown fox jumps over the lazy dog" }, TextWriter.Null);
		Assert.Equal("The quick brown fox \njumps over the lazy dog ", Find<GUIText>().text);
	}

	// At the default size a character is 8 pixels wide: 80 pixels hold 10.
	[Theory]
	[InlineData("aaa bbb ccc", "aaa bbb \nccc ")]
	[InlineData("ab verylongword x", "ab \nverylongwo\nrd x ")]
	[InlineData("abcdefghij x", "abcdefghij \nx ")]
	[InlineData("abcdefghijklm x", "abcdefghij\nklm x ")]
	public void WordWrapBreaksAtSpacesAndSplitsLongWords(string text, string wrapped)
	{
		Engine.Reset();
		var guiText = new GameObject("text").AddComponent<GUIText>();
		guiText.text = text;
		var last = FormatString.FormatGuiTextArea(guiText, 80);
		Assert.Equal(wrapped, guiText.text);
		Assert.True(last.width <= 80);
	}

	[Fact]
	public void FloatValueControlFollowsSliderAndInputField()
	{
		Program.Run(new[] { "floatvalue", "--drag", "412,284,562,284" }, TextWriter.Null);
		var control = Find<FloatValueControl>();
		Assert.Equal(0.75f, control.Value, 4);
		Assert.Equal("0.75", control._uiInputField.text);

		Program.Run(new[] { "floatvalue", "--click", "512,334", "--type", "\b\b\b0.25\n" }, TextWriter.Null);
		control = Find<FloatValueControl>();
		Assert.Equal(0.25f, control.Value);
		Assert.Equal(0.25f, control._uiSlider.value);
		Assert.Equal("Value", control._uiLabel.text);

		// A cleared field leaves the value and the slider as they were.
		var log = new StringWriter();
		Program.Run(new[] { "floatvalue", "--click", "512,334", "--type", "\b\b\b\n" }, log);
		Assert.DoesNotContain("Exception", log.ToString());
		Assert.Equal(0.5f, Find<FloatValueControl>()._uiSlider.value);
	}

	// Through Program.Run, or through Main, which ends the scene as the player quits.
	static string[] Capture(Func<string, string[]> args, bool main = false)
	{
		string file = Path.Combine(Path.GetTempPath(), "bvhtest_" + Guid.NewGuid().ToString("N") + ".bvh");
		if (main)
			Program.Main(args(file));
		else
			Program.Run(args(file), TextWriter.Null);
		var lines = File.ReadAllLines(file);
		File.Delete(file);
		return lines.Select(l => l.Trim()).ToArray();
	}

	[Fact]
	public void BvhSceneWritesTheTreeAndOneLineAPhysicsStep()
	{
		var lines = Capture(file => new[] { "bvh", file, "--key", "Space", "--wait", "10", "--key", "Space" });
		Assert.Equal(new[] { "ROOT Hips", "JOINT Spine", "JOINT Head", "JOINT Arm", "JOINT Hand" },
			lines.Where(l => l.StartsWith("ROOT") || l.StartsWith("JOINT")));
		int motion = Array.IndexOf(lines, "MOTION");
		// Space in the first frame and again 12 frames later: 0.4 s in steps of 0.02 s.
		Assert.Equal("Frames: 20", lines[motion + 1]);
		Assert.Equal(20, lines.Length - motion - 3);
		Assert.All(lines.Skip(motion + 3), l => Assert.Equal(6 + 3 * 4, l.Split(' ').Length));
	}

	// A capture still running when the program's run ends is written as it quits.
	[Fact]
	public void BvhCaptureStillRunningIsWrittenWhenTheProgramEnds()
	{
		var lines = Capture(file => new[] { "bvh", file, "--key", "Space", "--frames", "4" }, true);
		// The five frames after the first: 0.18 s with the first frame's rest, in steps of 0.02 s.
		Assert.Equal("Frames: 9", lines[Array.IndexOf(lines, "MOTION") + 1]);
	}

	// A still tree: root at (1,2,3) turned 30° about y, its child 1 up and 2 forward turned 45°
	// about x. The file is right-handed: z and the turns about x and y change sign.
	[Fact]
	public void BvhLayoutRootChannelsJointChannelsEndSitesAndMirroredValues()
	{
		Engine.Reset();
		string file = Path.Combine(Path.GetTempPath(), "bvhrule_" + Guid.NewGuid().ToString("N") + ".bvh");
		var root = new GameObject("root");
		root.transform.position = new Vector3(1, 2, 3);
		root.transform.rotation = Quaternion.AngleAxis(30, Vector3.up);
		var child = new GameObject("child one");
		child.transform.SetParent(root.transform, false);
		child.transform.localPosition = new Vector3(0, 1, 2);
		child.transform.localRotation = Quaternion.AngleAxis(45, Vector3.right);
		root.AddComponent<BVHExAll>().fileName = file;
		foreach (bool down in new[] { true, false, false, true, false })
		{
			Input.SetKey(KeyCode.Space, down);
			Engine.Frame();
		}
		var lines = File.ReadAllLines(file);
		File.Delete(file);
		Assert.Equal(new[]
		{
			"HIERARCHY",
			"ROOT root",
			"{",
			"\tOFFSET 0 0 0",
			"\tCHANNELS 6 Xposition Yposition Zposition Yrotation Xrotation Zrotation",
			"\tJOINT child_one",
			"\t{",
			"\t\tOFFSET 0 1 -2",
			"\t\tCHANNELS 3 Yrotation Xrotation Zrotation",
			"\t\tEnd Site",
			"\t\t{",
			"\t\t\tOFFSET 0 0 0",
			"\t\t}",
			"\t}",
			"}",
			"MOTION",
			"Frames: 5",
			"Frame Time: 0.02",
		}, lines.Take(18));
		// Captured from the physics steps of frames 2 to 4 (2 + 2 + 1 steps of 0.02 s).
		Assert.Equal(Enumerable.Repeat("1 2 -3 -30 0 0 0 -45 0", 5), lines.Skip(18));
	}

	[Fact]
	public void TexturePaintRoundTripReadsTheEditedFileBack()
	{
		var log = new StringWriter();
		Program.Run(new[] { "texpaint", "--click", "100,150" }, log);
		Assert.Contains("OpenURL: celsyspaint://path=/mnt/sdcard/DCIM/1.jpg", log.ToString());
		var material = Find<MeshRenderer>().sharedMaterial;
		var written = new Texture2D(1, 1);
		Assert.True(written.LoadImage(File.ReadAllBytes("/mnt/sdcard/DCIM/1.jpg")));
		Assert.Equal(new[] { 64, 32 }, new[] { written.width, written.height });

		// The paint app saves its edit; the device resumes the application.
		File.WriteAllBytes("/mnt/sdcard/DCIM/1.jpg", new Texture2D(8, 4).EncodeToJPG());
		Engine.SendToAll("OnApplicationPause", false);
		Engine.Frame();
		Assert.Equal(new[] { 8, 4 }, new[] { material.mainTexture.width, material.mainTexture.height });
		Assert.False(File.Exists("/mnt/sdcard/DCIM/1.jpg"));
	}

	// Three cached frames of a quad: in frame f its top edge is at y 1+f and z f (z -f in the engine).
	[Fact]
	public void PointCacheMeshFollowsTheCachedFrames()
	{
		var data = new MemoryStream();
		var w = new BinaryWriter(data);
		foreach (int n in new[] { 0, 4, 0, 1, 2, 3, 3, 4 })
			w.Write(n);
		for (int f = 0; f < 3; f++)
			foreach (var v in new[] { 0, 0, 0, 1, 0, 0, 1, 1 + f, f, 0, 1 + f, f })
				w.Write((float)v);
		string file = Path.Combine(Path.GetTempPath(), "pointcache_" + Guid.NewGuid().ToString("N") + ".txt");
		File.WriteAllText(file, Convert.ToBase64String(data.ToArray()));
		var seen = new bool[3];
		foreach (int frames in new[] { 1, 2, 3 })
		{
			Program.Run(new[] { "pointcache", file, "--frames", frames.ToString() }, TextWriter.Null);
			int f = (int)(Time.time * 30) % 3;
			seen[f] = true;
			Assert.Equal(new[] { Vector3.zero, Vector3.right, new Vector3(1, 1 + f, -f), new Vector3(0, 1 + f, -f) },
				GameObject.Find("PointCache").GetComponent<MeshFilter>().sharedMesh.vertices);
		}
		File.Delete(file);
		Assert.DoesNotContain(false, seen);
	}

	// A motion of 120 frames at 60 per second: y_ang turns 0..180 degrees; the face tag is
	// smile (eyes open, mouth A) from frame 0 and angry (eyes and mouth closed) from frame 60. Each
	// face base texture has its own size.
	const string Motion = @"<celsysdocument><Actor><ActionNodeClip Name=""walk"">
		<TimeClip><Start>0</Start><End>120</End></TimeClip><MotionClip><Start>0</Start><End>120</End></MotionClip>
		<TimeInfo><Start>0</Start><End>120</End><Rate>60</Rate></TimeInfo>
		<AnimInfo><Fcurve Type=""FaceParam"">
			<Fcurve-Key Value=""0"" Interpolation=""CONSTANT"" Tag=""normal"" Category=""smile"" Eye=""開"" Mouth=""ア"">0</Fcurve-Key>
			<Fcurve-Key Value=""1"" Interpolation=""CONSTANT"" Tag=""normal"" Category=""angry"" Eye=""閉"" Mouth=""閉"">60</Fcurve-Key>
		</Fcurve></AnimInfo>
		<Node Name=""y_ang""><Fcurve Type=""Rotation"" Axis=""Y"">
			<Fcurve-Key Value=""0"" Interpolation=""LINEAR"">0</Fcurve-Key><Fcurve-Key Value=""180"" Interpolation=""LINEAR"">120</Fcurve-Key>
		</Fcurve></Node></ActionNodeClip></Actor></celsysdocument>";

	[Theory]
	[InlineData(40, 120, 6)]
	[InlineData(70, 30, 8)]
	public void CharacterPlaysTheMotionAndSwapsFaceTexturesByItsTags(int frames, float degrees, int baseSize)
	{
		string dir = Path.Combine(Path.GetTempPath(), "character_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "walk.cmt"), Motion);
		File.WriteAllText(Path.Combine(dir, "walk_opt.xml"), "<Character/>");
		var faces = new[] { "smile_base", "smile_eye_open", "smile_mouth_a", "angry_base", "angry_eye_close", "angry_mouth_close" };
		using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "walk_face.bytes"))))
		{
			w.Write("face");
			w.Write(faces.Length);
			foreach (var face in faces)
			{
				w.Write("walk_face_normal_" + face);
				w.Write(face);
			}
			w.Write(faces.Length);
			foreach (var face in faces)
				w.Write(face);
			foreach (var face in faces)
			{
				int size = face.StartsWith("smile") ? 8 : 6;
				var png = new Texture2D(size, size).EncodeToPNG();
				w.Write(png.Length);
				w.Write(png);
			}
		}
		Program.Run(new[] { "character", "walk" }.Concat(Directory.GetFiles(dir)).Concat(new[] { "--frames", frames.ToString() }).ToArray(), TextWriter.Null);
		Directory.Delete(dir, true);

		var actor = Find<SydeZa.CharacterBehaviour>().Actor;
		Assert.Single(actor.Mixer.Clips);
		var skel = actor.Skeleton;
		var front = SydeZa.Float3.TransformNormal(SydeZa.Float3.Backward, skel.GetLocalMatrix(skel.GetNodeID("y_ang")));
		Assert.Equal(Math.Sin(degrees * Math.PI / 180), front.X, 4);
		Assert.Equal(Math.Cos(degrees * Math.PI / 180), front.Z, 4);
		var material = GameObject.Find("face").GetComponent<MeshRenderer>().sharedMaterial;
		Assert.Equal(baseSize, material.mainTexture.width);
	}

	[Fact]
	public void CubeSceneMakesTheSubdividedCubeWithItsMaterial()
	{
		Program.Run(new[] { "cube", "--frames", "1" }, TextWriter.Null);
		var part = GameObject.Find("part");
		Assert.Equal(6 * 16 * 16 * 2, part.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
		Assert.Same(Find<CubeSubdivision>().mtl, part.GetComponent<MeshRenderer>().sharedMaterial);
	}
}
