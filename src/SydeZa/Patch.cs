/*
 * Merges the shells of a list of models into one polygon mesh and computes per-vertex depth
 * vectors and, in some cases, tangents for it. A helper struct groups the polygons around a point,
 * an edge or a polygon. SetShell concatenates the shells and records where each shell's vertices
 * start. It then merges them into one part, and ApplyConnect redirects connected vertices to their
 * partner in another shell while keeping an unrewritten copy of the indices. SetShellVertex
 * refreshes positions from the shells' deformed data, and Calc accumulates Newell face vectors
 * over the unrewritten indices. NeighborPolygon sorts the vertices of its polygons into disjoint
 * groups relative to a point, edge or polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeZa
{
    /// <summary>
    /// A set of polygons, kept unique by Index, gathered around some element. Because it is a
    /// struct, copying Identity into a local gives an empty set whose list is created on the first
    /// AddPolygon, so later adds stay in that copy.
    /// </summary>
    public struct NeighborPolygon
    {
        public SEdge    Edge;
        public int      EdgeIndex;
        public List<PolygonNode>    Polygons;

        public NeighborPolygon( SEdge edge )
        {
            Edge = edge;
            Polygons = null;
            EdgeIndex = 0;
        }

        static NeighborPolygon  s_identity  = new NeighborPolygon( default(SEdge));
        /// <summary>
        /// Invalid differs from Identity only in carrying the edge (-1,-1) instead of the default
        /// edge.
        /// </summary>
        static NeighborPolygon  s_invalid   = new NeighborPolygon( new SEdge(-1,-1) );
        public static NeighborPolygon   Identity{   get{ return s_identity; } }
        public static NeighborPolygon   Invalid{    get{ return s_invalid; } }
        public static int               InvalidIndex{ get{  return -1; } }

        /// <summary>
        /// Zero until the first AddPolygon call creates the list.
        /// </summary>
        public int  AroundPolygonCount
        {
            get
            {
                if( Polygons != null )
                    return  Polygons.Count;
                return  0;
            }
        }

        /// <summary>
        /// Skips a polygon whose Index is already present, using a linear scan, so repeated adds of
        /// the same face are harmless.
        /// </summary>
        public void AddPolygon( PolygonNode pn )
        {
            if( Polygons != null )
            {
                foreach( PolygonNode node in Polygons )
                {
                    if( node.Index == pn.Index )
                        return;
                }
            }
            else
                Polygons = new List<PolygonNode>();
            Polygons.Add( pn );
        }

        /// <summary>
        /// Collects the distinct position indices of every corner of every polygon. posIdx maps a
        /// face-corner slot (IndexOffset + i) to a position. Polygons must already hold at least
        /// one polygon, since it is iterated directly.
        /// </summary>
        public int[] NeighborPoints( int[] posIdx )
        {
            HashSet<int>    retIndices = new HashSet<int>();
            foreach( PolygonNode node in Polygons )
            {
                int faceNum = node.FaceNum;
                for( int i = 0; i < faceNum; ++i )
                    retIndices.Add( posIdx[ node.IndexOffset + i] );
            }
            return  retIndices.ToArray();
        }
        /// <summary>
        /// Returns the polygon edges that have idx as an endpoint. The (i+1)%faceNum wrap pairs the
        /// last corner with the first, so a quad yields four edges. The result is an empty set when
        /// no polygon was added.
        /// </summary>
        public HashSet<SEdge>   NeighborEdges( int[] posIdx, int idx )
        {
            HashSet<SEdge>  retEdges = new HashSet<SEdge>();
            SEdge   temp;
            temp.Index1 = 0;
            temp.Index2 = 0;
            if( Polygons != null )
            {
                foreach( PolygonNode node in Polygons )
                {
                    int faceNum = node.FaceNum;
                    for( int i = 0; i < faceNum; ++i )
                    {
                        int index1 = posIdx[ node.IndexOffset + i];
                        int index2 = posIdx[ node.IndexOffset + ((i + 1)%faceNum) ];
                        if( idx == index1 || idx == index2 )
                        {
                            temp.Set( index1, index2 );
                            retEdges.Add( temp );
                        }
                    }
                }
            }
            return  retEdges;
        }

        /// <summary>
        /// Splits the vertices of the polygons around thisPoint into five disjoint groups. Example:
        /// the four quads around vertex 4 of a 3x3 grid numbered row by row give len1 {1,3,5,7},
        /// the vertices sharing an edge with 4, and len2 {0,2,6,8}, the rest of those quads. len3
        /// and len4 pick up vertices reached from len1 and then len3 through further polygons, and
        /// len5 holds whatever remains.
        /// </summary>
        public void NeighborPoints( int[] posIdx, int thisPoint, out int[] len1Array, out int[] len2Array, out int[] len3Array, out int[] len4Array, out int[] len5Array )
        {
            HashSet<int>    N        = new HashSet<int>();
            NeighborPolygon NEdge    = NeighborPolygon.Identity;
            NeighborPolygon NPolygon = NeighborPolygon.Identity;
            // N starts as every corner other than thisPoint. NEdge receives the polygons that
            // contain thisPoint, and NPolygon receives each polygon that has any other corner.
            foreach( PolygonNode node in Polygons )
            {
                int faceNum = node.FaceNum;
                for( int i = 0; i < faceNum; ++i )
                {
                    int index1 = posIdx[ node.IndexOffset + i];
                    if( thisPoint != index1 )
                    {
                        N.Add( index1 );
                        NPolygon.AddPolygon( node );
                    }
                    else
                        NEdge.AddPolygon( node );
                }
            }
            // A corner enters len1 when its next or previous corner in the face is thisPoint,
            // meaning it shares a polygon edge with it.
            HashSet<int>    len1Dict = new HashSet<int>();
            foreach( PolygonNode node in NEdge.Polygons )
            {
                int faceNum = node.FaceNum;
                for( int i = 0; i < faceNum; ++i )
                {
                    int index1 = posIdx[ node.IndexOffset + i];
                    int index2 = posIdx[ node.IndexOffset + ((i+1)%faceNum) ];
                    int index3 = posIdx[ node.IndexOffset + ((i+faceNum-1)%faceNum) ];
                    if( index2 == thisPoint || index3 == thisPoint )
                    {
                        len1Dict.Add( index1 );
                    }
                }
            }
            len1Array = len1Dict.ToArray();
            // Each later group only takes vertices it manages to remove from N, so removing len1
            // here keeps all five arrays disjoint.
            for( int i = 0; i < len1Array.Length; ++i )
                N.Remove( len1Array[i] );
            // The remaining corners of polygons that contain thisPoint, in the order they are
            // first met.
            List<int>    len2  = new List<int>();
            foreach( PolygonNode node in NEdge.Polygons )
            {
                int faceNum = node.FaceNum;
                for( int i = 0; i < faceNum; ++i )
                {
                    int index1 = posIdx[ node.IndexOffset + i];
                    if( N.Remove( index1 ) )
                        len2.Add( index1 );
                }
            }
            len2Array = len2.ToArray();

            // For every len1 vertex, its previous and next corners in any polygon where it appears
            // become len3 if still unclaimed.
            List<int>   len3  = new List<int>();
            foreach( int vI in len1Dict )
            {
                foreach( PolygonNode node in NPolygon.Polygons )
                {
                    int faceNum = node.FaceNum;
                    for( int ii = 0; ii < faceNum; ++ii )
                    {
                        if( vI == posIdx[ node.IndexOffset + ii] )
                        {
                            int index1 = posIdx[ node.IndexOffset + ((ii+1)%faceNum) ];
                            int index2 = posIdx[ node.IndexOffset + ((ii+faceNum-1)%faceNum) ];
                            if( N.Remove( index1 ) )
                                len3.Add( index1 );
                            if( N.Remove( index2 ) )
                                len3.Add( index2 );
                        }
                    }
                }
            }
            len3Array = len3.ToArray();

            // For each len3 vertex, the first matching corner in a polygon claims all
            // still-unclaimed corners of that polygon. The break stops the polygon from being
            // scanned again for the same vertex.
            List<int>   len4 = new List<int>();
            foreach( int wII in len3 )
            {
                foreach( PolygonNode node in NPolygon.Polygons )
                {
                    int faceNum = node.FaceNum;
                    for( int ii = 0; ii < faceNum; ++ii )
                    {
                        if( wII == posIdx[ node.IndexOffset + ii] )
                        {
                            for( int vI = 0; vI < faceNum; ++vI )
                            {
                                int index = posIdx[ node.IndexOffset + vI];
                                if( N.Remove( index ) )
                                {
                                    len4.Add( index );
                                }
                            }
                            break;
                        }
                    }
                }
            }
            len4Array = len4.ToArray();

            // Everything no earlier step claimed.
            len5Array = N.ToArray();
        }

        /// <summary>
        /// The edge form of the grouping. N starts as all distinct corner positions minus both edge
        /// endpoints, and each step below claims vertices out of N, so the five arrays are
        /// disjoint.
        /// </summary>
        internal void NeighborPoints( int[] posIdx, SEdge edge, out int[] len1Array, out int[] len2Array, out int[] len3Array, out int[] len4Array, out int[] len5Array )
        { 
            List<int>   N = NeighborPoints( posIdx ).ToList();
            N.Remove( edge.Index1 );
            N.Remove( edge.Index2 );
            NeighborPolygon NEdge    = NeighborPolygon.Identity;
            NeighborPolygon NPolygon = NeighborPolygon.Identity;
            // After the loop, polygons holds only the faces with no corner for which
            // edge.IsInclude is true. Step four searches these faces.
            List<PolygonNode>  polygons = Polygons.ToList();
            foreach( PolygonNode node in Polygons )
            {
                int faceNum = node.FaceNum;
                // A polygon can land in both NEdge and NPolygon. The break only stops the corner
                // scan once the polygon is recorded.
                if( node.IsInclude( edge, posIdx ) )
                    NEdge.AddPolygon( node );
                for( int i = 0; i < faceNum; ++i )
                {
                    int index = posIdx[ node.IndexOffset + i];
                    if( edge.IsInclude( index ) )
                    {
                        NPolygon.AddPolygon( node );
                        polygons.Remove(node );
                        break;
                    }
                }
            }
            {
                // len1: corners of the polygons for which IsInclude(edge, posIdx) holds.
                List<int>   len1  = new List<int>();
                int[]   eI = NEdge.NeighborPoints( posIdx );
                for( int i = 0; i < eI.Length; ++i  )
                {
                    if( N.Remove( eI[i] ) )
                        len1.Add( eI[i] );
                }
                len1Array = len1.ToArray();
            }
            {
                // len2: previous and next corners of each edge endpoint inside polygons that touch
                // an endpoint.
                List<int>   len2  = new List<int>();
                foreach( PolygonNode node in NPolygon.Polygons )
                {
                    for( int i = 0; i < node.FaceNum; ++i )
                    {
                        if( edge.IsInclude( posIdx[ node.IndexOffset + i] ) )
                        {
                            int index1 = posIdx[ node.IndexOffset + ((i+1)%node.FaceNum) ];
                            int index2 = posIdx[ node.IndexOffset + ((i+node.FaceNum-1)%node.FaceNum) ];
                            if( N.Remove( index1 ) )
                                len2.Add( index1 );
                            if( N.Remove( index2 ) )
                                len2.Add( index2 );
                        }
                    }
                }
                len2Array = len2.ToArray();
            }
            {
                // len3: any other corners of the polygons touching an endpoint.
                List<int>   len3  = new List<int>();
                int[] wI = NPolygon.NeighborPoints( posIdx );
                for( int i = 0; i < wI.Length; ++i )
                {
                    if( N.Remove( wI[i] ) )
                        len3.Add( wI[i] );
                }
                len3Array = len3.ToArray();
            }
            {
                // len4: corners of faces away from the edge that satisfy IsInclude for some edge
                // of an NEdge polygon.
                List<int>   len4  = new List<int>();
                SEdge   edge1;
                edge1.Index1 = 0;
                edge1.Index2 = 0;
                foreach( PolygonNode node in NEdge.Polygons )
                {
                    for( int i = 0; i < node.FaceNum; ++i )
                    {
                        edge1.Set( posIdx[node.IndexOffset + i],posIdx[ node.IndexOffset + ((i+1)%node.FaceNum) ] );
                        foreach( PolygonNode node2 in polygons )
                        {
                            if( node2.IsInclude( edge1, posIdx ) )
                            {
                                for( int ii = 0; ii < node2.FaceNum; ++ii )
                                {
                                    int index = posIdx[node2.IndexOffset + ii];
                                    if( N.Remove( index ) )
                                        len4.Add( index );
                                }
                            }
                        }
                    }
                }
                len4Array = len4.ToArray();
            }
            len5Array = N.ToArray();
        }

        /// <summary>
        /// Splits the vertices of the other polygons, those with a different Index from polyNode
        /// and lying outside polyNode, into two groups. len1 holds those joined by a polygon edge
        /// to a corner of polyNode, and len2 holds the rest.
        /// </summary>
        internal void NeighborPoints( int[] posIdx, PolygonNode polyNode, out int[] len1Array, out int[] len2Array )
        {
            HashSet<int>    count  = new HashSet<int>();
            foreach( PolygonNode node in Polygons )
            {
                int faceNum = node.FaceNum;
                if( polyNode.Index != node.Index )
                {
                    for( int i = 0; i < faceNum; ++i )
                    {
                        int index = posIdx[ node.IndexOffset + i];
                        if( !polyNode.IsInclude( index, posIdx ) )
                            count.Add( index );
                    }
                }
            }
            SEdge   temp;
            temp.Index1 = 0;
            temp.Index2 = 0;
            // For each corner of polyNode, both endpoints of every polygon edge touching it move
            // from count to already. Endpoints on polyNode were never in count, so the Remove
            // fails for them.
            HashSet<int>   already  = new HashSet<int>();
            for( int i = 0; i < polyNode.FaceNum; ++i )
            {
                int index = posIdx[ polyNode.IndexOffset + i];
                foreach( PolygonNode node in Polygons )
                {
                    int faceNum = node.FaceNum;
                    for( int ii = 0; ii < faceNum; ++ii )
                    {
                        temp.Set( posIdx[node.IndexOffset + ii],posIdx[ node.IndexOffset + ((ii+1)%faceNum) ] );
                        if( temp.IsInclude( index ) )
                        {
                            if( count.Remove( temp.Index1 ) )
                                already.Add( temp.Index1 );
                            if( count.Remove( temp.Index2 ) )
                                already.Add( temp.Index2 );
                        }
                    }
                }
            }
            len1Array = already.ToArray();
            len2Array = count.ToArray();
        }
    }
        #region PATCH
    /// <summary>
    /// A mesh assembled from several models' shells. Vertex indices of the merged mesh are a
    /// shell's offset plus its local index.
    /// </summary>
    public class Patch : PolygonMesh
    {
        public InterpFunc   Interp;
        internal DV_CalcMethod  m_inMethod;

        /// <summary>
        /// Parallel to ShellIndexOffset: entry i is the model whose shell starts at
        /// ShellIndexOffset[i] in the merged positions.
        /// </summary>
        System.Collections.Generic.List<AtModel>  m_shellList = new List<AtModel>();
        public System.Collections.Generic.List<int>    ShellIndexOffset = new List<int>();

        /// <summary>
        /// Copy of the face-corner indices taken before ApplyConnect redirects connected vertices.
        /// The depth calculations read this copy.
        /// </summary>
        int[]   m_posIdxOrig;
        /// <summary>
        /// Merged vertex indices whose face references ApplyConnect moved to a vertex of another
        /// shell.
        /// </summary>
        HashSet<int>    m_ignoreIndex = new HashSet<int>();
        public Patch( InterpFunc interp )
            : base()
        {
            Interp = interp;
            m_inMethod = DV_CalcMethod.METHOD_NEWELL_SQRT;
        }
        public System.Collections.Generic.List<AtModel>  ShellList{   get{  return  m_shellList; } }
        /// <summary>
        /// Matches by reference, hence the object casts. Returns -1 when the shell belongs to no
        /// model in the list.
        /// </summary>
        int     get_index_offset( LaShell shell )
        {
            for( int i = 0; i < m_shellList.Count; ++i )
            {
                if( (object)shell == (object)m_shellList[i].Shell )
                    return  ShellIndexOffset[i];
            }
            return -1;
        }
        public int[]    PositionIndexOrig{   get{   return  m_posIdxOrig; } } 
        public HashSet<int> IgnoreIndex{ get{   return  m_ignoreIndex; } }
        /// <summary>
        /// Walks the shells, subtracting each shell's position count. Example: shells of 10 and 20
        /// positions map index 15 to the second shell, local index 5. Past the end, it yields a
        /// null shell and 0.
        /// </summary>
        public void GetShellIndexFromPatchIndex( int index, out LaShell shell, out int shellIndex )
        {
            for( int i = 0; i < m_shellList.Count; ++i )
            {
                LaShell   p_shell = m_shellList[i].Shell;
                if( index < p_shell.Positions.Length )
                {
                    shell = p_shell;
                    shellIndex = index;
                    return;
                }
                index -= p_shell.Positions.Length;
            }
            shell = null;
            shellIndex = 0;
        }
        internal virtual void set_calc_depth_vector_method( DV_CalcMethod inMethod )
        {
            m_inMethod = inMethod;
        }
        /// <summary>
        /// Rebuilds everything from aShell. Offsets accumulate each shell's position count, so with
        /// 10 and 20 positions they are 0 and 10.
        /// </summary>
        public virtual void SetShell( System.Collections.Generic.List<AtModel>  aShell )
        {
            m_shellList.Clear();
            ShellIndexOffset.Clear();
            List<PolygonMesh>   list = new List<PolygonMesh>();
            int index = 0;
            foreach( AtModel mono in aShell  )
            {
                LaShell   shell = mono.Shell;
        	    list.Add(shell);
                m_shellList.Add( mono );
                ShellIndexOffset.Add( index );
                index += shell.Positions.Length;
            }
            // The merged data replaces all existing parts with a single part named "patch".
            Parts.Clear();
            if( list.Count>0 )
            {
                PolygonMesh polygonMesh = PolygonMesh.Merge(list, false, true);
                SetDataSource(polygonMesh.Positions, polygonMesh.Normals, polygonMesh.UV, (List<IndexedShapeData>)null, (EnvlNodeData[])null);
                AddPolygonPart("patch", polygonMesh.FaceVertNum, polygonMesh.PositionIndex, polygonMesh.NormalIndex, polygonMesh.UVIndex);
    			CalcNormal();
                // Must follow AddPolygonPart, because it copies and rewrites PositionIndex.
                // Tangents are allocated before SetShellVertex, which copies into them.
                ApplyConnect();
                Tangents = new Float3[Positions.Length];
                SetShellVertex();
            }
            else
            {
                // With no shells, the mesh is emptied to zero-length arrays rather than left with
                // old data.
                Positions = new Float3[0];
                m_posIdx = new int[0];
                FaceVertNum = new int[0];
            }
        }
		
		/// <summary>
		/// For every connection a shell holds toward another listed shell, face corners in this
		/// shell's range that reference SelfID + own offset are pointed at TargetID + target
		/// offset. Example: offsets 0 and 10, SelfID 3, TargetID 5 turns each reference to 3 into
		/// 15 and adds 3 to the ignore set.
		/// </summary>
		void ApplyConnect()
		{
            int vertStartIndex = 0;
            // ToArray keeps an unmodified copy before the loop below writes into the array
            // PositionIndex returns.
            m_posIdxOrig = PositionIndex.ToArray();
            int[]   posIdx = PositionIndex;
		    for( int i = 0; i < m_shellList.Count; ++i )
		    {
                AtModel pshell = m_shellList[i];
                int     index  = ShellIndexOffset[i];
                LaShell p_shell = pshell.Shell;
                foreach( System.Collections.Generic.KeyValuePair<AtModel,System.Collections.Generic.List<SConnect>> pair in p_shell.ConnectData )
                {
                    foreach( SConnect connect in pair.Value )
                    {
                        // The corner range of this shell assumes the merged corner indices follow
                        // the shell order of m_shellList.
                        int endIndex = vertStartIndex + p_shell.PositionIndex.Length;
                        int cofIdx = get_index_offset( pair.Key.Shell );
                        // Connections to a model not in the shell list are skipped.
                        if( cofIdx >= 0 )
                        {
                            for( int tri = vertStartIndex; tri < endIndex; ++tri )
                            {
                                int ind = posIdx[tri];
                                if( ind == connect.SelfID + index )
                                {
                                    posIdx[tri] = connect.TargetID + cofIdx;
                                    m_ignoreIndex.Add( ind );
                                }
                            }
                        }
                    }
                }
                // Advances by the shell's corner count, not its position count.
                vertStartIndex += p_shell.PositionIndex.Length;
    		}
		}

		/// <summary>
		/// Copies each shell's deformed positions into the merged array at the running vertex
		/// offset. Tangents are copied only for shells whose TangentType is A, since Calc only
		/// computes its own tangents when no shell has that type.
		/// </summary>
		public void SetShellVertex()
		{
		    int  vertStartIndex = 0;
		    foreach( AtModel mono in m_shellList )
		    {
                LaShell p_shell = mono.Shell;
                p_shell.PositionDeformed.CopyTo( Positions, vertStartIndex );
                if( p_shell.TangentType == ControlMesh.ETangentCalcType.A )
        		    p_shell.Tangents.CopyTo( Tangents, vertStartIndex );
                vertStartIndex += p_shell.VertexNum;
		    }
		}
        /// <summary>
        /// Sizes Normals to the merged position count. The depth calculations index both Normals
        /// and Tangents by position.
        /// </summary>
        public virtual void Init()
        {
            Normals = new Float3[Positions.Count()];
        }
        /// <summary>
        /// isNormalTangent becomes true if any shell has TangentType A, and then only depth vectors
        /// are computed. The two normalize flags are overwritten on each pass, so the last shell
        /// decides. An empty list leaves all three flags false.
        /// </summary>
        public virtual void Calc()
        {
            bool    isNormalTangent = false;
            bool    isNormalizedTangent = false;
            bool    isNormalizeDepth = false;
            foreach( AtModel mono in ShellList )
            {
                LaShell p_shell = mono.Shell;
                if( p_shell.TangentType == ControlMesh.ETangentCalcType.A )
                    isNormalTangent = true;
                isNormalizedTangent = p_shell.NormalizedTangent;
                isNormalizeDepth    = p_shell.NormalizedDepth;
            }
            if( isNormalTangent )
                calc_depth_newell_sqrt( isNormalizeDepth );
            else
                calc_depth_tangent_newell_sqrt( isNormalizedTangent, isNormalizeDepth );
        }
        /// <summary>
        /// Newell's method: summing Positions[a] x Positions[b] over each face's edges gives a
        /// vector normal to the face with twice its area as length. Example: the unit square
        /// (0,0,0),(1,0,0),(1,1,0),(0,1,0) sums to (0,0,2). Each corner's vertex receives the face
        /// vector, and the sums are normalized.
        /// </summary>
        void calc_depth_newell()
        {
            int  len = Normals.Count();
            int  faceVertEnd;
            int  faceNum;

            for (int i = 0, len2 = len; i < len2; ++i)
            {
                Normals[i] = Float3.Zero;
            }

            // The unrewritten indices keep each shell's faces on its own vertices, so connected
            // seams do not mix their sums.
            int[] posIndex = PositionIndexOrig;
            Float3 va;
            Float3 vb;
            faceVertEnd = 0;
            int faceNumLen = PolygonNum;
            for( int vfI = 0; vfI < faceNumLen; ++vfI)
            {
                faceNum = FaceVertNum[vfI];

                // The first cross product closes the loop from the last corner to the first. The
                // following loop adds the remaining consecutive pairs.
                int last = posIndex[ faceVertEnd + faceNum -1];
                int top  = posIndex[ faceVertEnd ];
                Float3.Cross(ref Positions[last], ref Positions[top], out va);

                for (int i = 0; i < faceNum - 1; ++i)
                {
                    last= posIndex[ faceVertEnd + i];
                    top = posIndex[ faceVertEnd + i + 1];
                    Float3.Cross(ref Positions[last], ref Positions[top], out vb);
                    va += vb;
                }

                for (int i = 0; i < faceNum; ++i)
                {
                    Normals[posIndex[faceVertEnd + i]] += va;
                }

                faceVertEnd += faceNum;

            }
            for (int i = 0; i < len; ++i)
            {
                Normals[i].Normalize();
            }

        }
        /// <summary>
        /// Same accumulation as calc_depth_newell. The result is either normalized or scaled to the
        /// square root of its length.
        /// </summary>
        void calc_depth_newell_sqrt( bool isNormalizeDepth )
        {
            int len = Normals.Count();
            int faceVertEnd;
            int faceNum;

             for (int i = 0; i < len; ++i)
            {
                Normals[i] = Float3.Zero;
            }

            int[] posIndex = PositionIndexOrig;
            faceVertEnd = 0;
            int faceNumLen = PolygonNum;
            for( int vfI = 0; vfI < faceNumLen; ++vfI)
            {
                faceNum = FaceVertNum[vfI];

                int last = posIndex[ faceVertEnd + faceNum -1];
                int top  = posIndex[ faceVertEnd ];
                Float3 va;
                Float3 vb;
                Float3.Cross(ref Positions[last], ref Positions[top], out va);

                for (int i = 0; i < faceNum - 1; ++i)
                {
                    last= posIndex[ faceVertEnd + i];
                    top = posIndex[ faceVertEnd + i + 1];
                    Float3.Cross(ref Positions[last], ref Positions[top], out vb);
                    va += vb;
                }

                for (int i = 0; i < faceNum; ++i)
                {
                    Normals[posIndex[faceVertEnd + i]] += va;
                }

                faceVertEnd += faceNum;

            }
            if( isNormalizeDepth )
            {
                for (int i = 0; i < len; ++i)
                {
                    Normals[i].Normalize();
                }
            }
            else
            {
                // Dividing by the square root of the length leaves that square root as the new
                // length. An accumulated length of 4 becomes 2, and 0.25 becomes 0.5.
                for( int i = 0; i < len; i++ )
                {
                    float mag = Normals[i].Length();
                    mag = (float)Math.Sqrt(mag);
                    Normals[i] /= mag;
                }
            }

        }
        /// <summary>
        /// Like calc_depth_newell_sqrt, but it also accumulates a tangent per face: the sum over
        /// face edges of the edge vector times the change in U across that edge. The tangent is
        /// added to every corner's vertex.
        /// </summary>
        void      calc_depth_tangent_newell_sqrt( bool isNormalizedTangent, bool isNormalizeDepth )
        {   
            int len = Normals.Count();
            int faceVertEnd;
            int faceNum;

            for (int i = 0; i < len; ++i)
            {
                Normals[i] = Float3.Zero;
                Tangents[i]= Float3.Zero;
            }

            int[] posIndex = PositionIndexOrig;
            faceVertEnd = 0;
            int faceNumLen = PolygonNum;
            for( int vfI = 0; vfI < faceNumLen; ++vfI)
            {
                faceNum = FaceVertNum[vfI];

                int last = posIndex[ faceVertEnd + faceNum -1];
                int top  = posIndex[ faceVertEnd ];
                // UVIndex is indexed by the same face-corner slot as posIndex, so each corner's UV
                // pairs with its position.
                int lastUV = UVIndex[faceVertEnd + faceNum - 1];
                int topUV  = UVIndex[faceVertEnd];
                Float3 va;
                Float3 vb;
                Float3 tan;
                Float3.Cross(ref Positions[last], ref Positions[top], out va);
                tan = (Positions[top] - Positions[last]) * (UV[topUV].X-UV[lastUV].X);

                for (int i = 0; i < faceNum - 1; ++i)
                {
                    last= posIndex[ faceVertEnd + i];
                    top = posIndex[ faceVertEnd + i + 1];
                    lastUV = UVIndex[faceVertEnd + i];
                    topUV  = UVIndex[faceVertEnd + i + 1];
                    Float3.Cross(ref Positions[last], ref Positions[top], out vb);
                    va += vb;
                    tan += (Positions[top] - Positions[last]) * (UV[topUV].X-UV[lastUV].X);
                }

                for (int i = 0; i < faceNum; ++i)
                {
                    int tri = posIndex[faceVertEnd + i];
                    Normals[tri] += va;
                    Tangents[tri]+= tan;
                }

                faceVertEnd += faceNum;

            }
            if( isNormalizeDepth )
            {
                for (int i = 0; i < len; ++i)
                {
                    Normals[i].Normalize();
                }
            }
            else
            {
                for( int i = 0; i < len; ++i )
                {
                    float mag = Normals[i].Length();
                    mag = (float)Math.Sqrt(mag);
                    Normals[i] /= mag;
                }
            }
            // Tangents stay unnormalized sums unless the last shell asked for normalized tangents.
            if( isNormalizedTangent )
            {
                for (int i = 0; i < len; ++i)
                {
                    Tangents[i].Normalize();
                }
            }
        }

        /// <summary>
        /// Scales positions about vecCenter component-wise and multiplies each normal by the same
        /// vector. Normals is indexed over the position count, so it must be at least as long as
        /// Positions. A later SetShellVertex replaces the scaled positions.
        /// </summary>
        public void SetScaling( bool bValid, Float3 vecScale, Float3 vecCenter )
        {
            if( bValid )
            {
                int len = Positions.Count();
                for (int i = 0; i < len; ++i)
                {
                    Positions[i] = (Positions[i] - vecCenter) * vecScale + vecCenter;
                    Normals[i] *= vecScale;
                }
            }
        }
    }
#endregion
}
