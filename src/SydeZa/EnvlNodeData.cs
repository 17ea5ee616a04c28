/*
 * Holds skin weights in two layouts: EnvlNodeData lists, per bone, the vertices it weights, while
 * EnvlVertex lists, per vertex, pairs of index and weight. EnvlVertex.Create turns an array of the
 * first into the second, keeping at most four influences per vertex and scaling them to sum to
 * 100.
 */
using System.Linq;
using System.Collections.Generic;

namespace SydeZa {
	public class EnvlNodeData {
		public string Name;
		public SkeletonNode SkelNode;
		public Matrix44 RefPoseMatrix;
		public Matrix44 InvMatrix;
		public WeightIndex[] WeightIndices;

		/// <summary>
		/// Makes a new WeightIndices array; SkelNode still refers to the same node as the original.
		/// </summary>
		public EnvlNodeData Clone(){
			return new EnvlNodeData() {
				Name = Name,
				SkelNode = SkelNode,
				RefPoseMatrix = RefPoseMatrix,
				InvMatrix = InvMatrix,
				WeightIndices = (WeightIndex[])WeightIndices.Clone(),
			};
		}
	}
	
	public struct EnvlVertex {
		public List<WeightIndex> WeightIndices;
		
		public EnvlVertex Clone(){
			return new EnvlVertex() {
				WeightIndices = WeightIndices.ToList(),
			};
		}
		public void Clear(){
			if(null != WeightIndices) {
				WeightIndices.Clear();
			}
		}
		/// <summary>
		/// Merges by index: an existing entry with the same Index gets the weight added, otherwise
		/// the pair is appended.
		/// </summary>
		public void Add(WeightIndex wi){
			if(null == WeightIndices){
				WeightIndices = new List<WeightIndex>();
			}
			for(int i = WeightIndices.Count, j = 0; j < i; j++){
				if(WeightIndices[j].Index == wi.Index) {
					var tmp = WeightIndices[j];
					tmp.Weight += wi.Weight;
					WeightIndices[j] = tmp;
					return;
				}
			}
			WeightIndices.Add(wi);
		}
		public void Add(EnvlVertex v){
			foreach(var wi in v.WeightIndices) {
				Add(wi);
			}
		}
		public void Optimize4(){
			// Removes the smallest weight until at most four remain, then scales the rest to sum
			// to 100, so weights 3 and 1 become 75 and 25.
			while(WeightIndices.Count > 4){
				var min = WeightIndices[0];
				for(int i = WeightIndices.Count, j = 1; j < i; j++){
					if(WeightIndices[j].Weight < min.Weight){
						min = WeightIndices[j];
					}
				}
				WeightIndices.Remove(min);
			}
			
			float total = 0.0f;
			foreach(var wi in WeightIndices) {
				total += wi.Weight;
			}
			for(int i = 0; i < WeightIndices.Count; i++){
				var tmp = WeightIndices[i];
				tmp.Weight = tmp.Weight / total * 100.0f;
				WeightIndices[i] = tmp;
			}
		}
		
		public static EnvlVertex[] Create(int vertexNum, EnvlNodeData[] envlList){
			if(null != envlList && envlList.Length > 0){
				var vertList = new EnvlVertex[vertexNum];
				for(int i = 0; i < vertexNum; i++){
					vertList[i].WeightIndices = new List<WeightIndex>();
				}
				for(int i = 0; i < envlList.Length; i++){
					var envl = envlList[i];
					foreach(var wi in envl.WeightIndices) {
						// Index here becomes the position of the envelope in envlList, not a
						// skeleton node id.
						var tmp = WeightIndex.Identity;
						tmp.Index = i;
						tmp.Weight = wi.Weight;
						vertList[wi.Index].WeightIndices.Add(tmp);
					}
				}
				for(int i = 0; i < vertexNum; i++){
					vertList[i].Optimize4();
				}
				return vertList;
			}
			// Returns null for a null or empty envelope list.
			return null;
		}
	}
}
