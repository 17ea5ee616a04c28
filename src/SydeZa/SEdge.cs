/*
 * Stores an edge as an unordered pair of vertex indices kept with the smaller index first, so
 * equality and membership checks do not depend on the order the ends were given.
 */
namespace SydeZa
{
    /// <summary>
    /// 2頂点をエッジしたデータ
    /// </summary>
    public struct SEdge
    {
        public int Index1;
        public int Index2;

        /// <summary>
        /// 2頂点番号からインスタンスを作る
        /// 番号は大きいほうが2になるよう操作して記憶する
        /// </summary>
        public SEdge(int i1, int i2)
        {
            // For example (5,3) and (3,5) both store Index1 = 3, Index2 = 5; equal indices put the
            // same value in both fields.
            if (i1 < i2)
            {
                Index1 = i1;
                Index2 = i2;
            }
            else
            {
                Index1 = i2;
                Index2 = i1;
            }
        }

        /// <summary>
        /// Default value with both indices zero; as a struct, Identity hands out copies.
        /// </summary>
        private static SEdge s_identity = new SEdge();

        /// <summary>
        /// 初期値を返すプロパティ
        /// </summary>
        public static SEdge Identity
        {
            get
            {
                return s_identity;
            }
        }

        /// <summary>
        /// 番号を登録する
        /// </summary>
        public void Set(int i1, int i2)
        {
            // Keeps the same ordering rule as the constructor, which IsEqual relies on.
            if (i1 < i2)
            {
                Index1 = i1;
                Index2 = i2;
            }
            else
            {
                Index1 = i2;
                Index2 = i1;
            }
        }

        /// <summary>
        /// 比較対象と等価か
        /// 2点の番号が同じかで判定
        /// </summary>
        public bool IsEqual(SEdge e)
        {
            // A plain field compare is enough because both edges are already ordered.
            if (Index1 == e.Index1
                && Index2 == e.Index2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 番号を含んでいるか調べる
        /// 2点のナンバーに同じ番号があるかで判定
        /// </summary>
        public bool IsInclude(int idx)
        {
            if (Index1 == idx || Index2 == idx)
            {
                return true;
            }
            return false;
        }
    }
}
