/*
 * Binds a FloatObj to a label, a slider and an input field. SetValueObj pushes the object's name
 * and value into all three widgets. The two Modify handlers copy an edit from one widget into the
 * object and mirror it into the other.
 */
using UnityEngine;
using UnityEngine.UI;
using SydeZa;

public class FloatValueControl : MonoBehaviour
{
	public Text _uiLabel;
	public Slider _uiSlider;
	public InputField _uiInputField;

	private FloatObj _valueObj = new FloatObj("TEST",0.3f);

	public string ValueName
	{
		get
		{
			return _uiLabel.text;
		}
		set
		{
			_uiLabel.text = value;
		}
	}
	
	public float Value 
	{
		get
		{
			return _valueObj.Value;
		}
		set
		{
			_valueObj.Value = value;
		}
	}

	/// <summary>
	/// Start calls this with the default object, so the widgets show its name and value from the
	/// first frame.
	/// </summary>
	public void SetValueObj(FloatObj o)
	{
		_valueObj = o;
		_uiLabel.text = _valueObj.Name;
		_uiSlider.value =_valueObj.Value;
		_uiInputField.text = _valueObj.Value.ToString ();
	}

	public void ModifyFromInputField()
	{
		// Text that is not a number leaves the value unchanged.
		float value;
		if (float.TryParse(_uiInputField.text, out value))
			_valueObj.Value = value;
		_uiSlider.value = _valueObj.Value;
	}

	public void ModifyFramSlider()
	{
		_valueObj.Value = _uiSlider.value;
		_uiInputField.text = _valueObj.Value.ToString ();
	}

	// Use this for initialization
	void Start () 
	{
		SetValueObj (_valueObj);
	}
	
	// Update is called once per frame
	void Update () 
	{

	}
}
