/*
 * Samples a keyframed rotation at a frame. Outside the key span, CalcQuat returns the first or
 * last key's rotation. Inside it, CalcQuat finds the two keys around the frame, turns the frame's
 * position between them into a 0–1 fraction, reshapes that fraction with the later key's Bezier
 * easing, and slerps the two rotations.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa {
    public class QuatMotion {


        // 対象のキー群と現在のフレームから、その値を算出
        public static Quat CalcQuat( float frame, List<QuatKey> keys )
        {
            int n = keys.Count;

            // 範囲外なら、始端・終端の値を返す
            if( keys[0].Frame >= frame )
            {
                return keys[0].Value;
            }
            else if( keys[n-1].Frame <= frame )
            {
                return keys[n-1].Value;
            }

            // 線形検索の開始場所となりうる要素
            float t = ( frame - keys[0].Frame ) / ( keys[n-1].Frame - keys[0].Frame );
            int current = Mathf.Min( n-1, (int)( n * t ) );

            // 線形検索
            if( keys[current].Frame < frame )
            {
                for( ; current < n ; ++current )
                    if( keys[current+1].Frame > frame )
                        break;
            }
            else
            {
                // Steps back until the previous key lies before the frame, then moves onto it so
                // current is the left key of the segment; in the example, key 1 at frame 10 is
                // below 15, so current becomes 1.
                for( ; current > 0 ; --current )
                    if( keys[current-1].Frame < frame )
                    {
                        --current;
                        break;
                    }
            }

            // 位置から、「割合」を決定しておく。 p0 ～ p1 への割合が、time になる。
            float start_frame = keys[current].Frame;
            float end_frame = keys[current+1].Frame;
            // In the example, t2 = (15 - 10) / (20 - 10) = 0.5 before easing.
            float t2 = ( frame - start_frame ) / ( end_frame - start_frame );

            var p0 = keys[current].Value;
            var p1 = keys[current+1].Value;

            // 補間
            float rate = keys[current+1].interpQ.GetInterpValue( t2 );
            return Quat.Slerp( p0, p1, rate );
        }

        /// <summary>
        /// Easing curve whose x is the input fraction and whose y is the output fraction.
        /// </summary>
        public struct InterpParam
        {
            public float ax;
            public float ay;
            public float bx;
            public float by;

            // 制御点で囲まれた部分のY値を返す。
            public float GetInterpValue( float interp )
            {
                // ニュートン法でX→tのテーブルを引く
                float t = Mathf.Clamp( interp, 0.0f, 1.0f );
                // Newton's method solves fx(t) = interp, with each step clamped to ±1; it stops
                // once a step is at most 0.001 or is NaN.
                float d;
                do
                {
                    d = -( fx( t ) - interp ) / dfx( t );
                    if( float.IsNaN( d ) ) break;
                    t += Mathf.Clamp( d, -1.0f, 1.0f );
                } while( (Mathf.Abs( d ) > 0.001f )	);

                // Xをつかって、Yを返す
                return Mathf.Clamp( fy( t ), 0.0f, 1.0f );
            }

            // ベジェ曲線の公式
            // P0=(0,0)
            // P1=(ax,ay)
            // P2=(bx,by)
            // P3=(1,1)
            private float fy( float t )
            {
                return
                    3.0f * ( 1.0f - t ) * ( 1.0f - t ) * t * ay
                    +3.0f * ( 1.0f - t ) * t * t * by
                    +t * t * t;
            }

            // 残りの２つは、ｔについてできている。全部混ぜたら３次関数ができる記述方法だ。
            private float fx( float t )
            {
                return
                    3.0f * ( 1.0f - t ) * ( 1.0f - t ) * t * ax
                    +3.0f * ( 1.0f - t ) * t * t * bx
                    +t * t * t;
            }

            /// <summary>
            /// The derivative of fx with respect to t, used as the Newton slope.
            /// </summary>
            private float dfx( float t )
            {
                return
                    -6.0f * ( 1.0f - t ) * t * ax
                    +3.0f * ( 1.0f - t ) * ( 1.0f - t ) * ax
                    -3.0f * t * t * bx
                    +6.0f * ( 1.0f - t ) * t * bx
                    +3.0f * t * t;
            }
        }

        public class Key
        {
            public float Frame;
        }

        public class QuatKey : Key
        {
            public Quat Value;
            public InterpParam interpQ;

            /// <summary>
            /// With ax equal to ay and bx equal to by, fx and fy are the same function, so the
            /// easing returns its input within the Newton tolerance and the slerp runs linearly.
            /// </summary>
            public QuatKey( Quat q, float f )
            {
                Value = q;
                Frame = f;
                
                float a = 0.157f;
                float b = 0.8425f;
                interpQ.ax = a;
                interpQ.ay = a;
                interpQ.bx = b;
                interpQ.by = b;
            }

            public QuatKey( Quat q, float f, float Q_ax, float Q_ay, float Q_bx, float Q_by )
            {
                Value = q;
                Frame = f;

                interpQ.ax = Q_ax;
                interpQ.ay = Q_ay;
                interpQ.bx = Q_bx;
                interpQ.by = Q_by;
            }
        }

    }
}
