/*
 * Plays back per-vertex animation baked into a Base64 text resource. Start decodes a header, an
 * index map and every frame's positions into memory. Update then copies the current frame's
 * positions onto the mesh each frame. The frame index is seconds × 30 wrapped by the frame count,
 * using the TimeKeeper's clock when one is assigned and Time.time otherwise. The mesh is written
 * only for the Vertex index type.
 */
using System;
using System.IO;   
using UnityEngine;

namespace SydeZa
{
	public class PointCacheDeformer : MonoBehaviour
	{
		[HideInInspector]
		public string filename;

		private int[] positionMap;
		private Vector3[] cache;
		private Vector3[] meshVert;
		private int numFrame;
		private int numVertex;

		private IndexType indexType = IndexType.Vertex;

		public TimeKeeper timeKeeper;

		void SetFileName(string s)
		{
			filename = s;
		}
		
		void Start()
		{
			try
			{
				TextAsset asset = Resources.Load( this.filename ) as TextAsset;
				
				Stream ms = new MemoryStream(asset.bytes);
				StreamReader sr = new StreamReader(ms);
				// Decoded layout, read with BitConverter in the machine's byte order: int32 index
				// type, int32 map length followed by that many int32 entries, int32 frame count,
				// int32 vertex count, then frame count × vertex count positions of three float32
				// each.
				byte[] decoded = Convert.FromBase64String(sr.ReadToEnd());
				
				int ix = 0;
				indexType = (IndexType)BitConverter.ToInt32 (decoded, ix);
				ix = ix + 4;
				int map = BitConverter.ToInt32 (decoded, ix);
				ix = ix + 4;
				positionMap = new int[ map ];
				for (int i = 0; i < map ; i++)
				{
					positionMap[i] = BitConverter.ToInt32 (decoded, ix + i * 4);
				}
				ix = ix + map * 4;
				
				numFrame = BitConverter.ToInt32 (decoded, ix);
				ix = ix + 4;
				numVertex = BitConverter.ToInt32 (decoded, ix);
				ix = ix + 4;
				int num = numFrame * numVertex;
				cache = new Vector3[num];
				for (int i = 0; i < num ; i++)
				{
					Vector3 vec;
					vec.x = BitConverter.ToSingle (decoded, ix + i * 3 * 4);
					vec.y = BitConverter.ToSingle (decoded, ix + (i * 3 +1) * 4);
					// Z is negated on load, mirroring the baked positions along that axis.
					vec.z = -BitConverter.ToSingle (decoded, ix + (i * 3 +2) * 4);
					
					cache[i] = vec;
				}
				
				MeshFilter mf = this.GetComponent<MeshFilter>();
				if (mf != null)
				{
					Mesh mesh = mf.mesh;
					// This array is kept and overwritten in place every frame rather than
					// reallocated.
					meshVert = mesh.vertices;
					mesh.MarkDynamic();
				}
				
			}
			catch (UnityException e)
			{
				System.Console.WriteLine (e.Message);
			}
			
		}
		
		void Update()
		{
			if (cache != null)
			{
				MeshFilter mf = this.GetComponent<MeshFilter>();
				
				if (mf != null)
				{
					// For example, at 2.5 s with 60 frames, 75 % 60 gives frame 15.
					int f = ((int)(Time.time * 30)) % numFrame;
					if (timeKeeper != null)
					{
						f = ((int)(timeKeeper.CurrentTime * 30)) % numFrame;
					}
					// In C# a negative time gives a negative remainder, and such frames are
					// skipped here.
					if (f < 0 || f >= numFrame)
					{
						return;
					}
					if (indexType == IndexType.Vertex)
					{
						// Frames are stored back to back with numVertex positions each, so frame f
						// starts at numVertex × f. positionMap[i] picks which cached vertex feeds
						// mesh vertex i.
						int frame = numVertex * f;
						Mesh mesh = mf.mesh;
						int nPositionMap = positionMap.Length;
						for (int i = 0; i < nPositionMap; i++)
						{
							meshVert[i] = cache[positionMap[i] + frame];
						}
						
						mesh.vertices = meshVert;
						
						// Normals and bounds are rebuilt because every vertex may have moved.
						mesh.RecalculateNormals();
						mesh.RecalculateBounds();
					}
					
				}
				
			}
		}
	}
}
