/*
 * Plane held as a Normal and an offset D. The three-point constructor normalizes the cross product
 * and sets D so that points on the plane give Dot + D = 0; DotCoordinate leaves D out.
 */
using System;

namespace SydeZa
{
    public struct PlaneF
    {
        public float D;
        public Float3 Normal;
        public PlaneF(Float3 normal, float d)
        {
            Normal = normal;
            D = d;
        }

        public PlaneF(Float3 point1, Float3 point2, Float3 point3)
        {
            Normal = Float3.Cross(point2 - point1, point3 - point1);
            Normal.Normalize();
            D = -Float3.Dot(point1, Normal);
        }

        public float DotCoordinate(Float3 value)
        {
            return Float3.Dot(Normal, value);
        }
    }
}
