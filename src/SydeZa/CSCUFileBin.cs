using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;
using System.Text;
using System.Globalization;

using XmlTreeBinary = SydeZa.XmlTreeBinary;

namespace SydeZa
{
    public class CSCUFileBin
    {
        // Resourcesフォルダ内に入れるときはここを変更する
        public static string resourcesFolderName = "Resources";
		
		// 右手→左手
		private static bool isConvertHand = true;

        public List<CSCUMaterialInfo> outMaterialInfo = new List<CSCUMaterialInfo>();
        public List<CSCUTextureInfo> outTextureInfo = new List<CSCUTextureInfo>();

        public AudioClip outAudioClip = null;

        public string fullPath = "";
        public string fileNoExt = "";

        public Shader setShader = null;
        public Shader setShaderAlpha = null;

        public Dictionary<string, Material> dicMaterial = new Dictionary<string, Material>();
        public Dictionary<string, CSCUTextureInfo> textureList = new Dictionary<string, CSCUTextureInfo>();

        int screenWidth = 800, screenHeight = 600;
        int cropU, cropD, cropL, cropR;

        Camera cscuCamera = Camera.main;

        public GameObject timeKeeperObj = null;
        GameObject rootObj = null;
        public GameObject RootObj
        {
            get
            {
                return rootObj;
            }
            set
            {
                rootObj = value;
            }
        }

        public Camera CSCUCamera
        {
            get { return cscuCamera; }
            set { cscuCamera = value; }
        }

        bool _ignoreCameraMotion = false;
        public bool IgnoreCameraMotion
        {
            get { return _ignoreCameraMotion; }
            set { _ignoreCameraMotion = value; }
        }

        GameObject captionFont = null;
        public GameObject CaptionFont
        {
            get { return captionFont; }
            set { captionFont = value; }
        }


        public static List<Vector2> ConvertVector3toVector2(List<Vector3> v3)
        {

            List<Vector2> v2 = new List<Vector2>(v3.Count);
            for (int i = 0; i < v3.Count; i++)
            {
                v2.Add(new Vector2(v3[i].x, v3[i].y));
            }
            return v2;
        }

        public static Matrix4x4 ConvertToMatrix(string s)
        {
            Matrix4x4 m = Matrix4x4.identity;

            string[] attr = s.Split(' ');
            for (int i = 0; i < 16; i++)
            {
                m[i] = float.Parse(attr[i], CultureInfo.InvariantCulture);
            }
            return m;
        }

        static Vector3 ReadScaling(XmlTreeBinary.Node c)
        {
            Vector3 v = ((Float3)c.Value).vector3;
            return v;
        }

        static Quaternion ReadRotation(XmlTreeBinary.Node c)
        {
            Vector3 v = ((Float3)c.Value).vector3;
            Quaternion q = Quaternion.AngleAxis(v.z, Vector3.forward) * Quaternion.AngleAxis(v.y, Vector3.up) * Quaternion.AngleAxis(v.x, Vector3.right);
			if (CSCUFileBin.isConvertHand) {
				q.z = -q.z;
				q.w = -q.w;
			}
            return q;
        }

        static Vector3 ReadTranslation(XmlTreeBinary.Node c)
        {
            Vector3 v = ((Float3)c.Value).vector3;
			if (CSCUFileBin.isConvertHand) {
				v.z = -v.z;
			}
            return v;
        }

        static void ReadBone(XmlTreeBinary.Node node, GameObject parent)
        {
            GameObject boneObj = new GameObject(node.Attributes["name"].Value);
            C3DNode node3d = boneObj.AddComponent<C3DNode>();

            XmlTreeBinary.Attribute uuid = node.Attributes["UUID"];
            if (uuid != null)
            {
                node3d.UUID = uuid.Value;
            }
            XmlTreeBinary.Attribute isRelativeScale = node.Attributes["IsRelativeScale"];
            if (isRelativeScale != null)
            {
                node3d.IsRelativeScale = bool.Parse(isRelativeScale.Value);
            }

            boneObj.transform.parent = parent.transform;

            bool isInitialSetScale = false;
            bool isInitialSetRot = false;
            bool isInitialSetPos = false;

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "Scaling":
                        node3d.LocalScaling = (Float3)c.Value;
                        break;
                    case "Rotation":
                        node3d.LocalRotation = (Float3)c.Value;
                        break;
                    case "Translation":
                        node3d.LocalTranslation = (Float3)c.Value;
                        break;
                    case "PivotPosition":
                        node3d.PivotPosition = (Float3)c.Value;
                        break;
                    case "InitialScaling":
                        node3d.InitialScaling = (Float3)c.Value;
                        isInitialSetScale = true;
                        break;
                    case "InitialRotation":
                        node3d.InitialRotation = (Float3)c.Value;
                        isInitialSetRot = true;
                        break;
                    case "InitialTranslation":
                        node3d.InitialTranslation = (Float3)c.Value;
                        isInitialSetPos = true;
                        break;
                    case "IsAngleLimitFixedXYZ":
                        break;
                    case "Bone":
                        ReadBone(c, boneObj);
                        break;
                }
            }
            if (!isInitialSetScale) node3d.InitialScaling = node3d.LocalScaling;
            if (!isInitialSetRot) node3d.InitialRotation = node3d.LocalRotation;
            if (!isInitialSetPos) node3d.InitialTranslation = node3d.LocalTranslation;
        }

        static string GetFileNameEtcOS(string s)
        {
            int dot = -1;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (s[i] == '.')
                {
                    dot = i;
                }

                bool isSlash = false;
                if (s[i] == '/') isSlash = true;
                if (s[i] == '\\') isSlash = true;
                if (isSlash)
                {
                    if (dot >= 0)
                    {
                        s = s.Substring(i + 1, dot - (i + 1));
                    }
                    else
                    {
                        s = s.Substring(i + 1);
                    }
            #if !UNITY_ANDROID
                    return s + ".png";
			#else
			        return s + ".data";
            #endif
                }
            }
            return s;
        }

        void ReadMaterial(XmlTreeBinary.Node node, List<Material> mtlList, Mesh mesh, List<int> triangles, int subMesh)
        {
            string name = node.Attributes["name"].Value;

            Color color = Color.white;
            List<int> idxList = null;

            List<TextureInfo> texInfo = new List<TextureInfo>();

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "Diffuse":
                        Vector3 v3 = ((Float3)c.Value).vector3;
                        color.r = v3.x;
                        color.g = v3.y;
                        color.b = v3.z;
                        break;

                    case "Alpha":
                        break;

                    case "Texture":
                        TextureInfo ti = new TextureInfo();
                        ti.filename = GetFileNameEtcOS(c.Attributes["name"].Value);
                        ti.type = c.Attributes["type"].Value;
                        texInfo.Add(ti);
                        break;

                    case "PolygonIndex":
                        idxList = new List<int>((int[])c.Value);
                        break;
                }
            }

            if (idxList != null)
            {
                int[] t = new int[idxList.Count * 3];
                for (int i = 0; i < idxList.Count; i++)
                {
                    int face = idxList[i];
                    t[i * 3] = triangles[face * 3];
                    t[i * 3 + 1] = triangles[face * 3 + 1];
                    t[i * 3 + 2] = triangles[face * 3 + 2];
                }

                mesh.subMeshCount++;
                mesh.SetTriangles(t, subMesh);
            }
            else
            {
                mesh.subMeshCount++;
                mesh.SetTriangles(triangles.ToArray(), 0);
            }

            CSCUMaterialInfo csinfo = new CSCUMaterialInfo();
            csinfo.name = name;
            csinfo.color = color;

            Material mat = new Material(setShader);
            mat.name = name;
            mat.color = color;

            foreach (TextureInfo ti in texInfo)
            {
                if (ti.type == "Diffuse")
                {
                    CSCUTextureInfo tex = null;
                    if (textureList.TryGetValue(ti.filename, out tex))
                    {
                        mat.mainTexture = tex.tex;
                        csinfo.textureName = ti.filename;

                        if (tex.IsTransparentExist)
                        {
                            mat.shader = setShaderAlpha;
                        }
                    }
                    else
                    {

                    }
                }
            }

            dicMaterial[name] = mat;
            mtlList.Add(mat);

            csinfo.mtl = mat;
            outMaterialInfo.Add(csinfo);
        }

        void ReadTriMesh(XmlTreeBinary.Node node, GameObject parent, float baseScale)
        {
            GameObject rigidNode = null;
            Matrix44 drawMat = Matrix44.Identity;
            Matrix4x4 initMat = Matrix4x4.identity;

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "RigidNode":
                        Transform t = null;
                        XmlTreeBinary.Attribute ruuid = c.Attributes["UUID"];
                        if(ruuid != null){
                            t = C3DNode.FindNodeFromUUID(parent.transform, ruuid.Value);
                        }
                        else{
                            t = UnityUtil.FindChildRecur(parent.transform, c.Attributes["name"].Value);
                        }
                        if (t != null)
                        {
                            rigidNode = t.gameObject;
                        }

                        break;
                    case "DrawMatrix":
                        drawMat = ((Matrix44)c.Value);
                        break;
                    case "InitialMatrix":
                        initMat = ((Matrix44)c.Value).matrix;
                        break;
                }
            }

            int mcnt = 0;
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "TriangleMesh":
                        GameObject meshObj = new GameObject(c.Attributes["name"].Value);

                        XmlTreeBinary.Attribute isDraw = node.Attributes["IsDraw"];
                        if(isDraw != null){
                            meshObj.SetActive(isDraw.Value == "True");
                        }

                        C3DMesh c3dMesh = meshObj.AddComponent<C3DMesh>();
                        c3dMesh.InitialMatrix = initMat;

                        if (rigidNode != null)
                        {
                            meshObj.transform.parent = rigidNode.transform;
                            c3dMesh.ApplyTransform();
                        }
                        else
                        {
                            meshObj.transform.parent = parent.transform;
                            c3dMesh.SetDrawMatrix(drawMat);
                        }

                        MeshFilter meshFilter = meshObj.AddComponent<MeshFilter>();
                        List<SkinData> skinData = new List<SkinData>();

                        Mesh mesh = meshFilter.sharedMesh;
                        if (mesh == null)
                        {
                            meshFilter.sharedMesh = new Mesh();
                            mesh = meshFilter.sharedMesh;
                        }
                        mesh.name = meshObj.name;
                        mesh.Clear();


                        List<int> triangles = null;
                        foreach (XmlTreeBinary.Node mc in c.ChildNodes)
                        {
                            switch (mc.Name)
                            {
                                case "Positions":
                                    Vector3[] vertices = Vector3Util.ConvertVector3(mc.Value as Float3[]);
                                    mesh.vertices = vertices;

                                    break;

                                case "Normals":
                                    Vector3[] normals = Vector3Util.ConvertVector3(mc.Value as Float3[]);
                                    mesh.normals = normals;

                                    break;

                                case "UV":
                                    Vector2[] uvs = Vector2Util.ConvertVector2(mc.Value as Float2[]);
                                    mesh.uv = uvs;
                                    break;

                                case "TriangleIndex":
                                    triangles = new List<int>((int[])mc.Value);
                                    break;

                                case "ShapeList":
                                    break;

                                case "Skins":
                                    foreach (XmlTreeBinary.Node nd in mc.ChildNodes)
                                    {
                                        SkinData d = new SkinData();
                                        d.nodeName = nd.Attributes["name"].Value;
                                        foreach (XmlTreeBinary.Node snd in nd.ChildNodes)
                                        {
                                            switch (snd.Name)
                                            {
                                                case "bindmatrix":
                                                    // 右手→左手
                                                    if (isConvertHand) {
                                                        Matrix4x4 m = ((Matrix44)snd.Value).matrix;
                                                        m = m.inverse;

                                                        Vector3 scale = Vector3.one;
                                                        Matrix44 mtx = m;
                                                        scale.x = mtx.Right.Length();
                                                        scale.y = mtx.Up.Length();
                                                        scale.z = mtx.Backward.Length();
                                                        mtx.Right /= scale.x;
                                                        mtx.Up /= scale.y;
                                                        mtx.Backward /= scale.z;
                                                        m = mtx.matrix;

                                                        Quaternion q = Quat.CreateFromRotationMatrix(m).quaternion;
                                                        q.z = -q.z;
                                                        q.w = -q.w;
                                                        Vector4 trans = m.GetColumn(3);
                                                        m = Matrix4x4.TRS(new Vector3(trans.x, trans.y, -trans.z), q, scale);

                                                        m = m.inverse;

                                                        d.bindmatrix = m;
                                                    }
                                                    else {
                                                        d.bindmatrix = ((Matrix44)snd.Value).matrix;
                                                    }
                                                    break;
                                                case "offsetmatrix":
                                                    // 右手→左手
                                                    if (isConvertHand) {
                                                        Matrix4x4 m = ((Matrix44)snd.Value).matrix;
                                                        Quaternion q = Quat.CreateFromRotationMatrix(m).quaternion;
                                                        q.z = -q.z;
                                                        q.w = -q.w;
                                                        Vector4 trans = m.GetColumn(3);
                                                        d.offsetmatrix = Matrix4x4.TRS(new Vector3(trans.x, trans.y, -trans.z), q, Vector3.one);
                                                    }
                                                    else {
                                                        d.offsetmatrix = ((Matrix44)snd.Value).matrix;
                                                    }
                                                    break;

                                                case "Index":
                                                    d.index = new List<int>((int[])snd.Value);
                                                    break;

                                                case "Weight":
                                                    d.weight = new List<float>((float[])snd.Value);
                                                    break;
                                            }
                                        }
                                        skinData.Add(d);
                                    }
                                    break;

                                case "LaVertices":
                                    break;
                            }
                        }

                        int submeshcnt = 0;
                        List<Material> mtllist = new List<Material>();
                        foreach (XmlTreeBinary.Node mc in c.ChildNodes)
                        {
                            if (mc.Name == "Materials")
                            {
                                foreach (XmlTreeBinary.Node mtlnode in mc.ChildNodes)
                                {
                                    if (mtlnode.Name == "Material")
                                    {
                                        ReadMaterial(mtlnode, mtllist, mesh, triangles, submeshcnt);
                                        submeshcnt++;
                                    }
                                }
                            }
                        }

                        if (skinData.Count > 0)
                        {
                            Matrix4x4[] matrices = new Matrix4x4[skinData.Count];
                            BoneWeight[] bw = new BoneWeight[mesh.vertices.Length];

                            for (int i = 0; i < skinData.Count; i++)
                            {
                                SkinData d = skinData[i];
                                matrices[i] = d.offsetmatrix * d.bindmatrix;

                                for (int j = 0; j < d.index.Count; j++)
                                {
                                    UnityUtil.SetBoneWeight(bw, d.index[j], i, d.weight[j]);
                                }
                            }

                            for (int i = 0; i < bw.Length; i++)
                            {
                                BoneWeight b = bw[i];
                                float all = b.weight0 + b.weight1 + b.weight2 + b.weight3;
                                if (all > 0.0f)
                                {
                                    b.weight0 /= all;
                                    b.weight1 /= all;
                                    b.weight2 /= all;
                                    b.weight3 /= all;
                                }
                                bw[i] = b;
                            }

                            mesh.bindposes = matrices;
                            mesh.boneWeights = bw;
                        }

                        if (skinData.Count > 0)
                        {
                            SkinnedMeshRenderer smr = meshObj.AddComponent<SkinnedMeshRenderer>();
                            smr.name = meshObj.name;
                            smr.sharedMaterials = mtllist.ToArray();
                            Transform[] trans = new Transform[skinData.Count];
                            for (int i = 0; i < skinData.Count; i++)
                            {
                                SkinData d = skinData[i];
                                Transform child = UnityUtil.FindChildRecur(parent.transform, d.nodeName);
                                trans[i] = child;
                            }
                            smr.bones = trans;
                            smr.rootBone = parent.transform;
                            smr.sharedMesh = mesh;
                            smr.quality = SkinQuality.Bone4;
                        }
                        else
                        {
                            MeshRenderer mr = meshObj.AddComponent<MeshRenderer>();
                            mr.name = meshObj.name;
                            mr.sharedMaterials = mtllist.ToArray();
                        }
                        mcnt++;
                        break;
                }
            }
        }

        void ReadMesh(XmlTreeBinary.Node node, GameObject parent, bool pointCache, float baseScale)
        {
            bool isTriMesh = false;
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "TriangleMesh":
                        isTriMesh = true;
                        break;
                }
            }

            if (isTriMesh)
            {
                ReadTriMesh(node, parent, baseScale);
                return;
            }

            List<SkinData> skinData = new List<SkinData>();

            GameObject meshObj = new GameObject(node.Attributes["name"].Value);
            meshObj.name = node.Attributes["name"].Value;
            if (string.IsNullOrEmpty(meshObj.name))
            {
                meshObj.name = "mesh";
            }

            meshObj.transform.parent = parent.transform;

            MeshFilter mf = meshObj.AddComponent<MeshFilter>();
            if (mf != null)
            {
                mf.name = meshObj.name;

                List<Vector3> vertices = null;
                List<Vector3> normal = null;
                List<Vector2> uv = null;
                List<int> triangles = null;

                IndexType normalIdxType = IndexType.Vertex;
                IndexType uvIdxType = IndexType.Vertex;

                List<MeshConverter.TriangleMesh> cMesh = new List<MeshConverter.TriangleMesh>();

                foreach (XmlTreeBinary.Node c in node.ChildNodes)
                {
                    switch (c.Name)
                    {
                        case "DrawMatrix":
                            // 仮対応　スケール値は無視
                            // 右手→左手
                            if (isConvertHand) {
                                Matrix4x4 m = ((Matrix44)c.Value).matrix;
                                Quaternion q = Quat.CreateFromRotationMatrix(m).quaternion;
                                q.z = -q.z;
                                q.w = -q.w;
                                Vector4 trans = m.GetColumn(3);
                                meshObj.transform.localRotation = q;
                                meshObj.transform.localPosition = new Vector3(trans.x, trans.y, -trans.z);
                            }
                            else {
                            }

                            break;

                        case "Positions":
                            vertices = new List<Vector3>((Vector3[])c.Value);
                            break;

                        case "Normals":
                            normal = new List<Vector3>((Vector3[])c.Value);
                            normalIdxType = (c.Attributes["indexType"].Value == "face") ? IndexType.Face : IndexType.Vertex;
                            break;

                        case "UV":
                            uv = new List<Vector2>(Vector2Util.ConvertVector2((Float2[])c.Value));
                            uvIdxType = (c.Attributes["indexType"].Value == "face") ? IndexType.Face : IndexType.Vertex;
                            break;

                        case "TriangleIndex":
                            triangles = new List<int>((int[])c.Value);
                            break;

                        case "Skins":
                            if (!pointCache)
                            {
                                foreach (XmlTreeBinary.Node nd in c.ChildNodes)
                                {
                                    SkinData d = new SkinData();
                                    d.nodeName = nd.Attributes["name"].Value;
                                    foreach (XmlTreeBinary.Node snd in nd.ChildNodes)
                                    {
                                        switch (snd.Name)
                                        {
                                            case "bindmatrix":
                                                if (isConvertHand) {
                                                    Matrix4x4 m = ((Matrix44)snd.Value).matrix;
                                                    Quaternion q = Quat.CreateFromRotationMatrix(m).quaternion;
                                                    q.z = -q.z;
                                                    q.w = -q.w;
                                                    Vector4 trans = m.GetColumn(3);
                                                    d.bindmatrix = Matrix4x4.TRS(new Vector3(trans.x, trans.y, -trans.z), q, Vector3.one);
                                                }
                                                else {
                                                    d.bindmatrix = ((Matrix44)snd.Value).matrix;
                                                }
                                                break;
                                            case "offsetmatrix":
                                                if (isConvertHand) {
                                                    Matrix4x4 m = ((Matrix44)snd.Value).matrix;
													Quaternion q = Quat.CreateFromRotationMatrix(m).quaternion;
                                                    q.z = -q.z;
                                                    q.w = -q.w;
													Vector4 trans = m.GetColumn(3);
													d.offsetmatrix = Matrix4x4.TRS(new Vector3(trans.x, trans.y, -trans.z), q, Vector3.one);
                                                }
												else {
													d.offsetmatrix = ((Matrix44)snd.Value).matrix;
												}
                                                break;

                                            case "Index":
                                                d.index = new List<int>((int[])snd.Value);
                                                break;

                                            case "Weight":
                                                d.weight = new List<float>((float[])snd.Value);
                                                break;
                                        }
                                    }
                                    skinData.Add(d);
                                }
                            }

                            break;
                    }
                }


                cMesh = MeshConverter.Convert(new MeshConverter.MeshData(vertices, normalIdxType, normal, uvIdxType, uv, triangles), isConvertHand);

                for (int i = 0; i < cMesh.Count; i++)
                {
                    MeshConverter.TriangleMesh m = cMesh[i];
                    GameObject obj = meshObj;
                    if (i > 0)
                    {
                        obj = new GameObject(meshObj.name + "_sub" + (i).ToString());
                        obj.transform.parent = meshObj.transform;

                        mf = obj.AddComponent<MeshFilter>();
                    }

                    Mesh mesh = mf.sharedMesh;
                    if (mesh == null)
                    {
                        mf.sharedMesh = new Mesh();
                        mesh = mf.sharedMesh;
                    }
                    mesh.name = obj.name;
                    mesh.Clear();

                    mesh.vertices = m.pos;
                    mesh.uv = m.uv;
                    mesh.normals = m.normal;

                    triangles.Clear();
                    triangles.AddRange(m.triangle);

                    if (skinData.Count > 0)
                    {
                        Matrix4x4[] matrices = new Matrix4x4[skinData.Count];
                        BoneWeight[] bw = new BoneWeight[m.pos.Length];

                        for (int j = 0; j < skinData.Count; j++)
                        {
                            SkinData d = skinData[j];
                            matrices[j] = d.offsetmatrix * d.bindmatrix;

                            for (int k = 0; k < d.index.Count; k++)
                            {
                                int idx = d.index[k];
                                float weight = d.weight[k];
                                int[] newIds = m.origIdxToNewIdx[idx];
                                if (newIds != null)
                                {
                                    for (int n = 0; n < newIds.Length; n++)
                                    {
                                        int newId = newIds[n];
                                        UnityUtil.SetBoneWeight(bw, newId, j, weight);
                                    }
                                }
                            }
                        }

                        for (int j = 0; j < bw.Length; j++)
                        {
                            BoneWeight b = bw[j];
                            float all = b.weight0 + b.weight1 + b.weight2 + b.weight3;
                            if (all > 0.0f)
                            {
                                b.weight0 /= all;
                                b.weight1 /= all;
                                b.weight2 /= all;
                                b.weight3 /= all;
                            }
                            bw[j] = b;
                        }

                        mesh.bindposes = matrices;
                        mesh.boneWeights = bw;
                    }
                    int submeshcnt = 0;
                    List<Material> mtllist = new List<Material>();
                    foreach (XmlTreeBinary.Node c in node.ChildNodes)
                    {
                        if (c.Name == "Materials")
                        {
                            foreach (XmlTreeBinary.Node mtlnode in c.ChildNodes)
                            {
                                if (mtlnode.Name == "Material")
                                {
                                    ReadMaterial(mtlnode, mtllist, mesh, triangles, submeshcnt);
                                    submeshcnt++;
                                }
                            }
                        }
                    }

                    mesh.RecalculateBounds();

                    if (skinData.Count > 0)
                    {
                        SkinnedMeshRenderer smr = obj.AddComponent<SkinnedMeshRenderer>();
                        smr.name = obj.name;
                        smr.sharedMaterials = mtllist.ToArray();
                        Transform[] trans = new Transform[skinData.Count];
                        for (int j = 0; j < skinData.Count; j++)
                        {
                            SkinData d = skinData[j];
                            Transform child = UnityUtil.FindChildRecur(parent.transform, d.nodeName);
                            trans[j] = child;
                        }
                        smr.bones = trans;
                        smr.rootBone = parent.transform;
                        smr.sharedMesh = mesh;
                        smr.quality = SkinQuality.Bone4;
                    }
                    else
                    {
                        MeshRenderer mr = obj.AddComponent<MeshRenderer>();
                        mr.name = obj.name;
                        mr.sharedMaterials = mtllist.ToArray();
                    }
                }

            }
        }

        public class TextureInfo
        {
            public string filename;
            public string type;
        }

        float ReadBaseProperty(XmlTreeBinary.Node node, GameObject parent)
        {
            // 仮対応　スケール値は無視
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                if (c.Name == "BaseScale")
                {
                    return (float)c.Value;
                }
            }
            return 1.0f;
        }

        void ReadFaceTexMap(XmlTreeBinary.Node node, GameObject parent)
        {
            string target = node.Attributes["target"].Value;

            Dictionary<string, string> texMap = new Dictionary<string, string>();
            List<string> faceName = new List<string>();
            List<string> textureName = new List<string>();

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                if (c.Name == "KeyValue")
                {
                    texMap[c.Attributes["key"].Value] = c.Attributes["value"].Value;
                    faceName.Add(c.Attributes["key"].Value);
                    textureName.Add(c.Attributes["value"].Value);
                }
            }

            List<Texture2D> textureList = new List<Texture2D>();
            List<string> availableTextureNameList = new List<string>();
            foreach (KeyValuePair<string, string> v in texMap)
            {
                if (this.textureList.ContainsKey(v.Value))
                {
                    textureList.Add(this.textureList[v.Value].tex);
                    availableTextureNameList.Add(v.Value);
                }
            }

            FaceTextureHolder h = parent.AddComponent<FaceTextureHolder>();
            h.TextureList = textureList.ToArray();
            h.TextureNameList = availableTextureNameList.ToArray();
            h.FaceName = faceName.ToArray();
            h.TextureName = textureName.ToArray();
            h.FaceTarget = target;
        }

        void ReadLayoutPreset(XmlTreeBinary.Node node, GameObject parent)
        {
            LayoutPresetHolder h = parent.AddComponent<LayoutPresetHolder>();

            List<LayoutPreset> l = new List<LayoutPreset>();
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                LayoutPreset p = new LayoutPreset();
                p.LayoutName = c.Attributes["Name"].Value;

                foreach (XmlTreeBinary.Node cc in c.ChildNodes)
                {
                    switch (cc.Name)
                    {
                        case "NodeUUIDs":
                            p.NodeUUIDs = cc.Value as string[];
                            break;

                        case "OffsetMatrices":
                            p.OffsetMatrices = cc.Value as Matrix44[];
                            break;

                        case "InvisibleList":
                            p.InvisibleList = cc.Value as string[];
                            break;
                    }
                }

                l.Add(p);
            }

            h.layoutPreset = l.ToArray();
        }

        void ReadMaterialPreset(XmlTreeBinary.Node node, GameObject parent)
        {
            MaterialPresetHolder h = parent.AddComponent<MaterialPresetHolder>();

            List<MaterialPreset> l = new List<MaterialPreset>();
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                MaterialPreset p = new MaterialPreset();
                p.PresetName = c.Attributes["Name"].Value;
                string[] textureNames = null;

                foreach (XmlTreeBinary.Node cc in c.ChildNodes)
                {
                    switch (cc.Name)
                    {
                        case "MaterialNames":
                            p.MaterialNames = cc.Value as string[];
                            break;

                        case "TextureNames":
                            textureNames = cc.Value as string[];
                            break;

                        case "TextureIndices":
                            p.TextureIndices = cc.Value as int[];
                            break;
                    }
                }

                if (textureNames != null)
                {
                    p.Textures = new Texture2D[textureNames.Length];
                    for (int i = 0; i < textureNames.Length; i++)
                    {
                        if (textureList.ContainsKey(textureNames[i]))
                        {
                            p.Textures[i] = textureList[textureNames[i]].tex;
                        }
                    }
                }

                l.Add(p);
            }

            h.materialPreset = l.ToArray();
        }

        void ReadMovablePreset(XmlTreeBinary.Node node, GameObject parent)
        {
            MovablePresetHolder h = parent.AddComponent<MovablePresetHolder>();

            List<MovablePreset> l = new List<MovablePreset>();
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                MovablePreset p = new MovablePreset();
                p.PresetName = c.Attributes["Name"].Value;

                XmlTreeBinary.Attribute nodeuuid = c.Attributes["NodeUUID"];
                if(nodeuuid != null){
                    p.NodeUUID = nodeuuid.Value;

                    foreach (XmlTreeBinary.Node cc in c.ChildNodes)
                    {
                        switch (cc.Name)
                        {
                            case "TimeIndices":
                                p.TimeIndices = cc.Value as int[];
                                break;

                            case "OffsetMatrices":
                                p.OffsetMatrices = cc.Value as Matrix44[];
                                break;

                            case "BaseScales":
                                p.BaseScales = cc.Value as float[];
                                break;
                        }
                    }

                    l.Add(p);
                }
            }

            h.movablePreset = l.ToArray();
        }

        public TimeKeeper ReadTimeKeeper(XmlTreeBinary tree)
        {
            GameObject root = null;
            TimeKeeper timeKeeper = null;

            if (timeKeeperObj != null && timeKeeperObj.GetComponent<TimeKeeper>() != null)
            {
                return timeKeeperObj.GetComponent<TimeKeeper>();
            }

            if (RootObj == null)
            {
                root = new GameObject("TimeKeeper");
            }
            else
            {
                root = RootObj;
            }

            timeKeeperObj = root;
            timeKeeper = root.GetComponent<TimeKeeper>();
            if (timeKeeper == null)
            {
                timeKeeper = root.AddComponent<TimeKeeper>();
            }

            foreach (XmlTreeBinary.Node c in tree.Root.ChildNodes)
            {
                switch (c.Name)
                {
                    case "Scene":

                        float startFrm = 0.0f;
                        float endFrm = 0.0f;
                        float frameRate = 60.0f;

                        foreach (XmlTreeBinary.Node cc in c.ChildNodes)
                        {
                            switch (cc.Name)
                            {
                                case "StartFrame":
                                    startFrm = (float)cc.Value;
                                    break;
                                case "EndFrame":
                                    endFrm = (float)cc.Value;
                                    break;
                                case "FrameRate":
                                    frameRate = (float)cc.Value;
                                    break;

                                case "BGColor":

                                    Color bgColor = Color.white;
                                    foreach (XmlTreeBinary.Node bgc in cc.ChildNodes)
                                    {

                                        switch (bgc.Name)
                                        {
                                            case "R":
                                                bgColor.r = (float)bgc.Value;
                                                break;
                                            case "G":
                                                bgColor.g = (float)bgc.Value;
                                                break;
                                            case "B":
                                                bgColor.b = (float)bgc.Value;
                                                break;
                                            case "A":
                                                bgColor.a = (float)bgc.Value;
                                                break;
                                        }
                                    }

                                    if (CSCUCamera != null)
                                    {
                                        CSCUCamera.backgroundColor = bgColor;
                                    }

                                    break;

                                case "ScreenSize":

                                    foreach (XmlTreeBinary.Node scc in cc.ChildNodes)
                                    {
                                        switch (scc.Name)
                                        {
                                            case "Width":
                                                screenWidth = (int)scc.Value;
                                                break;
                                            case "Height":
                                                screenHeight = (int)scc.Value;
                                                break;
                                        }
                                    }

                                    break;

                                case "Crop":

                                    foreach (XmlTreeBinary.Node ccr in cc.ChildNodes)
                                    {
                                        switch (ccr.Name)
                                        {
                                            case "UP":
                                                cropU = (int)ccr.Value;
                                                break;
                                            case "DOWN":
                                                cropD = (int)ccr.Value;
                                                break;
                                            case "LEFT":
                                                cropL = (int)ccr.Value;
                                                break;
                                            case "RIGHT":
                                                cropR = (int)ccr.Value;
                                                break;
                                        }
                                    }

                                    break;
                            }
                        }

                        timeKeeper.StartTime = startFrm / frameRate;
                        timeKeeper.EndTime = endFrm / frameRate;
                        timeKeeper.FrameRate = frameRate;


                        foreach (XmlTreeBinary.Node cc in c.ChildNodes)
                        {
                            if (cc.Name == "Labels")
                            {
                                foreach (XmlTreeBinary.Node ccc in cc.ChildNodes)
                                {
                                    if (ccc.Name == "Label")
                                    {
                                        float f = 0.0f;

                                        foreach (XmlTreeBinary.Node cccc in ccc.ChildNodes)
                                        {
                                            switch (cccc.Name)
                                            {
                                                case "Frame":
                                                    f = (float)cccc.Value;
                                                    break;
                                            }
                                        }

                                        timeKeeper.Labels.Add(new TimeLineLabel(ccc.Attributes["Name"].Value, f));
                                    }

                                }
                            }
                        }

                        break;
                }
            }

            return timeKeeper;
        }


        public GameObject ReadCharacter(XmlTreeBinary.Node node)
        {
            GameObject parent = new GameObject(node.Attributes["alias"].Value);
            float baseScale = 1.0f;
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "BaseProperty":
                        baseScale = ReadBaseProperty(c, parent);
                        break;
                }
            }

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "FaceTexMap":
                        ReadFaceTexMap(c, parent);
                        break;
                }
            }

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "Bone":
                        ReadBone(c, parent);
                        break;

                }
            }

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "Mesh":
                        ReadMesh(c, parent, false, baseScale);
                        break;
                }
            }

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "LayoutPresetList":
                        ReadLayoutPreset(c, parent);
                        break;
                }
            }

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "MaterialPresetList":
                        ReadMaterialPreset(c, parent);
                        break;
                }
            }

            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                switch (c.Name)
                {
                    case "MovablePresetList":
                        ReadMovablePreset(c, parent);
                        break;
                }
            }

            return parent;
        }

        void LoadTextureListXML(XmlTreeBinary tree)
        {
            XmlTreeBinary.Node root = tree.Root;
            if (root.Name == "celsysdocument")
            {
                foreach (XmlTreeBinary.Node c in root.ChildNodes)
                {
                    switch (c.Name)
                    {
                        case "TextureList":
                            foreach (XmlTreeBinary.Node tn in c.ChildNodes)
                            {
                                if (tn.Name == "TextureData")
                                {
                                    byte[] bytes = tn.Value as byte[];

                                    string name = tn.Attributes["name"].Value;
                                    Texture2D t = new Texture2D(1, 1);
                                    t.name = name;

                                    if (t.LoadImage(bytes))
                                    {
                                        
                                        // スクロールやイメージチェンジで利用できるように記録する
                                        CSCUTextureInfo ti = new CSCUTextureInfo();
                                        ti.name = name;
                                        ti.bytes = bytes;
                                        ti.tex = t;

                                        XmlTreeBinary.Attribute pixelCount = tn.Attributes["PixelCount"];
                                        XmlTreeBinary.Attribute transparentCount = tn.Attributes["TransparentCount"];
                                        XmlTreeBinary.Attribute transparentZeroCount = tn.Attributes["TransparentZeroCount"];

                                        if (pixelCount != null)
                                        {
                                            ti.PixelCount = int.Parse(pixelCount.Value);
                                        }
                                        if (transparentCount != null)
                                        {
                                            ti.TransparentCount = int.Parse(transparentCount.Value);
                                        }
                                        if (transparentZeroCount != null)
                                        {
                                            ti.TransparentZeroCount = int.Parse(transparentZeroCount.Value);
                                        }

                                        outTextureInfo.Add(ti);
                                        textureList[ti.name] = ti;
                                        
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        void LoadAudioClip(XmlTreeBinary tree)
        {
            XmlTreeBinary.Node root = tree.Root;
            if (root.Name == "celsysdocument")
            {
                foreach (XmlTreeBinary.Node c in root.ChildNodes)
                {
                    switch (c.Name)
                    {
                        case "Audio":
                            foreach (XmlTreeBinary.Node tn in c.ChildNodes)
                            {
                                if (tn.Name == "WavFile")
                                {
                                    byte[] bytes = tn.Value as byte[];
                                    Stream strm = new MemoryStream(bytes);
                                    outAudioClip = WavToAudioClip.ReadAudioClip(strm);
                                    strm.Close();
                                }
                            }
                            break;
                    }
                }
            }
        }

        public byte[] LoadMotionTag(XmlTreeBinary.Node node)
        {
            foreach (XmlTreeBinary.Node c in node.ChildNodes)
            {
                if (c.Name == "Motion")
                {
                    return c.Value as byte[];
                }
            }

            return null;
        }

        private string GetMotionFilePath(string motPath)
        {
            string baseDir = Path.GetDirectoryName(fullPath) + Path.DirectorySeparatorChar;
            string path = baseDir + motPath;
            string fullBase = Path.GetFullPath(baseDir);
            string fullTarget = Path.GetFullPath(path);
            if (!fullTarget.StartsWith(fullBase, StringComparison.Ordinal))
            {
                return null;
            }
            return path;
        }

        public void SetScreenInfo(CameraBehaviour c)
        {
            c.ScreenWidth = screenWidth;
            c.ScreenHeight = screenHeight;
            c.CropU = cropU;
            c.CropD = cropD;
            c.CropL = cropL;
            c.CropR = cropR;
        }


        public bool Load(XmlTreeBinary tree)
        {
            return Load(tree, null);
        }

        public bool Load(XmlTreeBinary tree, Dictionary<string, byte[]> motionBytes)
        {
            TimeKeeper timeKeeper = ReadTimeKeeper(tree);
            LoadTextureListXML(tree);

            LoadAudioClip(tree);

            bool bCamera = false;

            XmlTreeBinary.Node root = tree.Root;

            if (root.Name == "celsysdocument")
            {
                List<GameObject> cList = new List<GameObject>();

                foreach (XmlTreeBinary.Node c in root.ChildNodes)
                {
                    switch (c.Name)
                    {
                        case "Character":
                            setShader = Shader.Find("Toon/Normal Outline");
                            setShaderAlpha = Shader.Find("Toon/Normal Outline Transparent");

                            GameObject characterObj = ReadCharacter(c);
                            string chMotPath = fileNoExt + "_" + c.Attributes["alias"].Value + ".cmt";

                            CharacterBehaviour cb = characterObj.AddComponent<CharacterBehaviour>();
                            cb.timeKeeper = timeKeeper;

                            byte[] mBytes;
                            if (motionBytes != null && motionBytes.TryGetValue(chMotPath, out mBytes))
                            {
                                cb.MotionBytes = mBytes;
                            }
                            else
                            {
                                cb.MotionBytes = LoadMotionTag(c);

                                if (cb.MotionBytes == null)
                                {
                                    string textDir = GetMotionFilePath(chMotPath);

                                    if (textDir != null && File.Exists(textDir))
                                    {
                                        cb.MotionBytes = File.ReadAllBytes(textDir);
                                    }
                                }
                            }

                            cb.Setup();
                            cb.InitFromXMLNode(c);


                            cList.Add(characterObj);
                            break;
                        case "BG":
                            setShader = Shader.Find("Custom/Const");
                            setShaderAlpha = Shader.Find("Custom/Const");

                            GameObject roomObj = ReadCharacter(c);
                            string btMotPath = fileNoExt + "_" + c.Attributes["alias"].Value + ".cmtb";

                            RoomObjectBehaviour rb = roomObj.AddComponent<RoomObjectBehaviour>();
                            rb.timeKeeper = timeKeeper;
                            rb.MotionBytes = LoadMotionTag(c);
                            if (rb.MotionBytes == null)
                            {
                                string textDir = GetMotionFilePath(btMotPath);
                                if (textDir == null)
                                {
                                    throw new FileNotFoundException("Motion file not found.", btMotPath);
                                }
                                rb.MotionBytes = File.ReadAllBytes(textDir);
                            }

                            XmlTreeBinary.Attribute bgRoot = c.Attributes["BGRoot"];
                            if (bgRoot != null)
                            {
                                rb.BGRootUUID = bgRoot.Value;
                            }

                            rb.Setup();
                            rb.InitFromXMLNode(c);

                            cList.Add(roomObj);
                            break;

                        case "SmallObject":
                            setShader = Shader.Find("Toon/Normal Outline");
                            setShaderAlpha = Shader.Find("Toon/Normal Transparent");

                            GameObject objObj = ReadCharacter(c);
                            string soMotPath = fileNoExt + "_" + c.Attributes["alias"].Value + ".cmts";

                            SmallObjectBehaviour sb = objObj.AddComponent<SmallObjectBehaviour>();
                            sb.timeKeeper = timeKeeper;
                            sb.MotionBytes = LoadMotionTag(c);
                            if (sb.MotionBytes == null)
                            {
                                string textDir = GetMotionFilePath(soMotPath);
                                if (textDir == null)
                                {
                                    throw new FileNotFoundException("Motion file not found.", soMotPath);
                                }
                                sb.MotionBytes = File.ReadAllBytes(textDir);
                            }

                            sb.Setup();
                            sb.InitFromXMLNode(c);

                            cList.Add(objObj);
                            break;

                        case "Camera":

                            if (!_ignoreCameraMotion && CSCUCamera != null)
                            {
                                Camera target = CSCUCamera;

                                string cmtPath = fileNoExt + "_" + c.Attributes["alias"].Value + ".cmtc";

                                CameraBehaviour camBehaviour = target.gameObject.GetComponent<CameraBehaviour>();
                                if (camBehaviour != null)
                                {
                                    GameObject.Destroy(camBehaviour);
                                    camBehaviour = null;
                                }

                                if (camBehaviour == null)
                                {
                                    camBehaviour = target.gameObject.AddComponent<CameraBehaviour>();
                                }

                                byte[] cBytes;
                                if (motionBytes != null && motionBytes.TryGetValue(cmtPath, out cBytes))
                                {
                                    camBehaviour.MotionBytes = cBytes;
                                }
                                else
                                {
                                    camBehaviour.MotionBytes = LoadMotionTag(c);

                                    if (camBehaviour.MotionBytes == null)
                                    {
                                        string textDir = GetMotionFilePath(cmtPath);

                                        if (textDir != null && File.Exists(textDir))
                                        {
                                            camBehaviour.MotionBytes = File.ReadAllBytes(textDir);
                                        }
                                    }
                                }
                                camBehaviour.timeKeeper = timeKeeper;
                                SetScreenInfo(camBehaviour);

                                bCamera = true;
                            }
                            break;

                        case "Caption":
                            GameObject captionObj = new GameObject(c.Attributes["name"].Value);
                            CaptionBehaviour captionBehaviour = captionObj.AddComponent<CaptionBehaviour>();
                            captionBehaviour.timeKeeper = timeKeeper;
                            captionBehaviour.CaptionFont = captionFont;

                            captionBehaviour.MotionBytes = LoadMotionTag(c);

                            captionBehaviour.Setup();

                            cList.Add(captionObj);


                            break;
                        default:
                            break;
                    }
                }

                if (RootObj != null)
                {
                    foreach (GameObject c in cList)
                    {
                        c.transform.parent = RootObj.transform;
                    }
                }

            }

            if (!bCamera && !_ignoreCameraMotion)
            {   // 初期値をセットしておかなければならないので,カメラを読み込まなかった場合もCameraBehaviourを追加しておく.
                Camera target = CSCUCamera;

                if (target != null)
                {
                    CameraBehaviour camBehaviour = target.gameObject.GetComponent<CameraBehaviour>();
                    if (camBehaviour == null)
                    {
                        camBehaviour = target.gameObject.AddComponent<CameraBehaviour>();
                    }
                    SetScreenInfo(camBehaviour);
                    camBehaviour.timeKeeper = timeKeeper;
                }
            }

            return true;
        }
        
        
        /// <summary>
        /// 構造だけ取得する
        /// </summary>
        public XmlTreeBinary LoadTreeOnly(byte[] byteData)
        {
            XmlTreeBinary r = new XmlTreeBinary();
            bool isDefault;
            if (r.ReadBin(new MemoryStream(byteData), "cscu0100", out isDefault))
            {
                return r;
            }
            return null;
        }

        /// <summary>
        /// CAS時
        /// </summary>
        public bool Load(byte[] byteData, Dictionary<string, byte[]> motionBytes)
        {
            XmlTreeBinary r = new XmlTreeBinary();
            if (byteData != null)
            {
                bool isDefault = false;
                MemoryStream mls = new MemoryStream(byteData);
                if (r.ReadBin(mls, "cscu0100", out isDefault))
                {
                    return Load(r, motionBytes);
                }
            }

            return false;
        }


        public class SkinData
        {
            public string nodeName;
            public Matrix4x4 bindmatrix;
            public Matrix4x4 offsetmatrix;

            public List<int> index;
            public List<float> weight;
        }
    }
}
