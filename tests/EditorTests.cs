using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CSInterface;
using CSPlugin;
using Microsoft.CSharp;
using SydeZa;
using UnityEngine;
using Xunit;
using Node = SydeZa.XmlTreeBinary.Node;
using Object = UnityEngine.Object;

// The scene editor through the start's editor scene (screen 1024x768: the menu bar's buttons are
// 100 wide and 30 high from the top left, submenu rows 36 high), and the rules of its menu tree,
// plug-in records and mirror rules.
public class EditorTests : IDisposable
{
	readonly string folder = Path.Combine(Path.GetTempPath(), "editortest_" + Guid.NewGuid().ToString("N"));
	readonly StringWriter log = new StringWriter();
	// CSSetupPlugins moves the working directory to the program's folder (here the test host's).
	readonly string directory = Environment.CurrentDirectory;

	public EditorTests()
	{
		Directory.CreateDirectory(folder);
		// CSSetupPlugins adds its view to this static list at each start, as a new process would
		// find it empty.
		CSApplication.ViewList.Clear();
	}

	public void Dispose()
	{
		Environment.CurrentDirectory = directory;
		Directory.Delete(folder, true);
	}

	string Write(string name, byte[] bytes)
	{
		string path = Path.Combine(folder, name);
		File.WriteAllBytes(path, bytes);
		return path;
	}

	void Open(params string[] args)
	{
		Program.Run(new[] { "editor" }.Concat(args).ToArray(), log);
	}

	// Goes on with the same scene: the options' input script, then their frames (1 unless given).
	static void Then(params string[] options)
	{
		Run run = new Run(new[] { "editor", "--frames", "1" }.Concat(options).ToArray());
		foreach (Action step in run.Script)
		{
			step();
			Engine.Frame();
		}
		Engine.Run(run.Frames);
	}

	static string At(Vector3 p)
	{
		return string.Format(CultureInfo.InvariantCulture, "{0},{1}", p.x, UnityEngine.Screen.height - p.y);
	}

	static Vector3 Centre(GameObject obj)
	{
		var corners = new Vector3[4];
		((RectTransform)obj.transform).GetWorldCorners(corners);
		return (corners[0] + corners[2]) / 2;
	}

	static void Click(GameObject obj)
	{
		Then("--click", At(Centre(obj)));
	}

	static void Click(string name)
	{
		Click(GameObject.Find(name));
	}

	// A button of the menu bar.
	static GameObject Bar(string name)
	{
		return GameObject.Find("MainMenu").transform.FindChild("Content").FindChild(name).gameObject;
	}

	static string[] Names(Transform t)
	{
		return Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).name).ToArray();
	}

	static int OpenSubmenus
	{
		get { return Object.FindObjectsOfType<RectTransform>().Count(t => t.name == "SubMenu(Clone)"); }
	}

	static Component Mode
	{
		get { return GameObject.Find("Canvas").GetComponents<MonoBehaviour>().Last(); }
	}

	static TimeKeeper Clock
	{
		get { return Object.FindObjectOfType<TimeKeeper>(); }
	}

	static LaSkeleton Skeleton
	{
		get { return CSApplication.GetActors().Single().Skeleton; }
	}

	static Float3 Target(string name)
	{
		return Skeleton.GetLocalPosition(Skeleton.GetNodeID(name));
	}

	static void Near(Float3 expected, Float3 actual, float eps = 1e-3f)
	{
		Assert.True((expected - actual).Length() <= eps, "expected " + expected + ", got " + actual);
	}

	// The start as a program, with an example plug-in built into Plugins beside it: the menu bar
	// shows its entry (first, as the folder's plug-ins come first) and clicking Example, then Hello
	// below it, runs it.
	[Fact]
	public void StartShowsThePluginsOfTheProgramAndOfPluginsFolder()
	{
		string plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
		Directory.CreateDirectory(plugins);
		string output;
		try
		{
			var options = new CompilerParameters(new[] { typeof(CSMenuNode).Assembly.Location, typeof(UnityEngine.Debug).Assembly.Location }, Path.Combine(plugins, "Example.dll"));
			CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
				"[CSPlugin.CSLanguage(\"Example/Hello\")] public class HelloPlugin : CSPlugin.CSMenuCommandPlugin " +
				"{ public bool Execute() { UnityEngine.Debug.Log(\"Hello from a plug-in\"); return true; } }");
			Assert.Empty(built.Errors);
			string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
			var start = new ProcessStartInfo("mono", "\"" + host + "\" editor --wait 5 --click 50,15 --click 50,48");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process p = Process.Start(start);
			output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
		}
		finally
		{
			Directory.Delete(plugins, true);
		}

		string[] bar = output.Split('\n').Where(l => l.StartsWith("      ") && !l.StartsWith("       ") && l.Contains("CSSubMenuButtonBehaviour")).ToArray();
		Assert.Equal(new[] { "Example", "PoseEdit", "File", "MotionEdit", "View" }, bar.Select(l => l.Trim().Split(' ')[0]).ToArray());
		Assert.Contains("Hello from a plug-in", output);
	}

	// The program's plug-ins make the menu tree; a click on a bar button opens its submenu below
	// it, one on an entry with children opens the next beside it, one on another bar button closes
	// them first, a press elsewhere closes them all, and a leaf runs its plug-in and closes them.
	[Fact]
	public void ClicksOpenAndCloseSubmenusAndALeafRunsItsPlugin()
	{
		Open("--frames", "5");
		Transform bar = GameObject.Find("MainMenu").transform.FindChild("Content");
		Func<string, CSMenuNode> menu = name => Bar(name).GetComponent<CSSubMenuButtonBehaviour>().MenuNode;
		Assert.Equal(new[] { "File", "MotionEdit", "PoseEdit", "View" }, Names(bar).OrderBy(n => n).ToArray());
		Assert.Equal(new[] { "Import", "Export" }, menu("File").Children.Keys);
		Assert.Equal(new[] { "CMT Import", "CSCU Assembly" }, menu("File").Children["Import"].Children.Keys);
		Assert.Equal(new[] { "Anicon" }, menu("PoseEdit").Children.Keys);
		Assert.Equal(new[] { "MotionMirror", "Ragdoll", "MotionPath", "Constraint", "Offset" }, menu("MotionEdit").Children.Keys);
		Assert.Equal(new[] { "Tracking", "Dolly", "Orbit" }, menu("View").Children.Keys);

		Click(Bar("File"));
		Assert.Equal(1, OpenSubmenus);
		Assert.Equal(Centre(Bar("File")).x, Centre(GameObject.Find("Import")).x);
		Click("Import");
		Assert.Equal(2, OpenSubmenus);
		Assert.NotNull(GameObject.Find("CMT Import"));
		Assert.Equal(Centre(GameObject.Find("Import")).x + 100, Centre(GameObject.Find("CSCU Assembly")).x);
		Click(Bar("MotionEdit"));
		Assert.Equal(1, OpenSubmenus);
		Assert.NotNull(GameObject.Find("MotionMirror"));
		Then("--click", "600,500");
		Assert.Equal(0, OpenSubmenus);

		Click(Bar("PoseEdit"));
		Click("Anicon");
		Assert.Equal(0, OpenSubmenus);
		Assert.IsType<CSAniconEditMode>(Mode);
	}

	// Dropping a .cmt (File/Import/CMT Import) loads it into every character: the rigged
	// character's left foot target then follows the step.
	[Fact]
	public void DroppedCmtPlaysOnTheCharacters()
	{
		string step = Write("step.cmt", Cmt(Step(false)));
		Open(Write("rig.cscu", RiggedScene(null)), "--wait", "2", "--drop", step, "--frames", "10");
		Assert.Contains(step, log.ToString());
		Assert.Equal("step", CSApplication.GetActors().Single().Mixer.Clips.Single().Name);
		LaSkeleton rest = SkeletonTests.Build(false);
		float t = Clock.CurrentFrame60 / 60;
		Assert.InRange(t, 0.3f, 0.6f);
		Near(rest.GetLocalPosition(rest.GetNodeID("t_asi_l")) + new Float3(-1, 0.5f, 1) * t, Target("t_asi_l"));
	}

	// Dropping .cscu files (File/Import/CSCU Assembly) lists their cameras, characters, small
	// objects and BGs in combo boxes on the inspector; choosing items builds the scene from them:
	// the view switches to the chosen camera, the chosen character plays the motion of the one
	// chosen in the last box (from the same file), and the chosen BG is there.
	[Fact]
	public void DroppedCscuFilesAssembleAScene()
	{
		string a = Write("a.cscu", PartsScene("A")), b = Write("b.cscu", PartsScene("B"));
		Open("--wait", "3", "--drop", a + "," + b, "--frames", "2");
		Assert.IsType<CSCSCUAssemblyMode>(Mode);
		ComboBoxControl[] boxes = Object.FindObjectsOfType<ComboBoxControl>();
		Assert.Equal(new[] { "Base", "Cameras", "Characters", "SmallObject", "BG", "Characters" }, boxes.Select(c => c.Label));
		Func<int, string[]> items = i => boxes[i].Items.Select(item => item.Name).ToArray();
		Assert.Equal(new[] { a, b }, items(0));
		Assert.Equal(new[] { "Acam", "Bcam" }, items(1));
		Assert.Equal(new[] { "Achr", "Bchr", "Bchr2" }, items(2));
		Assert.Equal(new[] { "Acup", "Bcup" }, items(3));
		Assert.Equal(new[] { "Aroom", "Broom" }, items(4));
		Assert.Equal(items(2), items(5));

		Click(boxes[1]._button.gameObject);
		Click("Bcam");
		Camera view = CSApplication.FullScreenView.ViewCamera;
		Assert.Equal("_camera", view.name);
		Assert.False(GameObject.Find("Main Camera").GetComponent<Camera>().enabled);
		Then("--frames", "5");
		Assert.Equal(77f, view.GetComponent<CameraBehaviour>().Position.Value.X);

		Click(boxes[2]._button.gameObject);
		Click("Bchr");
		Click(boxes[5]._button.gameObject);
		Click("Bchr2");
		Click(boxes[4]._button.gameObject);
		Click("Broom");
		Assert.Equal("Broom", boxes[4]._button.GetComponentInChildren<UnityEngine.UI.Text>().text);
		CharacterBehaviour character = Object.FindObjectsOfType<CharacterBehaviour>().Last(c => c.name == "Bchr");
		Assert.Equal(2, Object.FindObjectsOfType<Transform>().Count(t => t.name == "_root"));
		LaFCurve arm = ((AnimNodeFCurve)((CharacterMotion)character.Actor.Mixer.Clips.Single().Motion.ExtData).MotionNodes.Single().Animations[(int)AnimTransform.EParam.rotz]).FCurve;
		Assert.Equal(45f, arm.Keys.Last().Value);
		Assert.Contains(Object.FindObjectsOfType<RoomObjectBehaviour>(), r => r.name == "Broom");
	}

	// MotionEdit/MotionMirror mirrors every clip of every character left to right: with the clock
	// held, the pose after it is the mirror image of the pose before (X negated, left and right
	// swapped); the left foot's step becomes the right foot's.
	[Fact]
	public void MotionMirrorTurnsThePoseIntoItsMirrorImage()
	{
		Open(Write("rig.cscu", RiggedScene(Cmt(Step(true)))), "--frames", "10");
		Clock.IsPause = true;
		Then();
		LaSkeleton skel = Skeleton;
		var before = skel.Nodes.ToDictionary(n => n.Name, n => skel.GetGlobalPosition(n.Name));
		Float3 left = Target("t_asi_l");

		Click(Bar("MotionEdit"));
		Click("MotionMirror");
		Then();
		Assert.Same(skel, Skeleton);
		Near(new Float3(-left.X, left.Y, left.Z), Target("t_asi_r"));
		foreach (SkeletonNode node in skel.Nodes.Where(n => n.CreationData != null))
		{
			Float3 mirror = before[node.CreationData.NameMirror];
			Near(new Float3(-mirror.X, mirror.Y, mirror.Z), skel.GetGlobalPosition(node.Name), 2e-3f);
		}
	}

	// CSApplication.ExportCMT writes the character's motion and placement; importing the file (a
	// drop) gives back the same clip with the same curves, and the same placement.
	[Fact]
	public void ExportedCmtImportsAsTheSameMotion()
	{
		Open(Write("rig.cscu", RiggedScene(Cmt(Step(true)))), "--frames", "5");
		CSActor actor = CSApplication.GetActors().Single();
		MotionClip played = actor.Mixer.Clips.Single();
		Float3 rotation = actor.RootTransform.Rotation.Value;
		string path = Path.Combine(folder, "out.cmt");
		Assert.True(CSApplication.ExportCMT(path, actor));
		actor.RootTransform.Rotation.Value = Float3.Zero;

		Then("--drop", path);
		MotionClip read = actor.Mixer.Clips.Single();
		Assert.NotSame(played, read);
		Assert.Equal("step", read.Name);
		Assert.Equal(rotation, actor.RootTransform.Rotation.Value);
		var a = ((CharacterMotion)played.Motion.ExtData).MotionNodes;
		var b = ((CharacterMotion)read.Motion.ExtData).MotionNodes;
		Assert.Equal(a.Select(n => n.Name), b.Select(n => n.Name));
		for (float frame = 0; frame <= 60; frame += 7.5f)
		{
			for (int i = 0; i < a.Count; i++)
			{
				Near(a[i].CalcPosition(frame), b[i].CalcPosition(frame));
				Near(a[i].CalcRotation(frame), b[i].CalcRotation(frame));
			}
		}
	}

	// PoseEdit/Anicon pauses the character and puts a marker on each of its seven targets; a drag
	// from a marker moves that target in the screen's plane and the skeleton solves onto it, and a
	// drag from elsewhere orbits the view camera.
	[Fact]
	public void AniconMarkersDragTargetsAndElsewhereOrbit()
	{
		Open(Write("rig.cscu", RiggedScene(Cmt(Step(true)))), "--frames", "5");
		Click(Bar("PoseEdit"));
		Click("Anicon");
		Then();
		Assert.True(CSApplication.GetActors().Single().IsPause);
		Transform markers = GameObject.Find("AniconRoot").transform;
		Assert.Equal(new[] { "T_HARA", "T_MUNE", "T_KUBI", "T_TE_R", "T_TE_L", "T_ASI_R", "T_ASI_L" }, Names(markers));
		LaSkeleton skel = Skeleton;
		Func<string, Vector3> render = name =>
		{
			Float3 p = skel.GetRenderMatrix(skel.GetNodeID(name)).Translation * ClipObject.UnitScale;
			return new Vector3(p.X, p.Y, -p.Z);
		};
		Assert.Equal(render("t_asi_l"), markers.FindChild("T_ASI_L").position);

		Camera gizmo = CSApplication.GizmoCamera;
		Vector3 from = gizmo.WorldToScreenPoint(markers.FindChild("T_ASI_L").position);
		Float3 foot = Target("t_asi_l");
		Then("--drag", At(from) + "," + At(from + new Vector3(20, 40, 0)));
		Float3 moved = Target("t_asi_l");
		Assert.True(moved.Y > foot.Y + 0.5f, "foot " + foot + " moved to " + moved);
		Near(render("t_asi_l"), markers.FindChild("T_ASI_L").position, 1e-3f);
		Vector3 to = gizmo.WorldToScreenPoint(markers.FindChild("T_ASI_L").position);
		Assert.Equal(from.x + 20, to.x, 0);
		Assert.Equal(from.y + 40, to.y, 0);
		Near(moved, skel.GetGlobalPosition("e_asi_l"), 0.05f);

		CameraBehaviour view = Camera.main.GetComponent<CameraBehaviour>();
		Float3 eye = view.Position.Value;
		Then("--drag", "800,600,900,600");
		Assert.Equal(moved, Target("t_asi_l"));
		Assert.NotEqual(eye, view.Position.Value);
		Assert.Equal((eye - view.Interest.Value).Length(), (view.Position.Value - view.Interest.Value).Length(), 2);
	}

	// View, a node with children, starts CSViewMode as well as opening its submenu. A left drag
	// off the menus then orbits the view camera about its interest, with Ctrl it pans (eye and
	// interest move together), with the right button held too it changes the field of view; the
	// gizmo camera follows the view camera. The camera's own input is off, as the editor turns it
	// off for the cameras it loads: without the mode a drag leaves it.
	[Fact]
	public void ViewModeOrbitsPansAndZoomsTheViewCamera()
	{
		Open("--frames", "5");
		CameraBehaviour view = Camera.main.GetComponent<CameraBehaviour>();
		Float3 eye = view.Position.Value, interest = view.Interest.Value;
		Then("--drag", "500,400,600,400");
		Assert.Equal(eye, view.Position.Value);

		Click(Bar("View"));
		Assert.Equal(1, OpenSubmenus);
		Assert.Equal("CSViewMode", Mode.GetType().Name);
		Then("--drag", "500,400,600,400");
		Assert.Equal(0, OpenSubmenus);
		Assert.Equal(interest, view.Interest.Value);
		Assert.NotEqual(eye, view.Position.Value);
		Assert.Equal((eye - interest).Length(), (view.Position.Value - interest).Length(), 2);

		eye = view.Position.Value;
		Then("--keydown", "LeftControl", "--drag", "500,400,600,450", "--keyup", "LeftControl");
		Assert.NotEqual(interest, view.Interest.Value);
		Near(eye - interest, view.Position.Value - view.Interest.Value);

		float fov = view.FovY.Value;
		Input.SetMouseButton(1, true);
		Then("--drag", "500,400,600,300");
		Input.SetMouseButton(1, false);
		Then();
		Assert.True(view.FovY.Value > fov);

		Camera gizmo = CSApplication.GizmoCamera;
		Assert.Equal(Camera.main.transform.position, gizmo.transform.position);
		Assert.Equal(Camera.main.transform.rotation, gizmo.transform.rotation);
		Assert.Equal(Camera.main.fieldOfView, gizmo.fieldOfView);
	}

	// A drag far down in View mode stops the view camera looking straight down on its interest;
	// a drag back up tilts it away from there again.
	[Fact]
	public void ViewModeTiltsBackFromThePole()
	{
		Open("--frames", "5");
		CameraBehaviour view = Camera.main.GetComponent<CameraBehaviour>();
		Click(Bar("View"));
		Then("--drag", "500,100,500,700");
		Float3 eye = view.Position.Value - view.Interest.Value;
		Assert.Equal(eye.Length(), eye.Y, 2);
		Then("--drag", "500,500,500,400");
		Assert.True(view.Position.Value.Y - view.Interest.Value.Y < eye.Y - 1);
	}

	// "A/B/C" makes or reuses one node a segment, with the argument on the last; adding a path
	// again replaces its argument unless the new one is null.
	[Fact]
	public void MenuNodePathsMakeOneNodeASegment()
	{
		var root = new CSMenuNode();
		root.Add("File/Import/CMT Import", 1);
		root.Add("File", 2);
		root.Add("File/Import/CSCU Assembly", 3);
		root.Add("File/Import/CMT Import", null);
		Assert.Equal(new[] { "File" }, root.Children.Keys);
		CSMenuNode file = root.Children["File"];
		Assert.Equal(2, file.Argument);
		Assert.Null(file.Children["Import"].Argument);
		Assert.Equal(new[] { "CMT Import", "CSCU Assembly" }, file.Children["Import"].Children.Keys);
		CSMenuNode cmt = file.Children["Import"].Children["CMT Import"];
		Assert.Equal(1, cmt.Argument);
		Assert.Equal("CMT Import", cmt.MenuName);
		root.Add("File/Import/CMT Import", 4);
		Assert.Equal(4, cmt.Argument);
	}

	public class Scene
	{
	}

	[CSLanguage("Tools/Sample"), CSLanguage("ja-JP", "ツール/見本"), CSPriority(3), CSExtension(".abc"), CSExtension(".xyz")]
	public class SamplePlugin : CSMenuCommandPlugin, CSImportPlugin
	{
		public bool Execute() { return true; }
		public bool Import(string filename) { return true; }
		[CSLanguage("Open it"), CSPriority(5)]
		public void Open(Scene scene) { }
		public virtual void Close(Scene scene) { }
		public void Other(string text) { }
	}

	public class PlainPlugin : CSPluginBase
	{
	}

	// The name is the language-free CSLanguage text (else the type's name), the local name the one
	// for the UI culture; the type comes from the first of the Import, Export, Persistent and
	// MenuCommand interfaces found (None without); the methods are the public non-virtual ones
	// taking one Scene.
	[Fact]
	public void PluginInfoReadsAttributesAndInterfaces()
	{
		CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
		System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
		CSPluginInfo info;
		try
		{
			info = new CSPluginInfo(typeof(SamplePlugin));
		}
		finally
		{
			System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
		}
		Assert.Equal("Tools/Sample", info.PluginName);
		Assert.Equal("ツール/見本", info.PluginLangName);
		Assert.Equal(3, info.Priority);
		Assert.Equal(CSPluginType.Import, info.PluginType);
		Assert.Equal(new[] { ".abc", ".xyz" }, info.Extensions.Select(e => e.Extension).OrderBy(e => e));
		CSPluginMethod method = info.Methods.Single();
		Assert.Equal("Open", method.MethodName);
		Assert.Equal("Open it", method.MenuName);
		Assert.Equal(5, method.Priority);

		var plain = new CSPluginInfo(typeof(PlainPlugin));
		Assert.Equal("PlainPlugin", plain.PluginName);
		Assert.Equal("PlainPlugin", plain.PluginLangName);
		Assert.Equal(CSPluginType.None, plain.PluginType);
		Assert.Equal(0, plain.Priority);
		Assert.Empty(plain.Extensions);
	}

	// A rule is a line of nine tokens (source, destination, parameter, scale x y z, offset x y z);
	// blank lines, lines whose first token starts with # and lines of other lengths are skipped,
	// and FindRule gives a source's first rule. The shipped rule files have each rule's way back,
	// and standard_mrf a rule onto every node of a character motion.
	[Fact]
	public void MirrorRulesAreLinesOfNineTokens()
	{
		var rules = new MotionMirrorRule();
		string text = "# pairs\n\n  t_te_l t_te_r etrn -1 1 1 0 0 0\n#t_x t_y rot 1 1 1 0 0 0\n" +
			"c_kosi c_kosi rot -1 -1 -1 0 180 0\nc_kosi\tother rot 1 1 1 0 0 0\nshort line\n";
		rules.Load(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))));
		Assert.Equal(new[] { "t_te_r", "c_kosi", "other" }, rules.Rules.Select(r => r.DstName));
		var rule = MotionMirrorRule.Rule.Identity;
		Assert.True(rules.FindRule("c_kosi", ref rule));
		Assert.Equal("c_kosi", rule.DstName);
		Assert.Equal("rot", rule.ParamName);
		Assert.Equal(new Float3(-1, -1, -1), rule.Scale);
		Assert.Equal(new Float3(0, 180, 0), rule.Offset);
		Assert.False(rules.FindRule("t_te_r", ref rule));

		foreach (string name in new[] { "standard_mrf", "finger_bb_mrf" })
		{
			var shipped = new MotionMirrorRule();
			using (var reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", name + ".txt")))
				shipped.Load(reader);
			foreach (MotionMirrorRule.Rule r in shipped.Rules)
				Assert.Contains(shipped.Rules, back => back.SrcName == r.DstName && back.DstName == r.SrcName && back.ParamName == r.ParamName);
			if (name == "standard_mrf")
				Assert.Equal(Enum.GetNames(typeof(AnimTransformID)).OrderBy(n => n), shipped.Rules.Select(r => r.DstName).OrderBy(n => n));
			else
				Assert.Equal(40, shipped.Rules.Count);
		}
	}

	static Node Bone(Node parent, string name, float x, float y, float z)
	{
		Node b = parent.AddChild("Bone");
		b.AddAttribute("name", name);
		b.AddChild("Scaling", Float3.One);
		b.AddChild("Rotation", Float3.Zero);
		b.AddChild("Translation", new Float3(x, y, z));
		return b;
	}

	// The builder's scene with its character rigged as a loadable character is (the "_bb_" bones
	// under __GroupRoot/__SkeletonRoot001, their lengths ten times those of SkeletonTests' model)
	// and playing the motion given (or else the builder's, which moves no target).
	public static byte[] RiggedScene(byte[] motion)
	{
		XmlTreeBinary tree = CscuBuilder.Scene();
		Node character = tree.Root.ChildNodes.First(n => n.Name == "Character");
		if (motion != null)
			character.ChildNodes.First(n => n.Name == "Motion").Value = motion;
		Node skeleton = Bone(character.ChildNodes.First(n => n.Name == "Bone"), "__SkeletonRoot001", 0, 0, 0);
		Node hips = Bone(skeleton, "hips_bb_", 0, 104, 0);
		Bone(hips, "hips_end_bb_", 0, -10, 0);
		Node spine2 = Bone(Bone(Bone(hips, "spine_bb_", 0, 5, 0), "spine1_bb_", 0, 5, 0), "spine2_bb_", 0, 10, 0);
		Bone(Bone(Bone(spine2, "neck_bb_", 0, 10, 0), "head_bb_", 0, 10, 0), "head_end_bb_", 0, 20, 0);
		foreach (string side in new[] { "right", "left" })
		{
			float s = side == "right" ? 1 : -1;
			Node foot = Bone(Bone(Bone(hips, side + "upleg_bb_", 0, -19, -2 * s), side + "leg_bb_", 0, -42, 0), side + "foot_bb_", 0, -40, 0);
			Bone(Bone(foot, side + "toebase_bb_", 0, 0, 13), side + "toebase_end_bb_", 0, 0, 6);
			Node hand = Bone(Bone(Bone(Bone(spine2, side + "shoulder_bb_", 0, 8, 3 * s), side + "arm_bb_", 0, 0, 15 * s), side + "forearm_bb_", 0, 0, 28 * s), side + "hand_bb_", 0, 0, 25 * s);
			for (int i = 1; i <= 4; i++)
				hand = Bone(hand, side + "handthumb" + i + "_bb_", 0, 0, (i == 1 ? 6 : 4) * s);
		}
		return CscuBuilder.Bytes(tree, "cscu0100");
	}

	// The builder's scene with its camera, character, small object and BG named (and aliased)
	// after prefix: "cam" (B's stands at x 77), "chr", "cup", "room"; B has a second character
	// "chr2" whose arm turns to 45 degrees instead of 90.
	public static byte[] PartsScene(string prefix)
	{
		XmlTreeBinary tree = CscuBuilder.Scene();
		foreach (Node n in tree.Root.ChildNodes.Where(n => n.Attributes["alias"] != null))
		{
			string name = prefix + n.Attributes["alias"].Value.TrimEnd('1');
			n.Attributes.RemoveAll(attribute => attribute.Name == "alias" || attribute.Name == "name");
			n.AddAttribute("alias", name);
			n.AddAttribute("name", name);
		}
		if (prefix == "B")
		{
			tree.Root.ChildNodes.First(n => n.Name == "Camera").ChildNodes.Single().Value = CscuBuilder.Motion("Camera", clip =>
				CscuBuilder.Curve(clip.AddChild("AnimInfo"), "Position", "X", 77f, 77f));
			Node second = tree.Root.ChildNodes.First(n => n.Name == "Character").Clone();
			second.Attributes.RemoveAll(attribute => attribute.Name == "alias" || attribute.Name == "name");
			second.AddAttribute("alias", "Bchr2");
			second.AddAttribute("name", "Bchr2");
			second.ChildNodes.First(n => n.Name == "Motion").Value = CscuBuilder.Motion("Actor", clip =>
			{
				clip.AddChild("AnimInfo");
				Node arm = clip.AddChild("Node");
				arm.AddAttribute("Name", "chr1_arm");
				CscuBuilder.Curve(arm, "Rotation", "Z", 0f, 45f);
			});
			tree.Root.ChildNodes.Add(second);
		}
		return CscuBuilder.Bytes(tree, "cscu0100");
	}

	// A character clip "step" over frames 0-60: the left foot's target steps (-1, 0.5, 1) from its
	// T-pose place (to the left, up and forward); with all, every other node of the motion is keyed
	// at frames 0 and 60 too, at random around its T-pose value (the switches at it).
	public static ActionMixer Step(bool all)
	{
		LaSkeleton skel = SkeletonTests.Build(false);
		var random = new System.Random(7);
		var nodes = new List<AnimTransform>();
		foreach (AnimTransformID id in Enum.GetValues(typeof(AnimTransformID)))
		{
			string name = id.ToString();
			if ((int)id >= 74 || (!all && name != "t_asi_l"))
				continue;
			var node = new AnimTransform { Name = name };
			bool rotation = (int)id >= 36;
			Float3 rest = rotation ? LaSkeleton3Sebo.GetConstNodeData(name).Rotation : skel.GetLocalPosition(skel.GetNodeID(name));
			float[] end = rotation || name != "t_asi_l" ? new float[3] : new[] { -1f, 0.5f, 1f };
			for (int axis = 0; axis < 3; axis++)
			{
				float[] move = name == "t_asi_l" || name.StartsWith("SW_") ? new[] { 0f, end[axis] } : Enumerable.Range(0, 2).Select(i => (float)(random.NextDouble() - 0.5) * (rotation ? 30 : 1)).ToArray();
				float value = axis == 0 ? rest.X : axis == 1 ? rest.Y : rest.Z;
				var param = (AnimTransform.EParam)((rotation ? (int)AnimTransform.EParam.rotx : (int)AnimTransform.EParam.posx) + axis);
				node.AddKeyFrame(param, 0, value + move[0]);
				node.AddKeyFrame(param, 60, value + move[1]);
				var curve = (AnimNodeFCurve)node.Animations[(int)param];
				curve.TargetName = rotation ? "Rotation" : "Translation";
				curve.TargetAxis = axis == 0 ? EAnimAxis.X : axis == 1 ? EAnimAxis.Y : EAnimAxis.Z;
				curve.FCurve.Keys.ForEach(k => k.Interp = FCurveInterpolation.Linear);
			}
			nodes.Add(node);
		}
		var clip = new MotionClip { Name = "step", TimeRange = new TimeRange(0, 60), MotionRange = new TimeRange(0, 60) };
		clip.Motion.ExtData = new CharacterMotion(nodes);
		var mixer = new ActionMixer();
		mixer.Clips.Add(clip);
		return mixer;
	}

	// A .cmt of the mixer's clips, the actor placed as ClipActor places it (scale 10, turned 180).
	public static byte[] Cmt(ActionMixer mixer)
	{
		var form = new LaTransformObj();
		form.Scaling.Value = Float3.One * 10;
		form.Rotation.Value = new Float3(0, 180, 0);
		string path = Path.GetTempFileName();
		CmtBinFileExporter.Export(path, mixer, form);
		byte[] bytes = File.ReadAllBytes(path);
		File.Delete(path);
		return bytes;
	}
}
