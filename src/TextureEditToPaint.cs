/*
 * Lets the user pick a loaded material's main texture, write it as a JPG to a fixed file path and
 * open an external app through a URL scheme carrying that path. When the app resumes, it loads the
 * edited file back into the material. OnApplicationPause(false) only sets requestReadTex, and
 * Update does the reading in a later frame. A text label shows the accumulated debug log.
 */
using UnityEngine;
using System.IO;

public class TextureEditToPaint : MonoBehaviour
{
    private int _curTexture = 0;
    private Texture2D texEdited;
    private bool requestReadTex = false;
    string debugLog = string.Empty;
    private string filePath = "/mnt/sdcard/DCIM/1.jpg";

    void OnGUI()
    {
        GUI.Label(new Rect(0, 200, Screen.width, Screen.height), debugLog);
        var materials = FindObjectsOfType<Material>();
        if (materials.Length > 0)
        {
            // The material list is fetched again on each OnGUI call, so the index is clamped first
            // in case the count has changed.
            _curTexture = Mathf.Clamp(_curTexture, 0, materials.Length - 1);
            if (GUI.Button(new Rect(0, 100, 50, 100), "<"))
            {
                _curTexture = Mathf.Clamp(_curTexture - 1, 0, materials.Length - 1);
            }
            if (GUI.Button(new Rect(150, 100, 50, 100), ">"))
            {
                _curTexture = Mathf.Clamp(_curTexture + 1, 0, materials.Length - 1);
            }
            var tex2d = materials[_curTexture].mainTexture as Texture2D;
            if (tex2d != null)
            {
                if (GUI.Button(new Rect(50, 100, 100, 100), tex2d))
                {
                    debugLog += filePath + System.Environment.NewLine;
                    System.IO.File.WriteAllBytes(filePath, tex2d.EncodeToJPG());
                    Debug.Log(filePath);
                    Application.OpenURL("celsyspaint://path=" + filePath);
                }
            }
            else
            {
                if (GUI.Button(new Rect(50, 100, 100, 100), _curTexture.ToString()))
                {
                    _curTexture = Mathf.Clamp(_curTexture, 0, materials.Length - 1);
                }
            }
        }
        if (texEdited != null)
        {
            GUI.Button(new Rect(0, 300, 100, 100), texEdited);
        }
    }

    public void OnApplicationPause(bool pause)
    {
        if (pause == false)
        {
            requestReadTex = true;
        }
    }

    void Start()
    {
    }

    void Update()
    {
        if (requestReadTex)
        {
            debugLog += "PAUSE ";
            var materials = FindObjectsOfType<Material>();
            
            if (materials.Length > 0 && System.IO.File.Exists(filePath))
            {
                debugLog += "EXISTS " + filePath + System.Environment.NewLine;
                var bin = System.IO.File.ReadAllBytes(filePath);
                // LoadImage replaces the 1×1 placeholder size with the image's own size.
                texEdited = new Texture2D(1, 1);
                if (texEdited.LoadImage(bin))
                {
                    materials[_curTexture].mainTexture = texEdited;
                    debugLog += "TEX SIZE " + texEdited.width + " : " + texEdited.height + ":" + System.Environment.NewLine;
                    // The file is deleted after a successful load, so later resumes find nothing
                    // and leave the material alone. On a failed load it stays in place.
                    System.IO.File.Delete(filePath);
                }
                else
                {
                    debugLog += "LOAD FAILED" + System.Environment.NewLine;
                }
            }
            // The request is cleared whether or not a file was found, so each resume gives exactly
            // one read attempt.
            requestReadTex = false;
        }
    }
}
