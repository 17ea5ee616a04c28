/*
 * Retargets a pose from a source skeleton onto a destination skeleton. Attach finds both roots and
 * runs Setup. Setup has the bone group build its lists, lengths, matrices and node maps, can
 * reshape the source thigh and collar bones to the destination's proportions, and adds source-side
 * copies for destination bones that have no mapping. It then picks destination nodes that follow
 * the hips, moves the source root so the two spine roots meet, and keys the rest matrices by node.
 * Each CopyPose fills a shared world-matrix buffer (rest matrices, then bone-group, extra-bone and
 * hips-follower results), applies it down the destination tree, and moves the destination root so
 * an anchor bone keeps its world position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SydeZa;

namespace SydeZa
{
	public class C3DNnb
	{
		/// <summary>
		/// Relative tolerance. Setup scales it by the skeleton height to get m_epsLength, and
		/// MatrixToMonop uses it as the bound below which 1 + M11 is too small to invert directly.
		/// </summary>
		private const float m_eps = 0.001f;
		/// <summary>
		/// Must match the number of lists GetHeightBoneList returns, indexes 0 and 1.
		/// </summary>
		private const int m_numHeightBoneList = 2;
		private const string m_srcHipsName = "hips_bb_";
		/// <summary>
		/// Set in Setup from the bone group's height; it only feeds m_epsLength.
		/// </summary>
		private float m_height;
		private float m_epsLength;
		/// <summary>
		/// Setup fails when this is still null after SetupList. Index 0 of its node lists is
		/// treated as the hips bone and the last index as the spine root.
		/// </summary>
		private C3DBoneGroup m_hipsBoneGroup;
		public C3DBoneGroup HipsBoneGroup
		{
			get {return m_hipsBoneGroup;}
			set {m_hipsBoneGroup = value;}
		}
		/// <summary>
		/// Root bone group given by SetBoneGroup; Setup returns false without it.
		/// </summary>
		private C3DBoneGroup m_boneGroup;
		/// <summary>
		/// Format index handed unchanged to SetupList in Setup.
		/// </summary>
		private int m_name_list_fmt;
		private C3DNode m_srcNode;
		private C3DNode m_dstNode;
		/// <summary>
		/// Destination-to-source node maps filled by CreateDNodeSNodeMap in Setup. The nearest map
		/// is the first lookup in FindSNodeByDNodeNearest.
		/// </summary>
		private Dictionary<C3DNode, C3DNode> m_DNodeSNodeMapNearest = new Dictionary<C3DNode, C3DNode>();
		private Dictionary<C3DNode, C3DNode> m_DNodeSNodeMapCeil = new Dictionary<C3DNode, C3DNode>();
		private Dictionary<C3DNode, C3DNode> m_SNodeDNodeMapNearest = new Dictionary<C3DNode, C3DNode>();
		private Dictionary<C3DNode, C3DNode> m_SNodeDNodeMapCeil = new Dictionary<C3DNode, C3DNode>();
		/// <summary>
		/// Nothing in this class changes it. While true, CopyPose always anchors on the destination
		/// spine root and never reaches its keep_root branch.
		/// </summary>
		private bool m_keepSpineRootPosition = true;
		/// <summary>
		/// Destination nodes rotated along with the source hips in RotSuppHipsNode; rebuilt on each
		/// SetSuppHipsNode.
		/// </summary>
		private List<C3DNode> m_dstSuppHips = new List<C3DNode>();
		/// <summary>
		/// CopyPose's keep_root branch reads it; no code in this class adds to it.
		/// </summary>
		private List<C3DNode> m_dstRootList = new List<C3DNode>();
		// 以下は、移動前自動取得で利用
		private List<C3DNode> m_srcBoneGroupEndNodeList = new List<C3DNode>();
		private List<C3DNode> m_dstBoneGroupEndNodeList = new List<C3DNode>();
		// 以下は、モーションの移動で利用
		private NnbNameMatrixMap m_srcNameMatrixMap = new NnbNameMatrixMap();
		private NnbNameMatrixMap m_dstNameMatrixMap = new NnbNameMatrixMap();
		/// <summary>
		/// Node-keyed copies of the name-keyed rest matrices, built at the end of Setup. A name
		/// with no matching node under the root is dropped.
		/// </summary>
		private NnbC3DNodeMatrixMap m_srcC3DMatrixMap = new NnbC3DNodeMatrixMap();
		private NnbC3DNodeMatrixMap m_dstC3DMatrixMap = new NnbC3DNodeMatrixMap();
		/// <summary>
		/// HasMappedNodeRcurs reads these lists and AddExtraBone uses the destination one; they
		/// must hold the mapped nodes before Setup reaches AddExtraBone.
		/// </summary>
		private List<C3DNode> m_srcMappedNodeList = new List<C3DNode>();
		private List<C3DNode> m_dstMappedNodeList = new List<C3DNode>();
		// 以下は追加ボーンの移動で利用
		private Dictionary<C3DNode, C3DNode> m_DNodeSNodeMapExtra = new Dictionary<C3DNode, C3DNode>();
		/// <summary>
		/// Topmost destination nodes of subtrees that contain no mapped node, computed by
		/// AddExtraBone. The dictionary above maps each node in those subtrees to its created
		/// source-side copy.
		/// </summary>
		private List<C3DNode> m_DNodeRootListExtra = new List<C3DNode>();
		/// <summary>
		/// Leaves of the source tree, used by CopyExtraBoneRecurs to find end bones.
		/// </summary>
		private List<C3DNode> m_srcSkeletonEndNodeList = new List<C3DNode>();
		/// <summary>
		/// Target world matrices for destination nodes within one CopyPose. Reset seeds it, several
		/// steps overwrite entries, and ApplyDstBoneMatrixBuffer writes it to the nodes.
		/// </summary>
		private Dictionary<C3DNode, Matrix44> m_dstBoneMatrixBuffer = new Dictionary<C3DNode, Matrix44>();
		/// <summary>
		/// When true, nodes marked IsAngleLimitFixedXYZ keep their current rotation while the
		/// buffer is applied.
		/// </summary>
		private bool m_applyFixedAngleLimit = true;
		Dictionary<string, string> m_DNodeSNodeMapExtraNames = new Dictionary<string, string>();
		public Dictionary<string, string> DNodeSNodeMapExtraNames
		{
			get {return m_DNodeSNodeMapExtraNames;}
		}
		/// <summary>
		/// Index 0 and 1 pair with the destination nodes of the same index in
		/// ModifySrcCollarBonePosition, so the order sets the sign of the lateral shift.
		/// </summary>
		private String[] m_srcCollarBoneNames = new String[] {
			"leftshoulder_bb_",
			"rightshoulder_bb_",
		};
		/// <summary>
		/// Same pairing rule as the collar names, used by ModifySrcThighBonePosition.
		/// </summary>
		private String[] m_srcThighBoneNames = new String[] {
			"leftupleg_bb_",
			"rightupleg_bb_",
		};
		public String[] GetSrcCollarBoneNames()
		{
			return m_srcCollarBoneNames;
		}
		public String[] GetSrcThighBoneNames()
		{
			return m_srcThighBoneNames;
		}
		public C3DNnb()
		{
		}
		private C3DBoneGroup GetBoneGroup()
		{
			return m_boneGroup;
		}
		/// <summary>
		/// Marks as fixed each extra-mapped destination node whose Name is in the list.
		/// ApplyDstBoneMatrixBuffer then leaves those nodes unrotated. Only nodes already in the
		/// extra map are affected, so set this after Setup has run. Names that match nothing are
		/// ignored.
		/// </summary>
		public List<string> IgnoreNodes
		{
			set {
				foreach (KeyValuePair<C3DNode, C3DNode> node_pair in m_DNodeSNodeMapExtra) {
					foreach (string ignoreName in value) {
						if (ignoreName == node_pair.Key.Name) {
							node_pair.Key.IsAngleLimitFixedXYZ = true;
							break;
						}
					}
				}
			}
		}
		public NnbNameMatrixMap GetSrcMap()
		{
			return m_srcNameMatrixMap;
		}
		public NnbNameMatrixMap GetDstMap()
		{
			return m_dstNameMatrixMap;
		}
		/// <summary>
		/// Left-multiplies quat by a fixed quaternion picked by refKind. Kinds without a quaternion
		/// of their own keep the identity, so the input comes back unchanged.
		/// </summary>
		private static Quat SwapAxis(Quat quat, C3DNode.REF refKind)
		{
			Quat rot = Quat.Identity;
			switch(refKind)
			{
			// These kinds leave rot at identity.
			case C3DNode.REF.REF_PXPY:
			case C3DNode.REF.REF_PXPZ:
			case C3DNode.REF.REF_PXNY:
			case C3DNode.REF.REF_PXNZ:
				break;
			// (0,1,0,0) is a 180° turn about Y.
			case C3DNode.REF.REF_NXPY:
				rot.X = 0.0f;
				rot.Y = 1.0f;
				rot.Z = 0.0f;
				rot.W = 0.0f;
				break;
			case C3DNode.REF.REF_PYPZ:
			case C3DNode.REF.REF_PYNZ:
			case C3DNode.REF.REF_NXPZ:
			case C3DNode.REF.REF_NXNY:
			case C3DNode.REF.REF_NXNZ:
				break;
			case C3DNode.REF.REF_PYPX:
				// X = Y = √½ with W = 0 is a 180° turn about the axis halfway between X and Y.
				rot.X = Mathf.Sqrt(0.5f);
				rot.Y = Mathf.Sqrt(0.5f);
				rot.Z = 0.0f;
				rot.W = 0.0f;
				break;
			case C3DNode.REF.REF_PYNX:
				// (0,0,-√½,√½) is a -90° turn about Z; the REF_NYPX case below is its +90°
				// counterpart.
				rot.X = 0.0f;
				rot.Y = 0.0f;
				rot.Z = -Mathf.Sqrt(0.5f);
				rot.W = Mathf.Sqrt(0.5f);
				break;
			case C3DNode.REF.REF_NYPZ:
				break;
			case C3DNode.REF.REF_NYNZ:
				break;
			case C3DNode.REF.REF_NYPX:
				rot.X = 0;
				rot.Y = 0;
				rot.Z = Mathf.Sqrt(0.5f);
				rot.W = Mathf.Sqrt(0.5f);
				break;
			case C3DNode.REF.REF_NYNX:
				rot.X = Mathf.Sqrt(0.5f);
				rot.Y = -Mathf.Sqrt(0.5f);
				rot.Z = 0.0f;
				rot.W = 0.0f;
				break;
			case C3DNode.REF.REF_PZPX:
			case C3DNode.REF.REF_PZNX:
				break;
			// (0,√½,0,√½) is a 90° turn about Y; REF_NZPY uses the same turn with the opposite
			// sign.
			case C3DNode.REF.REF_PZPY:
				rot.X = 0;
				rot.Y = Mathf.Sqrt(0.5f);
				rot.Z = 0;
				rot.W = Mathf.Sqrt(0.5f);
				break;
			case C3DNode.REF.REF_PZNY:
				rot.X = Mathf.Sqrt(0.5f);
				rot.Y = 0;
				rot.Z = Mathf.Sqrt(0.5f);
				rot.W = 0;
				break;
			case C3DNode.REF.REF_NZPX:
			case C3DNode.REF.REF_NZNX:
				break;
			case C3DNode.REF.REF_NZPY:
				rot.X = 0;
				rot.Y = -Mathf.Sqrt(0.5f);
				rot.Z = 0;
				rot.W = Mathf.Sqrt(0.5f);
				break;
			case C3DNode.REF.REF_NZNY:
				rot.X = Mathf.Sqrt(0.5f);
				rot.Y = 0;
				rot.Z = -Mathf.Sqrt(0.5f);
				rot.W = 0;
				break;
			default:
				break;
			}
			// The swap is applied as rot * quat, so the order of operands matters.
			rot *= quat;
			quat = rot;
			return quat;
		}
		///
		/// スケルトンのスピンのルート取得
		///
		public C3DNode GetSrcSpineRoot()
		{
			C3DBoneGroup bg = GetHipsBoneGroup();
			C3DNode srcSpineRoot = null;
			if (bg != null) {
				List<C3DNode> srcNodeList = bg.GetSrcNodeList();
				srcSpineRoot = srcNodeList[srcNodeList.Count - 1];
			}
			return srcSpineRoot;
		}
		///
		/// スケルトンのスピンのルート取得
		///
		public C3DNode GetDstSpineRoot()
		{
			C3DBoneGroup bg = GetHipsBoneGroup();
			C3DNode dstSpineRoot = null;
			if (bg != null) {
				List<C3DNode> dstNodeList = bg.GetDstNodeList();
				dstSpineRoot = dstNodeList[dstNodeList.Count - 1];
			}
			return dstSpineRoot;
		}
		///
		/// スケルトンのスピンのルート取得
		///
		public C3DNode DstSpineRoot
		{
			get {
				C3DBoneGroup bg = GetHipsBoneGroup();
				C3DNode dstSpineRoot = null;
				if (bg != null) {
					List<C3DNode> dstNodeList = bg.GetDstNodeList();
					dstSpineRoot = dstNodeList[dstNodeList.Count - 1];
				}
				return dstSpineRoot;
			}
		}
		/// スケルトンの終端ノードを再帰的に検索
		public static void CollectSkeletonEndNodeRecurs(List<C3DNode> nset, C3DNode node)
		{
			int childrenCount = node.ChildrenCount;
			if (childrenCount == 0) {
				nset.Add(node);
				return;
			}
			foreach (C3DNode ch in node.Children) {
				CollectSkeletonEndNodeRecurs(nset, ch);
			}
		}
		///
		/// オイラー角を行列に変換
		///
		private static void MonopToMatrix(Float3 angle, ref Matrix44 mtx, int axisSwap, int rotType)
		{
			if (!C3DNode.IsAngleLimitRotTypeMonop(rotType)) {
				// 無効値指定
			}
			float s1 = Mathf.Tan(angle.Y * 0.5f);
			float s2 = Mathf.Tan(angle.Z * 0.5f);
			// Example: Y = Z = 0 gives s1 = s2 = 0 and c = 2, so m1 has 1 on its diagonal and 0
			// elsewhere (the identity). Y = 90° gives s1 = 1 and c = 1, so M11 = 0 and M13 = -1.
			float c = 2.0f / (s1 * s1 + s2 * s2 + 1.0f);
			Matrix44 m1 = Matrix44.Identity;
			m1.M11 = c - 1.0f; m1.M12 = c * s2; m1.M21 = -m1.M12; m1.M13 = -c * s1; m1.M31 = -m1.M13;
			m1.M22 = 1.0f - c * s2 * s2; m1.M33 = 1.0f - c * s1 * s1; m1.M23 = m1.M32 = c * s1 * s2;
			Matrix44 m2 = Matrix44.Identity;
			m2.M11 = 1.0f; m2.M12 = m2.M13 = m2.M21 = m2.M31 = 0.0f;
			m2.M22 = m2.M33 = Mathf.Cos(angle.X); m2.M23 = Mathf.Sin(angle.X); m2.M32 = -m2.M23;
			// Any rotType other than 3 gives m2 * m1. With m2 on the left, row 1 of the product
			// equals row 1 of m1, which MatrixToMonop relies on.
			switch(rotType) {
			default:
				m2 = m2 * m1;
				mtx = m2;
				break;
			case 3:
				// With m2 on the right, column 1 of the product equals column 1 of m1, hence the
				// M21/M31 formulas for type 3 in MatrixToMonop.
				m1 = m1 * m2;
				mtx = m1;
				break;
			}
			if (axisSwap != 0) {
				Quat swapQuat = Quat.CreateFromRotationMatrix(mtx);
				swapQuat = SwapAxis(swapQuat, (C3DNode.REF)(-axisSwap));
				mtx = Matrix44.CreateFromQuaternion(swapQuat);
			}
		}
		///
		/// 行列をオイラー角に変換
		///
		private void MatrixToMonop(Matrix44 mtx, ref Float3 angle, int axisSwap, int rotType)
		{
			if (!C3DNode.IsAngleLimitRotTypeMonop(rotType)) {
				// 無効値指定
			}
			if (axisSwap != 0) {
				Quat swapQuat = Quat.CreateFromRotationMatrix(mtx);
				swapQuat = SwapAxis(swapQuat, (C3DNode.REF)axisSwap);
				mtx = Matrix44.CreateFromQuaternion(swapQuat);
			}
			// In MonopToMatrix, M11 = c − 1, so this c is that factor 2/(s1²+s2²+1). Example: Y =
			// 90° gives M11 = 0, c = 1, and Y = 2·atan(−(−1)·1) = π/2.
			float c = 1.0f + mtx.M11;
			// At or below this bound M11 is about −1, a half-turn where the tangents blow up, so
			// the else branch returns the fixed angles (0, π, π).
			if (c > 0.0000005f) {
				angle.X = Mathf.Atan2(mtx.M23 - mtx.M32, mtx.M22 + mtx.M33);
				if (c > m_eps) {
					c = 1.0f / c;
				}
				else {
					switch(rotType) {
					default:
						// Algebraically equal to 1/c because M12² + M13² = c(2 − c). It avoids
						// dividing by a small 1 + M11 directly.
						c = (1.0f - mtx.M11) / (mtx.M12 * mtx.M12 + mtx.M13 * mtx.M13);
						break;
					case 3:
						c = (1.0f - mtx.M11) / (mtx.M21 * mtx.M21 + mtx.M31 * mtx.M31);
						break;
					}
				}
				switch(rotType) {
				default:
					angle.Y = Mathf.Atan(-mtx.M13 * c) * 2;
					angle.Z = Mathf.Atan(mtx.M12 * c) * 2;
					break;
				case 3:
					angle.Y = Mathf.Atan(mtx.M31 * c) * 2;
					angle.Z = Mathf.Atan(-mtx.M21 * c) * 2;
					break;
				}
			}
			else {
				angle.X = 0;
				angle.Y = Mathf.PI;
				angle.Z = Mathf.PI;
			}
		}
		/// <summary>
		/// Linear search in the leaf list built by SetSkeletonEndNode.
		/// </summary>
		private bool IsSrcSkeletonEndNode(C3DNode node)
		{
			List<C3DNode> nset = m_srcSkeletonEndNodeList;
			int index = nset.IndexOf(node);
			if (index != -1)
				return true;
			return false;
		}
		/// <summary>
		/// The format index is stored for Setup's SetupList call. SetNnbRecurs hands this instance
		/// to the group's tree.
		/// </summary>
		public void SetBoneGroup(C3DBoneGroup bg, int name_list_fmt)
		{
			m_boneGroup = bg;
			m_name_list_fmt = name_list_fmt;
			if (bg != null) {
				bg.SetNnbRecurs(this);
			}
		}
		/// <summary>
		/// Looks in the standard nearest map first, then in the extra-bone map. Null when neither
		/// holds the node or node is null.
		/// </summary>
		private C3DNode FindSNodeByDNodeNearest(C3DNode node)
		{
			C3DNode ret = FindSNodeByDNodeNearestStd(node);
			if (ret == null) {
				ret = FindSNodeByDNodeExtra(node);
			}
			return ret;
		}
		private C3DNode FindSNodeByDNodeNearestStd(C3DNode node)
		{
			if (node == null) {
				return null;
			}
			Dictionary<C3DNode, C3DNode> list = m_DNodeSNodeMapNearest;
			C3DNode ret;
			if (list.TryGetValue(node, out ret)) {
				return ret;
			}
			return null;
		}
		private C3DNode FindSNodeByDNodeExtra(C3DNode node)
		{
			if (node == null) {
				return null;
			}
			Dictionary<C3DNode, C3DNode> list = m_DNodeSNodeMapExtra;
			C3DNode ret;
			if (list.TryGetValue(node, out ret)) {
				return ret;
			}
			return null;
		}
		/// <summary>
		/// Each step depends on the one before and the first failure returns false. Lengths and
		/// matrices come before the node maps, and the maps come before the source-bone reshaping,
		/// which looks up groups and spine roots. The name matrix maps exposed by
		/// GetSrcMap/GetDstMap must be filled before the final loops run.
		/// </summary>
		private bool Setup(bool modifySrcBone)
		{
			if (m_boneGroup == null) {
				return false;
			}
			if (m_boneGroup.SetupList(this, m_name_list_fmt) == false) {
				return false;
			}
			if (m_hipsBoneGroup == null) {
				return false;
			}
			// Example: a height of 1.7 gives m_epsLength = 0.0017 and GetEpsLength2 = 0.00000289.
			m_height = m_boneGroup.GetHeight(false, true);
			m_epsLength = m_height * m_eps;
			float height2 = m_boneGroup.GetHeight(true, true);
			float srcHeight = m_height / height2;
			if (m_boneGroup.SetupLength() == false) {
				return false;
			}
			if (m_boneGroup.SetupMatrix() == false) {
				return false;
			}
			if (m_boneGroup.CreateDNodeSNodeMap(m_DNodeSNodeMapNearest, m_DNodeSNodeMapCeil) == false) {
				return false;
			}
			if (m_boneGroup.CreateSNodeDNodeMap(m_SNodeDNodeMapNearest, m_SNodeDNodeMapCeil) == false) {
				return false;
			}
			// Reshaping moves source bones, so it runs before AddExtraBone reads source world
			// matrices for the copies.
			if (modifySrcBone) {
				if (m_boneGroup.ModifySrcBoneLength() == false) {
					return false;
				}
				if (ModifySrcThighBonePosition() == false) {
					return false;
				}
				if (ModifySrcCollarBonePosition() == false) {
					return false;
				}
			}
			// 以下は、追加ボーンのコピーから呼ばれる処理
			SetSkeletonEndNode();
			// The end-node list must exist before AddExtraBone, which queries it. AddExtraBone
			// must run before SetSuppHipsNode, which skips extra-mapped nodes.
			AddExtraBone();
			SetSuppHipsNode();
			// 以下は、モーションの移動から呼ばれる処理
			AdjustSrcPositionBySpineRoot();
			// motion
			NnbNameMatrixMap srcNameMatrixMap = m_srcNameMatrixMap;
			// Resolves each rest-matrix name to a node under the source root; the next loop does
			// the same for the destination.
			foreach (KeyValuePair<String, Matrix44> name_mat in srcNameMatrixMap) {
				C3DNode snode = FindNodeByName(name_mat.Key, true);
				if (snode != null) {
					m_srcC3DMatrixMap[snode] = name_mat.Value;
				}
			}
			NnbNameMatrixMap dstNameMatrixMap = m_dstNameMatrixMap;
			foreach (KeyValuePair<String, Matrix44> name_mat in dstNameMatrixMap) {
				C3DNode dnode = FindNodeByName(name_mat.Key, false);
				if (dnode != null) {
					m_dstC3DMatrixMap[dnode] = name_mat.Value;
				}
			}
			return true;
		}
		/// <summary>
		/// Pre-order walk adding the node and all its descendants.
		/// </summary>
		private static void AddNodeRecurs(List<C3DNode> nset, C3DNode node)
		{
			nset.Add(node);
			foreach (C3DNode ch in node.Children) {
				AddNodeRecurs(nset, ch);
			}
		}
		/// <summary>
		/// Rebuilds the extra-bone data. Example: for Root→Hips(mapped)→Tail→TailTip, Root and Hips
		/// are removed, and removing descendants leaves [Tail], so one source-side chain
		/// Tail→TailTip is copied.
		/// </summary>
		private bool AddExtraBone()
		{
			RemoveExtraBone();
			// ターゲットの全ノード取得
			List<C3DNode> rootList = m_DNodeRootListExtra;
			AddNodeRecurs(rootList, GetDstNode());
			{
				// マッピングされているノードを削除
				List<C3DNode> mset = GetDstMappedNodeList();
				foreach (C3DNode node in mset) {
					rootList.Remove(node);
				}
				// 無駄な階層部分を削除
				bool f = true;
				// Removing from the list invalidates the foreach, so each removal breaks out and
				// the scan restarts until a full pass removes nothing.
				while (f) {
					f = false;
					foreach (C3DNode node in rootList) {
						if (HasMappedNodeRcurs(node, false)) {
							rootList.Remove(node);
							f = true;
							break;
						}
					}
				}
				f = true;
				// Repeats until no listed node has a listed descendant, so only the topmost node
				// of each unmapped subtree remains.
				while (f) {
					f = false;
					foreach (C3DNode node in rootList) {
						if (EraseChildNodeRecurs(rootList, node)) {
							f = true;
							break;
						}
					}
				}
			}
			// 追加ボーンをターゲットに作る
			return CopyExtraBone(rootList);
		}
		/// <summary>
		/// Stops at the first root whose chain cannot be copied and returns false.
		/// </summary>
		private bool CopyExtraBone(List<C3DNode> nset)
		{
			// ルート
			foreach (C3DNode node in nset) {
				if (CopyExtraBoneRecurs(node, true) == false) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Creates a source-side child that copies node's rest pose and records it in the extra
		/// map, then recurses into node's children. A root's parent is resolved through the node
		/// maps, falling back to the source hips by name. A non-root's parent is resolved through
		/// the extra map, so each child chains under its parent's new copy.
		/// </summary>
		private bool CopyExtraBoneRecurs(C3DNode node, bool is_root)
		{
			C3DNode parent = node.Parent;
			if (parent == null) {
				return false;
			}
			// ターゲットから、親を検索して取得し、子を追加していく
			C3DNode srcNode = null;
			if (is_root) {
				srcNode = FindSNodeByDNodeNearest(parent);
				if (srcNode == null) {
					srcNode = FindNodeByName(GetSrcHipsName(), true);
				}
			}
			else {
				Dictionary<C3DNode, C3DNode> list = m_DNodeSNodeMapExtra;
				if (list.TryGetValue(parent, out srcNode) == false) {
					return false;
				}
			}
			if (srcNode == null) {
				// 親がない　原因不特定
				return false;
			}
			// 剛体は回転しないようにしておく
			if (node.gameObject.GetComponent<SkinnedMeshRenderer>() == null) {
				// A node with a plain mesh but no skinned mesh is marked fixed so the buffer never
				// rotates it.
				if (node.gameObject.GetComponent<MeshRenderer>() != null) {
					node.IsAngleLimitFixedXYZ = true;
				}
			}
			// The new object is parented under the source node, so it follows the source pose.
			Transform childTransform = new GameObject(node.Name + "_template_extra").transform;
			childTransform.parent = srcNode.transform;
			Matrix44 srcWorldMatrix = srcNode.GetWorldRotateScaleMatrix33();
			Matrix44 dstWorldMatrix = node.GetInitialWorldRotateScaleMatrix33();
			Float3 srcParentPosition = parent.GetInitialWorldPivotPosition();
			Float3 dstParentPosition = node.GetInitialWorldPivotPosition();
			// Despite the names, this is node's initial world position minus its parent's, the
			// bone offset to reproduce.
			Float3 dstDiffWorldPosition = dstParentPosition - srcParentPosition;
			Matrix44 srcParentWorldMatrix = srcNode.GetInitialWorldRotateScaleMatrix33();
			C3DNode bone = childTransform.gameObject.AddComponent<C3DNode>();
			// The offset and the destination rotation are expressed in srcNode's frame through the
			// transpose of its world rotate-scale matrix.
			bone.LocalTranslation = Float3.Transform(dstDiffWorldPosition, Matrix44.Transpose(srcWorldMatrix));
			bone.LocalQuaternion = Quat.CreateFromRotationMatrix(dstWorldMatrix * Matrix44.Transpose(srcWorldMatrix));
			bone.InitialTranslation = bone.LocalTranslation;
			bone.InitialQuaternion = bone.LocalQuaternion;
			m_DNodeSNodeMapExtra[node] = bone;
			if (is_root) {
				if (node.IsAngleLimitFixedXYZ) {
					Matrix44 srcRestMatrix;
					if (m_srcNameMatrixMap.TryGetValue(srcNode.Name, out srcRestMatrix) == false) {
						return false;
					}
					Matrix44 dstParentRestMatrix;
					if (m_dstNameMatrixMap.TryGetValue(parent.Name, out dstParentRestMatrix) == false) {
						return false;
					}
					int axisSwap = node.GetAngleReferenceType();
					int rotType = node.GetAngleLimitRotType();
					Float2 angleLimitX = node.GetAngleLimitX();
					Float2 angleLimitY = node.GetAngleLimitY();
					Float2 angleLimitZ = node.GetAngleLimitZ();
					Float3 angle = Float3.Zero;
					angle.X = angleLimitX.X;
					angle.Y = angleLimitY.X;
					angle.Z = angleLimitZ.X;
					Matrix44 mtx = Matrix44.Identity;
					MonopToMatrix(angle, ref mtx, axisSwap, rotType);
					// For a fixed root, the minimum angle limits are turned into a matrix,
					// re-expressed from the destination parent's rest frame into the source rest
					// frame, then turned back into angles. The result is stored as both min and
					// max of each limit. Both rest matrices must exist by name, otherwise the copy
					// fails.
					mtx = (mtx * dstParentRestMatrix) * Matrix44.Invert(srcRestMatrix);
					MatrixToMonop(mtx, ref angle, axisSwap, rotType);
					angleLimitX.X = angleLimitX.Y = angle.X;
					angleLimitY.X = angleLimitY.Y = angle.Y;
					angleLimitZ.X = angleLimitZ.Y = angle.Z;
					if (IsSrcSkeletonEndNode(srcNode)) {
						// クォータニオンでは180°となるのでオイラー角の値を設定
						// クォータニオンをオイラー再確認して設定
						C3DNode parentBoneNode = srcNode.Parent;
						if (parentBoneNode != null) {
							Matrix44 itmp;
							if (m_srcNameMatrixMap.TryGetValue(srcNode.Name, out itmp) == false) {
								return false;
							}
							Matrix44 ptmp;
							if (m_srcNameMatrixMap.TryGetValue(parentBoneNode.name, out ptmp) == false) {
								return false;
							}
							// The end bone's rest rotation relative to its source parent,
							// converted with no axis swap and the default order.
							Matrix44 tmp = Matrix44.Invert(ptmp) * itmp;
							angle = Float3.Zero;
							MatrixToMonop(tmp, ref angle, 0, 0);
							Float2 angleLimitX_ = new Float2(angle.X, angle.X);
							Float2 angleLimitY_ = new Float2(angle.Y, angle.Y);
							Float2 angleLimitZ_ = new Float2(angle.Z, angle.Z);
						}
					}
				}
			}
			foreach (C3DNode ch in node.Children) {
				if (CopyExtraBoneRecurs(ch, false) == false) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Removes every descendant of node that is in nset. It descends through children that are
		/// not listed too, and returns true if anything was removed.
		/// </summary>
		private static bool EraseChildNodeRecurs(List<C3DNode> nset, C3DNode node)
		{
			bool ret = false;
			foreach (C3DNode ch in node.Children) {
				if (nset.IndexOf(ch) != -1) {
					nset.Remove(ch);
					ret = true;
				}
				if (EraseChildNodeRecurs(nset, ch)) {
					ret = true;
				}
			}
			return ret;
		}
		/// <summary>
		/// True when node or any descendant is in the mapped list of the chosen side.
		/// </summary>
		private bool HasMappedNodeRcurs(C3DNode node, bool is_src)
		{
			List<C3DNode> mset;
			if (is_src) {
				mset = GetSrcMappedNodeList();
			}
			else {
				mset = GetDstMappedNodeList();
			}
			if (mset.IndexOf(node) != -1) {
				return true;
			}
			foreach (C3DNode ch in node.Children) {
				if (HasMappedNodeRcurs(ch, is_src)) {
					return true;
				}
			}
			return false;
		}
		private void RemoveExtraBone()
		{
			m_DNodeSNodeMapExtra.Clear();
			m_DNodeRootListExtra.Clear();
		}
		/// <summary>
		/// The hips group's mapped destination nodes act as stop points for the walk from the
		/// destination root.
		/// </summary>
		private void SetSuppHipsNode()
		{
			List<C3DNode> mset = new List<C3DNode>();
			GetHipsBoneGroup().CreateMappedNodeRecurs(mset, false);
			List<C3DNode> nset = m_dstSuppHips;
			nset.Clear();
			C3DNode dstRoot = GetDstNode();
			AddSuppHipsNodeRecurs(dstRoot, mset);
		}
		/// 補助Hipsボーンの選出
		private void AddSuppHipsNodeRecurs(C3DNode node, List<C3DNode> mset)
		{
			List<C3DNode> nset = m_dstSuppHips;
			bool is_add = true;
			// A mapped node is never added, and its subtree is skipped unless it is the hips node
			// (index 0), whose children are still visited.
			int index = mset.IndexOf(node);
			if (index != -1) {
				is_add = false;
				if (node != GetHipsBoneGroup().GetDstNodeList()[0]) {
					return;
				}
			}
			String node_name = node.Name;
			String k_skeleton_root_node_name = "__SkeletonRoot";
			String k_group_root_node_name = "__GroupRoot";
			// The prefix plus at least three more characters is excluded, while the bare
			// 14-character "__SkeletonRoot" is not. The name "__GroupRoot" counts only as an exact
			// match.
			if (node_name.Length >= k_skeleton_root_node_name.Length + 3 && node_name.Substring(0, k_skeleton_root_node_name.Length) == k_skeleton_root_node_name) {
				is_add = false;
			}
			if (node_name.Length == k_group_root_node_name.Length && node_name.Substring(0, k_group_root_node_name.Length) == k_group_root_node_name) {
				is_add = false;
			}
			Dictionary<C3DNode, C3DNode> list = m_DNodeSNodeMapExtra;
			C3DNode target;
			// Bones that already have a source copy follow that copy instead of the hips.
			if (list.TryGetValue(node, out target)) {
				is_add = false;
			}
			if (is_add) {
				nset.Add(node);
			}
			foreach (C3DNode ch in node.Children) {
				AddSuppHipsNodeRecurs(ch, mset);
			}
		}
		/// ターゲットと同じ位置に調整
		private void AdjustSrcPositionBySpineRoot()
		{
			// Moves the source root (GetSrcNode) so the source spine root lands on the destination
			// one. It does nothing if any of the three nodes is missing.
			C3DNode srcSpineRoot = GetSrcSpineRoot();
			if (srcSpineRoot == null) {
				return;
			}
			C3DNode dstSpineRoot = GetDstSpineRoot();
			if (dstSpineRoot == null) {
				return;
			}
			C3DNode dstMotionParentRoot = GetSrcNode();
			if (dstMotionParentRoot == null) {
				return;
			}
			{
				// The new world position of the source root. Example: destination spine (0,1,0),
				// source spine (0,0.9,0), source root (2,0,0) gives (2,0.1,0).
				Float3 diff = dstSpineRoot.GetWorldPivotPosition() - srcSpineRoot.GetWorldPivotPosition();
				diff += dstMotionParentRoot.GetWorldPivotPosition();
				C3DNode dstMotionParentParentRoot = dstMotionParentRoot.Parent;
				// With a parent, the world position is turned into parent-local space before
				// SetTranslate.
				if (dstMotionParentParentRoot != null) {
					diff -= dstMotionParentParentRoot.GetWorldPivotPosition();
					diff = Float3.TransformNormal(diff, Matrix44.Invert(dstMotionParentParentRoot.GetWorldRotateMatrix33()));
				}
				dstMotionParentRoot.SetTranslate(diff);
			}
		}
		/// スケルトンの終端ノードを求める
		private void SetSkeletonEndNode()
		{
			List<C3DNode> nset = m_srcSkeletonEndNodeList;
			nset.Clear();
			CollectSkeletonEndNodeRecurs(nset, m_srcNode);
		}
		/// <summary>
		/// Shifts the two source thighs so their midpoint sits at the same offset from the spine
		/// root as the destination thighs' midpoint, and widens or narrows their world-X spacing to
		/// match. The destination uses initial positions and the source uses current positions.
		/// </summary>
		private bool ModifySrcThighBonePosition()
		{
			const int thigh_bone_size = 2;
			C3DNode[] srcNode = new C3DNode[thigh_bone_size];
			C3DNode[] dstNode = new C3DNode[thigh_bone_size];
			for (int i=0; i<thigh_bone_size; ++i) {
				String baseBoneName = m_srcThighBoneNames[i];
				C3DBoneGroup bg = GetBoneGroup().FindBoneGroup(baseBoneName, true);
				if (bg == null) {
					return false;
				}
				C3DNode sNode = bg.GetSrcNodeList()[0];
				// The group found must start with a node of exactly that name, otherwise it fails.
				if (sNode.Name != baseBoneName) {
					return false;
				}
				srcNode[i] = sNode;
				dstNode[i] = bg.GetDstNodeList()[0];
			}
			C3DNode srcSpineRoot = GetSrcSpineRoot();
			C3DNode dstSpineRoot = GetDstSpineRoot();
			if (srcSpineRoot == null || dstSpineRoot == null) {
				return false;
			}
			Float3 dstPosition0 = dstNode[0].GetInitialWorldPivotPosition();
			Float3 dstPosition1 = dstNode[1].GetInitialWorldPivotPosition();
			Float3 dstSpinePosition = dstSpineRoot.GetInitialWorldPivotPosition();
			Float3 dstDiff = ((dstPosition0 + dstPosition1) * 0.5f) - dstSpinePosition;
			Float3 srcPosition0 = srcNode[0].GetWorldPivotPosition();
			Float3 srcPosition1 = srcNode[1].GetWorldPivotPosition();
			Float3 srcSpinePosition = srcSpineRoot.GetWorldPivotPosition();
			Float3 srcDiff = ((srcPosition0 + srcPosition1) * 0.5f) - srcSpinePosition;
			Float3 moveDiff = dstDiff - srcDiff;
			// Example: destination thighs at X ±0.1 and source thighs at X ±0.08 give (0.2 − 0.16)
			// × 0.5 = 0.02, so node 0 moves +0.02 and node 1 moves −0.02.
			float lateralDiff = ((dstPosition0.X - dstPosition1.X) - (srcPosition0.X - srcPosition1.X)) * 0.5f;
			Float3 moveDiff0 = moveDiff;
			moveDiff0.X += lateralDiff;
			Float3 moveDiff1 = moveDiff;
			moveDiff1.X -= lateralDiff;
			C3DNode srcNode0 = srcNode[0];
			C3DNode srcNode1 = srcNode[1];
			if (srcNode0.Parent == null) {
				return false;
			}
			if (srcNode1.Parent == null) {
				return false;
			}
			Matrix44 srcParentNodeMat0 = srcNode0.Parent.GetWorldRotateScaleMatrix33();
			Matrix44 srcParentNodeMat1 = srcNode1.Parent.GetWorldRotateScaleMatrix33();
			Matrix44 srcParentNodeMatInv0 = Matrix44.Invert(srcParentNodeMat0);
			Matrix44 srcParentNodeMatInv1 = Matrix44.Invert(srcParentNodeMat1);
			// World offsets become parent-local through the inverse of each parent's world
			// rotate-scale matrix before being added to the scaled translation.
			moveDiff0 = Float3.Transform(moveDiff0, srcParentNodeMatInv0);
			moveDiff1 = Float3.Transform(moveDiff1, srcParentNodeMatInv1);
			srcNode0.SetScaledTranslate(srcNode0.GetScaledTranslate() + moveDiff0);
			srcNode1.SetScaledTranslate(srcNode1.GetScaledTranslate() + moveDiff1);
			return true;
		}
		/// <summary>
		/// Same midpoint and spacing rule as the thigh method, applied to the collar bones.
		/// </summary>
		private bool ModifySrcCollarBonePosition()
		{
			const int collar_bone_size = 2;
			C3DNode[] srcNode = new C3DNode[collar_bone_size];
			C3DNode[] dstNode = new C3DNode[collar_bone_size];
			for (int i=0; i<collar_bone_size; ++i) {
				String baseBoneName = m_srcCollarBoneNames[i];
				C3DBoneGroup bg = GetBoneGroup().FindBoneGroup(baseBoneName, true);
				if (bg == null) {
					return false;
				}
				C3DNode sNode = bg.GetSrcNodeList()[0];
				if (sNode.Name != baseBoneName) {
					return false;
				}
				srcNode[i] = sNode;
				dstNode[i] = bg.GetDstNodeList()[0];
			}
			C3DNode srcSpineRoot = GetSrcSpineRoot();
			C3DNode dstSpineRoot = GetDstSpineRoot();
			if (srcSpineRoot == null || dstSpineRoot == null) {
				return false;
			}
			Float3 dstPosition0 = dstNode[0].GetInitialWorldPivotPosition();
			Float3 dstPosition1 = dstNode[1].GetInitialWorldPivotPosition();
			Float3 dstSpinePosition = dstSpineRoot.GetInitialWorldPivotPosition();
			Float3 dstDiff = ((dstPosition0 + dstPosition1) * 0.5f) - dstSpinePosition;
			Float3 srcPosition0 = srcNode[0].GetWorldPivotPosition();
			Float3 srcPosition1 = srcNode[1].GetWorldPivotPosition();
			Float3 srcSpinePosition = srcSpineRoot.GetWorldPivotPosition();
			Float3 srcDiff = ((srcPosition0 + srcPosition1) * 0.5f) - srcSpinePosition;
			Float3 moveDiff = dstDiff - srcDiff;
			float lateralDiff = ((dstPosition0.X - dstPosition1.X) - (srcPosition0.X - srcPosition1.X)) * 0.5f;
			Float3 moveDiff0 = moveDiff;
			moveDiff0.X += lateralDiff;
			Float3 moveDiff1 = moveDiff;
			moveDiff1.X -= lateralDiff;
			C3DNode srcNode0 = srcNode[0];
			if (srcNode0.Parent == null) {
				return false;
			}
			Matrix44 srcParentNodeMat0 = srcNode0.Parent.GetWorldRotateScaleMatrix33();
			Matrix44 srcParentNodeMatInv0 = Matrix44.Invert(srcParentNodeMat0);
			moveDiff0 = Float3.Transform(moveDiff0, srcParentNodeMatInv0);
			// Both offsets are converted with the first collar bone's parent matrix, and only that
			// parent is checked for null.
			moveDiff1 = Float3.Transform(moveDiff1, srcParentNodeMatInv0);
			srcNode0.SetScaledTranslate(srcNode0.GetScaledTranslate() + moveDiff0);
			C3DNode srcNode1 = srcNode[1];
			srcNode1.SetScaledTranslate(srcNode1.GetScaledTranslate() + moveDiff1);
			return true;
		}
		public String GetSrcHipsName()
		{
			return m_srcHipsName;
		}
		private void SetHipsBoneGroup(C3DBoneGroup bg)
		{
			m_hipsBoneGroup = bg;
		}
		private C3DBoneGroup GetHipsBoneGroup()
		{
			return m_hipsBoneGroup;
		}
		public C3DNode GetSrcNode()
		{
			return m_srcNode;
		}
		public C3DNode GetDstNode()
		{
			return m_dstNode;
		}
		public C3DNode DstNode
		{
			get {return m_dstNode;}
		}
		public float GetEpsLength()
		{
			return m_epsLength;
		}
		public float GetEpsLength2()
		{
			return m_epsLength * m_epsLength;
		}
		/// <summary>
		/// Recursive name search under the source or destination root. Returns null when that root
		/// is unset or nothing matches.
		/// </summary>
		public C3DNode FindNodeByName(String name, bool is_src)
		{
			C3DNode node = is_src ? GetSrcNode() : GetDstNode();
			if (node != null) {
				Transform child = UnityUtil.FindChildRecur(node.transform, name);
				if (child != null) {
					return child.GetComponent<C3DNode>();
				}
			}
			return null;
		}
		/// <summary>
		/// Looks up the rest matrix by bone name in the chosen side's name map; mat is left at its
		/// default when absent.
		/// </summary>
		public bool FindMatrixByName(String name, out Matrix44 mat, bool is_src)
		{
			NnbNameMatrixMap list = is_src ? m_srcNameMatrixMap : m_dstNameMatrixMap;
			if (list.TryGetValue(name, out mat)) {
				return true;
			}
			return false;
		}
		///
		/// モーションコピー
		///
		public void CopyPose(bool keep_root)
		{
			// The anchor's world position is recorded before posing so its drift can be cancelled
			// at the end.
			C3DNode spineRoot = null;
			Float3 spinePosition = Float3.Zero;
			C3DBoneGroup hipsBoneGroup = HipsBoneGroup;
			float hipsY = float.MaxValue;
			if (m_keepSpineRootPosition) {
				if (hipsBoneGroup != null) {
					List<C3DNode> dstNodeList = hipsBoneGroup.GetDstNodeList();
					spineRoot = dstNodeList[dstNodeList.Count - 1];
					spinePosition = spineRoot.GetWorldPivotPosition();
				}
			}
			// 足を取り除いた指定ボーンをベースとする
			else if (keep_root && m_dstRootList.Count > 0) {
				// Picks the listed node with the lowest world Y; hipsY starts at float.MaxValue so
				// the first node always wins.
				foreach (C3DNode node in m_dstRootList) {
					Float3 pos = node.GetWorldPivotPosition();
					if (pos.Y < hipsY) {
						hipsY = pos.Y;
						spineRoot = node;
						spinePosition = pos;
					}
				}
			}
			// Fallback anchor: the hips node itself.
			if (spineRoot == null && hipsBoneGroup != null) {
				spineRoot =hipsBoneGroup.GetDstNodeList()[0];
				spinePosition = spineRoot.GetWorldPivotPosition();
			}
			ResetDstBoneMatrixBuffer();
			// 基本的にキーフレーム取得後にボーン操作を行う
			m_boneGroup.CopyPose();
			// 追加ボーンのコピー
			if (m_DNodeSNodeMapExtra.Count > 0) {
				// Each destination extra bone takes its source copy's current world matrix.
				CopyPoseExtraBone();
			}
			// Runs after the bone group and extra bones, so it overwrites their buffer entries for
			// hips followers.
			RotSuppHipsNode();
			// The buffer is applied only once, after every write step.
			ApplyDstBoneMatrixBuffer();
			// Example: with an identity root rotation, an anchor that drifted from (0,1,0) to
			// (0,1.05,0) gives a diff of (0,0.05,0), and the root moves down by 0.05.
			if (spineRoot != null) {
				Float3 diffPosition = spineRoot.GetWorldPivotPosition() - spinePosition;
				Matrix44 dstRotMatrix = m_dstNode.GetWorldRotateScaleMatrix33();
				diffPosition = Float3.TransformNormal(diffPosition, Matrix44.Transpose(dstRotMatrix));
				m_dstNode.SetScaledTranslate(m_dstNode.GetScaledTranslate() - diffPosition);
			}
		}
		/// <summary>
		/// Copies only the rotate-scale part; positions come from the hierarchy.
		/// </summary>
		private void CopyPoseExtraBone()
		{
			foreach (KeyValuePair<C3DNode, C3DNode> node_pair in m_DNodeSNodeMapExtra) {
				C3DNode tnode = node_pair.Key;
				C3DNode snode = node_pair.Value;
				Matrix44 mtx = snode.GetWorldRotateScaleMatrix33();
				SetDstBoneObjectMatrix(tnode, mtx);
			}
		}
		/// <summary>
		/// Each follower gets its destination rest matrix times the source hips' rotation change
		/// since rest.
		/// </summary>
		private void RotSuppHipsNode()
		{
			List<C3DNode> nset = m_dstSuppHips;
			if (nset.Count == 0) {
				return;
			}
			C3DBoneGroup bg = GetHipsBoneGroup();
			C3DNode srcHipsSNode = bg.GetSrcNodeList()[0];
			Matrix44 srcHipsRotMat = bg.GetSrcInitBoneMatrixList()[0];
			Matrix44 newData = srcHipsSNode.GetWorldRotateScaleMatrix33();
			// The transpose of the hips' initial matrix times its current world matrix gives that
			// change.
			Matrix44 rotMat = Matrix44.Transpose(srcHipsRotMat) * newData;
			foreach (C3DNode node in nset) {
				Matrix44 mat;
				// Followers with no rest matrix are skipped and keep whatever the buffer already
				// holds.
				if (m_dstC3DMatrixMap.TryGetValue(node, out mat) == false) {
					continue;
				}
				mat = mat * rotMat;
				SetDstBoneObjectMatrix(node, mat);
			}
		}
		/// <summary>
		/// Walks from the destination root, visiting parents before children.
		/// </summary>
		private void ApplyDstBoneMatrixBuffer()
		{
			GetFromBoneMatrixBufferRecurs(m_dstBoneMatrixBuffer, m_dstNode, m_applyFixedAngleLimit);
		}
		private static void GetFromBoneMatrixBufferRecurs(Dictionary<C3DNode, Matrix44> buf, C3DNode node, bool applyFixedAngLim)
		{
			// Fixed nodes are skipped only while applyFixedAngLim is true; their children are
			// still visited.
			if (!(applyFixedAngLim && node.IsAngleLimitFixedXYZ)) {
				Matrix44 mtx;
				if (buf.TryGetValue(node, out mtx)) {
					node.SetWorldRotate(mtx);
				}
			}
			foreach (C3DNode ch in node.Children) {
				GetFromBoneMatrixBufferRecurs(buf, ch, applyFixedAngLim);
			}
		}
		public List<C3DNode> GetSrcBoneGroupEndNodeList()
		{
			return m_srcBoneGroupEndNodeList;
		}
		public List<C3DNode> GetDstBoneGroupEndNodeList()
		{
			return m_dstBoneGroupEndNodeList;
		}
		public List<C3DNode> GetSrcMappedNodeList()
		{
			return m_srcMappedNodeList;
		}
		public List<C3DNode> GetDstMappedNodeList()
		{
			return m_dstMappedNodeList;
		}
		public int GetNumHeightBoneList()
		{
			return m_numHeightBoneList;
		}
		///
		/// ボーン名
		///
		private static String[] m_heightBones0 = {
			"hips_bb_",
			"spine_bb_",
			"spine1_bb_",
			"spine2_bb_",
			"neck_bb_",
			"head_bb_",
		};
		private static String[] m_heightBones1 = {
			"leftupleg_bb_",
			"leftleg_bb_",
			"leftfoot_bb_",
			"lefttoebase_bb_",
			"lefttoebase_end_bb_",
		};
		/// <summary>
		/// 0 gives the hips-to-head chain, 1 the left leg chain, and any other value null.
		/// </summary>
		public String[] GetHeightBoneList(int n)
		{
			if (n == 0) {
				return m_heightBones0;
			}
			if (n == 1) {
				return m_heightBones1;
			}
			return null;
		}
		/// アプリケーション操作のバッファ
		private void ResetDstBoneMatrixBuffer()
		{
			// Seeds each node with its rest matrix so a node that no step writes is posed at rest.
			// The buffer is not cleared, so entries for nodes missing from the rest map keep their
			// previous value.
			Dictionary<C3DNode, Matrix44> buf = m_dstBoneMatrixBuffer;
			foreach (KeyValuePair<C3DNode, Matrix44> node_mat in m_dstC3DMatrixMap) {
				buf[node_mat.Key] = node_mat.Value;
			}
		}
		/// <summary>
		/// Later writes for the same node replace earlier ones in this CopyPose.
		/// </summary>
		public void SetDstBoneObjectMatrix(C3DNode node, Matrix44 mat)
		{
			m_dstBoneMatrixBuffer[node] = mat;
		}
		/// メインから呼ばれる
		public void Attach(Transform root)
		{
			// The destination root is root/__GroupRoot and the source root is
			// root/nnb/__GroupRoot; both must exist before Setup runs.
			C3DNode dstRoot = root.FindChild("__GroupRoot").GetComponent<C3DNode>();
			C3DNode srcRoot = root.FindChild("nnb").FindChild("__GroupRoot").GetComponent<C3DNode>();
			m_dstNode = dstRoot;
			m_srcNode = srcRoot;
			Setup(true);
		}
	}
}
