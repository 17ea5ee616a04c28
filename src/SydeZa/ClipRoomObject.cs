/*
 * Loads a room-type clip object, gathers its nodes and meshes under one group node, and drives it
 * each frame from named parameters that the motion mixer plays. The constructor registers the
 * Visible, Layout and Material parameters and parses the binary option data. Start adds one
 * Movable_ parameter per movable preset, loads the motion and records the nodes that layout
 * presets move. Update plays the mixer and then applies the layout, material and movable presets
 * in that order; the layout pass stores each moved node's pose in moveObjSet, and the movable pass
 * adds its offsets to that pose. LateUpdate deforms the meshes and shows or hides their renderers.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa
{
public class ClipRoomObject : ClipObject
{
	LayoutPresetHolder layoutPresetHolder = null;
	MaterialPresetHolder materialPresetHolder = null;
	MovablePresetHolder movablePresetHolder = null;
	
	Transform groupRoot = null;
	
	/// <summary>
	/// Pose a layout preset left a node in, kept so the movable pass can add its offset to it
	/// instead of to the node's initial pose.
	/// </summary>
	class LayoutedTransform
	{
		public Quat rot = Quat.Identity;
		public Float3 pos = Float3.Zero;
	}
	
	/// <summary>
	/// One entry per node named by any layout preset, filled once in Start; nodes not in it use
	/// their initial pose in UpdateMovable.
	/// </summary>
	Dictionary<C3DNode, LayoutedTransform> moveObjSet = new Dictionary<C3DNode, LayoutedTransform>();
	/// <summary>
	/// Group node's local translation before UnitScale is applied, so repeated scaling in Update
	/// starts from the same value and does not compound.
	/// </summary>
	Float3 initialLocalPos = Float3.Zero;
	
	BoolObj  Visible   = new BoolObj("Visible", true);
	IntObj   Layout    = new IntObj("Layout", 0);
int curLayout = -1;
	IntObj   Material  = new IntObj("Material", 0);
/// <summary>
/// Starts at -1 so the first UpdateMaterial call with a non-empty preset list applies textures even
/// for index 0.
/// </summary>
int curMaterial = -1;
/// <summary>
/// Parallel to movablePresetHolder.movablePreset: entry i drives preset i, because both are filled
/// in the same order in Start.
/// </summary>
List<FloatObj> movableParamList = new List<FloatObj>();
	
	
	public ClipRoomObject(GameObject root, string fn, bool convHand, byte[] option, byte[] motion, TimeKeeper tk,
		string bgRoot
	)
		: base(root, fn, convHand, motion, tk)
	{
		dicParams.Add(Visible.Name, Visible);
		dicParams.Add(Layout.Name, Layout);
		dicParams.Add(Material.Name, Material);
		Mixer.RegistParams(dicParams);
		
		// plugin仕様
		groupRoot = C3DNode.FindNodeFromUUID(objRoot.transform, bgRoot);
		if (groupRoot == null) {
			groupRoot = objRoot.transform.FindChild("__GroupRoot");
		}
		if (groupRoot != null) {
			C3DNode gnode = groupRoot.GetComponent<C3DNode>();
			if (gnode != null) {
				// ノードとメッシュは__GroupRoot以下に移動させる
				for (int i = 0; i < objRoot.transform.childCount; ++i) {
					Transform child = objRoot.transform.GetChild(i);
					C3DNode node = child.gameObject.GetComponent<C3DNode>();
					if (node != null) {
						if (groupRoot != child) {
							child.parent = groupRoot.transform;
							// Reparenting removes the child from objRoot, so the next child shifts
							// into index i; stepping back keeps it from being skipped. Children
							// with neither a C3DNode nor a C3DMesh stay where they are.
							--i;
						}
					}
					else {
						C3DMesh mesh = child.gameObject.GetComponent<C3DMesh>();
						if (mesh != null) {
							if (groupRoot != child) {
								child.parent = groupRoot.transform;
								--i;
							}
						}
					}
				}
			}
		}
		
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
			InitDeformer(nodeCharRoot, false, null);
		}
		// With always-scalable meshes the group node carries the whole scale: TotalScale on its
		// scaling and UnitScale on its translation, e.g. a translation of (0,1,0) with UnitScale 2
		// becomes (0,2,0).
		if (MeshDeform.AlwaysScalable && groupRoot != null) {
			C3DNode gnode = groupRoot.GetComponent<C3DNode>();
			if (gnode != null) {
				gnode.LocalScaling = Vector3.one * TotalScale;
				initialLocalPos = gnode.LocalTranslation;
				gnode.LocalTranslation = initialLocalPos * UnitScale;
			}
		}
	}
	
	public void Start()
	{
		layoutPresetHolder = objRoot.GetComponent<LayoutPresetHolder>();
		materialPresetHolder = objRoot.GetComponent<MaterialPresetHolder>();
		movablePresetHolder = objRoot.GetComponent<MovablePresetHolder>();
		
		if (movablePresetHolder != null) {
			if (movablePresetHolder.movablePreset != null) {
				foreach (MovablePreset presset in movablePresetHolder.movablePreset) {
					// Dictionary.Add throws if two presets share a name, since both would map to
					// the same Movable_ key.
					FloatObj obj = new FloatObj("Movable_" + presset.PresetName, 0f);
					movableParamList.Add(obj);
					dicParams.Add(obj.Name, obj);
				}
			}
		}
		// Registered again so the mixer knows the new Movable_ parameters before MotionLoad runs.
		Mixer.RegistParams(dicParams);

		MotionLoad();
		
		if (layoutPresetHolder != null && layoutPresetHolder.layoutPreset != null) {
			foreach (LayoutPreset preset in  layoutPresetHolder.layoutPreset) {
				if (preset.NodeUUIDs != null) {
					foreach (string UUID in preset.NodeUUIDs) {
						Transform obj = C3DNode.FindNodeFromUUID(objRoot.transform, UUID);
						if (obj != null) {
							C3DNode node = obj.GetComponent<C3DNode>();
							if (node != null) {
								// A node named by several presets is recorded once, with its
								// initial pose.
								if (!moveObjSet.ContainsKey(node)) {
									LayoutedTransform t = new LayoutedTransform();
									t.rot = node.InitialQuaternion;
									t.pos = node.InitialTranslation;
									moveObjSet.Add(node, t);
								}
							}
						}
					}
				}
			}
		}
		UpdateLayout();
	}
	
	private void UpdateLayout()
	{
		if (layoutPresetHolder != null) {
			LayoutPreset[] presetList = layoutPresetHolder.layoutPreset;
			if (presetList != null) {
				// Out-of-range values are clamped, e.g. 7 with three presets picks index 2; with
				// an empty list Clamp returns 0 or -1 and the bounds check below skips the work.
				int index = Mathf.Clamp(Layout.Value, 0, presetList.Length - 1);
				if (index >= 0 && index < presetList.Length) {
					curLayout = index;
					LayoutPreset preset = presetList[curLayout];
					// Runs on every call: all children are re-activated, then the preset's
					// invisible nodes are deactivated again, so switching presets restores
					// anything the previous one hid.
					for (int i = 0; i < objRoot.transform.childCount; ++i) {
						Transform trans = objRoot.transform.GetChild(i);
						UnityUtil.SetActiveRecur(trans, true);
					}
					foreach (string UUID in preset.InvisibleList) {
						Transform obj = C3DNode.FindNodeFromUUID(objRoot.transform, UUID);
						if (obj != null) {
							obj.gameObject.SetActive(false);
						}
					}
					// ノードを初期状態に戻す
					foreach (KeyValuePair<C3DNode, LayoutedTransform> pair in moveObjSet) {
						pair.Key.LocalTranslation = pair.Key.InitialTranslation;
						pair.Key.LocalRotation = pair.Key.InitialRotation;
						// The stored pose is reset too, so a node left out of the new preset gives
						// UpdateMovable its initial pose.
						pair.Value.rot = pair.Key.InitialQuaternion;
						pair.Value.pos = pair.Key.InitialTranslation;
					}
					if (preset.NodeUUIDs != null) {
						int count = preset.NodeUUIDs.Length;
						for (int i = 0; i < count; ++i) {
						string UUID = preset.NodeUUIDs[i];
						foreach (KeyValuePair<C3DNode, LayoutedTransform> pair in moveObjSet) {
							if (pair.Key.UUID == UUID) {
								// NodeUUIDs and OffsetMatrices are paired by index; the offset
								// rotation is applied after the node's own rotation, its
								// translation is added, and the result is stored for
								// UpdateMovable.
								Matrix44 mat = preset.OffsetMatrices[i];
								Quat rot = Quat.CreateFromRotationMatrix(mat);
								pair.Key.LocalQuaternion = pair.Key.LocalQuaternion * rot;
								pair.Key.LocalTranslation = pair.Key.LocalTranslation + mat.Translation;
								pair.Value.rot = pair.Key.LocalQuaternion;
								pair.Value.pos = pair.Key.LocalTranslation;
							}
						}
						}
					}
				}
			}
		}
	}
	
	private void UpdateMaterial()
	{
		if (materialPresetHolder != null) {
			MaterialPreset[] presetList = materialPresetHolder.materialPreset;
			if (presetList != null) {
				// Only a change of the clamped index reapplies textures.
				int index = Mathf.Clamp(Material.Value, 0, presetList.Length - 1);
				if (curMaterial != index) {
					curMaterial = index;
					MaterialPreset preset = presetList[curMaterial];
					int count = preset.MaterialNames.Length;
					for (int i = 0; i < count; ++i) {
						string name = preset.MaterialNames[i];
						Texture2D tex = preset.Textures[i];
						foreach (MeshDeform mesh in meshDeformList) {
							// sharedMaterials are the material assets themselves, so the texture
							// change reaches every renderer that uses a material with that name.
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
						// TimeIndices are read as ascending keys: at or below the first key the
						// first matrix is used, at or above the last the last, and in between the
						// two surrounding matrices, each scaled by its BaseScales entry, are
						// blended. E.g. keys {0,10,30} and param 20 give j=2 and rate
						// (20-10)/(30-10)=0.5.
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
							// The pose is rebuilt from a fixed base each frame, so offsets never
							// accumulate: the layouted pose if a layout preset moved the node,
							// otherwise its initial pose.
							if (moveObjSet.ContainsKey(node)) {
								LayoutedTransform layouted = moveObjSet[node];
								node.LocalQuaternion = rot * layouted.rot;
								node.LocalTranslation = offset.Translation + layouted.pos;
							}
							else {
								node.LocalQuaternion = rot * node.InitialQuaternion;
								node.LocalTranslation = offset.Translation + node.InitialTranslation;
							}
						}
					}
				}
			}
		}
	}
	
	public void Update()
	{
		// currentFrame advances 60 per second and wraps at the mixer's end frame; a TimeKeeper,
		// when present, supplies the frame instead.
		currentFrame += Time.deltaTime * 60f;
		float frame = currentFrame % Mixer.EndFrame;
		if (timeKeeper != null) {
			frame = timeKeeper.CurrentFrame60;
		}
		// Played before the preset passes so they read this frame's parameter values.
		MotionPlayer.Play(Mixer, frame, dicParams);
		if (MeshDeform.AlwaysScalable && groupRoot != null) {
			C3DNode gnode = groupRoot.GetComponent<C3DNode>();
			if (gnode != null) {
				gnode.LocalScaling = Vector3.one * TotalScale;
				// Built from initialLocalPos rather than the current translation, so UnitScale is
				// applied once, not once per frame.
				gnode.LocalTranslation = initialLocalPos * UnitScale;
			}
		}
		// Layout must run before UpdateMovable, which reads the poses it stores.
		UpdateLayout();
		UpdateMaterial();
		UpdateMovable();
	}
	
	public void LateUpdate()
	{
		// Meshes are deformed only while visible; the renderers are switched every frame to match.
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
