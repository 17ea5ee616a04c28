/*
 * Merges vertices: each candidate is looked up in a bucket for its position index and is either
 * matched to a stored vertex or appended with the next free index. VertexList holds stored
 * vertices in creation order, VertexNum counts them, and the buckets serve lookups only.
 */
using System.Collections.Generic;

namespace SydeZa
{
    /// <summary>
    /// RegVtxのリストクラス
    /// </summary>
    public class RegVtxList
    {
        public int VertexNum;

        public RegVtx[] VertexList;

        private List<RegVtx>[] m_positionIndexList;

        /// <summary>
        /// numVertex bounds the position indices that can be registered; sumFaceVertex bounds how
        /// many distinct vertices can be stored.
        /// </summary>
        public RegVtxList(int numVertex, int sumFaceVertex)
        {
            VertexList = new RegVtx[sumFaceVertex];
            m_positionIndexList = new List<RegVtx>[numVertex];
        }

        /// <summary>
        /// リストの配列
        /// 各要素内に位置情報が同じなリストがある。
        /// </summary>
        public List<RegVtx>[] PosIdxList
        {
            get
            {
                return m_positionIndexList;
            }
        }

        /// <summary>
        /// 法線とUV座標が同じならば
        /// 新規に登録せず登録済みの頂点を返す
        /// </summary>
        public int RegVtx(ref RegVtx vtx, int cpIndex)
        {
            // A bucket is created the first time its position is seen; PositionIndex must be below
            // numVertex.
            var posList = m_positionIndexList[vtx.PositionIndex];
            if (posList == null)
            {
                posList = new List<RegVtx>();
                m_positionIndexList[vtx.PositionIndex] = posList;
            }

            var count = posList.Count;
            for (int i = 0; i < count; i++)
            {
                // The first stored vertex with near-equal normal and UV wins and vtx is left
                // unchanged. For example, at one position normal (0,1,0) with UV (0,0) gets index
                // 0, the same normal with UV (0.5,0) gets 1, and a repeat of the first returns 0.
                if (posList[i].IsEqualNormalUV(ref vtx))
                {
                    return posList[i].ThisIndex;
                }
            }
            // New vertices take the next index; storing more than sumFaceVertex overflows
            // VertexList. Through ref, the caller's struct also receives ThisIndex and CPIndex.
            vtx.ThisIndex = VertexNum;
            vtx.CPIndex = cpIndex;
            posList.Add(vtx);
            VertexList[VertexNum] = vtx;
            VertexNum++;
            return vtx.ThisIndex;
        }

        /// <summary>
        /// 法線のみが同じならば
        /// 新規に登録せず登録済みの頂点を返す
        /// </summary>
        public int RegistVertexNormalOnly(ref RegVtx vtx, int cpIndex)
        {
            var vtxList = m_positionIndexList[vtx.PositionIndex];
            if (vtxList == null)
            {
                vtxList = new List<RegVtx>();
                m_positionIndexList[vtx.PositionIndex] = vtxList;
            }

            var count = vtxList.Count;
            for (int i = 0; i < count; i++)
            {
                // UV is ignored here, so corners that differ only in UV share one vertex.
                if (vtxList[i].IsEqualNormal(ref vtx))
                {
                    return vtxList[i].ThisIndex;
                }
            }
            vtx.ThisIndex = VertexNum;
            vtx.CPIndex = cpIndex;
            vtxList.Add(vtx);
            VertexList[VertexNum] = vtx;
            VertexNum++;
            return vtx.ThisIndex;
        }

        /// <summary>
        /// Scans stored vertices in index order and returns null, not an empty list, when none has
        /// that position.
        /// </summary>
        public List<RegVtx> FindVertex(int idx)
        {
            List<RegVtx> result = null;
            for (int i = 0; i < VertexNum; i++)
            {
                if (VertexList[i].PositionIndex == idx)
                {
                    if (result == null)
                    {
                        result = new List<RegVtx>();
                    }
                    result.Add(VertexList[i]);
                }
            }
            return result;
        }

    }
}
