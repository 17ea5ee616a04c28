/*
 * Holds plain numeric rectangles and RGBA colors. SVGRect.Parse reads four numbers, such as a
 * viewBox, and SVGColor stores bytes from 0 to 255, handing color strings to
 * SVGColorTrans.FromHtml.
 */
using System;
using System.Globalization;

namespace SVGReader
{
    class SVGRect
    {
        public double x;
        public double y;
        public double width;
        public double height;

        /// <summary>
        /// Expects four numbers "x y width height" separated by spaces or commas; fewer parts throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static SVGRect Parse(string s)
        {
            // Runs of spaces and commas count as one separator, so "0, 0 100 50" gives x 0, y 0,
            // width 100 and height 50; parts past the fourth are ignored.
            string[] sSizes = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            SVGRect retRect = new SVGRect();
            retRect.x = double.Parse(sSizes[0], CultureInfo.InvariantCulture);
            retRect.y = double.Parse(sSizes[1], CultureInfo.InvariantCulture);
            retRect.width = double.Parse(sSizes[2], CultureInfo.InvariantCulture);
            retRect.height = double.Parse(sSizes[3], CultureInfo.InvariantCulture);
            return retRect;
        }
    }

    class SVGColor
    {
        /// <summary>
        /// A default color is opaque white.
        /// </summary>
        public byte r = 255;
        public byte g = 255;
        public byte b = 255;
        public byte a = 255;

        public SVGColor()
        { }

        /// <summary>
        /// Components are expected in the range 0 to 1 and are scaled by 255 with truncation, so
        /// 0.5 becomes 127.
        /// </summary>
        public SVGColor(float _r, float _g, float _b)
        {
            r = (byte)(_r * 255.0f);
            g = (byte)(_g * 255.0f);
            b = (byte)(_b * 255.0f);
            a = 255;
        }

        public SVGColor(byte _r, byte _g, byte _b, byte _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        public static SVGColor Parse(string s)
        {
            return SVGColorTrans.FromHtml(s);
        }

    }
}
