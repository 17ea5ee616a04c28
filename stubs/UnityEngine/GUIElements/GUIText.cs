// Stand-in for the Unity engine: text placed on the screen by its transform's position in viewport
// units (0..1). Nothing is drawn. GetScreenRect measures with a fixed advance per character:
// width = characters of the longest line * size * 0.5, height = lines * size * 1.2, where size is
// fontSize (16 when it is 0); the anchor places that box around the position. An inactive or
// disabled GUIText measures as an empty rectangle.
namespace UnityEngine
{
    public sealed class GUIText : Behaviour
    {
        string m_Text = "";

        GUIText()
        {
            color = Color.white;
            lineSpacing = 1f;
        }

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public Color color { get; set; }
        public int fontSize { get; set; }
        public Font font { get; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float lineSpacing { get; set; }

        /// <summary>The text's box in screen pixels, origin at the lower left.</summary>
        public Rect GetScreenRect()
        {
            if (!enabled || !gameObject.activeInHierarchy)
                return new Rect();
            float size = fontSize == 0 ? 16f : fontSize;
            var lines = m_Text.Split('\n');
            int longest = 0;
            foreach (var line in lines)
                longest = Mathf.Max(longest, line.Length);
            float w = longest * size * 0.5f;
            float h = lines.Length * size * 1.2f;
            var p = transform.position;
            float x = p.x * Screen.width;
            float y = p.y * Screen.height;
            int a = (int)anchor;
            x -= w * 0.5f * (a % 3);
            y -= h * 0.5f * (2 - a / 3);
            return new Rect(x, y, w, h);
        }
    }
}
