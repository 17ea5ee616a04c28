/*
 * Turns mouse and touch input into pan, orbit and field-of-view changes for a camera whose
 * position, look-at point and vertical field of view live in shared objects on a CameraBehaviour.
 * Each Update picks one input branch: pan moves Position and Interest together, zoom changes FovY,
 * and rotation sets yaw and pitch amounts. Then FovY is clamped and Position is rebuilt by
 * rotating the view vector around Interest.
 */
using System;
using UnityEngine;
using SydeZa;
using CSInterface;
using CSPlugin;

namespace CSBasicPlugin
{
    public class CSCameraTool : CSPlugin.CSToolBase
    {
		private CameraBehaviour _camera;
		/// <summary>
		/// Screen position at the end of the previous Update; the constructor seeds it with the
		/// current position so the first pan step is near zero.
		/// </summary>
		private Vector3 prevMousePosition = Vector3.zero;

		public CSCameraTool(CameraBehaviour cam)
		{
			_camera = cam;
			prevMousePosition = Input.mousePosition;
		}
		private FloatObj FovY { get { return _camera.FovY; } }
		private Vector3Obj Position { get { return _camera.Position; } }
		private Vector3Obj Interest { get { return _camera.Interest; } }

		/// <summary>
		/// Copies x and y through a Vector3 into a new Vector2, so the result equals the input.
		/// </summary>
		private Vector2 moveConvert(Vector2 move)
		{
			Vector3 moveDelta = Vector3.zero;
			moveDelta.x = move.x;
			moveDelta.y = move.y;
			Vector2 nm = Vector2.zero;
			nm.x = moveDelta.x; nm.y = moveDelta.y;
			return nm;
		}
		public override void Update()
		{
			Camera cam = _camera.camera;
			float mouseX = 0f;
			float mouseY = 0f;
			float v, pimage;
			float MAX_ANGLEY = 90f;
			float MIN_ANGLEY = -90f;

			float deltaTime = Time.deltaTime;

			if (Input.touchCount > 0)
			{
				if (Input.touchCount >= 2)
				{
					// ピンチ＆ドラッグ
                    Vector2 start = Input.GetTouch(0).position; // FingerID=0の指の座標
                    Vector2 move = moveConvert(Input.GetTouch(0).deltaPosition);		// FingerID=0の指の移動量
					// Distances from finger 0 to each other finger, scaled by 0.01, are summed
					// once from current positions and once with every position advanced by its
					// delta.
					float prevLength = 0f;
					float length = 0f;
					for (var i=1; i<Input.touchCount; i++)
                    {
                        var t = Input.touches[i];
                        Vector2 t_move = moveConvert(t.deltaPosition);
						prevLength += (start - t.position).magnitude * 0.01f;

						//終了座標
						length += ((start + move) - (t.position + t_move)).magnitude * 0.01f;
                    }

					// Spreading fingers makes length exceed prevLength, so v is negative and FovY
					// narrows: two fingers 100 px apart each moving 5 px outward give prevLength
					// 1.0, length 1.1 and v -0.1, and at deltaTime 0.016 FovY drops by 0.32.
					v = prevLength - length;
					// Fovy に反映
					FovY.Value += v * Time.deltaTime * 200.0f;
                    Vector2 totalMove = Vector2.zero;
                    for (int i = 0; i < Input.touchCount; i++) totalMove += Input.touches[i].deltaPosition;
                    // The summed finger deltas give only the pan direction along the camera's
                    // right and up axes; its length comes from pd below.
                    Vector3 moveVector = cam.transform.right * totalMove.x + cam.transform.up * totalMove.y;
					moveVector.z = -moveVector.z;
					moveVector.Normalize();

					Float3 z = Interest.Value - Position.Value;
					float tdis = z.Length();

					// Projecting the current and previous screen positions at the distance to
					// Interest turns one frame of pointer motion into a world distance at the
					// look-at depth.
					Vector3 ps = Input.mousePosition;
					ps.z = tdis;
					Vector3 p1 = cam.ScreenToWorldPoint(ps);
					ps = prevMousePosition;
					ps.z = tdis;
					Vector3 p2 = cam.ScreenToWorldPoint(ps);
					Vector3 pd = p1 - p2;

					moveVector = moveVector * pd.magnitude;
					// 移動後の位置を更新
					Position.Value -= moveVector;
					Interest.Value -= moveVector;
				}
				else
				{
					// シングルタッチ
					Touch touch0 = Input.touches[0];
					Vector2 dp = moveConvert(touch0.deltaPosition);
					pimage = 0.3f;                                  // 移動量に乗算される係数
					// mouseX is used later as degrees of yaw and mouseY as radians of pitch, hence
					// the different scales.
					mouseX = -dp.x * 10.0f * pimage;
					mouseY = -dp.y * 0.1f * pimage;
				}
			}
			else if (
				Input.GetMouseButton(2) ||
				( Input.GetMouseButton(0) &&
				( Input.GetKey(KeyCode.LeftControl) ||
				Input.GetKey(KeyCode.RightControl) ) ) )
			{
				// Middle button, or left button with either Control key, pans the same way as the
				// multi-touch branch, taking its direction from the mouse axes.
				Vector3 moveVector = cam.transform.right * Input.GetAxis("Mouse X")	+ cam.transform.up * Input.GetAxis("Mouse Y");
				moveVector.z = -moveVector.z;
				moveVector.Normalize();

				Float3 z = Interest.Value - Position.Value;
				float tdis = z.Length();

				Vector3 ps = Input.mousePosition;
				ps.z = tdis;
				Vector3 p1 = cam.ScreenToWorldPoint(ps);
				ps = prevMousePosition;
				ps.z = tdis;
				Vector3 p2 = cam.ScreenToWorldPoint(ps);
				Vector3 pd = p1 - p2;

				moveVector = moveVector * pd.magnitude;

				Position.Value -= moveVector;
				Interest.Value -= moveVector;
			}
			else if (Input.GetMouseButton(1))
			{
				float wrk = Input.GetAxis("Mouse X") + Input.GetAxis("Mouse Y");
				if (wrk < 0.0f) FovY.Value += wrk * deltaTime * 100f;
				if (wrk > 0.0f) FovY.Value += wrk * deltaTime * 100f;
			}
			else if (Input.GetMouseButton(0))
			{
				mouseX -= (Input.GetAxis("Mouse X") * 10.0f * 0.5f);
				mouseY -= (Input.GetAxis("Mouse Y") * 0.1f * 0.5f);
			}
			FovY.Value = Mathf.Clamp(FovY.Value, 5, 60);

			Vector3 cv = (Interest.Value - Position.Value).vector3;
			// angY is the view vector's angle below the horizon: 0 when level, 90 looking straight
			// down, -90 looking straight up.
			float angY = Mathf.Acos(Vector3.Dot(Vector3.up, cv.normalized)) * Mathf.Rad2Deg - 90f;
			float angX = Mathf.Clamp(angY + mouseY * Mathf.Rad2Deg, MIN_ANGLEY, MAX_ANGLEY);
			// The pitch step is the change to the clamped target, so the camera never passes
			// vertical: with angY 80 and a request of 20 degrees, angX clamps to 90 and the
			// rotation is -10.
			float angYcorrect = -(angX - angY);

			Vector3 aX = Vector3.Cross(cv, Vector3.up).normalized;
			// Looking straight up or down the cross product is zero; the camera's right, with z negated
			// into the data's handedness, is then the same axis.
			if (aX.sqrMagnitude == 0f) aX = Vector3Util.InvertZ(cam.transform.right).vector3;

			cv = Quaternion.AngleAxis(mouseX, Vector3.up) * cv;
			cv = Quaternion.AngleAxis(angYcorrect, aX) * cv;
			Position.Value = Interest.Value.vector3 - cv;

			prevMousePosition = Input.mousePosition;
        }
		public override void End()
		{
		}
    }
}
