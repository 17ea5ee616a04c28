/*
 * Plain data records for curve effectors; CurveEffector.CreateCurveEffector copies DefaultPose and
 * RoundWeight from CE_Data and builds one CE_Node per LAC_Node.
 */
using System.Collections.Generic;

namespace SydeZa {
	public class LAC_Key {
		public string Name;
		public Float3 RefVector;
		public Float3 EffVector;
		public float[] CpParams;
		public float Roundness;
		public float RoundWeight1 = 1.0f;
		public float RoundWeight2 = 1.0f;
	}
	
	public class LAC_Node {
		public string ClusterName;
		public string BaseName;
		public string RefName;
		public bool IsBaseTip;
		public bool IsRefTip;
		public bool IsMirrorExist;

		public int LayerID;
		public LAC_Key[] Keys;
		/// <summary>
		/// May be null; CurveEffector.Load then fills it with its mesh argument, one entry per
		/// RunVertexIndex element.
		/// </summary>
		public ControlMesh[] RunVertexMesh;
		public int[] RunVertexIndex;   // このノードで調整する頂点番号
	}

	public class CE_Data {
		public string DefaultPose;
		public float RoundWeight = 1.0f;
		public List<LAC_Node> Nodes = new List<LAC_Node>();
	}
}
