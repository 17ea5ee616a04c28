// Stand-in for the Unity engine: a visible UI element; it receives the pointer over its rectangle.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        internal override void Activate()
        {
            if (!(transform is RectTransform))
                gameObject.AddComponent<RectTransform>();
            if (GetComponent<CanvasRenderer>() == null)
                gameObject.AddComponent<CanvasRenderer>();
            base.Activate();
        }
    }
}
