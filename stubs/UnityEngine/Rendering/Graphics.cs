// Stand-in for the Unity engine: drawing into render targets (nothing is drawn).
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }
}
