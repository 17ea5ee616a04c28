/*
 * Converts 4x4 matrices into this object's Unity transform. GetDrawMatrix combines InitialMatrix
 * with the world matrix of a C3DNode on the parent transform, if there is one. SetDrawMatrix and
 * ApplyTransform split a matrix into scale, rotation and position, then flip z for Unity's
 * handedness.
 */
using UnityEngine;

namespace SydeZa {
    public class C3DMesh : MonoBehaviour {

        #region "定数"
        private const bool IsConvertHand = true;
        #endregion

        #region "メンバ変数"
        public Matrix44 InitialMatrix = Matrix44.Identity;
        #endregion

        #region "メンバ関数"

        /// <summary>
        /// Returns InitialMatrix * the parent node's world matrix, or InitialMatrix alone when
        /// there is no parent or it has no C3DNode.
        /// </summary>
        public Matrix44 GetDrawMatrix() {
            Matrix44 retMat = InitialMatrix;
            C3DNode rigidNode = GetRigidNode();
            if (rigidNode != null) {
                retMat *= rigidNode.GetWorldMatrix();
            }
            return retMat;
        }
        public void SetDrawMatrix(Matrix44 m) {
            Vector3 scl = Vector3.one;
            Quaternion rot = Quaternion.identity;
            Vector3 pos = Vector3.zero;
            
            // Each axis length is that axis's scale, e.g. Right (2,0,0) gives scale.x 2. A
            // zero-length axis would divide by zero below.
            scl.x = m.Right.Length();
            scl.y = m.Up.Length();
            scl.z = m.Backward.Length();

            // Normalising leaves a pure rotation basis for the quaternion conversion.
            m.Right /= scl.x;
            m.Up /= scl.y;
            m.Backward /= scl.z;

            rot = Quat.CreateFromRotationMatrix(m).quaternion;
            // Negating z and w matches the mirrored z axis of the negated position.
            rot.z = -rot.z;
            rot.w = -rot.w;

            pos = m.Translation.vector3;
            pos.z = -pos.z;

            this.transform.localScale = scl;
            this.transform.rotation = rot;
            this.transform.position = pos;
        }
        public C3DNode GetRigidNode() {
            Transform parent = this.transform.parent;
            if (parent != null) {
                return parent.GetComponent<C3DNode>();
            }
            return null;
        }
        #endregion

        #region "イベント関数"
        void Start() {
            // Disabling the component stops Unity calling Update; ApplyTransform still works when
            // called directly.
            this.enabled = false;
        }
        void Update() {
        }
        #endregion

        #region "C#用関数"

        public void ApplyTransform() {
            Matrix44 m = this.GetDrawMatrix();
            Vector3 scl = Vector3.one;
            Quaternion rot = Quaternion.identity;
            Vector3 pos = Vector3.zero;
            
            scl.x = m.Right.Length();
            scl.y = m.Up.Length();
            scl.z = m.Backward.Length();

            m.Right /= scl.x;
            m.Up /= scl.y;
            m.Backward /= scl.z;

            rot = Quat.CreateFromRotationMatrix(m).quaternion;
            rot.z = -rot.z;
            rot.w = -rot.w;

            pos = m.Translation.vector3;
            pos.z = -pos.z;

            // Unlike SetDrawMatrix, the computed scale is not written to localScale.
            this.transform.rotation = rot;
            this.transform.position = pos;
        }

        #endregion
    }
    public class NnbNameMatrixMap : System.Collections.Generic.Dictionary< string, Matrix44> {
    }
    public class NnbC3DNodeMatrixMap : System.Collections.Generic.Dictionary< C3DNode, Matrix44> {
    }
}
