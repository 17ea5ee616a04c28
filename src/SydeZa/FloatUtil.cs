/*
 * Gathers stateless float helpers: clamping, wrapping angles into fixed ranges, signed angle
 * differences, falloff curves, blending and stepping toward a target, grid snapping, and float
 * wrappers over System.Math trigonometry with domain guards. The cosine-rule helpers chain through
 * sqrtf.
 */
using System;
using UnityEngine;

namespace SydeZa
{

    public class FloatUtil
    {
        public const float MATH_PI = 3.1415927f;
        public const float MATH_2PI = 6.2831855f;

        public const float MATH_TORAD = 0.017453292f;
        public const float MATH_TODEG = 57.295776f;

        public FloatUtil()
        {
        }

        #region Common.

        /// <summary>
        /// Applies the lower bound first, so when min exceeds max the result is max: Clamp(5, 10,
        /// 2) gives Max(5, 10) = 10, then Min(10, 2) = 2.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Adds or subtracts whole turns until the angle lies within [-π, π]; for example, 4
        /// becomes 4 - 2π ≈ -2.28. The loop takes one pass per turn, so far-off inputs take longer.
        /// </summary>
        public static float LimitRadian(float fAng)
        {
            for (; fAng < -MATH_PI; fAng += MATH_2PI) ;
            for (; fAng > MATH_PI; fAng -= MATH_2PI) ;

            return fAng;
        }

        public static float LimitRadian2(float fAng)
        {
            for (; fAng < 0; fAng += FloatUtil.MATH_2PI) ;
            for (; fAng > FloatUtil.MATH_2PI; fAng -= FloatUtil.MATH_2PI) ;

            return fAng;
        }

        /// <summary>
        /// Uses the same wrapping in degrees, into [-180, 180]: 370 becomes 10 and -190 becomes
        /// 170.
        /// </summary>
        public static float LimitAngle(float fAng)
        {
            for (; fAng < -180.0f; fAng += 360.0f) ;
            for (; fAng > 180.0f; fAng -= 360.0f) ;

            return fAng;
        }

        public static float LimitAngle2(float fAng)
        {
            for (; fAng < 0.0f; fAng += 360.0f) ;
            for (; fAng > 360.0f; fAng -= 360.0f) ;

            return fAng;
        }

        public static bool IsInvalid(float val)
        {
            return (float.IsInfinity(val) || float.IsNaN(val));
        }

        /// <summary>
        /// Returns the signed shortest turn from a to b by shifting a by whole turns when the raw
        /// gap exceeds 180. For a = 350 and b = 10 the gap is 340, cnt = (int)(520 / 360) = 1, a
        /// becomes -10, and the result is 20; swapping the arguments gives -20.
        /// </summary>
        public static float DifAngle(float a, float b)
        {
            float ang = Math.Abs(b - a);
            if (ang > 180)
            {
                if (a < b)
                {
                    int cnt = (int)((b - a + 180) / 360);
                    a += 360.0f * cnt;
                }
                else
                {
                    int cnt = (int)((a - b + 180) / 360);
                    a -= 360.0f * cnt;
                }
            }
            return (b - a);
        }

        // hermite
        public static float ZeroHermite(float fParam)
        {
            // Gives a smooth falloff that is 1 at 0, 0 at ±1 and 0 outside that range; at 0.5 it
            // gives 1 - 0.75 + 0.25 = 0.5.
            fParam = Math.Abs(fParam);
            if (fParam > 1) return 0.0f;
            return 1.0f - 3.0f * fParam * fParam + 2.0f * fParam * fParam * fParam;
        }

        // linear
        public static float Linear(float fParam)
        {
            fParam = Math.Abs(fParam);
            if (fParam > 1) return 0.0f;
            return 1.0f - fParam;
        }

        public static void Lerp(ref float cur, float dest, float blendRatio)
        {
            cur = cur * (1.0f - blendRatio) + dest * blendRatio;
        }


        public static float Lerp(float cur, float dest, float blendRatio)
        {
            return cur * (1.0f - blendRatio) + dest * blendRatio;
        }

        /// <summary>
        /// Moves val toward zero by att without crossing zero: val = -5 with att = 2 gives -5 -
        /// (-1) * 2 = -3, and any att ≥ |val| gives 0.
        /// </summary>
        public static float Attenuation(float val, float att)
        {
            if (att < Math.Abs(val))
            {
                return val - (float)Math.Sign(val) * att;
            }
            else
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Steps cur by near toward dest and snaps to dest once it is within near; cur = 0, dest =
        /// 1, near = 0.3 gives 0.3.
        /// </summary>
        public static float ToNear(float cur, float dest, float near)
        {
            if (Math.Abs(cur - dest) < near)
            {
                return dest;
            }
            else
            {
                if (cur < dest) return cur + near;
                else return cur - near;
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of grid, with halves going away from zero, by offsetting
        /// half a cell before the truncating int cast. On grid 5, 7 gives (int)1.9 = 1, so 5, and
        /// -7 gives (int)-1.9 = -1, so -5.
        /// </summary>
        public static float AlignGrid(float val, float grid)
        {
            if (val > 0)
            {
                int cnt = (int)((val + grid * 0.5) / grid);
                return (cnt * grid);
            }
            else
            {
                int cnt = (int)((val - grid * 0.5) / grid);
                return (cnt * grid);
            }
        }

        #endregion

        public static float sinf(float fSin)
        {
            return (float)Math.Sin(fSin);
        }

        public static float cosf(float fCos)
        {
            return (float)Math.Cos(fCos);
        }

        /// <summary>
        /// Inputs at or beyond ±1 return the end of the arcsine range directly, so a value rounded
        /// just past 1 yields ±π/2 instead of NaN.
        /// </summary>
        public static float asinf(float fSin)
        {
            if (fSin >= 1.0f) return FloatUtil.MATH_PI * 0.5f;
            if (fSin <= -1.0f) return -FloatUtil.MATH_PI * 0.5f;
            return (float)Math.Asin(fSin);
        }

        public static float acosf(float fCos)
        {
            if (fCos >= 1.0f) return 0.0f;
            if (fCos <= -1.0f) return FloatUtil.MATH_PI;
            return (float)Math.Acos(fCos);
        }

        public static float sqrtf(float val)
        {
            return (float)Math.Sqrt(val);
        }

        public static float atanf(float fTan)
        {
            return (float)Math.Atan(fTan);
        }

        public static float atan2f(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        /// <summary>
        /// Applies the law of cosines, returning the cosine of the angle opposite side fA; sides
        /// (5, 3, 4) give (9 + 16 - 25) / 24 = 0.
        /// </summary>
        public static float CalcCosineRule(float fA, float fB, float fC)
        {
            return (fB * fB + fC * fC - fA * fA) / (2.0f * fB * fC);
        }

        public static float CalcSinFromCos(float fCos)
        {
            return sqrtf(1.0f - fCos * fCos);
        }

        /// <summary>
        /// The expression sqrt(1 - x²) is the same whichever of sine or cosine is known, so this
        /// reuses CalcSinFromCos.
        /// </summary>
        internal static float CalcCosFromSin(float fSin)
        {
            return CalcSinFromCos(fSin);
        }
    }
}
