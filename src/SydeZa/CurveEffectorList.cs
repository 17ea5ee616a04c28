/*
 * Applies every enabled CurveEffector's nodes layer by layer, averaging where several nodes drive
 * the same vertex. CheckRelativeMesh must run after the nodes change. For each of the MAX_LAYER
 * layers it counts how many nodes, normal and mirror, drive each vertex of each mesh and stores
 * 1/count as that vertex's weight. Update then works through each layer in turn: it zeroes
 * m_positionTmp for those vertices, runs every node of that layer, and adds the weighted
 * m_positionTmp to PositionDeformed.
 */
using System.Collections.Generic;

namespace SydeZa {
	public class CurveEffectorList : List<CurveEffector>{
		public const int MAX_LAYER = 3;

		/// <summary>
		/// Parallel arrays: m_weight[k] applies to the vertex m_index[k].
		/// </summary>
		private struct MeshInfo {
			public int[] m_index;
			public float[] m_weight;
		}
		private class LayerInfo {
			public ControlMesh[] m_shell;
			public MeshInfo[] m_info;
		}
		private class MeshInfoTmp {
			public Dictionary<int, float> m_indexW = new Dictionary<int, float>(); 
		}
		
		/// <summary>
		/// Null until CheckRelativeMesh runs; Update does nothing while it is null.
		/// </summary>
		private LayerInfo[] m_layerInfo;
		
		public CurveEffectorList(){
		}
		
		public void CheckRelativeMesh() {
			m_layerInfo = new LayerInfo[MAX_LAYER];
			for(int i = 0; i < MAX_LAYER; i++) {
				m_layerInfo[i] = new LayerInfo();

				Dictionary<ControlMesh, MeshInfoTmp> layerInfo = new Dictionary<ControlMesh, MeshInfoTmp>();
				
				foreach(CurveEffector pCas in this) {
					if(pCas.IsEnable){
						foreach(var pNode in pCas.Effectors) {
							if(pNode.Layer != i) { continue; }
							// The first and last run vertex of each node are skipped, so those end
							// vertices are neither counted, cleared nor blended here.
							for(int j = 1; j < pNode.RunVertexIndex.Length-1; j++) {
								var mesh = pNode.RunVertexMesh[j];
								if(!layerInfo.ContainsKey(mesh)){
									layerInfo.Add(mesh, new MeshInfoTmp());
								}
								// Counts how many nodes of this layer, across all enabled
								// effectors, drive this vertex.
								if(layerInfo[mesh].m_indexW.ContainsKey(pNode.RunVertexIndex[j])) {
									layerInfo[mesh].m_indexW[pNode.RunVertexIndex[j]]++;
								}
								else {
									layerInfo[mesh].m_indexW[pNode.RunVertexIndex[j]] = 1.0f;
								}
							}
						}
						foreach(var pNode in pCas.MirrorEffectors) {
							if(pNode.Layer != i) { continue; }
							for(int j = 1; j < pNode.RunVertexIndex.Length-1; j++) {
								var mesh = pNode.RunVertexMesh[j];
								if(!layerInfo.ContainsKey(mesh)){
									layerInfo.Add(mesh, new MeshInfoTmp());
								}
								if(layerInfo[mesh].m_indexW.ContainsKey(pNode.RunVertexIndex[j])) {
									layerInfo[mesh].m_indexW[pNode.RunVertexIndex[j]]++;
								}
								else {
									layerInfo[mesh].m_indexW[pNode.RunVertexIndex[j]] = 1.0f;
								}
							}
						}
					}
				}
				
				m_layerInfo[i].m_shell = new ControlMesh[layerInfo.Count];
				m_layerInfo[i].m_info = new MeshInfo[layerInfo.Count];
				var meshInfo = m_layerInfo[i].m_info;
				int m = 0;
				foreach(var lay in layerInfo){
					m_layerInfo[i].m_shell[m] = lay.Key;
					
					int k = 0;
					meshInfo[m].m_index = new int[lay.Value.m_indexW.Count];
					meshInfo[m].m_weight = new float[lay.Value.m_indexW.Count];
					foreach(var w in lay.Value.m_indexW) {
						meshInfo[m].m_index[k] = w.Key;
						// Averages overlapping contributions: a vertex driven by three nodes gets
						// weight 1/3.
						meshInfo[m].m_weight[k] = 1.0f / w.Value;
						k++;
					}
					m++;
				}
			}
		}

		public void Update(Skeleton skel){
			if(Count > 0 && null != m_layerInfo){
				// Layers run in order from 0 up to MAX_LAYER-1, each going through clear, node
				// update, then blend.
				for(int i = 0; i < MAX_LAYER; i++) {
					var meshInfo = m_layerInfo[i].m_info;
					var meshList = m_layerInfo[i].m_shell;
					for(int j = 0; j < meshList.Length; j++) {
						ControlMesh mesh = meshList[j];
						MeshInfo mi = meshInfo[j];
						for(int k = 0; k < mi.m_index.Length; k++){
							int index = mi.m_index[k];
							// Only vertices listed for this layer are cleared.
							mesh.m_positionTmp[index] = Float3.Zero;
						}
					}
					
					foreach(CurveEffector pCas in this){
						if(pCas.IsEnable){
							foreach(var pNode in pCas.Effectors){
								if(pNode.Layer != i) { continue; }
								pNode.Update(skel, pCas.RoundWeight);
							}
							foreach(var pNode in pCas.MirrorEffectors){
								if(pNode.Layer != i) { continue; }
								pNode.Update(skel, pCas.RoundWeight);
							}
						}
					}
					
					for(int j = 0; j < meshList.Length; j++) {
						ControlMesh mesh = meshList[j];
						MeshInfo mi = meshInfo[j];
						for(int k = 0; k < mi.m_index.Length; k++){
							int index = mi.m_index[k];
							// If m_positionTmp holds (2,0,0) for a vertex counted twice, (1,0,0)
							// is added to its deformed position.
							mesh.PositionDeformed[index] += mesh.m_positionTmp[index] * mi.m_weight[k];
						}
					}
				}
			}
		}
	}
}
