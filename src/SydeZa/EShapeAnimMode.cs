namespace SydeZa
{
    /// <summary>
    /// How shape weights combine.
    /// </summary>
    public enum EShapeAnimMode
    {
        SHAPE_ANIM_AVERAGE,
        SHAPE_ANIM_ADDITIVE
    }
}
