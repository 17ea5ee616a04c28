/*
 * Builds PolygonMesh primitives from division counts and sizes. Each builder fills a position
 * array, and for grid, sphere and torus a UV array. It then lists per-face corner counts and
 * flattened corner indices into those arrays, hands them to SetDataSource and AddPolygonPart as a
 * single part with a named material, and finishes with CalcNormal. Ring-shaped builders close each
 * ring by wrapping the next index with % count. Their UV rows repeat the seam column so that the
 * last column can take U = 1.
 */
namespace SydeZa {

	public class MeshCreator {
		public enum MeshType{
			Null,
			Grid,
			Sphere,
			Cube,
			Cylinder,
			Torus,
			Cone
		}
		public MeshCreator(){	
		}
		//簡単な平面を作る
		public static PolygonMesh CreateGrid( int countX , int countZ , float sizeU , float sizeV ){
			PolygonMesh mesh = new PolygonMesh();
			mesh.Name = "grid";
			// Lays (countX+1)×(countZ+1) points on the XZ plane, centred on the origin, with UVs
			// running from 0 to 1 across it. For example, countX = 2 and sizeU = 4 give a start of
			// -2 and a step of 2, so X = -2, 0, 2.
			int pointCountX = countX + 1;		//必要な頂点数
			int pointCountZ = countZ + 1;
			//全オブジェクト寸法情報
			Float3[] verts = new Float3[ pointCountX * pointCountZ ];		//Float3:正座標
			Float2[] uv = new Float2[ pointCountX * pointCountZ ];		//Float2:UV
			
			Float3 pos = Float3.Zero;
			Float3 initPos = Float3.Zero;
			Float2 mapping = Float2.Zero;
			initPos.X = -sizeU * 0.5f;
			initPos.Z = -sizeV * 0.5f;
			
			// From here on, sizeU and sizeV hold the spacing between neighbouring points, not the
			// total size.
			sizeU /= countX;
			sizeV /= countZ;

			//位置とUV
			for ( int z = 0 ; z < pointCountZ ; z ++ ){			//縦方向の頂点数分回る
				pos.Z = z * sizeV;								//各段のZ位置決定
				mapping.Y = (float)z / ( pointCountZ - 1 );		//各段のUV位置決定
				for ( int x = 0 ; x < pointCountX ; x ++ ){		//一段を横方向の頂点数分回る
					pos.X = x * sizeU;							//横方向の位置決定
					verts[ x + z * pointCountX ] = pos + initPos;			//配列に代入
					//グリッドの横方向の左端座標から繰り返し加算し全座標を得る
					mapping.X = (float)x / ( pointCountX - 1 ) ;//横位置決定
					uv[ x + z * pointCountX ] = mapping;		//配列に代入
				}
			}
			//頂点座標、UV座標代入処理 OK
			
			//面の情報
			int[] faceVertCount = new int[ countX * countZ ];
			for ( int i = 0 ; i < countX * countZ ; i++ ){
				//XYすべて同じ数の面ならば頂点数は必ず4
				faceVertCount[i] = 4;
			}
			//1ポリゴンを成り立たせる点の数決定 OK
			
			//ポリゴン接続情報
			int[] index = new int[ countX * countZ * 4 ];	//4頂点に1ポリゴン
			// Each cell's quad lists corners (x,z), (x,z+1), (x+1,z+1), (x+1,z). Positions and UVs
			// share one row-major layout, so the same index array serves as the UV indices passed
			// below.
			for ( int z = 0 ; z < countZ ; z ++ ){				//縦方向の頂点数分繰り回す
				for ( int x = 0 ; x < countX ; x ++ ){			//横方向の頂点数分回る
					index[ ( x + z * countX ) * 4 + 0 ]	= x + z * pointCountX;
					index[ ( x + z * countX ) * 4 + 1 ]	= x + z * pointCountX + pointCountX;
					index[ ( x + z * countX ) * 4 + 2 ]	= x + z * pointCountX + pointCountX + 1;
					index[ ( x + z * countX ) * 4 + 3 ]	= x + z * pointCountX + 1;
				}
			}

			//メッシュ生成
			mesh.SetDataSource( verts , null , uv , null , null );
			
			//位置座標情報を追加したメッシュに面の情報を追加する
			PolygonPart part = mesh.AddPolygonPart( "part" , faceVertCount , index , null , index );
				//名前　各面の頂点数　各ポリゴンを接続する頂点インデックス（位置）

			part.Material = new LaMaterial();		//マテリアル
			part.Material.Name = @"gridMaterial";

			mesh.CalcNormal();			//法線計算
			
			return mesh;			//メッシュのインスタンス返す
			
		}
		
		public static PolygonMesh CreateSphere( int countX , int countY , float radius ){
			PolygonMesh mesh = new PolygonMesh();

			mesh.Name = "sphere";
			
			// Vertex 0 is the top pole and vertex 1 the bottom pole, and countY rings of countX
			// points follow from index 2. Ring angles are (y+1)/(countY+1)·π, so the poles are
			// never part of a ring: countY = 3 gives π/4, π/2 and 3π/4.
			int pointCount = 2 + countX * countY;
			
			Float3[] verts = new Float3[ pointCount ];
			Float3 pos = Float3.Zero;

			verts[0] = ( Float3.Up * radius );
			verts[1] = ( -Float3.Up * radius );
			
			for( int y = 0 ; y < countY ; y ++ ){
				float theta = ( y + 1.0f ) / ( countY + 1) * FloatUtil.MATH_PI;
				pos.Y = FloatUtil.cosf( theta ) * radius;		//中心から円球の頂点座標を計算
				
				float yyradius = FloatUtil.sinf( theta ) * radius;
				
				for( int x = 0 ; x < countX ; x++ ){
					float phi = (float)x / countX * ( FloatUtil.MATH_PI * 2 );

					pos.X = FloatUtil.cosf( phi ) * yyradius;	//球体中心と円球の座標を計算
					pos.Z = FloatUtil.sinf( phi ) * yyradius;
					
					verts[ 2 + x + y * countX ] = pos;
				}
			}
			
			//UV座標設定部分
			Float2 mapping = Float2.Zero;
			// The UV table holds countX entries for the top pole (V = 0), then countX for the
			// bottom pole (V = 1), then countY rows of countX+1 entries. The extra column repeats
			// the seam with U = 1.
			Float2[] uv = new Float2[ countX * 2 + ( countX + 1 ) * countY ];
			
			for( int x = 0 ; x < countX ; x ++ ){
				mapping.X = (float)x / ( countX - 1 );
				
				mapping.Y = 0;		//最上段の座標
				uv[ x ] = mapping;

				mapping.Y = 1;		//最下段の座標
				uv[ x + countX ] = mapping;
				
			}
			
			for ( int y  = 0 ; y < countY ; y++ ){
				// Ring rows use countY + 1 as the divisor, the same as the positions, so the V
				// spacing matches the ring angles.
				mapping.Y = ( y + 1.0f ) / ( countY + 1 );
				for ( int x = 0 ; x < countX + 1 ; x++ ){
					mapping.X = (float)x / countX;
					uv[ countX * 2 + x + y * ( countX + 1 ) ] = mapping;
				}
			}

			// The faces are countX top triangles, countX bottom triangles, and then
			// (countY-1)×countX quads between neighbouring rings. indexCount below sums their
			// corners to 6·countX + 4·(countY-1)·countX.
			int faceCount = countX * 2 + ( countY - 1 ) * countX;//ポリゴンの数
			int[] vertCount = new int[ faceCount ];		//各ポリゴンを作る点の数
			
			for ( int x = 0 ; x < countX * 2 ; x++ ){
				vertCount[ x ] = 3;		//上下の先端部分は三角ポリゴン
			}
			
			for ( int i = 0 ; i < ( countY - 1 ) * countX ; i++ ){
				vertCount[ i + countX * 2 ] = 4;		//間の部分は点の配置を４に
			}
			
			//各面を構成する頂点の数を数える
			int indexCount = 0;
			for( int i = 0 ; i < vertCount.Length ; i++ ){
				indexCount += vertCount[ i ];
			}
			int[] sphereFaceIndex = new int[ indexCount ];		//各ポリゴンを接続する情報
			
			//まず上部の面を生成
			for ( int x = 0 ; x < countX ; x ++ ){
				// Each top-fan triangle is the pole, the next ring point and this ring point.
				// (x+1) % countX makes the last triangle reuse ring point 2.
				sphereFaceIndex[ x * 3 + 0 ] = 0;
				sphereFaceIndex[ x * 3 + 1 ] = 2 + ( x + 1 ) % countX;
				sphereFaceIndex[ x * 3 + 2 ] = 2 + x;
				//下部の面
				sphereFaceIndex[( x + countX ) * 3 + 0 ] = 1;
				// The bottom fan uses the last ring, which starts at 2 + countX·(countY-1). Its
				// two ring points come in the reverse order of the top fan's.
				sphereFaceIndex[( x + countX ) * 3 + 1 ] = 2 + countX * ( countY - 1 ) + x;
				sphereFaceIndex[( x + countX ) * 3 + 2 ] = 2 + countX * ( countY - 1 ) + ( x + 1 ) % countX;
			}
			
			// Quads start after the 2·countX triangles of three indices each.
			int offset = countX * 2 * 3;
			for ( int y = 0 ; y < countY - 1 ; y ++ ){
				for ( int x = 0 ; x < countX ; x ++ ){
					sphereFaceIndex[ offset + ( x + y * countX ) * 4 + 0 ] = 2 + x + y * countX;
					sphereFaceIndex[ offset + ( x + y * countX ) * 4 + 1 ] = 2 + ( x + 1 ) % countX + y * countX;
					sphereFaceIndex[ offset + ( x + y * countX ) * 4 + 2 ] = 2 + ( x + 1 ) % countX + y * countX + countX;
					sphereFaceIndex[ offset + ( x + y * countX ) * 4 + 3 ] = 2 + x + y * countX + countX;
				}
			}
			
			int[] uvIndex = new int[ indexCount ];		//各ポリゴンの点のUV上の位置

			for ( int x = 0 ; x < countX ; x ++ ){
				// Triangle UVs take the pole entry for column x and ring columns x and x+1 from
				// the first or last ring row. No modulo is needed because each row has countX+1
				// entries.
				uvIndex[ x * 3 + 0 ] = 0 + x;
				uvIndex[ x * 3 + 1 ] = countX * 2 + x + 1;
				uvIndex[ x * 3 + 2 ] = countX * 2 + x;
				
				uvIndex[ (x + countX) * 3 + 0 ] = countX + x;
				uvIndex[ (x + countX) * 3 + 1 ] = countX * 2 + ( countY -1 ) * ( countX + 1 ) + x;
				uvIndex[ (x + countX) * 3 + 2 ] = countX * 2 + ( countY -1 ) * ( countX + 1 ) + x + 1;
			}
			//３点ポリゴン（三角ポリゴン）の計算終了・配列に代入
			
			int uvOffset = countX * 2 * 3;
			for ( int y = 0 ; y < countY - 1 ; y ++ ){
				for ( int x = 0 ; x < countX ; x ++){
					// Quad UVs step by countX+1 per row, so column x+1 reaches the seam column
					// instead of wrapping to 0 as the positions do.
					uvIndex[(x + y * countX) * 4 + 0 + uvOffset ] = countX * 2 + x + y * ( countX + 1 );
					uvIndex[(x + y * countX) * 4 + 1 + uvOffset ] = countX * 2 + x + 1 + y * ( countX + 1 );
					uvIndex[(x + y * countX) * 4 + 2 + uvOffset ] = countX * 2 + x + 1 + y * ( countX + 1 ) + ( countX + 1 );
					uvIndex[(x + y * countX) * 4 + 3 + uvOffset ] = countX * 2 + x + y * ( countX + 1 ) + ( countX + 1 );
					
				}
			}
			
			//位置とUV情報を追加
			mesh.SetDataSource( verts , null , uv , null , null );
			
			PolygonPart part = mesh.AddPolygonPart( "part" , vertCount , sphereFaceIndex , null , uvIndex );
				//名前　各ポリゴンの点の数　各ポリゴンを接続する情報　面の法線 各ポリゴンのUV上での位置 
			part.Material = new LaMaterial();		//マテリアル
			part.Material.Name = @"sphereMaterial";
			
			mesh.CalcNormal();			//法線計算
			
			return mesh;			//作ったメッシュを返す
		}
		
		public static PolygonMesh CreateCube( int countX , int countY , int countZ , Float3 size ){
			PolygonMesh mesh = new PolygonMesh();
			mesh.Name = @"cube";
			
			// Points sit only on the surface. vertsIndex maps a lattice coordinate (X,Y,Z) to its
			// slot in verts, so each edge and corner point is stored once and shared by the faces
			// meeting there. Interior lattice entries are not read by the face loops.
			int countPointX = countX + 1;
			int countPointY = countY + 1;
			int countPointZ = countZ + 1;				//点の数は１面当たりの分割数に＋１
			
			// Front and back hold full grids. The two side faces skip the Z ends that are already
			// stored, and top and bottom skip both X and Z ends. With all counts at 1 this gives
			// 4·2 + 0 + 0 = 8 points.
			Float3[] verts = new Float3[ countPointX * countPointY * 2 + ( countPointZ - 2 ) * ( countPointY ) * 2 + ( countPointX - 2 ) * ( countPointZ - 2 ) * 2 ];
			int[,,] vertsIndex = new int[ countPointX , countPointY , countPointZ ];

			Float3 pos = Float3.Zero;
			int index = 0;
			for ( int D = 0 ; D < 2 ; D++ ){			//前面と後ろ面の計算
				// Coordinates run from -size to +size on each axis, so size is half the edge
				// length: X = 0 maps to -size.X and X = countX to +size.X.
				pos.Z = ( D - 0.5f ) * 2 * size.Z;
				for ( int Y = 0 ; Y < countPointY ; Y ++ ){
					pos.Y = ( ( Y - countY * 0.5f ) / countY ) * 2 * size.Y;
					for( int X = 0 ; X < countPointX ; X ++){
						pos.X = ( ( X - countX * 0.5f ) / countX ) * 2 * size.X;

						verts[ index ] = pos;
						vertsIndex[ X , Y , D * countZ ] = index;
						index ++;
					}
				}
			}
			//前面と後ろ面の座標計算終了

			for ( int R = 0 ; R < 2 ; R ++ ){			//横面の座標計算
				pos.X = ( R - 0.5f) * 2 * size.X;
				for ( int Y = 0 ; Y < countPointY ; Y ++ ){
					pos.Y = ( ( Y - countY * 0.5f ) / countY ) * 2 * size.Y;
					for ( int Z = 1 ; Z < countPointZ - 1 ; Z ++ ){
						pos.Z = ( ( Z - countZ * 0.5f ) / countZ ) * 2 * size.Z;
							//Zの両端の位置の座標は追加してない
						verts[ index ] = pos;
						
						vertsIndex[ R * countX , Y , Z ] = index;
						index ++;
					}
				}
			}
			//横の座標計算終了

			for ( int U = 0 ; U < 2 ; U ++ ){		//上下の座標計算
				pos.Y = ( U - 0.5f ) * 2 * size.Y;
				for ( int Z = 1 ; Z < countPointZ - 1 ; Z ++ ){
					pos.Z = ( ( Z - countZ * 0.5f ) / countZ ) * 2 * size.Z;
					for ( int X = 1 ; X < countPointX - 1 ; X ++ ){
						pos.X = ( ( X - countX * 0.5f ) / countX ) * 2 * size.X;
							//横面行と同様にX両端の座標計算しない
						verts[ index ] = pos;
						vertsIndex[ X , U * countY , Z ] = index;
						index ++;
					}
				}
			}
			//上下の面の座標計算終了
			
			//全面数を格納
			int faceCount = countX * countY * 2 + countY * countZ * 2 + countX * countZ * 2;
			int[] vertCount = new int[ faceCount ];
			for ( int i = 0 ; i < faceCount ; i++ ){
				vertCount[ i ] = 4;
			}

			//順番を設定する配列がポリゴン数の分だけ4倍にして用意する
			int[] cubeFaceIndex = new int[ faceCount * 4 ];

			// Faces are written in this order: front (Z index 0), back (countZ), X = 0, X =
			// countX, bottom (Y = 0) and top (countY). Opposite faces list their corners in
			// opposite order, so their windings differ.
			int cubeFaceIndexOffset = 0;
			//縦横の順番
			for ( int Y = 0 ; Y < countY ; Y++ ){
				for ( int X = 0 ; X < countX ; X++ ){
					cubeFaceIndex[ cubeFaceIndexOffset ] 		= vertsIndex[ X , Y, 0 ];		//X , Y , 0 はいわば基準値
					cubeFaceIndex[ cubeFaceIndexOffset + 1 ] 	= vertsIndex[ X , Y + 1, 0 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 2 ] 	= vertsIndex[ X + 1 , Y + 1, 0 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 3 ] 	= vertsIndex[ X + 1 , Y, 0 ];
					cubeFaceIndexOffset += 4;		//対象が変わるたびに 4 加算
				}
			}

			for ( int Y = 0 ; Y < countY ; Y++ ){
				for ( int X = 0 ; X < countX ; X++ ){
					cubeFaceIndex[ cubeFaceIndexOffset ] 		= vertsIndex[ X , Y, countZ ];		//countZがz-軸側。後ろ側の面
					cubeFaceIndex[ cubeFaceIndexOffset + 1 ] 	= vertsIndex[ X + 1 , Y, countZ ];
					cubeFaceIndex[ cubeFaceIndexOffset + 2 ] 	= vertsIndex[ X + 1 , Y + 1, countZ ];
					cubeFaceIndex[ cubeFaceIndexOffset + 3 ] 	= vertsIndex[ X , Y + 1, countZ ];
					cubeFaceIndexOffset += 4;		//対象が変わるたびに 4 加算
				}
			}



			for ( int Y = 0 ; Y < countY ; Y++ ){
				for ( int Z = 0 ; Z < countZ ; Z++ ){
					cubeFaceIndex[ cubeFaceIndexOffset ] 		= vertsIndex[ 0 , Y, Z ];		
					cubeFaceIndex[ cubeFaceIndexOffset + 1 ] 	= vertsIndex[ 0 , Y, Z + 1 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 2 ] 	= vertsIndex[ 0 , Y + 1, Z + 1 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 3 ] 	= vertsIndex[ 0 , Y + 1, Z ];
					cubeFaceIndexOffset += 4;		//対象が変わるたびに 4 加算
				}
			}

			for ( int Y = 0 ; Y < countY ; Y++ ){
				for ( int Z = 0 ; Z < countZ ; Z++ ){
					cubeFaceIndex[ cubeFaceIndexOffset ] 		= vertsIndex[ countX , Y, Z ];
					cubeFaceIndex[ cubeFaceIndexOffset + 1 ] 	= vertsIndex[ countX , Y + 1, Z ];
					cubeFaceIndex[ cubeFaceIndexOffset + 2 ] 	= vertsIndex[ countX , Y + 1, Z + 1 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 3 ] 	= vertsIndex[ countX , Y, Z + 1 ];
					cubeFaceIndexOffset += 4;		//対象が変わるたびに 4 加算
				}
			}



			for ( int Z = 0 ; Z < countZ ; Z++ ){
				for ( int X = 0 ; X < countX ; X++ ){
					cubeFaceIndex[ cubeFaceIndexOffset ] 		= vertsIndex[ X , 0 , Z  ];
					cubeFaceIndex[ cubeFaceIndexOffset + 1 ] 	= vertsIndex[ X + 1 , 0, Z ];
					cubeFaceIndex[ cubeFaceIndexOffset + 2 ] 	= vertsIndex[ X + 1 , 0, Z + 1 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 3 ] 	= vertsIndex[ X, 0 , Z + 1 ];
					cubeFaceIndexOffset += 4;		
				}
			}
			
			for ( int Z = 0 ; Z < countZ ; Z++ ){
				for ( int X = 0 ; X < countX ; X++ ){
					cubeFaceIndex[ cubeFaceIndexOffset ] 		= vertsIndex[ X , countY , Z  ];
					cubeFaceIndex[ cubeFaceIndexOffset + 1 ] 	= vertsIndex[ X , countY , Z + 1 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 2 ] 	= vertsIndex[ X + 1, countY , Z + 1 ];
					cubeFaceIndex[ cubeFaceIndexOffset + 3 ] 	= vertsIndex[ X + 1 , countY , Z ];
					cubeFaceIndexOffset += 4;		
				}
			}

			// No UV array is passed, so the cube carries positions only.
			mesh.SetDataSource( verts , null , null , null , null );
			
			PolygonPart part = mesh.AddPolygonPart( "part" , vertCount , cubeFaceIndex , null , null );
			part.Material = new LaMaterial();		//マテリアル
			part.Material.Name = @"cubeMaterial";
				//各ポリゴンの点の数、各ポリゴンを接続する情報
			
			mesh.CalcNormal();			
			
			return mesh;
		}
		
		public static PolygonMesh CreateCylinder( int countU , int countV , int countBase , float radius , float length ){
			PolygonMesh mesh = new PolygonMesh();
			mesh.Name = @"cyl";
			int VDivNum = countV + 1;		//縦分割数+1
			// Point 0 is the top centre and point 1 the bottom centre. Next come countV+1 body
			// rings of countU points, stored from y = -length/2 upward, then countBase top cap
			// rings, then countBase bottom cap rings.
			int vertCount = 2 + countU * VDivNum + countU * countBase * 2;		//全頂点数
			Float3[] verts = new Float3[ vertCount ];//本体分と蓋２面分の頂点
			
			Float3 pos = Float3.Zero;
			verts[ 0 ] = Float3.Up * length * 0.5f;
			verts[ 1 ] = Float3.Down * length * 0.5f;
			
			int offset = 2;		//上下の中心点２つ分
			
			//円柱本体の位置座標計算
			for ( int i = 0 ; i < VDivNum ; i ++ ){					//本体の段数分回す
				pos.Y = (float)i / countV * length - length * 0.5f;		//各段の高さ
				for( int j = 0 ; j < countU ; j ++ ){				//１段分回す
					float theta = (float)j / countU * ( FloatUtil.MATH_PI * 2 );
					pos.X = FloatUtil.cosf( theta ) * radius;
					pos.Z = FloatUtil.sinf( theta ) * radius;
					verts[ offset ] = pos;
					offset ++;
				}
			}
			for ( int i = 0 ; i < countBase ; i ++ ){		//ふたの数だけ回す
				// Cap rings shrink toward the centre: ring i has radius (countBase - i)/(countBase
				// + 1) of the body radius, so countBase = 2 gives 2/3 and 1/3. The centre point
				// closes the last gap.
				float sectionRadius = (float)( countBase - i ) / ( countBase + 1 ) * radius;
				pos.Y = length * 0.5f;

				for( int j = 0 ; j < countU ; j ++ ){
				//ふたの平面は、中央の座標から縦横の頂点数で決まった数だけ円の情報、座標を得る
					float theta = (float)j / countU * ( FloatUtil.MATH_PI * 2 );
					pos.X = FloatUtil.cosf( theta ) * sectionRadius;
					pos.Z = FloatUtil.sinf( theta ) * sectionRadius;
					verts[ offset ] = pos;
					offset ++;
				}
			}
			for ( int i = 0 ; i < countBase ; i ++ ){
				float sectionRadius = (float)( countBase - i ) / ( countBase + 1 ) * radius;
				pos.Y = -length * 0.5f;
				for ( int j = 0 ; j < countU ; j ++ ){
					float theta = (float)j / countU * ( FloatUtil.MATH_PI * 2 );
					pos.X = FloatUtil.cosf( theta ) * sectionRadius;
					pos.Z = FloatUtil.sinf( theta ) * sectionRadius;
					verts[ offset ] = pos;
					offset ++;
				}
			}//本体の円柱とふたのそれぞれの座標計算終了
			
			//一時的に使うので標準クラスを使用
			System.Collections.Generic.List<int> faceVertCount = new System.Collections.Generic.List<int>();		
			//各面を構成する頂点の数を格納
			System.Collections.Generic.List<int> cylFaceIndex = new System.Collections.Generic.List<int>();
			//各面を構成する頂点のインデックスを格納
			
			for ( int v = 0 ; v < countV ; v++ ){
			//本体の各面は四角形、各頂点のインデックスを格納
				for ( int u = 0 ; u < countU ; u++ ){
					cylFaceIndex.Add( 2 + u + v * countU );
					cylFaceIndex.Add( 2 + u + ( v + 1 ) * countU );
					cylFaceIndex.Add( 2 + ( u + 1 ) % countU + ( v + 1 ) * countU );
					cylFaceIndex.Add( 2 + ( u + 1 ) % countU + v * countU );
					faceVertCount.Add( 4 );		//１面の点の数４
				}
			}
			//本体部分の各単位の点を配列に代入終了
			
			offset = 2 + countU * VDivNum;		//ふた部分を設定するためにオフセットを先送り
			// Pass 0 joins the body's top ring to the first cap ring, and later passes join
			// consecutive cap rings. The pass with v == countBase fans from the innermost ring to
			// vertex 0. With countBase = 0 the first pass is already the fan, so the body's top
			// ring connects straight to the centre.
			for ( int v = 0 ; v < countBase + 1 ; v ++ ){
				int topFacestart;
				if ( v == 0 ){							//最初は本体の最上段から
					topFacestart = 2 + countU * ( VDivNum - 1 );
				}else{
					topFacestart = offset + countU * ( v - 1 );
				}
				int bottomFacestart = offset + countU * v;
				
				if ( v == countBase ){
					for ( int u = 0 ; u < countU ; u++ ){
						cylFaceIndex.Add( 0 );
						cylFaceIndex.Add( topFacestart + ( u + 1 ) % countU );
						cylFaceIndex.Add( topFacestart + u );
						faceVertCount.Add( 3 );			//中央は三角ポリゴンになる
					}
				}else{
					for ( int u = 0 ; u < countU ; u++ ){
						//点数は4固定
						cylFaceIndex.Add( topFacestart + u );
						cylFaceIndex.Add( bottomFacestart + u );
						cylFaceIndex.Add( bottomFacestart + ( u + 1 ) % countU );
						cylFaceIndex.Add( topFacestart + ( u + 1 ) % countU );
						faceVertCount.Add( 4 );
					}
				}
			}
			
			// offset now points at the first bottom cap ring.
			offset += countU * countBase;		//下のふたの頂点の先頭へ

			for ( int v = 0 ; v < countBase + 1 ; v ++ ){		//ふたのループ
				int backFacestart;
				if ( v == 0 ){
					// The body's bottom ring starts at index 2, because body rings are stored from
					// the bottom up. Corners here come in the reverse order of the top cap's.
					backFacestart = 2;
				}else{
					backFacestart = offset + countU * ( v - 1 );
				}
				int frontFacestart = offset + countU * v;
				
				if ( v == countBase ){
					for( int u = 0 ; u < countU ; u++ ){
						cylFaceIndex.Add( 1 );		//下の中心点
						cylFaceIndex.Add( backFacestart + u );
						cylFaceIndex.Add( backFacestart + ( u + 1 ) % countU );	
						faceVertCount.Add( 3 );
					}
				}else{
					for ( int u = 0 ; u < countU ; u++ ){
						cylFaceIndex.Add( backFacestart + u );
						cylFaceIndex.Add( backFacestart + ( u + 1 ) % countU );
						cylFaceIndex.Add( frontFacestart + ( u + 1 ) % countU );
						cylFaceIndex.Add( frontFacestart + u );
						faceVertCount.Add( 4 );
					}
				}
			}
			//ふた部分終了
			
			//円柱部分すべて終了・座標位置データと面情報データで生成処理
			mesh.SetDataSource( verts , null , null , null , null );
			PolygonPart part = mesh.AddPolygonPart( "part" , faceVertCount.ToArray() , cylFaceIndex.ToArray() , null , null );
			
			part.Material = new LaMaterial();		//マテリアル
			part.Material.Name = @"cylMaterial";
			
			mesh.CalcNormal();			
			
			return mesh;
		}
		
		public static PolygonMesh CreateCone( int countU , int countV , int countBase , float radius , float height ){
			PolygonMesh mesh = new PolygonMesh();
			mesh.Name = @"cone";
			// Point 0 is the apex at height and point 1 the base centre at the origin. Next come
			// countV+1 body rings and then countBase base rings.
			int VDivNum = countV + 1;
			int vertCount = 2 + countU * VDivNum + countU * countBase ;		//本体部分とふた部分の面を構成する点の数
			Float3[] verts = new Float3[ vertCount ];
			
			Float3 pos = Float3.Zero;
			verts[ 0 ] = Float3.Up * height;		//円錐の頂点
			verts[ 1 ] = Float3.Zero;				//円錐の原点
			
			int offset = 2;
			
			for ( int i = 0 ; i < VDivNum ; i ++ ){
				// Ring i sits at i/(countV+1) of the height, with its radius scaled by
				// (countV+1-i)/(countV+1), so no ring reaches the apex. For example, countV = 1
				// gives full radius at y = 0 and half radius at height/2.
				pos.Y = (float)i / VDivNum * height;		//各段の高さ
				//本体の円錐部分位置の座標計算
				float sectionRadius = (float)( VDivNum - i ) / VDivNum;
				
				for( int j = 0 ; j < countU ; j ++ ){
					float theta = (float)j / countU * ( FloatUtil.MATH_PI * 2 );
					pos.X = FloatUtil.cosf( theta ) * radius * sectionRadius;
					pos.Z = FloatUtil.sinf( theta ) * radius * sectionRadius;
					verts[ offset ] = pos;
					offset ++;
				}
			}
			
			for ( int i  = 0 ; i < countBase ; i ++ ){			//円錐底を作る
				float sectionRadius = (float)( countBase - i ) / ( countBase + 1 ) * radius;
				
				pos.Y = 0;
				for( int j  = 0 ; j < countU ; j++ ){
					float theta = (float)j / countU * ( FloatUtil.MATH_PI * 2 );
					pos.X = FloatUtil.cosf( theta ) * sectionRadius;
					pos.Z = FloatUtil.sinf( theta ) * sectionRadius;
					verts[ offset ] = pos;
					offset ++;
				}
			}//円錐部分の座標計算終了
			
			System.Collections.Generic.List<int> faceVertCount = new System.Collections.Generic.List<int>();
			System.Collections.Generic.List<int> coneFaceIndex = new System.Collections.Generic.List<int>();
			
			for ( int v = 0 ; v < countV ; v ++ ){
				for ( int u = 0 ; u < countU ; u ++ ){
					coneFaceIndex.Add( 2 + u + v * countU );
					coneFaceIndex.Add( 2 + u + ( v + 1 ) * countU );
					coneFaceIndex.Add( 2 + ( u + 1 ) % countU + ( v + 1 ) * countU );
					coneFaceIndex.Add( 2 + ( u + 1 ) % countU + v * countU );
					faceVertCount.Add( 4 );
				}
			}			//円錐面を構成する各位置の点の座標のインデックスを追加する
			
			// This fan runs from the apex to the last body ring, which starts at 2 +
			// countV·countU, and closes the gap above that ring.
			for ( int u = 0 ; u < countU ; u ++ ){		//上面
				coneFaceIndex.Add( 0 );			//円錐の頂点
				coneFaceIndex.Add( 2 + ( u + 1 ) % countU + countV * countU );
				coneFaceIndex.Add( 2 + u + countV * countU );
				faceVertCount.Add( 3 );
			}
			//上パートの面構成点の座標データを挿入
			
			offset = 2 + countU * VDivNum;
			
			// The base works like the cylinder's bottom cap. Pass 0 starts from body ring 0 at y =
			// 0, the inner rings follow, and the last pass fans to vertex 1.
			for ( int v = 0 ; v < countBase + 1 ; v ++ ){
				int backFacestart;
				
				if ( v == 0 ){
					backFacestart = 2;
				}else{
					backFacestart = offset + countU * ( v - 1 );
				}
				int frontFacestart = offset + countU * v;
				
				if ( v == countBase ){
					for ( int u = 0 ; u < countU ; u ++ ){
						coneFaceIndex.Add( 1 );
						coneFaceIndex.Add( backFacestart + u );
						coneFaceIndex.Add( backFacestart + ( u + 1 ) % countU );
						faceVertCount.Add( 3 );
					}
				}else{
					for ( int u = 0 ; u < countU ; u ++ ){
						coneFaceIndex.Add( backFacestart + u );
						coneFaceIndex.Add( backFacestart + ( u + 1 ) % countU );
						coneFaceIndex.Add( frontFacestart + ( u + 1 ) % countU );
						coneFaceIndex.Add( frontFacestart + u );
						faceVertCount.Add( 4 );
					}
				}
			}//下面挿入終了
			
			//位置データと面構成データを格納
			mesh.SetDataSource( verts , null , null , null , null );
			PolygonPart part = mesh.AddPolygonPart( "part" , faceVertCount.ToArray() , coneFaceIndex.ToArray() , null , null );
			
			part.Material = new LaMaterial();		//マテリアル
			part.Material.Name = @"coneMaterial";
			
			mesh.CalcNormal();			//法線計算
			return mesh;
		}
		
		public static PolygonMesh CreateTorus( int countU , int countV , float circleRadius , float radius ){
			PolygonMesh mesh = new PolygonMesh();
			mesh.Name = @"torus";
			// There are countU points around the main circle times countV around the tube. Point
			// (U,V) is stored at V + U·countV.
			int vertCount = countU * countV;//縦横の頂点を積算した数計算
			Float3[] verts = new Float3[ vertCount ];

			Float2[] uv = new Float2[ ( countU + 1 ) * ( countV + 1 ) ];//UV上での頂点の位置
			
			Float3 pos = Float3.Zero;
			int index = 0;
			for ( int U = 0 ; U < countU ; U ++ ){
				float theta = ( (float)U / countU ) * ( FloatUtil.MATH_PI * 2 );		//トーラスの円柱の中心線のもと座標計算
				
				Float3 org = Float3.Zero;
				org.X = FloatUtil.cosf( theta ) * circleRadius;
				org.Y = 0;
				org.Z = FloatUtil.sinf( theta ) * circleRadius;

				// width is the unit direction from the centre to the tube centre. The tube
				// cross-section therefore lies in the plane of that direction and Up, with
				// circleRadius as the distance out and radius as the tube radius.
				Float3 width = org;
				width.Normalize();
				
				for ( int V = 0 ; V < countV ; V ++ ){
					float phi = ( (float)V / countV ) * ( FloatUtil.MATH_PI * 2 );
					// For example, phi = 0 places the point radius further out than org, and phi =
					// π/2 places it radius above org.
					pos = org + width * FloatUtil.cosf( phi ) * radius //正規化方向ベクトルで水平位置決定
						+ Float3.Up * FloatUtil.sinf( phi ) * radius ;//鉛直方向で位置決定
					verts[ index ] = pos;
					index ++;
				}
			}
			
			for ( int U = 0 ; U < countU + 1 ; U ++){
				for ( int V = 0 ; V < countV + 1 ; V ++ ){
					// UVs form a (countU+1)×(countV+1) grid stored at V·(countU+1) + U. The extra
					// row and column give the seam values U = 1 and V = 1.
					uv[ V * ( countU + 1) + U ] = new Float2( (float)U / countU , (float)V / countV );
				}
			}
			
			
			int faceCount = countU * countV;		//全面数
			int[] faceVertCount = new int[ faceCount ];
			
			for ( int i = 0 ; i < faceCount ; i ++ ){
				faceVertCount[ i ] = 4;		//4頂点で常に１枚
			}
			
			
			int[] faceIndex = new int[ faceCount * 4 ];
			int[] uvIndex = new int[ faceCount * 4 ];
			
			int offset = 0;
			for ( int U = 0 ; U < countU ; U ++ ){
				for ( int V = 0 ; V < countV ; V ++ ){
					// Positions wrap with % countU and % countV so that the last quads reuse the
					// first points. UV indices step to U+1 and V+1 without wrapping and so reach
					// the seam entries.
					faceIndex[ offset + 0 ] = V + ( U + 0 ) * countV;
					faceIndex[ offset + 1 ] = ( V + 1 ) % countV + ( U + 0 ) * countV;
					faceIndex[ offset + 2 ] = ( V + 1 ) % countV + ( U + 1 ) % countU * countV;
					faceIndex[ offset + 3 ] = V + ( U + 1 ) % countU * countV;
					
					uvIndex[ offset + 0 ] = U + V * ( countU + 1 );
					uvIndex[ offset + 1 ] = U + ( V + 1 ) * ( countU + 1 );
					uvIndex[ offset + 2 ] = U + 1 + ( V + 1 ) * ( countU + 1 );
					uvIndex[ offset + 3 ] = U + 1 + V * ( countU + 1 );
					offset += 4;
				}
			}
			
			mesh.SetDataSource( verts , null , uv , null , null );
			PolygonPart part = mesh.AddPolygonPart( "part" , faceVertCount , faceIndex , null , uvIndex );
			
			part.Material = new LaMaterial();		//マテリアル
			part.Material.Name = @"torusMaterial";
			
			mesh.CalcNormal();			//法線計算
			return mesh;
		}
	}
}
