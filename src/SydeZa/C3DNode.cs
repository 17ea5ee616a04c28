using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// Class handling the node which is including Excel model
    /// </summary>
    /// <remarks>
    /// This Class juste a encapsulator between Unity class and C# Class used in the Excel model engine.
    /// </remarks>
    public class C3DNode : MonoBehaviour
    {
        /// <summary>
        /// Enum used for the reference type for the parameter angle limit
        /// </summary>
        /// <param name="REF_PXPY">"X+Y+"</param>
        /// <param name="REF_PXNY">"X+Y-"</param>
        /// <param name="REF_PXPZ">"X+Z+"</param>
        /// <param name="REF_PXNZ">"X+Z-"</param>
        /// <param name="REF_NXPY">"X-Y+"</param>
        /// <param name="REF_NXNY">"X-Y-"</param>
        /// <param name="REF_NXPZ">"X-Z+"</param>
        /// <param name="REF_NXNZ">"X-Z-"</param>
        /// <param name="REF_PYPZ">"Y+Z+"</param>
        /// <param name="REF_PYNZ">"Y+Z-"</param>
        /// <param name="REF_PYPX">"Y+X+"</param>
        /// <param name="REF_PYNX">"Y+X-"</param>
        /// <param name="REF_NYPZ">"Y-Z+"</param>
        /// <param name="REF_NYNZ">"Y-Z-"</param>
        /// <param name="REF_NYPX">"Y-X+"</param>
        /// <param name="REF_NYNX">"Y-X-"</param>
        /// <param name="REF_PZPX">"Z+X+"</param>
        /// <param name="REF_PZNX">"Z+X-"</param>
        /// <param name="REF_PZPY">"Z+Y+"</param>
        /// <param name="REF_PZNY">"Z+Y-"</param>
        /// <param name="REF_NZPX">"Z-X+"</param>
        /// <param name="REF_NZNX">"Z-X-"</param>
        /// <param name="REF_NZPY">"Z-Y+"</param>
        /// <param name="REF_NZNY">"Z-Y-"</param>
        public enum REF
        {
            /// <summary>
            /// The values are explicit and not contiguous, so these members cannot be walked by
            /// index. The 0 returned by GetAngleReferenceType matches REF_PXPY.
            /// </summary>
            REF_PXPY = 0
            , REF_PXNY = 68
            , REF_PXPZ = 22
            , REF_PXNZ = 82
            , REF_NXPY = 1028
            , REF_NXNY = 1088
            , REF_NXPZ = 1042
            , REF_NXNZ = 1110
            , REF_PYPZ = 273
            , REF_PYNZ = 341
            , REF_PYPX = 292
            , REF_PYNX = 352
            , REF_NYPZ = 1301
            , REF_NYNZ = 1361
            , REF_NYPX = 1312
            , REF_NYNX = 1380
            , REF_PZPX = 546
            , REF_PZNX = 614
            , REF_PZPY = 517
            , REF_PZNY = 577
            , REF_NZPX = 1574
            , REF_NZNX = 1634
            , REF_NZPY = 1537
            , REF_NZNY = 1605
        };

        /// <summary>
        /// Enum used for the rotate type parameter
        /// </summary>
        /// <param name="ROT_TYPE_XMP">"ROT_TYPE_XMP"</param>
        /// <param name="ROT_TYPE_YMP">"ROT_TYPE_YMP"</param>
        /// <param name="ROT_TYPE_ZMP">"ROT_TYPE_ZMP"</param>
        /// <param name="ROT_TYPE_MPX">"ROT_TYPE_MPX"</param>
        /// <param name="ROT_TYPE_MPY">"ROT_TYPE_MPY"</param>
        /// <param name="ROT_TYPE_MPZ">"ROT_TYPE_MPZ"</param>
        /// <param name="ROT_TYPE_XYZ">"ROT_TYPE_XYZ"</param>
        /// <param name="ROT_TYPE_XZY">"ROT_TYPE_XZY"</param>
        /// <param name="ROT_TYPE_YZX">"ROT_TYPE_YZX"</param>
        /// <param name="ROT_TYPE_YXZ">"ROT_TYPE_YXZ"</param>
        /// <param name="ROT_TYPE_ZXY">"ROT_TYPE_ZXY"</param>
        /// <param name="ROT_TYPE_ZYX">"ROT_TYPE_ZYX"</param>
        public enum ROT_TYPE
        {
              /// <summary>
              /// Values are implicit from 0 to 11. The first six members, 0 to 5, form the range
              /// IsAngleLimitRotTypeMonop treats as single-axis, so adding a member before
              /// ROT_TYPE_XYZ shifts that test.
              /// </summary>
              ROT_TYPE_XMP
            , ROT_TYPE_YMP
            , ROT_TYPE_ZMP
            , ROT_TYPE_MPX
            , ROT_TYPE_MPY
            , ROT_TYPE_MPZ
            , ROT_TYPE_XYZ
            , ROT_TYPE_XZY
            , ROT_TYPE_YZX
            , ROT_TYPE_YXZ
            , ROT_TYPE_ZXY
            , ROT_TYPE_ZYX
        }

        // The flag indicating convert hand to right-handed
        const bool IsConvertHand = true;

        /// <summary>
        /// Parameter for the angle limit when applied in a fixed XYZ 
        /// </summary>
        bool isAngleLimitFixedXYZ;

        /// <summary>
        /// Parameter for the angle limit when applied in a fixed XYZ 
        /// </summary>
        public bool IsAngleLimitFixedXYZ
        {
            get { return isAngleLimitFixedXYZ; }
            set { isAngleLimitFixedXYZ = value; }
        }

        /// <summary>
        /// Parameter for UUID
        /// </summary>
        public string UUID;

        /// <summary>
        /// Parameter for the child node scale treatment
        /// </summary>
        bool _isRelativeScale = true;

        /// <summary>
        /// Parameter for the child node scale treatment
        /// </summary>
        public bool IsRelativeScale
        {
            get { return _isRelativeScale; }
            set { _isRelativeScale = value; }
        }

        /// <summary>
        /// Initial scale
        /// </summary>
        public Float3 InitialScaling = Float3.One;

        /// <summary>
        /// Initial angle
        /// </summary>
        public Float3 InitialRotation = Float3.Zero;

        /// <summary>
        /// Initial position
        /// </summary>
        public Float3 InitialTranslation = Float3.Zero;

        /// <summary>
        /// Shift value (local space)
        /// </summary>
        public Float3 PivotPosition = Float3.Zero;

        /// <summary>
        /// Initial quaternion
        /// </summary>
        public Quat InitialQuaternion
        {
            get
            {
                Vector3 v = InitialRotation.vector3 * Mathf.Deg2Rad;
                // This uses the same Z·Y·X factor order as the LocalRotation setter, but with
                // radians and Quat. Only InitialRotation is stored, and the setter rebuilds it
                // from the matrix's Euler angles.
                Quat Q = Quat.CreateFromAxisAngle(Vector3.forward, v.z)
                    * Quat.CreateFromAxisAngle(Vector3.up, v.y)
                    * Quat.CreateFromAxisAngle(Vector3.right, v.x);
                return Q;
            }

            set
            {
                // Rotation 
                Matrix44 matA = Matrix44.CreateFromQuaternion(value);
                InitialRotation = MatrixUtil.GetEulerAngle(matA);
            }

        }
        /// <summary>
        /// Initial matrix
        /// </summary>
        public Matrix44 InitialMatrix
        {
            get
            {
                return LaTransform.FromSRT(InitialScaling, InitialRotation, InitialTranslation).Matrix;
            }
        }

        /// <summary>
        /// Initial world matrix
        /// </summary>
        public Matrix44 InitialWorldMatrix
        {
            get
            {
                Matrix44 matWorld = InitialMatrix;
                if (Parent != null)
                {
                    // Local comes first and then the parent's world matrix, and the recursion
                    // repeats up to the root on every get.
                    return (matWorld * Parent.InitialWorldMatrix);
                }
                return matWorld;
            }

        }

        /// <summary>
        /// Scale parameter (local space)
        /// </summary>
        public Float3 LocalScaling
        {
            get
            {
                return transform.localScale;
            }
            set
            {
                // When scale is not relative, the value is divided by the parent's lossyScale so
                // the world scale matches it. For example, value (2,2,2) under parent lossyScale
                // (4,1,1) stores (0.5,2,2). The getter returns the raw localScale, so reading
                // after such a set gives the divided value.
                if (_isRelativeScale)
                {
                    transform.localScale = value.vector3;
                }
                else if (transform.parent != null)
                {
                    Float3 v = transform.parent.lossyScale;
                    transform.localScale = (value / v).vector3;
                }
                else
                {
                    transform.localScale = value.vector3;
                }
            }
        }

        /// <summary>
        /// Rotation parameter (local space)
        /// </summary>
        public Quat LocalQuaternion
        {
            get
            {
                Quat quat = transform.localRotation;

                // Negating Z and W gives the same rotation as negating X and Y, which mirrors it
                // through the XY plane to match the Z flip on positions. The flip undoes itself,
                // so get and set use the same step.
                if (IsConvertHand)
                {
                    quat.Z = -quat.Z;
                    quat.W = -quat.W;
                }
                return quat;
            }

            set
            {
                Quaternion quat = value.quaternion;
                if (IsConvertHand)
                {
                    quat.z = -quat.z;
                    quat.w = -quat.w;
                }

                transform.localRotation = quat;
            }
        }

        /// <summary>
        /// Rotation parameter (local space)
        /// </summary>
        public Float3 LocalRotation
        {
            get
            {
                Quat quat = transform.localRotation;
                if (IsConvertHand)
                {
                    quat.Z = -quat.Z;
                    quat.W = -quat.W;
                }

                Matrix44 mat = Matrix44.CreateFromQuaternion(quat);
                return MatrixUtil.GetEulerAngle(mat);
            }

            set
            {
                Vector3 v = value.vector3;
                // Unity applies the right-hand factor first, so X is applied, then Y, then Z.
                // AngleAxis takes degrees.
                Quaternion quat = Quaternion.AngleAxis(v.z, Vector3.forward)
                    * Quaternion.AngleAxis(v.y, Vector3.up)
                    * Quaternion.AngleAxis(v.x, Vector3.right);

                if (IsConvertHand)
                {
                    quat.z = -quat.z;
                    quat.w = -quat.w;
                }

                transform.localRotation = quat;
            }
        }

        /// <summary>
        /// Local position property
        /// </summary>
        public Float3 LocalTranslation
        {
            get
            {
                Vector3 v = transform.localPosition;
                if (IsConvertHand)
                {
                    // Only Z is negated for positions, to pair with the quaternion flip above.
                    v.z = -v.z;
                }

                return v;
            }

            set
            {
                Vector3 v = value.vector3;
                if (IsConvertHand)
                {
                    v.z = -v.z;
                }

                transform.localPosition = v;
            }
        }

        /// <summary>
        /// Getting the matrix scale
        /// </summary>
        /// <returns>Scaling matrix</returns>
        Matrix44 GetScaleMatrix()
        {
            return Matrix44.CreateScale(LocalScaling);
        }

        /// <summary>
        ///  Retrieving rotation matrix
        /// </summary>
        /// <returns>Rotation matrix</returns>
        Matrix44 GetRotateMatrix()
        {
            // Gets the rotation matrix of the local space. 
            return Matrix44.CreateFromQuaternion(LocalQuaternion);
        }

        /// <summary>
        /// Getting the node name
        /// </summary>
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Get the parent node
        /// </summary>
        public C3DNode Parent
        {
            get
            {
                Transform pParent = transform.parent;
                if (pParent != null)
                {
                    // A parent without a C3DNode returns null, so every chain walk stops there
                    // even if higher ancestors have nodes.
                    return pParent.GetComponent<C3DNode>();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns a child node enumeration
        /// </summary>
        public IEnumerable<C3DNode> Children
        {
            get
            {
                // Direct children without a C3DNode are skipped, and their own children are not
                // searched.
                for (int idChild = 0; idChild < transform.childCount; idChild++)
                {
                    var child = transform.GetChild(idChild).GetComponent<C3DNode>();
                    if (child != null)
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Getting the number of child nodes
        /// </summary>
        public int ChildrenCount
        {
            get
            {
                // The children are counted by enumerating them again, so each call costs a full
                // pass over childCount.
                int count = 0;
                foreach (var child in Children)
                {
                    ++count;
                }
                return count;
            }
        }

        /// <summary>
        /// Retrieving rotation scaling matrix
        /// </summary>
        /// <returns> Return the rotation scaling matrix </returns>
        Matrix44 GetRotateScaleMatrix()
        {
            // This is the node's own rotation times the parent's scale only. The node's own scale
            // is left out, so callers such as GetWorldMatrix and GetWorldPivotToPivot put it
            // first.
            Matrix44 A = GetRotateMatrix();
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                A *= pParent.GetScaleMatrix();
            }
            return A;
        }

        /// <summary>
        /// Get the world space rotation and scaling matrix
        /// </summary>
        /// <returns> The rotation scaling matrix in world space </returns>
        public Matrix44 GetWorldRotateScaleMatrix()
        {
            Matrix44 A = GetRotateScaleMatrix();
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                A *= pParent.GetWorldRotateScaleMatrix();
            }
            return A;
        }

        /// <summary>
        /// Calculating the shift value of the node position
        /// </summary>
        /// <returns> Shift value in world space</returns>
        public Float3 GetWorldPivotPosition()
        {
            Float3 V = GetWorldPivotToPivot();
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                V += pParent.GetWorldPivotPosition();
            }
            return V;
        }

        /// <summary>
        /// Get the shift value from the parent's node
        /// </summary>
        /// <returns> Shift value in world space </returns>
        Float3 GetWorldPivotToPivot()
        {
            // Get LocalPosition
            Float3 local = LocalTranslation;
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                // The parent's pivot is subtracted before the offset is taken into world space, so
                // this step is measured from the parent's pivot, not its origin.
                local -= pParent.PivotPosition;
                local = Float3.Transform(local, pParent.GetScaleMatrix() * pParent.GetWorldRotateScaleMatrix());
            }
            return local;
        }

        /// <summary>
        /// Get the shift value of the initial value
        /// </summary>
        /// <returns> Shift value in world space</returns>
        public Float3 GetInitialWorldPivotPosition()
        {
            Float3 V = GetInitialWorldPivotToPivot();
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                V += pParent.GetInitialWorldPivotPosition();
            }
            return V;
        }

        /// <summary>
        /// Calculate shift value from parent's node (Initial value)
        /// </summary>
        /// <returns> Shift value in world space </returns>
        Float3 GetInitialWorldPivotToPivot()
        {
            // Get LocalPosition
            Float3 V = InitialTranslation;
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                V -= pParent.PivotPosition;
                // This uses the initial SRT chain with its translation cleared, so the live
                // transform does not affect the initial pivot position.
                V = Float3.Transform(V, pParent.GetInitialWorldRotateScaleMatrix33());
            }
            return V;
        }

        /// <summary>
        /// Set the rotation matrix in local space
        /// </summary>
        /// <param name="mat"> Rotation matrix</param>
        public void SetRotate(Matrix44 mat)
        {
            LocalQuaternion = Quat.CreateFromRotationMatrix(mat);
        }

        /// <summary>
        /// Get the rotation matrix in world space （with shift_value）
        /// </summary>
        /// <returns> Rotation matrix </returns>
        public Matrix44 GetWorldRotateMatrix33()
        {
            Matrix44 mat = Matrix44.CreateFromQuaternion(WorldQuaternion);
            return mat;
        }

        /// <summary>
        /// Set the translation in world space (without shift_value)
        /// </summary>
        /// <param name="v"> Translation in world space </param>
        public void SetTranslate(Float3 v)
        {
            C3DNode pParent = Parent;
            if (pParent != null)
            {
                // v is transformed by the parent's world matrix before being stored as the world
                // position, so it is read in the parent's space.
                v = Float3.Transform(v, pParent.GetWorldMatrix());
            }
            WorldTranslation = v;
        }

        /// <summary>
        /// Set the rotation in world space (without shift value)
        /// </summary>
        /// <param name="mat"> Rotation in world space </param>
        public void SetWorldRotate(Matrix44 mat)
        {
            WorldQuaternion = Quat.CreateFromRotationMatrix(mat);
        }


        //////////////////////
        // Angle limit parameters      
        //////////////////////

        /// <summary>
        /// Getting the angle limit area of X-axis
        /// </summary>
        /// <returns> angle limit area of X-axis</returns>
        public Float2 GetAngleLimitX()
        {
            // AngleLimitの情報は、現在のUnityでは非対応のため、暫定的に範囲広げる。
            Float2 v = Float2.Zero;
            // The bounds are in radians. X uses ±pi, while Y and Z use a slightly narrower bound.
            // Keep them as they are.
            v.X = -3.1415927f;
            v.Y = 3.1415927f;
            return v;
        }

        /// <summary>
        /// Getting the angle limit area of Y-axis
        /// </summary>
        /// <returns> angle limit area of Y-axis</returns>
        public Float2 GetAngleLimitY()
        {
            // AngleLimitの情報は、現在のUnityでは非対応のため、暫定的に範囲広げる。
            Float2 v = Float2.Zero;
            v.X = -3.1405928f;
            v.Y = 3.1405928f;
            return v;
        }

        /// <summary>
        /// Getting the angle limit area of Z-axis
        /// </summary>
        /// <returns> angle limit area of Z-axis</returns>
        public Float2 GetAngleLimitZ()
        {
            // AngleLimitの情報は、現在のUnityでは非対応のため、暫定的に範囲広げる。
            Float2 v = Float2.Zero;
            v.X = -3.1405928f;
            v.Y = 3.1405928f;
            return v;
        }

        /// <summary>
        /// Get the reference type for the angle limit
        /// </summary>
        /// <returns> The reference type for the angle limit</returns>
        public int GetAngleReferenceType()
        {
            // AngleLimitの情報は、現在のUnityでは非対応のため、0を返す。
            return 0;
        }

        /// <summary>
        /// Get angle limit rotate type
        /// </summary>
        /// <returns> angle limit rotate type</returns>
        public int GetAngleLimitRotType()
        {
            // AngleLimitの情報は、現在のUnityでは非対応のため、0を返す。
            return 0;
        }

        /// <summary>
        /// Whether the angle limit rotate type is a single-axis type
        /// </summary>
        /// <param name="n"> angle limit rotate type</param>
        /// <returns> Truth value</returns>
        public static bool IsAngleLimitRotTypeMonop(int n)
        {
            // GetAngleLimitRotType always returns 0, so this is true for the current node's type.
            return (n >= 0 && n <= 5);
        }

        /// <summary>
        /// Whether the angle limit area is rectangular
        /// </summary>
        /// <returns> Truth value</returns>
        public bool IsAngleLimitAreaRect()
        {
            // AngleLimitの情報は、現在のUnityでは非対応のため、shapeはdefaultの矩形とする。
            return true;
        }

        //////////////////////
        // Property
        //////////////////////
        /// <summary>
        /// worldRotate
        /// </summary>
        public Quat WorldQuaternion
        {
            get
            {
                // Gets the rotation matrix of the local space.
                Quat quat = LocalQuaternion;

                // Unity's bool conversion also treats a destroyed parent component as absent. Each
                // call walks to the root.
                if (Parent)
                {
                    quat = Parent.WorldQuaternion * quat;
                }

                return quat;
            }
            set
            {
                Quat quat = value;

                if (IsConvertHand)
                {
                    quat.Z = -quat.Z;
                    quat.W = -quat.W;
                }

                // transform.rotation is already world space in Unity, so the setter needs no
                // parent composition.
                transform.rotation = quat.quaternion;
            }
        }

        /// <summary>
        /// World position property
        /// </summary>
        public Float3 WorldTranslation
        {
            get
            {
                Float3 pos = transform.position;

                if (IsConvertHand)
                {
                    pos.Z = -pos.Z;
                }

                return pos;
            }

            set
            {
                Float3 pos = value;
                if (IsConvertHand)
                {
                    pos.Z = -pos.Z;
                }

                transform.position = pos.vector3;
            }
        }

        /// <summary>
        /// Get the absolute matrix
        /// </summary>
        /// <returns> World space matrix (with shift_value)</returns>
        public Matrix44 GetWorldMatrix()
        {
            // Rotation and scale are this node's scale times the world rotate-scale chain.
            // Translation is the world pivot position minus this node's pivot carried through that
            // matrix. With a zero PivotPosition it equals GetWorldPivotPosition.
            Matrix44 mat = GetScaleMatrix() * GetWorldRotateScaleMatrix();
            Float3 pos = GetWorldPivotPosition() - Float3.Transform(PivotPosition, mat);
            mat.Translation = pos;
            return mat;
        }

        /// <summary>
        /// Get the relative parallel shift in the parent coordinates
        /// </summary>
        /// <returns> Parallel shift  </returns>
        public Float3 GetScaledTranslate()
        {
            // Gets the translation in world space.
            Float3 pos = WorldTranslation;
            if (Parent != null)
            {
                // Get the world space matrix of the parent node and take it by multiplying the inverse matrix.
                pos = Float3.Transform(pos, Matrix44.Invert(Parent.GetWorldMatrix()));
            }

            return pos;
        }

        /// <summary>
        /// Set the relative parallel shift in the parent coordinates
        /// </summary>
        public void SetScaledTranslate(Float3 pos)
        {
            // This writes the local position directly, with Z flipped by LocalTranslation. It does
            // not apply the inverse of GetScaledTranslate's transform.
            LocalTranslation = pos;
        }

        /// <summary>
        /// Get the world rotate scale matrix(3x3)
        /// </summary>
        /// <returns> World space matrix</returns>
        public Matrix44 GetWorldRotateScaleMatrix33()
        {
            // This comes from Unity's localToWorldMatrix with Z inverted, not from the node chain
            // that GetWorldRotateScaleMatrix walks. Clearing the translation leaves rotate and
            // scale only.
            Matrix44 mat = Matrix4x4Util.InvertZ(transform.localToWorldMatrix);
            mat.Translation = Float3.Zero;
            return mat;
        }

        /// <summary>
        /// Get the world rotate scale matrix(3x3) （Initial value）
        /// </summary>
        /// <returns> World space matrix</returns>
        public Matrix44 GetInitialWorldRotateScaleMatrix33()
        {
            Matrix44 mat = InitialWorldMatrix;
            mat.Translation = Float3.Zero;
            return mat;
        }

        //////////////////////
        // @brief  オーバーライドメソッド
        //////////////////////

        void Start()
        {
            // 初期imageは、非表示のため。
            enabled = false;
        }

        // Update is called once per frame
        void Update()
        {

        }

        //////////////////////
        // @brief  Global method
        //////////////////////
        /**
        *	@brief	UUIDを使って、nodeを探す
        */
        static public Transform FindNodeFromUUID(Transform o, string uuid)
        {
            // This is a depth-first, pre-order search that includes o itself. With duplicate UUIDs
            // the first match in that order is returned, and nodes without a C3DNode are still
            // searched.
            var nd = o.gameObject.GetComponent<C3DNode>();
            if (nd != null && nd.UUID == uuid)
            {
                return o;
            }

            int numChildren = o.childCount;
            for (int i = 0; i < numChildren; i++)
            {
                var ret = FindNodeFromUUID(o.GetChild(i), uuid);
                if (ret != null)
                {
                    return ret;
                }
            }
            return null;
        }
    }
}
