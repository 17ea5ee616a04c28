/*
 * Component that builds a ClipCaption from its inspector fields and forwards Start and Update to
 * it.
 */
using UnityEngine;

namespace SydeZa
{
	/**
	 * 文字のアクション再生クラス
	 */
	public class CaptionBehaviour : MonoBehaviour
	{
		/// オプション
		public byte[] OptionBytes;
		/// 表情アニメーション
		public byte[] MotionBytes;

		/// 時間制御
		public TimeKeeper timeKeeper = null;

		/// <summary>
		/// Created by Setup, which callers may run before Start; Start calls Setup only if that has
		/// not yet happened.
		/// </summary>
		ClipCaption captionObject;

		/**
		 * オブジェクト生成
		 */
		public void Setup()
		{
			captionObject = new ClipCaption(this.gameObject, null,
				IsConvertHand,
				MotionBytes,
				timeKeeper,
				CaptionFont);
		}

		/**
		 * 初期化
		 */
		void Start()
		{
			if (captionObject == null)
			{
				Setup();
			}
			if (captionObject != null)
			{
				captionObject.Start();
			}
		}

		/**
		 * アクションを再生
		 */
		void Update()
		{
			if (captionObject != null)
			{
				captionObject.Update();
			}
		}

		public GameObject CaptionFont;
		public bool IsConvertHand = true;

	}

}
