/*
 * Loads an SVG through SVGReader and turns the element tree into Unity GameObjects: one filled
 * mesh object per triangle set and one line-mesh outline per polygon. ProcObj walks the tree
 * depth-first, combining each element's transform with the matrix accumulated from its parents,
 * and follows use references into symbols. New objects are parented under rootObj when it is set,
 * so it is assigned before Load to collect them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SVGReader
{
    class SVGToUnityMesh
    {
        RenderTexture mainTarget;
        public GameObject rootObj;

        public SVGToUnityMesh()
        {
            
        }

        public RenderTexture Texture
        {
            get
            {
                return mainTarget;
            }
        }

        /// <summary>
        /// Returns false, creating no objects, when SVGReader returns null. Objects are created
        /// during the call, before it returns true.
        /// </summary>
        public bool Load(string filename)
        {
            SVGReader svgr = new SVGReader();
            var svg = svgr.Load(filename);
            if (svg != null)
            {
                Read(svg);
            }
            return svg != null;
        }

        public bool Load(Stream sr)
        {
            SVGReader svgr = new SVGReader();
            var svg = svgr.Load(sr);
            if (svg != null)
            {
                Read(svg);
            }
            return svg != null;
        }

        void Read(SVGObject svg)
        {
            var x = SVGUnitSize.GetPixel(svg.x, null, false);
            var y = SVGUnitSize.GetPixel(svg.y, null, true);
            var width = SVGUnitSize.GetPixel(svg.width, null, false);
            var height = SVGUnitSize.GetPixel(svg.height, null, true);
            ProcObj(svg, svg, mainTarget, new SVGMatrix(), false);
        }

        void TestProc(SVGElement e)
        {
            Debug.Log(e.GetType());
            if (e is SVGSymbol) return;
            if (e is SVGDefs) return;
            foreach (var t in e.Children)
            {
                TestProc(t);
            }
        }

        /// <summary>
        /// isInst is true inside content reached through a use element. Only then are symbol and
        /// defs nodes drawn; otherwise they are skipped with their whole subtree.
        /// </summary>
        void ProcObj(SVGObject svg, SVGElement elem, RenderTexture rt, SVGMatrix matP, bool isInst)
        {
            if (!isInst)
            {
                if (elem is SVGSymbol) return;
                if (elem is SVGDefs) return;
            }
            if (elem is SVGG)
            {
                var g = elem as SVGG;
                // A g with display "none" is skipped together with all its children and the use
                // elements inside it.
                if (g.display == "none")
                {
                    return;
                }
            }
            // The element's own matrix is multiplied by the parent's accumulated matrix. The
            // result is used for this element's polygons and passed down to its children and
            // referenced symbols.
            var mat = elem.transform.Matrix * matP.Matrix;

            foreach (var child in elem.polygons)
            {
                var tri = SVGToTriangles.Convert(child, mat);
                foreach (var it in tri)
                {
                    // Empty triangle sets create no object. The filled mesh takes vertices that
                    // Convert already transformed with mat.
                    if (it.points != null && it.points.Length > 0)
                    {
                        var polyObj = new GameObject("mesh" + child.points.Count);
                        if (rootObj != null)
                        {
                            polyObj.transform.parent = rootObj.transform;
                        }
                        var meshFilter = polyObj.AddComponent<MeshFilter>();
                        var mesh = new Mesh();
                        meshFilter.sharedMesh = mesh;
                        mesh.vertices = it.points;
                        mesh.triangles = it.indices;
                        // The UV array is all zeros and sized to the vertex count, because Unity
                        // requires each vertex channel to match the vertex count.
                        mesh.uv = new Vector2[it.points.Length];
                        var mr = polyObj.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
                    }
                }

                if (child.points.Count > 0)
                {
                    var polyObj = new GameObject("polyline" + child.points.Count);
                    if (rootObj != null)
                    {
                        polyObj.transform.parent = rootObj.transform;
                    }
                    var meshFilter = polyObj.AddComponent<MeshFilter>();
                    var mesh = new Mesh();
                    meshFilter.sharedMesh = mesh;

                    var points = new Vector3[child.points.Count];
                    for (int i = 0; i < child.points.Count; i++)
                    {
                        // Outline points are transformed here by mat, since they come straight
                        // from the untransformed polygon.
                        points[i] = SVGVector2.Transform(child.points[i], mat).vector3;
                    }
                    mesh.vertices = points;
                    mesh.uv = new Vector2[points.Length];
                    // Each point i pairs with i + 1, and the last pair wraps back to 0 to close
                    // the ring. For 3 points the indices are 0,1, 1,2, 2,0.
                    var indxs = new int[child.points.Count * 2];
                    for (int i = 0; i < child.points.Count; i++)
                    {
                        indxs[i * 2] = i;
                        indxs[i * 2 + 1] = (i + 1) % (child.points.Count);
                    }
                    mesh.SetIndices(indxs, MeshTopology.Lines, 0);
                    var mr = polyObj.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
                }
            }

            if (elem is SVGUse)
            {
                var obj = elem as SVGUse;
                var xlink = obj.xlink_href;
                // Only references of the form "#id" are followed. The id after the "#" is looked
                // up with FindSymbol, and a missing id draws nothing.
                if (!string.IsNullOrEmpty(xlink) && xlink[0] == '#')
                {
                    var itm = svg.FindSymbol(xlink.Substring(1));
                    if (itm != null)
                    {
                        ProcObj(svg, itm, rt, mat, true);
                    }
                }
            }
            // Children inherit both the combined matrix and the instancing flag, so a symbol
            // reached through use draws its nested content as well.
            foreach (var child in elem.Children)
            {
                ProcObj(svg, child, rt, mat, isInst);
            }
        }
    }
}
