namespace SydeZa
{
	/// <summary>
	/// Scaling, rotation (degrees) and translation as value objects; identity with scale 1 when
	/// made.
	/// </summary>
	public class LaTransformObj
	{
		public Vector3Obj Scaling = new Vector3Obj(Float3.One);
		public Vector3Obj Rotation = new Vector3Obj(Float3.Zero);
		public Vector3Obj Translation = new Vector3Obj(Float3.Zero);

		public LaTransform Value
		{
			get { return LaTransform.FromSRT(Scaling.Value, Rotation.Value, Translation.Value); }
			set
			{
				Scaling.Value = value.Scaling;
				Rotation.Value = value.Rotation;
				Translation.Value = value.Translation;
			}
		}

		/// <summary>
		/// As LaTransform.Matrix: the setter takes the matrix apart with MatrixUtil.GetTransform.
		/// </summary>
		public Matrix44 Matrix
		{
			get { return Value.Matrix; }
			set { Value = LaTransform.FromMatrix(value); }
		}

		public void SetIdentity()
		{
			Scaling.Value = Float3.One;
			Rotation.Value = Float3.Zero;
			Translation.Value = Float3.Zero;
		}
	}
}
