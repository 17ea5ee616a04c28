/*
 * A control-mesh shell that can be built from a polygon mesh, deep-copied, and linked to other
 * shells. CreateFromPolygonMesh fills the base and deformed positions, shapes and shape weights
 * from the mesh, and Clone copies arrays so the copy can be edited independently. ConnectShell
 * matches each corner point to the nearest corner of another visible shell and stores the pairs
 * per target model in m_connectData. Both builders finish by calling InitFirstVertex and then
 * MakeTangentEdge, after all arrays are in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SydeZa;

namespace SydeZa
{
    public class LaShell : ControlMesh
    {
        /// <summary>
        /// Keyed by target model; each list holds self-corner to target-corner pairs, appended by
        /// ConnectShell.
        /// </summary>
        private Dictionary<AtModel, List<SConnect>> m_connectData = new Dictionary<AtModel, List<SConnect>>();

        public LaShell()
        {
        }

        public Dictionary<AtModel, List<SConnect>> ConnectData
        {
            get { return this.m_connectData; }
        }

        /// <summary>
        /// Positions, PositionDeformed, Normals, FaceVertNum and PositionIndex must be non-null;
        /// the other arrays are copied only when present. Connect data is not copied, so the clone
        /// starts unlinked.
        /// </summary>
        public LaShell Clone()
        {
            LaShell clone = new LaShell();
            clone.Name = this.Name;
            clone.Positions = this.Positions.ToArray();
            clone.PositionDeformed = this.PositionDeformed.ToArray();
            clone.Normals = this.Normals.ToArray();
            if (UV != null)
            {
                clone.UV = this.UV.ToArray();
            }
            
            // Each shape is cloned rather than shared, so editing the clone's shapes leaves this
            // shell's shapes alone.
            clone.ShapeList = new List<IndexedShapeData>();
            if(ShapeList != null)
            {
                foreach(var sl in ShapeList)
                {
                    clone.ShapeList.Add(sl.Clone());
                }
            }

            if (EnvelopeNode != null)
            {
                clone.EnvelopeNode = new EnvlNodeData[EnvelopeNode.Length];
                for (int i = 0; i < EnvelopeNode.Length; i++)
                {
                    clone.EnvelopeNode[i] = EnvelopeNode[i].Clone();
                }
            }

            clone.FaceVertNum = FaceVertNum.ToArray();
            clone.PositionIndex = this.PositionIndex.ToArray();
            if (m_normalIdx != null)
            {
                clone.m_normalIdx = this.m_normalIdx.ToArray();
            }
            if (m_uvIdx != null)
            {
                clone.m_uvIdx = this.m_uvIdx.ToArray();
            }
            clone.NormalizedTangent = this.NormalizedTangent;
            clone.NormalizedDepth = this.NormalizedDepth;
            clone.TangentType = this.TangentType;

            clone.ConnectTarget = this.ConnectTarget;

            if (EdgeIndex != null)
            {
                clone.EdgeIndex = EdgeIndex.ToArray();
            }
            if (EdgeFlag != null)
            {
                clone.EdgeFlag = EdgeFlag.ToArray();
            }
            if (EdgeFlagIndex != null)
            {
                clone.EdgeFlagIndex = EdgeFlagIndex.ToArray();
            }
            if (DirUEdge != null)
            {
                clone.DirUEdge = DirUEdge.ToArray();
            }

            // Called last so that they run on the clone's copied arrays.
            clone.InitFirstVertex();
            clone.MakeTangentEdge();
            return clone;
        }

        /// <summary>
        /// For each corner of this shell, scans every corner of every other visible shell and keeps
        /// the single nearest one. A pair is stored only if its distance is strictly below
        /// connectLength: with connectLength 0.1, a nearest corner at 0.05 is linked but one at
        /// exactly 0.1 is not. Results are appended, so calling this again adds further pairs
        /// without removing old ones.
        /// </summary>
        public void ConnectShell(List<AtModel> shells, AtModel.EConnectionType connectType, float connectLength)
        {
            Float3[] mypos = null;
            // The first part of the mode picks this shell's positions: Base uses rest Positions
            // and Current uses PositionDeformed. BasePosition and CurrentPosition use the same set
            // for both sides.
            switch (connectType)
            {
                case AtModel.EConnectionType.BasePosition:
                case AtModel.EConnectionType.BaseToCurrentPosition:
                    mypos = Positions;
                    break;
                case AtModel.EConnectionType.CurrentPosition:
                case AtModel.EConnectionType.CurrentToBasePosition:
                    mypos = PositionDeformed;
                    break;
            }
            foreach (var my in CornerPoint)
            {
                Float3 v = mypos[my];
                float mostLength = float.MaxValue;
                AtModel tShell = null;
                int tidx = 0;

                foreach (var shell in shells)
                {
                    if (shell.Visibility.Value)
                    {
                        LaShell ls = shell.Shell;

                        // Skips the shell itself so that its corners are not matched against
                        // themselves.
                        if (this != ls)
                        {
                            Float3[] tpos = null;
                            // The target side follows the second part of the mode: BaseToCurrent
                            // compares rest self positions against deformed target positions, and
                            // CurrentToBase does the reverse.
                            switch (connectType)
                            {
                                case AtModel.EConnectionType.BasePosition:
                                case AtModel.EConnectionType.CurrentToBasePosition:
                                    tpos = ls.Positions;
                                    break;
                                case AtModel.EConnectionType.CurrentPosition:
                                case AtModel.EConnectionType.BaseToCurrentPosition:
                                    tpos = ls.PositionDeformed;
                                    break;
                            }
                            foreach (var t in shell.Shell.CornerPoint)
                            {
                                Float3 pos = tpos[t];
                                // The plain distance, so connectLength is compared in the same
                                // units as positions.
                                float dist = (pos - v).Length();
                                // The strict comparison keeps the first corner found when two are
                                // equally close.
                                if (dist < mostLength)
                                {
                                    mostLength = dist;
                                    tShell = shell;
                                    tidx = t;
                                }
                            }
                        }
                    }
                }

                if (tShell != null && mostLength < connectLength)
                {
                    List<SConnect> sl;
                    SConnect sc;
                    sc.SelfID = my;
                    sc.TargetID = tidx;
                    // Creates the list for a target model on its first use.
                    if (m_connectData.TryGetValue(tShell, out sl))
                    {
                        sl.Add(sc);
                    }
                    else
                    {
                        sl = new List<SConnect>();
                        sl.Add(sc);
                        m_connectData.Add(tShell, sl);
                    }
                }
            }
        }

        public void UpdateConnect()
        {
        }

        /// <summary>
        /// MakeEdge runs on the source mesh first, so the mesh itself is changed before its data is
        /// read.
        /// </summary>
        public static LaShell CreateFromPolygonMesh(PolygonMesh mesh)
        {
            mesh.MakeEdge();
            LaShell la = new LaShell();
            la.Name = mesh.Name;
            la.SetDataSource(mesh);
            la.ConnectTarget = string.Empty;
            // A copy, so deforming the shell does not move the mesh's positions.
            la.PositionDeformed = mesh.Positions.ToArray<Float3>();
            la.MakeEdgeIndex();
            la.PointClusters.Clear();

            if (mesh.ShapeList != null)
            {
                // The shape list is shared with the mesh, not copied.
                la.ShapeList = mesh.ShapeList;
            }

            // Pads the shape weights with zeros so there is one per shape: 2 existing weights and
            // 5 shapes add 3 zeros. Weights beyond the shape count are kept.
            if (la.ShapeList != null)
            {
                ShapeWeight sw = la.ShapeWeight;
                if (sw.Weights != null)
                {
                    for (int i = sw.Weights.Count; i < la.ShapeList.Count(); i++)
                    {
                        sw.Weights.Add(new FloatObj(0));
                    }
                }
                else
                {
                    sw.Weights = new List<FloatObj>();
                    for (int i = 0; i < la.ShapeList.Count(); i++)
                    {
                        sw.Weights.Add(new FloatObj(0));
                    }
                }
            }

            la.InitFirstVertex();
            la.MakeTangentEdge();
            return la;
        }
    }
}
