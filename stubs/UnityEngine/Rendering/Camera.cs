// Stand-in for the Unity engine: a camera; it draws nothing, but its projection is computed as Unity's.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in allCameras)
                {
                    if (c.gameObject.tag == "MainCamera")
                        return c;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var go in Engine.gameObjects.ToArray())
                {
                    if (!go.activeInHierarchy)
                        continue;
                    foreach (var c in go.components)
                    {
                        var cam = c as Camera;
                        if (cam != null && cam.enabled && !cam.destroyed)
                            list.Add(cam);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Unlike Unity, no viewport rect is applied: the camera always covers the whole target
        /// texture, or the whole screen when it has none.
        /// </summary>
        internal int pixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        internal int pixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        float Aspect
        {
            get { return pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; }
        }

        /// <summary>Half the view's width and height at distance 1 (perspective) or in world units (ortho).</summary>
        void HalfExtents(out float hx, out float hy)
        {
            hy = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            hx = hy * Aspect;
        }

        /// <summary>x and y in screen pixels (origin bottom-left), z the distance in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float hx, hy;
            HalfExtents(out hx, out hy);
            float nx = position.x / pixelWidth * 2f - 1f;
            float ny = position.y / pixelHeight * 2f - 1f;
            float scale = orthographic ? 1f : position.z;
            var local = new Vector3(nx * hx * scale, ny * hy * scale, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float hx, hy;
            HalfExtents(out hx, out hy);
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float scale = orthographic ? 1f : local.z;
            float nx = local.x / (hx * scale);
            float ny = local.y / (hy * scale);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var origin = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var direction = orthographic ? transform.rotation * Vector3.forward : (origin - transform.position).normalized;
            return new Ray(origin, direction);
        }
    }
}
