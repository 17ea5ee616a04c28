/*
 * Lets the user draw polygons with the mouse and shows them as colored line segments. A left click
 * adds a world-space point to the current polygon and rebuilds the display from every polygon in
 * the list. A right click starts a new polygon once the current one has three points. Create
 * passes all polygons to TPolygon, calls Make then Devide, and draws each entry of its edgeList as
 * one line under a new root object that replaces the old one.
 */
using UnityEngine;
using System.Collections.Generic;
using SVGReader;

public class SVGPaint : MonoBehaviour
{
    GameObject rootObj;

    private List<SVGGPolygon> polygons = new List<SVGGPolygon>();
    /// <summary>
    /// The polygon that clicks add to; after Start it is always the last entry of polygons.
    /// </summary>
    SVGGPolygon poly = new SVGGPolygon();

    // Use this for initialization
    void Start ()
    {
        polygons.Add(poly);
    }
	
	// Update is called once per frame
	void Update ()
    {
        Camera cam = Camera.main;
        if(Input.GetMouseButtonDown(0))
        {
            Vector3 mousePos = Input.mousePosition;
            // ScreenToWorldPoint reads z as the distance in front of the camera, so clicked points
            // lie 10 units away from it.
            mousePos.z = 10;
            mousePos = cam.ScreenToWorldPoint(mousePos);

            poly.points.Add(new SVGVector2(mousePos.x, mousePos.y));
            Create();
        }
        else if(Input.GetMouseButtonDown(1) && poly.points.Count>=3)
        {
            poly = new SVGGPolygon();
            polygons.Add(poly);
        }
    }

    private void Create()
    {
        if (poly.points.Count <= 1) return;

        if(rootObj!=null)Destroy(rootObj);
        rootObj = new GameObject("root");
        TPolygon tPoly = new TPolygon();

        
        tPoly.Make(polygons);
        tPoly.Devide();

        GameObject lastObj = new GameObject("edge" + poly.points.Count);
        if (rootObj != null) lastObj.transform.parent = rootObj.transform;
        MeshFilter mf = lastObj.AddComponent<MeshFilter>();
        Mesh mesh = new Mesh();
        mf.sharedMesh = mesh;

        int edgeCount = tPoly.edgeList.Count;
        Vector3[] meshPoints = new Vector3[edgeCount * 2];
        int[] meshIdxs = new int[edgeCount * 2];
        Color32[] cols32 = new Color32[edgeCount * 2];

        for (int m = 0; m < edgeCount; m++)
        {
            THalfEdge edge = tPoly.edgeList[m];

            // Each line is pushed 0.1 units along the edge's InsideVector; vertex 2m is the
            // PrevPoint end in red and 2m+1 is the NextPoint end in green, giving one index pair
            // per edge.
            SVGVector2 normal = edge.InsideVector.Normalized * 0.1f;

            meshPoints[m * 2] = (edge.PrevPoint.Pos+normal).vector3;
            meshPoints[m * 2 + 1] = (edge.NextPoint.Pos + normal).vector3;

            meshIdxs[m * 2] = m * 2;
            meshIdxs[m * 2 + 1] = m * 2 + 1;

            cols32[m * 2] = Color.red;
            cols32[m * 2 + 1] = Color.green;
        }
        mesh.vertices = meshPoints;
        mesh.SetIndices(meshIdxs, MeshTopology.Lines, 0);
        mesh.uv = new Vector2[meshPoints.Length];

        mesh.colors32 = cols32;

        MeshRenderer mr = lastObj.AddComponent<MeshRenderer>();
        mr.sharedMaterial = new Material(Shader.Find("Unlit/VertexColor"));
    }
}
