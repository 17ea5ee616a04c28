// Stand-in for the Unity engine: a sphere around the object's origin; the radius grows with the
// largest axis of the object's scale.
namespace UnityEngine
{
    public sealed class SphereCollider : Collider
    {
        SphereCollider()
        {
            radius = 0.5f;
        }

        public float radius { get; set; }

        internal override bool Intersect(Ray ray, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var center = transform.position;
            var oc = ray.origin - center;
            float c = Vector3.Dot(oc, oc) - r * r;
            if (c <= 0f)
                return false;
            float b = Vector3.Dot(oc, ray.direction);
            float disc = b * b - c;
            if (b >= 0f || disc < 0f)
                return false;
            float t = -b - Mathf.Sqrt(disc);
            point = ray.origin + ray.direction * t;
            normal = (point - center).normalized;
            return true;
        }
    }
}
