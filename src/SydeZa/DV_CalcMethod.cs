namespace SydeZa
{
    /// <summary>
    /// How the depth vectors of a patch are computed.
    /// </summary>
    public enum DV_CalcMethod
    {
        METHOD_NEWELL_SQRT
    }
}
