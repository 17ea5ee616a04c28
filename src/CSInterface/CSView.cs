/*
 * Holds per-view state: a full-screen flag and the camera that CSApplication reads as the active
 * camera and replaces when a camera file is imported.
 */
using UnityEngine;

namespace CSInterface
{
	public class CSView
	{
		private RenderTexture _renderTexture;
		private bool _isFullScreen;
		private Camera _camera;
		private Rect _rect = new Rect();

		public CSView()
		{
		}

		public bool IsFullScreen
		{
			get
			{
				return _isFullScreen;
			}
			set
			{
				_isFullScreen = value;
			}
		}

		public Camera ViewCamera
		{
			get
			{
				return _camera;
			}
			set
			{
				_camera = value;
			}
		}
	}
}
