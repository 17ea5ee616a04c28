/*
 * Builds the main menu bar from the plugin list and opens cascading submenus when its buttons are
 * clicked. Buttons in every menu level carry the same decide handler, which runs the plugin stored
 * on the node. Update closes all submenus on a left click outside them and re-lays out the bar and
 * inspector when the screen size changes. It also manages a right-hand inspector panel in which
 * combo boxes are stacked from the top down.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CSInterface;
using CSPlugin;

class CSMenuBehaviour : MonoBehaviour
{
	/// <summary>
	/// Singleton set in Awake; submenu buttons route their clicks through it, so the last instance
	/// to wake receives them.
	/// </summary>
	private static CSMenuBehaviour _instance;
	public static CSMenuBehaviour Instance { get { return _instance; }}

	public const float InspectorWidthBase = 320f;
	public float InspectorWidth = InspectorWidthBase;

	public GameObject prefabButton;
	public GameObject prefabSubMenu;
	public GameObject prefabPlane;
	public GameObject prefabScrollPlane;
	public GameObject prefabComboBox;

	

	/// <summary>
	/// Open submenu panes, indexed by depth: index 0 is opened from a menu-bar button, and each
	/// later index is opened from a button in the pane before it.
	/// </summary>
	List<GameObject> subMenus = new List<GameObject>();
	/// <summary>
	/// Screen size captured in Start and compared each frame in Update to detect a resize.
	/// </summary>
	private int screenX;
	private int screenY;
	private GameObject _inspector;
	public GameObject canvas;
	public GameObject mainMenuContent;
	/// <summary>
	/// Running total of the heights of the controls stacked in the inspector; ShowInspector resets
	/// it to zero.
	/// </summary>
	private float _inspectorHeight;

	private CSMenuNode rootTree;


	/// <summary>
	/// Shared scratch array for GetWorldCorners, used by IsSubmenuAbove and MenuButtonClick; its
	/// contents are only meaningful right after a GetWorldCorners call.
	/// </summary>
	static Vector3[] _corner = new Vector3[4];

	void Awake()
	{
		_instance = this;
		// Publishing the canvas in Awake makes it available to CSApplication before any Start
		// runs.
		CSApplication.MainCanvas = canvas.GetComponent<Canvas>();
	}
	
	// Use this for initialization
	public void Start()
	{
		screenX = Screen.width;
		screenY = Screen.height;
	}

	/// <summary>
	/// Depth-first hit test: returns true if pos falls inside the world-space bounds of t or any
	/// descendant. Nodes without a CanvasRenderer are not tested themselves, but their children
	/// still are.
	/// </summary>
	private bool IsSubmenuAbove(Vector3 pos, Transform t)
	{
		var rect = t.GetComponent<RectTransform>();
		var canvasRenderer = rect.GetComponent<CanvasRenderer>() ;

		if(canvasRenderer != null)
		{
			rect.GetWorldCorners(_corner);
			Vector3 minCorner = _corner[0];
			Vector3 maxCorner = _corner[0];

			// Taking the min and max of all four corners gives an axis-aligned box even for
			// rotated rects.
			for(int ii=1; ii<4; ++ii)
			{
				minCorner = Vector3.Min(minCorner, _corner[ii]);
				maxCorner = Vector3.Max(maxCorner, _corner[ii]);
			}

			if(minCorner.x <= pos.x && pos.x <= maxCorner.x
			   && minCorner.y <= pos.y && pos.y <= maxCorner.y)
				return true;
		}

		for(int ii=0; ii<t.childCount; ++ii)
		{
			var child = t.GetChild(ii);
			bool hit = IsSubmenuAbove(pos, child);
			if(hit)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Passing true replaces any existing inspector with a new scroll plane under the canvas,
	/// InspectorWidth wide and as tall as the canvas minus the menu bar. Passing false only
	/// destroys it.
	/// </summary>
	public void ShowInspector(bool b)
	{
		if(b)
		{
			if(_inspector != null)
				Destroy(_inspector);
			var canvas = CSApplication.MainCanvas;
			var canvasRect = canvas.GetComponent<RectTransform>();
			
			var inspector = Instantiate(prefabScrollPlane) as GameObject;
			inspector.transform.parent = canvas.transform;

			var p = inspector.GetComponent<RectTransform>();
			var mainMenu = mainMenuContent.transform.parent.GetComponent<RectTransform>();
			if(p != null)
			{
				p.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, InspectorWidth);
				p.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, canvasRect.rect.height - mainMenu.rect.height);
				// With centred pivots and a 1280-wide canvas with width 320, x = 640 - 160 = 480,
				// so the panel's right edge meets the canvas edge; y = -bar/2 puts its top at the
				// bar's bottom.
				p.transform.localPosition = new Vector3(canvasRect.rect.width * 0.5f - InspectorWidth * 0.5f, -mainMenu.rect.height * 0.5f, 0f);
			}
			
			_inspector = inspector;
			_inspectorHeight = 0f;
		}
		else
		{
			if(_inspector != null)
				Destroy(_inspector);
		}
	}

	/// <summary>
	/// Returns null when no inspector is shown. Each box is placed below the previous ones: y =
	/// areaHeight/2 - stacked - boxHeight/2. For example, with an area of 600 and boxes of 30, the
	/// first box sits at 285 and the second at 255.
	/// </summary>
	public ComboBoxControl AddComboBoxToInspector(string label, List<ComboBoxItem> items, ComboBoxItem selection)
	{
		if(_inspector)
		{
			var areaRect = _inspector.GetComponent<RectTransform>();
			var go = Instantiate(prefabComboBox) as GameObject;
			var goRect = go.GetComponent<RectTransform>();
			var scroll = _inspector.GetComponent<ScrollRect>();

			go.transform.parent = scroll.content;
			go.transform.localPosition = Vector3.up * (areaRect.rect.height * 0.5f - _inspectorHeight - goRect.rect.height * 0.5f);
			_inspectorHeight += goRect.rect.height;

			var values = go.GetComponent<ComboBoxControl>();
			values.Label = label;
			// Items are copied into the control's own list; RefleshMenu then turns them into its
			// dropdown node tree.
			foreach(var v in items)
				values.Items.Add(v);
			values.Selection = selection;
			values.RefleshMenu();

			return values;
		}
		return null;
	}

	/// <summary>
	/// Needs the plugin list filled first. Menu-command plugins go in under their own name; import
	/// and export plugins go under File/Import/ and File/Export/; other plugin types are skipped.
	/// It then creates one bar button per top-level node.
	/// </summary>
	public void CreateMenuNode()
	{
		var plugins = CSApplication.PluginList;

		rootTree = new CSMenuNode();
		foreach(var plugin in plugins)
		{
			if(plugin.PluginType == CSPluginType.MenuCommand)
				rootTree.Add(plugin.PluginName, plugin);
			else if(plugin.PluginType == CSPluginType.Import)
			{
				var path = "File/Import/" + plugin.PluginName;
				rootTree.Add(path, plugin);
			}
			else if(plugin.PluginType == CSPluginType.Export)
			{
				var path = "File/Export/" + plugin.PluginName;
				rootTree.Add(path, plugin);
			}
		}

		var canvasRect = canvas.GetComponent<RectTransform>();
		var mainMenuRect = mainMenuContent.GetComponent<RectTransform>();
		var mainMenuArea = mainMenuContent.transform.parent.GetComponent<RectTransform>();
		var prefabRect = prefabButton.GetComponent<RectTransform>();
		
		mainMenuArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, canvasRect.rect.width);
		var pos = mainMenuArea.localPosition;
		pos.x = -canvasRect.localPosition.x;
		pos.y = canvasRect.localPosition.y;
		mainMenuArea.localPosition = pos;
		
		// Content is at least as wide as the canvas and grows to fit every top-level button; for
		// example, 5 buttons of 120 on a 400-wide canvas give 600.
		var mainContentWidth = Mathf.Max(canvasRect.rect.width, prefabRect.rect.width * rootTree.Children.Count);
		mainMenuRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, mainContentWidth);
		
		var screenX = -Screen.width * 0.5f;
		var count = rootTree.Children.Count;
		var index = 0;
		foreach(var kv in rootTree.Children)
		{
			var argument = kv.Value.Argument;
			var btn = Instantiate(prefabButton) as GameObject;
			var buttonRect = btn.GetComponent<RectTransform>();
			if(buttonRect != null)
			{
				buttonRect.SetParent (mainMenuContent.transform, false);
				btn.name = kv.Key;
				var text = buttonRect.GetComponentInChildren<Text>();
				text.text = kv.Key;
				// Buttons are laid left to right from the content's left edge: x = -width/2 +
				// buttonWidth * index.
				buttonRect.localPosition = new Vector3(-mainContentWidth * 0.5f + (buttonRect.rect.width) * index, mainMenuRect.rect.height * 0.5f, 0f);
				buttonRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, mainMenuRect.rect.height);
			}

			var script = btn.GetComponent<CSSubMenuButtonBehaviour>();
			if(script != null)
			{
				script.Argument = argument;
				script.MenuNode = kv.Value;
				// Only top-level buttons subscribe directly; MenuButtonClick copies this handler
				// to every nested button, so leaves at any depth reach ExecutePluginClick.
				script.DecideEvent += ExecutePluginClick;
			}

			++index;
		}

	}

	/// <summary>
	/// Dispatches on the plugin instance's interfaces. Arguments that are not CSPluginInfo are
	/// ignored, and the three checks are independent, so an instance implementing several
	/// interfaces runs each of them.
	/// </summary>
	void ExecutePluginClick(object arg)
	{

		var plugin = arg as CSPluginInfo;
		if(plugin != null)
		{
			var instance = plugin.Instance;
			var importPlugin =  instance as CSImportPlugin;
			if(importPlugin != null)
			{
				importPlugin.Import("C:/");
				Debug.Log (System.Environment.GetEnvironmentVariable("FileName"));
			}

			var exportPlugin =  instance as CSExportPlugin;
			if(exportPlugin != null)
			{
				exportPlugin.Export(null);
			}
			var commandPlugin =  instance as CSMenuCommandPlugin;
			if(commandPlugin != null)
			{
				commandPlugin.Execute();

			}
		}
	}
	
	// Update is called once per frame
	void Update()
	{
		if(screenX != Screen.width || screenY != Screen.height)
		{
			//Screen size chenge.
			ModifyRect ();
		}
		
		// A left click inside any open pane keeps all panes open; a click anywhere else destroys
		// all of them.
		if(Input.GetMouseButtonDown(0))
		{
			var mousePos = Input.mousePosition;
			bool isSubmenuAbove = false;
			foreach(GameObject sub in subMenus)
			{
				if(IsSubmenuAbove(mousePos, sub.transform))
				{
					isSubmenuAbove = true;
					break;
				}
			}
			
			if(!isSubmenuAbove)
			{
				foreach(GameObject sub in subMenus)
				{
					Destroy(sub.gameObject);
				}
				subMenus.Clear();
			}
		}
	}

	/// <summary>
	/// Repeats the sizing from CreateMenuNode and ShowInspector without recreating buttons; the
	/// menu part is skipped until CreateMenuNode has built the tree.
	/// </summary>
	void ModifyRect()
	{
		if(rootTree != null)
		{
			var canvasRect = canvas.GetComponent<RectTransform>();
			var mainMenuRect = mainMenuContent.GetComponent<RectTransform>();
			var mainMenuArea = mainMenuContent.transform.parent.GetComponent<RectTransform>();
			var prefabRect = prefabButton.GetComponent<RectTransform>();
			
			mainMenuArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, canvasRect.rect.width);
			var pos = mainMenuArea.localPosition;
			pos.x = -canvasRect.localPosition.x;
			pos.y = canvasRect.localPosition.y;
			mainMenuArea.localPosition = pos;

			var mainContentWidth = Mathf.Max(canvasRect.rect.width, prefabRect.rect.width * rootTree.Children.Count);
			mainMenuRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, mainContentWidth);

		}

		if(_inspector != null)
		{
			var canvas = CSApplication.MainCanvas;
			var canvasRect = canvas.GetComponent<RectTransform>();
			var p = _inspector.GetComponent<RectTransform>();
			var mainMenu = mainMenuContent.transform.parent.GetComponent<RectTransform>();
			if(p != null)
			{
				p.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, InspectorWidth);
				p.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, canvasRect.rect.height - mainMenu.rect.height);
				p.transform.localPosition = new Vector3(canvasRect.rect.width * 0.5f - InspectorWidth * 0.5f, -mainMenu.rect.height * 0.5f, 0f);
			}
		}
	}

	// Create child menu.
	public void MenuButtonClick(CSSubMenuButtonBehaviour b)
	{
		var canvas = CSApplication.MainCanvas.gameObject;
		const float subMenuHeight = 36f;

		// Every node fires the decide event; a node with children then opens a submenu, a leaf
		// closes all submenus.
		if(b.DecideEvent != null)
			b.DecideEvent(b.Argument);
		if(b.MenuNode.Children.Count > 0)
		{
			// A button at level L discards panes L and deeper before opening its own pane at index
			// L. For example, with three panes open, a button in pane 0 (level 1) destroys panes 1
			// and 2, and its new pane becomes index 1.
			if(b.SubMenuLevel < subMenus.Count )
			{
				for(int ii=b.SubMenuLevel; ii<subMenus.Count;++ii)
					Destroy (subMenus[ii]);
				
				subMenus.RemoveRange(b.SubMenuLevel, subMenus.Count - b.SubMenuLevel);
			}

			var submenuLevel = subMenus.Count;
			var canvasRect = canvas.GetComponent<RectTransform>();
			var prefabRect = prefabButton.GetComponent<RectTransform>();
			var pane = Instantiate(prefabSubMenu) as GameObject;
			var paneRect = pane.GetComponent<RectTransform>();
			var scrollRect = pane.transform.GetChild(0).GetComponent<RectTransform>();
			paneRect.SetParent(canvas.transform, false);
			paneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, prefabRect.rect.width);
			// Pane height is 36 per child, capped at the canvas height minus 36; for example, 4
			// children give 144, and 30 children on a 720-high canvas give 684.
			paneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(canvasRect.rect.height - subMenuHeight, b.MenuNode.Children.Count * subMenuHeight));

			scrollRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, prefabRect.rect.width);
			scrollRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(canvasRect.rect.height - subMenuHeight, b.MenuNode.Children.Count * subMenuHeight));
			
			// A first-level pane hangs from the bottom-left corner of the bar button; deeper panes
			// start at the clicked button's top-left corner, shifted right by one pane width.
			if(b.SubMenuLevel == 0)
			{
				var rect = b.GetComponent<RectTransform>();
				if(rect != null)
				{
					rect.GetWorldCorners(_corner);
					var basepos = _corner[0] - canvasRect.position;
					pane.transform.localPosition = new Vector3(basepos.x, basepos.y, 0f);
				}
			}
			else
			{
				var rect = b.GetComponent<RectTransform>();
				if(rect != null)
				{
					rect.GetWorldCorners(_corner);
					var basepos = _corner[1] - canvasRect.position;
					basepos.x += paneRect.rect.width;
					pane.transform.localPosition = new Vector3(basepos.x, basepos.y, 0f);
				}

				var btn = b.GetComponent<Button>();
				if(btn != null)
				{
					var cb = btn.colors;
					btn.colors = cb;
				}
			}
			
			subMenus.Add (pane);

			int subIndex = 0;
			foreach(var kv in b.MenuNode.Children)
			{
				var argument = kv.Value.Argument;
				var btn = Instantiate(prefabButton) as GameObject;
				var buttonRect = btn.GetComponent<RectTransform>();

				if(buttonRect != null)
				{
					buttonRect.SetParent(pane.transform.GetChild(0), false);
					btn.name = kv.Key;
					var text = buttonRect.GetComponentInChildren<Text>();
					text.text = kv.Value.MenuName;
					// Child buttons stack downward from the pane's top edge, 36 apart.
					buttonRect.localPosition = new Vector3(-paneRect.rect.width * 0.5f, paneRect.rect.height * 0.5f + subMenuHeight * -subIndex, 0f);
					buttonRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, subMenuHeight);
				}

				var script = btn.GetComponent<CSSubMenuButtonBehaviour>();
				if(script != null)
				{
					script.Argument = argument;
					script.MenuNode = kv.Value;
					script.SubMenuLevel = submenuLevel + 1;
					// Children get the next level and inherit the decide handler, so the whole
					// cascade dispatches to one method.
					script.DecideEvent = b.DecideEvent;
				}

				++subIndex;
			}
		}
		else
		{
			// A leaf click closes every open pane, after its decide handler has already run.
			foreach(var s in subMenus)
				Destroy(s);
			subMenus.Clear();
		}
	}
}
