using System;

namespace SydeZa
{
//-----------------------------------------------------------------------
//	補間ツール
//-----------------------------------------------------------------------
/// <summary>
/// 補間ツール
/// </summary>
/// <remarks>
/// 補間の基底クラス。<br/>
/// 距離と補間幅から係数を算出する。
/// </remarks>
	public abstract class InterpFunc
	{
		protected InterpFunc()
		{
		}
	
		/// <param name="dT">距離</param>
		/// <returns>補間値</returns>
		public abstract float Calc( float dT );
		
		/// <param name="dU">u方向の距離</param>
		/// <param name="dV">v方向の距離</param>
		/// <returns>補間値</returns>
		public float CalcUV( float dU, float dV )
		{
			// Separable tensor-product weight. Each axis is evaluated independently.
			return Calc( dU ) * Calc( dV );
		}
		
		/// <param name="uv">補間距離</param>
		/// <returns>補間値</returns>
		public float CalcUV( Float2 uv )
		{
			return Calc( uv.X ) * Calc( uv.Y );
		}
	
		/// <param name="dU">u方向の距離</param>
		/// <param name="dV">v方向の距離</param>
		/// <param name="dW">w方向の距離</param>
		/// <returns>補間値</returns>
		public float CalcUVW( float dU, float dV, float dW )
		{
			return Calc( dU ) * Calc( dV ) * Calc( dW );
		}
	}
	
/// <summary>
/// 線形補間クラス
/// </summary>
/// <remarks>
/// (1 - |d|)を用いた線形補間を行う。<br/>
/// 補間幅は-1から1。
/// </remarks>
	public class LinearBSpline : InterpFunc
	{
		public LinearBSpline()
		{
		}
		
/// <summary>
/// LinearBSpline補間
/// </summary>
/// <param name="dT">特定点までの距離</param>
/// <returns>補間された値</returns>
		public override float Calc( float dT )
		{
			float abs = Math.Abs( dT );
			if ( abs > 1.0f )
				return 0.0f;
			return 1.0f - abs;
		}
	}
	
/// <summary>
/// 2次のBスプライン補間
/// </summary>
/// <remarks>
/// 補間幅は-1.5から1.5
/// </remarks>
	public class QuadraticBSpline : InterpFunc
	{
		public QuadraticBSpline()
		{
		}
		
/// <summary>
/// QuadraticBSpline補間
/// </summary>
/// <param name="dT">特定点までの距離</param>
/// <returns>補間された値</returns>
		public override float Calc( float dT )
		{
			float abs = Math.Abs( dT );
			float res;
			if ( abs >= 1.5f )
				res = 0.0f;
			else if ( abs < 0.5f )
				res = -abs * abs + 0.75f;
			else
				res = ( 4 * abs * abs - 12 * abs + 9 ) / 8;
			return res;
		}
	}

/// <summary>
/// ３次のBスプライン補間
/// </summary>
/// <remarks>
/// 補間幅は-2.0から2.0
/// </remarks>
	public class CubicBSpline : InterpFunc
	{
		public CubicBSpline()
		{
		}
	
/// <summary>
/// CubicBSpline補間
/// </summary>
/// <param name="dT">特定点までの距離</param>
/// <returns>補間された値</returns>
		public override float Calc( float dT )
		{
			float u = Math.Abs( dT );
			float res;
			if ( u > 2 )
				res = 0;
			else if ( u < 1 )
				res = ( 3 * u * u *u - 6 * u * u + 4) / 6;
			else
			{
				u -= 2;
				res = ( - u * u * u ) / 6;
			}
			return res;
		}
	}
	
/// <summary>
/// 微分されたCubicBSpline補間。
/// </summary>
/// <remarks>
/// 補間幅は-2.0から2.0
/// </remarks>
	public class CubicDerivateBSpline : InterpFunc
	{
		public CubicDerivateBSpline()
		{
		}
	
/// <summary>
/// CubicDerivateBSpline補間
/// </summary>
/// <param name="dT">特定点までの距離</param>
/// <returns>補間された値</returns>
		public override float Calc( float dT )
		{
			float u = Math.Abs( dT );
			float res;
			if ( u >= 2 )
				res = 0;
			else if ( u < 1 )
				res = ( 9 * u * u - 12 * u ) / 6;
			else
			{
				float v = u - 2;
				res = - v * v / 2;
			}
			if ( dT < 0 )
				res = -res;
			return res;
		}
	}
	
	public class CardinalSpline : InterpFunc
	{
		public CardinalSpline()
		{
		}
	
		/// <summary>
		/// Weight of a cardinal spline with tension 0.5 (Catmull-Rom). It is 1 at 0, and 0 at 1 and
		/// beyond 2.
		/// </summary>
		public override float Calc( float dT )
		{
			float tension = 0.5f;
			float u = Math.Abs( dT );
            int ui = (int)u;
            u -= ui;
            // u is measured back from the next integer knot; for example, dT 0.25 gives u 0.75.
            u = 1.0f - u;
            if ( ui > 1 )
                return 0.0f;
            if ( ui == 1 )
                return ( u * u * u - u * u ) * tension;
            return -2 * u * u * u + 3 * u * u + ( u * u * u - 2 * u * u + u ) * tension;
		}
	}
}
