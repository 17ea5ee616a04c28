/*
 * Base skeleton node with a local matrix relative to Parent, a global matrix and child links,
 * where global = local × parent global. Create turns a SkeletonData into the matching subclass;
 * nodes made that way are system bones, which CalcChildrenMatrix leaves for the skeleton to pose
 * while still recursing into their children.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// <para>骨格モデルの構成要素。		</para>
	/// <para>移動回転スケール用に1つのMatrixを持つ		</para>
	/// </summary>
	public class SkeletonNode : La3DObj
	{
		private SkeletonData	m_creationData;
		public bool IsPhysics;
		public SkeletonData CreationData												// 生成時のデータ
		{
			get { return m_creationData; }
			set { m_creationData = value; }
		}
		public string NameLanguage
		{
			get
			{
				if (CreationData != null)
				{
					return CreationData.NameLanguage;
				}
				return Name;
			}
		}
		public bool IsSystemBone
		{
			// True only for nodes made by Create, which sets CreationData.
			get { return m_creationData != null; }
		}

		private Skeleton m_ownerSkeleton;										// 所属スケルトン
		public Skeleton OwnerSkeleton
		{
			get { return m_ownerSkeleton; }
			set { m_ownerSkeleton = value; }
		}
		private ENodeType m_type;
		public SkeletonNode Parent;												// スケルトンをたどる時
		public Matrix44 GlobalMatrix = Matrix44.Identity;
		public Matrix44 ForRenderMatrix = Matrix44.Identity;
		public Matrix44 LocalMatrix = Matrix44.Identity;						// 親からの相対行列。
		public Matrix44 FirstGlobalMatrix = Matrix44.Identity;
		public Matrix44 EnvelopeInvMatrix = Matrix44.Identity;
		public List<SkeletonNode> Children = new List<SkeletonNode>();			// 自分に連結された子供たち

		/// <summary>ローカル変換行列の移動成分</summary>
		public Float3 LocalPosition
		{
			get { return LocalMatrix.Translation; }
			set { LocalMatrix.Translation = value; }
		}
		/// <summary>グローバル変換行列の移動成分</summary>
		public Float3 GlobalPosition
		{
			get { return GlobalMatrix.Translation; }
			set { this.GlobalMatrix.Translation = value; }
		}

		public ENodeType Type
		{
			get { return m_type; }
			set { m_type = value; }
		}

		/// <summary>コンストラクタ。所属スケルトンを紐付け</summary>
		/// <param name="skel"></param>
		public SkeletonNode(Skeleton skel)
		{
			m_ownerSkeleton = skel;
			GlobalMatrix = Matrix44.Identity;
			LocalMatrix = Matrix44.Identity;									// 親からの相対行列。
			FirstGlobalMatrix = Matrix44.Identity;
			m_type = ENodeType.Null;
		}
		/// <summary>
		/// <para>生成データからノードを作る。 	</para>
		/// </summary>
		/// <param name="skelData"></param>
		/// <returns></returns>
		public static SkeletonNode Create(Skeleton skel, ref SkeletonData skelData)
		{
			SkeletonNode node;
			switch (skelData.NodeType)
			{
				case ENodeType.Null:		node = new SkeletonNode(skel);				break;
				case ENodeType.Rotation:	node = new SkeletonRotation(skel);			break; // 回転だけ
				case ENodeType.Bone:		node = new SkeletonBone(skel);				break;
				case ENodeType.Offset:		node = new SkeletonOffset(skel);			break;
				case ENodeType.RootAdditional: node = new SkeletonRootAdditional(skel);	break;
				case ENodeType.BoneAdditional: node = new SkeletonBoneAdditional(skel);	break;
				// An unknown type falls back to a plain node but keeps the requested type.
				default:					node = new SkeletonNode(skel); node.m_type = skelData.NodeType;	break;
			}
			// Stores the same SkeletonData object, not a copy; for avatar nodes that is the shared
			// static entry.
			node.CreationData = skelData;											// 生成時のデータ
			node.Name = skelData.Name;
			node.Type = skelData.NodeType;
			// Degrees become radians for the XYZ rotation, then the data's translation goes into
			// the matrix's translation part.
			Float3 v = skelData.Rotation * Mathf.Deg2Rad;
			MatrixUtil.RotationXYZ( out node.LocalMatrix, ref v );
			node.LocalMatrix.Translation = skelData.Translation;
			// Only SkeletonRotation keeps this value; the base setter discards it.
			node.Rotation = skelData.Rotation;
            if (node.IsSkeletonBone() != null)
            {
				node.IsSkeletonBone().BoneLength.Value = skelData.Length;
            }
			return node;
		}

		/// <summary>ノードの追加:親と子の接続	</summary>
		/// <param name="node"></param>
		public void AddChild(SkeletonNode node)
		{
			// Does not detach node from a previous parent; ModifyParent does that.
			Children.Add(node);														// 子リストに追加
			node.Parent = this;														// 子の親をセット
		}
		/// <summary>ノードの消去	</summary>
		public void Remove()
		{
			m_ownerSkeleton.RemoveNode(this);
		}
		/// <summary>親を交換する		</summary>
		/// <param name="newParent"></param>
		public virtual void ModifyParent(SkeletonNode newParent)
		{
			// 親変更
			// 元の親から抹殺
			if (Parent != null)
			{
				Parent.Children.Remove(this);
			}
			// With a null newParent the node is only unlinked; its matrices stay as they were.
			Parent = newParent;
			// 新しい親に登録
			if (newParent != null)
			{
				Parent.Children.Add(this);

				// Keeps the world pose: local becomes the current global times the inverse of the
				// new parent's global.
				Matrix44 mat = GlobalMatrix;
				Matrix44 inv = Matrix44.Invert(Parent.GlobalMatrix);
				mat *= inv;
				LocalMatrix = mat;
				// Global更新
				GlobalMatrix = LocalMatrix * Parent.GlobalMatrix;
			}
		}
		/// <summary>自分ともども子済みのSkeletonNodeを列挙				</summary>
		public void CollectAllChildrenNode(List<SkeletonNode> list)
		{
			// Depth-first, parent before children; GetChildList builds the same order.
			list.Add(this);
			foreach(SkeletonNode node in Children)
			{
				node.CollectAllChildrenNode(list);
			}
		}

		public virtual ENodeDispType NodeDispType
		{
			get { return ENodeDispType.Null; }
		}

		public List<SkeletonNode> GetChildList()
		{
			List<SkeletonNode> list = new List<SkeletonNode>();
			GetChildList(list);
			return list;
		}
		public void GetChildList(List<SkeletonNode> list)
		{
			list.Add(this);
			foreach(SkeletonNode node in Children)
			{
				node.GetChildList(list);
			}
		}
		public virtual Float3 GetBoneTip()
		{
			return this.GlobalMatrix.Translation;
		}

		public virtual Matrix44 BoneTipMatrix
		{
			get { return GlobalMatrix; }
		}

		// La3DObj オーバーライド
		public override Matrix44 Matrix
		{
			// The La3DObj matrix is the global matrix; Scaling, Rotation and Translation below
			// ignore writes.
			set { GlobalMatrix = value; }	// GlobalMatrixに映す。
			get { return GlobalMatrix; }
		}
		public override Float3 Scaling
		{
			set { }
			get { return Float3.One; }		// 基礎骨格にスケールは無い。拡張組で上書き
		}
		public override Float3 Rotation
		{
			set { }
			get { return Float3.Zero; }		// 基礎骨格で回転無い。拡張組は上書きして
		}
		public override Float3 Translation
		{
			set { }
			get { return Float3.Zero; }		// 基礎骨格で移動無い。拡張組は上書きして
		}

		/// <summary>
		/// Type tests without casts; subclasses return themselves where they count as that kind.
		/// </summary>
		public virtual SkeletonBone IsSkeletonBone()
		{
			return null;
		}
		public virtual SkeletonOffset IsSkeletonOffset()
		{
			return null;
		}

		/// <summary>子ノードまで行列を計算	</summary>
		public void CalcChildrenMatrix()
		{
			// Only non-system nodes with a parent are recomputed; an AtModel first refreshes its
			// local matrix from its Transform.
			if (!IsSystemBone && Parent != null)
			{
				Matrix44 mat = Parent.GlobalMatrix;
				AtModel model = this as AtModel;
				if (model != null)
				{
					model.LocalMatrix = model.Transform.Matrix;
					mat = model.LocalMatrix * mat;
				}
				else
				{
					mat = LocalMatrix * mat;
				}
				GlobalMatrix = mat;
			}

			// Recursion continues through system bones, so nodes under them still update.
			foreach (SkeletonNode node in Children)
			{
				node.CalcChildrenMatrix();
			}
		}
	}
}
