/*
 * Extends a skeleton with seven extra nodes (IDs 158–164) after the 158 base nodes and poses three
 * chained bones, 158 to 160, between the kosi matrix from calc_mune_kosi and effector node 47.
 * Node 161 ends that chain, and its global matrix is the base the neck and both arm routines start
 * from. A second LaSkeleton3Sebo made by MakeChangeBody acts as a reference pose.
 * ApplyChangeBodyMotion picks one of four variants by CBType; each poses the reference, rebuilds
 * key node positions with this skeleton's own lengths, and copies local matrices across.
 * MotionTransform applies one matrix to the position nodes and the rotation nodes.
 */
namespace SydeZa {
    using UnityEngine;

    /// <summary>
    /// Node IDs are positions in Nodes: 0–157 come from the base table and 158–164 from
    /// s_Skeleton3SeboInitData, appended in that order by InitSkeleton.
    /// </summary>
    public class LaSkeleton3Sebo : LaSkeleton {
        /// <summary>
        /// Every loop over s_Skeleton3SeboInitData runs this many times, so the value must not
        /// exceed the array's length; the ID arithmetic 158 + i also depends on it.
        /// </summary>
        public const int NUM_SKELETON_3BONE_ADD = 7;

        /// <summary>
        /// Backing store for CBType; it starts at 0, which casts to ChangeBodyType.Normal.
        /// </summary>
        public IntObj CBTypeIndex = new IntObj(0);

        /// <summary>
        /// The members' order is their integer value in CBTypeIndex (Normal 0, A 1, B 2, FootBase
        /// 3), so reordering them changes how stored values are read.
        /// </summary>
        public enum ChangeBodyType {
            Normal,
            A,
            B,
            FootBase,
        };

        // 背骨
        public static SkeletonData[] s_Skeleton3SeboInitData =
        {
            new SkeletonData("j_sebo_b","j_sebo_b"      ,"e_kosi"       ,"背骨Ｂ"       ,0f,0f,0f, 0f,0f,0f  ,ENodeType.Bone),           // 158
            new SkeletonData("j_sebo_m","j_sebo_m"      ,"j_sebo_b"     ,"背骨Ｍ"       ,0f,0f,0f, 0f,0f,0f  ,ENodeType.Bone),           // 159
            new SkeletonData("j_sebo_t","j_sebo_t"      ,"j_sebo_m"     ,"背骨Ｔ"       ,0f,0f,0f, 0f,0f,0f  ,ENodeType.Bone),           // 160
            new SkeletonData("e_sebo_t","e_sebo_t"      ,"j_sebo_t"     ,"背骨エフェクタ",0f,0f,0f, 0f,0f,0f  ,ENodeType.Null),            // 161
            new SkeletonData("SW_sebo","SW_sebo"        ,"j_sebo_t"     ,"背骨スイッチ" , 0f,0f,0f, 0f,0f,0f , ENodeType.Effector),       // 162
            new SkeletonData("t_sebo","t_sebo"          ,"j_mune"       ,"背骨位置"     ,0f,0f,0f, 0f,0f,0f  ,ENodeType.Effector),       // 163
            new SkeletonData("t_m_sebo","t_m_sebo"      ,"j_mune"       ,"背骨Ｍ位置"   ,0f,0f,0f, 0f,0f,0f  ,ENodeType.Effector),       // 164
        };

        /// <summary>
        /// Searches only the added entries by Name and maps index i to ID 158 + i, so "j_sebo_m" at
        /// index 1 gives 159; any other name goes to the base lookup.
        /// </summary>
        public static int GetConstNodeID(string name) {
            for (int i = 0; i < LaSkeleton3Sebo.NUM_SKELETON_3BONE_ADD; i++) {
                if (name == LaSkeleton3Sebo.s_Skeleton3SeboInitData[i].Name) {
                    return i + 158;
                }
            }

            // Names outside the added table, including base names such as "j_mune", resolve here.
            return LaSkeleton.GetConstNodeID(name);
        }

        /// <summary>
        /// Uses the same search as GetConstNodeID, but returns the table entry instead of its ID
        /// and falls back to the base table in the same way.
        /// </summary>
        public static SkeletonData GetConstNodeData(string name) {
            for (int i = 0; i < LaSkeleton3Sebo.NUM_SKELETON_3BONE_ADD; i++) {
                if (name == LaSkeleton3Sebo.s_Skeleton3SeboInitData[i].Name) {
                    return LaSkeleton3Sebo.s_Skeleton3SeboInitData[i];
                }
            }

            return LaSkeleton.GetConstNodeData(name);
        }

        /// <summary>
        /// 158 base nodes plus 7 added ones gives 165, matching the count InitSkeleton adds.
        /// </summary>
        public override int ConstBoneNum {
            get {
                return 158 + LaSkeleton3Sebo.NUM_SKELETON_3BONE_ADD;
            }
        }

        //////////////////////////////////////////

        /// <summary>
        /// スケルトンを初期化
        /// </summary>
        public override void InitSkeleton() {
            // Base nodes go in first, so each lands at its table index. The appended nodes then
            // get IDs 158–164, which the hard-coded indices across this class rely on, provided
            // Nodes starts out empty.
            for (int i = 0; i < 158; i++) {
                this.Nodes.Add(SkeletonNode.Create(
                    this,
                    ref LaSkeleton.s_SkeletonInitData[i]
                ));
            }
            for (int i = 0; i < NUM_SKELETON_3BONE_ADD; i++) {
                this.Nodes.Add(SkeletonNode.Create(
                    this,
                    ref LaSkeleton3Sebo.s_Skeleton3SeboInitData[i]
                ));
            }
            // Parents are connected only after both loops, so every entry, base or added, is in
            // Nodes by then. Bone lengths are set last because SetAllBoneLength reads local
            // positions.
            InitParentConnect();
            SetAllBoneLength();
        }

        /// <summary>
        /// ChangeBody化する
        /// </summary>
        public override void MakeChangeBody() {
            // The new skeleton becomes the refSkel that ApplyChangeBodyMotion reads. It is
            // initialised here, but MakeChangeBody is not called on it, so this method gives it no
            // ChangeBody of its own.
            this.LaChangeBody = new LaSkeleton3Sebo();
            this.LaChangeBody.InitSkeleton();
        }

        /// <summary>
        /// ボーン長を計算
        /// </summary>
        public override void SetAllBoneLength() {
            // The base lengths are set first, then overridden for the three added bones.
            base.SetAllBoneLength();

            // Each of bones 158–160 gets a third of node 136's local X, so their chain spans that
            // full length. For X = 0.3, each bone is 0.1. CalcMuneKosi3Sebo walks these lengths
            // along each bone's X axis to find where the next bone starts.
            SetBoneLength(158, this.GetLocalPositionX(136) / 3.0f);
            SetBoneLength(159, this.GetLocalPositionX(136) / 3.0f);
            SetBoneLength(160, this.GetLocalPositionX(136) / 3.0f);
        }

        /// <summary>
        /// スケルトン姿勢計算(根→先)
        /// </summary>
        public override void CalcSkeletonCore(float elapsed) {
            // Global positions are refreshed first, so the GetGlobalPosition reads below see the
            // current local state.
            CalcSkeletonGlobalPosition();

            // ルートボーン
            Matrix44 rootMatrix = GetLocalMatrix(25);
            // Node 25 keeps the rotation of its local matrix, takes node 1's global position as
            // its translation, and then has its Y translation (M42) forced to 0.001 whatever node
            // 1's height is.
            rootMatrix.Translation = this.GetGlobalPosition(1);
            rootMatrix.M42 = 0.001f;
            SetGlobalMatrix(25, ref rootMatrix);

            // This must run before CalcRightArm3Sebo, CalcLeftArm3Sebo and CalcKubi3Sebo. Those
            // read node 161's global matrix, which is written only at the end of
            // CalcMuneKosi3Sebo.
            CalcMuneKosi3Sebo();
            CalcRightFoot();
            CalcRightTuma();
            CalcLeftFoot();
            CalcLeftTuma();
            CalcRightArm3Sebo();
            CalcLeftArm3Sebo();
            CalcKubi3Sebo();
        }

        /// <summary>
        /// Gets the kosi matrix from calc_mune_kosi, works out two aim targets and three
        /// up-reference points, then aims bones 158, 159 and 160 one after another. Each bone
        /// starts at the previous bone's end, and node 161 is placed at the tip.
        /// </summary>
        public void CalcMuneKosi3Sebo() {
            // The root for calc_mune_kosi is node 0's global matrix, not the node 25 matrix set in
            // CalcSkeletonCore.
            Matrix44 rootMatrix = this.Nodes[0].GlobalMatrix;

            // トルソ
            Float3 muneBottomPos = this.GetGlobalPosition(1);
            Float3 muneTopPos = this.GetGlobalPosition(2);
            // 背骨の計算
            Matrix44 muneMatrix = Matrix44.Identity;
            Matrix44 kosiMatrix = Matrix44.Identity;
            // Both matrices come back through ref; only kosiMatrix is read after this call.
            calc_mune_kosi(ref rootMatrix, ref muneBottomPos, ref muneTopPos, ref muneMatrix, ref kosiMatrix,
                    SKELETON_INDEX.N_MUNE,
                    SKELETON_INDEX.C_MUNE,
                    SKELETON_INDEX.J_MUNE,
                    SKELETON_INDEX.CHN_MUNE_LEN,
                    SKELETON_INDEX.N_KOSI_A,
                    SKELETON_INDEX.N_KOSI_B,
                    SKELETON_INDEX.C_KOSI,
                    SKELETON_INDEX.CHN_KOSI_LEN
                );

            float kosiLength = this.GetLocalPositionX(136);
            float muneLength = this.GetLocalPositionX(135);
            // Node 162's local Y works as a blend weight for the aim targets below.
            float skSWValue = this.GetLocalPositionY(162);

            // Effector
            Matrix44 effTcMatrix = this.GetGlobalMatrix(47);
            // 腰からスタート
            Float3 localOffsetHara = Float3.Zero;
            // Three reference points, each an offset along a node's local Y axis. offsetHara is
            // 2.5 × kosiLength up node 48, offsetMune is 4.5 × muneLength down node 44, and
            // offsetTuma is kosiLength up node 47. They feed the targets and up hints below.
            localOffsetHara.Y = kosiLength * 2.5f;   // 一番下のボーンの長さで異なる
            Float3 offsetHara = Float3.Transform(localOffsetHara, this.GetGlobalMatrix(48));

            // 胸からスタート
            Float3 localOffsetMune = Float3.Zero;
            localOffsetMune.Y = -muneLength * 4.5f;
            Float3 offsetMune = Float3.Transform(localOffsetMune, this.GetGlobalMatrix(44));

            // エンドエフェクタ起点
            Float3 localOffsetTc = Float3.Zero;
            localOffsetTc.Y = kosiLength;
            Float3 offsetTuma = Float3.Transform(localOffsetTc, effTcMatrix);

            // ターゲット位置へ背骨を向ける
            float lowerRate = 0.65f + (1.0f - 0.65f) * skSWValue;
            Float3 targetPosLower = kosiMatrix.Translation * lowerRate + (offsetTuma * (1.0f - lowerRate));
            float upperRate = 0.85f + (1.0f - 0.85f) * skSWValue;
            Float3 targetPosUpper = kosiMatrix.Translation * upperRate + (offsetTuma * (1.0f - upperRate));

            // Each target is turned into a frame with the kosi rotation. The local positions of
            // nodes 163 and 164 are then applied as offsets in those frames, so those two nodes
            // shift the final aim points.
            Matrix44 effLower = kosiMatrix;
            effLower.Translation = targetPosLower;
            targetPosLower = Float3.Transform(this.GetLocalPosition(163), effLower);
            Matrix44 effUpper = kosiMatrix;
            effUpper.Translation = targetPosUpper;
            targetPosUpper = Float3.Transform(this.GetLocalPosition(164), effUpper);

            // 背骨三本

            Matrix44 matCurrentSebo3 = effTcMatrix;
            Matrix44 matCurrentSebo3_local;

            Float3 eyePosBSB3 = matCurrentSebo3.Translation;
            // The up hint is a 0.666/0.334 mix of offsetMune and offsetHara, taken relative to the
            // bone's start. Later steps take each bone's end as its length along local X, so the
            // result must carry the bone along X.
            MatrixUtil.LookAtX(out matCurrentSebo3_local, eyePosBSB3, targetPosLower, (offsetMune * 0.666f) + (offsetHara * 0.334f) - eyePosBSB3);

            this.SetGlobalMatrix(158, ref matCurrentSebo3_local);

            // Despite its name, seboMMatrix is a point: (length of 158, 0, 0) moved into bone
            // 158's frame gives that bone's tip, where bone 159 starts.
            Float3 seboMMatrix = Float3.Zero;
            seboMMatrix.X = GetBoneLength(158);
            Float3.Transform(ref seboMMatrix, ref matCurrentSebo3_local, out seboMMatrix);
            Float3 offsetSeboHara = (offsetMune * 0.166f) + (offsetHara * 0.834f);
            // Bone 159 aims at the upper target, and its up hint leans toward offsetHara (0.834)
            // rather than offsetMune (0.166).
            MatrixUtil.LookAtX(out matCurrentSebo3_local, seboMMatrix, targetPosUpper, offsetSeboHara - seboMMatrix);
            this.SetGlobalMatrix(159, ref matCurrentSebo3_local);

            Float3 kubiBMatrix = Float3.Zero;
            kubiBMatrix.X = GetBoneLength(159);
            Float3.Transform(ref kubiBMatrix, ref matCurrentSebo3_local, out kubiBMatrix);
            Float3 offsetHaraMuneT = offsetHara;
            // The third bone aims straight at the kosi translation, not a blended target, and uses
            // offsetHara alone for its up hint.
            MatrixUtil.LookAtX(out matCurrentSebo3_local, kubiBMatrix, kosiMatrix.Translation, offsetHaraMuneT - kubiBMatrix);

            this.SetGlobalMatrix(160, ref matCurrentSebo3_local);

            Matrix44 kubiTMatrix = Matrix44.Identity;
            // An identity matrix with X translation equal to bone 160's length is multiplied by
            // bone 160's matrix. Node 161 gets bone 160's rotation, placed at that bone's tip.
            kubiTMatrix.M41 = GetBoneLength(160);
            kubiTMatrix *= matCurrentSebo3_local;
            this.SetGlobalMatrix(161, ref kubiTMatrix);
        }

        /// <summary>
        /// Reads node 161, so it gives current results only after CalcMuneKosi3Sebo has run in the
        /// same pass.
        /// </summary>
        public void CalcKubi3Sebo() {
            this.calc_kubi_proc(this.GetGlobalMatrix(161));
        }

        public void CalcRightArm3Sebo() {
            this.calc_right_arm_proc(this.GetGlobalMatrix(161));
        }

        public void CalcLeftArm3Sebo() {
            this.calc_left_arm_proc(this.GetGlobalMatrix(161));
        }

        /// <summary>
        /// スケルトンのアニメーション計算
        /// </summary>
        public override void CalcSkeleton(float elapsed) {
            // Order matters: the core pose comes first, then child nodes, then cloth, each working
            // from the pose before it.
            CalcSkeletonCore(elapsed);

            // 子ノードの処理
            CalcChildrenNode(elapsed);

            // 物理処理
            UpdateCloth(elapsed);

        }

        /// <summary>
        /// Copies refSkel's local matrix for the same ID, rotation and translation together.
        /// </summary>
        private void set_cb_matrix(int skelID, Skeleton refSkel) {
            SetLocalMatrix(skelID, refSkel.GetLocalMatrix(skelID));
        }
        /// <summary>
        /// Writes a position computed by the caller, leaving the node's rotation as it is.
        /// </summary>
        private void set_cb_pos(int skelID, Float3 pos) {
            SetLocalPosition(skelID, ref pos);
        }
        /// <summary>
        /// Copies only refSkel's translation for the same ID and keeps this node's own rotation.
        /// </summary>
        private void set_cb_pos(int skelID, Skeleton refSkel) {
            this.Nodes[skelID].LocalMatrix.Translation = refSkel.GetLocalPosition(skelID);
        }


        /*
         * ChangeBody 体型調整用関数
         */
        public ChangeBodyType CBType {
            // The stored int is cast with no range check. A value outside 0–3 gives an enum value
            // that no case in ApplyChangeBodyMotion matches.
            get {
                return (ChangeBodyType)(this.CBTypeIndex.Value);
            }
            set {
                this.CBTypeIndex.Value = (int)value;
            }
        }

        /// <summary>
        /// Returns 0 when LaChangeBody is not a LaSkeleton3Sebo or CBType matches no case.
        /// Otherwise it returns the chosen variant's ratio: Normal and FootBase return scale, while
        /// A and B return effectorScale.
        /// </summary>
        public float ApplyChangeBodyMotion(bool haraCtr) {
            LaSkeleton3Sebo refSkel = this.LaChangeBody as LaSkeleton3Sebo;
            if (refSkel != null) {
                switch (CBType) {
                    case ChangeBodyType.Normal:
                        return ApplyChangeBodyMotion(haraCtr, refSkel);
                    case ChangeBodyType.A:
                        return ApplyChangeBodyMotionTypeA(haraCtr, refSkel);
                    case ChangeBodyType.B:
                        return ApplyChangeBodyMotionTypeB(haraCtr, refSkel);
                    case ChangeBodyType.FootBase:
                        return ApplyChangeBodyMotionTypeFootBase(haraCtr, refSkel);
                }
            }
            return 0.0f;
        }

        /// <summary>
        /// Poses refSkel, rebuilds the targets for nodes 1–8 from refSkel's pose using this
        /// skeleton's lengths, shifts them all by one offset, and writes them as local positions.
        /// SetChangeBodyMatrix then fills in the rest.
        /// </summary>
        public float ApplyChangeBodyMotion(bool haraCtr, LaSkeleton3Sebo refSkel) {
            Float3 org_pos;
            // Node 44's global position is read before anything changes, so haraCtr can pin the
            // result back to where this skeleton was.
            this.GetGlobalPosition(44, out org_pos);

            refSkel.CalcSkeleton(0.0f);
            Float3 rootPos = refSkel.GetGlobalPosition(1);
            Float3 kocho_f;
            Float3 kata_l_f;
            Float3 kata_r_f;
            Float3 kubi_t_f;
            Float3 kubiPos_f;
            Float3 kubiAddPos_f;
            Float3 tuma_l_f;
            Float3 tuma_r_f;

            // 腰ボーン

            // 鎖骨右の位置
            Matrix44 matCoshiBone = refSkel.GetGlobalMatrix(44);
            // Both shihai bases (151 right, 150 left) use this one frame: refSkel node 44's
            // rotation, placed this skeleton's node-135 X along that node's Right axis from
            // rootPos.
            Float3 shihai_r_pos = matCoshiBone.Right * GetLocalPositionX(135) + rootPos;
            Matrix44 shihai_r_matrix = matCoshiBone;
            shihai_r_matrix.Translation = shihai_r_pos;

            Float3 shihai_r_base_f = this.GetLocalPosition(151);
            Float3.Transform(ref shihai_r_base_f, ref shihai_r_matrix, out shihai_r_base_f);
            // A reference vector is stretched by the ratio of this skeleton's X+Y of node 153 to
            // refSkel's. If the ref sum is 0.8, the own sum is 1.0 and the vector is 0.4 long, the
            // step becomes 0.5. A ref sum of zero divides by zero.
            tuma_r_f = shihai_r_base_f + (refSkel.GetGlobalMatrix(89).Right * GetLocalPositionX(149));

            tuma_r_f += (refSkel.GetGlobalPosition(5) - refSkel.GetGlobalPosition(94)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153)) * (GetLocalPositionX(153) + GetLocalPositionY(153));

            // 鎖骨左の位置
            Float3 shihai_l_base_f = this.GetLocalPosition(150);
            Float3.Transform(ref shihai_l_base_f, ref shihai_r_matrix, out shihai_l_base_f);
            tuma_l_f = shihai_l_base_f + (refSkel.GetGlobalMatrix(113).Right * GetLocalPositionX(148));
            // Mirrors the right side with nodes 150, 113, 148, 118 and 152. The left base still
            // uses shihai_r_matrix.
            tuma_l_f += (refSkel.GetGlobalPosition(6) - refSkel.GetGlobalPosition(118)) / (refSkel.GetLocalPositionX(152) + refSkel.GetLocalPositionY(152)) * (GetLocalPositionX(152) + GetLocalPositionY(152));

            // 胸骨の位置
            kocho_f = rootPos + (refSkel.GetGlobalPosition(2) - rootPos) / refSkel.GetLocalPositionX(136) * GetLocalPositionX(136);

            // 首始点
            kubi_t_f = rootPos + refSkel.GetGlobalMatrix(158).Right * GetBoneLength(158) + refSkel.GetGlobalMatrix(159).Right * GetBoneLength(159) + refSkel.GetGlobalMatrix(160).Right * GetBoneLength(160);
            // kubi_t_f adds up refSkel's three bone directions times this skeleton's bone lengths.
            // kubiAddPos_f stretches refSkel's node 52→7 vector by the ratio of node 137's X,
            // while kubiPos_f adds the node 52→8 vector unscaled.
            kubiAddPos_f = kubi_t_f + (refSkel.GetGlobalPosition(7) - refSkel.GetGlobalPosition(52)) / refSkel.GetLocalPositionX(137) * GetLocalPositionX(137);
            kubiPos_f = kubi_t_f + (refSkel.GetGlobalPosition(8) - refSkel.GetGlobalPosition(52));

            // Both arm bases use this frame: refSkel node 160's rotation moved to kubi_t_f.
            Matrix44 refRightArmBase = refSkel.GetGlobalMatrix(160);
            refRightArmBase.Translation = kubi_t_f;

            // 右腕ベース位置・回転行列
            Float3 arm_r_base_f = this.GetLocalPosition(143);
            Float3.Transform(ref arm_r_base_f, ref refRightArmBase, out arm_r_base_f);
            // Shoulder targets are built like the tuma ones: a base point, this skeleton's length
            // along a refSkel axis, then a ref vector rescaled by an X+Y length ratio.
            kata_r_f = arm_r_base_f + (refSkel.GetGlobalMatrix(58).Right * GetLocalPositionX(141));

            // スケールの解除に伴い、変更
            // 右腕ボーン調整用位置
            kata_r_f += (refSkel.GetGlobalPosition(3) - refSkel.GetGlobalPosition(62)) * ((GetLocalPositionX(145) + GetLocalPositionY(145)) / (refSkel.GetLocalPositionX(145) + refSkel.GetLocalPositionY(145)));

            // 左腕ベース位置・回転行列
            Float3 arm_l_base_f = this.GetLocalPosition(142);
            Float3.Transform(ref arm_l_base_f, ref refRightArmBase, out arm_l_base_f);
            // The left arm uses nodes 142, 73, 140, 77 and 144 in place of 143, 58, 141, 62 and
            // 145.
            kata_l_f = arm_l_base_f + (refSkel.GetGlobalMatrix(73).Right * GetLocalPositionX(140));

            // スケールの解除に伴い、変更
            kata_l_f += (refSkel.GetGlobalPosition(4) - refSkel.GetGlobalPosition(77)) * ((GetLocalPositionX(144) + GetLocalPositionY(144)) / (refSkel.GetLocalPositionX(144) + refSkel.GetLocalPositionY(144)));

            // スケール調整用
            float scale = 1.0f;
            // scale stays 1 unless CBType is Normal or B. The B branch is reached only when this
            // method is called directly, since the dispatcher sends B elsewhere. If the own length
            // sum is 1.1 and refSkel's is 1.0, scale is 1.1.
            if (CBType == ChangeBodyType.Normal) {
                float f = FloatUtil.sinf(0.567232f);
                scale = (GetLocalPositionX(153) + GetLocalPositionY(153) + GetLocalPositionX(135) + GetLocalPositionX(155) * f + GetLocalPositionY(157)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153) + refSkel.GetLocalPositionX(135) + refSkel.GetLocalPositionX(155) * f + refSkel.GetLocalPositionY(157));
            } else if (CBType == ChangeBodyType.B) {
                float f = FloatUtil.sinf(0.567232f);
                scale = (GetLocalPositionX(153) + GetLocalPositionY(153) + GetLocalPositionX(155) * f) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153) + refSkel.GetLocalPositionX(155) * f);
            }
            float rootYPos = rootPos.Y * scale;

            Float3 addPos;
            // With haraCtr, addPos moves rootPos onto this skeleton's earlier node-44 position.
            // Without it, the root scales about the origin: rootPos (0.1, 0.9, 0) at scale 1.1
            // gives addPos (0.01, 0.09, 0).
            if (haraCtr) {
                addPos = org_pos - rootPos;
            } else {
                addPos = Float3.Zero;
                addPos.X = rootPos.X * scale - rootPos.X;
                addPos.Y = rootYPos - rootPos.Y;
                addPos.Z = rootPos.Z * scale - rootPos.Z;
            }

            // The same offset goes to all eight points, so their layout relative to each other is
            // kept.
            rootPos += addPos;
            kocho_f += addPos;
            kubiPos_f += addPos;
            kubiAddPos_f += addPos;
            tuma_l_f += addPos;
            tuma_r_f += addPos;
            kata_r_f += addPos;
            kata_l_f += addPos;

            // Positions worked out in refSkel's global space are stored here as local positions of
            // nodes 1–8.
            set_cb_pos(1, rootPos);
            set_cb_pos(2, kocho_f);
            set_cb_pos(7, kubiAddPos_f);
            set_cb_pos(8, kubiPos_f);
            set_cb_pos(5, tuma_r_f);
            set_cb_pos(6, tuma_l_f);
            set_cb_pos(3, kata_r_f);
            set_cb_pos(4, kata_l_f);

            // Runs after nodes 1–8 are written and copies the remaining positions and matrices
            // from refSkel.
            SetChangeBodyMatrix(refSkel);

            // Nodes 23 and 24 take refSkel's local Y times scale as their Y translation.
            this.Nodes[23].LocalMatrix.M42 = refSkel.GetLocalPositionY(23) * scale;
            this.Nodes[24].LocalMatrix.M42 = refSkel.GetLocalPositionY(24) * scale;
            return scale;
        }

        /// <summary>
        /// Moves the local translations of nodes 1–8 by the full mat, plus 23 and 24 when
        /// IsGroundHeightMoveByOffset is set. It then drops mat's translation before handling nodes
        /// 15–18 and the rotation nodes.
        /// </summary>
        public void MotionTransform(Matrix44 mat) {
            // 骨が続くパスの末端ノードの座標
            motion_transform_pos(ref mat, 1);
            motion_transform_pos(ref mat, 2);
            motion_transform_pos(ref mat, 7);
            motion_transform_pos(ref mat, 8);
            motion_transform_pos(ref mat, 5);
            motion_transform_pos(ref mat, 6);
            motion_transform_pos(ref mat, 3);
            motion_transform_pos(ref mat, 4);

            if (IsGroundHeightMoveByOffset.Value == true) {
                motion_transform_pos(ref mat, 23);
                motion_transform_pos(ref mat, 24);
            }

            // From here mat only rotates, so nodes 15–18 and the rotation nodes below are turned
            // but not shifted.
            mat.Translation = Float3.Zero;

            // 回転ボーンの終端ノードの座標
            Float3 toel = Float3.Transform(this.GetGlobalPosition(15), mat) - this.GetGlobalPosition(61);
            this.Nodes[15].LocalMatrix.Translation = toel;
            Float3 toer = Float3.Transform(this.GetGlobalPosition(16), mat) - this.GetGlobalPosition(76);
            this.Nodes[16].LocalMatrix.Translation = toer;
            Float3 tumal = Float3.Transform(this.GetGlobalPosition(17), mat) - this.GetGlobalPosition(92);
            this.Nodes[17].LocalMatrix.Translation = tumal;
            Float3 tumar = Float3.Transform(this.GetGlobalPosition(18), mat) - this.GetGlobalPosition(116);
            this.Nodes[18].LocalMatrix.Translation = tumar;

            // These local matrices are post-multiplied by the rotation-only mat.
            motion_transform_rot(ref mat, 37);
            motion_transform_rot(ref mat, 97);
            motion_transform_rot(ref mat, 121);
            motion_transform_rot(ref mat, 69);
            motion_transform_rot(ref mat, 84);
        }

        // mat を nodeID の子にまで伝播させる
        private void motion_transform_pos(ref Matrix44 mat, int id) {
            // Applies mat with its translation, so the node's local translation is both rotated
            // and shifted.
            Float3 prev = this.Nodes[id].LocalMatrix.Translation;
            Float3 next;
            Float3.Transform(ref prev, ref mat, out next);

            this.Nodes[id].LocalMatrix.Translation = next;
        }

        // mat を nodeID の子にまで伝播させる
        // 移動は伝播させない
        private void motion_transform_rot(ref Matrix44 mat, int id) {
            // Callers clear mat's translation first, so only rotation is composed here.
            this.Nodes[id].LocalMatrix = this.Nodes[id].LocalMatrix * mat;
        }

        // 体型調整 (体重150で過補正になる問題に対応)
        public float ApplyChangeBodyMotionTypeA(bool haraCtr, LaSkeleton3Sebo refSkel) {
            float scale;

            refSkel.CalcSkeleton(0.0f);
            Float3 rootPos = refSkel.GetGlobalPosition(1);
            Float3 kocho_f;
            Float3 kata_l_f;
            Float3 kata_r_f;
            Float3 kubi_t_f;
            Float3 kubiPos_f;
            Float3 kubiAddPos_f;
            Float3 tuma_l_f;
            Float3 tuma_r_f;

            // 腰ボーン

            // 鎖骨右の位置
            Matrix44 matCoshiBone = refSkel.GetGlobalMatrix(44);
            Float3 shihai_r_pos = matCoshiBone.Right * GetLocalPositionX(135) + rootPos;
            Matrix44 shihai_r_matrix = matCoshiBone;
            shihai_r_matrix.Translation = shihai_r_pos;

            Float3 shihai_r_base_f = this.GetLocalPosition(151);
            Float3.Transform(ref shihai_r_base_f, ref shihai_r_matrix, out shihai_r_base_f);
            tuma_r_f = shihai_r_base_f + refSkel.GetGlobalMatrix(89).Right * GetLocalPositionX(149);
            // This point goes from the right tuma base along refSkel axes 94, 95 and 102, using
            // this skeleton's lengths. It is taken before the rescaled step on the next line and
            // used only for the ground height.
            Float3 bone2_3_adjust_r_f = tuma_r_f + refSkel.GetGlobalMatrix(94).Right * GetLocalPositionX(153) + refSkel.GetGlobalMatrix(95).Right * GetLocalPositionY(153) + refSkel.GetGlobalMatrix(102).Right * GetLocalPositionX(155);

            // スケールの解除に伴い、変更
            tuma_r_f += (refSkel.GetGlobalPosition(5) - refSkel.GetGlobalPosition(94)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153)) * (GetLocalPositionX(153) + GetLocalPositionY(153));

            // 鎖骨左の位置
            Float3 shihai_l_base_f = this.GetLocalPosition(150);
            Float3.Transform(ref shihai_l_base_f, ref shihai_r_matrix, out shihai_l_base_f);
            tuma_l_f = shihai_l_base_f + refSkel.GetGlobalMatrix(113).Right * GetLocalPositionX(148);
            // Left counterpart using refSkel axes 118, 119 and 126 with the node-152 and node-154
            // lengths.
            Float3 bone2_3_adjust_l_f = tuma_l_f + refSkel.GetGlobalMatrix(118).Right * GetLocalPositionX(152) + refSkel.GetGlobalMatrix(119).Right * GetLocalPositionY(152) + refSkel.GetGlobalMatrix(126).Right * GetLocalPositionX(154);

            // スケールの解除に伴い、変更
            tuma_l_f += (refSkel.GetGlobalPosition(6) - refSkel.GetGlobalPosition(118)) / (refSkel.GetLocalPositionX(152) + refSkel.GetLocalPositionY(152)) * (GetLocalPositionX(152) + GetLocalPositionY(152));

            // 胸骨の位置
            kocho_f = rootPos + (refSkel.GetGlobalPosition(2) - rootPos) / refSkel.GetLocalPositionX(136) * GetLocalPositionX(136);

            // 首始点
            kubi_t_f = rootPos + refSkel.GetGlobalMatrix(158).Right * GetBoneLength(158) + refSkel.GetGlobalMatrix(159).Right * GetBoneLength(159) + refSkel.GetGlobalMatrix(160).Right * GetBoneLength(160);
            kubiAddPos_f = kubi_t_f + (refSkel.GetGlobalPosition(7) - refSkel.GetGlobalPosition(52)) / refSkel.GetLocalPositionX(137) * GetLocalPositionX(137);
            kubiPos_f = kubi_t_f + (refSkel.GetGlobalPosition(8) - refSkel.GetGlobalPosition(52));

            Matrix44 refRightArmBase = refSkel.GetGlobalMatrix(160);
            refRightArmBase.Translation = kubi_t_f;

            // 右腕ベース位置・回転行列
            Float3 arm_r_base_f = this.GetLocalPosition(143);
            Float3.Transform(ref arm_r_base_f, ref refRightArmBase, out arm_r_base_f);
            kata_r_f = arm_r_base_f + (refSkel.GetGlobalMatrix(58).Right * GetLocalPositionX(141));

            // スケールの解除に伴い、変更
            // 右腕ボーン調整用位置
            kata_r_f += (refSkel.GetGlobalPosition(3) - refSkel.GetGlobalPosition(62)) / (refSkel.GetLocalPositionX(145) + refSkel.GetLocalPositionY(145)) * (GetLocalPositionX(145) + GetLocalPositionY(145));

            // 左腕ベース位置・回転行列
            Float3 arm_l_base_f = this.GetLocalPosition(142);
            Float3.Transform(ref arm_l_base_f, ref refRightArmBase, out arm_l_base_f);
            kata_l_f = arm_l_base_f + (refSkel.GetGlobalMatrix(73).Right * GetLocalPositionX(140));

            // スケールの解除に伴い、変更
            kata_l_f += (refSkel.GetGlobalPosition(4) - refSkel.GetGlobalPosition(77)) / (refSkel.GetLocalPositionX(144) + refSkel.GetLocalPositionY(144)) * (GetLocalPositionX(144) + GetLocalPositionY(144));

            // スケール調整用
            scale = (GetLocalPositionX(153) + GetLocalPositionY(153) + GetLocalPositionX(135) + GetLocalPositionX(155)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153) + refSkel.GetLocalPositionX(135) + refSkel.GetLocalPositionX(155));

            // ここから床との調整処理
            float shihai3yposwari = refSkel.GetGlobalPosition(105).Y + refSkel.GetGlobalPosition(129).Y;
            // The weights are swapped height shares. With node-105 Y 0.1 and node-129 Y 0.3, the
            // sum is 0.4, hiritsu1 is 0.75 and hiritsu2 is 0.25, so the lower foot weighs more:
            // 0.1×0.75 + 0.3×0.25 = 0.15. If both heights are 0, the shares divide by zero.
            float shihai3yhiritsu1 = 1.0f - (refSkel.GetGlobalPosition(105).Y / shihai3yposwari);
            float shihai3yhiritsu2 = 1.0f - shihai3yhiritsu1;
            // The weighted ref height is scaled about 0.45, rootPos.Y is added, and the weighted
            // adjust-point height is subtracted. With weighted height 0.15 and scale 1.2, the
            // first part is 0.45 + (−0.3)×1.2 = 0.09.
            float rootYPos = 0.45f + (((refSkel.GetGlobalPosition(105).Y * shihai3yhiritsu1) + (refSkel.GetGlobalPosition(129).Y * shihai3yhiritsu2)) - 0.45f) * scale + rootPos.Y - ((bone2_3_adjust_r_f.Y * shihai3yhiritsu1) + (bone2_3_adjust_l_f.Y * shihai3yhiritsu2));

            // X and Z scale about the origin as in Normal; only Y uses the ground result.
            Float3 addPos = Float3.Zero;
            addPos.X = rootPos.X * scale - rootPos.X;
            addPos.Y = rootYPos - rootPos.Y;
            addPos.Z = rootPos.Z * scale - rootPos.Z;

            rootPos += addPos;
            kocho_f += addPos;
            kubiPos_f += addPos;
            kubiAddPos_f += addPos;
            tuma_l_f += addPos;
            tuma_r_f += addPos;
            kata_r_f += addPos;
            kata_l_f += addPos;

            set_cb_pos(1, rootPos);
            set_cb_pos(2, kocho_f);
            set_cb_pos(7, kubiAddPos_f);
            set_cb_pos(8, kubiPos_f);
            set_cb_pos(5, tuma_r_f);
            set_cb_pos(6, tuma_l_f);
            set_cb_pos(3, kata_r_f);
            set_cb_pos(4, kata_l_f);

            SetChangeBodyMatrix(refSkel);

            // ここからy座標のみ床との調整処理
            this.Nodes[23].LocalMatrix.M42 = refSkel.GetLocalPositionY(23) + addPos.Y;
            // Nodes 23 and 24 get refSkel's Y plus addPos.Y, an offset instead of the Normal
            // variant's scaling.
            this.Nodes[24].LocalMatrix.M42 = refSkel.GetLocalPositionY(24) + addPos.Y;

            // A ratio over the limb length sum 149 + 153 (X and Y) + 155, own over refSkel; it is
            // returned instead of scale.
            float effectorScale = (GetLocalPositionX(149) + GetLocalPositionX(153) + GetLocalPositionY(153) + GetLocalPositionX(155)) / (refSkel.GetLocalPositionX(149) + refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153) + refSkel.GetLocalPositionX(155));

            return (effectorScale);
        }

        /// <summary>
        /// Like the Normal variant, but it never sets node 8 and leaves nodes 9–22, 163, 164 and
        /// 23–24 alone. It copies refSkel's local matrices directly without node 25, then refreshes
        /// child nodes.
        /// </summary>
        public float ApplyChangeBodyMotionTypeB(bool haraCtr, LaSkeleton3Sebo refSkel) {
            Float3 org_pos;
            this.GetGlobalPosition(44, out org_pos);

            refSkel.CalcSkeleton(0.0f);
            Float3 rootPos = refSkel.GetGlobalPosition(1);
            Float3 kocho_f;
            Float3 kata_l_f;
            Float3 kata_r_f;
            Float3 kubi_t_f;
            Float3 kubiAddPos_f;
            Float3 tuma_l_f;
            Float3 tuma_r_f;

            // 腰ボーン

            // 鎖骨右の位置
            Matrix44 matCoshiBone = refSkel.GetGlobalMatrix(44);
            Float3 shihai_r_pos = matCoshiBone.Right * GetLocalPositionX(135) + rootPos;
            Matrix44 shihai_r_matrix = matCoshiBone;
            shihai_r_matrix.Translation = shihai_r_pos;

            Float3 shihai_r_base_f = this.GetLocalPosition(151);
            Float3.Transform(ref shihai_r_base_f, ref shihai_r_matrix, out shihai_r_base_f);
            tuma_r_f = shihai_r_base_f + refSkel.GetGlobalMatrix(89).Right * GetLocalPositionX(149);
            tuma_r_f += (refSkel.GetGlobalPosition(5) - refSkel.GetGlobalPosition(94)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153)) * (GetLocalPositionX(153) + GetLocalPositionY(153));

            // 鎖骨左の位置
            Float3 shihai_l_base_f = this.GetLocalPosition(150);
            Float3.Transform(ref shihai_l_base_f, ref shihai_r_matrix, out shihai_l_base_f);
            tuma_l_f = shihai_l_base_f + refSkel.GetGlobalMatrix(113).Right * GetLocalPositionX(148);
            tuma_l_f += (refSkel.GetGlobalPosition(6) - refSkel.GetGlobalPosition(118)) / (refSkel.GetLocalPositionX(152) + refSkel.GetLocalPositionY(152)) * (GetLocalPositionX(152) + GetLocalPositionY(152));

            // 胸骨の位置
            kocho_f = rootPos + (refSkel.GetGlobalPosition(2) - rootPos) / refSkel.GetLocalPositionX(136) * GetLocalPositionX(136);

            // 首始点
            kubi_t_f = rootPos + refSkel.GetGlobalMatrix(158).Right * GetBoneLength(158) + refSkel.GetGlobalMatrix(159).Right * GetBoneLength(159) + refSkel.GetGlobalMatrix(160).Right * GetBoneLength(160);
            kubiAddPos_f = kubi_t_f + (refSkel.GetGlobalPosition(7) - refSkel.GetGlobalPosition(52)) / refSkel.GetLocalPositionX(137) * GetLocalPositionX(137);

            Matrix44 refRightArmBase = refSkel.GetGlobalMatrix(160);
            refRightArmBase.Translation = kubi_t_f;

            // 右腕ベース位置・回転行列
            Float3 arm_r_base_f = this.GetLocalPosition(143);
            Float3.Transform(ref arm_r_base_f, ref refRightArmBase, out arm_r_base_f);
            kata_r_f = arm_r_base_f + (refSkel.GetGlobalMatrix(58).Right * GetLocalPositionX(141));
            // 右腕ボーン調整用位置
            kata_r_f += (refSkel.GetGlobalPosition(3) - refSkel.GetGlobalPosition(62)) / (refSkel.GetLocalPositionX(145) + refSkel.GetLocalPositionY(145)) * (GetLocalPositionX(145) + GetLocalPositionY(145));

            // 左腕ベース位置・回転行列
            Float3 arm_l_base_f = this.GetLocalPosition(142);
            Float3.Transform(ref arm_l_base_f, ref refRightArmBase, out arm_l_base_f);
            kata_l_f = arm_l_base_f + (refSkel.GetGlobalMatrix(73).Right * GetLocalPositionX(140));

            // 左腕ボーン調整用位置
            kata_l_f += (refSkel.GetGlobalPosition(4) - refSkel.GetGlobalPosition(77)) / (refSkel.GetLocalPositionX(144) + refSkel.GetLocalPositionY(144)) * (GetLocalPositionX(144) + GetLocalPositionY(144));

            //スケール調整用
            float scale = (GetLocalPositionX(153) + GetLocalPositionY(153) + GetLocalPositionX(135) + GetLocalPositionX(155)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153) + refSkel.GetLocalPositionX(135) + refSkel.GetLocalPositionX(155));
            // Unlike the Normal variant's B branch, node 155's X is added here without the sine
            // factor.
            float rootYPos = rootPos.Y * scale;

            Float3 addPos;
            // Same two modes as the Normal variant: pin to the earlier node-44 position, or scale
            // about the origin.
            if (haraCtr) {
                addPos = org_pos - rootPos;
            } else {
                addPos = Float3.Zero;
                addPos.X = rootPos.X * scale - rootPos.X;
                addPos.Y = rootYPos - rootPos.Y;
                addPos.Z = rootPos.Z * scale - rootPos.Z;
            }

            rootPos += addPos;
            kocho_f += addPos;
            kubiAddPos_f += addPos;
            tuma_l_f += addPos;
            tuma_r_f += addPos;
            kata_r_f += addPos;
            kata_l_f += addPos;

            set_cb_pos(1, rootPos);
            set_cb_pos(2, kocho_f);
            set_cb_pos(7, kubiAddPos_f);
            set_cb_pos(5, tuma_r_f);
            set_cb_pos(6, tuma_l_f);
            set_cb_pos(3, kata_r_f);
            set_cb_pos(4, kata_l_f);

            // The same matrix list as SetChangeBodyMatrix without node 25, so node 25 keeps this
            // skeleton's own local matrix.
            set_cb_matrix(37, refSkel);
            set_cb_matrix(38, refSkel);
            set_cb_matrix(39, refSkel);
            set_cb_matrix(40, refSkel);

            set_cb_matrix(46, refSkel);
            set_cb_matrix(47, refSkel);
            set_cb_matrix(41, refSkel);
            set_cb_matrix(42, refSkel);
            set_cb_matrix(43, refSkel);

            set_cb_matrix(50, refSkel);
            set_cb_matrix(51, refSkel);
            set_cb_matrix(53, refSkel);

            set_cb_matrix(66, refSkel);
            set_cb_matrix(81, refSkel);

            set_cb_matrix(67, refSkel);
            set_cb_matrix(68, refSkel);
            set_cb_matrix(69, refSkel);
            set_cb_matrix(70, refSkel);
            set_cb_matrix(71, refSkel);

            set_cb_matrix(82, refSkel);
            set_cb_matrix(83, refSkel);
            set_cb_matrix(84, refSkel);
            set_cb_matrix(85, refSkel);
            set_cb_matrix(86, refSkel);

            set_cb_matrix(93, refSkel);
            set_cb_matrix(117, refSkel);

            set_cb_matrix(97, refSkel);
            set_cb_matrix(98, refSkel);
            set_cb_matrix(99, refSkel);
            set_cb_matrix(108, refSkel);
            set_cb_matrix(109, refSkel);
            set_cb_matrix(110, refSkel);

            set_cb_matrix(121, refSkel);
            set_cb_matrix(122, refSkel);
            set_cb_matrix(123, refSkel);
            set_cb_matrix(132, refSkel);
            set_cb_matrix(133, refSkel);
            set_cb_matrix(134, refSkel);

            // 子ノードの処理
            this.CalcChildrenNode(0.0f);

            // Same limb-length ratio as in TypeA, computed after child nodes are refreshed.
            float effectorScale = (GetLocalPositionX(149) + GetLocalPositionX(153) + GetLocalPositionY(153) + GetLocalPositionX(155)) / (refSkel.GetLocalPositionX(149) + refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153) + refSkel.GetLocalPositionX(155));

            return (effectorScale);
        }

        /// <summary>
        /// Builds the pose upward from the right foot rather than from the root. refSkel's node-5
        /// position is adjusted and scaled, then the root is found by walking this skeleton's
        /// lengths back along refSkel axes, and the left side is walked forward from the root.
        /// </summary>
        public float ApplyChangeBodyMotionTypeFootBase(bool haraCtr, LaSkeleton3Sebo refSkel) {
            Float3 org_pos;
            this.GetGlobalPosition(44, out org_pos);

            refSkel.CalcSkeleton(0.0f);
            Float3 rootPos;
            Float3 kocho_f;
            Float3 kata_l_f;
            Float3 kata_r_f;
            Float3 kubi_t_f;
            Float3 kubiAddPos_f;
            Float3 tuma_l_f;
            Float3 tuma_r_f;

            //腰ボーン

            //スケール調整用
            float scale = (GetLocalPositionX(153) + GetLocalPositionY(153)) / (refSkel.GetLocalPositionX(153) + refSkel.GetLocalPositionY(153));

            // sinBend weights node 155's local Y in the height correction below.
            float sinBend = FloatUtil.sinf(0.61086524f);
            tuma_r_f = refSkel.GetGlobalPosition(5);
            // The foot height changes by the difference in Y157 + Y155×sinBend between the two
            // skeletons. Own 0.5 + 0.4·s against ref 0.45 + 0.4·s gives +0.05. The whole point, X
            // and Z included, is then scaled about the origin.
            tuma_r_f.Y += GetLocalPositionY(157) + GetLocalPositionY(155) * sinBend - (refSkel.GetLocalPositionY(157) + refSkel.GetLocalPositionY(155) * sinBend);
            tuma_r_f *= scale;

            // 鎖骨右の位置(腰の上から)
            rootPos = tuma_r_f - refSkel.GetGlobalMatrix(95).Right * GetLocalPositionY(153) - refSkel.GetGlobalMatrix(94).Right * GetLocalPositionX(153) - refSkel.GetGlobalMatrix(89).Right * GetLocalPositionX(149) - Float3.TransformNormal(GetLocalPosition(151), refSkel.GetGlobalMatrix(45)) - refSkel.GetGlobalMatrix(44).Right * GetLocalPositionX(135);
            // The root is reached by subtracting this skeleton's lengths along refSkel axes 95,
            // 94, 89, 45 and 44. TransformNormal keeps node 45's translation out of the node-151
            // offset. The left foot is rebuilt by adding the matching left lengths back onto
            // rootPos.
            tuma_l_f = rootPos + refSkel.GetGlobalMatrix(119).Right * GetLocalPositionY(152) + refSkel.GetGlobalMatrix(118).Right * GetLocalPositionX(152) + refSkel.GetGlobalMatrix(113).Right * GetLocalPositionX(148) + Float3.TransformNormal(GetLocalPosition(150), refSkel.GetGlobalMatrix(45)) + refSkel.GetGlobalMatrix(44).Right * GetLocalPositionX(135);

            // 胸骨の位置
            kocho_f = rootPos + (refSkel.GetGlobalPosition(2) - refSkel.GetGlobalPosition(1)) / refSkel.GetLocalPositionX(136) * GetLocalPositionX(136);

            // 首始点
            kubi_t_f = rootPos + refSkel.GetGlobalMatrix(158).Right * GetBoneLength(158) + refSkel.GetGlobalMatrix(159).Right * GetBoneLength(159) + refSkel.GetGlobalMatrix(160).Right * GetBoneLength(160);
            // kocho_f (just above) uses refSkel's own node 1→2 vector, since rootPos here is no
            // longer refSkel's root.
            kubiAddPos_f = kubi_t_f + (refSkel.GetGlobalPosition(7) - refSkel.GetGlobalPosition(52)) / refSkel.GetLocalPositionX(137) * GetLocalPositionX(137);

            Matrix44 refRightArmBase = refSkel.GetGlobalMatrix(160);
            refRightArmBase.Translation = kubi_t_f;

            // 右腕ベース位置・回転行列
            Float3 addPointR = GetLocalPosition(143);
            Float3.Transform(ref addPointR, ref refRightArmBase, out addPointR);
            kata_r_f = addPointR + (refSkel.GetGlobalMatrix(58).Right * GetLocalPositionX(141));
            // 右腕ボーン調整用位置
            kata_r_f += (refSkel.GetGlobalPosition(3) - refSkel.GetGlobalPosition(62)) / (refSkel.GetLocalPositionX(145) + refSkel.GetLocalPositionY(145)) * (GetLocalPositionX(145) + GetLocalPositionY(145));

            // 左腕ベース位置・回転行列
            Float3 addPointLr = GetLocalPosition(142);
            Float3.Transform(ref addPointLr, ref refRightArmBase, out addPointLr);
            kata_l_f = addPointLr + (refSkel.GetGlobalMatrix(73).Right * GetLocalPositionX(140));
            // 左腕ボーン調整用位置
            kata_l_f += (refSkel.GetGlobalPosition(4) - refSkel.GetGlobalPosition(77)) / (refSkel.GetLocalPositionX(144) + refSkel.GetLocalPositionY(144)) * (GetLocalPositionX(144) + GetLocalPositionY(144));

            // No kubiPos_f is built, so node 8 keeps its earlier local position.
            set_cb_pos(1, rootPos);
            set_cb_pos(2, kocho_f);
            set_cb_pos(7, kubiAddPos_f);
            set_cb_pos(5, tuma_r_f);
            set_cb_pos(6, tuma_l_f);
            set_cb_pos(3, kata_r_f);
            set_cb_pos(4, kata_l_f);

            // Only translations are copied for these nodes; each keeps its own rotation.
            set_cb_pos(35, refSkel);
            set_cb_pos(34, refSkel);
            set_cb_pos(33, refSkel);
            set_cb_pos(32, refSkel);
            set_cb_pos(27, refSkel);
            set_cb_pos(26, refSkel);
            set_cb_pos(29, refSkel);
            set_cb_pos(28, refSkel);
            set_cb_pos(36, refSkel);

            // Unlike TypeB, node 25's local matrix is copied too.
            set_cb_matrix(25, refSkel);
            set_cb_matrix(37, refSkel);
            set_cb_matrix(38, refSkel);
            set_cb_matrix(39, refSkel);
            set_cb_matrix(40, refSkel);

            set_cb_matrix(46, refSkel);
            set_cb_matrix(47, refSkel);
            set_cb_matrix(41, refSkel);
            set_cb_matrix(42, refSkel);
            set_cb_matrix(43, refSkel);

            set_cb_matrix(50, refSkel);
            set_cb_matrix(51, refSkel);
            set_cb_matrix(53, refSkel);

            set_cb_matrix(66, refSkel);
            set_cb_matrix(81, refSkel);

            set_cb_matrix(67, refSkel);
            set_cb_matrix(68, refSkel);
            set_cb_matrix(69, refSkel);
            set_cb_matrix(70, refSkel);
            set_cb_matrix(71, refSkel);

            set_cb_matrix(82, refSkel);
            set_cb_matrix(83, refSkel);
            set_cb_matrix(84, refSkel);
            set_cb_matrix(85, refSkel);
            set_cb_matrix(86, refSkel);

            set_cb_matrix(93, refSkel);
            set_cb_matrix(117, refSkel);

            set_cb_matrix(97, refSkel);
            set_cb_matrix(98, refSkel);
            set_cb_matrix(99, refSkel);
            set_cb_matrix(108, refSkel);
            set_cb_matrix(109, refSkel);
            set_cb_matrix(110, refSkel);

            set_cb_matrix(121, refSkel);
            set_cb_matrix(122, refSkel);
            set_cb_matrix(123, refSkel);
            set_cb_matrix(132, refSkel);
            set_cb_matrix(133, refSkel);
            set_cb_matrix(134, refSkel);

            // 子ノードの処理
            this.CalcChildrenNode(0.0f);

            // Returns the node-153 length ratio that was used to scale the foot position.
            return scale;
        }

        // 体型調整用処理
        private void SetChangeBodyMatrix(LaSkeleton3Sebo refSkel) {
            // Each scaled position is refSkel's local position times one length ratio. For node
            // 11, ref (0.2, 0.1, 0) with own X141 0.6 and ref X141 0.5 gives (0.24, 0.12, 0). A
            // ref length of zero divides by zero.
            Float3 eff_angle_scale = refSkel.GetLocalPosition(11) * (GetLocalPositionX(141) / refSkel.GetLocalPositionX(141));
            Float3 eff_angle_scale2 = refSkel.GetLocalPosition(12) * (GetLocalPositionX(140) / refSkel.GetLocalPositionX(140));
            Float3 eff_angle_scale3 = refSkel.GetLocalPosition(13) * (GetLocalPositionX(149) / refSkel.GetLocalPositionX(149));
            Float3 eff_angle_scale4 = refSkel.GetLocalPosition(14) * (GetLocalPositionX(148) / refSkel.GetLocalPositionX(148));
            Float3 eff_angle_scale5 = refSkel.GetLocalPosition(15) * (GetLocalPositionX(145) / refSkel.GetLocalPositionX(145));
            Float3 eff_angle_scale6 = refSkel.GetLocalPosition(16) * (GetLocalPositionX(144) / refSkel.GetLocalPositionX(144));
            Float3 eff_angle_scale7 = refSkel.GetLocalPosition(17) * (GetLocalPositionX(153) / refSkel.GetLocalPositionX(153));
            Float3 eff_angle_scale8 = refSkel.GetLocalPosition(18) * (GetLocalPositionX(152) / refSkel.GetLocalPositionX(152));
            // Nodes 163 and 164 offset the aim targets in CalcMuneKosi3Sebo, so they scale with
            // node 136's X just as bones 158–160 do.
            Float3 effRMotion3 = refSkel.GetLocalPosition(163) * (GetLocalPositionX(136) / refSkel.GetLocalPositionX(136));
            Float3 effLMotion3 = refSkel.GetLocalPosition(164) * (GetLocalPositionX(136) / refSkel.GetLocalPositionX(136));

            // Nodes 9 and 10 share node 139's ratio.
            Float3 uparmr_scale = refSkel.GetLocalPosition(9) * (GetLocalPositionX(139) / refSkel.GetLocalPositionX(139));
            Float3 uparmr_scale2 = refSkel.GetLocalPosition(10) * (GetLocalPositionX(139) / refSkel.GetLocalPositionX(139));
            Float3 eff_angle_scale9 = refSkel.GetLocalPosition(20) * (GetLocalPositionX(157) / refSkel.GetLocalPositionX(157));
            Float3 eff_angle_scale10 = refSkel.GetLocalPosition(22) * (GetLocalPositionX(156) / refSkel.GetLocalPositionX(156));

            set_cb_pos(11, eff_angle_scale);
            set_cb_pos(12, eff_angle_scale2);
            set_cb_pos(13, eff_angle_scale3);
            set_cb_pos(14, eff_angle_scale4);
            set_cb_pos(15, eff_angle_scale5);
            set_cb_pos(16, eff_angle_scale6);
            set_cb_pos(17, eff_angle_scale7);
            set_cb_pos(18, eff_angle_scale8);

            set_cb_pos(163, effRMotion3);
            set_cb_pos(164, effLMotion3);

            set_cb_pos(9, uparmr_scale);
            set_cb_pos(10, uparmr_scale2);
            set_cb_pos(20, eff_angle_scale9);
            set_cb_pos(22, eff_angle_scale10);

            // Translation only; each node keeps its own rotation.
            set_cb_pos(35, refSkel);
            set_cb_pos(34, refSkel);
            set_cb_pos(33, refSkel);
            set_cb_pos(32, refSkel);
            set_cb_pos(27, refSkel);
            set_cb_pos(26, refSkel);
            set_cb_pos(29, refSkel);
            set_cb_pos(28, refSkel);
            set_cb_pos(36, refSkel);

            // Full local matrices, rotation and translation, are taken from refSkel.
            set_cb_matrix(25, refSkel);
            set_cb_matrix(37, refSkel);
            set_cb_matrix(38, refSkel);
            set_cb_matrix(39, refSkel);
            set_cb_matrix(40, refSkel);

            set_cb_matrix(46, refSkel);
            set_cb_matrix(47, refSkel);
            set_cb_matrix(41, refSkel);
            set_cb_matrix(42, refSkel);
            set_cb_matrix(43, refSkel);

            set_cb_matrix(50, refSkel);
            set_cb_matrix(51, refSkel);
            set_cb_matrix(53, refSkel);

            set_cb_matrix(66, refSkel);
            set_cb_matrix(81, refSkel);

            set_cb_matrix(67, refSkel);
            set_cb_matrix(68, refSkel);
            set_cb_matrix(69, refSkel);
            set_cb_matrix(70, refSkel);
            set_cb_matrix(71, refSkel);

            set_cb_matrix(82, refSkel);
            set_cb_matrix(83, refSkel);
            set_cb_matrix(84, refSkel);
            set_cb_matrix(85, refSkel);
            set_cb_matrix(86, refSkel);

            set_cb_matrix(93, refSkel);
            set_cb_matrix(117, refSkel);

            set_cb_matrix(97, refSkel);
            set_cb_matrix(98, refSkel);
            set_cb_matrix(99, refSkel);
            set_cb_matrix(108, refSkel);
            set_cb_matrix(109, refSkel);
            set_cb_matrix(110, refSkel);

            set_cb_matrix(121, refSkel);
            set_cb_matrix(122, refSkel);
            set_cb_matrix(123, refSkel);
            set_cb_matrix(132, refSkel);
            set_cb_matrix(133, refSkel);
            set_cb_matrix(134, refSkel);
        }

        /// <summary>
        /// スケルトン生成
        /// </summary>
        public static LaSkeleton3Sebo CreateSkeleton(bool isChangeBody) {
            // The node tree is built before any ChangeBody is made, and the reference skeleton is
            // initialised the same way inside MakeChangeBody.
            LaSkeleton3Sebo newSkel = new LaSkeleton3Sebo();

            newSkel.InitSkeleton();

            // When isChangeBody is false, no reference is made here. ApplyChangeBodyMotion then
            // returns 0 unless LaChangeBody is otherwise a LaSkeleton3Sebo.
            if (isChangeBody) {
                newSkel.MakeChangeBody();
            }

            return (newSkel);
        }

    }
}
