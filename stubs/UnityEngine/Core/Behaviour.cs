// Stand-in for the Unity engine: a component that can be enabled and disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && !destroyed)
                    EnabledChanged(value);
            }
        }

        internal virtual void EnabledChanged(bool value)
        {
        }
    }
}
