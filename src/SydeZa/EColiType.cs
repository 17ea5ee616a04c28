namespace SydeZa
{
    /// <summary>
    /// Shape of a cloth collision primitive.
    /// </summary>
    public enum EColiType
    {
        Sphere,
        Capsule
    }
}
