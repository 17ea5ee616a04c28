/*
 * Parses SVG path data into commands with their numbers and flattens paths into point polygons,
 * along with the polygon and style types those polygons use. SVGPathPoint.Parse splits a d string
 * into SVGPathPoint entries. SVGGPath.ConvertToPolygon walks those entries, tracking the current
 * point, the subpath start and the last control point, and samples each Bézier curve into accuracy
 * + 1 points. SVGGPolygon turns a points string into coordinates and ear-clips its outline into
 * triangle indices, and SVGStyle reads fill, stroke, stroke-width and fill-rule from name/value
 * pairs or a style string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SVGReader
{
    /// <summary>
    /// One path command letter with the numbers read after it; relative is true for a lowercase
    /// letter.
    /// </summary>
    class SVGPathPoint
    {
        public SVGPathCommand command;
        public bool relative;
        public List<float> values = new List<float>();

        /// <summary>
        /// The first coordinate pair, or (0,0) when fewer than two numbers were read.
        /// </summary>
        public SVGVector2 Vector
        {
            get
            {
                SVGVector2 v = SVGVector2.Zero;
                if (values.Count >= 2)
                {
                    v.x = values[0];
                    v.y = values[1];
                }
                return v;
            }
        }
        /// <summary>
        /// Returns pair number id, taken from values[2·id] and values[2·id+1]; for C, id 2 is the
        /// end point at values 4 and 5. A missing pair gives (0,0).
        /// </summary>
        public SVGVector2 GetVector(int id)
        {
            SVGVector2 v = SVGVector2.Zero;
            if (values.Count >= id * 2 + 2)
            {
                v.x = values[id*2];
                v.y = values[id*2+1];
            }
            return v;
        }

        /// <summary>
        /// Digits, '.' and '-' may start a number; a leading '+' does not, so Parse skips it as a
        /// separator.
        /// </summary>
        static private bool IsNumber(char c)
        {
            if (((c >= '0') && (c <= '9')) || (c == '.') || (c == '-')) return true;
            return false;
        }

        // Numbers taken by one M, L, H, V, C, S, Q, T, A or Z, in SVGPathCommand order.
        static private readonly int[] ValueCount = { 2, 2, 1, 1, 6, 4, 4, 2, 7, 0 };

        /// <summary>
        /// Reads the longest run of number characters at the start of s and reports its length in
        /// numChar. For "12.5e-3,4" it stops at the comma, so numChar = 7 and the value is 0.0125.
        /// An empty string returns 0 with numChar 0.
        /// </summary>
        static private float ReadFloat(string s, out int numChar)
        {
            numChar = 0;
            if (s.Length > 0)
            {
                while (numChar < s.Length)
                {
                    char c = s[numChar];
                    // True when the previous character was an exponent marker, which allows a sign
                    // right after it.
                    bool exponent = numChar > 0 && (s[numChar - 1] == 'e' || s[numChar - 1] == 'E');
                    if (IsNumber(c) || c == 'e' || c == 'E' || (c == '+' && exponent))
                    {
                        // A '-' after the first character starts the next number, so "10-5" reads
                        // as 10 then -5; after an exponent 'e' it is the exponent's sign.
                        if (numChar > 0 && c == '-' && !exponent) break;
                        ++numChar;
                    }
                    else break;
                }
                // Parsing uses the invariant culture, so "1.5" reads the same in every culture. A
                // lone "-" or "." throws FormatException.
                return float.Parse(s.Substring(0,numChar), CultureInfo.InvariantCulture);
            }
            else return 0;
        }

        /// <summary>
        /// Scans s from the front, removing what it consumes. A number goes to the open command, a
        /// command letter closes the open command and opens a new one, and any other character
        /// (space, comma, unknown letter) is dropped. For "M10 20 30 40z" the result is M(10,20),
        /// L(30,40) and a relative Z.
        /// </summary>
        static public List<SVGPathPoint> Parse(string s)
        {
            List<SVGPathPoint> retPoints = new List<SVGPathPoint>();

            List<char> commands = new List<char>();
            // The letters come from the SVGPathCommand names, so index i here equals the enum
            // value and the matching ValueCount entry.
            for (int i = 0; i < 10; i++)
            {
                commands.Add(((SVGPathCommand)i).ToString()[0]);
            }
            SVGPathPoint lastPoint = null;
            
            while (s.Length > 0)
            {
                if (IsNumber(s[0]))
                {
                    int numChar=0;
                    float val = ReadFloat(s, out numChar);
                    if (numChar > 0)
                    {
                        s = s.Substring(numChar);
                        // Numbers before any command letter are dropped. Numbers past a full
                        // set repeat the command; after a move they are lines.
                        if (lastPoint != null && lastPoint.values.Count > 0 && lastPoint.values.Count == ValueCount[(int)lastPoint.command])
                        {
                            retPoints.Add(lastPoint);
                            SVGPathPoint next = new SVGPathPoint();
                            next.command = lastPoint.command == SVGPathCommand.M ? SVGPathCommand.L : lastPoint.command;
                            next.relative = lastPoint.relative;
                            lastPoint = next;
                        }
                        if(lastPoint!=null)lastPoint.values.Add(val);
                    }
                }
                else
                {
                    for (int i = 0; i < 10; i++)
                    {
                        // Matching uses the upper-case letter; the original case then sets
                        // relative.
                        if (char.ToUpper(s[0]) == commands[i])
                        {
                            if (lastPoint != null) retPoints.Add(lastPoint);
                            bool relative = false;
                            if (s[0] == char.ToLower(commands[i])) relative = true;
                            lastPoint = new SVGPathPoint();
                            lastPoint.command = (SVGPathCommand)i;
                            lastPoint.relative = relative;
                            break;
                        }
                    }
                    // One character is dropped whether or not it matched, so unknown letters are
                    // skipped.
                    s = s.Substring(1);
                }
            }
            if (lastPoint != null) retPoints.Add(lastPoint);

            return retPoints;
        }
    }

    /// <summary>
    /// A path element: its parsed commands and the style that every polygon made from it shares.
    /// </summary>
    class SVGGPath
    {
        public List<SVGPathPoint> points=new List<SVGPathPoint>();
        public SVGStyle style=new SVGStyle();

        /// <summary>
        /// Samples the cubic Bézier with control points c0..c3 at t = j/accuracy for j =
        /// 0..accuracy, giving accuracy + 1 points from c0 to c3. With accuracy 2, the middle
        /// sample at t = 0.5 is (c0 + 3·c1 + 3·c2 + c3)/8.
        /// </summary>
        static private List<SVGVector2> GetBsprinePoints(int accuracy, SVGVector2 c0, SVGVector2 c1, SVGVector2 c2, SVGVector2 c3)
        {
            List<SVGVector2> bsprinePoints = new List<SVGVector2>();
            SVGVector2 p0;
            SVGVector2 p1;
            SVGVector2 p2;
            SVGVector2 p3;
            int numPoints = 4;
            SVGVector2[] tmpPoints = {c0,c1,c2,c3};
            float oneDist = 1.0f / accuracy;

            //for bezier
            for (int i = 1; i < 2; i++)
            {
                p1 = tmpPoints[i];
                p2 = tmpPoints[i + 1];
                if (i + 2 < numPoints)
                {
                    p3 = tmpPoints[i + 2];
                }
                else
                {
                    p3 = p2 * 2.0 - p1;
                }
                if (i == 0)
                {
                    p0 = p1 * 2.0 - p2;
                }
                else
                {
                    p0 = tmpPoints[i - 1];
                }
                int dupLength=0;
                dupLength = 1;
                for (int j = 0; j < accuracy+dupLength; j++)
                {
                    float t = (float)(j) * oneDist;
                    float rt = 1.0f - t;
                    SVGVector2 p = p3 * t * t * t + p2 * 3.0 * t * t * rt + p1 * 3.0 * t * rt * rt + p0 * rt * rt * rt;
                    bsprinePoints.Add(p);
                }
            }

            return bsprinePoints;
        }

        /// <summary>
        /// Samples the quadratic Bézier c0, c1, c2 at accuracy + 1 evenly spaced values of t from 0
        /// to 1; at t = 0.5 the point is (c0 + 2·c1 + c2)/4.
        /// </summary>
        static private List<SVGVector2> GetQuadBsprinePoints(int accuracy, SVGVector2 c0, SVGVector2 c1, SVGVector2 c2)
        {
            List<SVGVector2> quadPoints = new List<SVGVector2>();

            float oneDist = 1f / accuracy;

            for (int i = 0; i < accuracy + 1; i++)
            {
                float t = (float)(i) * oneDist;
                float rt = 1.0f - t;
                SVGVector2 p = c2 * t * t + c1 * 2.0 * t * rt + c0 * rt * rt;
                quadPoints.Add(p);
            }


            return quadPoints;
        }
        
        /// <summary>
        /// Each path point command adds points to the current polygon; Z, or an M after drawn
        /// points, closes it and starts another with the same style.
        /// </summary>
        public List<SVGGPolygon> ConvertToPolygon(int accuracy)
        {
            List<SVGGPolygon> retPolys = new List<SVGGPolygon>();
            SVGGPolygon poly = new SVGGPolygon();
            poly.style = style;
            // Start of the current subpath; Z moves the current point back here.
            SVGVector2 pathPoint=new SVGVector2();
            // The current point that relative coordinates and curves start from; it begins at
            // (0,0).
            SVGVector2 lastPoint=new SVGVector2();
            // The second control point of the last C or S, or the control point of the last Q or
            // T; S and T reflect it through the current point.
            SVGVector2 redirectPoint = new SVGVector2();

            foreach(SVGPathPoint p in points)
            {
                switch (p.command)
                {
                    case SVGPathCommand.M:
                        if (poly.points.Count > 0)
                        {
                            retPolys.Add(poly);
                            poly = new SVGGPolygon();
                            poly.style = style;
                        }
                        // A relative move adds to the current point, so after "M10 10 m5 0" the
                        // new subpath starts at (15,10).
                        if (p.relative) lastPoint += p.Vector;
                        else lastPoint = p.Vector;
                        pathPoint = lastPoint;
                        poly.points.Add(lastPoint);
                        break;
                    case SVGPathCommand.L:
                        {
                            SVGVector2 pp = lastPoint;
                            if (p.relative) pp += p.Vector;
                            else pp = p.Vector;
                            poly.points.Add(pp);
                            lastPoint = pp;
                        }
                        break;
                    // H changes only x and V changes only y, keeping the other coordinate of the
                    // current point.
                    case SVGPathCommand.H:
                        {
                            SVGVector2 pp = lastPoint;
                            if (p.relative) pp.x += p.values[0];
                            else pp.x = p.values[0];
                            poly.points.Add(pp);
                            lastPoint = pp;
                        }
                        break;
                    case SVGPathCommand.V:
                        {
                            SVGVector2 pp = lastPoint;
                            if (p.relative) pp.y += p.values[0];
                            else pp.y = p.values[0];
                            poly.points.Add(pp);
                            lastPoint = pp;
                        }
                        break;
                    case SVGPathCommand.C:
                        {
                            // All three control points of a relative C are offsets from the same
                            // start point, not from each other.
                            SVGVector2 bsp1 = lastPoint;
                            SVGVector2 bsp2 = lastPoint;
                            SVGVector2 bsp3 = lastPoint;
                            if(p.relative)
                            {
                                bsp1+=p.GetVector(0);
                                bsp2+=p.GetVector(1);
                                bsp3+=p.GetVector(2);                                
                            }
                            else
                            {
                                bsp1=p.GetVector(0);
                                bsp2=p.GetVector(1);
                                bsp3=p.GetVector(2);
                            }
                            // The sampled list starts at t = 0, the current point itself, and ends
                            // on bsp3.
                            List<SVGVector2> bsPoints=GetBsprinePoints(accuracy , lastPoint , bsp1 , bsp2 , bsp3);
                            poly.points.AddRange(bsPoints);
                            redirectPoint = bsp2;
                            lastPoint = bsp3;
                        }
                        break;
                    case SVGPathCommand.S:
                        {
                            // The first control point is the previous second control point
                            // mirrored through the current point: with current point (10,0) and
                            // previous control (8,2) it is (12,-2).
                            SVGVector2 bsp0 = lastPoint+(lastPoint-redirectPoint);
                            SVGVector2 bsp1 = lastPoint;
                            SVGVector2 bsp2 = lastPoint;
                            if(p.relative)
                            {
                                bsp1+=p.GetVector(0);
                                bsp2+=p.GetVector(1);
                            }
                            else
                            {
                                bsp1=p.GetVector(0);
                                bsp2=p.GetVector(1);
                            }
                            List<SVGVector2> bsPoints=GetBsprinePoints(accuracy , lastPoint , bsp0 , bsp1 , bsp2);
                            poly.points.AddRange(bsPoints);
                            redirectPoint = bsp1;
                            lastPoint = bsp2;
                        }
                        break;
                    case SVGPathCommand.Q:
                        {
                            SVGVector2 bsp0 = lastPoint;
                            SVGVector2 bsp1 = lastPoint;
                            if (p.relative)
                            {
                                bsp0 += p.GetVector(0);
                                bsp1 += p.GetVector(1);
                            }
                            else
                            {
                                bsp0 = p.GetVector(0);
                                bsp1 = p.GetVector(1);
                            }
                            List<SVGVector2> bsPoints = GetQuadBsprinePoints(accuracy,lastPoint , bsp0 , bsp1);
                            poly.points.AddRange(bsPoints);
                            // Q stores its single control point for a following T to mirror.
                            redirectPoint = bsp0;
                            lastPoint = bsp1;
                        }
                        break;
                    case SVGPathCommand.T:
                        {
                            // The control point is mirrored as for S, and T stores it so that a
                            // run of T segments keeps reflecting.
                            SVGVector2 bsp0 = lastPoint+(lastPoint-redirectPoint);
                            SVGVector2 bsp1 = lastPoint;
                            if (p.relative)
                            {
                                bsp1 += p.GetVector(0);
                            }
                            else
                            {
                                bsp1 = p.GetVector(0);
                            }
                            List<SVGVector2> bsPoints = GetQuadBsprinePoints(accuracy , lastPoint , bsp0 , bsp1);
                            poly.points.AddRange(bsPoints);
                            redirectPoint = bsp0;
                            lastPoint = bsp1;
                        }
                        break;
                    case SVGPathCommand.A:
                        {
                            if (p.values.Count == 7)
                            {
                                float rx = p.values[0];
                                float ry = p.values[1];
                                float xrot = p.values[2];
                                float large = p.values[3];
                                float sweep = p.values[4];
                                float ax = p.values[5];
                                float ay = p.values[6];


                            }
                        }
                        break;
                    case SVGPathCommand.Z:
                        {
                            // Z ends the polygon even if it has no points yet, so two Z in a row
                            // add an empty polygon.
                            retPolys.Add(poly);
                            poly = new SVGGPolygon();
                            poly.style = style;
                            lastPoint = pathPoint;
                        }
                        break;
                }
            }

            // A last subpath without a Z is still returned, but only if it holds points.
            if (poly.points.Count > 0) retPolys.Add(poly);

            return retPolys;
        }
    }

    /// <summary>
    /// A closed outline as a list of points, with the style used to draw it.
    /// </summary>
    class SVGGPolygon
    {
        public string display;
        public List<SVGVector2> points=new List<SVGVector2>();
        public SVGStyle style=new SVGStyle();

        /// <summary>
        /// Splits on single spaces, then splits each token on commas; only tokens with exactly one
        /// comma count, so "10,20 30,40" gives two points while "10 20" gives none. A coordinate
        /// that fails to parse becomes 0.
        /// </summary>
        public static List<SVGVector2> ParsePoints(string s)
        {
            string[] pPoints = s.Split(' ');
            List<SVGVector2> retPoints = new List<SVGVector2>();
            foreach (string p in pPoints)
            {
                string[] xys = p.Split(',');
                if (xys.Length == 2)
                {
                    SVGVector2 v = new SVGVector2();
                    double.TryParse(xys[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v.x);
                    double.TryParse(xys[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v.y);
                    retPoints.Add(v);
                }
            }
            return retPoints;
        }

        //簡易版
        public int[] Triangulate()
        {
            // Uses ear clipping. indexs lists the remaining outline counter-clockwise, and each
            // pass tries the three consecutive entries at idx0, idx2 and idx1. A clipped ear adds
            // its triangle and removes its middle entry. Returns a flat array of point indices,
            // three per triangle, or an empty array for fewer than three points.
            List<int> indices = new List<int>();
            int totalPointNum = points.Count;
            if (totalPointNum < 3) return indices.ToArray();
            int[] indexs = new int[totalPointNum];
            // Normal is twice the signed area, positive for counter-clockwise outlines with y
            // pointing up; clockwise input is walked backward so every ear test can expect a left
            // turn. A unit square listed (0,0),(1,0),(1,1),(0,1) gives 2.
            if (Normal() > 0)
            {
                for (int i = 0; i < totalPointNum; i++)
                {
                    indexs[i] = i;
                }
            }
            else
            {
                for (int i = 0; i < totalPointNum; i++)
                {
                    indexs[i] = totalPointNum - 1 - i;
                }
            }
            // retry caps the number of failed attempts in a row and is reset to twice the
            // remaining count after each clip. Once fewer than three entries remain, no triple
            // turns left, so the count runs out and the loop ends.
            int retry = totalPointNum;
            int idx2 = totalPointNum - 1;
            while (totalPointNum > 0)
            {
                if (retry <= 0) break;
                retry--;
                // After a failed test the triple moves forward by one; after a clip it starts at
                // the vertex that followed the removed tip, which has shifted into that tip's
                // slot.
                int idx0 = idx2%totalPointNum;
                idx2 = (idx0+1)%totalPointNum;
                int idx1 = (idx2+1)%totalPointNum;
                if (Snip(idx0, idx2, idx1, totalPointNum, indexs))
                {
                    int indices0 = indexs[idx0];
                    int indices2 = indexs[idx2];
                    int indices1 = indexs[idx1];
                    indices.Add(indices0); indices.Add(indices2); indices.Add(indices1);
                    int j = idx2;
                    // Shifts the later entries down one place to drop the ear tip.
                    for (int i = idx2+1; i < totalPointNum; i++)
                    {
                        indexs[j] = indexs[i];
                        j++;
                    }
                    totalPointNum--;
                    retry = 2 * totalPointNum;
                }
                else
                {
                    UnityEngine.Debug.Log("FAIL " + idx0 + ":" + idx2 + ":" + idx1);
                }
            }

            // Reversing the whole list also reverses each triple, so triangles come out clockwise
            // in the point coordinates.
            indices.Reverse();
            return indices.ToArray();
        }

        /// <summary>
        /// The shoelace sum without the final halving; the (p + 1) % n wrap closes the outline.
        /// </summary>
        private double Normal()
        {
            int n = points.Count;
            double A = 0.0f;
            for (int p = 0; p < n; p++)
            {
                SVGVector2 p0 = points[p];
                SVGVector2 p1 = points[(p + 1) % n];
                A += p0.x * p1.y - p1.x * p0.y;
            }

            return A;
        }

        /// <summary>
        /// True when points idx0, idx1 and idx2 turn strictly left (a positive cross product) and
        /// no other remaining point lies inside or on the triangle. Collinear triples are rejected,
        /// and a repeated coordinate elsewhere in the outline lies on the triangle and blocks it.
        /// </summary>
        private bool Snip(int idx0, int idx1, int idx2, int num, int[] indices)
        {
            SVGVector2 p0 = points[indices[idx0]];
            SVGVector2 p1 = points[indices[idx1]];
            SVGVector2 p2 = points[indices[idx2]];
            if (0.0f < (p1.x - p0.x) * (p2.y - p0.y) - (p1.y - p0.y) * (p2.x - p0.x))
            {
                for (int j = 0; j < num; ++j)
                {
                    if (j == idx0 || j == idx1 || j == idx2) continue;

                    SVGVector2 checkP = points[indices[j]];
                    if (IsInside(p0, p1, p2, checkP))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        //三角形の内部にあるかどうか
        private bool IsInside(SVGVector2 p0, SVGVector2 p1, SVGVector2 p2, SVGVector2 checkP)
        {
            // checkP must lie left of, or on, each edge p0→p1, p1→p2 and p2→p0; this matches the
            // counter-clockwise triangles Snip passes, so points on an edge count as inside.
            SVGVector2 v1, v2, v3, v4, v5, v6;
            double c1, c2, c3;

            v1 = p1 - p0;
            v2 = p2 - p1;
            v3 = p0 - p2;
            v4 = checkP-p0;
            v5 = checkP-p1;
            v6 = checkP-p2;
            c1 = v1.x * v4.y - v1.y * v4.x;		// 計算1
            c2 = v2.x * v5.y - v2.y * v5.x;		// 計算2
            c3 = v3.x * v6.y - v3.y * v6.x;		// 計算3
            return (c1 >= 0 && c2 >= 0 && c3 >= 0);
        }

    }

    /// <summary>
    /// Drawing style whose defaults are no fill, a stroke of width 1 and white colors from
    /// SVGColor's defaults; later AddParse calls overwrite earlier values.
    /// </summary>
    class SVGStyle
    {
        public bool isFill = false;
        public SVGColor fillColor = new SVGColor();
        public bool isStroke = true;
        public SVGColor strokeColor = new SVGColor();
        public double strokeWidth = 1.0;
        public enum FillRule
        {
            nonzero,
            evenodd
        }
        public FillRule fillRule;

        private static Dictionary<string, int> conversionMap;
        private static Dictionary<string, int> unitMap;

        /// <summary>
        /// Applies one property. "none" turns fill or stroke off and keeps the old color; a
        /// stroke-width that fails to parse and an unknown fill-rule leave the value unchanged, and
        /// other names are ignored.
        /// </summary>
        public void AddParse(string name, string value)
        {
            switch (name)
            {
                case "fill":
                    if (value != "none")
                    {
                        fillColor = SVGColor.Parse(value);
                        isFill = true;
                    }
                    else isFill = false;
                    break;
                case "stroke-width":
                    float width;
                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out width)) strokeWidth = width;
                    break;
                case "stroke":
                    if (value != "none")
                    {
                        strokeColor = SVGColor.Parse(value);
                        isStroke = true;
                    }
                    else isStroke = false;
                    break;
                case "fill-rule":
                    switch (value)
                    {
                        case "nonzero":
                            fillRule = FillRule.nonzero;
                            break;
                        case "evenodd":
                            fillRule = FillRule.evenodd;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Trims only space characters from both ends; tabs and newlines stay.
        /// </summary>
        private string RemoveSpace(string s)
        {
            while (s.Length > 0)
            {
                if (s[0] == ' ') s = s.Substring(1);
                else break;
            }
            while (s.Length > 0)
            {
                if (s[s.Length - 1] == ' ') s = s.Substring(0, s.Length - 1);
                else break;
            }
            return s;
        }

        /// <summary>
        /// Reads a style string such as "fill:#ff0000; stroke:none". Entries are split on ';' and
        /// then on ':', and an entry without exactly one ':' is skipped, including the empty entry
        /// after a trailing ';'.
        /// </summary>
        public void AddParse(string style)
        {
            if (string.IsNullOrEmpty(style)) return;
            string[] elements = style.Split(';');
            foreach (string addPara in elements)
            {
                string[] pairs = addPara.Split(':');
                if (pairs.Length == 2)
                {
                    AddParse(RemoveSpace(pairs[0]), RemoveSpace(pairs[1]));
                }
            }
        }
    }

    class SVGPath
    {
        public string id;
        public string d;
    }
}
