namespace SydeZa
{
    /// <summary>
    /// Kind of a skeleton node (SkeletonNode.Create).
    /// </summary>
    public enum ENodeType
    {
        Null,
        Rotation,
        Bone,
        Offset,
        RootAdditional,
        BoneAdditional,
        Effector,
        Len
    }
}
