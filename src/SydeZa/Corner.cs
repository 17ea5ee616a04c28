namespace SydeZa
{
    /// <summary>
    /// A point of a rectangle: row * 3 + column, rows from the top.
    /// </summary>
    public enum Corner
    {
        LeftUp = 0,
        MiddleUp,
        RightUp,
        LeftCenter,
        MiddleCenter,
        RightCenter,
        LeftBottom,
        MiddleBottom,
        RightBottom
    }
}
