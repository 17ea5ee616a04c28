/*
 * A bounding sphere as a centre and a radius; Identity is the unit sphere at the origin.
 */
namespace SydeZa
{
	/// <summary>
	/// Bounding sphere.
	/// </summary>
	public struct BSphere
	{
		public Float3	Center;
		public float	Radius;

		static BSphere _identity = new BSphere { Center = Float3.Zero, Radius = 1.0f };
		public static BSphere Identity { get { return _identity; } }
	}
}
