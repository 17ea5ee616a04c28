/*
 * Holds a length read from an SVG attribute as a number plus a unit, and converts it to pixels at
 * 96 per inch.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SVGReader
{
    class SVGUnitSize
    {
        public enum UnitType
        {
            None,
            em,
            ex,
            px,
            inches,
            cm,
            mm,
            points,
            picas,
            percent,
        }

        public UnitType Type = UnitType.None;
        public double Value;

        /// <summary>
        /// Splits the text where the number ends and maps the rest to a unit. For example, "12.5px"
        /// becomes px with 12.5. In "1em" the e is followed by m, not a digit or sign, so it ends
        /// the number and gives em with 1.
        /// </summary>
        public static SVGUnitSize Parse(string s)
        {
            SVGUnitSize ret = new SVGUnitSize();
            ret.Type = UnitType.None;
            { // 数値から抜き出し
                int p = -1;
                // The number ends at the first character that is not a digit, ".", a sign or
                // an exponent, so "-5" or "1e3" are read as numbers.
                for (int i = 0; i < s.Length; i++)
                {
                    char pp = s[i];
                    if (pp < '0' || pp > '9')
                    {
                        if (pp != '.'
                            && !((pp == '-' || pp == '+') && (i == 0 || s[i - 1] == 'e' || s[i - 1] == 'E'))
                            && !((pp == 'e' || pp == 'E') && i > 0 && i + 1 < s.Length
                                && ((s[i + 1] >= '0' && s[i + 1] <= '9') || s[i + 1] == '-' || s[i + 1] == '+')))
                        {
                            p = i;
                            break;
                        }
                    }
                }
                if (p != -1)
                {
                    var unit = s.Substring(p);
                    // Units are matched exactly and case-sensitively. "PX" or "foo" leaves the
                    // Type as None, which GetPixel returns as the bare number.
                    switch (unit)
                    {
                        case "em":
                            ret.Type = UnitType.em;
                            break;

                        case "ex":
                            ret.Type = UnitType.ex;
                            break;

                        case "px":
                            ret.Type = UnitType.px;
                            break;

                        case "in":
                            ret.Type = UnitType.inches;
                            break;

                        case "cm":
                            ret.Type = UnitType.cm;
                            break;

                        case "mm":
                            ret.Type = UnitType.mm;
                            break;

                        case "pt":
                            ret.Type = UnitType.points;
                            break;

                        case "pc":
                            ret.Type = UnitType.picas;
                            break;

                        case "%":
                            ret.Type = UnitType.percent;
                            break;

                    }
                }
                else
                {
                    // Text with no unit counts as pixels and is taken whole as the number, so "10"
                    // becomes px with 10.
                    ret.Type = UnitType.px;
                    p = s.Length;
                }
                {
                    // If the number part does not parse, TryParse leaves Value at 0. An empty
                    // string therefore gives px with 0. InvariantCulture makes "." the decimal
                    // separator on any system locale.
                    if (double.TryParse(s.Substring(0, p), NumberStyles.Float, CultureInfo.InvariantCulture, out ret.Value))
                    {

                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 for a null size and otherwise a pixel count. The size rect and the vertical
        /// flag are used only for percent values.
        /// </summary>
        public static double GetPixel(SVGUnitSize value, SVGRect size, bool vertical)
        {
            if (value == null)
            {
                return 0;
            }
            // 1pointは1/72インチ
            // 基準を96DPIとして計算
            // http://www.w3.org/Style/css3-units/more-about
            const int dpi = 96;

            switch (value.Type)
            {
                case UnitType.em:
                    {
                        // One em is taken as 9 points. For example, 2em is 18pt, and 18 / 72 * 96
                        // gives 24 px.
                        float wp = (float)(value.Value * 9);// 9point        
                        return wp / 72 * dpi;
                    }

                case UnitType.cm:
                    // 2.54 cm is one inch, so 2.54cm gives 96 px, and 25.4mm below gives the same.
                    return (float)(value.Value / 2.54 * dpi);

                case UnitType.inches:
                    return value.Value * dpi;

                case UnitType.mm:
                    return (value.Value / 10.0) / 2.54 * dpi;

                case UnitType.picas:
                    // One pica is 12 points, so 1pc gives 12 / 72 * 96 = 16 px, and 72pt gives 96
                    // px.
                    return (value.Value * 12 / 72.0) * dpi;

                case UnitType.points:
                    return (value.Value / 72.0) * dpi;

                case UnitType.px:
                    return value.Value;

                case UnitType.percent:
                    // A percent uses the reference height when vertical is true and the width
                    // otherwise. For example, 50% of a width of 200 gives 100. With no reference
                    // size the value drops to the end and is returned unchanged.
                    if (size != null)
                    {
                        return (vertical ? size.height : size.width) / 100.0 * value.Value;
                    }
                    break;
            }
            return value.Value;
        }
    }

}
