// Stand-in for the Unity engine: mesh data; arrays are copied in and out as the engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        List<int[]> m_Indices = new List<int[]> { new int[0] };
        List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        Bounds m_Bounds;

        static T[] Copy<T>(T[] a)
        {
            return a == null ? new T[0] : (T[])a.Clone();
        }

        public Vector3[] vertices
        {
            get { return Copy(m_Vertices); }
            set { m_Vertices = Copy(value); }
        }

        public Vector3[] normals
        {
            get { return Copy(m_Normals); }
            // Unity refuses normals, uv or colors whose length differs from the vertex count.
            // These setters store arrays of any length.
            set { m_Normals = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return Copy(m_UV); }
            set { m_UV = Copy(value); }
        }

        public Color[] colors
        {
            get { return Copy(m_Colors); }
            set { m_Colors = Copy(value); }
        }

        public Color32[] colors32
        {
            get
            {
                var a = new Color32[m_Colors.Length];
                for (int i = 0; i < a.Length; i++)
                    a[i] = m_Colors[i];
                return a;
            }
            set
            {
                m_Colors = new Color[value == null ? 0 : value.Length];
                for (int i = 0; i < m_Colors.Length; i++)
                    m_Colors[i] = value[i];
            }
        }

        public Matrix4x4[] bindposes
        {
            get { return Copy(m_Bindposes); }
            set { m_Bindposes = Copy(value); }
        }

        public BoneWeight[] boneWeights
        {
            get { return Copy(m_BoneWeights); }
            set { m_BoneWeights = Copy(value); }
        }

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        public int subMeshCount
        {
            get { return m_Indices.Count; }
            set
            {
                while (m_Indices.Count < value)
                {
                    m_Indices.Add(new int[0]);
                    m_Topologies.Add(MeshTopology.Triangles);
                }
                if (m_Indices.Count > value)
                {
                    m_Indices.RemoveRange(value, m_Indices.Count - value);
                    m_Topologies.RemoveRange(value, m_Topologies.Count - value);
                }
            }
        }

        /// <summary>The triangles of every submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_Indices.Count; i++)
                {
                    if (m_Topologies[i] == MeshTopology.Triangles)
                        all.AddRange(m_Indices[i]);
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            // Unity's SetTriangles recalculates the bounds by default. Here m_Bounds is left as it
            // was, so call RecalculateBounds after changing triangles if bounds matter.
            SetIndices(triangles, MeshTopology.Triangles, submesh);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            // Unity rejects an index array whose length is not a multiple of 3 or whose indices
            // point past the vertex array. This stub stores any array, so a bad index only shows
            // later, as an IndexOutOfRangeException in RecalculateNormals or
            // MeshCollider.Intersect.
            m_Indices[submesh] = Copy(indices);
            m_Topologies[submesh] = topology;
        }

        public int[] GetIndices(int submesh)
        {
            return Copy(m_Indices[submesh]);
        }

        internal int TriangleIndexCount()
        {
            int n = 0;
            for (int i = 0; i < m_Indices.Count; i++)
            {
                if (m_Topologies[i] == MeshTopology.Triangles)
                    n += m_Indices[i].Length;
            }
            return n;
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_UV = new Vector2[0];
            m_Colors = new Color[0];
            m_BoneWeights = new BoneWeight[0];
            m_Indices = new List<int[]> { new int[0] };
            m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
            m_Bounds = new Bounds();
        }

        /// <summary>Each vertex gets the sum of its triangles' normals weighted by their areas.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_Indices.Count; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles)
                    continue;
                var t = m_Indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var a = m_Vertices[t[i]];
                    var f = Vector3.Cross(m_Vertices[t[i + 1]] - a, m_Vertices[t[i + 2]] - a);
                    n[t[i]] += f;
                    n[t[i + 1]] += f;
                    n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds();
                return;
            }
            var min = m_Vertices[0];
            var max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// In Unity this is only a hint for how vertex buffers are kept, with no visible effect on
        /// the mesh data, so the empty body changes nothing that callers can read.
        /// </summary>
        public void MarkDynamic()
        {
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh();
            copy.m_Vertices = Copy(m_Vertices);
            copy.m_Normals = Copy(m_Normals);
            copy.m_UV = Copy(m_UV);
            copy.m_Colors = Copy(m_Colors);
            copy.m_Bindposes = Copy(m_Bindposes);
            copy.m_BoneWeights = Copy(m_BoneWeights);
            copy.m_Indices = new List<int[]>();
            foreach (var i in m_Indices)
                copy.m_Indices.Add(Copy(i));
            copy.m_Topologies = new List<MeshTopology>(m_Topologies);
            copy.m_Bounds = m_Bounds;
            return copy;
        }

        /// <summary>The sphere of GameObject.CreatePrimitive: radius 0.5, 24 segments, 16 rings.</summary>
        internal static Mesh Sphere()
        {
            const int seg = 24, rings = 16;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            for (int r = 0; r <= rings; r++)
            {
                float th = Mathf.PI * r / rings;
                // Sin(PI) is not 0 in floats: the bottom pole is one point, as the top is.
                float sin = r == rings ? 0f : Mathf.Sin(th);
                for (int s = 0; s <= seg; s++)
                {
                    float ph = 2f * Mathf.PI * s / seg;
                    v.Add(new Vector3(sin * Mathf.Cos(ph), Mathf.Cos(th), sin * Mathf.Sin(ph)) * 0.5f);
                    uv.Add(new Vector2((float)s / seg, 1f - (float)r / rings));
                }
            }
            var t = new List<int>();
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    int a = r * (seg + 1) + s, b = a + seg + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            var m = new Mesh();
            m.m_Vertices = v.ToArray();
            m.m_UV = uv.ToArray();
            m.SetTriangles(t.ToArray(), 0);
            // Each normal points out from the centre, the poles' too, which no face of their own gives.
            m.m_Normals = v.ConvertAll(p => p.normalized).ToArray();
            m.RecalculateBounds();
            return m;
        }
    }
}
