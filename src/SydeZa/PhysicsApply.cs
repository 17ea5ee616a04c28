/*
 * Builds a Unity physics rig for a character from parsed rigid-body and constraint entries, then
 * keeps the character's bones in step with it. Load reads the "RigidBody" and "Constraint"
 * children of each "Physics" node into rigidInfoList and constraintInfoList, from either an
 * XmlNode tree or an XmlTreeBinary tree. CreateRigidJoint then turns them into GameObjects with
 * Rigidbody, collider and ConfigurableJoint components. Each dynamic rigid is paired with its bone
 * in connectRigidList, which SetVisibleObj and Reset walk to copy rigid poses onto bones or to
 * snap rigids back to the animated pose. StopPhysics and ResumePhysics switch those rigids between
 * kinematic and simulated.
 */
using System.Xml;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SydeZa
{
	/// <summary>
	/// Positions from the data are brought into Unity space by negating z, and rotations by
	/// negating the quaternion's z and w, so both are mirrored across the XY plane.
	/// </summary>
	public class PhysicsApply
	{
		/// <summary>
		/// Pairs one simulated rigid with the bone it drives. The Default fields are captured once
		/// at setup in the space of the bone's parent, so they stay valid while that parent
		/// animates.
		/// </summary>
		class ConnectRigid
		{
			public GameObject Target;
			public GameObject Rigid;
			/// <summary>
			/// When true, the bone takes only the rigid's rotation and keeps its animated position.
			/// It is set for DynamicRotOnlyRigidBody and for both ends of a constraint whose linear
			/// axes are all locked.
			/// </summary>
			public bool RotOnly;
			public Vector3 Position = Vector3.zero;
			/// <summary>
			/// Inverse of the rigid's converted file rotation. SetVisibleObj multiplies the rigid's
			/// world rotation by this to get the bone's world rotation.
			/// </summary>
			public Quaternion Rotation = Quaternion.identity;
			/// <summary>
			/// Rigid's setup position and rotation, relative to the bone's parent.
			/// </summary>
			public Vector3 DefaultPosition = Vector3.zero;
			public Quaternion DefaultRotation = Quaternion.identity;
			/// <summary>
			/// Bone's own setup position, relative to its parent.
			/// </summary>
			public Vector3 DefaultPositionTarget = Vector3.zero;
		}
		private List<ConnectRigid> connectRigidList = new List<ConnectRigid>();

		/// <summary>
		/// One rigid-body entry as read from the data. Fields absent from the source keep their
		/// defaults: zero, null, false, or identity for RotationQ.
		/// </summary>
		class RigidInfo
		{
			public string Name;
			public string RelatedBone;
			public string NodeDescription;
			public string InitialNodeDescription;
			/// <summary>
			/// GroupIndex is a bit number and GroupTarget a bit mask over group indices. Collisions
			/// are ignored with any rigid whose group bit is clear in this mask.
			/// </summary>
			public int GroupIndex;
			public int GroupTarget;
			public string ShapeType;
			/// <summary>
			/// Radius for Sphere and Capsule and half extent for Box. For Capsule, ShapeHeight is
			/// the length between the caps.
			/// </summary>
			public float ShapeWidth;
			public float ShapeHeight;
			public float ShapeDepth;
			public Vector3 Position;
			/// <summary>
			/// Euler angles in degrees, read only when UseQuat is false.
			/// </summary>
			public Vector3 Rotation;
			public bool UseQuat;
			public float Mass;
			public float LinearDamping;
			public float AngularDamping;
			public float Restitution;
			public float Friction;
			/// <summary>
			/// Compared against "KinematicRigidBody", "DynamicRigidBody" and
			/// "DynamicRotOnlyRigidBody". Any other value gives a non-kinematic rigid with no bone
			/// link.
			/// </summary>
			public string MovingType;
			public bool UseGravityAcceleration;
			public Vector3 GravityAcceleration;
			public Quaternion RotationQ = Quaternion.identity;
		}

		/// <summary>
		/// Filled in source order. That order is the index space used by ConstraintInfo.RigidBodyA
		/// and RigidBodyB.
		/// </summary>
		private List<RigidInfo> rigidInfoList = new List<RigidInfo>();

		/// <summary>
		/// Mirrors a file position on Z. The flip happens whatever isConvertHand is.
		/// </summary>
		private Vector3 getPos(RigidInfo info, bool isConvertHand)
		{
			var v = info.Position;
			v.z = -v.z;
			return v;
		}

		private Vector3 getPos(ConstraintInfo info, bool isConvertHand)
		{
			var v = info.Position;
			v.z = -v.z;
			return v;
		}

		/// <summary>
		/// Takes RotationQ as is, or composes the Euler degrees as Z * Y * X, so a vector turns
		/// about X first, then Y, then Z. With isConvertHand, negating z and w gives the same
		/// rotation as negating x and y, which mirrors it across the XY plane to match the position
		/// flip.
		/// </summary>
		private Quaternion getQuat(RigidInfo info, bool isConvertHand)
		{
			var q = Quaternion.identity;
			if(info.UseQuat) {
				q.x = info.RotationQ.x;
				q.y = info.RotationQ.y;
				q.z = info.RotationQ.z;
				q.w = info.RotationQ.w;
			} else {
				q =
					Quaternion.AngleAxis(info.Rotation.z, Vector3.forward) *
					Quaternion.AngleAxis(info.Rotation.y, Vector3.up) *
					Quaternion.AngleAxis(info.Rotation.x, Vector3.right);
			}
			if(isConvertHand) {
				q.z = -q.z;
				q.w = -q.w;
			}
			return q;
		}

		/// <summary>
		/// Same as the RigidInfo overload, for a constraint's rotation.
		/// </summary>
		private Quaternion getQuat(ConstraintInfo info, bool isConvertHand)
		{
			var q = Quaternion.identity;
			if(info.UseQuat) {
				q.x = info.RotationQ.x;
				q.y = info.RotationQ.y;
				q.z = info.RotationQ.z;
				q.w = info.RotationQ.w;
			} else {
				q =
					Quaternion.AngleAxis(info.Rotation.z, Vector3.forward) *
					Quaternion.AngleAxis(info.Rotation.y, Vector3.up) *
					Quaternion.AngleAxis(info.Rotation.x, Vector3.right);
			}
			if(isConvertHand) {
				q.z = -q.z;
				q.w = -q.w;
			}
			return q;
		}

		/// <summary>
		/// Freezes each simulated rigid. Velocities are cleared before the body is made kinematic,
		/// and rigids that are already kinematic are left alone.
		/// </summary>
		public void StopPhysics()
		{
			foreach(var cr in connectRigidList) {
				if(!cr.Rigid.GetComponent<Rigidbody>().isKinematic) {
					cr.Rigid.GetComponent<Rigidbody>().velocity = Vector3.zero;
					cr.Rigid.GetComponent<Rigidbody>().angularVelocity = Vector3.zero;
					cr.Rigid.GetComponent<Rigidbody>().isKinematic = true;
				}
			}
		}

		/// <summary>
		/// Returns every linked rigid to simulation with zero velocity, so none resumes motion from
		/// before the stop. connectRigidList holds only dynamic rigids, so kinematic colliders stay
		/// kinematic.
		/// </summary>
		public void ResumePhysics()
		{
			foreach(var cr in connectRigidList) {
				cr.Rigid.GetComponent<Rigidbody>().isKinematic = false;
				cr.Rigid.GetComponent<Rigidbody>().velocity = Vector3.zero;
				cr.Rigid.GetComponent<Rigidbody>().angularVelocity = Vector3.zero;
			}
		}

		public void Apply()
		{
		}

		// 表示オブジェクトに物理結果を反映
		public void SetVisibleObj()
		{
			// The list is sorted by bone depth, so a parent bone has already been moved when its
			// children read its transform here.
			foreach(var cr in connectRigidList) {
				// A rigid in this list is kinematic only after StopPhysics. It is placed at its
				// rest pose under the animated parent, so resuming starts from the animation.
				if(cr.Rigid.GetComponent<Rigidbody>().isKinematic) {
					// 物理しない時は、物理オブジェクトをアニメの位置に配置していく。
					var handPosA = cr.Target.transform.parent.localToWorldMatrix.MultiplyPoint(cr.DefaultPosition);
					cr.Rigid.GetComponent<Rigidbody>().position = handPosA;

					var rotW = cr.Target.transform.parent.rotation * cr.DefaultRotation;
					cr.Rigid.GetComponent<Rigidbody>().rotation = rotW;
				}

				cr.Target.transform.rotation = cr.Rigid.transform.rotation * cr.Rotation;

				// The bone's rest position under its current parent.
				var handPos = cr.Target.transform.parent.localToWorldMatrix.MultiplyPoint(cr.DefaultPositionTarget);

				if(cr.RotOnly) {
					cr.Target.transform.position = handPos;
				} else {
					// Example: if the rigid sits 0.1 below its rest point defaultPos, the bone is
					// placed 0.1 below handPos.
					var defaultPos = cr.Target.transform.parent.localToWorldMatrix.MultiplyPoint(cr.DefaultPosition);
					cr.Target.transform.position = handPos + (cr.Rigid.transform.position - defaultPos);
				}
			}
		}

		/// <summary>
		/// Snaps every linked rigid and its bone back to the rest pose under the current parent,
		/// then clears the rigid's linear velocity.
		/// </summary>
		public void Reset()
		{
			foreach(var cr in connectRigidList) {
				var parent = cr.Target.transform.parent;

				// 先ずリグッドを正しい位置に戻す。
				cr.Rigid.transform.rotation = parent.rotation * cr.DefaultRotation;

				// 続いて表示オブジェクトをリグッドの回転に合わせて補正をかけます。
				cr.Target.transform.rotation = cr.Rigid.transform.rotation * cr.Rotation;

				// RotOnly links only have their rotation restored.
				if(!cr.RotOnly) {
					cr.Rigid.transform.position = cr.Target.transform.parent.localToWorldMatrix.MultiplyPoint(cr.DefaultPosition);
					cr.Target.transform.position = parent.localToWorldMatrix.MultiplyPoint(cr.DefaultPositionTarget);
				}

				cr.Rigid.GetComponent<Rigidbody>().velocity = Vector3.zero;
			}
		}

		/// <summary>
		/// Counts ancestors up to the scene root. A root object gives 0.
		/// </summary>
		private int getHeirarchy(ConnectRigid cr)
		{
			var tr = cr.Target.transform;
			var result = 0;
			while(tr.parent != null) {
				tr = tr.parent;
				result++;
			}
			return result;
		}

		/// <summary>
		/// Saved per constraint when it is created. Only obj and the two first matrices are filled;
		/// the other fields keep their defaults.
		/// </summary>
		class ConstraintState
		{
			public GameObject obj;
			public Float3 firstSclA = Float3.One;
			public Float3 firstSclB = Float3.One;
			public Quat firstRotA = Quat.Identity;
			public Quat firstRotB = Quat.Identity;
			public Float3 firstPosA = Float3.Zero;
			public Float3 firstPosB = Float3.Zero;
			public Matrix4x4 firstMatrixA = Matrix4x4.identity;
			public Matrix4x4 firstMatrixB = Matrix4x4.identity;
		}

		/// <summary>
		/// Maps each parsed entry to what was built for it. Dictionary.Add throws on a repeated
		/// key.
		/// </summary>
		private Dictionary<RigidInfo, GameObject> createdRigid = new Dictionary<RigidInfo, GameObject>();
		private Dictionary<ConstraintInfo, ConstraintState> createdConstraint = new Dictionary<ConstraintInfo, ConstraintState>();

		/// <summary>
		/// Linear search by rigid transform. Returns null for rigids that are not in
		/// connectRigidList, such as kinematic ones.
		/// </summary>
		private ConnectRigid FindConnectRigid(Transform t)
		{
			foreach(var cr in connectRigidList) {
				if(t == cr.Rigid.transform) {
					return cr;
				}
			}
			return null;
		}

		/// <summary>
		/// Every non-empty RelatedBone name in rigid order, with duplicates kept.
		/// </summary>
		public List<string> RelatedBoneList = new List<string>();

		/// <summary>
		/// Looks only at direct children of the root named "Physics". Other element names are
		/// skipped, and the lists are appended to, not cleared, before CreateRigidJoint builds from
		/// them.
		/// </summary>
		public void Load(XmlNode nodeCharRoot, GameObject obj, float baseScale)
		{
			foreach(XmlNode node in nodeCharRoot.ChildNodes) {
				if(node.Name == "Physics") {
					foreach(XmlNode node2 in node.ChildNodes) {
						switch(node2.Name) {
							case "RigidBody":
								rigidInfoList.Add(ReadRigidInfo(node2));
								break;
							case "Constraint":
								constraintInfoList.Add(ReadConstraintInfo(node2));
								break;
						}
					}
				}
			}

			CreateRigidJoint(obj, baseScale);
		}

		/// <summary>
		/// Same flow as the XmlNode overload, for the binary tree form.
		/// </summary>
		public void Load(XmlTreeBinary.Node nodeCharRoot, GameObject obj, float baseScale)
		{
			foreach(XmlTreeBinary.Node node in nodeCharRoot.ChildNodes) {
				if(node.Name == "Physics") {
					foreach(XmlTreeBinary.Node node2 in node.ChildNodes) {
						switch(node2.Name) {
							case "RigidBody":
								rigidInfoList.Add(ReadRigidInfo(node2));
								break;
							case "Constraint":
								constraintInfoList.Add(ReadConstraintInfo(node2));
								break;
						}
					}
				}
			}

			CreateRigidJoint(obj, baseScale);
		}

		/// <summary>
		/// Parent named "Dynamic" for the non-kinematic rigids, so bone animation does not carry
		/// them.
		/// </summary>
		GameObject rigidRoot;

		private void CreateRigidJoint(GameObject obj, float baseScale)
		{
			// Only the first child of the first child of "__GroupRoot" is used as the fallback
			// bone.
			var groupRootTransform = obj.transform.FindChild("__GroupRoot");
			var groupRoot = groupRootTransform != null ? groupRootTransform.gameObject : null;
			if(groupRoot != null) {
				groupRoot = groupRoot.transform.GetChild(0).gameObject;
				if(groupRoot != null) {
					groupRoot = groupRoot.transform.GetChild(0).gameObject;
				}
			}

			rigidRoot = new GameObject("Dynamic");
			rigidRoot.transform.parent = obj.transform;

			var rigidTrList = new List<Transform>();
			foreach(var ri in rigidInfoList) {
				// The name "KinematicRigidBody" maps to isKinematic = true, and that drives
				// rb.isKinematic below, so these rigids follow the bone and are not simulated.
				// Dynamic types leave isKinematic false.
				var isKinematic = ri.MovingType == "KinematicRigidBody";

				// The rigid's Name, prefixed "col" for kinematic rigids and "rigid" for the
				// others.
				var nRigid = new GameObject((isKinematic ? "col" : "rigid") + ri.Name);
				nRigid.transform.parent = rigidRoot.transform;

				if(!string.IsNullOrEmpty(ri.RelatedBone)) {
					RelatedBoneList.Add(ri.RelatedBone);
				}

				// Searches obj's hierarchy for the named bone. When none is found, the group-root
				// fallback stands in.
				var relatedBone = UnityUtil.FindChildRecur(obj.transform, ri.RelatedBone);
				if(relatedBone == null) {
					relatedBone = groupRoot.transform;
				}

				// Kinematic rigids become children of the bone so animation carries them. Dynamic
				// ones stay under rigidRoot.
				if(isKinematic) {
					if(relatedBone != null) {
						nRigid.transform.parent = relatedBone;
					}
				}

				// With a C3DNode on the bone, the file position and rotation are local to that
				// node: they are transformed by its world matrix and world rotation, then mirrored
				// on Z.
				var c3dn = relatedBone.GetComponent<C3DNode>();
				if(c3dn != null) {
					var pos = Float3.Transform((Float3)ri.Position, c3dn.GetWorldMatrix()).vector3;
					pos.z = -pos.z;
					nRigid.transform.position = pos;

					var rot = c3dn.WorldQuaternion * ((Quat)getQuat(ri, false));
					rot.Z = -rot.Z;
					rot.W = -rot.W;
					nRigid.transform.rotation = rot.quaternion;
				} else {
					// アバターから配置
					var pos = getPos(ri, true) * baseScale;
					var rot = getQuat(ri, true);
					nRigid.transform.position = pos;
					nRigid.transform.rotation = rot;
				}

				// Physics
				var rb = nRigid.gameObject.AddComponent<Rigidbody>();
				rb.isKinematic = isKinematic;
				rb.mass = ri.Mass;
				rb.drag =ri.LinearDamping;
				rb.angularDrag = ri.AngularDamping;
				rb.useGravity = true;

				// One material per rigid, named after it. Restitution becomes bounciness, and
				// Friction sets both static and dynamic friction.
				var pm = new PhysicMaterial(ri.Name);
				pm.bounciness = ri.Restitution;
				pm.staticFriction = ri.Friction;
				pm.dynamicFriction = ri.Friction;

				// An unrecognized ShapeType adds no collider.
				switch(ri.ShapeType) {
					case "Sphere":
						var sc = nRigid.AddComponent<SphereCollider>();
						sc.radius = ri.ShapeWidth * baseScale;
						sc.material = pm;
						break;
					case "Box":
						var bc = nRigid.AddComponent<BoxCollider>();
						// The widths are half extents, so they are doubled: width 0.5 at baseScale
						// 1 gives size 1.
						bc.size = new Vector3(ri.ShapeWidth, ri.ShapeHeight, ri.ShapeDepth) * baseScale * 2.0f;
						bc.material = pm;
						break;
					case "Capsule":
						var cc = nRigid.AddComponent<CapsuleCollider>();
						cc.radius = ri.ShapeWidth * baseScale;
						// Unity's capsule height includes both caps. ShapeHeight 2 and ShapeWidth
						// 0.5 at baseScale 1 give radius 0.5 and height 3.
						cc.height = (ri.ShapeHeight + ri.ShapeWidth * 2) * baseScale;
						cc.material = pm;
						break;
					default:
						break;
				}

				// Kept parallel to rigidInfoList, so index i in either list refers to the same
				// rigid.
				rigidTrList.Add(nRigid.transform);

				// リグッドを持っている表示オブジェクトを表現するコンポーネントをセットします。
				if(ri.MovingType == "DynamicRigidBody" || ri.MovingType == "DynamicRotOnlyRigidBody") {
					var cr = new ConnectRigid();
					cr.Target = relatedBone.gameObject;
					cr.Rigid = nRigid;
					cr.Position = getPos(ri, true);
					cr.Rotation = Quaternion.Inverse(getQuat(ri, true));
					cr.RotOnly = ri.MovingType == "DynamicRotOnlyRigidBody";

					// These rest values are taken relative to the bone's parent, so the bone must
					// have one.
					cr.DefaultPosition = relatedBone.parent.localToWorldMatrix.inverse.MultiplyPoint(nRigid.transform.position);
					cr.DefaultRotation = Quaternion.Inverse(relatedBone.parent.rotation) * nRigid.transform.rotation;
					cr.DefaultPositionTarget = relatedBone.parent.localToWorldMatrix.inverse.MultiplyPoint(cr.Target.transform.position);

					connectRigidList.Add(cr);
				}

				createdRigid.Add(ri, nRigid);
			}

			// Sorting by depth makes SetVisibleObj update ancestors before descendants. List.Sort
			// is not stable, so bones at equal depth may come in any order.
			connectRigidList.Sort((a, b) => {
				return getHeirarchy(a) - getHeirarchy(b);
			});

			// グループによる衝突判定の制御を行う
			for(var i = 0; i < rigidInfoList.Count; i++) {
				var ri = rigidInfoList[i];
				var tr = rigidTrList[i];
				for(var j = 0; j < rigidInfoList.Count; j++) {
					if(i == j) {
						continue;
					}
					var ri2 = rigidInfoList[j];
					var tr2 = rigidTrList[j];

					if((ri.GroupTarget & (1 << ri2.GroupIndex)) == 0) {
						// Two rigids without colliders both give null, which compares equal, so
						// the pair is skipped.
						if(tr.GetComponent<Collider>() != tr2.GetComponent<Collider>()) {
							Physics.IgnoreCollision(tr.GetComponent<Collider>(), tr2.GetComponent<Collider>());
						}
					}
				}
			}

			// リグidを接続する。
			foreach(var ci in constraintInfoList) {
				// RigidBodyA and RigidBodyB index rigidTrList, and an out-of-range index throws.
				// The joint lives on rigid A.
				var rigidA = rigidTrList[ci.RigidBodyA];
				var rigidB = rigidTrList[ci.RigidBodyB];
				var joint = rigidA.gameObject.AddComponent<ConfigurableJoint>();

				joint.connectedBody = rigidB.GetComponent<Rigidbody>();
				// The anchors are set by hand below, so Unity must not recompute the connected
				// one.
				joint.autoConfigureConnectedAnchor =
					false;

				var anchor1 = ci.ConstrainRotation1;
				var anchor2 = ci.ConstrainRotation2;
				{
					// A linear axis is locked when its two limits match within 1e-5 after scaling,
					// and limited otherwise.
					var diff1 = (ci.ConstrainPosition1 - ci.ConstrainPosition2) * baseScale;
					joint.xMotion =
						Mathf.Abs(diff1.x) < 0.00001f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
					joint.yMotion =
						Mathf.Abs(diff1.y) < 0.00001f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
					joint.zMotion =
						Mathf.Abs(diff1.z) < 0.00001f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
				}
				{
					// A rotation axis is locked unless the upper limit exceeds the lower by at
					// least 1e-5.
					var diff = anchor2 - anchor1;
					joint.angularXMotion =
						diff.x < 0.00001f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
					joint.angularYMotion =
						diff.y < 0.00001f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
					joint.angularZMotion =
						diff.z < 0.00001f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
				}

				// 可動制限
				if(joint.angularXMotion == ConfigurableJointMotion.Limited) {
					// X allows an asymmetric range in degrees: low from ConstrainRotation1.x, high
					// from ConstrainRotation2.x.
					joint.lowAngularXLimit = new SoftJointLimit() {limit = anchor1.x};
					joint.highAngularXLimit = new SoftJointLimit() {limit = anchor2.x};
				}
				if(joint.angularYMotion == ConfigurableJointMotion.Limited) {
					// Unity's Y and Z limits are symmetric, so the wider bound is used, clamped to
					// 0..180. Bounds of -30 and 45 give 45.
					joint.angularYLimit =
						new SoftJointLimit() {
							limit =
								Mathf.Clamp(Mathf.Max(Mathf.Abs(anchor1.y), Mathf.Abs(anchor2.y)), 0.0f, 180.0f)
						};
				}
				if(joint.angularZMotion == ConfigurableJointMotion.Limited) {
					joint.angularZLimit =
						new SoftJointLimit() {
							limit =
								Mathf.Clamp(Mathf.Max(Mathf.Abs(anchor1.z), Mathf.Abs(anchor2.z)), 0.0f, 180.0f)
						};
				}

				// バネはDriveで設定される。
				if(ci.SpringPosition.x > 0) {
					// A drive is assigned only for a positive spring value, so zero or negative
					// leaves the joint's existing drive.
					joint.xDrive =
						new JointDrive() {
							positionSpring = ci.SpringPosition.x
						};
				}
				if(ci.SpringPosition.y > 0) {
					joint.yDrive =
						new JointDrive() {
							positionSpring = ci.SpringPosition.y
						};
				}
				if(ci.SpringPosition.z > 0) {
					joint.zDrive =
						new JointDrive() {
							positionSpring = ci.SpringPosition.z
						};
				}

				if(ci.SpringRotation.x > 0) {
					joint.angularXDrive =
						new JointDrive() {
							mode = JointDriveMode.PositionAndVelocity,
							positionSpring = ci.SpringRotation.x
						};
				}
				// Unity has a single drive for Y and Z rotation, so the two springs are summed: 10
				// and 5 give 15.
				if(ci.SpringRotation.y + ci.SpringRotation.z > 0) {
					joint.angularYZDrive =
						new JointDrive() {
							mode = JointDriveMode.PositionAndVelocity,
							positionSpring = ci.SpringRotation.y + ci.SpringRotation.z
						};
				}

				// The constraint's world point, scaled and mirrored like the rigid positions.
				var pos = ci.Position * baseScale;
				pos.z = -pos.z;

				// Expressing the same world point in each body's local space makes both anchors
				// coincide when the joint is created.
				joint.anchor = rigidA.transform.localToWorldMatrix.inverse.MultiplyPoint(pos);
				joint.connectedAnchor = rigidB.transform.localToWorldMatrix.inverse.MultiplyPoint(pos);

				if(joint.xMotion == ConfigurableJointMotion.Locked &&
					joint.yMotion == ConfigurableJointMotion.Locked &&
					joint.zMotion == ConfigurableJointMotion.Locked) {
					// ベースが固定されている時は、衝突などでアニメしないように、両方にアニメーションの回転を適用する。
					var cr1 = FindConnectRigid(rigidA);
					var cr2 = FindConnectRigid(rigidB);
					if(cr1 != null) cr1.RotOnly = true;
					if(cr2 != null) cr2.RotOnly = true;
				}


				// Records rigid A as the joint's owner, plus both bodies' world matrices at
				// creation.
				var state = new ConstraintState();
				state.obj = rigidA.gameObject;
				state.firstMatrixA = rigidA.localToWorldMatrix;
				state.firstMatrixB = rigidB.localToWorldMatrix;
				createdConstraint.Add(ci, state);
			}
		}

		#region Loading

		/// <summary>
		/// Reads the Name attribute, then each known child element through XmlUtil. Unknown
		/// elements are ignored, and absent ones keep the RigidInfo defaults.
		/// </summary>
		private RigidInfo ReadRigidInfo(XmlNode node)
		{
			var n = new RigidInfo();
			n.Name = node.Attributes["Name"].Value;
			foreach(XmlNode node2 in node.ChildNodes) {
				switch(node2.Name) {
					case "RelatedBone":
						n.RelatedBone = node2.InnerText;
						break;
					case "NodeDescription":
						n.NodeDescription = node2.InnerText;
						break;
					case "InitialNodeDescription":
						n.InitialNodeDescription = node2.InnerText;
						break;
					case "GroupIndex":
						n.GroupIndex = XmlUtil.ReadInt(node2);
						break;
					case "GroupTarget":
						n.GroupTarget = XmlUtil.ReadInt(node2);
						break;
					case "ShapeType":
						n.ShapeType = node2.InnerText;
						break;
					case "ShapeWidth":
						n.ShapeWidth = XmlUtil.ReadSingle(node2);
						break;
					case "ShapeHeight":
						n.ShapeHeight = XmlUtil.ReadSingle(node2);
						break;
					case "ShapeDepth":
						n.ShapeDepth = XmlUtil.ReadSingle(node2);
						break;
					case "Position":
						n.Position = XmlUtil.ReadVector3(node2);
						break;
					case "Rotation":
						n.Rotation = XmlUtil.ReadVector3(node2);
						break;
					case "RotationQ":
						n.RotationQ = XmlUtil.ReadQuaternion(node2);
						break;
					case "UseQuat":
						n.UseQuat = XmlUtil.ReadBool(node2);
						break;
					case "Mass":
						n.Mass = XmlUtil.ReadSingle(node2);
						break;
					case "LinearDamping":
						n.LinearDamping = XmlUtil.ReadSingle(node2);
						break;
					case "AngularDamping":
						n.AngularDamping = XmlUtil.ReadSingle(node2);
						break;
					case "Restitution":
						n.Restitution = XmlUtil.ReadSingle(node2);
						break;
					case "Friction":
						n.Friction = XmlUtil.ReadSingle(node2);
						break;
					case "MovingType":
						n.MovingType = node2.InnerText;
						break;
					case "UseGravityAcceleration":
						n.UseGravityAcceleration = XmlUtil.ReadBool(node2);
						break;
					case "GravityAcceleration":
						n.GravityAcceleration = XmlUtil.ReadVector3(node2);
						break;
				}
			}
			return n;
		}

		/// <summary>
		/// Values arrive boxed, so each cast must match the stored type exactly or an
		/// InvalidCastException is thrown. The stored types are byte for GroupIndex and the flags,
		/// ushort for GroupTarget, float, Float3 and Quat, and a byte flag is true when non-zero.
		/// </summary>
		private RigidInfo ReadRigidInfo(XmlTreeBinary.Node node)
		{
			var n = new RigidInfo();
			n.Name = node.Attributes["Name"].Value;
			foreach(XmlTreeBinary.Node node2 in node.ChildNodes) {
				switch(node2.Name) {
					case "RelatedBone":
						n.RelatedBone = node2.Value as string;
						break;
					case "NodeDescription":
						n.NodeDescription = node2.Value as string;
						break;
					case "InitialNodeDescription":
						n.InitialNodeDescription = node2.Value as string;
						break;
					case "GroupIndex":
						n.GroupIndex = (byte)node2.Value;
						break;
					case "GroupTarget":
						n.GroupTarget = (ushort)node2.Value;
						break;
					case "ShapeType":
						n.ShapeType = node2.Value as string;
						break;
					case "ShapeWidth":
						n.ShapeWidth = (float)node2.Value;
						break;
					case "ShapeHeight":
						n.ShapeHeight = (float)node2.Value;
						break;
					case "ShapeDepth":
						n.ShapeDepth = (float)node2.Value;
						break;
					case "Position":
						n.Position = ((Float3)node2.Value).vector3;
						break;
					case "Rotation":
						n.Rotation = ((Float3)node2.Value).vector3;
						break;
					case "RotationQ":
						n.RotationQ = ((Quat)node2.Value).quaternion;
						break;
					case "UseQuat":
						n.UseQuat = ((byte)node2.Value > 0 ? true : false);
						break;
					case "Mass":
						n.Mass = (float)node2.Value;
						break;
					case "LinearDamping":
						n.LinearDamping = (float)node2.Value;
						break;
					case "AngularDamping":
						n.AngularDamping = (float)node2.Value;
						break;
					case "Restitution":
						n.Restitution = (float)node2.Value;
						break;
					case "Friction":
						n.Friction = (float)node2.Value;
						break;
					case "MovingType":
						n.MovingType = node2.Value as string;
						break;
					case "UseGravityAcceleration":
						n.UseGravityAcceleration = ((byte)node2.Value > 0 ? true : false);
						break;
					case "GravityAcceleration":
						n.GravityAcceleration = ((Float3)node2.Value).vector3;
						break;
				}
			}
			return n;
		}

		/// <summary>
		/// One joint entry. RigidBodyA and RigidBodyB are indices into the rigid list, and the
		/// ConstrainPosition and ConstrainRotation pairs are per-axis lower and upper limits.
		/// </summary>
		class ConstraintInfo
		{
			public string Name;
			public int RigidBodyA;
			public int RigidBodyB;
			public Vector3 Position;
			public Vector3 LocalPosition;
			public bool UseLocalPosition;
			public Vector3 Rotation;
			public Quaternion RotationQ = Quaternion.identity;
			public bool UseQuat;
			public Vector3 ConstrainPosition1;
			public Vector3 ConstrainPosition2;
			public Vector3 ConstrainRotation1;
			public Vector3 ConstrainRotation2;
			/// <summary>
			/// Per-axis spring strengths. Only positive values produce a drive.
			/// </summary>
			public Vector3 SpringPosition;
			public Vector3 SpringRotation;
		}

		/// <summary>
		/// Filled in source order. Each entry becomes one ConfigurableJoint.
		/// </summary>
		private List<ConstraintInfo> constraintInfoList = new List<ConstraintInfo>();

		/// <summary>
		/// Same pattern as ReadRigidInfo, for constraint entries.
		/// </summary>
		private ConstraintInfo ReadConstraintInfo(XmlNode node)
		{
			var n = new ConstraintInfo();
			n.Name = node.Attributes["Name"].Value;
			foreach(XmlNode node2 in node.ChildNodes) {
				switch(node2.Name) {
					case "RigidBodyA":
						n.RigidBodyA = XmlUtil.ReadInt(node2);
						break;
					case "RigidBodyB":
						n.RigidBodyB = XmlUtil.ReadInt(node2);
						break;
					case "Position":
						n.Position = XmlUtil.ReadVector3(node2);
						break;
					case "LocalPosition":
						n.LocalPosition = XmlUtil.ReadVector3(node2);
						break;
					case "UseLocalPosition":
						n.UseLocalPosition = XmlUtil.ReadBool(node2);
						break;
					case "Rotation":
						n.Rotation = XmlUtil.ReadVector3(node2);
						break;
					case "RotationQ":
						n.RotationQ = XmlUtil.ReadQuaternion(node2);
						break;
					case "UseQuat":
						n.UseQuat = XmlUtil.ReadBool(node2);
						break;
					case "ConstrainPosition1":
						n.ConstrainPosition1 = XmlUtil.ReadVector3(node2);
						break;
					case "ConstrainPosition2":
						n.ConstrainPosition2 = XmlUtil.ReadVector3(node2);
						break;
					case "ConstrainRotation1":
						n.ConstrainRotation1 = XmlUtil.ReadVector3(node2);
						break;
					case "ConstrainRotation2":
						n.ConstrainRotation2 = XmlUtil.ReadVector3(node2);
						break;
					case "SpringPosition":
						n.SpringPosition = XmlUtil.ReadVector3(node2);
						break;
					case "SpringRotation":
						n.SpringRotation = XmlUtil.ReadVector3(node2);
						break;
				}
			}
			return n;
		}

		/// <summary>
		/// Binary form of the constraint reader. Body indices are stored as uint and unboxed before
		/// the cast to int.
		/// </summary>
		private ConstraintInfo ReadConstraintInfo(XmlTreeBinary.Node node)
		{
			var n = new ConstraintInfo();
			n.Name = node.Attributes["Name"].Value;
			foreach(XmlTreeBinary.Node node2 in node.ChildNodes) {
				switch(node2.Name) {
					case "RigidBodyA":
						n.RigidBodyA = (int)(uint)node2.Value;
						break;
					case "RigidBodyB":
						n.RigidBodyB =  (int)(uint)node2.Value;
						break;
					case "Position":
						n.Position = ((Float3)node2.Value).vector3;
						break;
					case "LocalPosition":
						n.LocalPosition = ((Float3)node2.Value).vector3;
						break;
					case "UseLocalPosition":
						n.UseLocalPosition = ((byte)node2.Value > 0 ? true : false);
						break;
					case "Rotation":
						n.Rotation = ((Float3)node2.Value).vector3;
						break;
					case "RotationQ":
						n.RotationQ = ((Quat)node2.Value).quaternion;
						break;
					case "UseQuat":
						n.UseQuat = ((byte)node2.Value > 0 ? true : false);
						break;
					case "ConstrainPosition1":
						n.ConstrainPosition1 = ((Float3)node2.Value).vector3;
						break;
					case "ConstrainPosition2":
						n.ConstrainPosition2 = ((Float3)node2.Value).vector3;
						break;
					case "ConstrainRotation1":
						n.ConstrainRotation1 = ((Float3)node2.Value).vector3;
						break;
					case "ConstrainRotation2":
						n.ConstrainRotation2 = ((Float3)node2.Value).vector3;
						break;
					case "SpringPosition":
						n.SpringPosition = ((Float3)node2.Value).vector3;
						break;
					case "SpringRotation":
						n.SpringRotation = ((Float3)node2.Value).vector3;
						break;
				}
			}
			return n;
		}
		#endregion
	}
}
