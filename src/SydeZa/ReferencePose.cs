/*
 * Keeps a reference pose, one global matrix per skeleton node, for building skin data.
 * SetReferencePose rebuilds the table from a skeleton, while ExtendReferencePose and
 * ResetReferencePose update it after motion, by adding missing nodes or by overwriting all of
 * them. Each of the three then writes every envelope's RefPoseMatrix and its inverse from the
 * table.
 */
namespace SydeZa
{
	using UnityEngine;
	using System.Collections.Generic;

	/// <summary>
	/// Skinメッシュを実装するのにボーンのポーズを保持するクラス
	/// </summary>
	public class ReferencePose
	{
		/// <summary>
		/// ボーンとポーズ行列のテーブル
		/// スキンデータを制作するとき参照する
		/// </summary>
		private Dictionary<SkeletonNode, Matrix44> m_dicRefPose = new Dictionary<SkeletonNode, Matrix44>();

		public ReferencePose()
		{

		}

		public Dictionary<SkeletonNode, Matrix44> DicRefPose
		{
			get
			{
				return m_dicRefPose;
			}
		}

		/// <summary>
		/// 指定したボーンの行列を返す
		/// </summary>
		public bool GetRefPose(SkeletonNode node, out Matrix44 mat)
		{
			// Returns false and a default matrix when the node was never registered.
			return m_dicRefPose.TryGetValue(node, out mat);
		}

		/// <summary>
		/// 名前指定したノードに登録してある行列を変更する
		/// </summary>
		/// <param name="name">ノード名</param>
		/// <param name="mat">登録する行列</param>
		public void SetRefPose(string name, Matrix44 mat)
		{
			// Changes only the first node with that name and does nothing when none matches; the
			// break ends the loop right after the write, so enumeration does not continue over the
			// changed dictionary.
			foreach (KeyValuePair<SkeletonNode, Matrix44> item in m_dicRefPose)
			{
				if (item.Key.Name == name)
				{
					m_dicRefPose[item.Key] = mat;
					break;
				}
			}
		}

		/// <summary>
		/// スケルチャー（0フレーム）のボーンポーズを登録する
		/// </summary>
		/// <param name="skel">スケルトン</param>
		/// <param name="mesh">スキンをもつポリゴンメッシュ</param>
		public void SetReferencePose(Skeleton skel, ControlMesh mesh)
		{
			m_dicRefPose.Clear();

			// Only the first ConstBoneNum nodes come from the skeleton; envelope nodes not yet in
			// the table take their current GlobalMatrix below.
			for (int i = 0; i < skel.ConstBoneNum; i++)
			{
				m_dicRefPose[skel.Nodes[i]] = skel.GetGlobalMatrix(i);
			}

			if (mesh.EnvelopeNode != null)
			{
				foreach (var item in mesh.EnvelopeNode)
				{
					if (!m_dicRefPose.ContainsKey(item.SkelNode))
					{
						m_dicRefPose[item.SkelNode] = item.SkelNode.GlobalMatrix;
					}

					item.RefPoseMatrix = m_dicRefPose[item.SkelNode];
					item.InvMatrix = Matrix44.Invert(item.RefPoseMatrix);
				}
			}
		}

		/// <summary>
		/// モーションを適用したのに合わせて登録してあるポーズを書き換える
		/// </summary>
		/// <param name="skel">モーション適用後のスケルトン</param>
		/// <param name="mesh">スキンをもつポリゴンメッシュ</param>
		public void ExtendReferencePose(Skeleton skel, ControlMesh mesh)
		{
			var removeNode = new List<SkeletonNode>();
			foreach (SkeletonNode node in skel.Nodes)
			{
				// Existing entries keep their earlier matrix; only nodes new to the table take the
				// current GlobalMatrix.
				if (!m_dicRefPose.ContainsKey(node))
				{
					m_dicRefPose[node] = node.GlobalMatrix;
				}

				removeNode.Remove(node);
			}

			foreach (var item in removeNode)
			{
				m_dicRefPose.Remove(item);
			}

			if (mesh.EnvelopeNode != null)
			{
				foreach (var item in mesh.EnvelopeNode)
				{
					// Every envelope node must be in the table by now, or the indexer throws
					// KeyNotFoundException.
					item.RefPoseMatrix = m_dicRefPose[item.SkelNode];
					item.InvMatrix = Matrix44.Invert(item.RefPoseMatrix);
				}
			}
		}

		/// <summary>
		/// モデルボーンのモーション実行後のボーン姿勢を0フレームに戻す
		/// </summary>
		public void ResetReferencePose(Skeleton skel, ControlMesh mesh)
		{
			foreach (SkeletonNode node in skel.Nodes)
			{
				// Unlike ExtendReferencePose, this overwrites the entry of every skeleton node
				// with its current GlobalMatrix.
				m_dicRefPose[node] = node.GlobalMatrix;
			}

			// Like the other methods, this checks EnvelopeNode for null.
			if (mesh.EnvelopeNode != null)
			{
				foreach (var item in mesh.EnvelopeNode)
				{
					item.RefPoseMatrix = m_dicRefPose[item.SkelNode];
					item.InvMatrix = Matrix44.Invert(item.RefPoseMatrix);
				}
			}
		}
	}

}
