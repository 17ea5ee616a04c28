/*
 * Groups the strands of one outfit. It holds a list of warp threads, each an ordered run of
 * selected vertices paired with the mesh that owns each vertex. It also holds a Cloth simulation
 * object, move units that tie skeleton cloth nodes to mesh vertices, and collision groups. AddWarp
 * builds a warp from the current vertex selection and registers it under a name made unique by
 * GetNewWarpName. Each frame, UpdateClothSkeleton rebuilds each move unit's global matrix from its
 * parent and steps the Cloth, and UpdateClothDeform copies those matrices' translations into
 * deformed vertex positions. InitClothCollision turns the collision groups into collision data for
 * the Cloth and resets it.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 0109

namespace SydeZa
{
	/// <summary>
	/// Ties one mesh vertex (Model, Index) to a cloth skeleton node: SkelNode's global matrix is
	/// rebuilt from ParentNode, and its translation is written to vertex Index of Model's deformed
	/// positions.
	/// </summary>
	public class MoveUnit
	{
		public SkeletonCloth SkelNode = null;
		public AtModel Model = null;
		public SkeletonNode ParentNode = null;
		/// <summary>
		/// Index into Model.Shell.PositionDeformed, not into any skeleton.
		/// </summary>
		public int Index;
	    public MoveUnit()
	    {}
	}
	
	/// <summary>
	/// An ordered run of vertices: entry i of RunVertexIndex is a vertex index into the shell of
	/// entry i of RunVertexMesh, so the two arrays are read in step by position.
	/// </summary>
	public class ClothWarpThread
	{
		public String Name;
		private AtModel[] m_runVertexMesh;
		private int[] m_runVertexIndex;
		
	    public ClothWarpThread()
	    {}
	    
		public AtModel[] RunVertexMesh { get { return m_runVertexMesh; } set { m_runVertexMesh = value; } }
		public int[] RunVertexIndex { get { return m_runVertexIndex; } set { m_runVertexIndex = value; } }
		
		/// <summary>
		/// Builds new arrays so both lists flip together; e.g. indices {4,7,9} on meshes {A,A,B}
		/// become {9,7,4} on {B,A,A}. A null index array throws, and the mesh array must be at
		/// least as long as the index array.
		/// </summary>
		public void InverseRunVertex()
		{
			int num = m_runVertexIndex.Length;
			int[] indices = new int[num];
			AtModel[] models = new AtModel[num];
			for ( int i = 0; i < num; i++ )
			{
				indices[i] = m_runVertexIndex[num - 1 - i];
				models[i] = m_runVertexMesh[num - 1 - i];
			}
			m_runVertexIndex = indices;
			m_runVertexMesh = models;
		}
	}
	
	//ネクタイ同士の干渉を行う場合に使用する、Listサイズ2以下の通常衣装では使用しない。
	public class ClothSet
	{
		public String Name;
		private bool m_isLoop = false;
		
		private ClothWarpThread m_activeWarp = null;
		private Cloth m_cloth = null;

		private bool m_isEnable = true;
		public bool IsEnable { get { return m_isEnable; } set { m_isEnable = value; } }
		
		public bool IsLoop { get { return m_isLoop; } set { m_isLoop = value; } }
		
		private List<ColiGroup> m_coliGroups = new List<ColiGroup>();
		public List<ColiGroup> Collisions { get { return m_coliGroups; } set { m_coliGroups = value; } }
		
		public ClothWarpThread ActiveWarp { get { return m_activeWarp; } set { m_activeWarp = value; } }
		
		private List<ClothWarpThread> m_warpList = new List<ClothWarpThread>();
		public List<ClothWarpThread> WarpList { get { return m_warpList; } }

		/// <summary>
		/// Linear search by exact name; returns the first match in list order, or null.
		/// </summary>
		public ClothWarpThread FindWarpThread(String name)
		{
			foreach (var i in m_warpList)
			{
				if (i.Name == name)
					return i;
			}
			return null;
		}

		private List<MoveUnit> m_moveUnits = new List<MoveUnit>();
		public List<MoveUnit> MoveUnits { get { return m_moveUnits; } }

		public Cloth Cloth { get { return m_cloth; } set { m_cloth = value; } }

		private List<SkeletonNode> m_clothNodes = new List<SkeletonNode>();
		public List<SkeletonNode> ClothNodes { get { return m_clothNodes; } }
		
	    public ClothSet()
	    {}
		
		/// <summary>
		/// Renames model only when another warp in WarpList already has its name. The trailing
		/// decimal digits are split off as a number, which is raised until prefix plus number is
		/// free. E.g. with "tie2" taken, a second "tie2" gets prefix "tie", and the loop tries
		/// tie2, tie3 and so on. A name with no trailing digits starts at 0, so "tie" becomes
		/// "tie0" if that is free. A digit run beyond int range makes int.Parse throw.
		/// </summary>
		public void GetNewWarpName(ClothWarpThread model)
		{
			bool bOverlap = false;
			foreach(ClothWarpThread model2 in WarpList)
				if( model2 != model && model2.Name == model.Name)
					bOverlap = true;
			if(!bOverlap)
				return;

			string name = model.Name;
			int ID = 0;
			int nNumID = 0;
			// Scans from the end and stops at the first non-digit, so only a trailing run of
			// digits counts.
			for(int i=0; i<name.Length; i++)//末尾の数字を調べる。
			{
				char c = name[(name.Length-i-1)];
				if(c >= '0' && c <= '9')
					nNumID++;
				else
					break;
			}
			string prefix = name;
			if(nNumID>0)
			{
				ID = int.Parse(name.Substring(name.Length-nNumID));//末尾の数字を数値として取り出す。
				prefix = name.Substring(0,name.Length-nNumID);
			}
			// FindWarpThread also sees model itself if it is already in the list, so its current
			// name counts as taken.
			for(; FindWarpThread(prefix+ID)!=null; ID++)//末尾の数字を増加させて、予約されているか検索。無くなったらループ終了
			{
			}
			model.Name = prefix+ID;
		}

		/// <summary>
		/// Builds a warp from the points selected on the context's shells. If exactly one shell
		/// yields a non-empty run, that run is used directly, with every entry mapped to that
		/// shell. Otherwise the selected points of the contributing shells are renumbered into one
		/// global id space, resolved as one run by a Patch, and mapped back to per-shell local
		/// indices. Returns the new registered warp, or null when fewer than num run vertices
		/// result.
		/// </summary>
		public ClothWarpThread AddWarp(ModelContext atContext, String name)
		{
    		// Minimum number of run vertices a warp needs before it is created.
    		int num = 1;
			
			List<List<int>> runVertices = new List<List<int>>();
			List<AtModel> sms = new List<AtModel>();
			
			//選択した頂点グループを抜き出し
			foreach(AtModel sm in atContext.Shells)
			{
				List<int> concreteIndices = sm.Shell.GetRunVertices(sm.Shell.SelectPoints);
				// A null or empty run means the shell contributes nothing and is left out of both
				// lists, so runVertices and sms stay index-aligned.
				if(concreteIndices!=null && concreteIndices.Count>0)
				{
					runVertices.Add(concreteIndices);
					sms.Add(sm);
				}
			}
			if(runVertices.Count==1)//単体衣装になら。
			{
				List<int> indices = runVertices[0];
				if(indices!=null && indices.Count>=num)
				{
					ClothWarpThread stuWarp = new ClothWarpThread();
					stuWarp.Name = name;
					GetNewWarpName(stuWarp);
					stuWarp.RunVertexIndex = indices.ToArray();
					stuWarp.RunVertexMesh = new AtModel[indices.Count];
					for (int i=0; i<indices.Count; i++) stuWarp.RunVertexMesh[i] = sms[0];

					m_warpList.Add(stuWarp);
					return stuWarp;
				}
			}
			else//複合衣装の場合
			{
				List<ControlMesh> cms = new List<ControlMesh>();
				List<AtModel> runSms = new List<AtModel>();
				
				//メッシュのインデックスをVertexIDに変換
			    Patch patch = new Patch(new CubicBSpline());
			    patch.SetShell(sms);
				
				// Each shell's ids are offset by the total position count of the shells before it;
				// e.g. with shells of 100 and 50 positions, point 3 on the second shell becomes id
				// 103.
				List<int> ids = new List<int>(); int nOffset = 0;
				foreach(AtModel sm in sms)
				{
					for(int i=0; i<sm.Shell.SelectPoints.Length; i++)
					{
						ids.Add(sm.Shell.SelectPoints[i]+nOffset);
					}
					nOffset += sm.Shell.Positions.Length;
				}
				
				//全メッシュのVertexIDで、相互に内包されている点を探し、実体IDに変換し、VertexIDを破棄する
				List<int> runVertices2 = patch.GetRunVertices(ids.ToArray());
				if( runVertices2 != null)
				{
					// Each id is reduced by each shell's position count until it falls inside one
					// shell; e.g. 103 is not below 100 and becomes 3, which is below 50, so it
					// maps to local index 3 on the second shell.
					for(int i=0; i<runVertices2.Count; i++)
					{
						foreach(AtModel sm in sms)
						{
							if(runVertices2[i] < sm.Shell.Positions.Length)
							{
								cms.Add(sm.Shell);
								runSms.Add(sm);
								break;
							}
							runVertices2[i] -= sm.Shell.Positions.Length;
						}
					}
					
					if(runVertices2.Count>=num)
					{
						ClothWarpThread stuWarp	= new ClothWarpThread();
						stuWarp.Name = name;
						GetNewWarpName(stuWarp);
						stuWarp.RunVertexIndex = runVertices2.ToArray();
						// RunVertexMesh lists one entry per index, as in the
						// single-shell branch.
						stuWarp.RunVertexMesh = runSms.ToArray();

						m_warpList.Add(stuWarp);
						return stuWarp;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Does nothing when disabled; otherwise overwrites one deformed vertex per move unit with
		/// its node's current global translation.
		/// </summary>
		public void UpdateClothDeform()
		{
			if( IsEnable )
			{
				foreach(MoveUnit moveUnit in MoveUnits)
					moveUnit.Model.Shell.PositionDeformed[moveUnit.Index] = moveUnit.SkelNode.GlobalMatrix.Translation;
			}
		}

		/// <summary>
		/// Units run in list order, and each reads its parent's current GlobalMatrix, so a parent
		/// rebuilt by an earlier unit contributes its new matrix this frame.
		/// </summary>
		public void UpdateClothSkeleton()
		{
			//物理で使うため、さらにスケルトン変換
			foreach(MoveUnit moveUnit in MoveUnits)
			{
				Matrix44 parentMatrix = moveUnit.ParentNode.GlobalMatrix;
				moveUnit.SkelNode.GlobalMatrix = moveUnit.SkelNode.LocalMatrix * parentMatrix;
			}

			//ネクタイ同士で当たり判定しない場合は、ここアップデートしているので、当たり判定なしの場合は影響なし。
			if( IsEnable )
				if(m_cloth!=null)	m_cloth.Update();
		}

		/// <summary>
		/// Removes from skel every SkeletonCloth node not referenced by a cloth node of any cloth
		/// set on atContext.Skeleton, not just this set. It collects the candidates first and
		/// strikes the referenced ones, so skel.Nodes is not changed while being iterated.
		/// </summary>
		public void RemoveUnuseClothNode(Skeleton skel, ModelContext atContext)
		{
			List<SkeletonNode> removeTarget = new List<SkeletonNode>();
			
			foreach(SkeletonNode node in skel.Nodes)
			{
				SkeletonCloth clothNode = node as SkeletonCloth;
				if(clothNode != null)
					removeTarget.Add(clothNode);
			}
			foreach(ClothSet clothSet in atContext.Skeleton.ClothSetList)
			{
				if(clothSet.Cloth!=null)
				{
					foreach(ClothSkeleton clothSkel in clothSet.Cloth.ClothSkeletons)
					{
						foreach(ClothWoof woof in clothSkel.Woofs)
						{
							foreach(ClothNode node in woof.Nodes)
								removeTarget.Remove(node.SkeletonNode);
						}
					}
				}
			}
			foreach(SkeletonNode node in removeTarget)
				skel.RemoveNode(node);
		}

		/// <summary>
		/// Drops the move units and the Cloth reference; the warps and collision groups are kept.
		/// </summary>
		public void RemoveCloth()
		{
			m_moveUnits.Clear();
			m_cloth	= null;
		}

		/// <summary>
		/// Does nothing without a Cloth. Builds one collision data set with a group per ColiGroup
		/// and turns sphere and capsule colliders into entries named after their parent. It hands
		/// the set to the Cloth with skel, then resets the Cloth. Collider types other than sphere
		/// and capsule are skipped.
		/// </summary>
		public void InitClothCollision(Skeleton skel)
		{
			if(m_cloth != null)
			{
				//ネクタイのスケルトンを検索し、クロスに登録する
				string name = "coli";
				
				ClothCollisionData pData = new ClothCollisionData();
				pData.Name = name;
			
				foreach(ColiGroup group in Collisions)
				{
					ClothCollisionGroupData coliGroup = new ClothCollisionGroupData();
					coliGroup.Name = "group1";
					
					//つなぎ目では複数出る
					foreach(ColiBase coli in group.Collisions)
					{
						// An entry whose type tag and runtime type disagree fails the as cast and
						// is skipped.
						switch(coli.CollisionType)
						{
						case EColiType.Sphere: {
							ColiSphere coliSphere = coli as ColiSphere;
							if(coliSphere != null)
							{
								ClothCollisionSphereData param = new ClothCollisionSphereData(coliSphere);
								param.Name = coliSphere.Parent.Name;
								param.Offset = coliSphere.Position;
								param.Radius = coliSphere.Radius;
								param.Replusion = coliSphere.Replusion;
								coliGroup.Spheres.Add(param);
							}
							break;}
						case EColiType.Capsule: {
							ColiCapsule coliCapsule = coli as ColiCapsule;
							if(coliCapsule != null)
							{
								ClothCollisionCapsuleData param = new ClothCollisionCapsuleData(coliCapsule);
								param.Name = coliCapsule.Parent.Name;
								param.Transform = coliCapsule.Transform.Value;
								param.Radius = coliCapsule.Radius;
								param.Length= coliCapsule.Length;
								param.Replusion = coliCapsule.Replusion;
								coliGroup.Capsules.Add( param );
							}
							break;}
						}
					}
					pData.Groups.Add(coliGroup);
				}
				
				m_cloth.InitCollision( skel, pData );
				m_cloth.Reset();
			}
		}
	}
}
