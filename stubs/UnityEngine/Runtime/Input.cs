// Stand-in for the Unity engine: input scripted by the start program; edges are taken once a frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static Vector3 m_MousePosition;
        static readonly bool[] nextButtons = new bool[3];
        static readonly bool[] buttons = new bool[3];
        static readonly bool[] lastButtons = new bool[3];
        static readonly HashSet<KeyCode> nextKeys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> lastKeys = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static string nextInputString = "";
        static Touch[] m_Touches = new Touch[0];

        internal static string inputString { get; private set; }

        public static void SetMousePosition(Vector3 position)
        {
            m_MousePosition = position;
        }

        public static void SetMouseButton(int button, bool down)
        {
            nextButtons[button] = down;
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
                nextKeys.Add(key);
            else
                nextKeys.Remove(key);
        }

        /// <summary>The value stays until set again.</summary>
        public static void SetAxis(string axisName, float value)
        {
            axes[axisName] = value;
        }

        /// <summary>The characters typed in the next frame only.</summary>
        public static void SetInputString(string text)
        {
            nextInputString = text ?? "";
        }

        public static void SetTouches(Touch[] touches)
        {
            m_Touches = touches ?? new Touch[0];
        }

        internal static void BeginFrame()
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                lastButtons[i] = buttons[i];
                buttons[i] = nextButtons[i];
            }
            lastKeys.Clear();
            lastKeys.UnionWith(keys);
            keys.Clear();
            keys.UnionWith(nextKeys);
            inputString = nextInputString;
            nextInputString = "";
        }

        internal static void Reset()
        {
            m_MousePosition = Vector3.zero;
            for (int i = 0; i < buttons.Length; i++)
                nextButtons[i] = buttons[i] = lastButtons[i] = false;
            nextKeys.Clear();
            keys.Clear();
            lastKeys.Clear();
            axes.Clear();
            nextInputString = "";
            inputString = "";
            m_Touches = new Touch[0];
        }

        /// <summary>
        /// The position stays where the start program last set it; Unity reads the real pointer
        /// each frame.
        /// </summary>
        public static Vector3 mousePosition
        {
            get { return m_MousePosition; }
        }

        public static bool GetMouseButton(int button)
        {
            return buttons[button];
        }

        public static bool GetMouseButtonDown(int button)
        {
            return buttons[button] && !lastButtons[button];
        }

        public static bool GetMouseButtonUp(int button)
        {
            return !buttons[button] && lastButtons[button];
        }

        public static bool GetKey(KeyCode key)
        {
            return keys.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return keys.Contains(key) && !lastKeys.Contains(key);
        }

        /// <summary>
        /// An axis never set gives 0 here, whereas Unity throws for an axis name not set up in its
        /// input settings; a set value comes back at once, without the smoothing Unity can apply.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            float v;
            return axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        public static int touchCount
        {
            get { return m_Touches.Length; }
        }

        public static Touch[] touches
        {
            get { return (Touch[])m_Touches.Clone(); }
        }

        public static Touch GetTouch(int index)
        {
            return m_Touches[index];
        }
    }
}
