/*
 * A Unity component that builds a ClipRoomObject from its serialized fields and forwards Start,
 * Update and LateUpdate to it.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	public class RoomObjectBehaviour : MonoBehaviour
	{
		[HideInInspector]
		public string filename = String.Empty;
		[HideInInspector]
		public bool IsConvertHand = true;

		private ClipRoomObject roomObject;
		public byte[] OptionBytes;		//部屋オブジェのオプションデータ
		public byte[] MotionBytes;		//部屋オブジェのモーションデータ
		public TimeKeeper timeKeeper;

		public string BGRootUUID;


		/// <summary>
		/// Needs roomObject to exist, so Setup or Start has to have run before this call.
		/// </summary>
		public void InitFromXMLNode(XmlTreeBinary.Node nodeCharRoot)
		{
			roomObject.InitFromXMLNode(nodeCharRoot);
		}

		public void Setup()
		{
			roomObject = new ClipRoomObject(this.gameObject, filename, IsConvertHand, OptionBytes, MotionBytes, timeKeeper, BGRootUUID);
		}

		// Use this for initialization
		void Start ()
		{
			// If Setup was already called, the object it built is kept rather than rebuilt.
			if (roomObject == null)
			{
				Setup();
			}
			if (roomObject != null)
			{
				roomObject.Start();
			}
		}
		
		// Update is called once per frame
		void Update ()
		{
			if (roomObject != null)
			{
				roomObject.Update();
			}
		}
		void LateUpdate()
		{
			if (roomObject != null)
			{
				roomObject.LateUpdate();
			}
		}
	}
}
