/*
 * Builds one dynamic mesh from a list of ActionGUI quads so they all draw with a single material.
 * Setup must run first, since it adds the MeshFilter and MeshRenderer to the given object. Each
 * Update writes four vertices and four UVs per item in list order, plus four colors when IsColored
 * is set. It rebuilds the arrays and triangles only when the item count changes, and it disables
 * the renderer while the list is empty.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa {
	public class ActionGUIBatch {

		GameObject obj;
		MeshFilter meshFilter;
		Material mtl;
		public List<ActionGUI> guiItems = new List<ActionGUI>();
		private bool colored;
		public bool IsColored {
			get {
				return colored;
			}
			set {
				colored = value;
			}
		}
		
		// texture
		public Texture2D Tex {
			get {
				return mtl.mainTexture as Texture2D;
			}
		}

		public void Setup(GameObject o, Material m) {
			obj = o;
			mtl = m;
			meshFilter = (MeshFilter) o.AddComponent(typeof(MeshFilter));
			Mesh mesh = meshFilter.sharedMesh;
			if (mesh == null) {
				meshFilter.mesh = new Mesh();
				mesh = meshFilter.sharedMesh;
			}
			mesh.name = "ActionGUI";
			mesh.MarkDynamic();

			// Clear the mesh
			mesh.Clear();

			// Set up game object with mesh;
			MeshRenderer r = (MeshRenderer) o.AddComponent(typeof(MeshRenderer));
			r.material = m;
		}

		public void SetColor(Color32 c) {
			foreach(ActionGUI gui in guiItems) {
				gui.Color = c;
			}
		}

		public void Update() {
			int n = guiItems.Count;
			if (n == 0) {
                obj.GetComponent<Renderer>().enabled = false;
                return;
			} else {
                obj.GetComponent<Renderer>().enabled = true;
			}
			Mesh mesh = meshFilter.sharedMesh;
			Vector3[] vs = mesh.vertices;
			Vector2[] uvs = mesh.uv;
			Color32[] colors32 = mesh.colors32;
			// Compares four vertices per item with vertexCount; the arrays are rebuilt and the
			// mesh cleared only when the item count changes.
			if (guiItems.Count * 4 != mesh.vertexCount) {
				vs = new Vector3[guiItems.Count * 4];
				uvs = new Vector2[guiItems.Count * 4];
				if (IsColored) {
					colors32 = new Color32[guiItems.Count * 4];
				}
				// Clearing also drops the old triangles, so the index check below rebuilds them
				// for the new count.
				mesh.Clear();
			}
			Vector2 r = Vector2.zero;
			Vector2 u = Vector2.zero;
			// r is the quad's rotated x axis and u its y axis. With roll 0 they are (1,0) and
			// (0,1), so a1 to a4 are top-left, top-right, bottom-right and bottom-left, which
			// matches the UV corners below. Roll 90 gives r = (0,1) and u = (-1,0).
			for(int i = 0; i < n; i++) {
				ActionGUI gui = guiItems[i];
				float theta = gui.roll * Mathf.Deg2Rad;
				r.x = Mathf.Cos(theta);
				r.y = Mathf.Sin(theta);
				u.x = -r.y;
				u.y = r.x;
				Vector2 c = gui.Position;
				float w = gui.Width * 0.5f * gui.ScaleX;
				float h = gui.Height * 0.5f * gui.ScaleY;
				Vector2 a1 = c - r * w + u * h;
				Vector2 a2 = c + r * w + u * h;
				Vector2 a3 = c + r * w - u * h;
				Vector2 a4 = c - r * w - u * h;
				vs[i*4].x = a1.x; vs[i*4].y = a1.y; vs[i*4].z = gui.z;
				vs[i*4+1].x = a2.x; vs[i*4+1].y = a2.y; vs[i*4+1].z = gui.z;
				vs[i*4+2].x = a3.x; vs[i*4+2].y = a3.y; vs[i*4+2].z = gui.z;
				vs[i*4+3].x = a4.x; vs[i*4+3].y = a4.y; vs[i*4+3].z = gui.z;
				uvs[i*4].x = gui.uv.x; uvs[i*4].y = gui.uv.y + gui.uv.height;
				uvs[i*4+1].x = gui.uv.x + gui.uv.width; uvs[i*4+1].y = gui.uv.y + gui.uv.height;
				uvs[i*4+2].x = gui.uv.x + gui.uv.width; uvs[i*4+2].y = gui.uv.y;
				uvs[i*4+3].x = gui.uv.x; uvs[i*4+3].y = gui.uv.y;
			}
			mesh.vertices = vs;
			mesh.uv = uvs;
			if (IsColored) {
				for(int i = 0; i < n; i++) {
					ActionGUI gui = guiItems[i];
					Color32 color = gui.Color;
					colors32[i*4] = color;
					colors32[i*4+1] = color;
					colors32[i*4+2] = color;
					colors32[i*4+3] = color;
				}
				mesh.colors32 = colors32;
			}
			// Each quad has six indices for four vertices; three items give 18 * 4 = 12 * 6. Each
			// quad is split into the triangles (0,1,2) and (0,2,3).
			if (mesh.triangles.Length * 4 != vs.Length * 6) {
				// create triangles
				int[] tri = new int[guiItems.Count * 6];
				for(int i = 0; i < n; i++) {
					tri[i*6] = i*4;
					tri[i*6+1] = i*4+1;
					tri[i*6+2] = i*4+2;
					tri[i*6+3] = i*4;
					tri[i*6+4] = i*4+2;
					tri[i*6+5] = i*4+3;
				}
				mesh.triangles = tri;
			}
			mesh.RecalculateBounds();
		}
		
		/// <summary>
		/// Orders items by descending z, so higher z values come first in the mesh. The difference
		/// is scaled by 10000 and truncated to int, so items closer than 0.0001 in z compare as
		/// equal.
		/// </summary>
		public void ZSort() {
			guiItems.Sort(delegate(ActionGUI x, ActionGUI y) {
				return (int)((y.z - x.z) * 10000);
			});
		}
	}
}
