/*
 * Transfers a pose from a source skeleton to a destination skeleton by splitting both into a tree
 * of matched bone chains, one source chain and one destination chain per C3DBoneGroup, with nodes
 * looked up by name through the shared Nnb object. The public setup calls work only on the root
 * group, recurse over Children in pre-order, and depend on each other's results, so they must run
 * in order. SetupList resolves nodes and initial bone matrices. SetupLength derives segment
 * lengths, axes and midpoint maps. SetupMatrix builds the group frames and per-segment conversion
 * matrices, and only then can CopyPose read the current source pose and write destination bone
 * matrices through Nnb.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// A chain of N nodes has N-1 segments. The last node of each chain is not added to the mapped
	/// node lists, is not searched by FindBoneGroup and is not written by CopyBoneRecurs.
	/// </summary>
	public class C3DBoneGroup
	{
		public C3DBoneGroup () {
		}
		
		/// <summary>
		/// Returns the live list, not a copy. SetNodeMatrixList resolves names into it only while
		/// it is empty, so anything added here in advance is used as the chain as it stands.
		/// </summary>
		public List<C3DNode> GetSrcNodeList () {
			return m_srcNodeList;
		}

		public List<C3DNode> GetDstNodeList () {
			return m_dstNodeList;
		}

		/// <summary>
		/// The name lists are filled by the caller. SetNodeMatrixList fails for a group whose
		/// source or destination name list is empty.
		/// </summary>
		public List<string> SrcNameList { get { return m_srcNameList; } }
		public List<string> DstNameList { get { return m_dstNameList; } }

		public List<Matrix44> GetSrcInitBoneMatrixList () {
			return m_srcInitBoneMatrixList;
		}

		public List<Matrix44> GetDstInitBoneMatrixList () {
			return m_dstInitBoneMatrixList;
		}

		/// <summary>
		/// Accepts only the ASCII characters '0' to '9'; other Unicode digits that char.IsDigit
		/// would take are rejected.
		/// </summary>
		private static bool isdigit(char c) {
			return c >= '0' && c < '0' + 10;
		}

		/// <summary>
		/// A null child is ignored. The child takes this group's current Nnb, and SetupList later
		/// overwrites Nnb across the whole tree anyway.
		/// </summary>
		public void AddChild (C3DBoneGroup bg) {
			if (bg == null) {
				return;
			}
			Children.Add (bg);
			bg.Parent = this;
			bg.Nnb = Nnb;
		}

		/// <summary>
		/// Requires the exact prefix followed by at least three characters that are all digits. For
		/// example, "__SkeletonRoot001" passes, while "__SkeletonRoot12" is too short and
		/// "__SkeletonRoot12a" fails on the letter. A null name throws on Length.
		/// </summary>
		public static bool IsSkeletonRootNodeName (string inName) {
			string name = inName;
			
			string head = "__SkeletonRoot";
			if (name.Length < head.Length + 3) {
				return false;
			}
			if (name.Substring(0, head.Length) != head) {
				return false;
			}
			for (int i = head.Length; i < name.Length; i++) {
				if (!isdigit (name [i])) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Collects every group whose chain holds a name from Nnb's height bone lists, then
		/// measures the vertical extent of their current world pivots. When is_curr is false
		/// nothing is encapsulated and the result is 0.
		/// </summary>
		public float GetHeight (bool is_src, bool is_curr) {
			List<C3DBoneGroup> bgs = new List<C3DBoneGroup>();
			for (int i = 0; i < Nnb.GetNumHeightBoneList(); i++) {
				string[] hl = Nnb.GetHeightBoneList(i);
				if (hl != null) {
					foreach (string n in hl) {
						// The lookup always searches source chains, even when is_src selects
						// destination nodes below. A group found twice is added twice, which does
						// not change the bounds.
						C3DBoneGroup bg = FindBoneGroup (n, true);
						if (bg != null) {
							bgs.Add (bg);
						}
					}
				}
			}
			float result = 0.0f;
			// The bounds start as a zero-size box at the origin, so y = 0 always lies inside.
			// Pivots at y 0.1 to 1.7 therefore give 1.7, not 1.6.
			Bounds bounds = new Bounds (Vector3.zero, Vector3.zero);
			foreach (C3DBoneGroup bg in bgs) {
				if (is_curr) {
					List<C3DNode> nl = is_src ? bg.m_srcNodeList : bg.m_dstNodeList;
					// Starts at index 1, skipping the chain's first node.
					for (int i = 1; i < nl.Count; i++) {
						bounds.Encapsulate (nl[i].GetWorldPivotPosition ().vector3);
					}
				}
			}
			result = bounds.max.y - bounds.min.y;
			return result;
		}

		public void SetNnbRecurs (C3DNnb nnb) {
			Nnb = nnb;
			for (int i = 0; i < Children.Count; i++) {
				Children[i].SetNnbRecurs (nnb);
			}
		}

		/// <summary>
		/// Fills source then destination lists for this group, then for each child with is_root
		/// false. It stops at the first failure, which leaves later groups unfilled.
		/// </summary>
		private bool SetNodeMatrixListRecurs (bool is_root, int list_fmt) {
			if (!SetNodeMatrixList (is_root, true, list_fmt)) {
				return false;
			}
			if (!SetNodeMatrixList (is_root, false, list_fmt)) {
				return false;
			}
			for (int i = 0; i < Children.Count; i++) {
				if (!Children[i].SetNodeMatrixListRecurs (false, list_fmt)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Pre-order walk that appends every chain node except the end node. Each node's position
		/// in nset follows group order and then chain order.
		/// </summary>
		public void CreateMappedNodeRecurs (List<C3DNode> nset, bool is_src) {
			List<C3DNode> nl = is_src ? GetSrcNodeList () : GetDstNodeList ();
			for (int i = 0; i < nl.Count - 1; i++) {
				nset.Add (nl [i]);
			}
			for (int i = 0; i < Children.Count; i++) {
				Children [i].CreateMappedNodeRecurs (nset, is_src);
			}
		}

		/// <summary>
		/// Nodes are resolved from names only while the node list is empty, and initial matrices
		/// are loaded only while the matrix list is empty. A repeated call therefore reuses earlier
		/// results.
		/// </summary>
		private bool SetNodeMatrixList (bool is_root, bool is_src, int list_fmt) {
			List<string> nl = is_src ? SrcNameList : DstNameList;
			List<C3DNode> rl = is_src ? GetSrcNodeList () : GetDstNodeList ();
			List<Matrix44> ml = is_src ? m_srcInitBoneMatrixList : m_dstInitBoneMatrixList;
			if (nl.Count == 0) {
				return false;
			}

			if (rl.Count == 0) {
				for (int i = 0; i < nl.Count; i++) {
					C3DNode n = Nnb.FindNodeByName (nl [i], is_src);
					if (n != null) {
						// The first named node gets its parent prepended as the chain start. With
						// list_fmt 0 this always happens: names ["Spine","Chest"] give
						// [parent(Spine), Spine, Chest]. Otherwise it happens only for the root
						// group, and only when the first name is not a skeleton root name. A
						// missing parent fails the group.
						if (i == 0) {
							if (list_fmt == 0) {
								C3DNode pn = n.Parent;
								if (pn != null) {
									rl.Add (pn);
								} else {
									return false;
								}
							} else if (is_root && !IsSkeletonRootNodeName (n.Name)) {
								C3DNode pn = n.Parent;
								if (pn != null) {
									rl.Add (pn);
								} else {
									return false;
								}
							}
						}
						rl.Add (n);
					} else {
						return false;
					}
				}
				// A chain needs at least one segment, meaning two nodes.
				if (rl.Count < 2) {
					return false;
				}
			}

			// A source group whose first node has Nnb's hips name is registered as Nnb's hips
			// group.
			if (is_src && rl [0].Name == Nnb.GetSrcHipsName ()) {
				Nnb.HipsBoneGroup = this;
			}

			// Every node must be the direct child of the node before it, so the chain is one
			// unbroken parent-to-child path.
			for (int i = 1; i < rl.Count; i++) {
				if (rl [i].Parent != rl [i - 1]) {
					return false;
				}
			}

			{
				// Both chain ends are appended to Nnb's end-node list for this side.
				List<C3DNode> il = is_src ? Nnb.GetSrcBoneGroupEndNodeList () : Nnb.GetDstBoneGroupEndNodeList ();
				il.Add (rl [0]);
				il.Add (rl [rl.Count - 1]);
			}

			if (ml.Count == 0) {
				for (int i = 0; i < rl.Count; i++) {
					string nodeName = rl [i].Name;
					Matrix44 initMatrix = Matrix44.Identity;
					if (!Nnb.FindMatrixByName (nodeName, out initMatrix, is_src)) {
						return false;
					}
					Float3 s;
					Float3 v;
					MatrixUtil.ExtractScalingAndShear (initMatrix, out s, out v, false);
					// Rejects an initial matrix whose scale on any axis differs from 1 by more
					// than 0.01 or whose shear exceeds 0.01. Later steps copy only the rotation
					// part of these matrices.
					for (int j = 0; j < 3; j++) {
						if (Mathf.Abs (Vector3Util.Get (j, s) - 1.0f) > 1e-2f) {
							return false;
						}
						if (Mathf.Abs (Vector3Util.Get (j, v)) > 1e-2f) {
							return false;
						}
					}
					ml.Add (initMatrix);
				}
			}

			return true;
		}

		/// <summary>
		/// Works only on the root. A null nnb keeps the Nnb already set. Both Nnb's source and
		/// destination nodes must exist before any chain is resolved.
		/// </summary>
		public bool SetupList (C3DNnb nnb, int list_fmt) {
			if (Parent != null) {
				return false;
			}
			if (nnb != null) {
				Nnb = nnb;
			}
			if (Nnb == null) {
				return false;
			}
			if (Nnb.GetSrcNode () == null) {
				return false;
			}
			if (Nnb.GetDstNode () == null) {
				return false;
			}
			SetNnbRecurs(Nnb);
			if (!SetNodeMatrixListRecurs(true, list_fmt)) {
				return false;
			}
			// The mapped node lists are rebuilt from scratch on each successful call, in pre-order
			// group order.
			Nnb.GetSrcMappedNodeList ().Clear ();
			Nnb.GetDstMappedNodeList ().Clear ();
			CreateMappedNodeRecurs (Nnb.GetSrcMappedNodeList (), true);
			CreateMappedNodeRecurs (Nnb.GetDstMappedNodeList (), false);
			// Fails if any non-end node appears in two chains on the same side.
			if (!HaveNoCommonNode()) {
				return false;
			}
			if (!HaveValidChild()) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs the source and destination passes even if the first one fails. The midpoint map is
		/// then built from whatever both passes produced.
		/// </summary>
		public bool SetupLength () {
			if (Parent != null) {
				return false;
			}
			bool failed = false;
			if (!SetupLengthRecurs(true)) {
				failed = true;
			}
			if (!SetupLengthRecurs(false)) {
				failed = true;
			}
			SetupMidPointToSrcRecurs ();
			return !failed;
		}

		/// <summary>
		/// CreateMatrixRecurs must run first, because it sets the object matrices and m_aMatrix
		/// that SetupBoneMatrix reads. SetupMiscRecurs sizes m_dstBoneMatrixList, which
		/// CopyBoneRecurs writes by index.
		/// </summary>
		public bool SetupMatrix () {
			if (Parent != null) {
				return false;
			}
			CreateMatrixRecurs ();
			SetupMiscRecurs();
			SetupBoneMatrix();
			return true;
		}

		/// <summary>
		/// The group axis is the sum of the segment axes, which SetupLength has already scaled to
		/// the current lengths. Pre-order recursion matters because each child reads its parent's
		/// freshly set m_srcInitObjectMatrix.
		/// </summary>
		private void CreateMatrixRecurs () {
			// Source
			List<Matrix44> sml = m_srcInitBoneMatrixList;
			List<Float3> sobjaxis = m_srcInitObjectAxisList;
			Float3 saxis = Float3.Zero;
			for (int i = 0; i < sobjaxis.Count; i++) {
				saxis += sobjaxis [i];
			}
			m_srcInitAxis = saxis;
			Matrix44 su = Matrix44.Identity;
			// Only the rotation of the first initial bone matrix is taken; the translation stays
			// as in Identity.
			CopyMatrix (ref su, sml [0]);
			// With a single segment, sobjaxis[0] already equals saxis, so no realignment is
			// needed.
			if (sml.Count > 2) {
				Quat qtr = Quat.CreateFromToRotation (sobjaxis [0], saxis);
				su *= Matrix44.CreateFromQuaternion (qtr);
			}
			m_srcInitObjectMatrix = su;
			// Destination
			List<Matrix44> dml = m_dstInitBoneMatrixList;
			List<Float3> dobjaxis = m_dstInitObjectAxisList;
			Float3 daxis = Float3.Zero;
			for (int i = 0; i < dobjaxis.Count; i++) {
				daxis += dobjaxis [i];
			}
			m_dstInitAxis = daxis;
			Matrix44 du = Matrix44.Identity;
			CopyMatrix (ref du, dml [0]);
			if (dml.Count > 2) {
				Quat qtr = Quat.CreateFromToRotation (dobjaxis [0], daxis);
				du *= Matrix44.CreateFromQuaternion (qtr);
			}
			m_dstInitObjectMatrix = du;
			// borg turns the source group axis onto the destination group axis, and the transposes
			// serve as inverses for these pure rotations. With rotation-only su and borg,
			// m_aMatrix * m_bMatrix before the parent factor reduces to du, so an unchanged source
			// pose maps onto the destination's initial frame.
			Quat qorg = Quat.CreateFromToRotation (saxis, daxis);
			Matrix44 borg = Matrix44.CreateFromQuaternion (qorg);
			m_aMatrix = du * Matrix44.Transpose (borg) * Matrix44.Transpose (su);
			m_bMatrix = su * borg;

			m_srcInitLocalMatrix = su;
			// Expresses the matrices relative to the parent's initial object frame.
			// CopyBoneGroupRecurs later multiplies by the parent's current frame to undo this.
			if (Parent != null) {
				Matrix44 parent = Matrix44.Transpose (Parent.m_srcInitObjectMatrix);
				m_bMatrix *= parent;
				m_srcInitLocalMatrix *= parent;
			}

			for (int i = 0; i < Children.Count; i++) {
				Children[i].CreateMatrixRecurs ();
			}
		}
		
		/// <summary>
		/// Root only. Fills both maps with keys that are destination nodes and values that are
		/// source nodes, using the lengths from SetupLength.
		/// </summary>
		public bool CreateDNodeSNodeMap (Dictionary<C3DNode, C3DNode> map_n, Dictionary<C3DNode, C3DNode> map_c) {
			if (Parent != null) {
				return false;
			}
			CreateDNodeSNodeMapRecurse (map_n, map_c);
			return true;
		}

		public bool CreateSNodeDNodeMap (Dictionary<C3DNode, C3DNode> map_n, Dictionary<C3DNode, C3DNode> map_c) {
			if (Parent != null) {
				return false;
			}
			CreateSNodeDNodeMapRecurse (map_n, map_c);
			return true;
		}

		/// <summary>
		/// Converts each chain into normalized positions along its length. Source lengths [1,1,2]
		/// give sil [0,0.25,0.5,1] and segment midpoints sm [0.125,0.375,0.75,1].
		/// </summary>
		private void CreateDNodeSNodeMapRecurse (Dictionary<C3DNode, C3DNode> map_n, Dictionary<C3DNode, C3DNode> map_c) {
			List<float> sl = m_srcLengthList;
			List<float> sil = new List<float>( new float[sl.Count + 1] );
			sil[0] = 0.0f;
			for (int i = 0; i < sl.Count; i++) {
				sil[i + 1] = sil[i] + sl[i];
			}
			float invn = 1.0f / sil[sil.Count - 1];
			for(int i = 1; i < sil.Count - 1; i++) {
				sil[i] *= invn;
			}
			sil[sil.Count - 1] = 1.0f;
			List<float> sm = new List<float>( new float[sil.Count] );
			for (int i = 0; i < sm.Count - 1; i++) {
				sm[i] = (sil[i] + sil[i + 1]) * 0.5f;
			}
			// Forcing the final entries to exactly 1.0 lets the forward scans below stop at the
			// end node.
			sm[sm.Count - 1] = 1.0f;

			List<float> dl = m_dstLengthList;
			List<float> dil = new List<float>( new float[dl.Count + 1] );
			dil[0] = 0.0f;
			for (int i = 0; i < dl.Count; i++) {
				dil[i + 1] = dil[i] + dl[i];
			}
			invn = 1.0f / dil[dil.Count - 1];
			for(int i = 1; i < dil.Count - 1; i++) {
				dil[i] *= invn;
			}
			dil[dil.Count - 1] = 1.0f;

			List<C3DNode> sn = m_srcNodeList;
			List<C3DNode> dn = m_dstNodeList;

			// Chain ends always map to chain ends, whatever the lengths.
			NNMapInsert (map_n, dn [0], sn [0]);
			NNMapInsert (map_c, dn [0], sn [0]);
			NNMapInsert (map_n, dn [dn.Count - 1], sn [sn.Count - 1]);
			NNMapInsert (map_c, dn [dn.Count - 1], sn [sn.Count - 1]);
			int j = 0;
			int k = 0;
			// For each interior destination node at position dil[i], map_n takes the first source
			// node whose midpoint is not below it, and map_c the first source node whose position
			// is not below it. With dil 0.75 against the sil above, map_n gives sn[2] (0.75) and
			// map_c gives sn[3] (1.0). j and k are never reset, since dil only grows.
			for (int i = 1; i < dil.Count - 1; i++) {
				for (; sm[j] < dil[i]; j++) {
				}
				NNMapInsert (map_n, dn[i], sn[j]);
				for (; sil[k] < dil[i]; k++) {
				}
				NNMapInsert (map_c, dn[i], sn[k]);
			}
			for (int i = 0; i < Children.Count; i++) {
				Children [i].CreateDNodeSNodeMapRecurse (map_n, map_c);
			}
		}

		/// <summary>
		/// The mirror of CreateDNodeSNodeMapRecurse, with keys that are source nodes and values
		/// that are destination nodes; destination midpoints are searched for each source position.
		/// </summary>
		private void CreateSNodeDNodeMapRecurse (Dictionary<C3DNode, C3DNode> map_n, Dictionary<C3DNode, C3DNode> map_c) {
			List<float> dl = m_dstLengthList;
			List<float> dil = new List<float>( new float[dl.Count + 1] );
			dil[0] = 0.0f;
			for (int i = 0; i < dl.Count; i++) {
				dil[i + 1] = dil[i] + dl[i];
			}
			float invn = 1.0f / dil[dil.Count - 1];
			for(int i = 1; i < dil.Count - 1; i++) {
				dil[i] *= invn;
			}
			dil[dil.Count - 1] = 1.0f;
			List<float> dm = new List<float>( new float[dil.Count] );
			for (int i = 0; i < dm.Count - 1; i++) {
				dm[i] = (dil[i] + dil[i + 1]) * 0.5f;
			}
			dm[dm.Count - 1] = 1.0f;

			List<float> sl = m_srcLengthList;
			List<float> sil = new List<float>( new float[sl.Count + 1] );
			sil[0] = 0.0f;
			for (int i = 0; i < sl.Count; i++) {
				sil[i + 1] = sil[i] + sl[i];
			}
			invn = 1.0f / sil[sil.Count - 1];
			for(int i = 1; i < sil.Count - 1; i++) {
				sil[i] *= invn;
			}
			sil[sil.Count - 1] = 1.0f;

			List<C3DNode> dn = m_dstNodeList;
			List<C3DNode> sn = m_srcNodeList;

			NNMapInsert (map_n, sn [0], dn [0]);
			NNMapInsert (map_c, sn [0], dn [0]);
			NNMapInsert (map_n, sn [sn.Count - 1], dn [dn.Count - 1]);
			NNMapInsert (map_c, sn [sn.Count - 1], dn [dn.Count - 1]);
			int j = 0;
			int k = 0;
			for (int i = 1; i < sil.Count - 1; i++) {
				for (; dm[j] < sil[i]; j++) {
				}
				NNMapInsert (map_n, sn[i], dn[j]);
				for (; dil[k] < sil[i]; k++) {
				}
				NNMapInsert (map_c, sn[i], dn[k]);
			}
			for (int i = 0; i < Children.Count; i++) {
				Children [i].CreateSNodeDNodeMapRecurse (map_n, map_c);
			}
		}

		/// <summary>
		/// The indexer replaces an existing key rather than throwing as Add would, so a later
		/// group's entry for the same node wins.
		/// </summary>
		private void NNMapInsert (Dictionary<C3DNode, C3DNode> nnmap, C3DNode n0, C3DNode n1) {
			nnmap[n0] = n1;
		}

		public bool ModifySrcBoneLength () {
			if (ModifySrcBoneLengthRecurs()) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Scales the source chain so its total length matches the destination's. For source
		/// lengths [2,2] and destination lengths [1,2], the scale is 0.75 and the source lengths
		/// become [1.5,1.5], each kept at least eps.
		/// </summary>
		private bool ModifySrcBoneLengthRecurs () {
			List<float> sl = m_srcLengthList;
			float ss = 0.0f;
			for (int i = 0; i < sl.Count; i++) {
				ss += sl[i];
			}

			List<float> dl = m_dstLengthList;
			float sd = 0.0f;
			for (int i = 0; i < dl.Count; i++) {
				sd += dl[i];
			}

			float eps = Nnb.GetEpsLength ();
			float scale = sd / ss;
			int i2;
			for (i2 = 0; i2 < sl.Count; i2++) {
				sl [i2] *= scale;
				if (sl [i2] < eps) {
					sl [i2] = eps;
				}
			}

			// Node 0 keeps its translate; only nodes 1 onward, which each carry a segment's
			// offset, are rescaled to match the new lengths.
			List<C3DNode> nl = GetSrcNodeList ();			
			for (int i = 1; i < nl.Count; i++) {
				C3DNode n = nl [i];
				Float3 t = n.GetScaledTranslate();
				t *= scale;
				n.SetScaledTranslate (t);
			}

			bool have_valid_child = true;
			for (int i = 0; i < Children.Count; i++) {
				if (!Children[i].ModifySrcBoneLengthRecurs()) {
					have_valid_child = false;
				}
			}
			return have_valid_child;
		}

		private bool SetupBoneMatrix () {
			if (Parent != null) {
				return false;
			}
			bool f1 = true;
			if (!SetupBoneMatrixRecurse(true)) {
				f1 = false;
			}
			bool f2 = true;
			if (!SetupBoneMatrixRecurse(false)) {
				f2 = false;
			}
			return f1 && f2;
		}

		/// <summary>
		/// Each segment gets a common frame: the group frame rotated from the group axis to that
		/// segment's axis. Destination frames are also taken through the inverse of m_aMatrix so
		/// both sides share one space. The lists hold one entry per segment, and CopyBoneRecurs
		/// indexes them by the same segment index.
		/// </summary>
		private bool SetupBoneMatrixRecurse (bool is_src) {
			//
			//  Nat[n] * Obj = Com[n]
			//  Nat[n] * Ro * Obj = Com[n] * Ro
			//

			Matrix44 objmat = is_src ? m_srcInitObjectMatrix : m_dstInitObjectMatrix;
			Float3 axis0 = is_src ? m_srcInitAxis : m_dstInitAxis;
			List<Float3> objaxisl = is_src ? m_srcInitObjectAxisList : m_dstInitObjectAxisList;
			List<Matrix44> initmatl = is_src ? m_srcInitBoneMatrixList : m_dstInitBoneMatrixList;
			List<Matrix44> nativecommon = is_src ? m_srcNativeToCommonMatrixList : m_dstNativeToCommonMatrixList;
			nativecommon.Clear ();
			List<Matrix44> initcommon = is_src ? m_srcInitCommonMatrixList : m_dstInitCommonMatrixList;
			initcommon.Clear ();
			for (int i = 0; i < objaxisl.Count; i++) {
				Quat qtr = Quat.CreateFromToRotation (axis0, objaxisl [i]);
				Matrix44 sci = objmat * Matrix44.CreateFromQuaternion (qtr);
				if (!is_src) {
					sci *=  Matrix44.Transpose (m_aMatrix);
				}
				Matrix44 mat = Matrix44.Identity;
				CopyMatrix(ref mat, initmatl [i]);
				nativecommon.Add(sci * Matrix44.Transpose (mat));

				initcommon.Add( sci * Matrix44.Transpose (objmat) );
			}

			// Common rotations start as identity; CopyBoneRecurs overwrites the source list and
			// InterpolateBoneRotation the destination list.
			List<Matrix44> commonrotl = is_src ? m_srcCommonRotationList : m_dstCommonRotationList;
			commonrotl.Clear ();
			for (int i = 0; i < objaxisl.Count; i++) {
				commonrotl.Add (Matrix44.Identity);
			}

			for (int i = 0; i < Children.Count; i++) {
				Children [i].SetupBoneMatrixRecurse (is_src);
			}
			return true;
		}

		/// <summary>
		/// Gives one identity entry per destination node. CopyBoneRecurs overwrites every entry but
		/// the end node's.
		/// </summary>
		private void SetupMiscRecurs () {
			m_dstBoneMatrixList.Clear ();
			for (int i = 0; i < m_dstInitBoneMatrixList.Count; i++) {
				m_dstBoneMatrixList.Add (Matrix44.Identity);
			}
			for (int i = 0; i < Children.Count; i++) {
				Children [i].SetupMiscRecurs();
			}
		}

		private static void CopyMatrix (ref Matrix44 dst, Matrix44 src) {
			// copy the rotaion part of src(initial bone matrix)
			MatrixUtil.SetRotation (ref dst, src);
		}

		/// <summary>
		/// For each segment, the initial direction comes from consecutive initial bone translations
		/// and the length from the node's current scaled translate, clamped up to eps. Each
		/// direction is then rescaled to that length.
		/// </summary>
		private bool SetupLengthRecurs (bool is_src) {
			List<C3DNode> rl = is_src ? GetSrcNodeList () : GetDstNodeList ();
			List<Matrix44> ml = is_src ? m_srcInitBoneMatrixList : m_dstInitBoneMatrixList;
			float eps = Nnb.GetEpsLength ();

			List<Float3> sobjaxis = is_src ? m_srcInitObjectAxisList : m_dstInitObjectAxisList;
			sobjaxis.Clear ();
			List<float> sl = is_src ? m_srcLengthList : m_dstLengthList;
			sl.Clear ();

			List<float> sobjaxislength = new List<float>();
			for (int i = 1; i < rl.Count; i++) {
				Matrix44 m1 = ml [i];
				Float3 t1 = m1.Translation;
				Matrix44 m0 = ml [i - 1];
				Float3 a = t1 - m0.Translation;
				sobjaxis.Add (a);
				sobjaxislength.Add (a.Length ());

				Float3 l = rl[i].GetScaledTranslate();
				float len = l.Length ();
				if (len < eps) {
					len = eps;
				}
				sl.Add (len);
			}

			for (int i = 0; i < sobjaxis.Count; i++) {
				if(sobjaxislength[i] >= eps) {
					sobjaxis[i] *= sl[i] / sobjaxislength[i];
				} else {
					// Segments too short for a direction borrow one: first from the next usable
					// segment, for example init lengths [0,0,2] give segments 0 and 1 the
					// direction of segment 2. With no usable segment later, they take the previous
					// segment, the parent's last axis, or Up for a root's first segment. The
					// parent's list is already filled because the recursion is pre-order.
					int j = i + 1;
					for (; j < sobjaxis.Count; j++) {
						if(sobjaxislength[j] >= eps) {
							break;
						}
					}
					if (j < sobjaxis.Count) {
						Float3 v = sobjaxis[j] * (1.0f / sobjaxislength[j]);
						for (int k = i; k <= j; k++) {
							sobjaxis[k] = v * sl[k];
						}
						// Segments i through j were all set in the inner loop, so scanning resumes
						// after j.
						i = j;
					} else {
						Float3 v;
						if (i == 0) {
							C3DBoneGroup pbg = this.Parent;
							if (pbg != null) {
								 Float3 aa = is_src ? pbg.m_srcInitObjectAxisList[pbg.m_srcInitObjectAxisList.Count - 1] : pbg.m_dstInitObjectAxisList[pbg.m_dstInitObjectAxisList.Count - 1];
								v = aa * (1.0f / aa.Length());
							} else {
								v = Float3.Up;
							}
						} else {
							v = sobjaxis[i - 1] * (1.0f / sl[i - 1]);
						}
						for (int k = i; k < sobjaxis.Count; k++) {
							sobjaxis[k] = v * sl[k];
						}
						break;
					}
				}
			}

			// Lengths [1,1,2] give cumulative cu [0.25,0.5,1] with no leading 0, and midpoints dv
			// [0.125,0.375,0.75].
			int n = sl.Count;
			List<float> cu = is_src ? m_srcCumulativeLengthList : m_dstCumulativeLengthList;
			cu.Clear ();
			cu.AddRange (new float[n]);
			List<float> dv = is_src ? m_srcDivideLengthList : m_dstDivideLengthList;
			dv.Clear ();
			dv.AddRange (new float[n]);
			float ss = 0.0f;
			for (int i = 0; i < n; i++) {
				ss += sl[i];
				cu[i] = ss;
			}
			float inv = 1.0f / cu[cu.Count - 1];
			for (int i = 0; i < n - 1; i++) {
				cu[i] *= inv;
			}
			cu[cu.Count - 1] = 1.0f;

			ss = 0;
			for (int i = 0; i < n; i++) {
				dv [i] = (ss + cu [i]) * 0.5f;
				ss = cu [i];
			}

			List<Float3> laxis = is_src ? m_srcLocalAxisList : m_dstLocalAxisList;
			laxis.Clear ();
			// Each segment axis is stored in the rotation frame of its own initial bone, so a
			// current bone rotation can carry it into world space.
			for (int i = 0; i < sobjaxis.Count; i++) {
				Matrix44 mat = Matrix44.Identity;
				CopyMatrix(ref mat, ml[i]);
				laxis.Add(Float3.TransformNormal(sobjaxis[i], Matrix44.Transpose(mat)));
			}

			bool have_valid_child = true;
			for (int i = 0; i < Children.Count; i++) {
				if (!Children[i].SetupLengthRecurs(is_src)) {
					have_valid_child = false;
				}
			}
			return have_valid_child;
		}

		/// <summary>
		/// For each destination midpoint, stores the index j of the first source midpoint not below
		/// it and its fraction between source midpoints j-1 and j, with 0 and 1 as outer bounds.
		/// For source [0.125,0.375,0.75] and destination [0.25,0.75], the results are j=1 with 0.5
		/// and j=2 with 1.0.
		/// </summary>
		private void SetupMidPointToSrcRecurs () {
			List<float> srcm = m_srcDivideLengthList;
			List<float> dstm = m_dstDivideLengthList;
			int nsrc = srcm.Count;
			int ndst = dstm.Count;

			List<int> mto = m_midPointToSrcInt;
			mto.Clear ();
			mto.AddRange (new int[ndst]);
			List<float> mto2 = m_midPointToSrcFrac;
			mto2.Clear ();
			mto2.AddRange (new float[ndst]);

			int j = 0;
			for (int i = 0; i < ndst; i++) {
				for (; j < nsrc && srcm[j] < dstm[i]; j++) {
				}
				mto[i] = j;
				float x0 = j > 0 ? srcm[j - 1] : 0.0f;
				float x1 = j < nsrc ? srcm[j] : 1.0f;
				mto2[i] = (dstm[i] - x0) / (x1 - x0);
			}
	
			for (int i = 0; i < this.Children.Count; i++) {
				Children[i].SetupMidPointToSrcRecurs();
			}
		}

		/// <summary>
		/// Source and destination chains are checked with separate sets, so one node may appear on
		/// both sides. End nodes are not recorded, so a chain may start at another chain's end
		/// node. Contains is a linear search.
		/// </summary>
		private bool HaveNoCommonNode () {
			if (Parent != null) {
				return false;
			}
			List<C3DNode> nset = new List<C3DNode>();
			bool result = true;
			if (!ChkCommonNodeRecurs(nset, true)) {
				result = false;
			}
			nset.Clear();
			if (!ChkCommonNodeRecurs(nset, false)) {
				result = false;
			}
			return result;
		}

		private bool ChkCommonNodeRecurs (List<C3DNode> nset, bool is_src) {
			List<C3DNode> n0 = is_src ? GetSrcNodeList () : GetDstNodeList ();
			bool result = true;
			for (int i = 0; i < n0.Count - 1; i++) {
				C3DNode n = n0[i];
				if (!nset.Contains(n)) {
					nset.Add(n);
				} else {
					result = false;
				}
			}
			for (int i = 0; i < Children.Count; i++) {
				if (!Children[i].ChkCommonNodeRecurs(nset, is_src)) {
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Only checks that this group is the root.
		/// </summary>
		private bool HaveValidChild () {
			if (Parent != null) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Pre-order search, so the first group whose non-end nodes carry the name is returned; end
		/// nodes never match.
		/// </summary>
		public C3DBoneGroup FindBoneGroup (string name, bool is_src) {
			List<C3DNode> nl = is_src ? m_srcNodeList : m_dstNodeList;
			for (int i = 0; i < nl.Count - 1; i++) {
				if (nl[i].Name == name) {
					return this;
				}
			}
			for (int i = 0; i < Children.Count; i++) {
				C3DBoneGroup bg = Children[i].FindBoneGroup(name, is_src);
				if (bg != null) {
					return bg;
				}
			}
			return null;
		}

		/// <summary>
		/// Every group frame must be computed before any bones are written, because CopyBoneRecurs
		/// reads m_srcObjectMatrix and m_dstObjectMatrix.
		/// </summary>
		public void CopyPose () {
			if (Parent != null) {
				return;
			}
			CopyBoneGroupRecurs ();
			CopyBoneRecurs ();

		}

		/// <summary>
		/// The current source frame starts from the first node's world rotation. For chains of
		/// three or more nodes, it is turned so the stored first segment axis points along the
		/// current start-to-end vector, unless that vector is shorter than eps.
		/// </summary>
		private void CopyBoneGroupRecurs () {
			List<C3DNode> nl = GetSrcNodeList();
			Matrix44 objmat = nl[0].GetWorldRotateScaleMatrix33();
			if (nl.Count > 2) {
				Float3 p0 = nl[0].GetWorldPivotPosition();
				Float3 p1 = nl[nl.Count - 1].GetWorldPivotPosition();
				Float3 d = p1 - p0;
				if (d.Length() >= Nnb.GetEpsLength()) {
					Float3 axis = Float3.TransformNormal(m_srcLocalAxisList[0], GetSrcNodeList()[0].GetWorldRotateScaleMatrix33());
					Quat q = Quat.CreateFromToRotation (axis, d);
					objmat *= Matrix44.CreateFromQuaternion(q);
				}
			}

			m_srcObjectMatrix = objmat;

			m_srcLocalMatrix = objmat;
			if (Parent != null) {
				Matrix44 mm = Matrix44.Transpose (Parent.m_srcObjectMatrix);
				m_srcLocalMatrix *= mm;
			}
			// rot is the change of this group's local frame from its initial pose; it is identity
			// when the source pose is unchanged.
			Matrix44 rot = m_srcLocalMatrix * Matrix44.Transpose(m_srcInitLocalMatrix);

			// modify collar bone
			string nn = nl[0].Name;
			string[] colarbonenames = Nnb.GetSrcCollarBoneNames ();
			// Only two-node chains whose first node has one of Nnb's two collar bone names get the
			// length-based correction.
			if (nn == colarbonenames [0] || nn == colarbonenames [1]) {
				if (nl.Count == 2) {
					ModifyCollarBone (ref rot);
				}
			}

			// m_aMatrix and m_bMatrix carry the source rotation change into the destination's
			// initial frame. The parent's current source frame then replaces the parent inverse
			// that m_bMatrix holds.
			m_dstObjectMatrix = m_aMatrix * rot * m_bMatrix;

			if (Parent != null) {
				m_dstObjectMatrix *= Parent.m_srcObjectMatrix;
			}

			for (int i = 0; i < Children.Count; i++) {
				Children[i].CopyBoneGroupRecurs();
			}
		}

		/// <summary>
		/// Rescales the swing part of mat by the ratio of the source segment length to the
		/// destination's current world length, clamped to 0.2 to 5. The swing is the rotation from
		/// the stored first axis to the current source direction.
		/// </summary>
		private void ModifyCollarBone (ref Matrix44 mat) {
			float sl = m_srcLengthList[0];
			if (sl < Nnb.GetEpsLength()) {
				return;
			}
			C3DNode dn = m_dstNodeList[0];
			C3DNode de = m_dstNodeList[m_dstNodeList.Count - 1];
			Float3 ddp = de.GetWorldPivotPosition() - dn.GetWorldPivotPosition();
			float dl = ddp.Length();
			if (dl < Nnb.GetEpsLength()) {
				return;
			}
			float sca = sl / dl;
			if (sca < 0.2f) {
				sca = 0.2f;
			} else if (sca > 5.0f) {
				sca = 5.0f;
			}

			Matrix44 fmat = Matrix44.Identity;
			C3DBoneGroup pbg = this.Parent;
			if (pbg != null) {
				fmat = pbg.m_srcObjectMatrix;
			}
			C3DNode sn0 = m_srcNodeList[0];
			C3DNode sn1 = m_srcNodeList[m_srcNodeList.Count - 1];
			Float3 sv = sn1.GetWorldPivotPosition() - sn0.GetWorldPivotPosition();
			Float3 tv = Float3.Transform(sv, Matrix44.Transpose(m_srcInitLocalMatrix) * Matrix44.Transpose(fmat));
			Float3 biaxis = m_srcLocalAxisList[0];
			Quat org = Quat.CreateFromToRotation (biaxis, tv);
			Matrix44 borg = Matrix44.CreateFromQuaternion (org);
			Matrix44 rmat = mat * Matrix44.Transpose (borg);

			// Flipping to W >= 0 keeps the swing angle θ between 0 and 180 degrees, with W =
			// cos(θ/2).
			if (org.W < 0) {
				org.W = -org.W;
				org.X = -org.X;
				org.Y = -org.Y;
				org.Z = -org.Z;
			}
			// A swing that is nearly zero (W² close to 1) leaves mat unchanged.
			float cosa = org.W * org.W;
			if (cosa > 1.0f - 1e-6f) {
				return;
			}
			float sina = Mathf.Sqrt (1 - cosa);


			float a0 = org.W;
			// cos2a0 is cos θ and da0 becomes tan θ times sca. For θ = 30° and sca = 2, tan θ
			// rises from 0.577 to 1.155, giving about 49°. The sign s keeps θ on the same side of
			// 90°, and a swing of nearly 90° returns unchanged.
			float cos2a0 = 2.0f * a0 * a0 - 1.0f;
			if (Mathf.Abs (cos2a0) < 1e-6f) {
				return;
			}
			float s = cos2a0 > 0.0f ? 1.0f : -1.0f;
			float da0 = Mathf.Sqrt (1.0f - cos2a0 * cos2a0) / cos2a0;
			da0 *= sca;
			cos2a0 = Mathf.Sqrt (1.0f / (da0 * da0 + 1.0f)) * s;
			// Rebuilds the quaternion for the new angle: W = cos(θ'/2), and the axis part is
			// rescaled by sin(θ'/2)/sin(θ/2).
			float d = (1.0f + cos2a0) * 0.5f;
			org.W = Mathf.Sqrt (d);
			float ss = Mathf.Sqrt (1.0f - d);
			float sx = ss / sina;

			org.X *= sx;
			org.Y *= sx;
			org.Z *= sx;

			borg = Matrix44.CreateFromQuaternion (org);
			// rmat had the original swing removed, so only the rescaled swing is applied back.
			mat = rmat * borg;

		}

		/// <summary>
		/// For each source segment, the current bone rotation is expressed as a rotation in the
		/// common space relative to its initial common frame. These rotations are spread over the
		/// destination segments and turned back into destination bone matrices. A final correction
		/// then realigns the summed axes with the group frame.
		/// </summary>
		private void CopyBoneRecurs () {

			List<C3DNode> srcnl = m_srcNodeList;
			List<Matrix44> srcnc = m_srcNativeToCommonMatrixList;
			List<Matrix44> srcic = m_srcInitCommonMatrixList;
			Matrix44 invobjmat = Matrix44.Transpose(m_srcObjectMatrix);

			List<Matrix44> srccc = m_srcCommonRotationList;
			srccc.Clear ();
			for (int i = 0; i < srcnl.Count - 1; i++) {
				Matrix44 cd = srcnc [i] * srcnl [i].GetWorldRotateScaleMatrix33 () * invobjmat * Matrix44.Transpose (srcic [i]);
				srccc.Add (cd);
			}
			InterpolateBoneRotation ();

			List<C3DNode> dstnl = m_dstNodeList;
			List<Matrix44> dstbml = m_dstBoneMatrixList;
			List<Matrix44> dstnc = m_dstNativeToCommonMatrixList;
			List<Matrix44> dstic = m_dstInitCommonMatrixList;
			Matrix44 dstobjmat = m_dstObjectMatrix;
			Float3 vforig = Float3.Transform(m_dstLocalAxisList[0], dstobjmat);

			List<Matrix44> dstcc = m_dstCommonRotationList;
			// Reverses the source conversion: common rotation, then the initial common frame, then
			// the current destination frame, and finally out of common space through dstnc.
			for (int i = 0; i < dstnl.Count - 1; i++) {
				Matrix44 r = Matrix44.Transpose( dstnc [i]) * dstcc [i] * dstic [i] * dstobjmat;
				dstbml [i] = r;
			}

			// The destination segment axes, carried by their new bone matrices and summed, give
			// the chain's overall direction. madj turns that direction onto the first axis carried
			// by the group frame.
			Float3 vfadj = Float3.Zero;
			List<Float3> vl = m_dstLocalAxisList;
			for (int i = 0; i < vl.Count; i++) {
				vfadj += Float3.Transform (vl [i], dstbml [i]);
			}

			Quat qadj = Quat.CreateFromToRotation (vfadj, vforig);
			Matrix44 madj = Matrix44.CreateFromQuaternion (qadj);

			for (int i = 0; i < dstnl.Count - 1; i++) {
				Matrix44 m = dstbml [i] * madj;
				Nnb.SetDstBoneObjectMatrix (dstnl [i], m);
			}
			for (int i = 0; i < Children.Count; i++) {
				Children[i].CopyBoneRecurs();
			}
		}

		/// <summary>
		/// Fills each destination common rotation from the source ones using the midpoint map. A
		/// single source segment is copied to every destination segment, and an index outside the
		/// source range is clamped to the first or last segment.
		/// </summary>
		private void InterpolateBoneRotation () {
			List<Matrix44> srccc = m_srcCommonRotationList;
			List<Matrix44> dstcc = m_dstCommonRotationList;
			int nsrc = srccc.Count;
			int ndst = dstcc.Count;

			if (nsrc == 1) {
				for (int i = 0; i < ndst; i++) {
					dstcc [i] = srccc [0];
				}
				return;
			}

			List<int> mto = m_midPointToSrcInt;
			List<float> mto2 = m_midPointToSrcFrac;
			for (int i = 0; i < ndst; i++) {
				int j = mto[i];
				if (j == 0) {
					dstcc[i] = srccc[0];
				} else if (j >= nsrc) {
					dstcc[i] = srccc[nsrc - 1];
				} else {
					Matrix44 shi = srccc[j - 1];
					Matrix44 slo = srccc[j];
					Quat qhi = Quat.CreateFromRotationMatrix(shi);
					Quat qlo = Quat.CreateFromRotationMatrix(slo);
					// Negating one quaternion when the dot product is negative makes Slerp take
					// the shorter arc. With a fraction of 0.5, the result lies halfway between
					// source segments j-1 and j.
					if (Quat.Dot(qhi, qlo) < 0.0f) {
						qlo.W = -qlo.W;
						qlo.X = -qlo.X;
						qlo.Y = -qlo.Y;
						qlo.Z = -qlo.Z;
					}
					float frac = mto2[i];
					Quat qh = Quat.Slerp(qhi, qlo, frac);
					Matrix44 mh = Matrix44.CreateFromQuaternion(qh);
					dstcc[i] = mh;
				}
			}
		}

		/// <summary>
		/// Nnb is shared by the whole tree and set on every group by SetupList through
		/// SetNnbRecurs.
		/// </summary>
		public C3DNnb Nnb;
		/// <summary>
		/// Parent is null only on the root, which every public setup call and CopyPose require.
		/// </summary>
		public C3DBoneGroup Parent;
		public List<C3DBoneGroup> Children = new List<C3DBoneGroup>();
		/// <summary>
		/// Per segment: the segment axis in its own initial bone's rotation frame, with length
		/// equal to the segment length.
		/// </summary>
		List<Float3> m_srcLocalAxisList = new List<Float3> ();
		List<Float3> m_dstLocalAxisList = new List<Float3> ();
		/// <summary>
		/// Per segment: the initial-pose direction scaled to the current segment length.
		/// </summary>
		List<Float3> m_srcInitObjectAxisList = new List<Float3> ();
		List<Float3> m_dstInitObjectAxisList = new List<Float3> ();
		Float3 m_srcInitAxis;
		Float3 m_dstInitAxis;
		/// <summary>
		/// Per segment: the current length, at least eps.
		/// </summary>
		List<float> m_srcLengthList = new List<float> ();		
		List<float> m_dstLengthList = new List<float> ();
		/// <summary>
		/// Per segment: cumulative lengths normalized so the last entry is exactly 1.
		/// </summary>
		List<float> m_srcCumulativeLengthList = new List<float> ();
		List<float> m_dstCumulativeLengthList = new List<float> ();
		/// <summary>
		/// Per segment: the normalized midpoint.
		/// </summary>
		List<float> m_srcDivideLengthList = new List<float> ();
		List<float> m_dstDivideLengthList = new List<float> ();
		/// <summary>
		/// Per destination segment: the source midpoint index and the interpolation fraction.
		/// </summary>
		List<int> m_midPointToSrcInt = new List<int> ();
		List<float> m_midPointToSrcFrac = new List<float> ();
		List<string> m_srcNameList = new List<string> ();
		List<string> m_dstNameList = new List<string> ();
		List<C3DNode> m_srcNodeList = new List<C3DNode> ();
		List<C3DNode> m_dstNodeList = new List<C3DNode> ();
		/// <summary>
		/// One matrix per chain node, loaded from Nnb; only the rotation part is used afterwards.
		/// </summary>
		List<Matrix44> m_srcInitBoneMatrixList = new List<Matrix44>();
		List<Matrix44> m_dstInitBoneMatrixList = new List<Matrix44>();
		/// <summary>
		/// One matrix per destination node; the end node's entry keeps its identity value.
		/// </summary>
		List<Matrix44> m_dstBoneMatrixList = new List<Matrix44>();
		/// <summary>
		/// Per segment: maps a bone's native rotation into the common space.
		/// </summary>
		List<Matrix44> m_srcNativeToCommonMatrixList = new List<Matrix44> ();
		List<Matrix44> m_dstNativeToCommonMatrixList = new List<Matrix44> ();
		List<Matrix44> m_srcInitCommonMatrixList = new List<Matrix44> ();
		List<Matrix44> m_dstInitCommonMatrixList = new List<Matrix44> ();
		/// <summary>
		/// Per segment: the current rotation relative to the initial common frame.
		/// </summary>
		List<Matrix44> m_srcCommonRotationList = new List<Matrix44> ();
		List<Matrix44> m_dstCommonRotationList = new List<Matrix44> ();
		/// <summary>
		/// Rotation-only initial group frame; a child's matrices are built relative to its
		/// parent's.
		/// </summary>
		Matrix44 m_srcInitObjectMatrix;
		Matrix44 m_srcLocalMatrix = Matrix44.Identity;
		Matrix44 m_srcObjectMatrix = Matrix44.Identity;
		Matrix44 m_srcInitLocalMatrix;
		Matrix44 m_dstInitObjectMatrix;
		Matrix44 m_dstObjectMatrix = Matrix44.Identity;
		/// <summary>
		/// Together they map a source local rotation change onto the destination object frame as
		/// m_aMatrix * rot * m_bMatrix.
		/// </summary>
		Matrix44 m_aMatrix;
		Matrix44 m_bMatrix;
	}
}
