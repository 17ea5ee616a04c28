namespace SydeZa
{
    /// <summary>
    /// How an array is indexed: one entry per vertex or one per face corner.
    /// </summary>
    public enum IndexType
    {
        Vertex,
        Face
    }
}
