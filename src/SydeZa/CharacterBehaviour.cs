/*
 * Component wrapper around ClipActor: Setup builds it from the inspector fields, Start runs it,
 * and FixedUpdate, Update and LateUpdate forward to it. InitCharacter, InitFromXMLNode and
 * StopAMonentPhysics call into the actor directly, so Setup must have run when they are used
 * before Start. LateUpdate also writes the main camera's field of view and the unit-scale values
 * into the materials of every renderer found at Start.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

namespace SydeZa
{
	/**
	 * キャラクターのアクション再生クラス
	 */
	public class CharacterBehaviour : MonoBehaviour
	{
		/// モデルのファイル名
		public string filename = string.Empty;
		/// オプション
		public byte[] OptionBytes;

		/// <summary>
		/// Copied from the actor in Start and written back in every LateUpdate, so inspector edits
		/// take effect.
		/// </summary>
		public float BaseScale = 1.0f;

		/// 時間制御
		public TimeKeeper timeKeeper = null;

		/// 表情アニメーション
		public byte[] MotionBytes;
		
		/// 有効のとき、左手をスティックに近づける
		public bool IsConvertHand = true;

		ClipActor clipActor;

		/**
		 * アクター制御オブジェクトAPI
		 */
		public ClipActor Actor{
			get{
				return clipActor;
			}
		}


		/**
		 * フルボーンをちゃんと在するか？
		 */
		public void InitCharacter(bool isFullSkeleton)
		{
			clipActor.InitCharacter(isFullSkeleton);
		}
		/**
		 * XMLNodeからの初期化
		 */
		public void InitFromXMLNode( XmlNode nodeCharRoot )
		{
			clipActor.InitFromXMLNode(nodeCharRoot);
		}
		public void InitFromXMLNode( XmlTreeBinary.Node nodeCharRoot )
		{
			clipActor.InitFromXMLNode(nodeCharRoot);
		}

		/**
		 * オブジェクト生成
		 */
		public void Setup()
		{
			clipActor = new ClipActor( this.gameObject, filename,IsConvertHand,OptionBytes, MotionBytes, timeKeeper);
		}
		/**
		 * 初期化
		 */
		void Start()
		{
			if (clipActor == null)
			{
				Setup();
			}
			clipActor.Start();
			BaseScale = clipActor.BaseScale;

			UpdateModels();
		}

		/**
		 * 瞬間物理制御止める
		 */
		public void StopAMonentPhysics()
		{
			clipActor.StopAMonentPhysics();
		}

		/**
		 * アクションを再生
		 */
		void FixedUpdate()
		{
			clipActor.FixedUpdate();
		}
		
		void Update()
		{
			clipActor.Update();
			
			
		}
		
		GameObject[] meshObject;
		
		void UpdateModels()
		{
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
		
		void LateUpdate()
		{
			// Assigned before the actor's LateUpdate, so this frame's scale applies to it.
			clipActor.BaseScale = BaseScale;
			clipActor.LateUpdate();
			
			// Camera.main is null when no camera is tagged MainCamera, and then no material values
			// are written.
			Camera cam = Camera.main;
			if (meshObject != null && cam != null)
			{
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
								mat.SetFloat("_CAMERA_FOV", cam.fieldOfView);
								mat.SetFloat("_DistanceScale", distanceScale);
								mat.SetFloat("_Outline", ClipObject.UnitScale);
								mat.SetFloat("_OutlineOffset", 0.01f * ClipObject.UnitScale);
							}
						}
					}
				}
			}
		}
	}
}
