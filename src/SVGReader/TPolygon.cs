/*
 * Holds closed outlines as a half-edge graph: Make turns point rings into edges linked by PrevEdge
 * and NextEdge, each paired through Mate with a reversed twin. Devide cuts crossing edges at their
 * intersection and reconnects the rings there. Triangulate works on a Clone, moves the copied
 * points through an SVG matrix, drops loops IsFrontFace rejects and near-zero edges, then clips
 * triangles into TriangleData. ToSVGPolygons walks the rings back into point lists, emptying
 * edgeList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SVGReader
{
	/// <summary>
	/// SVGPolygon内の頂点から三角形マトリックス計算
	/// </summary>
	internal class TPolygon
	{
		/// <summary>
		/// Every edge named by another's PrevEdge, NextEdge or Mate must also be in this list, or
		/// Clone throws KeyNotFoundException on the lookup.
		/// </summary>
		public List<THalfEdge> edgeList = new List<THalfEdge>();

		public TPolygon()
		{
		}

		/// <summary>
		/// Copies in two passes: the first makes one blank edge per original, keyed by the
		/// original's hash code, so the second can link copies even to edges later in the list.
		/// </summary>
		public TPolygon Clone()
		{
			TPolygon polygon = new TPolygon();
			Dictionary<int, TPoint> newPos = new Dictionary<int, TPoint>();
			Dictionary<int, THalfEdge> newData = new Dictionary<int, THalfEdge>();
			// アドレスの参照情報だけ作って・・・
			foreach( THalfEdge edge in edgeList )
			{
				THalfEdge newEdge = new THalfEdge();
				newData[edge.GetHashCode()] = newEdge;
				polygon.edgeList.Add(newEdge);
			}
			// 作ってた参照情報をもとに新しいデータにコピーしていく
			foreach( THalfEdge edge in edgeList )
			{
				// Each shared point is cloned once, so copied edges share TPoints just as the
				// originals do.
				if( !newPos.ContainsKey(edge.PrevPoint.GetHashCode()) )
					newPos[edge.PrevPoint.GetHashCode()] = edge.PrevPoint.Clone();
				if( !newPos.ContainsKey(edge.NextPoint.GetHashCode()) )
					newPos[edge.NextPoint.GetHashCode()] = edge.NextPoint.Clone();
				
				THalfEdge newEdge = newData[edge.GetHashCode()];
				newEdge.PrevPoint = newPos[edge.PrevPoint.GetHashCode()];
				newEdge.NextPoint = newPos[edge.NextPoint.GetHashCode()];
				newEdge.PrevEdge = newData[edge.PrevEdge.GetHashCode()];
				newEdge.NextEdge = newData[edge.NextEdge.GetHashCode()];
				newEdge.Mate = newData[edge.Mate.GetHashCode()];
			}
			
			return polygon;
		}


		/// <summary>
		/// Edges 0..n-1 run forward from point i to point i+1, wrapping, and edges n..2n-1 are
		/// their reversed mates linked in the opposite order. For n = 3, edge 0 runs point 0 to 1
		/// with PrevEdge 2, NextEdge 1 and Mate 3, while edge 3 runs point 1 to 0 and continues
		/// into edge 5, point 0 to 2.
		/// </summary>
		public void Make( List<SVGVector2> v )
		{
			int num = v.Count;
			TPoint[] data = new TPoint[num];
			for( int i = 0; i < num; ++i )
			{
				data[i] = new TPoint();
				data[i].Pos = v[i];
			}
			for( int i = 0; i < ( num * 2 ); ++i )
			{
				THalfEdge edge = new THalfEdge();
				edgeList.Add(edge);
			}
			for( int i = 0; i < num; ++i )
			{
				THalfEdge forward = edgeList[i];
				forward.PrevPoint = data[i];
				forward.NextPoint = data[(i + 1) % num];
				forward.PrevEdge = edgeList[(i - 1 + num) % num];
				forward.NextEdge = edgeList[(i + 1) % num];
				forward.Mate = edgeList[i + num];
				
				THalfEdge backward = edgeList[i + num];
				backward.NextPoint = data[i];
				backward.PrevPoint = data[(i + 1) % num];
				backward.NextEdge = edgeList[(i - 1 + num) % num + num];
				backward.PrevEdge = edgeList[(i + 1) % num + num];
				backward.Mate = edgeList[i];
			}
		}

		/// <summary>
		/// Same construction as the single-ring Make, applied to each polygon and appended; rings
		/// of different polygons never share TPoint objects, even where coordinates coincide.
		/// </summary>
		public void Make( List<SVGGPolygon> polygons )
		{
			foreach( SVGGPolygon poly in polygons )
			{
				List<THalfEdge> list = new List<THalfEdge>();
				
				List<SVGVector2> v = poly.points;
				int num = v.Count;
				TPoint[] data = new TPoint[num];
				for( int i = 0; i < num; ++i )
				{
					data[i] = new TPoint();
					data[i].Pos = v[i];
				}
				for( int i = 0; i < ( num * 2 ); ++i )
				{
					THalfEdge edge = new THalfEdge();
					list.Add(edge);
				}
				for( int i = 0; i < num; ++i )
				{
					THalfEdge forward = list[i];
					forward.PrevPoint = data[i];
					forward.NextPoint = data[(i + 1) % num];
					forward.PrevEdge = list[(i - 1 + num) % num];
					forward.NextEdge = list[(i + 1) % num];
					forward.Mate = list[i + num];
					
					THalfEdge backward = list[i + num];
					backward.NextPoint = data[i];
					backward.PrevPoint = data[(i + 1) % num];
					backward.NextEdge = list[(i - 1 + num) % num + num];
					backward.PrevEdge = list[(i + 1) % num + num];
					backward.Mate = list[i];
				}
				
				edgeList.AddRange(list);
			}
		}
		
		/// <summary>
		/// Takes the front edge of the worklist and looks in edgeList for an edge it crosses; on a
		/// hit, both edges and their mates are replaced by eight halves meeting at the crossing,
		/// which join the worklist before the scan restarts. An edge with no crossing leaves the
		/// worklist, and the loop ends when it is empty.
		/// </summary>
		public void Devide()
		{
			bool isDevide = false;
			List<THalfEdge> procEdge = new List<THalfEdge>(edgeList);
			
			// 交点で切断
			int proc = 0;
			do
			{
				isDevide = false;
				if( procEdge.Count == 0 )
					break;
				THalfEdge from = procEdge[proc];
				int size = edgeList.Count;
				for( int i = 0; i < size; ++i )
				{
					THalfEdge target = edgeList[i];
					// Pairs that IsNeighbor accepts, in any combination of the two edges and their
					// mates, are not tested for crossing.
					if( from.IsNeighbor(target) || from.Mate.IsNeighbor(target) || from.IsNeighbor(target.Mate) || from.Mate.IsNeighbor(target.Mate) )
						continue;
					SVGVector2 cross;
					if( !SVGVector2.CheckCrossPoint( from.PrevPoint.Pos, from.NextPoint.Pos, target.PrevPoint.Pos, target.NextPoint.Pos, out cross ) )
						continue;
					
					// 内外判定
					SVGVector2 targetDirN = target.Direction.Normalized;
					SVGVector2 targetN = SVGVector2.Zero;
					targetN.x =-targetDirN.y;
					targetN.y = targetDirN.x;
					// The left normal of target is (-y, x); with from heading (1,0) and target
					// heading (0,-1) it is (1,0), the dot product is 1 and the mate heading (0,1)
					// is used, so target runs across from from its right to its left.
					if( SVGVector2.Dot(from.Direction, targetN) > 0 )
					{
						target = target.Mate;
					}

					TPoint crossPoint = new TPoint();
					crossPoint.Pos = cross;
					THalfEdge f1 = new THalfEdge();
					THalfEdge f2 = new THalfEdge();
					THalfEdge f3 = new THalfEdge();
					THalfEdge f4 = new THalfEdge();
					THalfEdge b1 = new THalfEdge();
					THalfEdge b2 = new THalfEdge();
					THalfEdge b3 = new THalfEdge();
					THalfEdge b4 = new THalfEdge();
					
					// The rings are rerouted at the crossing rather than just split: f1 reaches
					// the crossing along from's first half and continues into b3, the reversed
					// first half of target, while b1 continues into f2; the mates f3 and f4 join
					// through b4 and b2 the same way.
					f1.PrevPoint = from.PrevPoint;
					f1.NextPoint = crossPoint;
					f1.PrevEdge = from.PrevEdge;
					f1.NextEdge = b3;
					f1.Mate = f3;
					
					f3.PrevPoint = crossPoint;
					f3.NextPoint = from.PrevPoint;
					f3.PrevEdge = b4;
					f3.NextEdge = from.Mate.NextEdge;
					f3.Mate = f1;
					
					f2.PrevPoint = crossPoint;
					f2.NextPoint = from.NextPoint;
					f2.PrevEdge = b1;
					f2.NextEdge = from.NextEdge;
					f2.Mate = f4;
					
					f4.PrevPoint = from.NextPoint;
					f4.NextPoint = crossPoint;
					f4.PrevEdge = from.Mate.PrevEdge;
					f4.NextEdge = b2;
					f4.Mate = f2;
					
					b1.PrevPoint = target.PrevPoint;
					b1.NextPoint = crossPoint;
					b1.PrevEdge = target.PrevEdge;
					b1.NextEdge = f2;
					b1.Mate = b3;
					
					b3.PrevPoint = crossPoint;
					b3.NextPoint = target.PrevPoint;
					b3.PrevEdge = f1;
					b3.NextEdge = target.Mate.NextEdge;
					b3.Mate = b1;
					
					b2.PrevPoint = crossPoint;
					b2.NextPoint = target.NextPoint;
					b2.PrevEdge = f4;
					b2.NextEdge = target.NextEdge;
					b2.Mate = b4;
					
					b4.PrevPoint = target.NextPoint;
					b4.NextPoint = crossPoint;
					b4.PrevEdge = target.Mate.PrevEdge;
					b4.NextEdge = f3;
					b4.Mate = b2;
					
				
					// Outside neighbours are pointed at the new halves so every ring stays closed;
					// this reads from.Mate and target.Mate before those edges leave the lists.
					from.PrevEdge.NextEdge = f1;
					from.NextEdge.PrevEdge = f2;
					
					from.Mate.PrevEdge.NextEdge = f4;
					from.Mate.NextEdge.PrevEdge = f3;
					
					target.PrevEdge.NextEdge = b1;
					target.NextEdge.PrevEdge = b2;
					
					target.Mate.PrevEdge.NextEdge = b4;
					target.Mate.NextEdge.PrevEdge = b3;

					edgeList.Remove(from);
					edgeList.Remove(from.Mate);
					edgeList.Remove(target);
					edgeList.Remove(target.Mate);
					
					procEdge.Remove(from);
					procEdge.Remove(from.Mate);
					procEdge.Remove(target);
					procEdge.Remove(target.Mate);

					edgeList.Add(f1);
					edgeList.Add(f2);
					edgeList.Add(f3);
					edgeList.Add(f4);
					edgeList.Add(b1);
					edgeList.Add(b2);
					edgeList.Add(b3);
					edgeList.Add(b4);

					procEdge.Add(f1);
					procEdge.Add(f2);
					procEdge.Add(f3);
					procEdge.Add(f4);
					procEdge.Add(b1);
					procEdge.Add(b2);
					procEdge.Add(b3);
					procEdge.Add(b4);

					isDevide = true;
					break;
				}
				// proc is only ever set to 0, so the worklist is always processed from its front.
				if( !isDevide )
					procEdge.RemoveAt(0);
				else
					proc = 0;
			} while( proc < procEdge.Count );
		}
		
		
		/// <summary>
		/// 通過判定
		/// </summary>
		/// <param name='from'>開始エッジ</param>
		/// <param name='target'>終了エッジ</param>
		private bool CheckCrossEdge( List<THalfEdge> procEdge, THalfEdge from, TPoint target )
		{
			// True when either side a triangle on from with apex target would add, from each end
			// of from to target, crosses an edge of procEdge other than from; edges for which
			// IsInclude(target) holds are skipped.
			SVGVector2 from1 = from.PrevPoint.Pos;
			SVGVector2 from2 = from.NextPoint.Pos;
			SVGVector2 to2 = target.Pos;
			
			SVGVector2 crossResult;
			
			foreach( THalfEdge edge in procEdge )
			{
				if( edge == from ) continue;
				if( edge.IsInclude(target) ) continue;
				
				if( SVGVector2.CheckCrossPoint( from1, to2, edge.PrevPoint.Pos, edge.NextPoint.Pos, out crossResult ) )	
					return true;
				if( SVGVector2.CheckCrossPoint( from2, to2, edge.PrevPoint.Pos, edge.NextPoint.Pos, out crossResult ) )	
					return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// 外積判定
		/// </summary>
		/// <returns>
		/// The inside point.
		/// </returns>
		/// <param name='from'>
		/// From.
		/// </param>
		/// <param name='target'>
		/// Target.
		/// </param>
		private bool CheckInsidePoint( List<THalfEdge> procEdge, THalfEdge from, TPoint target )
		{
			// True when the PrevPoint of some edge lies strictly inside the triangle
			// from.PrevPoint, from.NextPoint, target, skipping from's points and target. Each res
			// is a negated cross product of a side with the vector to the point, so three positive
			// values mean the point is right of every side.
			SVGVector2 from1 = from.PrevPoint.Pos;
			SVGVector2 from2 = from.NextPoint.Pos;
			SVGVector2 to2 = target.Pos;
			
			foreach( THalfEdge edge in procEdge )
			{
				TPoint check = edge.PrevPoint;
				
				if( from.IsInclude(check) ) continue;
				if( check == target ) continue;
				
				SVGVector2 v1 = from2 - from1;
				SVGVector2 v2 = to2 - from2;
				SVGVector2 v3 = from1 - to2;
				
				SVGVector2 checkPos = check.Pos;
				
				SVGVector2 a1 = checkPos - from1;
				SVGVector2 a2 = checkPos - from2;
				SVGVector2 a3 = checkPos - to2;
				
				// For the triangle (0,0), (1,0), (0,-1) and point (0.2,-0.2) the values are 0.2,
				// 0.6 and 0.2, so the point is inside; a point on a side gives 0 and does not
				// count.
				double res1 = -v1.x * a1.y + v1.y * a1.x;
				double res2 = -v2.x * a2.y + v2.y * a2.x;
				double res3 = -v3.x * a3.y + v3.y * a3.x;
				
				bool inside = (res1 > 0 && res2 > 0 && res3 > 0);
				if( inside )
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// 三角形ポリゴンを生成する。
		/// 前にこの関数を実行する時は、事前にDevide関数を実行して、各ポリゴンの線が交差しないように切ってあることが必須条件になる
		/// </summary>
		public TriangleData Triangulate( SVGMatrix mat )
		{
			// Edges are removed only from duplPoly's list, so this.edgeList keeps all its edges.
			TriangleData result = new TriangleData();
			
			//まずポリゴンを取得
			TPolygon duplPoly = Clone();
			List<THalfEdge> procEdge = duplPoly.edgeList;
			
			//TPointの参照先を取得
			Dictionary<int, TPoint> pointSet = new Dictionary<int, TPoint>();
			// Points are gathered by hash code so each shared TPoint is transformed once; walking
			// the edges directly would move a point once per edge touching it.
			foreach( THalfEdge edge in procEdge )
			{
				pointSet[edge.PrevPoint.GetHashCode()] = edge.PrevPoint;
				pointSet[edge.NextPoint.GetHashCode()] = edge.NextPoint;
			}
			// ただし、コピーしているのでまずSVGのMatrixで座標変換
			foreach( KeyValuePair<int, TPoint> pair in pointSet )
			{
				pair.Value.Pos = SVGVector2.Transform(pair.Value.Pos, mat);
			}
			
			//裏面判定
			bool isDevided = false;
			// Whenever IsFrontFace rejects an edge, every edge in the list it returns is removed
			// and the scan restarts, until a full pass rejects nothing.
			do
			{
				int total = 0;
				isDevided = false;
				for( ; total < procEdge.Count; ++total )
				{
					THalfEdge edge = procEdge[total];
					List<THalfEdge> list;
					if( !edge.IsFrontFace( out list ) )
					{
						foreach( THalfEdge item in list )
							procEdge.Remove(item);
						isDevided = true;
						break;
					}
				}
			} while( isDevided );
			
			
			//距離０を潰す
			do
			{
				int total = 0;
				isDevided = false;
				for( ; total < procEdge.Count; ++total )
				{
					THalfEdge edge = procEdge[total];
					// Edges of length 0.00001 or less are unlinked one at a time, restarting after
					// each; the previous edge is made to end where the next begins so the ring
					// stays joined.
					if( edge.Length > 0.00001 )
						continue;
					//prevEdgeのpointを移す。
					procEdge.Remove(edge);
					edge.PrevEdge.NextEdge = edge.NextEdge;
					edge.NextEdge.PrevEdge = edge.PrevEdge;
					edge.PrevEdge.NextPoint = edge.NextEdge.PrevPoint;
					isDevided = true;
					break;
				}
			} while( isDevided );
			
			//Triangles/Vertices用データ取得
			Dictionary<TPoint, int> pointIndex = new Dictionary<TPoint, int>();
			Dictionary<int, TPoint> pointSet2 = new Dictionary<int, TPoint>();
			foreach( THalfEdge edge in procEdge )
			{
				pointSet2[edge.PrevPoint.GetHashCode()] = edge.PrevPoint;
				pointSet2[edge.NextPoint.GetHashCode()] = edge.NextPoint;
			}
			result.points = new UnityEngine.Vector3[pointSet2.Count];
			int totalIndex = 0;
			foreach( KeyValuePair<int, TPoint> pair in pointSet2 )
			{
				result.points[totalIndex] = pair.Value.Pos.vector3;
				pointIndex[pair.Value] = totalIndex;
				totalIndex++;
			}
			
			List<int> indices = new List<int>();
			
			//ポリゴン三角形化
			int keyIndex = 0;
			// keyEdge takes the candidate with the largest positive dot against InsideVector that
			// passes both the crossing and the containment test, then the ring is rewired around
			// the new triangle. An edge with no valid apex only moves keyIndex on, so the loop
			// ends when no remaining edge can form a triangle.
			while( procEdge.Count > keyIndex )
			{
				double total = 0;
				THalfEdge keyEdge = procEdge[keyIndex];
				
				TPoint target = null;
				THalfEdge targetEdge = null;
				if( keyEdge.Length > 0 )
				{
					SVGVector2 keyEdgeP = keyEdge.PrevPoint.Pos;
					SVGVector2 keyEdgeIn = keyEdge.InsideVector;
					//総当たり
					foreach( THalfEdge item in procEdge )
					{
						TPoint p = item.PrevPoint;
						// key線を構成しているpointは除外
						if( keyEdge.PrevPoint == p || keyEdge.NextPoint == p )
							continue;
						// 内外判定
						double dot = SVGVector2.Dot(p.Pos - keyEdgeP, keyEdgeIn);
						if( dot <= 0 )
							continue;
						// クロス判定
						if( CheckCrossEdge( procEdge, keyEdge, p ) )
							continue;
						// 外積判定
						if( CheckInsidePoint( procEdge, keyEdge, p ) )
							continue;
						if( total < dot )
						{
							target = p;
							targetEdge = item;
							total = dot;
						}
					}
				}
	
				if( target != null )
				{
					//今のエッジで三角形を生成し、この３点はもう使わないので、集合をぬき
					indices.Add(pointIndex[keyEdge.PrevPoint]);
					indices.Add(pointIndex[keyEdge.NextPoint]);
					indices.Add(pointIndex[target]);
					procEdge.Remove(keyEdge);
		
					//隣の線を取得する。
					THalfEdge keyPrevEdge = keyEdge.PrevEdge;
					THalfEdge keyNextEdge = keyEdge.NextEdge;
					
					// 点が紐づいていたら、その点が使われたってことなのでその辺を削除する
					if( keyEdge.PrevEdge.PrevPoint == target )
					{
						// The triangle also covers the previous edge when it starts at target, so
						// that edge is consumed and the boundary steps one edge further back;
						// likewise for a next edge ending at target.
						procEdge.Remove(keyEdge.PrevEdge);
						keyPrevEdge = keyPrevEdge.PrevEdge;
					}
					if( keyEdge.NextEdge.NextPoint == target )
					{
						// For a ring a→b, b→c, c→a with key a→b and target c, both neighbours are
						// consumed and keyPrevEdge steps back to keyEdge, no longer in procEdge,
						// so the ring is done and no edge is added.
						procEdge.Remove(keyEdge.NextEdge);
						keyNextEdge = keyNextEdge.NextEdge;
					}
		
					// procEdgerに入ってなければ丸っと飛ばすｗ円に囲まれてるのとかは飛ばさないと無限ループになる
					if( !procEdge.Contains(keyPrevEdge) || !procEdge.Contains(keyNextEdge) )
					{
						//何もない場合
						continue;
					}
					
					//間に入ってる場合
					if( keyEdge.PrevEdge.PrevPoint == target )
					{
						THalfEdge drop = new THalfEdge();
						drop.PrevPoint = target;
						drop.NextPoint = keyEdge.NextPoint;
						drop.PrevEdge = keyPrevEdge;
						drop.NextEdge = keyNextEdge;
						procEdge.Add(drop);
						keyPrevEdge.NextEdge = drop;
						keyNextEdge.PrevEdge = drop;
						
						keyIndex = 0;
						continue;
					}
					
					if( keyEdge.NextEdge.NextPoint == target )
					{
						THalfEdge drop = new THalfEdge();
						drop.PrevPoint = keyEdge.PrevPoint;
						drop.NextPoint = target;
						drop.PrevEdge = keyPrevEdge;
						drop.NextEdge = keyNextEdge;
						procEdge.Add(drop);
						keyPrevEdge.NextEdge = drop;
						keyNextEdge.PrevEdge = drop;
						
						keyIndex = 0;
						continue;
					}
					
					{
						// target lies elsewhere, possibly on another ring: drop1 runs from the
						// key's start into target and on into targetEdge, drop2 leaves target into
						// keyNextEdge, which splits one ring into two or joins two rings into one.
						THalfEdge drop1 = new THalfEdge();
						THalfEdge drop2 = new THalfEdge();
						//key
						drop1.PrevPoint = keyPrevEdge.NextPoint;
						drop1.NextPoint = target;
						drop1.PrevEdge = keyPrevEdge;
						drop1.NextEdge = targetEdge;
						procEdge.Add(drop1);
						
						drop2.PrevPoint = target;
						drop2.NextPoint = keyNextEdge.PrevPoint;
						drop2.PrevEdge = targetEdge.PrevEdge;
						drop2.NextEdge = keyNextEdge;
						procEdge.Add(drop2);
						
						// targetEdge's old predecessor must be redirected to drop2 before
						// targetEdge.PrevEdge is overwritten, or the link to it is lost.
						targetEdge.PrevEdge.NextEdge = drop2;
						targetEdge.PrevEdge = drop1;
						
						keyPrevEdge.NextEdge = drop1;
						keyNextEdge.PrevEdge = drop2;
						
						keyIndex = 0;
						continue;
					}
				}
				else
				{
					keyIndex++;
				}
			}
	
			result.indices = indices.ToArray();
			return result;
		}

		/// <summary>
		/// edgeListを消費してSVGGPolygonのリストに変換する
		/// </summary>
		/// <returns>The poly gons.</returns>
		public List<SVGGPolygon> ToSVGPolygons()
		{
			// Each pass starts at the first remaining edge and follows NextEdge, removing every
			// visited edge, until it returns; an edge already gone is logged and ends that outline
			// early. For lists built by Make, edges and their mates both sit in edgeList, so each
			// outline comes out twice, once per direction.
			List<SVGGPolygon> result = new List<SVGGPolygon>();
			while( edgeList.Count > 0 )
			{
				THalfEdge fromEdge = edgeList[0];
				THalfEdge currentEdge = fromEdge;
				SVGGPolygon poly = new SVGGPolygon();
				int n = 0;
				do
				{
					poly.points.Add(currentEdge.PrevPoint.Pos);
					if( !edgeList.Remove(currentEdge) )
					{
						UnityEngine.Debug.Log("FAIL " + n + ":" + currentEdge.PrevPoint.Pos);
						break;
					}
					currentEdge = currentEdge.NextEdge;
					n++;
				} while( currentEdge != fromEdge );
				
				result.Add( poly );
			}
			return result;
		}
	}
}
