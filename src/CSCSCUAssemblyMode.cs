/*
 * Builds inspector combo boxes from a set of loaded XmlTreeBinary files and rebuilds the scene
 * whenever any selection changes. SetCSCUDictionary stores the files and collects camera,
 * character, small-object and BG nodes through CSCUExtructObj.GetElements. It then creates one box
 * per category, plus a second character box used to pick a motion. ModifySelection destroys the
 * previous roots. For each file it then creates a new root and loads the selected camera,
 * character and BG subtrees under it.
 */
using UnityEngine;
using System.Collections.Generic;
using SydeZa;
using CSPlugin;

/// <summary>
/// Asembly Mode.
/// read cs files and assembly it
///  display the combobox and call the assembly process
/// </summary>
public class CSCSCUAssemblyMode : MonoBehaviour
{	
	Dictionary<string, XmlTreeBinary> _dicCSCU;
	
	List<XmlTreeBinary.Node> cameras;
	List<XmlTreeBinary.Node> characters;
	List<XmlTreeBinary.Node> smallobject;
	List<XmlTreeBinary.Node> bg;

	ComboBoxControl _cboxBaseScene;
	ComboBoxControl _cboxCamera;
	ComboBoxControl _cboxCharacter;
	ComboBoxControl _cboxSmallObject;
	ComboBoxControl _cboxBG;

	ComboBoxControl _cboxCharacterMotion;

	List<GameObject> _roots = new List<GameObject>();

	/// <summary>
	/// This must run before any selection change, because ModifySelection iterates _dicCSCU and
	/// reads the boxes created here.
	/// </summary>
	public void SetCSCUDictionary(Dictionary<string, XmlTreeBinary> dicLoaded) {
		_dicCSCU= dicLoaded;
		
		List<XmlTreeBinary> loadedCSCUs = new List<XmlTreeBinary>();
		XmlTreeBinary.Node xmlTreeRoot = null; 
		List<XmlTreeBinary.Node> cameras = new List<XmlTreeBinary.Node>();
		List<XmlTreeBinary.Node> characters = new List<XmlTreeBinary.Node>();
		List<XmlTreeBinary.Node> smallobject = new List<XmlTreeBinary.Node>();
		List<XmlTreeBinary.Node> bg = new List<XmlTreeBinary.Node>();
		
		CSMenuBehaviour.Instance.ShowInspector(true);

		// Each file is scanned into the same lists passed by ref. The boxes below are built from
		// whatever those lists hold afterwards.
		foreach (KeyValuePair<string, XmlTreeBinary> file in dicLoaded) {
			CSCUExtructObj co = new CSCUExtructObj ();
			co.GetElements(file.Value, ref xmlTreeRoot, ref cameras, ref characters, ref smallobject, ref bg);
		}

		_cboxBaseScene= CreateComboBox("Base", dicLoaded);
		_cboxCamera= CreateComboBox("Cameras", cameras);
		_cboxCharacter= CreateComboBox("Characters", characters);
		_cboxSmallObject= CreateComboBox("SmallObject", smallobject);
		_cboxBG= CreateComboBox("BG", bg);
		// A second box over the same character list. Its selection only decides whose Motion node
		// is copied onto the character chosen in _cboxCharacter.
		_cboxCharacterMotion= CreateComboBox("Characters", characters);
	}
	
	/// <summary>
	/// Lists the file keys as items, with the first item as the initial selection. Each item's
	/// Argument points to itself. An empty dictionary returns null and adds no box.
	/// </summary>
	private ComboBoxControl CreateComboBox(string label,Dictionary<string, XmlTreeBinary> dicLoaded) {
		List<ComboBoxItem> itemCSCUFile = new List<ComboBoxItem>();
		foreach (KeyValuePair<string, XmlTreeBinary> file in dicLoaded) {
			ComboBoxItem cbi= new ComboBoxItem();
			cbi.Name= file.Key;
			cbi.Argument= cbi;
			itemCSCUFile.Add(cbi);
		}
		
		if (itemCSCUFile.Count > 0) {
			ComboBoxControl cc= CSMenuBehaviour.Instance.
				AddComboBoxToInspector(label, itemCSCUFile, itemCSCUFile[0]);
			
			cc.SelectChanged+=ModifySelection;
			return cc;
		}		
		
		return null;
	}
	
	private ComboBoxControl CreateComboBox(string label,List<XmlTreeBinary.Node> objectList) {
		List<ComboBoxItem> itemList = new List<ComboBoxItem>();
		foreach (XmlTreeBinary.Node obj in objectList) {
			ComboBoxItem cbi= new ComboBoxItem();
			// Every node must carry a "name" attribute. That value is what ModifySelection
			// compares with Selection.Name.
			cbi.Name= obj.Attributes["name"].Value; 
			cbi.Argument= cbi;
			itemList.Add(cbi);
		}
		
		if (itemList.Count > 0) {
			ComboBoxControl cc= CSMenuBehaviour.Instance.
				AddComboBoxToInspector(label, itemList, itemList[0]);
			
			// Any box changing triggers a full rebuild of all categories, not just the one that
			// changed.
			cc.SelectChanged+=ModifySelection;
			return cc;
		}		
		
		return null;
	}
	
	void ModifySelection( object o ) {
		// Everything built by the previous selection lives under these roots, so destroying them
		// clears the old scene first.
		foreach (GameObject oldRoot in _roots) {
			if (oldRoot != null) {
				Destroy(oldRoot);
			}
		}
		_roots.Clear();
		// Elements are extracted again per file, and each file gets its own root. A selected name
		// found in several files is therefore loaded once for each of them.
		foreach (KeyValuePair<string, XmlTreeBinary> file in _dicCSCU) {
			
			XmlTreeBinary.Node xmlTreeRoot = null; 
			List<XmlTreeBinary.Node> cameras = new List<XmlTreeBinary.Node>();
			List<XmlTreeBinary.Node> characters = new List<XmlTreeBinary.Node>();
			List<XmlTreeBinary.Node> smallobject = new List<XmlTreeBinary.Node>();
			List<XmlTreeBinary.Node> bg = new List<XmlTreeBinary.Node>();
		
			GameObject root= new GameObject("_root");
			_roots.Add(root);

			CSCUExtructObj co = new CSCUExtructObj ();
			co.GetElements(file.Value, ref xmlTreeRoot, ref cameras, ref characters, ref smallobject, ref bg);
			
			foreach(XmlTreeBinary.Node itr in cameras) {
				if( itr.Attributes["name"].Value == _cboxCamera.Selection.Name ) {
					// Builds a tree from the matched node's alias attribute, which Load then
					// reads.
					XmlTreeBinary newTree=  co.ExtructObject( file.Value, itr.Attributes["alias"].Value, false);
					CSCUFileBin cf= new CSCUFileBin();
					GameObject objNewCamera= new GameObject("_camera");
					objNewCamera.transform.parent= root.transform;
					objNewCamera.AddComponent<Camera>();
					
					cf.RootObj= root;
					cf.CSCUCamera= objNewCamera.GetComponent<Camera>();
					

					// An empty byte dictionary is passed. On success the full-screen view swaps to
					// the new camera; the old one is disabled, not destroyed.
					if( cf.Load(newTree, new Dictionary<string, byte[]>()) ) {
						CSInterface.CSView newView= CSInterface.CSApplication.FullScreenView;
						if(newView!=null) {
							newView.ViewCamera.enabled=false;
							newView.ViewCamera=objNewCamera.camera;
							newView.ViewCamera.enabled=true;
						}
						objNewCamera.SendMessage("SetCameraInputable", false);
					}
					// Only the first node whose name matches is loaded.
					break;
				}
			}
			
			foreach(XmlTreeBinary.Node itr in characters) {
				if( itr.Attributes["name"].Value == _cboxCharacter.Selection.Name ) {
					XmlTreeBinary newTree= co.ExtructObject( file.Value, itr.Attributes["alias"].Value, false);
					

					// find a motion setting form control
					XmlTreeBinary.Node motionNode= null;
					// This loop does not stop at a match. If several characters share the selected
					// name, the Motion child of the last one wins.
					foreach(XmlTreeBinary.Node itr2 in characters) {
						if( itr2.Attributes["name"].Value== _cboxCharacterMotion.Selection.Name) {
							foreach(XmlTreeBinary.Node c in itr2.ChildNodes) {
								if(c.Name == "Motion") {
									motionNode=c;
									break;
								}
							}							
						}
					}
					
					if(motionNode!=null) {
					// change motion of the new XML
					// get tree
						foreach(XmlTreeBinary.Node bnode in newTree.Root.ChildNodes) {
							if(bnode.Name=="Character") {
								foreach(XmlTreeBinary.Node half in bnode.ChildNodes) {
									if(half.Name=="Motion") {
										half.Value= motionNode.Value;
									}
								}
							}
						}
					}
					
					CSCUFileBin cf= new CSCUFileBin();
					cf.RootObj= root;
					cf.CSCUCamera=null; // no loading
					
					if( cf.Load(newTree, new Dictionary<string, byte[]>()) ) {
						
					}
					break;
				}
			}
			
			// Same pattern as the cameras, without any view switching.
			foreach(XmlTreeBinary.Node itr in bg) {
				if( itr.Attributes["name"].Value == _cboxBG.Selection.Name ) {
					// Test loading BG structure 
					XmlTreeBinary newTree=  co.ExtructObject( file.Value, itr.Attributes["alias"].Value, false);
					CSCUFileBin cf= new CSCUFileBin();
					cf.RootObj= root;
					cf.CSCUCamera=null; // no loading

					if( cf.Load(newTree, new Dictionary<string, byte[]>()) ) {
						
					}
					break;
				}
			}
			
		}
	}
	
	void Start()
	{
	
	}
	
	void Update()
	{
	
	}
}
