using System;
using System.Collections.Generic;

namespace SVGReader
{
	/// <summary>
	/// 頂点情報
	/// </summary>
	class TPoint
	{
		public SVGVector2 Pos;	// 座標

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public TPoint(){
		}
	
		/// <summary>
		/// 複製
		/// </summary>
		/// <returns></returns>
		public TPoint Clone()
		{
			// Shares the same SVGVector2 value; the clone gets no edge links, only the position.
			TPoint p = new TPoint();
			p.Pos = this.Pos;
			return p;
		}
	}

	/// <summary>
	/// Half Edge情報( 始点:PrevPoint, 終点:NextPointのハーフエッジ )
	/// </summary>
	class THalfEdge
	{
		public TPoint PrevPoint;	// 始点
		public TPoint NextPoint;	// 終点

		public THalfEdge PrevEdge;	// PrevPointへ向かってくる一つ前のハーフエッジ
		public THalfEdge NextEdge;	// NextPointから遠ざかる一つ後のハーフエッジ
		public THalfEdge Mate;		// (PrevPoint, NextPoint)と反対方向(NextPoint, PrevPoint)の隣接ハーフエッジ

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public THalfEdge(){
		}
	
		/// <summary>
		/// 線分の長さ
		/// </summary>
		public double Length{
			// Euclidean distance from PrevPoint to NextPoint; zero when both points coincide.
			get{ return (NextPoint.Pos - PrevPoint.Pos).Length; }
		}

		/// <summary>
		/// 共通始点、終点を持つエッジか？
		/// </summary>
		/// <param name="e">調べるエッジ</param>
		/// <returns>true:共通始点、終点を持つエッジ / false:そうではない</returns>
		public bool IsNeighbor(THalfEdge e)
		{
			// Compares point references, not coordinates, so two distinct TPoint objects at the
			// same position do not count as shared.
			if( e.PrevPoint==PrevPoint || e.PrevPoint==NextPoint || e.NextPoint==PrevPoint || e.NextPoint==NextPoint ){
				return true;
			}

			return false;
		}

		/// <summary>
		/// 頂点が含まれるか？
		/// </summary>
		/// <param name="t">調査する頂点</param>
		/// <returns>頂点tが始終点に含まれれば</returns>
		public bool IsInclude(TPoint t)
		{
			if( t==NextPoint || t==PrevPoint ){
				return true;
			}

			return false;
		}

		/// <summary>
		/// Edgeの方向を出力
		/// </summary>
		public SVGVector2 Direction
		{
			get{
				return NextPoint.Pos - PrevPoint.Pos;
			}
		}
	
		/// <summary>
		/// 内側に向かっていくベクトル
		/// 前面の時は内部方向、背景の時は外部方向
		/// </summary>
		public SVGVector2 InsideVector
		{
			// Rotates Direction by -90 degrees: direction (1,0) gives (0,-1).
			get{
				SVGVector2 nextVec = this.Direction;
				SVGVector2 ret = SVGVector2.Zero;
				ret.x = nextVec.y;
				ret.y = -nextVec.x;
				return ret;
			}
		}
	
		/// <summary>
		/// 前面であるか？
		/// </summary>
		/// <param name="faceEdge">面を形作るエッジ</param>
		/// <returns>true:前面 / false:背面</returns>
		public bool IsFrontFace(out List<THalfEdge> faceEdge)
		{
			// Walks NextEdge links until it returns to this edge; the loop never ends if the chain
			// does not close back on this.
			List<SVGVector2> rightFace = new List<SVGVector2>();
			faceEdge = new List<THalfEdge>();

			THalfEdge lastEdge = this;
			THalfEdge nextEdge = this;
			do{
				rightFace.Add(nextEdge.PrevPoint.Pos);
				faceEdge.Add(nextEdge);
				nextEdge = nextEdge.NextEdge;
			}while(lastEdge != nextEdge);

			// 外積の成分を計算
			int sum = rightFace.Count;
			UnityEngine.Vector3 outerTotal = UnityEngine.Vector3.zero;
			// Sums cross products of consecutive vertices with wraparound; the z total is twice
			// the signed area (shoelace formula), positive for counterclockwise order.
			for(int i=0; i<sum; i++){
				UnityEngine.Vector3 thisPos = rightFace[i].vector3;
				UnityEngine.Vector3 nextPos = rightFace[(i+1)%sum].vector3;
				UnityEngine.Vector3 c = UnityEngine.Vector3.Cross(thisPos,nextPos);
				outerTotal += c;
			}

			// 背面の場合
			if(outerTotal.z>0){
				return false;
			}else{
				// A zero total, as for a degenerate or collinear face, is also treated as front.
				return true;//前面とみなす
			}
		}
	}

}
