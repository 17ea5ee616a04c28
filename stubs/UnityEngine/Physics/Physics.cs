// Stand-in for the Unity engine: ray tests against the scene's sphere, box and mesh colliders
// (capsules are not tested; nothing is simulated). As in the engine, a ray starting inside a sphere
// or box does not hit it, mesh triangles are hit from their front side only, and objects on layer 2
// ("Ignore Raycast") are skipped.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        const int IgnoreRaycastLayer = 2;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            return Raycast(ray, out hitInfo, float.PositiveInfinity);
        }

        /// <summary>The nearest hit within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            foreach (var go in Engine.gameObjects.ToArray())
            {
                if (go.layer == IgnoreRaycastLayer || !go.activeInHierarchy)
                    continue;
                foreach (var c in go.GetComponents<Collider>())
                {
                    RaycastHit hit;
                    if (c.Raycast(ray, out hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                    {
                        hitInfo = hit;
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>Nothing collides here, so there is nothing to ignore.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
        }
    }
}
