/*
 * Walks the whole transform hierarchy under this object into nodeInfos at Start and then calls
 * CaptureInit. It calls AddPose every physics step, ModifyCaptureState every frame and CaptureEnd
 * on destroy.
 */
using SydeZa;
using CSInterface;
using CSPluginCore;
using UnityEngine;

public class BVHExAll : BVHBase
{	
	
	private void AddChild(UnityEngine.Transform t, NodeInfo parent) {
		NodeInfo node= new NodeInfo(t.name);
		node.Trans= t;
		node.IsExist=true;
		if(parent!=null) {
			node.ParentInfo = parent;
			parent.InfoChildren.Add(node);
		}
		else {
			// The root node is its own parent rather than having a null parent.
			node.ParentInfo=node;
		}
		
		nodeInfos.Add(node);
		
		for(int i=0;i<t.childCount;i++) {
			AddChild(t.GetChild(i), node);
		}
	}
	
	private void SetFirstPose() {
		
		AddChild(this.transform, null);
		
		CaptureInit();
	}

	
	void Start ()
	{
		SetFirstPose();
	}
	
	void OnDestroy()
	{
		CaptureEnd();
	}

	void FixedUpdate ()
	{

		AddPose();

	}
	
	void Update()
	{
		ModifyCaptureState();
	}
}
