using System;
using System.IO;
using System.Linq;
using System.Net;
using SydeZa;
using UnityEngine;
using Xunit;
using Node = SydeZa.XmlTreeBinary.Node;

// The assem scene: packages cs3 and cs5 (and cs7, whose character's alias leads out of its folder)
// are served by the content server stand-in, reached as http_proxy would reach it.
public class AssemTests : IDisposable
{
	readonly string root = Path.Combine(Path.GetTempPath(), "assemtest_" + Guid.NewGuid().ToString("N"));
	readonly string served, cache;
	readonly Server.ContentServer server = new Server.ContentServer { Log = TextWriter.Null };
	readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
	readonly StringWriter log = new StringWriter();

	public AssemTests()
	{
		served = Path.Combine(root, "served");
		cache = Path.Combine(root, "cache");
		string data = Path.Combine(served, "UNITY/CSViewer/data");
		Directory.CreateDirectory(data);
		foreach (string id in new[] { "cs3", "cs5", "cs7" })
			Package(id == "cs7" ? "../outside" : "chr1").WriteBin(Path.Combine(data, id + ".cscu"), "cscu0100");
		server.Start(served, 0);
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
	}

	public void Dispose()
	{
		server.Stop();
		WebRequest.DefaultWebProxy = proxy;
		Directory.Delete(root, true);
	}

	// The builder's scene with a named camera and the given alias for its character.
	static XmlTreeBinary Package(string characterAlias)
	{
		XmlTreeBinary tree = CscuBuilder.Scene();
		foreach (Node n in tree.Root.ChildNodes)
		{
			if (n.Name == "Camera")
				n.AddAttribute("name", "cam");
			if (n.Name == "Character")
			{
				n.Attributes.Remove(n.Attributes["alias"]);
				n.AddAttribute("alias", characterAlias);
			}
		}
		return tree;
	}

	void Run(params string[] script)
	{
		Program.Run(new[] { "assem", "--cache", cache }.Concat(script).ToArray(), log);
	}

	// Packages put in the cache as DOWNLOAD leaves them.
	void Cached(params string[] ids)
	{
		foreach (string id in ids)
		{
			Directory.CreateDirectory(Path.Combine(cache, id));
			File.Copy(Path.Combine(served, "UNITY/CSViewer/data", id + ".cscu"), Path.Combine(cache, id, "content.cscu"));
		}
	}

	// The run goes on with ASSEMBLE, the package's button (the cache folders in the order CSAssem
	// lists them) and frames until the split is done.
	void Assemble(string id)
	{
		Run("--click", "150,50", "--frames", "1");
		Click(100, Array.IndexOf(Directory.GetDirectories(cache).Select(Path.GetFileName).ToArray(), id) * 50 + 25);
		Until("GUI Button \"APPLY\"");
	}

	static void Click(float x, float y)
	{
		Input.SetMousePosition(new Vector3(x, Screen.height - y, 0));
		Input.SetMouseButton(0, true);
		Engine.Frame();
		Input.SetMouseButton(0, false);
		Engine.Frame();
	}

	// Frames (in real time) until the scene dump shows the text; gives the dump.
	static string Until(string text)
	{
		for (int i = 0; i < 300; i++)
		{
			var dump = new StringWriter();
			Engine.DumpScene(dump);
			if (dump.ToString().Contains(text))
				return dump.ToString();
			Engine.Frame();
		}
		throw new TimeoutException(text);
	}

	[Fact]
	public void DownloadCachesTwoPackagesAndShowsTheirNumbersAsLabels()
	{
		Run("--click", "50,50", "--click", "175,125");
		Until("GUI Label \"3\"");
		Click(275, 125);
		string output = Until("GUI Label \"5\" at 250,100");
		Assert.True(File.Exists(Path.Combine(cache, "cs3", "content.cscu")));
		Assert.Equal(File.ReadAllBytes(Path.Combine(served, "UNITY/CSViewer/data/cs5.cscu")), File.ReadAllBytes(Path.Combine(cache, "cs5", "content.cscu")));
		Assert.Contains("GUI Label \"3\" at 150,100", output);
		Assert.Contains("GUI Button \"4\" at 200,100", output);
	}

	[Fact]
	public void AssembleSplitsEveryPackageAndAppliesACameraAndACharacterFromTwoPackages()
	{
		Cached("cs3", "cs5");
		Assemble("cs3");
		// Camera of cs3 (its own), character switched to cs5's with ">", then APPLY.
		Click(275, 75);
		Click(50, 225);
		string output = Until("root_cs5 - chr1");
		foreach (string id in new[] { "cs3", "cs5" })
		{
			foreach (string file in new[] { "scene.cscu", "cam.cscu", "cam.cmt", "chr1.cscu", "chr1.cmt", "cup.cscu", "room.cscu" })
				Assert.True(File.Exists(Path.Combine(cache, id, file)), id + "/" + file);
			Assert.Contains("<Version>2</Version>", File.ReadAllText(Path.Combine(cache, id, "info.xml")));
		}
		Assert.Contains("GUI Label \"cs3 - cam\" at 100,0", output);
		Assert.Contains("GUI Label \"cs5 - chr1\" at 100,50", output);
		Assert.DoesNotContain("Exception", log.ToString());

		TimeKeeper clock = GameObject.Find("TimeKeeper").GetComponent<TimeKeeper>();
		CameraBehaviour camera = Camera.main.GetComponent<CameraBehaviour>();
		Assert.NotNull(GameObject.Find("root_cs3 - cam"));
		Assert.Same(clock, camera.timeKeeper);
		GameObject character = GameObject.Find("chr1");
		Assert.Equal("root_cs5 - chr1", character.transform.parent.name);
		Assert.Same(clock, character.GetComponent<CharacterBehaviour>().timeKeeper);
		Assert.Null(GameObject.Find("root_cs3 - chr1"));
		Transform arm = GameObject.Find("chr1_arm").transform;
		float z = Camera.main.transform.position.z, time = clock.CurrentTime, turn = arm.localRotation.z;
		Engine.Run(10);
		Assert.True(clock.CurrentTime > time);
		Assert.NotEqual(z, Camera.main.transform.position.z);
		Assert.NotEqual(turn, arm.localRotation.z);
	}

	[Fact]
	public void ReturnDestroysThePartsAndClearCacheEmptiesTheCache()
	{
		Cached("cs3", "cs5");
		Assemble("cs5");
		Click(50, 225);
		Assert.NotNull(GameObject.Find("root_cs5 - chr1"));
		Click(974, 50);
		Assert.Null(GameObject.Find("root_cs5 - chr1"));
		Assert.Null(GameObject.Find("root_cs5 - cam"));
		Assert.Null(GameObject.Find("TimeKeeper"));
		Click(250, 50);
		Assert.Empty(Directory.GetFileSystemEntries(cache));
	}

	[Fact]
	public void AnAliasLeadingOutOfItsFolderIsRefused()
	{
		Cached("cs7");
		Assemble("cs7");
		Click(50, 225);
		Assert.Contains("GUI Label \"cs7 - chr1\" at 100,50", Until("APPLY"));
		Assert.Equal(new[] { "cs7" }, Directory.GetFileSystemEntries(cache).Select(Path.GetFileName));
		Assert.False(File.Exists(Path.Combine(cache, "cs7", "chr1.cscu")));
		Assert.True(File.Exists(Path.Combine(cache, "cs7", "cam.cscu")));
		Assert.NotNull(GameObject.Find("root_cs7 - cam"));
		Assert.Null(GameObject.Find("root_cs7 - chr1"));
	}

	// A cached folder whose content could not be split has no info.xml: it is left out of the
	// parts, and the chosen package still assembles.
	[Fact]
	public void AFolderThatCouldNotBeSplitIsLeftOut()
	{
		Cached("cs3");
		Directory.CreateDirectory(Path.Combine(cache, "cs9"));
		File.WriteAllText(Path.Combine(cache, "cs9", "content.cscu"), "no package");
		Assemble("cs3");
		Click(50, 225);
		Assert.NotNull(GameObject.Find("root_cs3 - chr1"));
		Assert.False(File.Exists(Path.Combine(cache, "cs9", "info.xml")));
	}
}
