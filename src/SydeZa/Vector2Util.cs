/*
 * Converts whole arrays between Unity's Vector2 and Float2 in both directions, copying element by
 * element into a new array of the same length.
 */
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// Vector2を単位にした便利メソッドまとめ
    /// </summary>
    public class Vector2Util
    {
        /// <summary>
        /// VectorArrayからそれと同等のFloat2配列を返します.
        /// 文字列化はこれを通してしています.
        /// </summary>
        /// <param name="array">コピー元の配列</param>
        /// <returns>コピー済みFloat2配列</returns>
        public static Float2[] GetFloat2FromVector2Array(Vector2[] array)
        {
            // A null array throws here when Length is read, unlike the Vector3Util converters,
            // which return null.
            int size = array.Length;
            Float2[] ret = new Float2[size];
            for (int i = 0; i < size; ++i)
            {
                // Each element goes through Float2's explicit conversion from Vector2.
                ret[i] = (Float2)array[i];
            }
            return ret;
        }

        /// <summary>
        /// VectorArrayからそれと同等のVector2配列に変換できます.
        /// </summary>
        /// <param name="array">コピー元の配列</param>
        /// <returns>コピー済みFloat配列</returns>
        public static Vector2[] ConvertVector2(Float2[] array)
        {
            int size = array.Length;
            Vector2[] ret = new Vector2[size];
            for (int i = 0; i < size; ++i)
            {
                ret[i] = array[i].vector2;
            }
            return ret;
        }
    }
}
