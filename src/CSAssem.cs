/*
 * A Unity IMGUI screen that downloads content packages into the temporary cache, splits each
 * package into per-part files on a background thread, and lets the user recombine cameras,
 * characters, small objects and backgrounds drawn from every cached package. OnGUI runs a small
 * state machine over Mode, and Update polls the single pending WWW request and writes the result
 * as content.cscu in a folder named after the request. Choosing a package starts ExtructObject on
 * a worker thread over all cached folders. When that thread ends, the info.xml of every folder is
 * merged into allInfo, and each part of the chosen package is mapped to an index in it. APPLY
 * hides every loaded part, then loads or reactivates the selected ones, sharing the timekeeper
 * object that was read from the package's scene.cscu.
 */
using UnityEngine;

using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.Linq;

public class CSAssem : MonoBehaviour
{
	/// <summary>
	/// Screen state. OnGUI draws one branch per value, and the RETURN button sends any state back
	/// to Menu.
	/// </summary>
	enum Mode
	{
		Menu,
		Download,
		SelectContent,
		Assembly,
	}
	
	private Mode mode;
	
	/// <summary>
	/// Written into each info.xml by ExtructFile. ExtructObject re-extracts any folder whose
	/// info.xml reports another value, so changing this constant forces every cached package to be
	/// split again.
	/// </summary>
	private const int CurrentInfoVersion = 2;
	
	/// <summary>
	/// Full paths of the subfolders of the temporary cache path, as of the last FileCheck. The
	/// extraction thread, the merge into allInfo and the cache clearing all walk this array.
	/// </summary>
	private string[] folderList;
	private string debugLog;
	
	/// <summary>
	/// The only download in flight. It is non-null while pending and set back to null by Update on
	/// error or completion.
	/// </summary>
	private WWW wwwDownload;
	private string contentID;
	
	/// <summary>
	/// Set when a package button is pressed and cleared by OnGUI once the thread is no longer
	/// alive. While it is set, the package list is replaced by the loading label.
	/// </summary>
	private Thread threadExtruct;
	private System.DateTime threadDate;
	
	/// <summary>
	/// Parts listed by the chosen package only. Its entries are matched against allInfo to seed
	/// assembleSelect.
	/// </summary>
	CSAssembleInfo assembleInfo = null;
	CSAssembleSelector assembleSelect = null;
	/// <summary>
	/// All parts of all cached folders, in folderList order and then file order. Indices in
	/// assembleSelect point into these lists, so it must not be reordered while a selection exists.
	/// </summary>
	CSAssembleInfo allInfo = null;
	
	/// <summary>
	/// Snapshot handed to LoadContent. The selector is a Clone, so later clicks on the arrows do
	/// not change what is being loaded.
	/// </summary>
	class LoadContentArg
	{
		public string tempFolder;
		public CSAssembleSelector selector;
		public CSAssembleInfo allInfo;
		public GameObject timeKeep;
	}
	Thread threadContentLoad = null;
	LoadContentArg currentLoadArg = null;
	
	/// <summary>
	/// Timekeeper produced by loading scene.cscu. It is passed to every part that LoadPart loads
	/// and destroyed by DestroyContents.
	/// </summary>
	GameObject objTimeKeep = null;

	
	static Dictionary<string,int> gw;
	
	void OnGUI()
	{
		GUI.Label(new Rect(0,0,Screen.width,Screen.height),debugLog);
		
		if(wwwDownload != null)
			GUI.HorizontalSlider(new Rect(200,0,100,100),wwwDownload.progress,0,1);
		
		
		// FileCheck refreshes the folder list so new downloads show up. DestroyContents walks
		// allInfo, so it has to run before allInfo is cleared.
		if(GUI.Button(new Rect(Screen.width - 100,0,100,100),"RETURN"))
		{
			mode = Mode.Menu;
			FileCheck();
			DestroyContents();
			allInfo = null;
			assembleSelect = null;
		}
		
		switch(mode)
		{
		case Mode.Menu:
			if(GUI.Button(new Rect(0,0,100,100),"DOWNLOAD"))
			{
				mode = Mode.Download;
			}
			else if(GUI.Button(new Rect(100,0,100,100),"ASSEMBLE"))
			{
				mode = Mode.SelectContent;
			}
			else if(GUI.Button(new Rect(200,0,100,100),"CLEAR CHACHE"))
			{
				// Deletes each cached folder recursively, using the list from the last FileCheck,
				// then rescans.
				foreach(string s in folderList)
				{
					Directory.Delete(s,true);
				}
				FileCheck();
			}
			break;
		case Mode.Download:
			
			// A grid of 100 slots named cs0 to cs99, ten per row, 50 pixels each. For example, i =
			// 23 gives x = 150 and y = 200. A slot whose content.cscu already exists is drawn as a
			// plain label instead of a button.
			for(int i = 0;i < 100;i++)
			{
				string c = AddEndSep(Application.temporaryCachePath) + "cs"+i+"/content.cscu";
				
				if(File.Exists(c))
				{
					GUI.Label(new Rect(i % 10 * 50,i / 10 * 50 + 100,50,50),i.ToString());
				}
				else
				{
					if(GUI.Button(new Rect(i % 10 * 50,i / 10 * 50 + 100,50,50),i.ToString()))
					{
						// Only one download runs at a time; clicks made while one is pending are
						// ignored.
						if(wwwDownload == null)
						{
							contentID = "cs" + i;
							wwwDownload = new WWW("http://content.example/UNITY/CSViewer/data/" + contentID + ".cscu");
						}
						
					}
				}
				
			}

			break;
		case Mode.SelectContent:
			if(threadExtruct == null)
			{
				if(folderList != null)
				{
					for(int i = 0;i < folderList.Length;i++)
					{
						string name = Path.GetFileName(folderList[i]);
						
						if(GUI.Button(new Rect(0,50 * i,200,50),name))
						{
							contentID = name;
							threadDate = System.DateTime.Now;
							threadExtruct = new Thread(new ParameterizedThreadStart(ExtructObject));
							// The whole folder list is passed, not just the chosen folder, because
							// the merge below reads info.xml from every folder and each one must
							// be extracted first.
							threadExtruct.Start(folderList);
						}
					}
				}
			}
			else
			{
				GUI.Label(new Rect(0,200,Screen.width,50),"LOADING " + (System.DateTime.Now - threadDate).TotalSeconds);
				// If the chosen folder still has no info.xml, for example because its content.cscu
				// could not be read, the mode stays SelectContent and the buttons return.
				if(threadExtruct.IsAlive == false)
				{
					threadExtruct = null;
					string infoFilename = AddEndSep(Application.temporaryCachePath) + contentID + Path.DirectorySeparatorChar + "info.xml";
					if(File.Exists(infoFilename) == false)
						break;
					mode = Mode.Assembly;
					
					int dummy = -1;
					// The version read here is ignored. ExtructObject has already checked it.
					assembleInfo = ReadInfoXML(infoFilename,contentID,out dummy);
					
					allInfo = new CSAssembleInfo();
					foreach(string folder in folderList)
					{
						string cID = Path.GetFileName(folder);
						
						string filename = AddEndSep(folder) + "info.xml";
						if(File.Exists(filename) == false)
							continue;
						AssemMerge(allInfo,ReadInfoXML(filename,cID,out dummy));
					}
					
					assembleSelect = new CSAssembleSelector();
					// One selector entry per part of the chosen package, in the same order, each
					// holding that part's position in the matching allInfo list.
					for(int i = 0;i < assembleInfo.cameras.Count;i++)
					{
						assembleSelect.cameras.Add(
							GetContentIndex(assembleInfo.cameras[i],allInfo.cameras));
					}
					for(int i = 0;i < assembleInfo.character.Count;i++)
					{
						assembleSelect.character.Add(
							GetContentIndex(assembleInfo.character[i],allInfo.character));
					}
					for(int i = 0;i < assembleInfo.smallObject.Count;i++)
					{
						assembleSelect.smallObject.Add(
							GetContentIndex(assembleInfo.smallObject[i],allInfo.smallObject));
					}
					for(int i = 0;i < assembleInfo.bg.Count;i++)
					{
						assembleSelect.bg.Add(
							GetContentIndex(assembleInfo.bg[i],allInfo.bg));
					}
					
					// ExtructFile writes scene.cscu only when the package has a scene element.
					// Without it, objTimeKeep stays null.
					string sceneFilename = AddEndSep(Application.temporaryCachePath) + contentID + Path.DirectorySeparatorChar + "scene.cscu";
					if(File.Exists(sceneFilename))
					{
						byte[] sceneData = File.ReadAllBytes(sceneFilename);
						if(sceneData != null)
						{
							SydeZa.CSCUFileBin cscu = new SydeZa.CSCUFileBin();
							if(cscu.Load(sceneData,null))
							{
								objTimeKeep = cscu.timeKeeperObj;
							}
						}
					}
				}
			}
			break;
		case Mode.Assembly:
			if(assembleInfo != null)
			{
				// Rows are laid out as cameras, then characters, then small objects, then
				// backgrounds, 50 pixels each, with APPLY below the last row. For example, one
				// camera and two characters put APPLY at y = 150.
				int listNum = 0;
				for(int i = 0;i < assembleSelect.cameras.Count;i++)
				{
					assembleSelect.cameras[i] = ModifyIndexUI(listNum,assembleSelect.cameras[i],allInfo.cameras);
					listNum++;
				}
				for(int i = 0;i < assembleSelect.character.Count;i++)
				{
					assembleSelect.character[i] = ModifyIndexUI(listNum,assembleSelect.character[i],allInfo.character);
					listNum++;
				}
				for(int i = 0;i < assembleSelect.smallObject.Count;i++)
				{
					assembleSelect.smallObject[i] = ModifyIndexUI(listNum,assembleSelect.smallObject[i],allInfo.smallObject);
					listNum++;
				}
				for(int i = 0;i < assembleSelect.bg.Count;i++)
				{
					assembleSelect.bg[i] = ModifyIndexUI(listNum,assembleSelect.bg[i],allInfo.bg);
					listNum++;
				}
				
				if(GUI.Button(new Rect(0,50 *listNum,100,50),"APPLY"))
				{
					currentLoadArg = new LoadContentArg();
					currentLoadArg.tempFolder = AddEndSep(Application.temporaryCachePath);
					currentLoadArg.selector = assembleSelect.Clone();
					currentLoadArg.allInfo = allInfo;
					currentLoadArg.timeKeep = objTimeKeep;
					// Runs synchronously on the main thread, even though LoadContent takes an
					// object argument.
					LoadContent(currentLoadArg);
				}
			}
			break;
		}
	}
	
	private void DestroyContents()
	{
		// The timekeeper is cleared first, so it goes away even when allInfo is null.
		GameObject.Destroy(objTimeKeep);
		objTimeKeep = null;
		
		if(allInfo == null)
			return;
		
		foreach(AssemPart p in allInfo.cameras)
			DestrolPart(p);
		foreach(AssemPart p in allInfo.character)
			DestrolPart(p);
		foreach(AssemPart p in allInfo.smallObject)
			DestrolPart(p);
		foreach(AssemPart p in allInfo.bg)
			DestrolPart(p);
	}
	private void DestrolPart(AssemPart p)
	{
		// Dropping the tree as well as the object makes LoadPart read the file again next time.
		p.tree = null;
		if(p.rootObj != null)
		{
			Destroy(p.rootObj);
			p.rootObj = null;
		}
	}
	/// <summary>
	/// Every loaded part in all four categories is deactivated first, and then each selected index
	/// is loaded. If two slots pick the same part, the second call finds it cached and only
	/// reactivates it.
	/// </summary>
	private static void LoadContent(object o)
	{
		LoadContentArg arg = o as LoadContentArg;
		
		foreach(AssemPart p in arg.allInfo.cameras)
			if(p.rootObj != null)
				p.rootObj.SetActive(false);
		foreach(AssemPart p in arg.allInfo.character)
			if(p.rootObj != null)
				p.rootObj.SetActive(false);
		foreach(AssemPart p in arg.allInfo.smallObject)
			if(p.rootObj != null)
				p.rootObj.SetActive(false);
		foreach(AssemPart p in arg.allInfo.bg)
			if(p.rootObj != null)
				p.rootObj.SetActive(false);
		
		foreach(int index in arg.selector.cameras)
		{
			AssemPart part = arg.allInfo.cameras[index];
			LoadPart(part,arg.tempFolder,true,arg.timeKeep);
		}
		foreach(int index in arg.selector.character)
		{
			AssemPart part = arg.allInfo.character[index];
			LoadPart(part,arg.tempFolder,false,arg.timeKeep);
		}
		foreach(int index in arg.selector.smallObject)
		{
			AssemPart part = arg.allInfo.smallObject[index];
			LoadPart(part,arg.tempFolder,false,arg.timeKeep);
		}
		foreach(int index in arg.selector.bg)
		{
			AssemPart part = arg.allInfo.bg[index];
			LoadPart(part,arg.tempFolder,false,arg.timeKeep);
		}
	}
	private static void LoadPart(AssemPart part,string tempFolder,bool isCamera, GameObject timeKeepObj)
	{
		// Camera parts are always destroyed and rebuilt, so each APPLY starts the camera from a
		// fresh load.
		if(isCamera)
		{
			part.tree = null;
			if(part.rootObj != null)
			{
				Destroy(part.rootObj);
				part.rootObj = null;
			}
		}
		
		// A part is reused only when both its tree and its object are present. Otherwise it is
		// read from the cache path, then the contentID folder, then the alias with .cscu appended.
		if(part.tree == null || part.rootObj == null)
		{
			string partFolder = tempFolder + part.contentID + Path.DirectorySeparatorChar;
			string filename = partFolder + part.alias + ".cscu";
			// An alias that resolves outside the part folder, for example one containing "..",
			// causes the part to be skipped.
			if(!IsInsideFolder(partFolder,filename))
				return;
			part.tree = new SydeZa.XmlTreeBinary();
			bool process;
			if(part.tree.ReadBin(filename,"cscu0100",out process))
			{
				part.rootObj = new GameObject("root_" + part.contentID + " - " + part.name);
				SydeZa.CSCUFileBin cscu = new SydeZa.CSCUFileBin();
				cscu.RootObj = part.rootObj;
				// Non-camera parts are told to ignore camera motion.
				cscu.IgnoreCameraMotion = !isCamera;
				cscu.timeKeeperObj = timeKeepObj;
				if(cscu.Load(part.tree))
				{
					if(isCamera)
					{
						Camera cam = Camera.main;
						if(cam != null)
						{
							// The lock message goes to the main camera only after a camera part
							// has loaded successfully.
							cam.SendMessage("SetCameraLock",true);
						}
					}
				}
			}
		}
		else
		{
			part.rootObj.SetActive(true);
		}
	}
	
	private const int ItemWidth = 50;
	
	/// <summary>
	/// Draws one row with arrows that wrap around. Adding list.Count keeps the value non-negative:
	/// with idx 0 and 3 entries, "&lt;" gives (0 - 1 + 3) % 3 = 2, and with idx 2, "&gt;" gives (2
	/// + 1 + 3) % 3 = 0.
	/// </summary>
	private int ModifyIndexUI(int itemID,int idx,List<AssemPart> list)
	{
		int y = itemID * ItemWidth;

		if(GUI.Button(new Rect(50 	,y,ItemWidth,ItemWidth),"<"))
			idx = (idx - 1 + list.Count) % list.Count;
		
		if(GUI.Button(new Rect(250 	,y,ItemWidth,ItemWidth),">"))
			idx = (idx + 1 + list.Count) % list.Count;
		
		AssemPart p = list[idx];
		GUI.Label(new Rect(100,itemID * ItemWidth,200,ItemWidth),p.contentID + " - " + p.name);
		
		return idx;
	}
	
	/// <summary>
	/// Linear search with IsEqual on contentID, name and alias that returns the first match. When
	/// nothing matches it logs the alias and falls back to index 0.
	/// </summary>
	private int GetContentIndex(AssemPart content,List<AssemPart> list)
	{
		for(int i = 0;i < list.Count;i++)
		{
			if(content.IsEqual(list[i]))
			{
				Debug.Log(content.ToString() + " = " + list[i].ToString());
				return i;
			}
		}
		Debug.Log("ERROR!!!!" + content.alias);
		return 0;
	}
	
	/// <summary>
	/// Appends the source lists without removing duplicates, so a part listed in two folders keeps
	/// both entries.
	/// </summary>
	private void AssemMerge(CSAssembleInfo dest,CSAssembleInfo src)
	{
		dest.cameras.AddRange(src.cameras);
		dest.character.AddRange(src.character);
		dest.smallObject.AddRange(src.smallObject);
		dest.bg.AddRange(src.bg);
	}
	
	private static AssemPart MakePart(string name,string alias,string contentID)
	{
		AssemPart part = new AssemPart();
		part.name = name;
		part.alias = alias;
		part.contentID = contentID;
		return part;
	}
	
	
	/// <summary>
	/// Reads the children of each top-level node. Version stays -1 if there is no Version element,
	/// and int.TryParse sets it to 0 if the text does not parse, so either case differs from
	/// CurrentInfoVersion. Each part element must carry both a name and an alias attribute.
	/// Clearing XmlResolver stops external resources from being fetched while loading.
	/// </summary>
	private static CSAssembleInfo ReadInfoXML(string filename,string contentID, out int version)
	{
		version = -1;
		CSAssembleInfo assembleInfo = new CSAssembleInfo();
		XmlDocument doc = new XmlDocument();
		doc.XmlResolver = null;
		doc.Load(filename);
		foreach(XmlNode node in doc.ChildNodes)
		{
			foreach(XmlNode child in node.ChildNodes)
			{
				switch(child.Name)
				{
				case "Version":
					int.TryParse(child.InnerText,out version);
					break;
				case "Camera":
					assembleInfo.cameras.Add(MakePart(child.Attributes["name"].Value,child.Attributes["alias"].Value,contentID));
					break;
				case "Character":
					assembleInfo.character.Add(MakePart(child.Attributes["name"].Value,child.Attributes["alias"].Value,contentID));
					break;
				case "SmallObject":
					assembleInfo.smallObject.Add(MakePart(child.Attributes["name"].Value,child.Attributes["alias"].Value,contentID));
					break;
				case "BG":
					assembleInfo.bg.Add(MakePart(child.Attributes["name"].Value,child.Attributes["alias"].Value,contentID));
					break;
				}
			}
		}
		return assembleInfo;
	}
	
	/// <summary>
	/// Runs on the worker thread and handles the folders one after another.
	/// </summary>
	private static void ExtructObject(object o)
	{
	string[] folderList = o as string[];
	foreach(string s in folderList)
	{
		string folderName = AddEndSep(s);
		string filename = folderName + "content.cscu";
		string contentID = Path.GetFileName(s);
		
		
			bool enableLoad = File.Exists(folderName + "info.xml");
			if(enableLoad)
			{
				int version = -1;
				CSAssembleInfo assembleInfo = ReadInfoXML(folderName + "info.xml",contentID,out version);
				// A stale or missing version makes the folder be extracted again, which overwrites
				// its info.xml.
				if(version != CurrentInfoVersion)
				{
					Debug.Log("VER " + version + ":" + CurrentInfoVersion);
					enableLoad = false;
				}
			}

			if(enableLoad == false)
				ExtructFile(filename,folderName);
	}
	}
	
	/// <summary>
	/// Writes scene.cscu and the per-part files first and info.xml last. If the content cannot be
	/// read, no info.xml is written, the folder is tried again on the next run, and SelectContent
	/// does not advance.
	/// </summary>
	private static void ExtructFile(string filename,string folderName)
	{
		Debug.Log(filename);
		bool process;
		SydeZa.XmlTreeBinary tree = new SydeZa.XmlTreeBinary();
		if(tree.ReadBin(filename,"cscu0100",out process))
		{
			SydeZa.XmlTreeBinary.Node sceneElement = null;
	
			List<SydeZa.XmlTreeBinary.Node> cameraElements = new List<SydeZa.XmlTreeBinary.Node>();
			List<SydeZa.XmlTreeBinary.Node> characterElements = new List<SydeZa.XmlTreeBinary.Node>();
			List<SydeZa.XmlTreeBinary.Node> smallObjectElements = new List<SydeZa.XmlTreeBinary.Node>();
			List<SydeZa.XmlTreeBinary.Node> bgElements = new List<SydeZa.XmlTreeBinary.Node>();
			
			SydeZa.CSCUExtructObj extruct = new SydeZa.CSCUExtructObj();
			extruct.GetElements(tree,ref sceneElement, ref cameraElements,ref characterElements,ref smallObjectElements,ref bgElements);
			
			if(sceneElement != null)
			{
				// Called with no alias. The result is saved as scene.cscu, which OnGUI later loads
				// for the timekeeper.
				SydeZa.XmlTreeBinary allObj = extruct.ExtructObject(tree,null,false);
				if(allObj != null)
					allObj.WriteBin(folderName+ "scene.cscu","cscu0100");
			}
			
			ExportExtructObj(cameraElements,tree,extruct,folderName);
			ExportExtructObj(characterElements,tree,extruct,folderName);
			ExportExtructObj(smallObjectElements,tree,extruct,folderName);
			ExportExtructObj(bgElements,tree,extruct,folderName);
			
			XmlDocument doc = new XmlDocument();
			XmlElement content = doc.CreateElement("content");
			doc.AppendChild(content);
			
			// The Version element comes first and the parts follow in category order, which
			// matches the element names ReadInfoXML switches on.
			XmlElement cscuVer = doc.CreateElement("Version");
			cscuVer.InnerText = CurrentInfoVersion.ToString();
			content.AppendChild(cscuVer);
			
			foreach(SydeZa.XmlTreeBinary.Node obj in cameraElements)
			{
				XmlElement child = doc.CreateElement("Camera");
				child.SetAttribute("name",obj.Attributes["name"].Value);
				child.SetAttribute("alias",obj.Attributes["alias"].Value);
				content.AppendChild(child);
			}
			foreach(SydeZa.XmlTreeBinary.Node obj in characterElements)
			{
				XmlElement child = doc.CreateElement("Character");
				child.SetAttribute("name",obj.Attributes["name"].Value);
				child.SetAttribute("alias",obj.Attributes["alias"].Value);
				content.AppendChild(child);
			}
			foreach(SydeZa.XmlTreeBinary.Node obj in smallObjectElements)
			{
				XmlElement child = doc.CreateElement("SmallObject");
				child.SetAttribute("name",obj.Attributes["name"].Value);
				child.SetAttribute("alias",obj.Attributes["alias"].Value);
				content.AppendChild(child);
			}
			foreach(SydeZa.XmlTreeBinary.Node obj in bgElements)
			{
				XmlElement child = doc.CreateElement("BG");
				child.SetAttribute("name",obj.Attributes["name"].Value);
				child.SetAttribute("alias",obj.Attributes["alias"].Value);
				content.AppendChild(child);
			}
			doc.Save(folderName + "info.xml");
		}
	}
	/// <summary>
	/// For each alias, both target paths must stay inside the folder, or that element is skipped.
	/// The part is written to a .cscu file named after the alias, and the byte data of each Motion
	/// child under a category node goes to the matching .cmt file. If there are several, the last
	/// one written wins.
	/// </summary>
	private static void ExportExtructObj(List<SydeZa.XmlTreeBinary.Node> list,SydeZa.XmlTreeBinary tree,SydeZa.CSCUExtructObj extruct,string folderName)
	{
			foreach(SydeZa.XmlTreeBinary.Node child in list)
			{
				string aliasName = child.Attributes["alias"].Value;
				Debug.Log(aliasName);
				if(!IsInsideFolder(folderName,folderName + aliasName + ".cscu") ||
				   !IsInsideFolder(folderName,folderName + aliasName + ".cmt"))
					continue;
				SydeZa.XmlTreeBinary ext = extruct.ExtructObject(tree,aliasName,false);
				if(ext != null)
				{
					ext.WriteBin(folderName + aliasName + ".cscu","cscu0100");
					
					foreach(SydeZa.XmlTreeBinary.Node obj in ext.Root.ChildNodes)
					{
						switch(obj.Name)
						{
						case "Camera":
						case "Character":
						case "SmallObject":
						case "BG":
							foreach(SydeZa.XmlTreeBinary.Node objChild in obj.ChildNodes)
							{
								if(objChild.Name == "Motion")
								{
									byte[] motionData = objChild.Value as byte[];
									if(motionData != null)
									{
										File.WriteAllBytes(folderName + aliasName + ".cmt",motionData);
									}
								}
							}
							break;
						}
					}
				}
			}
	}
	
	void FileCheck()
	{
		folderList = Directory.GetDirectories(AddEndSep(Application.temporaryCachePath));
	}
	

	void Start ()
	{
		FileCheck();
	}
	
	/// <summary>
	/// An empty string comes back unchanged. On a platform whose separator is '/', "a/b" becomes
	/// "a/b/" and "a/b/" stays as it is.
	/// </summary>
	static string AddEndSep(string s)
	{
		if(s.Length > 0 && s[s.Length -1] != Path.DirectorySeparatorChar)
			return s + Path.DirectorySeparatorChar;
		return s;
	}
	
	/// <summary>
	/// Both paths are normalized with GetFullPath and then compared by ordinal prefix. The
	/// separator added to the base keeps "cs1" from matching a path under "cs10".
	/// </summary>
	private static bool IsInsideFolder(string folderName,string path)
	{
		string baseFull = AddEndSep(Path.GetFullPath(folderName));
		string full = Path.GetFullPath(path);
		return full.StartsWith(baseFull,System.StringComparison.Ordinal);
	}
	
	void Update ()
	{
		if(wwwDownload != null)
		{
			// The error is checked before isDone, so a failed request is disposed of without
			// writing any file.
			if(string.IsNullOrEmpty(wwwDownload.error) == false)
			{
				Debug.Log(wwwDownload.error);
				wwwDownload.Dispose();
				wwwDownload = null;
			}
			else if(wwwDownload.isDone)
			{
				// The folder name is taken from the request URL, so it names this request even if
				// contentID was changed while the download was pending.
				string folderName = AddEndSep(Application.temporaryCachePath) + Path.GetFileNameWithoutExtension(wwwDownload.url);
				if(Directory.Exists(folderName) == false)
				{
					Directory.CreateDirectory(folderName);
				}
				
				string filename = folderName + "/content.cscu";
				debugLog += filename + System.Environment.NewLine;
				byte[] data = wwwDownload.bytes;
				if(data != null)
				{
					File.WriteAllBytes(filename,data);
				}
				wwwDownload.Dispose();
				wwwDownload = null;
			}
		}
	}
}

/// <summary>
/// A part is identified by contentID, name and alias together. The tree and rootObj fields hold the
/// loaded state that LoadPart reuses.
/// </summary>
class AssemPart
{
	public string contentID;
	public string name;
	public string alias;
	
	public SydeZa.XmlTreeBinary tree;
	public GameObject rootObj;
	
	public bool IsEqual(AssemPart t)
	{
		if(contentID == t.contentID && name == t.name && alias == t.alias)
			return true;
		return false;
	}
	
	public override string ToString ()
	{
		return contentID + ":" + name + ":" + alias;
	}
}

class CSAssembleInfo
{
	public List<AssemPart> cameras = new List<AssemPart>();
	public List<AssemPart> character = new List<AssemPart>();
	public List<AssemPart> smallObject = new List<AssemPart>();
	public List<AssemPart> bg = new List<AssemPart>();
}

/// <summary>
/// Holds, for each category, one index into the matching allInfo list per slot. Clone copies the
/// four lists with ToList.
/// </summary>
class CSAssembleSelector
{
	public List<int> cameras = new List<int>();
	public List<int> character = new List<int>();
	public List<int> smallObject = new List<int>();
	public List<int> bg = new List<int>();

	public CSAssembleSelector Clone()
	{
		CSAssembleSelector selector = new CSAssembleSelector();
		selector.cameras = cameras.ToList();
		selector.character = character.ToList();
		selector.smallObject = smallObject.ToList();
		selector.bg = bg.ToList();
		
		return selector;
	}
	
	public bool IsEqual(CSAssembleSelector t)
	{
		if(cameras.Equals(t.cameras) &&
		   character.Equals(t.character) &&
		   smallObject.Equals(t.smallObject) &&
		   bg.Equals(t.bg))
			return true;
		return false;
	}
}
