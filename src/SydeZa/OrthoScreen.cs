/*
 * Converts between screen pixels and the units of the orthographic camera named GUICamera, with
 * the origin at the screen centre.
 */
using UnityEngine;

namespace SydeZa
{
	/// <summary>
	/// Ortho camera coord to screen coord and screen coord to OrthoCmaera coord.
	/// </summary>
	static class OrthoScreen
	{
		private static Camera camOrtho;
		private static Camera OrthoCamera
		{
			get
			{
				// The camera is looked up by name and cached; the search repeats on each access
				// while none is found.
				if(camOrtho == null)
				{
					foreach(var cam in Camera.allCameras)
					{
						if(cam.name== "GUICamera")
						{
							camOrtho = cam;
							return cam;
						}
					}
				}
				return camOrtho;
			}
		
		}
		
		/// <summary>
		/// orthographicSize is half the view height in units, so a size of 5 on a 1000-pixel-high
		/// screen gives 0.01 units per pixel.
		/// </summary>
		public static float ScreenToOrthoRatio
		{
			get
			{
				return OrthoCamera.orthographicSize * 2 / Screen.height;
			}
		}
		
		public static Vector2 ScreenToOrtho(Vector2 v)
		{
			float ratio = ScreenToOrthoRatio;
			
			v.x -= Screen.width / 2.0f;
			v.y -= Screen.height / 2.0f;

			return v * ratio;
		}
		
		public static Vector2 OrthoToScreen(Vector2 v)
		{
			float ratio = ScreenToOrthoRatio;
			
			v /= ratio;
			v.x += Screen.width / 2.0f;
			v.y += Screen.height / 2.0f;
			
			return v;
		}
	}
}
