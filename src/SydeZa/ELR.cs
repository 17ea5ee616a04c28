namespace SydeZa
{
    /// <summary>
    /// Hand side.
    /// </summary>
    public enum ELR
    {
        R,
        L
    }
}
