/*
 * Represents a four-component float vector with shared constant vectors, per-component clamping
 * and component-wise arithmetic operators. Every operation builds a new value and leaves its
 * operands unchanged. Clamp hands each component to FloatUtil.Clamp, so it behaves the same way
 * when a minimum exceeds its maximum. Multiplication and division between two Float4 values work
 * per component; they are not dot or cross products.
 */
using System;
using UnityEngine;
using BYTE = System.Byte;


namespace SydeZa
{
    public struct Float4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Float4(float x, float y, float z, float w)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }

        public Float4(float v)
        {
            this.X = this.Y = this.Z = this.W = v;
        }

        /// <summary>
        /// The parameterless constructor leaves every component at zero. The properties below
        /// return these fields by value, so changing a returned copy never alters the shared
        /// constant.
        /// </summary>
        static Float4 _zero = new Float4();
        static Float4 _one = new Float4(1);
        static Float4 _unitX = new Float4(1, 0, 0, 0);
        static Float4 _unitY = new Float4(0, 1, 0, 0);
        static Float4 _unitZ = new Float4(0, 0, 1, 0);
        static Float4 _unitW = new Float4(0, 0, 0, 1);

        public static Float4 Zero { get { return Float4._zero; } }
        public static Float4 One { get { return Float4._one; } }
        public static Float4 UnitX { get { return Float4._unitX; } }
        public static Float4 UnitY { get { return Float4._unitY; } }
        public static Float4 UnitZ { get { return Float4._unitZ; } }
        public static Float4 UnitW { get { return Float4._unitW; } }

        /// <summary>
        /// The parameter v is a copy, so overwriting its components returns the clamped result
        /// without touching the caller's value; for example, (5, -2, 0.5, 9) clamped to [0, 1] on
        /// each axis gives (1, 0, 0.5, 1).
        /// </summary>
        public static Float4 Clamp(Float4 v, Float4 min, Float4 max)
        {
            v.X = FloatUtil.Clamp(v.X, min.X, max.X);
            v.Y = FloatUtil.Clamp(v.Y, min.Y, max.Y);
            v.Z = FloatUtil.Clamp(v.Z, min.Z, max.Z);
            v.W = FloatUtil.Clamp(v.W, min.W, max.W);
            return v;
        }

        public static Float4 operator -(Float4 v)
        {
            Float4 r;
            r.X = -v.X;
            r.Y = -v.Y;
            r.Z = -v.Z;
            r.W = -v.W;
            return r;
        }

        public static Float4 operator +(Float4 v1, Float4 v2)
        {
            Float4 r;
            r.X = v1.X + v2.X;
            r.Y = v1.Y + v2.Y;
            r.Z = v1.Z + v2.Z;
            r.W = v1.W + v2.W;
            return r;
        }

        public static Float4 operator -(Float4 v1, Float4 v2)
        {
            Float4 r;
            r.X = v1.X - v2.X;
            r.Y = v1.Y - v2.Y;
            r.Z = v1.Z - v2.Z;
            r.W = v1.W - v2.W;
            return r;
        }

        public static Float4 operator *(Float4 v1, Float4 v2)
        {
            Float4 r;
            r.X = v1.X * v2.X;
            r.Y = v1.Y * v2.Y;
            r.Z = v1.Z * v2.Z;
            r.W = v1.W * v2.W;
            return r;
        }

        public static Float4 operator *(Float4 v, float scl)
        {
            Float4 r;
            r.X = v.X * scl;
            r.Y = v.Y * scl;
            r.Z = v.Z * scl;
            r.W = v.W * scl;
            return r;
        }

        public static Float4 operator *(float scl, Float4 v)
        {
            Float4 r;
            r.X = v.X * scl;
            r.Y = v.Y * scl;
            r.Z = v.Z * scl;
            r.W = v.W * scl;
            return r;
        }

        public static Float4 operator /(Float4 v1, Float4 v2)
        {
            Float4 r;
            r.X = v1.X / v2.X;
            r.Y = v1.Y / v2.Y;
            r.Z = v1.Z / v2.Z;
            r.W = v1.W / v2.W;
            return r;
        }

        /// <summary>
        /// Computes the reciprocal once and then multiplies, so four multiplies replace four
        /// divides. Results can differ from a true division in the last bits, and a zero divisor
        /// follows IEEE float rules instead of throwing.
        /// </summary>
        public static Float4 operator /(Float4 v, float div)
        {
            Float4 r;
            float val = 1.0f / div;
            r.X = v.X * val;
            r.Y = v.Y * val;
            r.Z = v.Z * val;
            r.W = v.W * val;
            return r;
        }

    }
}
