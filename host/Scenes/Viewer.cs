using CSViewer;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
	// viewer [FILE.cscu] [--drop FILE]: the desktop viewer. FromLocal opens a .cscu named on the
	// process's command line (or dropped), CSPlayerGUI plays it, WindowProc takes drops and Esc,
	// AssociateCSCU's two buttons write or remove the .cscu association.
	public static void Viewer(Run run)
	{
		// Frames last their real time, so the .ogg read beside a file is in before the next frame.
		Engine.RealTime = true;
		MainCamera(new Vector3(0, 1, -10));

		GUICamera();

		var requestText = new GameObject("RequestText");
		requestText.AddComponent<GUIText>().text = "Drop a .cscu file here";
		requestText.transform.position = new Vector3(0.5f, 0.5f, 0);

		var captionFont = new GameObject("CaptionFont");
		var font = new Font();
		font.name = "CaptionFont";
		captionFont.AddComponent<TextMesh>().font = font;
		captionFont.SetActive(false);

		// CSPlayerGUI comes first: its Start must build the GUI before FromLocal's Start loads the
		// file and sends SetTimeKeeper.
		var player = new GameObject("Player");
		PlayerGUI<CSPlayerGUI>(player);
		var fromLocal = player.AddComponent<FromLocal>();
		fromLocal.requestText = requestText;
		fromLocal.captionFont = captionFont;
		player.AddComponent<WindowProc>();

		var canvas = new GameObject("Canvas");
		canvas.AddComponent<Canvas>();
		var associate = canvas.AddComponent<AssociateCSCU>();
		associate.buttonApply = UIButton(canvas, "ButtonApply", "Associate .cscu", associate.ApplyAssociate);
		associate.buttonRelease = UIButton(canvas, "ButtonRelease", "Release .cscu", associate.ReleaseAssociate);
	}

	// The orthographic "GUICamera" the player GUI is drawn with (layer TransparentFX only).
	static Camera GUICamera()
	{
		var guiCamera = new GameObject("GUICamera").AddComponent<Camera>();
		guiCamera.orthographic = true;
		guiCamera.orthographicSize = 1;
		guiCamera.clearFlags = CameraClearFlags.Depth;
		guiCamera.cullingMask = 1 << LayerMask.NameToLayer("TransparentFX");
		guiCamera.transform.position = new Vector3(0, 0, -200);
		return guiCamera;
	}

	// The player GUI (CSPlayerGUI or CSPlayerGUIDRF, which share their inspector fields) on the
	// player object, with its material, blank icon atlases, the two help images and the site text.
	static void PlayerGUI<T>(GameObject player) where T : Component
	{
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

		dynamic gui = player.AddComponent<T>();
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
	}

	// A blank icon atlas of 4x4 cells of the given size.
	static Texture2D Atlas(string name, int cell)
	{
		var tex = new Texture2D(cell * 4, cell * 4);
		tex.name = name;
		return tex;
	}

	// A 200x30 button under the site text, at the top left of the screen.
	static GameObject UIButton(GameObject canvas, string name, string label, UnityEngine.Events.UnityAction onClick)
	{
		var obj = new GameObject(name);
		var rt = obj.AddComponent<RectTransform>();
		rt.SetParent(canvas.transform, false);
		rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
		rt.pivot = new Vector2(0, 1);
		rt.sizeDelta = new Vector2(200, 30);
		rt.anchoredPosition = new Vector2(10, -80);
		obj.AddComponent<Button>().onClick.AddListener(onClick);
		var text = new GameObject("Text");
		var textRect = text.AddComponent<RectTransform>();
		textRect.SetParent(rt, false);
		textRect.anchorMin = Vector2.zero;
		textRect.anchorMax = Vector2.one;
		textRect.sizeDelta = Vector2.zero;
		text.AddComponent<Text>().text = label;
		return obj;
	}
}
