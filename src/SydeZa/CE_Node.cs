/*
 * Drives a chain of mesh vertices along a curve. The first two and last two run vertices, plus a
 * blended effector point, define a five-point cubic B-spline, and each interior run vertex is held
 * in a frame that rides that curve. Keys hold per-pose effector offsets, control-point parameters
 * and roundness values. set_effector_position weights the keys by how closely each key's RefVector
 * matches the current direction from the base bone to the ref bone, and get_5_point then gathers
 * the curve points. Run vertices must first be set through Create, Load or ModifyVertex, which
 * also size the parameter and local-position arrays. MakeLocalPosition records each interior
 * vertex relative to the curve; Update later re-poses that record on the new curve and adds the
 * resulting offset into m_positionTmp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeZa
{
    public class CE_Node
    {
        public String Name;

        // BaseBone : CalcVector 계산시 기준이 되는 본
        SkeletonNode m_baseBone;
        public SkeletonNode BaseBone
        {
            get { return m_baseBone; }
            set { m_baseBone = value; }
        }

        bool m_baseTip;
        public bool BaseTip
        {
            get { return m_baseTip; }
            set { m_baseTip = value; }
        }

        /// <summary>
        /// Global matrix of the base bone. When BaseTip is set and the node is a SkeletonBone, the
        /// translation is moved to the bone tip; otherwise the tip flag has no effect. Reading this
        /// with a null BaseBone throws, so callers check it first, as set_effector_position does.
        /// </summary>
        public Matrix44 BaseBoneMatrix
        {
            get
            {
                Matrix44 matRet = BaseBone.GlobalMatrix;
                if (BaseTip)
                {
                    SkeletonBone rb = BaseBone as SkeletonBone;
                    if (rb != null) matRet.Translation = rb.GetBoneTip();
                }
                return matRet;
            }
        }

        // RefBone : Effector 계산에 사용하는 방향을 결정하는 본
        SkeletonNode m_refBone;
        public SkeletonNode RefBone
        {
            get { return m_refBone; }
            set { m_refBone = value; }
        }
        bool m_refTip;
        public bool RefTip
        {
            get { return m_refTip; }
            set { m_refTip = value; }
        }
        /// <summary>
        /// Same rule as BaseBoneMatrix, applied to RefBone and RefTip.
        /// </summary>
        public Matrix44 RefBoneMatrix
        {
            get
            {
                Matrix44 matRet = RefBone.GlobalMatrix;
                if (RefTip)
                {
                    SkeletonBone rb = RefBone as SkeletonBone;
                    if (rb != null) matRet.Translation = rb.GetBoneTip();
                }
                return matRet;
            }
        }

        bool m_isMirrorExist;
        public bool IsMirrorExist
        {
            get { return m_isMirrorExist; }
            set { m_isMirrorExist = value; }
        }

        int m_layer;
        public int Layer
        {
            get { return m_layer; }
            set { m_layer = value; }
        }

        /// <summary>
        /// Blended effector in world space. Only set_effector_position writes it, and get_5_point
        /// copies it in as the middle spline point.
        /// </summary>
        Float3 m_posEffector;
        public Float3 EffectorPos
        {
            get { return m_posEffector; }
        }
        // 각 keys의 값을 블렌드해서 만든 컨트롤 포인트 파라미터
        float[] _controlPointParameter;
        /// <summary>
        /// One curve parameter per interior run vertex, blended from the keys by
        /// set_effector_position; entry i belongs to run vertex i+1.
        /// </summary>
        public float[] ControlPointParameter
        {
            get { return _controlPointParameter; }
        }
        // 원하는 컨트롤 포인트 파라미터에 옮겨가는 정도
        public float Roundness;
        // Roundness 곡선을 그릴 때 대응하는 Key에 곱해지는 값
        public float RoundWeight1 = 1.0f;
        /// <summary>
        /// RoundWeight2 is used only when Roundness is non-zero, to scale the two side points
        /// CalcSpline adds around the effector. RoundWeight1 scales the effector's own term in both
        /// cases.
        /// </summary>
        public float RoundWeight2 = 1.0f;

        List<CE_Key> m_keys = new List<CE_Key>();
        public List<CE_Key> Keys
        {
            get { return m_keys; }
        }
        /// <summary>
        /// The new key is handed the current blended parameter array and its length, so Create,
        /// Load or ModifyVertex must have run first. Names are not checked for duplicates, and
        /// FindKey returns only the first match.
        /// </summary>
        public CE_Key AddKey( string name )
        {
            CE_Key key = new CE_Key();
            key.Create( name, _controlPointParameter.Length, _controlPointParameter );
            m_keys.Add( key );
            return key;
        }

        public void RemoveKey( string name )
        {
            for (int i = 0; i < m_keys.Count; i++)
            {
                CE_Key key = m_keys[ i ];
                if ( key.Name == name )
                {
                    m_keys.Remove( key );
                    // Step back because Remove shifted the next key into slot i; without this, the
                    // second of two adjacent keys with the same name would be skipped.
                    i--;
                }
            }
        }

        /// <summary>
        /// Parallel arrays: run vertex k is m_runVertexIndex[k] in mesh m_runVertexMesh[k].
        /// Vertices 0, 1, n-2 and n-1 define the spline ends, and vertices 1 to n-2 are the control
        /// points moved along it.
        /// </summary>
        ControlMesh[] m_runVertexMesh;
        int[] m_runVertexIndex;

        /// <summary>
        /// Projects each interior vertex's current deformed position onto the curve and stores the
        /// result as the key's parameters. The curve uses m_posEffector from the last blend as its
        /// middle point. get_near_param resets Roundness and both round weights, so the curve is
        /// the plain, unrounded spline, and those fields stay reset until the next
        /// set_effector_position.
        /// </summary>
        public void CalcAutoParam( CE_Key key )
        {
            // 근역 파라미터를 자동으로 산출한다.
            get_5_point();
            for (int i = 0; i < _controlPointParameter.Length; i++)
                key.ControlPointParam[i] = get_near_param( m_runVertexMesh[i + 1].PositionDeformed[m_runVertexIndex[i + 1]] );
        }

        /// <summary>
        /// Spline points in deformed positions: first two run vertices, the effector, then the last
        /// two run vertices.
        /// </summary>
        Float3[] m_point5 = new Float3[5];
        /// <summary>
        /// Mesh and index of run vertices 0, 1, n-2 and n-1, kept so get_5_point can read the
        /// spline ends directly.
        /// </summary>
        ControlMesh[] m_fourMesh = new ControlMesh[ 4 ];
        int[] m_fourIndex = new int[ 4 ];

        public CE_Key FindKey( string name )
        {
            foreach (CE_Key key in m_keys) {
                if ( key.Name == name ) return key;
            }
            return null;
        }

        /// <summary>
        /// These setters replace the arrays without refreshing m_fourMesh and m_fourIndex or
        /// resizing the parameter arrays; ModifyVertex does all of that.
        /// </summary>
        public ControlMesh[] RunVertexMesh
        {
            get { return m_runVertexMesh; }
            set { m_runVertexMesh = value; }
        }
        public int[] RunVertexIndex
        {
            get { return m_runVertexIndex; }
            set { m_runVertexIndex = value; }
        }

        // 대상 정점이 스킨메시의 뒤쪽에서 Select돼서 정점이 역순으로 저장된 경우 원상복귀.
        public void InverseRunVertex()
        {
            // Reverses both arrays into new ones, then refreshes the four cached end vertices. For
            // indices [7,8,9,10,11] the result is [11,10,9,8,7], and the cached ends become 11,
            // 10, 8 and 7. The keys' control-point parameters are not reordered.
            int length = m_runVertexIndex.Length;
            int[] arrIndex = new int[length];
            ControlMesh[] arrMesh = new ControlMesh[length];

            for (int i = 0;i < length;i++)
            {
                arrIndex[i] = m_runVertexIndex[length - 1 - i];
                arrMesh[i] = m_runVertexMesh[length - 1 - i];
            }

            m_runVertexIndex = arrIndex;
            m_runVertexMesh = arrMesh;

            m_fourIndex[ 0 ] = m_runVertexIndex[ 0 ];
            m_fourIndex[ 1 ] = m_runVertexIndex[ 1 ];
            m_fourIndex[ 2 ] = m_runVertexIndex[ m_runVertexIndex.Length - 2 ];
            m_fourIndex[ 3 ] = m_runVertexIndex[ m_runVertexIndex.Length - 1 ];
            m_fourMesh[ 0 ] = m_runVertexMesh[ 0 ];
            m_fourMesh[ 1 ] = m_runVertexMesh[ 1 ];
            m_fourMesh[ 2 ] = m_runVertexMesh[ m_runVertexMesh.Length - 2 ];
            m_fourMesh[ 3 ] = m_runVertexMesh[ m_runVertexMesh.Length - 1 ];
        }

        // index번째 제어점의 위치
        Float3 CalcCurveOnPosition( int index )
        {
            // Uses the blended parameter, so the result reflects the last set_effector_position.
            return CalcSpline( _controlPointParameter[ index ] );
        }
        
        /// <summary>
        /// Brute-force projection: samples parameters from 0 to 3.99 in steps of 0.01 (400 curve
        /// evaluations) and returns the one whose point lies closest to target. Because the test is
        /// strict, ties keep the earlier parameter. The reset of Roundness and the round weights
        /// also affects every later CalcSpline call until the next blend.
        /// </summary>
        float get_near_param( Float3 target )
        {
            Roundness = 0.0f;
            RoundWeight1 = 1.0f;
            RoundWeight2 = 1.0f;
            float dif = 0.01f;
            float last = 4.0f;
            float minLen = float.MaxValue;
            float minParam = 0.0f;

            for (float f = 0.0f; f < last; f += dif)
            {
                float len = (target - CalcSpline( f )).Length();
                if ( len < minLen )
                {
                    minLen = len;
                    minParam = f;
                }
            }
            return minParam;
        }

        // index번째 제어점에 작용하고 있는 행렬
        public Matrix44 CalcCurveOnMatrix( int index )
        {
            // The frame origin is the curve point at the control parameter. A point 0.1 further
            // along, together with the base bone's Backward vector, is passed to LookAtX_Z to
            // orient it, so BaseBone must be set.
            float fParam = _controlPointParameter[ index ];
            Float3 pos = CalcSpline( fParam );
            Float3 nextpos = CalcSpline( fParam + 0.1f );
            Matrix44 matRet;
            MatrixUtil.LookAtX_Z( out matRet, pos, nextpos, BaseBone.GlobalMatrix.Backward );
            return matRet;
        }

        // param에서의 행렬
        public Matrix44 CalcCurveOnMatrix( float param )
        {
            // Same frame as the index overload, but for any parameter; MakeLocalPosition and
            // Update call this one.
            Float3 pos = CalcSpline( param );
            Float3 nextpos = CalcSpline( param + 0.1f );
            Matrix44 matRet;
            MatrixUtil.LookAtX_Z( out matRet, pos, nextpos, BaseBone.GlobalMatrix.Backward );
            return matRet;
        }

        // 중심 위치 계산
        public Float3 GetCenterPosition()
        {
            // Averages the undeformed Positions, not PositionDeformed, of every run vertex.
            Float3 ret = Float3.Zero;
            for (int i = 0; i < m_runVertexIndex.Length; i++)
            {
                ret += m_runVertexMesh[ i ].Positions[ m_runVertexIndex[ i ] ];
            }
            return ret / (float)m_runVertexIndex.Length;
        }

        // 첫번째 이펙터 위치 계산
        public Float3 GetFirstEffectorPosition()
        {
            // Takes the deformed middle run vertex: for 5 vertices it uses index 2, and for 6 it
            // averages indices 2 and 3.
            int length = m_runVertexIndex.Length;
            if ((length & 1) == 1)	// 홀수
            {
                return m_runVertexMesh[ length / 2 ].PositionDeformed[ m_runVertexIndex[ length / 2 ] ];
            }
            else	// 짝수
            {
                return (m_runVertexMesh[ length / 2 ].PositionDeformed[ m_runVertexIndex[ length / 2 ] ] + m_runVertexMesh[ length / 2 - 1 ].PositionDeformed[ m_runVertexIndex[ length / 2 - 1 ] ]) * 0.5f;
            } 
        }

        /// <summary>
        /// Captures the rest relationship. After blending the keys and rebuilding the five points,
        /// each interior vertex's deformed position is stored in the local frame of the curve at
        /// its parameter. Update depends on these values, and roundWeight scales only the blended
        /// Roundness.
        /// </summary>
        public void MakeLocalPosition( Skeleton skel, float roundWeight )
        {
            set_effector_position( skel, roundWeight );
            get_5_point();

            for (int i = 0; i < _controlPointParameter.Length; i++)
            {
                Matrix44 CoM = CalcCurveOnMatrix( _controlPointParameter[ i ] );
                m_localPosition[i] = Float3.Transform( m_runVertexMesh[i + 1].PositionDeformed[m_runVertexIndex[i + 1]], Matrix44.Invert(CoM) );
            }
        }

        /// <summary>
        /// Re-blends for the current pose and re-poses each stored local position on the new curve
        /// frame. The difference from the vertex's current deformed position is added to
        /// m_positionTmp rather than assigned, so any value already there is kept.
        /// </summary>
        public void Update( Skeleton skel, float roundWeight )
        {
            set_effector_position( skel, roundWeight );
            get_5_point();
            
            for (int i = 0; i < _controlPointParameter.Length; i++)
            {
                Matrix44 CoM = CalcCurveOnMatrix( _controlPointParameter[ i ] );

                m_runVertexMesh[ i + 1 ].m_positionTmp[ m_runVertexIndex[ i + 1 ] ] += Float3.Transform( m_localPosition[ i ], CoM ) - m_runVertexMesh[ i + 1 ].PositionDeformed[ m_runVertexIndex[ i + 1 ] ];
            }
        }

        /// <summary>
        /// Counts interior run vertices, clamped at zero; for 5 run vertices it is 3. It matches
        /// _controlPointParameter.Length when the arrays were set through Create, Load or
        /// ModifyVertex.
        /// </summary>
        public int ControlPointNum
        {
            get
            {
                if ( m_runVertexIndex.Count() <= 2 ) return 0;
                return m_runVertexIndex.Count() - 2;
            }
        }

        void DeleteKey( int index )
        {
            m_keys.Remove( m_keys[ index ] );
        }
        /// <summary>
        /// Replaces the key at index with a new key that carries only the name; nothing from the
        /// old key is kept.
        /// </summary>
        void DisplaceKey( int index, string name )
        {
            CE_Key key = new CE_Key();
            key.Name = name;
            m_keys[ index ] = key;
        }

        /// <summary>
        /// Unit direction from the base bone frame (tip-adjusted through BaseBoneMatrix) to the ref
        /// bone's position or tip, expressed in base-bone local space. The length is floored at
        /// 0.001 so coincident bones do not divide by zero; such a vector then comes out shorter
        /// than 1.
        /// </summary>
        public Float3 GetRefVector( Skeleton skel )
        {
            Float3 refPos = RefBone.GlobalMatrix.Translation;
            if ( RefTip )
            {
                SkeletonBone rb = RefBone as SkeletonBone;
                if ( rb != null ) refPos = rb.GetBoneTip();
            }

            Matrix44 bm = BaseBoneMatrix;
            refPos = Float3.Transform( refPos, Matrix44.Invert(bm) );
            float len = refPos.Length();
            if ( len < 0.001f ) len = 0.001f;
            refPos /= len;
            return refPos;
        }

        enum ESet {
            SET_COLOR_SPLINE = 0x0001,
            SET_COLOR_EFFECTOR = 0x0002,
            SET_COLOR_CONTROL_POINT = 0x0007,
        };
        /// <summary>
        /// Blends the keys for the current pose. With no keys or a missing bone it returns early,
        /// leaving the previous effector and parameters in place. Every path returns true.
        /// </summary>
        bool set_effector_position( Skeleton skel, float roundWeight )
        {
            int i, j;
            if ( m_keys.Count == 0 ) return true;
            if (BaseBone == null || RefBone == null ) return true;

            Float3 refPos = GetRefVector(skel);
            Matrix44 matBase = BaseBoneMatrix;

            // 방향벡터 추출
            float Sum = 0.0f;
            float Min = 1.0f;
            for ( i = 0; i < m_keys.Count; i++ )
            {
                // For unit vectors, the weight is 0 when the key's RefVector matches refPos and 1
                // when it points the opposite way, so smaller means closer.
                m_keys[i].Weight = 0.5f - Float3.Dot( m_keys[i].RefVector, refPos ) * 0.5f;
                if (Min > m_keys[i].Weight) Min = m_keys[i].Weight;
            }
            // An exact match wins outright: matching keys get 1 and all others 0, and after
            // normalization several matches share the weight equally.
            if (Min == 0) {
                for ( i = 0; i < m_keys.Count; i++ )
                {
                    if ( m_keys[i].Weight != 0 ) m_keys[i].Weight = 0.0f;
                    else {
                        m_keys[i].Weight = 1.0f;
                        Sum += 1.0f;
                    }
                }
            } else {
                // Otherwise each weight becomes Min divided by that key's distance. Example:
                // distances 0.2 and 0.6 give 1 and 1/3, Sum is 4/3, and normalizing yields 0.75
                // and 0.25.
                for ( i = 0; i < m_keys.Count; i++ )
                {
                    if (m_keys[i].Weight == 0) m_keys[i].Weight = 0.0f;
                    else m_keys[i].Weight = 1.0f / (m_keys[i].Weight/Min);
                    Sum += m_keys[i].Weight;
                }
            }

            // 블렌드 처리
            Float3 effectorPos = Float3.Zero;
            // Accumulators restart at zero, so the round weights are rebuilt purely from the keys
            // instead of keeping their reset value of 1.
            for (j = 0; j < ControlPointNum; j++)
                _controlPointParameter[j] = 0.0f;
            Roundness = 0.0f;
            RoundWeight1 = 0.0f;
            RoundWeight2 = 0.0f;

            for ( i = 0; i < m_keys.Count; i++ )
            {
                m_keys[i].Weight /= Sum;
                float weight = m_keys[i].Weight;
                if ( weight > 0.0f ) {
                    effectorPos += m_keys[i].EffectorVector * weight;
                    // roundWeight scales only Roundness, not the round weights or the effector.
                    Roundness += m_keys[ i ].Roundness * weight * roundWeight;
                    RoundWeight1 += m_keys[ i ].RoundWeight1 * weight;
                    RoundWeight2 += m_keys[ i ].RoundWeight2 * weight;

                    for ( j = 0; j < ControlPointNum; j++ )
                        _controlPointParameter[ j ] += m_keys[ i ].ControlPointParam[ j ] * weight;
                }
            }

            // Key effector vectors are in base-bone local space; this moves the blend into world
            // space.
            effectorPos = Float3.Transform( effectorPos, matBase );
            m_posEffector = effectorPos;
            return true;
        }

        /// <summary>
        /// Shifts the blended effector by move, given in base-bone local space like EffectorVector.
        /// Each key gets move * w / Σw², so with the normalized weights of the last blend the blend
        /// moves by exactly move. Example: weights 0.75 and 0.25 give Σw² = 0.625, so the keys move
        /// by 1.2 and 0.4 times move, and 0.75*1.2 + 0.25*0.4 = 1.
        /// </summary>
        public void MoveEffector( Float3 move )
        {
            float normSum = 0.0f;
            foreach ( CE_Key key in m_keys ) {
                normSum += key.Weight * key.Weight;
            }
            // The negated comparison also returns when the sum is NaN.
            if ( !( normSum > 0.0f ) ) return;

            foreach ( CE_Key key in m_keys ) {
                if ( !( key.Weight > 0.0f ) ) continue;
                key.EffectorVector += move * ( key.Weight / normSum );
            }
        }

        // 저장한 내용을 로딩
        // data : 로딩할 데이터
        // skel : 스켈레톤 정보
        public void Load( LAC_Node data, Skeleton skel )
        {
            Name = data.ClusterName;
            BaseBone = skel.FindNode( data.BaseName );
            // These two base bone names are mapped to the bones named without the trailing suffix.
            if ( data.BaseName == "j_sako_r_d") BaseBone = skel.FindNode("j_sako_r");
            else if (data.BaseName == "j_sako_l_d" ) BaseBone = skel.FindNode("j_sako_l");
            BaseTip = data.IsBaseTip;
            RefBone = skel.FindNode( data.RefName );
            RefTip = data.IsRefTip;
            IsMirrorExist = data.IsMirrorExist;
            Layer = data.LayerID;

            // ctrlNum is the run vertex count minus 2. With fewer than 2 run vertices the array
            // size is negative and the allocation throws.
            int ctrlNum = data.RunVertexIndex.Length - 2;
            _controlPointParameter = new float[ ctrlNum ];

            for ( int i = 0; i < ctrlNum; i++ ) {
                _controlPointParameter[ i ] = 0.0f;
            }
            m_localPosition = new Float3[ ctrlNum ];
            // Loaded keys are appended to any already present; the list is not cleared.
            for ( int i = 0; i < data.Keys.Length; i++ )
            {
                CE_Key key = new CE_Key();
                key.Load( data.Keys[ i ] );
                m_keys.Add( key );
            }

            // Indices are copied into a new array, while the mesh array from data is kept by
            // reference.
            m_runVertexIndex = new int[ data.RunVertexIndex.Length ];
            for ( int i = 0; i < data.RunVertexIndex.Length; i++ )
            {
                m_runVertexIndex[ i ] = data.RunVertexIndex[ i ];
            }
            m_runVertexMesh = data.RunVertexMesh;
            m_fourIndex[ 0 ] = m_runVertexIndex[ 0 ];
            m_fourIndex[ 1 ] = m_runVertexIndex[ 1 ];
            m_fourIndex[ 2 ] = m_runVertexIndex[ m_runVertexIndex.Length - 2 ];
            m_fourIndex[ 3 ] = m_runVertexIndex[ m_runVertexIndex.Length - 1 ];
            m_fourMesh[ 0 ] = m_runVertexMesh[ 0 ];
            m_fourMesh[ 1 ] = m_runVertexMesh[ 1 ];
            m_fourMesh[ 2 ] = m_runVertexMesh[ m_runVertexMesh.Length - 2 ];
            m_fourMesh[ 3 ] = m_runVertexMesh[ m_runVertexMesh.Length - 1 ];
        }

        public void Create( Skeleton skel, int[] runVert, ControlMesh mesh, string name )
        {
            // Every run vertex is paired with the single mesh given; runVert itself is stored by
            // reference.
            Name = name;

            int ctrlNum = runVert.Length - 2;
            _controlPointParameter = new float[ ctrlNum ];

            for ( int i = 0; i < ctrlNum; i++ ) {
                _controlPointParameter[ i ] = 0.0f;
            }
            m_localPosition = new Float3[ ctrlNum ];

            m_runVertexIndex = runVert;
            m_runVertexMesh = new ControlMesh[ runVert.Length ];
            for ( int i = 0; i < runVert.Length; i++ ) { 
                m_runVertexMesh[ i ] = mesh;
            }

            // Each existing key is handed its own name, the new control-point count and the
            // freshly zeroed parameter array, so it matches the new run.
            foreach ( CE_Key key in m_keys )
            {
                key.Create( key.Name, ctrlNum, _controlPointParameter );
            }
            m_fourIndex[ 0 ] = m_runVertexIndex[ 0 ];
            m_fourIndex[ 1 ] = m_runVertexIndex[ 1 ];
            m_fourIndex[ 2 ] = m_runVertexIndex[ m_runVertexIndex.Length - 2 ];
            m_fourIndex[ 3 ] = m_runVertexIndex[ m_runVertexIndex.Length - 1 ];
            m_fourMesh[ 0 ] = m_runVertexMesh[ 0 ];
            m_fourMesh[ 1 ] = m_runVertexMesh[ 1 ];
            m_fourMesh[ 2 ] = m_runVertexMesh[ m_runVertexMesh.Length - 2 ];
            m_fourMesh[ 3 ] = m_runVertexMesh[ m_runVertexMesh.Length - 1 ];
        }

        public void Create( Skeleton skel, int[] runVert, ControlMesh[] mesh, string name )
        {
            // runVert and mesh are stored by reference, and entries pair by position, so both must
            // have the same length.
            Name = name;

            int ctrlNum = runVert.Length - 2;
            _controlPointParameter = new float[ ctrlNum ];

            for ( int i = 0; i < ctrlNum; i++ ) {
                _controlPointParameter[ i ] = 0.0f;
            }
            m_localPosition = new Float3[ ctrlNum ];

            m_runVertexIndex = runVert;
            m_runVertexMesh = mesh;

            foreach ( CE_Key key in m_keys )
            {
                key.Create( key.Name, ctrlNum, _controlPointParameter );
            }

            m_fourIndex[ 0 ] = m_runVertexIndex[ 0 ];
            m_fourIndex[ 1 ] = m_runVertexIndex[ 1 ];
            m_fourIndex[ 2 ] = m_runVertexIndex[ m_runVertexIndex.Length - 2 ];
            m_fourIndex[ 3 ] = m_runVertexIndex[ m_runVertexIndex.Length - 1 ];
            m_fourMesh[ 0 ] = m_runVertexMesh[ 0 ];
            m_fourMesh[ 1 ] = m_runVertexMesh[ 1 ];
            m_fourMesh[ 2 ] = m_runVertexMesh[ m_runVertexMesh.Length - 2 ];
            m_fourMesh[ 3 ] = m_runVertexMesh[ m_runVertexMesh.Length - 1 ];
        }

        public void ModifyVertex( int[] runVert, ControlMesh[] mesh )
        {
            // Swaps in a new run and replaces the blended parameters and local positions with
            // fresh arrays, so MakeLocalPosition must run again before Update.
            m_runVertexIndex = runVert;
            m_runVertexMesh = mesh;

            int ctrlNum = runVert.Length - 2;
            _controlPointParameter = new float[ ctrlNum ];

            for ( int i = 0; i < ctrlNum; i++ ) {
                _controlPointParameter[ i ] = 0.0f;
            }
            m_localPosition = new Float3[ ctrlNum ];

            foreach ( CE_Key key in m_keys )
            { 
                key.Create( key.Name, ctrlNum, _controlPointParameter );
            }

            m_fourIndex[ 0 ] = m_runVertexIndex[ 0 ];
            m_fourIndex[ 1 ] = m_runVertexIndex[ 1 ];
            m_fourIndex[ 2 ] = m_runVertexIndex[ m_runVertexIndex.Length - 2 ];
            m_fourIndex[ 3 ] = m_runVertexIndex[ m_runVertexIndex.Length - 1 ];
            m_fourMesh[ 0 ] = m_runVertexMesh[ 0 ];
            m_fourMesh[ 1 ] = m_runVertexMesh[ 1 ];
            m_fourMesh[ 2 ] = m_runVertexMesh[ m_runVertexMesh.Length - 2 ];
            m_fourMesh[ 3 ] = m_runVertexMesh[ m_runVertexMesh.Length - 1 ];
        }

        // 3차 B-스플라인 함수
        float cubic_b_spline( float fParam )
        {
            // Uniform cubic B-spline basis centred on 0 and nonzero only on (-2, 2). It is 2/3 at
            // 0, 1/6 at ±1 and 0 at ±2, and unit-spaced shifted copies sum to 1.
            float abs = Math.Abs( fParam );
            float ret = 0.0f;
            if ( abs >= 2.0f ) { ret = 0.0f; }
            else if ( abs < 1.0f ) { ret = (float)((3.0*Math.Pow( abs, 3.0 ) - 6.0*Math.Pow( abs, 2.0 ) + 4.0)/6.0); }
            else { ret = (float)-(Math.Pow( abs-2.0f, 3.0 )/6.0); }
            return ret;
        }

        // 스플라인 곡선위의 임의의 한점 계산 - 먼저 5점위치를 계산해 놓아야 한다 ; get_5_point()
        // fParam : 0 에서 4 의 값을 가짐
        public Float3 CalcSpline( float fParam )
        {
            Float3 Sum = Float3.Zero;
            float tmp;
            float ret = 0.0f;

            float absRand = Math.Abs( Roundness );
            float curvePos = absRand * 2.0f;
            // Stretches the input range 0..4 to 0..4+2|Roundness|, so the top of the range still
            // lands on the last point. Example: Roundness 0.5 gives curvePos 1, and param 4 maps
            // to 5.
            fParam *= (4.0f + curvePos) / 4.0f;

            // Fixed knots: P0 at 0, P1 at 1, P3 at 3+curvePos and P4 at 4+curvePos.
            tmp = cubic_b_spline( fParam );
            Sum += m_point5[ 0 ] * tmp;
            ret += tmp;
            tmp = cubic_b_spline( fParam - 1.0f );
            Sum += m_point5[ 1 ] * tmp;
            ret += tmp;
            tmp = cubic_b_spline( fParam - (3.0f + curvePos) );
            Sum += m_point5[ 3 ] * tmp;
            ret += tmp;
            tmp = cubic_b_spline( fParam - (4.0f + curvePos) );
            Sum += m_point5[ 4 ] * tmp;
            ret += tmp;
            // Phantom points 2*P0-P1 before P0 and 2*P4-P3 after P4 pin the curve to its ends.
            // With Roundness 0 and param 0, P0 gets 2/3 and P1 and the phantom get 1/6 each, which
            // sums to exactly P0.
            tmp = cubic_b_spline( fParam + 1.0f );
            if ( tmp > 0.0f ) {
                Sum += (m_point5[ 0 ] * 2.0f - m_point5[ 1 ]) * tmp;
                ret += tmp;
            }
            tmp = cubic_b_spline( fParam - (4.0f + curvePos + 1.0f) );
            if ( tmp > 0.0f ) {
                Sum += (m_point5[ 4 ] * 2.0f - m_point5[ 3 ]) * tmp;
                ret += tmp;
            }

            // 방향전환
            if ( Roundness != 0.0f )
            {
                // With Roundness set, the effector's knot at 2+|R| is joined by two side points at
                // 2 and 2+2|R|. They are offset backward and forward by half of P3-P1 (swapped for
                // negative Roundness) and weighted by |R|*RoundWeight2.
                Float3 devient = (m_point5[ 3 ] - m_point5[ 1 ]) * 0.5f;
                if ( Roundness < 0.0f ) devient = -devient;
                float db = 0.0f;

                tmp = cubic_b_spline( fParam - 2.0f ) * absRand * RoundWeight2;
                Sum += (m_point5[ 2 ] - devient) * tmp;
                ret += tmp;
                db += tmp;
                tmp = cubic_b_spline( fParam - (2.0f + curvePos) ) * absRand * RoundWeight2;
                Sum += (m_point5[ 2 ] + devient) * tmp;
                ret += tmp;
                db += tmp;
                // Half of the side points' combined weight is taken from the effector's own term,
                // so the effector's pull shrinks as the side points grow.
                tmp = cubic_b_spline( fParam - (2.0f + absRand) ) * RoundWeight1 - db*0.5f;
                Sum += m_point5[ 2 ] * tmp;
                ret += tmp;
            }
            else
            {
                tmp = cubic_b_spline( fParam - (2.0f + absRand) ) * RoundWeight1;
                Sum += m_point5[ 2 ] * tmp;
                ret += tmp;
            }
            // Dividing by the total weight keeps the result an affine blend even when the round
            // weights or the side terms move the sum away from 1.
            return Sum / ret;
        }

        /// <summary>
        /// One entry per control point, where index i is run vertex i+1, stored in the curve frame
        /// at that point's parameter; MakeLocalPosition writes it and Update reads it.
        /// </summary>
        Float3[] m_localPosition; // 제어점용 Y,Z축 성분

        public void ClearDiffVertex()
        {
            for ( int i = 0; i < m_localPosition.Length; i++ ) {
                m_localPosition[ i ] = Float3.Zero;
            }
        }

        // 가장 근접한 스플라인 위치를 반
        float near_spline( Float3 inPoint )
        {
            // Two-stage search: 400 samples at 0.01 from 0 to 3.99, then 200 samples at 0.001
            // starting 0.01 below the coarse best, covering best-0.01 to best+0.189. The earliest
            // minimum is kept.
            float ret = 0.0f;
            float len;

            float mimValLen = 0.0f;
            float mimValParam = 0.0f;

            mimValLen = (inPoint - CalcSpline( 0.0f )).Length();
            
            for ( int i = 0; i < 400; i++ )
            {
                Float3 tmppos = CalcSpline( 0.01f * (float)i );
                len = (inPoint - tmppos).Length();

                if ( mimValLen > len ) {
                    mimValLen = len;
                    mimValParam = 0.01f * (float)i;
                }
            }

            ret = (mimValParam - 0.01f);
            for ( int i = 0; i < 200; i++ )
            {
                Float3 tmppos = CalcSpline( ret + 0.001f * (float)i );
                len = (inPoint - tmppos).Length();

                if ( mimValLen > len ) {
                    mimValLen = len;
                    mimValParam = ret + 0.001f * (float)i;
                }
            }
            return mimValParam;
        }

        bool get_5_point()
        {
            // Needs more than 4 run vertices. With 4 or fewer it returns false and leaves m_point5
            // unchanged, so CalcSpline keeps using the earlier points. The effector must be
            // blended first, since m_point5[2] copies m_posEffector.
            int _vertexCount = m_runVertexIndex.Count();
            if ( _vertexCount > 4 )
            {
                // m_fourMesh and m_fourIndex are filled by Load, Create, ModifyVertex and
                // InverseRunVertex.
                m_point5[ 0 ] = m_fourMesh[ 0 ].PositionDeformed[ m_fourIndex[ 0 ] ];

                m_point5[ 1 ] = m_fourMesh[ 1 ].PositionDeformed[ m_fourIndex[ 1 ] ];

                m_point5[ 2 ] = m_posEffector;

                m_point5[ 3 ] = m_fourMesh[ 2 ].PositionDeformed[ m_fourIndex[ 2 ] ];

                m_point5[ 4 ] = m_fourMesh[ 3 ].PositionDeformed[ m_fourIndex[ 3 ] ];
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
