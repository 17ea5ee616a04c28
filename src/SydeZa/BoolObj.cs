namespace SydeZa
{
    public class BoolObj : SingleValueObj
    {
        public bool Value { get; set; }

        public BoolObj(bool value)
        {
            Value = value;
        }

        public BoolObj(string name, bool value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// true is 1 and false 0; a blended value is true from 0.5 up.
        /// </summary>
        public override float GetSingleValue()
        {
            return Value ? 1.0f : 0.0f;
        }

        public override void SetSingleValue(float value)
        {
            Value = value >= 0.5f;
        }
    }
}
