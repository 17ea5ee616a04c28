namespace SydeZa
{
    /// <summary>
    /// Interpolation from a key to the next; the names are written to files.
    /// </summary>
    public enum FCurveInterpolation
    {
        Default,
        Hermite,
        Constant,
        Linear
    }
}
