/*
 * Implements a dropdown on top of the menu system. The items become children of a root CSMenuNode
 * attached to the button's submenu script, so clicking the button opens a pane through
 * CSMenuBehaviour. Choosing an entry calls MenuSelected with that node's argument, which updates
 * the selection and the caption.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CSInterface;
using CSPlugin;

using CSOnEventHandler = CSObjectEventHandler;

public class ComboBoxItem {
	public string Name;
	public object Argument;
}

public class ComboBoxControl : MonoBehaviour {

	public Button _button;
	public CSOnEventHandler SelectChanged;

	private ComboBoxItem _selection;

	private List<ComboBoxItem> _items = new List<ComboBoxItem>();

	public string Label 
	{ 
		get
		{
			var text = GetComponentInChildren<Text>();
			if(text != null)
				return text.text;
			return null;
		}
		set 
		{ 
			var text = GetComponentInChildren<Text>();
			if(text != null)
				text.text = value;
		}
	}
	public List<ComboBoxItem> Items { get { return _items; } }
	public ComboBoxItem Selection 
	{ 
		get 
		{
			return _selection;  
		} 
		set 
		{ 
			_selection = value ; 
		} 
	}

	public void PushComboBox()
	{
		var canvas =CSApplication.MainCanvas;
		var cb = _button.colors;
		_button.colors = cb;
	}

	/// <summary>
	/// Raises SelectChanged only when a different non-null item is chosen; the caption is refreshed
	/// whenever there is a selection.
	/// </summary>
	public void MenuSelected(object arg)
	{
		var item = arg as ComboBoxItem;

		if(item != null && item != _selection)
		{
			_selection = item;
			if(SelectChanged != null)
				SelectChanged(item);
		}
		var text = _button.GetComponentInChildren<Text>();
		if(text != null && _selection != null)
			text.text = _selection.Name;
	}

	/// <summary>
	/// Rebuilds the node tree from the current Items on each call, so it must be called again after
	/// Items or Selection change.
	/// </summary>
	public void RefleshMenu()
	{
		var root = new CSMenuNode();
		root.Name = "root";
		foreach(var item in _items)
		{
			root.Add(item.Name, item.Argument);
		}
		var br = _button.GetComponent<RectTransform>();
		var menu = br.GetComponent<CSSubMenuButtonBehaviour>();
		if(menu != null)
		{
			menu.MenuNode = root;
			menu.DecideEvent += MenuSelected;
		}

		var text = _button.GetComponentInChildren<Text>();
		if(text != null && _selection != null)
			text.text = _selection.Name;
	}
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
