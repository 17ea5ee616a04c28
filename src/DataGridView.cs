/*
 * Draws a grid of lines as a mesh and lays an editable text field over each cell. Update rebuilds
 * the mesh every frame from sizeX, sizeY, countX and countY, which the OnGUI sliders change. OnGUI
 * projects each cell's corners through the main camera to place its field. Start must create the
 * mesh before Update runs.
 */
using UnityEngine;

public class DataGridView : MonoBehaviour {
	public Material mtl;

	string[] values;
	Mesh mesh;
	public float sizeX = 1;
	public float sizeY = 0.3f;
	public int countX= 10;
	public int countY= 10;

	void OnGUI()
	{
		int y = 0;

		GUI.Label(new Rect(0, y, 100, 30), "SizeX");
		sizeX = GUI.HorizontalSlider(new Rect(100, y, 200, 30), sizeX, 0, 10);
		y += 50;

		GUI.Label(new Rect(0, y, 100, 30), "SizeY");
		sizeY = GUI.HorizontalSlider(new Rect(100, y, 200, 30), sizeY, 0, 10);
		y += 50;

		GUI.Label(new Rect(0, y, 100, 30), "CountX");
		countX = (int)GUI.HorizontalSlider(new Rect(100, y, 200, 30), countX, 2, 100);
		y += 50;

		GUI.Label(new Rect(0, y, 100, 30), "CountY");
		countY = (int)GUI.HorizontalSlider(new Rect(100, y, 200, 30), countY, 2, 100);

		// Reallocated when the cell count changes, which drops every typed value.
		if (values == null || values.Length != countX * countY)
		{
			values = new string[countX * countY];
		}

		for (int i = 0; i < countX; i++)
		{
			for (int j = 0; j < countY; j++)
			{
				Vector3 p = Camera.main.WorldToScreenPoint(GetPoint(i+0, j+0));
				Vector3 p2 = Camera.main.WorldToScreenPoint(GetPoint(i+1, j+1));
				// Cell (i, j) is stored at i + j * countX; with countX 10, cell (3, 2) is entry
				// 23.
				string label = values[i + j * countX];
				if (label == null)
				{
					label = string.Empty;
				}

				float sizeY = p2.y - p.y;
				// GUI rects count y down from the top while screen points count up from the
				// bottom, so the top edge is Screen.height minus the upper corner's y.
				label = GUI.TextField(new Rect(p.x, Screen.height - p.y - sizeY, p2.x - p.x, sizeY), label);
				values[i + j * countX] = label;
			}
		}
	}

	Vector3 GetPoint(int x, int y){
		Vector3 v = transform.position;
		v.x += sizeX * (float)x;
		v.y += sizeY * (float)y;
		return v;
	}

	void Start ()
	{
		MeshFilter mf = gameObject.AddComponent<MeshFilter>();
		if (mf.sharedMesh == null)
		{
			mf.sharedMesh = new Mesh();
		}
		mesh = mf.sharedMesh;
		mesh.MarkDynamic();
		MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
		mr.sharedMaterial = mtl;
	}
	
	
	void Update ()
	{
		countX = Mathf.Clamp(countX, 1, 100);
		countY = Mathf.Clamp(countY, 1, 100);
		int xPosNum = countX + 1;
		int yPosNum = countY + 1;
		int vnum = xPosNum * yPosNum;

		Vector3[] ver = mesh.vertices;
		int[] faceIdx = mesh.GetIndices(0);
		if (vnum != mesh.vertexCount)
		{
			ver = new Vector3[vnum];
			// One index pair per line segment, horizontal segments first and vertical ones after.
			// For countX = countY = 10 there are 11 x 11 vertices and 10*11*2 + 11*10*2 = 440
			// indices.
			faceIdx = new int[(xPosNum - 1) * yPosNum * 2 + xPosNum * (yPosNum - 1) * 2];

			for (int i = 0; i < xPosNum - 1; i++)
			{
				for (int j = 0; j < yPosNum; j++)
				{
					int faceNum = (i + j * (xPosNum- 1)) * 2;

					faceIdx[faceNum + 0] = (i + 0) + j * xPosNum;
					faceIdx[faceNum + 1] = (i + 1) + j * xPosNum;
				}
			}
			int count = (xPosNum - 1) * yPosNum * 2;
			for (int i = 0; i < xPosNum; i++)
			{
				for (int j = 0; j < yPosNum - 1; j++)
				{
					int faceNum = (i + j * xPosNum) * 2 + count;
					faceIdx[faceNum + 0] = i + j * xPosNum;
					faceIdx[faceNum + 1] = i + (j + 1) * xPosNum;
				}
			}
		}
		else
		{
			ver = mesh.vertices;
		}

		for (int i = 0; i < xPosNum; i++)
		{
			for (int j = 0; j < yPosNum; j++)
			{
				int idx = i + j * xPosNum;
				Vector3 newPos = Vector3.zero;

				newPos.x = sizeX * (float)(i + 0);
				newPos.y = sizeY * (float)(j + 0);
				ver[idx] = newPos;
			}
		}

		// Clearing first keeps the old indices from referring past a smaller new vertex array.
		mesh.Clear();
		mesh.vertices = ver;
		mesh.SetIndices(faceIdx, MeshTopology.Lines, 0);
	}
}
