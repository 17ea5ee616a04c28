// Stand-in for the Unity engine: a box around the object's origin, in the object's local space.
namespace UnityEngine
{
    public sealed class BoxCollider : Collider
    {
        BoxCollider()
        {
            size = Vector3.one;
        }

        /// <summary>
        /// Only a size is kept, so the box always stays centred on the object's origin. Unity's
        /// BoxCollider also has a center offset, which this stub lacks.
        /// </summary>
        public Vector3 size { get; set; }

        internal override bool Intersect(Ray ray, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            var toLocal = transform.worldToLocalMatrix;
            var o = toLocal.MultiplyPoint3x4(ray.origin);
            var d = toLocal.MultiplyVector(ray.direction);
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, half = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = oa[i], di = da[i], h = half[i];
                if (di == 0f)
                {
                    if (oi < -h || oi > h)
                        return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                    s = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                    sign = s;
                }
                exit = Mathf.Min(exit, t2);
            }
            if (axis < 0 || enter <= 0f || enter > exit)
                return false;
            var local = o + d * enter;
            var n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            point = transform.localToWorldMatrix.MultiplyPoint3x4(local);
            normal = WorldNormal(n);
            return true;
        }
    }
}
