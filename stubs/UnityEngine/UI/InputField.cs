// Stand-in for the Unity engine: a one-line text field; a press on it gives it the keyboard, the
// scripted input string types into it, and Enter or a press elsewhere ends the edit (onEndEdit).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string>
        {
        }

        string m_Text = "";
        SubmitEvent m_OnEndEdit = new SubmitEvent();

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
        }

        /// <summary>Types the characters; false when Enter ended the edit.</summary>
        internal bool Type(string input)
        {
            foreach (char c in input)
            {
                if (c == '\b')
                {
                    if (m_Text.Length > 0)
                        m_Text = m_Text.Substring(0, m_Text.Length - 1);
                }
                else if (c == '\n' || c == '\r')
                    return false;
                else
                    m_Text += c;
            }
            return true;
        }
    }
}
