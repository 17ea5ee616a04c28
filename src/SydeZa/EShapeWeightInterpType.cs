namespace SydeZa
{
    /// <summary>
    /// How shape weights are interpolated.
    /// </summary>
    public enum EShapeWeightInterpType
    {
        SHAPE_INTERP_BILINEAR,
        SHAPE_INTERP_LIENAR
    }
}
