/*
 * Copies between arrays and lists. ToList adds an array's items to a new List, and ToArray copies
 * any collection into an array sized by its Count, in enumeration order.
 */
using System.Collections.Generic;

namespace SydeZa
{
    /// <summary>
    /// List変換メソッド集
    /// </summary>
    public class ToListUtil
    {
        /// <summary>
        /// 配列からListへ変換
        /// </summary>
        public static List<T> ToList<T>(T[] array)
        {
            List<T> list = new List<T>();
            list.AddRange(array);
            return list;
        }

        public static T[] ToArray<T>(ICollection<T> array)
        {
            T[] ret = new T[array.Count];
            int i = 0;
            foreach (var arr in array)
            {
                ret[i] = arr;
                ++i;
            }
            return ret;
        }
    }
}
