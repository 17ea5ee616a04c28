/*
 * Drives the web and webext player scenes through Program.Run against a local ContentServer set as
 * the default proxy, then checks the Loading texts, the logged requests, PlayerPrefs and the
 * playing clock. Each test has a fresh folder serving cs1 and cs2, which share the same bytes
 * without an Audio node, plus cs2.ogg. Dispose resets the engine, stops the server and puts the
 * earlier proxy back. Start builds a scene without running frames, Until runs frames until a
 * Loading text shows, and Then adds scripted input to that same scene. Requests counts logged GETs
 * of one file to show what was downloaded and how often.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using CSViewer;
using Server;
using SydeZa;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The web players through the start's web and webext scenes, downloading from the server stand-in
// (reached as the proxy of every request, so the players' URLs stay as they are); frames run on
// the clock, as the start runs these scenes. cs1 is a scene without audio, cs2 the same with a 3 s
// Ogg beside it; cs9 is missing.
public class WebTests : IDisposable
{
	const string Center = "512,384";

	readonly string folder = Path.Combine(Path.GetTempPath(), "webtest_" + Guid.NewGuid().ToString("N"));
	readonly StringWriter log = new StringWriter();
	readonly StringWriter requests = new StringWriter();
	/// <summary>
	/// Saved so that Dispose can restore the process-wide proxy for other tests.
	/// </summary>
	readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
	ContentServer server;

	public WebTests()
	{
		Directory.CreateDirectory(folder);
		PlayerPrefs.FilePath = Path.Combine(folder, "prefs.txt");
		XmlTreeBinary scene = CscuBuilder.Scene();
		scene.Root.ChildNodes.RemoveAll(n => n.Name == "Audio");
		byte[] bytes = CscuBuilder.Bytes(scene, "cscu0100");
		File.WriteAllBytes(Path.Combine(folder, "cs1.cscu"), bytes);
		File.WriteAllBytes(Path.Combine(folder, "cs2.cscu"), bytes);
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebTone.ogg"), Path.Combine(folder, "cs2.ogg"));
		Serve();
	}

	public void Dispose()
	{
		Engine.Reset();
		server.Stop();
		WebRequest.DefaultWebProxy = proxy;
		Directory.Delete(folder, true);
	}

	void Serve()
	{
		server = new ContentServer();
		// The log is synchronized because the server writes it while the test thread reads it.
		server.Log = TextWriter.Synchronized(requests);
		server.Start(folder, 0);
		// The server is started with port 0 and then reached through the port it reports. Serve
		// can run again, as after a stop, and each run sets a new proxy.
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
	}

	int Requests(string file)
	{
		// The escaped name and the trailing space make cs2.cscu match only whole request lines for
		// that file.
		return Regex.Matches(requests.ToString(), "GET http://content.example/" + Regex.Escape(file) + " ").Count;
	}

	// Builds the scene as the start does, without running a frame.
	void Start(params string[] args)
	{
		Program.Run(args.Concat(new[] { "--frames", "0" }).ToArray(), log);
	}

	// Runs frames until the Loading screen shows the text (10 s at most); returns the texts it showed.
	static List<string> Until(string text)
	{
		List<string> shown = new List<string>();
		// At most 300 frames are run, 10 s at 30 a second. A text is recorded only when it differs
		// from the last one recorded.
		for (int i = 0; i < 300 && shown.LastOrDefault() != text; i++)
		{
			Engine.Frame();
			GameObject t = GameObject.Find("TextLoading");
			if (t != null && t.GetComponent<GUIText>().text != shown.LastOrDefault())
				shown.Add(t.GetComponent<GUIText>().text);
		}
		// This fails when the frames run out before the text appears.
		Assert.Equal(text, shown.LastOrDefault());
		return shown;
	}

	// Goes on with the same scene: the options' input script, then their frames (10 unless given).
	static void Then(params string[] options)
	{
		Run run = new Run(new[] { "web" }.Concat(options).ToArray());
		foreach (Action step in run.Script)
		{
			step();
			Engine.Frame();
		}
		for (int i = 0; i < run.Frames; i++)
			Engine.Frame();
	}

	[Theory]
	[InlineData("web")]
	[InlineData("webext")]
	public void LinkDownloadsWithProgressAndStartPlaysOnTheAudioClock(string scene)
	{
		Start(scene, "--url", "app:video=cs2");
		List<string> shown = Until("スタート");
		// The first text is the loading line, shown before anything else.
		Assert.StartsWith("loading" + Environment.NewLine, shown[0]);
		Assert.Equal(1, Requests("cs2.cscu"));
		Assert.Equal(1, Requests("cs2.ogg"));
		Assert.False(PlayerPrefs.HasKey("URL"));
		Assert.Equal("cs2", PlayerPrefs.GetString("PREV"));
		// While loading, the culling mask 0 draws no layer; after the start click, -1 draws them
		// all.
		Assert.Equal(0, Camera.main.cullingMask);

		Then("--click", Center, "--frames", "30");
		Assert.Null(GameObject.Find("Loading"));
		Assert.Equal(-1, Camera.main.cullingMask);
		TimeKeeper clock = Object.FindObjectOfType<TimeKeeper>();
		AudioSource audio = clock.GetComponent<AudioSource>();
		Assert.Equal(3f, audio.clip.length, 1);
		Assert.True(audio.isPlaying);
		// Thirty frames after the click, about 1 s into the 3 s clip, and the clock reads the
		// start time plus that position.
		Assert.InRange(audio.time, 0.95f, 1.1f);
		Assert.Equal(clock.StartTime + audio.time, clock.CurrentTime, 2);
	}

	[Fact]
	public void WithoutALinkPrevOrElseCs1IsLoadedAndPrevKept()
	{
		Start("web");
		Until("スタート");
		// With no link and no PREV saved, cs1 is fetched and saved as PREV.
		Assert.Equal(1, Requests("cs1.cscu"));
		Assert.Equal("cs1", PlayerPrefs.GetString("PREV"));

		// A saved PREV picks the video on the next start and is kept.
		PlayerPrefs.SetString("PREV", "cs2");
		Start("web");
		Until("スタート");
		Assert.Equal(1, Requests("cs2.cscu"));
		Assert.Equal("cs2", PlayerPrefs.GetString("PREV"));
	}

	[Fact]
	public void MissingFileOrStoppedServerShowsRetryAndAClickReloads()
	{
		Start("web", "--url", "app:video=cs9");
		Until("リトライ");
		// The failed download is logged, and the retry click builds a new Loading object that
		// requests cs9 a second time.
		Assert.Contains("NetworkError", log.ToString());
		GameObject loading = GameObject.Find("Loading");
		Then("--click", Center);
		Assert.NotSame(loading, GameObject.Find("Loading"));
		Until("リトライ");
		Assert.Equal(2, Requests("cs9.cscu"));

		// With the server stopped, the download fails to retry. A new server and proxy then let
		// the same retry click load cs2.
		server.Stop();
		Start("web", "--url", "app:video=cs2");
		Until("リトライ");
		Serve();
		Then("--click", Center);
		Until("スタート");
		Assert.Equal(1, Requests("cs2.cscu"));
	}

	[Fact]
	public void OpenURLCallbackWithAnotherIdReloadsWithIt()
	{
		Start("web", "--url", "app:video=cs2");
		Until("スタート");
		GameObject loading = GameObject.Find("Loading");
		// An OpenURL callback with another id replaces the Loading object and downloads that id.
		Then("--openurl", "app:video=cs1", "--frames", "0");
		Assert.NotSame(loading, GameObject.Find("Loading"));
		Until("スタート");
		Assert.Equal(1, Requests("cs1.cscu"));
		Assert.Equal("cs1", PlayerPrefs.GetString("PREV"));
	}

	[Fact]
	public void CscuOnTheCommandLinePlaysFromDiskWithoutDownloading()
	{
		string local = Path.Combine(folder, "local");
		Directory.CreateDirectory(local);
		File.Copy(Path.Combine(folder, "cs2.cscu"), Path.Combine(local, "song.cscu"));
		File.Copy(Path.Combine(folder, "cs2.ogg"), Path.Combine(local, "song.ogg"));
		string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + host + "\" web \"" + Path.Combine(local, "song.cscu") + "\" --wait 15 --click " + Center + " --frames 15");
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.Environment["HOME"] = folder;
		// The proxy variable points at the server, so any download the host made would appear in
		// the request log, which must stay free of GETs.
		start.Environment["http_proxy"] = "http://127.0.0.1:" + server.Port;
		Process p = Process.Start(start);
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();

		string[] lines = output.Split('\n');
		Assert.Contains(lines, l => l.StartsWith("Loading [inactive]"));
		Assert.Contains(lines, l => l.StartsWith("TimeKeeper [active]") && l.Contains("{TimeKeeper, AudioSource}"));
		Assert.DoesNotContain("GET", requests.ToString());
	}

	[Theory]
	[InlineData("web")]
	[InlineData("webext")]
	public void EscapeQuits(string scene)
	{
		Stopwatch watch = Stopwatch.StartNew();
		// 300 frames on the clock would take about 10 s, so finishing within 3 s shows the scene
		// quits soon after Escape.
		Program.Run(new[] { scene, "--wait", "2", "--key", "Escape", "--frames", "300" }, log);
		Assert.True(Engine.QuitRequested);
		Assert.InRange(watch.Elapsed.TotalSeconds, 0, 3);
	}

	[Fact]
	public void WebExtOpensTheListAndInspectPanels()
	{
		Start("webext");
		Engine.Frame();
		WebViewObject list = GameObject.Find("WebViewList").GetComponent<WebViewObject>();
		Assert.Equal("http://viewer.example/UNITY/CSViewer/page/main.php?Command=LIST", list.url);
		// Margins are left, top, right, bottom: the list takes the left part and the inspect view
		// the right, 612 from the other edge.
		Assert.Equal(new[] { 100, 100, 612, 100 }, new[] { list.marginLeft, list.marginTop, list.marginRight, list.marginBottom });
		Assert.True(list.visibility);
		WebViewObject inspect = GameObject.Find("WebViewInspect").GetComponent<WebViewObject>();
		Assert.Equal("https://www.google.co.jp/", inspect.url);
		Assert.Equal(new[] { 612, 100, 100, 100 }, new[] { inspect.marginLeft, inspect.marginTop, inspect.marginRight, inspect.marginBottom });
		Assert.True(inspect.visibility);
	}

	// FromURL: the text after "scheme:" (or the whole link) split at '/', '&' and '?'; "video=ID"
	// or a bare part starting with "cs" names the video, the last one winning.
	[Theory]
	[InlineData("app:video=cs2", "cs2")]
	[InlineData("video=cs4", "cs4")]
	[InlineData("app:cs5", "cs5")]
	[InlineData("app:/cs6?lang=ja&video=cs7", "cs7")]
	[InlineData("app:video=cs2=x", null)]
	[InlineData("app:play=cs2", null)]
	public void LinkNamesTheVideo(string link, string video)
	{
		foreach (Type player in new[] { typeof(FromWeb), typeof(FromWebExt) })
		{
			// VIDEO is deleted before each player, so a link that names nothing reads as null.
			PlayerPrefs.DeleteKey("VIDEO");
			Component c = new GameObject("Player").AddComponent(player);
			// FromURL is non-public, so it is called through reflection on both player types. For
			// example, "app:/cs6?lang=ja&video=cs7" splits into cs6, lang=ja and video=cs7, and
			// the last one, cs7, wins.
			player.GetMethod("FromURL", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { link });
			Assert.Equal(video, PlayerPrefs.HasKey("VIDEO") ? PlayerPrefs.GetString("VIDEO") : null);
		}
	}
}
