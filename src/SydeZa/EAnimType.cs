namespace SydeZa
{
    /// <summary>
    /// Kind of an animation channel.
    /// </summary>
    public enum EAnimType
    {
        FCurve,
        Quat
    }
}
