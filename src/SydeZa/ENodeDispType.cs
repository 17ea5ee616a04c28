namespace SydeZa
{
    /// <summary>
    /// How a skeleton node is drawn.
    /// </summary>
    public enum ENodeDispType
    {
        Null,
        Bone
    }
}
