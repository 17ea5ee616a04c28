using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// Matrix4x4関係お便利メソッド集
    /// </summary>
    public static class Matrix4x4Util
    {
        /// <summary>
        /// Unity's left-handed column-vector matrix as a right-handed Matrix44 (Z mirrored, as
        /// Vector3Util.InvertZ and C3DNode do): the transpose with row 3 and column 3 negated.
        /// </summary>
        public static Matrix44 InvertZ(Matrix4x4 m)
        {
            Matrix44 r = new Matrix44(m);
            r.M13 = -r.M13;
            r.M23 = -r.M23;
            r.M43 = -r.M43;
            r.M31 = -r.M31;
            r.M32 = -r.M32;
            r.M34 = -r.M34;
            return r;
        }
    }
}
