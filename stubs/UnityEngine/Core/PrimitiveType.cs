// Stand-in for the Unity engine: the built-in shapes of GameObject.CreatePrimitive.
namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
    }
}
