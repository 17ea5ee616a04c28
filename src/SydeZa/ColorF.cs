/*
 * An RGBA colour held as four floats, converted to and from Float4 with R, G, B and A on X, Y, Z
 * and W in that order.
 */
namespace SydeZa
{
    /// <summary>
    /// RGBA colour as floats.
    /// </summary>
    public struct ColorF
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public ColorF(Float4 v)
        {
            R = v.X;
            G = v.Y;
            B = v.Z;
            A = v.W;
        }

        public Float4 ToVector4()
        {
            return new Float4(R, G, B, A);
        }
    }
}
