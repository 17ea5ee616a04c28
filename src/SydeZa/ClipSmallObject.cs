/*
 * Loads a small clip object and drives it each frame from named parameters that the motion mixer
 * plays: visibility, material, Movable_ offsets, and a Position and Rotation placed on the
 * __GroupRoot child. The constructor registers the fixed parameters and reads BaseScale and the
 * deformer setup from the option data. Start seeds Position and Rotation from the group node, adds
 * one Movable_ parameter per movable preset and loads the motion. Update plays the mixer, applies
 * the material and movable presets, then writes the group node's transform, and LateUpdate deforms
 * and shows or hides the meshes.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa
{
public class ClipSmallObject : ClipObject
{
	Transform groupRoot = null;
	MaterialPresetHolder materialPresetHolder = null;
	MovablePresetHolder movablePresetHolder = null;
	
	BoolObj  Visible   = new BoolObj("Visible", true);
	Vector3Obj Position = new Vector3Obj("Position", Float3.Zero);
	Vector3Obj Rotation = new Vector3Obj("Rotation", Float3.Zero);
	IntObj   Material  = new IntObj("Material", 0);
int curMaterial = -1;
List<FloatObj> movableParamList = new List<FloatObj>();

	
	public ClipSmallObject(GameObject root, string fn, bool convHand, byte[] option, byte[] motion, TimeKeeper tk)
		: base(root, fn, convHand, motion, tk)
	{
		dicParams.Add(Visible.Name, Visible);
		dicParams.Add(Position.Name, Position);
		dicParams.Add(Rotation.Name, Rotation);
		dicParams.Add(Material.Name, Material);
		Mixer.RegistParams(dicParams);
		
		if (option != null) {
			XmlTreeBinary xml = new XmlTreeBinary();
			bool isBinary;
			xml.ReadBin(new System.IO.MemoryStream(option), "cscu0100", out isBinary);
			InitFromXMLNode(xml.Root);
		}
	}
	
	public void InitFromXMLNode(XmlTreeBinary.Node nodeCharRoot)
	{
		if (nodeCharRoot != null) {
			// Only BaseProperty/BaseScale is read here, and it is set before InitDeformer is
			// called.
			foreach (XmlTreeBinary.Node node in nodeCharRoot.ChildNodes) {
				switch (node.Name) {
				case "BaseProperty":
					foreach (XmlTreeBinary.Node child in node.ChildNodes) {
						switch (child.Name) {
						case "BaseScale":
							BaseScale = (float) child.Value;
							break;
						}
					}
					break;
				}
			}
		}
		if (nodeCharRoot != null) {
			InitDeformer(nodeCharRoot, false, null);
		}
	}

	public void Start()
	{
		// Position and Rotation start as the group node's local pose, so with no motion the object
		// stays where the model put it.
		groupRoot = objRoot.transform.FindChild("__GroupRoot");
		if (groupRoot != null) {
			C3DNode cnode = groupRoot.GetComponent<C3DNode>();
			if (cnode != null) {
				Position.Value = cnode.LocalTranslation;
				Rotation.Value = cnode.LocalRotation;
			}
		}

		materialPresetHolder = objRoot.GetComponent<MaterialPresetHolder>();
		movablePresetHolder = objRoot.GetComponent<MovablePresetHolder>();

		if (movablePresetHolder != null) {
			if (movablePresetHolder.movablePreset != null) {
				foreach (MovablePreset presset in movablePresetHolder.movablePreset) {
					FloatObj obj = new FloatObj("Movable_" + presset.PresetName, 0f);
					movableParamList.Add(obj);
					dicParams.Add(obj.Name, obj);
				}
			}
		}
		Mixer.RegistParams(dicParams);

		MotionLoad();

		// モーションがなかったりする場合が絶対あるのであてにならん（絶句
		if (Mixer.Clips.Count > 0 && groupRoot != null) {
			C3DNode root = groupRoot.GetComponent<C3DNode>();
			if (root != null) {
				Position.Value = root.LocalTranslation;
				Rotation.Value = root.LocalRotation;
			}
		}
	}
	
	private void UpdateMaterial()
	{
		if (materialPresetHolder != null) {
			MaterialPreset[] presetList = materialPresetHolder.materialPreset;
			if (presetList != null) {
				// Clamped index; only a change reapplies textures, and because curMaterial starts
				// at -1 the first call applies one.
				int index = Mathf.Clamp(Material.Value, 0, presetList.Length - 1);
				if (curMaterial != index) {
					curMaterial = index;
					MaterialPreset preset = presetList[curMaterial];
					int count = preset.MaterialNames.Length;
					for (int i = 0; i < count; ++i) {
						string name = preset.MaterialNames[i];
						Texture2D tex = preset.Textures[i];
						foreach (MeshDeform mesh in meshDeformList) {
							foreach (Material material in mesh.GameObject.GetComponent<Renderer>().sharedMaterials) {
								if (material.name == name) {
									material.mainTexture = tex;
								}
							}
						}
					}
				}
			}
		}
	}
	
	private void UpdateMovable()
	{
		if (movablePresetHolder != null && movablePresetHolder.movablePreset != null) {
			int count = movablePresetHolder.movablePreset.Length;
			for (int i = 0; i < count; ++i) {
				float param = movableParamList[i].Value;
				MovablePreset preset = movablePresetHolder.movablePreset[i];
				int num = preset.TimeIndices.Length;
				if (num > 0) {
					Matrix44 offset = Matrix44.Identity;
						// Piecewise blend over ascending TimeIndices: outside the keys the first
						// or last matrix is used, otherwise the two neighbours are scaled by
						// BaseScales and blended. E.g. keys {0,10,30} and param 5 give j=1 and
						// rate 0.5.
						if (param <= preset.TimeIndices[0]) {
							offset = preset.OffsetMatrices[0];
							MatrixUtil.ApplyScale(ref offset, preset.BaseScales[0]);
						}
						else if (preset.TimeIndices[num - 1] <= param) {
							offset = preset.OffsetMatrices[num - 1];
							MatrixUtil.ApplyScale(ref offset, preset.BaseScales[num - 1]);
						}
						else {
							for (int j = 1; j < num; ++j) {
								if (param <= preset.TimeIndices[j]) {
									float rate = (param - preset.TimeIndices[j - 1]) / (preset.TimeIndices[j] - preset.TimeIndices[j - 1]);
									offset = preset.OffsetMatrices[j - 1];
									MatrixUtil.ApplyScale(ref offset, preset.BaseScales[j - 1]);
									Matrix44 t = preset.OffsetMatrices[j];
									MatrixUtil.ApplyScale(ref t, preset.BaseScales[j]);
									MatrixUtil.Blend(ref offset, ref t, rate);
									break;
								}
							}
						}
					Transform obj = C3DNode.FindNodeFromUUID(objRoot.transform, preset.NodeUUID);
					if (obj != null) {
						C3DNode node = obj.GetComponent<C3DNode>();
						if (node != null) {
							Quat rot = Quat.CreateFromRotationMatrix(offset);
							// Offsets are always applied to the node's initial pose, as there are
							// no layout presets here, so nothing accumulates.
							node.LocalQuaternion = rot * node.InitialQuaternion;
							node.LocalTranslation = offset.Translation + node.InitialTranslation;
						}
					}
				}
			}
		}
	}
	
	public void Update()
	{
		currentFrame += Time.deltaTime * 60f;
		float frame = currentFrame % Mixer.EndFrame;
		if (timeKeeper != null) {
			frame = timeKeeper.CurrentFrame60;
		}
		MotionPlayer.Play(Mixer, frame, dicParams);
		
		UpdateMaterial();
		UpdateMovable();

		// Without a group node, Position and Rotation have no effect.
		if (groupRoot == null) return;
		groupRoot.transform.localScale = Vector3.one * TotalScale;
		// The world position is scaled and its z negated, e.g. Position (1,2,3) with TotalScale 2
		// gives (2,4,-6).
		Vector3 pos = Position.Value.vector3 * TotalScale;
		pos.z = -pos.z;
		groupRoot.transform.position = pos;
		Quat rot = Quat.CreateFromRotationMatrix(MatrixUtil.RotationXYZ(Rotation.Value));
		// Negating Z and W gives the same rotation as negating X and Y, which mirrors the rotation
		// to match the negated z axis of the position.
		rot.Z = -rot.Z;
		rot.W = -rot.W;
		groupRoot.transform.rotation = rot.quaternion;
	}
	
	public void LateUpdate()
	{
		// Deformed only while visible; renderers are switched every frame to match Visible.
		if (Visible.Value) {
			foreach (MeshDeform mesh in meshDeformList) {
				mesh.Deform(context.Patch, Matrix44.Identity, context.DicShapeParam, BaseScale, UnitScale);
			}
		}
		foreach (MeshDeform mesh in meshDeformList) {
			mesh.GameObject.GetComponent<Renderer>().enabled = Visible.Value;
		}
	}
}
} // namespace SydeZa
