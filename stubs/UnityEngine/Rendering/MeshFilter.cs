// Stand-in for the Unity engine: holds an object's mesh; reading mesh makes the object its own copy once.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Instanced;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                m_Instanced = false;
            }
        }

        public Mesh mesh
        {
            get
            {
                if (!m_Instanced)
                {
                    if (m_Mesh == null)
                        m_Mesh = new Mesh();
                    else
                    {
                        string name = m_Mesh.name;
                        m_Mesh = (Mesh)m_Mesh.CloneAsset();
                        m_Mesh.name = name + " Instance";
                    }
                    m_Instanced = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_Instanced = true;
            }
        }
    }
}
