/*
 * Drives the desktop viewer through Program.Run with scripted clicks, drags and keys, then checks
 * the clock, audio, camera, GUI and registry state it leaves; the later facts build a TimeKeeper,
 * MotionClip, ActionMixer or ActionGUI directly, with no scene. Each test instance gets its own
 * temp folder holding the prefs file and two scene files built by SceneFile, and Dispose deletes
 * it. Open starts a new viewer scene with the first file dropped, and Then adds input and frames
 * to that same scene, so a test calls Open before any Then. Clock, Find, Text and Alpha look
 * objects up by name in whatever scene is current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SydeZa;
using UnityEngine;
using Xunit;
using Node = SydeZa.XmlTreeBinary.Node;
using Object = UnityEngine.Object;

// The desktop viewer through the start's viewer scene (screen 1024x768: buttons of 72 pixels, the
// bottom row centred at y 732, the top row from the right at y 36, the timeline at y 685 from x 70
// to 954), and the rules of its clock, hit tests and clip frames.
public class ViewerTests : IDisposable
{
	/// <summary>
	/// Each constant is an "x,y" point in the option format. The top row steps left by 72 from the
	/// right edge: 1024 - 36 = 988, 1024 - 108 = 916, 1024 - 180 = 844. The bottom row is 108 apart
	/// around Play at 512. Show at y 300 lies outside both panels, so clicking it is a plain tap on
	/// the view.
	/// </summary>
	const string Show = "500,300", Play = "512,732", Rewind = "404,732", Forward = "620,732", Return = "296,732",
		Repeat = "728,732", CameraButton = "988,36", Help = "916,36", Maximize = "844,36", Site = "100,40", Associate = "110,95";

	/// <summary>
	/// A fresh Guid per instance keeps each test's files and prefs apart from every other test's.
	/// </summary>
	readonly string folder = Path.Combine(Path.GetTempPath(), "viewertest_" + Guid.NewGuid().ToString("N"));
	readonly string one, two;
	readonly StringWriter log = new StringWriter();

	public ViewerTests()
	{
		Directory.CreateDirectory(folder);
		// Prefs written during a test, such as IsLoop, land in this folder, so every test starts
		// without saved values and they are deleted with it.
		PlayerPrefs.FilePath = Path.Combine(folder, "prefs.txt");
		one = Path.Combine(folder, "one.cscu");
		two = Path.Combine(folder, "two.cscu");
		// The first file carries its own WAV. The second has no audio node, and the Ogg copied
		// beside it as two.ogg is the 1.5 s clip DropReplacesTheScene expects.
		File.WriteAllBytes(one, SceneFile("こんにちは", true));
		File.WriteAllBytes(two, SceneFile("second", false));
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ViewerSilence.ogg"), Path.Combine(folder, "two.ogg"));
	}

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	// The viewer scene with the first file dropped after the first frame, then the options.
	void Open(params string[] options)
	{
		// The extra options come after the drop, so their clicks and waits act on the scene that
		// is already loaded. The log collects output such as the OpenURL line the site button
		// writes.
		Program.Run(new[] { "viewer", "--wait", "1", "--drop", one }.Concat(options).ToArray(), log);
	}

	// Goes on with the same scene: the options' input script, then their frames (10 unless given).
	static void Then(params string[] options)
	{
		// Each script step is followed by one frame of its own before the remaining frames run.
		Run run = new Run(new[] { "viewer" }.Concat(options).ToArray());
		foreach (Action step in run.Script)
		{
			step();
			Engine.Frame();
		}
		Engine.Run(run.Frames);
	}

	static TimeKeeper Clock
	{
		// The clock is looked up again on each read, so after a drop or a new Open it is the
		// current scene's TimeKeeper.
		get { return Object.FindObjectOfType<TimeKeeper>(); }
	}

	static Transform Find(string path)
	{
		string[] names = path.Split('/');
		// The first name is found among the active objects, and each later name is a direct child
		// of the one before.
		Transform t = GameObject.Find(names[0]).transform;
		foreach (string name in names.Skip(1))
			t = t.FindChild(name);
		return t;
	}

	static float Degrees(Quaternion q)
	{
		// This is the rotation angle of a unit quaternion. Abs makes q and -q give the same angle,
		// and Min keeps rounding just above 1 from turning Acos into NaN. For example, a 90 degree
		// turn has w = cos 45° ≈ 0.7071, so it gives 2 × 45 = 90.
		return 2 * Mathf.Acos(Mathf.Min(1, Mathf.Abs(q.w))) * Mathf.Rad2Deg;
	}

	static float Alpha
	{
		// The TimeText alpha stands for the GUI's visibility: 1 while it is shown, 0 once it is
		// hidden.
		get { return GameObject.Find("TimeText").GetComponent<GUIText>().color.a; }
	}

	// Seconds of the motions at the clock's time: the arm turns 90 degrees, the camera goes from z
	// 300 to 600 (-3 to -6 in the scene) and its FOV from 30 to 60, the cup's x from 0 to 120 (0
	// to 1.2), over frames 0-120 at 60 a second; the camera plays a frame behind.
	static void AssertFollowsMotions()
	{
		// At 60 motion frames a second, 90 degrees over 120 frames is 45 t, z goes -3 - 1.5 t, FOV
		// 30 + 15 t and the cup 0.6 t. The camera tolerances of 0.06 and 0.6 are a little over
		// 1/30 s of its motion (0.05 and 0.5), which leaves room for its frame of delay.
		float t = Clock.CurrentTime;
		Assert.InRange(Degrees(Find("chr1/__GroupRoot/chr1_root/chr1_arm").localRotation), 45 * t - 1.6f, 45 * t + 1.6f);
		Camera camera = Camera.main;
		Assert.InRange(camera.transform.localPosition.z, -(3 + 1.5f * t) - 0.06f, -(3 + 1.5f * t) + 0.06f);
		Assert.InRange(camera.fieldOfView, 30 + 15 * t - 0.6f, 30 + 15 * t + 0.6f);
		Assert.InRange(Find("cup/__GroupRoot").localPosition.x, 0.6f * t - 0.02f, 0.6f * t + 0.02f);
	}

	[Fact]
	public void CommandLineFileOpensAndPlays()
	{
		// The host runs as a separate mono process with the file as its argument. HOME points at
		// the temp folder so its prefs stay there.
		string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + host + "\" viewer \"" + one + "\" --frames 20");
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		start.Environment["HOME"] = folder;
		Process p = Process.Start(start);
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		Assert.Equal("", p.StandardError.ReadToEnd());

		string[] lines = output.Split('\n');
		// Exactly one exception line may appear, and it must be the FindWindow call into user32,
		// which fails in one of two ways on a host without that library.
		Assert.Single(lines, l => l.StartsWith("Exception:"));
		Assert.Contains(lines, l => l.StartsWith("Exception: System.EntryPointNotFoundException: FindWindow") || l.StartsWith("Exception: System.DllNotFoundException: user32"));
		Assert.Contains(lines, l => l.StartsWith("_root [active]") && l.Contains("TimeKeeper, AudioSource"));
		Assert.Contains(lines, l => l.StartsWith("  caption [active]") && l.Contains("GUIText(text \"こんにちは\")"));
		Assert.Contains(lines, l => l.StartsWith("RequestText [inactive]"));
		// A main camera still at (0, 1, -10) would mean the scene's camera motion never moved it.
		Assert.DoesNotContain(lines, l => l.StartsWith("Main Camera") && l.Contains("pos=(0.0, 1.0, -10.0)"));
	}

	[Fact]
	public void OpenedFilePlaysAlongItsMotions()
	{
		Open();
		TimeKeeper clock = Clock;
		// StartFrame 15 and EndFrame 60 at 30 a second give 0.5 and 2 s. About 11 frames of 1/30 s
		// later, the clock reads roughly 0.87.
		Assert.Equal(0.5f, clock.StartTime);
		Assert.Equal(2f, clock.EndTime);
		Assert.InRange(clock.CurrentTime, 0.8f, 0.9f);
		AudioSource audio = clock.GetComponent<AudioSource>();
		Assert.True(audio.isPlaying);
		// The audio position is the clock's time less the start time, so 0.87 s on the clock is
		// 0.37 s into the WAV.
		Assert.Equal(clock.CurrentTime - clock.StartTime, audio.time, 3);
		AssertFollowsMotions();
		Assert.Equal("こんにちは", GameObject.Find("caption").GetComponent<GUIText>().text);
		// The caption's horizontalalign is 1: left.
		Assert.Equal(TextAlignment.Left, GameObject.Find("caption").transform.GetComponentInChildren<TextMesh>().alignment);
		// At about 0.85 s the Layout curve is at frame 51 of 60 a second, still before 60, so the
		// first layout with no offset applies.
		Assert.Equal(0f, Find("room/__GroupRoot/room_root/room_arm").localPosition.z);
		Assert.Equal("skin.png", Find("room/__GroupRoot/room_bodyMesh").GetComponent<Renderer>().sharedMaterials[0].mainTexture.name);

		Then("--frames", "10");
		Assert.InRange(clock.CurrentTime, 1.15f, 1.25f);
		AssertFollowsMotions();
		// Ten frames later, 1.2 s is frame 72, past 60, so the second layout's offset of 5 shows
		// as -5 in the scene.
		Assert.Equal(-5f, Find("room/__GroupRoot/room_root/room_arm").localPosition.z, 4);
	}

	[Fact]
	public void DropReplacesTheScene()
	{
		// The second file is dropped 10 frames after the first. The Single checks prove that the
		// first scene's clock and character were removed and not kept beside the new ones.
		Open("--wait", "10", "--drop", two);
		Assert.Single(Object.FindObjectsOfType<TimeKeeper>());
		Assert.Single(Object.FindObjectsOfType<CharacterBehaviour>());
		Assert.Equal("second", GameObject.Find("caption").GetComponent<GUIText>().text);
		AudioSource audio = Clock.GetComponent<AudioSource>();
		Assert.Equal(1.5f, audio.clip.length, 2);
		Assert.True(audio.isPlaying);
		// A time back near 0.8 shows that the clock restarted from the new file's start rather
		// than carrying on.
		Assert.InRange(Clock.CurrentTime, 0.75f, 0.9f);
		AssertFollowsMotions();
	}

	static GUIText Text(string name)
	{
		return GameObject.Find(name).GetComponent<GUIText>();
	}

	// Whether the main camera is where the camera motion puts it at the clock's time.
	static bool CameraFollows()
	{
		// The camera motion has no x movement, so an x away from 0 means the manual camera has
		// moved it.
		float z = -(3 + 1.5f * Clock.CurrentTime);
		return Mathf.Abs(Camera.main.transform.localPosition.z - z) < 0.06f && Mathf.Abs(Camera.main.transform.localPosition.x) < 0.001f;
	}

	[Fact]
	public void PlayPauseSpeedStepsAndReturn()
	{
		// Show reveals the GUI, and the 15 frames of waiting come before a button is clicked.
		Open("--click", Show, "--wait", "15", "--click", Play);
		TimeKeeper clock = Clock;
		Assert.True(clock.IsPause);
		float paused = clock.CurrentTime;
		Then();
		Assert.Equal(paused, clock.CurrentTime);

		Then("--click", Play);
		Assert.False(clock.IsPause);
		Assert.True(clock.CurrentTime > paused);

		// Forward steps the speed 1 → 1.2 → 1.5, and the audio pitch and the PlaySpeed label
		// follow it.
		Then("--click", Forward);
		Assert.Equal(1.2f, clock.PlaySpeed);
		Then("--click", Forward);
		Assert.Equal(1.5f, clock.PlaySpeed);
		Assert.Equal(1.5f, clock.GetComponent<AudioSource>().pitch);
		Assert.Equal("x1.5", Text("PlaySpeed").text);
		// From a forward speed, Rewind first jumps to -1 and then steps to -1.2.
		Then("--click", Rewind);
		Assert.Equal(-1f, clock.PlaySpeed);
		Then("--click", Rewind);
		Assert.Equal(-1.2f, clock.PlaySpeed);

		// With no frames after the click, the return leaves the time within two frames of the 0.5
		// s start and resets the speed to 1.
		Then("--click", Return, "--frames", "0");
		Assert.Equal(1f, clock.PlaySpeed);
		Assert.InRange(clock.CurrentTime, 0.5f, 0.5f + 2 / 30f);
	}

	[Fact]
	public void RepeatIsKeptAcrossRuns()
	{
		// Looping starts on, so one click turns it off and saves 0 under IsLoop.
		Open("--click", Show, "--wait", "15", "--click", Repeat);
		Assert.False(Clock.IsLoop);
		Assert.Equal(0, PlayerPrefs.GetInt("IsLoop", 1));

		// The second Open reads the same prefs file, so loop stays off for both the clock and its
		// AudioSource until another click saves 1.
		Open();
		Assert.False(Clock.IsLoop);
		Assert.False(Clock.GetComponent<AudioSource>().loop);
		Then("--click", Show, "--wait", "15", "--click", Repeat);
		Assert.True(Clock.IsLoop);
		Assert.Equal(1, PlayerPrefs.GetInt("IsLoop", 0));
	}

	[Fact]
	public void TimelineDragSeeksAndKeepsThePauseState()
	{
		// From x 100 to 512 on the bar from 70 to 954: half way, 0.5 + 0.5 * 1.5 s.
		Open("--click", Show, "--wait", "15", "--drag", "100,685,512,685", "--frames", "0");
		Assert.InRange(Clock.CurrentTime, 1.25f, 1.25f + 1 / 30f);
		Assert.False(Clock.IsPause);
		// The audio seeks with the clock: 1.25 - 0.5 = 0.75 s.
		Assert.Equal(0.75f, Clock.GetComponent<AudioSource>().time, 1);

		// Play pauses first, and a seek to the bar's right end leaves it paused at the 2 s end.
		// The label counts from the start, so 1.5 s shows as 00:01.
		Then("--click", Play, "--drag", "512,685,954,685", "--frames", "0");
		Assert.Equal(2f, Clock.CurrentTime);
		Assert.True(Clock.IsPause);
		Assert.Equal("00:01", Text("TimeText").text);
	}

	[Fact]
	public void CameraHelpMaximizeAndSiteButtons()
	{
		// The camera button switches the manual camera on, and a second click returns to the
		// motion.
		Open("--click", Show, "--wait", "15", "--click", CameraButton);
		Assert.False(CameraFollows());
		Then("--wait", "15", "--click", CameraButton);
		Assert.True(CameraFollows());

		Then("--wait", "15", "--click", Help);
		// While help shows, the GUI is hidden (alpha 0). A tap removes help and shows the GUI
		// again.
		Assert.True(GameObject.Find("HelpMouse") != null);
		Assert.Equal(0f, Alpha);
		Then("--click", Show);
		Assert.Null(GameObject.Find("HelpMouse"));
		Assert.Equal(1f, Alpha);

		Then("--wait", "15", "--click", Maximize);
		Assert.True(Screen.fullScreen);
		// In full screen the width is 1920, so the maximize button moves to 1920 - 180 = 1740, the
		// same offset as 844 on 1024.
		Assert.Equal(1920, Screen.width);
		Then("--wait", "15", "--click", "1740,36");
		Assert.False(Screen.fullScreen);
		Assert.Equal(1024, Screen.width);

		Then("--wait", "15", "--click", Site);
		// The site button's OpenURL is recorded in the log that Open passed in.
		Assert.Contains("OpenURL: http://viewer.example/", log.ToString());
	}

	[Fact]
	public void GuiHidesWhenIdleAndATapShowsIt()
	{
		Open("--click", Show);
		Assert.Equal(1f, Alpha);
		// After the first wait the GUI is still shown; 30 more idle frames hide it.
		Then("--wait", "100");
		Assert.Equal(1f, Alpha);
		Then("--wait", "30");
		Assert.Equal(0f, Alpha);
		Then("--click", Show);
		Assert.Equal(1f, Alpha);
	}

	[Fact]
	public void ManualCamera()
	{
		Open();
		Assert.True(CameraFollows());
		Camera camera = Camera.main;
		Vector3 interest = new Vector3(0, 0.6f, 0);

		// A drag orbits around the point of interest, going on a while after the release.
		Then("--drag", "300,300,500,300", "--frames", "0");
		// The distance to the point of interest is taken right after the release, and the orbit
		// that carries on must keep it to three places.
		float distance = (camera.transform.localPosition - interest).magnitude;
		Then("--wait", "60");
		Assert.False(CameraFollows());
		Assert.True(Mathf.Abs(camera.transform.localPosition.x) > 0.5f);
		Assert.Equal(distance, (camera.transform.localPosition - interest).magnitude, 3);

		// Ctrl+drag pans: the view turns no further.
		Vector3 before = camera.transform.localPosition;
		Quaternion turn = camera.transform.localRotation;
		Then("--keydown", "LeftControl", "--drag", "300,300,400,300", "--keyup", "LeftControl");
		Assert.True((camera.transform.localPosition - before).magnitude > 0.1f);
		// The view's turn relative to before the pan must stay under 0.01 degrees.
		Assert.True(Degrees(Quaternion.Inverse(turn) * camera.transform.localRotation) < 0.01f);

		// A right drag to the left and down narrows the field of view.
		float fov = camera.fieldOfView;
		Then("--rdrag", "400,300,300,400");
		Assert.True(camera.fieldOfView < fov - 10);

		// The player has locked the camera mode, so 6 s idle keep it manual; a double-click
		// returns to the camera motion.
		Vector3 still = camera.transform.localPosition;
		// 180 frames at 30 a second are the 6 s of idleness.
		Then("--wait", "180");
		Assert.Equal(still, camera.transform.localPosition);
		// Two taps in consecutive script steps make the double-click.
		Then("--click", Show, "--click", Show);
		Assert.True(CameraFollows());
	}

	[Fact]
	public void AssociationButtonsFollowTheRegistry()
	{
		// Associations are written per user under HKCU\Software\Classes. The test requires that
		// .cscu has no key at the start.
		const string classes = @"Software\Classes\";
		Open("--frames", "1");
		AssociateCSCU associate = Object.FindObjectOfType<AssociateCSCU>();
		string progId = associate.productName;
		Assert.Null(Registry.CurrentUser.OpenSubKey(classes + ".cscu"));
		// This is recorded so that cleanup removes the Classes key only if the test created it.
		bool hadClasses = Registry.CurrentUser.OpenSubKey(classes) != null;
		try
		{
			Assert.True(associate.buttonApply.activeSelf);
			Assert.False(associate.buttonRelease.activeSelf);

			Then("--click", Associate);
			Assert.Equal(progId, Registry.CurrentUser.OpenSubKey(classes + ".cscu").GetValue(""));
			string command = (string)Registry.CurrentUser.OpenSubKey(classes + progId + @"\shell\open\command").GetValue("");
			// The open command must end by passing the file as %1 to the quoted executable.
			Assert.EndsWith(".exe\" %1", command);
			Assert.NotNull(Registry.CurrentUser.OpenSubKey(classes + progId + @"\DefaultIcon").GetValue(""));
			Assert.False(associate.buttonApply.activeSelf);
			Assert.True(associate.buttonRelease.activeSelf);

			// A second click on the same spot releases the association: both keys go, and the
			// buttons swap back.
			Then("--click", Associate);
			Assert.Null(Registry.CurrentUser.OpenSubKey(classes + ".cscu"));
			Assert.Null(Registry.CurrentUser.OpenSubKey(classes + progId));
			Assert.True(associate.buttonApply.activeSelf);
			Assert.False(associate.buttonRelease.activeSelf);
		}
		finally
		{
			// These deletions run even when an assert fails, and the false argument makes them
			// pass over keys that are already gone.
			Registry.CurrentUser.DeleteSubKeyTree(classes + ".cscu", false);
			Registry.CurrentUser.DeleteSubKeyTree(classes + progId, false);
			if (!hadClasses)
				Registry.CurrentUser.DeleteSubKeyTree(classes, false);
		}
	}

	[Fact]
	public void EscapeLeavesFullScreen()
	{
		Open("--click", Show, "--wait", "15", "--click", Maximize);
		Assert.True(Screen.fullScreen);
		Then("--key", "Escape");
		Assert.False(Screen.fullScreen);
	}

	// A clock alone from 1 s to 2 s, frames of 0.25 s.
	static TimeKeeper NewClock()
	{
		// A frame time of 0.25 s is exact in binary, so the clock tests below can compare times
		// with Equal.
		Engine.Reset();
		Engine.FrameTime = 0.25f;
		TimeKeeper clock = new GameObject("TimeKeeper").AddComponent<TimeKeeper>();
		clock.StartTime = 1;
		clock.EndTime = 2;
		return clock;
	}

	[Fact]
	public void ClockLoopsClampsAndGoesAtItsSpeed()
	{
		TimeKeeper clock = NewClock();
		// 1.875 + 0.25 = 2.125 is past the 2 s end, so the clock wraps by the 1 s length to 1.125,
		// and 1.125 × 60 = 67.5.
		clock.CurrentTime = 1.875f;
		Engine.Frame();
		Assert.Equal(1.125f, clock.CurrentTime);
		Assert.Equal(67.5f, clock.CurrentFrame60);

		clock.PlaySpeed = -2;
		Engine.Frame();
		// At speed -2 a frame goes back 0.5: 1.125 - 0.5 = 0.625 is before the start, so it wraps
		// to 1.625.
		Assert.Equal(1.625f, clock.CurrentTime);

		clock.PlaySpeed = 1;
		clock.IsLoop = false;
		// Without looping, 1.625 → 1.875 → 2.125 clamps to the 2 s end and pauses, and the next
		// frame leaves it there.
		Engine.Run(2);
		Assert.Equal(2f, clock.CurrentTime);
		Assert.True(clock.IsPause);
		Engine.Frame();
		Assert.Equal(2f, clock.CurrentTime);
	}

	[Fact]
	public void ClockFollowsItsAudioFromTheStartTime()
	{
		TimeKeeper clock = NewClock();
		AudioSource audio = clock.gameObject.AddComponent<AudioSource>();
		// 8000 samples at 8000 a second make a 1 s clip, the same length as the clock's 1 to 2 s
		// range.
		audio.clip = AudioClip.Create("a", 8000, 1, 8000, false, false);
		clock.SendMessage("AudioPlay");
		clock.PlaySpeed = 2;
		Assert.Equal(2f, audio.pitch);
		Engine.Frame();
		// At speed 2 one frame moves 0.5 s: 1 + 0.5 = 1.5.
		Assert.Equal(1.5f, clock.CurrentTime);
		clock.CurrentTime = 1.25f;
		// Setting the time seeks the audio to the time less the start: 1.25 - 1 = 0.25.
		Assert.Equal(0.25f, audio.time);
		Engine.Frame();
		Assert.Equal(1.75f, clock.CurrentTime);
	}

	[Fact]
	public void ClockLabels()
	{
		TimeKeeper clock = NewClock();
		clock.FrameRate = 30;
		// At 30 a second, labels at frames 30, 60 and 90 fall at 1, 2 and 3 s.
		TimeLineLabel a = new TimeLineLabel("a", 30), b = new TimeLineLabel("b", 60), c = new TimeLineLabel("c", 90);
		clock.Labels.AddRange(new[] { a, b, c });

		clock.LabelJumpEnable = true;
		Assert.Equal(1f, clock.EndTime);
		// With jumping on, choosing b moves the time to b and runs from b to the next label c. The
		// last label, c, leaves the end at 2 even though its start is 3.
		clock.CurrentLabel = b;
		Assert.Equal(2f, clock.CurrentTime);
		Assert.Equal(2f, clock.StartTime);
		Assert.Equal(3f, clock.EndTime);
		clock.CurrentLabel = c;
		Assert.Equal(3f, clock.StartTime);
		Assert.Equal(2f, clock.EndTime);

		clock.LabelJumpEnable = false;
		// With jumping off, choosing a leaves the time at 3 and puts the start back to 1.
		clock.CurrentLabel = a;
		Assert.Equal(3f, clock.CurrentTime);
		Assert.Equal(1f, clock.StartTime);
	}

	[Fact]
	public void ClipFrames()
	{
		MotionClip clip = new MotionClip();
		clip.TimeRange = new TimeRange(10, 20);
		clip.MotionRange = new TimeRange(0, 40);
		// Frames 10-20 map linearly onto motion frames 0-40, so 15 gives (15 - 10) / 10 × 40 = 20.
		// Frames outside the range clamp to 0 and 40.
		Assert.Equal(20f, clip.GetMotionFrame(15));
		Assert.Equal(0f, clip.GetMotionFrame(5));
		Assert.Equal(40f, clip.GetMotionFrame(25));

		ActionMixer mixer = new ActionMixer();
		MotionClip next = new MotionClip();
		next.TimeRange = new TimeRange(20, 30);
		mixer.Clips.Add(clip);
		mixer.Clips.Add(next);
		// A clip holds frames from its start up to, but not including, its end: 20 already belongs
		// to next, and 30 and 9 belong to no clip.
		Assert.Same(clip, mixer.GetCurrentFrameClip(19.9f));
		Assert.Same(next, mixer.GetCurrentFrameClip(20));
		Assert.Null(mixer.GetCurrentFrameClip(30));
		Assert.Null(mixer.GetCurrentFrameClip(9));
	}

	[Fact]
	public void ClipOffsetAfterClipWithoutBlend()
	{
		// A clip without a transition followed by one with a CharacterTransition, each with an
		// empty CharacterMotion. The test passes as long as UpdateClipOffset throws nothing.
		ActionMixer mixer = new ActionMixer();
		foreach (bool blend in new[] { false, true })
		{
			MotionClip clip = new MotionClip();
			clip.Motion.ExtData = new CharacterMotion(new System.Collections.Generic.List<AnimTransform>());
			clip.Transition = blend ? new CharacterTransition() : null;
			mixer.Clips.Add(clip);
		}
		mixer.UpdateClipOffset();
	}

	[Fact]
	public void GuiBatchGrowsFromOneToSixteenQuads()
	{
		GameObject obj = new GameObject("GUI");
		ActionGUIBatch batch = new ActionGUIBatch();
		batch.Setup(obj, new Material(Shader.Find("Unlit/Transparent")));
		batch.guiItems.Add(new ActionGUI());
		// The first Update runs with one item before the batch has to grow to 16.
		batch.Update();
		for (int i = 0; i < 15; i++)
			batch.guiItems.Add(new ActionGUI());
		batch.Update();
		// 16 quads of 4 vertices each make 64.
		Assert.Equal(64, obj.GetComponent<MeshFilter>().sharedMesh.vertexCount);
	}

	[Fact]
	public void GuiHitTests()
	{
		ActionGUI quad = new ActionGUI();
		quad.Size = new Vector2(10, 4);
		quad.SetCorner(Corner.LeftBottom, Vector2.zero);
		// Both corners of the 10 by 4 quad count as on it, so the edges are inclusive.
		Assert.True(quad.IsOn(new Vector2(0, 0)));
		Assert.True(quad.IsOn(new Vector2(10, 4)));
		Assert.False(quad.IsOn(new Vector2(10.1f, 2)));
		// 11.5 counts and 12.5 doesn't, so a widening of 0.2 reaches at least 1.5 and less than
		// 2.5 past the edge at 10.
		Assert.True(quad.IsOnWide(new Vector2(11.5f, 2), 0.2f));
		Assert.False(quad.IsOnWide(new Vector2(12.5f, 2), 0.2f));

		// The play button spans x 476-548 and y 696-768 (but the timeline's reach, y 667-703, comes
		// first), the top panel y 0-72, the bottom panel y 660-768.
		Open("--click", Show, "--wait", "15", "--click", "475,720");
		// x 475 misses the play button by one pixel, so the click is a tap and the clock keeps
		// playing; 477 hits it and pauses.
		Assert.False(Clock.IsPause);
		Then("--click", "477,720");
		Assert.True(Clock.IsPause);
		// A drag at y 60 lies within the top panel, so it doesn't orbit the camera.
		Then("--click", Play, "--wait", "15", "--drag", "300,60,500,60");
		Assert.True(CameraFollows());
		// y 668 is inside the timeline's reach, so the drag seeks to the bar's middle, 1.25 s.
		Then("--drag", "100,668,512,668", "--frames", "0");
		Assert.InRange(Clock.CurrentTime, 1.25f, 1.25f + 1 / 30f);
		// y 666 is above that reach but still in the bottom panel: no seek, and the clock only
		// advances during the drag's own steps, about 7 frames.
		Then("--drag", "100,666,512,666", "--frames", "0");
		Assert.InRange(Clock.CurrentTime, 1.25f + 6 / 30f, 1.25f + 8 / 30f);
		Assert.True(CameraFollows());
		// At y 658, above the bottom panel, the same drag orbits the camera.
		Then("--wait", "15", "--drag", "100,658,512,658");
		Assert.False(CameraFollows());
	}

	// The builder's scene played from frame 15 to 60 at 30 fps (0.5 s to 2 s) with a 1.5 s WAV, or
	// without audio; its BG has two layouts (the second moves room_arm 5 along z, chosen by the
	// Layout curve from frame 60 on) and a material preset; the caption shows text.
	public static byte[] SceneFile(string caption, bool withAudio)
	{
		XmlTreeBinary tree = CscuBuilder.Scene();
		Node scene = Child(tree.Root, "Scene");
		Child(scene, "StartFrame").Value = 15f;
		Child(scene, "EndFrame").Value = 60f;
		Node audio = Child(tree.Root, "Audio");
		if (withAudio)
			Child(audio, "WavFile").Value = CscuBuilder.Wav(new short[8000 * 3 / 2]);
		else
			tree.Root.ChildNodes.Remove(audio);

		Node bg = tree.Root.ChildNodes.First(n => n.Name == "BG");
		Child(bg, "Motion").Value = CscuBuilder.Motion("General", clip =>
			CscuBuilder.Curve(clip.AddChild("AnimInfo"), "Layout", null, 0f, 1f));
		Node layouts = bg.AddChild("LayoutPresetList");
		Matrix44 moved = Matrix44.Identity;
		moved.M43 = 5;
		foreach (Matrix44 m in new[] { Matrix44.Identity, moved })
		{
			Node p = layouts.AddChild("LayoutPreset");
			// Count already includes the node just added, so the presets are named layout1 and
			// layout2.
			p.AddAttribute("Name", "layout" + layouts.ChildNodes.Count);
			p.AddChild("NodeUUIDs", new[] { "room_arm-uuid" });
			p.AddChild("OffsetMatrices", new[] { m });
			p.AddChild("InvisibleList", new string[0]);
		}
		Node material = bg.AddChild("MaterialPresetList").AddChild("MaterialPreset");
		material.AddAttribute("Name", "skin");
		material.AddChild("MaterialNames", new[] { "room_bodyMaterial" });
		material.AddChild("TextureNames", new[] { "skin.png" });

		Node data = tree.Root.ChildNodes.First(n => n.Name == "Caption");
		Child(data, "Motion").Value = CscuBuilder.Motion("General", clip =>
		{
			clip.AddChild("AnimInfo");
			Node d = clip.AddChild("AdditionalData");
			foreach (string key in CscuBuilder.CaptionKeys)
				Named(d, "Data", "Name", key).Value = key.StartsWith("use") ? "0" : "1";
			Named(d, "Data", "Name", "text").Value = caption;
		});
		return CscuBuilder.Bytes(tree, "cscu0100");
	}

	static Node Child(Node parent, string name)
	{
		// First throws when no child has that name, so a builder tree without the node fails here.
		return parent.ChildNodes.First(n => n.Name == name);
	}

	static Node Named(Node parent, string element, string attribute, string name)
	{
		// This always adds a new element, even when one with the same name already exists.
		Node n = parent.AddChild(element);
		n.AddAttribute(attribute, name);
		return n;
	}
}
