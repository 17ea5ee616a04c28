/*
 * Holds one named key: a reference vector, an effector vector, an array of control point
 * parameters, roundness settings and a weight. A key is filled either from a LAC_Key through Load
 * or from default values through Create. Clone gives a copy with its own parameter array.
 */
using System;
using System.Linq;

namespace SydeZa
{
    public class CE_Key
	{
		public string			Name;
		public Float3			RefVector	= Float3.Zero;
		public Float3			EffectorVector	= Float3.Zero;
		private float[]			_controlPointParam;
		public float			Roundness;
		public float			RoundWeight1	= 1;
		public float			RoundWeight2	= 1;

		private float m_weight;			// FK.k

        //ウエイトのいじり方が変わっただけで形状の情報は一緒。
        //ポーズをとっていると違う形状になるので、編集モード時のみウエイトだけ操作するようにする
        public float[] ControlPointParam
        {
			get	{return _controlPointParam;}
			set	{_controlPointParam=value;}
        }
        public float Weight
        {
			get	{return m_weight;}
			set	{m_weight=value;}
        }

        /// <summary>
        /// Copies every field, including Weight. The parameter array is copied element by element,
        /// so editing the clone's array leaves this key unchanged. ControlPointParam must already
        /// be set.
        /// </summary>
        public CE_Key Clone()
        {
            CE_Key key		= new CE_Key();
			key.Name		= Name;
			key.RefVector	= RefVector;
			key.EffectorVector	= EffectorVector;

            key.ControlPointParam = new float[ControlPointParam.Length];
            for (int i = 0; i < ControlPointParam.Length; i++)
            {
                key.ControlPointParam[i] = ControlPointParam[i];
            }
            key.Roundness	= Roundness;
            key.RoundWeight1=RoundWeight1;
            key.RoundWeight2=RoundWeight2;
            key.Weight		= Weight;

            return key;
        }

        /// <summary>
        /// Weight is not read from the source key, so it keeps its current value.
        /// </summary>
        public void Load(LAC_Key key)
        {
            Name = key.Name;

            EffectorVector = key.EffVector;
            RefVector = key.RefVector;

            int paramCount = key.CpParams.Count();
            ControlPointParam = new float[paramCount];

            for (int i = 0; i < paramCount; i++)
            {
                ControlPointParam[i] = key.CpParams[i];
            }
            Roundness = key.Roundness;
            RoundWeight1 = key.RoundWeight1;
            RoundWeight2 = key.RoundWeight2;
        }

        /// <summary>
        /// defaultParam needs at least numParam entries. The vectors, roundness values and weight
        /// are left as they are.
        /// </summary>
        public void Create(string name, int numParam, float[] defaultParam)
        {
            Name = name;

            ControlPointParam = new float[numParam];
            for (int i = 0; i < numParam; i++)
            {
                ControlPointParam[i] = defaultParam[i];
            }
        }
    }
}
