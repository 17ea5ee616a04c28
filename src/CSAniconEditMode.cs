/*
 * Lets the user drag sphere markers placed on skeleton joints of the first actor to move those
 * joints. Start pauses the actor and creates one marker per listed joint under a shared root,
 * keyed by joint name in dicAnicon. Update raycasts from the gizmo camera on mouse press. A hit
 * marker starts an AniconTool; otherwise a camera tool is used. The tool is updated on frames
 * between press and release and is ended on release. LateUpdate keeps markers a constant size on
 * screen. AniconTool maps the dragged position back into skeleton-local coordinates.
 */
using UnityEngine;
using System.Collections.Generic;

using SydeZa;
using CSInterface;
using CSPlugin;

public class CSAniconEditMode : MonoBehaviour
{
	CSActor actor;
	LaSkeleton3Sebo skel;
	Dictionary<string, Anicon> dicAnicon;
	GameObject objAniconRoot;
	CSToolBase _currentTool;
	
	public float aniconSize = 0.25f;
	public CSAniconEditMode()
	{ 
	}
	
	void Start() 
	{
		//-- find a character name
		foreach(CSActor a in CSApplication.GetActors()) {
			// Only the first actor is used. With no actors, skel and dicAnicon stay null, and
			// Update and LateUpdate then do nothing.
			actor = a;
			skel = a.Skeleton;
			break;
		}
		
		if(actor!=null) {
		
		//-- target them
			Anicon[] aniconList = new Anicon[]{
			new Anicon(LaSkeleton.SKELETON_INDEX.T_HARA),
			new Anicon(LaSkeleton.SKELETON_INDEX.T_MUNE),
			new Anicon(LaSkeleton.SKELETON_INDEX.T_KUBI),
			new Anicon(LaSkeleton.SKELETON_INDEX.T_TE_R),
			new Anicon(LaSkeleton.SKELETON_INDEX.T_TE_L),
			new Anicon(LaSkeleton.SKELETON_INDEX.T_ASI_R),
			new Anicon(LaSkeleton.SKELETON_INDEX.T_ASI_L),
			};
			
		// pause the actor
			actor.IsPause=true;
		// make a marker on each position	
			objAniconRoot=new GameObject("AniconRoot");
			dicAnicon = new Dictionary<string, Anicon>();
			
			Material markmat=new Material(Shader.Find("Unlit/CSGUIShader"));
			markmat.color=new Color(0f,0f,1f,0.25f);
			
			foreach(Anicon a in aniconList) {
				Matrix44 mat= skel.GetRenderMatrix((int)a.Index);
				
				// Joint positions are scaled by ClipObject.UnitScale and have Z negated to place
				// them in Unity space. AniconTool.Update undoes both steps in reverse order.
				Float3 pos=mat.Translation * ClipObject.UnitScale;
				
				GameObject objMarker=GameObject.CreatePrimitive(PrimitiveType.Sphere);
				objMarker.layer= LayerMask.NameToLayer("TransparentFX");
				// The marker is named after its joint, which is how a raycast hit is mapped back
				// to its Anicon in Update.
				objMarker.name=a.Index.ToString();
				objMarker.transform.parent= objAniconRoot.transform;
				objMarker.transform.localScale=Vector3.one*0.1f;
				pos.Z=-pos.Z;
				objMarker.transform.position= pos.vector3;
				objMarker.renderer.material= markmat;
				
				a.Obj= objMarker;
				dicAnicon[a.Index.ToString()]=a;
			}
			
			
		}
	}
	
	void Update()
	{
		// get the input handle
		Camera renderCamera = CSApplication.ActiveViewCamera;
		Camera gizmoCamera = CSApplication.GizmoCamera;

		if (skel != null && gizmoCamera != null)
		{
			// pointing at the GUI does not start a tool
			if (Input.GetMouseButtonDown(0) && !CSToolBase.IsGUIAbove(Input.mousePosition))
			{
				//-- check aniconr
				_currentTool=null;
				RaycastHit hit;
				Ray ray = gizmoCamera.ScreenPointToRay(Input.mousePosition);
				if (Physics.Raycast(ray, out hit)) {
					if(dicAnicon.ContainsKey(hit.collider.name)) {
						Anicon a= dicAnicon[hit.collider.name];
						// The z of this screen point is the marker's depth, reused so that the
						// cursor is projected onto the same depth while dragging.
						Vector3 dragPoint= gizmoCamera.WorldToScreenPoint(hit.collider.transform.position);
						float mouseX= Input.mousePosition.x;
						float mouseY= Input.mousePosition.y;
						
						// Keeps the gap between the marker centre and the clicked point, so the
						// marker does not jump to the cursor when the drag starts.
						Vector3 dragOffset = a.Obj.transform.position -
						gizmoCamera.ScreenToWorldPoint(new Vector3(mouseX, mouseY, dragPoint.z));					
						
						_currentTool = new AniconTool(gizmoCamera,dragPoint,dragOffset,a,skel);
					}
				}
				
				//-- check camera pushed
				if(_currentTool==null && renderCamera!=null) {
					CameraBehaviour csc= renderCamera.GetComponent<CameraBehaviour>();
					if( csc!=null ) { 
						_currentTool = new CSBasicPlugin.CSCameraTool(csc);
					}
				}
			}
			else if (Input.GetMouseButtonUp(0))
			{
				if (_currentTool != null)
				{
					_currentTool.End();
					_currentTool = null;
				}
			}
			else if (_currentTool != null)
			{
				_currentTool.Update();
			}
		}

	}
	
	public void LateUpdate() 
	{
		Camera gizmoCamera = CSApplication.GizmoCamera;
		if( gizmoCamera!=null && dicAnicon!=null) {
			// compensate the aniton size on the display

			float dpi= (Screen.dpi==0f ? 96f : Screen.dpi);
			foreach(KeyValuePair<string,Anicon> kvp in dicAnicon) {
				Vector3 p= gizmoCamera.WorldToScreenPoint(kvp.Value.Obj.transform.position);
				p.z=0f;
				Vector3 u= gizmoCamera.WorldToScreenPoint(kvp.Value.Obj.transform.position + gizmoCamera.transform.up);
				u.z=0f;
				// l is the number of pixels one world unit along the camera's up axis spans at the
				// marker. For example, with dpi 96, aniconSize 0.25 and l 240, the scale is
				// 0.25*96/240 = 0.1. The unit sphere then stays aniconSize*dpi pixels wide at any
				// distance.
				float l= (p-u).magnitude;
				Vector3 sfit= Vector3.one * aniconSize * dpi / l;
				kvp.Value.Obj.transform.localScale= sfit;
			}
		}
	}
	
	public void OnDrawGizmos()
	{
		Gizmos.DrawLine(Vector3.zero, (Vector3.up+Vector3.right)*100f);
	}
	
	public void OnDestroy() 
	{
		if(objAniconRoot !=null) {
			// All markers are children of this root, so destroying it removes every marker.
			Destroy(objAniconRoot);
		}
	}
}

/// <summary>
/// Pairs a skeleton joint index with the sphere marker created for it in Start.
/// </summary>
class Anicon 
{
	public LaSkeleton.SKELETON_INDEX Index;
	public GameObject Obj;
	
	public Anicon(LaSkeleton.SKELETON_INDEX idx) {
		Index=idx;
	}
}

/// <summary>
/// A drag tool created for each press on a marker. It keeps the camera, the press depth, the offset
/// and the skeleton it edits.
/// </summary>
class AniconTool : CSToolBase
{
	Camera _camera;
	Vector3 dragPoint;
	Vector3 dragOffset;
	Anicon dragAnicon;
	LaSkeleton3Sebo skel;
	
	public AniconTool(Camera c,Vector3 dp,Vector3 ofs,Anicon a,LaSkeleton3Sebo s) 
	{
		_camera= c;
		dragPoint= dp;
		dragOffset= ofs;
		dragAnicon= a;
		skel=s;
	}
	
	public override void Update() {
		Vector3 mposPixel= Input.mousePosition;
		
		float mouseX= mposPixel.x;
		float mouseY= mposPixel.y;
		// Drag and drop processing
		Vector3 cursor = new Vector3(mouseX, mouseY, dragPoint.z);
		Vector3 newValuePos = _camera.ScreenToWorldPoint(cursor) + dragOffset;
		
		// set the model
		
		dragAnicon.Obj.transform.position= newValuePos;
		
		//-- calculate for actor's local position
		newValuePos/=ClipObject.UnitScale;
		newValuePos.z=-newValuePos.z;
		Vector3 actorPos= Float3.Transform((Float3)newValuePos, Matrix44.Invert(skel.RootTransform.Matrix) ).vector3;

		skel.SetLocalPosition((int)dragAnicon.Index, (Float3)actorPos); 
		
		skel.CalcSkeleton(0f); 
	}
	
	public override void End() {
	}
}
