using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

// The start: Host.exe SCENE [files…] [options]. It builds the named scene as the Unity scene would
// hold it, runs its frames with the scripted input and prints the log and, at the end, the scene.
//
// Input options are played in order, from the first frame on (pointer positions are screen pixels,
// origin top-left):
//   --click X,Y   --rclick X,Y   --hold X,Y,N (left button held N frames)   --drag X,Y,X2,Y2
//   --rdrag X,Y,X2,Y2   --key NAME
//   --keydown NAME   --keyup NAME   --type TEXT   --wait N
//   --drop FILE[,FILE2] (files dropped on the window: DropFiles sent as WindowProc sends it)
//   --send MESSAGE[:ARG] (a message to every behaviour, as the device sends OnApplicationPause)
//   --openurl LINK (a link opened while running: CSAUOpenURLCallBack sent to "Player" as the
//   URL-scheme handler sends it)
//   --frames N (frames run after the script; default 10)   --screen W,H
public static class Program
{
	public static int Main(string[] args)
	{
		int status = Run(args, Console.Out);
		// The program's own run ends as the player quits; a test's Run leaves the scene to be read.
		Engine.Quit();
		return status;
	}

	public static int Run(string[] args, TextWriter output)
	{
		if (args.Length == 0 || !Scenes.Builders.ContainsKey(args[0]))
		{
			output.WriteLine("usage: Host.exe SCENE [files…] [options]; scenes: " + string.Join(" ", Scenes.Builders.Keys));
			return 1;
		}
		Engine.Reset();
		Engine.Log = output;
		var run = new Run(args);
		Screen.SetResolution(run.ScreenSize[0], run.ScreenSize[1], false);
		Engine.LoadScene(() => Scenes.Builders[args[0]](run));
		for (int frame = 0; frame < run.Script.Count + run.Frames && !Engine.QuitRequested; frame++)
		{
			if (frame < run.Script.Count) run.Script[frame]();
			Engine.Frame();
		}
		Engine.DumpScene(output);
		return 0;
	}
}

// The command line of one run: the scene's files, its options and the input script, one entry a frame.
public class Run
{
	public List<string> Files = new List<string>();
	public Dictionary<string, string> Options = new Dictionary<string, string>();
	public List<Action> Script = new List<Action>();
	public int Frames = 10;
	public int[] ScreenSize = { 1024, 768 };

	public Run(string[] args)
	{
		for (int i = 1; i < args.Length; i++)
		{
			if (!args[i].StartsWith("--")) { Files.Add(args[i]); continue; }
			string name = args[i].Substring(2), value = i + 1 < args.Length ? args[++i] : "";
			switch (name)
			{
				case "click": Press(0, Numbers(value)); break;
				case "rclick": Press(1, Numbers(value)); break;
				case "hold": var h = Numbers(value); Press(0, h, (int)h[2]); break;
				case "drag": Drag(0, Numbers(value)); break;
				case "rdrag": Drag(1, Numbers(value)); break;
				case "key":
					var key = (KeyCode)Enum.Parse(typeof(KeyCode), value, true);
					Script.Add(() => Input.SetKey(key, true));
					Script.Add(() => Input.SetKey(key, false));
					break;
				case "keydown":
					var held = (KeyCode)Enum.Parse(typeof(KeyCode), value, true);
					Script.Add(() => Input.SetKey(held, true));
					break;
				case "keyup":
					var freed = (KeyCode)Enum.Parse(typeof(KeyCode), value, true);
					Script.Add(() => Input.SetKey(freed, false));
					break;
				case "type":
					Script.Add(() => Input.SetInputString(value));
					Script.Add(() => Input.SetInputString(""));
					break;
				case "drop":
					var dropped = value.Split(',');
					Script.Add(() => { foreach (var w in UnityEngine.Object.FindObjectsOfType<WindowProc>()) w.SendMessage("DropFiles", dropped); });
					break;
				case "openurl":
					Script.Add(() => GameObject.Find("Player").SendMessage("CSAUOpenURLCallBack", value));
					break;
				case "wait":
					for (int n = int.Parse(value); n > 0; n--) Script.Add(() => { });
					break;
				case "send":
					string[] m = value.Split(new[] { ':' }, 2);
					bool flag;
					object arg = m.Length < 2 ? null : bool.TryParse(m[1], out flag) ? (object)flag : m[1];
					Script.Add(() => Engine.SendToAll(m[0], arg));
					break;
				case "frames": Frames = int.Parse(value); break;
				case "screen": var wh = Numbers(value); ScreenSize = new[] { (int)wh[0], (int)wh[1] }; break;
				default: Options[name] = value; break;
			}
		}
	}

	// Pressed at X,Y for the given frames, released the frame after.
	void Press(int button, float[] p, int frames = 1)
	{
		Script.Add(() => { Pointer(p[0], p[1]); Input.SetMouseButton(button, true); });
		for (int n = frames; n > 1; n--) Script.Add(() => { });
		Script.Add(() => Input.SetMouseButton(button, false));
	}

	// Pressed at X,Y, moved to X2,Y2 over five frames (the axes "Mouse X/Y" give each step's move,
	// a tenth of its pixels, as the mouse axes do), released the frame after.
	void Drag(int button, float[] p)
	{
		Script.Add(() => { Pointer(p[0], p[1]); Input.SetMouseButton(button, true); });
		float dx = (p[2] - p[0]) / 5f, dy = (p[3] - p[1]) / 5f;
		for (int s = 1; s <= 5; s++)
		{
			float t = s / 5f;
			Script.Add(() =>
			{
				Pointer(p[0] + (p[2] - p[0]) * t, p[1] + (p[3] - p[1]) * t);
				Input.SetAxis("Mouse X", dx * 0.1f);
				Input.SetAxis("Mouse Y", -dy * 0.1f);
			});
		}
		Script.Add(() => { Input.SetMouseButton(button, false); Input.SetAxis("Mouse X", 0); Input.SetAxis("Mouse Y", 0); });
	}

	static void Pointer(float x, float y)
	{
		Input.SetMousePosition(new Vector3(x, Screen.height - y, 0));
	}

	static float[] Numbers(string s)
	{
		return Array.ConvertAll(s.Split(','), v => float.Parse(v, CultureInfo.InvariantCulture));
	}
}
