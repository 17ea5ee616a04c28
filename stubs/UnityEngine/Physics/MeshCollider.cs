// Stand-in for the Unity engine: the triangles of a mesh as a collider, hit from their front side
// (the side their winding faces, as the renderer culls). Added to an object with a MeshFilter, it
// takes that filter's mesh.
namespace UnityEngine
{
    public sealed class MeshCollider : Collider
    {
        MeshCollider()
        {
        }

        public Mesh sharedMesh { get; set; }

        internal override void Activate()
        {
            if (sharedMesh == null)
            {
                var mf = GetComponent<MeshFilter>();
                if (mf != null)
                    sharedMesh = mf.sharedMesh;
            }
        }

        internal override bool Intersect(Ray ray, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            if (sharedMesh == null)
                return false;
            var m = transform.localToWorldMatrix;
            var vertices = sharedMesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = m.MultiplyPoint3x4(vertices[i]);
            var tris = sharedMesh.triangles;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var a = vertices[tris[i]];
                var e1 = vertices[tris[i + 1]] - a;
                var e2 = vertices[tris[i + 2]] - a;
                var n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, ray.direction) >= 0f)
                    continue;
                var p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                var s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f)
                    continue;
                var q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(ray.direction, q) / det;
                if (v < 0f || u + v > 1f)
                    continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t <= 0f || t >= best)
                    continue;
                best = t;
                point = ray.origin + ray.direction * t;
                normal = n.normalized;
            }
            return best < float.PositiveInfinity;
        }
    }
}
