/*
 * A four-float quaternion value type, with X, Y and Z as the vector part and W as the scalar part,
 * that builds rotations from an axis and angle, from yaw, pitch and roll, from a rotation matrix
 * or from one unit vector to another. Slerp, Lerp, Inverse and the product operator combine
 * existing values and return new ones; only the instance Normalize changes a value in place. The
 * quaternion property converts to Unity's Quaternion and the implicit operator converts back, both
 * copying the four components unchanged.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// クォータニオン.
    /// XNAの移植
    /// </summary>
    public struct Quat
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quat(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Shared identity, meaning no rotation. Identity returns it by value, so callers get a
        /// copy and cannot change the field through it.
        /// </summary>
        static Quat _identity = new Quat(0, 0, 0, 1);
        public static Quat Identity { get { return _identity; } }

        public UnityEngine.Quaternion quaternion
        {
            get
            {
                // Unity's identity is only a starting value; all four fields are overwritten, so
                // it never shows in the result.
                UnityEngine.Quaternion q = UnityEngine.Quaternion.identity;
                q.w = W;
                q.x = X;
                q.y = Y;
                q.z = Z;
                return q;
            }
        }

        public override string ToString()
        {
            return string.Format("X:{0} Y:{1} Z:{2} W:{3}", new object[] { X.ToString(), Y.ToString(), Z.ToString(), W.ToString() });
        }

        /// <summary>
        /// 長さ
        /// </summary>
        public float Length()
        {
            return Mathf.Sqrt(X * X + Y * Y + Z * Z + W * W);
        }

        /// <summary>
        /// 正規化
        /// </summary>
        public void Normalize()
        {
            // For a zero quaternion, inv is infinite and every component becomes 0 times infinity,
            // which is NaN.
            float inv = 1.0f / Length();
            X *= inv;
            Y *= inv;
            Z *= inv;
            W *= inv;
        }

        /// <summary>
        /// 正規化
        /// </summary>
        public static Quat Normalize(Quat q)
        {
            // q is the caller's struct passed by value, so normalizing it leaves the argument
            // untouched.
            q.Normalize();
            return q;
        }

        /// <summary>
        /// 逆クォータニオンを取得
        /// </summary>
        public static Quat Inverse(Quat q)
        {
            Quat result;
            // This divides by the squared length, so the result is the true inverse for any
            // non-zero quaternion. For a unit input it is simply the conjugate.
            float inv = 1.0f / Dot(q, q);
            result.X = -q.X * inv;
            result.Y = -q.Y * inv;
            result.Z = -q.Z * inv;
            result.W = q.W * inv;
            return result;
        }

        /// <summary>
        /// 指定した軸回りの角度からクォータニオンを生成
        /// </summary>
        public static Quat CreateFromAxisAngle(Float3 axis, float radian)
        {
            Quat result;
            // The half angle is used because a quaternion rotates by twice its own angle. Axis
            // (0,1,0) with radian π gives sin 1 and cos 0, so (0,1,0,0), a half turn about Y. The
            // axis is used as given, so only a unit axis yields a unit quaternion.
            float half = radian * 0.5f;
            float sin = Mathf.Sin(half);
            float cos = Mathf.Cos(half);
            result.X = axis.X * sin;
            result.Y = axis.Y * sin;
            result.Z = axis.Z * sin;
            result.W = cos;
            return result;
        }

        /// <summary>
        /// オイラー角からのクォータニオンを作成
        /// http://www.mathworks.co.jp/help/aeroblks/directioncosinematrixtoeulerangles.html
        /// </summary>
        public static Quat CreateFromYawPitchRoll(float yaw, float pitch, float roll)
        {
            // Each angle is halved before its sine and cosine are taken. Pitch alone gives (sin,
            // 0, 0, cos), yaw alone (0, sin, 0, cos) and roll alone (0, 0, sin, cos). All three at
            // zero give (0,0,0,1).
            roll *= 0.5f;
            Quat result;
            float sinPhi = Mathf.Sin(roll);
            float cosPhi = Mathf.Cos(roll);
            pitch *= 0.5f;
            float sinTheta = Mathf.Sin(pitch);
            float cosTheta = Mathf.Cos(pitch);
            yaw *= 0.5f;
            float sinPsi = Mathf.Sin(yaw);
            float cosPsi = Mathf.Cos(yaw);

            result.X = cosPsi * sinTheta * cosPhi + sinPsi * cosTheta * sinPhi;
            result.Y = sinPsi * cosTheta * cosPhi - cosPsi * sinTheta * sinPhi;
            result.Z = cosPsi * cosTheta * sinPhi - sinPsi * sinTheta * cosPhi;
            result.W = cosPsi * cosTheta * cosPhi + sinPsi * sinTheta * sinPhi;

            return result;
        }

        public static Quat CreateFromRotationMatrix(Matrix44 m)
        {
            // Right, Up and Backward are each replaced by their normalized value before M11 to M33
            // are read.
            m.Right = Float3.Normalize(m.Right);
            m.Up = Float3.Normalize(m.Up);
            m.Backward = Float3.Normalize(m.Backward);

            // The branch follows whichever of the trace, M11, M22 and M33 is largest, so the
            // square root is taken of the biggest term and the division by s stays well
            // conditioned. For the identity matrix the trace is 3, s is 2 and W is 1; s then
            // becomes 0.25 and X, Y and Z come out 0.
            float trace = m.M11 + m.M22 + m.M33;
            Quat q = Quat.Identity;
            if (trace > 0)
            {
                float s = Mathf.Sqrt(trace + 1.0f);

                q.W = s * 0.5f;
                s = 0.5f / s;
                q.X = (m.M23 - m.M32) * s;
                q.Y = (m.M31 - m.M13) * s;
                q.Z = (m.M12 - m.M21) * s;
                return q;
            }
            else if (m.M11 >= m.M22 && m.M11 >= m.M33)
            {
                // The trace is not positive and M11 is the largest diagonal entry, so X is the
                // dominant component and the other three are derived from it through invS.
                float s = Mathf.Sqrt(1.0f + m.M11 - m.M22 - m.M33);
                float invS = 0.5f / s;

                q.X = 0.5f * s;
                q.Y = (m.M12 + m.M21) * invS;
                q.Z = (m.M13 + m.M31) * invS;
                q.W = (m.M23 - m.M32) * invS;
                return q;
            }
            else if (m.M22 > m.M33)
            {
                float s = Mathf.Sqrt(1.0f + m.M22 - m.M11 - m.M33);
                float invS = 0.5f / s;

                q.X = (m.M21 + m.M12) * invS;
                q.Y = 0.5f * s;
                q.Z = (m.M32 + m.M23) * invS;
                q.W = (m.M31 - m.M13) * invS;
                return q;
            }

            float s2 = Mathf.Sqrt(1.0f + m.M33 - m.M11 - m.M22);
            float invS2 = 0.5f / s2;
            q.X = (m.M31 + m.M13) * invS2;
            q.Y = (m.M32 + m.M23) * invS2;
            q.Z = 0.5f * s2;
            q.W = (m.M12 - m.M21) * invS2;

            return q;
        }


        /// <summary>
        /// Creates a Quat  that rotates from the from vector to the to vector.
        /// from and to must be normalized 
        /// http://answers.unity3d.com/questions/195019/finding-quaternions-quaternionfromtovector-method.html
        /// </summary>
        public static Quat CreateFromToRotation(Float3 from, Float3 to)
        {
            // Both vectors are expected to be unit length, so the dot product is the cosine. If
            // rounding pushes it past 1, Acos returns NaN; NaN > 0.00001 is false, so the identity
            // is returned.
            float angle = Mathf.Acos(Float3.Dot(from, to));
            Quat result;
            if (Mathf.Abs(angle) > 0.00001f)
            {
                // The cross product has length sin(angle), not 1, so it is normalized before use;
                // for opposite vectors it is zero and is left so.
                Float3 axis = Float3.Cross(from, to);
                if (axis.LengthSquared() > 0.0f)
                    axis.Normalize();
                // From (1,0,0) to (0,1,0): the dot is 0, the angle is π/2 and the cross is
                // (0,0,1), which gives a quarter turn about Z.
                result = CreateFromAxisAngle(axis, angle);
            }
            else
            {
                result = Quat.Identity;
            }
            return result;
        }

        /// <summary>
        /// クォータニオンの内積
        /// </summary>
        public static float Dot(Quat q1, Quat q2)
        {
            return q1.X * q2.X + q1.Y * q2.Y + q1.Z * q2.Z + q1.W * q2.W;
        }

        /// <summary>
        /// 補完球面線形補完
        /// </summary>
        /// <param name="q1">任意のQuat</param>
        /// <param name="q2">任意のQuat</param>
        /// <param name="amount">補完度合い</param>
        public static Quat Slerp(Quat q1, Quat q2, float amount)
        {
            // q2 and -q2 are the same rotation. A negative dot means q2 lies on the far side, so
            // q2's weight is negated to interpolate along the shorter arc.
            float dot = q1.X * q2.X + q1.Y * q2.Y + q1.Z * q2.Z + q1.W * q2.W;
            bool neg = false;
            if (dot < 0)
            {
                neg = true;
                dot = -dot;
            }

            float invScale0, invScale1;

            // For nearly equal inputs sin(theta) is close to zero, so plain linear weights are
            // used instead of dividing by it.
            if (dot > 0.999999f)
            {
                invScale0 = 1.0f - amount;
                invScale1 = (neg) ? -amount : amount;
            }
            else
            {
                // Take q1 as the identity, q2 as (0,1,0,0) and amount 0.5. The dot is 0, theta is
                // π/2, invSin is 1 and both weights are sin(π/4) ≈ 0.7071. The result is (0,
                // 0.7071, 0, 0.7071), a quarter turn about Y; it is not renormalized.
                float theta = Mathf.Acos(dot);
                float invSin = 1.0f / Mathf.Sin(theta);
                invScale0 = Mathf.Sin((1.0f - amount) * theta) * invSin;
                invScale1 = (neg) ? -Mathf.Sin(amount * theta) * invSin : Mathf.Sin(amount * theta) * invSin;
            }

            Quat answer;
            answer.X = invScale0 * q1.X + invScale1 * q2.X;
            answer.Y = invScale0 * q1.Y + invScale1 * q2.Y;
            answer.Z = invScale0 * q1.Z + invScale1 * q2.Z;
            answer.W = invScale0 * q1.W + invScale1 * q2.W;
            return answer;
        }

        /// <summary>
        /// 補完線形補完
        /// </summary>
        /// <param name="q1">任意のQuat</param>
        /// <param name="q2">任意のQuat</param>
        /// <param name="amount">補完度合い</param>
        public static Quat Lerp(Quat q1, Quat q2, float amount)
        {
            float invAmount = 1.0f - amount;
            Quat answer = Quat.Identity;

            float dot = q1.X * q2.X + q1.Y * q2.Y + q1.Z * q2.Z + q1.W * q2.W;

            // As in Slerp, a negative dot flips q2's sign so the blend goes the short way round.
            if (dot >= 0.0f)
            {
                answer.X = (invAmount * q1.X) + (amount * q2.X);
                answer.Y = (invAmount * q1.Y) + (amount * q2.Y);
                answer.Z = (invAmount * q1.Z) + (amount * q2.Z);
                answer.W = (invAmount * q1.W) + (amount * q2.W);
            }
            else
            {
                answer.X = (invAmount * q1.X) - (amount * q2.X);
                answer.Y = (invAmount * q1.Y) - (amount * q2.Y);
                answer.Z = (invAmount * q1.Z) - (amount * q2.Z);
                answer.W = (invAmount * q1.W) - (amount * q2.W);
            }

            // A straight blend of two unit quaternions is shorter than 1, so it is rescaled. The
            // identity and (0,1,0,0) at 0.5 give (0,0.5,0,0.5), of length √0.5, which scales to
            // (0,0.7071,0,0.7071).
            float mag = (answer.X * answer.X) + (answer.Y * answer.Y) + (answer.Z * answer.Z) + (answer.W * answer.W);
            float invMag = 1.0f / Mathf.Sqrt(mag);

            answer.X *= invMag;
            answer.Y *= invMag;
            answer.Z *= invMag;
            answer.W *= invMag;
            return answer;
        }

        /// <summary>
        /// 2つのクォータニオンを合成
        /// </summary>
        public static Quat operator *(Quat q1, Quat q2)
        {
            // This is the Hamilton product q1·q2. The vector part is q1.xyz·q2.W + q2.xyz·q1.W
            // plus the cross product q1.xyz × q2.xyz, and W is q1.W·q2.W minus the dot of the
            // vector parts. Because of the cross term, q1 * q2 and q2 * q1 differ in general.
            Quat d;
            float x = q1.X, y = q1.Y, z = q1.Z, w = q1.W;
            float cx = q1.Y * q2.Z - q1.Z * q2.Y;
            float cy = q1.Z * q2.X - q1.X * q2.Z;
            float cz = q1.X * q2.Y - q1.Y * q2.X;
            float dot = q1.X * q2.X + q1.Y * q2.Y + q1.Z * q2.Z;
            d.X = x * q2.W + q2.X * w + cx;
            d.Y = y * q2.W + q2.Y * w + cy;
            d.Z = z * q2.W + q2.Z * w + cz;
            d.W = w * q2.W - dot;
            return d;
        }

        public static implicit operator Quat(UnityEngine.Quaternion q)
        {
            Quat d = _identity;
            d.X = q.x;
            d.Y = q.y;
            d.Z = q.z;
            d.W = q.w;
            return d;
        }
    }

}
