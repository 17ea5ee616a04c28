/*
 * Drives one animated character under Unity. It builds a skeleton and, when the required bones
 * exist, links it to the model's bone hierarchy through exchange. Each frame it plays mixed motion
 * clips on the skeleton and pushes the pose back to the meshes. Setup runs through
 * InitFromXMLNode, either from the constructor's option bytes or later from Start via InitAll: it
 * loads nnb and physics data, calls InitCharacter to create skelL and exchange, then InitDeformer.
 * Update poses the skeleton, extra nodes, shells and physics; LateUpdate then deforms meshes and
 * applies face texture and visibility. dicParams is the shared name-to-value table that playback
 * writes and the actor's parameter objects read.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;

using SydeZa;

namespace SydeZa
{
    /// <summary>
    /// 再生用Actorクラスの新型.
    /// </summary>
    public class ClipActor : ClipObject
    {
        /// <summary>
        /// Selects how Update obtains the pose. Mixer evaluates Mixer at the current frame.
        /// MixerResult replays the stored ResultPlay value and ignores the frame.
        /// </summary>
        public enum MotionPlayType { 
            Mixer=0,
            MixerResult=1,
        }
        private MotionPlayType _playType = MotionPlayType.Mixer;

        public MotionPlayType PlayType
        {
            get { return _playType; }
            set { _playType = value; }
        }
        private LaSkeleton3Sebo skelL;
        /// <summary>
        /// Played only when PlayType is MixerResult. Update reads this value but never changes it,
        /// so the caller has to keep it current from frame to frame.
        /// </summary>
        public MixerResult ResultPlay
        {
            get { return mixerResult; }
            set { mixerResult = value; }
        }
        public LaSkeleton3Sebo Skeleton
        {
            get { return skelL; }

        }
        /// <summary>
        /// The setter reads the whole rotation, replaces only Y and writes it back, so X and Z are
        /// kept. Both accessors need skelL, which exists only after InitCharacter.
        /// </summary>
        public float RotationY
        {
            set
            {
                UnityEngine.Vector3 vecAngle = skelL.Rotation.vector3;
                vecAngle.y = value;
                skelL.Rotation = vecAngle;
            }
            get
            {
                return skelL.Rotation.Y;
            }
        }
        /// <summary>
        /// Pausing skips only motion evaluation in Update. Skeleton calculation, copying to the
        /// scene, shells and physics still run on the last pose.
        /// </summary>
        private bool isPause = false;
        public bool IsPause
        {
            get { return isPause; }
            set { isPause = value; }
        }
        private C3DLAExchange exchange = null; //ローダブルキャラクターのスケルトン
        private C3DNnb nnb = null;		 //ローダブルキャラクターの追加ボーン
        private FaceTexture faceTex = null; //顔テクスチャ動的変更機能
        private PhysicsApply physicsApply = null;   //揺れもの

        /// <summary>指定したname以下の名前を持つノードがすべて存在しているかを取得.大文字小文字を無視した比較を行または衣装の埋め込みspineの複数化に対処用.</summary>
        private static string[] needBBoneNames = {
			"__GroupRoot",
			"__SkeletonRoot001",
			"hips_bb_",
			"hips_end_bb_",
			"spine_bb_",
			"spine1_bb_",
			"spine2_bb_",
			"neck_bb_",
			"head_bb_",
			"head_end_bb_",
			"rightshoulder_bb_",
			"leftshoulder_bb_",
			"rightarm_bb_",
			"leftarm_bb_",
			"rightforearm_bb_",
			"leftforearm_bb_",
			"righthand_bb_", //create hand
			"lefthand_bb_",  //create hand
			"rightupleg_bb_",
			"leftupleg_bb_",
			"rightleg_bb_",
			"leftleg_bb_",
			"rightfoot_bb_",
			"leftfoot_bb_",
			"righttoebase_bb_",
			"lefttoebase_bb_"
		};
        /// <summary>
        /// Set by InitCharacter. Only when it is true is exchange created, so it also decides
        /// whether Update moves the scene bones at all.
        /// </summary>
        private bool m_isAllBBoneExist = false;

        /// <summary>
        /// Returns false for a null root or at the first name not found under it. It returns true
        /// only when all 26 names in needBBoneNames are found.
        /// </summary>
        private bool IsAllBBoneExist(Transform pRootNode)
        {
            if (pRootNode == null) return false;
            for (int nBone = needBBoneNames.Length, nNum = 0; nNum < nBone; nNum++)
            {
                if (UnityUtil.FindChildRecur(pRootNode, needBBoneNames[nNum]) == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary> オブジェクトグループ.</summary>
        private ObjLayer m_objLayer;

        //アンブレラフックするためにトランスフォームを保持しておく
        private Transform groupRoot;

        /// <summary>
        /// Set at the end of either InitFromXMLNode overload. Start calls InitAll only while it is
        /// false, so option data already loaded by the constructor is not loaded again.
        /// </summary>
        private bool isInitialized;

        /// <summary>再生に使用している値を操作するためのアクセスラッパー</summary>
        private Dictionary<LaMotion, Dictionary<Transform, AnimTransform>>
            dicFastFind = new Dictionary<LaMotion, Dictionary<Transform, AnimTransform>>();

        /// <summary>
        /// Default result replayed in MixerResult mode until ResultPlay replaces it.
        /// </summary>
        private MixerResult mixerResult = new MixerResult();

        /// <summary>
        /// groupRoot is looked up before the option data is parsed because InitFromXMLNode rescales
        /// it and InitCharacter hands it to ObjLayer. If option is null or unreadable, setup is
        /// left to Start.
        /// </summary>
        public ClipActor(GameObject root, string fn,
            bool convHand, byte[] option,
            byte[] motion, TimeKeeper tk)
            : base(root, fn, convHand, motion, tk)
        {
            // Stays null when the object has no "__GroupRoot" child. Update and LateUpdate then
            // skip rescaling it.
            groupRoot = objRoot.transform.FindChild("__GroupRoot");

            //@ルート以下の解析
            if (option != null)
            {
                // Only the binary format is tried here. Unlike InitAll there is no text XML
                // fallback, so any other data leaves the actor uninitialized until Start.
                XmlTreeBinary binRoot = new XmlTreeBinary();
                bool bNotSupportVersion;
                if (binRoot.ReadBin(new MemoryStream(option), "cscu0100", out bNotSupportVersion))
                {
                    //cscuフォーマットのoptionファイルを読み込んだ場合はここで初期化
                    InitFromXMLNode(binRoot.Root);
                }
            }
        }

        /// <summary>
        /// Builds skelL and, when every needed bone is present, the exchange between skelL and the
        /// scene bones. It then registers the actor's parameters in dicParams and with Mixer.
        /// groupRoot and nnb must already be set, because ObjLayer is built from them.
        /// </summary>
        public void InitCharacter(bool isFullSkeleton)
        {
            //仮骨格
            if (isFullSkeleton)
            {
                // The full skeleton, with hand bones added by AdditionalBoneHand. It is chosen
                // when the option data describes loadable skinning.
                skelL = SkeletonAvatar.CreateSkeletonAvatar(true);

                //詳細ハンド姿勢をセットアップする為のクラス
                AdditionalBoneHand addHand = new AdditionalBoneHand(skelL);
                addHand.Build();
            }
            else
            {
                skelL = LaSkeleton3Sebo.CreateSkeleton(true);
            }
            //パラメータインタフェース関係の初期化
            skelL.ChangeBodyEnable.Value = false;

            //大きさの調整.とりあえず決め打ちにしておく
            skelL.BaseScaling = 10.0f;
            skelL.RootTransform.Scaling.Value = Float3.One * 10.0f;
            skelL.RootTransform.Rotation.Value = Float3.UnitY * 180.0f;
            // context shares this skeleton, so shell and mesh deformation read the pose that
            // Update calculates.
            context.Skeleton = skelL;
            m_objLayer = new ObjLayer(groupRoot, nnb, skelL);

            m_isAllBBoneExist = IsAllBBoneExist(this.m_objLayer.GetBasicRootNode());
            if (m_isAllBBoneExist)
            {
                //スケルトンの換算
                exchange = new C3DLAExchange(this.IsConvertHand, this.m_objLayer);
                // Order matters: bone lengths are copied into skelL first, then a T pose is
                // calculated and copied for render at zero time. Only after that are the relations
                // created and recalculated, so they start from a computed rest pose.
                this.exchange.SetBoneLengthToLA();
                skelL.SetTPose(0.0f, 0.0f);
                skelL.CalcSkeleton(0.0f);
                skelL.CopyForRender(skelL.RootTransform.Matrix);

                exchange.CreateRelation(skelL);
                exchange.CreateRelationHand();
                exchange.ToLA(true);
                exchange.RecalcRelation();

                // One QuatObj per node offset, added in GetNodeOffsets order.
                // UpdateBodyRotationDif pairs them with the offsets by index. Each is also
                // registered in dicParams under the scene node's name, so motion clips can animate
                // it.
                foreach (C3DLAExchange.NodeOffset offset in exchange.GetNodeOffsets())
                {
                    QuatObj obj = new QuatObj();
                    obj.Name = offset.c3dNode.name;
                    this.BodyRotationDif.Add(obj);
                    this.dicParams.Add(obj.Name, obj);
                }
            }
            //パラメータインタフェース関係の初期化
            dicParams.Add(this.FaceParam.Name, this.FaceParam);
            dicParams.Add(this.Visibility.Name, this.Visibility);
            //内部基本パラメータの登録
            dicParams.Add(this.skelL.OffsetTranslation.Name, this.skelL.OffsetTranslation);
            dicParams.Add(this.skelL.OffsetRotation.Name, this.skelL.OffsetRotation);
            Mixer.RegistParams(dicParams);
        }
        /// <summary>
        /// Loads the option asset named BaseFileName + "_opt" from Resources. The binary format is
        /// tried first; if it fails, the asset's text is parsed as XML and the document's first
        /// child node becomes the root. With no asset nothing is initialized, and isInitialized
        /// stays false.
        /// </summary>
        private void InitAll()
        {
            XmlNode nodeCharRoot = null;
            //モデル（スキニング）再生に関するxmlの読み込み
            TextAsset assetOpt = Resources.Load(BaseFileName + "_opt") as TextAsset;
            if (assetOpt != null)
            {
                //解析したファイル情報の読み込み用
                XmlTreeBinary binRoot = new XmlTreeBinary();
                MemoryStream ms = new MemoryStream(assetOpt.bytes);
                bool bNotSupportVersion;
                if (binRoot.ReadBin(ms, "cscu0100", out bNotSupportVersion))
                {
                    //cscuフォーマットのoptionファイルを読み込んだ場合はここで初期化
                    InitFromXMLNode(binRoot.Root);
                }
                else
                {
                    //古い形式はテキストなので、DOMにしておく。
                    if (assetOpt != null)
                    {
                        XmlDocument xmlDoc = null;
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(assetOpt.text);
                        nodeCharRoot = xmlDoc.ChildNodes[0];
                    }
                    InitFromXMLNode(nodeCharRoot);
                }
            }
        }
        /// <summary>
        /// XMLを各種クラスに展開　
        /// </summary>
        /// <param name="nodeCharRoot">Node of Action</param>
        public void InitFromXMLNode(XmlNode nodeCharRoot)
        {

            //BaseProperty以下にはなんかいろいろ基本的な設定値があるが、処理系で考慮されているのは
            //Scaleだけだった・・・・　
            if (nodeCharRoot != null) //ルートが存在する場合
            {
                //NNB衣装関係の読み込み
                nnb = null;
                // nnb is loaded before InitCharacter because ObjLayer takes it. When there is no
                // matching data it stays null, and later steps skip it.
                NnbFile nnbLoader = new NnbFile();
                nnb = nnbLoader.Load(nodeCharRoot, objRoot.gameObject);
                if (nnb != null)
                {
                    nnb.Attach(objRoot.transform);
                }
                //XMLをコントロールクラスにバインドする
                physicsApply = new PhysicsApply();
                // Physics is loaded after nnb so that its related bones can be excluded from nnb
                // through IgnoreNodes. It receives TotalScale as it stands at this point.
                physicsApply.Load(nodeCharRoot, objRoot.gameObject, TotalScale);
                if (nnb != null)
                {
                    nnb.IgnoreNodes = physicsApply.RelatedBoneList;
                }
            }
            //衣装：メッシュ変形
            bool isExistsShellInfo = false;

            // This flag alone selects the full skeleton. isExistsShellInfo alone decides whether
            // InitDeformer runs.
            bool isLoadableSkin = false;

            if (nodeCharRoot != null) //ルートが存在する場合
            {
                // The first Shell that contains a "Skinning" child selects the full skeleton. Only
                // ShellInfo being present enables the deformer.
                foreach (XmlNode node in nodeCharRoot.ChildNodes)
                {
                    if (node.Name == "ShellInfo")
                    {
                        isExistsShellInfo = true;
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            if (child.Name == "Shell")
                            {
                                foreach (XmlNode grandChild in child.ChildNodes)
                                {
                                    if (grandChild.Name == "Skinning")
                                    {
                                        isLoadableSkin = true;
                                        break;
                                    }
                                }
                                if (isLoadableSkin)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // A null root still builds the plain skeleton and marks the actor initialized, but no
            // deformer is set up.
            InitCharacter(isLoadableSkin);

            if (nodeCharRoot != null) //ルートが存在する場合
            {
                InitDeformer(nodeCharRoot, isExistsShellInfo, skelL);
            }
            isInitialized = true;
        }

        /// <summary>
        /// Binary counterpart of the XmlNode overload. It reads BaseScale first and rescales
        /// groupRoot before loading nnb and physics, so physics receives TotalScale after BaseScale
        /// has been set. Here any ShellInfo child selects the full skeleton, and no Skinning child
        /// is looked for.
        /// </summary>
        public void InitFromXMLNode(XmlTreeBinary.Node nodeCharRoot)
        {
            // 共通にあたるもののみ先行して処理しておく
            // BaseProperty
            if (nodeCharRoot != null) //ルートが存在する場合
            {
                foreach (XmlTreeBinary.Node child in nodeCharRoot.ChildNodes)
                {
                    if (child.Name == "BaseProperty")
                    {
                        foreach (XmlTreeBinary.Node grandChild in child.ChildNodes)
                        {
                            // When several BaseScale entries exist, the last one read wins.
                            if (grandChild.Name == "BaseScale")
                            {
                                // 初回適用初期化
                                BaseScale = (float)grandChild.Value;
                            }
                        }
                    }
                }
            }

            if (groupRoot != null && MeshDeform.AlwaysScalable) //アンブレラ防止
            {
                groupRoot.localScale = Vector3.one * TotalScale;
            }

            if (nodeCharRoot != null) //ルートが存在する場合
            {
                //NNB衣装関係の読み込み
                nnb = null;
                NnbFile nnbLoader = new NnbFile();
                nnb = nnbLoader.Load(nodeCharRoot, objRoot.gameObject);
                if (nnb != null)
                {
                    nnb.Attach(objRoot.transform);
                }
                //XMLをコントロールクラスにバインドする
                physicsApply = new PhysicsApply();
                physicsApply.Load(nodeCharRoot, objRoot.gameObject, TotalScale);
                if (nnb != null)
                {
                    nnb.IgnoreNodes = physicsApply.RelatedBoneList;
                }
            }
            //衣装：メッシュ変形
            bool isExistsShellInfo = false;
            if (nodeCharRoot != null) //ルートが存在する場合
            {
                foreach (XmlTreeBinary.Node node in nodeCharRoot.ChildNodes)
                {
                    if (node.Name == "ShellInfo")
                    {
                        isExistsShellInfo = true;
                    }
                }
            }
            InitCharacter(isExistsShellInfo);

            if (nodeCharRoot != null) //ルートが存在する場合
            {
                InitDeformer(nodeCharRoot, isExistsShellInfo, skelL);
            }
            isInitialized = true;
        }

        /// <summary>
        /// アンブレラ化されたトランスフォームに負荷とトラブルをもたらさないように、肥大化
        /// </summary>
        private void UpsizeBbox(Transform t)
        {
            if (t.GetComponent<Renderer>() != null)
            {
                SkinnedMeshRenderer smr = t.GetComponent<Renderer>() as SkinnedMeshRenderer;
                if (smr != null)
                {
                    // A 9999-unit cube around the mesh origin. Unity culls renderers by these
                    // bounds, so the mesh stays drawn wherever the bones move it. Renderers that
                    // are not skinned are left as they are.
                    smr.localBounds = new Bounds(Vector3.zero, Vector3.one * 9999.0f);
                }
            }
            // Recurses into every descendant, so one call on the object root covers the whole
            // hierarchy.
            for (int i = 0; i < t.childCount;i++ )
            {
                UpsizeBbox(t.GetChild(i));
            }
        }

        /// <summary>
        /// ボーンの回転に加える追加の回転を適用
        /// </summary>
        private void UpdateBodyRotationDif()
        {
            // Skipped when exchange is null, that is when the bones were missing. It is also
            // skipped when the counts differ, and then every matDif keeps its previous value.
            if (exchange != null && BodyRotationDif != null)
            {
                List<C3DLAExchange.NodeOffset> offsetList = exchange.GetNodeOffsets();
                int count = offsetList.Count;
                if (BodyRotationDif.Count == count)
                {
                    for (int i = 0; i < count; i++)
                    {
                        C3DLAExchange.NodeOffset offset = offsetList[i];
                        // The QuatObj value, as animated through dicParams, becomes the rotation
                        // matrix of the offset at the same index.
                        offset.matDif = Matrix44.CreateFromQuaternion(BodyRotationDif[i].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Number of Update calls left before physics resumes; 0 means physics is not being held.
        /// </summary>
        private int aMoment;
        private List<QuatObj> BodyRotationDif = new List<QuatObj>();
        //顔パラメータインターフェースの取得
        private FloatObj FaceParam = new FloatObj("FaceParam", 0.0f);
        //描画オンオフ
        private BoolObj Visibility = new BoolObj("Visibility", true);

        /// <summary>
        /// Stops physics now and resumes it on the fifth Update after this call: Update counts 5
        /// down through 4, 3, 2 and 1, and calls ResumePhysics when the count reaches 0. Calling it
        /// again restarts the count.
        /// </summary>
        public void StopAMonentPhysics()
        {
            if (physicsApply != null)
            {
                physicsApply.StopPhysics();
            }
            this.aMoment = 5;
        }
        /// <summary>
        /// Start (変更前)
        /// </summary>
        public void Start()
        {
            // Everything below needs skelL, so initialization has to happen first.
            if (!isInitialized)
            {
                InitAll();
            }

            //アンブレラ防止
            UpsizeBbox(this.objRoot.transform);

            //初回のみ必要
            FaceTextureHolder holder = objRoot.GetComponent<FaceTextureHolder>();
            // A FaceTextureHolder component takes priority. The BaseFileName + "_face" asset is
            // tried only when there is no holder. faceTex stays null when neither exists, which
            // disables the LateUpdate step.
            if (holder != null)
            {
                FaceTexMapFile texLoader = new FaceTexMapFile();
                faceTex = texLoader.Load(holder);
            }
            else
            {
                //0605旧型用念の為
                TextAsset assetFace = Resources.Load(BaseFileName + "_face") as TextAsset;
                if (assetFace != null)
                {
                    FaceTexMapFile texLoader = new FaceTexMapFile();
                    faceTex = texLoader.Load(assetFace.bytes);
                }
            }
            //モーション関係の読み込み
            if (motionBytes != null && motionBytes.Length > 0)
            {
                #region pcwの場合
                // Motion bytes from the constructor take priority over the BaseFileName asset.
                // When the binary importer succeeds, its arrangement rotation and translation
                // replace the root transform; on failure the root keeps InitCharacter's values.
                CmtBinFileImporter Importer = new CmtBinFileImporter();
                MemoryStream ms = new MemoryStream(motionBytes);
                bool isLoadBinFile = Importer.Load(ms, Mixer);
                ms.Close();
                if (isLoadBinFile)
                {
                    skelL.RootTransform.Rotation.Value = Importer.ArrangeRotation.Value;
                    skelL.RootTransform.Translation.Value = Importer.ArrangeTranslation.Value;
                }
                #endregion
                // Cleared after use, so a later Start call loads from the asset instead.
                motionBytes = null;
            }
            else if (!string.IsNullOrEmpty(BaseFileName))
            {
                #region pcwの場合
                // The binary format is tried first. Only if it fails is the same asset parsed as
                // text with CMTFile, whose arrangement is then applied without a success check.
                CmtBinFileImporter Importer = new CmtBinFileImporter();
                TextAsset assetMotion = Resources.Load(BaseFileName) as TextAsset;
                bool isLoadBinFile = false;
                if (assetMotion != null)
                {
                    MemoryStream ms = new MemoryStream(assetMotion.bytes);
                    isLoadBinFile = Importer.Load(ms, Mixer);
                    ms.Close();
                    if (isLoadBinFile)
                    {
                        skelL.RootTransform.Rotation.Value = Importer.ArrangeRotation.Value;
                        skelL.RootTransform.Translation.Value = Importer.ArrangeTranslation.Value;
                    }
                }
                if (!isLoadBinFile && assetMotion != null)
                {
                    CMTFile cmtLoader = new CMTFile();
                    cmtLoader.ReadXml(assetMotion.text, Mixer);
                    skelL.RootTransform.Rotation.Value = cmtLoader.ArrangeRotation.Value;
                    skelL.RootTransform.Translation.Value = cmtLoader.ArrangeTranslation.Value;
                }
                #endregion
            }
            //インスタンス生成時は、揺れものはStopPhysicsしておく
            StopAMonentPhysics();
        }
        public void FixedUpdate()
        {
        }

        /// <summary>
        /// Poses the scene nodes that the clip's CharacterMotion animates directly, outside the
        /// skeleton. With weight 1 each transform is overwritten. Below 1 it is interpolated from
        /// its current value, which is how PlayExtMotion layers several clips in one frame.
        /// </summary>
        private void SetExtMotion(MotionClip clip, float frame, float weight, bool isConvertHand)
        {
            LaMotion motion = clip.Motion;
            CharacterTransition trans = clip.Transition as CharacterTransition;
            Dictionary<Transform, AnimTransform> dicBone = null;
            // Names are resolved to Transforms once per LaMotion and cached in dicFastFind for the
            // actor's lifetime. A name not found at that first lookup stays out of the cache for
            // good.
            if (dicFastFind.ContainsKey(motion))
            {
                dicBone = dicFastFind[motion];
            }
            else
            {
                //初回は探索し、次からは即時取得
                CharacterMotion setMotion = motion.ExtData as CharacterMotion;
                dicBone = new Dictionary<Transform, AnimTransform>();
                foreach (KeyValuePair<string, AnimTransform> pair in setMotion.ExtMotionNodes)
                {
                    Transform t = m_objLayer.FindNodeNnbSurpport(pair.Key);
                    if (t != null)
                    {
                        dicBone[t] = pair.Value;
                    }
                }
                dicFastFind[motion] = dicBone;
            }
            bool isBlend = weight < 1.0f;
            // The skeleton's current rotation; it affects only the root node below.
            Matrix44 mtxRot = MatrixUtil.RotationXYZ(skelL.Rotation);
            foreach (KeyValuePair<Transform, AnimTransform> pair in dicBone)
            {
                Transform t = pair.Key;
                if (t != null)
                {
                    Float3 frot = pair.Value.CalcRotation(frame);
                    //回転をx→y→zに戻す　変換はhip基準に　回転は一番外側
                    Matrix44 mtxRot2 = MatrixUtil.RotationXYZ(frot);

                    //ノードのポジション
                    if (t == this.m_objLayer.RootNode)
                    {
                        // Only the root node receives a position. Its animated position and
                        // rotation are combined with the transition offset, the transition's
                        // MotionPlayMatrix and the skeleton rotation, and the resulting
                        // translation is used. Other nodes keep their position and take only their
                        // animated rotation.
                        Float3 v3Pos = pair.Value.CalcPosition(frame);
                        Matrix44 offset = Matrix44.Identity;
                        if (trans != null)
                        {
                            offset = trans.CalcOffsetMatrixPosModify(v3Pos, clip.Motion, frame);
                            mtxRot2.Translation = v3Pos;
                            mtxRot2 *= offset * trans.MotionPlayMatrix * mtxRot;
                        }
                        else
                        {
                            mtxRot2.Translation = v3Pos;
                            mtxRot2 *= offset * mtxRot;
                        }
                        v3Pos = mtxRot2.Translation;

                        if (isConvertHand)
                        {
                            // Negating Z mirrors the position across the XY plane; the quaternion
                            // change below mirrors the rotation to match.
                            v3Pos.Z = -v3Pos.Z;
                        }
                        Vector3 scaledPos = v3Pos.vector3 * UnitScale;
                        if (isBlend)
                        {
                            // With weight 0.7 the node ends 70% of the way from its current
                            // position to the new one.
                            scaledPos = Vector3.Lerp(t.localPosition, scaledPos, weight);
                        }

                        // Blending happens after scaling, so t.localPosition is lerped as it
                        // stands against the scaled position.
                        t.localPosition = scaledPos;
                    }
                    Quaternion q = QuaternionUtil.QuaternionFromMatrix(mtxRot2.matrix);
                    if (isConvertHand)
                    {
                        // (x, y, -z, -w) is the negation of (-x, -y, z, w), so it is the same
                        // rotation. That is the original rotation mirrored across the XY plane.
                        q.z = -q.z;
                        q.w = -q.w;
                    }
                    if (isBlend)
                    {
                        // Slerp from the node's present local rotation, which already holds the
                        // result of earlier SetExtMotion calls this frame.
                        q = Quaternion.Slerp(t.localRotation, q, weight);
                    }
                    t.localRotation = q;
                }
            }
        }

        /// <summary>
        /// Layers clips on the extra nodes the same way MotionPlayer layers them on the skeleton.
        /// The previous clip is written at full weight, then the current clip is blended over it at
        /// 1 - PrevWeight. For example, PrevWeight 0.3 leaves each node 30% previous and 70%
        /// current pose.
        /// </summary>
        public void PlayExtMotion(MixerResult result,bool isConvertHand)
        {
            if (result.PrevClip != null)
            {
                SetExtMotion(result.PrevClip, result.PrevFrame, 1.0f, isConvertHand);
                SetExtMotion(result.CurrentClip, result.CurrentFrame, 1.0f - result.PrevWeight, isConvertHand);
            }
            else if (result.CurrentClip != null)
            {
                SetExtMotion(result.CurrentClip, result.CurrentFrame, 1.0f, isConvertHand);
            }
            // The next clip blends over everything above at NextWeight.
            if (result.NextClip != null)
            {
                SetExtMotion(result.NextClip, result.NextFrame, result.NextWeight, isConvertHand);
            }
        }

        /// <summary>
        /// 毎Frame処理
        /// </summary>
        public void Update()
        {
            // Counts down the physics hold started by StopAMonentPhysics.
            if (this.aMoment > 0)
            {
                this.aMoment--;
                if (this.aMoment == 0)
                {
                    if (physicsApply != null)
                    {
                        physicsApply.ResumePhysics();
                    }
                }
            }
            // Advances a frame counter at 60 frames per second: a deltaTime of 0.02 adds 1.2
            // frames. The modulo loops it over the mixer's length, so 310.5 with an EndFrame of
            // 300 plays frame 10.5.
            currentFrame += Time.deltaTime * 60.0f;
            float frame = currentFrame % Mixer.EndFrame;

            //タイムキーパーモード
            if (timeKeeper != null)
            {
                // A TimeKeeper replaces the local frame entirely, though currentFrame keeps
                // advancing.
                frame = timeKeeper.CurrentFrame60;
            }
            
            if (!this.isPause)
            {
                switch (this.PlayType)
                {
                    case MotionPlayType.Mixer:
                        // PlayCharacter chooses and blends clips for this frame, poses skelL and
                        // writes dicParams. Its result then drives the extra nodes with the same
                        // weights.
                        var result = MotionPlayer.PlayCharacter(Mixer, skelL, frame, dicParams);
                        PlayExtMotion(result, IsConvertHand);
                        break;

                    case MotionPlayType.MixerResult:
                        MixerResult saveResult = this.mixerResult;
                        MotionPlayer.PlayFromResult(saveResult, Mixer, skelL, dicParams);
                        PlayExtMotion(saveResult, IsConvertHand);
                        break;
                }
            }
            // The group root is held at scale 1 while the pose is calculated and copied to the
            // scene. It goes back to TotalScale only before ToC3DPosition, so the earlier steps
            // work on unscaled transforms.
            if (groupRoot != null && MeshDeform.AlwaysScalable)
            {
                groupRoot.localScale = Vector3.one * 1.0f;
            }
            //キャラクター移動
            if (exchange != null && skelL != null)
            {
                //RotationDif適用
                UpdateBodyRotationDif();

                // Body-change motion applies only when ChangeBodyEnable is set, and InitCharacter
                // sets it to false.
                if (this.skelL.ChangeBodyEnable.Value)
                {
                    this.skelL.ApplyChangeBodyMotion(false);
                }
                // CalcSkeleton has to follow the rotation offsets and precede CopyForRender, which
                // takes the root transform matrix.
                skelL.CalcSkeleton(Time.deltaTime);
                Matrix44 offset = this.skelL.RootTransform.Matrix;
                skelL.CopyForRender(offset);
                //変形（位置調整）
                if (MeshDeform.AlwaysScalable)
                {
                    exchange.ToC3D();
                }
                else
                {
                    exchange.ToC3D();
                }
            }

            //衣装：頂点右手左手整合性修正（閾値またぎ対応版）
            if (nnb != null)
            {
                // nnb copies its pose after the main bones have been written to the scene. The
                // exchange handles the hand bones after that.
                nnb.CopyPose(false);
            }
            if (exchange != null)
            {
                exchange.ToLAHand();
            }

            if (groupRoot != null && MeshDeform.AlwaysScalable)
            {
                groupRoot.localScale = Vector3.one * TotalScale;
            }
            if (exchange != null)
            {
                exchange.ToC3DPosition(nnb, BaseScale, UnitScale);
            }

            //衣装シェルアニメ
            if (context != null)
            {
                // Shells are updated only when the context has any. The root matrix keeps its
                // rotation, but its translation is scaled by UnitScale.
                if (context.Shells.Count > 0)
                {
                    //キャラクタースケルトンから座標実稼働行列を作る
                    Matrix44 mtx = skelL.RootTransform.Matrix;
                    mtx.Translation = mtx.Translation * UnitScale;

                    //シェルだけ変形
                    context.UpdateShell(Time.deltaTime, ConstructionHistory.Result);
                    foreach (AtModel model in context.Shells)
                    {
                        if (model.Shell != null)
                        {
                            model.Shell.UpdatePositionForRender(mtx);
                        }
                    }
                    // The patch takes shell vertices only after every shell has been positioned,
                    // and then calculates.
                    context.Patch.SetShellVertex();
                    context.Patch.Calc();
                }
            }
            if (physicsApply != null)
            {
                // Physics is applied last, after all bone and shell updates for the frame.
                physicsApply.Apply();
            }
        }

        /// <summary>
        ///モデルおよびプラグインの適用が完了した後
        /// </summary>
        public void LateUpdate()
        {

            // LateUpdate runs after every Update in the frame, so this sees the frame's final
            // pose.
            if (physicsApply != null)
            {
                physicsApply.SetVisibleObj();
            }
            //顔テクスチャ動的変更
            if (faceTex != null)
            {
                // The face texture is chosen by FaceParam's Tag, which PlayDicParam copies
                // from the animation node, and not from its float value.
                faceTex.Apply(this.FaceParam.Tag, objRoot.gameObject);
            }
            //メッシュ側にアニメーションを反映する－air形式の場合
            if (Visibility.Value)
            {
                // Deformation runs only while Visibility is true. A hidden actor skips it, but its
                // renderers are still switched off below.
                if (groupRoot != null && MeshDeform.AlwaysScalable)
                {
                    groupRoot.localScale = Vector3.one * TotalScale;
                }
                foreach (MeshDeform mesh in meshDeformList)
                {
                    // Each mesh is deformed from the shared patch and shape parameters, using the
                    // skeleton's root matrix.
                    Matrix44 offset = skelL.RootTransform.Matrix;
                    mesh.Deform(context.Patch, offset,
                        context.DicShapeParam, BaseScale, UnitScale);
                }
            }
            //描画オンオフ
            foreach (MeshDeform mesh in meshDeformList)
            {
                // Visibility can be animated through dicParams, so every deformed mesh's renderer
                // is updated each frame.
                mesh.GameObject.GetComponent<Renderer>().enabled=Visibility.Value;
            }
        }
    }
}
