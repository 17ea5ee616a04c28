using CSViewer;
using UnityEngine;

public static partial class Scenes
{
	// web [FILE.cscu] [--baseurl URL] [--url LINK]: FromWeb downloads <id>.cscu and <id>.ogg from
	// baseURL (the id from the link in PlayerPrefs "URL", else "PREV", else cs1), or opens a .cscu
	// named on the command line; Loading shows the progress, then Start (or Retry); CSPlayerGUI
	// plays. --url writes "URL" once before the first build, as the URL-scheme handler would.
	public static void Web(Run run)
	{
		GameObject loadingRoot;
		var fromWeb = WebPlayer<CSPlayerGUI>(run, out loadingRoot).AddComponent<FromWeb>();
		fromWeb.baseURL = BaseURL(run);
		fromWeb.loadingRoot = loadingRoot;
	}

	// webext: the same with FromWebExt, which also opens the list and inspect web panels.
	public static void WebExt(Run run)
	{
		GameObject loadingRoot;
		var fromWebExt = WebPlayer<CSPlayerGUI>(run, out loadingRoot).AddComponent<FromWebExt>();
		fromWebExt.baseURL = BaseURL(run);
		fromWebExt.loadingRoot = loadingRoot;
	}

	static string BaseURL(Run run)
	{
		string url;
		return run.Options.TryGetValue("baseurl", out url) ? url : "http://content.example/";
	}

	// The cameras, the Loading screen and the player object with CSPlayerGUI; the loader comes
	// after CSPlayerGUI so that the GUI is built before the loader's Start.
	static GameObject WebPlayer<TGui>(Run run, out GameObject loadingRoot) where TGui : Component
	{
		Engine.RealTime = true;
		string link;
		if (run.Options.TryGetValue("url", out link))
		{
			PlayerPrefs.SetString("URL", link);
			run.Options.Remove("url");
		}

		MainCamera(new Vector3(0, 1, -10));
		var guiCamera = GUICamera();
		// The loading screen covers the scene until a click on Start clears only depth.
		guiCamera.clearFlags = CameraClearFlags.Skybox;

		var player = new GameObject("Player");

		loadingRoot = new GameObject("Loading");
		var loading = loadingRoot.AddComponent<Loading>();
		loading.objPlayerGUI = player;
		loading.GUICamera = guiCamera;
		loading.textLoading = LoadingText(loadingRoot, "TextLoading", "");
		loading.textNetworkError = LoadingText(loadingRoot, "TextNetworkError", "network error.");
		loading.objLoading = LoadingQuad(loadingRoot, "LoadingBar", "Custom/Loading");
		loading.objStart = LoadingQuad(loadingRoot, "StartButton", "Unlit/Transparent Colored");

		PlayerGUI<TGui>(player);
		return player;
	}

	static GUIText LoadingText(GameObject parent, string name, string text)
	{
		var obj = new GameObject(name);
		obj.transform.parent = parent.transform;
		obj.transform.position = new Vector3(0.5f, 0.5f, 0);
		var guiText = obj.AddComponent<GUIText>();
		guiText.text = text;
		guiText.anchor = TextAnchor.MiddleCenter;
		return guiText;
	}

	// A quad in front of the GUI camera with its own material.
	static GameObject LoadingQuad(GameObject parent, string name, string shader)
	{
		var obj = new GameObject(name);
		obj.transform.parent = parent.transform;
		obj.layer = LayerMask.NameToLayer("TransparentFX");
		obj.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
		return obj;
	}
}
