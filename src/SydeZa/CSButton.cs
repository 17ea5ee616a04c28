/*
 * Wraps one icon quad in a shared batch, along with a hit rectangle in GUI coordinates whose y
 * grows downward; the icon center is flipped with Screen.height and converted by
 * OrthoScreen.ScreenToOrtho. The constructor picks the icon cell from a BUTTON_SIZE grid but
 * leaves the quad at zero size until SetButtonRect or GUIRect sizes it.
 */
using UnityEngine;

namespace SydeZa {
	class CSButton {
        public static int BUTTON_SIZE = 144;
		public string Name;
		Rect rect;
		int iconID;
		ActionGUI guiIcon;
		public bool IsSlash;
		ActionGUIBatch gui;
		bool isActive;
		Color colorLightGray = new Color(0.8f, 0.8f, 0.8f, 1);

		public CSButton(string n, Rect r, Rect active, ActionGUIBatch batch, int icon) {
			gui = batch;
			Name = n;
			rect = r;
			iconID = icon;
			guiIcon = new ActionGUI();
            guiIcon.SetupUV(batch.Tex.width, batch.Tex.height, BUTTON_SIZE, BUTTON_SIZE);
			guiIcon.SetUVAnim(iconID);
			Vector2 pos = r.center;
            pos.y = Screen.height - pos.y;
			guiIcon.Position = OrthoScreen.ScreenToOrtho(pos);
			guiIcon.z = 30;
			batch.guiItems.Add(guiIcon);
		}

        public void SetButtonRect(Rect r, int buttonSize) {
            guiIcon.SetupUV(gui.Tex.width, gui.Tex.height, buttonSize, buttonSize);
            guiIcon.SetUVAnim(iconID);
            rect = r;
            Vector2 pos = rect.center;
            pos.y = Screen.height - pos.y;
            // The icon is sized to buttonSize screen pixels, whereas the GUIRect setter uses half
            // the rect width instead.
            guiIcon.Size = Vector2.one * (float)buttonSize * OrthoScreen.ScreenToOrthoRatio;
            guiIcon.Position = OrthoScreen.ScreenToOrtho(pos);
        }

		public Rect GUIRect {
			get {
				return rect;
			}
			set {
				rect = value;
				float s = rect.width * 0.5f;
				Vector2 pos = rect.center;
				pos.y = Screen.height - pos.y;
				guiIcon.Size = Vector2.one * s * OrthoScreen.ScreenToOrthoRatio;
				guiIcon.Position = OrthoScreen.ScreenToOrtho(pos);
			}
		}
		public int IconID {
			set {
				iconID = value;
				guiIcon.SetUVAnim(iconID);
			}
			get {
				return iconID;
			}
		}
		public bool IsActive {
			set {
				isActive = value;
				guiIcon.Color = isActive ? colorLightGray : Color.white;
			}
			get {
				return isActive;
			}
		}

		/// <summary>
		/// pos has y measured from the bottom, so it is flipped before the test against the
		/// GUI-space rect.
		/// </summary>
		public bool IsON(Vector2 pos) {
			pos.y = Screen.height - pos.y;
			return rect.Contains(pos);
		}
	}
}
