/*
 * Static helpers for Matrix44 transforms and Float3 vectors, all working on the element fields
 * M11–M44. The scale helpers read or multiply the 3x3 block. The RotationXYZ overloads that return
 * a Matrix44 take degrees, and the out/ref overloads take radians; every path ends in
 * RotationXYZRef. GetEulerRadian and GetTransform read back the same elements RotationXYZRef
 * writes. The LookAt variants put basis axes in rows M11–M13, M21–M23 and M31–M33, with position
 * in M41–M43. Blend and BlendRot mix two matrices, and ExtractAndRemoveScalingAndShear splits the
 * block into scale, shear and rotation by Gram–Schmidt.
 */
using System;
using System.Linq;
using UnityEngine;


// ・行列は列ベクトル(右方向ベクトルが 1 列目のベクトル)を使用する
//   dx では行ベクトルだが
//   gl では列ベクトル
// ・行列のかけ順は 列ｘ行 の順。
//   gl は column of row
//   dx は row of column
//
// ・回転は
//   Angle -> Matrix44
//   に対応した関数。
//
// ・ローカル座標系は
//   X 横あるいは右方向
//   Y 高さあるいは上方向
//   Z 前後のうちの 前 方向
//   をさし、
//   右手系である。
//


namespace SydeZa
{
    public class MatrixUtil
    {
        /// <summary>
        /// Built once from Matrix44.CreateScale(0.0f); ZeroScale hands out this same static field
        /// on every call.
        /// </summary>
        static Matrix44 s_matZero = Matrix44.CreateScale(0.0f);
        public static Matrix44 ZeroScale { get { return s_matZero; } }

        /// <summary>
        /// Compares all 16 elements against the identity, translation and fourth column included,
        /// with an absolute tolerance of 1e-5. The first element off by 1e-5 or more returns false;
        /// the ref parameter is only read.
        /// </summary>
        public static bool IsIdentity(ref Matrix44 mat)
        {
            float e = 0.00001f;
            if (Math.Abs(mat.M11 - 1.0f) >= e) return false;
            if (Math.Abs(mat.M12 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M13 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M14 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M21 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M22 - 1.0f) >= e) return false;
            if (Math.Abs(mat.M23 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M24 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M31 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M32 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M33 - 1.0f) >= e) return false;
            if (Math.Abs(mat.M34 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M41 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M42 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M43 - 0.0f) >= e) return false;
            if (Math.Abs(mat.M44 - 1.0f) >= e) return false;
            return true;
        }

        /// <summary>
        /// Divides the Right, Up and Backward axes in place by their own lengths and returns those
        /// lengths as X, Y, Z. For example, Right (2,0,0) gives X = 2 and leaves Right at (1,0,0).
        /// A zero-length axis would divide by zero, so every axis must be non-zero.
        /// </summary>
        public static Float3 RemoveScale(ref Matrix44 mat)
        {
            Float3 vScale = Float3.One;
            vScale.X = mat.Right.Length();
            mat.Right /= vScale.X;
            vScale.Y = mat.Up.Length();
            mat.Up /= vScale.Y;
            vScale.Z = mat.Backward.Length();
            mat.Backward /= vScale.Z;
            return vScale;
        }

        /// <summary>
        /// Multiplies the 3x3 block uniformly; M41–M43 and the fourth column are left alone, so
        /// position is not scaled.
        /// </summary>
        public static void ApplyScale(ref Matrix44 mat, float scale)
        {
            mat.M11 *= scale;
            mat.M12 *= scale;
            mat.M13 *= scale;
            mat.M21 *= scale;
            mat.M22 *= scale;
            mat.M23 *= scale;
            mat.M31 *= scale;
            mat.M32 *= scale;
            mat.M33 *= scale;
        }

        /// <summary>
        /// Multiplies rows rather than assigning, so the factor compounds with any scale already
        /// there. From a unit basis, calling this twice with X = 2 makes row M11–M13 four times
        /// longer. Row 1 takes X, row 2 takes Y and row 3 takes Z.
        /// </summary>
        public static void SetScale(ref Matrix44 mat, Float3 scale)
        {
            // ベクトルとは転置の関係にある
            mat.M11 *= scale.X;
            mat.M12 *= scale.X;
            mat.M13 *= scale.X;
            mat.M21 *= scale.Y;
            mat.M22 *= scale.Y;
            mat.M23 *= scale.Y;
            mat.M31 *= scale.Z;
            mat.M32 *= scale.Z;
            mat.M33 *= scale.Z;
        }
        /// <summary>
        /// Copies only the 3x3 block from src, so mat keeps its translation and fourth column but
        /// loses whatever scale its own block carried.
        /// </summary>
        public static void SetRotation(ref Matrix44 mat, Matrix44 src)
        {
            // ベクトルとは転置の関係にある
            mat.M11 = src.M11;
            mat.M12 = src.M12;
            mat.M13 = src.M13;
            mat.M21 = src.M21;
            mat.M22 = src.M22;
            mat.M23 = src.M23;
            mat.M31 = src.M31;
            mat.M32 = src.M32;
            mat.M33 = src.M33;
        }
        /// <summary>
        /// Same row-wise multiply as the Float3 overload, with the three factors passed separately.
        /// </summary>
        public static void SetScale(ref Matrix44 mat, float sx, float sy, float sz)
        {
            // ベクトルとは転置の関係にある
            mat.M11 *= sx;
            mat.M12 *= sx;
            mat.M13 *= sx;
            mat.M21 *= sy;
            mat.M22 *= sy;
            mat.M23 *= sy;
            mat.M31 *= sz;
            mat.M32 *= sz;
            mat.M33 *= sz;
        }

        /// <summary>
        /// Turns the basis a quarter turn in the Right/Forward plane: the old Forward becomes
        /// Right, and the negated old Right becomes Forward. Right is saved first because it is
        /// overwritten before Forward is set.
        /// </summary>
        public static void ApplyRot90(ref Matrix44 mat)
        {
            Float3 Axis = mat.Right;
            mat.Right = mat.Forward;
            mat.Forward = -Axis;
        }

        /// <summary>
        /// Takes degrees and converts all three components to radians in one multiply; for example,
        /// (0, 90, 0) becomes (0, π/2, 0).
        /// </summary>
        public static Matrix44 RotationXYZ(Float3 rot)
        {
            rot *= (float)(Math.PI / 180.0f);
            Matrix44 mat = Matrix44.Identity;
            RotationXYZ(out mat, rot.X, rot.Y, rot.Z);
            return mat;
        }

        /// <summary>
        /// Degree form with separate angles; each is converted to radians before the radian-only
        /// out overload is called.
        /// </summary>
        public static Matrix44 RotationXYZ(float fRotX, float fRotY, float fRotZ)
        {
            // ラジアンに
            fRotX *= (float)(Math.PI / 180.0f);
            fRotY *= (float)(Math.PI / 180.0f);
            fRotZ *= (float)(Math.PI / 180.0f);
            Matrix44 mat = Matrix44.Identity;
            RotationXYZ(out mat, fRotX, fRotY, fRotZ);
            return mat;
        }


        /// <summary>
        /// Radian overload; rot is read and never written.
        /// </summary>
        public static void RotationXYZ(out Matrix44 matDst, ref Float3 rot)
        {
            RotationXYZ(out matDst, rot.X, rot.Y, rot.Z);
        }
        public static void RotationXYZ(out Matrix44 matDst, Float3 rot)
        {
            RotationXYZ(out matDst, rot.X, rot.Y, rot.Z);
        }

        public static void RotationXYZ(out Matrix44 matDst, float fRotX, float fRotY, float fRotZ)
        {
            // Starting from the identity gives the fourth row and column identity values, since
            // RotationXYZRef writes only the 3x3 block.
            matDst = Matrix44.Identity;
            RotationXYZRef(ref matDst, fRotX, fRotY, fRotZ);
        }

        /// <summary>
        /// Overwrites the nine block elements for angles in radians and leaves M41–M44 and M14–M34
        /// as they were. It writes -sinY into M13, sinX·cosY into M23, cosX·cosY into M33,
        /// cosY·cosZ into M11 and cosY·sinZ into M12; these are exactly the elements GetEulerRadian
        /// reads. Example: X = Z = 0 and Y = π/2 give M13 = -1, M31 = 1, M22 = 1 and M11 = 0.
        /// </summary>
        public static void RotationXYZRef(ref Matrix44 matDst, float fRotX, float fRotY, float fRotZ)
        {
            float cosX = Mathf.Cos(fRotX);
            float sinX = Mathf.Sin(fRotX);
            float cosY = Mathf.Cos(fRotY);
            float sinY = Mathf.Sin(fRotY);
            float cosZ = Mathf.Cos(fRotZ);
            float sinZ = Mathf.Sin(fRotZ);
            // Products shared by the row 2 and row 3 terms, computed once.
            float cosXsinZ = cosX * sinZ;
            float cosXcosZ = cosX * cosZ;
            float sinXsinZ = sinX * sinZ;
            float sinXcosZ = sinX * cosZ;
            matDst.M11 = cosY * cosZ;
            matDst.M12 = cosY * sinZ;
            matDst.M13 = -sinY;
            matDst.M21 = -cosXsinZ + sinXcosZ * sinY;
            matDst.M22 = cosXcosZ + sinXsinZ * sinY;
            matDst.M23 = sinX * cosY;
            matDst.M31 = sinXsinZ + cosXcosZ * sinY;
            matDst.M32 = -sinXcosZ + cosXsinZ * sinY;
            matDst.M33 = cosX * cosY;
        }

        /// <summary>
        /// Builds a frame at vecFrom whose first row is the unit direction toward vecAt. The third
        /// row is direction × up, and the second row is that third row × direction, so all three
        /// are unit and mutually perpendicular. A near-zero up falls back to Float3.Up. If vecFrom
        /// and vecAt are closer than 0.0001, the direction falls back to Float3.Right.
        /// </summary>
        public static void LookAtX(out Matrix44 matOut, Float3 vecFrom, Float3 vecAt, Float3 vecUp)
        {
            if (vecUp.Length() < 0.001f) vecUp = Float3.Up;
            Float3 vecX, vecY;
            Float3 vecZ = vecAt - vecFrom;
            if (vecZ.Length() < 0.0001f) vecZ = Float3.Right;
            Float3.Normalize(ref vecZ, out vecZ);
            Float3.Cross(ref vecZ, ref vecUp, out vecX);
            Float3.Normalize(ref vecX, out vecX);
            Float3.Cross(ref vecX, ref vecZ, out vecY);
            Float3.Normalize(ref vecY, out vecY);

            matOut = Matrix44.Identity;
            matOut.M11 = vecZ.X;
            matOut.M12 = vecZ.Y;
            matOut.M13 = vecZ.Z;
            matOut.M21 = vecY.X;
            matOut.M22 = vecY.Y;
            matOut.M23 = vecY.Z;
            matOut.M31 = vecX.X;
            matOut.M32 = vecX.Y;
            matOut.M33 = vecX.Z;
            matOut.M41 = vecFrom.X;
            matOut.M42 = vecFrom.Y;
            matOut.M43 = vecFrom.Z;
        }
        /// <summary>
        /// The first row is the direction to vecAt, and the hint vecZ steers the rest. The second
        /// row is vecZ × direction, and the third row is direction × second row, which is vecZ made
        /// perpendicular to the direction. No fallback is applied here, so the two points must
        /// differ and vecZ must not be parallel to the direction.
        /// </summary>
        public static void LookAtX_Z(out Matrix44 matOut, Float3 vecFrom, Float3 vecAt, Float3 vecZ)
        {
            Float3 vecTo;
            Float3 vecFZ = vecAt - vecFrom;
            Float3.Normalize(ref vecFZ, out vecFZ);
            Float3.Cross(ref vecZ, ref vecFZ, out vecTo);
            Float3.Normalize(ref vecTo, out vecTo);
            Float3.Cross(ref vecFZ, ref vecTo, out vecZ);
            Float3.Normalize(ref vecZ, out vecZ);

            matOut = Matrix44.Identity;
            matOut.M11 = vecFZ.X;
            matOut.M12 = vecFZ.Y;
            matOut.M13 = vecFZ.Z;
            matOut.M21 = vecTo.X;
            matOut.M22 = vecTo.Y;
            matOut.M23 = vecTo.Z;
            matOut.M31 = vecZ.X;
            matOut.M32 = vecZ.Y;
            matOut.M33 = vecZ.Z;
            matOut.M41 = vecFrom.X;
            matOut.M42 = vecFrom.Y;
            matOut.M43 = vecFrom.Z;
        }
        /// <summary>
        /// The direction goes into the second row. The first row is direction × vecZ, and the third
        /// is first × direction. Example: direction (0,1,0) with vecZ (0,0,1) gives first row
        /// (1,0,0) and third row (0,0,1).
        /// </summary>
        public static void LookAtY_Z(out Matrix44 matOut, Float3 vecFrom, Float3 vecAt, Float3 vecZ)
        {
            Float3 vecTo;
            Float3 vecFZ = vecAt - vecFrom;
            Float3.Normalize(ref vecFZ, out vecFZ);
            Float3.Cross(ref vecFZ, ref vecZ, out vecTo);
            Float3.Normalize(ref vecTo, out vecTo);
            Float3.Cross(ref vecTo, ref vecFZ, out vecZ);
            Float3.Normalize(ref vecZ, out vecZ);

            matOut = Matrix44.Identity;
            matOut.M11 = vecTo.X;
            matOut.M12 = vecTo.Y;
            matOut.M13 = vecTo.Z;
            matOut.M21 = vecFZ.X;
            matOut.M22 = vecFZ.Y;
            matOut.M23 = vecFZ.Z;
            matOut.M31 = vecZ.X;
            matOut.M32 = vecZ.Y;
            matOut.M33 = vecZ.Z;
            matOut.M41 = vecFrom.X;
            matOut.M42 = vecFrom.Y;
            matOut.M43 = vecFrom.Z;
        }
        /// <summary>
        /// The direction goes into the second row, with an X hint this time. The third row is vecX
        /// × direction, and the first row is direction × third row, which is vecX made
        /// perpendicular to the direction; the parameter vecX is reused to hold it.
        /// </summary>
        public static void LookAtY_X(out Matrix44 matOut, Float3 vecFrom, Float3 vecAt, Float3 vecX)
        {
            // To Model Screen
            Float3 vecTo;
            Float3 vecsZ = vecAt - vecFrom;
            Float3.Normalize(ref vecsZ, out vecsZ);
            // Set X
            Float3.Cross(ref vecX, ref vecsZ, out vecTo);
            Float3.Normalize(ref vecTo, out vecTo);
            // Modelをカメラに合わせる
            Float3.Cross(ref vecsZ, ref vecTo, out vecX);
            Float3.Normalize(ref vecX, out vecX);

            matOut = Matrix44.Identity;
            matOut.M11 = vecX.X;
            matOut.M12 = vecX.Y;
            matOut.M13 = vecX.Z;
            matOut.M21 = vecsZ.X;
            matOut.M22 = vecsZ.Y;
            matOut.M23 = vecsZ.Z;
            matOut.M31 = vecTo.X;
            matOut.M32 = vecTo.Y;
            matOut.M33 = vecTo.Z;
            matOut.M41 = vecFrom.X;
            matOut.M42 = vecFrom.Y;
            matOut.M43 = vecFrom.Z;
        }
        /// <summary>
        /// The third row takes vecZ exactly as passed, without normalizing, so the caller must pass
        /// a unit vecZ to get an orthonormal block. The first row is vecY × vecZ and the second is
        /// vecZ × first, both normalized. The same matrix is both returned and written to matOut.
        /// </summary>
        public static Matrix44 LookAtZ_Y(out Matrix44 matOut, Float3 vecFrom, Float3 vecZ, Float3 vecY)
        {
            Float3 vecX;
            Float3.Cross(ref vecY, ref vecZ, out vecX);
            vecX.Normalize();
            Float3.Cross(ref vecZ, ref vecX, out vecY);
            Float3.Normalize(ref vecY, out vecY);

            matOut = Matrix44.Identity;
            matOut.M14 = matOut.M24 = matOut.M34 = 0.0f;
            matOut.M44 = 1.0f;

            matOut.M11 = vecX.X;
            matOut.M12 = vecX.Y;
            matOut.M13 = vecX.Z;
            matOut.M21 = vecY.X;
            matOut.M22 = vecY.Y;
            matOut.M23 = vecY.Z;
            matOut.M31 = vecZ.X;
            matOut.M32 = vecZ.Y;
            matOut.M33 = vecZ.Z;
            matOut.M41 = vecFrom.X;
            matOut.M42 = vecFrom.Y;
            matOut.M43 = vecFrom.Z;
            return matOut;
        }

        //
        //  回転行列からオイラー角を取得する。
        //  （結果はラジアン。）
        //
        public static Float3 GetEulerRadian(Matrix44 m)
        {
            // Normalizing the axes first makes a scaled matrix give the same angles as the
            // unscaled one. EPS is how close an element must be to ±1 or 0 to be treated as exact.
            float EPS = 1e-06f;
            Float3 mEuler = Float3.Zero;
            Float3 X = m.Right;
            Float3 Y = m.Up;
            Float3 Z = m.Backward;
            X.Normalize();
            Y.Normalize();
            Z.Normalize();
            m.Right = X;
            m.Up = Y;
            m.Backward = Z;

            // Regular case: M13 (−sinY) is not ±1, so cosY ≠ 0 and X and Z can be read separately.
            // Two solutions are formed: euler1 with Y in ±90°, and its mirror with Y' = ±180° − Y
            // and X and Z shifted by 180°. The one with the smaller |Y| is kept. Example: from Y =
            // 30° alone, euler1 = (0, 30°, 0) and euler2 = (−180°, 150°, −180°), so euler1 wins.
            if (System.Math.Abs(m.M13 - 1.0f) > EPS &&
                System.Math.Abs(m.M13 + 1.0f) > EPS)
            {
                Float3 euler1 = Float3.Zero;
                Float3 euler2 = Float3.Zero;

                float c, cs, sc;
                // c is |cosY|, recovered from M23 = sinX·cosY and M33 = cosX·cosY. Using it as the
                // atan2 denominator keeps euler1.Y within ±90°.
                c = (float)System.Math.Sqrt(m.M23 * m.M23 + m.M33 * m.M33);
                euler1.Y = (float)System.Math.Atan2(-m.M13, c);
                // Keeps the mirrored Y within ±180°; for example, Y = 30° gives 150°, and Y = −20°
                // gives −160°.
                euler2.Y = (euler1.Y < 1e-10f) ?
                    (float)(-System.Math.PI - euler1.Y) : (float)(System.Math.PI - euler1.Y);

                // With M33 near zero, atan2 is skipped, and the sign of M23/cosY sets X to ±90° in
                // both solutions.
                if (System.Math.Abs(m.M33) > EPS)
                {
                    euler1.X = (float)System.Math.Atan2(m.M23, m.M33);
                    euler2.X = (float)((euler1.X < 0.0f) ?
                        (System.Math.PI + euler1.X) : (-System.Math.PI + euler1.X));
                }
                else
                {
                    cs = m.M23 / (float)System.Math.Cos(euler1.Y);
                    if (cs > 0.0)
                    {
                        euler1.X = Mathf.PI / 2.0f;
                        euler2.X = Mathf.PI / 2.0f;
                    }
                    else
                    {
                        euler1.X = -Mathf.PI / 2.0f;
                        euler2.X = -Mathf.PI / 2.0f;
                    }
                }

                // Z comes from M12 = cosY·sinZ and M11 = cosY·cosZ. A near-zero M11 is handled
                // like M33 above, using the sign of M12/cosY.
                if (System.Math.Abs(m.M11) > EPS)
                {
                    euler1.Z = (float)System.Math.Atan2(m.M12, m.M11);
                    euler2.Z = (float)((euler1.Z < 0.0f) ?
                        (System.Math.PI + euler1.Z) : (-System.Math.PI + euler1.Z));
                }
                else
                {
                    sc = m.M12 / (float)System.Math.Cos(euler1.Y);
                    if (sc > 0.0f)
                    {
                        euler1.Z = Mathf.PI / 2.0f;
                        euler2.Z = Mathf.PI / 2.0f;
                    }
                    else
                    {
                        euler1.Z = -Mathf.PI / 2.0f;
                        euler2.Z = -Mathf.PI / 2.0f;
                    }
                }

                float v1 = System.Math.Abs(euler1.Y);
                float v2 = System.Math.Abs(euler2.Y);

                // A tie on |Y| picks euler2.
                mEuler = (v1 < v2) ? euler1 : euler2;
            }
            else if (m.M13 > 0)
            {
                // M13 ≈ 1 means sinY = −1 and Y = −90°. Here M21 = −sin(X+Z) and M22 = cos(X+Z),
                // so only X+Z is known; Z is pinned to 0 and the sum is returned in X.
                mEuler.Z = 0.0f;
                mEuler.Y = -Mathf.PI / 2;

                if (System.Math.Abs(m.M22) > EPS)
                {
                    mEuler.X = (float)System.Math.Atan2(-m.M21, m.M22);
                }
                else
                {
                    if (m.M21 < 0.0f)
                        mEuler.X = Mathf.PI / 2;
                    else
                        mEuler.X = -Mathf.PI / 2;
                }
            }
            else
            {
                // M13 ≈ −1 means Y = +90°. Here M21 = sin(X−Z) and M22 = cos(X−Z), so Z is pinned
                // to 0 and X holds X−Z.
                mEuler.Z = 0.0f;
                mEuler.Y = Mathf.PI / 2;

                if (System.Math.Abs(m.M22) > EPS)
                {
                    mEuler.X = (float)System.Math.Atan2(m.M21, m.M22);
                }
                else
                {
                    if (m.M21 > 0.0f)
                        mEuler.X = Mathf.PI / 2;
                    else
                        mEuler.X = -Mathf.PI / 2;
                }
            }

            return mEuler;
        }

        /// <summary>
        /// Same angles as GetEulerRadian, converted to degrees, the unit the returning RotationXYZ
        /// overloads take.
        /// </summary>
        public static Float3 GetEulerAngle(Matrix44 m)
        {
            return GetEulerRadian(m) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Splits m into per-axis scale, Euler angles in degrees and translation. The angles come
        /// from the same extraction as GetEulerRadian, applied after the axes are normalized.
        /// </summary>
        public static void GetTransform(Matrix44 m, out Float3 outScl, out Float3 outRot, out Float3 outPos)
        {
            float EPS = 1e-06f;
            Float3 mEuler = Float3.Zero;
            bool neg = false;
            // A negative triple product Backward·(Right×Up) marks a mirrored basis. Right is
            // negated so that a proper rotation remains, and the sign is kept in outScl.X.
            // Example: Right (−2,0,0), Up (0,1,0), Backward (0,0,1) give a triple product of −2,
            // so Right becomes (2,0,0) and outScl.X = −2.
            if (0.0f > Float3.Dot(m.Backward, Float3.Cross(m.Right, m.Up)))
            {
                m.Right = -m.Right;
                neg = true;
            }
            Float3 X = m.Right;
            Float3 Y = m.Up;
            Float3 Z = m.Backward;
            outScl = Float3.Zero;
            outScl.X = neg ? -X.Length() : X.Length();
            outScl.Y = Y.Length();
            outScl.Z = Z.Length();

            // Translation is taken as is; the scale found above is not divided out of it.
            outPos = m.Translation;

            X.Normalize();
            Y.Normalize();
            Z.Normalize();
            m.Right = X;
            m.Up = Y;
            m.Backward = Z;

            // From here the extraction matches GetEulerRadian step for step, including the
            // mirrored solution and both ±90° cases, so a change to one must be made in the other.
            if (System.Math.Abs(m.M13 - 1.0f) > EPS &&
                System.Math.Abs(m.M13 + 1.0f) > EPS)
            {
                Float3 euler1 = Float3.Zero;
                Float3 euler2 = Float3.Zero;

                float c, cs, sc;
                c = Mathf.Sqrt(m.M23 * m.M23 + m.M33 * m.M33);
                euler1.Y = (float)System.Math.Atan2(-m.M13, c);
                euler2.Y = (euler1.Y < 1e-10f) ?
                    (float)(-System.Math.PI - euler1.Y) : (float)(System.Math.PI - euler1.Y);

                if (System.Math.Abs(m.M33) > EPS)
                {
                    euler1.X = (float)System.Math.Atan2(m.M23, m.M33);
                    euler2.X = (float)((euler1.X < 0.0f) ?
                        (System.Math.PI + euler1.X) : (-System.Math.PI + euler1.X));
                }
                else
                {
                    cs = (float)(m.M23 / System.Math.Cos(euler1.Y));
                    if (cs > 0.0f)
                    {
                        euler1.X = Mathf.PI / 2.0f;
                        euler2.X = Mathf.PI / 2.0f;
                    }
                    else
                    {
                        euler1.X = -Mathf.PI / 2.0f;
                        euler2.X = -Mathf.PI / 2.0f;
                    }
                }

                if (System.Math.Abs(m.M11) > EPS)
                {
                    euler1.Z = (float)System.Math.Atan2(m.M12, m.M11);
                    euler2.Z = (float)((euler1.Z < 0.0f) ?
                        (System.Math.PI + euler1.Z) : (-System.Math.PI + euler1.Z));
                }
                else
                {
                    sc = (float)(m.M12 / System.Math.Cos(euler1.Y));
                    if (sc > 0.0f)
                    {
                        euler1.Z = Mathf.PI / 2.0f;
                        euler2.Z = Mathf.PI / 2.0f;
                    }
                    else
                    {
                        euler1.Z = -Mathf.PI / 2.0f;
                        euler2.Z = -Mathf.PI / 2.0f;
                    }
                }

                float v1 = System.Math.Abs(euler1.Y);
                float v2 = System.Math.Abs(euler2.Y);

                mEuler = (v1 < v2) ? euler1 : euler2;
            }
            else if (m.M13 > 0.0f)
            {
                mEuler.Z = 0.0f;
                mEuler.Y = -Mathf.PI / 2;

                if (System.Math.Abs(m.M22) > EPS)
                {
                    mEuler.X = (float)System.Math.Atan2(-m.M21, m.M22);
                }
                else
                {
                    if (m.M21 < 0.0f)
                        mEuler.X = Mathf.PI / 2;
                    else
                        mEuler.X = -Mathf.PI / 2;
                }
            }
            else
            {
                mEuler.Z = 0.0f;
                mEuler.Y = Mathf.PI / 2;

                if (System.Math.Abs(m.M22) > EPS)
                {
                    mEuler.X = (float)System.Math.Atan2(m.M21, m.M22);
                }
                else
                {
                    if (m.M21 > 0.0)
                        mEuler.X = Mathf.PI / 2;
                    else
                        mEuler.X = -Mathf.PI / 2;
                }
            }
            // Only the angles are converted to degrees; outScl keeps the sign set by the mirror
            // check.
            outRot = mEuler * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Blends m toward mat in place. Right, Up and Translation are lerped by blendRatio (0
        /// keeps m's, 1 takes mat's), while m's Backward is discarded and rebuilt. The result is
        /// re-orthonormalized, so it carries no scale, and a mirrored m loses its mirroring. mat is
        /// only read.
        /// </summary>
        public static void Blend(ref Matrix44 m, ref Matrix44 mat, float blendRatio)
        {
            Float3 right = m.Right;
            Float3 up = m.Up;
            Float3 back;
            Float3 mt = m.Translation;
            right = Float3.Lerp(right, mat.Right, blendRatio);
            up = Float3.Lerp(up, mat.Up, blendRatio);
            mt = Float3.Lerp(mt, mat.Translation, blendRatio);
            right.Normalize();
            // Backward is taken from the unnormalized lerped Up, and Up is then rebuilt as
            // Backward × Right. This removes any lean between Right and Up that the lerp
            // introduced.
            Float3.Cross(ref right, ref up, out back);
            back.Normalize();
            Float3.Cross(ref back, ref right, out up);
            up.Normalize();

            m.Right = right;
            m.Up = up;
            m.Backward = back;
            m.Translation = mt;
        }

        public static void BlendRot(ref Matrix44 m1, ref Matrix44 m2, float blendRatio)
        {
            // Both rotations become quaternions and are slerped. m1 is overwritten with the
            // resulting matrix: blendRatio 0 gives m1's rotation and 1 gives m2's, and m2 is only
            // read.
            Quat quatA = Quat.CreateFromRotationMatrix(m1);
            Quat quatB = Quat.CreateFromRotationMatrix(m2);
            m1 = Matrix44.CreateFromQuaternion(Quat.Slerp(quatA, quatB, blendRatio));
        }

        //
        //	from Assimp 3.1
        //	
        //	A homogeneous 4x4 matrix, 
        //	where the three column vectors are the scaling, shear, and rotation T->D
        //	D = TR + offset
        //	Z  <--  atan2(Ryx, Rxx)
        //	Y  <--  atan2(-Rzx, sqrt((Rzy * Rzy) + (Rzz * Rzz)))
        //	X  <--  atan2(Rzy, Rzz)	
        //
        private static bool checkForZeroScaleInRow(float scl, Float3 row, bool exc)
        {
            // Guards the later division of row by scl. When |scl| < 1, any component with |value|
            // ≥ float.MaxValue·|scl| would overflow, so the check fails. A scl of 0 fails even for
            // zero components, since 0 ≥ 0. exc chooses between throwing UnityException and
            // returning false.
            for (int r = 0; r < 3; r++)
            {
                if (Mathf.Abs(scl) < 1.0f && Mathf.Abs(Vector3Util.Get(r, row)) >= float.MaxValue * Mathf.Abs(scl))
                {
                    if (exc)
                        throw new UnityException("Cannot remove zero scaling");
                    else
                        return false;
                }
            }
            return true;
        }

        public static bool ExtractScalingAndShear(Matrix44 mat, out Float3 scl, out Float3 shr, bool exc)
        {
            // Runs the full extraction and passes on its result; scl and shr are filled
            // identically.
            if (!ExtractAndRemoveScalingAndShear(mat, out scl, out shr, exc))
                return false;
            return true;
        }

        public static bool ExtractAndRemoveScalingAndShear(Matrix44 mat, out Float3 scl, out Float3 shr, bool exc)
        {
            // Gram–Schmidt over rows 1–3 of the block: scl holds each row's length after it is
            // made perpendicular to the earlier rows. shr holds the removed projections divided by
            // the later row's length: X is row 2 on row 1, Y is row 3 on row 1, and Z is row 3 on
            // row 2.
            Float3[] vRows = new Float3[3];
            scl = Float3.One;
            shr = Float3.Zero;

            vRows[0] = new Float3(mat.M11, mat.M12, mat.M13);
            vRows[1] = new Float3(mat.M21, mat.M22, mat.M23);
            vRows[2] = new Float3(mat.M31, mat.M32, mat.M33);

            float mx = 0;
            // バランスをとって最大の成分で割る
            for (int i = 0; i < 3; i++)
            {
                // mx is the largest absolute element; dividing every row by it keeps lengths near
                // 1 before they are squared. Example: diag(2,3,4) gives mx = 4 and row lengths
                // 0.5, 0.75 and 1, and the final scl * mx restores (2,3,4) with zero shear.
                mx = Mathf.Max(mx, Mathf.Abs(vRows[i].X));
                mx = Mathf.Max(mx, Mathf.Abs(vRows[i].Y));
                mx = Mathf.Max(mx, Mathf.Abs(vRows[i].Z));
            }

            // mx is the largest component magnitude, starting at 0. If every element is zero,
            // no pre-scaling happens.
            if (mx > 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (!checkForZeroScaleInRow(mx, vRows[i], exc))
                        return false;
                    vRows[i] /= mx;
                }
            }

            // For an all-zero block, mx stays 0 and scl.X is 0, so the check fails here.
            scl.X = vRows[0].Length();
            if (!checkForZeroScaleInRow(scl.X, vRows[0], exc))
                return false;
            vRows[0] /= scl.X;

            // せん断 x
            shr.X = Float3.Dot(vRows[0], vRows[1]);
            // Removes row 1's component from row 2; shr.X is later divided by scl.Y to become a
            // ratio. Example: rows (1,0,0) and (1,1,0) give shr.X = 1, row 2 becomes (0,1,0) and
            // scl.Y = 1.
            vRows[1] -= shr.X * vRows[0];
            scl.Y = vRows[1].Length();
            if (!checkForZeroScaleInRow(scl.Y, vRows[1], exc))
                return false;
            vRows[1] /= scl.Y;
            shr.X /= scl.Y;

            // せん断 xz, yz
            shr.Y = Float3.Dot(vRows[0], vRows[2]);
            // Row 3 is cleared of row 1 and then of the finished row 2, in that order. If row 2
            // were not finished first, shr.Z would be measured against a non-perpendicular axis.
            vRows[2] -= shr.Y * vRows[0];
            shr.Z = Float3.Dot(vRows[1], vRows[2]);
            vRows[2] -= shr.Z * vRows[1];
            scl.Z = vRows[2].Length();
            if (!checkForZeroScaleInRow(scl.Z, vRows[2], exc))
                return false;
            vRows[2] /= scl.Z;
            shr.Y /= scl.Z;
            shr.Z /= scl.Z;

            // 歪んでいる場合逆回転する
            if (Float3.Dot(vRows[0], Float3.Cross(vRows[1], vRows[2])) < 0.0)
            {
                // Negating all three rows and all three scales flips the basis to a proper
                // rotation, while scale times row still gives the same vectors.
                for (int i = 0; i < 3; i++)
                {
                    vRows[i] *= -1.0f;
                }
                scl.X *= -1.0f;
                scl.Y *= -1.0f;
                scl.Z *= -1.0f;
            }

            mat.Right = vRows[0];
            mat.Up = vRows[1];
            mat.Backward = vRows[2];

            // Undoes the pre-scaling by mx. The shear values are ratios of pre-scaled quantities
            // and need no correction.
            scl = scl * mx;

            return true;
        }
    }
}
