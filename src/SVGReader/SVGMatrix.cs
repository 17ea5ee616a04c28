/*
 * Represents 2D affine transforms as 2×3 matrices applied to row vectors, x' = x·M11 + y·M21 + M31
 * and y' = x·M12 + y·M22 + M32, as SVGVector2.Transform does. Factory methods build the basic SVG
 * steps and the product composes them; SVGFormElement lets SVGTransform store any step by the
 * matrix it yields.
 */
namespace SVGReader
{
    abstract class SVGFormElement
    {
        public abstract SVGMatrix Matrix
        {
            get;
        }
    }

    class SVGMatrix : SVGFormElement
    {
        public double M11;
        public double M12;
        public double M21;
        public double M22;
        public double M31;
        public double M32;

        /// <summary>
        /// One shared instance; its fields are public, so writing to the object Identity returns
        /// changes it for every later caller.
        /// </summary>
        static private SVGMatrix _identity = new SVGMatrix();

        public SVGMatrix()
        {
            M11 = 1.0;
            M12 = 0.0;
            M21 = 0.0;
            M22 = 1.0;
            M31 = 0.0;
            M32 = 0.0;
        }

        public SVGMatrix(double m11, double m12, double m21, double m22, double m31, double m32)
        {
            this.M11 = m11;
            this.M12 = m12;
            this.M21 = m21;
            this.M22 = m22;
            this.M31 = m31;
            this.M32 = m32;
        }

        static public SVGMatrix Identity
        {
            get { return _identity; }
        }

        public override SVGMatrix Matrix
        {
            get { return this; }
        }

        static public SVGMatrix CreateTranslate(SVGVector2 v)
        {
            return new SVGMatrix { M31 = v.x, M32 = v.y };
        }

        static public SVGMatrix CreateScale(SVGVector2 v)
        {
            return new SVGMatrix { M11 = v.x, M22 = v.y };
        }

        static public SVGMatrix CreateRotate(double radian)
        {
            SVGMatrix mtx = new SVGMatrix();
            // With points as row vectors (x' = x*M11 + y*M21), M12 = sin and M21 = -sin turn x
            // toward y, as SVG's rotate does.
            mtx.M11 = System.Math.Cos(radian);
            mtx.M12 = System.Math.Sin(radian);
            mtx.M21 = -mtx.M12;
            mtx.M22 = mtx.M11;
            return mtx;
        }

        /// <summary>
        /// Skew angles are in radians; SVGTransform converts degrees before calling.
        /// </summary>
        static public SVGMatrix CreateSkewX(double radian)
        {
            return new SVGMatrix { M21 = System.Math.Tan(radian) };
        }

        static public SVGMatrix CreateSkewY(double radian)
        {
            return new SVGMatrix { M12 = System.Math.Tan(radian) };
        }

        /// <summary>
        /// The result applies a first and then b. For example, translate(5,0) * scale(2,2) has M11
        /// = 2 and M31 = 5·2 = 10, so x = 1 maps to (1 + 5)·2 = 12.
        /// </summary>
        static public SVGMatrix operator *(SVGMatrix a, SVGMatrix b)
        {
            SVGMatrix ret = new SVGMatrix();

            ret.M11 = a.M11 * b.M11 + a.M12 * b.M21;
            ret.M12 = a.M11 * b.M12 + a.M12 * b.M22;
            ret.M21 = a.M21 * b.M11 + a.M22 * b.M21;
            ret.M22 = a.M21 * b.M12 + a.M22 * b.M22;
            ret.M31 = a.M31 * b.M11 + a.M32 * b.M21 + b.M31;
            ret.M32 = a.M31 * b.M12 + a.M32 * b.M22 + b.M32;

            return ret;
        }
    }
}
