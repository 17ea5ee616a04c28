/*
 * Stores a transform as separate scale, Euler rotation and translation vectors and converts
 * between that form and a Matrix44 through MatrixUtil. The Matrix getter treats Rotation as
 * degrees, builds a rotation matrix, scales its axis rows and writes the translation into M41–M43.
 * The setter and FromMatrix decompose a matrix back into the three parts.
 */
using System;
using UnityEngine;
using BYTE = System.Byte;


namespace SydeZa
{
	public struct LaTransform
	{
		Float3			m_scl;
		Float3			m_rot;
		Float3			m_pos;

		public LaTransform(Float3 scl, Float3 rot, Float3 pos)
		{
			this.m_scl = scl;
			this.m_rot = rot;
			this.m_pos = pos;
		}

		/// <summary>
		/// This is a default struct, so its scale is zero rather than one; every factory below
		/// overwrites all three fields, which keeps that zero out of its results.
		/// </summary>
		static LaTransform _identity = new LaTransform();

		public Float3 Scaling
		{
			get
			{
				return m_scl;
			}

			set
			{
				this.m_scl = value;
			}
		}

		public Float3 Rotation
		{
			get
			{
				return m_rot;
			}

			set
			{
				this.m_rot = value;
			}
		}

		public Float3 Translation
		{
			get
			{
				return m_pos;
			}

			set
			{
				this.m_pos = value;
			}
		}

		public Matrix44 Matrix
		{
			get
			{
				Matrix44 mat = Matrix44.Identity;
				MatrixUtil.RotationXYZ(out mat, this.Rotation * FloatUtil.MATH_TORAD);
				mat.Right			= mat.Right * this.Scaling.X;
				mat.Up				= mat.Up * this.Scaling.Y;
				mat.Backward		= mat.Backward * this.Scaling.Z;
				mat.M41				= this.Translation.X;
				mat.M42				= this.Translation.Y;
				mat.M43				= this.Translation.Z;
				return mat;
			}

			set
			{
                Float3 scl, rot, pos;
				MatrixUtil.GetTransform(value, out scl, out rot, out pos);
				m_scl	= scl;
				m_rot	= rot;
				m_pos	= pos;
			}
		}

		public static LaTransform FromMatrix(Matrix44 mat)
		{
			LaTransform val = LaTransform._identity;
            Float3 scl;
            Float3 rot;
            Float3 pos;
			MatrixUtil.GetTransform(mat, out scl, out rot, out pos);
			val.m_scl = scl;
			val.m_rot = rot;
			val.m_pos = pos;
			return val;
		}

		public static LaTransform FromSRT(Float3 scl, Float3 rot, Float3 pos)
		{
			LaTransform val = LaTransform._identity;
			val.Scaling		= scl;
			val.Rotation	= rot;
			val.Translation	= pos;
			return val;
		}

		/// <summary>
		/// Scale and translation blend linearly, but rotation goes through quaternions and Slerp
		/// before being turned back into Euler angles. This way the blend follows a single rotation
		/// path instead of interpolating each angle on its own.
		/// </summary>
		public static LaTransform Lerp(LaTransform f1, LaTransform f2, float amount)
		{
			LaTransform val = LaTransform._identity;
			val.m_scl = Float3.Lerp(f1.Scaling, f2.Scaling, amount);
			Quat q1, q2;
			q1 = Quat.CreateFromRotationMatrix(MatrixUtil.RotationXYZ(f1.Rotation));
			q2 = Quat.CreateFromRotationMatrix(MatrixUtil.RotationXYZ(f2.Rotation));
			val.m_rot = MatrixUtil.GetEulerAngle(Matrix44.CreateFromQuaternion(Quat.Slerp(q1, q2, amount)));
			val.m_pos = Float3.Lerp(f1.Translation, f2.Translation, amount);
			return val;
		}
    }
}
