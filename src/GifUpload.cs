using UnityEngine;

/// <summary>
/// Empty behaviour with no Start or Update logic.
/// </summary>
public class GifUpload : MonoBehaviour {
	// Use this for initialization
	
	void Start () {
	
	}
	
	void Update () {
	
	}

}
