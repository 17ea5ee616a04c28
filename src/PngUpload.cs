/*
 * Uploads a square thumbnail of the rendered frame. CreateThumbnail, sent by message, only sets a
 * flag; OnPostRender then reads the centred square of the screen, scales it to a 128 x 128 PNG and
 * posts it with the id.
 */
using UnityEngine;
using SydeZa;

public class PngUpload : MonoBehaviour {
	private bool grab = false;
	private string saveID;
	private WWW w = null;
	
	void Start () {
	}
	
	void Update()
	{
		if( w != null && w.isDone ){
			w = null;
		}
	}

	void CreateThumbnail(string id)
	{
		grab = true;
		saveID = id;
	}



	void OnPostRender()
	{
		if(grab){
			UploadPNG();
			grab = false;
		}
	}

	void UploadPNG()
	{
		int width  = Screen.width;
		int height = Screen.height;
		int min    = Mathf.Min(width, height);
		// On a 1920 x 1080 screen the square is 1080 wide and starts at x 420.
		int startX = (width - min)/2;
		int startY = (height - min)/2;

		Texture2D tex = new Texture2D(min, min, TextureFormat.RGB24, false);

		tex.ReadPixels(new Rect(startX, startY, min, min), 0, 0);
		tex.Apply();

		Texture2D newTex = TextureUtil.ScaleTexture(tex, 128, 128);
		byte[] pngData = newTex.EncodeToPNG();

		Object.Destroy(tex);
		Object.Destroy(newTex);

		WWWForm fp = new WWWForm();
		fp.AddField( "ID", saveID);
		fp.AddBinaryData( "pngfile", pngData);
		w = new WWW("http://upload-host.example/UNITY/CSViewer/page/main.php?Command=UPLOAD_THUMBNAIL", fp);
	}
}
