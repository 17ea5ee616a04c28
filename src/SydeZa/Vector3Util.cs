/*
 * Static helpers on Float3: component access by index, angles between vectors, segment, ray and
 * path geometry, Euler-angle continuity, grid snapping, random vectors and array conversions to
 * and from Unity types. ToSimpleString writes three space-separated invariant numbers, and
 * TryParse reads them back through Set, one component at a time. The only shared state is the
 * Random instance behind Rand.
 */
using System;
using System.Linq;
using System.Globalization;
using UnityEngine;

#pragma warning disable 0660,0661
namespace SydeZa
{
    /// <summary>
    /// Vector3関係。
    /// </summary>
    public class Vector3Util
    {
        /// <summary>
        /// Created once, so successive Rand calls draw from one sequence instead of a new generator
        /// each time.
        /// </summary>
        static System.Random s_rand = new System.Random();

        /// <summary>
        /// X,Y,Z の要素番号から要素を返します。
        /// </summary>
        /// <param name="xyz">X:0 Y:1 Z:2</param>
        /// <returns>対象要素</returns>
        public static float Get(int xyz, Float3 p)
        {
            // Indexes 0, 1 and 2 map to X, Y and Z; any other index yields 0.
            switch (xyz)
            {
                case 0: return p.X;
                case 1: return p.Y;
                case 2: return p.Z;
                default: return 0;
            }
        }

        /// <summary>
        /// X,Y,Z の要素番号に指定された要素へ値を設定します
        /// </summary>
        /// <param name="xyz">X:0 Y:1 Z:2</param>
        /// <param name="val">対象Vector3</param>
        public static void Set(int xyz, ref Float3 p, float val)
        {
            // p is passed by ref, so the caller's variable changes; an index outside 0 to 2 leaves
            // it as it was.
            switch (xyz)
            {
                case 0: p.X = val; break;
                case 1: p.Y = val; break;
                case 2: p.Z = val; break;
            }
        }

        /// <summary>
        /// Vector3のZ軸を反転させます
        /// </summary>
        public static Float3 InvertZ(Float3 v)
        {
            // v is a copy, so only the returned value has Z negated: (1,2,3) becomes (1,2,−3).
            v.Z = -v.Z;
            return v;
        }

        /// <summary>
        /// Vector3がNaNかInfinityかどうかを判定する
        /// </summary>
        /// <param name="v">判定対象</param>
        /// <returns>無効ならtrue, 問題ないならfalse</returns>
        public static bool IsInvalid(Float3 v)
        {
            return FloatUtil.IsInvalid(v.X) || FloatUtil.IsInvalid(v.Y) || FloatUtil.IsInvalid(v.Z);
        }
        /// <summary>
        /// 2vectorのcos値から角度（度数法）を計算します
        /// </summary>
        /// <param name="a">比較元</param>
        /// <param name="b">比較対象</param>
        /// <returns>角度</returns>
        public static float Get2VectorAngle(Float3 a, Float3 b)
        {
            // The dot product is a cosine only when a and b are unit length; their lengths are not
            // divided out here.
            float angle = FloatUtil.acosf(Float3.Dot(a, b)) * Mathf.Rad2Deg;
            return angle;
        }

        /// <summary>
        /// 2vectorのcos値から角度（度数法）を計算します
        /// </summary>
        /// <param name="a">比較元</param>
        /// <param name="b">比較対象</param>
        /// <param name="up">angle符号を計算するのに使う基準vector</param>
        /// <returns>角度</returns>
        public static float Get2VectorAngle(Float3 a, Float3 b, Float3 up)
        {
            float angle = FloatUtil.acosf(Float3.Dot(a, b)) * Mathf.Rad2Deg;
            // The sign comes from whether a × b points against up. With a (1,0,0), b (0,0,1) and
            // up (0,1,0), a × b is (0,−1,0), which dots with up to −1, so 90 becomes −90. Angles
            // of at most 0.000001 are never negated.
            if (angle > 0.000001f && Float3.Dot(up, Float3.Cross(a, b)) < 0)
            {
                angle = -angle;
            }
            return angle;
        }

        /// <summary>
        /// float配列からベクトルを生成します.
        /// </summary>
        /// <param name="array">配列</param>
        /// <param name="idx">配列のXが始まる位置</param>
        /// <returns>変換済みVector3</returns>
        public static Float3 GetVector3FromFloatArray(float[] array, int idx)
        {
            Float3 v = Float3.Zero;
            // idx counts floats, not vectors, so the second vector of a packed array starts at idx
            // 3.
            v.X = array[idx];
            v.Y = array[idx + 1];
            v.Z = array[idx + 2];
            return v;
        }

        /// <summary>
        /// VectorArrayからそれと同等のFloat3配列を返します.
        /// 文字列化はこれを通してしています.
        /// </summary>
        /// <param name="array">コピー元の配列</param>
        /// <returns>コピー済みFloat3配列</returns>
        public static Float3[] GetFloat3FromVector3Array(Vector3[] array)
        {
            int size = array.Length;
            Float3[] ret = new Float3[size];
            for (int i = 0; i < size; ++i)
            {
                ret[i] = (Float3)array[i];
            }
            return ret;
        }

        /// <summary>
        /// ジンバルロックを回避した回転角の取得
        /// </summary>
        /// <param name="prev">前回の回転角</param>
        /// <param name="cur">今回の回転角</param>
        /// <returns>回転角</returns>
        public static Float3 RotationGimbalAvoid(Float3 prev, Float3 cur)
        {
           Float3 d = Float3.Zero;

            // DifAngle is applied to each axis, and the results are added to prev at the end, so
            // the returned angles follow on from prev rather than from cur's raw values.
            d.X = FloatUtil.DifAngle(prev.X, cur.X);
            d.Y = FloatUtil.DifAngle(prev.Y, cur.Y);
            d.Z = FloatUtil.DifAngle(prev.Z, cur.Z);

            // x が 90 度を超えた場合
            if (d.X > 90f)
            {
                // 半回転解する
                cur.X = -180f + cur.X;
                // Together with the X line above, this rewrites cur as (cur.X − 180, 180 − cur.Y,
                // cur.Z − 180) when the X difference passes 90 degrees, and recomputes all three
                // differences. For example, cur (100, 30, 10) becomes (−80, 150, −170).
                cur.Y = 180f - cur.Y;
                cur.Z = -180f + cur.Z;
                d.X = FloatUtil.DifAngle(prev.X, cur.X);
                d.Y = FloatUtil.DifAngle(prev.Y, cur.Y);
                d.Z = FloatUtil.DifAngle(prev.Z, cur.Z);
            }
            else if (d.X < -90f)
            {
                // 半回転解する
                cur.X = -180f + cur.X;
                // The same rewrite applies when the X difference falls below −90 degrees.
                cur.Y = 180f - cur.Y;
                cur.Z = -180f + cur.Z;
                d.X = FloatUtil.DifAngle(prev.X, cur.X);
                d.Y = FloatUtil.DifAngle(prev.Y, cur.Y);
                d.Z = FloatUtil.DifAngle(prev.Z, cur.Z);
            }
      
            return prev + d;
        }

        /// <summary>
        /// ジンバルロックを回避した回転角の取得（シンプル版）
        /// </summary>
        /// <param name="prev">前回の回転角</param>
        /// <param name="cur">今回の回転角</param>
        /// <returns>回転角</returns>
        public static Float3 RotationGimbalAvoidSimple(Float3 prev, Float3 cur)
        {
            Float3 d = Float3.Zero;
            // Only the per-axis differences are taken, with no half-turn rewrite of cur.
            d.X = FloatUtil.DifAngle(prev.X, cur.X);
            d.Y = FloatUtil.DifAngle(prev.Y, cur.Y);
            d.Z = FloatUtil.DifAngle(prev.Z, cur.Z);
            return prev + d;
        }

        /// <summary>
        /// 方向ベクトルからY軸の回転角度を求める.
        /// 前ベクトルを原点としてY軸を向く時に回転度は0
        /// </summary>
        public static float GetDirToRotY(Float3 dir)
        {
            // A direction with near-zero X is decided by Z alone: (0,0,−1) and a Z of 0 give 0,
            // and any positive Z gives −180.
            if (Mathf.Abs(dir.X) <= 0.0001f)
            {
                if (dir.Z <= 0)
                {
                    return 0;
                }
                else
                {
                    return -180;
                }
            }
            return Mathf.Rad2Deg * FloatUtil.atan2f(-dir.X, -dir.Z);
        }

        /// <summary>
        /// 線形補完を行う.
        /// </summary>
        public static void InterpolationVertex(ref Float3 inAns, ref Float3 inV0, ref Float3 inV1, float fW)
        {
            // inV1 is added as an offset scaled by fW, not used as an end point: inV0 (1,0,0),
            // inV1 (2,0,0) and fW 0.5 give (2,0,0).
            inAns = inV1 * fW + inV0;
        }

        /// <summary>
        /// 線型上の任意の位置を求める
        /// </summary>
        public static float DistanceLineAndPoint(ref Float3 inPoint, ref Float3 inV0, ref Float3 inV1)
        {
            // Returns the parameter t of the point's projection onto the line inV0 + t·inV1, that
            // is dot(point − inV0, inV1) / |inV1|², not a distance. With inV0 at the origin, inV1
            // (2,0,0) and point (1,5,0), it returns 2/4 = 0.5.
            return (((inPoint.X - inV0.X) * inV1.X) +
                    ((inPoint.Y - inV0.Y) * inV1.Y) +
                    ((inPoint.Z - inV0.Z) * inV1.Z)) /
                    ((inV1.X * inV1.X) +
                    (inV1.Y * inV1.Y) +
                    (inV1.Z * inV1.Z));
        }

        /// <summary>
        /// 線型上の任意の位置を求める
        /// </summary>
        public static float DistanceLineAndPoint(Float3 inPoint, Float3 inV0, Float3 inV1)
        {
            // Same formula as the ref overload, which reads its arguments in place without copying
            // them; neither overload writes to them.
            return (((inPoint.X - inV0.X) * inV1.X) +
                    ((inPoint.Y - inV0.Y) * inV1.Y) +
                    ((inPoint.Z - inV0.Z) * inV1.Z)) /
                    ((inV1.X * inV1.X) +
                    (inV1.Y * inV1.Y) +
                    (inV1.Z * inV1.Z));
        }

        /// <summary>
        /// 2つの線分の最近接点を求めるプログラム（３次元直線）
        /// </summary>
        public static bool CalcLineToLine(
         Float3 i_vecL0Start, Float3 i_vecL0End
        , Float3 i_vecL1Start, Float3 i_vecL1End
        , out Float3 o_vecRet0, out Float3 o_vecRet1)
        {

            // Each segment is c + t·v, with t from 0 at its start to 1 at its end. The closest
            // points of the two infinite lines are found first, then each t is clamped to its own
            // segment independently by picking an end point.
            Float3 c0 = i_vecL0Start;
            Float3 v0 = i_vecL0End - i_vecL0Start;

            Float3 c1 = i_vecL1Start;
            Float3 v1 = i_vecL1End - i_vecL1Start;

            Float3 w0 = c0 - c1;

            float d1 = Float3.Dot(w0, v0);
            float d2 = Float3.Dot(w0, v1);

            float a = Float3.Dot(v0, v0);
            float b = Float3.Dot(v1, v1);
            float c = Float3.Dot(v0, v1);

            // divi is |v0|²|v1|² − (v0·v1)², which is zero when the segments are parallel or
            // either has zero length.
            float divi = a * b - c * c;


            if (divi != 0)
            {
                // L0 from (0,0,0) to (2,0,0) and L1 from (1,−1,1) to (1,1,1) give d1 −2, d2 2, a
                // and b 4, c 0 and divi 16. Then t0 and t1 are both 0.5, so the points are (1,0,0)
                // and (1,0,1).
                float t0 = (d2 * c - d1 * b) / divi;
                float t1 = (d2 * a - d1 * c) / divi;

                Float3 Ans0 = c0 + v0 * t0;
                Float3 Ans1 = c1 + v1 * t1;

                if (t0 < 0)
                {
                    if (t1 < 0)
                    {
                        o_vecRet0 = c0;
                        o_vecRet1 = c1;
                    }
                    else if (1 < t1)
                    {
                        o_vecRet0 = c0;
                        o_vecRet1 = c1 + v1;
                    }
                    else
                    {
                        o_vecRet0 = c0;
                        o_vecRet1 = Ans1;
                    }
                }
                else if (1 < t0)
                {
                    if (t1 < 0)
                    {
                        o_vecRet0 = c0 + v0;
                        o_vecRet1 = c1;
                    }
                    else if (1 < t1)
                    {
                        o_vecRet0 = c0 + v0;
                        o_vecRet1 = c1 + v1;
                    }
                    else
                    {
                        o_vecRet0 = c0 + v0;
                        o_vecRet1 = Ans1;
                    }
                }
                else
                {
                    if (t1 < 0)
                    {
                        o_vecRet0 = Ans0;
                        o_vecRet1 = c1;
                    }
                    else if (1 < t1)
                    {
                        o_vecRet0 = Ans0;
                        o_vecRet1 = c1 + v1;
                    }
                    else
                    {
                        o_vecRet0 = Ans0;
                        o_vecRet1 = Ans1;
                    }
                }
            }
            else
            {
                // In the parallel case c0 is projected onto L1 to get t1. Below 0, L0's end c0 +
                // v0 is paired with L1's start; above 1, c0 is paired with L1's end; otherwise c0
                // is paired with its projection.
                float t1 = d2 / b;
                Float3 Ans1 = c1 + v1 * t1;

                if (t1 < 0)
                {
                    o_vecRet0 = c0 + v0;
                    o_vecRet1 = c1;
                }
                else if (1 < t1)
                {
                    o_vecRet0 = c0;
                    o_vecRet1 = c1 + v1;
                }
                else
                {
                    o_vecRet0 = c0;
                    o_vecRet1 = Ans1;
                }
            }

            return true;
        }

        /// <summary>
        /// グリッド単位でそろえる
        /// </summary>
        public static Float3 AlignGrid(Float3 val, float grid)
        {
            val.X = FloatUtil.AlignGrid(val.X, grid);
            val.Y = FloatUtil.AlignGrid(val.Y, grid);
            val.Z = FloatUtil.AlignGrid(val.Z, grid);
            return val;
        }

        /// <summary>
        /// ランダムベクトルの作成
        /// </summary>
        public static Float3 Rand()
        {
            Float3 v = Float3.Zero;
            // NextDouble lies in [0, 1), so each component falls in [−1, 1). The vector lies
            // inside a cube and is not normalized.
            v.X = 2 * (float)s_rand.NextDouble() - 1;
            v.Y = 2 * (float)s_rand.NextDouble() - 1;
            v.Z = 2 * (float)s_rand.NextDouble() - 1;
            return v;
        }

        public static bool TryParse(string str, ref Float3 val)
        {
            if (str != null)
            {
                // Splitting on both space and comma means "1, 2, 3" produces empty entries and
                // fails the count of 3. Numbers are read in the invariant culture, as
                // ToSimpleString writes them.
                string[] strs = str.Split(new char[] { ' ', ',' });

                // A null string, or any count of pieces other than 3, returns false and leaves val
                // as it was.
                if (strs.Length == 3)
                {
                    float v;
                    for (int i = 0; i < 3; ++i)
                    {
                        if (float.TryParse(strs[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        {
                            // Components are written as they are parsed, so "1 x 3" sets X to 1
                            // before returning false.
                            Set(i, ref val, v);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// パスの任意の位置を求める
        /// </summary>
        /// <param name="aPoint">パス</param>
        /// <param name="fPos">補完率</param>
        public static Float3 GetLinePosition(Float3[] aPoint, float fPos)
        {
            // Paths with fewer than two points return zero. fPos is a distance along the path,
            // not a 0 to 1 ratio.
            if (aPoint.Length < 2)
            {
                return Float3.Zero;
            }

            if (fPos < 0)
            {
                return aPoint[0];
            }

            // Each segment's length is subtracted from fPos until fPos falls inside one. For
            // points (0,0,0), (2,0,0) and (2,3,0) with fPos 3, the first length of 2 leaves 1, and
            // 1 is below 3, so the result is (2,1,0). With the strict test, a zero-length segment
            // is never entered or normalized.
            for (int i = 0; i < aPoint.Length - 1; ++i)
            {
                if (fPos < (aPoint[i] - aPoint[i + 1]).Length())
                {
                    Float3 vDir = aPoint[i + 1] - aPoint[i];
                    vDir.Normalize();
                    return aPoint[i] + (vDir * fPos);
                }
                fPos -= (aPoint[i] - aPoint[i + 1]).Length();
            }

            // An fPos at or beyond the total length returns the last point.
            return aPoint[aPoint.Length - 1];
        }

        /// <summary>
        /// 線上の点上の距離を求める
        /// </summary>
        public static float GetDistanceLinePoint(Float3 point, Float3 linePos, Float3 lineDir, out float lineDot)
        {
            Float3 d = point - linePos;
            // Dividing twice by the length gives the projection parameter, which is clamped to
            // [0, 1] and returned through lineDot.
            float length = lineDir.Length();
            // With linePos at the origin and lineDir (4,0,0), point (2,3,0) gives dot 0.5,
            // pointOnLine (2,0,0) and distance 3. Point (6,1,0) gives 1.5, which is clamped to 1,
            // so the distance is √5.
            float dot = Mathf.Max(0f, Mathf.Min(1f, Float3.Dot(lineDir / length, d) / length));
            lineDot = dot;
            Float3 pointOnLine = linePos + lineDir * dot;
            float distance = (point - pointOnLine).Length();
            return distance;
        }

        /// <summary>
        /// レイ上の点との距離を求める
        /// </summary>
        public static float GetDistanceRayPoint(Float3 point, Float3 rayPos, Float3 rayDir)
        {
            Float3 d = point - rayPos;
            // rayDir is not divided by its length, so the projection is exact only for a unit
            // rayDir. The parameter is not clamped, so rayDir (1,0,0) and point (−3,4,0) give
            // parallelLength −3 and distance 4.
            float parallelLength = Float3.Dot(rayDir, d);
            Float3 pointOnRay = rayPos + rayDir * parallelLength;
            float realLength = (point - pointOnRay).Length();
            return realLength;
        }

        /// <summary>
        /// 直線から線幅を作って表示をする
        /// </summary>
        public static Float3[] MakeBoldLine(float bold, Float3[] path)
        {
            int pLength = path.Length;

            // Each path point yields two outputs: index 2i on one side and 2i + 1 on the other.
            Float3[] Result = new Float3[pLength * 2];

            for (int i = 0; i < pLength; ++i)
            {
                Float3 mov = GetNextPointDir(i, path);
                // The offset is perpendicular to both the step direction and Float3.Up, and it is
                // normalized so that bold is the exact distance.
                Float3 plus = Float3.Cross(mov, Float3.Up);
                plus.Normalize();
                Result[i * 2] = path[i] + plus * bold;
                Result[i * 2 + 1] = path[i] - plus * bold;
            }

            return Result;
        }
        /// <summary>
        /// Returns the step to the next point, or for the last point the step from the one before.
        /// At the last index the path needs at least two points.
        /// </summary>
        public static Float3 GetNextPointDir(int i, Float3[] path)
        {
            int pLength = path.Length;
            // 現在地点によって次Point、前Pointで処理を変えて方向を求める
            if (i < pLength - 1)
            {
                return path[i + 1] - path[i];
            }
            else
            {
                return path[i] - path[i - 1];
            }
        }

        /// <summary>
        /// float配列からVector3変換
        /// </summary>
        /// <param name="array">配列</param>
        /// <returns>Vector3[]変換済み</returns>
        public static Float3[] ConvertVector3(float[] array)
        {
            if (array == null)
            {
                return null;
            }
            // Length / 3 truncates, so 7 floats give 2 vectors and the seventh float is ignored.
            Float3[] ret = new Float3[array.Length / 3];

            int size = ret.Length;
            for (int i = 0; i < size; ++i)
            {
                ret[i].X = array[i * 3];
                ret[i].Y = array[i * 3 + 1];
                ret[i].Z = array[i * 3 + 2];
            }
            return ret;
        }

        public static Vector3[] ConvertVector3(Float3[] array)
        {
            if (array == null)
            {
                return null;
            }

            Vector3[] ret = new Vector3[array.Length];

            int size = ret.Length;
            for (int i = 0; i < size; ++i)
            {
                ret[i] = array[i].vector3;
            }
            return ret;
        }

        public static Float3[] ConvertFloat3(Vector3[] array)
        {
            if (array == null)
            {
                return null;
            }

            Float3[] ret = new Float3[array.Length];

            int size = ret.Length;
            for (int i = 0; i < size; ++i)
            {
                ret[i] = (Float3)array[i];
            }
            return ret;
        }

        /// <summary>
        /// Rewrites in place: (x, y, z) becomes (x, z, −y), so (1,2,3) becomes (1,3,−2).
        /// </summary>
        public static void ConvertZUp(Float3[] array)
        {
            int size = array.Length;
            for (int i = 0; i < size; ++i)
            {
                float y = array[i].Y;
                float z = array[i].Z;
                array[i].Y = z;
                array[i].Z = -y;
            }
        }

        /// <summary>
        /// ベクトルを制限する.
        /// </summary>
        /// <param name="pAns">制限適応後のベクトル</param>
        /// <param name="inVec">制限前のベクトル</param>
        /// <param name="inBase">基準方向</param>
        /// <param name="fCos">逸脱余弦角度</param>
        /// <returns>制限前ベクトルの大きさ</returns>
        public static float ConstraintVectorAngle(out Float3 pAns, Float3 inVec, Float3 inBase, float fCos)
        {
            // fCos is the cosine of the largest angle allowed from inBase. inBase must be unit
            // length for the dot product below to be a cosine.
            Float3 Dir = inVec;
            float fMgn = Dir.Length();
            Dir.Normalize();

            float fSimple = Float3.Dot(inBase, Dir);
            // Outside the cone, the answer is placed on the cone's edge, built from inRotY, the
            // part of the vector perpendicular to inBase. With inBase (0,1,0), inVec (3,0,0) and
            // fCos 0.5, fSimple is 0, inRotY is (1,0,0), pAns is 0.5·inBase + fSin·(1,0,0), and 3
            // is returned.
            if (fSimple < fCos)
            {
                Float3 inRotY = Dir - fSimple * inBase;
                inRotY.Normalize();

                float fSin = FloatUtil.CalcSinFromCos(fCos);
                pAns = fCos * inBase + fSin * inRotY;
            }
            else
            {
                // Inside the cone, pAns is the normalized vector rather than inVec; the vector's
                // length survives only in the return value.
                pAns = Dir;
            }

            return fMgn;
        }

        public static string ToSimpleString(Float3 v)
        {
            // Written in the invariant culture, so the decimal separator is never a comma, which
            // TryParse would split on.
            return v.X.ToString(CultureInfo.InvariantCulture) + " " + v.Y.ToString(CultureInfo.InvariantCulture) + " " + v.Z.ToString(CultureInfo.InvariantCulture);
        }
    }
}
