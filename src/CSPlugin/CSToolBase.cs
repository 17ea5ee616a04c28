/*
 * Base for pointer-driven tools, which the view mode drives with Update while the left button is
 * held and with End on release. IsGUIAbove tests a point against the bounding box of every active
 * UI element that has a CanvasRenderer.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CSPlugin
{
    public abstract class CSToolBase
    {
        public abstract void Update();
        public abstract void End();

        /// <summary>
        /// Shared buffer that every call reuses to hold the four world corners.
        /// </summary>
        private static Vector3[] _corner = new Vector3[4];
        public static bool IsGUIAbove(Vector3 pos)
        {
            RectTransform[] guis = GameObject.FindObjectsOfType<RectTransform>();
            foreach (RectTransform g in guis)
            {
                CanvasRenderer cr = g.GetComponent<CanvasRenderer>();
                if (cr != null)
                {
                    g.GetWorldCorners(_corner);
                    Vector3 min, max;
                    min = max = _corner[0];
                    for (int i = 1; i < 4; i++)
                    {
                        min = Vector3.Min(min, _corner[i]);
                        max = Vector3.Max(max, _corner[i]);
                    }
                    // The bounds are inclusive, and z is ignored.
                    if ((min.x <= pos.x && pos.x <= max.x) && min.y <= pos.y && pos.y <= max.y)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
