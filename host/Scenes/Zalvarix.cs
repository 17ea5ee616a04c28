using System;
using System.Threading;
using UnityEngine;
using ZALVARIX;

public static partial class Scenes
{
	// zalvarix [--baseurl URL] [--platform NAME]: the authoring player. FromWebZALVARIX downloads
	// <id>.cscu (and <id>.ogg on WindowsEditor, which it turns into an MP3 with ffmpeg and uploads)
	// from baseURL; its LOAD field and button load another id; CSPlayerGUIDRF plays it; a right
	// click has PngUpload and SvgUpload on the main camera upload a thumbnail and an animated SVG.
	public static void Zalvarix(Run run)
	{
		RealTime(run);
		string platform;
		if (run.Options.TryGetValue("platform", out platform))
			Application.platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), platform);

		var camera = MainCamera(new Vector3(0, 1, -10));
		camera.gameObject.AddComponent<PngUpload>();
		camera.gameObject.AddComponent<SvgUpload>();

		var guiCamera = new GameObject("GUICamera").AddComponent<Camera>();
		guiCamera.orthographic = true;
		guiCamera.orthographicSize = 1;
		guiCamera.cullingMask = 1 << LayerMask.NameToLayer("TransparentFX");
		guiCamera.transform.position = new Vector3(0, 0, -200);

		var helpFinger = new GameObject("HelpFinger");
		helpFinger.AddComponent<GUITexture>();
		helpFinger.transform.position = new Vector3(0.5f, 0.5f, 0);
		helpFinger.SetActive(false);
		var helpMouse = new GameObject("HelpMouse");
		helpMouse.AddComponent<GUITexture>();
		helpMouse.transform.position = new Vector3(0.5f, 0.5f, 0);
		helpMouse.SetActive(false);

		const string site = "http://viewer.example/";
		var textSite = new GameObject("TextSite");
		var siteText = textSite.AddComponent<GUIText>();
		siteText.text = site;
		siteText.anchor = TextAnchor.UpperLeft;
		textSite.layer = LayerMask.NameToLayer("TransparentFX");

		// CSPlayerGUIDRF comes first: its Start builds the GUI that SetTimeKeeper uses.
		var player = new GameObject("Player");
		var gui = player.AddComponent<CSPlayerGUIDRF>();
		gui.mtlGUI = new Material(Shader.Find("Unlit/Transparent Colored"));
		gui.tex36 = Atlas("tex36", 36);
		gui.tex54 = Atlas("tex54", 54);
		gui.tex72 = Atlas("tex72", 72);
		gui.tex108 = Atlas("tex108", 108);
		gui.mtlGUI.mainTexture = gui.tex108;
		gui.objHelpFinger = helpFinger;
		gui.objHelpMouse = helpMouse;
		gui.objTextSite = textSite;
		gui.officialSite = site;
		var fromWeb = player.AddComponent<FromWebZALVARIX>();
		string baseURL;
		fromWeb.baseURL = run.Options.TryGetValue("baseurl", out baseURL) ? baseURL : "http://content.example/";

		var loading = new GameObject("Loading");
		var screen = loading.AddComponent<Loading>();
		screen.objPlayerGUI = player;
		screen.GUICamera = guiCamera;
		screen.textLoading = LoadingPart(loading, "TextLoading").AddComponent<GUIText>();
		screen.textNetworkError = LoadingPart(loading, "TextNetworkError").AddComponent<GUIText>();
		screen.textNetworkError.text = "network error.";
		screen.objLoading = LoadingPart(loading, "ObjLoading");
		screen.objLoading.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Loading"));
		screen.objStart = LoadingPart(loading, "ObjStart");
		screen.objStart.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Transparent Colored"));
		fromWeb.loadingRoot = loading;
	}

	// A player's frames take real time, and downloads and uploads go on meanwhile: once per run,
	// every frame of the script and after it waits one frame time before it runs.
	static void RealTime(Run run)
	{
		if (!run.Options.ContainsKey("realtime"))
		{
			run.Options["realtime"] = "";
			for (; run.Frames > 0; run.Frames--)
				run.Script.Add(() => { });
			for (int i = 0; i < run.Script.Count; i++)
			{
				var step = run.Script[i];
				run.Script[i] = () => { Thread.Sleep((int)(Engine.FrameTime * 1000)); step(); };
			}
		}
	}

	static GameObject LoadingPart(GameObject loading, string name)
	{
		var obj = new GameObject(name);
		obj.transform.SetParent(loading.transform, false);
		obj.transform.position = new Vector3(0.5f, 0.5f, 0);
		obj.layer = LayerMask.NameToLayer("TransparentFX");
		return obj;
	}
}
