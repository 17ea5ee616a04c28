namespace SydeZa
{
    /// <summary>
    /// クウォータニオン関係お便利メソッド集
    /// </summary>
    public class QuaternionUtil
    {
        /// <summary>
        /// Matrix4x4からQuaternionを生成して返す.
        /// MatrixをTransform.rotationに使いたい場合などに使います.
        /// </summary>
        /// <param name="m">変換行列</param>
        /// <returns>回転の情報を持ったクォータニオン</returns>
        public static UnityEngine.Quaternion QuaternionFromMatrix(UnityEngine.Matrix4x4 m)
        {
            // The matrix is converted to Matrix44 and its basis rows are normalized before the
            // rotation is extracted, so scale in m does not affect the result.
            return Quat.CreateFromRotationMatrix((SydeZa.Matrix44)m).quaternion;
        }
    }
}
