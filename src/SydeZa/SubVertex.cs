/*
 * Describes a derived vertex as a sparse weighted sum of source vertices, with no repeated index.
 * Add merges weights per index, Normalize makes them sum to one, and the Calc methods evaluate the
 * sum against positions, colours or LaVertex data. LaSubVertex also blends depth and flattens
 * nested weights back into a LaVertex.
 */
using System.Collections.Generic;
using System.Linq;

namespace SydeZa
{
    public class ShellList : List<LaShell>
    {
    }

    public class SubVertex
    {
        public List<int> Indices = new List<int>();
        public List<float> Weights = new List<float>();

        public SubVertex()
        {
        }

        public SubVertex Clone()
        {
            SubVertex sv = new SubVertex();
            sv.Indices.AddRange(this.Indices);
            sv.Weights.AddRange(this.Weights);
            return sv;
        }

        public void Mul(float value)
        {
            int num = Weights.Count;
            for (int i = 0; i < num; i++)
            {
                Weights[i] *= value;
            }
        }

        public void Clear()
        {
            Indices.Clear();
            Weights.Clear();
        }

        /// <summary>
        /// Merges into an existing entry instead of duplicating it: Add(3, 0.2) followed by Add(3,
        /// 0.3) leaves one entry for 3 with weight 0.5. The search is linear in the number of
        /// entries.
        /// </summary>
        public void Add(int index, float weight)
        {
            int num = Indices.Count;
            for (int i = 0; i < num; i++)
            {
                if (Indices[i] == index)
                {
                    Weights[i] += weight;
                    return;
                }
            }
            Indices.Add(index);
            Weights.Add(weight);
        }

        /// <summary>
        /// Folds another vertex's entries in, scaled by weight, through the merging Add.
        /// </summary>
        public void Add(SubVertex sv, float weight)
        {
            int num = sv.Weights.Count;
            for (int i= 0;i<num;i++)
            {
                this.Add(sv.Indices[i], sv.Weights[i] * weight);
            }
        }

        /// <summary>
        /// Weights 1 and 3 become 0.25 and 0.75. The sum must not be zero.
        /// </summary>
        public void Normalize()
        {
            float sum = 0.0f;
            foreach (float w in Weights)
            {
                sum += w;
            }
            int num = Weights.Count;
            for (int i = 0; i < num; i++)
            {
                Weights[i] /= sum;
            }
        }

        /// <summary>
        /// Unnormalized weights scale the result as well as blend it.
        /// </summary>
        public Float3 CalcPosition(Float3[] positions)
        {
            int num = Weights.Count;
            Float3 ret = Float3.Zero;
            for (int i = 0; i < num; i++)
            {
                ret += positions[Indices[i]] * Weights[i];
            }
            return ret;
        }

        public LaVertex CalcLaVertex(LaVertex[] laVert)
        {
            int num = Weights.Count;
            LaSubVertex ret = new LaSubVertex();
            for (int i = 0; i < num; i++)
            {
                ret.Add(ref laVert[Indices[i]], Weights[i]);
            }
            return ret.GetLaVertex();
        }

        public ColorF CalcColor(ColorF[] colors)
        {
            int num = Weights.Count;
            Float4 ret = Float4.Zero;
            for (int i = 0; i < num; i++)
            {
                ret += colors[Indices[i]].ToVector4() * Weights[i];
            }
            return new ColorF(ret);
        }
    }

    public class LaSubVertex : SubVertex
    {
        public float Depth;

        public LaSubVertex()
            : base()
        { }

        internal LaVertex GetLaVertex()
        {
            return new LaVertex
            {
                Depth     = this.Depth,
                WeightNum = this.Weights.Count,
                Weights   = this.Weights.ToArray(),
                Indices   = this.Indices.ToArray(),
            };
        }

        /// <summary>
        /// Reads WeightNum entries starting at Offset, so a LaVertex can view a slice of larger
        /// arrays. Nested weights are multiplied through, and depth is blended with the same
        /// factor.
        /// </summary>
        internal void Add(ref LaVertex sv, float weight)
        {
            int num = sv.WeightNum;
            int offset = sv.Offset;
            for (int i = 0; i < num; i++)
            {
                this.Add(sv.Indices[i + offset], sv.Weights[i + offset] * weight);
            }
            Depth += sv.Depth * weight;
        }
    }

    public class SubVertexList : List<SubVertex>
    {
        /// <summary>
        /// base(num) only sets the capacity, so num slots are added and each is filled with its own
        /// SubVertex. This makes every index usable at once without entries sharing an instance.
        /// </summary>
        public SubVertexList(int num)
            : base(num)
        {
            this.AddRange(new SubVertex[num]);
            for (int i = 0; i < num; i++)
            {
                this[i] = new SubVertex();
            }
        }
    }
}
