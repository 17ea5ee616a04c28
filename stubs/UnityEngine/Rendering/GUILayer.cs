// Stand-in for the Unity engine: lets a camera draw GUIText and GUITexture (nothing is drawn).
namespace UnityEngine
{
    public sealed class GUILayer : Behaviour
    {
    }
}
