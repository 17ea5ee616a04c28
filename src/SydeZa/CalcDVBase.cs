/*
 * Computes per-vertex depth vectors for a Patch. CalcDVBase gives no-op Init and Calc hooks plus a
 * shared normalize step. The two subclasses sum the cross products of consecutive positions around
 * each polygon's loop and add that sum onto every vertex the polygon uses. They differ only at the
 * end: one normalizes to unit length, the other divides by the square root of the length.
 */
using System;

namespace SydeZa
{
//-----------------------------------------------------------------------
//	法線計算ツール
//-----------------------------------------------------------------------
	public class CalcDVBase
	{
		public CalcDVBase()
		{}

		public virtual void Init() {}
		public virtual void Calc( ref Patch patch ) {}
		
		public void NormalizeDepthVector( ref Patch patch )
		{
			int l = patch.Normals.Length;
			for ( int i = 0 ; i < l ; ++i )
				patch.Normals[i].Normalize();
		}
	}
	
	class CalcDVNewell : CalcDVBase
	{
		public CalcDVNewell()
		{}
		
		public override void Calc( ref Patch patch )
		{
			// 一時デプスベクトルの初期化
			int l = patch.Normals.Length;
			// Zeroing is required because the loop below only adds into Normals.
			for ( int i = 0 ; i < l ; ++i )
				patch.Normals[i] = Float3.Zero;			

			Float3[] v = patch.Positions;
			// PositionIndex lists each face's vertex indices back to back; i_base is where face i
			// starts and advances by that face's FaceVertNum.
			int i_base = 0;
			for ( int i = 0 ; i < patch.PolygonNum ; ++i )
			{
				int num = patch.FaceVertNum[i];

				// 外積計算( 1 - 0 )
				Float3 cross, cross2;
				// Starts with the closing edge (last vertex, first vertex) so the loop covers
				// every edge once; for a triangle the pairs are (2,0), then (0,1) and (1,2).
				int index0 = patch.PositionIndex[i_base + num-1];
				int index1 = patch.PositionIndex[i_base + 0];
				Float3.Cross( ref v[index0], ref v[index1], out cross );
				
				// 外積計算( 2 - 1 ), ( 3 - 2 ) ...
				for ( int j = 0 ; j < num - 1 ; ++j )
				{
					index0 = patch.PositionIndex[i_base + j];
					index1 = patch.PositionIndex[i_base + j + 1];
					Float3.Cross( ref patch.Positions[index0],
					              ref patch.Positions[index1],
					              out cross2 );
					cross += cross2;
				}
				
				// デプスベクトル蓄積
				for ( int j = 0 ; j < num ; ++j )
				{
					// The face sum is twice the face's area vector, so vertices shared by several
					// faces get area-weighted contributions.
					patch.Normals[patch.PositionIndex[i_base + j]] += cross;
				}
				
				i_base += num;
			}
			
			// 正規化して代入
			NormalizeDepthVector( ref patch );
		}
	}
	
	class CalcDVNewellSqrt : CalcDVBase
	{
		public CalcDVNewellSqrt()
		{}
		
		public override void Calc( ref Patch patch )
		{
			// 一時デプスベクトルの初期化
			int normalCount = patch.Normals.Length;
			for ( int i = 0 ; i < normalCount ; ++i )
				patch.Normals[i] = Float3.Zero;			

			Float3[] pos = patch.Positions;
			int i_base = 0;
			for ( int i = 0 ; i < patch.PolygonNum ; ++i )
			{
				int num = patch.FaceVertNum[i];

				// 外積計算( 1 - 0 )
				Float3 cross, cross2;
				int index0 = patch.PositionIndex[i_base + num-1];
				int index1 = patch.PositionIndex[i_base + 0];
				Float3.Cross( ref pos[index0], ref pos[index1], out cross );
				
				// 外積計算( 2 - 1 ), ( 3 - 2 ) ...
				for ( int j = 0 ; j < num - 1 ; ++j )
				{
					index0 = patch.PositionIndex[i_base + j];
					index1 = patch.PositionIndex[i_base + j + 1];
					Float3.Cross( ref pos[index0], ref pos[index1], out cross2 );
					cross += cross2;
				}
				
				// デプスベクトル蓄積
				for ( int j = 0 ; j < num ; ++j )
				{
					patch.Normals[patch.PositionIndex[i_base + j]] += cross;
				}

				i_base += num;
			}
			
			// 正規化して代入
			for ( int i = 0 ; i < normalCount ; ++i )
			{
				float length = patch.Normals[i].Length();
				// Dividing by the root of the length leaves a vector whose length is that root,
				// e.g. 4 becomes 2, so larger faces still weigh more.
				length = (float)Math.Sqrt( length );
				patch.Normals[i] /= length;
			}
		}
	}
}
