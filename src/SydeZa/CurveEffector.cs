/*
 * Holds a named set of curve effector nodes (CE_Node), kept in a normal list and a mirror list.
 * Nodes are built from CE_Data on load, or from the current vertex selection in AddNode, and their
 * indices and keys are written to a text file by Save. Names act as keys: FindNode searches
 * linearly, AddNode refuses a name already in use, and CopyCurveEffector appends a numeric suffix.
 * CopyCurveEffector and RemoveShellUsingNode keep the nodes in step with shells being added or
 * removed. Applying the nodes to meshes is driven from CurveEffectorList, which reads Effectors,
 * MirrorEffectors, IsEnable and RoundWeight.
 */
using System.Collections.Generic;
using System.Linq;

namespace SydeZa {
	//---------------------------------------------------
	// カーブウェイトデータ
	// 密になる要素をカーブで補完して密度をあげる
	// 影響範囲に注意
	//---------------------------------------------------
	public class CurveEffector {
		//==================================
		// public メンバ変数
		//==================================
		public string Name;   // 識別名

		public CurveEffector(string name){
			Name = name;
		}

		//====================================
		// カーブウェイトデータ関係
		//====================================
		// マネージャ読み込み時
		public static CurveEffector CreateCurveEffector(CE_Data curveEffData, Skeleton skel, ControlMesh mesh)
		{
			// Always returns an effector named "default"; with null data it has no nodes, a null
			// DefaultPose and RoundWeight 1.
			var curveEff = new CurveEffector("default");
			
			if(curveEffData != null){
				curveEff.DefaultPose = curveEffData.DefaultPose;
				curveEff.RoundWeight = curveEffData.RoundWeight;
				curveEff.Load(curveEffData, skel, mesh);
			}
			return curveEff;
		}

		private string m_defaultPose;   // デフォルトポーズ名
		/// <summary>
		/// When false, CurveEffectorList skips this effector both when building its layer tables
		/// and in Update.
		/// </summary>
		private bool m_isEnable = true; // 適用判定

		public bool IsEnable { get { return m_isEnable; } set { m_isEnable = value; } }
		public string DefaultPose { get { return m_defaultPose; } set { m_defaultPose = value; } }

		private Dictionary<string, LaMotion> m_dicPose = new Dictionary<string, LaMotion>();   // 名前とモーションの対応
		public Dictionary<string, LaMotion> DicPose { get { return m_dicPose; } }

		private List<CE_Node> m_pEffector = new List<CE_Node>();   // CurveEffectorの要素
		public List<CE_Node> Effectors {
			get { return m_pEffector; }
			set { m_pEffector = value; }
		}
		/// <summary>
		/// Searches Effectors only, not MirrorEffectors, and returns the first node with that name
		/// or null.
		/// </summary>
		public CE_Node FindNode(string name){
			foreach(var pEff in m_pEffector){
				if(pEff.Name == name)
					return pEff;
			}
			return null;
		}

		private List<CE_Node> m_mirrorEffector = new List<CE_Node>();   // CurveEffectorの要素（ミラー）
		public List<CE_Node> MirrorEffectors {
			get { return m_mirrorEffector; }
			set { m_mirrorEffector = value; }
		}

		public float RoundWeight = 1.0f;   // 丸み強度

		/// <summary>
		/// Turns the world-space move into the base bone's local frame, as a direction with no
		/// translation, by using the inverse of BaseBoneMatrix; a null node does nothing.
		/// </summary>
		public void MoveEffector(Float3 move, Skeleton skel, CE_Node selectNode){
			CE_Node node = selectNode;
			if(node != null){
				var invMat = Matrix44.Invert(node.BaseBoneMatrix);
				Float3 moveL;
				Float3.TransformNormal(ref move, ref invMat, out moveL);
				node.MoveEffector(moveL);
			}
		}

		// 距離によるエフェクタ複製
		public void CopyCurveEffector(float dist, Skeleton skel, LaShell shell){
			// Loops over a snapshot array because copies are appended to m_pEffector, the same
			// list, inside the loop.
			var effs = Effectors.ToArray();
			foreach(var eff in effs){
				// An effector that already drives any vertex of this shell is skipped, so its
				// copies are not copied again on a repeat call for the same shell.
				bool isUse = false;
				foreach(var mesh in eff.RunVertexMesh){
					if((object)mesh == (object)shell) {
						isUse = true;
					}
				}
				if(!isUse){
					List<ControlMesh> useMesh = new List<ControlMesh>();
					List<int> useVertID = new List<int>();

					bool isMove = false;
					// For each driven vertex, picks the nearest shell vertex, by deformed
					// position, that is strictly closer than dist. With dist 0.5 and candidates at
					// 0.3 and 0.2, the one at 0.2 is chosen. A vertex with no match keeps its old
					// mesh and index, so one copy may span several meshes.
					for(int i = 0; i < eff.RunVertexMesh.Length; i++){
						Float3 pos = eff.RunVertexMesh[i].PositionDeformed[eff.RunVertexIndex[i]];
						Float3[] buf = shell.PositionDeformed;
						int bufLen = buf.Length;
						float minDist = float.MaxValue;
						int minID = -1;
						for(int k = 0; k < bufLen; k++){
							float d = (buf[k]-pos).Length();
							if(d < dist && d < minDist){
								minDist = d;
								minID = k;
							}
						}
						if(minID >= 0){
							useMesh.Add(shell);
							useVertID.Add(minID);
							isMove = true;
						}
						else{
							useMesh.Add(eff.RunVertexMesh[i]);
							useVertID.Add(eff.RunVertexIndex[i]);
						}
					}
					// A copy is made only when at least one vertex was moved onto the shell.
					if(isMove){
						int copyID = 0;
						string copyName = eff.Name;
						// Appends 0, 1, 2 and so on until the name is free: if "Arm0" exists, a
						// copy of "Arm" becomes "Arm1". Only Effectors is searched.
						while(true){
							string name = copyName + copyID;
							bool isSame = false;
							foreach(var item in Effectors){
								if(item.Name == name){
									isSame = true;
									break;
								}
							}
							if(!isSame){
								copyName = name;
								break;
							}
							else{
								copyID++;
							}
						}
						// The copy takes its bone links, layer and mirror flag from the source and
						// gets the Clone() of each source key.
						CE_Node newEff = new CE_Node();
						newEff.Create(skel, useVertID.ToArray(), useMesh.ToArray(), copyName);
						newEff.BaseBone = eff.BaseBone;
						newEff.BaseTip = eff.BaseTip;
						newEff.RefBone = eff.RefBone;
						newEff.RefTip = eff.RefTip;
						newEff.IsMirrorExist = eff.IsMirrorExist;
						newEff.Layer = eff.Layer;
						
						foreach(var key in eff.Keys)
							newEff.Keys.Add(key.Clone());
						
						m_pEffector.Add(newEff);
					}
				}
			}
		}

		// シェル削除時
		public void RemoveShellUsingNode(LaShell shell){
			// Removes every effector that drives any vertex of the shell; the i-- after RemoveAt
			// keeps the index on the element that slid into the freed slot. MirrorEffectors is not
			// checked.
			for(int i = 0; i < Effectors.Count; i++){
				var eff = Effectors[i];
				foreach(var mesh in eff.RunVertexMesh){
					if((object)mesh == (object)shell){
						Effectors.RemoveAt(i);
						i--;
						break;
					}
				}
			}
		}

		// 差分データバイナリ保存時
		public void ClearDiffVertex(){
			for(int i = 0; i < m_pEffector.Count; i++){
				m_pEffector[i].ClearDiffVertex();
			}
		}

		// LocalPositionの作成
		public void MakeLocalPosition(Skeleton skel){
			// Normal and mirror nodes alike are given this effector's RoundWeight.
			foreach(var eff in m_pEffector) {
				eff.MakeLocalPosition(skel, RoundWeight); 
			}
			foreach(var eff in m_mirrorEffector) {
				eff.MakeLocalPosition(skel, RoundWeight);
			}
		}

		//------------------------------------
		// セーブ・ロード
		//------------------------------------
		public void Load(CE_Data data, Skeleton skel, ControlMesh mesh){
			// Appends to any nodes already present rather than replacing them.
			int nodeNum = data.Nodes.Count();
			for(int i = 0; i < nodeNum; i++){
				var node = new CE_Node();
				var n = data.Nodes[i];
				// Binds every index to the given mesh when the node has no per-vertex mesh list;
				// this also writes into the caller's CE_Data node.
				if(mesh != null && n.RunVertexMesh == null){
					n.RunVertexMesh = new ControlMesh[n.RunVertexIndex.Length];
					for(int t = 0; t < n.RunVertexIndex.Length; t++){
						n.RunVertexMesh[t] = mesh;
					}
				}
				
				node.Load(n, skel);
				Effectors.Add(node);
			}
		}
		public CE_Node AddNode(Skeleton skel, ModelContext atContext, string name){
			// Returns null and adds nothing if the name is taken, or if fewer than five run
			// vertices result from the selection.
			if(null != FindNode(name)){
				// 同じ名前ならNG
				return null;
			}

			List<List<int>> runCe = new List<List<int>>();
			List<AtModel> atModels = new List<AtModel>();
			
			// Keeps, in context order, only the shells whose selected points yield a non-empty run
			// vertex list.
			foreach(var p in atContext.Shells){
				var verIds = p.Shell.GetRunVertices(p.Shell.SelectPoints);
				if(null != verIds && verIds.Count > 0){	
					runCe.Add(verIds);
					atModels.Add(p);
				}
			}

			// With exactly one such shell its run vertices are used directly; zero or several
			// shells take the patch path below.
			if(runCe.Count == 1){
				var ids = runCe[0];
				if(null != ids && ids.Count >= 5) {		// ぎりぎり5点はいる
					var node = new CE_Node();
					node.Create(skel, ids.ToArray(), atModels[0].Shell, name);
					m_pEffector.Add(node);
					return node;
				}
			}
			else{
				List<ControlMesh> useMesh = new List<ControlMesh>();
				var patch = new Patch(new CubicBSpline());
				patch.SetShell(atModels);
				List<int> selectIds = new List<int>();
				// Puts all selections into one index space by offsetting each shell's points by
				// the vertex counts of the shells before it: with shells of 100 and 80 vertices,
				// point 3 of the second becomes 103.
				int add = 0;
				foreach(var atModel in atModels){
					for(int i = 0; i < atModel.Shell.SelectPoints.Length; i++){
						selectIds.Add(atModel.Shell.SelectPoints[i] + add);
					}
					add += atModel.Shell.Positions.Length;
				}
				var ids = patch.GetRunVertices(selectIds.ToArray());
				if(null != ids){
					// Maps each combined index back by subtracting shell sizes until it fits one,
					// so 103 loses 100 and becomes index 3 of the second shell, with that shell
					// recorded as its mesh.
					for(int i = 0; i < ids.Count; i++){
						foreach(var atModel in atModels){
							if(ids[i] < atModel.Shell.Positions.Length){
								useMesh.Add(atModel.Shell);
								break;
							}
							else{
								ids[i] -= atModel.Shell.Positions.Length;
							}
						}
					}
					if(ids.Count >= 5) {		// ぎりぎり5点はいる
						var node = new CE_Node();
						node.Create(skel, ids.ToArray(), useMesh.ToArray(), name);
						m_pEffector.Add(node);
						return node;
					}
				}
			}
			return null;
		}
		// ノードの影響する頂点の更新
		public bool ModifyNodeVertex(Skeleton skel, ModelContext atContext, CE_Node node) {
			// Uses the same selection rules as AddNode but replaces the given node's vertices. It
			// returns false and leaves the node unchanged when fewer than five run vertices
			// result.
			List<List<int>> runCe = new List<List<int>>();
			List<AtModel> atModels = new List<AtModel>();
			foreach(var p in atContext.Shells){
				var verIds = p.Shell.GetRunVertices(p.Shell.SelectPoints);
				if(null != verIds && verIds.Count > 0){	
					runCe.Add(verIds);
					atModels.Add(p);
				}
			}

			if(runCe.Count == 1){
				var ids = runCe[0];
				if(null != ids && ids.Count >= 5) {		// ぎりぎり5点はいる
					// ModifyVertex takes one mesh per index, so the single shell is repeated for
					// each.
					var meshes = new ControlMesh[ids.Count];
					for(int i = 0; i < ids.Count; i++){
						meshes[i] = atModels[0].Shell;
					}
					node.ModifyVertex(ids.ToArray(), meshes);
					return true;
				}
			}
			else{
				List<ControlMesh> useMesh = new List<ControlMesh>();
				var patch = new Patch(new CubicBSpline());
				patch.SetShell(atModels);
				List<int> selectIds = new List<int>();
				int add = 0;
				foreach(var atModel in atModels){
					for(int i = 0; i < atModel.Shell.SelectPoints.Length; i++){
						selectIds.Add(atModel.Shell.SelectPoints[i] + add);
					}
					add += atModel.Shell.Positions.Length;
				}
				var ids = patch.GetRunVertices(selectIds.ToArray());
				if(null != ids){
					for(int i = 0; i < ids.Count; i++){
						foreach(var atModel in atModels){
							if(ids[i] < atModel.Shell.Positions.Length){
								useMesh.Add(atModel.Shell);
								break;
							}
							else{
								ids[i] -= atModel.Shell.Positions.Length;
							}
						}
					}
					if(ids.Count >= 5) {		// ぎりぎり5点はいる
						node.ModifyVertex(ids.ToArray(), useMesh.ToArray());
						return true;
					}
				}
			}
			return false;
		}


		// セーブ
		public void Save(string fileName, Skeleton skel){
			// Writes a line-based text format: a header line, the effector count, then for each
			// effector its name, base and reference bone names, the index count followed by the
			// indices, and each key's name, vectors and control point parameters. Mirror effectors
			// and per-vertex meshes are not written.
			using(var sw = new System.IO.StreamWriter(fileName)){
				sw.WriteLine("ce  0100txt 0032");
				sw.WriteLine("EffectorNum " + Effectors.Count);
				foreach(var node in Effectors){
					sw.WriteLine("Name " + node.Name);
					sw.WriteLine("LocalName " + node.BaseBone.Name);
					sw.WriteLine("ReferenceName " + node.RefBone.Name);
					sw.WriteLine("RunVertexIndex " + node.RunVertexIndex.Length);
					foreach(var index in node.RunVertexIndex){
						// Each index is written with a leading space, and the WriteLine below ends
						// that line.
						sw.Write(" " + index);
					}
					sw.WriteLine(string.Empty);
					
					sw.WriteLine("KeyNum " + node.Keys.Count);
					foreach(var key in node.Keys){
						sw.WriteLine("  KeyName " + key.Name);
						sw.WriteLine("  RefVector " + key.RefVector.X + " " + key.RefVector.Y + " " + key.RefVector.Z);
						sw.WriteLine("  EffectorVector " + key.EffectorVector.X + " " + key.EffectorVector.Y + " " + key.EffectorVector.Z);
						sw.WriteLine("  ControlPointParam " + key.ControlPointParam.Count());
						sw.Write("   ");
						foreach(var p in key.ControlPointParam){
							sw.Write(" " + p);
						}
						sw.WriteLine(string.Empty);
					}
				}
			}
		}
	}
}
