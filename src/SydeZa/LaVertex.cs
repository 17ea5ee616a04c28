/*
 * Binds one vertex to weighted entries of caller-supplied shell, depth and tangent arrays. Entry i
 * sits at Weights[Offset+i] and Indices[Offset+i] for i below WeightNum, so several vertices can
 * share one pair of arrays; copying the struct copies the array references, and CreateNewArray or
 * the Optimize methods give this vertex arrays of its own. A position is the weighted shell point
 * pushed Depth along the blended depth, and the frame methods add an orthonormal basis built from
 * blended depth and tangent. SetFitVertex and the three-array GetPosition are inverses through
 * that basis.
 */
using UnityEngine;
using System.Collections;

namespace SydeZa
{
	public struct LaVertex
	{
		/// <summary>
		/// Distance along the blended depth; applying it per entry or after blending gives the same
		/// point.
		/// </summary>
		public float   Depth;
		public int     Offset;
		public int     WeightNum;
		public float[] Weights;
		public int[]   Indices;
		public Matrix44 InitInvertMatrix;
		public Float3  FitVertex;
		public Float3  m_baseVector;
		public Float3  m_dirVector;
		public Float3  m_resultDif;

		/// <summary>
		/// Copies the slice into arrays of exactly WeightNum entries and resets Offset, so later
		/// writes stop reaching shared arrays; e.g. Offset 4, WeightNum 2 copies Weights[4..5].
		/// </summary>
		public void CreateNewArray()
		{
			var w = new float[WeightNum];
			var i = new int[WeightNum];

			for(var j = WeightNum; j-- > 0; ){
				w[j] = Weights[Offset+j];
				i[j] = Indices[Offset+j];
			}

			Weights = w;
			Indices = i;
			Offset  = 0;
		}
		public void CopyVertex(ref LaVertex inSrc)
		{
			this = inSrc;
		}

		/// <summary>
		/// Keeps the existing arrays, contents included, when they already hold nNum entries;
		/// otherwise allocates zeroed ones.
		/// </summary>
		public void SetAllocate(int nNum)
		{
			if(Weights == null || nNum > Weights.Length)
			{
				Weights = new float[nNum];
				Indices = new int[nNum];
			}
			Offset = 0;
			WeightNum = nNum;
		}


		/// <summary>
		/// Rows are binormal, blended depth and tangent; crossing the blended tangent with depth,
		/// then depth with that result, makes the rows orthonormal. Translation stays identity.
		/// </summary>
		public Matrix44 CalcRotationMatrix(Float3[] vecDepth, Float3[] vecTangent)
		{
			var depth = Float3.Zero;
			var binormal = Float3.Zero;
			var tangent  = Float3.Zero;

			for(var i = WeightNum; i-- > 0; ){
				depth    += vecDepth[Indices[i+Offset]] * Weights[i+Offset];
				binormal += vecTangent[Indices[i+Offset]] * Weights[i+Offset];
			}

			depth.Normalize();

			var tangent2 = Float3.Cross(binormal, depth);
			tangent2.Normalize();
			var binormal2 = Float3.Cross(depth, tangent2);
			binormal2.Normalize();

			Matrix44 m = Matrix44.Identity;
			m.M11 = binormal2.X; m.M12 = binormal2.Y; m.M13 = binormal2.Z;
			m.M21 = depth.X;     m.M22 = depth.Y;     m.M23 = depth.Z;
			m.M31 = tangent2.X;  m.M32 = tangent2.Y;  m.M33 = tangent2.Z;

			return (m);
		}

		/// <summary>
		/// Same basis written through Right/Up/Backward, with the weighted point as translation;
		/// mat is overwritten.
		/// </summary>
		public void CalcMatrix(ref Matrix44 mat, Float3[] vecShell, Float3[] vecDepth, Float3[] vecTangent)
		{
			var pos     = Float3.Zero;
			var depth   = Float3.Zero;
			var tangent = Float3.Zero;

			for(var i = WeightNum; i-- > 0; ){
				var j = Indices[i+Offset];
				var w = Weights[i+Offset];

				pos     += (vecShell[j] + vecDepth[j] * Depth) * w;
				depth   += vecDepth[j] * w;
				tangent += vecTangent[j] * w;
			}

			depth.Normalize();

			var tangent2   = Float3.Cross(tangent, depth);
			tangent2.Normalize();
			var binormal2 = Float3.Cross(depth, tangent2);
			binormal2.Normalize();

			mat = Matrix44.Identity;
			mat.Right     = binormal2;
			mat.Up        = depth;
			mat.Backward  = tangent2;
			mat.Translation = pos;
		}

		/// <summary>
		/// Starts from FitVertex and adds the weighted point, so here FitVertex is an unrotated
		/// offset, unlike in GetPosition with tangents.
		/// </summary>
		public void CalcPosition(ref Float3 inVector, Float3[] vecShell, Float3[] vecDepth)
		{
			inVector = FitVertex;

			for(var i = WeightNum; i-- > 0; ){
				var j = Indices[i + Offset];
				inVector += (vecShell[j] + vecDepth[j] * Depth) * Weights[i + Offset];
			}
		}

		public void CalcPosition(ref Float3 inVector, ref Float3 inNormal, Float3[] vecShell, Float3[] vecDepth)
		{
			inVector = FitVertex;
			inNormal = Float3.Zero;

			for(var i = WeightNum; i-- > 0; ){
				var j = Indices[i + Offset];
				var w = Weights[i + Offset];

				inVector += (vecShell[j] + vecDepth[j] * Depth) * w;
				inNormal += vecDepth[j] * w;
			}

			inNormal.Normalize();
		}

		/// <summary>
		/// By linearity, m_baseVector + m_dirVector * Depth equals GetPosition(vecShell, vecDepth).
		/// </summary>
		public void calc_base_and_dir(ref Float3[] vecShell, ref Float3[] vecDepth)
		{
			// 各ウエイトの vecShell*weight と vecDepth*weight の和を求める
			m_baseVector = Float3.Zero;
			m_dirVector  = Float3.Zero;

			for (var i = WeightNum; i-- > 0; )
			{
				m_baseVector += vecShell[Indices[i+Offset]] * Weights[i + Offset];
				m_dirVector  += vecDepth[Indices[i+Offset]] * Weights[i + Offset];
			}
		}

		/// <summary>
		/// Works in place on possibly shared arrays; e.g. weights 2 and 6 become 0.25 and 0.75. A
		/// zero sum gives infinities or NaN.
		/// </summary>
		public void Normalize()
		{
			var total = 0.0f;
			var num = WeightNum;

			for (var i = 0; i < num; i++)
			{
				total += Weights[i + Offset];
			}
			for (var i = 0; i < num; i++)
			{
				Weights[i + Offset] /= (total);
			}
		}

		/// <summary>
		/// Example with fMin 0.1: bones 3,5,3,7 weighing 0.2,0.5,0.25,0.05 merge to 5:0.5 and
		/// 3:0.45, bone 7 is dropped, and the rest renormalize to about 0.526 and 0.474.
		/// </summary>
		public void Optimize(float fMin)
		{
			float total = 0;
			var num = WeightNum;
			// Private copy of the slice taken before the loops below overwrite the current arrays;
			// restored if everything is pruned.
			var org = this;
			org.CreateNewArray();
			
			for (var i = 0; i < num; i++)
			{
				for (var j = i + 1; j < num; j++)
				{
					// Weight moves to the first later duplicate, so three copies of a bone end up
					// summed on the last one.
					if (Indices[i] == Indices[j])
					{
						Weights[j] += Weights[i];
						Indices[i] =  -1;
						break;
					}
				}
			}

			for (var i = 0; i < num; i++)
			{
				if (Weights[i] < fMin)
				{
					Indices[i] = -1;
				}
			}

			var usedNum = 0; 

			for (var i = 0; i < num; i++)
			{
				if (Indices[i] != -1)
				{
					usedNum++;
				}
			}
			
			// If every weight is pruned, the vertex gets its original weights and indices back.
			if (usedNum == 0)
			{
				CopyVertex(ref org);
				return; 
			}
			
			var w    = new float[usedNum];
			var idx  = new int[usedNum];
			var kept = 0;

			for (var i = 0; i < num; i++)
			{
				if (Indices[i] != -1)
				{
					w[kept]   = Weights[i];
					idx[kept] = Indices[i];
					total    += w[kept];
					kept++;
				}
			}

			for (var i = 0; i < usedNum; i++)
			{
				w[i] /= total;
			}

			WeightNum = usedNum;
			Weights   = w;
			Indices   = idx;
			Offset    = 0;
		}

		/// <summary>
		/// Keeps the valNum largest weights, hands each leftover weight to the kept entry whose
		/// point lies in the most similar direction from the current position, then renormalizes.
		/// E.g. 0.5, 0.3, 0.2 with valNum 2: 0.2 joins whichever kept point is better aligned with
		/// its own.
		/// </summary>
		public void OptimizeVal(Float3[] vecShell, Float3[] vecDepth, int valNum)
		{
			var keyPos = Float3.Zero;

			var sw = new float[valNum];
			var si = new int[valNum];

			CalcPosition(ref keyPos, vecShell, vecDepth);

			var org_num = WeightNum;
			
			// 最も寄与度の大きいものを選ぶ
			for (var i = 0; i < valNum; i++)
			{
				float max_w = 0.0f;
				var   max_idx = -1;
				for (var j = 0; j < org_num; j++)
				{
					if (Weights[j + Offset] > max_w)
					{
						max_w   = Weights[j + Offset];
						max_idx = j;
					}
				}
				if (max_idx != -1)
				{
					sw[i] = Weights[max_idx + Offset];
					si[i] = Indices[max_idx + Offset];
					// Zeroing, in the possibly shared array, lets the next pass find the next
					// largest and keeps picked entries out of the redistribution.
					Weights[max_idx + Offset] = 0.0f;
				}
				else
				{
					si[i] = 0;
					sw[i] = 0.0f;
				}
			}

			for (var i = 0; i < org_num; i++)
			{
				var j = Indices[i + Offset];
				var w = Weights[i + Offset];
				
				if (w > 0)
				{
					// Below any dot product of unit vectors, and tmp_idx starts at 0, so some kept
					// entry is always picked.
					float tmp_min  = -2;
					var tmp_idx = 0;
					var vec1    = vecShell[j] + vecDepth[j] * Depth - keyPos;
					
					for (var k = 0; k < valNum; k++)
					{
						var vec0 = vecShell[si[k]] + vecDepth[si[k]] * Depth - keyPos;
						
						vec0.Normalize();
						vec1.Normalize();

						var dot = Float3.Dot(vec0, vec1);
						
						if (dot > tmp_min)
						{
							tmp_min = dot;
							tmp_idx = k;
						}
					}
					
					sw[tmp_idx] += w;
				}
			}
			
			var total = 0.0f;
			for (var i = 0; i < valNum; i++)
			{
				total += sw[i];
			}

			for (var i = 0; i < valNum; i++)
			{
				sw[i] /= (total);
			}

			Weights   = sw;
			Indices   = si;
			Offset    = 0;
			WeightNum = valNum;

			si = null;
			sw = null;
		}

		/// <summary>
		/// Fits the binding into exactly fixWeightNum slots of newIndex and newWeight, which then
		/// become this vertex's arrays by reference; keyWeight is cleared scratch space. Entries
		/// are sorted ascending and written from the last slot backward. E.g. fixWeightNum 4 with
		/// bone 3 at 0.2 and bone 5 at 0.8: slot 3 gets 0.2, slot 2 gets 0.8, slots 1 and 0 get
		/// weight 0.
		/// </summary>
		public void OptimizeVal2(int fixWeightNum, ref System.Collections.Generic.List<WeightIndex> keyWeight, int[] newIndex, float[] newWeight)
		{
			keyWeight.Clear();

			for(var i = 0; i < WeightNum; i++){
				WeightIndex w;
				w.Index  = Indices[i + Offset];
				w.Weight = Weights[i + Offset];
				keyWeight.Add(w);
			}

			// List.Sort is unstable, and weights equal to the thousandth compare equal, so their
			// relative order is unspecified.
			keyWeight.Sort(compWeightVertex);

			float total = 0.0f;

			// 足りない場合はダミーを入れる
			// 1つもない場合は逆順で入れる
			if(WeightNum == 0){
				// With no weights the sum stays 0, so the entries are left at 0 undivided.
				int j = fixWeightNum-1;

				foreach(var w in keyWeight){
					newWeight[j] = w.Weight;
					newIndex[j]  = w.Index;
					total += newWeight[j];
					j--;
				}
				for(; j >= 0; j--){
					newWeight[j] = 0;
					// There is no bone index to reuse, so padding entries take bone 0.
					newIndex[j]  = 0;
				}
				for(int i = 0; total > 0 && i < fixWeightNum; i++){
					newWeight[i] /= total;
				}
			}
			// 少ない場合は空データを入れる
			else if(WeightNum < fixWeightNum){
				int j = fixWeightNum-1;

				foreach(var w in keyWeight){
					newWeight[j] = w.Weight;
					newIndex[j]  = w.Index;
					total += newWeight[j];
					j--;
				}
				for(; j >= 0; j--){
					newWeight[j] = 0;
					// Padding reuses the first bone at weight 0, adding nothing to the blend.
					newIndex[j]  = Indices[Offset];
				}
				for(int i = 0; i < fixWeightNum; i++){
					newWeight[i] /= total;
				}
			}
			// 多すぎる場合は重みの小さいものを削る
			else {
				// Count of lightest entries to skip; it is 0 when WeightNum equals fixWeightNum,
				// so all are copied and slot 0 ends up heaviest.
				int j = keyWeight.Count - fixWeightNum;
				int k = fixWeightNum-1;

				foreach(var w in keyWeight){
					if(j > 0){
						j--;
					}
					else {
						newWeight[k] = w.Weight;
						newIndex[k]  = w.Index;
						total += newWeight[k];
						k--;
					}
				}
				for(int i = 0; i < fixWeightNum; i++){
					newWeight[i] /= total;
				}
			}
			Weights   = newWeight;
			Indices   = newIndex;
			Offset    = 0;
			WeightNum = fixWeightNum;
		}


		/// <summary>
		/// Returns FitVertex transformed by the CalcMatrix frame, so the offset turns with the
		/// surface.
		/// </summary>
		public Float3 GetPosition(Float3[] vecShell, Float3[] vecDepth, Float3[] vecTangent)
		{
			var position   = Float3.Zero;

			var depth      = Float3.Zero;
			var binormal   = Float3.Zero;
			var tangent    = Float3.Zero;

			for(var i = WeightNum; i-- > 0; )
			{
				var j = Indices[i + Offset];
				var w = Weights[i + Offset];

				position   += vecShell[j] * w;
				depth      += vecDepth[j] * w;
				binormal   += vecTangent[j] * w;
			}

			position  += depth * Depth;
			depth      = Float3.Normalize(depth);
			tangent    = Float3.Normalize(Float3.Cross(binormal, depth));
			binormal   = Float3.Normalize(Float3.Cross(depth, tangent));

			Matrix44 m = Matrix44.Identity;
			m.Right  =  binormal;    
			m.Up     =  depth;   
			m.Backward = tangent;
			m.Translation = position;

			return (Float3.Transform(FitVertex, m));
		}

		public Float3 GetPosition(Float3[] vecShell, Float3[] vecDepth)
		{
			var position   = Float3.Zero;
			var depth      = Float3.Zero;

			for(var i = WeightNum; i-- > 0; )
			{
				var j = Indices[i + Offset];
				var w = Weights[i + Offset];

				position   += vecShell[j] * w;
				depth      += vecDepth[j] * w;
			}

			position  += depth * Depth;

			return position;
		}




		/// <summary>
		/// Stores targetPos in the frame's local coordinates, so the three-array GetPosition
		/// returns it up to float error until the weights, Depth or the arrays change.
		/// </summary>
		public void SetFitVertex(Float3[] vecShell, Float3[] vecDepth, Float3[] vecTangent, Float3 targetPos)
		{
			var position   = Float3.Zero;

			var depth      = Float3.Zero;
			var binormal   = Float3.Zero;
			var tangent    = Float3.Zero;

			for(var i = WeightNum; i-- > 0; )
			{
				var j = Indices[i + Offset];
				var w = Weights[i + Offset];

				position   += vecShell[j] * w;
				depth      += vecDepth[j] * w;
				binormal   += vecTangent[j] * w;
			}

			position  += depth * Depth;
			depth      = Float3.Normalize(depth);
			tangent    = Float3.Normalize(Float3.Cross(binormal, depth));
			binormal   = Float3.Normalize(Float3.Cross(depth, tangent));

			Matrix44 m = Matrix44.Identity;
			m.Right  =  binormal;    
			m.Up     =  depth;   
			m.Backward = tangent;
			m.Translation = position;

			FitVertex = Float3.Transform(targetPos, Matrix44.Invert(m));
		}

		/// <summary>
		/// E.g. startIdx 10, idxLen 3: 12 becomes 9, 10 becomes 7, 9 stays; no entry is removed.
		/// </summary>
		public void DifAttachInfo(int startIdx, int idxLen)
		{
			for(var i = 0; i < WeightNum; i++)
			{
				if (startIdx <= Indices[i + Offset])
				{
					Indices[i + Offset] -= idxLen;
				}
			}
		}
		// Compareを実装しているクラス
		class WeightIndexComparer : System.Collections.Generic.IComparer<WeightIndex>
		{
			public WeightIndexComparer()
			{
			}
			/// <summary>
			/// Truncates to thousandths, so 0.0015 and 0.0019 tie; the result is positive when x is
			/// heavier, giving ascending order.
			/// </summary>
			public int Compare(WeightIndex x, WeightIndex y)
			{
				return (int)(x.Weight * 1000.0f) - (int)(y.Weight * 1000.0f);
			}
		}
		private static WeightIndexComparer compWeightVertex = new WeightIndexComparer();
	}
}
