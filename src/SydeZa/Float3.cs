using System;
using UnityEngine;

namespace SydeZa
{
	[System.Serializable]
	public struct Float3
	{
		public float	X;
		public float	Y;
		public float	Z;

		public Float3(float x, float y, float z)
		{
			this.X	= x;
			this.Y	= y;
			this.Z	= z;
		}

		public Float3(Vector3 v)
		{
			this.X	= v.x;
			this.Y	= v.y;
			this.Z	= v.z;
		}

		public Float3(float value)
		{
			this.X	= this.Y = this.Z = value;
		}

		public Vector3 vector3
		{
			get
			{
				Vector3 tmp;
				tmp.x = this.X;
				tmp.y = this.Y;
				tmp.z = this.Z;
				return tmp;
			}
		}

		static Float3 _zero = new Float3(0, 0, 0);
		static Float3 _one = new Float3(1, 1, 1);
		static Float3 _unitX = new Float3(1, 0, 0);
		static Float3 _unitY = new Float3(0, 1, 0);
		static Float3 _unitZ = new Float3(0, 0, 1);
		static Float3 _up = new Float3(0, 1, 0);
		static Float3 _down = new Float3(0, -1, 0);
		static Float3 _right = new Float3(1, 0, 0);
		static Float3 _left = new Float3(-1, 0, 0);
		/// <summary>
		/// Forward points along -Z, the opposite of Unity's Vector3.forward. Converting through
		/// vector3 or the implicit operator keeps the sign, so Forward does not map onto Unity's
		/// forward.
		/// </summary>
		static Float3 _forward = new Float3(0, 0, -1);
		static Float3 _backward = new Float3(0, 0, 1);

		/// <summary>
		/// These properties return copies of the private statics, so changing a returned value
		/// never changes the shared constant.
		/// </summary>
		public static Float3 Zero { get { return Float3._zero; } }
		public static Float3 One { get { return Float3._one; } }
		public static Float3 UnitX { get { return Float3._unitX; } }
		public static Float3 UnitY {  get { return Float3._unitY; } }
		public static Float3 UnitZ { get { return Float3._unitZ; } }
		public static Float3 Up { get { return Float3._up; } }
		public static Float3 Down { get { return Float3._down; } }
		public static Float3 Right { get { return Float3._right; } }
		public static Float3 Left { get { return Float3._left; } }
		public static Float3 Forward { get { return Float3._forward; } }
		public static Float3 Backward { get { return Float3._backward; } }


		public override string ToString()
		{
			return String.Format("{{X:{0} Y:{1} Z:{2}}}", this.X.ToString(), this.Y.ToString(), this.Z.ToString());
		}

		public float Length()
		{
			float val = this.X * this.X + this.Y * this.Y + this.Z * this.Z;
			return (float)Math.Sqrt((double)val);
		}

		public float LengthSquared()
		{
			return this.X * this.X + this.Y * this.Y + this.Z * this.Z;
		}

		public static float Dot(Float3 v1, Float3 v2)
		{
			return v1.X * v2.X + v1.Y * v2.Y + v1.Z * v2.Z;
		}

		/// <summary>
		/// The ref/out overloads avoid copying the struct arguments.
		/// </summary>
		public static void Dot(ref Float3 v1, ref Float3 v2, out float result)
		{
			result = v1.X * v2.X + v1.Y * v2.Y + v1.Z * v2.Z;
		}

		public void Normalize()
		{
			// A zero-length vector gives 1/0 = infinity here, and every component becomes NaN.
			// There is no guard, so check LengthSquared first when the input can be zero.
			float val = 1.0f / Mathf.Sqrt(this.X * this.X + this.Y * this.Y + this.Z * this.Z);
			this.X *= val;
			this.Y *= val;
			this.Z *= val;
		}

		public static Float3 Normalize(Float3 v)
		{
			Float3 result;
			Normalize(ref v, out result);
			return result;
		}

		/// <summary>
		/// Creates a unit vector from the specified vector.
		/// </summary>
		/// <param name="v">The <see cref="Float3"/> which represents the vector to normalize.</param>
		/// <param name="result">A <see cref="Float3"/> instance which contains the unit vector representing the vector passed in.</param>
		public static void Normalize(ref Float3 v, out Float3 result)
		{
			float val = 1.0f / Mathf.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
			result.X = v.X * val;
			result.Y = v.Y * val;
			result.Z = v.Z * val;
		}

		/// <summary>
		/// Creates a new <see cref="Float3"/> whic is the cross product of two vectors.
		/// </summary>
		/// <param name="v1">The first vector to cross.</param>
		/// <param name="v2">The second vector to cross.</param>
		/// <returns>The cross product of the two vectors.</returns>
		public static Float3 Cross(Float3 v1, Float3 v2)
		{
			Float3 result;
			Cross(ref v1, ref v2, out result);
			return result;
		}

		/// <summary>
		/// Creates a new <see cref="Float3"/> whic is the cross product of two vectors.
		/// </summary>
		/// <param name="v1">The first vector to cross.</param>
		/// <param name="v2">The second vector to cross.</param>
		/// <param name="result">The cross product of the two vectors.</param>
		public static void Cross(ref Float3 v1, ref Float3 v2, out Float3 result)
		{
			// Right-handed formula: UnitX x UnitY gives (0*0 - 0*1, 0*0 - 1*0, 1*1 - 0*0) = UnitZ.
			float x = v1.Y * v2.Z - v1.Z * v2.Y;
			float y = v1.Z * v2.X - v1.X * v2.Z;
			float z = v1.X * v2.Y - v1.Y * v2.X;

			result.X = x;
			result.Y = y;
			result.Z = z;
		}

		/// <summary>
		/// Restricts a value to be within a specified range.
		/// </summary>
		/// <param name="value1">The value to clamp.</param>
		/// <param name="min">The minimum value.</param>
		/// <param name="max">The maximum value.</param>
		/// <returns>The clamped value.</returns>
		public static Float3 Clamp(Float3 value1, Float3 min, Float3 max)
		{
			Float3 result;
			float vx = value1.X;
			// Max is applied before min, so when min exceeds max the result is min.
			// FloatUtil.Clamp and Float4.Clamp give max in that case.
			vx = (vx > max.X) ? max.X : vx;
			vx = (vx < min.X) ? min.X : vx;

			float vy = value1.Y;
			vy = (vy > max.Y) ? max.Y : vy;
			vy = (vy < min.Y) ? min.Y : vy;

			float vz = value1.Z;
			vz = (vz > max.Z) ? max.Z : vz;
			vz = (vz < min.Z) ? min.Z : vz;

			result.X = vx;
			result.Y = vy;
			result.Z = vz;

			return result;
		}


		/// <summary>
		/// Performs a linear interpolation between two vectors.
		/// </summary>
		/// <param name="v1">Source vector.</param>
		/// <param name="v2">Source vector.</param>
		/// <param name="amount">Value between 0 and 1 indicating the weight of v2.</param>
		/// <returns>Result of linear interpolation.</returns>
		public static Float3 Lerp(Float3 v1, Float3 v2, float amount)
		{
			Float3 result;
			// Amount is not clamped, so outside 0..1 the result extrapolates: X from 0 to 10 at
			// amount 1.5 gives 15.
			result.X = v1.X + ((v2.X - v1.X) * amount);
			result.Y = v1.Y + ((v2.Y - v1.Y) * amount);
			result.Z = v1.Z + ((v2.Z - v1.Z) * amount);

			return result;
		}


		/// <summary>
		/// Transforms a Float3 by the given Matrix.
		/// </summary>
		/// <param name="position">The source Float3.</param>
		/// <param name="matrix">The transformation Matrix.</param>
		/// <returns>The transformed Float3.</returns>
		public static Float3 Transform(Float3 position, Matrix44 matrix)
		{
			Float3 result;
			Transform(ref position, ref matrix, out result);
			return result;
		}

		/// <summary>
		/// Transforms a Float3 by the given Matrix.
		/// </summary>
		/// <param name="position">The source Float3.</param>
		/// <param name="matrix">The transformation Matrix.</param>
		/// <param name="result">The transformed Float3.</param>
		public static void Transform(ref Float3 position, ref Matrix44 matrix, out Float3 result)
		{
			// Row-vector convention: the point is treated as (X, Y, Z, 1) and multiplied by the
			// matrix rows, with translation taken from M41..M43. The fourth column is ignored, so
			// no perspective divide takes place.
			float x = (((position.X * matrix.M11) + (position.Y * matrix.M21)) + (position.Z * matrix.M31)) + matrix.M41;
			float y = (((position.X * matrix.M12) + (position.Y * matrix.M22)) + (position.Z * matrix.M32)) + matrix.M42;
			float z = (((position.X * matrix.M13) + (position.Y * matrix.M23)) + (position.Z * matrix.M33)) + matrix.M43;

			result.X = x;
			result.Y = y;
			result.Z = z;
		}

		/// <summary>
		/// Transforms a Float3 by the given Matrix, returning only the subset of the result that is needed for a normal (no w coordinate).
		/// </summary>
		/// <param name="normal">The source Float3.</param>
		/// <param name="matrix">The transformation <see cref="Matrix44"/>.</param>
		/// <returns>The transformed <see cref="Float3"/>.</returns>
		public static Float3 TransformNormal(Float3 normal, Matrix44 matrix)
		{
			Float3 result;
			TransformNormal(ref normal, ref matrix, out result);
			return result;
		}

		/// <summary>
		/// Transforms a Float3 by the given Matrix, returning only the subset of the result that is needed for a normal (no w coordinate).
		/// </summary>
		/// <param name="normal">The source Float3.</param>
		/// <param name="matrix">The transformation <see cref="Matrix44"/>.</param>
		/// <param name="result">The transformed Float3.</param>
		public static void TransformNormal(ref Float3 normal, ref Matrix44 matrix, out Float3 result)
		{
			float x = normal.X;
			float y = normal.Y;
			float z = normal.Z;

			// Same as Transform but without the M41..M43 row, so directions are rotated and scaled
			// but never moved. The upper 3x3 is used as is, and the result is not renormalized.
			result.X = (((x * matrix.M11) + (y * matrix.M21)) + (z * matrix.M31));
			result.Y = (((x * matrix.M12) + (y * matrix.M22)) + (z * matrix.M32));
			result.Z = (((x * matrix.M13) + (y * matrix.M23)) + (z * matrix.M33));
		}

		/// <summary>
		/// Transforms a Vector by the specified Quaternion rotation value.
		/// </summary>
		/// <param name="val">The Vector to rotate.</param>
		/// <param name="rot">The Quaternion rotation to apply.</param>
		/// <returns>A new Vector that is the result of the rotation.</returns>
		public static Float3 Transform(Float3 val, Quat rot)
		{
			Float3 result;
			// Expands the quaternion into rotation-matrix terms and assumes it has unit length.
			// With (0, 0, 0, 1) every off-diagonal term is 0 and the vector comes back unchanged.
			// A non-unit quaternion also scales the vector.
			float x2 = rot.X + rot.X;
			float y2 = rot.Y + rot.Y;
			float z2 = rot.Z + rot.Z;

			float wx2 = rot.W * x2;
			float wy2 = rot.W * y2;
			float wz2 = rot.W * z2;
			float xx2 = rot.X * x2;
			float xy2 = rot.X * y2;
			float xz2 = rot.X * z2;
			float yy2 = rot.Y * y2;
			float yz2 = rot.Y * z2;
			float zz2 = rot.Z * z2;

			float _x = val.X * (1.0f - yy2 - zz2) + val.Y * (xy2 - wz2) + val.Z * (xz2 + wy2);
			float _y = val.X * (xy2 + wz2) + val.Y * (1.0f - xx2 - zz2) + val.Z * (yz2 - wx2);
			float _z = val.X * (xz2 - wy2) + val.Y * (yz2 + wx2) + val.Z * (1.0f - xx2 - yy2);

			result.X = _x;
			result.Y = _y;
			result.Z = _z;

			return result;
		}

		/// <summary>
		/// Transforms a Vector by the specified Quaternion rotation value.
		/// </summary>
		/// <param name="val">The Vector to rotate.</param>
		/// <param name="rot">The Quaternion rotation to apply.</param>
		/// <param name="result">An existing Vector filled in with the result of the rotation.</param>
		public static void Transform(ref Float3 val, ref Quat rot, out Float3 result)
		{
			// Unlike the other ref overloads, this one forwards to the by-value version, so both
			// arguments are copied anyway.
			result = Transform(val, rot);
		}

		/// <summary>
		/// Inverts values in the specified Vector.
		/// </summary>
		/// <param name="val">The Vector to negate.</param>
		/// <returns>The negated Vector.</returns>
		public static Float3 operator -(Float3 val)
		{
			Float3 result;
			result.X = -val.X;
			result.Y = -val.Y;
			result.Z = -val.Z;
			return result;
		}

		/// <summary>
		/// Adds two Vectors together.
		/// </summary>
		/// <param name="v1">Source Vector.</param>
		/// <param name="v2">Source Vector.</param>
		/// <returns>The result of the addition.</returns>
		public static Float3 operator +(Float3 v1, Float3 v2)
		{
			Float3 result;
			result.X = v1.X + v2.X;
			result.Y = v1.Y + v2.Y;
			result.Z = v1.Z + v2.Z;
			return result;
		}

		/// <summary>
		/// Subtracts a Vector from a Vector.
		/// </summary>
		/// <param name="v1">Source Vector v1.</param>
		/// <param name="v2">Source Vector v2.</param>
		/// <returns>The result of the subtraction.</returns>
		public static Float3 operator -(Float3 v1, Float3 v2)
		{
			Float3 result;
			result.X = v1.X - v2.X;
			result.Y = v1.Y - v2.Y;
			result.Z = v1.Z - v2.Z;
			return result;
		}

		/// <summary>
		/// Multiplies a Vector by another Vector.
		/// </summary>
		/// <param name="v1">Source Vector.</param>
		/// <param name="v2">Source Vector</param>
		/// <returns>The result of the multiplication.</returns>
		public static Float3 operator *(Float3 v1, Float3 v2)
		{
			// Component-wise product, neither Dot nor Cross.
			Float3 result;
			result.X = v1.X * v2.X;
			result.Y = v1.Y * v2.Y;
			result.Z = v1.Z * v2.Z;
			return result;
		}

		/// <summary>
		/// Multiplies a Vector by a scalar value.
		/// </summary>
		/// <param name="val">Source Vector.</param>
		/// <param name="scale">Scalar value.</param>
		/// <returns>The result of the multiplication.</returns>
		public static Float3 operator *(Float3 val, float scale)
		{
			Float3 result;
			result.X = val.X * scale;
			result.Y = val.Y * scale;
			result.Z = val.Z * scale;
			return result;
		}

		/// <summary>
		/// Multiplies a Vector by a scalar value.
		/// </summary>
		/// <param name="scale">Scalar value.</param>
		/// <param name="val">Source Vector.</param>
		/// <returns>The result of the multiplication.</returns>
		public static Float3 operator *(float scale, Float3 val)
		{
			Float3 result;
			result.X = val.X * scale;
			result.Y = val.Y * scale;
			result.Z = val.Z * scale;
			return result;
		}

		/// <summary>
		/// Divides a Vector by another Vector.
		/// </summary>
		/// <param name="v1">Source Vector.</param>
		/// <param name="v2">Divisor Vector.</param>
		/// <returns>The result of the division.</returns>
		public static Float3 operator /(Float3 v1, Float3 v2)
		{
			Float3 result;
			// Component-wise, so a zero divisor component yields infinity or NaN in that component
			// only.
			result.X = v1.X / v2.X;
			result.Y = v1.Y / v2.Y;
			result.Z = v1.Z / v2.Z;
			return result;
		}

		/// <summary>
		/// Divides a Vector by a scalar value.
		/// </summary>
		/// <param name="val">Source Vector.</param>
		/// <param name="div">Scalar value.</param>
		/// <returns>The result of the division.</returns>
		public static Float3 operator /(Float3 val, float div)
		{
			Float3 result;
			// Multiplies by the reciprocal to save two divisions, so the last bit can differ from
			// dividing each component. A div of 0 gives infinities, or NaN where a component is 0.
			float v = 1.0f / div;
			result.X = val.X * v;
			result.Y = val.Y * v;
			result.Z = val.Z * v;
			return result;
		}

		/// <summary>
		/// Only Vector3 to Float3 is implicit; going back needs the vector3 property.
		/// </summary>
		public static implicit operator Float3(Vector3 v)
		{
			Float3 result = Zero;
			result.X = v.x;
			result.Y = v.y;
			result.Z = v.z;

			return result;
		}
	}
}
