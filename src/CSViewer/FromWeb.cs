/*
 * Downloads or reads a .cscu model, its audio and its motion files, then builds the scene from
 * them. Start picks the source: a .cscu path on the command line is read from disk at once.
 * Otherwise StartLoading queues downloads for the video name stored in PlayerPrefs under "VIDEO",
 * which FromURL and the URL-scheme callback write. Update polls every queued WWW each frame,
 * stores finished bytes in binaryBytes, motionBytes and audioClip, and reports progress and errors
 * to loadingRoot. Once everything is done without a network error, it starts LoadModel a single
 * time, guarded by isFileloaded.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace CSViewer
{
	/// <summary>
	/// Carries one camera motion to whatever handles the AddCameraMotion message; LoadModel fills
	/// only Name, Desc and Data.
	/// </summary>
	public class CameraMotionInfo
	{
		/// <summary>
		/// カメラリストで表示する名前。
		/// </summary>
		public string Name;
		
		/// <summary>
		/// カメラモーションの説明。
		/// </summary>
		public string Desc;
		
		/// <summary>
		/// カメラのバイナリ。
		/// </summary>
		public byte[] Data;
		
		/// <summary>
		/// カメラリストのテキスト。
		/// </summary>
		public SydeZa.CSTextButton textButton;
		
		/// <summary>
		/// スタート時にカメラ座標を保存しておく
		/// </summary>
		public GameObject objCamera;
	}
	
	/// <summary>
	/// Both load paths end with isFileloaded set, after which Update only checks the quit keys.
	/// </summary>
	public class FromWeb : MonoBehaviour
	{
		/// <summary>
		/// Download of the file list XML; Update parses it once done, turning each File node into a
		/// queued download, then disposes and clears it.
		/// </summary>
		private WWW    wwwListXML;
		/// <summary>
		/// Saved in Start so StartScene can restore it after LoadModel sets the main camera's mask
		/// to 0 to keep the scene hidden during loading.
		/// </summary>
		private int    mainCameraCullingMask;
		
		// 起動引数から.
		private bool   fromLocal;
		/// <summary>
		/// Last command-line argument that names an existing .cscu file; the loop does not stop, so
		/// a later match overwrites an earlier one.
		/// </summary>
		private string localFileName;
		
		public GameObject loadingRoot;
		
		/// <summary>
		/// Video name last queued by StartLoading; CSAUOpenURLCallBack compares a newly requested
		/// name against it to see whether anything changed.
		/// </summary>
		private string prevPlayVideo;
		
		private bool needResume;
		/// <summary>
		/// Counts load requests; zero means nothing was queued yet, which Update uses to fall back
		/// to a default video and CSAUOpenURLCallBack uses to choose between queuing here and
		/// reloading the scene.
		/// </summary>
		private int  awakeTime;
		
		public string baseURL = "http://content.example/";
		/// <summary>
		/// Each element starts its WWW request in its constructor, so adding to this list begins
		/// the transfer.
		/// </summary>
		private List<LoadingElement> loadingElements = new List<LoadingElement>();
		/// <summary>
		/// Set by a non-audio download error or a 10-second stall; while set, Update does not start
		/// LoadModel.
		/// </summary>
		private bool isNetworkError;
		
		private bool isFileloaded;
		
		private byte[] binaryBytes;
		private string fileNoExt;
		
		/// <summary>
		/// Motion file bytes keyed by file name, filled from CHARACTER MOTION and CAMERA MOTION
		/// downloads and handed to both parsers.
		/// </summary>
		private Dictionary<string, byte[]> motionBytes = new Dictionary<string, byte[]>();

		private AudioClip  audioClip;

		/// <summary>
		/// Idle time with nothing queued, advanced by a fixed 1/60 per frame rather than real frame
		/// time, so the default video is requested after about half a second at 60 frames per
		/// second.
		/// </summary>
		private float noLoadingTime;
		
		/// <summary>
		/// Largest progress sum seen so far; Update compares against it each frame to detect a
		/// stalled download.
		/// </summary>
		private float prevProgress;
		private float notStepNetwork;
		
		/// <summary>
		/// Filled by the binary parser so textures can be destroyed before a scene reload and
		/// rebuilt from their bytes when needResume is set.
		/// </summary>
		public List<SydeZa.CSCUMaterialInfo> saveMaterialInfo = new List<SydeZa.CSCUMaterialInfo>();
		public List<SydeZa.CSCUTextureInfo> saveTextureInfo = new List<SydeZa.CSCUTextureInfo>();
		
		private string debugLog = string.Empty;
		
		private void Awake()
		{
		}

		private void Start()
		{
			mainCameraCullingMask = Camera.main.cullingMask;
			
			if (System.Environment.GetCommandLineArgs().Length >= 2)
			{
				// Every argument is checked, including the executable path at index 0; only
				// existing files whose extension is exactly ".cscu" (case-sensitive) count.
				foreach (string arg in System.Environment.GetCommandLineArgs())
				{
					if (System.IO.File.Exists(arg) &&
					    System.IO.Path.GetExtension(arg) == ".cscu")
					{
						fromLocal = true;
						localFileName = arg;
					}
				}
			}
			
			if (fromLocal == false)
			{
				// A saved URL is parsed and removed before StartLoading runs, so it can set VIDEO
				// for this load only.
				if (PlayerPrefs.HasKey("URL"))
				{
					FromURL(PlayerPrefs.GetString("URL"));
					PlayerPrefs.DeleteKey("URL");
				}
			    StartLoading();
			}
			else
			{
				// The local path skips the download queue: the bytes are read here, LoadModel
				// starts at once, and isFileloaded keeps Update from polling downloads.
				binaryBytes = System.IO.File.ReadAllBytes(localFileName);
				fileNoExt = System.IO.Path.GetFileNameWithoutExtension(localFileName);
				if (binaryBytes != null)
				{
					StartCoroutine(LoadModel());
				}
				
				isFileloaded = true;
			}
			
			Screen.orientation = ScreenOrientation.AutoRotation;
		}
		
		/// <summary>
		/// Queues the model and its .ogg audio for the name stored under VIDEO, e.g. VIDEO=cs3
		/// requests baseURL + "cs3.cscu" and baseURL + "cs3.ogg". The name is copied to PREV so a
		/// later start with no request can replay it, and VIDEO is deleted so each request is used
		/// once. Without a VIDEO key it does nothing.
		/// </summary>
		private void StartLoading()
		{
			// 再生するビデオ番号を取得.
			if (PlayerPrefs.HasKey("VIDEO"))
			{
				string playVideo = PlayerPrefs.GetString("VIDEO");
				prevPlayVideo = playVideo;

				loadingElements.Add(new LoadingElement(baseURL, playVideo + ".cscu", 
				                                       "MODEL", string.Empty));
				loadingElements.Add(new LoadingElement(baseURL, playVideo + ".ogg", 
				                                       "AUDIO", string.Empty));

				PlayerPrefs.SetString("PREV", playVideo);
				PlayerPrefs.DeleteKey("VIDEO");

				awakeTime++;
			}
		}
		
		private void OnApplicationPause(bool pauseStatus)
		{
			// nothing.
		}
		
		private void OnApplicationFocus(bool focusStatus)
		{
			// nothing.
		}
		
		/// <summary>
		/// Parses an incoming URL into VIDEO and acts only if the name differs from the one last
		/// queued; with no VIDEO key the default makes both equal, so nothing happens. If a load
		/// was already requested, textures are destroyed and scene 0 is reloaded so the new Start
		/// picks up VIDEO; otherwise the video is queued in this scene.
		/// </summary>
		public void CSAUOpenURLCallBack(string sendURL)
		{
			debugLog += "URL SCHEME:" + sendURL + System.Environment.NewLine;

			FromURL(sendURL);

			if (prevPlayVideo != PlayerPrefs.GetString("VIDEO", prevPlayVideo))
			{
				if (awakeTime > 0)
				{
					foreach (SydeZa.CSCUTextureInfo info in saveTextureInfo)
					{
						DestroyImmediate(info.tex);
					}
					Application.LoadLevel(0);
				}
				else
				{
					StartLoading();
				}
				awakeTime ++;
			}
		}
		
		/// <summary>
		/// Reached by the RetryLoading message; after scene 0 reloads, VIDEO is already deleted, so
		/// Update's idle fallback requests the PREV name again.
		/// </summary>
		private void RetryLoading()
		{
			foreach (SydeZa.CSCUTextureInfo info in saveTextureInfo)
			{
				DestroyImmediate(info.tex);
			}
			Application.LoadLevel(0);
		}
		
		private void FromURL(string url)
		{
			try
			{
				string value = System.Text.RegularExpressions.Regex.Match(url, @"\w+?:(.*)").Groups[1].Value;
				if (string.IsNullOrEmpty(value))
				{
					value = url;
				}
				
				string[] args = value.Split(new char[]{'/', '&', '?'});
				foreach (string arg in args)
				{
					if (string.IsNullOrEmpty(arg) == false)
					{
						string[] keyValue = arg.Split(new char[]{'='});
						if (keyValue.Length == 2)
						{
							if (keyValue[0] == "video")
							{
								PlayerPrefs.SetString("VIDEO", keyValue[1]);
							}
						}
						else if (keyValue.Length == 1)
						{
							if (keyValue[0].Length >= 2 && keyValue[0].Substring(0, 2) == "cs")
							{
								PlayerPrefs.SetString("VIDEO", keyValue[0]);
							}
						}
						else
						{
							// 処理無し.
						}
					}
				}
			}
			catch (UnityException)
			{
				// nothing.
			}
		}
		
		/// <summary>
		/// Undoes the culling mask of 0 set at the end of LoadModel, making the loaded scene
		/// visible.
		/// </summary>
		private void StartScene()
		{
			Camera.main.cullingMask = mainCameraCullingMask;
		}
		
		private IEnumerator LoadModel()
		{
			// 要CSCU5.0 cscuからAudioが取れないならここを有効に.
			if (fromLocal)
			{
				// Audio beside the local .cscu with the same base name is tried as .ogg, then
				// .wav; the first that exists is loaded and the loop stops.
				string[] supportAudio = new string[]{ ".ogg", ".wav" };
				
				foreach (string ext in supportAudio)
				{
					string audioFileName = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(localFileName)) + 
						System.IO.Path.DirectorySeparatorChar + 
							System.IO.Path.GetFileNameWithoutExtension(localFileName) + ext;
					
					debugLog += audioFileName + System.Environment.NewLine;
					
					if (System.IO.File.Exists(audioFileName))
					{
						// \を変換してから、各ディレクトリをUEするといける.
						string[] splitDir = audioFileName.Split(new char[]{'/', '\\'});
						
						// The first segment (a drive such as C:) is kept as is and every later one
						// is percent-escaped, so C:\My Files\a.ogg becomes C:/My%20Files/a.ogg/
						// and then, after the trailing slash is removed, C:/My%20Files/a.ogg.
						string newURL = null;
						foreach (string s in splitDir)
						{
							if (newURL == null)
							{
								newURL += s + "/";
							}
							else
							{
								newURL += System.Uri.EscapeDataString(s) + "/";
							}
						}
						
						// 末尾の/を削る.
						newURL = newURL.Substring(0, newURL.Length - 1);
						
						WWW www = new WWW("file://" + newURL);
						
						audioClip = www.audioClip;
						audioClip.name = System.IO.Path.GetFileNameWithoutExtension(localFileName);
						
						// Yields the WWW until the clip is ready or the download finishes, then
						// takes the clip as non-3D and non-streaming.
						while (audioClip.isReadyToPlay == false && www.isDone == false)
						{
							yield return www;
						}
						
						audioClip = www.GetAudioClip(false, false);
						
						break;
					}
				}
				
			}
			
			GameObject objTimeKeeper = null;
			
			// [16.2.0 Android] CSCU以前のformatで読み込まれてしまう問題修正.
			SydeZa.CSCUFileBin cscuFileBin = new SydeZa.CSCUFileBin();
			
			if (fromLocal)
			{
				cscuFileBin.fullPath = System.IO.Path.GetFullPath(localFileName);
			}
			
			cscuFileBin.fileNoExt = fileNoExt;
			// The binary parser runs first; on success its texture and material lists are kept,
			// and its embedded audio is used only when no local file supplied one.
			if (cscuFileBin.Load(binaryBytes, motionBytes))
			{
				objTimeKeeper = cscuFileBin.timeKeeperObj;

				// テクスチャとマテリアルを保存しておく.
				saveMaterialInfo = cscuFileBin.outMaterialInfo;
				saveTextureInfo = cscuFileBin.outTextureInfo;
				
				if (audioClip == null && cscuFileBin.outAudioClip != null)
				{
					// ローカルの音声が無い場合はCSCUファイルのAudioを使う.
					audioClip = cscuFileBin.outAudioClip;
				}
			}
			
			// テキスト形式のCSCUの場合
			if (objTimeKeeper == null)
			{
				// A null timeKeeperObj after the binary attempt means the same bytes are decoded
				// as UTF-8 and given to the text parser instead.
				SydeZa.CSCUFile file = new SydeZa.CSCUFile();
				file.fileNoExt = fileNoExt;
				if (file.Load(System.Text.Encoding.UTF8.GetString(binaryBytes), motionBytes))
				{
					objTimeKeeper = file.timeKeeperObj;
				}
			}
			
			// If both parsers fail, no TimeKeeper or audio is set up, but the messages below are
			// still sent.
			if (objTimeKeeper != null)
			{
				// まず最初にポーズしておく.
				objTimeKeeper.GetComponent<SydeZa.TimeKeeper>().IsPause = true;
				
				// 音楽付きの場合.
				if (objTimeKeeper != null && audioClip != null)
				{
					objTimeKeeper.AddComponent<AudioSource>();
					objTimeKeeper.GetComponent<AudioSource>().loop = true;
					objTimeKeeper.GetComponent<AudioSource>().playOnAwake = false;
					objTimeKeeper.GetComponent<AudioSource>().clip = audioClip;

					// 初回起動時に設定をしておく(一本目設定切り替えバグ回避.)
					objTimeKeeper.GetComponent<SydeZa.TimeKeeper>().isFirstPlayed = true;
				}
				
				// Components on this GameObject receive the TimeKeeper by message; with the
				// default options Unity logs an error if none handles it.
				transform.SendMessage("SetTimeKeeper", 
				                      objTimeKeeper.GetComponent<SydeZa.TimeKeeper>());
			}
			
			Camera.main.SendMessage("UpdateModels");
			
			// Waits one frame after UpdateModels before the camera motion entries are built.
			yield return 0;
			
			// カメラターントリストをアップデートするとき.
			foreach (LoadingElement elem in loadingElements)
			{
				if (elem.Tag == "CAMERA MOTION")
				{
					CameraMotionInfo info = new CameraMotionInfo();
					info.Name = elem.FileName;
					info.Desc = elem.Desc;
					// The bytes are present because Update starts LoadModel only after every
					// queued download has finished with no network error; local loads queue no
					// elements, so this loop does nothing for them.
					info.Data = motionBytes[elem.FileName];
					SendMessage("AddCameraMotion", info);
				}
			}
			
			SendMessage("ResizeWindow");
			
			// The scene stays hidden until StartScene restores the saved mask, and a progress
			// value above 1 switches the loading screen to its start state.
			Camera.main.cullingMask = 0;
			
			if (loadingRoot != null)
			{
				loadingRoot.SendMessage("SetProgress", 1.5f);
			}
		}
		
		/// <summary>
		/// Each frame: quit keys first, then nothing more once a file is loaded. Otherwise it
		/// parses the list XML if present, or queues a default video after idle time, then polls
		/// downloads, reports progress and watches for stalls.
		/// </summary>
		void Update()
		{
			if (Input.GetKey(KeyCode.Home) || Input.GetKey(KeyCode.Escape) || Input.GetKey(KeyCode.Menu))
			{
				Application.Quit();
				return;
			}
			
			if (isFileloaded)
			{
				return;
			}
			
			if (wwwListXML != null)
			{
				if (string.IsNullOrEmpty(wwwListXML.error) == false)
				{
					// エラーがあったとき.
					wwwListXML.Dispose();
					wwwListXML = null;
				
					debugLog += "CAN'T READ XML" + System.Environment.NewLine;
					
					if (loadingRoot != null)
					{
						loadingRoot.SendMessage("NetworkError");
					}
				}
				else if (wwwListXML.isDone)
				{
					var doc = new System.Xml.XmlDocument();
					doc.XmlResolver = null;
					try
					{
						string txt = wwwListXML.text;
						// Text before the root element marker is dropped before parsing, and
						// without the marker nothing is queued. AUDIO names are forced to .ogg,
						// e.g. song.wav becomes song.ogg. A File node missing name or tag throws,
						// the empty catch absorbs it, and the nodes after it are skipped.
						int index = txt.IndexOf("<celsysdocument");
						if (index >= 0)
						{
							txt = txt.Substring(index);
							
							doc.LoadXml(txt);
							
							foreach (System.Xml.XmlNode node in doc.ChildNodes[0].ChildNodes)
							{
								if (node.Name == "Content")
								{
									foreach (System.Xml.XmlNode nodefile in node.ChildNodes)
									{
										if (nodefile.Name == "File")
										{
											string fileName = nodefile.Attributes["name"].Value;
											string tag = nodefile.Attributes["tag"].Value;
											string desc = null;
											
											if (nodefile.Attributes["desc"] != null)
											{
												desc = nodefile.Attributes["desc"].Value;
											}
											
											if (tag == "AUDIO")
											{
												fileName = System.IO.Path.GetFileNameWithoutExtension(fileName) + ".ogg";
											}
											
											loadingElements.Add(new LoadingElement(baseURL, fileName, tag, desc));
										}
									}
								}
							}
						}
					}
					catch (System.Exception)
					{
					}

					wwwListXML.Dispose();
					wwwListXML = null;
				}
			}
			else
			{
				// モデルを読み込んでいない場合.
				if (awakeTime == 0)
				{
					// The fallback runs once, because StartLoading raises awakeTime after
					// consuming the VIDEO just set here.
					if (noLoadingTime > 0.5f)
					{
						if (PlayerPrefs.HasKey("PREV"))
						{
							PlayerPrefs.SetString("VIDEO", PlayerPrefs.GetString("PREV"));
						}
						else
						{
							PlayerPrefs.SetString("VIDEO", "cs1");
						}
						
						StartLoading();
					}
					
					noLoadingTime += 0.016666668f;
				}
			}
			
			// Rebuilds each texture from its saved encoded bytes, then rebinds it to every
			// material whose textureName matches; if names repeat, the last match wins.
			if (needResume)
			{
				foreach (SydeZa.CSCUTextureInfo info in saveTextureInfo)
				{
					Texture2D tex = new Texture2D(1, 1);
					tex.name = info.name;
					if (tex.LoadImage(info.bytes))
					{
						info.tex = tex;
					}
				}
				
				foreach (SydeZa.CSCUMaterialInfo mtl in saveMaterialInfo)
				{
					SydeZa.CSCUTextureInfo findInfo = null;
					if (string.IsNullOrEmpty(mtl.textureName) == false)
					{
						foreach (SydeZa.CSCUTextureInfo info in saveTextureInfo)
						{
							if (info.name == mtl.textureName)
							{
								findInfo = info;
							}
						}
						
						if (findInfo != null)
						{
							mtl.mtl.mainTexture = findInfo.tex;
						}
					}
				}
				
				needResume = false;
			}
			
			bool isAllDone = true;
			
			// An empty queue never counts as done, so LoadModel cannot start before anything was
			// queued.
			if (loadingElements.Count == 0)
			{
				isAllDone = false;
			}
			
			float progress = 0.0f;
			
			// Each element adds 0 to 1 and finished or cleared ones add 1, e.g. elements at 1, 0.5
			// and 0 give 1.5 / 3 = 50% to SetProgress.
			foreach (LoadingElement elem in loadingElements)
			{
				if (elem.www != null)
				{
					if (string.IsNullOrEmpty(elem.www.error) == false)
					{
						elem.www.Dispose();
						elem.www = null;
						
						// After continue the element has no WWW, so later frames count it as
						// complete and the load goes on without audio.
						if (elem.Tag == "AUDIO")
						{
							// 音がちゃんと取れない場合は、Texture読み込みの処理を継続するようにする.
							continue;
						}
						
						isNetworkError = true;
						if (loadingRoot != null)
						{
							loadingRoot.SendMessage("NetworkError");
						}
					}
					else if (elem.www.isDone)
					{
						// Finished data is routed by tag; tags other than these four still count
						// toward progress, but their bytes are discarded.
						if (elem.Tag == "AUDIO")
						{
							audioClip = elem.www.GetAudioClip(false, false);
						}
						else if (elem.Tag == "MODEL")
						{
							binaryBytes = elem.www.bytes;
							fileNoExt = System.IO.Path.GetFileNameWithoutExtension(elem.FileName);
						}
						else if (elem.Tag == "CHARACTER MOTION")
						{
							motionBytes [elem.FileName] = elem.www.bytes;
						}
						else if (elem.Tag == "CAMERA MOTION")
						{
							motionBytes[elem.FileName] = elem.www.bytes;
						}
						
						elem.DataSize = elem.www.size;
						elem.www.Dispose();
						elem.www = null;
						elem.Progress = 1.0f;
						
						progress += elem.Progress;
					}
					else
					{
						isAllDone = false;
						if (elem.www.progress > 0)
						{
							// Total size is estimated from bytes so far divided by the fraction
							// done, e.g. 200000 bytes at 0.25 gives 800000.
							elem.DataSize = (int)(elem.www.bytesDownloaded / elem.www.progress);
						}
						elem.Progress = elem.www.progress;
						
						progress += elem.Progress;
					}
				}
				else
				{
					// A null WWW means the element finished or failed in an earlier frame, so it
					// counts as full progress.
					progress++;
					elem.Progress = 1.0f;
				}
			}
			
			if (loadingElements.Count > 0 && loadingRoot != null)
			{
				loadingRoot.SendMessage("SetProgress", isAllDone ? 1.0f : (progress / loadingElements.Count));
			}
			
			// プログレスが進んでいるかのチェック. 
			if (prevProgress < progress)
			{
				prevProgress = progress;
				
				notStepNetwork = 0;
			}
			else if (isAllDone == false)
			{
				// 進んでいない.
				notStepNetwork += Time.deltaTime;
				// Ten seconds of frame time with no growth in the sum counts as a network error;
				// any increase resets the timer to 0.
				if (notStepNetwork > 10.0f)
				{
					isNetworkError = true;
					if (loadingRoot != null)
					{
						loadingRoot.SendMessage("NetworkError");
					}
				}
			}

			// 登録されたURLの全てのファイルのダウンロードが終わった場合.
			if (isNetworkError == false && isAllDone && isFileloaded == false)
			{
				// With no model bytes no coroutine starts, but isFileloaded is still set, which
				// ends polling.
				if (binaryBytes != null)
				{
					StartCoroutine(LoadModel());
				}
				isFileloaded = true;
			}
		}
		
		/// <summary>
		/// One queued file: the constructor requests url + name, and Update clears www on finish or
		/// error after recording DataSize and Progress.
		/// </summary>
		private class LoadingElement
		{
			public string FileName;
			
			public WWW    www;
			
			public string Tag;
			
			public string Desc;
			
			public int DataSize;
			
			public float Progress;
			
			public LoadingElement(string url, string name, string tag, string desc)
			{
				FileName = name;
				www = new WWW(url + name);
				Tag = tag;
				Desc = desc;
			}
		}
	}
}
