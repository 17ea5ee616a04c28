// Stand-in for the Unity engine: a transform with a rectangle laid out in its parent's rectangle.
// The local position holds the pivot's place (as set through localPosition or anchoredPosition);
// the size follows the parent rectangle through the anchors, and when a rectangle changes size the
// rectangles inside it keep their places relative to their anchors.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        RectTransform()
        {
            anchorMin = new Vector2(0.5f, 0.5f);
            anchorMax = new Vector2(0.5f, 0.5f);
            pivot = new Vector2(0.5f, 0.5f);
            sizeDelta = new Vector2(100f, 100f);
        }

        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        Vector2 m_SizeDelta;

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set
            {
                if (value.x == m_SizeDelta.x && value.y == m_SizeDelta.y)
                    return;
                var kept = new List<KeyValuePair<RectTransform, Vector2>>();
                KeepAnchored(this, kept);
                m_SizeDelta = value;
                foreach (var k in kept)
                    k.Key.anchoredPosition = k.Value;
            }
        }

        /// <summary>The anchored positions of the rectangles under t, parents before their children.</summary>
        static void KeepAnchored(Transform t, List<KeyValuePair<RectTransform, Vector2>> kept)
        {
            foreach (var c in t.children)
            {
                var rt = c as RectTransform;
                if (rt != null)
                    kept.Add(new KeyValuePair<RectTransform, Vector2>(rt, rt.anchoredPosition));
                KeepAnchored(c, kept);
            }
        }

        Rect ParentRect
        {
            get
            {
                var p = parent as RectTransform;
                return p == null ? new Rect() : p.rect;
            }
        }

        /// <summary>The rectangle in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        /// <summary>Where the anchors put the pivot in the parent's space when anchoredPosition is zero.</summary>
        Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(
                    pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public Vector2 anchoredPosition
        {
            get { return (Vector2)localPosition - AnchorReference; }
            set
            {
                var r = AnchorReference;
                localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z);
            }
        }

        /// <summary>Sets the size along one axis; the pivot stays where it is.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect;
            var d = sizeDelta;
            if (axis == Axis.Horizontal)
                d.x = size - pr.width * (anchorMax.x - anchorMin.x);
            else
                d.y = size - pr.height * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }

        /// <summary>The corners in world space: lower left, upper left, upper right, lower right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y, 0f));
        }
    }
}
