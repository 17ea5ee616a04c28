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
}
