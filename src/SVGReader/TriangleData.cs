namespace SVGReader
{
    /// <summary>
    /// Triangulated polygon: the vertices and a triangle list (three indices a triangle).
    /// </summary>
    class TriangleData
    {
        public UnityEngine.Vector3[] points;
        public int[] indices;
    }
}
