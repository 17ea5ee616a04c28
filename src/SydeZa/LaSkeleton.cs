/*
 * Builds and poses a fixed rig of named nodes. A static table defines 158 nodes. InitSkeleton
 * creates them, links parents by name and derives bone lengths from the length nodes. Each frame,
 * CalcSkeleton runs CalcSkeletonCore, which places effector targets under PROTO and then solves
 * mune/kosi, feet, tuma, arms, tekubi and kubi in a fixed order, because each stage reads global
 * matrices written by an earlier one. The limb solvers aim helper nodes with look-at matrices and
 * hand two-bone chains to CalcIKUpv. Bone lengths move between the BoneLen settings, BoneInfo
 * objects and the length nodes through UpdateBoneLength, SetBoneInfo and BlendBoneInfo.
 */
namespace SydeZa {
  /*
   * スケルトン基本
   * ボーン情報は切り替え可能
   */
  public class LaSkeleton : Skeleton {
    /// <summary>
    /// Indexes BoneLen. Each member names the field of the same name that the constructor stores at
    /// that slot, and Count sizes the array. A new member needs a matching field and a constructor
    /// line, or its slot stays null.
    /// </summary>
    public enum EBoneLen {
      KosiLen_X,
      MuneLen_X,
      KubiDLen_X,
      KaoLen_X,
      ChnSakoLen_X,
      OfsSakoLen_X,
      OfsSakoLen_Y,
      OfsSakoLen_Z,
      ChnKataLen_X,
      ChnKataLen_Y,
      ChnTeLen_X,
      OfsUHijiALen_Y,
      ChnMataLen_X,
      OfsMataLen_X,
      OfsMataLen_Y,
      OfsMataLen_Z,
      ChnMomoLen_X,
      ChnMomoLen_Y,
      OfsUHizaALen_X,
      OfsUHizaALen_Y,
      OfsUHizaALen_Z,
      ChnKakaLen_X,
      ChnTumaLen_X,
      TumaPos_Y,
      OfsDHatA_X,
      OfsKubiLen_X,
      OfsKubiLen_Y,
      OfsKubiLen_Z,
      Count
    };
    /// <summary>
    /// The named length settings start at zero. Each is the same FloatObj object that BoneLen holds
    /// at its slot, so a write through either one is seen through the other. SetBoneInfo fills them
    /// from the right-side values of a BoneInfo, and UpdateBoneLength reads them back out.
    /// </summary>
    public FloatObj KosiLen_X = new FloatObj(0f);
    public FloatObj MuneLen_X = new FloatObj(0f);
    public FloatObj KubiDLen_X = new FloatObj(0f);
    public FloatObj KaoLen_X = new FloatObj(0f);
    public FloatObj ChnSakoLen_X = new FloatObj(0f);
    public FloatObj OfsSakoLen_X = new FloatObj(0f);
    public FloatObj OfsSakoLen_Y = new FloatObj(0f);
    public FloatObj OfsSakoLen_Z = new FloatObj(0f);
    public FloatObj ChnKataLen_X = new FloatObj(0f);
    public FloatObj ChnKataLen_Y = new FloatObj(0f);
    public FloatObj ChnTeLen_X = new FloatObj(0f);
    public FloatObj OfsUHijiALen_Y = new FloatObj(0f);
    public FloatObj ChnMataLen_X = new FloatObj(0f);
    public FloatObj OfsMataLen_X = new FloatObj(0f);
    public FloatObj OfsMataLen_Y = new FloatObj(0f);
    public FloatObj OfsMataLen_Z = new FloatObj(0f);
    public FloatObj ChnMomoLen_X = new FloatObj(0f);
    public FloatObj ChnMomoLen_Y = new FloatObj(0f);
    public FloatObj OfsUHizaALen_X = new FloatObj(0f);
    public FloatObj OfsUHizaALen_Y = new FloatObj(0f);
    public FloatObj OfsUHizaALen_Z = new FloatObj(0f);
    public FloatObj ChnKakaLen_X = new FloatObj(0f);
    public FloatObj ChnTumaLen_X = new FloatObj(0f);
    public FloatObj TumaPos_Y = new FloatObj(0f);
    public FloatObj OfsDHatA_X = new FloatObj(0f);
    public FloatObj OfsKubiLen_X = new FloatObj(0f);
    public FloatObj OfsKubiLen_Y = new FloatObj(0f);
    public FloatObj OfsKubiLen_Z = new FloatObj(0f);
    /// <summary>
    /// Sized by EBoneLen.Count and filled by the constructor. Every slot is null until the
    /// constructor body runs.
    /// </summary>
    public FloatObj[] BoneLen = new FloatObj[(int)EBoneLen.Count];
    /// <summary>
    /// When true, calc_nobikiri may pull a limb target back toward its chain root and report a
    /// stretch value, and calc_asi and calc_ude compute a bend value. When false, both outputs stay
    /// 0 and targets are left where they are.
    /// </summary>
    public BoolObj NobikiriX = new BoolObj(false);
    /// <summary>
    /// Angle in degrees between the two bone X axes at which the bend value starts rising. At 180
    /// or more, the bend value is forced to 0. With 90 and a measured angle of 135, the value is
    /// (135 - 90) / (180 - 90) = 0.5.
    /// </summary>
    public FloatObj RatioBendKnee = new FloatObj(90f);
    public FloatObj RatioBendElbow = new FloatObj(90f);
    public FloatObj BendMoveElbow = new FloatObj( (1.0f/6.0f) );
    public FloatObj BendMoveKnee = new FloatObj( (1.0f/6.0f) );
    public FloatObj BendScaleElbow = new FloatObj(0f);
    public FloatObj BendScaleKnee = new FloatObj(0f);
    /// <summary>
    /// Fraction of the two-bone length at which stretch limiting starts. With bones totalling 10, a
    /// target farther than 9.9 from the root counts as overstretched.
    /// </summary>
    private const float RATIO_NOBIKIRI = 0.99f;
    /// <summary>
    /// Per-limb outputs indexed by EMagari. calc_ude and calc_asi write them through ref on every
    /// solve: stretch comes from calc_nobikiri, and bend comes from the bone-axis angle.
    /// </summary>
    protected float[] NobikiriValue = new float[(int)EMagari.Max];
    protected float[] MagariValue = new float[(int)EMagari.Max];
    /// <summary>
    /// Selects the slot in NobikiriValue and MagariValue; Max is the array length.
    /// </summary>
    public enum EMagari {
      HijiR,
      HijiL,
      HizaR,
      HizaL,
      Max
    }

    /// <summary>
    /// Both flags are read by calc_tuma. The first raises the toe aim point to a minimum height;
    /// when it is false, the aim point is taken straight from the TY node. The second skips
    /// subtracting the skeleton's own scaled Y translation from that minimum.
    /// </summary>
    public BoolObj IsAutoTumaPos = new BoolObj(true);
    public BoolObj IsGroundHeightMoveByOffset = new BoolObj(false);

    /// <summary>
    /// Scratch BoneInfo reused by UpdateBoneLength on every call. SetBoneInfo keeps the passed
    /// reference in m_prevBoneInfo, so after UpdateBoneLength both fields name this one object, and
    /// a later UpdateBoneLength rewrites what ResetBoneInfo restores.
    /// </summary>
    private BoneInfo s_boneInfo = new BoneInfo();

    /// <summary>
    /// Pool of 100 LaTransformObj instances created in the constructor and exposed read-only
    /// through MotionSetInfo. The private array reference is only assigned in the constructor.
    /// </summary>
    LaTransformObj[] m_motionSetInfo;
    public LaTransformObj[] MotionSetInfo { get { return m_motionSetInfo; } }

    /// <summary>
    /// Last BoneInfo passed to SetBoneInfo, read by ResetBoneInfo and ResetBoneInfoBlend. It is
    /// null until SetBoneInfo first runs, and in that case both reset methods do nothing.
    /// </summary>
    BoneInfo m_prevBoneInfo = null;
    public BoneInfo PrevBoneInfo { get { return m_prevBoneInfo; } }

    /// <summary>
    /// Node indices. Each value up to CHN_TUMA_R_LEN equals the position of the matching row in
    /// s_SkeletonInitData, and so the index into Nodes after InitSkeleton. MAX_SKELETON_INDEX is
    /// 158, the row count. J_SEBO_B reuses 158, and the members after it continue from 159 with no
    /// row in this table. Several methods use raw numbers instead: 1 for T_HARA, 25 for Y_ANG, 36
    /// for SW_KUBI, 44 for J_KOSI, 45 for E_KOSI, 49 for E_MUNE, and 135 to 138 for the first
    /// length nodes. Reordering members breaks them.
    /// </summary>
    public enum SKELETON_INDEX : int {
      NONE = -1,
      PROTO,
      T_HARA,
      T_MUNE,
      T_TE_R,
      T_TE_L,
      T_ASI_R,
      T_ASI_L,
      T_KUBI,
      T_EYE,
      DIR_KAO,
      UPV_KAO,
      T_SAKO_R,
      T_SAKO_L,
      T_MATA_R,
      T_MATA_L,
      T_HIJI_R,
      T_HIJI_L,
      T_HIZA_R,
      T_HIZA_L,
      TR,
      TY_R,
      TL,
      TY_L,
      G_GROUND_R,
      G_GROUND_L,
      Y_ANG,
      SW_HIJI_R,
      SW_HIJI_L,
      SW_HIZA_R,
      SW_HIZA_L,
      SW_T_SAKO_R,
      SW_T_SAKO_L,
      SW_TE_R,
      SW_TE_L,
      SW_ASI_R,
      SW_ASI_L,
      SW_KUBI,
      N_HARA_A,
      N_HARA_B,
      N_HARA_C,
      N_HARA_D,
      N_KOSI_A,
      N_KOSI_B,
      C_KOSI,
      J_KOSI,
      E_KOSI,
      N_MUNE,
      C_MUNE,
      J_MUNE,
      E_MUNE,
      KUBI_ROT,
      N_KUBI,
      J_KUBI,
      C_KAO,
      J_KAO,
      D_KAO_T,
      E_KAO,
      DD_T_SAKO_R,
      J_SAKO_R,
      E_SAKO_R,
      D_HIJI_R_A,
      D_HIJI_R_B,
      J_KATA_R,
      J_UDE_R,
      E_TE_R,
      J_TE_R,
      N_HIJI_R,
      N_TE_R_A,
      N_TE_R_B,
      GN_TE_R_A,
      GN_TE_R_B,
      GN_TE_R_C,
      DD_T_SAKO_L,
      J_SAKO_L,
      E_SAKO_L,
      D_HIJI_L_A,
      D_HIJI_L_B,
      J_KATA_L,
      J_UDE_L,
      E_TE_L,
      J_TE_L,
      N_HIJI_L,
      N_TE_L_A,
      N_TE_L_B,
      GN_TE_L_A,
      GN_TE_L_B,
      GN_TE_L_C,
      DD_T_MATA_R,
      C_MATA_R,
      J_MATA_R,
      E_MATA_R,
      D_HIZA_R_A,
      D_HIZA_R_B,
      C_MOMO_R,
      J_MOMO_R,
      J_HIZA_R,
      E_ASI_R,
      N_ASI_R_A,
      N_ASI_R_B,
      N_ASI_R_C,
      D_KAKA_R,
      C_KAKA_R,
      J_KAKA_R,
      E_KAKA_R,
      C_TUMA_R,
      J_TUMA_R,
      E_TUMA_R,
      N_ASI_R,
      LN_ASI_R_A,
      LN_ASI_R_B,
      LN_ASI_R_C,
      DD_T_MATA_L,
      C_MATA_L,
      J_MATA_L,
      E_MATA_L,
      D_HIZA_L_A,
      D_HIZA_L_B,
      C_MOMO_L,
      J_MOMO_L,
      J_HIZA_L,
      E_ASI_L,
      N_ASI_L_A,
      N_ASI_L_B,
      N_ASI_L_C,
      D_KAKA_L,
      C_KAKA_L,
      J_KAKA_L,
      E_KAKA_L,
      C_TUMA_L,
      J_TUMA_L,
      E_TUMA_L,
      N_ASI_L,
      LN_ASI_L_A,
      LN_ASI_L_B,
      LN_ASI_L_C,
      CHN_KOSI_LEN,
      CHN_MUNE_LEN,
      CHN_KUBI_D_LEN,
      OFS_KUBI_LEN,
      CHN_KAO_D_LEN,
      CHN_SAKO_L_LEN,
      CHN_SAKO_R_LEN,
      OFS_SAKO_L_LEN,
      OFS_SAKO_R_LEN,
      CHN_KATA_L_LEN,
      CHN_KATA_R_LEN,
      CHN_TE_L_LEN,
      CHN_TE_R_LEN,
      CHN_MATA_L_LEN,
      CHN_MATA_R_LEN,
      OFS_MATA_L_LEN,
      OFS_MATA_R_LEN,
      CHN_MOMO_L_LEN,
      CHN_MOMO_R_LEN,
      CHN_KAKA_L_LEN,
      CHN_KAKA_R_LEN,
      CHN_TUMA_L_LEN,
      CHN_TUMA_R_LEN,
      MAX_SKELETON_INDEX,
      J_SEBO_B = MAX_SKELETON_INDEX,
      J_SEBO_M,
      J_SEBO_T,
      E_SEBO_T,
      SW_SEBO,
      T_SEBO,
      T_M_SEBO,
      MAX_SKELETON_3BONE_INDEX
    }



    /// <summary>
    /// Creation rows in SKELETON_INDEX order. InitSkeleton, GetConstNodeID, GetConstNodeData and
    /// SetTPose all rely on row i matching index i. Each row gives a node name, a paired name (the
    /// node itself for unpaired nodes such as t_hara), a parent name (null only for PROTO), a
    /// display label, six floats and a node type. Parents are resolved by name only after every row
    /// is created, so a row may name a parent that appears later in the table.
    /// </summary>
    protected static SkeletonData[] s_SkeletonInitData = new SkeletonData[] {
      new SkeletonData("PROTO", "PROTO", null, "ルート", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),   //0
      new SkeletonData("t_hara", "t_hara", "PROTO", "腹", 0f, 0f, 0f, 0f, 10.5187f, -0.0001f, ENodeType.Effector),   //1      
      new SkeletonData("t_mune", "t_mune", "PROTO", "胸", 0f, 0f, 0f, 0f, 13.7273f, 0.2297f, ENodeType.Effector),    //2      
      new SkeletonData("t_te_r", "t_te_l", "PROTO", "右手", 0f, 0f, 0f, 6.264f, 13.7f, 0.45f, ENodeType.Effector),   //3      
      new SkeletonData("t_te_l", "t_te_r", "PROTO", "左手", 0f, 0f, 0f, -6.264f, 13.7f, 0.45f, ENodeType.Effector),   //4      
      
      new SkeletonData("t_asi_r", "t_asi_l", "PROTO", "右足", 0f, 0f, 0f, 0.675f, 1.0533f, 0.5144f, ENodeType.Effector),  //5      
      new SkeletonData("t_asi_l", "t_asi_r", "PROTO", "左足", 0f, 0f, 0f, -0.675f, 1.0533f, 0.5144f, ENodeType.Effector), //6
      new SkeletonData("t_kubi", "t_kubi", "PROTO", "首", 0f, 0f, 0f, 0.2f, 14.42f, -3.5f, ENodeType.Effector),           //7
      new SkeletonData("t_eye", "t_eye", "PROTO", "目", 0f, 0f, 0f, 0f, 14.42f, -10f, ENodeType.Effector),  //8
     
      new SkeletonData("dir_kao", "dir_kao", "c_kao", "顔の方向", 0f, 0f, 0f, 0f, 5f, 0f, ENodeType.Effector),  //9      
      new SkeletonData("upv_kao", "upv_kao", "c_kao", "顔のアップベクター", 0f, 0f, 0f, 5f, 0f, 0f, ENodeType.Effector), //10
      new SkeletonData("t_sako_r", "t_sako_l", "dd_t_sako_r", "右鎖骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //11
      new SkeletonData("t_sako_l", "t_sako_r", "dd_t_sako_l", "左鎖骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //12
      new SkeletonData("t_mata_r", "t_mata_l", "dd_t_mata_r", "右股", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),   //13      
      
      new SkeletonData("t_mata_l", "t_mata_r", "dd_t_mata_l", "左股", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector), //14
      new SkeletonData("t_hiji_r", "t_hiji_l", "d_hiji_r_b", "右肘", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),   //15      
      new SkeletonData("t_hiji_l", "t_hiji_r", "d_hiji_l_b", "左肘", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //16      
      new SkeletonData("t_hiza_r", "t_hiza_l", "d_hiza_r_b", "右膝", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //17      
      new SkeletonData("t_hiza_l", "t_hiza_r", "d_hiza_l_b", "左膝", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //18
     
      new SkeletonData("TR", "TL", "n_asi_r", "右つま先親", 0f, 0f, 0f, 0f, -0.699f, -1.8713f, ENodeType.Effector), //19      
      new SkeletonData("TY_R", "TY_L", "TR", "右つま先", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector), //20      
      new SkeletonData("TL", "TR", "n_asi_l", "左つま先親", 0f, 0f, 0f, 0f, -0.699f, -1.8713f, ENodeType.Effector),  //21
      new SkeletonData("TY_L", "TY_R", "TL", "左つま先", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector), //22      
      new SkeletonData("G_ground_r", "G_ground_l", "PROTO", "右地面の高さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),   //23      
      
      new SkeletonData("G_ground_l", "G_ground_r", "PROTO", "左地面の高さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //24
      new SkeletonData("y_ang", "y_ang", "PROTO", "Ｙ向き", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //25      
      new SkeletonData("SW_hiji_r", "SW_hiji_l", "d_hiji_r_a", "右肘スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),   //26      
      new SkeletonData("SW_hiji_l", "SW_hiji_r", "d_hiji_l_a", "左肘スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //27      
      new SkeletonData("SW_hiza_r", "SW_hiza_l", "d_hiza_r_a", "右膝スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //28      
      
      new SkeletonData("SW_hiza_l", "SW_hiza_r", "d_hiza_l_a", "左膝スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector), //29
      new SkeletonData("SW_t_sako_r", "SW_t_sako_l", "j_d_kata_r", "右鎖骨スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector), //30      
      new SkeletonData("SW_t_sako_l", "SW_t_sako_r", "e_sebo_t", "左鎖骨スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //31      
      new SkeletonData("SW_te_r", "SW_te_l", "e_te_r", "右手スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //32      
      new SkeletonData("SW_te_l", "SW_te_r", "e_te_l", "左手スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //33      
      
      new SkeletonData("SW_asi_r", "SW_asi_l", "e_asi_r", "右足スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),   //34      
      new SkeletonData("SW_asi_l", "SW_asi_r", "e_asi_l", "左足スイッチ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Effector),  //35      
      new SkeletonData("SW_kubi", "SW_kubi", "j_kubi", "首スイッチ", 0f, 0f, 0f, 0f, 0.5f, 0f, ENodeType.Effector),  //36      
      new SkeletonData("n_hara_a", "n_hara_a", "PROTO", "腹回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //37      
      new SkeletonData("n_hara_b", "n_hara_b", "n_hara_a", "腹回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //38      
      
      new SkeletonData("n_hara_c", "n_hara_c", "n_hara_b", "腹回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //39      
      new SkeletonData("n_hara_d", "n_hara_d", "n_hara_c", "腹回転Ｄ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //40      
      new SkeletonData("n_kosi_a", "n_kosi_a", "n_hara_d", "腰回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //41      
      new SkeletonData("n_kosi_b", "n_kosi_b", "n_kosi_a", "腰回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //42      
      new SkeletonData("c_kosi", "c_kosi", "n_kosi_b", "腰回転Ｃ", 0f, 90f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //43

      new SkeletonData("j_kosi", "j_kosi", "c_kosi", "腰骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone),//44
      new SkeletonData("e_kosi", "e_kosi", "j_kosi", "腰エフェクタ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null), //45      
      new SkeletonData("n_mune", "n_mune", "n_hara_d", "胸回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //46      
      new SkeletonData("c_mune", "c_mune", "n_mune", "胸回転Ｂ", 0f, 90f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //47      
      new SkeletonData("j_mune", "j_mune", "c_mune", "胸骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone),   //48      
      
      new SkeletonData("e_mune", "e_mune", "j_mune", "胸エフェクタ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //49
      new SkeletonData("kubi_rot", "kubi_rot", "e_sebo_t", "首回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //50      
      new SkeletonData("n_kubi", "n_kubi", "kubi_rot", "N首回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //51      
      new SkeletonData("j_kubi", "j_kubi", "kubi_rot", "首骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone),  //52      
      new SkeletonData("c_kao", "c_kao", "j_kubi", "顔回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //53      
      
      new SkeletonData("j_kao", "j_kao", "c_kao", "顔骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone), //54      
      new SkeletonData("d_kao_t", "d_kao_t", "j_kao", "顔ヌル", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null), //55      
      new SkeletonData("e_kao", "e_kao", "j_kao", "顔エフェクタ", 0f, 0f, 0f, 1f, 0f, 0f, ENodeType.Rotation), //56      
      new SkeletonData("dd_t_sako_r", "dd_t_sako_l", "e_sebo_t", "右鎖骨親", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null), //57      
      new SkeletonData("j_sako_r", "j_sako_l", "dd_t_sako_r", "右鎖骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone), //58
     
      new SkeletonData("e_sako_r", "e_sako_l", "j_sako_r", "右鎖骨エフェクタ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null), //59      
      new SkeletonData("d_hiji_r_a", "d_hiji_l_a", "e_sebo_t", "右肘ヌルＡ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),   //60      
      new SkeletonData("d_hiji_r_b", "d_hiji_l_b", "PROTO", "右肘ヌルＢ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),  //61      
      new SkeletonData("j_kata_r", "j_kata_l", "e_sako_r", "右肩骨", 0f, 0f, -0.5915f, 0f, 0f, 0f, ENodeType.Bone),   //62      
      new SkeletonData("j_ude_r", "j_ude_l", "j_kata_r", "右腕骨", 0f, 0f, 1.1848f, 2.453f, 0f, 0f, ENodeType.Bone),  //63
     
      new SkeletonData("e_te_r", "e_te_l", "j_ude_r", "右手エフェクタ", 0f, 0f, 0f, 2.4449f, 0f, 0f, ENodeType.Rotation), //64
      new SkeletonData("j_te_r", "j_te_l", "e_te_r", "右手骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone),//65      
      new SkeletonData("n_hiji_r", "n_hiji_l", "e_sebo_t", "右肘回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //66      
      new SkeletonData("n_te_r_a", "n_te_l_a", "e_te_r", "右手Lcl回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //67      
      new SkeletonData("n_te_r_b", "n_te_l_b", "n_te_r_a", "右手Lcl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),    //68      
      
      new SkeletonData("gn_te_r_a", "gn_te_l_a", "PROTO", "右手Gbl回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),    //69      
      new SkeletonData("gn_te_r_b", "gn_te_l_b", "gn_te_r_a", "右手Gbl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //70     
      new SkeletonData("gn_te_r_c", "gn_te_l_c", "gn_te_r_b", "右手Gbl回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //71      
      new SkeletonData("dd_t_sako_l", "dd_t_sako_r", "e_sebo_t", "左鎖骨親", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),    //72      
      new SkeletonData("j_sako_l", "j_sako_r", "dd_t_sako_l", "左鎖骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone),    //73      
      
      new SkeletonData("e_sako_l", "e_sako_r", "j_sako_l", "左鎖骨エフェクタ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),  //74
      new SkeletonData("d_hiji_l_a", "d_hiji_r_a", "e_sako_l", "左肘ヌルＡ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),   //75      
      new SkeletonData("d_hiji_l_b", "d_hiji_r_b", "e_sako_l", "左肘ヌルＢ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),   //76      
      new SkeletonData("j_kata_l", "j_kata_r", "e_sako_l", "左肩骨", 0f, 0f, -0.5915f, 0f, 0f, 0f, ENodeType.Bone),  //77
      new SkeletonData("j_ude_l", "j_ude_r", "j_kata_l", "左腕骨", 0f, 0f, 1.1848f, 2.453f, 0f, 0f, ENodeType.Bone), //78
     
      new SkeletonData("e_te_l", "e_te_r", "j_ude_l", "左手エフェクタ", 0f, 0f, 0f, 2.4449f, 0f, 0f, ENodeType.Rotation),    //79      
      new SkeletonData("j_te_l", "j_te_r", "e_te_l", "左手骨", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Bone),    //80      
      new SkeletonData("n_hiji_l", "n_hiji_r", "d_hiji_l_a", "左肘回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),    //81      
      new SkeletonData("n_te_l_a", "n_te_r_a", "e_te_l", "左手Lcl回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //82
      new SkeletonData("n_te_l_b", "n_te_r_b", "n_te_l_a", "左手Lcl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //83
     
      new SkeletonData("gn_te_l_a", "gn_te_r_a", "PROTO", "左手Gbl回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //84      
      new SkeletonData("gn_te_l_b", "gn_te_r_b", "gn_te_l_a", "左手Gbl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //85      
      new SkeletonData("gn_te_l_c", "gn_te_r_c", "gn_te_l_b", "左手Gbl回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //86      
      new SkeletonData("dd_t_mata_r", "dd_t_mata_l", "e_kosi", "右股骨親", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),   //87      
      new SkeletonData("c_mata_r", "c_mata_l", "e_kosi", "右股チェイン", 45f, -90.012f, 45f, 0f, -0f, 0f, ENodeType.Rotation),  //88
     
      new SkeletonData("j_mata_r", "j_mata_l", "c_mata_r", "右股骨", 90.0002f, -0.012f, -1.1759f, -0.4994f, -0.0255f, 0.64f, ENodeType.Bone), //89
      new SkeletonData("e_mata_r", "e_mata_l", "j_mata_r", "右股エフェクタ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null), //90      
      new SkeletonData("d_hiza_r_a", "d_hiza_l_a", "e_mata_r", "右膝ヌルＡ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),    //91      
      new SkeletonData("d_hiza_r_b", "d_hiza_l_b", "PROTO", "右膝ヌルＢ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),     //92      
      new SkeletonData("c_momo_r", "c_momo_l", "d_hiza_r_a", "右モモ回転", 0f, 0f, 90f, 0f, 0f, 0f, ENodeType.Rotation),     //93
     
      new SkeletonData("j_momo_r", "j_momo_l", "c_momo_r", "右モモ骨", 0f, 0f, 1.517f, 0f, 0f, 0f, ENodeType.Bone),  //94
      new SkeletonData("j_hiza_r", "j_hiza_l", "j_momo_r", "右膝骨", 0f, 0f, -3.0861f, 4.2575f, 0f, 0f, ENodeType.Bone),  //95      
      new SkeletonData("e_asi_r", "e_asi_l", "j_hiza_r", "右足エフェクタ", 0f, 0f, 0f, 4.1159f, 0f, 0f, ENodeType.Rotation),   //96      
      new SkeletonData("n_asi_r_a", "n_asi_l_a", "PROTO", "右足Gbl回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //97      
      new SkeletonData("n_asi_r_b", "n_asi_l_b", "n_asi_r_a", "右足Gbl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //98      
      
      new SkeletonData("n_asi_r_c", "n_asi_l_c", "n_asi_r_b", "右足Gbl回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //99      
      new SkeletonData("d_kaka_r", "d_kaka_l", "e_asi_r", "右踵ヌル", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),  //100      
      new SkeletonData("c_kaka_r", "c_kaka_l", "d_kaka_r", "右踵チェイン", 0f, 90f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //101      
      new SkeletonData("j_kaka_r", "j_kaka_l", "c_kaka_r", "右踵骨", 0f, 0f, -32f, 0f, 0f, 0f, ENodeType.Bone),   //102      
      new SkeletonData("e_kaka_r", "e_kaka_l", "j_kaka_r", "右踵エフェクタ", 0f, 0f, 32f, 0.52f, 0f, 0f, ENodeType.Rotation),   //103
     
      new SkeletonData("c_tuma_r", "c_tuma_l", "e_kaka_r", "右つま先チェイン", -0.0002f, 0.0006f, -0.0143f, 0f, 0f, 0f, ENodeType.Rotation),    //104      
      new SkeletonData("j_tuma_r", "j_tuma_l", "c_tuma_r", "右つま先骨", 0f, -0.0048f, 0.0143f, 0f, 0f, 0f, ENodeType.Bone),  //105      
      new SkeletonData("e_tuma_r", "e_tuma_l", "j_tuma_r", "右つま先エフェクタ", 0f, 0f, 0f, 0.3517f, 0f, 0f, ENodeType.Rotation),  //106      
      new SkeletonData("n_asi_r", "n_asi_l", "e_asi_r", "右足回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //107      
      new SkeletonData("ln_asi_r_a", "ln_asi_l_a", "e_asi_r", "右足Lcl回転Ａ", 90f, -90f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //108
     
      new SkeletonData("ln_asi_r_b", "ln_asi_l_b", "ln_asi_r_a", "右足Lcl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),    //109      
      new SkeletonData("ln_asi_r_c", "ln_asi_l_c", "ln_asi_r_b", "右足Lcl回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //110      
      new SkeletonData("dd_t_mata_l", "dd_t_mata_r", "e_kosi", "左股骨親", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),    //111      
      new SkeletonData("c_mata_l", "c_mata_r", "e_kosi", "左股チェイン", 45f, -90f, 45f, 0f, 0f, 0f, ENodeType.Rotation),   //112      
      new SkeletonData("j_mata_l", "j_mata_r", "c_mata_l", "左股骨", 89.9997f, 0.012f, -1.1759f, -0.4994f, -0.0255f, -0.67f, ENodeType.Bone),    //113
     
      new SkeletonData("e_mata_l", "e_mata_r", "j_mata_l", "左股エフェクタ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),   //114      
      new SkeletonData("d_hiza_l_a", "d_hiza_r_a", "e_mata_l", "左膝ヌルＡ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),     //115      
      new SkeletonData("d_hiza_l_b", "d_hiza_r_b", "PROTO", "左膝ヌルＢ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null), //116      
      new SkeletonData("c_momo_l", "c_momo_r", "d_hiza_l_a", "左モモ回転", 0f, 0f, 90f, 0f, 0f, 0f, ENodeType.Rotation),  //117      
      new SkeletonData("j_momo_l", "j_momo_r", "c_momo_l", "左モモ骨", 0f, 0f, 1.517f, 0f, 0f, 0f, ENodeType.Bone), //118
     
      new SkeletonData("j_hiza_l", "j_hiza_r", "j_momo_l", "左膝骨", 0f, 0f, -3.0861f, 4.2575f, 0f, 0f, ENodeType.Bone),    //119      
      new SkeletonData("e_asi_l", "e_asi_r", "j_hiza_l", "左足エフェクタ", 0f, 0f, 0f, 4.1159f, 0f, 0f, ENodeType.Rotation), //120
      new SkeletonData("n_asi_l_a", "n_asi_r_a", "PROTO", "左足Gbl回転Ａ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //121      
      new SkeletonData("n_asi_l_b", "n_asi_r_b", "n_asi_l_a", "左足Gbl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //122      
      new SkeletonData("n_asi_l_c", "n_asi_r_c", "n_asi_l_b", "左足Gbl回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //123
     
      new SkeletonData("d_kaka_l", "d_kaka_r", "e_asi_l", "左踵ヌル", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Null),  //124
      new SkeletonData("c_kaka_l", "c_kaka_r", "d_kaka_l", "左踵チェイン", 0f, 90f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //125
      new SkeletonData("j_kaka_l", "j_kaka_r", "c_kaka_l", "左踵骨", 0f, 0f, -32f, 0f, 0f, 0f, ENodeType.Bone), //126
      new SkeletonData("e_kaka_l", "e_kaka_r", "j_kaka_l", "左踵エフェクタ", 0f, 0f, 32f, 0.503f, 0f, 0f, ENodeType.Rotation),  //127
      new SkeletonData("c_tuma_l", "c_tuma_r", "e_kaka_l", "左つま先チェイン", 0f, 0f, 0.0001f, 0f, 0f, 0f, ENodeType.Rotation), //128
     
      new SkeletonData("j_tuma_l", "j_tuma_r", "c_tuma_l", "左つま先骨", 0f, 0.0006f, -0.0001f, 0f, 0f, 0f, ENodeType.Bone),    //129      
      new SkeletonData("e_tuma_l", "e_tuma_r", "j_tuma_l", "左つま先エフェクタ", 0f, 0f, 0f, 0.3517f, 0f, 0f, ENodeType.Rotation), //130      
      new SkeletonData("n_asi_l", "n_asi_r", "e_asi_l", "左足回転", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //131      
      new SkeletonData("ln_asi_l_a", "ln_asi_r_a", "e_asi_l", "左足Lcl回転Ａ", 90f, -90f, 0f, 0f, 0f, 0f, ENodeType.Rotation),   //132      
      new SkeletonData("ln_asi_l_b", "ln_asi_r_b", "ln_asi_l_a", "左足Lcl回転Ｂ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation),  //133      
      
      new SkeletonData("ln_asi_l_c", "ln_asi_r_c", "ln_asi_l_b", "左足Lcl回転Ｃ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Rotation), //134      
      new SkeletonData("chn_kosi_len", "chn_kosi_len", "PROTO", "腰の長さ", 0f, 0f, 0f, 1.0963f, 0f, 0f, ENodeType.Len),  //135      
      new SkeletonData("chn_mune_len", "chn_mune_len", "PROTO", "胸の長さ", 0f, 0f, 0f, 2.1f, 0f, 0f, ENodeType.Len),   //136     
      new SkeletonData("chn_kubi_d_len", "chn_kubi_d_len", "PROTO", "首の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),   //137      
      new SkeletonData("ofs_kubi_len", "ofs_kubi_len", "PROTO", "首のオフセット", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //138
     
      new SkeletonData("chn_kao_d_len", "chn_kao_d_len", "PROTO", "顔の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //139
      new SkeletonData("chn_sako_l_len", "chn_sako_r_len", "PROTO", "左鎖骨の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),    //140      
      new SkeletonData("chn_sako_r_len", "chn_sako_l_len", "PROTO", "右鎖骨の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //141      
      new SkeletonData("ofs_sako_l_len", "ofs_sako_r_len", "PROTO", "左鎖骨のオフセット", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //142      
      new SkeletonData("ofs_sako_r_len", "ofs_sako_l_len", "PROTO", "右鎖骨のオフセット", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),    //143
     
      new SkeletonData("chn_kata_l_len", "chn_kata_r_len", "PROTO", "左肩の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //144
      new SkeletonData("chn_kata_r_len", "chn_kata_l_len", "PROTO", "右肩の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len), //145
      new SkeletonData("chn_te_l_len", "chn_te_r_len", "PROTO", "左手の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len), //146
      new SkeletonData("chn_te_r_len", "chn_te_l_len", "PROTO", "右手の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len), //147
      new SkeletonData("chn_mata_l_len", "chn_mata_r_len", "PROTO", "左股の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //148
     
      new SkeletonData("chn_mata_r_len", "chn_mata_l_len", "PROTO", "右股の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //149
      new SkeletonData("ofs_mata_l_len", "ofs_mata_r_len", "PROTO", "左股のオフセット", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),   //150      
      new SkeletonData("ofs_mata_r_len", "ofs_mata_l_len", "PROTO", "右股のオフセット", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len), //151      
      new SkeletonData("chn_momo_l_len", "chn_momo_r_len", "PROTO", "左モモの長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len), //152      
      new SkeletonData("chn_momo_r_len", "chn_momo_l_len", "PROTO", "右モモの長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //153      
      
      new SkeletonData("chn_kaka_l_len", "chn_kaka_r_len", "PROTO", "左肩の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),   //154      
      new SkeletonData("chn_kaka_r_len", "chn_kaka_l_len", "PROTO", "右肩の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),   //155      
      new SkeletonData("chn_tuma_l_len", "chn_tuma_r_len", "PROTO", "左つま先の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),  //156      
      new SkeletonData("chn_tuma_r_len", "chn_tuma_l_len", "PROTO", "右つま先の長さ", 0f, 0f, 0f, 0f, 0f, 0f, ENodeType.Len),    //157
    };


    /// <summary>
    /// Fixed rotations in degrees, converted once to radians. CalcRightFoot and CalcLeftFoot both
    /// pass s_rotAsiR as the c_mata rotation. The three s_rotTuma triples for each side feed
    /// calc_tuma as the c_kaka, j_kaka and j_tuma rotations. calc_ude uses s_rotUde as the c_sako
    /// rotation for both arms.
    /// </summary>
    static Float3 s_rotAsiR = new Float3(45f, -90f, 45f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotTumaR1 = new Float3(-90f, 90f, -90f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotTumaR2 = new Float3(0f, 0f, -32.5f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotTumaR3 = new Float3(0f, 0f, 32.5f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotTumaL1 = new Float3(90f, 90f, 90f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotTumaL2 = new Float3(0f, 0f, -32.5f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotTumaL3 = new Float3(0f, 0f, 32.5f) * FloatUtil.MATH_TORAD;
    static Float3 s_rotUde = new Float3(-90f, -90f, 0f) * FloatUtil.MATH_TORAD;

    /// <summary>
    /// 158, the number of table rows InitSkeleton creates, one past CHN_TUMA_R_LEN.
    /// </summary>
    public override int ConstBoneNum { get { return ((int)SKELETON_INDEX.CHN_TUMA_R_LEN + 1); } }

    /// <summary>
    /// Wires each BoneLen slot to the named field of the same EBoneLen name, then fills the
    /// motion-set pool. No nodes are created here. InitSkeleton must run before any Calc or
    /// SetBoneInfo method indexes Nodes.
    /// </summary>
    public LaSkeleton() {
      BoneLen[(int)EBoneLen.KosiLen_X] = KosiLen_X;
      BoneLen[(int)EBoneLen.MuneLen_X] = MuneLen_X;
      BoneLen[(int)EBoneLen.KubiDLen_X] = KubiDLen_X;
      BoneLen[(int)EBoneLen.KaoLen_X] = KaoLen_X;
      BoneLen[(int)EBoneLen.ChnSakoLen_X] = ChnSakoLen_X;
      BoneLen[(int)EBoneLen.OfsSakoLen_X] = OfsSakoLen_X;
      BoneLen[(int)EBoneLen.OfsSakoLen_Y] = OfsSakoLen_Y;
      BoneLen[(int)EBoneLen.OfsSakoLen_Z] = OfsSakoLen_Z;
      BoneLen[(int)EBoneLen.ChnKataLen_X] = ChnKataLen_X;
      BoneLen[(int)EBoneLen.ChnKataLen_Y] = ChnKataLen_Y;
      BoneLen[(int)EBoneLen.ChnTeLen_X] = ChnTeLen_X;
      BoneLen[(int)EBoneLen.OfsUHijiALen_Y] = OfsUHijiALen_Y;
      BoneLen[(int)EBoneLen.ChnMataLen_X] = ChnMataLen_X;
      BoneLen[(int)EBoneLen.OfsMataLen_X] = OfsMataLen_X;
      BoneLen[(int)EBoneLen.OfsMataLen_Y] = OfsMataLen_Y;
      BoneLen[(int)EBoneLen.OfsMataLen_Z] = OfsMataLen_Z;
      BoneLen[(int)EBoneLen.ChnMomoLen_X] = ChnMomoLen_X;
      BoneLen[(int)EBoneLen.ChnMomoLen_Y] = ChnMomoLen_Y;
      BoneLen[(int)EBoneLen.OfsUHizaALen_X] = OfsUHizaALen_X;
      BoneLen[(int)EBoneLen.OfsUHizaALen_Y] = OfsUHizaALen_Y;
      BoneLen[(int)EBoneLen.OfsUHizaALen_Z] = OfsUHizaALen_Z;
      BoneLen[(int)EBoneLen.ChnKakaLen_X] = ChnKakaLen_X;
      BoneLen[(int)EBoneLen.ChnTumaLen_X] = ChnTumaLen_X;
      BoneLen[(int)EBoneLen.TumaPos_Y] = TumaPos_Y;
      BoneLen[(int)EBoneLen.OfsDHatA_X] = OfsDHatA_X;
      BoneLen[(int)EBoneLen.OfsKubiLen_X] = OfsKubiLen_X;
      BoneLen[(int)EBoneLen.OfsKubiLen_Y] = OfsKubiLen_Y;
      BoneLen[(int)EBoneLen.OfsKubiLen_Z] = OfsKubiLen_Z;

      // Fixed size of 100, and every entry is a fresh object, so the array holds no nulls.
      m_motionSetInfo = new LaTransformObj[100];
      for (int i = 0; i < 100; ++i) {
        m_motionSetInfo[i] = new LaTransformObj();
      }
    }

    /// <summary>
    /// Linear, exact, case-sensitive name search over the 158 rows. It returns the first matching
    /// index, or -1 when nothing matches, which includes a null name. "t_hara" gives 1. It reads
    /// only static data, so no instance is needed.
    /// </summary>
    public static int GetConstNodeID(string name) {
      for (int i = 0; i < (int)SKELETON_INDEX.CHN_TUMA_R_LEN + 1; ++i) {
        if (name == s_SkeletonInitData[i].Name) {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Same search as GetConstNodeID, but it returns the shared static row itself. Changes made to
    /// the returned SkeletonData are seen by later calls here and by SetTPose, which reads Rotation
    /// and Translation from these rows.
    /// </summary>
    public static SkeletonData GetConstNodeData(string name) {
      for (int i = 0; i < (int)SKELETON_INDEX.CHN_TUMA_R_LEN + 1; ++i) {
        if (name == s_SkeletonInitData[i].Name) {
          return s_SkeletonInitData[i];
        }
      }
      return null;
    }

    /// <summary>
    /// Appends one node per table row, so Nodes indices match SKELETON_INDEX only when Nodes is
    /// empty beforehand. Parent links need every node to exist first, and SetAllBoneLength needs
    /// the length nodes in place, which fixes this order.
    /// </summary>
    public override void InitSkeleton() {
      for (int i = 0; i < (int)(SKELETON_INDEX.CHN_TUMA_R_LEN + 1); ++i) {
        Nodes.Add(SkeletonNode.Create(this, ref s_SkeletonInitData[i]));
      }

      InitParentConnect();
      SetAllBoneLength();
    }


    /// <summary>
    /// Resolves each node's ParentName through FindNode. The link and the Children entry are made
    /// only when the found node differs from the current Parent, so repeating the pass does not
    /// register a child twice. A node is never added as its own child, and a null result leaves the
    /// node without a parent.
    /// </summary>
    protected void InitParentConnect() {
      foreach (var node in Nodes) {
        if (node.CreationData.ParentName != null) {
          var parent = FindNode(node.CreationData.ParentName);
          if (node.Parent != parent) {
            node.Parent = parent;
            if ((node.Parent != null) && (node.Parent != node)) {
              node.Parent.Children.Add(node);
            }
          }
        }
      }
    }

    /// <summary>
    /// Creates a separate LaSkeleton, initializes its nodes, and stores it in LaChangeBody. The new
    /// instance shares only the static table with this one, not its Nodes or BoneLen settings.
    /// </summary>
    public override void MakeChangeBody() {
      LaChangeBody = new LaSkeleton();
      LaChangeBody.InitSkeleton();
    }

    /// <summary>
    /// Sum of the X and Y local positions of chn_momo_r_len, the two values SetAllBoneLength gives
    /// to j_momo_r and j_hiza_r. With 4 and 4.5 it returns 8.5.
    /// </summary>
    public float MoveFactor { get { return GetLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_R_LEN) + GetLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_R_LEN); } }

    /// <summary>
    /// Copies lengths stored in the local translations of the length nodes into the bone lengths of
    /// the j_ nodes. chn_kata_*_len carries two lengths: X goes to j_kata and Y to j_ude.
    /// chn_momo_*_len does the same for j_momo and j_hiza. With table defaults, j_kosi gets 1.0963
    /// and j_mune gets 2.1. The ofs_ nodes and the Y of chn_tuma_*_len are read directly by the
    /// solvers instead. Rerun after any length-node change, because calc_asi and calc_ude read
    /// these bone lengths.
    /// </summary>
    public virtual void SetAllBoneLength() {
      SetBoneLength((int)SKELETON_INDEX.J_KOSI,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KOSI_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_MUNE,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_MUNE_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_SAKO_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_SAKO_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_KATA_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KATA_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_UDE_R,
                    GetLocalPositionY((int)SKELETON_INDEX.CHN_KATA_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_TE_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_TE_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_SAKO_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_SAKO_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_KATA_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KATA_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_UDE_L,
                    GetLocalPositionY((int)SKELETON_INDEX.CHN_KATA_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_TE_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_TE_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_MATA_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_MATA_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_MOMO_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_HIZA_R,
                    GetLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_KAKA_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KAKA_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_TUMA_R,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_TUMA_R_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_MATA_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_MATA_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_MOMO_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_HIZA_L,
                    GetLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_KAKA_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KAKA_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_TUMA_L,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_TUMA_L_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_KUBI,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KUBI_D_LEN));

      SetBoneLength((int)SKELETON_INDEX.J_KAO,
                    GetLocalPositionX((int)SKELETON_INDEX.CHN_KAO_D_LEN));
    }

    /// <summary>
    /// Global position of j_kosi, then transformed by base.Matrix, the skeleton's own transform. It
    /// reflects the last solve, so it only changes after CalcSkeleton runs.
    /// </summary>
    public override Float3 Center {
      get {
        Float3 vec;
        GetGlobalPosition((int)SKELETON_INDEX.J_KOSI, out vec);
        return Float3.Transform(vec, base.Matrix);
      }
    }

    /// <summary>
    /// Places the effector targets t_hara through t_eye (indices 1 to 8) by multiplying each local
    /// matrix by PROTO's global. Every later solver reads these globals, so this must run first in
    /// a frame.
    /// </summary>
    public void CalcSkeletonGlobalPosition() {
      Matrix44 matGHara = Nodes[(int)SKELETON_INDEX.PROTO].GlobalMatrix;
      for (int i = (int)SKELETON_INDEX.T_HARA; i <= (int)SKELETON_INDEX.T_EYE; i++) {
        Nodes[i].GlobalMatrix = Nodes[i].LocalMatrix * matGHara;
      }
    }

    /// <summary>
    /// Solves one foot chain from e_kosi down to e_asi, taking every node as an index so one body
    /// serves both sides. It places c_mata and dd_t_mata and aims j_mata at t_mata. It then builds
    /// the hiza pole from d_hiza and SW_hiza, optionally pulls posTAsi in with calc_nobikiri, runs
    /// the two-bone IK, and stores j_momo, j_hiza and e_asi. posTAsi changes in place when stretch
    /// limiting applies.
    /// </summary>
    internal void calc_asi(Float3 rotMata, ref Float3 posTAsi, 
                           SKELETON_INDEX ofsMataLen, SKELETON_INDEX chnMataLen, 
                           SKELETON_INDEX idDDTMata, SKELETON_INDEX idTMata, SKELETON_INDEX idCMata, SKELETON_INDEX idJMata, SKELETON_INDEX idEMata, 
                           SKELETON_INDEX idSWHiza, SKELETON_INDEX idTHiza, SKELETON_INDEX idDHizaA, SKELETON_INDEX idDHizaB,  SKELETON_INDEX idCMomo, 
                           SKELETON_INDEX chnMomoLen, SKELETON_INDEX idJMomo, SKELETON_INDEX idJHiza, SKELETON_INDEX idEAsi, 
                           ref float nobikiriValue, ref float magariValue) {
      // e_kosi must already hold this frame's global, which calc_mune_kosi writes.
      // CalcSkeletonCore runs that first.
      Matrix44 matGMata = GetGlobalMatrix((int)SKELETON_INDEX.E_KOSI);
      Float3 posGHara = GetGlobalPosition((int)SKELETON_INDEX.T_HARA);
      float jmb = GetBoneLength((int)idJMomo);
      float jsb = GetBoneLength((int)idJHiza);
      Matrix44 matCMata;
      // c_mata applies rotMata in radians, moves to the ofs_mata local position, then is carried
      // into e_kosi space by the product.
      MatrixUtil.RotationXYZ(out matCMata, ref rotMata);
      Float3 posOfsMata = GetLocalPosition((int)ofsMataLen);
      matCMata.Translation = posOfsMata;
      matCMata *= matGMata;
      SetGlobalMatrix((int)idCMata, ref matCMata);
      Float3 posTAsiTmp = Float3.Zero;
      // A point 20 times the chn_mata length down c_mata's negative Y, taken to global space.
      // Together with the foot target, it sets the direction of dd_t_mata.
      posTAsiTmp.Y = -GetLocalPositionX((int)chnMataLen) * 20f;
      Float3.Transform(ref posTAsiTmp, ref matCMata, out posTAsiTmp);
      // Weighted average that counts the far point twice. With the target at (0,-9,0) and the far
      // point at (0,-30,0), it gives (0,-23,0). dd_t_mata keeps c_mata's orientation but sits one
      // unit from c_mata toward that average, because the direction is normalized.
      Float3 middlePos = (posTAsi + posTAsiTmp + posTAsiTmp) / 3f;
      Matrix44 matDDTMata = matCMata;
      Float3 matDTAsiVec = middlePos - matCMata.Translation;
      matDTAsiVec.Normalize();
      matDDTMata.Translation = matCMata.Translation + matDTAsiVec;
      SetGlobalMatrix((int)idDDTMata, ref matDDTMata);
      // t_mata's local offset is read in dd_t_mata space, so moving t_mata steers j_mata relative
      // to that leaning frame. j_mata points its X from c_mata toward that point, using c_mata's
      // Backward as the Z hint.
      Float3 posTMata = Float3.Transform(GetLocalPosition((int)idTMata), matDDTMata);
      Matrix44 matJMata;
      Float3 matCMataPos = matCMata.Translation;
      MatrixUtil.LookAtX_Z(out matJMata, matCMataPos, posTMata, matCMata.Backward);
      SetGlobalMatrix((int)idJMata, ref matJMata);
      // e_mata is j_mata pushed the chn_mata length along j_mata's own X. M41 acts as the X
      // translation, and multiplying by matJMata applies it in j_mata's frame, the same pattern
      // used for every e_ node here.
      Matrix44 matEMata = Matrix44.Identity;
      matEMata.M41 = GetLocalPositionX((int)chnMataLen);
      matEMata *= matJMata;
      SetGlobalMatrix((int)idEMata, ref matEMata);
      // Builds the hiza up vector. Y is the foot target's Y in e_mata's frame, and up = (-Y / G,
      // 1, 0) in that frame, G being the e_mata-to-target distance. A target 8 away and 2 along
      // e_mata's +Y gives X = -0.25. A target exactly at e_mata makes G zero and X non-finite.
      Matrix44 matEMataInv = Matrix44.Invert(matEMata);
      Float3 pos_t_asi_EMatainv = posTAsi;
      Float3.Transform(ref pos_t_asi_EMatainv, ref matEMataInv, out pos_t_asi_EMatainv);
      Float3 posEMata = matEMata.Translation;
      float G = (posEMata - posTAsi).Length();
      Float3 matEHizaUp = Float3.UnitY;
      matEHizaUp.X = -pos_t_asi_EMatainv.Y / G;
      Float3.Transform(ref matEHizaUp, ref matEMata, out matEHizaUp);
      Matrix44 matDHizaA;
      // d_hiza_a sits halfway between e_mata and the foot target, with its X aimed at the target
      // and its up hint taken relative to that midpoint.
      MatrixUtil.LookAtX(out matDHizaA, (posEMata + posTAsi) * 0.5f, posTAsi, matEHizaUp - ((posEMata + posTAsi) * 0.5f));
      SetGlobalMatrix((int)idDHizaA, ref matDHizaA);
      // c_momo is computed in d_hiza_a space but not stored. It only supplies the forward point
      // and axes for the pole.
      Matrix44 matCMomo = GetLocalMatrix((int)idCMomo) * matDHizaA;
      // d_hiza_b is placed by offsets from t_hara along the global axes, ignoring rotations. X is
      // the ofs_mata Z. Y drops by the chn_kosi length (node 135), the ofs_mata X, the chn_mata
      // length and the j_momo length. Z is -ofs_mata X - 5. t_hiza then sits at that point plus
      // its own local offset.
      Float3 posDHiza = Float3.Zero;
      posDHiza.X = posOfsMata.Z;
      posDHiza.Y = -GetLocalPositionX(135) - posOfsMata.X - GetLocalPositionX((int)chnMataLen) - jmb;
      posDHiza.Z = -posOfsMata.X - 5f;
      posDHiza += posGHara;
      Matrix44 matDHizaB = Matrix44.CreateTranslation(posDHiza);
      SetGlobalMatrix((int)idDHizaB, ref matDHizaB);
      Float3 posTHiza = posDHiza + GetLocalPosition((int)idTHiza);
      Matrix44 matTHiza = Matrix44.CreateTranslation(posTHiza);
      SetGlobalMatrix((int)idTHiza, ref matTHiza);
      // Hiza pole: a point 5 along c_momo's -Z, and a frame aimed from it toward t_hiza. t_hiza's
      // X in that frame, scaled by SW_hiza's local Y, slides the pole along the aim axis. At 0 the
      // pole stays at the forward point; at 1 it moves t_hiza's full X distance along that axis.
      Float3 matEHizaFwd = Float3.Zero;
      matEHizaFwd.Z = -5f;
      Float3.Transform(ref matEHizaFwd, ref matCMomo, out matEHizaFwd);
      Matrix44 matJHizaA;
      MatrixUtil.LookAtX_Z(out matJHizaA, matEHizaFwd, posTHiza, matCMomo.Backward);
      Float3 difTHiza = posTHiza;
      difTHiza = Float3.Transform(difTHiza, Matrix44.Invert(matJHizaA));
      Float3 posEHiza2 = matEHizaFwd + matJHizaA.Right * difTHiza.X * GetLocalPositionY((int)idSWHiza);
      // Stretch limiting uses j_momo plus j_hiza bone length and may move posTAsi before the IK
      // sees it. Only this copy moves, not the t_asi node.
      float total_boneLen = jmb + jsb;
      calc_nobikiri(ref nobikiriValue, ref posTAsi, posEMata, total_boneLen);
      Matrix44 matJMomo, matJHiza1;
      // Two-bone IK from e_mata toward posTAsi with pole posEHiza2. The final flag is false here
      // and true for the arms in calc_ude.
      CalcIKUpv(ref matEMata, out matJMomo, jmb, out matJHiza1, jsb, posTAsi, posEHiza2, false);
      SetGlobalMatrix((int)idJMomo, ref matJMomo);
      SetGlobalMatrix((int)idJHiza, ref matJHiza1);

      // Bend value from the angle between the j_momo and j_hiza X axes, and it stays 0 when
      // NobikiriX is off. Negative results clamp to 0, so any angle below RatioBendKnee gives 0.
      magariValue = 0.0f;
      if (NobikiriX.Value)
      {
        Float3 v1 = matJMomo.Right;
        Float3 v2 = matJHiza1.Right;
        v1.Normalize();
        v2.Normalize();
        // Angle in degrees between the thigh and shin X axes.
        float dot = FloatUtil.MATH_TODEG * FloatUtil.acosf(Float3.Dot(v1, v2));
        if (RatioBendKnee.Value >= 180f) {
          magariValue = 0.0f;
        } else {
          magariValue = System.Math.Max(0.0f, (dot - RatioBendKnee.Value) / (180.0f - RatioBendKnee.Value));
        }
      }
      // e_asi is j_hiza moved its bone length along X. calc_tuma reads this global, so each foot
      // must be solved before its tuma.
      Matrix44 matEAsi = Matrix44.Identity;
      matEAsi.M41 = jsb;
      matEAsi *= matJHiza1;
      SetGlobalMatrix((int)idEAsi, ref matEAsi);
    }

    /// <summary>
    /// Solves one tuma chain from e_asi. SW_asi's local Y picks the orientation. At 0 or less it
    /// uses the n_asi_a/b/c chain, whose first local matrix is taken as global, so it is
    /// independent of the foot. At 1 or more it uses the ln_asi_a/b/c chain under e_asi. Values
    /// between compute both and mix them with MatrixUtil.Blend by that weight. The result drives
    /// d_kaka, TR/TY, c_kaka, j_kaka, and finally j_tuma and e_tuma.
    /// </summary>
    internal void calc_tuma(Float3 rotKaka, Float3 rotJKaka, Float3 rotJTuma, 
      SKELETON_INDEX idSWAsi, SKELETON_INDEX idNAsiA, SKELETON_INDEX idNAsiB, SKELETON_INDEX idNAsiC, SKELETON_INDEX idLNAsiA, SKELETON_INDEX idLNAsiB, SKELETON_INDEX idLNAsiC, 
      SKELETON_INDEX idDKaka, SKELETON_INDEX idCKaka, SKELETON_INDEX idEAsi, SKELETON_INDEX idSkJKakaD, SKELETON_INDEX idChnKakaLen, 
      SKELETON_INDEX idSkJTuma, SKELETON_INDEX idSkETuma, SKELETON_INDEX idChnTumaLen, SKELETON_INDEX idTR, SKELETON_INDEX idTY_R, SKELETON_INDEX idGGround) {
      Matrix44 matNAsi = Matrix44.Identity;
      // Only the local Y of the SW_asi node is read. The table starts it at 0, and SetTPose zeros
      // it.
      float swAsi = GetLocalPositionY((int)idSWAsi);
      if (swAsi <= 0.0f) {
        Matrix44 matNAsiA = GetLocalMatrix((int)idNAsiA);
        SetGlobalMatrix((int)idNAsiA, ref matNAsiA);
        Matrix44 matNAsiB = GetLocalMatrix((int)idNAsiB);
        matNAsiB *= matNAsiA;
        SetGlobalMatrix((int)idNAsiB, ref matNAsiB);
        Matrix44 matNAsiC = GetLocalMatrix((int)idNAsiC);
        matNAsiC *= matNAsiB;
        matNAsi = matNAsiC;
        SetGlobalMatrix((int)idNAsiC, ref matNAsiC);
      } else if (swAsi >= 1.0f) {
        Matrix44 matLNAsiA = GetLocalMatrix((int)idLNAsiA) * GetGlobalMatrix((int)idEAsi);
        SetGlobalMatrix((int)idLNAsiA, ref matLNAsiA);
        Matrix44 matLNAsiB = GetLocalMatrix((int)idLNAsiB);
        matLNAsiB *= matLNAsiA;
        SetGlobalMatrix((int)idLNAsiB, ref matLNAsiB);
        Matrix44 matLNAsiC = GetLocalMatrix((int)idLNAsiC);
        matLNAsiC *= matLNAsiB;
        matNAsi = matLNAsiC;
        SetGlobalMatrix((int)idLNAsiC, ref matLNAsiC);
      }
      else {
        Matrix44 matNAsiA = GetLocalMatrix((int)idNAsiA);
        SetGlobalMatrix((int)idNAsiA, ref matNAsiA);
        Matrix44 matNAsiB = GetLocalMatrix((int)idNAsiB);
        matNAsiB *= matNAsiA;
        SetGlobalMatrix((int)idNAsiB, ref matNAsiB);
        Matrix44 matNAsiC = GetLocalMatrix((int)idNAsiC);
        matNAsiC *= matNAsiB;
        SetGlobalMatrix((int)idNAsiC, ref matNAsiC);
        Matrix44 matLNAsiA = GetLocalMatrix((int)idLNAsiA) * GetGlobalMatrix((int)idEAsi);
        SetGlobalMatrix((int)idLNAsiA, ref matLNAsiA);
        Matrix44 matLNAsiB = GetLocalMatrix((int)idLNAsiB);
        matLNAsiB *= matLNAsiA;
        Matrix44 matLNAsiC = GetLocalMatrix((int)idLNAsiC);
        matLNAsiC *= matLNAsiB;
        matNAsi = matNAsiC;
        MatrixUtil.Blend(ref matNAsi, ref matLNAsiC, swAsi);
        SetGlobalMatrix((int)idLNAsiC, ref matLNAsiC);
      }

      // d_kaka keeps the chosen orientation but sits at e_asi's position. TR hangs from it, and TY
      // from TR, through their local matrices.
      Float3 matEAsiVec;
      GetGlobalPosition((int)idEAsi, out matEAsiVec);
      Matrix44 matDKaka = matNAsi;
      matDKaka.Translation = matEAsiVec;
      SetGlobalMatrix((int)idDKaka, ref matDKaka);

      Matrix44 matTR = Nodes[(int)idTR].LocalMatrix * matDKaka;
      SetGlobalMatrix((int)idTR, ref matTR);

      Matrix44 matTY_R = Nodes[(int)idTY_R].LocalMatrix * matTR;
      SetGlobalMatrix((int)idTY_R, ref matTY_R);

      // posGround is the origin of TY's global matrix, so the average taken for matDTumaVec equals
      // TY's global translation.
      Float3 posGround = Float3.Zero;
      posGround.Y = 0.0f;
      posGround = Float3.Transform(posGround, matTY_R);

      // c_kaka applies rotKaka inside the chosen orientation and is then moved onto e_asi. j_kaka
      // adds rotJKaka, and the point the chn_kaka length along j_kaka's X is where the j_tuma
      // frame starts.
      Matrix44 matCKaka;
      MatrixUtil.RotationXYZ(out matCKaka, ref rotKaka);
      matCKaka *= matNAsi;
      matCKaka.Translation = matEAsiVec;
      SetGlobalMatrix((int)idCKaka, ref matCKaka);

      Matrix44 matJKaka;
      MatrixUtil.RotationXYZ(out matJKaka, ref rotJKaka);
      matJKaka *= matCKaka;
      SetGlobalMatrix((int)idSkJKakaD, ref matJKaka);
      Matrix44 matETuma = Matrix44.Identity;
      matETuma.M41 = GetLocalPositionX((int)idChnKakaLen);
      matETuma *= matJKaka;

      Matrix44 matJTuma;
      MatrixUtil.RotationXYZ(out matJTuma, ref rotJTuma);
      matJTuma *= matETuma;
      Float3 matDTumaVec = (matTY_R.Translation + posGround) * 0.5f;
      // Minimum toe height is the chn_tuma local Y plus the G_ground local Y. Unless
      // IsGroundHeightMoveByOffset is set, the skeleton's Y translation divided by its Y scale is
      // subtracted; this is skipped when FloatUtil.IsInvalid rejects the inverse scale. Example:
      // 0.2 + 0 - 2 / 2 = -0.8, so an aim point at Y -1.0 rises to -0.8, while one at -0.5 stays.
      if (this.IsAutoTumaPos.Value) {
        float tumaHeight = GetLocalPositionY((int)idChnTumaLen) + GetLocalPositionY((int)idGGround);
        if (!this.IsGroundHeightMoveByOffset.Value) {
          float invScaleY = 1f / Scaling.Y;
          if (!FloatUtil.IsInvalid(invScaleY)) {
            tumaHeight -= Translation.Y * invScaleY;
          }
        }
        if (matDTumaVec.Y < tumaHeight) {
          matDTumaVec.Y = tumaHeight;
        }
      } else {
        // Without auto placement, the toe aims straight at TY's global translation.
        matDTumaVec = matTY_R.Translation;
      }
      // j_tuma starts at the point from the c_kaka/j_kaka chain and points its X at the aim point,
      // with its own Backward as the Z hint. e_tuma is the same frame moved the chn_tuma length
      // along that X.
      Matrix44 matJToeA = matJTuma;
      Float3 matJToeVec = matJTuma.Translation;
      MatrixUtil.LookAtX_Z(out matJToeA, matJToeVec, matDTumaVec, matJTuma.Backward);

      SetGlobalMatrix((int)idSkJTuma, ref matJToeA);
      matJToeA.Translation += matJToeA.Right * GetLocalPositionX((int)idChnTumaLen);
      SetGlobalMatrix((int)idSkETuma, ref matJToeA);
    }

    /// <summary>
    /// Solves one arm from matESeboT, which both callers pass as e_mune's global, down to e_te,
    /// following calc_asi. It builds c_sako from s_rotUde and the ofs_sako position, then dd_t_sako
    /// leaning toward a blend of the t_te target and posDSakoB. It aims j_sako at t_sako and places
    /// e_sako at its end. The hiji pole comes from d_hiji and SW_hiji, followed by optional stretch
    /// limiting, IK into j_kata and j_ude, the bend value, and e_te.
    /// </summary>
    internal void calc_ude(Float3 posDSakoB, Float3 posTTe, Float3 posUpvHijiLocal, ref Matrix44 matESeboT, 
    SKELETON_INDEX ofsSakoLen, SKELETON_INDEX chnSakoLen, 
    SKELETON_INDEX idDDTSako, SKELETON_INDEX idTSako, SKELETON_INDEX idJSakoD, SKELETON_INDEX idESako, 
    SKELETON_INDEX idSWHiji, SKELETON_INDEX idTHiji, SKELETON_INDEX idDHijiA, SKELETON_INDEX idDHijiB, 
    SKELETON_INDEX idNHiji, 
    SKELETON_INDEX chnKataLen, SKELETON_INDEX idJKata, SKELETON_INDEX idJUde, SKELETON_INDEX idETe, 
    ref float nobikiriValue, ref float magariValue) {
      Float3 vecRot = s_rotUde;

      Float3 globalHara = GetGlobalPosition((int)SKELETON_INDEX.T_HARA);

      // Bone lengths of j_kata and j_ude, set by SetAllBoneLength from the X and Y of
      // chn_kata_*_len.
      float jataBoneLen = GetBoneLength((int)idJKata);
      float judeBoneLen = GetBoneLength((int)idJUde);

      Matrix44 matCSako;
      MatrixUtil.RotationXYZ(out matCSako, ref vecRot);
      Float3 ofsSakoLenVec = GetLocalPosition((int)ofsSakoLen);
      matCSako.Translation = ofsSakoLenVec;
      matCSako *= matESeboT;
      // posDSakoB arrives as a point in c_sako space (callers use ±8.8 times the chn_sako length
      // on X) and becomes a global point here. The parameter is a copy, so the caller's value is
      // unaffected.
      Float3.Transform(ref posDSakoB, ref matCSako, out posDSakoB);
      Float3 posDSakoT;
      // Same 1:2 weighting as calc_asi: the t_te target counts once and posDSakoB twice. dd_t_sako
      // sits one unit from c_sako toward that average.
      posDSakoT = (posTTe + posDSakoB + posDSakoB) / 3f;
      Matrix44 matDTSako = matCSako;
      Float3 posupavgDtSubD = posDSakoT - matCSako.Translation;
      posupavgDtSubD.Normalize();
      matDTSako.Translation = matCSako.Translation + posupavgDtSubD;
      SetGlobalMatrix((int)idDDTSako, ref matDTSako);

      Float3 posTSako = Float3.Transform(GetLocalPosition((int)idTSako), matDTSako);
      Matrix44 matJSako;
      Float3 posCSako = matCSako.Translation;
      MatrixUtil.LookAtX_Z(out matJSako, posCSako, posTSako, matCSako.Backward);
      SetGlobalMatrix((int)idJSakoD, ref matJSako);
      Matrix44 matESako = Matrix44.Identity;
      matESako.M41 = GetLocalPositionX((int)chnSakoLen);
      matESako *= matJSako;
      SetGlobalMatrix((int)idESako, ref matESako);

      // Hiji up vector, computed as for hiza: the t_te target in e_sako's frame gives X = -Y /
      // distance, which is then taken back to global. asiBoneLen here is the e_sako-to-target
      // distance, not a bone length.
      Matrix44 matESakoInv = Matrix44.Invert(matESako);
      Float3 posTTeE = posTTe;
      Float3.Transform(ref posTTeE, ref matESakoInv, out posTTeE);
      Float3 matESakoVec = matESako.Translation;
      float asiBoneLen = (matESakoVec - posTTe).Length();
      Float3 posHijiUp = Float3.UnitY;
      posHijiUp.X = -posTTeE.Y / asiBoneLen;
      Float3.Transform(ref posHijiUp, ref matESako, out posHijiUp);
      Matrix44 matDHijiA;
      Float3 tmpTwo = (matESakoVec + posTTe) * 0.5f;
      MatrixUtil.LookAtX(out matDHijiA, tmpTwo, posTTe, (posHijiUp - tmpTwo));
      SetGlobalMatrix((int)idDHijiA, ref matDHijiA);
      // d_hiji_b is offset from t_hara along the global axes. On the right, X = chn_sako length +
      // j_kata length + ofs_sako Z, and Z = ofs_sako Z - 5. The left side negates the first two
      // terms and the Z offset. Y on both sides is the chn_mune length (node 136) plus the
      // ofs_sako X. The comparison with CHN_SAKO_R_LEN is the only side switch, so any other node
      // takes the left branch.
      Float3 posDHijiTmp = Float3.Zero;
      if (chnSakoLen == SKELETON_INDEX.CHN_SAKO_R_LEN) {
        posDHijiTmp.X = GetLocalPositionX((int)chnSakoLen) + jataBoneLen + GetLocalPositionZ((int)ofsSakoLen);
        posDHijiTmp.Z = GetLocalPositionZ((int)ofsSakoLen) - 5f;
      }
      else {
        posDHijiTmp.X = -GetLocalPositionX((int)chnSakoLen) - jataBoneLen + GetLocalPositionZ((int)ofsSakoLen);
        posDHijiTmp.Z = -GetLocalPositionZ((int)ofsSakoLen) - 5f;
      }
      posDHijiTmp.Y = GetLocalPositionX(136) + GetLocalPositionX((int)ofsSakoLen);
      Float3 posDHiji = posDHijiTmp + globalHara;
      Matrix44 matDHijiB = Matrix44.CreateTranslation(posDHiji);
      SetGlobalMatrix((int)idDHijiB, ref matDHijiB);
      Float3 posTHiji = posDHiji + GetLocalPosition((int)idTHiji);
      Matrix44 matTHiji = Matrix44.CreateTranslation(posTHiji);

      SetGlobalMatrix((int)idTHiji, ref matTHiji);
      // Hiji pole, as for hiza: a point 5 along -Z of n_hiji in d_hiji_a space, and a frame aimed
      // at t_hiji. SW_hiji's local Y slides the pole along that axis by t_hiji's X distance.
      Matrix44 matN_Hiji = GetLocalMatrix((int)idNHiji) * matDHijiA;
      Float3 posEHijiFwd = Float3.Zero;
      posEHijiFwd.Z = -5f;
      Float3.Transform(ref posEHijiFwd, ref matN_Hiji, out posEHijiFwd);
      Matrix44 matJHijiA;
      MatrixUtil.LookAtX_Z(out matJHijiA, posEHijiFwd, posTHiji, matN_Hiji.Backward);
      Float3 difTHiji = posTHiji;
      difTHiji = Float3.Transform(difTHiji, Matrix44.Invert(matJHijiA));
      Float3 posEHiji = posEHijiFwd + matJHijiA.Right * difTHiji.X * GetLocalPositionY((int)idSWHiji);
      // Stretch limit on j_kata plus j_ude measured from e_sako. posTTe is a by-value parameter,
      // so only the IK target moves, not the t_te node.
      float total_boneLen = jataBoneLen + judeBoneLen;
      calc_nobikiri(ref nobikiriValue, ref posTTe, matESakoVec, total_boneLen);
      Matrix44 matJKata, matJUde;
      CalcIKUpv(ref matESako, out matJKata, jataBoneLen, out matJUde, judeBoneLen, posTTe, posEHiji, true);

      SetGlobalMatrix((int)idJKata, ref matJKata);
      SetGlobalMatrix((int)idJUde, ref matJUde);
      magariValue = 0.0f;
      if (NobikiriX.Value) {
        Float3 v1 = matJKata.Right;
        Float3 v2 = matJUde.Right;
        v1.Normalize();
        v2.Normalize();
        float dot = FloatUtil.MATH_TODEG * FloatUtil.acosf(Float3.Dot(v1, v2));
        // A NaN angle is treated as 0 degrees, so the result becomes a clamped 0. Without this,
        // Math.Max would pass the NaN through to magariValue.
        if(float.IsNaN(dot))
        {
          dot = 0.0f;
        }
        if (RatioBendElbow.Value >= 180.0f) {
          magariValue = 0.0f;
        } else {
          // Example: RatioBendElbow 90 and an angle of 150 give (150 - 90) / 90 ≈ 0.67, and 180
          // degrees gives 1.
          magariValue = System.Math.Max(0.0f, (dot - RatioBendElbow.Value) / (180.0f - RatioBendElbow.Value));
        }
      }
      // e_te is j_ude moved its bone length along X. calc_tekubi reads it right after.
      Matrix44 matETe = Matrix44.Identity;
      matETe.M41 = judeBoneLen;
      matETe *= matJUde;
      SetGlobalMatrix((int)idETe, ref matETe);
    }

    /// <summary>
    /// Sets j_te at e_te's position with an orientation chosen by SW_te's local Y. At 0 or less,
    /// n_te_a/b under e_te are used, so j_te follows the arm. At 1 or more, the gn_te_a/b/c chain
    /// is used, starting from gn_te_a's local matrix as global and pre-multiplied by matGNOfs.
    /// Values between compute both and mix them with MatrixUtil.Blend. The chosen matrix keeps its
    /// axes, but its translation is replaced.
    /// </summary>
    void calc_tekubi (Matrix44 matGNOfs, 
    SKELETON_INDEX idETe, SKELETON_INDEX idSWTe, SKELETON_INDEX idNTeA, SKELETON_INDEX idNTeB, SKELETON_INDEX idGNTeA, SKELETON_INDEX idGNTeB, SKELETON_INDEX idGNTeC, SKELETON_INDEX idJTe) {
      Matrix44 matETe = GetGlobalMatrix((int)idETe);
      float swTe = GetLocalPositionY((int)idSWTe);
      Matrix44 matN_Te = Matrix44.Identity;
      if (swTe <= 0.0f) {
        Matrix44 matN_TeA = GetLocalMatrix((int)idNTeA);
        matN_TeA *= matETe;
        SetGlobalMatrix((int)idNTeA, ref matN_TeA);
        Matrix44 matN_TeB = GetLocalMatrix((int)idNTeB);
        matN_TeB *= matN_TeA;
        SetGlobalMatrix((int)idNTeB, ref matN_TeB);
        matN_Te = matN_TeB;
      } else if (swTe >= 1.0f) {
        Matrix44 matGN_TeA = GetLocalMatrix((int)idGNTeA);
        SetGlobalMatrix((int)idGNTeA, ref matGN_TeA);
        Matrix44 matGN_TeB = GetLocalMatrix((int)idGNTeB);
        matGN_TeB *= matGN_TeA;
        SetGlobalMatrix((int)idGNTeB, ref matGN_TeB);
        Matrix44 matGN_TeC = GetLocalMatrix((int)idGNTeC);
        matGN_TeC *= matGN_TeB;
        matN_Te = matGNOfs * matGN_TeC;
        SetGlobalMatrix((int)idGNTeC, ref matGN_TeC);
      } else {
        Matrix44 matGN_TeA = GetLocalMatrix((int)idGNTeA);
        SetGlobalMatrix((int)idGNTeA, ref matGN_TeA);
        Matrix44 matGN_TeB = GetLocalMatrix((int)idGNTeB);
        matGN_TeB *= matGN_TeA;
        SetGlobalMatrix((int)idGNTeB, ref matGN_TeB);
        Matrix44 matGN_TeC = GetLocalMatrix((int)idGNTeC);
        matGN_TeC *= matGN_TeB;
        matGN_TeC = matGNOfs * matGN_TeC;
        SetGlobalMatrix((int)idGNTeC, ref matGN_TeC);
        Matrix44 matN_TeA = GetLocalMatrix((int)idNTeA);
        matN_TeA *= matETe;
        SetGlobalMatrix((int)idNTeA, ref matN_TeA);
        Matrix44 matN_TeB = GetLocalMatrix((int)idNTeB);
        matN_TeB *= matN_TeA;
        SetGlobalMatrix((int)idNTeB, ref matN_TeB);
        matN_Te = matN_TeB;
        MatrixUtil.Blend(ref matN_Te, ref matGN_TeC, swTe);
      }
      Matrix44 matJTe = matN_Te;
      Float3 posTe = matETe.Translation;
      matJTe.Translation = posTe;
      SetGlobalMatrix((int)idJTe, ref matJTe);
    }

    /// <summary>
    /// Aims kubi and kao from e_mune. The ofs_kubi local position (node 138) in e_mune space
    /// becomes the base, and kubi_rot hangs from it. The kubi aim point mixes, by SW_kubi's local Y
    /// (node 36), a point below that base with t_kubi. The point below lies 10 times the chn_mune
    /// length (node 136) along e_mune's -Up. The table's 0.5 puts it halfway. j_kubi aims at it,
    /// and c_kao sits the chn_kubi_d length (node 137) along j_kubi's X.
    /// </summary>
    internal void calc_kubi(ref Float3 posTKubi, ref Matrix44 matEMune, SKELETON_INDEX idKubiRot, 
      SKELETON_INDEX idJKubi, SKELETON_INDEX idDirKao, SKELETON_INDEX idUpvKao, 
      SKELETON_INDEX idDKaoT, SKELETON_INDEX idJKao, SKELETON_INDEX idEKao) {
      Float3 posCHead = Float3.Transform(GetLocalPosition(138), matEMune);
      matEMune.Translation = posCHead;
      Matrix44 matKubiRot = GetLocalMatrix((int)idKubiRot);
      matKubiRot *= matEMune;
      Float3 posUpvKubi = posCHead - matEMune.Up * GetLocalPositionX(136) * 10f;
      Float3 posDirKubi = Float3.Lerp(posUpvKubi, posTKubi, GetLocalPositionY(36));
      Matrix44 matJKubiB;
      Float3 matKubiRotVec = matKubiRot.Translation;
      // Two look-ats: the first only supplies an Up axis, which the second uses as its hint while
      // pointing Y, not X, at the aim point.
      MatrixUtil.LookAtX_Z(out matJKubiB, matKubiRotVec, posDirKubi, matKubiRot.Backward);
      Matrix44 matJKubi;
      MatrixUtil.LookAtY_X(out matJKubi, matKubiRotVec, posDirKubi, matJKubiB.Up);
      SetGlobalMatrix((int)idJKubi, ref matJKubi);
      Float3 posCKao = Float3.Zero;
      posCKao.X = GetLocalPositionX(137);
      Float3.Transform(ref posCKao, ref matJKubi, out posCKao);
      Matrix44 matJKaoA = matJKubi;
      matJKaoA.Translation = posCKao;
      // c_kao is written through the enum directly rather than a parameter. It aims X at t_kubi,
      // with j_kubi's Right as the up hint.
      MatrixUtil.LookAtX(out matJKaoA, posCKao, posTKubi, matJKubi.Right);
      SetGlobalMatrix((int)SKELETON_INDEX.C_KAO, ref matJKaoA);
      // Points taken from the dir_kao and upv_kao local offsets in c_kao space. j_kao aims X at
      // the first and takes its up hint from the second.
      Float3 posAfterUpvKubi = Float3.Transform(GetLocalPosition((int)idDirKao), matJKaoA);
      Float3 posAfterDirKubi = Float3.Transform(GetLocalPosition((int)idUpvKao), matJKaoA);
      Matrix44 matJKao;
      MatrixUtil.LookAtX(out matJKao, posCKao, posAfterUpvKubi, posAfterDirKubi - posCKao);
      // Exchanges Right and Up and negates Backward. Swapping two axes alone would mirror the
      // frame, and negating the third keeps it right-handed, so j_kao ends with Y pointing toward
      // the dir_kao point.
      Float3 matJKaoRight = matJKao.Right;
      Float3 matJKaoUp = matJKao.Up;
      Float3 matJKaoBackward = matJKao.Backward;
      matJKao.Right = matJKaoUp;
      matJKao.Up = matJKaoRight;
      matJKao.Backward = -matJKaoBackward;
      SetGlobalMatrix((int)idJKao, ref matJKao);
    }

    /// <summary>
    /// Builds mune and kosi from PROTO. n_hara_a takes PROTO's orientation but t_hara's position,
    /// and n_hara_b to n_hara_d stack their local matrices on it. The mune branch gives c_mune,
    /// then j_mune aimed at t_mune, then e_mune the chn_mune length along j_mune's X. The kosi
    /// branch gives c_kosi, then j_kosi as a fixed Z turn of c_kosi, then e_kosi offset by
    /// chn_kosi_len's full local translation. The two ref matrices are read as starting values and
    /// only their translation is set.
    /// </summary>
    internal void calc_mune_kosi(ref Matrix44 matPROTO, ref Float3 posTHara, ref Float3 posTMune,
                                 ref Matrix44 matE_Kosi, ref Matrix44 matEMune,
                                 SKELETON_INDEX idNMune, SKELETON_INDEX idCMune, SKELETON_INDEX idJMune, SKELETON_INDEX idChnMuneLen, 
                                 SKELETON_INDEX idNKosiA, SKELETON_INDEX idNKosiB, SKELETON_INDEX idCKosi, SKELETON_INDEX idChnKosiLen) {
      Matrix44 matNOfsHara = GetLocalMatrix((int)SKELETON_INDEX.N_HARA_A);
      matNOfsHara *= matPROTO;
      matNOfsHara.Translation = posTHara;
      SetGlobalMatrix((int)SKELETON_INDEX.N_HARA_A, ref matNOfsHara);
      Matrix44 matNHaraA = GetLocalMatrix((int)SKELETON_INDEX.N_HARA_B);
      matNHaraA *= matNOfsHara;
      SetGlobalMatrix((int)SKELETON_INDEX.N_HARA_B, ref matNHaraA);
      Matrix44 matNHaraB = GetLocalMatrix((int)SKELETON_INDEX.N_HARA_C);
      matNHaraB *= matNHaraA;
      SetGlobalMatrix((int)SKELETON_INDEX.N_HARA_C, ref matNHaraB);
      Matrix44 matNHaraC = GetLocalMatrix((int)SKELETON_INDEX.N_HARA_D);
      matNHaraC *= matNHaraB;
      SetGlobalMatrix((int)SKELETON_INDEX.N_HARA_D, ref matNHaraC);
      Matrix44 matNMune = GetLocalMatrix((int)idNMune);
      matNMune *= matNHaraC;
      SetGlobalMatrix((int)idNMune, ref matNMune);
      Matrix44 matCMune = GetLocalMatrix((int)idCMune);
      matCMune *= matNMune;
      SetGlobalMatrix((int)idCMune, ref matCMune);
      Matrix44 matJMune;
      MatrixUtil.LookAtX_Z(out matJMune, matCMune.Translation, posTMune, matCMune.Backward);
      SetGlobalMatrix((int)idJMune, ref matJMune);
      // Only M41 is set, so any rotation in the incoming matEMune stays and is applied before
      // j_mune; CalcMuneKosi passes Identity. 49 is E_MUNE, which the arms and kubi read.
      matEMune.M41 = GetLocalPositionX((int)idChnMuneLen);
      matEMune = matEMune * matJMune;
      SetGlobalMatrix(49, ref matEMune);
      Matrix44 matNOfsKosi = GetLocalMatrix((int)idNKosiA);
      matNOfsKosi *= matNHaraC;
      SetGlobalMatrix((int)idNKosiA, ref matNOfsKosi);
      Matrix44 matNKosiA = GetLocalMatrix((int)idNKosiB);
      matNKosiA *= matNOfsKosi;
      SetGlobalMatrix((int)idNKosiB, ref matNKosiA);
      Matrix44 matNKosiB = GetLocalMatrix((int)idCKosi);
      matNKosiB *= matNKosiA;
      SetGlobalMatrix((int)idCKosi, ref matNKosiB);
      // j_kosi (44) is not aimed at a target like j_mune. It is c_kosi turned by a constant
      // -1.5707964 radians about Z.
      Matrix44 matNKosiC = Matrix44.CreateRotationZ(-1.5707964f);
      matNKosiC *= matNKosiB;
      SetGlobalMatrix(44, ref matNKosiC);
      // e_kosi (45) uses all three components of chn_kosi_len's local translation, whereas e_mune
      // uses only the X of chn_mune_len. calc_asi reads e_kosi next.
      matE_Kosi.Translation = Nodes[(int)idChnKosiLen].LocalMatrix.Translation;
      matE_Kosi = matE_Kosi * matNKosiC;
      SetGlobalMatrix(45, ref matE_Kosi);
    }

    /// <summary>
    /// Soft limit on a two-bone reach. With NobikiriX on and the target farther than lengthTotal ×
    /// 0.99 from the root, the target is pulled back along the same direction to a distance that
    /// approaches lengthTotal but stays below it. o_valueNobikiri reports the excess. Example with
    /// lengthTotal 10: a distance of 10.4 gives an excess of 0.5, a factor of 1 - 1/2 = 0.5, a new
    /// distance of 9.9 + 0.1 × 0.5 = 9.95, and an output of 0.5² × 0.25 = 0.0625.
    /// </summary>
    internal void calc_nobikiri(ref float o_valueNobikiri, ref Float3 vecTargetPos, Float3 vecRootPos, float lengthTotal) {
      o_valueNobikiri = 0.0f;
      if (NobikiriX.Value) {
        float ratioNobikiriMaxLength = lengthTotal * RATIO_NOBIKIRI;
        Float3 vecDiff = vecTargetPos - vecRootPos;
        float vecDiffLength = vecDiff.Length();
        if (vecDiffLength > ratioNobikiriMaxLength) {
          float valueOfnobikiriMaxLength = lengthTotal - ratioNobikiriMaxLength;
          o_valueNobikiri = vecDiffLength - ratioNobikiriMaxLength;
          float valueOfnobikiriMaxLengthMul = 1.0f - 1.0f / (o_valueNobikiri * 2.0f + 1.0f);
          vecDiff.Normalize();
          vecTargetPos = vecRootPos + vecDiff * (valueOfnobikiriMaxLength * valueOfnobikiriMaxLengthMul + ratioNobikiriMaxLength);
          float clamp = 0.25f;
          float t_2 = o_valueNobikiri * o_valueNobikiri * clamp;
          // An excess of 1.5 gives min(1.5, 1.5 - 1 + 0.25) = 0.75, and the output never exceeds
          // 1.5. Both branches give 0.25 at an excess of exactly 1, so the output has no jump
          // there.
          if (o_valueNobikiri > 1.0f) {
            o_valueNobikiri = System.Math.Min(1.5f, o_valueNobikiri - 1.0f + clamp);
          } else {
            o_valueNobikiri = t_2;
          }
        }
      }
    }

    /// <summary>
    /// Per-frame core solve. The order is required: targets first, then y_ang, then mune/kosi,
    /// which writes e_kosi and e_mune. Each foot comes before its tuma, because calc_tuma reads
    /// e_asi. The arms and kubi come last and read e_mune.
    /// </summary>
    public virtual void CalcSkeletonCore(float elapsed) {
      CalcSkeletonGlobalPosition();

      // y_ang (25) keeps its local rotation but moves to t_hara's global position (node 1), with
      // its Y pinned at 0.001, so its height does not follow t_hara.
      Matrix44 matGWaist = GetLocalMatrix(25);
      matGWaist.Translation = GetGlobalPosition(1);
      matGWaist.M42 = 0.001f;
      SetGlobalMatrix(25, ref matGWaist);

      CalcMuneKosi();
      CalcRightFoot();
      CalcRightTuma();
      CalcLeftFoot();
      CalcLeftTuma();
      CalcRightArm();
      CalcLeftArm();
      CalcKubi();
    }

    /// <summary>
    /// Packs the BoneLen settings into s_boneInfo and applies them through SetBoneInfo. Left and
    /// right get the same lengths, and the sako and mata offsets differ only by a negated Z on the
    /// left. SetBoneInfo writes the right-side values back into BoneLen, so the settings come
    /// through the round trip unchanged.
    /// </summary>
    public void UpdateBoneLength() {
      LaSkeleton la = this as LaSkeleton;
      if (la != null) {
        FloatObj[] boneLen = la.BoneLen;
        s_boneInfo.KosiLen = boneLen[(int)EBoneLen.KosiLen_X].Value;
        s_boneInfo.MuneLen = boneLen[(int)EBoneLen.MuneLen_X].Value;
        s_boneInfo.KubiLen = boneLen[(int)EBoneLen.KubiDLen_X].Value;
        s_boneInfo.KubiOffset.X = boneLen[(int)EBoneLen.OfsKubiLen_X].Value;
        s_boneInfo.KubiOffset.Y = boneLen[(int)EBoneLen.OfsKubiLen_Y].Value;
        s_boneInfo.KubiOffset.Z = boneLen[(int)EBoneLen.OfsKubiLen_Z].Value;
        s_boneInfo.KaoLen = boneLen[(int)EBoneLen.KaoLen_X].Value;
        s_boneInfo.SakoLLen = boneLen[(int)EBoneLen.ChnSakoLen_X].Value;
        s_boneInfo.SakoRLen = boneLen[(int)EBoneLen.ChnSakoLen_X].Value;
        s_boneInfo.SakoLOffset.X = boneLen[(int)EBoneLen.OfsSakoLen_X].Value;
        s_boneInfo.SakoLOffset.Y = boneLen[(int)EBoneLen.OfsSakoLen_Y].Value;
        s_boneInfo.SakoLOffset.Z = -boneLen[(int)EBoneLen.OfsSakoLen_Z].Value;
        s_boneInfo.SakoROffset.X = boneLen[(int)EBoneLen.OfsSakoLen_X].Value;
        s_boneInfo.SakoROffset.Y = boneLen[(int)EBoneLen.OfsSakoLen_Y].Value;
        s_boneInfo.SakoROffset.Z = boneLen[(int)EBoneLen.OfsSakoLen_Z].Value;
        s_boneInfo.KataLLen = boneLen[(int)EBoneLen.ChnKataLen_X].Value;
        s_boneInfo.UdeLLen = boneLen[(int)EBoneLen.ChnKataLen_Y].Value;
        s_boneInfo.KataRLen = boneLen[(int)EBoneLen.ChnKataLen_X].Value;
        s_boneInfo.UdeRLen = boneLen[(int)EBoneLen.ChnKataLen_Y].Value;
        s_boneInfo.TeLLen = boneLen[(int)EBoneLen.ChnTeLen_X].Value;
        s_boneInfo.TeRLen = boneLen[(int)EBoneLen.ChnTeLen_X].Value;
        s_boneInfo.MataLLen = boneLen[(int)EBoneLen.ChnMataLen_X].Value;
        s_boneInfo.MataRLen = boneLen[(int)EBoneLen.ChnMataLen_X].Value;
        s_boneInfo.MataLOffset.X = boneLen[(int)EBoneLen.OfsMataLen_X].Value;
        s_boneInfo.MataLOffset.Y = boneLen[(int)EBoneLen.OfsMataLen_Y].Value;
        s_boneInfo.MataLOffset.Z = -boneLen[(int)EBoneLen.OfsMataLen_Z].Value;
        s_boneInfo.MataROffset.X = boneLen[(int)EBoneLen.OfsMataLen_X].Value;
        s_boneInfo.MataROffset.Y = boneLen[(int)EBoneLen.OfsMataLen_Y].Value;
        s_boneInfo.MataROffset.Z = boneLen[(int)EBoneLen.OfsMataLen_Z].Value;
        s_boneInfo.MomoLLen = boneLen[(int)EBoneLen.ChnMomoLen_X].Value;
        s_boneInfo.HizaLLen = boneLen[(int)EBoneLen.ChnMomoLen_Y].Value;
        s_boneInfo.MomoRLen = boneLen[(int)EBoneLen.ChnMomoLen_X].Value;
        s_boneInfo.HizaRLen = boneLen[(int)EBoneLen.ChnMomoLen_Y].Value;
        s_boneInfo.KakaLLen = boneLen[(int)EBoneLen.ChnKakaLen_X].Value;
        s_boneInfo.KakaRLen = boneLen[(int)EBoneLen.ChnKakaLen_X].Value;
        s_boneInfo.TumaLLen = boneLen[(int)EBoneLen.ChnTumaLen_X].Value;
        s_boneInfo.TumaRLen = boneLen[(int)EBoneLen.ChnTumaLen_X].Value;
        s_boneInfo.TumaLHeight = boneLen[(int)EBoneLen.TumaPos_Y].Value;
        s_boneInfo.TumaRHeight = boneLen[(int)EBoneLen.TumaPos_Y].Value;
        la.SetBoneInfo(s_boneInfo);
      }
    }

    /// <summary>
    /// Reads PROTO's global and the t_hara and t_mune targets set by CalcSkeletonGlobalPosition,
    /// then runs calc_mune_kosi with Identity starting matrices. The ref results are dropped, since
    /// the globals are already stored by index.
    /// </summary>
    public virtual void CalcMuneKosi() {
      Matrix44 matPROTO = Nodes[(int)SKELETON_INDEX.PROTO].GlobalMatrix;
      Float3 posTHara =GetGlobalPosition((int)SKELETON_INDEX.T_HARA);
      Float3 posTMune = GetGlobalPosition((int)SKELETON_INDEX.T_MUNE);
      Matrix44 matE_Kosi = Matrix44.Identity;
      Matrix44 matEMune = Matrix44.Identity;

      calc_mune_kosi(ref matPROTO, ref posTHara, ref posTMune, ref matE_Kosi, ref matEMune,
                     SKELETON_INDEX.N_MUNE, SKELETON_INDEX.C_MUNE, SKELETON_INDEX.J_MUNE, SKELETON_INDEX.CHN_MUNE_LEN,
                     SKELETON_INDEX.N_KOSI_A, SKELETON_INDEX.N_KOSI_B, SKELETON_INDEX.C_KOSI, SKELETON_INDEX.CHN_KOSI_LEN); 
    }

    /// <summary>
    /// Passes e_mune's current global, so this must follow CalcMuneKosi in a frame.
    /// </summary>
    public void CalcKubi() {
      calc_kubi_proc(GetGlobalMatrix((int)SKELETON_INDEX.E_MUNE));
    }

    internal void calc_kubi_proc(Matrix44 matEMune) {
      Float3 posTKubi = GetGlobalPosition((int)SKELETON_INDEX.T_KUBI);

      calc_kubi(ref posTKubi, ref matEMune, SKELETON_INDEX.KUBI_ROT, SKELETON_INDEX.J_KUBI, SKELETON_INDEX.DIR_KAO, SKELETON_INDEX.UPV_KAO, SKELETON_INDEX.D_KAO_T, SKELETON_INDEX.J_KAO, SKELETON_INDEX.E_KAO);
    }

    public virtual void CalcRightArm() {
      calc_right_arm_proc(GetGlobalMatrix((int)SKELETON_INDEX.E_MUNE));
    }

    /// <summary>
    /// posDSakoB is 8.8 times the right chn_sako length on X in c_sako space, and the tekubi offset
    /// is RotationXYZ(-90, 0, 0). Reads e_mune, so CalcMuneKosi must run first.
    /// </summary>
    internal void calc_right_arm_proc(Matrix44 matEMune) {
      Float3 matUpvHijiVec = Float3.Zero;
      matUpvHijiVec.Z = -5f;
      Matrix44 matJTeRff = MatrixUtil.RotationXYZ(-90f, 0f, 0f);
      Float3 posDSakoB = Float3.Zero;
      posDSakoB.X = GetLocalPositionX((int)LaSkeleton.SKELETON_INDEX.CHN_SAKO_R_LEN) * 8.8f;

      calc_ude(posDSakoB, GetGlobalPosition((int)SKELETON_INDEX.T_TE_R),
               matUpvHijiVec, ref matEMune,
               SKELETON_INDEX.OFS_SAKO_R_LEN, SKELETON_INDEX.CHN_SAKO_R_LEN,
               SKELETON_INDEX.DD_T_SAKO_R, SKELETON_INDEX.T_SAKO_R, SKELETON_INDEX.J_SAKO_R, SKELETON_INDEX.E_SAKO_R,
               SKELETON_INDEX.SW_HIJI_R, SKELETON_INDEX.T_HIJI_R, SKELETON_INDEX.D_HIJI_R_A, SKELETON_INDEX.D_HIJI_R_B,
               SKELETON_INDEX.N_HIJI_R,
               SKELETON_INDEX.CHN_KATA_R_LEN, SKELETON_INDEX.J_KATA_R, SKELETON_INDEX.J_UDE_R, SKELETON_INDEX.E_TE_R,
               ref NobikiriValue[(int)EMagari.HijiR], ref MagariValue[(int)EMagari.HijiR]);

      calc_tekubi(matJTeRff,
                  SKELETON_INDEX.E_TE_R, SKELETON_INDEX.SW_TE_R, SKELETON_INDEX.N_TE_R_A, SKELETON_INDEX.N_TE_R_B,
                  SKELETON_INDEX.GN_TE_R_A, SKELETON_INDEX.GN_TE_R_B, SKELETON_INDEX.GN_TE_R_C, SKELETON_INDEX.J_TE_R);
    }

    public virtual void CalcLeftArm() {
      calc_left_arm_proc(GetGlobalMatrix((int)SKELETON_INDEX.E_MUNE));
    }

    /// <summary>
    /// Mirrors the right arm: posDSakoB uses the negated left chn_sako length, and the tekubi
    /// offset is RotationXYZ(90, 180, 0).
    /// </summary>
    internal void calc_left_arm_proc(Matrix44 matEMune) {
      Float3 matUpvHijiVec = Float3.Zero;
      matUpvHijiVec.Z = -5f;
      Matrix44 matJTeRff = MatrixUtil.RotationXYZ(90f, 180f, 0f);
      Float3 posDSakoB = Float3.Zero;
      posDSakoB.X = -GetLocalPositionX((int)LaSkeleton.SKELETON_INDEX.CHN_SAKO_L_LEN) * 8.8f;

      calc_ude(posDSakoB, GetGlobalPosition((int)SKELETON_INDEX.T_TE_L),
               matUpvHijiVec, ref matEMune,
               SKELETON_INDEX.OFS_SAKO_L_LEN, SKELETON_INDEX.CHN_SAKO_L_LEN,
               SKELETON_INDEX.DD_T_SAKO_L, SKELETON_INDEX.T_SAKO_L, SKELETON_INDEX.J_SAKO_L, SKELETON_INDEX.E_SAKO_L,
               SKELETON_INDEX.SW_HIJI_L, SKELETON_INDEX.T_HIJI_L, SKELETON_INDEX.D_HIJI_L_A, SKELETON_INDEX.D_HIJI_L_B,
               SKELETON_INDEX.N_HIJI_L,
               SKELETON_INDEX.CHN_KATA_L_LEN, SKELETON_INDEX.J_KATA_L, SKELETON_INDEX.J_UDE_L, SKELETON_INDEX.E_TE_L,
               ref NobikiriValue[(int)EMagari.HijiL], ref MagariValue[(int)EMagari.HijiL]);

      calc_tekubi(matJTeRff,
                  SKELETON_INDEX.E_TE_L, SKELETON_INDEX.SW_TE_L, SKELETON_INDEX.N_TE_L_A, SKELETON_INDEX.N_TE_L_B,
                  SKELETON_INDEX.GN_TE_L_A, SKELETON_INDEX.GN_TE_L_B, SKELETON_INDEX.GN_TE_L_C, SKELETON_INDEX.J_TE_L);
    }

    /// <summary>
    /// Copies t_asi_r's global position so calc_asi can pull it in without moving the node itself.
    /// Results go to the HizaR slots.
    /// </summary>
    public void CalcRightFoot() {
      Float3 posTAsi = GetGlobalPosition((int)SKELETON_INDEX.T_ASI_R);

      calc_asi(s_rotAsiR, ref posTAsi,
               SKELETON_INDEX.OFS_MATA_R_LEN, SKELETON_INDEX.CHN_MATA_R_LEN,
               SKELETON_INDEX.DD_T_MATA_R, SKELETON_INDEX.T_MATA_R, SKELETON_INDEX.C_MATA_R, SKELETON_INDEX.J_MATA_R, SKELETON_INDEX.E_MATA_R,
               SKELETON_INDEX.SW_HIZA_R, SKELETON_INDEX.T_HIZA_R, SKELETON_INDEX.D_HIZA_R_A, SKELETON_INDEX.D_HIZA_R_B, SKELETON_INDEX.C_MOMO_R,
               SKELETON_INDEX.CHN_MOMO_R_LEN, SKELETON_INDEX.J_MOMO_R, SKELETON_INDEX.J_HIZA_R, SKELETON_INDEX.E_ASI_R,
               ref NobikiriValue[(int)EMagari.HizaR], ref MagariValue[(int)EMagari.HizaR]);
    }

    /// <summary>
    /// Same as the right side, using t_asi_l, the left nodes and the HizaL slots.
    /// </summary>
    public void CalcLeftFoot() {
      Float3 posTAsi = GetGlobalPosition((int)SKELETON_INDEX.T_ASI_L);

      calc_asi(s_rotAsiR, ref posTAsi,
               SKELETON_INDEX.OFS_MATA_L_LEN, SKELETON_INDEX.CHN_MATA_L_LEN,
               SKELETON_INDEX.DD_T_MATA_L, SKELETON_INDEX.T_MATA_L, SKELETON_INDEX.C_MATA_L, SKELETON_INDEX.J_MATA_L, SKELETON_INDEX.E_MATA_L,
               SKELETON_INDEX.SW_HIZA_L, SKELETON_INDEX.T_HIZA_L, SKELETON_INDEX.D_HIZA_L_A, SKELETON_INDEX.D_HIZA_L_B, SKELETON_INDEX.C_MOMO_L,
               SKELETON_INDEX.CHN_MOMO_L_LEN, SKELETON_INDEX.J_MOMO_L, SKELETON_INDEX.J_HIZA_L, SKELETON_INDEX.E_ASI_L,
               ref NobikiriValue[(int)EMagari.HizaL], ref MagariValue[(int)EMagari.HizaL]);
    }

    /// <summary>
    /// Passes this side's tuma rotations together with TR, TY_R and G_ground_r.
    /// </summary>
    public void CalcRightTuma() {
      calc_tuma(s_rotTumaR1, s_rotTumaR2, s_rotTumaR3, 
      SKELETON_INDEX.SW_ASI_R, SKELETON_INDEX.N_ASI_R_A, SKELETON_INDEX.N_ASI_R_B, SKELETON_INDEX.N_ASI_R_C, SKELETON_INDEX.LN_ASI_R_A, SKELETON_INDEX.LN_ASI_R_B, SKELETON_INDEX.LN_ASI_R_C, 
      SKELETON_INDEX.D_KAKA_R, SKELETON_INDEX.C_KAKA_R, SKELETON_INDEX.E_ASI_R, SKELETON_INDEX.J_KAKA_R, SKELETON_INDEX.CHN_KAKA_R_LEN, 
      SKELETON_INDEX.J_TUMA_R, SKELETON_INDEX.E_TUMA_R, SKELETON_INDEX.CHN_TUMA_R_LEN, SKELETON_INDEX.TR, SKELETON_INDEX.TY_R, SKELETON_INDEX.G_GROUND_R);
    }

    public void CalcLeftTuma() {
      calc_tuma(s_rotTumaL1, s_rotTumaL2, s_rotTumaL3, 
      SKELETON_INDEX.SW_ASI_L, SKELETON_INDEX.N_ASI_L_A, SKELETON_INDEX.N_ASI_L_B, SKELETON_INDEX.N_ASI_L_C, SKELETON_INDEX.LN_ASI_L_A, SKELETON_INDEX.LN_ASI_L_B, SKELETON_INDEX.LN_ASI_L_C, 
      SKELETON_INDEX.D_KAKA_L, SKELETON_INDEX.C_KAKA_L, SKELETON_INDEX.E_ASI_L, SKELETON_INDEX.J_KAKA_L, SKELETON_INDEX.CHN_KAKA_L_LEN, 
      SKELETON_INDEX.J_TUMA_L, SKELETON_INDEX.E_TUMA_L, SKELETON_INDEX.CHN_TUMA_L_LEN, SKELETON_INDEX.TL, SKELETON_INDEX.TY_L, SKELETON_INDEX.G_GROUND_L);
    }

    /// <summary>
    /// Solves the table-driven nodes first, then CalcOffsetNode and CalcChildrenNode run on top of
    /// those results.
    /// </summary>
    public override void CalcSkeleton(float elapsed) {
      CalcSkeletonCore(elapsed);
      CalcOffsetNode();
      CalcChildrenNode(elapsed);
    }

    /// <summary>
    /// Writes every length and offset from info into the length nodes, recomputes bone lengths, and
    /// keeps info itself, not a copy, as m_prevBoneInfo. Only right-side values are mirrored into
    /// BoneLen, so left-side values that differ from the right do not appear there.
    /// </summary>
    public virtual void SetBoneInfo(BoneInfo info) {
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KOSI_LEN, info.KosiLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_MUNE_LEN, info.MuneLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KUBI_D_LEN, info.KubiLen);
      SetLocalPosition((int)SKELETON_INDEX.OFS_KUBI_LEN, ref info.KubiOffset);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KAO_D_LEN, info.KaoLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_SAKO_L_LEN, info.SakoLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_SAKO_R_LEN, info.SakoRLen);
      SetLocalPosition((int)SKELETON_INDEX.OFS_SAKO_L_LEN, ref info.SakoLOffset);
      SetLocalPosition((int)SKELETON_INDEX.OFS_SAKO_R_LEN, ref info.SakoROffset);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KATA_L_LEN, info.KataLLen);
      SetLocalPositionY((int)SKELETON_INDEX.CHN_KATA_L_LEN, info.UdeLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KATA_R_LEN, info.KataRLen);
      SetLocalPositionY((int)SKELETON_INDEX.CHN_KATA_R_LEN, info.UdeRLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_TE_L_LEN, info.TeLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_TE_R_LEN, info.TeRLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_MATA_L_LEN, info.MataLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_MATA_R_LEN, info.MataRLen);
      SetLocalPosition((int)SKELETON_INDEX.OFS_MATA_L_LEN, ref info.MataLOffset);
      SetLocalPosition((int)SKELETON_INDEX.OFS_MATA_R_LEN, ref info.MataROffset);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_L_LEN, info.MomoLLen);
      SetLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_L_LEN, info.HizaLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_R_LEN, info.MomoRLen);
      SetLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_R_LEN, info.HizaRLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KAKA_L_LEN, info.KakaLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_KAKA_R_LEN, info.KakaRLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_TUMA_L_LEN, info.TumaLLen);
      SetLocalPositionX((int)SKELETON_INDEX.CHN_TUMA_R_LEN, info.TumaRLen);
      SetLocalPositionY((int)SKELETON_INDEX.CHN_TUMA_L_LEN, info.TumaLHeight);
      SetLocalPositionY((int)SKELETON_INDEX.CHN_TUMA_R_LEN, info.TumaRHeight);
      SetAllBoneLength();

      m_prevBoneInfo = info;

      BoneLen[(int)EBoneLen.KosiLen_X].Value = info.KosiLen;
      BoneLen[(int)EBoneLen.MuneLen_X].Value = info.MuneLen;
      BoneLen[(int)EBoneLen.OfsKubiLen_X].Value = info.KubiOffset.X;
      BoneLen[(int)EBoneLen.OfsKubiLen_Y].Value = info.KubiOffset.Y;
      BoneLen[(int)EBoneLen.OfsKubiLen_Z].Value = info.KubiOffset.Z;
      BoneLen[(int)EBoneLen.KubiDLen_X].Value = info.KubiLen;
      BoneLen[(int)EBoneLen.KaoLen_X].Value = info.KaoLen;
      BoneLen[(int)EBoneLen.ChnSakoLen_X].Value = info.SakoRLen;
      BoneLen[(int)EBoneLen.OfsSakoLen_X].Value = info.SakoROffset.X;
      BoneLen[(int)EBoneLen.OfsSakoLen_Y].Value = info.SakoROffset.Y;
      BoneLen[(int)EBoneLen.OfsSakoLen_Z].Value = info.SakoROffset.Z;
      BoneLen[(int)EBoneLen.ChnKataLen_X].Value = info.KataRLen;
      BoneLen[(int)EBoneLen.ChnKataLen_Y].Value = info.UdeRLen;
      BoneLen[(int)EBoneLen.ChnTeLen_X].Value = info.TeRLen;
      BoneLen[(int)EBoneLen.ChnMataLen_X].Value = info.MataRLen;
      BoneLen[(int)EBoneLen.OfsMataLen_X].Value = info.MataROffset.X;
      BoneLen[(int)EBoneLen.OfsMataLen_Y].Value = info.MataROffset.Y;
      BoneLen[(int)EBoneLen.OfsMataLen_Z].Value = info.MataROffset.Z;
      BoneLen[(int)EBoneLen.ChnMomoLen_X].Value = info.MomoRLen;
      BoneLen[(int)EBoneLen.ChnMomoLen_Y].Value = info.HizaRLen;
      BoneLen[(int)EBoneLen.ChnKakaLen_X].Value = info.KakaRLen;
      BoneLen[(int)EBoneLen.ChnTumaLen_X].Value = info.TumaRLen;
      BoneLen[(int)EBoneLen.TumaPos_Y].Value = info.TumaRHeight;
    }

    /// <summary>
    /// Mixes each length-node value with info's value by blendRatio through the base Blend helpers,
    /// then recomputes bone lengths. Unlike SetBoneInfo, it changes neither m_prevBoneInfo nor
    /// BoneLen, and info is taken by ref but not modified.
    /// </summary>
    public virtual void BlendBoneInfo(ref BoneInfo info, float blendRatio) {
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KOSI_LEN, info.KosiLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_MUNE_LEN, info.MuneLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KUBI_D_LEN, info.KubiLen, blendRatio);
      BlendLocalPosition((int)SKELETON_INDEX.OFS_KUBI_LEN, ref info.KubiOffset, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KAO_D_LEN, info.KaoLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_SAKO_L_LEN, info.SakoLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_SAKO_R_LEN, info.SakoRLen, blendRatio);
      BlendLocalPosition((int)SKELETON_INDEX.OFS_SAKO_L_LEN, ref info.SakoLOffset, blendRatio);
      BlendLocalPosition((int)SKELETON_INDEX.OFS_SAKO_R_LEN, ref info.SakoROffset, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KATA_L_LEN, info.KataLLen, blendRatio);
      BlendLocalPositionY((int)SKELETON_INDEX.CHN_KATA_L_LEN, info.UdeLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KATA_R_LEN, info.KataRLen, blendRatio);
      BlendLocalPositionY((int)SKELETON_INDEX.CHN_KATA_R_LEN, info.UdeRLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_TE_L_LEN, info.TeLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_TE_R_LEN, info.TeRLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_MATA_L_LEN, info.MataLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_MATA_R_LEN, info.MataRLen, blendRatio);
      BlendLocalPosition((int)SKELETON_INDEX.OFS_MATA_L_LEN, ref info.MataLOffset, blendRatio);
      BlendLocalPosition((int)SKELETON_INDEX.OFS_MATA_R_LEN, ref info.MataROffset, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_L_LEN, info.MomoLLen, blendRatio);
      BlendLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_L_LEN, info.HizaLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_MOMO_R_LEN, info.MomoRLen, blendRatio);
      BlendLocalPositionY((int)SKELETON_INDEX.CHN_MOMO_R_LEN, info.HizaRLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KAKA_L_LEN, info.KakaLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_KAKA_R_LEN, info.KakaRLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_TUMA_L_LEN, info.TumaLLen, blendRatio);
      BlendLocalPositionX((int)SKELETON_INDEX.CHN_TUMA_R_LEN, info.TumaRLen, blendRatio);
      BlendLocalPositionY((int)SKELETON_INDEX.CHN_TUMA_L_LEN, info.TumaLHeight, blendRatio);
      BlendLocalPositionY((int)SKELETON_INDEX.CHN_TUMA_R_LEN, info.TumaRHeight, blendRatio);
      SetAllBoneLength();
    }

    /// <summary>
    /// Reapplies the last BoneInfo given to SetBoneInfo, which stores the same reference again.
    /// </summary>
    public virtual void ResetBoneInfo() {
      if (m_prevBoneInfo != null) {
        SetBoneInfo(m_prevBoneInfo);
      }
    }

    /// <summary>
    /// Blends toward the last applied BoneInfo. Passing the field by ref leaves it unchanged,
    /// because BlendBoneInfo does not assign to it.
    /// </summary>
    public virtual void ResetBoneInfoBlend(float blendRatio) {
      if (m_prevBoneInfo != null) {
        BlendBoneInfo(ref m_prevBoneInfo, blendRatio);
      }
    }

    /// <summary>
    /// Builds a rest pose from the BoneLen settings. It computes t_hara's height from the ground up
    /// and hangs both t_asi targets straight down from the mata points. It stacks t_mune and t_kubi
    /// above, lays the t_te targets out along ±X, and turns them about Z by udeAngle degrees. Every
    /// rotation node is reset to its table rotation and translation, and the other targets are
    /// zeroed. heightOfs raises the whole stack.
    /// </summary>
    public void SetTPose(float heightOfs, float udeAngle) {
      // Height chain from the bottom up: TumaPos_Y plus heightOfs, plus the vertical part of
      // ChnKakaLen after a fixed X rotation, plus ChnMomoLen_Y and ChnMomoLen_X, plus
      // ChnMataLen_X, minus the Y of the rotated mata offset, plus KosiLen_X. The total is
      // t_hara's Y.
      float udelen = BoneLen[(int)EBoneLen.TumaPos_Y].Value + heightOfs;
      Matrix44 udeMtx = Matrix44.CreateRotationX(0.567232f);
      float udePos = -(udeMtx.Backward * BoneLen[(int)EBoneLen.ChnKakaLen_X].Value).Y + udelen;
      float momolen = BoneLen[(int)EBoneLen.ChnMomoLen_Y].Value + udePos;
      float momoPos = BoneLen[(int)EBoneLen.ChnMomoLen_X].Value + momolen;
      float kailen = BoneLen[(int)EBoneLen.ChnMataLen_X].Value + momoPos;
      Matrix44 udeRot = Matrix44.Identity;
      MatrixUtil.RotationXYZRef(ref udeRot, -1.5707964f, 0f, -1.5707964f);
      Float3 kaiOfsLen = Float3.Zero;
      kaiOfsLen.X = BoneLen[(int)EBoneLen.OfsMataLen_X].Value;
      kaiOfsLen.Y = BoneLen[(int)EBoneLen.OfsMataLen_Y].Value;
      kaiOfsLen.Z = BoneLen[(int)EBoneLen.OfsMataLen_Z].Value;
      // TransformNormal applies only rotation, so the mata offset is turned without being moved.
      // The same rotated offset places both mata points, with X negated for the second.
      Float3.TransformNormal(ref kaiOfsLen, ref udeRot, out kaiOfsLen);
      float kaiLen = -kaiOfsLen.Y + kailen;
      float waistY = BoneLen[(int)EBoneLen.KosiLen_X].Value + kaiLen;
      Float3 posWaist = Float3.Zero;
      posWaist.Y = waistY;
      Nodes[(int)SKELETON_INDEX.T_HARA].LocalMatrix.Translation = posWaist;
      //股
      Float3 posl_mata = posWaist;
      posl_mata.Y = kaiLen;
      Float3 posl_mata2 = posl_mata + kaiOfsLen;
      // Each t_asi target is its mata point lowered by ChnMomoLen_X + ChnMomoLen_Y + ChnMataLen_X;
      // for example 4 + 4.5 + 0.5 puts it 9 units straight down.
      Float3 pos_T_KALen = posl_mata2 + Float3.Down * ((BoneLen[(int)EBoneLen.ChnMomoLen_X].Value + BoneLen[(int)EBoneLen.ChnMomoLen_Y].Value + BoneLen[(int)EBoneLen.ChnMataLen_X].Value));
      Nodes[(int)SKELETON_INDEX.T_ASI_R].LocalMatrix.Translation = pos_T_KALen;
      kaiOfsLen.X = -kaiOfsLen.X;
      Float3 posr_mata2 = posl_mata + kaiOfsLen;
      Float3 pos_T_KARen = posr_mata2 + Float3.Down * (BoneLen[(int)EBoneLen.ChnMomoLen_X].Value + BoneLen[(int)EBoneLen.ChnMomoLen_Y].Value + BoneLen[(int)EBoneLen.ChnMataLen_X].Value);
      Nodes[(int)SKELETON_INDEX.T_ASI_L].LocalMatrix.Translation = pos_T_KARen;
      Float3 posMune = posWaist + Float3.Up * BoneLen[(int)EBoneLen.MuneLen_X].Value;
      Nodes[(int)SKELETON_INDEX.T_MUNE].LocalMatrix.Translation = posMune;
      // t_kubi sits KubiDLen_X above t_mune and is also moved 10 units along -Z.
      Float3 posKubiDLen = posMune + Float3.Up * BoneLen[(int)EBoneLen.KubiDLen_X].Value - Float3.UnitZ * 10f;
      Nodes[(int)SKELETON_INDEX.T_KUBI].LocalMatrix.Translation = posKubiDLen;
      Matrix44 SakoRot = Matrix44.Identity;
      MatrixUtil.RotationXYZRef(ref SakoRot, 1.5707964f, 0f, 1.5707964f);
      Float3 sakoOfsLen = Float3.Zero;
      sakoOfsLen.X = BoneLen[(int)EBoneLen.OfsSakoLen_X].Value;
      sakoOfsLen.Y = BoneLen[(int)EBoneLen.OfsSakoLen_Y].Value;
      sakoOfsLen.Z = BoneLen[(int)EBoneLen.OfsSakoLen_Z].Value;
      Float3.TransformNormal(ref sakoOfsLen, ref SakoRot, out sakoOfsLen);
      Float3 posl_sako2 = posMune + sakoOfsLen;
      // The sako, kata and ude lengths extend along +X from the rotated sako offset. That endpoint
      // is turned about Z by udeAngle degrees around the sako end, l_sako3, and the result is
      // stored in T_TE_R. The other side uses -X and the negated angle.
      Float3 l_sako3 = posl_sako2 + Float3.Right * BoneLen[(int)EBoneLen.ChnSakoLen_X].Value;
      Float3 l_kata3 = l_sako3 + Float3.Right * BoneLen[(int)EBoneLen.ChnKataLen_X].Value;
      Float3 l_ude3 = l_kata3 + Float3.Right * BoneLen[(int)EBoneLen.ChnKataLen_Y].Value;
      l_ude3 -= l_sako3;
      l_ude3 = Float3.Transform(l_ude3, Matrix44.CreateRotationZ(udeAngle * FloatUtil.MATH_TORAD));
      l_ude3 += l_sako3;
      Nodes[(int)SKELETON_INDEX.T_TE_R].LocalMatrix.Translation = l_ude3;
      sakoOfsLen.X = -sakoOfsLen.X;
      Float3 posr_sako2 = posMune + sakoOfsLen;
      Float3 r_sako3 = posr_sako2 + Float3.Left * BoneLen[(int)EBoneLen.ChnSakoLen_X].Value;
      Float3 r_kata3 = r_sako3 + Float3.Left * BoneLen[(int)EBoneLen.ChnKataLen_X].Value;
      Float3 r_ude3 = r_kata3 + Float3.Left * BoneLen[(int)EBoneLen.ChnKataLen_Y].Value;
      r_ude3 -= r_sako3;
      r_ude3 = Float3.Transform(r_ude3, Matrix44.CreateRotationZ(-udeAngle * FloatUtil.MATH_TORAD));
      r_ude3 += r_sako3;
      Nodes[(int)SKELETON_INDEX.T_TE_L].LocalMatrix.Translation = r_ude3;
      // Resets every SkeletonRotation node among the table nodes to its table rotation (degrees,
      // converted to radians) and table translation, discarding any animated rotation. Nodes with
      // IDs past CHN_TUMA_R_LEN are skipped.
      foreach (var child in Nodes) {
        var nb = child as SkeletonRotation;
        if (nb != null) {
          int nodeID = GetNodeID(nb);
          if (nodeID < (int)SKELETON_INDEX.CHN_TUMA_R_LEN + 1) {
            nb.Rotation = s_SkeletonInitData[nodeID].Rotation;   // 回転情報を再構成
            Float3 matTmp = nb.Rotation * FloatUtil.MATH_TORAD;
            MatrixUtil.RotationXYZ(out nb.LocalMatrix, ref matTmp);
            nb.LocalMatrix.Translation = s_SkeletonInitData[nodeID].Translation;
          }
        }
      }
      // Restores the other targets to fixed defaults: the kao direction and up points at 5 units,
      // and the t_ targets and ground nodes at zero.
      Nodes[(int)SKELETON_INDEX.DIR_KAO].LocalMatrix.Translation = Float3.Up * 5f;
      Nodes[(int)SKELETON_INDEX.UPV_KAO].LocalMatrix.Translation = Float3.Right * 5f;
      Nodes[(int)SKELETON_INDEX.T_SAKO_R].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_SAKO_L].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_MATA_R].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_MATA_L].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_SEBO].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_M_SEBO].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_HIJI_R].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_HIJI_L].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_HIZA_R].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.T_HIZA_L].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.G_GROUND_R].LocalMatrix.Translation = Float3.Zero;
      Nodes[(int)SKELETON_INDEX.G_GROUND_L].LocalMatrix.Translation = Float3.Zero;
      // Zeroes SW_hiji_r through SW_asi_l, including the SW_t_sako pair. With 0, calc_tuma and
      // calc_tekubi take their first chain, and the hiza and hiji poles stay at their forward
      // points.
      for (int i = (int)SKELETON_INDEX.SW_HIJI_R; i <= (int)SKELETON_INDEX.SW_ASI_L; ++i) {
        Nodes[i].LocalMatrix.Translation = Float3.Zero;
      }
      // SW_kubi's Y of 0.5 matches the table value and puts the kubi aim point halfway between its
      // two sources.
      Nodes[(int)SKELETON_INDEX.SW_KUBI].LocalMatrix.Translation = Float3.Up * 0.5f;
    }
  }
}
