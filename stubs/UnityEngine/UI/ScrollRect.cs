// Stand-in for the Unity engine: a scroll view; it keeps its content (no scrolling).
namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        RectTransform m_Content;

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }
    }
}
