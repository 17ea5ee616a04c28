// Stand-in for the Unity engine: random numbers.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        // A float in [min, max], both ends included.
        public static float Range(float min, float max)
        {
            return min + (float)(s_Random.NextDouble() * (max - min));
        }
    }
}
