/*
 * Inspector-held face textures and name lists; its Start and Update do nothing.
 */
using UnityEngine;

namespace SydeZa
{
	public class FaceTextureHolder : MonoBehaviour
	{
		public string FaceTarget;
		public Texture2D[] TextureList;
		public string[] TextureNameList;
		public string[] FaceName;
		public string[] TextureName;

		void Start()
		{
		}
		void Update()
		{
		}
	}
}
