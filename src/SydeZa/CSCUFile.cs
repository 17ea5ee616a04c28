/*
 * Builds Unity scene objects from an XML scene document. Load(string) parses the text and hands
 * the XmlDocument to Load(XmlDocument), which builds the time keeper, decodes embedded textures
 * into a name-keyed table, and then turns each character, background or small-object element into
 * a GameObject tree of bone transforms and rendered meshes; a camera element configures the main
 * camera instead. ReadCharacter reads face texture maps first, then bones, then meshes, because
 * mesh reading finds bones by name under the new root. While the static flag is set, each reader
 * mirrors data across the XY plane: it negates the Z of positions and the z and w of quaternions.
 * setShader, textureList, dicMaterial and prevMeshTriangle are shared instance state, and
 * setShader must be assigned before materials are created.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System;
using System.Globalization;

namespace SydeZa
{
	public class CSCUFile
	{
        public const int MAX_TEXTURE_SIZE = 256;	//modelサイズが大きいとframeレートが低下する

		/// <summary>
		/// Prefix for motion lookups in Load, which appends "_", the element's alias and ".cmt" or
		/// ".cmtc"; for example "scene" and alias "A" give the key "scene_A.cmt".
		/// </summary>
		public string fileNoExt;
		/// <summary>
		/// ReadMaterial builds every new Material with this shader, so Load assigns it per element
		/// kind before calling ReadCharacter.
		/// </summary>
		public Shader setShader;

		/// <summary>
		/// Keyed by material name; a later material with the same name replaces the earlier entry,
		/// which also happens when ReadMesh reads the same Materials element again for each
		/// sub-mesh.
		/// </summary>
		public Dictionary<string,Material> dicMaterial = new Dictionary<string, Material>();
		/// <summary>
		/// Filled by LoadTextureListXML, keyed by the TextureData name attribute; ReadMaterial and
		/// ReadFaceTexMap look names up here and skip any that are absent.
		/// </summary>
		public Dictionary<string,Texture2D> textureList = new Dictionary<string, Texture2D>();
        public static string resourcesFolderName = "Resources";
        /// <summary>
        /// Set by ReadTimeKeeper to the newly created GameObject that hosts the TimeKeeper
        /// component.
        /// </summary>
        public GameObject timeKeeperObj = null;
        /// <summary>
        /// Replaced with an empty dictionary at the start of each ReadCharacter; ReadMesh adds one
        /// entry for every mesh GameObject it produces through the converter path.
        /// </summary>
        public Dictionary<GameObject, MeshTri> prevMeshTriangle = new Dictionary<GameObject, MeshTri>();

        /// <summary>
        /// Per-mesh record of the vertex count of the source position list and the converter's
        /// position map; the type field is always left at IndexType.Vertex by ReadMesh.
        /// </summary>
        public class MeshTri {
            public IndexType type;
            public int numVertex;
            public int[] triangle;
        }

        /// <summary>
        /// When true, translations get their Z negated and quaternions (x,y,z,w) become
        /// (x,y,-z,-w), which is the negation of (-x,-y,z,w) and so is the same rotation mirrored
        /// across the XY plane, consistent with the position flip.
        /// </summary>
        private static bool isConvertHand = true;

        /// <summary>
        /// Copies x and y of each vector in order and drops z; the result has the same count as the
        /// input.
        /// </summary>
        public static List<Vector2> ConvertVector3toVector2( List<Vector3> v3 ) {
            List<Vector2> r = new List<Vector2>( v3.Count );
            for ( int i = 0; i < v3.Count; i++ ) {
                r.Add( new Vector2( v3[i].x, v3[i].y ) );
            }
            return r;
        }

		/// <summary>
		/// Matrix4x4's single-int indexer is column-major (index = row + 4 * column), so tokens 0-3
		/// fill column 0 and tokens 12-15 fill column 3, which is why callers read translation with
		/// GetColumn(3). Tokens beyond the sixteenth are ignored; fewer than sixteen throw
		/// IndexOutOfRangeException.
		/// </summary>
		public static Matrix4x4 ConvertToMatrix( string s )
		{
			Matrix4x4 ret = Matrix4x4.identity;
			// This needs at least 16 tokens separated by single spaces. A doubled space yields an
			// empty token, and float.Parse throws on it.
			string[] list = s.Split(new char[]{' '});
			for (int i=0;i<16;++i) {
				ret[i] = float.Parse(list[i], CultureInfo.InvariantCulture);
			}

			return ret;
		}
		
		/// <summary>
		/// Needs X, Y and Z attributes; a missing one makes the Attributes lookup return null and
		/// the Value access throw.
		/// </summary>
		private static Vector3 ReadScaling(XmlNode c)
		{
			Vector3 v;
			v = Vector3.one;
			v.x = float.Parse ( c.Attributes["X"].Value , CultureInfo.InvariantCulture);
			v.y = float.Parse ( c.Attributes["Y"].Value , CultureInfo.InvariantCulture);
			v.z = float.Parse ( c.Attributes["Z"].Value , CultureInfo.InvariantCulture);
			return v;
		}
		
		/// <summary>
		/// Angles are in degrees because AngleAxis takes degrees. The product Z * Y * X applies the
		/// X rotation to a vector first, then Y, then Z, before the handedness mirror.
		/// </summary>
		private static Quaternion ReadRotation(XmlNode c)
		{
			Vector3 v;
			v = Vector3.one;
			v.x = float.Parse ( c.Attributes["X"].Value , CultureInfo.InvariantCulture);
			v.y = float.Parse ( c.Attributes["Y"].Value , CultureInfo.InvariantCulture);
			v.z = float.Parse ( c.Attributes["Z"].Value , CultureInfo.InvariantCulture);
			Quaternion q =
				Quaternion.AngleAxis( v.z, Vector3.forward ) *
					Quaternion.AngleAxis( v.y, Vector3.up ) *
						Quaternion.AngleAxis( v.x, Vector3.right );
            if ( isConvertHand ) {
                q.z = -q.z;
                q.w = -q.w;
            }
            return q;
		}
		
		/// <summary>
		/// Only Z changes with handedness; X and Y are parsed as written.
		/// </summary>
		public static Vector3 ReadTranslation(XmlNode c)
		{
			Vector3 v;
			v = Vector3.one;
			v.x = float.Parse ( c.Attributes["X"].Value , CultureInfo.InvariantCulture);
			v.y = float.Parse ( c.Attributes["Y"].Value , CultureInfo.InvariantCulture);
            if ( isConvertHand ) {
			    v.z = -float.Parse ( c.Attributes["Z"].Value , CultureInfo.InvariantCulture);
            } else {
                v.z = float.Parse ( c.Attributes["Z"].Value , CultureInfo.InvariantCulture);
            }
			return v;
		}
		
        /// <summary>
        /// One GameObject per Bone element, named by its name attribute and parented under the
        /// given object, so nested Bone elements reproduce the XML hierarchy through recursion.
        /// Scaling, rotation and translation are local values, so their order among the children
        /// does not matter; unknown child elements are ignored.
        /// </summary>
        public static void ReadBone(XmlNode node, GameObject parent)
		{
			GameObject obj = new GameObject(node.Attributes["name"].Value);
			obj.transform.parent = parent.transform;
			
			foreach( XmlNode c in node.ChildNodes )
			{
				switch( c.Name )
				{
				case "Scaling":
					obj.transform.localScale = ReadScaling( c );
					break;
					
				case "Rotation":
					obj.transform.localRotation = ReadRotation( c );
					break;
					
				case "Translation":
					obj.transform.localPosition = ReadTranslation( c );
					break;
					
				case "IsAngleLimitFixedXYZ":
					break;
					
				case "Bone":
					ReadBone(c, obj);
					break;
				}
			}
		}




		/// <summary>
		/// Scans backwards and overwrites dot at every '.', so when the last separator is reached,
		/// dot holds the first dot after it. For example "dir\face.01.tga" becomes "face.png". A
		/// string with no separator is returned as is, so "face.tga" stays "face.tga" with no
		/// ".png" swap.
		/// </summary>
		public static string GetFileNameEtcOS( string s )
		{
			int dot = -1;
			for ( int i = s.Length - 1; i >= 0; --i )
			{
				if ( s[i] == '.' )
				{
					dot = i;
				}

				bool isSlash = false;
				if ( s[i] == '/' )
					isSlash = true;
				if ( s[i] == '\\' )
					isSlash = true;
				if ( isSlash )
				{
					if ( dot >= 0 )
					{
						s = s.Substring( i + 1, dot - ( i + 1 ) );
					} else
					{
						s = s.Substring( i + 1 );
					}
					return s + ".png";
				}
			}
			return s;
		}

		/// <summary>
		/// Gathers the diffuse colour, texture references and the face list, and then writes one
		/// submesh. Each face number f selects triangles[3f], [3f+1] and [3f+2]; for example face
		/// list [2] copies triangle indices 6, 7 and 8. Callers pass subMesh as 0, 1, 2 and so on
		/// in reading order, matching the subMeshCount increment.
		/// </summary>
		public void ReadMaterial(XmlNode node, List<Material> mtlList, Mesh mesh, List<int> triangles, int subMesh)
		{
			string matName = node.Attributes["name"].Value;
			Color col = Color.white;
			List<int> faceList = null;
			List<TextureInfo> textures = new List<TextureInfo> ();
		
			foreach( XmlNode c in node.ChildNodes )
			{
				switch( c.Name )
				{
				case "Diffuse":
					{
						// Colour channels come from the vector's x, y and z; alpha stays at
						// Color.white's 1 because the Alpha element is ignored.
						Vector3 v = XmlUtil.ReadVector3 ( c );
						col.r = v.x;
						col.g = v.y;
						col.b = v.z;
					}
					break;
	
				case "Alpha":
					break;
	
				case "Texture":
					{
						TextureInfo info = new TextureInfo ( );
						// Stored under the stripped ".png" name so it matches the keys in
						// textureList.
						info.filename = GetFileNameEtcOS ( c.Attributes["name"].Value );
						info.type = c.Attributes["type"].Value;
						textures.Add ( info );
					}
					break;
	
				case "PolygonIndex":
					faceList = XmlUtil.ReadIntArray ( c );
					break;
				}
			}

			if ( faceList != null )
			{
				int[] mtlTriangle = new int[faceList.Count * 3];
				for ( int i = 0; i < faceList.Count; i++ )
				{
					int f = faceList[i];
					mtlTriangle[i * 3] = triangles[f * 3];
					mtlTriangle[i * 3 + 1] = triangles[f * 3 + 1];
					mtlTriangle[i * 3 + 2] = triangles[f * 3 + 2];
				}
				mesh.subMeshCount++;
				mesh.SetTriangles( mtlTriangle, subMesh );
			} else
			{
				// Without a PolygonIndex the whole triangle list is written to submesh 0,
				// regardless of the subMesh argument.
				mesh.subMeshCount++;
				mesh.SetTriangles( triangles.ToArray ( ), 0 );
			}

			Material mtl = new Material(setShader);
			mtl.name = matName;
			mtl.color = col;
			// Only Diffuse-typed textures found in textureList are applied, and when several
			// match, the last one wins.
			foreach( TextureInfo info in textures )
			{
				if ( info.type == "Diffuse" )
				{
					if ( textureList.ContainsKey ( info.filename ) )
					{
						Texture2D texObj = textureList[info.filename];
						mtl.mainTexture = texObj;
					}
				}
			}
			dicMaterial[matName] = mtl;
		
	
			mtlList.Add(mtl);
		}

		
		/// <summary>
		/// Makes two passes over the children. The first pass finds an optional RigidNode bone and
		/// the DrawMatrix transform; the second builds one GameObject per TriangleMesh with vertex
		/// data, material submeshes, and either skinning or a plain renderer.
		/// </summary>
		public void ReadTriMesh(XmlNode node, GameObject parent)
        {
			Vector3 pos = Vector3.zero;
			Quaternion rot = Quaternion.identity;
			
            GameObject obj = null;
            Quaternion boneRot = Quaternion.identity;
            Vector3 bonePos = Vector3.zero;
            

			foreach( XmlNode c in node.ChildNodes )
			{
				switch( c.Name )
				{
				case "RigidNode":
					{
                        // Searches the whole hierarchy under parent by name; if nothing is found,
                        // obj stays null and the DrawMatrix transform is used instead.
                        Transform bone = UnityUtil.FindChildRecur(parent.transform, c.Attributes["name"].Value);
                        if (bone != null) {
                            obj = bone.gameObject;
                        }                        
					}
					break;
						
				case "DrawMatrix":
					{
                        if ( isConvertHand ) {
                            // Rotation is extracted from the matrix and mirrored, and translation
                            // comes from column 3 with Z negated; scale in the matrix is not
                            // carried over.
                            Matrix4x4 mat = ConvertToMatrix(c.InnerText);
                            Quat quat = Quat.CreateFromRotationMatrix(mat);
                            Quaternion q = quat.quaternion;
                            q.z = -q.z;
                            q.w = -q.w;
                            Vector4 tran = mat.GetColumn(3);
                            rot = q;
                            pos = new Vector3(tran.x, tran.y, -tran.z);
                        } else {
                            
                        }
					}
					break;
				
				case "InitialMatrix":
					break;
				}
			}
	
			int subNum = 0;
			foreach( XmlNode c in node.ChildNodes )
			{
				switch( c.Name )
				{
				case "TriangleMesh":
					{
						GameObject meshObj = new GameObject (c.Attributes["name"].Value);
                        // When attached to a bone, the mesh takes identity local rotation and zero
                        // position relative to it, because boneRot and bonePos are never changed
                        // from their initial values.
                        if ( obj != null )
                        {
						    meshObj.transform.parent = obj.transform;
                            meshObj.transform.localRotation = boneRot;
                            meshObj.transform.localPosition = bonePos;                            
                        }
                        else
                        {
						    meshObj.transform.parent = parent.transform;
                            meshObj.transform.localRotation = rot;
                            meshObj.transform.localPosition = pos;
                        }
						
						MeshFilter filter = meshObj.AddComponent<MeshFilter>();
						List<SkinData> skinList = new List<SkinData>();
						// The MeshFilter was just added to a new object, so a new Mesh is created
						// and assigned here.
						Mesh mesh = filter.sharedMesh;
						if (mesh == null)
						{
							filter.sharedMesh = new Mesh();
							mesh = filter.sharedMesh;
						}
						mesh.name = meshObj.name;
						mesh.Clear();
	
						// Stays null unless a TriangleIndex element is present, and ReadMaterial
						// indexes into it by face number.
						List<int> triangles = null;
						IndexType indexType;
	
						foreach( XmlNode m in c.ChildNodes )
						{
							switch( m.Name )
							{
							case "Positions":
								mesh.vertices = XmlUtil.ReadVector3Array( m, out indexType ).ToArray();
								break;
								
							case "Normals":
								mesh.normals = XmlUtil.ReadVector3Array( m, out indexType ).ToArray();
								break;
							
							case "UV":
								mesh.uv = XmlUtil.ReadVector2Array( m, out indexType ).ToArray();
								break;
								
							case "TriangleIndex":
								triangles = XmlUtil.ReadIntArray( m );
								break;
								
							case "ShapeList":
								break;
							
							case "Skins":
								foreach( XmlNode n in m.ChildNodes )
								{
									SkinData skin = new SkinData( );
									skin.nodeName = n.Attributes["name"].Value;
									foreach( XmlNode x in n.ChildNodes )
									{
										switch( x.Name )
										{
										// The matrix is inverted to get the bone pose, mirrored
										// and rebuilt as a unit-scale TRS, then inverted back, so
										// the stored bind matrix is again an inverse pose in the
										// mirrored frame.
										case "bindmatrix":
                                            if ( isConvertHand ) {
                                                Matrix4x4 mat = ConvertToMatrix(x.InnerText);
                                                mat = mat.inverse;
                                                Quat quat = Quat.CreateFromRotationMatrix(mat);
                                                Quaternion q = quat.quaternion;
                                                q.z = -q.z;
                                                q.w = -q.w;
                                                Vector4 tran = mat.GetColumn(3);
                                                mat = Matrix4x4.TRS( new Vector3(tran.x, tran.y, -tran.z), q, Vector3.one);
                                                mat = mat.inverse;
                                                skin.bindmatrix = mat;
                                            } else {
											    skin.bindmatrix = ConvertToMatrix(x.InnerText);
                                            }
											break;
											
										// Mirrored directly without inversion, and scale is
										// dropped by the unit-scale TRS.
										case "offsetmatrix":
                                            if ( isConvertHand ) {
                                                Matrix4x4 mat = ConvertToMatrix(x.InnerText);
                                                Quat quat = Quat.CreateFromRotationMatrix(mat);
                                                Quaternion q = quat.quaternion;
                                                q.z = -q.z;
                                                q.w = -q.w;
                                                Vector4 tran = mat.GetColumn(3);
                                                skin.offsetmatrix = Matrix4x4.TRS( new Vector3(tran.x, tran.y, -tran.z), q, Vector3.one);
                                            } else {
											    skin.offsetmatrix = ConvertToMatrix(x.InnerText);
                                            }
											break;
											
										case "Index":
											skin.index = XmlUtil.ReadIntArray ( x );
											break;
											
										case "Weight":
											skin.weight = XmlUtil.ReadSingleArray ( x );
											break;
										}
									}
									skinList.Add ( skin );
								}
								break;
									
							case "LaVertices":
								break;
							}
						}



						// Submesh numbering restarts for each TriangleMesh because each one has
						// its own Mesh.
						subNum = 0;
						List<Material> mtlList = new List<Material>();
						foreach( XmlNode m in c.ChildNodes )
						{
							switch( m.Name )
							{
							case "Materials":
								foreach( XmlNode n in m.ChildNodes )
								{
									switch( n.Name )
									{
									case "Material":
										ReadMaterial(n, mtlList, mesh, triangles, subNum);
										subNum++;
										break;
									}
								}
								break;

							}
						}

						if (skinList.Count > 0)
						{
							// Bone slot j corresponds to skinList[j] in the bind poses, the
							// weights and the bones array built below, so all three must keep the
							// same order.
							Matrix4x4[] bindPoses = new Matrix4x4[skinList.Count];
							BoneWeight[] boneWeights = new BoneWeight[mesh.vertices.Length];
						
							for (int j=0;j<skinList.Count;++j) {
								SkinData skin = skinList[j];
								// Each bind pose is the skin's bind matrix multiplied by its
								// offset matrix.
								bindPoses[j] = skin.bindmatrix * skin.offsetmatrix;
								// skin.index and skin.weight are parallel lists, so the k-th
								// weight applies to the k-th vertex index.
								for (int k=0;k<skin.index.Count;++k) {
									int index = skin.index[k];
									float weight = skin.weight[k];
									UnityUtil.SetBoneWeight(boneWeights, index, j, weight);
								}
							}
							
							// Normalize bone weights.
							for (int j=0;j<boneWeights.Length;++j) {
								BoneWeight weight = boneWeights[j];
								float sum = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
								// Rescales the four weights to sum to 1; for example 0.6 and 0.6
								// become 0.5 and 0.5. Vertices with no weights keep a sum of 0 and
								// are left untouched, which avoids dividing by zero.
								if (sum > 0.0f) {
									weight.weight0 /= sum;
									weight.weight1 /= sum;
									weight.weight2 /= sum;
									weight.weight3 /= sum;
								}
								boneWeights[j] = weight;
							}
							
							mesh.bindposes = bindPoses;
							mesh.boneWeights = boneWeights;
						}
						
						
						if (skinList.Count > 0)
						{
                            SkinnedMeshRenderer skinnedMeshRenderer = meshObj.AddComponent<SkinnedMeshRenderer>();
                            skinnedMeshRenderer.name = meshObj.name;
                            skinnedMeshRenderer.sharedMaterials = mtlList.ToArray();
                            
                            Transform[] bones = new Transform[skinList.Count];
                            for (int j = 0; j < skinList.Count; ++j) {
                                SkinData skin = skinList[j];
                                // Bones are resolved by name anywhere under the character root;
                                // the order follows skinList so each index matches its bind pose.
                                Transform bone = UnityUtil.FindChildRecur(parent.transform, skin.nodeName);
                                bones[j] = bone;
                            }
                            skinnedMeshRenderer.bones = bones;
                            skinnedMeshRenderer.rootBone = parent.transform;            
                            skinnedMeshRenderer.sharedMesh = mesh;
                            skinnedMeshRenderer.quality = SkinQuality.Bone4;
						}
                        else
                        {
                            MeshRenderer meshRend = meshObj.AddComponent<MeshRenderer>();
                            meshRend.name = meshObj.name;
                            meshRend.sharedMaterials = mtlList.ToArray();
						}
						
	
					}
					break;
				}
			}
		}



        /// <summary>
        /// When any TriangleMesh child exists, the node is optionally deep-copied into docOpt under
        /// its first child and handled by ReadTriMesh. Otherwise flat arrays are read and split by
        /// MeshConverter into one or more meshes: the first fills meshObj itself, and each further
        /// mesh gets a child named with "_sub" and its index.
        /// </summary>
        public void ReadMesh ( XmlNode node, XmlDocument docOpt, GameObject parent, bool pointCache )
        {
            bool isTriMesh = false;
            foreach ( XmlNode c in node.ChildNodes ) {
                switch ( c.Name ) {
                    case "TriangleMesh":
                        isTriMesh = true;
                        break;
                }
            }
            if ( isTriMesh ) {
                if ( docOpt != null ) {
				    XmlNode backupNode = docOpt.ImportNode(node, true);
					// ImportNode makes a copy owned by docOpt; docOpt must already have at least
					// one child node for ChildNodes[0] to exist.
					docOpt.ChildNodes[0].AppendChild(backupNode);
                }

                ReadTriMesh( node, parent );
                return;
            }

            List<SkinData> skinList = new List<SkinData>();
			
			GameObject meshObj = new GameObject(node.Attributes["name"].Value);
			meshObj.name = node.Attributes["name"].Value;
            // Falls back to "mesh" when the name attribute is empty.
            if ( string.IsNullOrEmpty ( meshObj.name ) ) {
                meshObj.name = "mesh";
            }
			meshObj.transform.parent = parent.transform;
			
			MeshFilter filter = meshObj.AddComponent<MeshFilter>();
			if (filter != null) {
				filter.name = meshObj.name;
                List<Vector3> vlist = null;
                List<Vector3> nlist = null;
                List<Vector2> uvlist = null;
                List<int> trilist = null;
                IndexType vtype = IndexType.Vertex, ntype = IndexType.Vertex, uvtype = IndexType.Vertex;
                List<MeshConverter.TriangleMesh> meshes = new List<MeshConverter.TriangleMesh>();
				foreach (XmlNode c in node.ChildNodes) {
					switch( c.Name ) {
						case "DrawMatrix":
							if ( isConvertHand ) {
								Matrix4x4 mat = ConvertToMatrix ( c.InnerText );
                                Quat quat = Quat.CreateFromRotationMatrix ( mat );
                                Quaternion q = quat.quaternion;
                                q.z = -q.z;
                                q.w = -q.w;
                                Vector4 tran = mat.GetColumn ( 3 );
                                meshObj.transform.localRotation = q;
                                meshObj.transform.localPosition = new Vector3 ( tran.x, tran.y, -tran.z );
                            } else {
                            }
                            break;
                        case "Positions":
                            vlist = XmlUtil.ReadVector3Array ( c, out vtype );
                            break;
                        case "Normals":
                            nlist = XmlUtil.ReadVector3Array ( c, out ntype);
                            break;
                        case "UV":
                            {
                                uvlist = ConvertVector3toVector2 ( XmlUtil.ReadVector3Array ( c, out uvtype ) );
                            }
                            break;
                        case "TriangleIndex":
                            trilist = XmlUtil.ReadIntArray ( c );
                            break;
                        case "Skins":
                            // With pointCache set, skins are skipped, so skinList stays empty and
                            // every sub-mesh gets a MeshRenderer.
                            if ( !pointCache ) {
                                foreach ( XmlNode n in c.ChildNodes ) {
                                    SkinData skin = new SkinData();
                                    skin.nodeName = n.Attributes["name"].Value;
                                    foreach ( XmlNode x in n.ChildNodes ) {
                                        switch ( x.Name ) {
                                            case "bindmatrix":
                                                // On this path the bind matrix is mirrored directly
                                                // and rebuilt as a unit-scale TRS, without the
                                                // inversion step used in ReadTriMesh.
                                                if ( isConvertHand ) {
                                                    Matrix4x4 mat = ConvertToMatrix ( x.InnerText );
                                                    Quat quat = Quat.CreateFromRotationMatrix ( mat );
                                                    Quaternion q = quat.quaternion;
                                                    q.z = -q.z;
                                                    q.w = -q.w;
                                                    Vector4 tran = mat.GetColumn ( 3 );
                                                    skin.bindmatrix = Matrix4x4.TRS ( new Vector3 ( tran.x, tran.y, -tran.z ), q, Vector3.one );
                                                } else {
                                                    skin.bindmatrix = ConvertToMatrix ( x.InnerText );
                                                }
                                                break;
                                            case "offsetmatrix":
                                                if ( isConvertHand ) {
                                                    Matrix4x4 mat = ConvertToMatrix ( x.InnerText );
                                                    Quat quat = Quat.CreateFromRotationMatrix ( mat );
                                                    Quaternion q = quat.quaternion;
                                                    q.z = -q.z;
                                                    q.w = -q.w;
                                                    Vector4 tran = mat.GetColumn ( 3 );
                                                    skin.offsetmatrix = Matrix4x4.TRS ( new Vector3 ( tran.x, tran.y, -tran.z ), q, Vector3.one );
                                                } else {
                                                    skin.offsetmatrix = ConvertToMatrix ( x.InnerText );
                                                }
                                                break;
                                            case "Index":
                                                skin.index = XmlUtil.ReadIntArray ( x );
                                                break;
                                            case "Weight":
                                                skin.weight = XmlUtil.ReadSingleArray ( x );
                                                break;
                                        }
                                    }
                                    skinList.Add ( skin );
                                }
                            }
                            break;
                    }
                }
                // The converter receives the handedness flag and returns the split meshes along
                // with the maps from original to new vertex indices.
                meshes = MeshConverter.Convert ( new MeshConverter.MeshData ( vlist, ntype, nlist, uvtype, uvlist, trilist ), isConvertHand );
                for ( int j = 0; j < meshes.Count; j++ ) {
                    MeshConverter.TriangleMesh tMesh = meshes[j];
                    GameObject subMeshObj = meshObj;
                    if ( j > 0 ) {
                        subMeshObj = new GameObject ( meshObj.name + "_sub" + j.ToString ( ) );
                        subMeshObj.transform.parent = meshObj.transform;
                        // Each extra sub-mesh gets its own MeshFilter, and filter is reassigned so
                        // the Mesh lookup below uses it.
                        filter = subMeshObj.AddComponent<MeshFilter> ( );
                    }
                    int[] positonMap = tMesh.positonMap;
                    IndexType faceType = IndexType.Vertex;
                    int origVertexNum = vlist.Count;
                    Mesh mesh = filter.sharedMesh;
                    if ( mesh == null ) {
                        filter.sharedMesh = new Mesh ( );
                        mesh = filter.sharedMesh;
                    }
                    mesh.name = subMeshObj.name;
                    mesh.Clear ( );
                    mesh.vertices = tMesh.pos;
                    mesh.uv = tMesh.uv;
                    mesh.normals = tMesh.normal;

                    // The shared triangle list is overwritten with this sub-mesh's triangles, so
                    // ReadMaterial below resolves face numbers against the converted indices and
                    // not the file's.
                    trilist.Clear ( );
                    trilist.AddRange ( tMesh.triangle );
                    if ( skinList.Count > 0 ) {
                        Matrix4x4[] bindPoses = new Matrix4x4[skinList.Count];
                        BoneWeight[] boneWeights = new BoneWeight[tMesh.pos.Length];
						
                        for ( int k = 0; k < skinList.Count; k++ ) {
                            SkinData skin = skinList[k];
                            bindPoses[k] = skin.bindmatrix * skin.offsetmatrix;
                            for ( int l = 0; l < skin.index.Count; l++ ) {
                                int origIdx = skin.index[l];
                                float weight = skin.weight[l];
                                // An original vertex can map to several new vertices, and each
                                // copy gets the same weight; for example, if vertex 5 became 5 and
                                // 40, both receive it. A null map means the vertex is absent from
                                // this sub-mesh.
                                int[] idxMap = tMesh.origIdxToNewIdx[origIdx];
                                if ( idxMap != null ) {
                                    for ( int m = 0; m < idxMap.Length; m++ ) {
                                        int newIdx = idxMap[m];
                                        UnityUtil.SetBoneWeight ( boneWeights, newIdx, k, weight );
                                    }
                                }
                            }
                        }
						
                        // Normalize bone weights.
                        for ( int k = 0; k < boneWeights.Length; k++ ) {
                            BoneWeight weight = boneWeights[k];
                            float sum = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
                            if ( sum > 0.0f ) {
                                weight.weight0 /= sum;
                                weight.weight1 /= sum;
                                weight.weight2 /= sum;
                                weight.weight3 /= sum;
                            }
                            boneWeights[k] = weight;
                        }
						
                        mesh.bindposes = bindPoses;
                        mesh.boneWeights = boneWeights;
                    }
                    int meshSubCnt = 0;
                    List<Material> mtlList = new List<Material> ( );
                    // Materials are read again for every sub-mesh, so each one gets its own
                    // Material instances and submesh layout.
                    foreach ( XmlNode c in node.ChildNodes ) {
                        switch ( c.Name ) {
                            case "Materials":
                                foreach ( XmlNode n in c.ChildNodes ) {
                                    switch ( n.Name ) {
                                        case "Material":
                                            ReadMaterial ( n, mtlList, mesh, trilist, meshSubCnt );
                                            meshSubCnt++;
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                    // Bounds are recomputed after vertices are set, so culling uses the converted
                    // positions.
                    mesh.RecalculateBounds ( );
				
                    if ( skinList.Count > 0 ) {
                        SkinnedMeshRenderer skinnedMeshRenderer = subMeshObj.AddComponent<SkinnedMeshRenderer> ( );
                        skinnedMeshRenderer.name = subMeshObj.name;
                        skinnedMeshRenderer.sharedMaterials = mtlList.ToArray ( );
					
                        Transform[] bones = new Transform[skinList.Count];
                        for ( int i = 0; i < skinList.Count; i++ ) {
                            SkinData skin = skinList[i];
                            Transform bone = UnityUtil.FindChildRecur ( parent.transform, skin.nodeName );
                            bones[i] = bone;
                        }
                        skinnedMeshRenderer.bones = bones;
                        // The character root serves as root bone, and the bones array follows
                        // skinList order to match bindPoses.
                        skinnedMeshRenderer.rootBone = parent.transform;            
                        skinnedMeshRenderer.sharedMesh = mesh;
                        skinnedMeshRenderer.quality = SkinQuality.Bone4;
                    } else {
                        MeshRenderer meshRend = subMeshObj.AddComponent<MeshRenderer> ( );
                        meshRend.name = subMeshObj.name;
                        meshRend.sharedMaterials = mtlList.ToArray ( );
                    }
				
                    MeshTri mt = new MeshTri();
                    mt.type = faceType;
                    mt.numVertex = origVertexNum;
                    mt.triangle = positonMap;
                    // Dictionary.Add throws on a duplicate key; each subMeshObj is a distinct new
                    // object here, and the dictionary was reset by ReadCharacter.
                    prevMeshTriangle.Add(subMeshObj, mt);
                }
            }
        }


		/// <summary>
		/// The key and value lists keep every KeyValue in document order, duplicates included,
		/// while the dictionary keeps only the last value per key. TextureList holds only the
		/// values found in textureList, in dictionary enumeration order, so its length can differ
		/// from FaceName and TextureName.
		/// </summary>
		public void ReadFaceTexMap(XmlNode node, GameObject parent)
		{
			String target = node.Attributes["target"].Value;
			Dictionary<string, string> dict = new Dictionary<string, string> ();
			List<string> key = new List<string> ();
			List<string> name = new List<string> ();

			foreach (XmlNode c in node.ChildNodes) {
				if (c.Name == "KeyValue") {
					dict [c.Attributes ["key"].Value] = c.Attributes ["value"].Value;
					key.Add (c.Attributes ["key"].Value);
					name.Add (c.Attributes ["value"].Value);
				}
			}

			List<Texture2D> list = new List<Texture2D> ();

			foreach (KeyValuePair<string, string> pair in dict) {
				if (textureList.ContainsKey (pair.Value)) {
					list.Add (textureList [pair.Value]);
				}
			}
			FaceTextureHolder fh = parent.AddComponent<FaceTextureHolder> ();
			fh.TextureList = list.ToArray ();
			fh.FaceName = key.ToArray ();
			fh.TextureName = name.ToArray ();
			fh.FaceTarget = target;
		}


		/// <summary>
		/// Creates a new TimeKeeper GameObject on every call. Frames are converted to seconds with
		/// the file's rate, which defaults to 60; for example, frames 0 to 300 at 30 fps give times
		/// 0 and 10. A frame rate of 0 produces infinity or NaN instead of throwing, because these
		/// are float divisions.
		/// </summary>
		public TimeKeeper ReadTimeKeeper(XmlDocument doc) {
			GameObject timeKeeperObj = new GameObject ("TimeKeeper");
			this.timeKeeperObj = timeKeeperObj;
			TimeKeeper tk = timeKeeperObj.AddComponent<TimeKeeper>();
			foreach (XmlNode c in doc.ChildNodes) {
				if (c.Name == "celsysdocument") {
					foreach (XmlNode d in c.ChildNodes) {
						switch (d.Name) {
						case "Scene":
							float startFrame = 0;
							float endFrame = 0;
							float framePerSecond = 60;
							foreach (XmlNode e in d.ChildNodes) {
								switch (e.Name) {
								case "StartFrame":
									startFrame = XmlUtil.ReadSingle(e);
									break;
								case "EndFrame":
									endFrame = XmlUtil.ReadSingle(e);
									break;
								case "FrameRate":
									framePerSecond = XmlUtil.ReadSingle(e);
									break;
								}

							}
							tk.StartTime = startFrame / framePerSecond;
							tk.EndTime = endFrame / framePerSecond;
							tk.FrameRate = framePerSecond;
							break;
						}

					}

				}
			}
			return tk;
		}

        /// <summary>
        /// Three separate passes enforce the order face maps, bones, meshes, whatever the element
        /// order in the file, so bone lookups in mesh reading succeed. The root is named from the
        /// alias attribute.
        /// </summary>
        public GameObject ReadCharacter ( XmlNode node ) {
            prevMeshTriangle = new Dictionary<GameObject, MeshTri> ( );
            GameObject meshParent = new GameObject ( node.Attributes["alias"].Value );
            foreach ( XmlNode c in node.ChildNodes ) {
                switch ( c.Name ) {
                case "FaceTexMap":
                    ReadFaceTexMap(c, meshParent);
                    break;
                }

            }
            foreach ( XmlNode c in node.ChildNodes ) {
                switch ( c.Name ) {
                    case "Bone":
                        ReadBone ( c, meshParent );
                        break;
                }
            }

            foreach ( XmlNode c in node.ChildNodes ) {
                switch ( c.Name ) {
                    case "Mesh":
                        ReadMesh ( c, null,  meshParent, false );
                        break;
                }
            }

            return meshParent;
        }

        private void LoadTextureListXML ( XmlDocument doc ) {
            foreach ( XmlNode c in doc.ChildNodes ) {
                if ( c.Name == "celsysdocument" ) {
                    foreach ( XmlNode d in c.ChildNodes ) {
                        switch ( d.Name ) {
                            case "TextureList":
                                foreach ( XmlNode e in d.ChildNodes ) {
                                    // Each TextureData holds base64 image bytes; the optional
                                    // encrypt attribute is compared against the exact text "true".
                                    if ( e.Name == "TextureData" ) {	// BUVA出力ではここが含まれない
                                        bool isEncrypt = false;
                                        foreach ( XmlAttribute attr in e.Attributes ) {
                                            switch ( attr.Name ) {
                                                case "encrypt":
                                                    isEncrypt = ( attr.Value == "true" );
                                                    break;
                                            }
                                        }
                                        byte[] imgBytes = Convert.FromBase64String( e.InnerText );
                                        if ( isEncrypt ) {
                                            // Decrypt is called on the decoded array, and its
                                            // result is not assigned, so it must transform the
                                            // bytes in place.
                                            XmlUtil.Decrypt( imgBytes );
                                        }
                                        string name = e.Attributes["name"].Value;
                                        Texture2D texObj = new Texture2D(1, 1);
                                        texObj.name = name;
                                        
                                        // Images that fail to load are not stored, so later
                                        // lookups by that name find nothing and skip the texture.
                                        if(texObj.LoadImage(imgBytes)){
                                            // A texture wider or taller than the limit is rescaled
                                            // to a requested 256 by 256, so non-square images can
                                            // change aspect; for example, 512 by 128 exceeds the
                                            // limit on width alone.
                                            if(MAX_TEXTURE_SIZE < texObj.width || MAX_TEXTURE_SIZE < texObj.height){
                                                texObj = TextureUtil.ScaleTexture(texObj, MAX_TEXTURE_SIZE, MAX_TEXTURE_SIZE);
                                            }
                                            // A later texture with the same name replaces the
                                            // earlier one.
                                            textureList[name] = texObj;
                                        }
                                    }
                                }
                                break;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Order matters: the TimeKeeper and textures are prepared before any element is built, so
        /// materials and behaviours can reference them. Characters and small objects use the
        /// outline toon shader and backgrounds use the constant shader, with setShader set before
        /// each ReadCharacter. The method returns true on every path that completes.
        /// </summary>
        public bool Load( XmlDocument doc, Dictionary<string, byte[]> motionBytes ) {
            TimeKeeper tk = ReadTimeKeeper ( doc );
            LoadTextureListXML ( doc );
            foreach ( XmlNode c in doc.ChildNodes ) {
                if ( c.Name == "celsysdocument" ) {
                    List<GameObject> gobjs = new List<GameObject>();
                    foreach ( XmlNode d in c.ChildNodes ) {
                        switch ( d.Name ) {
                        case "Character":
							setShader = Shader.Find("Toon/Normal Outline");
                            GameObject treeParent = ReadCharacter(d);
                            string chrMotionName = fileNoExt + "_" + d.Attributes["alias"].Value + ".cmt";
                            CharacterBehaviour charBehaviour = treeParent.AddComponent<CharacterBehaviour>();
                            charBehaviour.timeKeeper = tk;
                            byte[] chrBytes;
                            // Motion data is attached only when the dictionary has the composed
                            // key; a null motionBytes would throw here.
                            if(motionBytes.TryGetValue(chrMotionName, out chrBytes)){
                                charBehaviour.MotionBytes = chrBytes;
                            }
                            // Setup runs after MotionBytes and timeKeeper are assigned and before
                            // InitFromXMLNode.
                            charBehaviour.Setup();
                            charBehaviour.InitFromXMLNode( d );
                            gobjs.Add(treeParent);
                        break;

						case "BG":
							setShader = Shader.Find("Custom/Const");
							GameObject bgParent = ReadCharacter(d);
							gobjs.Add(bgParent);
						break;

						case "SmallObject":
							setShader = Shader.Find("Toon/Normal Outline");
							GameObject soParent = ReadCharacter(d);
							gobjs.Add(soParent);
						break;

                        case "Camera":
                            Camera mycam = Camera.main;
                            // Without a main camera, the camera element is skipped entirely.
                            if (mycam == null) break;

                            string camMotionName = fileNoExt + "_" + d.Attributes["alias"].Value + ".cmtc";
                            // An existing CameraBehaviour is reused, so repeated loads do not
                            // stack components.
                            CameraBehaviour camBehaviour = mycam.gameObject.GetComponent<CameraBehaviour>();
                            if(camBehaviour == null){
                                camBehaviour = mycam.gameObject.AddComponent<CameraBehaviour>();
                            }
                            byte[] camBytes;
                            if(motionBytes.TryGetValue(camMotionName, out camBytes)){
                                camBehaviour.MotionBytes = camBytes;
                            }
                            camBehaviour.timeKeeper = tk;

                            // Clip distances are 2 and 20000 times ClipObject.UnitScale.
                            mycam.nearClipPlane = 2.0f * ClipObject.UnitScale;
                            mycam.farClipPlane = 20000.0f * ClipObject.UnitScale;
						break;
                        default:
                        break;
                        }
                    }
                }
            }
            
            return true;
        }

		public bool Load( string xmlString, Dictionary<string, byte[]> motionBytes ) {
			XmlDocument doc = new XmlDocument();
			// With no resolver, external resources referenced by the XML text are not fetched
			// during parsing.
			doc.XmlResolver = null;
			doc.LoadXml(xmlString);
			return Load(doc, motionBytes);	
		}

		
		/* *********************************************************
			テクスチャの読み込み
		************************************************************ */
		public class TextureInfo
		{
			/// <summary>
			/// Holds the base name with ".png" appended, as produced by GetFileNameEtcOS.
			/// </summary>
			public String filename;
			/// <summary>
			/// Compared against "Diffuse" in ReadMaterial; other types are read but not applied.
			/// </summary>
			public String type;
		}


		/* *********************************************************
			SkinnedMeshRendererリストを作って 
		************************************************************ */

		public class SkinData
		{
			/// <summary>
			/// Bone name, resolved under the character root when the renderer's bones are built.
			/// </summary>
			public string nodeName;
			public Matrix4x4 bindmatrix, offsetmatrix;
			/// <summary>
			/// Parallel to weight and null until an Index element is read; the skinning loops
			/// dereference both lists.
			/// </summary>
			public List<int> index = null;
			public List<float> weight = null;
		}

	}
}
