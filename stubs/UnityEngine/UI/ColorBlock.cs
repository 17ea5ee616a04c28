// Stand-in for the Unity engine: a control's state tints (nothing is drawn, so nothing is kept).
namespace UnityEngine.UI
{
    public struct ColorBlock
    {
    }
}
