/*
 * Static hub shared by the UI and plugins: it keeps the main canvas, the list of views, the plugin
 * list and a single mode component, and wraps motion and camera-file import and export. The canvas
 * must be assigned before the mode is changed, because mode components are added to its game
 * object. Camera import builds a fresh camera hierarchy and lets the file loader fill it. On
 * success it makes that camera the full-screen view's camera.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using SydeZa;
using CSPlugin;

namespace CSInterface
{
	public static class CSApplication
	{
		private static Canvas _mainCanvas;
		private static Component _behaviour;

		public static Canvas MainCanvas { get { return _mainCanvas; } set { _mainCanvas = value; } }

		private static List<CSPluginInfo> _listPlugin = new List<CSPluginInfo>();
		private static List<CSView> _viewList = new List<CSView>();
		public static List<CSView> ViewList { get { return _viewList; } }
		/// <summary>
		/// Returns the first view in list order whose full-screen flag is set, or null when none
		/// is.
		/// </summary>
		public static CSView FullScreenView
		{
			get
			{
				foreach (CSView view in _viewList)
				{
					if (view.IsFullScreen)
						return view;
				}
				return null;
			}
		}

		public static Camera ActiveViewCamera
		{
			get
			{
				if (FullScreenView != null)
					return FullScreenView.ViewCamera;
				return null;
			}
		}

		public static Camera GizmoCamera
		{
			get
			{
				var behaviour = Object.FindObjectOfType<CSViewBehaviour>();
				return behaviour != null ? behaviour.gizmoCamera : null;
			}
		}

		/// <summary>
		/// The setter destroys the current mode component before adding one of the given type, so
		/// only one mode component is tracked at a time; the getter reports that component's type
		/// name.
		/// </summary>
		public static string CurrentMode
		{
			get
			{
				return _behaviour.GetType().Name;
			}
			set
			{
				if (_behaviour != null) Object.Destroy(_behaviour);
				_behaviour = _mainCanvas.gameObject.AddComponent(value);
			}
		}

		/// <summary>
		/// Same swap as the CurrentMode setter, but by type name; returns null when the added
		/// component is not a MonoBehaviour.
		/// </summary>
		public static MonoBehaviour SetCurrentMode(string typeName)
		{
			if (_behaviour != null) Object.Destroy(_behaviour);
			_behaviour = _mainCanvas.gameObject.AddComponent(typeName);
			return _behaviour as MonoBehaviour;
		}

		public static List<CSPluginInfo> PluginList { get { return _listPlugin; } }

		public static void Log(string s)
		{
			Debug.Log (s);
		}

		public static bool ImportCMT(string o, CSActor a)
		{
			return a.LoadMotion(o);
		}

		public static bool ImportCSCU(string o)
		{
			bool imported = false;
			FileStream sr = new FileStream(o, FileMode.Open, FileAccess.Read);
			if(sr != null)
			{
				imported = ImportCSCU (sr);
				sr.Close ();
			}
			return imported;
		}

		public static bool ImportCSCU(Stream sr)
		{
			GameObject rootObj = new GameObject ("_root");
			GameObject obj = new GameObject ("_camera");
			obj.transform.parent = rootObj.transform;
			obj.AddComponent<Camera> ();
			// The whole stream is read into one buffer sized from Length, so the stream must be
			// able to report its Length.
			byte[] buff = new byte[sr.Length];
			sr.Read (buff, 0, (int)sr.Length);
			CSCUFileBin cscuBinFile = new CSCUFileBin { RootObj = rootObj, CSCUCamera = obj.GetComponent<Camera>() };
			if(cscuBinFile.Load(buff, new Dictionary<string, byte[]>()))
			{
				// The previous view camera is disabled but not destroyed; the imported camera
				// replaces it, and input on it is then switched off.
				var fullView = FullScreenView;
				if(fullView != null)
				{
					fullView.ViewCamera.enabled = false;
					fullView.ViewCamera = obj.camera;
					fullView.ViewCamera.enabled = true;
				}
				obj.SendMessage("SetCameraInputable", false);
				return true;
			}
			// On a failed load, the root and its camera child are destroyed so nothing is left in
			// the scene.
			Object.Destroy(rootObj);
			return false;
		}

		public static bool ExportCMT(string filename, CSActor actor)
		{
			CmtBinFileExporter.Export(filename, actor.Mixer, actor.RootTransform);
			return true;
		}

		/// <summary>
		/// Each call wraps every CharacterBehaviour found in the scene in a new CSActor.
		/// </summary>
		public static List<CSActor> GetActors()
		{
			CharacterBehaviour[] behaviours = Object.FindObjectsOfType<CharacterBehaviour>();
			List<CSActor> csActors = new List<CSActor> ();
			foreach (var b in behaviours)
				csActors.Add (new CSActor(b.Actor));
			return csActors;
		}
	}
}
