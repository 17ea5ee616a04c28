using System;

namespace SydeZa
{
    public class IntObj : SingleValueObj
    {
        public int Value { get; set; }

        public IntObj(int value)
        {
            Value = value;
        }

        public IntObj(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public override float GetSingleValue()
        {
            return Value;
        }

        /// <summary>
        /// A blended value is rounded to the nearest whole number.
        /// </summary>
        public override void SetSingleValue(float value)
        {
            Value = (int)Math.Round(value);
        }
    }
}
