/*
 * Runs the loading screen through messages. SetProgress shows a percentage with animated dots and
 * drives a shader's _Transition value; a value above 1 switches to the start state. NetworkError
 * switches to the retry state. In Update, a mouse release sends StartGUI and StartScene to
 * objPlayerGUI and hides this screen in the start state, or sends RetryLoading in the retry state.
 */
using UnityEngine;

public class Loading : MonoBehaviour
{
	public GameObject objPlayerGUI;
	
	public Camera GUICamera;
	
	public GUIText textLoading;
	
	public GUIText textNetworkError;
	
	public GameObject objLoading;
	
	public GameObject objStart;
	
	private bool isProgressEnd;

	private bool isRetryLoading;

	private float progressEndTime;

	public int fontSizeRatio = 15;
	
	private int numCallProgress;

	private Color actionPurple = new Color32(154, 124, 181, 255);
	
	/// <summary>
	/// The dots cycle from 0 to 3 with the call count, e.g. the fifth call at 0.42 shows "loading"
	/// and "42%." on two lines; calls are ignored once retrying.
	/// </summary>
	private void SetProgress(float value)
	{
		if (isRetryLoading == false)
		{
			numCallProgress ++;

			if (value <= 1.0f)
			{
				string cntLoading = string.Empty;
				for (int i = 0; i < numCallProgress % 4; i++)
				{
					cntLoading += ".";
				}
				textLoading.GetComponent<GUIText>().text = string.Format("loading" + System.Environment.NewLine + "{0}%" + cntLoading, (int)(value * 100.0f));
			}
			else
			{
				textLoading.GetComponent<GUIText>().color = Color.white;
				textLoading.GetComponent<GUIText>().text = "スタート";
				isProgressEnd = true;
			}
			// _Transition receives the raw value, including values above 1.
			objLoading.GetComponent<Renderer>().sharedMaterial.SetFloat("_Transition", value);
		}
	}
	
	private void NetworkError()
	{
		Debug.Log("NetworkError");
		objLoading.SetActive(false);
        // When text is displayed "network error." text should be not read in progress.
		textNetworkError.enabled = true;
		
		textLoading.GetComponent<GUIText>().color = Color.white;
		textLoading.GetComponent<GUIText>().text = "リトライ";
		
		objStart.GetComponent<Renderer>().sharedMaterial.color = actionPurple;
		objLoading.GetComponent<Renderer>().sharedMaterial.SetFloat("_Transition", 0);
		
		isRetryLoading = true;
	}

	private void Start () {
		objStart.GetComponent<Renderer>().sharedMaterial.color = Color.clear;
		textLoading.GetComponent<GUIText>().text = "....";
		textNetworkError.enabled = false;
		
		objLoading.GetComponent<Renderer>().sharedMaterial.SetFloat("_Transition", 0);
	}
	
	private void Update()
	{
		// font size change
		textLoading.GetComponent<GUIText>().fontSize = Screen.height / fontSizeRatio;
		
		if (isProgressEnd)
		{
			// The start button fades in by 0.1 alpha per frame and is opaque after 10 frames.
			progressEndTime = Mathf.Clamp01(progressEndTime + 0.1f);

			Color toColor = actionPurple;
			toColor.a = progressEndTime;
			objStart.GetComponent<Renderer>().sharedMaterial.color = toColor;
			
			if (Input.GetMouseButtonUp(0))
			{
				objPlayerGUI.SendMessage("StartGUI");
				objPlayerGUI.SendMessage("StartScene");
				
				gameObject.SetActive(false);
				
				GUICamera.clearFlags = CameraClearFlags.Depth;
			}
		}
		else if (isRetryLoading)
		{
			if (Input.GetMouseButtonUp(0))
			{
				objPlayerGUI.SendMessage("RetryLoading");
			}
		}
	}
}
