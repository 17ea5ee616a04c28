namespace SydeZa
{
    /// <summary>
    /// How far a shell is built up in an update; each step includes the ones before.
    /// </summary>
    public enum ConstructionHistory
    {
        None = 0,
        Modeling = 1,
        Animation = 2,
        Result = 3
    }
}
