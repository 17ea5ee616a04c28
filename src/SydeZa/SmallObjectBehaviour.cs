/*
 * Builds a ClipSmallObject from its serialized fields on demand and forwards the per-frame calls
 * to it. Update and LateUpdate call into the object directly, relying on Start to have created it.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	public class SmallObjectBehaviour : MonoBehaviour
	{
		[HideInInspector]
		public string filename = String.Empty;
		[HideInInspector]
		public bool IsConvertHand = true;

		private ClipSmallObject smallObject;
		public byte[] OptionBytes;		//小物のオプションデータ
		public byte[] MotionBytes;		//小物のモーションデータ
		public TimeKeeper timeKeeper;

		/// <summary>
		/// Needs smallObject to exist, so Setup or Start has to have run first.
		/// </summary>
		public void InitFromXMLNode(XmlTreeBinary.Node nodeCharRoot)
		{
			smallObject.InitFromXMLNode(nodeCharRoot);
		}

		public void Setup()
		{
			smallObject = new ClipSmallObject(this.gameObject, filename, IsConvertHand, OptionBytes, MotionBytes, timeKeeper);
		}

		// Use this for initialization
		void Start ()
		{
			if (smallObject == null)
			{
				Setup();
			}
			smallObject.Start();
		}
		
		// Update is called once per frame
		void Update ()
		{
			smallObject.Update();
		}
		void LateUpdate()
		{
			smallObject.LateUpdate();
		}
	}
}
