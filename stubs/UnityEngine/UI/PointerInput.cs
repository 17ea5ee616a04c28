// Stand-in for the Unity engine: the event system's pointer and keyboard handling for uGUI, run by
// Engine.Frame before the Update messages. The control under the pointer is the last one drawn (the
// last in the canvas hierarchy order) among the enabled Graphics and Selectables whose rectangle
// holds it, or the nearest Selectable above that one. A Button fires onClick when the left button
// is pressed and released over it; a Slider follows the held button; an InputField pressed gets the
// typed characters until Enter or a press elsewhere, which calls its onEndEdit.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal static class PointerInput
    {
        static Selectable pressed;
        static InputField editing;
        static readonly Vector3[] corners = new Vector3[4];

        internal static void Process()
        {
            var canvases = RootCanvases();
            foreach (var c in canvases)
                c.FitScreen();

            Vector2 pointer = Input.mousePosition;
            if (Input.GetMouseButtonDown(0))
            {
                pressed = Hit(canvases, pointer);
                if (editing != null && editing != pressed)
                    EndEdit();
                var field = pressed as InputField;
                if (field != null)
                    editing = field;
            }
            var slider = pressed as Slider;
            if (Input.GetMouseButton(0) && slider != null)
                Run(() => slider.SetFromPointer(pointer));
            if (Input.GetMouseButtonUp(0))
            {
                var button = Hit(canvases, pointer) as Button;
                if (button != null && button == pressed)
                    Run(button.onClick.Invoke);
                pressed = null;
            }
            if (editing != null && !editing.Type(Input.inputString))
                EndEdit();
        }

        static void EndEdit()
        {
            var field = editing;
            editing = null;
            if (field != null)
                Run(() => field.onEndEdit.Invoke(field.text));
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
        }

        static List<Canvas> RootCanvases()
        {
            var list = new List<Canvas>();
            foreach (var go in Engine.gameObjects.ToArray())
            {
                if (!go.activeInHierarchy)
                    continue;
                var c = go.GetComponent<Canvas>();
                if (c != null && c.enabled && c.isRootCanvas)
                    list.Add(c);
            }
            return list;
        }

        static Selectable Hit(List<Canvas> canvases, Vector2 pointer)
        {
            Transform top = null;
            foreach (var c in canvases)
                Find(c.transform, pointer, ref top);
            for (var t = top; t != null; t = t.parent)
            {
                var s = t.GetComponent<Selectable>();
                if (s != null && s.enabled)
                    return s;
            }
            return null;
        }

        static void Find(Transform t, Vector2 pointer, ref Transform top)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            var rt = t as RectTransform;
            if (rt != null && Receives(t) && Inside(rt, pointer))
                top = t;
            foreach (var child in t.children)
                Find(child, pointer, ref top);
        }

        static bool Receives(Transform t)
        {
            foreach (var b in t.gameObject.GetComponents<MonoBehaviour>())
            {
                if ((b is Graphic || b is Selectable) && b.enabled)
                    return true;
            }
            return false;
        }

        static bool Inside(RectTransform rt, Vector2 p)
        {
            rt.GetWorldCorners(corners);
            var min = Vector3.Min(Vector3.Min(corners[0], corners[1]), Vector3.Min(corners[2], corners[3]));
            var max = Vector3.Max(Vector3.Max(corners[0], corners[1]), Vector3.Max(corners[2], corners[3]));
            return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y;
        }
    }
}
