using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Server;
using SydeZa;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The authoring player through the start's zalvarix scene, against the content server stand-in
// (reached as a proxy): the LOAD field, the MP3 made with ffmpeg, the thumbnail and animated SVG
// uploads, and the player controls (screen 1024x768, laid out as in the desktop viewer).
public class ZalvarixTests : IDisposable
{
	const string Field = "100,16", Load = "250,16", Show = "500,300", Play = "512,732", Rewind = "404,732",
		Forward = "620,732", Return = "296,732", Repeat = "728,732", CameraButton = "988,36", Help = "916,36",
		Maximize = "844,36", Site = "100,40";

	readonly string folder = Path.Combine(Path.GetTempPath(), "zalvarixtest_" + Guid.NewGuid().ToString("N"));
	readonly string content, work;
	readonly string oldDirectory = Environment.CurrentDirectory;
	readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;
	readonly ContentServer server = new ContentServer();
	readonly StringWriter serverLog = new StringWriter();
	readonly StringWriter log = new StringWriter();

	public ZalvarixTests()
	{
		content = Path.Combine(folder, "content");
		work = Path.Combine(folder, "work");
		Directory.CreateDirectory(content);
		Directory.CreateDirectory(work);
		Environment.CurrentDirectory = work;
		PlayerPrefs.FilePath = Path.Combine(folder, "prefs.txt");
		File.WriteAllBytes(Path.Combine(content, "cs7.cscu"), ViewerTests.SceneFile("seven", true));
		server.Log = serverLog;
		server.Start(content, 0);
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
	}

	public void Dispose()
	{
		server.Stop();
		WebRequest.DefaultWebProxy = oldProxy;
		Environment.CurrentDirectory = oldDirectory;
		Directory.Delete(folder, true);
	}

	// The zalvarix scene built as the start builds it (cache folder in the test's folder), then
	// the options' input script.
	void Open(params string[] options)
	{
		Engine.Reset();
		Engine.Log = log;
		Application.temporaryCachePath = Path.Combine(folder, "cache");
		Run run = new Run(new[] { "zalvarix", "--frames", "0" }.Concat(options).ToArray());
		Engine.LoadScene(() => Scenes.Builders["zalvarix"](run));
		foreach (Action step in run.Script)
		{
			step();
			Engine.Frame();
		}
	}

	// Goes on with the same scene: the options' input script, then their frames (10 unless given),
	// off the clock.
	static void Then(params string[] options)
	{
		Engine.RealTime = false;
		Run run = new Run(new[] { "zalvarix" }.Concat(options).ToArray());
		foreach (Action step in run.Script)
		{
			step();
			Engine.Frame();
		}
		Engine.Run(run.Frames);
	}

	// Frames go on on the clock (10 s at most) until the condition holds.
	static void Until(Func<bool> done)
	{
		Engine.RealTime = true;
		for (int i = 0; i < 300 && !done(); i++)
			Engine.Frame();
		Assert.True(done());
	}

	static bool Loaded()
	{
		return GameObject.Find("TextLoading").GetComponent<GUIText>().text == "スタート";
	}

	bool Uploaded(string field)
	{
		lock (server)
			return serverLog.ToString().Contains(": " + field + " = ");
	}

	static TimeKeeper Clock
	{
		get { return Object.FindObjectOfType<TimeKeeper>(); }
	}

	// Whether the main camera is where the file's camera motion puts it at the clock's time.
	static bool CameraFollows()
	{
		return Mathf.Abs(Camera.main.transform.localPosition.z + 3 + 1.5f * Clock.CurrentTime) < 0.06f;
	}

	[Fact]
	public void LoadFieldLoadsTheTypedIdPlaysItAndKeepsACopy()
	{
		Open("--click", Field, "--type", "cs7", "--click", Load);
		Assert.Equal("cs7", PlayerPrefs.GetString("VIDEO"));

		Until(Loaded);
		Assert.Contains("GET http://content.example/cs7.cscu", serverLog.ToString());
		Assert.False(PlayerPrefs.HasKey("VIDEO"));
		Assert.Equal("cs7", PlayerPrefs.GetString("PREV"));
		Assert.Equal(File.ReadAllBytes(Path.Combine(content, "cs7.cscu")), File.ReadAllBytes(Path.Combine(folder, "cachecs7", "content.cscu")));
		Assert.True(Clock.IsPause);

		Then("--click", Show);
		Assert.False(Clock.IsPause);
		Assert.True(Clock.GetComponent<AudioSource>().isPlaying);
		Assert.InRange(Clock.CurrentTime, 0.75f, 0.9f);
		Assert.Equal("seven", GameObject.Find("caption").GetComponent<GUIText>().text);
	}

	[Fact]
	public void WindowsEditorMakesAnMp3OfTheOggAndUploadsIt()
	{
		Directory.CreateDirectory(Path.Combine(work, "ffmpeg", "bin"));
		Process.Start("ln", "-s /usr/bin/ffmpeg ffmpeg/bin/ffmpeg.exe").WaitForExit();
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ViewerSilence.ogg"), Path.Combine(content, "cs7.ogg"));
		PlayerPrefs.SetString("VIDEO", "cs7");

		Open("--platform", "WindowsEditor");
		Until(Loaded);
		Assert.Contains("GET http://content.example/cs7.ogg", serverLog.ToString());
		Assert.Contains("POST UPLOAD_MP3: ID = cs7", serverLog.ToString());
		byte[] mp3 = File.ReadAllBytes(Path.Combine(content, "mp3file"));
		Assert.Equal("ID3", Encoding.ASCII.GetString(mp3, 0, 3));
		Assert.Equal("OK UPLOAD_MP3 ID mp3file", File.ReadAllText("log.txt"));
		Assert.False(File.Exists("tmp.ogg") || File.Exists("out.mp3"));
		Assert.Equal(1.5f, Clock.GetComponent<AudioSource>().clip.length, 2);
	}

	[Fact]
	public void RightClickUploadsAThumbnailThenAHundredFrameSvg()
	{
		PlayerPrefs.SetString("VIDEO", "cs7");
		Open();
		Until(Loaded);

		// The press and release frames and 98 more capture 100 frames; the SVG follows the next.
		Then("--rclick", Show, "--frames", "98");
		Assert.False(Uploaded("svgfile"));
		Until(() => Uploaded("pngfile"));
		Assert.Contains("POST UPLOAD_THUMBNAIL: ID = cs7", serverLog.ToString());
		byte[] png = File.ReadAllBytes(Path.Combine(content, "pngfile"));
		Texture2D thumbnail = new Texture2D(1, 1);
		Assert.True(thumbnail.LoadImage(png));
		Assert.Equal(128, thumbnail.width);
		Assert.Equal(128, thumbnail.height);

		Until(() => Uploaded("svgfile"));
		Assert.Contains("POST UPLOAD_SVG: ID = cs7", serverLog.ToString());
		string svg = File.ReadAllText(Path.Combine(content, "svgfile"));
		Assert.StartsWith("<svg ", svg);
		Assert.Equal(100, svg.Split(new[] { "<image id=" }, StringSplitOptions.None).Length - 1);
		Assert.Equal(100, svg.Split(new[] { "<set " }, StringSplitOptions.None).Length - 1);
		Assert.Contains("A:href=\"data:image/png;base64,iVBORw0KGgo", svg);
		// Only frame 0 starts at 0s; each other frame follows the one before it.
		Assert.Contains("begin=\"a0099.end;0s\"", svg);
		Assert.Contains("begin=\"a0000.end\"", svg);

		// A second right click grabs 100 new frames before it builds (and logs the size of) another SVG.
		string built = "\n" + svg.Length + ":";
		Then("--rclick", Show, "--frames", "10");
		Assert.Equal(1, log.ToString().Split(new[] { built }, StringSplitOptions.None).Length - 1);
	}

	[Fact]
	public void PlayerControls()
	{
		PlayerPrefs.SetString("VIDEO", "cs7");
		Open();
		Until(Loaded);
		Then("--click", Show, "--wait", "15", "--click", Show, "--wait", "15", "--click", CameraButton);
		Assert.False(CameraFollows());
		Then("--wait", "15", "--click", CameraButton);
		Assert.True(CameraFollows());

		Then("--wait", "15", "--click", Play);
		TimeKeeper clock = Clock;
		Assert.True(clock.IsPause);
		Then("--click", Play);
		Assert.False(clock.IsPause);

		Then("--click", Forward);
		Assert.Equal(1.2f, clock.PlaySpeed);
		Then("--click", Forward);
		Assert.Equal(1.5f, clock.PlaySpeed);
		Assert.Equal("x1.5", GameObject.Find("PlaySpeed").GetComponent<GUIText>().text);
		Then("--click", Rewind);
		Assert.Equal(-1f, clock.PlaySpeed);
		Then("--click", Return, "--frames", "0");
		Assert.Equal(1f, clock.PlaySpeed);
		Assert.InRange(clock.CurrentTime, 0.5f, 0.5f + 2 / 30f);

		// From x 100 to 512 on the bar from 70 to 954: half way, 0.5 + 0.5 * 1.5 s.
		Then("--drag", "100,685,512,685", "--frames", "0");
		Assert.InRange(clock.CurrentTime, 1.25f, 1.25f + 1 / 30f);

		// Repeat is not kept in PlayerPrefs by this overlay.
		Then("--click", Repeat);
		Assert.False(clock.IsLoop);
		Assert.False(PlayerPrefs.HasKey("IsLoop"));

		Then("--wait", "15", "--click", Maximize);
		Assert.True(Screen.fullScreen);
		Then("--wait", "15", "--click", "1740,36");
		Assert.False(Screen.fullScreen);
		Then("--wait", "15", "--click", Site);
		Assert.Contains("OpenURL: http://viewer.example/", log.ToString());

		// One press shows help, though earlier taps hid and revealed the overlay.
		Then("--wait", "15", "--click", Help);
		Assert.True(GameObject.Find("HelpMouse") != null);
		Then("--click", Show);
		Assert.Null(GameObject.Find("HelpMouse"));
	}
}
