/*
 * Models one mass point of a cloth grid that follows, and later drives, a skeleton bone.
 * SetNeighborNode stores links both ways. InitConnection then records rest distances, the rest
 * frame and the stability, bend and twist targets from current positions. ApplyForce,
 * ApplyStability and collision code add into m_vecForce, and move_1 and move_2 integrate and clear
 * it, with move_2 adding the bend force. Kizuna limits stretch toward RIGHT and records
 * Displacement, and UpdateSkeleton writes the node's frame back to the bone.
 */
namespace SydeZa{
  /// <summary>
  /// 布のノード
  /// </summary>
  public class ClothNode{
    /// <summary>
    /// Bone matrix relative to the cloth frame at InitConnection; times an unchanged frame it gives
    /// back the rest bone matrix.
    /// </summary>
    private Matrix44 m_matRest;
    private Matrix44 m_matFreeze;

    private Float3 m_vecPosition;
    private Float3 m_vecVelocity;
    private Float3 m_vecPrevPosition;
    /// <summary>
    /// Set only in Kizuna as position minus the position saved in move_1; ClothCollisionSphere
    /// reads it as the node's motion.
    /// </summary>
    private Float3 m_vecDisplacement;
    private Float3 m_vecForce;

    private TwistPoint m_twistPoint;
    private SkeletonNode m_pSkeletonNode;

    private float m_fSelfCollisionRadius;
    private float m_fSelfCollisionReplusion;

    private float m_fStabilitySpring;
    private float m_fStabilitySlack;
    /// <summary>
    /// Holds the stability target in ABOVE's stability frame. For a node whose ABOVE has no ABOVE,
    /// it holds the bend target in ABOVE's bone space instead. ApplyStability and bend each read it
    /// only in their matching case.
    /// </summary>
    private Float3 m_vecLocalStabilityPoint = Float3.Zero;

    private float m_fBendSpring;
    /// <summary>
    /// Node two rows up and its rest distance; Node stays null for the top two rows.
    /// </summary>
    private NeighborNode m_bendParentNode;

    /// <summary>
    /// One slot per direction, indexed by NEIGHBOR_NODE; NeighborNode is a struct, so updates go
    /// through the array element, not a copy.
    /// </summary>
    private NeighborNode[] m_neighborNodes = new NeighborNode[(int)NEIGHBOR_NODE.NUM_OF_NEIGHBOR_NODE];

    /// <summary>
    /// BELOW_R has the same value as BELOW, so values run 0 to 8 and NUM_OF_NEIGHBOR_NODE is 9.
    /// </summary>
    public enum NEIGHBOR_NODE:int{
      ABOVE=0,
      LEFT,
      RIGHT,
      BELOW,BELOW_R=BELOW,
      BELOW_L,

      LEFT_ABOVE,
      LEFT_BELOW,
      RIGHT_ABOVE,
      RIGHT_BELOW,

      NUM_OF_NEIGHBOR_NODE,
    }

    /// <summary>
    /// Entry i is the direction leading back from the neighbor in direction i, in enum order. BELOW
    /// and BELOW_L both map to ABOVE, so two lower nodes can share one upper node.
    /// </summary>
    private static NEIGHBOR_NODE[] s_invNode = {
       NEIGHBOR_NODE.BELOW,
       NEIGHBOR_NODE.RIGHT,
       NEIGHBOR_NODE.LEFT,
       NEIGHBOR_NODE.ABOVE, NEIGHBOR_NODE.ABOVE,
       NEIGHBOR_NODE.RIGHT_BELOW,
       NEIGHBOR_NODE.RIGHT_ABOVE,
       NEIGHBOR_NODE.LEFT_BELOW,
       NEIGHBOR_NODE.LEFT_ABOVE
    };

    private static NEIGHBOR_NODE inverse_neighbor_node( NEIGHBOR_NODE node ){
      return s_invNode[ (int)node ];
    }

    public Float3 Position{
      get{ return m_vecPosition; }
    }

    public Float3 Velocity{
      get{ return m_vecVelocity;}
      set{ m_vecVelocity = value;}
    }

    public Float3 PrevPosition{
      get{ return m_vecPrevPosition; }
    }

    public Float3 Displacement{
      get{ return m_vecDisplacement; }
    }

    public Float3 Force{
      get{ return m_vecForce; }
      set{ m_vecForce = value; }
    }

    public SkeletonNode SkeletonNode{
      get{ return m_pSkeletonNode; }
      set{ m_pSkeletonNode = value; }
    }

    public float CollisionRadius{
      get{ return m_fSelfCollisionRadius; }
      set{ m_fSelfCollisionRadius = value; }
    }

    public float CollisionReplusion{
      get{ return m_fSelfCollisionReplusion; }
      set{ m_fSelfCollisionReplusion = value; }
    }

    public float StabilitySpring{
      get{ return m_fStabilitySpring; }
      set{ m_fStabilitySpring = value; }
    }

    public float StabilitySlack{
      get{ return m_fStabilitySlack; }
      set{ m_fStabilitySlack = value; }
    }

    public float BendSpring{
      get{ return m_fBendSpring; }
      set{ m_fBendSpring = value; }
    }

    public NeighborNode[] NeighborNodes{
      get{ return m_neighborNodes; }
    }

    /// <summary>
    /// pNode must not be null, because the reverse link is written into it: setting A's RIGHT to B
    /// also sets B's LEFT to A.
    /// </summary>
    public void SetNeighborNode(NEIGHBOR_NODE nIndex, ClothNode pNode){
      m_neighborNodes[(int)nIndex].Node = pNode;
      pNode.set_neighbor_node_inverse( nIndex, this );
    }

    /// <summary>
    /// Reads current positions, so they must already be set, for example by Reset.
    /// </summary>
    public void InitConnection(){
      //近傍ノードとの距離
      for(var i=0; i<(int)NEIGHBOR_NODE.NUM_OF_NEIGHBOR_NODE; i++){
        ClothNode pNode = ( m_neighborNodes[i].Node );
        if( pNode != null ){
          m_neighborNodes[i].Distance = (m_vecPosition - pNode.m_vecPosition).Length();
        }
      }

      Matrix44 matSrc = Matrix44.Identity;
      ComputeMatrix( ref matSrc );
      matSrc = Matrix44.Invert(matSrc);
      // Stored as bone · inverse(frame) so that UpdateSkeleton's m_matRest · frame reproduces the
      // bone while the cloth is at rest.
      m_matRest = m_pSkeletonNode.GlobalMatrix * matSrc;

      //安定化処理
      ClothNode pNeighborNodeAbove = Neighbor(NEIGHBOR_NODE.ABOVE);
      if(pNeighborNodeAbove != null){
        // ComputeStabilityMatrix leaves the matrix untouched when ABOVE has no ABOVE of its own;
        // starting from Identity then stores the bone position in world space.
        Matrix44 matStability = Matrix44.Identity;
        pNeighborNodeAbove.ComputeStabilityMatrix(ref matStability);
        matStability = Matrix44.Invert(matStability);

        m_vecLocalStabilityPoint = m_pSkeletonNode.GlobalPosition;
        Float3.Transform(ref m_vecLocalStabilityPoint, ref matStability, out m_vecLocalStabilityPoint );
      }

      // This is the direct ABOVE node; the bend parent read from it is two rows up.
      ClothNode pNeighborNodeAboveOfAbove = Neighbor(NEIGHBOR_NODE.ABOVE);
      if(pNeighborNodeAboveOfAbove!=null){
        m_bendParentNode.Node = pNeighborNodeAboveOfAbove.Neighbor(NEIGHBOR_NODE.ABOVE);
        if(m_bendParentNode.Node != null){
          m_bendParentNode.Distance = (m_vecPosition - m_bendParentNode.Node.Position).Length();
        }else{
          // With no node two rows up, the bend target mirrors this node through ABOVE. For
          // example, position (0,0,0) and ABOVE at (0,1,0) give distance 2 and a target at
          // (0,2,0), kept in ABOVE's bone space.
          Float3 u =  pNeighborNodeAboveOfAbove.Position - m_vecPosition;
          m_bendParentNode.Distance = u.Length()*2.0f;
          u = m_vecPosition + u*2.0f;
          Matrix44 _a = pNeighborNodeAboveOfAbove.m_pSkeletonNode.GlobalMatrix;
          _a = Matrix44.Invert(_a);
          m_vecLocalStabilityPoint = Float3.Transform(u, _a);
        }
      }

      ClothNode pNeighborNodeAbove_withtwist = Neighbor(NEIGHBOR_NODE.ABOVE);
      // Only a node whose ABOVE is a top node gets a twist point. The point lies along its own
      // Backward axis at twice the edge length, kept in ABOVE's bone space; an edge of 0.5 puts it
      // 1.0 out.
      if(pNeighborNodeAbove_withtwist!=null && pNeighborNodeAbove_withtwist.Neighbor(NEIGHBOR_NODE.ABOVE) ==null){
        Matrix44 _t = Matrix44.Identity;
        ComputeMatrix( ref _t );
        Float3 w = _t.Backward;
        float l = (m_vecPosition - pNeighborNodeAbove_withtwist.Position).Length();
        Float3 p = m_vecPosition + w * l*2f;
        Matrix44 _t1 = pNeighborNodeAbove_withtwist.m_pSkeletonNode.GlobalMatrix;
        _t1 = Matrix44.Invert(_t1);
        m_twistPoint.VectPoint = Float3.Transform(p, _t1);
        m_twistPoint.Distance = (p - m_vecPosition).Length();
      }

    }

    public void Reset(){
      m_vecPosition = m_pSkeletonNode.GlobalPosition;
      m_vecPrevPosition = m_vecPosition;
      m_vecVelocity = Float3.Zero;
      m_vecForce = Float3.Zero;
      m_vecDisplacement = Float3.Zero;
    }
    
    /// <summary>
    /// Snaps to the bone without touching velocity; the old position becomes PrevPosition.
    /// </summary>
    public void RootMove(){
      m_vecPrevPosition = m_vecPosition;
      m_vecPosition = m_pSkeletonNode.GlobalPosition;
    }

    public void ApplyForce( Float3 vecExternalForce, float fTwistSpring, float fTwistSlack, float fInvTime, float fMass ){

      m_vecForce += vecExternalForce;

      
      twist( fTwistSpring, fTwistSlack );

      // apply_neighbor_spring uses this as a fixed push magnitude away from ABOVE.
      float fRest = 2;
      apply_neighbor_spring( NEIGHBOR_NODE.ABOVE, 0, fRest, fInvTime, fMass );

    }

    public void ApplyStability(){
      if(m_fStabilitySpring != 0){

        ClothNode pNeighborNodeAbove = Neighbor(NEIGHBOR_NODE.ABOVE);

        // Lower rows spring toward the stored point in ABOVE's current stability frame. A top
        // node, or a node whose ABOVE is a top node, springs toward its own bone position instead.
        if(pNeighborNodeAbove != null && pNeighborNodeAbove.Neighbor(NEIGHBOR_NODE.ABOVE) != null){
          Matrix44 matStability = Matrix44.Identity;
          Neighbor(NEIGHBOR_NODE.ABOVE).ComputeStabilityMatrix(ref matStability);
          Float3 vecStabilityTarget = Float3.Transform( m_vecLocalStabilityPoint, matStability );


          Float3 vecDir = vecStabilityTarget - m_vecPosition;

          float rest = vecDir.Length();
          if( rest > m_fStabilitySlack ){
            vecDir /= rest;
            rest = rest - m_fStabilitySlack;
            // Force grows with the square of the distance beyond the slack: distance 0.11, slack
            // 0.01, spring 4 gives 0.01²·4 = 0.0004.
            m_vecForce += vecDir * (rest*rest*m_fStabilitySpring);
          }

        }else{
          apply_stability_top();
        }

      }

    }

    internal void move_1( float fTimeStep, float fInvTime, float fInvMass, float fAirDamper, float fSpryness ){

      m_vecPrevPosition = m_vecPosition;

      Float3 vecDamper = m_vecVelocity * -fAirDamper;
      // Velocity is updated before position, with air drag proportional to velocity.
      m_vecVelocity += ( m_vecForce + vecDamper ) * (fInvMass * fTimeStep);
      m_vecPosition += m_vecVelocity * fTimeStep;

      m_vecForce = Float3.Zero;

      ClothNode pNode = m_neighborNodes[(int)NEIGHBOR_NODE.ABOVE].Node;
      if(pNode!=null){
        Float3 vecD = pNode.m_vecPosition - m_vecPosition;
        float l = vecD.Length();
        float a = l - m_neighborNodes[(int)NEIGHBOR_NODE.ABOVE].Distance;

        if( a > 0 ){
          //近傍ノードの距離に近づけて上げないと、スタイビリティの計算でパンクすることがあって、
          //ほんの少し一緒に上げてあげる
          vecD /= l;
          m_vecPosition += vecD * a;

          // The pull toward ABOVE also adds velocity, capped at 24: spryness 0.35, excess 0.02,
          // fInvTime 60 gives 0.42.
          float fSquish = fSpryness * a * fInvTime;
          float fLimitSquish = 24.0f;
          if(fSquish > fLimitSquish){
            fSquish = fLimitSquish;
          }
          m_vecVelocity += vecD * fSquish;
        }
      }

    }

    internal void move_2( float fTimeStep, float fInvTime, float fInvMass ){

      bend();

      // Whatever is in m_vecForce plus the bend force moves position by force·invMass·dt² and
      // velocity by force·invMass·dt, then is cleared.
      Float3 vecNext = m_vecForce * (fInvMass * fTimeStep);
      m_vecPosition += vecNext*fTimeStep;
      m_vecVelocity += vecNext;

      m_vecForce = Float3.Zero;


      ClothNode pNode = m_neighborNodes[(int)NEIGHBOR_NODE.ABOVE].Node;
      if(pNode!=null){
        Float3 vecD = pNode.m_vecPosition - m_vecPosition;
        float l = vecD.Length();
        float a = l - m_neighborNodes[(int)NEIGHBOR_NODE.ABOVE].Distance;

        // Same stretch limit toward ABOVE as move_1, but without the velocity kick.
        if( a > 0 ){
          vecD /= l;
          m_vecPosition += vecD * a;
        }
      }

    }

    internal void Kizuna( float fInvTime, float fSpryness ){

      ClothNode pNode = m_neighborNodes[(int)NEIGHBOR_NODE.RIGHT].Node;
      if(pNode!=null){
        Float3 vecD = pNode.m_vecPosition - m_vecPosition;
        float l = vecD.Length();
        // RIGHT edges may stretch 5% past rest: rest 1.0 and length 1.15 give excess 0.1, so each
        // node moves 0.05 toward the other.
        float dist = m_neighborNodes[(int)NEIGHBOR_NODE.RIGHT].Distance * 1.05f;
        float a = l - dist;
        if(a > 0){
          vecD *= (a/l) * 0.5f;
          m_vecPosition += vecD;
          pNode.m_vecPosition -= vecD;

          float fSquish = fSpryness * a * fInvTime;
          float fLimitSquish = 24.0f;
          if(fSquish > fLimitSquish){
            fSquish = fLimitSquish;
          }
          // vecD holds half the correction, so the velocity change is that half times the capped
          // squish, equal and opposite on the two nodes.
          vecD *= fSquish;
          m_vecVelocity += vecD;
          pNode.m_vecVelocity -= vecD;
        }
      }

      // Only this node's displacement is refreshed; the RIGHT node's comes from its own Kizuna
      // call.
      m_vecDisplacement = m_vecPosition - m_vecPrevPosition;
    }

    internal void nakayoku( Float3 vecForce ){

      // Spreads the force to LEFT, RIGHT, BELOW and BELOW_L from s_list, never to ABOVE; missing
      // neighbors are skipped.
      for(int i=0; i<4; i++){
        var n = (int)s_list[i];
        if(m_neighborNodes[n].Node != null){
          m_neighborNodes[n].Node.Force += vecForce;
        }
      }

    }

    internal void self_collision( ClothNode node ){
      float r = m_fSelfCollisionRadius + node.m_fSelfCollisionRadius;
      Float3 P = m_vecPosition - node.Position;
      float w = P.Length();
      if(w<r){
        // One-sided: only the other node is pushed, with magnitude m_fSelfCollisionReplusion·(r−w)
        // from this node's setting.
        P *= m_fSelfCollisionReplusion *(r-w)/w;
        node.Force -= P;
      }
    }

    public void BidirectinalSelfCollision( ref ClothNode node ){
      float r = m_fSelfCollisionRadius + node.m_fSelfCollisionRadius;
      Float3 P = m_vecPosition - node.Position;
      float w = P.Length();
      if(w<r){
        // Equal and opposite forces scaled by a quarter of the summed replusions: values 4 and 4
        // give 2·(r−w).
        P *= (m_fSelfCollisionReplusion + node.m_fSelfCollisionReplusion)*0.25f *(r-w)/w;
        m_vecForce += P;
        node.Force -= P;
      }
    }

    public void UpdateSkeleton(){
      Matrix44 matCur = Matrix44.Identity;
      ComputeMatrix(ref matCur);
      m_pSkeletonNode.GlobalMatrix = m_matRest * matCur;

      //update freeze matrix
      Matrix44 _i = Matrix44.Invert( m_matRest );
      // The freeze matrix is the bone matrix times the inverse of m_matRest, so UpdateFreeze
      // puts back the current bone pose.
      m_matFreeze = m_pSkeletonNode.GlobalMatrix * _i;
    }

    public void UpdateFreeze(){
      m_pSkeletonNode.GlobalMatrix = m_matFreeze*m_matRest; //このノードだけ固定してます
    }

    public void Freeze(){
      // Freezing and unfreezing both re-seat the node on its bone with zero velocity and force.
      Reset();
    }

    public void Unfreeze(){
      Reset();
    }

    internal ClothNode Neighbor(NEIGHBOR_NODE nIndex){
      return m_neighborNodes[(int)nIndex].Node;
    }

    public void ComputeMatrix(ref Matrix44 matDst){
      // X sums the directions from ABOVE through this node to BELOW and BELOW_L, and Y runs from
      // LEFT to RIGHT. Z = X×Y and then Y = Z×X make the axes orthogonal while keeping X exact.
      Float3 X = Float3.Zero;
      if(m_neighborNodes[(int)NEIGHBOR_NODE.ABOVE].Node != null){
        X = m_vecPosition - (m_neighborNodes[ (int)NEIGHBOR_NODE.ABOVE ].Node.m_vecPosition);
      }
      if(m_neighborNodes[(int)NEIGHBOR_NODE.BELOW].Node != null){
        X += (m_neighborNodes[ (int)NEIGHBOR_NODE.BELOW ].Node.m_vecPosition) - m_vecPosition;
      }
      if(m_neighborNodes[(int)NEIGHBOR_NODE.BELOW_L].Node != null){
        X += (m_neighborNodes[ (int)NEIGHBOR_NODE.BELOW_L ].Node.m_vecPosition) - m_vecPosition;
      }
      X.Normalize();

      Float3 Y = Float3.Zero;
      if(m_neighborNodes[(int)NEIGHBOR_NODE.RIGHT].Node != null)
      {
        Y = (m_neighborNodes[ (int)NEIGHBOR_NODE.RIGHT ].Node.m_vecPosition) - m_vecPosition;
      }
      if(m_neighborNodes[(int)NEIGHBOR_NODE.LEFT].Node != null)
      {
        Y += m_vecPosition - (m_neighborNodes[ (int)NEIGHBOR_NODE.LEFT ].Node.m_vecPosition);
      }

      Y.Normalize();

      Float3 Z = Float3.Cross(X, Y);
      Z.Normalize();

      Y = Float3.Cross(Z, X);
      Y.Normalize();

      matDst.Right = X;
      matDst.Up = Y;
      matDst.Backward = Z;
      matDst.Translation = m_vecPosition;
    }

    public void ComputeStabilityMatrix(ref Matrix44 matDst){

      // X comes only from ABOVE, so nodes below do not affect this frame; without ABOVE, matDst
      // keeps what the caller passed.
      if(m_neighborNodes[ (int)NEIGHBOR_NODE.ABOVE ].Node != null){
        Float3 X = m_vecPosition - (m_neighborNodes[ (int)NEIGHBOR_NODE.ABOVE ].Node.m_vecPosition);
        X.Normalize();

        Float3 Y = Float3.Zero;
        if(m_neighborNodes[(int)NEIGHBOR_NODE.RIGHT].Node != null){
          Y += (m_neighborNodes[ (int)NEIGHBOR_NODE.RIGHT ].Node.m_vecPosition) - m_vecPosition;
        }
        if(m_neighborNodes[(int)NEIGHBOR_NODE.LEFT].Node != null){
          Y += m_vecPosition - (m_neighborNodes[ (int)NEIGHBOR_NODE.LEFT ].Node.m_vecPosition);
        }
        Y.Normalize();

        Float3 Z = Float3.Cross(X, Y);
        Z.Normalize();

        Y = Float3.Cross(Z, X);

        matDst.Right = X;
        matDst.Up = Y;
        matDst.Backward = Z;
        matDst.Translation = m_vecPosition;
      }
    }

    private void apply_neighbor_spring( NEIGHBOR_NODE nIndex, float fAttraction, float fReplusion, float fInvTime, float fMass ){
      if(m_neighborNodes[(int)nIndex].Node == null){ return; }

      Float3 vecV = m_neighborNodes[(int)nIndex].Node.Position - m_vecPosition;
      float l = vecV.Length();

      float revision = 0.05f;
      // a is negative only when the edge is more than 0.05 shorter than rest: rest 1.0 and length
      // 0.9 give −0.05, which adds a constant fReplusion force away from the neighbor.
      float a = l - m_neighborNodes[(int)nIndex].Distance + revision;

      if(a<0){
        vecV.Normalize();
        vecV *= fReplusion;
        m_vecForce -= vecV;
      }

    }

    private void set_neighbor_node_inverse( NEIGHBOR_NODE nIndex, ClothNode pNode ){
      m_neighborNodes[(int)inverse_neighbor_node(nIndex)].Node = pNode;
    }

    private void apply_stability_top(){

      Matrix44 matScr = m_pSkeletonNode.GlobalMatrix;
      Float3 vecV = matScr.Translation - m_vecPosition;

      float len = vecV.Length();

      if(len > m_fStabilitySlack){
        vecV /= len;
        len -= m_fStabilitySlack;
        m_vecForce += vecV * (len*len*m_fStabilitySpring);
      }

    }

    private void bend(){
      Float3 vecPos = Float3.Zero;
      //近傍ノード
      if(m_bendParentNode.Node != null){
        vecPos = m_vecPosition - m_bendParentNode.Node.Position;
      }else if( m_bendParentNode.Distance != 0){
        Matrix44 m = (Neighbor(NEIGHBOR_NODE.ABOVE).m_pSkeletonNode.GlobalMatrix);
        Float3 p = Float3.Transform(m_vecLocalStabilityPoint, m);
        vecPos = (m_vecPosition - p);
      }

      float l = vecPos.Length();
      // vecPos is not normalized, so the force scales with both error and length: rest 2, length
      // 1.8, spring 10 gives vecPos·2, magnitude 3.6. With no bend target, vecPos stays zero.
      m_vecForce += vecPos * ( ( m_bendParentNode.Distance - l ) * m_fBendSpring );
    }

    private void twist(float fSpring, float fSlack){

      // Distance is positive only for nodes given a twist point in InitConnection.
      if(m_twistPoint.Distance>0.0f){
        Matrix44 u = (Neighbor(NEIGHBOR_NODE.ABOVE).m_pSkeletonNode.GlobalMatrix);
        Float3 ttt = Float3.Transform(m_twistPoint.VectPoint, u);
        Float3 ttt2 = ttt - m_vecPosition;
        float _e_ = ttt2.Length() - m_twistPoint.Distance - fSlack;

        if(_e_>0.0f){
          // Pulls only when the point is farther than its rest distance plus fSlack, along the
          // unnormalized offset.
          m_vecForce += ttt2 * (_e_ * fSpring);
        }

      }

    }

    public struct NeighborNode{
      public ClothNode Node;
      public float Distance;
    }

    struct TwistPoint{
      public Float3 VectPoint;
      public float Distance;
    }

    static NEIGHBOR_NODE[] s_list = new NEIGHBOR_NODE[]{
      NEIGHBOR_NODE.LEFT, NEIGHBOR_NODE.RIGHT, NEIGHBOR_NODE.BELOW, NEIGHBOR_NODE.BELOW_L
    };

  }


}
