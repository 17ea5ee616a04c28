/*
 * Reads a character description tree, given either as XmlNode or as XmlTreeBinary.Node, into
 * shells, cloth rigs, curve effectors and per-mesh vertex deformation data. Every reader has two
 * overloads: the XmlNode one parses element text through XmlUtil, and the binary one casts each
 * node's already typed Value. Load routes ShellInfo children through ReadShellInfo to the shell,
 * cloth and curve-effector readers, and routes Mesh/TriangleMesh/LaVertices to ReadLaVertices. All
 * results go into shared objects: m_context.Shells, ListCE and DicShapeParam, the skeleton's nodes
 * and ClothSetList, and the MeshDeform entries passed to Load. Document order matters, because
 * cloth warps and curve effectors look up shells by name among those already read.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using XmlTreeBinary = SydeZa.XmlTreeBinary;
using CSHelper = SydeZa;
using env = SydeZa;

namespace SydeZa
{
    /// <summary>
    /// Keeps references to the skeleton and the model context it fills, plus the mesh-deform list
    /// from the latest Load call. Nothing is returned except through these objects, so one loader
    /// can be reused with each Load replacing m_meshDeform.
    /// </summary>
    public class ShellLoader
    {
        /// <summary>
        /// Receives every shell read, every curve effector created and every shape parameter
        /// registered; FindShell searches its Shells list.
        /// </summary>
        private ModelContext m_context;
        /// <summary>
        /// Shells are parented to its nodes, skin nodes and collision parents are resolved by name
        /// against it, and it gains one new cloth node per grid cell in ReadClothSkeleton.
        /// </summary>
        private Skeleton m_skel;
        /// <summary>
        /// Assigned at the start of each Load and searched by FindMeshDeform; it stays null until
        /// the first Load call, so ReadLaVertices is only reachable through Load.
        /// </summary>
        private List<MeshDeform> m_meshDeform;

        /// <summary>
        /// Stores both references as given; later reading writes into these same objects.
        /// </summary>
        public ShellLoader(Skeleton skel, ModelContext c)
        {
            m_skel = skel;
            m_context = c;
        }

        /// <summary>
        /// Linear search on an exact, case-sensitive name match. With duplicate names the first
        /// entry wins, and a null result makes ReadLaVertices skip that mesh.
        /// </summary>
        private MeshDeform FindMeshDeform(string s)
        {
            foreach (var a in m_meshDeform)
            {
                if (a.Name == s) return a;
            }
            return null;
        }

        /// <summary>
        /// Looks only at direct children of the root and ignores any name other than ShellInfo and
        /// Mesh. It returns true in every path that finishes; bad input surfaces as an exception
        /// from the readers instead.
        /// </summary>
        public bool Load(XmlNode nodeCharRoot, List<MeshDeform> meshDeformList)
        {
            // Set before the walk so that FindMeshDeform, called from ReadLaVertices further down,
            // searches this call's list.
            m_meshDeform = meshDeformList;
            foreach (XmlNode node in nodeCharRoot.ChildNodes)
            {
                if (node.Name == "ShellInfo")
                {
                    // Shell information
                    ReadShellInfo(node);
                }
                else if (node.Name == "Mesh")
                {
                    // Mesh data lives two levels deeper than ShellInfo: each TriangleMesh child is
                    // checked for LaVertices children, and other children are passed over.
                    foreach (XmlNode meshChild in node.ChildNodes)
                    {
                        if (meshChild.Name == "TriangleMesh")
                        {
                            foreach (XmlNode triMeshChild in meshChild.ChildNodes)
                            {
                                if (triMeshChild.Name == "LaVertices")
                                {
                                    // The mesh name comes from the lowercase "name" attribute of
                                    // the enclosing TriangleMesh, not from LaVertices itself.
                                    // XmlAttributeCollection returns null for a missing attribute,
                                    // so a TriangleMesh without it throws here on .Value.
                                    ReadLaVertices(meshChild.Attributes["name"].Value, triMeshChild);
                                }
                            }
                        }
                    }
                }
            }
            // Always true once the walk finishes.
            return true;
        }

        /// <summary>
        /// Binary-tree twin of the XmlNode Load: same routing, same attribute use, same result.
        /// </summary>
        public bool Load(XmlTreeBinary.Node nodeCharRoot, List<MeshDeform> meshDeformList)
        {
            m_meshDeform = meshDeformList;

            foreach (XmlTreeBinary.Node node in nodeCharRoot.ChildNodes)
            {
                if (node.Name == "ShellInfo")
                {
                    // Shell information
                    ReadShellInfo(node);
                }
                else if (node.Name == "Mesh")
                {
                    foreach (XmlTreeBinary.Node meshChild in node.ChildNodes)
                    {
                        if (meshChild.Name == "TriangleMesh")
                        {
                            foreach (XmlTreeBinary.Node triMeshChild in meshChild.ChildNodes)
                            {
                                if (triMeshChild.Name == "LaVertices")
                                {
                                    // As in the XmlNode overload, the name is the "name" attribute
                                    // of the TriangleMesh parent, and it picks which MeshDeform
                                    // receives the data.
                                    ReadLaVertices(meshChild.Attributes["name"].Value, triMeshChild);
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Children are processed strictly in document order. That order is a dependency: ReadWarp
        /// and ReadCurveEffector look up shells among those ReadShell has already added, so a Shell
        /// after the Clothes or CurveEffectors that name it is not found.
        /// </summary>
        private void ReadShellInfo(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Shell":
                        ReadShell(child);
                        break;

                    case "Clothes":
                        ReadClothes(child);
                        break;

                    case "CurveEffectors":
                        ReadCurveEffectors(child);
                        break;

                    // MeshLinks and LaVertices are matched but nothing is read here; per-mesh
                    // LaVertices data is read only through the Mesh branch of Load.
                    case "MeshLinks":
                        break;

                    case "LaVertices":
                        break;
                }
            }
        }

        /// <summary>
        /// Binary twin of ReadShellInfo with the same dispatch and the same order dependency.
        /// </summary>
        private void ReadShellInfo(XmlTreeBinary.Node node)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Shell":
                        ReadShell(child);
                        break;

                    case "Clothes":
                        ReadClothes(child);
                        break;

                    case "CurveEffectors":
                        ReadCurveEffectors(child);
                        break;

                    case "MeshLinks":
                        break;

                    case "LaVertices":
                        break;
                }
            }

        }

        /// <summary>
        /// Builds one AtModel with a fresh LaShell of the same name, gathers geometry, transform,
        /// flags, shapes and skinning from the children, then feeds it all to the shell and
        /// registers it in m_context.Shells. Positions, Normals, UV, FaceVertexNum,
        /// PositionIndices, NormalIndices and UVIndices must all be present, since each starts null
        /// and has ToArray called on it after the loop.
        /// </summary>
        private void ReadShell(XmlNode node)
        {
            var shellModel = new AtModel(m_skel);
            shellModel.Name = node.Attributes["Name"].Value;
            shellModel.Shell = new LaShell();
            shellModel.Shell.Name = shellModel.Name;

            // Each geometry list stays null until its element is seen; if an element appears
            // twice, the later one replaces the earlier list.
            List<UnityEngine.Vector3> positionList = null;
            List<UnityEngine.Vector3> normalList = null;
            List<UnityEngine.Vector2> uvList = null;
            List<int> vertexNumList = null;
            List<int> p_IndexList = null;
            List<int> n_IndexList = null;
            List<int> uv_IndexList = null;
            // Shape and skin lists start empty, so a shell without Shape or Skinning elements
            // still passes empty collections to SetDataSource.
            List<IndexedShapeData> shapeList = new List<IndexedShapeData>();
            List<EnvlNodeData> envlList = new List<EnvlNodeData>();

            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Scaling":
                        // Scaling, Rotation and Translation are written into the model's transform
                        // as soon as they are read, so their order among the children does not
                        // matter.
                        shellModel.Transform.Scaling.Value = XmlUtil.ReadVector3(child);
                        break;

                    case "Rotation":
                        shellModel.Transform.Rotation.Value = XmlUtil.ReadVector3(child);
                        break;

                    case "Translation":
                        shellModel.Transform.Translation.Value = XmlUtil.ReadVector3(child);
                        break;

                    case "Positions":
                        IndexType tmp;
                        positionList = XmlUtil.ReadVector3Array(child, out tmp);
                        break;
                    case "Normals":
                        IndexType tmp1;
                        normalList = XmlUtil.ReadVector3Array(child, out tmp1);
                        break;
                    case "UV":
                        IndexType tmp2;
                        uvList = XmlUtil.ReadVector2Array(child, out tmp2);
                        break;
                    case "FaceVertexNum":
                        vertexNumList = XmlUtil.ReadIntArray(child);
                        break;
                    case "PositionIndices":
                        p_IndexList = XmlUtil.ReadIntArray(child);
                        break;
                    case "NormalIndices":
                        n_IndexList = XmlUtil.ReadIntArray(child);
                        break;
                    case "UVIndices":
                        uv_IndexList = XmlUtil.ReadIntArray(child);
                        break;
                    case "Visibility":
                        shellModel.Visibility.Value = XmlUtil.ReadBool(child);
                        break;
                    case "IsConnectVertex":
                        shellModel.IsConnectVertex.Value = XmlUtil.ReadBool(child);
                        break;
                    case "Parent":
                        // The parent is looked up by the element text and the result is used at
                        // once, so the named node must already exist in the skeleton. A shell with
                        // no Parent element is not attached to any node here.
                        var parentNode = m_skel.FindNode(child.InnerText);
                        parentNode.AddChild(shellModel);
                        break;
                    case "Shape":
                        // Each Shape element adds a newly constructed IndexedShapeData together
                        // with a zero weight, so shapeList and ShapeWeight.Weights grow in step
                        // and the n-th weight belongs to the n-th shape. The element's own content
                        // is not read here.
                        var shape = new IndexedShapeData();
                        shapeList.Add(shape);
                        shellModel.Shell.ShapeWeight.Weights.Add(new FloatObj(0f)); ;
                        break;
                    case "Skinning":
                        // Only SkinNode children count. Each one becomes an EnvlNodeData named by
                        // its Name attribute and bound to the skeleton node of that name, which is
                        // stored even if the lookup finds nothing.
                        foreach (XmlNode skinChild in child.ChildNodes)
                        {
                            if (skinChild.Name == "SkinNode")
                            {
                                var envl = new EnvlNodeData();
                                envl.Name = skinChild.Attributes["Name"].Value;
                                envl.SkelNode = m_skel.FindNode(envl.Name);

                                int[] indices = null;
                                float[] weights = null;

                                foreach (XmlNode skinNodeChild in skinChild.ChildNodes)
                                {
                                    switch (skinNodeChild.Name)
                                    {
                                        case "RefPose":
                                            envl.RefPoseMatrix = XmlUtil.ReadMatrix(skinNodeChild);
                                            // The inverse of the reference pose is computed once
                                            // here and stored beside it, so it is ready whenever
                                            // the skin data is used.
                                            envl.InvMatrix = Matrix44.Invert(envl.RefPoseMatrix);
                                            break;
                                        case "Indices":
                                            indices = XmlUtil.ReadIntArray(skinNodeChild).ToArray();
                                            break;
                                        case "Weights":
                                            weights = XmlUtil.ReadSingleArray(skinNodeChild).ToArray();
                                            break;
                                    }
                                }

                                // Indices and Weights are paired by position, and the length comes
                                // from Indices. Both elements are needed, and Weights must be at
                                // least as long. For example, indices [3, 7] and weights [0.25,
                                // 0.75] give the pairs (3, 0.25) and (7, 0.75).
                                env.WeightIndex[] wiArray = new env.WeightIndex[indices.Length];
                                for (int i = 0; i < wiArray.Length; i++)
                                {
                                    wiArray[i].Index = indices[i];
                                    wiArray[i].Weight = weights[i];
                                }

                                envl.WeightIndices = wiArray;
                                envlList.Add(envl);
                            }
                        }
                        break;
                }
            }

            // Unity vectors are turned into Float3 and Float2 arrays here. Shapes and skin nodes
            // go in exactly as collected, in document order.
            shellModel.Shell.SetDataSource(Vector3Util.GetFloat3FromVector3Array(positionList.ToArray()),
                                          Vector3Util.GetFloat3FromVector3Array(normalList.ToArray()),
                                          Vector2Util.GetFloat2FromVector2Array(uvList.ToArray()),
                                          shapeList,
                                          envlList.ToArray());

            // The whole shell becomes a single polygon part named after the shell, taking the face
            // vertex counts and the three index arrays as read.
            shellModel.Shell.AddPolygonPart(shellModel.Name,
                                            vertexNumList.ToArray(),
                                            p_IndexList.ToArray(),
                                            n_IndexList.ToArray(),
                                            uv_IndexList.ToArray());

            // PositionDeformed starts as a separate array holding the rest positions.
            // ReadClothSkeleton places cloth nodes at PositionDeformed entries, so this must be
            // set before any cloth that uses this shell is read.
            shellModel.Shell.PositionDeformed = (Float3[])shellModel.Shell.Positions.Clone();
            // These edge and first-vertex setups run only after SetDataSource, AddPolygonPart and
            // PositionDeformed have given the shell its data.
            shellModel.Shell.MakeTangentEdge();
            shellModel.Shell.InitFirstVertex();
            shellModel.Shell.MakeEdge();

            // Once added, the shell can be found by FindShell and by m_context.FindShell for the
            // warps and curve effectors read later.
            m_context.Shells.Add(shellModel);
        }

        /// <summary>
        /// Binary twin of ReadShell. Values arrive already typed in each node's Value, so the casts
        /// must match the stored types exactly or they throw InvalidCastException.
        /// </summary>
        private void ReadShell(XmlTreeBinary.Node node)
        {
            var shellModel = new AtModel(m_skel);
            shellModel.Name = node.Attributes["Name"].Value;
            shellModel.Shell = new LaShell();
            shellModel.Shell.Name = shellModel.Name;

            List<UnityEngine.Vector3> positionList = null;
            List<UnityEngine.Vector3> normalList = null;
            List<UnityEngine.Vector2> uvList = null;
            List<int> vertexNumList = null;
            List<int> p_IndexList = null;
            List<int> n_IndexList = null;
            List<int> uv_IndexList = null;
            List<IndexedShapeData> shapeList = new List<IndexedShapeData>();
            List<EnvlNodeData> envlList = new List<EnvlNodeData>();

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Scaling":
                        // Value is cast to Float3, taken out through its vector3 member and turned
                        // back into the Float3 the transform property takes.
                        shellModel.Transform.Scaling.Value = (Float3)((CSHelper.Float3)child.Value).vector3;
                        break;

                    case "Rotation":
                        shellModel.Transform.Rotation.Value = (Float3)((CSHelper.Float3)child.Value).vector3;
                        break;

                    case "Translation":
                        shellModel.Transform.Translation.Value = (Float3)((CSHelper.Float3)child.Value).vector3;
                        break;

                    case "Positions":
                        // With `as`, a Value of another array type gives null, and the List
                        // constructor then throws ArgumentNullException rather than leaving the
                        // list null.
                        positionList = new List<UnityEngine.Vector3>(Vector3Util.ConvertVector3(child.Value as CSHelper.Float3[]));
                        break;

                    case "Normals":
                        normalList = new List<UnityEngine.Vector3>(Vector3Util.ConvertVector3(child.Value as CSHelper.Float3[]));
                        break;

                    case "UV":
                        uvList = new List<UnityEngine.Vector2>(Vector2Util.ConvertVector2(child.Value as CSHelper.Float2[]));
                        break;

                    case "FaceVertexNum":
                        vertexNumList = new List<int>(child.Value as int[]);
                        break;
                    case "PositionIndices":
                        p_IndexList = new List<int>(child.Value as int[]);
                        break;
                    case "NormalIndices":
                        n_IndexList = new List<int>(child.Value as int[]);
                        break;
                    case "UVIndices":
                        uv_IndexList = new List<int>(child.Value as int[]);
                        break;
                    case "Visibility":
                        // Booleans are stored as a byte, and any nonzero byte counts as true. The
                        // unboxing cast needs a boxed byte exactly, not an int or a bool.
                        shellModel.Visibility.Value = ((byte)child.Value) > 0;
                        break;
                    case "IsConnectVertex":
                        shellModel.IsConnectVertex.Value = ((byte)child.Value) > 0;
                        break;
                    case "Parent":
                        // The parent name is stored as a string Value; the node found must exist,
                        // since AddChild is called on it directly.
                        var parentNode = m_skel.FindNode(child.Value as string);
                        parentNode.AddChild(shellModel);
                        break;
                    case "Shape":
                        var shape = new IndexedShapeData();
                        shapeList.Add(shape);
                        shellModel.Shell.ShapeWeight.Weights.Add(new FloatObj(0f)); ;
                        break;
                    case "Skinning":
                        foreach (XmlTreeBinary.Node skinChild in child.ChildNodes)
                        {
                            if (skinChild.Name == "SkinNode")
                            {
                                var envl = new EnvlNodeData();
                                // The skin node name is still an attribute in the binary form,
                                // while its indices, weights and pose are typed Values of child
                                // nodes.
                                envl.Name = skinChild.Attributes["Name"].Value;
                                envl.SkelNode = m_skel.FindNode(envl.Name);

                                int[] indices = null;
                                float[] weights = null;

                                foreach (XmlTreeBinary.Node skinNodeChild in skinChild.ChildNodes)
                                {
                                    switch (skinNodeChild.Name)
                                    {
                                        case "RefPose":
                                            // RefPose is stored as a Matrix44 Value and inverted
                                            // here exactly as in the text reader.
                                            envl.RefPoseMatrix = (Matrix44)skinNodeChild.Value;
                                            envl.InvMatrix = Matrix44.Invert(envl.RefPoseMatrix);
                                            break;
                                        case "Indices":
                                            // The arrays are used as stored, with no copy, so this
                                            // EnvlNodeData shares them with the tree node.
                                            indices = skinNodeChild.Value as int[];
                                            break;
                                        case "Weights":
                                            weights = skinNodeChild.Value as float[];
                                            break;
                                    }
                                }

                                // Same positional pairing as the text reader: Indices sets the
                                // count, and Weights is read at the same positions.
                                env.WeightIndex[] wiArray = new env.WeightIndex[indices.Length];
                                for (int i = 0; i < wiArray.Length; i++)
                                {
                                    wiArray[i].Index = indices[i];
                                    wiArray[i].Weight = weights[i];
                                }

                                envl.WeightIndices = wiArray;
                                envlList.Add(envl);
                            }
                        }
                        break;
                }
            }

            shellModel.Shell.SetDataSource(Vector3Util.GetFloat3FromVector3Array(positionList.ToArray()),
                                           Vector3Util.GetFloat3FromVector3Array(normalList.ToArray()),
                                           Vector2Util.GetFloat2FromVector2Array(uvList.ToArray()),
                                           shapeList,
                                           envlList.ToArray());

            shellModel.Shell.AddPolygonPart(shellModel.Name,
                                            vertexNumList.ToArray(),
                                            p_IndexList.ToArray(),
                                            n_IndexList.ToArray(),
                                            uv_IndexList.ToArray());

            shellModel.Shell.PositionDeformed = (Float3[])shellModel.Shell.Positions.Clone();
            shellModel.Shell.MakeTangentEdge();
            shellModel.Shell.InitFirstVertex();
            shellModel.Shell.MakeEdge();

            // Registered last, after the shell has all its data, just as in the XmlNode overload.
            m_context.Shells.Add(shellModel);
        }

        /// <summary>
        /// Only Cloth children are read. Each one adds its own ClothSet to the skeleton.
        /// </summary>
        private void ReadClothes(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Cloth":
                        ReadCloth(child);
                        break;
                }
            }
        }
        private void ReadClothes(XmlTreeBinary.Node node)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Cloth":
                        ReadCloth(child);
                        break;
                }
            }
        }

        /// <summary>
        /// Registers the ClothSet with the skeleton before reading its children, then handles them
        /// in document order. Warp elements must come before ClothSkeleton, which sizes its grid
        /// from WarpList when it is reached, and CollisionGroup uses clothSet.Cloth, which only
        /// ReadClothSkeleton assigns.
        /// </summary>
        private void ReadCloth(XmlNode node)
        {
            var clothSet = new ClothSet();
            clothSet.Name = node.Attributes["Name"].Value;
            m_skel.ClothSetList.Add(clothSet);

            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "IsLoop":
                        // Only the exact text "True" turns looping on; "true" or "1" read as
                        // false.
                        clothSet.IsLoop = (child.InnerText == "True");
                        break;
                    case "Warp":
                        ReadWarp(child, clothSet);
                        break;
                    case "ClothSkeleton":
                        ReadClothSkeleton(child, clothSet);
                        break;
                    case "CollisionGroup":
                        ReadCollisionGroup(child, clothSet);
                        break;
                }
            }
        }

        private void ReadCloth(XmlTreeBinary.Node node)
        {
            var clothSet = new ClothSet();
            clothSet.Name = node.Attributes["Name"].Value;
            m_skel.ClothSetList.Add(clothSet);

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "IsLoop":
                        // The binary form stores IsLoop as a byte, and any nonzero value turns
                        // looping on.
                        clothSet.IsLoop = ((byte)child.Value) > 0;
                        break;
                    case "Warp":
                        ReadWarp(child, clothSet);
                        break;
                    case "ClothSkeleton":
                        ReadClothSkeleton(child, clothSet);
                        break;
                    case "CollisionGroup":
                        ReadCollisionGroup(child, clothSet);
                        break;
                }
            }
        }

        /// <summary>
        /// Linear search of the shells loaded so far; it returns the first name match, or null when
        /// none has that name yet.
        /// </summary>
        private AtModel FindShell(string name)
        {
            foreach (var shell in m_context.Shells)
            {
                if (shell.Name == name) return shell;
            }
            return null;
        }

        /// <summary>
        /// Adds one warp thread to the set, then fills its run-vertex indices and the shells they
        /// belong to. ReadClothSkeleton later reads both arrays at the same positions.
        /// </summary>
        private void ReadWarp(XmlNode node, ClothSet clothSet)
        {
            var warp = new ClothWarpThread();
            warp.Name = node.Attributes["Name"].Value;
            clothSet.WarpList.Add(warp);

            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "RunVertexIndex":
                        var indices = XmlUtil.ReadIntArray(child);
                        warp.RunVertexIndex = indices.ToArray();
                        break;
                    case "RunVertexMeshes":
                        List<AtModel> shellList = new List<AtModel>();
                        foreach (XmlNode meshChild in child.ChildNodes)
                        {
                            switch (meshChild.Name)
                            {
                                case "RunVertexMesh":
                                    // Names with no loaded shell are dropped rather than stored as
                                    // null, so every later mesh moves up one place in
                                    // RunVertexMesh.
                                    var shell = FindShell(meshChild.InnerText);
                                    if (shell != null) shellList.Add(shell);
                                    break;
                            }
                        }
                        // Only RunVertexMesh children are taken from RunVertexMeshes; the array
                        // keeps their document order.
                        warp.RunVertexMesh = shellList.ToArray();
                        break;
                }
            }
        }

        /// <summary>
        /// Binary twin of ReadWarp; the run-vertex indices and the mesh names come as whole arrays
        /// in Value instead of child elements.
        /// </summary>
        private void ReadWarp(XmlTreeBinary.Node node, ClothSet clothSet)
        {
            var warp = new ClothWarpThread();
            warp.Name = node.Attributes["Name"].Value;
            clothSet.WarpList.Add(warp);

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "RunVertexIndex":
                        warp.RunVertexIndex = child.Value as int[];
                        break;
                    case "RunVertexMeshes":
                        List<AtModel> shellList = new List<AtModel>();
                        // The names arrive as one string array; a null here, from a Value of
                        // another type, makes the foreach throw.
                        string[] names = child.Value as string[];
                        foreach (var name in names)
                        {
                            var shell = FindShell(name);
                            // As in the XmlNode form, unknown names are dropped, so the array can
                            // be shorter than the name list.
                            if (shell != null) shellList.Add(shell);
                        }
                        warp.RunVertexMesh = shellList.ToArray();
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a grid of cloth nodes whose column x is a warp and whose row y is a run-vertex
        /// position. Each cell gets a SkeletonCloth placed on a shell vertex, a MoveUnit tying it
        /// to that vertex and neighbour links for the cloth solver. The skeleton is then evaluated,
        /// a Cloth is created from the grid, collisions are set up from clothSet.Collisions, and
        /// chain-wide and per-node parameters are read from this same element.
        /// </summary>
        private void ReadClothSkeleton(XmlNode node, ClothSet clothSet)
        {
            // The width is the number of warps read so far and the height is the length of the
            // first warp's index array. At least one warp must exist, and every warp is read at
            // rows 0 to ycount - 1.
            int xcount = clothSet.WarpList.Count;
            int ycount = clothSet.WarpList[0].RunVertexIndex.Length;	//片方が入ってないと落ちるy=0。
            // Collects the Name attribute of every Node under each Woof, one list per Woof, in
            // document order.
            var names = new List<List<string>>();
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Woof":
                        var list = new List<string>();
                        names.Add(list);

                        foreach (XmlNode woofChild in child.ChildNodes)
                        {
                            switch (woofChild.Name)
                            {
                                case "Node":
                                    list.Add(woofChild.Attributes["Name"].Value);
                                    break;
                            }
                        }
                        break;
                }
            }

            // This must stay equal to the collision data name set in InitClothCollision, since it
            // is the name this cloth part is given for its collisions.
            string useColi = "coli";

            // skeleton
            var cpData = new ClothPartData();
            // Each pass builds one row: one ClothWoofData holding one node per warp.
            for (int y = 0; y < ycount; y++)
            {

                var woof = new ClothWoofData();
                for (int x = 0; x < xcount; x++)
                {
                    // A null shell makes the whole row unusable: woof is set to null and the
                    // column loop stops, and the check after the loop then clears cpData.
                    var shell = clothSet.WarpList[x].RunVertexMesh[y];
                    if (shell == null)
                    {
                        woof = null;
                        break;
                    }

                    // By default the cloth node follows the shell itself, and its placement is
                    // taken relative to the shell's global matrix.
                    var baseNode = (SkeletonNode)shell;
                    int baseIndex = clothSet.WarpList[x].RunVertexIndex[y];
                    Matrix44 baseMat = clothSet.WarpList[x].RunVertexMesh[y].GlobalMatrix;

                    // Only for shells that have no parent or sit directly under the skeleton root,
                    // the shell is asked for a node tied to this vertex; if it gives one, that
                    // node becomes the base and its global matrix the reference.
                    if (shell.Parent == null || shell.Parent == m_skel.RootNode)
                    {
                        //自分をコピーしたノードがあるか調べる
                        SkeletonNode node2 = shell.Shell.GetVertexDeformedNode(baseIndex);
                        if (node2 != null)
                        {
                            baseNode = node2;
                            baseMat = node2.GlobalMatrix;
                        }
                    }

                    //bone	
                    SkeletonCloth newNode2 = null;
                    // Names follow set_column_row; for a set named "Cape", the node at column 2,
                    // row 0 is first named "Cape_2_0" before the skeleton's naming step.
                    newNode2 = new SkeletonCloth(m_skel);
                    newNode2.Name = clothSet.Name + "_" + x + "_" + y;
                    newNode2.BoneLength.Value = 1.0f;
                    // The node has identity rotation and sits at the deformed position of its run
                    // vertex, so it starts exactly on the shell surface.
                    newNode2.GlobalMatrix = Matrix44.Identity;
                    newNode2.GlobalMatrix.Translation = shell.Shell.PositionDeformed[baseIndex];
                    // LocalMatrix = Global × inverse(baseMat), so LocalMatrix × baseMat gives the
                    // global placement back, which keeps the node attached to its base.
                    newNode2.LocalMatrix = newNode2.GlobalMatrix * Matrix44.Invert(baseMat);

                    // GetNewNodeName runs before AddNode, and data.NodeName below is read after
                    // both, so it records whatever name the skeleton leaves on the node.
                    m_skel.GetNewNodeName(newNode2);
                    m_skel.AddNode(newNode2);
                    clothSet.ClothNodes.Add(newNode2);

                    // Each MoveUnit ties a cloth node to the shell and vertex index it was placed
                    // on and to the base node it hangs from.
                    var unit = new MoveUnit();
                    unit.SkelNode = newNode2;
                    unit.Model = shell;
                    unit.ParentNode = baseNode;
                    unit.Index = baseIndex;
                    clothSet.MoveUnits.Add(unit);

                    var data = new ClothNodeData();
                    data.NodeName = newNode2.Name;

                    // All four neighbour slots start as (-1, -1), meaning no link. Neighbor[0]
                    // then points to the next column in the same row, wrapping only when IsLoop is
                    // set. With xcount = 4, the node at x = 3 links to column 0 when looping and
                    // has no link otherwise.
                    for (int i = 0; i < 4; i++)
                    {
                        data.Neighbor[i].Row = -1;
                        data.Neighbor[i].Col = -1;
                    }

                    //連結構造の作成
                    if (clothSet.IsLoop == false && (x + 1 >= xcount))
                    {
                        data.Neighbor[0].Row = -1; data.Neighbor[0].Col = -1;
                    }
                    else { data.Neighbor[0].Row = y; data.Neighbor[0].Col = (x + 1) % xcount; }

                    // Neighbor[1] is the diagonal: next row, next column, with the same wrapping.
                    // It has no link on the last row, or on the last column without looping. With
                    // xcount = 4, ycount = 3 and looping, (x = 3, y = 1) links to row 2, column 0.
                    if (clothSet.IsLoop == false && (x + 1 >= xcount))
                    {
                        data.Neighbor[1].Row = -1; data.Neighbor[1].Col = -1;
                    }
                    else
                        if ((y + 1) >= ycount)
                    {
                        data.Neighbor[1].Row = -1; data.Neighbor[1].Col = -1;
                    }
                    else { data.Neighbor[1].Row = y + 1; data.Neighbor[1].Col = (x + 1) % xcount; }

                    // Neighbor[2] is straight down, at the same column in the next row. With
                    // ycount = 3, (x = 1, y = 0) links to row 1, column 1, and every node on row 2
                    // has no link.
                    if ((x) >= xcount)
                    {
                        data.Neighbor[2].Row = -1; data.Neighbor[2].Col = -1;
                    }
                    else
                        if ((y + 1) >= ycount)
                    {
                        data.Neighbor[2].Row = -1; data.Neighbor[2].Col = -1;
                    }
                    else { data.Neighbor[2].Row = y + 1; data.Neighbor[2].Col = x; }

                    // The fourth slot is left unlinked for every node.
                    data.Neighbor[3].Row = -1; data.Neighbor[3].Col = -1;

                    // Nodes are appended in column order, so a node's index within its woof equals
                    // its x.
                    woof.Nodes.Add(data);
                }
                // A complete row is kept and the part's collision name is set; a broken row clears
                // the whole part.
                if (woof != null)
                {
                    cpData.Woofs.Add(woof);
                    cpData.UseCollision = useColi;
                }
                else cpData = null;
            }

            // The skeleton is evaluated once, with argument 0, after all cloth nodes are added and
            // before Cloth.Create reads them.
            m_skel.CalcSkeleton(0f);
            var cpDataList = new List<ClothPartData>();
            // When cpData was cleared, Cloth.Create gets an empty list.
            if (cpData != null) cpDataList.Add(cpData);
            Cloth cloth = Cloth.Create(m_skel, cpDataList);

            // When Cloth.Create gives null, the set gets no Cloth and none of the parameters below
            // are applied.
            if (cloth != null)
            {
                clothSet.Cloth = cloth;
                // The Cloth is stored on the set before collisions are set up; InitClothCollision
                // resets it again after its own InitCollision call.
                cloth.Reset();

                InitClothCollision(cloth, clothSet);

                // Chain-wide parameters go only to the first cloth skeleton; this second pass over
                // the element reads them in any order.
                var chain = cloth.ClothSkeletons[0];
                foreach (XmlNode child in node.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "Spryness":
                            chain.Spryness = XmlUtil.ReadSingle(child);
                            break;
                        case "AirDamper":
                            chain.AirDamper = XmlUtil.ReadSingle(child);
                            break;
                        case "TwistSpring":
                            chain.TwistSpring = XmlUtil.ReadSingle(child);
                            break;
                        case "TwistSlack":
                            chain.TwistSlack = XmlUtil.ReadSingle(child);
                            break;
                        case "Gravity":
                            chain.Gravity = XmlUtil.ReadSingle(child);
                            break;
                    }
                }

                // Per-node parameters are matched by position, not by name: the k-th Woof element
                // goes to chain.Woofs[k] and the j-th child of that Woof to Nodes[j]. Every child
                // of a Woof advances the index, not only Node elements.
                int woofID = 0;
                // Enumerating an XmlNode directly visits its child nodes, the same ones ChildNodes
                // lists.
                foreach (XmlNode child in node)
                {
                    if (child.Name == "Woof")
                    {
                        var woof = chain.Woofs[woofID];

                        int nodeID = 0;
                        foreach (XmlNode node2 in child.ChildNodes)
                        {
                            // The number of Woof elements, and of children in each, must not
                            // exceed the built grid, or these indexers go out of range.
                            ClothNode n = woof.Nodes[nodeID];

                            foreach (XmlNode node3 in node2.ChildNodes)
                            {
                                switch (node3.Name)
                                {
                                    case "CollisionRadius":
                                        n.CollisionRadius = XmlUtil.ReadSingle(node3);
                                        break;
                                    case "CollisionReplusion":
                                        n.CollisionReplusion = XmlUtil.ReadSingle(node3);
                                        break;
                                    case "StabilitySpring":
                                        n.StabilitySpring = XmlUtil.ReadSingle(node3);
                                        break;
                                    case "StabilitySlack":
                                        n.StabilitySlack = XmlUtil.ReadSingle(node3);
                                        break;
                                    case "BendSpring":
                                        n.BendSpring = XmlUtil.ReadSingle(node3);
                                        break;
                                }
                            }
                            nodeID++;
                        }
                        woofID++;
                    }
                }
            }
        }

        /// <summary>
        /// Binary twin of ReadClothSkeleton: the grid, node creation, neighbour rules and cloth
        /// setup are the same, and only the parameter reads at the end cast typed Values.
        /// </summary>
        private void ReadClothSkeleton(XmlTreeBinary.Node node, ClothSet clothSet)
        {
            int xcount = clothSet.WarpList.Count;
            // As in the XmlNode form, the row count comes from the first warp, and at least one
            // warp must already be read.
            int ycount = clothSet.WarpList[0].RunVertexIndex.Length;	//片方が入ってないと落ちるy=0。
            var names = new List<List<string>>();
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Woof":
                        var list = new List<string>();
                        names.Add(list);

                        foreach (XmlTreeBinary.Node woofChild in child.ChildNodes)
                        {
                            switch (woofChild.Name)
                            {
                                case "Node":
                                    list.Add(woofChild.Attributes["Name"].Value);
                                    break;
                            }
                        }
                        break;
                }
            }

            string useColi = "coli";

            // skeleton
            var cpData = new ClothPartData();
            for (int y = 0; y < ycount; y++)
            {

                var woof = new ClothWoofData();
                for (int x = 0; x < xcount; x++)
                {
                    // A null shell breaks the row in the same way, which then clears the cloth
                    // part.
                    var shell = clothSet.WarpList[x].RunVertexMesh[y];
                    if (shell == null)
                    {
                        woof = null;
                        break;
                    }

                    var baseNode = (SkeletonNode)shell;
                    int baseIndex = clothSet.WarpList[x].RunVertexIndex[y];
                    Matrix44 baseMat = clothSet.WarpList[x].RunVertexMesh[y].GlobalMatrix;

                    // Unparented or root-parented shells may hand over a node tied to the vertex,
                    // which then becomes the base.
                    if (shell.Parent == null || shell.Parent == m_skel.RootNode)
                    {
                        //自分をコピーしたノードがあるか調べる
                        SkeletonNode node2 = shell.Shell.GetVertexDeformedNode(baseIndex);
                        if (node2 != null)
                        {
                            baseNode = node2;
                            baseMat = node2.GlobalMatrix;
                        }
                    }

                    //bone	
                    SkeletonCloth newNode2 = null;
                    newNode2 = new SkeletonCloth(m_skel);
                    newNode2.Name = clothSet.Name + "_" + x + "_" + y;
                    newNode2.BoneLength.Value = 1.0f;
                    newNode2.GlobalMatrix = Matrix44.Identity;
                    // The binary path also places the node at PositionDeformed, so the shell's
                    // deformed positions must be set up first.
                    newNode2.GlobalMatrix.Translation = shell.Shell.PositionDeformed[baseIndex];
                    newNode2.LocalMatrix = newNode2.GlobalMatrix * Matrix44.Invert(baseMat);

                    m_skel.GetNewNodeName(newNode2);
                    m_skel.AddNode(newNode2);
                    clothSet.ClothNodes.Add(newNode2);

                    var unit = new MoveUnit();
                    unit.SkelNode = newNode2;
                    unit.Model = shell;
                    unit.ParentNode = baseNode;
                    unit.Index = baseIndex;
                    clothSet.MoveUnits.Add(unit);

                    var data = new ClothNodeData();
                    data.NodeName = newNode2.Name;

                    // Same link layout as the XmlNode form: slot 0 is right, slot 1 is down-right,
                    // slot 2 is down, and slot 3 is left unlinked; horizontal links wrap only when
                    // IsLoop is set.
                    for (int i = 0; i < 4; i++)
                    {
                        data.Neighbor[i].Row = -1;
                        data.Neighbor[i].Col = -1;
                    }

                    //連結構造の作成
                    if (clothSet.IsLoop == false && (x + 1 >= xcount))
                    {
                        data.Neighbor[0].Row = -1; data.Neighbor[0].Col = -1;
                    }
                    else { data.Neighbor[0].Row = y; data.Neighbor[0].Col = (x + 1) % xcount; }

                    if (clothSet.IsLoop == false && (x + 1 >= xcount))
                    {
                        data.Neighbor[1].Row = -1; data.Neighbor[1].Col = -1;
                    }
                    else
                        if ((y + 1) >= ycount)
                    {
                        data.Neighbor[1].Row = -1; data.Neighbor[1].Col = -1;
                    }
                    else { data.Neighbor[1].Row = y + 1; data.Neighbor[1].Col = (x + 1) % xcount; }

                    if ((x) >= xcount)
                    {
                        data.Neighbor[2].Row = -1; data.Neighbor[2].Col = -1;
                    }
                    else
                        if ((y + 1) >= ycount)
                    {
                        data.Neighbor[2].Row = -1; data.Neighbor[2].Col = -1;
                    }
                    else { data.Neighbor[2].Row = y + 1; data.Neighbor[2].Col = x; }

                    data.Neighbor[3].Row = -1; data.Neighbor[3].Col = -1;

                    woof.Nodes.Add(data);
                }
                if (woof != null)
                {
                    cpData.Woofs.Add(woof);
                    cpData.UseCollision = useColi;
                }
                else cpData = null;
            }

            // Evaluation with argument 0 comes after every node is added and before Cloth.Create.
            m_skel.CalcSkeleton(0f);
            var cpDataList = new List<ClothPartData>();
            if (cpData != null) cpDataList.Add(cpData);
            Cloth cloth = Cloth.Create(m_skel, cpDataList);

            if (cloth != null)
            {
                clothSet.Cloth = cloth;
                cloth.Reset();

                InitClothCollision(cloth, clothSet);

                // The chain parameters are read as float Values, so each must be stored as a
                // float, not as a double.
                var chain = cloth.ClothSkeletons[0];
                foreach (XmlTreeBinary.Node child in node.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "Spryness":
                            chain.Spryness = (float)child.Value;
                            break;
                        case "AirDamper":
                            chain.AirDamper = (float)child.Value;
                            break;
                        case "TwistSpring":
                            chain.TwistSpring = (float)child.Value;
                            break;
                        case "TwistSlack":
                            chain.TwistSlack = (float)child.Value;
                            break;
                        case "Gravity":
                            chain.Gravity = (float)child.Value;
                            break;
                    }
                }

                int woofID = 0;
                // Per-node parameters are again matched by position within Woofs and Nodes,
                // counting every child of each Woof.
                foreach (XmlTreeBinary.Node child in node.ChildNodes)
                {
                    if (child.Name == "Woof")
                    {
                        var woof = chain.Woofs[woofID];

                        int nodeID = 0;
                        foreach (XmlTreeBinary.Node node2 in child.ChildNodes)
                        {
                            ClothNode n = woof.Nodes[nodeID];

                            foreach (XmlTreeBinary.Node node3 in node2.ChildNodes)
                            {
                                switch (node3.Name)
                                {
                                    case "CollisionRadius":
                                        n.CollisionRadius = (float)node3.Value;
                                        break;
                                    case "CollisionReplusion":
                                        n.CollisionReplusion = (float)node3.Value;
                                        break;
                                    case "StabilitySpring":
                                        n.StabilitySpring = (float)node3.Value;
                                        break;
                                    case "StabilitySlack":
                                        n.StabilitySlack = (float)node3.Value;
                                        break;
                                    case "BendSpring":
                                        n.BendSpring = (float)node3.Value;
                                        break;
                                }
                            }
                            nodeID++;
                        }
                        woofID++;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one ClothCollisionData holding one group, both named by the element's Name
        /// attribute, fills it with spheres and capsules, and hands it to clothSet.Cloth. For that,
        /// ClothSkeleton must come before CollisionGroup in the same Cloth element and must have
        /// produced a cloth.
        /// </summary>
        private void ReadCollisionGroup(XmlNode node, ClothSet clothSet)
        {
            var data = new ClothCollisionData();
            var group = new ClothCollisionGroupData();
            data.Name = node.Attributes["Name"].Value;
            data.Groups.Add(group);
            group.Name = data.Name;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == "Sphere")
                {
                    // Each shape exists twice: the collider object and the data wrapper built on
                    // it. Every property read is written to both, so they match.
                    var sphere = new ColiSphere();
                    sphere.Name = child.Attributes["Name"].Value;
                    var sphereData = new ClothCollisionSphereData(sphere);
                    sphereData.Name = sphere.Name;

                    foreach (XmlNode node2 in child.ChildNodes)
                    {
                        if (node2.Name == "Parent")
                        {
                            // Spheres are reparented through ModifyParent, while capsules below
                            // set Parent directly; both resolve the name in the skeleton.
                            sphere.ModifyParent(m_skel.FindNode(node2.InnerText));
                        }
                        else if (node2.Name == "Position")
                        {
                            // The sphere's position becomes the data's Offset from the parent.
                            sphere.Position = XmlUtil.ReadVector3(node2);
                            sphereData.Offset = sphere.Position;
                        }
                        else if (node2.Name == "Radius")
                        {
                            // float.Parse uses the invariant culture, so the values read the same
                            // under any locale.
                            sphere.Radius = float.Parse(node2.InnerText, CultureInfo.InvariantCulture);
                            // The radius and repulsion values go to both the sphere and its data.
                            sphereData.Radius = sphere.Radius;
                        }
                        else if (node2.Name == "Replusion")
                        {
                            sphere.Replusion = float.Parse(node2.InnerText, CultureInfo.InvariantCulture);
                            sphereData.Replusion = sphere.Replusion;
                        }
                    }
                    // Spheres and capsules are added to the group in document order.
                    group.Spheres.Add(sphereData);
                }
                else if (child.Name == "Capsule")
                {
                    var capsule = new ColiCapsule();
                    capsule.Name = child.Attributes["Name"].Value;
                    var capsuleData = new ClothCollisionCapsuleData(capsule);
                    capsuleData.Name = capsule.Name;

                    foreach (XmlNode node2 in child.ChildNodes)
                    {
                        if (node2.Name == "Parent")
                        {
                            var parent = m_skel.FindNode(node2.InnerText);
                            capsule.Parent = parent;
                        }
                        else if (node2.Name == "Position")
                        {
                            // A capsule's Position child sets the translation of its transform,
                            // and Rotation sets the rotation, each copied into the data's
                            // transform.
                            capsule.Transform.Translation.Value = XmlUtil.ReadVector3(node2);
                            capsuleData.Transform.Translation = capsule.Transform.Translation.Value;
                        }
                        else if (node2.Name == "Rotation")
                        {
                            capsule.Transform.Rotation.Value = XmlUtil.ReadVector3(node2);
                            capsuleData.Transform.Rotation = capsule.Transform.Rotation.Value;
                        }
                        else if (node2.Name == "Radius")
                        {
                            // Capsule values are parsed with the invariant culture, like the
                            // sphere's.
                            capsule.Radius = float.Parse(node2.InnerText, CultureInfo.InvariantCulture);
                            capsuleData.Radius = capsule.Radius;
                        }
                        else if (node2.Name == "Length")
                        {
                            capsule.Length = float.Parse(node2.InnerText, CultureInfo.InvariantCulture);
                            capsuleData.Length = capsule.Length;
                        }
                        else if (node2.Name == "Replusion")
                        {
                            capsule.Replusion = float.Parse(node2.InnerText, CultureInfo.InvariantCulture);
                            capsuleData.Replusion = capsule.Replusion;
                        }
                    }
                    group.Capsules.Add(capsuleData);
                }
            }
            // This InitCollision call comes after the one InitClothCollision made while
            // ClothSkeleton was read.
            clothSet.Cloth.InitCollision(m_skel, data);
        }

        /// <summary>
        /// Binary twin of ReadCollisionGroup. Names are string Values and numbers are float Values,
        /// and the cloth must already exist.
        /// </summary>
        private void ReadCollisionGroup(XmlTreeBinary.Node node, ClothSet clothSet)
        {
            var data = new ClothCollisionData();
            var group = new ClothCollisionGroupData();
            data.Name = node.Attributes["Name"].Value;
            data.Groups.Add(group);
            group.Name = data.Name;

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                if (child.Name == "Sphere")
                {
                    var sphere = new ColiSphere();
                    sphere.Name = child.Attributes["Name"].Value;
                    var sphereData = new ClothCollisionSphereData(sphere);
                    sphereData.Name = sphere.Name;

                    foreach (XmlTreeBinary.Node node2 in child.ChildNodes)
                    {
                        if (node2.Name == "Parent")
                        {
                            sphere.ModifyParent(m_skel.FindNode(node2.Value as string));
                        }
                        else if (node2.Name == "Position")
                        {
                            // A sphere's Position is cast to Float3 directly, while capsule
                            // positions below go through the vector3 conversion.
                            sphere.Position = (Float3)node2.Value;
                            sphereData.Offset = sphere.Position;
                        }
                        else if (node2.Name == "Radius")
                        {
                            sphere.Radius = (float)node2.Value;
                            sphereData.Radius = sphere.Radius;
                        }
                        else if (node2.Name == "Replusion")
                        {
                            sphere.Replusion = (float)node2.Value;
                            sphereData.Replusion = sphere.Replusion;
                        }
                    }
                    group.Spheres.Add(sphereData);
                }
                else if (child.Name == "Capsule")
                {
                    var capsule = new ColiCapsule();
                    capsule.Name = child.Attributes["Name"].Value;
                    var capsuleData = new ClothCollisionCapsuleData(capsule);
                    capsuleData.Name = capsule.Name;

                    foreach (XmlTreeBinary.Node node2 in child.ChildNodes)
                    {
                        if (node2.Name == "Parent")
                        {
                            var parent = m_skel.FindNode(node2.Value as string);
                            capsule.Parent = parent;
                        }
                        else if (node2.Name == "Position")
                        {
                            // The capsule's translation is taken through vector3 and converted
                            // back, as for shell transforms.
                            capsule.Transform.Translation.Value = (Float3)((CSHelper.Float3)node2.Value).vector3;
                            capsuleData.Transform.Translation = capsule.Transform.Translation.Value;
                        }
                        else if (node2.Name == "Rotation")
                        {
                            capsule.Transform.Rotation.Value = (Float3)((CSHelper.Float3)node2.Value).vector3;
                            capsuleData.Transform.Rotation = capsule.Transform.Rotation.Value;
                        }
                        else if (node2.Name == "Radius")
                        {
                            capsule.Radius = (float)node2.Value;
                            capsuleData.Radius = capsule.Radius;
                        }
                        else if (node2.Name == "Length")
                        {
                            capsule.Length = (float)node2.Value;
                            capsuleData.Length = capsule.Length;
                        }
                        else if (node2.Name == "Replusion")
                        {
                            capsule.Replusion = (float)node2.Value;
                            capsuleData.Replusion = capsule.Replusion;
                        }
                    }
                    group.Capsules.Add(capsuleData);
                }
            }
            // Handed to the cloth after the data built by InitClothCollision, as in the XmlNode
            // form.
            clothSet.Cloth.InitCollision(m_skel, data);
        }

        /// <summary>
        /// Turns clothSet.Collisions into one ClothCollisionData named "coli", with one group per
        /// collision group. Each group is named "group1", and only spheres and capsules are kept.
        /// It ends with InitCollision and a Reset, and does nothing for a null cloth.
        /// </summary>
        private void InitClothCollision(Cloth cloth, ClothSet clothSet)
        {
            if (cloth != null)
            {
                // Must match useColi in ReadClothSkeleton, which gives the cloth part its
                // collision name.
                string name = "coli";
                var data = new ClothCollisionData();
                data.Name = name;

                foreach (var coliGroup in clothSet.Collisions)
                {
                    var group1 = new ClothCollisionGroupData();
                    group1.Name = "group1";

                    foreach (ColiBase coli in coliGroup.Collisions)
                    {
                        // The type tag picks the case, and the `as` cast then guards it: a
                        // collider whose tag and class disagree is skipped, and any other type is
                        // passed over.
                        switch (coli.CollisionType)
                        {
                            case EColiType.Sphere:
                                ColiSphere sphere = coli as ColiSphere;
                                if (sphere != null)
                                {
                                    var cursphere = new ClothCollisionSphereData(sphere);
                                    // The data takes the parent node's name, not the sphere's, so
                                    // every sphere here must have a parent set.
                                    cursphere.Name = sphere.Parent.Name;
                                    cursphere.Offset = sphere.Position;
                                    cursphere.Radius = sphere.Radius;
                                    cursphere.Replusion = sphere.Replusion;
                                    group1.Spheres.Add(cursphere);
                                }
                                break;
                            case EColiType.Capsule:
                                ColiCapsule capsule = coli as ColiCapsule;
                                if (capsule != null)
                                {
                                    var curcap = new ClothCollisionCapsuleData(capsule);
                                    curcap.Name = capsule.Parent.Name;
                                    // The capsule's whole transform value is copied into the data,
                                    // not just its translation.
                                    curcap.Transform = capsule.Transform.Value;
                                    curcap.Radius = capsule.Radius;
                                    curcap.Length = capsule.Length;
                                    curcap.Replusion = capsule.Replusion;
                                    group1.Capsules.Add(curcap);
                                }
                                break;
                        }
                    }
                    data.Groups.Add(group1);
                }
                cloth.InitCollision(m_skel, data);
                // Reset comes after InitCollision, so the cloth starts from rest with its
                // colliders in place.
                cloth.Reset();
            }
        }

        /// <summary>
        /// Only CurveEffector children are read; each becomes one entry in m_context.ListCE.
        /// </summary>
        private void ReadCurveEffectors(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "CurveEffector":
                        ReadCurveEffector(child);
                        break;
                }
            }
        }

        private void ReadCurveEffectors(XmlTreeBinary.Node node)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "CurveEffector":
                        ReadCurveEffector(child);
                        break;
                }
            }
        }

        /// <summary>
        /// Gathers a CE_Data from the children, building one LAC_Node per child of Nodes and one
        /// LAC_Key per child of Keys. It then creates the effector from that data and the skeleton,
        /// with null as the third argument, and appends it to m_context.ListCE.
        /// </summary>
        private void ReadCurveEffector(XmlNode node)
        {
            var data = new CE_Data();
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "DefaultPose":
                        data.DefaultPose = child.InnerText;
                        break;
                    case "RoundWeight":
                        data.RoundWeight = XmlUtil.ReadSingle(child);
                        break;
                    case "Nodes":
                        // Every child of Nodes becomes an LAC_Node whatever its element name, and
                        // each needs a Name attribute for its cluster name.
                        foreach (XmlNode nodes in child.ChildNodes)
                        {
                            var n = new LAC_Node();
                            n.ClusterName = nodes.Attributes["Name"].Value;
                            data.Nodes.Add(n);

                            foreach (XmlNode node2 in nodes.ChildNodes)
                            {
                                switch (node2.Name)
                                {
                                    case "BaseName":
                                        n.BaseName = node2.InnerText;
                                        break;
                                    case "RefName":
                                        n.RefName = node2.InnerText;
                                        break;
                                    case "BaseTip":
                                        n.IsBaseTip = XmlUtil.ReadBool(node2);
                                        break;
                                    case "RefTip":
                                        n.IsRefTip = XmlUtil.ReadBool(node2);
                                        break;
                                    case "IsMirrorExist":
                                        n.IsMirrorExist = XmlUtil.ReadBool(node2);
                                        break;
                                    case "Layer":
                                        n.LayerID = XmlUtil.ReadInt(node2);
                                        break;
                                    case "RunVertexIndex":
                                        n.RunVertexIndex = XmlUtil.ReadIntArray(node2).ToArray();
                                        break;
                                    case "RunVertexMeshes":
                                        List<ControlMesh> cms = new List<ControlMesh>();
                                        foreach (XmlNode mesh in node2.ChildNodes)
                                        {
                                            if (mesh.Name == "RunVertexMesh")
                                            {
                                                // Shells are found through m_context.FindShell, and
                                                // whatever it returns is added with no null filter,
                                                // unlike ReadWarp, so entries keep their positions.
                                                var cm = m_context.FindShell(mesh.InnerText);
                                                cms.Add(cm);
                                            }
                                        }
                                        n.RunVertexMesh = cms.ToArray();
                                        break;
                                    case "Keys":
                                        var keys = new List<LAC_Key>();
                                        // Each child of Keys becomes an LAC_Key, added to the list
                                        // before its fields are filled; a missing Name attribute
                                        // throws.
                                        foreach (XmlNode key in node2.ChildNodes)
                                        {
                                            var k = new LAC_Key();
                                            keys.Add(k);
                                            k.Name = key.Attributes["Name"].Value;

                                            foreach (XmlNode key2 in key.ChildNodes)
                                            {
                                                switch (key2.Name)
                                                {
                                                    case "EffectorVector":
                                                        k.EffVector = XmlUtil.ReadVector3(key2);
                                                        break;
                                                    case "RefVector":
                                                        k.RefVector = XmlUtil.ReadVector3(key2);
                                                        break;
                                                    case "Param":
                                                        var param = XmlUtil.ReadSingleArray(key2);
                                                        // Param values keep their document order in
                                                        // CpParams.
                                                        k.CpParams = param.ToArray();
                                                        break;
                                                    case "Roundness":
                                                        k.Roundness = XmlUtil.ReadSingle(key2);
                                                        break;
                                                    case "RoundWeight1":
                                                        k.RoundWeight1 = XmlUtil.ReadSingle(key2);
                                                        break;
                                                    case "RoundWeight2":
                                                        k.RoundWeight2 = XmlUtil.ReadSingle(key2);
                                                        break;
                                                }
                                            }
                                        }
                                        n.Keys = keys.ToArray();
                                        break;
                                }
                            }
                        }
                        break;
                }
            }
            // The effector is created only after every node and key is read, so CE_Data is
            // complete when it is built.
            m_context.ListCE.Add(CurveEffector.CreateCurveEffector(data, this.m_skel, null));
        }

        /// <summary>
        /// Binary twin of ReadCurveEffector: text values become string Values and flags become byte
        /// Values.
        /// </summary>
        private void ReadCurveEffector(XmlTreeBinary.Node node)
        {
            var data = new CE_Data();
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "DefaultPose":
                        data.DefaultPose = child.Value as string;
                        break;
                    case "RoundWeight":
                        data.RoundWeight = (float)child.Value;
                        break;
                    case "Nodes":
                        foreach (XmlTreeBinary.Node nodes in child.ChildNodes)
                        {
                            var n = new LAC_Node();
                            n.ClusterName = nodes.Attributes["Name"].Value;
                            data.Nodes.Add(n);

                            foreach (XmlTreeBinary.Node node2 in nodes.ChildNodes)
                            {
                                switch (node2.Name)
                                {
                                    case "BaseName":
                                        n.BaseName = node2.Value as string;
                                        break;
                                    case "RefName":
                                        n.RefName = node2.Value as string;
                                        break;
                                    case "BaseTip":
                                        // Tip and mirror flags are nonzero-byte booleans, as
                                        // elsewhere in the binary form.
                                        n.IsBaseTip = ((byte)node2.Value) > 0;
                                        break;
                                    case "RefTip":
                                        n.IsRefTip = ((byte)node2.Value) > 0;
                                        break;
                                    case "IsMirrorExist":
                                        n.IsMirrorExist = ((byte)node2.Value) > 0;
                                        break;
                                    case "Layer":
                                        // Layer must be stored as a boxed int, since unboxing to
                                        // int fails for other integer types.
                                        n.LayerID = (int)node2.Value;
                                        break;
                                    case "RunVertexIndex":
                                        n.RunVertexIndex = node2.Value as int[];
                                        break;
                                    case "RunVertexMeshes":
                                        List<ControlMesh> cms = new List<ControlMesh>();
                                        // The mesh names come as one string array and are looked
                                        // up in order, with misses kept as entries.
                                        var names = node2.Value as string[];
                                        foreach (string name in names)
                                        {
                                            var cm = m_context.FindShell(name);
                                            cms.Add(cm);
                                        }
                                        n.RunVertexMesh = cms.ToArray();
                                        break;
                                    case "Keys":
                                        var keys = new List<LAC_Key>();
                                        foreach (XmlTreeBinary.Node key in node2.ChildNodes)
                                        {
                                            var k = new LAC_Key();
                                            keys.Add(k);
                                            k.Name = key.Attributes["Name"].Value;

                                            foreach (XmlTreeBinary.Node key2 in key.ChildNodes)
                                            {
                                                switch (key2.Name)
                                                {
                                                    case "EffectorVector":
                                                        // The vectors are cast straight to Float3, not
                                                        // through vector3.
                                                        k.EffVector = (Float3)key2.Value;
                                                        break;
                                                    case "RefVector":
                                                        k.RefVector = (Float3)key2.Value;
                                                        break;
                                                    case "Param":
                                                        // The stored array is used as it is, with no copy.
                                                        k.CpParams = key2.Value as float[];
                                                        break;
                                                    case "Roundness":
                                                        k.Roundness = (float)key2.Value;
                                                        break;
                                                    case "RoundWeight1":
                                                        k.RoundWeight1 = (float)key2.Value;
                                                        break;
                                                    case "RoundWeight2":
                                                        k.RoundWeight2 = (float)key2.Value;
                                                        break;
                                                }
                                            }
                                        }
                                        n.Keys = keys.ToArray();
                                        break;
                                }
                            }
                        }
                        break;
                }
            }
            // Appended to ListCE after CE_Data is complete, as in the XmlNode form.
            m_context.ListCE.Add(CurveEffector.CreateCurveEffector(data, this.m_skel, null));
        }

        /// <summary>
        /// Fills a mesh's MeshDeform with per-vertex weights and LaVertex records; shapes are
        /// handed to ReadLaShapes as soon as they are met. Meshes with no matching MeshDeform are
        /// skipped entirely, and shape data inside them is not read either.
        /// </summary>
        private void ReadLaVertices(string meshName, XmlNode node)
        {
            var deform = FindMeshDeform(meshName);
            if (deform == null) return;

            List<float> weightsList = null;
            List<int> vertexWeightsList = null;
            List<float> depthList = null;
            int[] indices = null;
            float[] weights = null;
            List<UnityEngine.Vector3> positionList = null;
            List<Matrix44> matrixList = null;
            IndexType iType = IndexType.Vertex;

            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "VertexWeights":
                        weightsList = XmlUtil.ReadSingleArray(child);
                        break;
                    case "WeightNum":
                        vertexWeightsList = XmlUtil.ReadIntArray(child);
                        break;
                    case "Depth":
                        depthList = XmlUtil.ReadSingleArray(child);
                        break;
                    case "Indices":
                        indices = XmlUtil.ReadIntArray(child).ToArray();
                        break;
                    case "Weights":
                        weights = XmlUtil.ReadSingleArray(child).ToArray();
                        break;
                    case "FitVertex":
                        // FitVertex is read like shell positions.
                        positionList = XmlUtil.ReadVector3Array(child, out iType);
                        break;
                    case "InitInvertMatrix":
                        matrixList = XmlUtil.ReadMatrixArray(child);
                        break;
                    case "LaShapes":
                        // Shapes are read at once and added to deform.shapeList, which does not
                        // depend on the arrays being gathered here.
                        ReadLaShapes(child, deform);
                        break;
                }
            }

            // The vertex count comes from VertexWeights. Depth, FitVertex, WeightNum and
            // InitInvertMatrix must each have at least that many entries, and every one of them is
            // required.
            deform.vertexWeights = weightsList.ToArray();
            LaVertex[] laVertexArray = new LaVertex[weightsList.Count];

            int count = weightsList.Count;
            // offset is the running sum of WeightNum, giving each vertex its start in the shared
            // Indices and Weights arrays. With WeightNum [2, 3, 1] the offsets are 0, 2 and 5, and
            // the two shared arrays then need 6 entries.
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                var laVertex = new LaVertex();
                laVertex.Depth = depthList[i];
                laVertex.FitVertex = positionList[i];
                laVertex.WeightNum = vertexWeightsList[i];
                laVertex.Offset = offset;
                // Every LaVertex shares the same whole Indices and Weights arrays and finds its
                // own part through Offset and WeightNum.
                laVertex.Indices = indices;
                laVertex.Weights = weights;
                laVertex.InitInvertMatrix = matrixList[i];
                laVertexArray[i] = laVertex;
                offset += laVertex.WeightNum;
            }
            // The array is assigned only after every vertex is built.
            deform.laVertices = laVertexArray;
        }

        /// <summary>
        /// Binary twin of ReadLaVertices, with the same count rules and offset build-up, taking
        /// typed arrays from Value.
        /// </summary>
        private void ReadLaVertices(string meshName, XmlTreeBinary.Node node)
        {
            var deform = FindMeshDeform(meshName);
            if (deform == null) return;

            List<float> weightsList = null;
            List<int> vertexWeightsList = null;
            List<float> depthList = null;
            int[] indices = null;
            float[] weights = null;
            List<UnityEngine.Vector3> positionList = null;
            List<Matrix44> matrixList = null;

            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "VertexWeights":
                        weightsList = new List<float>(child.Value as float[]);
                        break;
                    case "WeightNum":
                        vertexWeightsList = new List<int>(child.Value as int[]);
                        break;
                    case "Depth":
                        depthList = new List<float>(child.Value as float[]);
                        break;
                    case "Indices":
                        indices = child.Value as int[];
                        break;
                    case "Weights":
                        weights = child.Value as float[];
                        break;
                    case "FitVertex":
                        // FitVertex is a Float3 array converted to Unity vectors.
                        positionList = new List<UnityEngine.Vector3>(Vector3Util.ConvertVector3(child.Value as Float3[]));
                        break;
                    case "InitInvertMatrix":
                        // The matrices arrive as a Matrix44 array and are copied into a list for
                        // indexing by vertex.
                        matrixList = new List<Matrix44>(child.Value as Matrix44[]);
                        break;
                    case "LaShapes":
                        ReadLaShapes(child, deform);
                        break;
                }
            }

            deform.vertexWeights = weightsList.ToArray();
            LaVertex[] laVertexArray = new LaVertex[weightsList.Count];

            int count = weightsList.Count;
            int offset = 0;
            // Offsets build up exactly as in the XmlNode form: each vertex starts where the
            // previous one's weights end.
            for (int i = 0; i < count; i++)
            {
                var laVertex = new LaVertex();
                laVertex.Depth = depthList[i];
                laVertex.FitVertex = positionList[i];
                laVertex.WeightNum = vertexWeightsList[i];
                laVertex.Offset = offset;
                laVertex.Indices = indices;
                laVertex.Weights = weights;
                laVertex.InitInvertMatrix = matrixList[i];
                laVertexArray[i] = laVertex;
                offset += laVertex.WeightNum;
            }
            deform.laVertices = laVertexArray;
        }

        /// <summary>
        /// Every child is read as one shape, whatever its element name. It gets LaVertex records
        /// like ReadLaVertices, is added to the mesh's shapeList, is named from the mesh and its
        /// Name attribute, and gets a shared FloatObj parameter in m_context.DicShapeParam under
        /// that name.
        /// </summary>
        private void ReadLaShapes(XmlNode node, MeshDeform deform)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                // Each shape starts with fresh locals, so values never carry over from one shape
                // to the next.
                var shape = new IdxShapeData();
                List<int> vertexWeightsList = null;
                List<float> depthList = null;
                int[] indices = null;
                float[] weights = null;
                List<UnityEngine.Vector3> positionList = null;
                List<Matrix44> matrixList = null;
                IndexType iType = IndexType.Vertex;

                foreach (XmlNode child2 in child.ChildNodes)
                {
                    switch (child2.Name)
                    {
                        case "VertexIndices":
                            shape.PositionIndices = XmlUtil.ReadIntArray(child2).ToArray();
                            break;
                        case "WeightNum":
                            vertexWeightsList = XmlUtil.ReadIntArray(child2);
                            break;
                        case "Depth":
                            depthList = XmlUtil.ReadSingleArray(child2);
                            break;
                        case "Indices":
                            indices = XmlUtil.ReadIntArray(child2).ToArray();
                            break;
                        case "Weights":
                            weights = XmlUtil.ReadSingleArray(child2).ToArray();
                            break;
                        case "FitVertex":
                            positionList = XmlUtil.ReadVector3Array(child2, out iType);
                            break;
                        case "InitInvertMatrix":
                            matrixList = XmlUtil.ReadMatrixArray(child2);
                            break;
                    }
                }

                // The vertex count comes from VertexIndices, which is required, and the other
                // per-vertex lists must be at least that long.
                LaVertex[] laVertexArray = new LaVertex[shape.PositionIndices.Length];
                int count = shape.PositionIndices.Length;

                int offset = 0;
                for (int i = 0; i < count; i++)
                {
                    var laVertex = new LaVertex();
                    laVertex.Depth = depthList[i];
                    laVertex.FitVertex = positionList[i];
                    laVertex.WeightNum = vertexWeightsList[i];
                    laVertex.Offset = offset;
                    laVertex.Indices = indices;
                    laVertex.Weights = weights;
                    laVertex.InitInvertMatrix = matrixList[i];
                    laVertexArray[i] = laVertex;
                    // Offsets build up from zero for each shape, pointing into that shape's own
                    // Indices and Weights.
                    offset += laVertex.WeightNum;
                }
                shape.LaVertices = laVertexArray;

                // The shape is added before its name is set; it is the same object, so the list
                // sees the name too.
                deform.shapeList.Add(shape);
                // The key joins the mesh's origMeshName and the shape's Name attribute: mesh
                // "Body" with shape "Smile" gives "Shape-Body-Smile".
                string s = "Shape-" + deform.origMeshName + "-" + child.Attributes["Name"].Value;
                shape.Name = s;
                // A parameter is created only for a new key, so a repeated key shares the FloatObj
                // made first instead of replacing it.
                if (m_context.DicShapeParam.ContainsKey(s) == false)
                {
                    var shapeParam = new FloatObj(0f);
                    shapeParam.Name = s;
                    m_context.DicShapeParam.Add(s, shapeParam);
                }
            }
        }

        /// <summary>
        /// Binary twin of ReadLaShapes, with the same naming, the same per-shape offsets and the
        /// same shared parameter registration.
        /// </summary>
        private void ReadLaShapes(XmlTreeBinary.Node node, MeshDeform deform)
        {
            foreach (XmlTreeBinary.Node child in node.ChildNodes)
            {
                var shape = new IdxShapeData();
                List<int> vertexWeightsList = null;
                List<float> depthList = null;
                int[] indices = null;
                float[] weights = null;
                List<UnityEngine.Vector3> positionList = null;
                List<Matrix44> matrixList = null;

                foreach (XmlTreeBinary.Node child2 in child.ChildNodes)
                {
                    switch (child2.Name)
                    {
                        case "VertexIndices":
                            // VertexIndices is used as stored and sets the shape's vertex count.
                            shape.PositionIndices = child2.Value as int[];
                            break;
                        case "WeightNum":
                            vertexWeightsList = new List<int>(child2.Value as int[]);
                            break;
                        case "Depth":
                            depthList = new List<float>(child2.Value as float[]);
                            break;
                        case "Indices":
                            indices = child2.Value as int[];
                            break;
                        case "Weights":
                            weights = child2.Value as float[];
                            break;
                        case "FitVertex":
                            positionList = new List<UnityEngine.Vector3>(Vector3Util.ConvertVector3(child2.Value as Float3[]));
                            break;
                        case "InitInvertMatrix":
                            matrixList = new List<Matrix44>(child2.Value as Matrix44[]);
                            break;
                    }
                }

                // As in the XmlNode form, every per-vertex list must cover the count taken from
                // VertexIndices.
                LaVertex[] laVertexArray = new LaVertex[shape.PositionIndices.Length];
                int count = shape.PositionIndices.Length;

                int offset = 0;
                for (int i = 0; i < count; i++)
                {
                    var laVertex = new LaVertex();
                    laVertex.Depth = depthList[i];
                    laVertex.FitVertex = positionList[i];
                    laVertex.WeightNum = vertexWeightsList[i];
                    laVertex.Offset = offset;
                    laVertex.Indices = indices;
                    laVertex.Weights = weights;
                    laVertex.InitInvertMatrix = matrixList[i];
                    laVertexArray[i] = laVertex;
                    offset += laVertex.WeightNum;
                }
                shape.LaVertices = laVertexArray;

                deform.shapeList.Add(shape);
                // The Name attribute is still required on each shape node in the binary form.
                string s = "Shape-" + deform.origMeshName + "-" + child.Attributes["Name"].Value;
                shape.Name = s;
                if (m_context.DicShapeParam.ContainsKey(s) == false)
                {
                    var shapeParam = new FloatObj(0f);
                    shapeParam.Name = s;
                    // Each new key gets one zero-valued FloatObj named after it; later shapes with
                    // the same key reuse it.
                    m_context.DicShapeParam.Add(s, shapeParam);
                }
            }
        }
    }
}
