/*
 * Capsule collider that pushes cloth nodes out of a capsule whose centre and axis follow a
 * skeleton node. Update records the world-space centre and how far it moved since the last step.
 * ResolveCollision compares each node's movement with the capsule's own movement: slow relative
 * motion gets a static push-out, while fast motion gets a swept test of the previous position
 * against the capsule. The same tests run on the midpoints between the node and up to five
 * neighbours, so cloth edges cannot pass through the capsule between nodes.
 */
namespace SydeZa
{
    public class ClothCollisionCapsule : ClothCollisionPrimitive
    {
        private Float3 m_vecPrevPosition;
        private Float3 m_vecPosition;
        private Float3 m_vecMove;
        private ColiCapsule m_coliCapsule;

        public ClothCollisionCapsule(ColiCapsule coliCapsule)
        {
            m_coliCapsule = coliCapsule;
        }

        public Float3 LocalPosition { get { return m_coliCapsule.Transform.Translation.Value; } }

        public SkeletonNode Parent { get { return m_coliCapsule.Parent; } }

        public float Radius { get { return m_coliCapsule.Radius; } set { m_coliCapsule.Radius = value; } }

        public override float Replusion
        {
            get { return m_coliCapsule.Replusion; }
            set { m_coliCapsule.Replusion = value; }
        }

        public ColiCapsule ColiCapsule
        {
            get { return m_coliCapsule; }
        }

        public static ClothCollisionCapsule Create(ColiCapsule coliCapsule)
        {
            return new ClothCollisionCapsule(coliCapsule);
        }

        public override void Reset()
        {
            // Previous and current positions are both set to the capsule centre in world space, so
            // the first Update after a reset starts from zero movement.
            m_vecPrevPosition = Float3.Transform(LocalPosition, Parent.GlobalMatrix);
            m_vecPosition = m_vecPrevPosition;
            m_vecMove = Float3.Zero;
        }

        /// <summary>
        /// Must run once per step before ResolveCollision, since both collision paths read the
        /// centre, the previous centre and m_vecMove.
        /// </summary>
        public override void Update()
        {
            m_vecPrevPosition = m_vecPosition;
            m_vecPosition = Float3.Transform(LocalPosition, Parent.GlobalMatrix);
            m_vecMove = m_vecPosition - m_vecPrevPosition;
        }

        /// <summary>
        /// Adds forces to the node, and to its neighbours through the midpoint tests, instead of
        /// setting positions. fMass scales every force it adds.
        /// </summary>
        public override void ResolveCollision(ref ClothNode node, float fMass)
        {
            Matrix44 matWorld = m_coliCapsule.Transform.Matrix * m_coliCapsule.Parent.GlobalMatrix;

            // Movement of the node relative to the capsule, so a node carried along with a moving
            // capsule counts as still.
            Float3 dR = node.Displacement - m_vecMove;
            float A = Float3.Dot(dR, dR);  // r*r

            // With a radius of 1 the threshold is 0.6: a relative step under 0.6 uses the static
            // test, a longer one uses the swept test.
            float tCheckRadius = Radius * 0.6f;

            if (A < tCheckRadius * tCheckRadius)
            {
                // The returned value is used as a signed offset along the capsule's Up axis and
                // clamped to half the length, which gives the nearest point on the capsule's
                // centre segment.
                float t2 = Vector3Util.DistanceLineAndPoint(node.Position, m_vecPosition, matWorld.Up);

                t2 = FloatUtil.Clamp(t2, -m_coliCapsule.Length * 0.5f, m_coliCapsule.Length * 0.5f);
                Float3 p8 = node.Position - (m_vecPosition + matWorld.Up * t2);
                float aa = p8.Length();

                if (aa < Radius)
                {
                    // Scaling p8 by (Radius - aa) / aa turns it into the outward direction times
                    // the penetration depth. Example: Radius 1 and aa 0.5 give a push of 0.5 *
                    // Replusion * fMass away from the axis.
                    p8 *= Replusion * fMass * (Radius - aa) / aa;
                    node.Force += p8;
                }
            }
            else
            {
                // Swept test: starts from the previous node and capsule positions and solves |p3 +
                // t*dR|² = Radius² for the time t at which the node enters the capsule during the
                // step.
                float t2 = Vector3Util.DistanceLineAndPoint(node.PrevPosition, m_vecPrevPosition, matWorld.Up);

                t2 = FloatUtil.Clamp(t2, -m_coliCapsule.Length * 0.5f, m_coliCapsule.Length * 0.5f);
                Float3 p3 = node.PrevPosition - (m_vecPrevPosition + matWorld.Up * t2);

                float B = Radius * Radius;
                float C2 = Float3.Dot(p3, dR);
                float B2 = Float3.Dot(p3, p3);

                float A2 = 2.0f * C2;
                float B3 = B2 - B;

                // Example: p3 = (2,0,0), dR = (-2,0,0) and Radius 1 give A 4, A2 -8, B3 3 and a
                // discriminant of 16, so the smaller root is (8 - 4) / 8 = 0.5.
                float t3 = A2 * A2 - 4.0f * A * B3;
                if (t3 >= 0)
                {
                    float t2_1 = (-A2 - FloatUtil.sqrtf(t3)) / (2.0f * A);
                    if (0 <= t2_1 && t2_1 <= 1)
                    {
                        // The force points against the relative movement and is larger for earlier
                        // entry: entry at t = 0.5 gives half of Replusion * fMass times dR.
                        float e = -Replusion * fMass * (1.0f - t2_1);

                        Float3 bufdR = dR * e;
                        node.Force += bufdR;
                        node.nakayoku(bufdR * 0.5f);
                    }
                }
            }

            // A null neighbour is skipped inside midpoint_collision, so edge nodes with fewer
            // neighbours are still handled.
            midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.ABOVE), fMass, 0.5f);
            midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.RIGHT), fMass, 0.5f);
            midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.LEFT), fMass, 0.5f);
            midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.RIGHT_ABOVE), fMass, 0.5f);
            midpoint_collision(node, node.Neighbor(ClothNode.NEIGHBOR_NODE.LEFT_ABOVE), fMass, 0.5f);
        }

        /// <summary>
        /// Runs the same static and swept tests on the point between node and neighbour; fWeight
        /// 0.5 gives the exact midpoint.
        /// </summary>
        private void midpoint_collision(ClothNode node, ClothNode pNeighborNode, float fMass, float fWeight)
        {
            if (pNeighborNode == null)
            {
                return;
            }
            Matrix44 matWorld = m_coliCapsule.Transform.Matrix * m_coliCapsule.Parent.GlobalMatrix;
            float fOtherWeight = 1.0f - fWeight;
            Float3 prevMidpoint = node.PrevPosition * fWeight + pNeighborNode.PrevPosition * fOtherWeight;
            Float3 midpoint = node.Position * fWeight + pNeighborNode.Position * fOtherWeight;
            // The midpoint's movement this step, taken relative to the capsule's own movement.
            Float3 dR = midpoint - prevMidpoint - m_vecMove;

            float dRDotdR = Float3.Dot(dR, dR);   // dR*dR

            //tCheckRadius = Radius of collision primitive.
            float tCheckRadius = Radius * 0.6f;

            if (dRDotdR < tCheckRadius * tCheckRadius)
            {
                float t1 = Vector3Util.DistanceLineAndPoint(midpoint, m_vecPosition, matWorld.Up);
                t1 = FloatUtil.Clamp(t1, -m_coliCapsule.Length * 0.5f, m_coliCapsule.Length * 0.5f);
                Float3 p8 = midpoint - (m_vecPosition + matWorld.Up * t1);
                float aa = p8.Length();

                if (aa < Radius)
                {
                    // The same push goes to both nodes, so the edge between them moves out as a
                    // whole.
                    p8 *= fMass * Replusion * (Radius - aa) / aa;

                    node.Force += p8;
                    pNeighborNode.Force += p8;
                }
            }
            else
            {
                float t2 = Vector3Util.DistanceLineAndPoint(prevMidpoint, m_vecPrevPosition, matWorld.Up);

                t2 = FloatUtil.Clamp(t2, -m_coliCapsule.Length * 0.5f, m_coliCapsule.Length * 0.5f);
                Float3 p3 = prevMidpoint - (m_vecPrevPosition + matWorld.Up * t2);

                float B = Radius * Radius;
                float C2 = Float3.Dot(p3, dR);
                float B2 = Float3.Dot(p3, p3);

                float A2 = 2.0f * C2;
                float B3 = B2 - B;

                float t3 = A2 * A2 - 4.0f * dRDotdR * B3;
                if (t3 >= 0)
                {
                    float t2_1 = (-A2 - FloatUtil.sqrtf(t3)) / (2.0f * dRDotdR);
                    if (0 <= t2_1 && t2_1 <= 1)
                    {
                        float e = -Replusion * fMass * (1.0f - t2_1);

                        Float3 ddR = dR * e;
                        node.Force += ddR;
                        pNeighborNode.Force += ddR;
                        ddR *= 0.5f;
                        node.nakayoku(ddR);
                        pNeighborNode.nakayoku(ddR);
                    }
                }
            }
        }
    }
}
