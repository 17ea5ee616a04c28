/*
 * A float held as a SingleValueObj; the single-value getter and setter pass it through unchanged,
 * whereas BoolObj thresholds it and IntObj rounds it.
 */
namespace SydeZa
{
    public class FloatObj : SingleValueObj
    {
        public float Value { get; set; }

        /// <summary>
        /// Value keeps the float default, 0.
        /// </summary>
        public FloatObj()
        {
        }

        public FloatObj(float value)
        {
            Value = value;
        }

        public FloatObj(string name, float value)
        {
            Name = name;
            Value = value;
        }

        public override float GetSingleValue()
        {
            return Value;
        }

        public override void SetSingleValue(float value)
        {
            Value = value;
        }
    }
}
