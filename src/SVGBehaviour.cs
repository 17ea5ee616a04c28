/*
 * On Start, loads the named text asset from Resources and feeds its bytes through a memory stream
 * to an SVG-to-mesh reader, giving it a new root GameObject.
 */
using UnityEngine;
using System.IO;


public class SVGBehaviour : MonoBehaviour
{
	public string assetName;
	private TextAsset asset;
	private SVGReader.SVGToUnityMesh svg = new SVGReader.SVGToUnityMesh();
	
	private float valTriangle = 1;
	
	void Start()
	{
		asset = Resources.Load<TextAsset> (assetName);
		svg.rootObj = new GameObject( "root" );
		MemoryStream ms = new MemoryStream( asset.bytes );
		svg.Load(ms);
		ms.Close();
	}
	
	void OnGUI()
	{
		// Casting to int drops the slider's fraction, so the counter moves in whole steps.
		valTriangle = (int)GUI.HorizontalSlider( new Rect(0, 0, Screen.width, 100), valTriangle, 1, 1000 );
		if( GUI.Button( new Rect( 100, 100, 50, 50 ), "<" ) ) valTriangle--;
		if( GUI.Button( new Rect( 150, 100, 50, 50 ), ">" ) ) valTriangle++;
		GUI.Label(new Rect(0, 100, 100+100, 100), ((int)valTriangle).ToString() );
	}

	void Update ()
	{
	}
}
