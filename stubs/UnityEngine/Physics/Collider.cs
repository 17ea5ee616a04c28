// Stand-in for the Unity engine: the base of the colliders; they hold their settings, and the sphere,
// box and mesh colliders answer ray tests.
namespace UnityEngine
{
    public class Collider : Component
    {
        public PhysicMaterial material { get; set; }

        internal Collider()
        {
        }

        /// <summary>The ray's nearest hit within maxDistance; the ray's direction is a unit vector.</summary>
        internal bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            Vector3 point, normal;
            if (!Intersect(ray, out point, out normal))
                return false;
            float distance = (point - ray.origin).magnitude;
            if (distance > maxDistance)
                return false;
            hitInfo.point = point;
            hitInfo.normal = normal;
            hitInfo.distance = distance;
            hitInfo.collider = this;
            return true;
        }

        /// <summary>The nearest world-space hit point and surface normal; false when missed.</summary>
        internal virtual bool Intersect(Ray ray, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            return false;
        }

        /// <summary>A direction given in this object's local space turned into a world normal.</summary>
        internal Vector3 WorldNormal(Vector3 localNormal)
        {
            var m = transform.worldToLocalMatrix;
            var n = new Vector3(
                m.m00 * localNormal.x + m.m10 * localNormal.y + m.m20 * localNormal.z,
                m.m01 * localNormal.x + m.m11 * localNormal.y + m.m21 * localNormal.z,
                m.m02 * localNormal.x + m.m12 * localNormal.y + m.m22 * localNormal.z);
            return n.normalized;
        }
    }
}
