/*
 * Base for clip-driven objects. It loads motion into an ActionMixer, finds the deformable meshes
 * under objRoot and reads their shape lists, and applies bone transforms described in a character
 * tree. Each setup method has a twin with the same logic: one works on System.Xml nodes and the
 * other on XmlTreeBinary.Node. InitDeformer collects deformers and shape parameters through
 * SetDeformMesh, registers those parameters with the mixer, optionally builds shells, and finally
 * initialises every deformer against context.Patch.
 */
using UnityEngine;
using System.Xml;
using System.IO;
using System.Collections.Generic;


namespace SydeZa
{
    public class ClipObject
    {
        /// <summary>
        /// Holds the clip data. It is exposed read-only through Mixer and filled by MotionLoad.
        /// </summary>
        private ActionMixer mixer = new ActionMixer();
        protected List<MeshDeform> meshDeformList = new List<MeshDeform>();
        protected ModelContext context = new ModelContext();

        /// <summary>
        /// Parameters that InitDeformer hands to the mixer, copied from the shape parameters
        /// collected in the context.
        /// </summary>
        protected Dictionary<string, ValueObj>	dicParams = new Dictionary<string, ValueObj>();
        
        public float BaseScale = 1.0f;

        protected GameObject objRoot;

        protected bool IsConvertHand = true;

        public ActionMixer Mixer
        {
            get { return mixer; }
        }

        /// <summary>
        /// Shared by every instance. TotalScale multiplies it by the per-object BaseScale.
        /// </summary>
        public static float UnitScale = 0.01f;

        protected byte[] motionBytes;

        /// <summary>
        /// Current playback frame. Subclasses advance it; ClipCaption, for example, adds 60 per
        /// second.
        /// </summary>
        protected float currentFrame;
        public string BaseFileName = string.Empty;
        protected TimeKeeper timeKeeper;
        
        public float TotalScale
        {
            get { return UnitScale * BaseScale; }        
        }

        public bool UsingScale
        {
            // True when the combined scale differs from 1 by more than 0.0001. With the defaults,
            // 0.01 * 1 gives true; BaseScale 100 gives 1 and therefore false.
            get { return Mathf.Abs(1.0f - TotalScale) > 0.0001f; }       
        }

        public ClipObject(GameObject root, string fn, bool convHand, byte[] motion, TimeKeeper tk)
        {
            objRoot = root;
            BaseFileName = fn;
            IsConvertHand = convHand;
            motionBytes = motion;
            timeKeeper = tk;
        }

        /// <summary>
        /// Order matters. SetDeformMesh fills meshDeformList and context.DicShapeParam, those
        /// parameters are copied into dicParams and registered, and only then are shells set up.
        /// dicParams.Add throws on a key that is already present, so a second call on the same
        /// object fails. The shell branch needs both isExistShell and a non-null skel. Every
        /// deformer gets InitLaVertices either way.
        /// </summary>
        public void InitDeformer(XmlNode nodeCharRoot, bool isExistShell, Skeleton skel)
        {
            SetDeformMesh(objRoot.transform, nodeCharRoot);

            foreach (KeyValuePair<string, FloatObj> pair in context.DicShapeParam)
            {
                dicParams.Add(pair.Key, pair.Value);
            }
            Mixer.RegistParams(dicParams);

            if (isExistShell == true && skel != null)
            {
                // Loads shells into the context and connects those flagged for vertex connection.
                // It then prepares the curve effectors against the skeleton and gives the patch
                // its shells, and only after that sets up each deformer with UsingScale.
                ShellLoader loader = new ShellLoader(skel,context);
                loader.Load(nodeCharRoot, meshDeformList);
                foreach (AtModel model in context.Shells)
                {
                    if (model.IsConnectVertex.Value == true)
                    {
                        model.Shell.ConnectShell(context.Shells,model.ConnectionType,model.ConnectLength.Value);
                    }
                }

                context.ListCE.CheckRelativeMesh();
                foreach (CurveEffector ce in context.ListCE)
                {                        
                    context.CalcInitCurveEffector(skel, ce);
                }

                context.Patch.SetShell(context.Shells);
                context.Patch.SetShellVertex();

                foreach (MeshDeform deform in meshDeformList)
                {
                    deform.Setup(this.UsingScale);                       
                }
            }
            foreach (MeshDeform deform in meshDeformList)
            {
                deform.InitLaVertices(context.Patch);                
            }            
        }

        /// <summary>
        /// Same sequence for the binary tree, except that here the shell branch checks only
        /// isExistShell.
        /// </summary>
        public void InitDeformer(XmlTreeBinary.Node nodeCharRoot, bool isExistShell, Skeleton skel)
        {
            SetDeformMesh(objRoot.transform, nodeCharRoot);

            foreach (KeyValuePair<string, FloatObj> pair in context.DicShapeParam)
            {
                dicParams.Add(pair.Key, pair.Value);
            }
            Mixer.RegistParams(dicParams);

            if (isExistShell)
            {
                ShellLoader loader = new ShellLoader(skel, context);
                loader.Load(nodeCharRoot, meshDeformList);
                foreach (AtModel model in context.Shells)
                {
                    if (model.IsConnectVertex.Value == true)
                    {
                        model.Shell.ConnectShell(context.Shells, model.ConnectionType, model.ConnectLength.Value);
                    }
                }

                context.ListCE.CheckRelativeMesh();
                foreach (CurveEffector ce in context.ListCE)
                {
                    context.CalcInitCurveEffector(skel, ce);
                }

                context.Patch.SetShell(context.Shells);
                context.Patch.SetShellVertex();

                foreach (MeshDeform deform in meshDeformList)
                {
                    deform.Setup(this.UsingScale);
                }
            }
            foreach (MeshDeform deform in meshDeformList)
            {
                deform.InitLaVertices(context.Patch);
            }
        }

        /// <summary>
        /// Prefers the in-memory bytes and clears them after loading, so a later call goes to the
        /// resource path instead. Otherwise it loads the named TextAsset from Resources and reads
        /// it as binary. If that Load returns false, CMTFile parses the same asset as XML text. A
        /// missing resource or an empty name leaves the mixer untouched.
        /// </summary>
        protected void MotionLoad()
        {
            if (motionBytes != null && motionBytes.Length > 0)
            {
                CmtBinFileImporter importer = new CmtBinFileImporter();
                MemoryStream stream = new MemoryStream(motionBytes);
                importer.Load(stream, Mixer);
                stream.Close();
                motionBytes = null;
            }
            else if (string.IsNullOrEmpty(BaseFileName) == false)
            {
                CmtBinFileImporter importer = new CmtBinFileImporter();
                TextAsset file = Resources.Load(BaseFileName) as TextAsset;
                bool isSucceed = false;
                if (file != null)
                {
                    MemoryStream stream = new MemoryStream(file.bytes);
                    isSucceed = importer.Load(stream, Mixer);
                    stream.Close();
                }
                if (!isSucceed && file != null) {
                    CMTFile cmt = new CMTFile();
                    cmt.ReadXml(file.text, Mixer);
                }
            }
            
        }

        /// <summary>
        /// Walks the transform tree depth first. Every transform with a MeshFilter and a shared
        /// mesh gets a MeshDeform, even when the tree has no matching entry. A match is any
        /// TriangleMesh under a Mesh node whose name attribute equals the transform's name. Each
        /// TriangleMesh read needs a name attribute, and so does a matched Mesh, because the Value
        /// lookup on a missing attribute fails.
        /// </summary>
        protected void SetDeformMesh(Transform o, XmlNode nodeCharRoot)
        {
            MeshFilter meshFilter = o.GetComponent<MeshFilter>();
            if (meshFilter != null && meshFilter.sharedMesh)
            {
                // メッシュ変形機能追加
                MeshDeform meshDeform = new MeshDeform(o.gameObject);
                meshDeformList.Add(meshDeform);


                if (nodeCharRoot != null)
                {

                    //採取したシェイプ情報をピックアップ
                    foreach (XmlNode nodeMesh in nodeCharRoot.ChildNodes)
                    {
                        if (nodeMesh.Name == "Mesh")
                        {
                            foreach (XmlNode nodeTriMesh in nodeMesh.ChildNodes)
                            {
                                // If several TriangleMesh entries match, origMeshName ends with
                                // the last match, and the shape lists of all matches are read into
                                // the deformer and the shared DicShapeParam.
                                if (nodeTriMesh.Name == "TriangleMesh" && nodeTriMesh.Attributes["name"].Value == o.name)
                                {
                                    meshDeform.origMeshName = nodeMesh.Attributes["name"].Value;
                                    foreach (XmlNode nodeShape in nodeTriMesh.ChildNodes)
                                    {
                                        if (nodeShape.Name == "ShapeList")
                                        {
                                            meshDeform.ReadShapeList(nodeShape,context.DicShapeParam);
                                        }
                                    }
                                }

                            }

                        }
                    }
                }
            }

            // Children are visited whether or not this transform had a mesh.
            for (int i = 0; i < o.childCount; i++)
            {
                SetDeformMesh(o.GetChild(i), nodeCharRoot);
            }
        }

        /// <summary>
        /// Same walk as the XmlNode overload, over an XmlTreeBinary tree.
        /// </summary>
        protected void SetDeformMesh(Transform o, XmlTreeBinary.Node nodeCharRoot)
        {
            MeshFilter meshFilter = o.GetComponent<MeshFilter>();
            if (meshFilter != null && meshFilter.sharedMesh)
            {
                // メッシュ変形機能追加
                MeshDeform meshDeform = new MeshDeform(o.gameObject);
                meshDeformList.Add(meshDeform);


                if (nodeCharRoot != null)
                {

                    //採取したシェイプ情報をピックアップ
                    foreach (XmlTreeBinary.Node nodeMesh in nodeCharRoot.ChildNodes)
                    {
                        if (nodeMesh.Name == "Mesh")
                        {
                            foreach (XmlTreeBinary.Node nodeTriMesh in nodeMesh.ChildNodes)
                            {
                                if (nodeTriMesh.Name == "TriangleMesh" && nodeTriMesh.Attributes["name"].Value == o.name)
                                {
                                    meshDeform.origMeshName = nodeMesh.Attributes["name"].Value;
                                    foreach (XmlTreeBinary.Node nodeShape in nodeTriMesh.ChildNodes)
                                    {
                                        if (nodeShape.Name == "ShapeList")
                                        {
                                            meshDeform.ReadShapeList(nodeShape, context.DicShapeParam);
                                        }
                                    }
                                }

                            }

                        }
                    }
                }
            }

            for (int i = 0; i < o.childCount; i++)
            {
                SetDeformMesh(o.GetChild(i), nodeCharRoot);
            }
        }

        /// <summary>
        /// Applies only the top-level Bone nodes here; SetLocalTransform handles the nested ones.
        /// </summary>
        protected void SetLocalTransformRoot(XmlNode nodeCharRoot)
        {
            if (nodeCharRoot != null)
            {
                foreach (XmlNode node in nodeCharRoot.ChildNodes)
                {
                    if (node.Name == "Bone")
                    {
                        SetLocalTransform(node);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the Scaling, Rotation and Translation children, defaulting to one, identity and
        /// zero. A bone missing one of them therefore has that part reset. The target is found by
        /// bone name with UnityUtil.FindChildRecur from objRoot. A bone with no match is skipped,
        /// but its child bones are still visited.
        /// </summary>
        private void SetLocalTransform(XmlNode node)
        {
            Vector3 scaling = Vector3.one;
            Quaternion rotation = Quaternion.identity;
            Vector3 trans = Vector3.zero;

            foreach (XmlNode nodeTrans in node.ChildNodes)
            {
                switch (nodeTrans.Name)
                {

                    case "Scaling":
                        scaling = NnbFile.ReadScaling(nodeTrans);
                        break;
                    case "Rotation":
                        rotation = NnbFile.ReadRotation(nodeTrans, true);
                        break;
                    case "Translation":
                        trans = NnbFile.ReadTranslation(nodeTrans, true);
                        break;
                }
            }

            string boneName = node.Attributes["name"].Value;
            Transform transSkin = UnityUtil.FindChildRecur(objRoot.transform, boneName);
            if (transSkin != null)
            {
                transSkin.localScale = scaling;
                transSkin.localRotation = rotation;
                transSkin.localPosition = trans;
            }
            foreach (XmlNode nodeChild in node.ChildNodes)
            {
                if (nodeChild.Name == "Bone")
                {
                    SetLocalTransform(nodeChild);
                }
            }
        }
        protected void SetLocalTransformRoot(XmlTreeBinary.Node nodeCharRoot)
        {
            if (nodeCharRoot != null)
            {
                foreach (XmlTreeBinary.Node node in nodeCharRoot.ChildNodes)
                {
                    if (node.Name == "Bone")
                    {
                        SetLocalTransform(node);
                    }
                }
            }
        }
        /// <summary>
        /// Same as the XmlNode overload, for XmlTreeBinary nodes.
        /// </summary>
        private void SetLocalTransform(XmlTreeBinary.Node node)
        {
            Vector3 scaling = Vector3.one;
            Quaternion rotation = Quaternion.identity;
            Vector3 trans = Vector3.zero;

            foreach (XmlTreeBinary.Node nodeTrans in node.ChildNodes)
            {
                switch (nodeTrans.Name)
                {

                    case "Scaling":
                        scaling = NnbFile.ReadScaling(nodeTrans);
                        break;
                    case "Rotation":
                        rotation = NnbFile.ReadRotation(nodeTrans, true);
                        break;
                    case "Translation":
                        trans = NnbFile.ReadTranslation(nodeTrans, true);
                        break;
                }
            }

            string boneName = node.Attributes["name"].Value;
            Transform transSkin = UnityUtil.FindChildRecur(objRoot.transform, boneName);
            if (transSkin != null)
            {
                transSkin.localScale = scaling;
                transSkin.localRotation = rotation;
                transSkin.localPosition = trans;
            }
            foreach (XmlTreeBinary.Node nodeChild in node.ChildNodes)
            {
                if (nodeChild.Name == "Bone")
                {
                    SetLocalTransform(nodeChild);
                }
            }
        }
    }
}
