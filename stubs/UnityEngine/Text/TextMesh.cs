// Stand-in for the Unity engine: text as a mesh in the scene (no mesh is made).
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        string m_Text = "";

        TextMesh()
        {
            lineSpacing = 1f;
        }

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public int fontSize { get; set; }
        public Font font { get; set; }
        public float lineSpacing { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }
}
