using UnityEngine;
using UnityEngine.UI;
using CSPlugin;
using CSInternalPlugin;

/// <summary>
/// Menu button carrying its tree node, the value passed on decide, and its submenu depth (0 for the
/// bar).
/// </summary>
public class CSSubMenuButtonBehaviour : MonoBehaviour {

	public CSOnDecideEventHandler DecideEvent;
	public object Argument;
	public CSMenuNode MenuNode;
	public int SubMenuLevel;

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {

	}

	/// <summary>
	/// Hands the click to the menu singleton, which opens a submenu or fires the decide event.
	/// </summary>
	void OnClickButton()
	{
		if(CSMenuBehaviour.Instance != null)
			CSMenuBehaviour.Instance.MenuButtonClick(this);
	}
}
