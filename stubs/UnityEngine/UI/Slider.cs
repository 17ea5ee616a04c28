// Stand-in for the Unity engine: a left-to-right slider; the pointer held on it sets the value from
// its place along the slider's rectangle.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        float m_Value;
        SliderEvent m_OnValueChanged = new SliderEvent();

        /// <summary>Kept between 0 and 1; a change calls onValueChanged.</summary>
        public float value
        {
            get { return m_Value; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (v == m_Value)
                    return;
                m_Value = v;
                m_OnValueChanged.Invoke(v);
            }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
        }

        internal void SetFromPointer(Vector2 screenPosition)
        {
            var corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            float width = corners[2].x - corners[0].x;
            float t = width > 0f ? Mathf.Clamp01((screenPosition.x - corners[0].x) / width) : 0f;
            value = t;
        }
    }
}
