/*
 * Holds one skeleton as a flat list of SkeletonNode objects, plus cloth sets, additional bones and
 * a root transform that backs the inherited Matrix, Scaling, Rotation and Translation. A node's
 * position in the list is its ID for every accessor that takes an int id. Callers set or blend
 * local matrices by ID, then CalcSkeleton seeds each global matrix from its local one, applies
 * offset nodes and propagates the hierarchy from RootNode. The global-matrix readers, GetNearNode,
 * CopyForRender and the bind-pose snapshots read what that pass left behind. The Move* methods
 * edit the root transform with optional grid snapping, and CalcIKUpv solves a two-bone chain
 * toward a target.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace SydeZa
{

/// <summary>
/// 3D空間に存在する単一スケルトン
/// </summary>
public class Skeleton : La3DObj
{
    /// <summary>
    /// Backs both ChangeBody and LaChangeBody, so setting either property replaces the same
    /// reference.
    /// </summary>
    private Skeleton m_changeBody;
    /// <summary>
    /// Index 0 is treated as the root, and removing or inserting nodes shifts the IDs of every
    /// later node.
    /// </summary>
    private List<SkeletonNode> m_skeletonNode = new List<SkeletonNode>();
    private List<ClothSet> m_listClothSet = new List<ClothSet>();
    private AdditionalBoneList m_additionalBoneList = new AdditionalBoneList();
    public BoolObj ChangeBodyEnable = new BoolObj("ChangeBodyEnable", true);
    private float m_baseScaling = 1.0f;
    public Vector3Obj OffsetTranslation = new Vector3Obj("OffsetTranslation", Float3.Zero);
    public Vector3Obj OffsetRotation = new Vector3Obj("OffsetRotation", Float3.Zero);
    /// <summary>
    /// The overridden Matrix, Scaling, Rotation and Translation and all Move* methods edit this one
    /// object.
    /// </summary>
    public LaTransformObj RootTransform = new LaTransformObj();

    public Skeleton() : base()
    {
    }

    /// <summary>
    /// Returns the live list, so changes made through it affect IDs and RootNode directly.
    /// </summary>
    public List<SkeletonNode> Nodes
    {
        get {
            return m_skeletonNode;
        }
    }

    public List<ClothSet> ClothSetList
    {
        get { return m_listClothSet; }
        set { m_listClothSet = value; }
    }

    public AdditionalBoneList AdditionalBoneList
    {
        get { return m_additionalBoneList; }
    }

    public float BaseScaling
    {
        get { return m_baseScaling; }
        set { m_baseScaling = value; }
    }

    public SkeletonNode RootNode
    {
        // Throws ArgumentOutOfRangeException while the list is empty.
        get { return m_skeletonNode[0]; }
    }

    /// <summary>
    /// Only this node leaves the list and its parent's Children; its own children stay in the list,
    /// and every node after it gets an ID one lower.
    /// </summary>
    public void RemoveNode(SkeletonNode node)
    {
        if (node.Parent != null) {
            node.Parent.Children.Remove(node);
        }
        m_skeletonNode.Remove(node);
    }

    /// <summary>
    /// Makes the node's name unique among the other nodes. Empty names become "_" and spaces become
    /// underscores. If another node already has the name, trailing digits are split off and counted
    /// upward until FindNode finds no match. For example, "Arm 2" becomes "Arm_2"; if that is
    /// taken, the suffix "Arm_" is tried with 2, 3, … and "Arm_3" is used when it is free. A name
    /// without digits such as "Hip" tries "Hip0" first.
    /// </summary>
    public void GetNewNodeName(SkeletonNode node)
    {
        if (string.IsNullOrEmpty(node.Name)) {
            node.Name = "_";
        }
        node.Name = node.Name.Replace(" ", "_");

        bool isAdd = false;
        foreach (var target in m_skeletonNode) {
            if (target == node) {
                continue;
            }
            if (target.Name == node.Name) {
                isAdd = true;
            }
        }

        if (!isAdd) {
            return;
        }

        string name = node.Name;
        int ext = 0;
        int suffixic = 0;
        // Counts trailing digit characters from the end. Leading zeros are lost, so "Bone01"
        // restarts from "Bone1". A digit run too long for int makes int.Parse throw
        // OverflowException.
        for (int i = 0; i < name.Length; ++i) {
            char c = name[name.Length - i - 1];
            if (c >= '0' && c <= '9') {
                ++suffixic;
            } else {
                break;
            }
        }

        string suffix = name;
        if (suffixic > 0) {
            ext = int.Parse(name.Substring(name.Length - suffixic));
            suffix = name.Substring(0, name.Length - suffixic);
        }

        while (FindNode(suffix + ext) != null) {
            ++ext;
        }

        node.Name = suffix + ext;
    }

    /// <summary>
    /// Returns 0 here; subclasses can override it.
    /// </summary>
    public virtual int ConstBoneNum
    {
        get { return 0; }
    }

    public override Matrix44 Matrix
    {
        get { return RootTransform.Matrix; }
        set { RootTransform.Matrix = value; }
    }

    public override Float3 Scaling
    {
        get { return RootTransform.Scaling.Value; }
        set { RootTransform.Scaling.Value = value; }
    }

    public override Float3 Rotation
    {
        get { return RootTransform.Rotation.Value; }
        set { RootTransform.Rotation.Value = value; }
    }

    public override Float3 Translation
    {
        get { return RootTransform.Translation.Value; }
        set { RootTransform.Translation.Value = value; }
    }

    public Float3 DirectionScaled
    {
        get {
            // Taken from the root matrix as it is, so its length includes any scale in that
            // matrix.
            return RootTransform.Matrix.Forward;
        }
    }

    public Float3 DirectionXZ
    {
        get {
            // Only normalized, so the result can still have a Y component despite the name.
            Float3 dir = DirectionScaled;
            dir.Normalize();
            return dir;
        }
        set {
            // Replaces the whole root rotation with the yaw from Vector3Util.GetDirToRotY, so any
            // X or Z rotation is reset to zero.
            Float3 target = value;
            target.Normalize();
            Float3 vecRot = Float3.Zero;
            vecRot.Y = Vector3Util.GetDirToRotY(target);
            Rotation = vecRot;
        }
    }

    public void MoveScaling(Float3 move, bool gridEnable)
    {
        // With the grid on, the three components are summed into one uniform step. Scaling (1,1,1)
        // with move (0.03,0.02,0) adds 0.05 to X, Y and Z are copied from X, and the result is
        // snapped to a 0.1 grid. Without the grid, each axis moves independently and nothing is
        // snapped.
        if (gridEnable) {
            float s = move.X + move.Y + move.Z;
            RootTransform.Scaling.X += s;
            RootTransform.Scaling.Y = RootTransform.Scaling.X;
            RootTransform.Scaling.Z = RootTransform.Scaling.X;
            RootTransform.Scaling.Value = Vector3Util.AlignGrid(RootTransform.Scaling.Value, 0.1f);
        } else {
            RootTransform.Scaling.X += move.X;
            RootTransform.Scaling.Y += move.Y;
            RootTransform.Scaling.Z += move.Z;
        }
    }

    public void MoveRotation(Float3 move, bool gridEnable)
    {
        // 57.295776 is 180/π, so the move is converted from radians to degrees before being added;
        // with the grid on, the result snaps to 45-degree steps.
        RootTransform.Rotation.Value += move * 57.295776f;
        if (gridEnable) {
            RootTransform.Rotation.Value = Vector3Util.AlignGrid(RootTransform.Rotation.Value, 45.0f);
        }
    }

    public void MoveTranslation(Float3 move, bool gridEnable)
    {
        // The move is in the root's own axes: X along Right, Y along Up, Z along Backward of the
        // current matrix, with the axis lengths used as they are. With the grid on, the position
        // snaps to 2.5 units.
        RootTransform.Translation.Value += RootTransform.Matrix.Right * move.X + RootTransform.Matrix.Up * move.Y + RootTransform.Matrix.Backward * move.Z;
        if (gridEnable) {
            RootTransform.Translation.Value = Vector3Util.AlignGrid(RootTransform.Translation.Value, 2.5f);
        }
    }

    public virtual Float3 Center
    {
        get { return RootTransform.Translation.Value; }
    }

    /// <summary>
    /// InitSkeleton and MakeChangeBody do nothing here and are left for subclasses.
    /// </summary>
    public virtual void InitSkeleton()
    {
    }

    public virtual void MakeChangeBody()
    {
    }

    public LaSkeleton LaChangeBody
    {
        get
        {
            // Null when the stored change body is not a LaSkeleton, even though ChangeBody still
            // returns it.
            return m_changeBody as LaSkeleton;
        }

        set
        {
            m_changeBody = value;
        }
    }

    public Skeleton ChangeBody
    {
        get
        {
            return m_changeBody;
        }

        set
        {
            m_changeBody = value;
        }
    }

    /// <summary>
    /// 現在のポーズをバインドポーズにする
    /// </summary>
    public void SetFirstMatrix()
    {
        // Copies the current global matrices, so it must follow a CalcSkeleton pass.
        foreach (var node in m_skeletonNode) {
            node.FirstGlobalMatrix = node.GlobalMatrix;
        }
    }

    /// <summary>
    /// エンベロップ用Bpose Inv行列を作成
    /// </summary>
    public void SetEnvelopeInvertMatrix()
    {
        foreach (var node in m_skeletonNode) {
            // Stores inverses of the current globals; it also needs the globals computed first.
            node.EnvelopeInvMatrix = Matrix44.Invert(node.GlobalMatrix);
        }
    }

    /// <summary>
    /// スケルトンのIdを調べる
    /// </summary>
    /// <param name="name">ボーン名前</param>
    /// <returns>成功時ボーン番号/失敗時-1</returns>
    public int GetNodeID(string name)
    {
        // First match wins, so with duplicate names the lower index is returned.
        for(int i = 0; i < m_skeletonNode.Count; ++i) {
            if(name == m_skeletonNode[i].Name) {
                return i;
            }
        }
        return -1;
    }

    public int GetNodeID(SkeletonNode node)
    {
        for(int i = 0; i < m_skeletonNode.Count; ++i) {
            if(node == m_skeletonNode[i]) {
                return i;
            }
        }
        return -1;
    }

    public SkeletonNode FindNode(string name)
    {
        // Same linear search as GetNodeID but returns the node, or null.
        for(int i = 0; i < m_skeletonNode.Count; ++i) {
            if(name == m_skeletonNode[i].Name) {
                return m_skeletonNode[i];
            }
        }
        return null;
    }

    public SkeletonNode FindNodeFromNamePart(string name, bool isLower, bool systemBoneInclude, bool meshInclude)
    {
        // Searches in two passes: an exact match first, then the first name containing the query.
        // With isLower, the query "arm" over nodes "ArmL" then "Arm" returns "Arm" from the first
        // pass; with only "ArmL" present, the second pass returns it. System bones are skipped
        // unless systemBoneInclude is set.
        if (isLower) {
            name = name.ToLower();
        }

        for (int i = 0; i < m_skeletonNode.Count; ++i) {
            SkeletonNode node = m_skeletonNode[i];
            if (!systemBoneInclude && node.IsSystemBone) {
                continue;
            }
            string targetName = node.Name;
            if (isLower) {
                targetName = targetName.ToLower();
            }
            if (name == targetName) {
                return m_skeletonNode[i];
            }
        }

        for (int i = 0; i < m_skeletonNode.Count; ++i) {
            SkeletonNode node = m_skeletonNode[i];
            if (!systemBoneInclude && node.IsSystemBone) {
                continue;
            }

            string targetName = node.Name;
            if (isLower) {
                targetName = targetName.ToLower();
            }
            // An empty query matches the first eligible node here, since IndexOf of an empty
            // string returns 0.
            if (targetName.IndexOf(name) >= 0) {
                return m_skeletonNode[i];
            }
        }

        return null;
    }

    public SkeletonNode AddNull(string name)
    {
        // The name is made unique before the node joins the list, so GetNewNodeName compares it
        // only against existing nodes.
        var newNode = new SkeletonNode(this);
        newNode.Type = ENodeType.Null;
        newNode.Name = name;
        GetNewNodeName(newNode);
        AddNode(newNode);
        return newNode;
    }

    public void AddNode(SkeletonNode node)
    {
        // Adds without any name check; the new node's ID equals the previous Count.
        m_skeletonNode.Add(node);
    }

    public void SetBoneLength(int idxBone, float length)
    {
        // IsSkeletonBone yields null for nodes that are not bones; such nodes are ignored here and
        // read as 0 in GetBoneLength.
        var bone = m_skeletonNode[idxBone].IsSkeletonBone();
        if(bone != null) {
            bone.BoneLength.Value = length;
        }
    }

    public float GetBoneLength(int idxBone)
    {
        var bone = m_skeletonNode[idxBone].IsSkeletonBone();
        if(bone != null) {
            return bone.BoneLength.Value;
        }
        return 0.0f;
    }

    /// <summary>
    /// 指定したボーンのローカル行列を取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>ローカル行列</returns>
    public Matrix44 GetLocalMatrix(int id)
    {
        return m_skeletonNode[id].LocalMatrix;
    }

    /// <summary>
    /// ローカル位置取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>ローカル位置</returns>
    public Float3 GetLocalPosition(int id)
    {
        return m_skeletonNode[id].LocalMatrix.Translation;
    }

    /// <summary>
    /// ローカル位置X成分取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>X成分</returns>
    public float GetLocalPositionX(int id)
    {
        // Translation lives in the fourth row (M41, M42, M43), which the single-component getters
        // and setters read and write.
        return m_skeletonNode[id].LocalMatrix.M41;
    }

    /// <summary>
    /// ローカル位置Y成分取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>Y成分</returns>
    public float GetLocalPositionY(int id)
    {
        return m_skeletonNode[id].LocalMatrix.M42;
    }

    /// <summary>
    /// ローカル位置Z成分取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>Z成分</returns>
    public float GetLocalPositionZ(int id)
    {
        return m_skeletonNode[id].LocalMatrix.M43;
    }

    /// <summary>
    /// ローカル位置を設定
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="pos">位置</param>
    public void SetLocalPosition(int id, ref Float3 pos)
    {
        m_skeletonNode[id].LocalMatrix.Translation = pos;
    }

    public void SetLocalPosition(int id, Float3 pos)
    {
        m_skeletonNode[id].LocalMatrix.Translation = pos;
    }

    public void BlendLocalPosition(int id, ref Float3 pos, float blendRatio)
    {
        // Float3.Lerp moves from the current translation toward pos: ratio 0 keeps it and 1
        // replaces it, so 0 toward 10 at 0.25 gives 2.5.
        var temp = m_skeletonNode[id].LocalMatrix.Translation;
        m_skeletonNode[id].LocalMatrix.Translation = Float3.Lerp(temp, pos, blendRatio);
    }

    public void BlendLocalPosition(int id, Float3 pos, float blendRatio)
    {
        var temp = m_skeletonNode[id].LocalMatrix.Translation;
        m_skeletonNode[id].LocalMatrix.Translation = Float3.Lerp(temp, pos, blendRatio);
    }

    /// <summary>
    /// ローカル位置X成分セット
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="x">X座標</param>
    public void SetLocalPositionX(int id, float x)
    {
        m_skeletonNode[id].LocalMatrix.M41 = x;
    }

    /// <summary>
    /// ローカル位置Y成分セット
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="y">Y座標</param>
    public void SetLocalPositionY(int id, float y)
    {
        m_skeletonNode[id].LocalMatrix.M42 = y;
    }

    /// <summary>
    /// ローカル位置Z成分セット
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="z">Z座標</param>
    public void SetLocalPositionZ(int id, float z)
    {
        m_skeletonNode[id].LocalMatrix.M43 = z;
    }

    public void BlendLocalPositionX(int id, float x, float blendRatio)
    {
        // FloatUtil.Lerp updates the matrix element in place through ref.
        FloatUtil.Lerp(ref m_skeletonNode[id].LocalMatrix.M41, x, blendRatio);
    }

    public void BlendLocalPositionY(int id, float y, float blendRatio)
    {
        FloatUtil.Lerp(ref m_skeletonNode[id].LocalMatrix.M42, y, blendRatio);
    }

    public void BlendLocalPositionZ(int id, float z, float blendRatio)
    {
        FloatUtil.Lerp(ref m_skeletonNode[id].LocalMatrix.M43, z, blendRatio);
    }

    /// <summary>
    /// ローカル行列を設定
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="mat">ローカル行列</param>
    public void SetLocalMatrix(int id, ref Matrix44 mat)
    {
        m_skeletonNode[id].LocalMatrix = mat;
    }

    public void SetLocalMatrix(int id, Matrix44 mat)
    {
        m_skeletonNode[id].LocalMatrix = mat;
    }

    public void SetLocalMatrixAndRotation(int id, Matrix44 mat)
    {
        m_skeletonNode[id].LocalMatrix = mat;
        // Stores Euler angles derived from mat next to it, so the node's Rotation matches the new
        // matrix.
        m_skeletonNode[id].Rotation = MatrixUtil.GetEulerAngle(mat);
    }

    public void SetLocalMatrixAndRotation(int id, Matrix44 mat, float rotX, float rotY, float rotZ)
    {
        // The given angles are stored without checking them against mat.
        m_skeletonNode[id].LocalMatrix = mat;
        Float3 vec3 = Float3.Zero;
        vec3.X = rotX;
        vec3.Y = rotY;
        vec3.Z = rotZ;
        m_skeletonNode[id].Rotation = vec3;
    }

    /// <summary>
    /// ローカル行列ブレンドを設定
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="mat">ブレンドするローカル行列</param>
    public void BlendLocalMatrix(int id, ref Matrix44 mat, float blendRatio)
    {
        // MatrixUtil.Blend writes the blended result straight into the node's local matrix.
        MatrixUtil.Blend(ref m_skeletonNode[id].LocalMatrix, ref mat, blendRatio);
    }

    public void BlendLocalMatrix(int id, Matrix44 mat, float blendRatio)
    {
        MatrixUtil.Blend(ref m_skeletonNode[id].LocalMatrix, ref mat, blendRatio);
    }

    public void SetLocalRotation(int id, Float3 rot)
    {
        // 0.017453292 is π/180, converting rot from degrees to radians for RotationXYZRef, which
        // rewrites the local matrix in place.
        rot *= 0.017453292f;
        MatrixUtil.RotationXYZRef(ref m_skeletonNode[id].LocalMatrix, rot.X, rot.Y, rot.Z);
    }

    public void BlendLocalRotation(int id, ref Matrix44 mat, float blendRatio)
    {
        MatrixUtil.BlendRot(ref m_skeletonNode[id].LocalMatrix, ref mat, blendRatio);
    }

    public void BlendLocalRotation(int id, Float3 rot, float blendRatio)
    {
        // Builds a rotation-only matrix from identity, then BlendRot blends the node's rotation
        // toward it.
        Matrix44 mat = Matrix44.Identity;
        rot *= 0.017453292f;
        MatrixUtil.RotationXYZRef(ref mat, rot.X, rot.Y, rot.Z);
        MatrixUtil.BlendRot(ref m_skeletonNode[id].LocalMatrix, ref mat, blendRatio);
    }

    /// <summary>
    /// レンダリング用の行列を取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>レンダリング用行列</returns>
    public Matrix44 GetRenderMatrix(int id)
    {
        // Holds whatever the last CopyForRender wrote.
        return m_skeletonNode[id].ForRenderMatrix;
    }

    /// <summary>
    /// グローバル行列を取得
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <returns>グローバル行列</returns>
    public Matrix44 GetGlobalMatrix(int id)
    {
        return m_skeletonNode[id].GlobalMatrix;
    }

    public void GetGlobalPosition(int id, out Float3 pos)
    {
        pos = m_skeletonNode[id].GlobalMatrix.Translation;
    }

    public Float3 GetGlobalPosition(int id)
    {
        return m_skeletonNode[id].GlobalMatrix.Translation;
    }

    public Float3 GetGlobalPosition(string name)
    {
        // A missing name yields Float3.Zero, which looks the same as a node at the origin;
        // GetBoneTip behaves the same way.
        var node = FindNode(name);
        if (node != null) {
            return node.GlobalMatrix.Translation;
        }
        return Float3.Zero;
    }

    public Float3 GetBoneTip(string name)
    {
        var node = FindNode(name);
        if (node != null) {
            return node.GetBoneTip();
        }
        return Float3.Zero;
    }

    /// <summary>
    /// グローバル行列を設定
    /// </summary>
    /// <param name="id">ボーン番号</param>
    /// <param name="mat">Globalな行列</param>
    public void SetGlobalMatrix(int id, ref Matrix44 mat)
    {
        // The next CalcSkeleton overwrites this from the local matrix.
        m_skeletonNode[id].GlobalMatrix = mat;
    }

    /// <summary>
    /// スケルトンの更新(標準では親子付けしてグローバル座標変更するだけ)
    /// </summary>
    /// <param name="elapsed">経過時間</param>
    public virtual void CalcSkeleton(float elapsed)
    {
        // Seeding globals with locals gives CalcOffsetNode a matrix to multiply into; the pass
        // from RootNode then builds the final globals. Overrides replace this whole order.
        foreach(var n in m_skeletonNode) {
            n.GlobalMatrix = n.LocalMatrix;
        }

        CalcOffsetNode();
        CalcChildrenNode(elapsed);
    }

    /// <summary>
    /// 追加ボーン更新
    /// </summary>
    /// <param name="elapsed">経過時間</param>
    public void UpdateAdditionalBone(float elapsed)
    {
        // Updates each additional bone in list order.
        foreach (var b in AdditionalBoneList) {
            b.Update(elapsed);
        }
    }

    /// <summary>
    /// クロスの更新
    /// </summary>
    /// <param name="elapsed">経過時間</param>
    public void UpdateCloth(float elapsed)
    {
        foreach (var cloth in ClothSetList) {
            // Runs UpdateClothSkeleton on every cloth set in list order.
            cloth.UpdateClothSkeleton();
        }
    }

    /// <summary>
    /// スケルトンに対してオフセットノードの変換を適用する。
    /// </summary>
    public void CalcOffsetNode()
    {
        foreach (var node in m_skeletonNode) {
            // IsSkeletonOffset returns null for plain nodes. For offset nodes, the transform
            // matrix goes on the left, so it acts in the node's frame before the existing global
            // matrix.
            var offset = node.IsSkeletonOffset();
            if(offset != null) {
                node.GlobalMatrix = offset.Transform.Matrix * node.GlobalMatrix;
            }
        }
    }

    /// <summary>
    /// NaNか調べる
    /// </summary>
    static internal bool CheckNaN(Float3 input)
    {
        // Detects NaN only; infinite components return false.
        if (Single.IsNaN(input.X)) {
            return true;
        }
        if (Single.IsNaN(input.Y)) {
            return true;
        }
        if (Single.IsNaN(input.Z)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// 指定位置に近いボーンを距離順に集める
    /// </summary>
    /// <param name="pos"></param>
    /// <param name="nearBone"></param>
    public void GetNearNode(Float3 pos, List<KeyValuePair<float, SkeletonNode>> nearBone)
    {
        // Merges every node except Rotation and Len types into nearBone, kept sorted by ascending
        // distance from pos to each node's global position. The list may arrive pre-filled; nodes
        // already in it are skipped, so repeated calls only add new ones. Globals must be current.
        int numAll = m_skeletonNode.Count();
        for (int i = 0; i < numAll; ++i) {
            switch (m_skeletonNode[i].Type) {
            case ENodeType.Rotation:
            case ENodeType.Len:
                continue;
            }
            bool finded = false;
            for (int j = 0; j < nearBone.Count(); ++j) {
                if (nearBone[j].Value.Equals(m_skeletonNode[i])) {
                    finded = true;
                    break;
                }
            }

            if (finded) {
                continue;
            }

            Float3 globalPos;
            GetGlobalPosition(i, out globalPos);
            float len = (globalPos - pos).Length();

            // Inserts before the first entry with a strictly greater distance, so ties keep
            // earlier entries first. For example, [(1,A),(3,B)] plus C at distance 2 gives
            // [(1,A),(2,C),(3,B)]. If no entry is greater, j2 reaches Count and the node is
            // appended.
            int j2 = 0;
            for (; j2 < nearBone.Count(); ++j2) {
                if (nearBone[j2].Key > len) {
                    nearBone.Insert(j2, new KeyValuePair<float, SkeletonNode>(len, m_skeletonNode[i]));
                    break;
                }
            }

            if (j2 == nearBone.Count()) {
                nearBone.Add(new KeyValuePair<float, SkeletonNode>(len, m_skeletonNode[i]));
            }
        }
    }

    public void CopyForRender(Matrix44 matChar)
    {
        foreach (var node in m_skeletonNode) {
            // matChar goes on the right, taking each skeleton-space global into matChar's space.
            node.ForRenderMatrix = node.GlobalMatrix * matChar;
        }
    }

    /// <summary>
    /// 再帰呼び出し行列取得
    /// </summary>
    /// <param name="mat">参照行列</param>
    /// <param name="node">ノード</param>
    /// <param name="level">階層深度</param>
    private void GetParentMatrix(ref Matrix44 mat, SkeletonNode node, int level)
    {
        if (level > 15) {
            new InvalidOperationException("eternal loop");
        }

        // ルートボーンか、システムボーンならそのグローバル行列を適用
        if (node.IsSystemBone || node.Parent == null) {
            mat *= node.GlobalMatrix;
            return;
        }

        // Each step appends the node's local matrix and moves to its parent. The result is
        // local(node) × local(parent) × … × global(stop), where stop is the first root or system
        // bone met.
        mat *= node.LocalMatrix;
        GetParentMatrix(ref mat, node.Parent, level + 1);
    }

    /// <summary>
    /// 親情報抽出してスケール値を掛け算しまくる親子付け(再帰専用)
    /// </summary>
    /// <param name="mat">ローカル行列をかけるための修正行列</param>
    /// <param name="matNoScale">親子付けに使う行列</param>
    /// <param name="node">対象ボーン</param>
    /// <param name="level">再帰深度</param>
    protected void GetParentMatrixAlignScale(ref Matrix44 mat, ref Matrix44 matNoScale, ref Float3 scale, SkeletonNode node, int level)
    {
        if (level > 15) {
            // ネスト深すぎて停止
            new InvalidOperationException("eternal loop");
        }

        // ルートボーンか、システムボーンならそのグローバル行列を適用
        if (node.IsSystemBone || node.Parent == null) {
            // At the stopping node only mat takes its global matrix; matNoScale and scale keep
            // what the walk gathered.
            mat *= node.GlobalMatrix;
            return;
        }

        // 通常ボーンだったらローカル行列から拡縮値を除いた回転と平行移動行列を親子付けに使用し、
        // 拡縮値は別に掛け合わせておく
        Matrix44 local = node.LocalMatrix;
        // RemoveScale strips scale from the copy and returns it, and scales multiply per
        // component: a parent with (2,2,2) above a child with (1,0.5,1) gives (2,1,2).
        Float3 scl = MatrixUtil.RemoveScale(ref local);
        scale *= scl;

        // mat keeps the full chain; the caller uses only its translation.
        mat *= node.LocalMatrix;
        matNoScale *= local;

        GetParentMatrixAlignScale(ref mat, ref matNoScale, ref scale, node.Parent, level + 1);
    }

    /// <summary>
    /// 再帰的にボーンの親子付け
    /// </summary>
    /// <param name="elapsed">経過時間</param>
    public void CalcChildrenNode(float elapsed)
    {
        // Delegates to the root's CalcChildrenMatrix rather than the CalcChildren walk below.
        RootNode.CalcChildrenMatrix();
    }

    /// <summary>
    /// 拡大無視グローバル計算
    /// </summary>
    /// <param name="elapsed">経過時間</param>
    public void CalcChildNodeAlignScale(float elapsed)
    {
        // Each non-root, non-system node is rebuilt as a pure scale times the scale-free chain,
        // with translation taken from the full chain. Inherited scale therefore multiplies per
        // axis instead of skewing child axes. Root and system nodes keep their current globals.
        foreach (var node in m_skeletonNode) {
            if (!node.IsSystemBone && node.Parent != null) {
                Matrix44 local = Matrix44.Identity;
                Matrix44 matNoScale = Matrix44.Identity;
                Float3 scale = Float3.One;
                GetParentMatrixAlignScale(ref local, ref matNoScale, ref scale, node, 0);
                matNoScale.Translation = local.Translation;
                node.GlobalMatrix = Matrix44.CreateScale(scale) * matNoScale;
            }
        }
    }

    /// <summary>
    /// 再帰的にボーンの親子付け
    /// </summary>
    /// <param name="node">処理するノード</param>
    /// <param name="elapsed">経過時間</param>
    public void CalcChildren(SkeletonNode node, float elapsed)
    {
        // Each call walks up to the stop node again, so a node's result does not read its parent's
        // stored global, and cost grows with depth.
        Matrix44 parent = Matrix44.Identity;
        GetParentMatrix(ref parent, node, 0);
        node.GlobalMatrix = parent;

        foreach (var child in node.Children) {
            CalcChildren(child, elapsed);
        }
    }

    /// <summary>
    /// 2ノード間の距離を算出
    /// </summary>
    /// <param name="nameA">ノードA</param>
    /// <param name="nameB">ノードB</param>
    /// <returns>間の距離</returns>
    public float CalcLengthTwoNode(string nameA, string nameB)
    {
        SkeletonNode nodeA = FindNode(nameA);
        SkeletonNode nodeB = FindNode(nameB);
        // Returns 0 when either name is missing, the same as for two coincident nodes.
        if(nodeA != null && nodeB != null) {
            return (nodeA.GlobalMatrix.Translation - nodeB.GlobalMatrix.Translation).Length();
        }
        return 0.0f;
    }

    /// <summary>
    /// IK演算ベクトル指定有り
    /// </summary>
    /// <param name="matRoot">ルート行列</param>
    /// <param name="lengthA">ルートからの骨長A</param>
    /// <param name="matBoneA">演算結果ボーンA</param>
    /// <param name="lengthB">骨長B</param>
    /// <param name="matBoneB">演算結果ボーンB</param>
    /// <param name="posTarget">ボーンのターゲット位置</param>
    /// <param name="vecUp">上方向を示す位置</param>
    /// <param name="plusMinus">稼働向きがプラスならtrue, マイナスならfalse</param>
    public void CalcIKUpv(ref Matrix44 matRoot, out Matrix44 matBoneA, float lengthA, out Matrix44 matBoneB, float lengthB, Float3 posTarget, Float3 vecUp, bool plusMinus)
    {
        // ルート行列の逆行列を作成
        Matrix44 mat = matRoot;
        // The inverse brings the target and up point into root-local space.
        mat = Matrix44.Invert(mat);

        // 到達可能な距離の最大値、最小値
        float lengthMin = Math.Abs(lengthA - lengthB);
        // With lengthA 3 and lengthB 2, the reach is 1 to 5: a target at distance 6 is treated as
        // 5 (a straight chain) and one at 0.5 as 1.
        float lengthMax = lengthA + lengthB;

        // 入力値をルートローカル空間に変換
        Float3.Transform(ref posTarget, ref mat, out posTarget);
        // vecUp is moved as a point through the full inverse, translation included, matching its
        // description as a position.
        Float3.Transform(ref vecUp, ref mat, out vecUp);

        // 入力座標までの距離
        float targetDist = posTarget.Length();

        // 距離を到達可能な範囲に収める
        if (targetDist < lengthMin)
            targetDist = lengthMin;
        else if (targetDist > lengthMax)
            targetDist = lengthMax;

        // ローカルAの向きを入力座標に向ける
        posTarget.Normalize();
        // Bone A's Right axis aims at the target, forward is the cross product of target and up,
        // and up is rebuilt from forward and left to give orthonormal axes. vecUp must not be
        // parallel to the target direction.
        Float3 left = posTarget, up = vecUp, forward;
        Float3.Cross(ref left, ref up, out forward);
        forward.Normalize();
        Float3.Cross(ref forward, ref left, out up);
        up.Normalize();

        // ターゲット位置を距離で調整
        posTarget *= targetDist;
        // ボーンAを回す角度を計算
        float coneA = (targetDist * targetDist + lengthA * lengthA - lengthB * lengthB) / (2.0f * targetDist * lengthA);
        // Law of cosines for the angle at the root. For A=3, B=2, d=4: (16+9−4)/24 = 0.875, about
        // 0.505 rad. Clamping keeps coneA within −1..1; at d=5 it is exactly 1, so the angle is 0.
        float angleA = FloatUtil.acosf(coneA);

        // 稼働方向フラグがtrueの場合マイナスをかける
        if (plusMinus)
            angleA = -angleA;

        // ボーンAの行列を作成
        matBoneA = Matrix44.Identity;
        matBoneA.Right = left;
        matBoneA.Up = up;
        matBoneA.Backward = forward;
        // Rotating the aimed basis about forward by angleA lifts bone A off the target line;
        // plusMinus picks the side.
        Matrix44 rotAxis = Matrix44.CreateFromAxisAngle(forward, angleA);
        matBoneA = matBoneA * rotAxis;

        // ボーンBの回転を調整
        Float3 childOffsetPos = matBoneA.Right * lengthA;
        left = posTarget - childOffsetPos;
        left.Normalize();
        Float3.Cross(ref forward, ref left, out up);
        up.Normalize();
        matBoneB = Matrix44.Identity;
        matBoneB.Right = left;
        matBoneB.Up = up;
        matBoneB.Backward = forward;
        matBoneB.Translation = childOffsetPos;

        // ルート行列を掛けて元の座標系に戻す
        matBoneA = matBoneA * matRoot;
        matBoneB = matBoneB * matRoot;
    }
}

}
