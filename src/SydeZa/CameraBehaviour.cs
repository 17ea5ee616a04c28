/*
 * Drives a Unity camera either from keyframed motion data or from mouse and touch input, and
 * passes per-frame camera values to the shaders of the renderers found at start. Start registers
 * the four animatable values (Position, Interest, FovY, Roll) with the mixer by name, then loads
 * clips from MotionBytes, or else from a Resources text asset, first as binary and then as XML.
 * Each Update picks a frame and then takes one of two modes. In auto mode it plays the mixer into
 * those values; in manual mode CameraControl orbits, pans and zooms from user input. Update then
 * turns Position and Interest into the camera transform. A click or touch leaves auto mode, and
 * five idle seconds return to it unless the lock flag is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SydeZa
{
	public class CameraBehaviour : MonoBehaviour
	{
		public int ScreenWidth = 800;
		public int ScreenHeight = 600;
		public string filename = string.Empty;
		public int CropU;
		public int CropD;
		public int CropL;
		public int CropR;
		/// <summary>
		/// Seconds with no button or touch in manual mode before Update returns to auto playback.
		/// </summary>
		const float ChangeAutoTime = 5f;
		/// <summary>
		/// Damping rate per second for the orbit inertia in moveX and moveY: each CameraControl
		/// call multiplies them by 1 - elapsed*5, so at 60 fps about 8% is lost per frame.
		/// </summary>
		const float attenuate = 5;
		/// <summary>
		/// Orbit gains: xspeed turns horizontal drag into moveX, used as yaw degrees, and yspeed
		/// turns vertical drag into moveY, used as pitch radians.
		/// </summary>
		const float xspeed = 10.0f;
		const float yspeed = 0.1f;

		/// <summary>
		/// Seconds since the last input while in manual mode; any button or touch resets it to
		/// zero.
		/// </summary>
		float toAutoTime;

		/// <summary>
		/// Holds the animation clips; Start registers dicParams with it so that MotionPlayer.Play
		/// can write into the camera values by name.
		/// </summary>
		private ActionMixer mixer = new ActionMixer();
		public ActionMixer Mixer
		{
			get{ return mixer; }
		}

		/// <summary>
		/// Motion data supplied before Start; Start loads it and then drops the reference.
		/// </summary>
		byte[] motionBytes;
		public byte[] MotionBytes
		{
			get{ return motionBytes; }
			set{ motionBytes = value; }
		}

		/// <summary>
		/// When set, it supplies the playback frame instead of the looping clock derived from
		/// Time.time.
		/// </summary>
		public TimeKeeper timeKeeper = null;

		/**
		 * カメラ属性はアニメーション可能
		 */
		public Vector3Obj Position = new Vector3Obj("Position", new Float3(0, 60, 150) );
		/// <summary>
		/// Position and Interest are in motion-data units; Update scales them by
		/// ClipObject.UnitScale and negates z before use.
		/// </summary>
		public Vector3Obj Interest = new Vector3Obj("Interest", new Float3(0, 60, 0) );
		/// <summary>
		/// Vertical field of view in degrees; CameraControl keeps it between 5 and 60, and Update
		/// clamps the camera to 1 to 179.
		/// </summary>
		public FloatObj FovY = new FloatObj("FovY", 45);
		/// <summary>
		/// Roll angle in degrees about the view direction.
		/// </summary>
		public FloatObj Roll = new FloatObj("Roll", 0);
		/// <summary>
		/// Name-to-value map filled in Start; the mixer and MotionPlayer.Play both reach the camera
		/// values through it.
		/// </summary>
		private Dictionary<string,ValueObj> dicParams = new Dictionary<string, ValueObj>();

		/// <summary>
		/// b chooses between auto playback and manual control with the idle timer reset; the lock
		/// flag is set in both cases, which stops Update from switching modes by itself.
		/// </summary>
		private void SetCameraLock(bool b)
		{
			isCameraLockEnable = true;
			if (b)
			{
				IsAuto = true;
			}else{
				IsAuto = false;
				toAutoTime = 0;
			}
		}
		
		/**
		 * カメラの視線操作可能かどうか
		 */
		private bool isInputable = true;
		/// <summary>
		/// Setting inputableFirstFrame makes the next CameraControl call ignore input, and
		/// isTouchAfter makes a later call with no touches read nothing either.
		/// </summary>
		private void SetCameraInputable(bool b)
		{
			isInputable = b;
			isTouchAfter = true;
			inputableFirstFrame = true;
		}

		/**
		 * 初期化
		 */
		private void Start()
		{
			// Keeps the device screen from dimming while the camera runs.
			Screen.sleepTimeout = SleepTimeout.NeverSleep;

			dicParams.Add(Position.Name, Position);
			dicParams.Add(Interest.Name, Interest);
			dicParams.Add(FovY.Name, FovY);
			dicParams.Add(Roll.Name, Roll);
			Mixer.RegistParams(dicParams);

			// Supplied bytes take priority over the Resources asset named by filename.
			if (motionBytes != null && 0 < motionBytes.Length)
			{
				CmtBinFileImporter loader = new CmtBinFileImporter();
				MemoryStream stream = new MemoryStream(motionBytes);
				loader.Load(stream, Mixer);
				stream.Close();
				motionBytes = null;
			}
			else
			{
				// resuorcesより読み込む
				CmtBinFileImporter loader = new CmtBinFileImporter();
				// Resources.Load returns null when no asset exists at that path, so nothing is
				// loaded and the mixer stays empty.
				UnityEngine.TextAsset txt = UnityEngine.Resources.Load(filename) as UnityEngine.TextAsset;
				bool b = false;
				if (txt)
				{
					MemoryStream stream = new MemoryStream(txt.bytes);
					// Load reports false when the bytes are not in the binary format; the same
					// asset is then parsed as XML text.
					b = loader.Load(stream, Mixer);
					stream.Close();

					// モーションバイナリがなければXML
					if (b == false)
					{
						// オリジナルファイル形式
						CMTFile cmt = new CMTFile();
						cmt.ReadXml(txt.text, Mixer);
					}
				}
			}

			// Renderers are collected only here, so objects created after Start do not get the
			// shader values set in Update.
			UpdateModels();
		}

		/// <summary>
		/// Replaces every clip in the mixer with those read from the given bytes; the parameters
		/// registered in Start stay in place.
		/// </summary>
		void SetCameraMotion(byte[] motionBytes)
		{
			Mixer.Clips.Clear();

			CmtBinFileImporter loader = new CmtBinFileImporter();
			MemoryStream stream = new MemoryStream(motionBytes);
			loader.Load(stream, Mixer);
			stream.Close();
			motionBytes = null;
		}

		GameObject[] meshObject;

		void UpdateModels()
		{
			// FindObjectsOfTypeAll also returns inactive objects and loaded assets, so their
			// shared materials are updated too.
			var clips = UnityEngine.Resources.FindObjectsOfTypeAll (typeof(GameObject)) as GameObject[];
			List<GameObject> l = new List<GameObject>();
			foreach (var clip in clips)
			{
				if (clip.GetComponent<Renderer>() != null )
				{
					l.Add(clip);
				}
			}
			meshObject = l.ToArray();
		}

		/// <summary>
		/// Starts in auto mode, so the motion data drives the camera until the user gives input.
		/// </summary>
		bool IsAuto = true;
		/// <summary>
		/// Once true, Update no longer switches between auto and manual mode by itself.
		/// </summary>
		bool isCameraLockEnable;
		bool inputableFirstFrame;

		bool IsAnyButton()
		{
			// True while the left, right or middle mouse button is held or any touch is active.
			return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2) || 0 < Input.touchCount;
		}
		/**
		 * アクション制御
		 */
		void Update()
		{
			Camera c = GetComponent<Camera>();
			{
				// Clip planes scale with the unit size; with UnitScale 1 they are 2 and 25000.
				c.nearClipPlane = 2.0f * ClipObject.UnitScale;
				c.farClipPlane = 25000.0f * ClipObject.UnitScale;
			}
			
			// Motion time in 60 fps frames, looping over the mixer length: at 10.5 s with an end
			// frame of 300, 630 % 300 gives 30.
			float stime = (Time.time * 60f) % Mixer.EndFrame;
			if (timeKeeper != null)
			{
				stime = timeKeeper.CurrentFrame60;
			}
			if (IsAuto)
			{
				// クリップのブレンド結果を再生成する
				MotionPlayer.Play(Mixer, stime, dicParams);
				// Input during playback hands control to the user, and the camera starts from
				// where the motion left it.
				if (!isCameraLockEnable && IsAnyButton())
				{
					IsAuto = false;
					toAutoTime = 0;
				}
			}else{
				// Holding any input keeps the idle timer at zero, so auto mode does not resume in
				// the middle of a drag.
				if (IsAnyButton())
				{
					toAutoTime = 0;
				}
				toAutoTime += Time.deltaTime;

				CameraControl(Time.deltaTime);

				// 戻る状態ならば
				if (!isCameraLockEnable && ChangeAutoTime < toAutoTime)
				{
					IsAuto = true;
				}
			}

			// Both points are scaled to scene units and mirrored in z in the same way, so the view
			// vector below is in the camera's space.
			Vector3 p = Position.Value.vector3 * ClipObject.UnitScale;
			Vector3 i = Interest.Value.vector3 * ClipObject.UnitScale;
			p.z = -p.z;
			i.z = -i.z;
			{
				Vector3 viewVec = i - p;
				// Row 1 of this rotation serves as the up vector for LookRotation, which tilts the
				// camera by Roll about the view axis.
				Quaternion rollRot = Quaternion.AngleAxis(Roll.Value, -(viewVec.normalized));
				Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, rollRot, Vector3.one);

				c.transform.localPosition = p;
				c.transform.localRotation = Quaternion.LookRotation(viewVec, m.GetRow(1));
				c.fieldOfView = Mathf.Clamp(FovY.Value, 1, 179);
			}

			if (meshObject != null)
			{
				// With UnitScale 1 this is 0.001; a larger unit scale lowers it in proportion.
				float distanceScale = 0.001f / ClipObject.UnitScale;

				UnityEngine.GameObject[] clips = meshObject;
				foreach( UnityEngine.GameObject clip in clips )
				{
					if (clip != null && clip.GetComponent<UnityEngine.Renderer>() != null && clip.GetComponent<UnityEngine.Renderer>().sharedMaterials != null )
					{
						// エッジの法線方向変更、遠近感の補正をシェーダに渡す
						foreach (var mat in clip.GetComponent<UnityEngine.Renderer>().sharedMaterials)
						{
							if (mat != null)
							{
								// These values go to shared materials, so every object using the
								// same material receives them.
								mat.SetFloat("_CAMERA_FOV", FovY.Value);
								mat.SetFloat("_DistanceScale", distanceScale);
								mat.SetFloat("_Outline", ClipObject.UnitScale);
								mat.SetFloat("_OutlineOffset", 0.01f * ClipObject.UnitScale);
							}
						}
					}
				}
			}
			
		}
		
		/// <summary>
		/// Rotates a touch drag by screenAngle degrees about the z axis; with screenAngle 0 the
		/// vector comes back unchanged.
		/// </summary>
		private Vector2 moveConvert(Vector2 move)
		{
			Vector3 mv = Vector3.zero;
			mv.x = move.x;
			mv.y = move.y;
			Quaternion rot = Quaternion.AngleAxis(-screenAngle, Vector3.back);
			mv = rot * mv;
			Vector2 nmv = Vector2.zero;
			nmv.x = mv.x;
			nmv.y = mv.y;
			
			return nmv;
		}

		/// <summary>
		/// Pitch limits in degrees, which CameraControl applies after each orbit step.
		/// </summary>
		float upAngle = 60.0f;
		float downAngle = -30.0f;
		/// <summary>
		/// Orbit velocity with inertia: moveX is yaw in degrees per call and moveY is pitch in
		/// radians per call.
		/// </summary>
		float moveX;
		float moveY;
		float screenAngle;
		/// <summary>
		/// Mouse position from the previous CameraControl call, used to measure pan distance in
		/// world units.
		/// </summary>
		Vector3 prevMousePosition = Vector3.zero;
		/// <summary>
		/// Set while fingers touch; the first call with no touches only clears it and reads no
		/// mouse input.
		/// </summary>
		bool isTouchAfter;

		/**
		 * カメラ操作
		 */
		void CameraControl(float elapsed)
		{
			// 慣性
			moveX = moveX * (1.0f - elapsed * attenuate);
			// Decay is applied before new input is added; the factor reaches 0 at elapsed 0.2 s
			// and goes negative beyond that.
			moveY = moveY * (1.0f - elapsed * attenuate);

			// Input is read only when it is enabled and this is not the first call after enabling
			// it.
			if (isInputable && !inputableFirstFrame)
			{
				if (0 < Input.touchCount)
				{
					isTouchAfter = true;

					// 視線操作
					if (2 <= Input.touchCount)
					{
						// ２本以上の指が触れている場合
						Vector2 baseP = Input.GetTouch(0).position;
						// Pinch: d1 sums the current distances from finger 0 to each other finger,
						// and d2 sums them extrapolated one more frame by each delta. Fingers
						// moving 10 pixels apart give d1 - d2 = -0.1, which at 60 fps lowers FovY
						// by about 0.33.
						Vector2 baseMove = moveConvert(Input.GetTouch(0).deltaPosition);
						float d1 = 0;
						float d2 = 0;
						for (int i = 1; i < Input.touchCount; i++)
						{
							Touch t = Input.touches[i];
							Vector2 mv = moveConvert(t.deltaPosition);
							d1 += (baseP - t.position).magnitude * 0.01f;
							d2 += (baseP + baseMove - (t.position + mv)).magnitude * 0.01f;
						}

						// 指２本の距離
						float nul =  d1 - d2;	// 離れていく→fovが狭まる
						FovY.Value += (nul * Time.deltaTime * 200);

						// ドラッグ
						Vector2 mv2 = Vector2.zero;
						// Two-finger drag pans: the deltas of all touches are summed, and only the
						// direction of the result is kept.
						for (int j = 0; j < Input.touchCount; j++)
						{
							mv2 += Input.touches[j].deltaPosition;
						}

						Vector3 mov = GetComponent<Camera>().transform.right * mv2.x + GetComponent<Camera>().transform.up * mv2.y;
						mov.z = -mov.z;
						mov.Normalize();

						// 距離に応じて移動量を決める
						Float3 diff = Interest.Value - Position.Value;
						// Pan length is the cursor's movement since the last call, projected at
						// the distance to Interest, so a drag moves the view about as far as the
						// cursor moves at that depth.
						float length = diff.Length();
						Vector3 vec = Input.mousePosition;
						vec.z = length;
						Vector3 p1 = this.GetComponent<Camera>().ScreenToWorldPoint(vec);
						vec = prevMousePosition;
						vec.z = length;
						Vector3 p2 = this.GetComponent<Camera>().ScreenToWorldPoint(vec);
						Vector3 diff2 = p1 - p2;
						mov *= (diff2.magnitude);

						// Position and Interest move together, so panning keeps the view
						// direction.
						Position.Value -= mov;
						Interest.Value -= mov;
					}
					else
					{
						Touch t = Input.touches[0];
						Vector2 mv = moveConvert(t.deltaPosition);
						// One finger orbits: its rotated delta is added to the inertia velocities
						// after a second decay in the same call.
						moveX = moveX * (1.0f - Time.deltaTime * attenuate) - mv.x * xspeed * 0.3f * Time.deltaTime * attenuate;
						moveY = moveY * (1.0f - Time.deltaTime * attenuate) - mv.y * yspeed * 0.3f * Time.deltaTime * attenuate;
					}
				}
				else if (isTouchAfter)
				{
					isTouchAfter = false;
				}
				else if (Input.GetMouseButton(2) || (Input.GetMouseButton(0) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) )
				{
					// The middle button, or the left button with either Ctrl key, pans the same
					// way as the two-finger drag but uses the mouse axes.
					Vector3 mov = GetComponent<Camera>().transform.right * Input.GetAxis("Mouse X") + GetComponent<Camera>().transform.up * Input.GetAxis("Mouse Y");
					mov.z = -mov.z;
					mov.Normalize();
					
					// 距離に応じて移動量を決める
					Float3 diff = Interest.Value - Position.Value;
					float length = diff.Length();
					Vector3 vec = Input.mousePosition;
					vec.z = length;
					Vector3 p1 = this.GetComponent<Camera>().ScreenToWorldPoint(vec);
					vec = prevMousePosition;
					vec.z = length;
					Vector3 p2 = this.GetComponent<Camera>().ScreenToWorldPoint(vec);
					Vector3 diff2 = p1 - p2;
					mov *= (diff2.magnitude);
					
					Position.Value -= mov;
					Interest.Value -= mov;
				}
				else if (Input.GetMouseButton(1))
				{
					// ドラッグ
					float d = Input.GetAxis("Mouse X") + Input.GetAxis("Mouse Y");
					
					// マイナス方向
					if (d < 0)
					{
						// Right drag zooms: the sum of both mouse axes changes FovY by 100 degrees
						// per unit per second.
						FovY.Value += d * elapsed * 100.0f;
					}
					if (d > 0)
					{
						FovY.Value += d * elapsed * 100.0f;
					}
				}
				else if (Input.GetMouseButton(0))
				{
					// Left drag feeds the orbit velocities, and the decay spreads the motion over
					// later calls.
					moveX -= Input.GetAxis("Mouse X") * xspeed * 0.08f;
					moveY -= Input.GetAxis("Mouse Y") * yspeed * 0.08f;
				}
				
			}

			// Cleared even when input is disabled, so only one call is skipped.
			inputableFirstFrame = false;
			
			// The zoom range for manual control is narrower than the 1 to 179 clamp in Update.
			FovY.Value = Mathf.Clamp(FovY.Value, 5, 60);
			
			// 上限と下限位置を超える場合はそうできないように加工する
			Vector3 v0 = (Interest.Value - Position.Value).vector3;
			// ang0 is 0 for a level view, -90 when looking straight up and +90 when looking
			// straight down.
			float ang0 = Mathf.Acos(Vector3.Dot(Vector3.up, v0.normalized)) * Mathf.Rad2Deg - 90.0f;
			// Adds the pitch step in degrees, clamps the result to -30..60, and keeps the negated
			// allowed change: at ang0 55 with a 10 degree step, ang1 is 60 and resX is -5.
			float ang1 = Mathf.Clamp(ang0 + (moveY * Mathf.Rad2Deg), downAngle, upAngle);
			float resX = -(ang1 - ang0);
			
			// 上方向から見た左右の回転
			Vector3 axis = Vector3.Cross(v0, Vector3.up).normalized;
			
			// 左右回転
			v0 = Quaternion.AngleAxis(moveX, Vector3.up) * v0;
			v0 = Quaternion.AngleAxis(resX, axis) * v0;
			// Orbits around Interest: only Position moves, and the rotations keep its distance
			// from Interest.
			Position.Value = Interest.Value.vector3 - v0;

			prevMousePosition = Input.mousePosition;
		}
	}
}
