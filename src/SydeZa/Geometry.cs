/*
 * Holds one mesh's vertex positions as they move through a deformation pipeline: rest Positions,
 * per-frame m_positionDeformed, the scratch buffer m_positionTmp and the render-space
 * m_positionForRender. UpdateEnvl skins the deformed positions against skeleton nodes,
 * UpdateMoveVertex adds per-vertex offsets, UpdateTransform applies the model's global matrix, and
 * UpdatePositionForRender produces the final render copy. The protected steps are meant to be
 * driven by derived classes. Selections, point clusters and the move-vertex offsets all index into
 * these same arrays, so each of them must keep the length of Positions.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace SydeZa
{
    public class Geometry
    {
        /// <summary>
        /// Indices into Positions and m_positionDeformed. It starts empty so that the selection
        /// centre and new clusters work before any selection is made.
        /// </summary>
        private int[] m_selectPoints = new int[0];
        private EnvlSet m_envlSet = new EnvlSet();
        private ReferencePose m_refPose = new ReferencePose();
        private List<PointCluster> m_pointCluster = new List<PointCluster>();

        public string Name;
        public Float3[] Positions;
        /// <summary>
        /// Accumulation buffer for UpdateEnvl. It is not allocated in this class and must hold at
        /// least VertexNum entries before skinning runs.
        /// </summary>
        internal Float3[] m_positionTmp;
        internal Float3[] m_positionDeformed;
        private Float3[] m_positionForRender;
        private EnvlNodeData[] m_envlNode;
        private EnvlVertex[] m_envlVertex;

        /// <summary>
        /// Gates every move-vertex step. Nothing in this class sets it to true; because it is
        /// protected, derived classes can raise it, while ApplyMoveVertex and RemoveMoveVertex
        /// lower it.
        /// </summary>
        protected bool m_existMoveVertex;
        /// <summary>
        /// Per-vertex offsets indexed like Positions. They are added on top of the deformed
        /// positions until they are baked in or discarded.
        /// </summary>
        private Float3[] m_moveVertex;

        public Float3[] PositionForRender
        {
            get { return this.m_positionForRender; }
            set { this.m_positionForRender = value; }
        }
        public int[] SelectPoints
        {
            get { return this.m_selectPoints; }
            set { this.m_selectPoints = value; }
        }

        public EnvlNodeData[] EnvelopeNode
        {
            get { return this.m_envlNode; }
            set { this.m_envlNode = value; }
        }

        public EnvlSet EnvlSet
        {
            get { return this.m_envlSet; }
        }

        public EnvlVertex[] EnvelopeVertex
        {
            get { return this.m_envlVertex; }
            set { this.m_envlVertex = value; }
        }

        public virtual int VertexNum
        {
            get { return this.Positions.Length; }
        }

        public Float3[] PositionDeformed
        {
            get { return this.m_positionDeformed; }
            set { this.m_positionDeformed = value; }
        }

        public ReferencePose RefPose
        {
            get { return this.m_refPose; }
        }

        public List<PointCluster> PointClusters
        {
            get { return this.m_pointCluster; }
        }

        /// <summary>
        /// Linear search that returns the first cluster with an equal name, or null when none
        /// matches.
        /// </summary>
        public PointCluster FindPointCluster(string name)
        {
            foreach (PointCluster clus in m_pointCluster)
            {
                if (name == clus.Name)
                {
                    return clus;
                }
            }
            return null;
        }

        public PointCluster AddPointCluster(string name)
        {
            PointCluster clus = new PointCluster();
            clus.Name = name;
            // Copies the selection so that later selection changes do not alter this cluster's
            // indices.
            clus.Indices = SelectPoints.ToArray();
            m_pointCluster.Add(clus);
            return clus;
        }

        public void OverridePointCluster(PointCluster clus)
        {
            clus.Indices = SelectPoints.ToArray();
        }

        public void RemovePointCluster(PointCluster clus)
        {
            m_pointCluster.Remove(clus);
        }

        public void ResetPuruPuru()
        {
            foreach (PointCluster clus in m_pointCluster)
            {
                if (clus.PuruPuru != null)
                {
                    clus.PuruPuru.Reset();
                }
            }
        }

        /// <summary>
        /// With no points selected, num is 0 and the centre is Float3.Zero.
        /// </summary>
        public Float3 SelectTagCenter
        {
            get
            {
                Float3 ret = Float3.Zero;
                int num = SelectPoints.Count();
                for (int i=0;i<num;i++ )
                {
                    // Averages deformed positions, not rest positions: selected points at (0,0,0)
                    // and (2,4,0) give (1,2,0).
                    ret += m_positionDeformed[this.SelectPoints[i]];
                }
                if (num > 0)
                    ret /= num;
                return ret;
            }
        }

        public bool IsExistMoveVertex
        {
            get { return m_existMoveVertex; }
        }
        public bool IsExistMoveVertexDetail
        {
            // True only when the flag is set and at least one offset is longer than 1e-7, so an
            // all-zero offset array reads as no movement even with the flag raised.
            get
            {
                if (m_existMoveVertex)
                {
                    foreach (var v in m_moveVertex)
                    {
                        if (v.Length() > 0.0000001f)
                            return true;
                    }
                }
                return false;
            }
        }
        public Float3[] MoveVertex
        {
            get { return m_moveVertex; }
            set { m_moveVertex = value; }
        }

        /// <summary>
        /// Zeroes the offsets but leaves m_existMoveVertex unchanged; m_moveVertex must already be
        /// allocated.
        /// </summary>
        public void ResetMoveVertex()
        {
            int num = m_moveVertex.Length;
            for (int i = 0; i < num; i++)
            {
                m_moveVertex[i] = Float3.Zero;
            }
        }

        /// <summary>
        /// Adds the offsets to the deformed positions, so it must run after those have been filled
        /// for the frame; calling it twice in one frame adds the offsets twice.
        /// </summary>
        protected void UpdateMoveVertex()
        {
            if (m_existMoveVertex)
            {
                int num = Positions.Length;
                for (int i = 0; i < num; i++)
                {
                    m_positionDeformed[i] += m_moveVertex[i];
                }
            }
        }

        /// <summary>
        /// Bakes the offsets into the rest positions, then clears both the offsets and the flag, so
        /// the shape keeps the movement while later frames add nothing extra.
        /// </summary>
        public void ApplyMoveVertex()
        {
            if (m_existMoveVertex)
            {
                int num = Positions.Length;
                for (int i = 0; i < num; i++)
                {
                    Positions[i] += m_moveVertex[i];
                }
                // reset
                m_existMoveVertex = false;
                for (int i = 0; i < num; i++)
                {
                    m_moveVertex[i] = Float3.Zero;
                }
            }
        }

        /// <summary>
        /// Discards the offsets without touching Positions, unlike ApplyMoveVertex.
        /// </summary>
        public void RemoveMoveVertex()
        {
            if (m_existMoveVertex)
            {
                m_existMoveVertex = false;
                int num = Positions.Length;
                for (int i = 0; i < num; i++)
                {
                    m_moveVertex[i] = Float3.Zero;
                }
            }
        }

        /// <summary>
        /// Returns the first envelope node whose Name matches, or null; EnvelopeNode must be
        /// non-null.
        /// </summary>
        public EnvlNodeData FindEnvlNode(string name)
        {
            foreach (var envl in m_envlNode)
            {
                if (envl.Name == name)
                {
                    return envl;
                }
            }
            return null;
        }

        /// <summary>
        /// Skins the deformed positions: each envelope contributes its node's transform, weighted
        /// per vertex and scaled by weight, and the sum replaces m_positionDeformed. With weight 1
        /// and a vertex bound to two nodes at 0.3 and 0.7, the result is 0.3 of the first transform
        /// plus 0.7 of the second. Vertices that no envelope names end at the origin, because the
        /// buffer is cleared and nothing is added to them.
        /// </summary>
        public void UpdateEnvl(Skeleton skel, float weight)
        {
            if (this.EnvelopeNode != null && this.EnvelopeNode.Length > 0)
            {
                // Inverse of skeleton node 0's global matrix, so results are expressed relative to
                // that node rather than in world space.
                Matrix44 mat = Matrix44.Invert(skel.GetGlobalMatrix(0));
                Matrix44 tmp;
                int vertNum = this.Positions.Count();

                // The sums must start at zero because each envelope adds to them with +=.
                Array.Clear(m_positionTmp, 0, vertNum);

                foreach (var envl in this.EnvelopeNode)
                {
                    SkeletonNode node = envl.SkelNode;
                    if (node != null)
                    {
                        // Built once per envelope and reused for all of that envelope's weighted
                        // vertices.
                        tmp = envl.InvMatrix * node.GlobalMatrix * mat;

                        WeightIndex[] wi = envl.WeightIndices;
                        int num = envl.WeightIndices.Length;
                        for (int i = 0; i < num; i++)
                        {
                            // 頂点のデフォーム結果の蓄積
                            int idx = wi[i].Index;
                            Float3 def;
                            // Reads from m_positionDeformed while writing to m_positionTmp, so
                            // every envelope transforms the same input even when several touch one
                            // vertex.
                            Float3.Transform(ref m_positionDeformed[idx], ref tmp, out def);
                            m_positionTmp[idx] += def * wi[i].Weight * weight;
                        }
                    }
                }
                // Copied back only after every envelope has been summed.
                m_positionTmp.CopyTo(m_positionDeformed, 0);
            }
        }

        /// <summary>
        /// Rebuilds the per-vertex envelope table only when envelope nodes exist; otherwise the
        /// previous EnvelopeVertex is kept.
        /// </summary>
        public void CalcEnvelopeVertex()
        {
            if (EnvelopeNode != null && EnvelopeNode.Length > 0)
            {
                this.EnvelopeVertex = EnvlVertex.Create(this.Positions.Length, this.EnvelopeNode);
            }
        }

        /// <summary>
        /// Returns the node with the largest weight on this vertex. On ties the first one found
        /// wins, and a vertex with no positive weight gives null.
        /// </summary>
        public SkeletonNode GetVertexDeformedNode(int index)
        {
            float weightMax = 0.0f;
            SkeletonNode node = null;
            foreach (var envl in this.EnvelopeNode)
            {
                foreach (var wi in envl.WeightIndices)
                {
                    if (wi.Index == index && weightMax < wi.Weight)
                    {
                        weightMax = wi.Weight;
                        node = envl.SkelNode;
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// Moves the deformed positions into the model's global space in place; the identity check
        /// skips the per-vertex loop when nothing would change.
        /// </summary>
        protected void UpdateTransform(AtModel atModel)
        {
            Matrix44 mat = atModel.GlobalMatrix;
            if (!MatrixUtil.IsIdentity(ref mat))
            {
                int num = m_positionDeformed.Length;
                for (int i = 0; i < num; i++)
                {
                    Float3.Transform(ref m_positionDeformed[i], ref mat, out m_positionDeformed[i]);
                }
            }
        }

        /// <summary>
        /// Reallocates the render buffer only when its length no longer matches VertexNum, then
        /// overwrites every entry with the deformed position transformed by matChar, leaving
        /// m_positionDeformed untouched.
        /// </summary>
        public void UpdatePositionForRender(Matrix44 matChar)
        {
            if (m_positionForRender == null || m_positionForRender.Length != VertexNum)
            {
                // ToArray here only sizes the buffer; the loop below replaces each value.
                this.m_positionForRender = m_positionDeformed.ToArray();
            }

            int num = VertexNum;
            for (int i = 0; i < num; i++)
            {
                this.m_positionForRender[i] = Float3.Transform(m_positionDeformed[i], matChar);
            }
        }
    }
}
