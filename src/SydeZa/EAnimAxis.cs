namespace SydeZa
{
    /// <summary>
    /// Axis a channel drives; None (the default) for single and quaternion values. The names are written to files.
    /// </summary>
    public enum EAnimAxis
    {
        None,
        X,
        Y,
        Z
    }
}
