// Stand-in for the Unity engine: a UI control that the pointer can press.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        ColorBlock m_Colors;

        public ColorBlock colors
        {
            get { return m_Colors; }
            set { m_Colors = value; }
        }

        internal override void Activate()
        {
            if (!(transform is RectTransform))
                gameObject.AddComponent<RectTransform>();
            base.Activate();
        }
    }
}
