/*
 * Holds the weights of one blend shape, one FloatObj per target, plus a single LinearWeight that
 * picks a position along those targets. SetWeightFromLinear turns that position into weights on at
 * most two neighbouring targets, writing either into Weights or into a caller's array. Clone
 * copies values into new objects, SetSameObj makes this share src's objects, and Set copies values
 * into the objects this already has.
 */
namespace SydeZa
{
	using System;
	using System.Xml.Serialization;
	using System.Collections.Generic;
	using UnityEngine;
	using System.Linq;

    /// <summary>
    /// ブレンドシェイプのウェイト情報
    /// </summary>
    public class ShapeWeight
    {
        public string Name;

        public IntObj InterpType = new IntObj(0);

        public EShapeAnimMode AnimMode = EShapeAnimMode.SHAPE_ANIM_ADDITIVE;

        public FloatObj LinearWeight = new FloatObj();

        public List<FloatObj> Weights = new List<FloatObj>();

        public ShapeWeight()
        {
        }

        /// <summary>
        /// With value 1.25 and four weights, i = 1, so Weights[1] = 0.75, Weights[2] = 0.25 and the
        /// rest 0. Values at or below 0 put 1 on the first weight; values at or above Count - 1 put
        /// 1 on the last.
        /// </summary>
        public void SetWeightFromLinear()
        {
			float value = LinearWeight.Value;
			int count = Weights.Count();
			float countf = count;
			int i = (int)value;
			float f = i;

			float w1, w2;
			int i1, i2;

			if (value <= 0.0f)
			{
				value = 0.0F;
				w1 = 1.0F;
				w2 = 1.0F;
				i1 = 0;
				i2 = 0;
			}
			else if (value >= countf - 1.0f)
			{
				value = countf;
				w1 = 1.0F;
				w2 = 1.0F;
				i1 = count - 1;
				i2 = count - 1;
			}
			else
			{
				// f is the truncated value, so w2 is the fraction past target i and w1 + w2 = 1.
				w1 = 1.0F - (value - f);
				w2 = value - f;
				i1 = i;
				i2 = i + 1;
			}

			for (int j = 0; j < Weights.Count; j++)
			{
				Weights[j].Value = 0;
			}
			// With zero weights, i1 is -1 in the upper branch. Only indices from 0 up to below
			// Count pass this check, so a negative index is skipped.
			if(i1 >= 0 && i1 < Weights.Count)
				Weights[i1].Value = w1;
			if (i2 >= 0 && i2 < Weights.Count)
				Weights[i2].Value = w2;
        }

        /// <summary>
        /// Same split as the overload above, but written into weights; every entry is zeroed first,
        /// and the array must be at least as long as Weights.
        /// </summary>
        public void SetWeightFromLinear(float[] weights)
        {
			//メッシュに連動するのはWeightなのでこれを更新しておく
			for (int j = 0; j < weights.Length; j++)
			{
				weights[j] = 0.0F;
			}
			float value = LinearWeight.Value;
			int count = Weights.Count();
			float countf = count;
			int i = (int)value;
			float f = i;

			float w1, w2;
			int i1, i2;

			if (value <= 0.0f)
			{
				value = 0.0F;
				w1 = 1.0F;
				w2 = 1.0F;
				i1 = 0;
				i2 = 0;
			}
			else if (value >= countf - 1.0f)
			{
				value = countf;
				w1 = 1.0F;
				w2 = 1.0F;
				i1 = count - 1;
				i2 = count - 1;
			}
			else
			{
				w1 = 1.0F - (value - f);
				w2 = value - f;
				i1 = i;
				i2 = i + 1;
			}

			if (i1 >= 0 && i1 < Weights.Count)
			{
				weights[i1] = w1;
			}
			if (i2 >= 0 && i2 < Weights.Count)
			{
				weights[i2] = w2;
			}
        }

		public ShapeWeight Clone()
		{
			var shapew = new ShapeWeight();
			shapew.InterpType.Value = this.InterpType.Value;
			shapew.AnimMode = this.AnimMode;
			shapew.LinearWeight.Value = this.LinearWeight.Value;
			
			for (int i = 0; i < this.Weights.Count; i++)
			{
				shapew.Weights.Add(new FloatObj(this.Weights[i].Value));
			}
			return shapew;
		}

		/// <summary>
		/// 全てのデータを共通化する
		/// </summary>
		/// <param name="src"></param>
		public void SetSameObj(ShapeWeight src)
		{
			// Afterwards, changes to src's InterpType, LinearWeight or shared weight objects show
			// up here too. Only indices both lists have are shared; AnimMode and Name stay as they
			// were.
			this.InterpType = src.InterpType;
			this.LinearWeight = src.LinearWeight;
			for (int i = 0; i < src.Weights.Count; i++)
			{
				if (i < this.Weights.Count)
				{
					this.Weights[i] = src.Weights[i];
				}
			}
		}

		/// <summary>
		/// 値のみを共通化する
		/// </summary>
		/// <param name="src"></param>
		public void Set(ShapeWeight src)
		{
			this.InterpType.Value = src.InterpType.Value;
			this.LinearWeight.Value = src.LinearWeight.Value;
			// Copies values only; entries beyond this.Weights.Count are skipped, so the list never
			// grows.
			for (int i = 0; i < src.Weights.Count; i++)
			{
				if (i < this.Weights.Count)
				{
					this.Weights[i].Value = src.Weights[i].Value;
				}
			}
		}
    }
}
