/*
 * A 4x4 float matrix in row-vector form, with builders for translation, scale, axis rotations,
 * axis-angle and quaternion rotation, plus product, transpose and cofactor inverse. Each builder
 * copies the shared identity and overwrites only the cells it needs, so row and column 4 stay
 * (0,0,0,1) unless a builder sets translation. Conversion to and from Unity's Matrix4x4 is a plain
 * transpose, done by the Matrix4x4 constructor and the matrix property. The direction properties
 * read rows 1 to 3, and Translation reads row 4.
 */
using System;
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// 4x4行列.
    /// XNAの移植
    /// </summary>
    [Serializable]
    public struct Matrix44
    {
        /// <summary>
        /// Row vectors: a point is transformed as v·M, translation sits in M41..M43, and A * B
        /// applies A first, then B.
        /// </summary>
        public float M11;
        public float M12;
        public float M13;
        public float M14;
        public float M21;
        public float M22;
        public float M23;
        public float M24;
        public float M31;
        public float M32;
        public float M33;
        public float M34;
        public float M41;
        public float M42;
        public float M43;
        public float M44;

        /// <summary>
        /// Arguments are in row-major order: the first four fill row 1, and m41..m43 are the
        /// translation.
        /// </summary>
        public Matrix44(float m11, float m12, float m13, float m14,
                        float m21, float m22, float m23, float m24,
                        float m31, float m32, float m33, float m34,
                        float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        /// <summary>
        /// Unity's column-vector matrix, transposed into rows.
        /// </summary>
        public Matrix44(Matrix4x4 m)
        {
            // Unity's m[row, column] column 0 becomes row 1 here, so Unity's translation column
            // m[0..2, 3] lands in M41..M43.
            M11 = m[0, 0]; M12 = m[1, 0]; M13 = m[2, 0]; M14 = m[3, 0];
            M21 = m[0, 1]; M22 = m[1, 1]; M23 = m[2, 1]; M24 = m[3, 1];
            M31 = m[0, 2]; M32 = m[1, 2]; M33 = m[2, 2]; M34 = m[3, 2];
            M41 = m[0, 3]; M42 = m[1, 3]; M43 = m[2, 3]; M44 = m[3, 3];
        }

        /// <summary>
        /// Matrix44 is a struct, so each read copies this value; builders change only their local
        /// copy, never the shared identity.
        /// </summary>
        static Matrix44 _identity = new Matrix44(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
        public static Matrix44 Identity { get { return _identity; } }

        /// <summary>
        /// Row 1 is where the X axis goes: (1,0,0,0)·M gives (M11, M12, M13, M14).
        /// </summary>
        public Float3 Right
        {
            get { return new Float3(M11, M12, M13); }
            set { M11 = value.X; M12 = value.Y; M13 = value.Z; }
        }

        /// <summary>
        /// Row 2 is where the Y axis goes.
        /// </summary>
        public Float3 Up
        {
            get { return new Float3(M21, M22, M23); }
            set { M21 = value.X; M22 = value.Y; M23 = value.Z; }
        }

        public Float3 Backward
        {
            get { return new Float3(M31, M32, M33); }
            set { M31 = value.X; M32 = value.Y; M33 = value.Z; }
        }

        /// <summary>
        /// Forward and Backward share row 3 with opposite signs, so setting either one changes the
        /// other.
        /// </summary>
        public Float3 Forward
        {
            get { return new Float3(-M31, -M32, -M33); }
            set { M31 = -value.X; M32 = -value.Y; M33 = -value.Z; }
        }

        /// <summary>
        /// M44 is neither read nor written.
        /// </summary>
        public Float3 Translation
        {
            get { return new Float3(M41, M42, M43); }
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        /// <summary>
        /// The same transform as a Unity (column-vector) matrix: the transpose, no axis flip.
        /// </summary>
        public Matrix4x4 matrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.identity;
                m[0, 0] = M11; m[1, 0] = M12; m[2, 0] = M13; m[3, 0] = M14;
                m[0, 1] = M21; m[1, 1] = M22; m[2, 1] = M23; m[3, 1] = M24;
                m[0, 2] = M31; m[1, 2] = M32; m[2, 2] = M33; m[3, 2] = M34;
                m[0, 3] = M41; m[1, 3] = M42; m[2, 3] = M43; m[3, 3] = M44;
                return m;
            }
        }

        /// <summary>
        /// Lets a Unity matrix be passed wherever a Matrix44 is expected; it transposes without
        /// mirroring Z, which Matrix4x4Util.InvertZ does.
        /// </summary>
        public static implicit operator Matrix44(Matrix4x4 m)
        {
            return new Matrix44(m);
        }

        /// <summary>
        /// For a pure rotation matrix the transpose is also the inverse.
        /// </summary>
        public static Matrix44 Transpose(Matrix44 m)
        {
            return new Matrix44(m.M11, m.M21, m.M31, m.M41,
                                m.M12, m.M22, m.M32, m.M42,
                                m.M13, m.M23, m.M33, m.M43,
                                m.M14, m.M24, m.M34, m.M44);
        }

        /// <summary>
        /// General inverse by cofactors. A singular matrix gives infinities or NaN.
        /// </summary>
        public static Matrix44 Invert(Matrix44 m)
        {
            // The six 2x2 determinants of rows 3 and 4, one for each pair of columns, shared by
            // the cofactors of rows 1 and 2.
            float b0 = m.M33 * m.M44 - m.M34 * m.M43;
            float b1 = m.M32 * m.M44 - m.M34 * m.M42;
            float b2 = m.M31 * m.M44 - m.M34 * m.M41;
            float b3 = m.M32 * m.M43 - m.M33 * m.M42;
            float b4 = m.M31 * m.M43 - m.M33 * m.M41;
            float b5 = m.M31 * m.M42 - m.M32 * m.M41;

            // The signed cofactors of row 1; the determinant is expanded along row 1 with them.
            float c11 = m.M22 * b0 - m.M23 * b1 + m.M24 * b3;
            float c12 = -(m.M21 * b0 - m.M23 * b2 + m.M24 * b4);
            float c13 = m.M21 * b1 - m.M22 * b2 + m.M24 * b5;
            float c14 = -(m.M21 * b3 - m.M22 * b4 + m.M23 * b5);

            float det = m.M11 * c11 + m.M12 * c12 + m.M13 * c13 + m.M14 * c14;
            float inv = 1.0f / det;

            // The six 2x2 determinants of rows 1 and 2, used for the cofactors of rows 3 and 4.
            float a0 = m.M13 * m.M24 - m.M14 * m.M23;
            float a1 = m.M12 * m.M24 - m.M14 * m.M22;
            float a2 = m.M11 * m.M24 - m.M14 * m.M21;
            float a3 = m.M12 * m.M23 - m.M13 * m.M22;
            float a4 = m.M11 * m.M23 - m.M13 * m.M21;
            float a5 = m.M11 * m.M22 - m.M12 * m.M21;

            // Every one of the sixteen fields is assigned below, as C# requires before a struct
            // local is returned.
            Matrix44 r;
            // The adjugate over the determinant: the cofactor of cell ij goes to cell ji. For
            // diag(2,2,2,1), b0 = 2, c11 = 4 and det = 8, so M11 = 0.5.
            r.M11 = c11 * inv;
            r.M21 = c12 * inv;
            r.M31 = c13 * inv;
            r.M41 = c14 * inv;

            r.M12 = -(m.M12 * b0 - m.M13 * b1 + m.M14 * b3) * inv;
            r.M22 = (m.M11 * b0 - m.M13 * b2 + m.M14 * b4) * inv;
            r.M32 = -(m.M11 * b1 - m.M12 * b2 + m.M14 * b5) * inv;
            r.M42 = (m.M11 * b3 - m.M12 * b4 + m.M13 * b5) * inv;

            r.M13 = (m.M42 * a0 - m.M43 * a1 + m.M44 * a3) * inv;
            r.M23 = -(m.M41 * a0 - m.M43 * a2 + m.M44 * a4) * inv;
            r.M33 = (m.M41 * a1 - m.M42 * a2 + m.M44 * a5) * inv;
            r.M43 = -(m.M41 * a3 - m.M42 * a4 + m.M43 * a5) * inv;

            r.M14 = -(m.M32 * a0 - m.M33 * a1 + m.M34 * a3) * inv;
            r.M24 = (m.M31 * a0 - m.M33 * a2 + m.M34 * a4) * inv;
            r.M34 = -(m.M31 * a1 - m.M32 * a2 + m.M34 * a5) * inv;
            r.M44 = (m.M31 * a3 - m.M32 * a4 + m.M33 * a5) * inv;
            return r;
        }

        /// <summary>
        /// The rotation of a unit quaternion; Quat.CreateFromRotationMatrix gives it back.
        /// </summary>
        public static Matrix44 CreateFromQuaternion(Quat q)
        {
            float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
            float xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X;
            float yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
            // Starting from identity keeps row 4 at (0,0,0,1), so the result has no translation.
            Matrix44 r = _identity;
            r.M11 = 1.0f - 2.0f * (yy + zz);
            // For a quarter turn about Z, q = (0, 0, sin45°, cos45°), zz = zw = 0.5, so M11 = 0,
            // M12 = 1 and M21 = -1; X maps to Y, the same as CreateRotationZ(π/2).
            r.M12 = 2.0f * (xy + zw);
            r.M13 = 2.0f * (zx - yw);
            r.M21 = 2.0f * (xy - zw);
            r.M22 = 1.0f - 2.0f * (zz + xx);
            r.M23 = 2.0f * (yz + xw);
            r.M31 = 2.0f * (zx + yw);
            r.M32 = 2.0f * (yz - xw);
            r.M33 = 1.0f - 2.0f * (yy + xx);
            return r;
        }

        /// <summary>
        /// Rotation by radian about a unit axis, as Quat.CreateFromAxisAngle.
        /// </summary>
        public static Matrix44 CreateFromAxisAngle(Float3 axis, float radian)
        {
            float x = axis.X, y = axis.Y, z = axis.Z;
            float sin = Mathf.Sin(radian);
            float cos = Mathf.Cos(radian);
            float xx = x * x, yy = y * y, zz = z * z;
            float xy = x * y, xz = x * z, yz = y * z;
            Matrix44 r = _identity;
            // With axis (1,0,0), these give M22 = M33 = cos, M23 = sin and M32 = -sin, which is
            // exactly CreateRotationX.
            r.M11 = xx + cos * (1.0f - xx);
            r.M12 = xy - cos * xy + sin * z;
            r.M13 = xz - cos * xz - sin * y;
            r.M21 = xy - cos * xy - sin * z;
            r.M22 = yy + cos * (1.0f - yy);
            r.M23 = yz - cos * yz + sin * x;
            r.M31 = xz - cos * xz + sin * y;
            r.M32 = yz - cos * yz - sin * x;
            r.M33 = zz + cos * (1.0f - zz);
            return r;
        }

        /// <summary>
        /// A point (x,y,z,1)·M gets pos added to it; direction vectors with w = 0 are unaffected.
        /// </summary>
        public static Matrix44 CreateTranslation(Float3 pos)
        {
            Matrix44 r = _identity;
            r.M41 = pos.X;
            r.M42 = pos.Y;
            r.M43 = pos.Z;
            return r;
        }

        public static Matrix44 CreateScale(float scale)
        {
            return CreateScale(new Float3(scale));
        }

        /// <summary>
        /// Only the diagonal M11..M33 changes; M44 stays 1.
        /// </summary>
        public static Matrix44 CreateScale(Float3 scale)
        {
            Matrix44 r = _identity;
            r.M11 = scale.X;
            r.M22 = scale.Y;
            r.M33 = scale.Z;
            return r;
        }

        /// <summary>
        /// Row 2 becomes (0, c, s), so a positive angle turns Y toward Z.
        /// </summary>
        public static Matrix44 CreateRotationX(float radian)
        {
            float c = Mathf.Cos(radian);
            float s = Mathf.Sin(radian);
            Matrix44 r = _identity;
            r.M22 = c;
            r.M23 = s;
            r.M32 = -s;
            r.M33 = c;
            return r;
        }

        /// <summary>
        /// Row 1 becomes (c, 0, -s) and row 3 becomes (s, 0, c): a positive angle turns Z toward X.
        /// </summary>
        public static Matrix44 CreateRotationY(float radian)
        {
            float c = Mathf.Cos(radian);
            float s = Mathf.Sin(radian);
            Matrix44 r = _identity;
            r.M11 = c;
            r.M13 = -s;
            r.M31 = s;
            r.M33 = c;
            return r;
        }

        /// <summary>
        /// Row 1 becomes (c, s, 0), so at 90° X maps to Y.
        /// </summary>
        public static Matrix44 CreateRotationZ(float radian)
        {
            float c = Mathf.Cos(radian);
            float s = Mathf.Sin(radian);
            Matrix44 r = _identity;
            r.M11 = c;
            r.M12 = s;
            r.M21 = -s;
            r.M22 = c;
            return r;
        }

        /// <summary>
        /// Each cell is row i of a dotted with column j of b. CreateScale(2) * CreateTranslation(t)
        /// maps p to 2p + t, and the reverse order gives 2(p + t).
        /// </summary>
        public static Matrix44 operator *(Matrix44 a, Matrix44 b)
        {
            Matrix44 r;
            r.M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41;
            r.M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42;
            r.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43;
            r.M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44;
            r.M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41;
            r.M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42;
            r.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43;
            r.M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44;
            r.M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41;
            r.M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42;
            r.M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43;
            r.M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44;
            r.M41 = a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41;
            r.M42 = a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42;
            r.M43 = a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43;
            r.M44 = a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44;
            return r;
        }
    }
}
