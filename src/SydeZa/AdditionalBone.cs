using UnityEngine;
using System;
using System.Collections.Generic;

namespace SydeZa
{
	/// <summary>
	/// 追加ボーン管理クラス
	/// </summary>
	public class AdditionalBoneList : List<AdditionalBone>
	{
		/// <summary>
		/// Starts empty; entries are added by AdditionalBone.Build implementations, such as
		/// AdditionalBoneHand.Build.
		/// </summary>
		public AdditionalBoneList() : base() {
		}

		/// <summary>
		/// 型でリストから検索
		/// </summary>
		public AdditionalBone Find(Type t)
		{
			// Matches the exact runtime type only, so a subclass of t is not found. Returns the
			// first match in list order.
			foreach(AdditionalBone add in this){
				if(add.GetType()==t){ return add; }
			}

			// Null when no entry has that type, including on an empty list.
			return null;
		}
	}
	/// <summary>
	/// 追加ボーン制御クラス(抽象基底クラス)
	/// </summary>
	public abstract class AdditionalBone
	{
		public string Name;
		private Skeleton m_skel;

		/// <summary>
		/// 構築
		/// </summary>
		public AdditionalBone(Skeleton skel){
			m_skel = skel;
		}	
		/// <summary>
		/// 構築
		/// </summary>
		public abstract bool Build();
		/// <summary>
		/// 撤去
		/// </summary>
		public abstract void Remove();
		/// <summary>
		/// 更新
		/// </summary>
		public abstract void Update(float elapsed);

		/// <summary>
		/// スケルトン
		/// </summary>
		public Skeleton Skel {
			get { return m_skel; }
		}
		/// <summary>
		/// ノードリスト
		/// </summary>
		public abstract SkeletonNodeList NodeList { get; }

		/// <summary>
		/// ノードを名前で検索する
		/// </summary>
		public SkeletonNode FindNode(string name)
		{
			// Returns the first node whose name equals the argument exactly, so with duplicate
			// names the earliest in NodeList wins.
			foreach(SkeletonNode node in this.NodeList){
				if(node.Name==name){ return node; }
			}

			// Null when nothing matches or NodeList is empty.
			return null;
		}
	}
}
