/*
 * Loads a .cscu file named on the command line or passed through the DropFiles message, using only
 * the binary parser, and replaces any model already loaded. Before each load and on quit, the
 * previous root object, its saved materials and textures and any audio request are destroyed, then
 * unused assets are unloaded. After a successful parse it attaches audio, sends SetTimeKeeper and
 * StartGUI to components on this object, makes sure the main camera has a CameraBehaviour, and
 * hides the request text.
 */
using UnityEngine;
using System.Collections.Generic;

public class FromLocal : MonoBehaviour
{
	/// <summary>
	/// Parent of the loaded model; when it is non-null, a model is loaded and must be torn down
	/// before the next one.
	/// </summary>
	GameObject objRoot;

    public GameObject requestText;
    public string editorContents;

	public GameObject captionFont;

	private List<SydeZa.CSCUMaterialInfo> mtlInfo;
	private List<SydeZa.CSCUTextureInfo> texInfo;
	
	private AudioClip audioClip;
	private WWW		  wwwAudio;
	
	// Use this for initialization
	void Start ()
	{
		if (System.Environment.GetCommandLineArgs().Length >= 2)
		{
			// Only the first existing argument with the exact ".cscu" extension is loaded.
			foreach (string arg in System.Environment.GetCommandLineArgs())
			{
				if (System.IO.File.Exists(arg) &&
					System.IO.Path.GetExtension(arg) == ".cscu")
				{
					LoadCSCU(arg);
					break;
				}
			}
		}
	}
	
	void Update ()
    {
	}
    
    /// <summary>
    /// Only the first dropped path is used, with no extension check; an empty array is ignored.
    /// </summary>
    public void DropFiles(string[] arguments)
    {
        if (arguments.Length > 0)
        {
            LoadCSCU(arguments[0]);
        }
    }

	public void OnApplicationQuit()
	{
		if (objRoot != null)
		{
			Destroy(objRoot);

			// 保存しておいたマテリアルを削除する.
			if (mtlInfo != null)
			{
				foreach (SydeZa.CSCUMaterialInfo info in mtlInfo)
				{
					Destroy(info.mtl);
				}
				mtlInfo = null;
			}

			// 保存しておいたテクスチャを削除する.
			if (texInfo != null)
			{
				foreach (SydeZa.CSCUTextureInfo info in texInfo)
				{
					Destroy(info.tex);
				}
				texInfo = null;
			}

			if (wwwAudio != null)
			{
				wwwAudio.Dispose();
				wwwAudio = null;
			}

			// カレントになっていないAssetを全部破棄する.
			Resources.UnloadUnusedAssets();
		}
	}

	/// <summary>
	/// Returns true only when the binary parser accepts the file's bytes.
	/// </summary>
	bool LoadCSCU(string filename)
	{
		if (objRoot != null)
		{
			Destroy(objRoot);

			// 保存しておいたマテリアルを削除する.
			if (mtlInfo != null)
			{
				foreach (SydeZa.CSCUMaterialInfo info in mtlInfo)
				{
					Destroy(info.mtl);
				}
				mtlInfo = null;
			}
			
			// 保存しておいたテクスチャを削除する.
			if (texInfo != null)
			{
				foreach (SydeZa.CSCUTextureInfo info in texInfo)
				{
					Destroy(info.tex);
				}
				texInfo = null;
			}

			if (wwwAudio != null)
			{
				wwwAudio.Dispose();
				wwwAudio = null;
			}

			// カレントになっていないAssetを全部破棄する.
			Resources.UnloadUnusedAssets();
		}
		
		byte[] bytes = System.IO.File.ReadAllBytes(filename);
		
		if (bytes != null)
		{
			objRoot = new GameObject("_root");
			
			GameObject objCamera = Camera.main.gameObject;
			SydeZa.CameraBehaviour camBehaviour = objCamera.GetComponent<SydeZa.CameraBehaviour>();
			
			// CSViewer用のスクリプトが居ると邪魔なので消す.
			if (camBehaviour != null)
			{
				// 親のtransform.localPositionを参照するようになっているため、とりあえず消しておく.
				DestroyImmediate(camBehaviour);
			}
			
			SydeZa.CSCUFileBin cscuBin = new SydeZa.CSCUFileBin();
			cscuBin.CaptionFont = captionFont;
			cscuBin.RootObj = objRoot;
			cscuBin.CSCUCamera = objCamera.GetComponent<Camera>();
			// An empty motion dictionary is passed, so no separate motion files are supplied.
			if (cscuBin.Load(bytes, new Dictionary<string, byte[]>()))
			{
				SydeZa.TimeKeeper timeKeeper = objRoot.GetComponent<SydeZa.TimeKeeper>();
				if (cscuBin.outAudioClip == null)
				{
					// CSCUファイルにAudioが無い場合はローカルの.oggを探す.
					string sfilename = System.IO.Path.ChangeExtension(filename, ".ogg");
					// ChangeExtension looks beside the model, e.g. song.cscu becomes song.ogg in
					// the same folder.
					if (System.IO.File.Exists(sfilename))
					{
						WWW www = new WWW("file://" + sfilename);
						cscuBin.outAudioClip = www.GetAudioClip(false);
					}
				}
				if (cscuBin.outAudioClip != null)
				{
					// The AudioSource goes on the TimeKeeper's object, set to loop and not to play
					// on awake.
					AudioSource audioSource = timeKeeper.gameObject.AddComponent<AudioSource>();
					audioSource.loop = true;
					audioSource.playOnAwake = false;
					audioSource.clip = cscuBin.outAudioClip;
					audioClip = cscuBin.outAudioClip;
				}
				
				SendMessage("SetTimeKeeper", timeKeeper);
				SendMessage("StartGUI");
				
				// カメラ用のスクリプトがなければコンポーネントを追加しておく.
				SydeZa.CameraBehaviour cameraBehaviour = objCamera.GetComponent<SydeZa.CameraBehaviour>();
				if (cameraBehaviour == null)
				{
					objCamera.AddComponent<SydeZa.CameraBehaviour>();
				}
				
				if (requestText != null)
				{
					requestText.SetActive(false);
				}
				
				// マテリアルとテクスチャを保存しておく.
				mtlInfo = cscuBin.outMaterialInfo;
				texInfo = cscuBin.outTextureInfo;
				return true;
			}
		}
		return false;
	}
}
