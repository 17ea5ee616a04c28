/*
 * Captures a run of rendered frames, packs them into one animated SVG and posts it with an ID as a
 * form upload. CreateSVG resets the shared state and sets grab. Each following OnPostRender
 * captures one scaled frame until NUM_PICTURES are held, and the next call writes the SVG and
 * starts the request. Update polls that request and logs the reply text.
 */
using UnityEngine;
using System.IO;
using SydeZa;
using System;
using System.Collections.Generic;


public class SvgUpload : MonoBehaviour
{
	bool	grab = false;
	int	grabPictureID = 0;
	int	NUM_PICTURES = 100;

	string	saveID;

	class PictureData {
		public byte[] jpgBytes;
		public float elapsed;
	}
	List<PictureData>	pictures = new List<PictureData>();

	void Start()
	{
	}

	WWW	w;

	void Update() {
		if ( w != null ) {
			if ( w.isDone ) {
				Debug.Log( w.text );
				w = null;
			}
		}
	}

	void CreateSVG( string id )
	{
		grab = true;
		saveID = id;
		grabPictureID = 0;
		pictures.Clear();
	}

	void OnPostRender()
	{
		if ( grab ) {
			if ( grabPictureID < NUM_PICTURES ) {
				GrabJPG();
				grabPictureID ++;
			} else {
				grab = false;
				MemoryStream	ms = new MemoryStream();
				//  SVG
				StreamWriter	sw = new StreamWriter( ms );
				sw.WriteLine( "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:A=\"http://www.w3.org/1999/xlink\" width=\"" + Screen.width + "\" height=\"" + Screen.height + "\">" );
				for ( int k = 0 ; k < NUM_PICTURES ; k ++ ) {
					sw.WriteLine( "<image id=\"i{0:0000}\" height=\"100%\" A:href=\"data:image/png;base64," + System.Convert.ToBase64String( pictures[k].jpgBytes ) + "\" />" , k );
				}
				for ( int k = 0 ; k < NUM_PICTURES ; k ++ ) {
					// Each set gives image k a width of 100% for that frame's measured time in
					// milliseconds and begins when the previous set ends. For k = 0 the previous
					// index is (0 + 100 - 1) % 100 = 99, and ";0s" also starts it at load, so the
					// frames loop.
					sw.WriteLine( "<set A:href=\"#i{0:0000}\" id=\"a{0:0000}\" dur=\"" + (int)(pictures[k].elapsed*1000) + "ms\" begin=\"a{1:0000}.end" + ( k == 0 ? ";0s" : "" ) + "\" attributeName=\"width\" to=\"100%\" />" , k , (k + NUM_PICTURES - 1) % NUM_PICTURES );
				}
				sw.WriteLine( "</svg>" );
				// The writer is flushed first so that all written text has reached the stream
				// before its length is read.
				sw.Flush();
				ms.Flush();
				Debug.Log( ms.Length + ":" + ms.GetBuffer().Length );
				// GetBuffer returns the whole backing array, which can be longer than the written
				// data, so only ms.Length bytes are copied.
				byte[] svgBytes = new byte[ms.Length];
				Array.Copy( ms.GetBuffer() , svgBytes , ms.Length );
				sw.Close();
				ms.Close();
				//  SVG

				// UPLOAD SVG
				WWWForm	wf = new WWWForm();
				wf.AddField( "ID" , saveID );
				wf.AddBinaryData( "svgfile" , svgBytes );
				w = new WWW( "http://viewer.example/UNITY/CSViewer/page/main.php?Command=UPLOAD_SVG" , wf );
				// UPLOAD SVG
			}
		}
	}

	void GrabJPG()
	{
		int	width = Screen.width;
		int height = Screen.height;

		Texture2D texFr = new Texture2D( width , height , TextureFormat.RGB24 , false );
		texFr.ReadPixels( new Rect( 0 , 0 , width , height ) , 0 , 0 );
		texFr.Apply();

		Texture2D tex = TextureUtil.ScaleTexture( texFr , 128 , 128 );
		PictureData	pkt = new PictureData();
		pkt.jpgBytes = tex.EncodeToPNG();
		pkt.elapsed = Time.deltaTime;
		pictures.Add( pkt );

		UnityEngine.Object.Destroy( texFr );
		UnityEngine.Object.Destroy( tex );

	}


}
