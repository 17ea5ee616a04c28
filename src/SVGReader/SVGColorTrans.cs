using System;
using System.Drawing;
using System.Globalization;

namespace SVGReader
{
    /// <summary>
    /// Reads an SVG colour value: "#rrggbb", "#rgb", a colour name or "rgb(r, g, b)".
    /// Any other paint value (url(#id), currentColor …) gives the default colour.
    /// </summary>
    static class SVGColorTrans
    {
        public static SVGColor FromHtml(string s)
        {
            try
            {
                s = s.Trim();
                if (s.StartsWith("rgb("))
                {
                    var pp = s.Substring(4, s.IndexOf(')') - 4).Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var c = new byte[3];
                    for (int i = 0; i < 3; i++)
                    {
                        c[i] = pp[i].EndsWith("%") ? (byte)Math.Round(double.Parse(pp[i].TrimEnd('%'), CultureInfo.InvariantCulture) * 2.55) : byte.Parse(pp[i]);
                    }
                    return new SVGColor(c[0], c[1], c[2], 255);
                }
                Color col = ColorTranslator.FromHtml(s);
                return new SVGColor(col.R, col.G, col.B, col.A);
            }
            catch (Exception)
            {
                return new SVGColor();
            }
        }
    }
}
