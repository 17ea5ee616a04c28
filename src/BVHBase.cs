using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CSPluginCore;
using UnityEngine;

/// <summary>
/// Captures the nodes in nodeInfos as BVH motion for a subclass, which fills nodeInfos and calls
/// CaptureInit once, ModifyCaptureState each frame (the Space key starts and stops a capture),
/// AddPose each physics step (one pose while capturing) and CaptureEnd, which writes the file: the
/// node tree with its offsets, then one line of channels a frame. Z is negated, as the file is
/// right-handed.
/// </summary>
public class BVHBase : MonoBehaviour
{
	public string fileName = "capture.bvh";

	protected List<NodeInfo> nodeInfos = new List<NodeInfo>();

	private Vector3[] offsets;
	private List<Vector3[]> frames = new List<Vector3[]>();
	private bool isCapturing = false;

	// Local position and rotation of a node against its parent node; the root's are in the world.
	private void LocalPose(NodeInfo node, out Vector3 pos, out Quaternion rot)
	{
		pos = Vector3.zero;
		rot = Quaternion.identity;
		if (!node.IsExist || node.Trans == null)
		{
			return;
		}
		pos = node.Trans.position;
		rot = node.Trans.rotation;
		if (node.ParentInfo != node && node.ParentInfo.IsExist && node.ParentInfo.Trans != null)
		{
			Quaternion inv = Quaternion.Inverse(node.ParentInfo.Trans.rotation);
			pos = inv * (pos - node.ParentInfo.Trans.position);
			rot = inv * rot;
		}
	}

	private static Vector3 ToBVH(Vector3 v)
	{
		return new Vector3(v.x, v.y, -v.z);
	}

	// Angles in the order of the channels Yrotation Xrotation Zrotation.
	private static Vector3 ToBVH(Quaternion q)
	{
		Vector3 e = q.eulerAngles;
		return new Vector3(-Signed(e.y), -Signed(e.x), Signed(e.z));
	}

	private static float Signed(float degrees)
	{
		return degrees > 180 ? degrees - 360 : degrees;
	}

	protected void CaptureInit()
	{
		offsets = new Vector3[nodeInfos.Count];
		for (int i = 0; i < nodeInfos.Count; i++)
		{
			Vector3 pos;
			Quaternion rot;
			LocalPose(nodeInfos[i], out pos, out rot);
			offsets[i] = nodeInfos[i].ParentInfo == nodeInfos[i] ? Vector3.zero : ToBVH(pos);
		}
		frames.Clear();
		isCapturing = false;
	}

	protected void AddPose()
	{
		if (!isCapturing)
		{
			return;
		}
		Vector3[] pose = new Vector3[nodeInfos.Count * 2];
		for (int i = 0; i < nodeInfos.Count; i++)
		{
			Vector3 pos;
			Quaternion rot;
			LocalPose(nodeInfos[i], out pos, out rot);
			pose[i * 2] = ToBVH(pos);
			pose[i * 2 + 1] = ToBVH(rot);
		}
		frames.Add(pose);
	}

	protected void ModifyCaptureState()
	{
		if (!Input.GetKeyDown(KeyCode.Space))
		{
			return;
		}
		if (isCapturing)
		{
			CaptureEnd();
		}
		else
		{
			frames.Clear();
			isCapturing = true;
			Debug.Log("BVH capture started");
		}
	}

	protected void CaptureEnd()
	{
		isCapturing = false;
		if (frames.Count == 0)
		{
			return;
		}
		List<int> order = new List<int>();
		StringBuilder sb = new StringBuilder("HIERARCHY\n");
		foreach (NodeInfo node in nodeInfos)
		{
			if (node.ParentInfo == node)
			{
				WriteNode(sb, node, 0, order);
			}
		}
		sb.Append("MOTION\n");
		sb.Append("Frames: ").Append(frames.Count).Append('\n');
		sb.Append("Frame Time: ").Append(Number(Time.fixedDeltaTime)).Append('\n');
		foreach (Vector3[] pose in frames)
		{
			List<string> values = new List<string>();
			foreach (int i in order)
			{
				if (nodeInfos[i].ParentInfo == nodeInfos[i])
				{
					AddValues(values, pose[i * 2]);
				}
				AddValues(values, pose[i * 2 + 1]);
			}
			sb.Append(string.Join(" ", values.ToArray())).Append('\n');
		}
		File.WriteAllText(fileName, sb.ToString());
		Debug.Log("BVH capture written: " + fileName + " (" + frames.Count + " frames)");
		frames.Clear();
	}

	private void WriteNode(StringBuilder sb, NodeInfo node, int depth, List<int> order)
	{
		string tab = new string('\t', depth);
		bool isRoot = node.ParentInfo == node;
		int index = nodeInfos.IndexOf(node);
		order.Add(index);
		Vector3 o = offsets[index];
		sb.Append(tab).Append(isRoot ? "ROOT " : "JOINT ").Append(node.Name.Replace(' ', '_')).Append('\n');
		sb.Append(tab).Append("{\n");
		sb.Append(tab).Append("\tOFFSET ").Append(Number(o.x)).Append(' ').Append(Number(o.y)).Append(' ').Append(Number(o.z)).Append('\n');
		sb.Append(tab).Append(isRoot ? "\tCHANNELS 6 Xposition Yposition Zposition Yrotation Xrotation Zrotation\n" : "\tCHANNELS 3 Yrotation Xrotation Zrotation\n");
		foreach (NodeInfo child in node.InfoChildren)
		{
			WriteNode(sb, child, depth + 1, order);
		}
		if (node.InfoChildren.Count == 0)
		{
			sb.Append(tab).Append("\tEnd Site\n");
			sb.Append(tab).Append("\t{\n");
			sb.Append(tab).Append("\t\tOFFSET 0 0 0\n");
			sb.Append(tab).Append("\t}\n");
		}
		sb.Append(tab).Append("}\n");
	}

	private static void AddValues(List<string> values, Vector3 v)
	{
		values.Add(Number(v.x));
		values.Add(Number(v.y));
		values.Add(Number(v.z));
	}

	private static string Number(float f)
	{
		return f.ToString("0.####", CultureInfo.InvariantCulture);
	}
}
