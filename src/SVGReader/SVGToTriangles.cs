/*
 * Converts SVG polygons into TriangleData by giving their points to TPolygon, which splits them
 * and triangulates them with the accumulated transform matrix. The class also holds private
 * helpers for polygon winding and for cutting a self-intersecting outline into two pieces at a
 * crossing. CheckHitLine finds the first crossing while walking forward or backward around the
 * ring. TwoDevide uses one hit from each direction to build the two pieces, and DevidePolygons
 * repeats the cut on each piece up to a fixed depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SVGReader
{
    class SVGToTriangles
    {
        /// <summary>
        /// svgの情報をMeshDataへ変換
        /// </summary>
        public static List<TriangleData> Convert(SVGGPolygon poly, SVGMatrix mat)
        {
            // Each call returns a list with exactly one TriangleData, built by running Make,
            // Devide and Triangulate in that order on a fresh TPolygon.
            var ret = new List<TriangleData>();
            {
                var decomp = new TPolygon();
                decomp.Make(poly.points);
                decomp.Devide();
                var tri = decomp.Triangulate(mat);
                ret.Add(tri);
            }
            return ret;
        }


        /// <summary>
        /// Same steps as above, but every polygon in the list goes into a single TPolygon, giving
        /// one TriangleData for the whole list.
        /// </summary>
        public static List<TriangleData> Convert(List<SVGGPolygon> polygons, SVGMatrix mat)
        {
            var ret = new List<TriangleData>();
            {
                var decomp = new TPolygon();
                decomp.Make(polygons);
                decomp.Devide();
                var tri = decomp.Triangulate(mat);
                ret.Add(tri);
            }
            return ret;
        }

        /// <summary>
        /// Sums the cross products of consecutive vertices; the z of the sum is twice the signed
        /// area. For the square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, so z is 2 &gt;
        /// 0 and the result is false. A zero-area ring gives z = 0 and counts as front-facing.
        /// </summary>
        private static bool IsFrontFace(SVGGPolygon poly)
        {
            var vs = poly.points;
            var len = vs.Count;
            var ss = Vector3.zero;
            for (int i = 0; i < len; i++)
            {
                Vector3 v0 = vs[i].vector3;
                Vector3 v1 = vs[(i + 1) % len].vector3;
                ss += Vector3.Cross(v0, v1);
            }
            if (ss.z > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same signed-area sum as IsFrontFace. The point list is reversed in place when z &gt; 0,
        /// so afterwards IsFrontFace returns true for this polygon.
        /// </summary>
        private static void ToFrontFace(SVGGPolygon poly)
        {
            var vs = poly.points;
            var len = vs.Count;
            var ss = Vector3.zero;
            for (int i = 0; i < len; i++)
            {
                Vector3 v0 = vs[i].vector3;
                Vector3 v1 = vs[(i + 1) % len].vector3;
                ss += Vector3.Cross(v0, v1);
            }
            if (ss.z > 0)
            {
                poly.points.Reverse();
            }
        }

        /// <summary>
        /// Splits with TwoDevide and recurses on both pieces while level &lt; 5. Started at level
        /// 0, splits happen at levels 0 through 5, so one polygon yields at most 2^6 = 64 pieces. A
        /// piece with no crossing comes back alone, which stops its branch.
        /// </summary>
        private static List<SVGGPolygon> DevidePolygons(SVGGPolygon poly, int level)
        {
            var ret = new List<SVGGPolygon>();
            ret.AddRange(TwoDevide(poly));
            if (ret.Count == 2 && level < 5)
            {
                var wk = new List<SVGGPolygon>();
                foreach (var p in ret)
                {
                    wk.AddRange(DevidePolygons(p, level + 1));
                }
                ret = wk;
            }
            return ret;
        }


        /// <summary>
        /// Looks for the first edge, in traversal order, that crosses a non-neighbouring later
        /// edge. hitLine and hitTarget are positions in traversal order, not point indices.
        /// Zero-length edges are skipped.
        /// </summary>
        static bool CheckHitLine(List<SVGVector2> points, bool invert, out int hitLine, out int hitTarget, out SVGVector2 hitPoint)
        {
            hitLine = 0;
            hitTarget = 0;
            hitPoint = SVGVector2.Zero;
            var ret = false;
            var ln = points.Count;
            for (int i0 = 0; i0 < ln; i0++)
            {
                // With invert set, the ring is walked backward from point 0. For ln = 4, edge 0
                // runs from point 0 to 3, edge 1 from 3 to 2, and edge 2 from 2 to 1.
                var i1 = invert ? (-i0 + ln) % ln : i0;
                var i2 = invert ? (-i0 - 1 + ln) % ln : (i0 + 1) % ln;
                var L0 = points[i1];
                var L1 = points[i2];
                var LD0 = L1 - L0;
                var lln = LD0.Length;
                if (lln > 0)
                {
                    var LDn = LD0.Normalized;
                    var LPn = SVGVector2.Zero;
                    LPn.x = -LDn.y;
                    LPn.y = LDn.x;
                    var hitleng = Double.MaxValue;
                    var _hit = false;
                    for (int j = i0 + 2; j < ln; j++)
                    {
                        // Only edges from i0 + 2 onward are tested, and the wrap-around neighbour
                        // is excluded. For i0 = 0 and ln = 4, edge 3 is skipped because it shares
                        // point 0 with edge 0.
                        if (Math.Abs(i0 - j) > 1 && Math.Abs((i0 + ln) - j) > 1)
                        {
                            var j1 = invert ? (-j + ln) % ln : j;
                            var j2 = invert ? (-j - 1 + ln) % ln : (j + 1) % ln;
                            var n0 = points[j1];
                            var n1 = points[j2];
                            var hp = SVGVector2.Zero;
                            // The edge's direction, length and perpendicular are computed once per
                            // edge and passed to every crossing test against it.
                            if (SVGVector2.CheckCrossPoint(L0, L1, LDn, lln, LPn, n0, n1, out hp))
                            {
                                var leng = (hp - L0).Length;
                                // When several edges cross this one, the crossing closest to L0
                                // along the edge is kept.
                                if (leng < hitleng)
                                {
                                    _hit = true;
                                    hitleng = leng;
                                    hitPoint = hp;
                                    hitLine = i0;
                                    hitTarget = j;
                                }
                            }
                        }
                    }
                    // The scan stops at the first edge that has any crossing, so later crossings
                    // on other edges are not reported.
                    if (_hit)
                    {
                        return true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 自己交差を検出して自己交差部分を切り取り、２つのポリゴンに分ける
        /// </summary>
        static List<SVGGPolygon> TwoDevide(SVGGPolygon poly)
        {
            var ret = new List<SVGGPolygon>();
            var points = poly.points;
            var len = points.Count;
            {
                int hitLine;
                int hitTarget;
                SVGVector2 hitPoint;
                // Finds one crossing scanning forward and one scanning backward. If the polygon
                // does not cross itself, it falls through and is returned unchanged as the only
                // list entry.
                if (CheckHitLine(points, false, out hitLine, out hitTarget, out hitPoint))
                {
                    int hitLine2;
                    int hitTarget2;
                    SVGVector2 hitPoint2;
                    if (CheckHitLine(points, true, out hitLine2, out hitTarget2, out hitPoint2))
                    {
                        // The backward edge hitLine2 runs from point len - hitLine2 to the point
                        // before it. When that equals hitTarget + 1, both scans found the same
                        // pair of edges and therefore one crossing point. Example: with A(0,0),
                        // B(1,1), C(1,0), D(0,1), edge AB meets CD at X(0.5,0.5). This gives
                        // hitLine 0, hitTarget 2 and hitLine2 1, and 2 + 1 == 4 - 1.
                        if (hitTarget + 1 == len - hitLine2)
                        {
                            Debug.Log("single point cross");
                            Debug.Log(hitLine + ":" + hitLine2 + " : " + len);
                            var p0 = new SVGGPolygon();
                            p0.display = poly.display;
                            p0.style = poly.style;
                            // p0 takes points 0 to hitLine, then the crossing, then the tail from
                            // len - hitLine2 to the end. In the example this gives A, X, D, and it
                            // keeps the source display and style.
                            for (int i = 0; i <= hitLine; i++)
                            {
                                p0.points.Add(points[i]);
                            }
                            p0.points.Add(hitPoint);
                            for (int i = hitLine2; i > 0; i--)
                            {
                                p0.points.Add(points[len - i]);
                            }
                            ret.Add(p0);
                            var p1 = new SVGGPolygon();
                            p1.points.Add(hitPoint);
                            // p1 is the loop between the two crossing edges, starting at the
                            // crossing. In the example this gives X, B, C.
                            for (int i = hitLine + 1; i < len - hitLine2; i++)
                            {
                                p1.points.Add(points[i]);
                            }
                            ret.Add(p1);
                            var pp0 = "";
                            for (int i = 0; i < p0.points.Count; i++)
                            {
                                pp0 += ":" + p0.points[i];
                            }
                            Debug.Log(pp0);

                            var pp1 = "";
                            for (int i = 0; i < p1.points.Count; i++)
                            {
                                pp1 += ":" + p1.points[i];
                            }
                            Debug.Log(pp1);

                            return ret;
                        }
                        else
                        {
                            // Otherwise the two scans found different crossings, and both hit
                            // points are stitched into both pieces.
                            Debug.Log("two point cross");
                            var p0 = new SVGGPolygon();
                            p0.display = poly.display;
                            p0.style = poly.style;
                            for (int i = 0; i <= hitLine; i++)
                            {
                                p0.points.Add(points[i]);
                            }
                            p0.points.Add(hitPoint);
                            for (int i = hitTarget + 1; i < len - hitTarget2; i++)
                            {
                                p0.points.Add(points[i]);
                            }
                            p0.points.Add(hitPoint2);
                            for (int i = hitLine2; i > 0; i--)
                            {
                                p0.points.Add(points[i]);
                            }
                            ret.Add(p0);
                            var p1 = new SVGGPolygon();
                            p1.points.Add(hitPoint);
                            for (int i = hitLine + 1; i < len - hitLine2; i++)
                            {
                                p1.points.Add(points[i]);
                            }
                            p1.points.Add(hitPoint2);
                            ret.Add(p1);
                            var pp0 = "";
                            for (int i = 0; i < p0.points.Count; i++)
                            {
                                pp0 += ":" + p0.points[i];
                            }
                            Debug.Log(pp0);

                            var pp1 = "";
                            for (int i = 0; i < p1.points.Count; i++)
                            {
                                pp1 += ":" + p1.points[i];
                            }
                            Debug.Log(pp1);

                            return ret;
                        }
                    }
                    else
                    {
                        Debug.Log("BUG");
                    }
                }
                ret.Add(poly);
            }
            return ret;
        }
    }
}
