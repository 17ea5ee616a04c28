/*
 * Creates a camera tool when the left button is pressed outside any GUI element, passes each later
 * frame to its Update, and calls End and drops it on release; the press and release frames
 * themselves never reach Update.
 */
using UnityEngine;

using SydeZa;
using CSPlugin;
using CSInterface;

namespace CSBasicPlugin
{
	class CSViewMode : MonoBehaviour
	{
		CSToolBase _currentTool;

		void Start()
		{
		}

		void Update()
		{
			Camera cam = CSApplication.ActiveViewCamera;

			if (Input.GetMouseButtonDown(0)&&!CSToolBase.IsGUIAbove(Input.mousePosition))
			{
				_currentTool = null;
				// An active camera without a CameraBehaviour leaves no tool, so later frames do
				// nothing until the next press.
				CameraBehaviour cb = cam.GetComponent<CameraBehaviour>();
				if (cb != null)
				{
                    _currentTool = new CSCameraTool(cb);
                }
			}
            else if (Input.GetMouseButtonUp(0))
            {
                if (_currentTool != null)
                {
                    _currentTool.End();
                    _currentTool = null;
                }
            }
            else
            {
                if (_currentTool != null)
                {
                    _currentTool.Update();
                }
            }
		}
	}
}
