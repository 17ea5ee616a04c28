// Stand-in for the Unity engine: a texture placed on the screen (nothing is drawn).
namespace UnityEngine
{
    public sealed class GUITexture : Behaviour
    {
        GUITexture()
        {
            color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        }

        public Texture texture { get; set; }
        public Color color { get; set; }
        public Rect pixelInset { get; set; }
    }
}
