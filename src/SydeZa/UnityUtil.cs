/*
 * Walks Transform hierarchies and edits the four weight slots of one element of a BoneWeight
 * array. FindChildRecur and SetActiveRecur recurse depth first through GetChild, handling the node
 * itself before its children. The weight helpers address slots 0 to 3 by an int, so SetBoneWeight
 * can loop over them to find the first free slot.
 */
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// AvatarEditorでちょっと困るところを便利にするメソッド集
    /// </summary>
    public class UnityUtil
    {

        /// <summary>
        /// 指定した名前のゲームオブジェクトを、ゲームオブジェクトの再帰検索を行って発見する.
        /// iOSだと何故かSendMessageが動かなかったりする時があったので
        /// </summary>
        /// <param name="f">検索対象</param>
        /// <param name="name">検索名</param>
        /// <returns>発見したゲームオブジェクト</returns>
        public static Transform FindChildRecur(Transform f, string name)
        {
            // これか
            if (f.name == name)
                return f;
            // こいつの子要素の中に検索対象が居ないか調べる
            for (int i = 0; i < f.childCount; ++i)
            {
                // The first match in depth-first order wins, so a name found in an earlier child's
                // subtree hides the same name in later children.
                Transform temp = FindChildRecur(f.GetChild(i), name);
                if (temp != null)
                    return temp;
            }
            // 子の中にもなかったので出ていくしかない
            return null;
        }

        /// <summary>
        /// 与えたゲームオブジェクトに対し、SetActiveを再帰的に行う.
        /// </summary>
        /// <param name="f">セットアクティブ対象</param>
        /// <param name="active">セットアクティブ値</param>
        public static void SetActiveRecur(Transform f, bool active)
        {
            // 自分をずらして
            f.gameObject.SetActive(active);
            // 子供たちの面倒も見る
            for (int i = 0; i < f.childCount; ++i)
            {
                SetActiveRecur(f.GetChild(i), active);
            }
        }

        /// <summary>
        /// ボーンウェイトを取得する
        /// リフレクション削除のため、あえてstatic化
        /// </summary>
        public static float GetBoneWeight(BoneWeight[] bw, int idx, int cur)
        {
            // cur selects slot 0 to 3 of element idx; any other value returns 0 instead of
            // throwing.
            switch (cur)
            {
                case 0: return bw[idx].weight0;
                case 1: return bw[idx].weight1;
                case 2: return bw[idx].weight2;
                case 3: return bw[idx].weight3;
                default: return 0;
            }
        }
        /// <summary>
        /// ボーンウェイトのインデックスを設定する
        /// リフレクション削除のため、あえてstatic化
        /// </summary>
        public static void SetBoneWeightIndex(BoneWeight[] bw, int pointIdx, int boneIdx, float weight, int cur)
        {
            // A cur outside 0 to 3 writes nothing. The bone index and its weight are always set
            // together.
            switch (cur)
            {
                case 0:
                    bw[pointIdx].boneIndex0 = boneIdx;
                    bw[pointIdx].weight0 = weight;
                    break;
                case 1:
                    bw[pointIdx].boneIndex1 = boneIdx;
                    bw[pointIdx].weight1 = weight;
                    break;
                case 2:
                    bw[pointIdx].boneIndex2 = boneIdx;
                    bw[pointIdx].weight2 = weight;
                    break;
                case 3:
                    bw[pointIdx].boneIndex3 = boneIdx;
                    bw[pointIdx].weight3 = weight;
                    break;
            }
        }
        /// <summary>
        /// ボーンウェイトインデックスを登録する.
        /// 4ウェイト以上つけたら手遅れ
        /// </summary>
        /// <param name="bw">設定するボーンウェイト配列</param>
        /// <param name="newIdx">新しいボーンの番号</param>
        /// <param name="idSkin">配列上の最後か、0の子を探す</param>
        public static void SetBoneWeight(BoneWeight[] bw, int newIdx, int idSkin, float weight)
        {
            // いずれかの0を探してその子は選ぶ
            for (int i = 0; i < 4; ++i)
            {
                // Only a weight above 0 counts as taken. With weights (0.6, 0.4, 0, 0) the loop
                // stops at slot 2 and writes idSkin there; if all four are positive, the element
                // is left unchanged. newIdx is the element of bw, and idSkin is the bone index
                // written into it.
                if (GetBoneWeight(bw, newIdx, i) > 0)
                    continue;

                SetBoneWeightIndex(bw, newIdx, idSkin, weight, i);
                return;
            }
            // もしここに来たら終わってる
        }
    }
}
