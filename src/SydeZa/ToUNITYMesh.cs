/*
 * Turns a PolygonMesh into Unity GameObjects, one or more per part. Each GameObject gets a
 * MeshRenderer using the given material and a MeshFilter whose mesh is filled from a run of the
 * part's triangle list. A part is cut into chunks once a chunk has registered VERTEX_MAX vertices,
 * and each chunk becomes its own GameObject.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa{

	public class	ToUNITYMesh{
		
		public static List<GameObject>	MakeMesh( PolygonMesh polyMesh , Material mtl , bool invertZ ){
			
			int faceVertNum = 0;
			foreach( int num in polyMesh.FaceVertNum ){
				faceVertNum += num;
			}//面を構成する頂点の数を計算し格納
			
			List<GameObject> ret = new List<GameObject>();//生成したゲームオブジェクトを管理する入れもの
			
			int VERTEX_MAX = 64998;
			bool isUv = polyMesh.UV != null;
			
			foreach( PolygonPart part in polyMesh.Parts ){//全パーツを回す
				int[] triangleIndex = part.TriangleIndex;
				int triangleCount = triangleIndex.Length;
				int[] controlPointIndex = part.ControlPointIndex;
				
				// t advances inside the inner loop, so each pass of this loop resumes where the
				// last chunk ended.
				for( int t = 0 ; t < triangleCount ; ){//頂点数の上限ごとに分割する
					RegVtxList regVtxList = new RegVtxList( polyMesh.VertexNum , faceVertNum );
					List<int> indices = new List<int>();
					
					for ( int i = t ; i < triangleCount ; i ++ ){
						RegVtx setVtx = RegVtx.Identity;
						// Each triangle corner maps through ControlPointIndex to a control point,
						// whose position, normal and UV entries are found through their own index
						// arrays.
						int controlPointsIndex_I = controlPointIndex[ triangleIndex[ i ] ];
						
						setVtx.PositionIndex = polyMesh.PositionIndex[ controlPointsIndex_I ];
						setVtx.Normal = polyMesh.Normals[ polyMesh.NormalIndex[ controlPointsIndex_I ] ].vector3;
						
						if( isUv ){
							setVtx.UV = polyMesh.UV[ polyMesh.UVIndex[ controlPointsIndex_I ] ].vector2;
						}
						
						indices.Add( regVtxList.RegVtx( ref setVtx , i ) );
						
						t ++;
						
						// The break waits until i % 3 == 2, the last corner of a triangle, so no
						// triangle is split between two meshes.
						if ( VERTEX_MAX <= regVtxList.VertexNum && i % 3 == 2 ){
							break;
						}
					}
					
					GameObject setPart = new GameObject( part.Name );
					MeshRenderer renderer = setPart.AddComponent< MeshRenderer >();
					renderer.sharedMaterial = mtl;
					MeshFilter filter = setPart.AddComponent< MeshFilter >();

					Mesh setMesh = filter.sharedMesh;		
					if ( setMesh == null ){
						setMesh = filter.mesh;
					}

					int vertexCount		= regVtxList.VertexNum;
					Vector3[] verts		= new Vector3[ vertexCount ];//位置情報
					Vector3[] setNormals	= new Vector3[ vertexCount ];//法線情報
					Vector2[] setUv		= isUv ? new Vector2[ vertexCount ] : null;//UV情報
					for ( int i = 0 ; i < vertexCount ; i++ ){
						RegVtx regVtx = regVtxList.VertexList[ i ];
						Vector3 pos = polyMesh.Positions[ regVtx.PositionIndex ].vector3;
						Vector3 normal = regVtx.Normal;
						
						// invertZ negates z in both position and normal. The triangle index order
						// is left as it is.
						if( invertZ ){
							pos.z = -pos.z;
							normal.z = -normal.z;
						}
						
						verts[ i ] = pos;
						setNormals[ i ] = normal;
						
						if( isUv ){
							setUv[ i ] = regVtx.UV;
						}
					}
					//作った配列をメッシュに設定

					setMesh.vertices	= verts;
					setMesh.normals		= setNormals;
					setMesh.uv			= setUv;
					setMesh.triangles	= indices.ToArray();

					ret.Add( setPart );
				}
			}

			return ret;
		}
	}
}
