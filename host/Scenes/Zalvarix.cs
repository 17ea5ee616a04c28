using System;
using CSViewer;
using UnityEngine;
using ZALVARIX;

public static partial class Scenes
{
	// zalvarix [--baseurl URL] [--url LINK] [--platform NAME]: the authoring player, the web
	// player's scene with FromWebZALVARIX and CSPlayerGUIDRF. It downloads <id>.cscu (and <id>.ogg
	// on WindowsEditor, which it makes into out.mp3 with ffmpeg\bin\ffmpeg.exe and uploads); its
	// LOAD field and button load another id; a right click has PngUpload and SvgUpload on the main
	// camera upload a thumbnail and an animated SVG.
	public static void Zalvarix(Run run)
	{
		string platform;
		if (run.Options.TryGetValue("platform", out platform))
			Application.platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), platform);

		GameObject loadingRoot;
		var player = WebPlayer(run, out loadingRoot);
		var viewerGUI = player.GetComponent<CSPlayerGUI>();
		var gui = player.AddComponent<CSPlayerGUIDRF>();
		gui.mtlGUI = viewerGUI.mtlGUI;
		gui.tex36 = viewerGUI.tex36;
		gui.tex54 = viewerGUI.tex54;
		gui.tex72 = viewerGUI.tex72;
		gui.tex108 = viewerGUI.tex108;
		gui.objHelpFinger = viewerGUI.objHelpFinger;
		gui.objHelpMouse = viewerGUI.objHelpMouse;
		gui.objTextSite = viewerGUI.objTextSite;
		gui.officialSite = viewerGUI.officialSite;
		UnityEngine.Object.DestroyImmediate(viewerGUI);

		var fromWeb = player.AddComponent<FromWebZALVARIX>();
		fromWeb.baseURL = BaseURL(run);
		fromWeb.loadingRoot = loadingRoot;

		Camera.main.gameObject.AddComponent<PngUpload>();
		Camera.main.gameObject.AddComponent<SvgUpload>();
	}
}
