// Stand-in for the Unity engine: a 2D rectangle (x, y is its minimum corner).
namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 center
        {
            get { return new Vector2(x + width / 2f, y + height / 2f); }
            set
            {
                x = value.x - width / 2f;
                y = value.y - height / 2f;
            }
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }
}
