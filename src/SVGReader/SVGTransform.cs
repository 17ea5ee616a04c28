/*
 * Parses an SVG transform string into an ordered list of steps and combines them into a single
 * SVGMatrix. Parse reads each name(args) group in turn, converts degrees to radians and expands a
 * rotate with a center into three steps. Matrix multiplies the steps so that the last one listed
 * acts first on a point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SVGReader
{
    class SVGTransform
    {
        /// <summary>
        /// Steps in the order they appear in the text.
        /// </summary>
        public List<SVGFormElement> TransformList = new List<SVGFormElement>();

        public SVGMatrix Matrix
        {
            get
            {
                // The rightmost step acts first on a point, as in SVG.
                var m = new SVGMatrix();
                foreach (var ts in TransformList)
                {
                    // Putting the new step on the left makes it act before all earlier ones. For
                    // "translate(10,0) scale(2)", a point (1,0) is first scaled to (2,0) and then
                    // moved to (12,0).
                    m = ts.Matrix * m;
                }
                return m;
            }
        }

        public static SVGTransform Parse(string s)
        {
            string keyMatrix = "matrix";
            string keyTranslate = "translate";
            string keyScale = "scale";
            string keyRotate = "rotate";
            string keySkewX = "skewX";
            string keySkewY = "skewY";
            string keyOpen = "(";
            string keyClose = ")";

            var ret = new SVGTransform();
            // Each pass either consumes one group or drops one character. A group is handled only
            // when its name starts the remaining text; otherwise characters before it, such as
            // spaces or commas, are dropped one at a time until it does.
            while (s.Length > 0)
            {
                // f and t are the first '(' and ')' in the remaining text; a ')' before the next
                // '(', as left behind by the previous group, falls to the final else and is
                // dropped.
                var f = s.IndexOf(keyOpen);
                var t = s.IndexOf(keyClose);
                if (f != -1 && t != -1 && f < t)
                {
                    var p = s.Substring(f + 1, t - f - 1);
                    // Arguments may be separated by spaces, commas or both.
                    var pp = p.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // An argument count other than those handled is ignored without error, while a
                    // malformed number makes double.Parse throw FormatException.
                    if (s.IndexOf(keyMatrix) == 0)
                    {
                        if (pp.Length == 6)
                        {
                            var m = new SVGMatrix(
                                double.Parse(pp[0], CultureInfo.InvariantCulture),
                                double.Parse(pp[1], CultureInfo.InvariantCulture),
                                double.Parse(pp[2], CultureInfo.InvariantCulture),
                                double.Parse(pp[3], CultureInfo.InvariantCulture),
                                double.Parse(pp[4], CultureInfo.InvariantCulture),
                                double.Parse(pp[5], CultureInfo.InvariantCulture)
                                );
                            ret.TransformList.Add(m);
                        }
                    }
                    else if (s.IndexOf(keyTranslate) == 0)
                    {
                        // translate(tx) means ty = 0.
                        if (pp.Length == 1)
                        {
                            var m = SVGMatrix.CreateTranslate(new SVGVector2(
                                double.Parse(pp[0], CultureInfo.InvariantCulture),
                                0.0
                                ));
                            ret.TransformList.Add(m);
                        }
                        else if (pp.Length == 2)
                        {
                            var m = SVGMatrix.CreateTranslate(new SVGVector2(
                                double.Parse(pp[0], CultureInfo.InvariantCulture),
                                double.Parse(pp[1], CultureInfo.InvariantCulture)
                                ));
                            ret.TransformList.Add(m);
                        }
                    }
                    else if (s.IndexOf(keyScale) == 0)
                    {
                        // scale(s) uses s for both axes.
                        if (pp.Length == 1)
                        {
                            var m = SVGMatrix.CreateScale(new SVGVector2(
                                double.Parse(pp[0], CultureInfo.InvariantCulture),
                                double.Parse(pp[0], CultureInfo.InvariantCulture)
                                ));
                            ret.TransformList.Add(m);
                        }
                        else if (pp.Length == 2)
                        {
                            var m = SVGMatrix.CreateScale(new SVGVector2(
                                double.Parse(pp[0], CultureInfo.InvariantCulture),
                                double.Parse(pp[1], CultureInfo.InvariantCulture)
                                ));
                            ret.TransformList.Add(m);
                        }
                    }
                    else if (s.IndexOf(keyRotate) == 0)
                    {
                        if (pp.Length == 1)
                        {
                            // Angles in the text are in degrees.
                            var m = SVGMatrix.CreateRotate(double.Parse(pp[0], CultureInfo.InvariantCulture) * (System.Math.PI / 180.0));
                            ret.TransformList.Add(m);
                        }
                        else if (pp.Length == 3)
                        {
                            // rotate(a, cx, cy) becomes translate(cx,cy), rotate(a),
                            // translate(-cx,-cy). Because Matrix applies the last step first,
                            // points move so the center sits at the origin, turn, and then move
                            // back.
                            ret.TransformList.Add(SVGMatrix.CreateTranslate(new SVGVector2(
                                double.Parse(pp[1], CultureInfo.InvariantCulture),
                                double.Parse(pp[2], CultureInfo.InvariantCulture)
                                )));
                            ret.TransformList.Add(SVGMatrix.CreateRotate(double.Parse(pp[0], CultureInfo.InvariantCulture) * (System.Math.PI / 180.0)));
                            ret.TransformList.Add(SVGMatrix.CreateTranslate(new SVGVector2(
                                -double.Parse(pp[1], CultureInfo.InvariantCulture),
                                -double.Parse(pp[2], CultureInfo.InvariantCulture)
                                )));
                        }
                    }
                    else if (s.IndexOf(keySkewX) == 0)
                    {
                        if (pp.Length == 1)
                        {
                            var m = SVGMatrix.CreateSkewX(double.Parse(pp[0], CultureInfo.InvariantCulture) * (System.Math.PI / 180.0));
                            ret.TransformList.Add(m);
                        }
                    }
                    else if (s.IndexOf(keySkewY) == 0)
                    {
                        if (pp.Length == 1)
                        {
                            var m = SVGMatrix.CreateSkewY(double.Parse(pp[0], CultureInfo.InvariantCulture) * (System.Math.PI / 180.0));
                            ret.TransformList.Add(m);
                        }
                    }
                    else
                    {
                        // When no known name starts the text, one character is dropped and the
                        // search repeats.
                        s = s.Substring(1);
                        continue;
                    }
                    // Continues from the ')' of this group, which the next pass drops.
                    s = s.Substring(t);
                }
                else
                {
                    s = s.Substring(1);
                }
            }
            return ret;
        }
    }
}
