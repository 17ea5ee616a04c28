namespace SydeZa
{
    /// <summary>
    /// A value that motions read and write as one float.
    /// </summary>
    public abstract class SingleValueObj : ValueObj
    {
        public abstract float GetSingleValue();
        public abstract void SetSingleValue(float value);
    }
}
