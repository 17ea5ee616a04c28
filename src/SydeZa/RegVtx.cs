/*
 * Holds one candidate render vertex, a position index with its normal, UV and source corner, plus
 * comparisons that treat normals and UVs as equal within a small tolerance. RegVtxList uses these
 * to merge corners.
 */
using UnityEngine;

namespace SydeZa
{
    public struct RegVtx
    {
        #region メンバー変数
        /// <summary>
        /// Per-component tolerance; differences must be strictly below it, so 0.5 and 0.5005 match
        /// but 0.5 and 0.502 do not. Matching is not transitive: a can match b and b match c while
        /// a and c do not match.
        /// </summary>
        private const float NEAR_VALUE = 0.001f;

        /// <summary>
        /// Position of this vertex in RegVtxList.VertexList, assigned when it is stored there.
        /// </summary>
        public int ThisIndex;

        public int PositionIndex;

        public Vector3 Normal;

        public Vector2 UV;

        /// <summary>
        /// Index of the corner that first produced this vertex.
        /// </summary>
        public int CPIndex;
        #endregion

        #region メンバー関数
        /// <summary>
        /// 値が同じかどうか
        /// 100％同じ値なら等価
        /// 0.001の誤差を無視する
        /// </summary>
        /// <param name="a">比較元</param>
        /// <param name="b">比較先</param>
        /// <returns>等価なら真</returns>
        private static bool IsNear(Vector2 a, Vector2 b)
        {
            if (Mathf.Abs(a.x - b.x) < NEAR_VALUE && Mathf.Abs(a.y - b.y) < NEAR_VALUE)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 値が同じかどうか
        /// 100％同じ値なら等価
        /// 0.001の誤差を無視する
        /// </summary>
        /// <param name="a">比較元</param>
        /// <param name="b">比較先</param>
        /// <returns>等価なら真</returns>
        private static bool IsNear(Vector3 a, Vector3 b)
        {
            if (Mathf.Abs(a.x - b.x) < NEAR_VALUE && Mathf.Abs(a.y - b.y) < NEAR_VALUE && Mathf.Abs(a.z - b.z) < NEAR_VALUE)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 比較対象と法線とUVも含めて同じか
        /// </summary>
        public bool IsEqual(ref RegVtx trg)
        {
            if (PositionIndex == trg.PositionIndex && IsNear(Normal, trg.Normal) && IsNear(UV, trg.UV))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 比較対象と法線とUVが同じか
        /// </summary>
        public bool IsEqualNormalUV(ref RegVtx trg)
        {
            // Leaves out PositionIndex because RegVtxList already groups candidates by position.
            if (IsNear(Normal, trg.Normal) && IsNear(UV, trg.UV))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 比較対象と法線が同じか
        /// </summary>
        public bool IsEqualNormal(ref RegVtx trg)
        {
            return IsNear(Normal, trg.Normal);
        }
        #endregion

        #region プロパティ
        private static RegVtx s_identity = new RegVtx();

        /// <summary>
        /// A zeroed struct; each read returns a copy, so callers can change its fields without
        /// touching the shared value.
        /// </summary>
        public static RegVtx Identity
        {
            get
            {
                return s_identity;
            }
        }
        #endregion
    }
}
