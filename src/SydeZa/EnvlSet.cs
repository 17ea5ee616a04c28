/*
 * Keeps skin weights as a dense table m_eWeight[bone][vertex], sized by skeleton node count and
 * vertex count, edits it, and rebuilds a shell's EnvelopeNode list from it. One of the Init
 * methods must run first, since every other member reads the table. InitShell fills it from the
 * shell's existing envelopes and normalises each vertex. Set changes one bone's weight on chosen
 * vertices and rescales the others; both then call UpdateShellEnvl. GetEnvlNodeData builds the
 * same per-bone lists for a PolygonMesh without touching ref poses.
 */
using System.Collections.Generic;
using System.Linq;

namespace SydeZa {
	public class EnvlSet{
		// 各ノードがどう影響するか
		public float[][] m_eWeight;
		
		/// <summary>
		/// True when the bone has a positive weight on any vertex.
		/// </summary>
		public bool IsUseBone(int nodeID){
			for(int i = m_eWeight[nodeID].Length, j = 0; j < i; j++){
				if(m_eWeight[nodeID][j] > 0)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Collects the ids of bones with positive weight on any of the given vertices.
		/// </summary>
		public HashSet<int> GetUseBones(int[] verts){
			var useHash = new HashSet<int>();
			int m = m_eWeight.Length;
			foreach(var v in verts){
				for(int i = 0; i < m; i++){
					if(m_eWeight[i][v] > 0){
						useHash.Add(i);
					}
				}
			}
			return useHash;
		}

		/// <summary>
		/// Every weight starts at zero.
		/// </summary>
		public void InitMesh(Skeleton skel, PolygonMesh mesh){
			m_eWeight = new float[skel.Nodes.Count][];
			int nodeNum = skel.Nodes.Count;
			int vertexNum = mesh.Positions.Length;
			for(int j = 0; j < nodeNum; j++){
				m_eWeight[j] = new float[vertexNum];
			}
		}
		
		public void InitShell(Skeleton skel, Geometry shell){
			m_eWeight = new float[skel.Nodes.Count][];
			int nodeNum = skel.Nodes.Count;
			int vertexNum = shell.VertexNum;
			for(int j = 0; j < nodeNum; j++){
				m_eWeight[j] = new float[vertexNum];
			}

			if(shell.EnvelopeNode != null){
				foreach(var e in shell.EnvelopeNode){
					var id = skel.GetNodeID(e.Name);
					// Envelopes whose bone name is not in the skeleton, and indices at or past
					// VertexNum, are ignored.
					if(id >= 0){
						foreach(var wi in e.WeightIndices){
							if(wi.Index < vertexNum){
								m_eWeight[id][wi.Index] = wi.Weight;
							}
						}
					}
				}
			}

			int vertNum = shell.VertexNum;
			int[] inds = new int[vertNum];
			for(int i = 0; i < vertNum; i++)
				inds[i] = i;
			// Renormalise every vertex so its weights sum to 1, with a vertex that has almost no
			// weight going to bone 0.
			for(int i = 0; i < vertNum; i++){
				float total = 0.0f;
				for(int j = 0; j < nodeNum; j++)
					total += m_eWeight[j][i];
				if(total > 0.005f){
					for(int j = 0; j < nodeNum; j++)
						m_eWeight[j][i] /= total;
				}else{
					// Adds the missing amount to bone 0: a vertex totalling 0.003 gets 0.997 more
					// on bone 0.
					m_eWeight[0][i] += 1.0f - total;
				}
			}
			UpdateShellEnvl(shell, skel);
		}

		/// <summary>
		/// Sets skelID's weight on each listed vertex and scales the other bones to fill the rest.
		/// With weight 0.4 and other bones at 0.2 and 0.2, scl is 0.6/0.4 = 1.5, so they become 0.3
		/// and 0.3.
		/// </summary>
		public void Set(int skelID, int[] aIndex, float weight, Geometry shell, Skeleton skel){
			foreach(var i in aIndex){
				m_eWeight[skelID][i] = weight;
				int num = m_eWeight.Count();

				float total = 0.0f;
				for(int j = 0; j < num; j++){
					if(j == skelID) continue;
					total += m_eWeight[j][i];
				}

				if(total > 0.005f){
					float scl = (1 - weight) / total;
					total = 0.0f;
					for(int j = 0; j < num; j++){
						if(j == skelID) continue;
						total += m_eWeight[j][i] *= scl;
					}
				}
				
				// Whatever still keeps the sum from reaching 1 goes to bone 0. When the other
				// bones totalled 0.005 or less they stay unscaled, and bone 0 receives 1 minus
				// their sum and weight.
				float myScl = 1.0f - (total+weight);
				m_eWeight[0][i] += myScl;
			}
			
			UpdateShellEnvl(shell, skel);
		}
		/// <summary>
		/// Rebuilds EnvelopeNode from scratch, in skeleton node order, with one entry per bone that
		/// has any positive weight, listing those vertices and weights.
		/// </summary>
		public void UpdateShellEnvl(Geometry shell, Skeleton skel){
			List<EnvlNodeData> env = new List<EnvlNodeData>();
			int vertexNum = shell.VertexNum;
			for(int i = 0, num = m_eWeight.Length; i < num; i++){
				var weight = m_eWeight[i];
				List<int> indices = new List<int>();
				for(int j = 0; j < vertexNum; j++){
					if(weight[j] > 0)
						indices.Add(j);
				}
				
				// 登録
				if(indices.Count > 0){
					EnvlNodeData e = new EnvlNodeData();
					SkeletonNode bone = skel.Nodes[i];
					e.Name = bone.Name;
					e.SkelNode = bone;

					// シェルに設定されたRefPoseが無くここで生成した場合は、
					// シェルに保存されているものとずれるのを防止するため、シェルに登録する
					if(!shell.RefPose.DicRefPose.ContainsKey(bone)){
						shell.RefPose.DicRefPose[bone] = bone.GlobalMatrix;
					}
					e.RefPoseMatrix = shell.RefPose.DicRefPose[bone];
					e.InvMatrix = Matrix44.Invert(e.RefPoseMatrix);

					int indexNum = indices.Count;
					e.WeightIndices = new WeightIndex[indexNum];
					for(int j = 0; j < indexNum; j++){
						int index = indices[j];
						e.WeightIndices[j].Index = index;
						e.WeightIndices[j].Weight = weight[index];
					}
					env.Add(e);
				}
			}
			
			shell.EnvelopeNode = env.ToArray();
		}

		/// <summary>
		/// Builds the same per-bone lists as UpdateShellEnvl but for a PolygonMesh, returning them
		/// instead of storing them; RefPoseMatrix and InvMatrix keep their default values.
		/// </summary>
		public List<EnvlNodeData> GetEnvlNodeData(PolygonMesh mesh, Skeleton skel){
			List<EnvlNodeData> env = new List<EnvlNodeData>();
			int vertexNum = mesh.Positions.Length;
			for(int i = 0, num = m_eWeight.Length; i < num; i++){
				var weight = m_eWeight[i];
				List<int> indices = new List<int>();
				for(int j = 0; j < vertexNum; j++){
					if(weight[j] > 0)
						indices.Add(j);
				}
				
				// 登録
				if(indices.Count > 0){
					EnvlNodeData e = new EnvlNodeData();
					SkeletonNode bone = skel.Nodes[i];
					e.Name = bone.Name;
					e.SkelNode = bone;

					int indexNum = indices.Count;
					e.WeightIndices = new WeightIndex[indexNum];
					for(int j = 0; j < indexNum; j++){
						int index = indices[j];
						e.WeightIndices[j].Index = index;
						e.WeightIndices[j].Weight = weight[index];
					}
					env.Add(e);
				}
			}
			return env;
		}
	}
}
