namespace SydeZa
{
    public class QuatObj : ValueObj
    {
        public Quat Value { get; set; }

        public QuatObj()
        {
            // Starts as the identity rotation, not the default Quat value.
            Value = Quat.Identity;
        }
    }
}
