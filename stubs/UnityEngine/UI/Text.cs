// Stand-in for the Unity engine: a UI label; the text is kept, not drawn.
namespace UnityEngine.UI
{
    public class Text : Graphic
    {
        string m_Text = "";

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }
}
