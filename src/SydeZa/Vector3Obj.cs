namespace SydeZa
{
    public class Vector3Obj : ValueObj
    {
        /// <summary>
        /// A field, so that one axis can be written in place (Value.X = ...).
        /// </summary>
        public Float3 Value;

        public Vector3Obj(Float3 value)
        {
            Value = value;
        }

        public Vector3Obj(string name, Float3 value)
        {
            Name = name;
            Value = value;
        }

        public float X { get { return Value.X; } set { Value.X = value; } }
        public float Y { get { return Value.Y; } set { Value.Y = value; } }
        public float Z { get { return Value.Z; } set { Value.Z = value; } }
    }
}
