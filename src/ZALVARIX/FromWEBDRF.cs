/*
 * Loads a model file with its audio and motion files, either from a .cscu path on the command line
 * or by download, and builds the scene from them. Start picks the source. For downloads,
 * StartLoading queues LoadingElement requests from the VIDEO preference, and Update polls them
 * each frame, stores their bytes, reports progress to loadingRoot and flags stalls or failures.
 * Once everything is in, LoadModel parses the model, attaches audio and passes camera motions on
 * by SendMessage. A new id chosen after loading began is stored in VIDEO and taken up by reloading
 * scene 0.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using SydeZa;

namespace ZALVARIX
{
/// <summary>
/// カメラモーション情報
/// </summary>
public class CameraMotionInfo
{
	public string Name;				/// モーション名
	public string Desc;				/// 説明書き
	public byte[] Data;				/// モーションデータ
	
	public GameObject objCamera;	/// カメラオブジェクト
	public CSTextButton textButton;	/// 選択ボタンオブジェクト
}

public class FromWebZALVARIX : MonoBehaviour {
	private WWW wwwListXML;			/// ロードクラス

	/// <summary>
	/// Saved in Start because LoadModel sets the mask to 0; StartScene puts it back.
	/// </summary>
	private int mainCameraCullingMask;

	/// <summary>
	/// Set when a command-line argument names an existing .cscu file, which is then read directly
	/// with no download.
	/// </summary>
	private bool fromLocal;
	private string localFileName;

	public string baseURL = "http://xxx.xxx.co.jp/";		/// ベースURL


	public GameObject loadingRoot;

	private string prevPlayVideo;			/// 直前に再生したビデオ
	private bool needResume;

	private string debugLog = string.Empty;

	//テスト
	private string textVideo = string.Empty;

	/// <summary>
	/// Number of loads started; once above zero, a new video id can only be taken up by reloading
	/// the scene.
	/// </summary>
	private int awakeTime = 0;


	/// <summary>
	/// Filled from the parsed model; the textures listed here are destroyed before each reload of
	/// scene 0.
	/// </summary>
	public List<CSCUMaterialInfo> saveMaterialInfo = new List<CSCUMaterialInfo>();
	public List<CSCUTextureInfo> saveTextureInfo = new List<CSCUTextureInfo>();


	//ロードデータリスト
	class LoadingElement
	{
		public string FileName;
		public WWW www;
		public string Tag;
		public string Desc;

		public int DataSize;
		public float Progress;

		public LoadingElement(string url, string name, string tag, string desc){
			FileName = name;
			www = new WWW(url+name);
			Tag = tag;
			Desc = desc;
		}
	}
	private List<LoadingElement> loadingElements = new List<LoadingElement>();
	/// <summary>
	/// Motion file bytes keyed by file name, filled by Update and read by LoadModel.
	/// </summary>
	private Dictionary<string, byte[]> motionBytes = new Dictionary<string, byte[]>();


	void OnGUI()
	{
		textVideo = GUI.TextField(new Rect(  0,0,200,32), textVideo);
		// The typed id is saved as VIDEO and the scene reloaded, so StartLoading reads it on the
		// next Start.
		if( GUI.Button(new Rect(200,0,100,32), "LOAD") ){
			PlayerPrefs.SetString( "VIDEO", textVideo );
			foreach( CSCUTextureInfo tInfo in saveTextureInfo ){
				DestroyImmediate(tInfo.tex);
			}
			Application.LoadLevel(0);
		}
	}

	void Awake()
	{
	}

	void Start ()
	{
		mainCameraCullingMask = Camera.main.cullingMask;


		{
			// ローカルファイルからの起動
			if(System.Environment.GetCommandLineArgs().Length>=2){
				foreach( var s in System.Environment.GetCommandLineArgs() ){
					if( File.Exists(s) && Path.GetExtension(s)==".cscu"){
						fromLocal = true;
						localFileName = s;
					}
				}
			}
			if(fromLocal==false){
				// URL SCHEMEを受けて起動したか？
				if( PlayerPrefs.HasKey("URL") ){
					FromURL( PlayerPrefs.GetString("URL") );
					PlayerPrefs.DeleteKey("URL");
				}
				StartLoading();
			}else{
				// With a local file the download loop is skipped: isFileloaded is set at once and
				// LoadModel runs on the file's bytes.
				binaryBytes = File.ReadAllBytes(localFileName);
				fileNoExt = Path.GetFileNameWithoutExtension(localFileName);
				if( binaryBytes != null ){
					StartCoroutine(LoadModel());
				}
				isFileloaded = true;
			
				loadingRoot.SendMessage( "SetProgress", 2.0f );
			}
		}

		Screen.orientation = ScreenOrientation.AutoRotation;
	}


	void StartLoading()
	{
		// Nothing is queued unless VIDEO is set; the key is removed afterwards so a later reload
		// does not queue it again.
		if( PlayerPrefs.HasKey( "VIDEO" ) ){
			string s = PlayerPrefs.GetString("VIDEO");
			prevPlayVideo = s;

			// モデルファイルのダウンロード
			loadingElements.Add(new LoadingElement(baseURL, s+".cscu", "MODEL", string.Empty));
			// Audio comes as a platform asset bundle, as a plain .ogg in the Windows editor, and
			// not at all on other platforms.
			if( Application.platform == RuntimePlatform.Android ){
				// Androidのロード
				loadingElements.Add(new LoadingElement(baseURL, s+"_"+"Android.unity3d", "ABAUDIO", string.Empty));
			}else if( Application.platform == RuntimePlatform.IPhonePlayer ){
				loadingElements.Add(new LoadingElement(baseURL, s+"_"+"iPhone.unity3d", "ABAUDIO", string.Empty));
			}else if(Application.platform == RuntimePlatform.OSXWebPlayer || Application.platform== RuntimePlatform.WindowsWebPlayer){
				loadingElements.Add(new LoadingElement(baseURL, s+"_"+"WebPlayer.unity3d", "ABAUDIO", string.Empty));
			}else if(Application.platform == RuntimePlatform.WindowsEditor){
				// オーディオファイルのダウンロード
				loadingElements.Add(new LoadingElement(baseURL, s+".ogg", "AUDIO", string.Empty));
			}

			PlayerPrefs.SetString( "PREV", s );
			PlayerPrefs.DeleteKey( "VIDEO" );
			awakeTime++;
		}
	}

	void OnApplicationPause(bool pauseStatus) {
	}

	void OnApplicationFocus(bool focusStatus) {
	}

	public void CSAUOpenURLCallBack(string sendURL)
	{
		debugLog += "URL SCHEME:"+sendURL + System.Environment.NewLine;
		FromURL(sendURL);
		// GetString falls back to prevPlayVideo, so the branch runs only when the URL set a VIDEO
		// id that differs from the current one.
		if( prevPlayVideo != PlayerPrefs.GetString("VIDEO",prevPlayVideo) ){
			if( awakeTime>0 ){
				// 再起動するしかない
				foreach( CSCUTextureInfo tInfo in saveTextureInfo ){
					DestroyImmediate(tInfo.tex);
				}
				Application.LoadLevel(0);
			}else{
				StartLoading();
			}
			awakeTime++;
		}
	}

	void RetryLoading()
	{
		foreach( CSCUTextureInfo tInfo in saveTextureInfo ){
			DestroyImmediate(tInfo.tex);
		}
		Application.LoadLevel(0);
	}


	void FromURL(string url)
	{
		try{
			string pattern = @"\w+?:(.*)";
			string str = Regex.Match( url, pattern ).Groups[1].Value;
			if( string.IsNullOrEmpty(str) ){
				str = url;
			}

			string[] paramList = str.Split(new char[]{'/', '&', '?'});
			foreach( string param in paramList ){
				if( !string.IsNullOrEmpty(param) ){
					string[] keyType = param.Split(new char[]{'='});
					if( keyType.Length == 2 ){
						if( keyType[0] == "video" ){
							PlayerPrefs.SetString( "VIDEO", keyType[1] );
						}
					}else if( keyType.Length == 1 ){
						if( keyType[0].StartsWith("cs", StringComparison.Ordinal) ){
							PlayerPrefs.SetString( "VIDEO", keyType[0] );
						}
					}
				}
			}
		}catch(UnityException){
		}
	}

	void StartScene()
	{
		Camera.main.cullingMask = mainCameraCullingMask;
	}

	private bool IsCacheRoot(string cashRoot)
	{
		try{
			string basePath = Path.GetFullPath(Application.temporaryCachePath);
			string fullRoot = Path.GetFullPath(cashRoot);
			// Accepts a path whose full form starts with the temporary cache path and shares its
			// parent folder. The caller appends the id with no separator, so /c/tmp with cs3 gives
			// /c/tmpcs3, which passes, while cs3/x gives a deeper parent and fails.
			return fullRoot.StartsWith(basePath, StringComparison.Ordinal)
				&& Path.GetDirectoryName(fullRoot) == Path.GetDirectoryName(basePath);
		}catch( System.Exception ){
			return false;
		}
	}

	IEnumerator LoadModel()
	{
		// ローカルファイルの場合は直接オーディオファイルを探索して読み込みます
		if(fromLocal){
			// 利用可能なオーディオデータ
			string[] supportAudio = new string[]{
				".ogg",
				".wav",
			};
			foreach(var ext in supportAudio ){
				// Looks for a same-named .ogg, then .wav, beside the local file; if both exist,
				// the .wav clip, loaded second, is the one kept.
				string audioFileName = Path.GetDirectoryName( Path.GetFullPath(localFileName)) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(localFileName) + ext;
				debugLog += (audioFileName) + System.Environment.NewLine;
				if(File.Exists(audioFileName)){
					// Every path segment but the first is escaped, which keeps a drive or empty
					// root segment as it is, and the trailing slash is then cut.
					string[] splitDir = audioFileName.Split(new char[]{'/','\\'});
					string newURL = null;
					foreach( var s in splitDir ){
						if( newURL == null ){
							newURL += s + "/";
						}else{
							newURL += Uri.EscapeDataString(s) + "/";
						}
					}
					newURL = newURL.Substring(0, newURL.Length-1);
					string audioURL = "file://"+newURL;
					WWW www = new WWW( audioURL );
					audioClip = www.audioClip;
					audioClip.name = Path.GetFileNameWithoutExtension(localFileName);
					while( !audioClip.isReadyToPlay && !www.isDone ){
						yield return www;
					}
					// Replaces the streaming clip with a non-streamed one from the finished
					// request.
					audioClip = www.GetAudioClip(false, false);
				}
			}
		}

		GameObject objTimeKeeper = null;
		{
			CSCUFileBin cscufileBin = new CSCUFileBin();
			if(fromLocal){ cscufileBin.fullPath = Path.GetFullPath(localFileName); }
			cscufileBin.fileNoExt = fileNoExt;
			// The binary parser is tried first; only if it yields no time keeper are the same
			// bytes parsed as UTF-8 text.
			if( cscufileBin.Load(binaryBytes, motionBytes ) ){
				objTimeKeeper = cscufileBin.timeKeeperObj;
				saveMaterialInfo  = cscufileBin.outMaterialInfo;
				saveTextureInfo   = cscufileBin.outTextureInfo;
				
				// A clip found beside the file or downloaded takes precedence over one embedded in
				// the model.
				if( audioClip == null && cscufileBin.outAudioClip != null ){
					audioClip = cscufileBin.outAudioClip;
				}
			}

			if( objTimeKeeper == null ){
				// ファイルの読み込み
				// テキストファイルでリトライ
				CSCUFile cscufile = new CSCUFile();
				cscufile.fileNoExt = fileNoExt;
				if( cscufile.Load(Encoding.UTF8.GetString(binaryBytes), motionBytes) ){
					objTimeKeeper = cscufile.timeKeeperObj;
				}
			}

			if( objTimeKeeper != null ){
				objTimeKeeper.GetComponent<TimeKeeper>().IsPause = true;
				if( objTimeKeeper != null && audioClip != null ){
					objTimeKeeper.AddComponent<AudioSource>();
					objTimeKeeper.audio.loop = true;
					objTimeKeeper.audio.playOnAwake = false;
					objTimeKeeper.audio.clip = audioClip;
					objTimeKeeper.GetComponent<TimeKeeper>().isFirstPlayed = true;
				}
				transform.SendMessage("SetTimeKeeper", objTimeKeeper.GetComponent<TimeKeeper>());
			}
			Camera.main.SendMessage("UpdateModels");
		}

		yield return 0;
		
		//-------------------------------
		// カメラワークの取得
		//-------------------------------
		foreach( LoadingElement elem in loadingElements )
		{
			// Camera motions are passed on in queue order, with their bytes looked up by file name
			// in motionBytes.
			if( elem.Tag == "CAMERA MOTION" ){
				CameraMotionInfo camInfo = new CameraMotionInfo();
				camInfo.Name = elem.FileName;
				camInfo.Desc = elem.Desc;
				camInfo.Data = motionBytes[elem.FileName];
				SendMessage( "AddCameraMotion", camInfo );
			}
		}
		SendMessage("ResizeWindow");

		// Hides everything until StartScene restores the saved mask.
		Camera.main.cullingMask = 0;

		if( loadingRoot != null ){
			loadingRoot.SendMessage( "SetProgress", 1.5f );
		}
	}

    /// <summary>
    /// Set on any failed non-audio download or on a stall, and keeps LoadModel from running.
    /// </summary>
    private bool isNetworkError = false;
	private bool isFileloaded = false;

	private byte[] binaryBytes = null;
	private string fileNoExt = null;
	private AudioClip audioClip = null;

	private float noLoadingTime = 0;
	private float prevProgress;
	private float notStepNetwork;


	void Update()
	{
		if( Input.GetKey(KeyCode.Home) || Input.GetKey(KeyCode.Escape) || Input.GetKey(KeyCode.Menu) ){
			Application.Quit();
			return;
		}

		if( isFileloaded == true ){
			if( Input.GetMouseButtonDown(1) ){
				// Right-click asks camera scripts to make a thumbnail and an SVG for the current
				// id.
				Camera.main.SendMessage("CreateThumbnail", prevPlayVideo);
				Camera.main.SendMessage("CreateSVG", prevPlayVideo);
			}
			return;
		}

		if( wwwListXML != null )
		{
			if( string.IsNullOrEmpty(wwwListXML.error) ){
				if( wwwListXML.isDone ){
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					try{
						// SJISにしたときに必要
						string t = wwwListXML.text;
						int pos = t.IndexOf("<celsysdocument");
						if(pos>=0){
							t = t.Substring(pos);
							doc.LoadXml(t);
							foreach( XmlNode node in doc.ChildNodes[0].ChildNodes )
							{
								if( node.Name == "Content" ){
									foreach( XmlNode contNode in node.ChildNodes )
									{
										if( contNode.Name == "File" ){
											string fileName = contNode.Attributes["name"].Value;
											string type = contNode.Attributes["tag"].Value;
											string desc = null;
											XmlAttribute descAttr = contNode.Attributes["desc"];
											if( descAttr != null ){
												desc = descAttr.Value;
											}
											if( type == "AUDIO" ){
												fileName = Path.GetFileNameWithoutExtension(fileName)+".ogg";
											}
											loadingElements.Add( new LoadingElement(baseURL, fileName, type, desc ) );
										}
									}
								}
							}
						}
					}catch( System.Exception ){
					}
					wwwListXML.Dispose();
					wwwListXML =  null;
				}
			}else{
				wwwListXML.Dispose();
				wwwListXML =  null;
				debugLog += ("CAN'T READ XML") + System.Environment.NewLine;
				if( loadingRoot != null ){
					loadingRoot.SendMessage("NetworkError");
				}
			}
		}else if( awakeTime == 0 ){
			// With no load started, the default id cs0 is used on the 32nd frame, because the
			// counter grows by 1/60 per frame and not by real time. StartLoading then raises
			// awakeTime, which ends this branch.
			if( noLoadingTime > 0.5f ){
				PlayerPrefs.SetString("VIDEO","cs0");
				StartLoading();
			}
			noLoadingTime += 1.0f / 60.0f;
		}

		//-------------------
		// ロード中か
		//-------------------
		bool isAllLoad = true;
		float totalProgress = 0f;
		
		// とりあえずモデルデータがないと
		if( loadingElements.Count == 0 && binaryBytes == null ){
			// Until a model is queued or read, loading is not counted as complete.
			isAllLoad = false;
		}

		foreach( LoadingElement elem in loadingElements)
		{
			if( elem.www != null )
			{
				if( !string.IsNullOrEmpty(elem.www.error) ){
					elem.www.Dispose();
					elem.www = null;
					// A failed audio download is only skipped; later frames count it as finished
					// because its request is now null.
					if( elem.Tag == "AUDIO" || elem.Tag == "ABAUDIO" ){
						// オーディオデータがなくても大丈夫
						continue;
					}else{
						isNetworkError = true;
						if( loadingRoot != null ){
							loadingRoot.SendMessage("NetworkError");
						}
					}
				}else if( elem.www.isDone == true ){
					if( elem.Tag == "ABAUDIO" ){
						audioClip = elem.www.assetBundle.mainAsset as AudioClip;
						elem.www.assetBundle.Unload(false);
					}else if( elem.Tag == "AUDIO" ){
						// The downloaded .ogg is written to a temporary file, converted to mp3 by
						// an external ffmpeg run and posted with the id, and the reply is saved to
						// log.txt. The frame blocks until both steps finish.
						string tmpFile = "tmp.ogg";
						string outFile = "out.mp3";
						File.WriteAllBytes( tmpFile, elem.www.bytes );
						string arg = "-i "+tmpFile+" "+outFile;
						System.Diagnostics.Process process = System.Diagnostics.Process.Start("ffmpeg\\bin\\ffmpeg.exe", arg);
						process.WaitForExit();

						byte[] soxmp3Data = File.ReadAllBytes(outFile);
						WWWForm mp3Upload = new WWWForm();
						mp3Upload.AddField("ID", prevPlayVideo);
						mp3Upload.AddBinaryData( "mp3file", soxmp3Data );
						WWW mp3NetLoader = new WWW("http://upload-host.example/UNITY/CSViewer/page/main.php?Command=UPLOAD_MP3", mp3Upload);
						while( mp3NetLoader.isDone == false ){
							System.Threading.Thread.Sleep(100);
						}
						File.WriteAllText("log.txt",mp3NetLoader.text);
						File.Delete(tmpFile);
						File.Delete(outFile);
						audioClip = elem.www.GetAudioClip(false, false);
					}else if( elem.Tag == "MODEL" ){
						binaryBytes = elem.www.bytes;
						fileNoExt = Path.GetFileNameWithoutExtension( elem.FileName );
						if( !string.IsNullOrEmpty(prevPlayVideo) ){
							// The model bytes are also cached as content.cscu under the temporary
							// cache path plus the id, when IsCacheRoot accepts that folder.
							string cashRoot = Application.temporaryCachePath+prevPlayVideo;
							if( IsCacheRoot(cashRoot) ){
								if( !Directory.Exists(cashRoot) ){ Directory.CreateDirectory(cashRoot); }
								string cashFile = cashRoot+"/content.cscu";
								debugLog += (cashFile) + System.Environment.NewLine;
								File.WriteAllBytes( cashFile, binaryBytes );
							}
						}
					}else if( elem.Tag == "CHARACTER MOTION" ){
						motionBytes[elem.FileName] = elem.www.bytes;
					}else if( elem.Tag == "CAMERA MOTION" ){
						motionBytes[elem.FileName] = elem.www.bytes;
					}

					elem.DataSize = elem.www.size;
					elem.www.Dispose();
					elem.www = null;
					elem.Progress = 1;
					totalProgress += elem.Progress;
				}else{
					// ロードが完了しているか
					isAllLoad = false;
					
					if(elem.www.progress>0){
						// Estimates the full size from the fraction done: 250000 bytes at progress
						// 0.25 gives 1000000.
						elem.DataSize = (int)(elem.www.bytesDownloaded/elem.www.progress);
					}
					elem.Progress = elem.www.progress;
					totalProgress += elem.Progress;
				}
			}else{
				totalProgress += 1;
				elem.Progress = 1;
			}
		}
		
		if( loadingElements.Count > 0 && loadingRoot != null ){
			// Average progress: with two elements, one done and one half loaded, 1.5 / 2 = 0.75 is
			// sent.
			loadingRoot.SendMessage( "SetProgress", isAllLoad ? 1.0f : totalProgress/loadingElements.Count );
		}
		
		// 中断から一定時間進まないようなら通信トラブル
		if( prevProgress < totalProgress ){
			// Any rise resets the stall timer; after 10 seconds with no rise while loading, a
			// network error is flagged.
			prevProgress = totalProgress;
			notStepNetwork = 0;
		}else if( !isAllLoad ){
			notStepNetwork += Time.deltaTime;
			if( notStepNetwork > 10.0f ){
				isNetworkError = true;
				if( loadingRoot != null ){
					loadingRoot.SendMessage("NetworkError");
				}
			}
		}



		// データはすべてロードできています
		if( isNetworkError == false && isAllLoad == true && isFileloaded == false){
			// Runs once: isFileloaded stops this branch and the polling above on later frames.
			if(binaryBytes!=null){
				StartCoroutine(LoadModel());
			}
			isFileloaded = true;
		}
	}
}
}//namespace ZALVARIX
