namespace SydeZa
{
    /// <summary>
    /// 値管理オブジェクトの基底.
    /// A named value that motions drive through the mixer (MotionPlayer.PlayDicParam).
    /// </summary>
    public abstract class ValueObj
    {
        public string Name { get; set; }

        /// <summary>
        /// The tag of the key last played onto a single value; a field, as it is passed by ref.
        /// </summary>
        public string Tag;

        public ValueObj Clone()
        {
            return (ValueObj)MemberwiseClone();
        }

        public SingleValueObj IsStructSingleObj()
        {
            return this as SingleValueObj;
        }

        public Vector3Obj IsVector3Obj()
        {
            return this as Vector3Obj;
        }

        public QuatObj IsQuatObj()
        {
            return this as QuatObj;
        }
    }
}
