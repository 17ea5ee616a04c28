/*
 * Gets a model file, with optional audio and motion data, and builds the scene from it. Start
 * either reads a .cscu file named on the command line and runs LoadModel at once, or turns the
 * name in PlayerPrefs "VIDEO" into download requests through StartLoading. Update then polls every
 * request each frame, stores the results by tag, reports progress to loadingRoot, flags errors and
 * stalls, and starts LoadModel once all requests finish. PlayerPrefs keys carry the requested name
 * across the scene reloads done by CSAUOpenURLCallBack and RetryLoading. Start also opens two web
 * views, one on each half of the screen.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System;

namespace CSViewer
{
    public class FromWebExt : MonoBehaviour
    {
        private WWW wwwListXML;
        public string baseURL = "http://xxx.xxx.co.jp/";
        /// <summary>
        /// Pending and finished downloads. Update walks this list every frame, and LoadModel reads
        /// its camera motion entries.
        /// </summary>
        private List<LoadingElement> loadingElements = new List<LoadingElement>();
        /// <summary>
        /// Motion file bytes keyed by file name. Update fills this from CHARACTER MOTION and CAMERA
        /// MOTION downloads.
        /// </summary>
        private Dictionary<string,byte[]> motionBytes = new Dictionary<string, byte[]>();

        /// <summary>
        /// Taken from the parsed model. This keeps the textures, so they can be destroyed before a
        /// scene reload and rebuilt from their bytes when needResume is handled.
        /// </summary>
        public List<SydeZa.CSCUMaterialInfo> saveMaterialInfo = new List<SydeZa.CSCUMaterialInfo>();
        public List<SydeZa.CSCUTextureInfo> saveTextureInfo = new List<SydeZa.CSCUTextureInfo>();

        private string debugLog = string.Empty;

        private class LoadingElement
        {
            public string FileName;
            public WWW www;
            public string Tag;
            public string Desc;
            public int DataSize;
            public float Progress;
            public LoadingElement(string url,string name,string tag,string desc)
            {
                this.FileName = name;
                this.www = new WWW(url+name);
                this.Tag = tag;
                this.Desc = desc;
            }
        }
        private int mainCameraCullingMask;
        private bool fromLocal;
        private string localFileName;

        public GameObject loadingRoot;

        private WebViewObject webViewList;
        private WebViewObject webViewInspect;

        private string prevPlayVideo;

        private bool needResume = false;

        /// <summary>
        /// Counts load starts. Zero means no download has been queued yet, and Update uses that to
        /// trigger its fallback request.
        /// </summary>
        private int awakeTime = 0;
        private bool isNetworkError = false;
        private bool isFileloaded = false;
        private byte[] binaryBytes;
        private string fileNoExt;

        private AudioClip audioClip = null;

        /// <summary>
        /// Frame-based timers. noLoadingTime drives the fallback request. prevProgress and
        /// notStepNetwork detect a download that has stopped advancing.
        /// </summary>
        private float noLoadingTime = 0;
        private float prevProgress = 0;
        private float notStepNetwork = 0;

        void Awake()
        {
        }

        void Start()
        {
            // Saved so StartScene can restore it after LoadModel sets the mask to 0.
            mainCameraCullingMask = Camera.main.cullingMask;
            // Any argument that is an existing .cscu file switches to local mode and is the path read.
            if(System.Environment.GetCommandLineArgs().Length >= 2)
            {
                // Every argument is checked, so when several qualify, the last existing .cscu path
                // wins.
                foreach(string s in System.Environment.GetCommandLineArgs())
                {
                    if(File.Exists(s) && Path.GetExtension(s) == ".cscu")
                    {
                        fromLocal = true;
                        localFileName = s;
                    }
                }               
            }

            if(!fromLocal)
            {
                if(PlayerPrefs.HasKey("URL"))
                {
                    FromURL(PlayerPrefs.GetString("URL"));
                    // The key is removed once parsed, so a later start does not reuse the same
                    // URL.
                    PlayerPrefs.DeleteKey("URL");
                }
                StartLoading();
            }else
            {
                binaryBytes = File.ReadAllBytes(localFileName);
                fileNoExt = Path.GetFileNameWithoutExtension(localFileName);
                if( binaryBytes!=null )
                {
                    StartCoroutine( LoadModel() );
                }
                // Setting this makes Update skip all download polling, because the data is already
                // in memory.
                isFileloaded = true;
            }
               
            Screen.orientation = ScreenOrientation.AutoRotation;


            webViewList = new GameObject("WebViewList").AddComponent<WebViewObject>();
            webViewList.Init(msg =>
                             {
                                Debug.Log(msg);
                             });
            webViewList.LoadURL("http://viewer.example/UNITY/CSViewer/page/main.php?Command=LIST");
            // Margins split the screen: this view takes the left half and the inspect view the
            // right half, each inset by 100 pixels.
            webViewList.SetMargins(100, 100, Screen.width/2+100, 100);
            webViewList.SetVisibility(true);

            webViewInspect = new GameObject("WebViewInspect").AddComponent<WebViewObject>();
            webViewInspect.Init(msg =>
                             {
                                Debug.Log(msg);
                             });
            webViewInspect.LoadURL("https://www.google.co.jp/");
            webViewInspect.SetMargins(Screen.width/2+100, 100, 100, 100);
            webViewInspect.SetVisibility(true);

        }

        private void StartLoading()
        {
            // Does nothing unless a name is waiting in "VIDEO". The key is deleted after use, so
            // repeated calls do not queue duplicates.
            if(PlayerPrefs.HasKey("VIDEO"))
            {
                string v = PlayerPrefs.GetString("VIDEO");
                prevPlayVideo = v;
                // Queues two requests, baseURL + name + ".cscu" and baseURL + name + ".ogg",
                // tagged so Update knows where to store each result.
                loadingElements.Add(new LoadingElement(baseURL,v+".cscu","MODEL",string.Empty));
                loadingElements.Add(new LoadingElement(baseURL,v+".ogg","AUDIO",string.Empty));

                // "PREV" keeps the last requested name, and Update falls back to it when nothing
                // has started loading.
                PlayerPrefs.SetString("PREV",v);
                PlayerPrefs.DeleteKey("VIDEO");

                ++awakeTime;
            }
        }
        
        private void OnApplicationPause(bool pauseStatus)
        {
            if(pauseStatus)
            {
            }
            else
            {
            }
        }

        void OnApplicationFocus(bool focusStatus)
        {
        }

        public void CSAUOpenURLCallBack(string sendURL)
        {
            debugLog += "URL SCHEME:"+sendURL + Environment.NewLine;
            FromURL(sendURL);
            // The default of prevPlayVideo means a URL with no video name counts as no change. A
            // new name either reloads the whole scene, if something was already loaded, or starts
            // the first download.
            if( prevPlayVideo != PlayerPrefs.GetString("VIDEO",prevPlayVideo) )
            {
                if( awakeTime>0 )
                {
                    foreach(var t in saveTextureInfo)
                    {
                        // Textures are destroyed before Application.LoadLevel, because the
                        // reloaded scene starts with fresh lists and these would otherwise be
                        // orphaned.
                        DestroyImmediate(t.tex);
                    }
                    Application.LoadLevel(0);
                }
                else
                {
                    StartLoading();
                }
                ++awakeTime;
            }

        }

        private void RetryLoading()
        {
            foreach(var t in saveTextureInfo)
            {
                DestroyImmediate(t.tex);
            }
            Application.LoadLevel(0);
        }


        private void FromURL(string url)
        {
            try
            {
                // Takes everything after the first colon that follows word characters. For
                // example, "app:video=cs3" gives "video=cs3". With no colon, the group is empty
                // and the whole string is used.
                var match = System.Text.RegularExpressions.Regex.Match(url,@"\w+?:(.*)");
                string query = match.Groups[1].Value;
                if(string.IsNullOrEmpty(query))
                {
                    query = url;
                }
                var parameters = query.Split(new char[]{'/','&','?'});
                foreach(string str in parameters)
                {
                    if(!string.IsNullOrEmpty(str))
                    {
                        var pairs = str.Split(new char[]{'='});
                        if(pairs.Length == 2)
                        { 
                            if(pairs[0] == "video")
                            {
                                PlayerPrefs.SetString("VIDEO",pairs[1]);
                            }
                        }else if(pairs.Length == 1)
                        {
                            if(pairs[0].StartsWith("cs"))
                            {
                                PlayerPrefs.SetString("VIDEO",pairs[0]);
                            }
                        }else
                        {
                        }
                    }
                }
            }catch(UnityException)
            {
            }
        }

        private void StartScene()
        {
            Camera.main.cullingMask = mainCameraCullingMask;
        }
        
        /// <summary>
        /// Builds the scene from binaryBytes. The binary form is tried first, then the text form.
        /// Found audio is attached, other components are notified, and after one frame the camera
        /// motions are registered and the loading display is closed.
        /// </summary>
        private IEnumerator LoadModel()
        {
            if(fromLocal)
            {
                string[] supportAudio = {".ogg",".wav"};
                // In local mode, looks beside the model for a same-named .ogg, then .wav. The
                // first one found ends the search, whether it loads or fails.
                foreach(string ext in supportAudio)
                {
                    string audioFileName = Path.GetDirectoryName(Path.GetFullPath(localFileName))+Path.DirectorySeparatorChar+
                            Path.GetFileNameWithoutExtension(localFileName)+ext;
                    debugLog += audioFileName + Environment.NewLine;
                    
                    if( File.Exists(audioFileName) )
                    {
                        string[] splitDir = audioFileName.Split(new char[]{'\\','/'});
                                string newURL = null;
                                foreach( string s in splitDir )
                                {
                                    if(newURL == null)
                                    {
                                        newURL += s+"/";
                                    }else
                                    {
                                        newURL += Uri.EscapeDataString(s)+"/";
                                    }
                                }
                                newURL = newURL.Substring(0,newURL.Length-1);

                        WWW www = new WWW("file://"+newURL);
                        audioClip = www.audioClip;
                        audioClip.name = Path.GetFileNameWithoutExtension(localFileName);
                        // Yields until the request finishes, fails or the clip becomes ready. On
                        // error, the clip is cleared and no other extension is tried.
                        while(!audioClip.isReadyToPlay && !www.isDone && string.IsNullOrEmpty(www.error))
                        {
                            yield return www;
                        }
                        if(!string.IsNullOrEmpty(www.error))
                        {
                            audioClip = null;
                            break;
                        }
                        
                        //OGG読み込みが完了したら再生可能にする
                        audioClip = www.GetAudioClip(false, false);
                      
                        break;
                    }
                }
            }
            GameObject objTimeKeeper = null;
            SydeZa.CSCUFileBin fileBin = new SydeZa.CSCUFileBin();
            if(fromLocal)
            {
                fileBin.fullPath = Path.GetFullPath(localFileName);
            }
            fileBin.fileNoExt = fileNoExt;
            if(fileBin.Load(binaryBytes,motionBytes))
            {
                objTimeKeeper = fileBin.timeKeeperObj;
                // These lists are adopted so later teardown and texture rebuilding act on the
                // objects this model uses.
                saveMaterialInfo = fileBin.outMaterialInfo;
                saveTextureInfo = fileBin.outTextureInfo;
                // Audio stored in the model file is used only when no separate audio file produced
                // a clip.
                if(audioClip == null && fileBin.outAudioClip != null)
                {
                    audioClip = fileBin.outAudioClip;
                }
            }
            if(objTimeKeeper == null)
            { 
                //VALのロードを試行
                SydeZa.CSCUFile file = new SydeZa.CSCUFile();
                file.fileNoExt = fileNoExt;
                // The same bytes are decoded as UTF-8 text for the second format. If this also
                // yields no time keeper, no model is attached.
                if(file.Load(Encoding.UTF8.GetString(binaryBytes),motionBytes))
                {
                    objTimeKeeper = file.timeKeeperObj;
                }
            }


            if(objTimeKeeper != null)
            {
                // The timeline starts paused.
                objTimeKeeper.GetComponent<SydeZa.TimeKeeper>().IsPause = true;


                if((objTimeKeeper != null) && (audioClip != null))
                {
                    // Audio loops and does not play on its own.
                    objTimeKeeper.AddComponent<AudioSource>();
                    objTimeKeeper.GetComponent<AudioSource>().loop = true;
                    objTimeKeeper.GetComponent<AudioSource>().playOnAwake = false;
                    objTimeKeeper.GetComponent<AudioSource>().clip = audioClip;
                    objTimeKeeper.GetComponent<SydeZa.TimeKeeper>().isFirstPlayed = true;
                }

                //モデルツリーのUIに追加する
                transform.SendMessage("SetTimeKeeper",objTimeKeeper.GetComponent<SydeZa.TimeKeeper>() );
            }
            
            // Sent even when no model was built.
            Camera.main.SendMessage("UpdateModels");

            // Waits one frame before the camera motion and window steps.
            yield return 0;

            foreach( var elem in loadingElements )
            {
                if(elem.Tag == "CAMERA MOTION")
                {
                    var info = new CameraMotionInfo();
                    info.Name = elem.FileName;
                    info.Desc = elem.Desc;
                    // The indexer needs an entry for every CAMERA MOTION element, which Update
                    // adds when each download finishes. In local mode the list is empty, so this
                    // loop does nothing.
                    info.Data = motionBytes[elem.FileName];
                    SendMessage("AddCameraMotion",info);
                }
            }
            
            SendMessage("ResizeWindow");
            // The camera draws nothing until StartScene restores the saved mask.
            Camera.main.cullingMask = 0;
            if(loadingRoot != null)
            {
                loadingRoot.SendMessage("SetProgress",1.5f);
            }
        }

        private void Update()
        {
            // Quit keys are checked before anything else, so they work even after loading ends.
            if (Input.GetKey(KeyCode.Home) || Input.GetKey(KeyCode.Escape) || Input.GetKey(KeyCode.Menu)) {
                Application.Quit();
                return;
            }
            
            // Once a load has started or a local file was read, nothing below runs, including the
            // needResume rebuild.
            if(isFileloaded)
            {
                return;
            }
            if( wwwListXML != null )
            {
                if(string.IsNullOrEmpty(wwwListXML.error))
                {
                    if( wwwListXML.isDone )
                    {
                        var xDoc = new XmlDocument();
                        xDoc.XmlResolver = null;
                        try
                        {
                            string xmlText = wwwListXML.text;
                            // Any text before the root element is cut off so LoadXml can parse the
                            // rest.
                            int startElem = xmlText.IndexOf("<celsysdocument");
                            if(startElem>=0)
                            {
                                xmlText = xmlText.Substring(startElem);
                                xDoc.LoadXml(xmlText);
                                foreach( XmlNode n in xDoc.ChildNodes[0].ChildNodes )
                                {
                                    if(n.Name == "Content")
                                    {
                                        foreach( XmlNode c in n.ChildNodes )
                                        {
                                            if( c.Name == "File" )
                                            {
                                                // The name and tag attributes are required. A
                                                // missing one throws, the catch below swallows it,
                                                // and the remaining entries are skipped. Only desc
                                                // is optional.
                                                string fileName = c.Attributes["name"].Value;
                                                string fileTag = c.Attributes["tag"].Value;
                                                string fileDesc = null;
                                                var attDesc = c.Attributes["desc"];
                                                if(attDesc != null)
                                                {
                                                    fileDesc = attDesc.Value;
                                                }
                                                if(fileTag == "AUDIO")
                                                {
                                                    // Audio entries are always requested as .ogg,
                                                    // whatever extension the list gives.
                                                    fileName = Path.GetFileNameWithoutExtension(fileName)+".ogg";
                                                }
                                                loadingElements.Add(new LoadingElement(baseURL,fileName,fileTag,fileDesc));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // The list request is released either way, so it is parsed only once.
                        wwwListXML.Dispose();
                        wwwListXML = null;
                    }
                }else
                {
                    wwwListXML.Dispose();
                    wwwListXML = null;
                    debugLog += "CAN'T READ XML"+Environment.NewLine;
                    if(loadingRoot != null)
                    {
                        loadingRoot.SendMessage("NetworkError");
                    }
                }
            }
            else
            {
                //ロードが開始されなかったらリトライ
                if( awakeTime==0 )
                {
                    if( noLoadingTime>0.5f )
                    {
                        if(PlayerPrefs.HasKey("PREV"))
                        {
                            PlayerPrefs.SetString("VIDEO",PlayerPrefs.GetString("PREV"));
                        }else
                        {
                            PlayerPrefs.SetString("VIDEO","cs1");
                        }
                        StartLoading();
                    }
                    
                    noLoadingTime += 1.0f/60.0f;
                }
            }
            if( needResume )
            {
                // Each texture is rebuilt from its stored bytes. LoadImage resizes the 1x1
                // placeholder. A texture whose bytes fail to decode keeps its old reference.
                foreach(var t in saveTextureInfo)
                {
                    Texture2D tex = new Texture2D(1,1);
                    tex.name = t.name;
                    if(tex.LoadImage(t.bytes))
                    {
                        t.tex = tex;       
                    }
                }
                foreach(var m in saveMaterialInfo)
                {
                    SydeZa.CSCUTextureInfo tex = null;
                    if(!string.IsNullOrEmpty(m.textureName))
                    {
                        // Textures are matched by name. When names repeat, the last match wins.
                        foreach(var t in saveTextureInfo)
                        {
                            if(t.name == m.textureName)
                            {
                                tex = t;
                            }
                        }
                        if(tex != null)
                        {
                            m.mtl.mainTexture = tex.tex;
                        }
                    }
                }
                needResume = false;
            }
            bool isComplete = true;
            // An empty list never counts as complete, so LoadModel cannot start before anything is
            // queued.
            if(loadingElements.Count == 0)
            {
                isComplete = false;
            }
            float stepped = 0;
            //WWWのdoneを日本語OSで見てないかもしれない問題への対処
            foreach( var we in loadingElements )
            {
                if( we.www != null )
                {
                    if(!string.IsNullOrEmpty(we.www.error) )
                    {
                        // A failed request is released, so on later frames it counts as finished.
                        // A failed AUDIO request is simply dropped. Any other failure raises the
                        // network error, which blocks LoadModel.
                        we.www.Dispose();
                        we.www = null;
                        if(we.Tag == "AUDIO")
                        {
                            //オーディオが読み込めなくても続行させる
                            continue;
                        }
                        isNetworkError = true;
                        if(loadingRoot != null)
                        {
                            loadingRoot.SendMessage("NetworkError");
                        }
                    }else
                    {
                        if( we.www.isDone )
                        {
                            // Each finished result is routed by tag: audio becomes a clip, the
                            // model fills binaryBytes and fileNoExt, and motions go into
                            // motionBytes by file name. Other tags are downloaded but not kept.
                            if(we.Tag == "AUDIO")
                            {
                                audioClip = we.www.GetAudioClip(false,false);
                            }
                            else if(we.Tag == "MODEL")
                            {
                                binaryBytes = we.www.bytes;
                                fileNoExt = Path.GetFileNameWithoutExtension(we.FileName);
                            }
                            else if(we.Tag == "CHARACTER MOTION")
                            {
                                motionBytes[we.FileName] = we.www.bytes;
                            }
                            else if(we.Tag == "CAMERA MOTION")
                            {
                                motionBytes[we.FileName] = we.www.bytes;
                            }else
                            {
                            }
                            we.DataSize = we.www.size;
                            we.www.Dispose();
                            we.www = null;
                            we.Progress = 1.0f;
                            stepped += we.Progress;
                        }else
                        {
                            isComplete = false;
                            if( we.www.progress>0)
                            {
                                // Estimates the total size from the fraction done. For example,
                                // 250000 bytes at progress 0.25 gives 1000000.
                                we.DataSize = (int)(we.www.bytesDownloaded/we.www.progress);
                            }
                            we.Progress = we.www.progress;
                            stepped += we.Progress;
                        }
                    }
                }
                else
                {
                    stepped += 1;
                    we.Progress = 1.0f;
                }
            }

            if( loadingElements.Count>0 && loadingRoot != null)
            {
                // Reports the mean progress. Two elements at 1.0 and 0.5 give 0.75. A complete set
                // reports exactly 1.0.
                loadingRoot.SendMessage("SetProgress",isComplete?1.0f:stepped/loadingElements.Count);
            }
            
            // The summed progress is compared across frames. If it has not risen for more than 10
            // seconds of real time while incomplete, a network error is raised.
            if( (prevProgress<stepped) )
            {
                prevProgress = stepped;
                notStepNetwork = 0.0f;
            }else
            {
                if(!isComplete)
                {
                    notStepNetwork += Time.deltaTime;
                    if(notStepNetwork > 10.0f)
                    {
                        isNetworkError = true;
                        if(loadingRoot != null)
                        {
                            loadingRoot.SendMessage("NetworkError");
                        }
                    }
                }
            }
            
            // Runs once. isFileloaded is set even when no model bytes arrived, which stops all
            // further polling.
            if(!isNetworkError && isComplete && !isFileloaded)
            {
                if( binaryBytes!=null )
                {
                    StartCoroutine( LoadModel() );
                }
                isFileloaded = true;

            }
        }
    }
}
