/*
 * A name-keyed table of ValueObj entries. Add(ValueObj) keys each object by its own Name; when
 * that name is already taken, it keeps the existing entry and returns false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// パラメータ用コンテナクラス.
    /// </summary>
    public class MixerParamMap : Dictionary<string, ValueObj>
    {
        /// <summary>
        /// 新しいパラメータを登録.
        /// </summary>
        /// <param name="obj">値管理オブジェクト</param>
        /// <returns>成否</returns>
        public bool Add(ValueObj obj)
        {
            if (ContainsKey(obj.Name))
            {
                return false;
            }
            Add(obj.Name, obj);
            return true;
        }
    }
}
