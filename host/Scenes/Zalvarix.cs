using System;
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
		var player = WebPlayer<CSPlayerGUIDRF>(run, out loadingRoot);

		var fromWeb = player.AddComponent<FromWebZALVARIX>();
		fromWeb.baseURL = BaseURL(run);
		fromWeb.loadingRoot = loadingRoot;

		Camera.main.gameObject.AddComponent<PngUpload>();
		Camera.main.gameObject.AddComponent<SvgUpload>();
	}
}
