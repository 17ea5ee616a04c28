using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SydeZa;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class Scenes
{
	// editor [FILE.cscu] [--drop FILE[,FILE2]]: the scene editor. The object "Editor" holds
	// CSSetupPlugins (plug-ins from Plugins/*.dll beside the program, then the program's own),
	// CSMenuBehaviour (the menu bar, 30 high at the top of the canvas, buttons 100 wide; submenu rows
	// 36 high; the inspector panel at the right) and WindowProc (drops). The main camera has
	// CameraBehaviour; CSViewBehaviour's gizmo camera follows it. A .cscu given is loaded (its
	// camera motion left out) as the characters to edit. The menu's prefabs wait under the inactive
	// object "Prefabs", as assets outside the scene.
	public static void Editor(Run run)
	{
		// Its own input off, as the program turns it off on each camera it brings into the editor.
		var mainCamera = MainCamera(Vector3.zero).gameObject;
		mainCamera.AddComponent<CameraBehaviour>();
		mainCamera.SendMessage("SetCameraInputable", false);
		var gizmo = new GameObject("GizmoCamera").AddComponent<Camera>();
		gizmo.clearFlags = CameraClearFlags.Depth;
		gizmo.cullingMask = 1 << LayerMask.NameToLayer("TransparentFX");
		new GameObject("View").AddComponent<CSViewBehaviour>().gizmoCamera = gizmo;

		var canvas = new GameObject("Canvas");
		canvas.AddComponent<Canvas>();
		var bar = UI("MainMenu", (RectTransform)canvas.transform, Vector2.zero, new Vector2(Screen.width, 30));
		bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0, 1);
		bar.anchoredPosition = Vector2.zero;
		bar.gameObject.AddComponent<CanvasRenderer>();
		var content = Stretched("Content", bar);

		var prefabs = new GameObject("Prefabs");
		prefabs.SetActive(false);
		var button = MenuButton("Button", prefabs.transform, new Vector2(100, 30), new Vector2(0, 1));
		var subMenu = UI("SubMenu", null, Vector2.zero, new Vector2(100, 36));
		subMenu.SetParent(prefabs.transform, false);
		subMenu.pivot = new Vector2(0, 1);
		subMenu.gameObject.AddComponent<CanvasRenderer>();
		Stretched("Content", subMenu);
		var scrollPlane = UI("Inspector", null, Vector2.zero, new Vector2(320, 400));
		scrollPlane.SetParent(prefabs.transform, false);
		scrollPlane.gameObject.AddComponent<CanvasRenderer>();
		scrollPlane.gameObject.AddComponent<ScrollRect>().content = Stretched("Content", scrollPlane);
		var comboBox = UI("ComboBox", null, Vector2.zero, new Vector2(300, 60));
		comboBox.SetParent(prefabs.transform, false);
		UI("Label", comboBox, new Vector2(0, 15), new Vector2(300, 30)).gameObject.AddComponent<Text>();
		var comboButton = MenuButton("Button", comboBox, new Vector2(300, 30), new Vector2(0.5f, 0.5f));
		comboButton.anchoredPosition = new Vector2(0, -15);
		comboBox.gameObject.AddComponent<ComboBoxControl>()._button = comboButton.GetComponent<Button>();

		if (run.Files.Count > 0 && Exists(run.Files[0]))
		{
			var captionFont = new GameObject("CaptionFont");
			captionFont.AddComponent<TextMesh>().font = new Font();
			captionFont.SetActive(false);
			var loader = new CSCUFileBin { RootObj = new GameObject("_root"), IgnoreCameraMotion = true, CaptionFont = captionFont };
			loader.Load(File.ReadAllBytes(run.Files[0]), new Dictionary<string, byte[]>());
		}

		// Inactive while its fields are set, as the scene file sets them before Awake.
		var editor = new GameObject("Editor");
		editor.SetActive(false);
		editor.AddComponent<CSSetupPlugins>();
		var menu = editor.AddComponent("CSMenuBehaviour");
		Field(menu, "canvas", canvas);
		Field(menu, "mainMenuContent", content.gameObject);
		Field(menu, "prefabButton", button.gameObject);
		Field(menu, "prefabSubMenu", subMenu.gameObject);
		Field(menu, "prefabScrollPlane", scrollPlane.gameObject);
		Field(menu, "prefabComboBox", comboBox.gameObject);
		editor.AddComponent<WindowProc>();
		editor.SetActive(true);
	}

	// A button of the menu: a CanvasRenderer, a Button whose click sends OnClickButton to its
	// CSSubMenuButtonBehaviour, and a Text child over it.
	static RectTransform MenuButton(string name, Transform parent, Vector2 size, Vector2 pivot)
	{
		var rt = UI(name, null, Vector2.zero, size);
		rt.SetParent(parent, false);
		rt.pivot = pivot;
		rt.gameObject.AddComponent<CanvasRenderer>();
		var menuButton = rt.gameObject.AddComponent<CSSubMenuButtonBehaviour>();
		rt.gameObject.AddComponent<Button>().onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), menuButton, "OnClickButton"));
		Stretched("Text", rt).gameObject.AddComponent<Text>();
		return rt;
	}

	// A rectangle filling its parent's.
	static RectTransform Stretched(string name, RectTransform parent)
	{
		var rt = UI(name, parent, Vector2.zero, Vector2.zero);
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		return rt;
	}

	// An inspector field of a class the start cannot name (internal to the project).
	static void Field(Component c, string name, object value)
	{
		c.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(c, value);
	}
}
