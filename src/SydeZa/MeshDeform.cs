/*
 * Deforms a Unity mesh's vertices and normals on the CPU. It applies shape offsets weighted by
 * named float parameters, bone skinning, and vertices placed by frames that LaVertex entries
 * compute on a patch surface. The constructor takes the mesh, and the ReadShapeList overloads fill
 * shapeList and skinList and register each shape's parameter. Setup decides whether deforming is
 * needed, caches the rest arrays and swaps a SkinnedMeshRenderer for a MeshRenderer. The Skins
 * branch of the binary reader matches skins against the bones that Setup caches. InitLaVertices
 * stores the initial inverse frames, and Deform rebuilds the output from the rest pose on every
 * call and writes it back to the mesh.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml;

namespace SydeZa
{
	public class MeshDeform
	{
		private GameObject obj;
		private Mesh mesh;
		private Transform[] bones;
		/// <summary>
		/// Rest positions, copied from the mesh in Setup and never changed afterwards.
		/// </summary>
		private Vector3[] origPos;
		/// <summary>
		/// Output buffer. Deform refills it from origPos on each call, so offsets never accumulate
		/// across frames.
		/// </summary>
		private Vector3[] deformPos;
		/// <summary>
		/// Snapshot of deformPos taken after the patch-driven pass. It is the baseline that
		/// patch-based shape deltas are measured against.
		/// </summary>
		private Vector3[] tmpPos;
		private Vector3[] origNormal;
		private Vector3[] deformNormal;
		/// <summary>
		/// One matrix per cached bone, rebuilt on each Deform. It maps a rest-pose local vertex to
		/// its posed position in this object's local space.
		/// </summary>
		private Matrix4x4[] mulMatrix;
		private bool needDeform = false;
		/// <summary>
		/// Indexed like laVertices. Any entry above zero makes Deform place that vertex from its
		/// LaVertex frame; the size of the weight is not used for blending.
		/// </summary>
		public float[] vertexWeights;
		public LaVertex[] laVertices;
		private Matrix4x4[] m_bindPoses;
		/// <summary>
		/// Bind poses and bone weights, read lazily from the mesh on the first skinned Deform and
		/// reused after that.
		/// </summary>
		private BoneWeight[] m_bw;

		/// <summary>
		/// Part of each shape parameter key ("Shape-" + origMeshName + "-" + shape name), so it has
		/// to be set before ReadShapeList runs.
		/// </summary>
		public string origMeshName = string.Empty;
		public List<IdxShapeData> shapeList = new List<IdxShapeData>();
		public List<SkinData> skinList = new List<SkinData>();

		/// <summary>
		/// Static, so it is shared by every instance. When true, scaling never forces a deform and
		/// is applied only to patch-placed vertices. When false, usingScale can force a deform, and
		/// the whole mesh is scaled at the end of Deform.
		/// </summary>
		public static bool AlwaysScalable = true;

		/// <summary>
		/// If the object has a MeshFilter but no mesh, a new empty Mesh is assigned so that mesh is
		/// not null. Without a MeshFilter, mesh stays unset.
		/// </summary>
		public MeshDeform(GameObject o)
		{
			obj = o;
			MeshFilter mf = obj.GetComponent<MeshFilter>();
			if (mf != null) {
				mesh = mf.sharedMesh;
				if (mesh == null) {
					mf.sharedMesh = new Mesh();
					mesh = mf.sharedMesh;
				}
			}
		}

		#region Properties
		public bool IsVisible
		{
			get
			{
				return obj.activeSelf;
			}
			set
			{
				obj.SetActive(value);
			}
		}
		public string Name
		{
			get
			{
				return mesh.name;
			}
		}

		public GameObject GameObject
		{
			get
			{
				return obj;
			}
		}
		#endregion

		#region MakeMesh
		/// <summary>
		/// Skinning or patch placement is only prepared when needDeform is true; otherwise Deform
		/// returns at once and the mesh keeps its original data.
		/// </summary>
		public void Setup(bool usingScale)
		{
			if (AlwaysScalable) {
				needDeform = (shapeList.Count > 0 || laVertices != null);
			} else {
				needDeform = (shapeList.Count > 0 || laVertices != null || usingScale);
			}

			MeshFilter mf = obj.GetComponent<MeshFilter>();
			if (mf != null) {
				if (needDeform) {
					// Fixed bounds, 9999 units on each side and centred at the origin.
					mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 9999.0F);
					// Independent copies, so writing to deformPos or tmpPos leaves the rest pose
					// in origPos intact.
					origPos = mesh.vertices.Clone() as Vector3[];
					deformPos = mesh.vertices.Clone() as Vector3[];
					tmpPos = mesh.vertices.Clone() as Vector3[];
					origNormal = mesh.normals.Clone() as Vector3[];
					deformNormal = mesh.normals.Clone() as Vector3[];

					// Skinning moves to the CPU path in Deform. The bones are cached, the skinned
					// renderer is replaced by a plain MeshRenderer with the same materials, and
					// the transform is reset to the origin.
					SkinnedMeshRenderer smr = obj.GetComponent<SkinnedMeshRenderer>();
					if (smr != null) {
						bones = smr.bones;
						mulMatrix = new Matrix4x4[bones.Length];

						UnityEngine.Object.DestroyObject(smr);
						MeshRenderer mr = obj.AddComponent<MeshRenderer>();
						mr.name = obj.name;
						mr.materials = smr.materials;
						obj.transform.position = Vector3.zero;
						obj.transform.rotation = Quaternion.identity;
					}
				}
			} else {
				Debug.Log("FAILED ");
			}
		}

		/// <summary>
		/// Each "Shape" child becomes an IdxShapeData. Its parameter is registered at 0 if it is
		/// absent, and a parameter that already exists under the same key is reused. For example,
		/// origMeshName "Body" and name "Smile" give the key "Shape-Body-Smile".
		/// </summary>
		public void ReadShapeList(XmlNode nodeList, Dictionary<string, FloatObj> dicShapeParam)
		{
			foreach (XmlNode node in nodeList.ChildNodes) {
				if (node.Name == "Shape") {
					string name = "Shape-" + origMeshName + "-" + node.Attributes["name"].Value;
					if (!dicShapeParam.ContainsKey(name)) {
						FloatObj param = new FloatObj(0.0F);
						param.Name = name;
						dicShapeParam.Add(name, param);
					}
					IdxShapeData data = new IdxShapeData(name);
					IndexType idxPos = IndexType.Vertex;
					IndexType idxNormal = IndexType.Vertex;

					foreach (XmlNode child in node.ChildNodes) {
						switch (child.Name) {
						case "Positions":
							data.Positions = XmlUtil.ReadVector3Array(child, out idxPos).ToArray();
							break;
						case "PositionIndices":
							data.PositionIndices = XmlUtil.ReadIntArray(child).ToArray();
							break;
						case "Normals":
							data.Normals = XmlUtil.ReadVector3Array(child, out idxNormal).ToArray();
							break;
						case "NormalIndices":
							data.NormalIndices = XmlUtil.ReadIntArray(child).ToArray();
							break;
						}
					}
					shapeList.Add(data);
				}
			}
		}
		/// <summary>
		/// Reads the same shape data from the binary tree, where the arrays come in ready-made. It
		/// also reads "Skins" entries, which bind vertex index and weight lists to a bone.
		/// </summary>
		public void ReadShapeList(XmlTreeBinary.Node nodeList, Dictionary<string, FloatObj> dicShapeParam)
		{
			foreach (XmlTreeBinary.Node node in nodeList.ChildNodes) {
				if (node.Name == "Shape") {
					string name = "Shape-" + origMeshName + "-" + node.Attributes["name"].Value;
					if (!dicShapeParam.ContainsKey(name)) {
						FloatObj param = new FloatObj(0.0F);
						param.Name = name;
						dicShapeParam.Add(name, param);
					}
					IdxShapeData data = new IdxShapeData(name);

					foreach (XmlTreeBinary.Node child in node.ChildNodes) {
						switch (child.Name) {
						case "Positions":
							data.Positions = Vector3Util.ConvertVector3(child.Value as Float3[]);
							break;
						case "PositionIndices":
							data.PositionIndices = child.Value as int[];
							break;
						case "Normals":
							data.Normals = Vector3Util.ConvertVector3(child.Value as Float3[]);
							break;
						case "NormalIndices":
							data.NormalIndices = child.Value as int[];
							break;
						}
					}
					shapeList.Add(data);
				} else if (node.Name == "Skins") {
					foreach (XmlTreeBinary.Node child in node.ChildNodes) {
						C3DNode c3dNode = null;
						string name = child.Attributes["name"].Value;
						// Matches the skin to a bone by name, and the last bone with that name
						// wins. Skins with no matching bone, or whose bone has no C3DNode, are
						// dropped.
						foreach (Transform tr in bones) {
							if (tr.name == name) {
								c3dNode = tr.GetComponent<C3DNode>();
							}
						}
						if (c3dNode != null) {
							SkinData data = new SkinData();
							data.node = c3dNode;

							foreach (XmlTreeBinary.Node gchild in child.ChildNodes) {
								switch (gchild.Name) {
								// Splits the inverted matrix into scale (the lengths of its axes)
								// and rotation, then mirrors the z axis. Negating the quaternion's
								// z and w equals negating x and y. The position's z is also
								// negated. The result is rebuilt with TRS and inverted back.
								case "bindmatrix":
									Matrix4x4 bm = ((Matrix44)gchild.Value).matrix;
									bm = bm.inverse;
									Vector3 bmScale = Vector3.one;
									Matrix44 bm44 = (Matrix44)bm;
									bmScale.x = bm44.Right.Length();
									bmScale.y = bm44.Up.Length();
									bmScale.z = bm44.Backward.Length();
									bm44.Right /= bmScale.x;
									bm44.Up /= bmScale.y;
									bm44.Backward /= bmScale.z;
									bm = bm44.matrix;
									Quaternion bmQ = Quat.CreateFromRotationMatrix((Matrix44)bm).quaternion;
									bmQ.z = -bmQ.z;
									bmQ.w = -bmQ.w;
									Vector4 bmPos = bm.GetColumn(3);
									bm = Matrix4x4.TRS(new Vector3(bmPos.x, bmPos.y, -bmPos.z), bmQ, bmScale);
									bm = bm.inverse;
									data.bindmatrix = bm;
									break;
								case "offsetmatrix":
									// Gets the same z-mirroring as the bind matrix, but is rebuilt
									// with unit scale.
									Matrix4x4 om = ((Matrix44)gchild.Value).matrix;
									Quaternion omQ = Quat.CreateFromRotationMatrix((Matrix44)om).quaternion;
									omQ.z = -omQ.z;
									omQ.w = -omQ.w;
									Vector4 omPos = om.GetColumn(3);
									om = Matrix4x4.TRS(new Vector3(omPos.x, omPos.y, -omPos.z), omQ, Vector3.one);
									data.offsetmatrix = om;
									break;
								case "Index":
									data.index = gchild.Value as int[];
									break;
								case "Weight":
									data.weight = gchild.Value as float[];
									break;
								}
							}
							skinList.Add(data);
						}
					}
				}
			}
		}

		/// <summary>
		/// Computes each LaVertex frame on the patch in its current state and stores the inverse.
		/// Later, frame × inverse gives the change since this moment, so call this while the patch
		/// is in its rest state and before Deform.
		/// </summary>
		public void InitLaVertices(Patch patch)
		{
			if (laVertices == null)
				return;

			int vC = laVertices.Length;
			Matrix44 initVM = Matrix44.Identity;
			for (int i = 0; i < vC; ++i) {
				laVertices[i].CalcMatrix(ref initVM, patch.Positions, patch.Normals, patch.Tangents);
				laVertices[i].InitInvertMatrix = Matrix44.Invert(initVM);
			}
			foreach (IdxShapeData ism in shapeList) {
				if (ism.LaVertices != null) {
					vC = ism.LaVertices.Length;
					for (int i = 0; i < vC; ++i) {
						ism.LaVertices[i].CalcMatrix(ref initVM, patch.Positions, patch.Normals, patch.Tangents);
						ism.LaVertices[i].InitInvertMatrix = Matrix44.Invert(initVM);
					}
				}
			}

			obj.transform.position = Vector3.zero;
			obj.transform.rotation = Quaternion.identity;
		}
		#endregion
		#region PropertyAccess
		#endregion

		#region Deform

		/// <summary>
		/// Linear blend of four bone transforms, with each result scaled by its weight and summed.
		/// </summary>
		Vector3 CalcSkin(ref Vector3 p, ref BoneWeight bw, Matrix4x4[] mulMatrix)
		{
			int i0 = bw.boneIndex0;
			int i1 = bw.boneIndex1;
			int i2 = bw.boneIndex2;
			int i3 = bw.boneIndex3;

			return mulMatrix[i0].MultiplyPoint3x4(p) * bw.weight0 +
				 mulMatrix[i1].MultiplyPoint3x4(p) * bw.weight1 +
				 mulMatrix[i2].MultiplyPoint3x4(p) * bw.weight2 +
				 mulMatrix[i3].MultiplyPoint3x4(p) * bw.weight3;
		}

		/// <summary>
		/// Uses only the first two influences of the BoneWeight.
		/// </summary>
		void CalcSkinNormal2(ref Vector3 p, ref Vector3 n, ref BoneWeight bw, Matrix4x4[] mulMatrix)
		{
			int i0 = bw.boneIndex0;
			int i1 = bw.boneIndex1;

			p = mulMatrix[i0].MultiplyPoint3x4(p) * bw.weight0 +
				 mulMatrix[i1].MultiplyPoint3x4(p) * bw.weight1;
			n = mulMatrix[i0].MultiplyVector(n) * bw.weight0 +
				 mulMatrix[i1].MultiplyVector(n) * bw.weight1;
		}
		void CalcSkinNormal4(ref Vector3 p, ref Vector3 n, ref BoneWeight bw, Matrix4x4[] mulMatrix)
		{
			int i0 = bw.boneIndex0;
			int i1 = bw.boneIndex1;
			int i2 = bw.boneIndex2;
			int i3 = bw.boneIndex3;

			p = mulMatrix[i0].MultiplyPoint3x4(p) * bw.weight0 +
				 mulMatrix[i1].MultiplyPoint3x4(p) * bw.weight1 +
				 mulMatrix[i2].MultiplyPoint3x4(p) * bw.weight2 +
				 mulMatrix[i3].MultiplyPoint3x4(p) * bw.weight3;
			n = mulMatrix[i0].MultiplyVector(n) * bw.weight0 +
				 mulMatrix[i1].MultiplyVector(n) * bw.weight1 +
				 mulMatrix[i2].MultiplyVector(n) * bw.weight2 +
				 mulMatrix[i3].MultiplyVector(n) * bw.weight3;
		}


		/// <summary>
		/// Adds Positions[i] × value to the vertex at PositionIndices[i]. For example, value 0.5
		/// with an offset of (0,2,0) adds (0,1,0). Shapes without Positions and parameters with
		/// |value| ≤ 0.00001 are skipped, and normals are left unchanged.
		/// </summary>
		void ShapeDeform(Dictionary<string, FloatObj> dicShapeParam)
		{
			foreach (IdxShapeData ism in shapeList) {
				if (ism.Positions == null) {
					continue;
				}
				FloatObj param;
				bool isExist = dicShapeParam.TryGetValue(ism.Name, out param);
				if (isExist) {
					float value = param.Value;
					if (Mathf.Abs(value) > 0.00001F) {
						int c = ism.Positions.Length;
						for (int i = 0; i < c; ++i) {
							int idx = ism.PositionIndices[i];
							deformPos[idx] += ism.Positions[i] * value;
						}
					}
				}
			}
		}

		public void Deform(Patch patch, Matrix44 matChar, Dictionary<string, FloatObj> dicShapeParam,
			float baseScale, float unitScale)
		{
			if (!needDeform) {
				return;
			}
			// Combined scale. For example, baseScale 2 with unitScale 0.5 gives 1, so no scaling
			// is applied.
			float spu = baseScale * unitScale;

			int vC = origPos.Length;
			Array.Copy(origPos, deformPos, origPos.Length);

			if (shapeList.Count > 0) {
				ShapeDeform(dicShapeParam);
			}

			if (bones != null) {
				if (m_bindPoses == null)
					m_bindPoses = mesh.bindposes;
				if (m_bw == null)
					m_bw = mesh.boneWeights;

				Matrix4x4 winv = obj.transform.localToWorldMatrix.inverse;

				Matrix4x4[] bindPoses = m_bindPoses;
				BoneWeight[] bw = m_bw;
				for (int i = 0; i < mulMatrix.Length; ++i) {
					// Undoes the bind pose, applies the bone's current world transform, then
					// returns to this object's local space.
					mulMatrix[i] = winv * (bones[i].localToWorldMatrix * bindPoses[i]);
				}

				if (skinList.Count > 0) {
					mesh.boneWeights = null;

					int c = skinList.Count;
					for (int i = 0; i < c; ++i) {
						SkinData skin = skinList[i];
						int n = skin.index.Length;
						// Each skin uses the bone matrix of its own node, since skins with no
						// matching bone are not in skinList.
						Matrix4x4 mat = mulMatrix[Array.IndexOf(bones, skin.node.transform)];
						int[] index = skin.index;
						float[] weight = skin.weight;
						// Additive: each skin adds its weighted displacement. For example, w 0.25
						// with a bone moving the vertex by (4,0,0) adds (1,0,0). For vertices
						// shared by skins, the last skin's normal lerp wins.
						for (int j = 0; j < n; ++j) {
							int ind = index[j];
							float w = weight[j];
							Vector3 org = origPos[ind];
							deformPos[ind] += (mat.MultiplyPoint3x4(org) - org) * w;
							Vector3 norm = mat.MultiplyVector(origNormal[ind]);
							deformNormal[ind] = Vector3.Lerp(origNormal[ind], norm, w);
						}
					}
				} else {
					// Skins deformPos, which already holds the shape offsets, but starts from the
					// rest normals.
					for (int i = 0; i < vC; ++i) {
						Vector3 p = deformPos[i];
						Vector3 n = origNormal[i];
						CalcSkinNormal4(ref p, ref n, ref bw[i], mulMatrix);
						deformPos[i] = p;
						deformNormal[i] = n;
					}
				}
			}

			if (vertexWeights != null) {
				Float3[] posArray = patch.Positions;
				Float3[] normalArray = patch.Normals;
				Float3[] tangentArray = patch.Tangents;
				Matrix44 locMat = Matrix44.Identity;
				int c = vertexWeights.Length;
				bool isScale = (Mathf.Abs(1.0F - spu) > 0.0001F);
				Vector3 posChar = matChar.Translation.vector3;
				// Replaces the vertex with the frame's origin moved by matChar, with z mirrored.
				// The normal is rotated by the change since InitLaVertices, then by matChar, and x
				// and z are negated.
				for (int i = 0; i < c; ++i) {
					float wei = vertexWeights[i];
					if (wei > 0.0F) {
						laVertices[i].CalcMatrix(ref locMat, posArray, normalArray, tangentArray);
						Vector3 pos = Float3.Transform(locMat.Translation, matChar).vector3;
						pos.z = -pos.z;
						deformPos[i] = pos;
						locMat = laVertices[i].InitInvertMatrix * locMat;
						Vector3 normal = Float3.TransformNormal(Float3.TransformNormal((Float3)origNormal[i], locMat), matChar).vector3;
						normal.x = -normal.x;
						normal.z = -normal.z;
						deformNormal[i] = normal.normalized;

						if (isScale && AlwaysScalable) {
							// Scales about the character position. For example, centre (0,1,0),
							// point (0,2,0), baseScale 2 and unitScale 0.5 give (0,3,0) × 0.5 =
							// (0,1.5,0).
							deformPos[i] = (deformPos[i] - posChar) * baseScale + posChar;
							deformPos[i] *= unitScale;
						}
					}
				}

				// Each shape's delta is taken against this same snapshot, so the order of shapes
				// does not change their individual contributions.
				deformPos.CopyTo(tmpPos, 0);
				foreach (IdxShapeData ism in shapeList) {
					if (ism.LaVertices == null) {
						continue;
					}
					FloatObj param;
					bool isExist = dicShapeParam.TryGetValue(ism.Name, out param);
					if (isExist) {
						float value = param.Value;
						if (Mathf.Abs(value) > 0.00001F) {
							int c2 = ism.PositionIndices.Length;
							for (int i = 0; i < c2; ++i) {
								int idx = ism.PositionIndices[i];
								ism.LaVertices[i].CalcMatrix(ref locMat, posArray, normalArray, tangentArray);
								Vector3 pos = Float3.Transform(locMat.Translation, matChar).vector3;
								pos.z = -pos.z;
								// Moves the vertex toward the shape's patch-driven target by the
								// fraction value, and the normal is blended by the same fraction.
								deformPos[idx] += (pos - tmpPos[idx]) * value;
								locMat = ism.LaVertices[i].InitInvertMatrix * locMat;
								Vector3 normal = Float3.TransformNormal(Float3.TransformNormal((Float3)origNormal[idx], locMat), matChar).vector3;
								normal.z = -normal.z;
								deformNormal[idx] = Vector3.Lerp(deformNormal[idx], normal.normalized, value);
							}
						}
					}
				}
			}

			// Here the scaling covers every vertex, not only patch-placed ones.
			if (!AlwaysScalable && Mathf.Abs(1.0F - spu) > 0.0001F) {
				Vector3 posChar = matChar.Translation.vector3;
				for (int i = 0; i < vC; ++i) {
					deformPos[i] = (deformPos[i] - posChar) * baseScale + posChar;
					deformPos[i] *= unitScale;
				}
			}

			// Writes the buffers back to the mesh, and MarkDynamic hints that they change
			// frequently.
			mesh.vertices = deformPos;
			mesh.normals = deformNormal;
			mesh.MarkDynamic();
		}
		#endregion
	}
}
