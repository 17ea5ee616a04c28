/*
 * Provides the double-precision 2D vector used throughout the reader, plus the rect and circle
 * shapes that flatten into polygons. SVGVector2 supplies arithmetic, a matrix transform,
 * conversion to a Unity Vector3 and a segment crossing test. SVGGRect and SVGGCircle resolve their
 * sizes through SVGUnitSize.GetPixel against a reference rect and each return one polygon in a
 * list, which shares their style object.
 */
using System;
using System.Collections.Generic;

namespace SVGReader
{
    struct SVGVector2
    {
        public SVGVector2(double _x , double _y)
        {
            x = _x;
            y = _y;
        }
        public double x;
        public double y;
        static SVGVector2 _zero=new SVGVector2();
        /// <summary>
        /// Casts both coordinates to float and leaves z at 0.
        /// </summary>
        public UnityEngine.Vector3 vector3{
            get{
                UnityEngine.Vector3 v=UnityEngine.Vector3.zero;
                v.x=(float)x;
                v.y=(float)y;
                return v;
            }
        }

        public override string ToString()
        {
            return " x"+x.ToString()+":y"+y.ToString()+" ";
        }

        public static SVGVector2 Zero
        {
            get{ return _zero; }
        }

        /// <summary>
        /// Uses row-vector form: (x, y, 1) times the matrix, so M31 and M32 are the translation.
        /// </summary>
        public static SVGVector2 Transform(SVGVector2 v , SVGMatrix m)
        {
            double srcX = v.x;
            v.x = m.M11*srcX+m.M21*v.y+m.M31;
            v.y = m.M12*srcX+m.M22*v.y+m.M32;
            return v;
        }

        public double Length
        {
            get{
                return System.Math.Sqrt(x*x+y*y);
            }
        }

        /// <summary>
        /// Divides by the length, so a zero vector gives NaN coordinates.
        /// </summary>
        public SVGVector2 Normalized
        {
            get{
                SVGVector2 normalized = this;
                double length = this.Length;
                normalized.x /= length;
                normalized.y /= length;
                return normalized;
            }
        }

        public static double Dot(SVGVector2 a , SVGVector2 b)
        {
            return a.x*b.x + a.y*b.y;
        }

        /// <summary>
        /// Tests whether segment t0–t1 crosses segment p0–p1, building p's unit direction and its
        /// left perpendicular before the overload does the work.
        /// </summary>
        public static bool CheckCrossPoint(SVGVector2 p0 , SVGVector2 p1 , SVGVector2 t0 , SVGVector2 t1 , out SVGVector2 crossPoint)
        {
            SVGVector2 dirP = p1-p0;
            double nomalLength = dirP.Length;
            dirP = dirP.Normalized;
            SVGVector2 dirPC = SVGVector2.Zero;
            dirPC.x = -dirP.y;
            dirPC.y = dirP.x;

            return CheckCrossPoint( p0 , p1 , dirP , nomalLength , dirPC , t0 , t1 , out crossPoint);
        }

        /// <summary>
        /// dotC0 and dotC1 are the signed distances of t0 and t1 from the line through p0, measured
        /// along dirPC. They must have strictly opposite signs, and the crossing found by
        /// interpolating between them must project strictly between 0 and dirPLen along dirPN;
        /// touching an end or the line counts as no crossing. For p0 (0,0), p1 (2,0), t0 (1,-1) and
        /// t1 (1,1), the distances are -1 and 1, crossPoint is (1,0) and the projection is 1, so
        /// the result is true. If only the range check fails, crossPoint still holds the
        /// intersection with the line.
        /// </summary>
        public static bool CheckCrossPoint(SVGVector2 p0 , SVGVector2 p1 , SVGVector2 dirPN , double dirPLen , SVGVector2 dirPC , SVGVector2 t0 , SVGVector2 t1 , out SVGVector2 crossPoint)
        {
            crossPoint = SVGVector2.Zero;
            SVGVector2 dirT = t1-t0;
            double dotC0 = Dot(t0-p0 , dirPC);
            double dotC1 = Dot(t1-p0 , dirPC);
            double dotDistance = System.Math.Abs(dotC0-dotC1);
            if(dotC0<0 && dotC1>0)
            {
                crossPoint = t0+dirT*(System.Math.Abs(dotC0)/dotDistance);
                double dotN = Dot(crossPoint-p0 , dirPN);
                if(dotN>0 && dotN<dirPLen)return true;
            }
            else if(dotC0>0 && dotC1<0)
            {
                crossPoint = t1-dirT*(System.Math.Abs(dotC1)/dotDistance);
                double dotN = Dot(crossPoint-p0 , dirPN);
                if(dotN>0 && dotN<dirPLen)return true;
            }
            return false;
        }

        public static SVGVector2 operator+(SVGVector2 a , SVGVector2 b)
        {
            a.x += b.x;
            a.y += b.y;
            return a;
        }
        public static SVGVector2 operator-(SVGVector2 a , SVGVector2 b)
        {
            a.x -= b.x;
            a.y -= b.y;
            return a;
        }
        /// <summary>
        /// A component-wise product, not a dot product.
        /// </summary>
        public static SVGVector2 operator*(SVGVector2 a , SVGVector2 b)
        {
            a.x *= b.x;
            a.y *= b.y;
            return a;
        }

        public static SVGVector2 operator*(SVGVector2 a , double b)
        {
            a.x *= b;
            a.y *= b;
            return a;
        }
    }

    class SVGGRect
    {
        public SVGUnitSize x;
        public SVGUnitSize y;
        public SVGUnitSize width;
        public SVGUnitSize height;
        public SVGStyle style=new SVGStyle();

        /// <summary>
        /// Corners run (x,y), (x+w,y), (x+w,y+h), (x,y+h); the true flag marks y and height values
        /// and false marks x and width. With positive sizes this order has positive signed area, so
        /// Triangulate keeps the index order.
        /// </summary>
        public List<SVGGPolygon> ConvertToPolygon(SVGRect rect)
        {
            List<SVGGPolygon> ret = new List<SVGGPolygon >();

            SVGGPolygon poly=new SVGGPolygon();
            poly.style = style;
            poly.points.Add(new SVGVector2(SVGUnitSize.GetPixel(x,rect,false), SVGUnitSize.GetPixel(y,rect,true)));
            poly.points.Add(new SVGVector2(SVGUnitSize.GetPixel(x,rect,false)+SVGUnitSize.GetPixel(width,rect,false), SVGUnitSize.GetPixel(y,rect,true)));
            poly.points.Add(new SVGVector2(SVGUnitSize.GetPixel(x,rect,false)+SVGUnitSize.GetPixel(width,rect,false),
                SVGUnitSize.GetPixel(y,rect,true)+SVGUnitSize.GetPixel(height,rect,true)));
            poly.points.Add(new SVGVector2(SVGUnitSize.GetPixel(x,rect,false), SVGUnitSize.GetPixel(y,rect,true)+SVGUnitSize.GetPixel(height,rect,true)));

            ret.Add(poly);
            return ret;
        }

    }

    class SVGGCircle
    {
        public SVGUnitSize cx;
        public SVGUnitSize cy;
        public SVGUnitSize r;
        public SVGStyle style = new SVGStyle();

        /// <summary>
        /// Places accuracy points evenly by angle, starting at (cx + r, cy) and turning toward +y,
        /// without repeating the first point; accuracy 4 gives (cx+r,cy), (cx,cy+r), (cx-r,cy),
        /// (cx,cy-r). The radius is resolved with the false flag, as x is.
        /// </summary>
        public List<SVGGPolygon> ConvertToPolygon(SVGRect rect, int accuracy)
        {
            List<SVGGPolygon> ret = new List<SVGGPolygon>();
            SVGGPolygon poly = new SVGGPolygon();
            poly.style = style;

            double cxs = SVGUnitSize.GetPixel(cx, rect, false);
            double cys = SVGUnitSize.GetPixel(cy, rect, true);
            double rs = SVGUnitSize.GetPixel(r, rect, false);

            for (int i = 0; i < accuracy; i++)
            {
                double p = ((double)i / (double)accuracy) * System.Math.PI*2.0;
                SVGVector2 v2 = new SVGVector2(System.Math.Cos(p)*rs + cxs, System.Math.Sin(p)*rs + cys);
                poly.points.Add(v2);
            }
            ret.Add(poly);
            return ret;
        }
    }
}
