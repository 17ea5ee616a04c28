// Stand-in for the Unity engine: a screen-space overlay canvas; a root canvas's rectangle is the screen
// in pixels (its world positions are screen positions).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        Canvas()
        {
        }

        internal bool isRootCanvas
        {
            get
            {
                for (var p = transform.parent; p != null; p = p.parent)
                {
                    if (p.GetComponent<Canvas>() != null)
                        return false;
                }
                return true;
            }
        }

        internal override void Activate()
        {
            FitScreen();
        }

        /// <summary>Sizes and places a root canvas on the screen; called on activation and every frame.</summary>
        internal void FitScreen()
        {
            var rt = transform as RectTransform;
            if (rt == null)
                rt = gameObject.AddComponent<RectTransform>();
            if (!isRootCanvas)
                return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
        }
    }
}
