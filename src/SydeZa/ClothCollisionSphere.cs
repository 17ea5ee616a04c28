/*
 * Wraps a ColiSphere as a moving cloth collider. Each Update places the sphere by transforming its
 * local position with the parent bone's global matrix, and keeps the last two world positions, so
 * m_vecMove is how far the sphere moved between those calls. ResolveCollision tests a node using
 * its motion relative to the sphere. It then repeats the test at the midpoints of five edges to
 * neighbors. It only adds forces and never moves nodes directly.
 */
namespace SydeZa{
/// <summary>
/// コライダー球
/// </summary>
public class ClothCollisionSphere : ClothCollisionPrimitive{

  private Float3 m_vecPrevPosition;
  private Float3 m_vecPosition;

  /// <summary>
  /// Centre motion between the last two Update calls; Reset zeroes it, so a freshly reset sphere
  /// sweeps as if it were still.
  /// </summary>
  private Float3 m_vecMove;

  private ColiSphere m_coliSphere;

  public ClothCollisionSphere(ColiSphere coliSphere){
    m_coliSphere = coliSphere;
  }

  public Float3 LocalPosition{
    get{ return m_coliSphere.Position; }
  }

  public SkeletonNode Parent{
    get{ return m_coliSphere.Parent; }
  }

  public float Radius{
    get{ return m_coliSphere.Radius;  }
    set{ m_coliSphere.Radius = value; }
  }

  public override float Replusion{
    get{ return m_coliSphere.Replusion;  }
    set{ m_coliSphere.Replusion = value; }
  }

  public ColiSphere ColiSphere{
    get{ return m_coliSphere; }
  }

  public static ClothCollisionSphere Create(ColiSphere coliSphere){
    return new ClothCollisionSphere(coliSphere);
  }

  public override void Reset(){
    m_vecPrevPosition = Float3.Transform( LocalPosition, Parent.GlobalMatrix );
    m_vecPosition = m_vecPrevPosition;
    m_vecMove = Float3.Zero;
  }

  public override void Update(){
    m_vecPrevPosition = m_vecPosition;
    m_vecPosition = Float3.Transform( LocalPosition, Parent.GlobalMatrix );
    m_vecMove = m_vecPosition - m_vecPrevPosition;
  }

  public override void ResolveCollision(ref ClothNode node, float fMass){
    /**
     * スイープ
     */
    Float3 vecV = node.Displacement - m_vecMove;
    // vecV is the node's last displacement relative to the sphere; comparing its squared length
    // with (0.6·Radius)² picks the branch, e.g. Radius 0.1 sends relative moves under 0.06 to the
    // overlap push.
    float a = Float3.Dot(vecV, vecV);
    float fRr = Radius *0.6f;
    if(a < fRr*fRr){

      /**
       * 近いので適切に処置する
       */
      Float3 vecF = node.Position - m_vecPosition;

      float l = vecF.Length();
      if(l < Radius ){
        // Scaling by (Radius-l)/l makes the push magnitude Replusion·fMass·(Radius-l) along
        // centre-to-node: Radius 0.1, l 0.05, Replusion 10, fMass 1 gives 0.5.
        vecF *= Replusion*fMass*(Radius-l)/l;
        node.Force += vecF;
      }
    }else{
      /**
       * スイープ計算
       */
      Float3 vecPV = (node.PrevPosition - m_vecPrevPosition);

      float r2 = Radius*Radius;

      float b = Float3.Dot(vecPV, vecV);
      float c = Float3.Dot(vecPV, vecPV);

      float B = 2.0f*b;
      float C = c - r2;

      // Solves |vecPV + t·vecV|² = Radius² as a·t² + B·t + C = 0; the smaller root is the first
      // contact along this step's relative motion.
      float D = B*B - 4.0f*a*C;
      if(D >= 0){
        float t = (-B - FloatUtil.sqrtf(D)) / (2.0f*a);
        if(0.0f<=t && t<=1.0f){
          //衝突している
          float magnitude = -Replusion * fMass * (1.0f-t);
          Float3 vecD = vecV*magnitude;
          node.Force += vecD;
          node.nakayoku(vecD*0.5f);
        }
      }
    }

    // A missing neighbor is skipped inside midpoint_collision.
    midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.ABOVE), fMass, 0.5f);
    midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.RIGHT), fMass, 0.5f);
    midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.LEFT), fMass, 0.5f);

    midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.RIGHT_ABOVE), fMass, 0.5f);
    midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.LEFT_ABOVE), fMass, 0.5f);

  }

  /// <summary>
  /// Blends node and neighbor by fWeight (0.5 gives the edge midpoint) at both previous and current
  /// positions, runs the same test, and adds the full force to both nodes.
  /// </summary>
  private void midpoint_collision(ClothNode node, ClothNode pNeighborNode, float fMass, float fWeight){
    if(pNeighborNode == null){ return; }

    // スイープをする処理
    // このノードと近傍両方にスイープをする

    float fW = 1.0f - fWeight;
    Float3 vecPrevPos = node.PrevPosition*fWeight + pNeighborNode.PrevPosition*fW;
    Float3 vecCurPos = node.Position*fWeight + pNeighborNode.Position*fW;
    Float3 vecV = (vecCurPos-vecPrevPos) - m_vecMove;
    float a = Float3.Dot(vecV, vecV);
    float fRr = Radius *0.6f;
    if(a < fRr*fRr){

      /**
       * 近いので適切に処置する
       */
      Float3 vecF = vecCurPos - m_vecPosition;

      float l = vecF.Length();
      if(l < Radius ){
        vecF *= fMass*Replusion*(Radius-l)/l;
        node.Force += vecF;
        pNeighborNode.Force += vecF;
      }
    }else{
      /**
       * スイープ計算
       */
      Float3 vecPV = (vecPrevPos - m_vecPrevPosition);

      float r2 = Radius*Radius;

      float b = Float3.Dot(vecPV, vecV);
      float c = Float3.Dot(vecPV, vecPV);

      float B = 2.0f*b;
      float C = c - r2;

      float D = B*B - 4.0f*a*C;
      if(D >= 0){
        float t = (-B - FloatUtil.sqrtf(D)) / (2.0f*a);
        if(0.0f<=t && t<=1.0f){
          //衝突している
          float magnitude = -Replusion * fMass * (1.0f-t);
          Float3 vecD = vecV*magnitude;
          node.Force += vecD;
          pNeighborNode.Force += vecD;
          vecD *= 0.5f;
          node.nakayoku(vecD);
          pNeighborNode.nakayoku(vecD);
        }
      }
    }
  }

  /// <summary>
  /// Solves |B + u·C| = Radius along the node–neighbor segment; only when both roots lie strictly
  /// inside (0,1) does the segment pass through the sphere. The chord midpoint is then pushed with
  /// magnitude fReplusion·fMass·(Radius−m), and the force goes to both nodes.
  /// </summary>
  private void static_thread_collision(ClothNode node, ClothNode pNeighborNode, float fMass, float fReplusion){
    /**
     * スタティックコリジョンなら、近傍と自分の可動域で静的な線分コリジョンを処理する
     */
    Float3 A = m_vecPosition;
    Float3 B = node.Position - A;
    Float3 D = pNeighborNode.Position - A;
    Float3 C = D - B;

    float a = Float3.Dot(C, C);
    float b = 2.0f*Float3.Dot(C, B);
    float c = Float3.Dot(B, B) - Radius*Radius;

    float det = b*b - 4.0f*a*c;
    if(det >= 0){
      float _1 = 1.0f/(2.0f*a);
      float sqrt = FloatUtil.sqrtf(det);
      float t = (-b-sqrt)*_1;
      float s = (-b+sqrt)*_1;
      if((0<t && t<1) && (0<s && s<1)){

        float u = (t+s)*0.5f;
        Float3 vecMP = B + C*u;
        float m = vecMP.Length();
        float r = Radius - m;
        vecMP *= fReplusion * fMass * r/m;
        node.Force += vecMP;
        pNeighborNode.Force += vecMP;

      }
    }
  }

}


}
