/*
 * Data types for meshes and their shape targets. IndexedShapeData stores a sparse target as
 * parallel arrays: PositionIndices names base vertices, Positions gives their target positions,
 * and the optional LaVertices, NormalIndices and Normals share the same index i. Clone and
 * Optimize keep these arrays aligned by copying or filtering them together. The remaining small
 * types carry weights, per-mesh vertex data, named matrices, corner-to-corner connections and
 * envelope groups.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace SydeZa
{
    public class IndexedShapeData
    {
        public string Name;
        public string Category;
        public int[] PositionIndices;
        public Float3[] Positions;

        public LaVertex[] LaVertices;
        public int[] NormalIndices;
        public Float3[] Normals;

        public IndexedShapeData(string s) { this.Name = s; }
        public IndexedShapeData() { }

        /// <summary>
        /// Copies each array so that edits to the clone leave this instance alone. PositionIndices
        /// and Positions must be non-null, while the other arrays are copied only when present.
        /// </summary>
        public IndexedShapeData Clone()
        {
            IndexedShapeData clone = new IndexedShapeData(Name);
            clone.PositionIndices = this.PositionIndices.ToArray();
            clone.Positions = this.Positions.ToArray<Float3>();
            if (LaVertices != null)
            {
                clone.LaVertices = LaVertices.ToArray<LaVertex>();
            }
            if (NormalIndices != null)
            {
                clone.NormalIndices = NormalIndices.ToArray();
            }
            if (Normals != null)
            {
                clone.Normals = Normals.ToArray();
            }
            return clone;
        }

        /// <summary>
        /// Drops entries whose target position lies within 1e-5 of the base position
        /// pos[PositionIndices[i]], since they would not move the vertex. For example, a base
        /// vertex at (1,0,0) with target (1,0,0) is removed, while a target at (1,0.01,0) is kept.
        /// Optional arrays are filtered with the same i, so they must be at least as long as
        /// PositionIndices.
        /// </summary>
        public void Optimize(Float3[] pos)
        {
            int num = PositionIndices.Length;
            List<int> indices = new List<int>();
            List<Float3> positions = new List<Float3>();

            List<LaVertex> laVertices = new List<LaVertex>();
            List<int> normalIndices = new List<int>();
            List<Float3> normals = new List<Float3>();
            for (int i = 0; i < num; i++)
            {
                // pos is indexed through PositionIndices, so it must be the full base vertex
                // array, not the sparse one.
                Float3 diff = pos[PositionIndices[i]] - Positions[i];
                float dist = diff.Length();
                if (dist > 0.00001f)
                {
                    indices.Add(PositionIndices[i]);
                    positions.Add(Positions[i]);
                    if (LaVertices != null)
                    {
                        laVertices.Add(LaVertices[i]);
                    }
                    if (NormalIndices != null)
                    {
                        normalIndices.Add(NormalIndices[i]);
                    }
                    if (Normals != null)
                    {
                        normals.Add(Normals[i]);
                    }
                }
            }
            // Optional arrays that were null stay null rather than becoming empty.
            this.PositionIndices = indices.ToArray();
            this.Positions = positions.ToArray();
            if (LaVertices != null)
            {
                this.LaVertices = laVertices.ToArray();
            }
            if (NormalIndices != null)
            {
                this.NormalIndices = normalIndices.ToArray();
            }
            if (Normals != null)
            {
                this.Normals = normals.ToArray();
            }
        }

        /// <summary>
        /// Splits the name on '-' and keeps the third part when there are three or four parts:
        /// 'a-b-c' and 'a-b-c-d' both become 'c', and any other count leaves the name unchanged.
        /// </summary>
        public void ModifyName()
        {
            string[] names = System.Text.RegularExpressions.Regex.Split(Name, "[-]");
            if (names.Length > 0)
            {
                switch (names.Length)
                {
                    case 3:
                        Name = names[2];
                        break;
                    case 4:
                        Name = names[2];
                        break;
                }
            }
        }
    }

    public struct WeightIndex
    {
        public int Index;		///< インデックス
        public float Weight;	///< 重み

        public WeightIndex(int idx, float w)
        {
            this.Index = idx;
            this.Weight = w;
        }
        /// <summary>
        /// Default value, with index 0 and weight 0.
        /// </summary>
        private static WeightIndex s_identity = new WeightIndex();
        public static WeightIndex Identity
        {
            get { return s_identity; }
        }
        public override string ToString()
        {
            return string.Format("Index:" + Index + " Weight:" + Weight);
        }
    }

    public class LaShape
    {
        public int VertexNum;
        public int[] Indices;
        public LaVertex[] LaVertices;
    }

    public class LaMesh
    {
        public int VertexNum;
        public LaVertex[] LaVertices;
        public float[] AttachVB;
        private LaShape[] m_shapeList;
        public LaShape[] ShapeList
        {
            get { return m_shapeList; }
            set { m_shapeList = value; }
        }
        public int ShapeNum
        {
            // Reports 0 instead of failing when no shape list is set.
            get
            {
                if (m_shapeList != null)
                {
                    return m_shapeList.Length;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
    public class LaMeshList
    {
        public int MeshNum;
        public LaMesh[] Meshes;
        /// <summary>
        /// Resets the count together with the array, so the two agree after clearing.
        /// </summary>
        public void Clear()
        {
            this.MeshNum = 0;
            this.Meshes = null;
        }
    }

    public class LaMaterial
    {
        public string Name;
        public LaMaterial Clone()
        {
            LaMaterial clone = new LaMaterial();
            clone.Name = this.Name;
            return clone;
        }
    }

    public class FirstMatrix
    {
        public string Name;
        public Matrix44 Matrix;
    }

    /// <summary>
    /// Pairs a corner index on this shell with the nearest corner index on a target shell, as
    /// recorded by LaShell.ConnectShell.
    /// </summary>
    public struct SConnect
    {
        public int SelfID;
        public int TargetID;
        public SConnect(int i, int iT)
        {
            SelfID = i;
            TargetID = iT;
        }
    }

    public class ShellEnvlData
    {
        public List<EnvlNodeData> EnvlNodes = new List<EnvlNodeData>();
        public List<FirstMatrix> FirstMatrices = new List<FirstMatrix>();
    }
}
