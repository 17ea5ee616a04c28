/*
 * Draws a nine-slice window from nine quads in a shared batch. They are cut from a 64 by 64 pixel
 * block whose row in the texture is chosen by type, with columns and rows of 16, 32 and 16 pixels.
 * SetRect places the center piece inside a 16-pixel border and attaches each edge and corner piece
 * to its sides. Hiding the window sets every piece's scale to zero.
 */
using UnityEngine;

namespace SydeZa {
	class CSWindow {

		// position
		Rect rect;
		
		// GUI
		ActionGUI[] gui = new ActionGUI[9];
		bool isVisible = true;

		public CSWindow(Rect r, ActionGUIBatch b, int type, float z) {
			rect = r;
			for(int i = 0; i < gui.Length; i++) {
				ActionGUI a = new ActionGUI();
				gui[i] = a;
				int x = 0;
				int y = 0;
				int w = 0;
				int h = 0;
				switch(i%3) {
				case 0:
					x = 0;
					w = 16;
					break;
				case 1:
					x = 16;
					w = 32;
					break;
				case 2:
					x = 48;
					w = 16;
					break;
				}
				switch(i/3) {
				case 0:
					y = 0;
					h = 16;
					break;
				case 1:
					y = 16;
					h = 32;
					break;
				case 2:
					y = 48;
					h = 16;
					break;
				}
				a.SetUVPixel(b.Tex, x, y+64*type, w, h);
				a.z = z;
				b.guiItems.Add(a);
			}
			SetRect(rect);
		}

		/// <summary>
		/// Shows the pieces while placing them, because SetCorner uses the scaled size and a zero
		/// scale would misplace them; the earlier visibility is restored at the end.
		/// </summary>
		public void SetRect(Rect r) {
			bool v = IsVisible;
			IsVisible = true;
			rect = r;
			float fBorderSize = 16;
			r.y += fBorderSize;
			r.x += fBorderSize;
			r.width -= fBorderSize * 2;
			r.height -= fBorderSize * 2;
			r.y = Screen.height - r.y;
			gui[4].Size = new Vector2(r.width, r.height) * OrthoScreen.ScreenToOrthoRatio;
			Vector2 c = OrthoScreen.ScreenToOrtho(new Vector2(r.x, r.y));
			gui[4].SetCorner(Corner.LeftUp, c);
			fBorderSize *= OrthoScreen.ScreenToOrthoRatio;
			for(int i = 0; i < 9; i++) {
				if (i == 4) continue;
				Vector2 s = gui[4].Size;
				switch (i % 3) {
					case 0:
						s.x = fBorderSize;
						break;
					case 2:
						s.x = fBorderSize;
						break;
				}
				switch (i / 3) {
					case 0:
						s.y = fBorderSize;
						break;
					case 2:
						s.y = fBorderSize;
						break;
				}

				Corner corner = Corner.MiddleCenter;
				switch (i) {
					case 0:
						corner = Corner.RightBottom;
						break;
					case 1:
						corner = Corner.MiddleBottom;
						break;
					case 2:
						corner = Corner.LeftBottom;
						break;
					case 3:
						corner = Corner.RightCenter;
						break;
					case 4:
						corner = Corner.MiddleCenter;
						break;
					case 5:
						corner = Corner.LeftCenter;
						break;
					case 6:
						corner = Corner.RightUp;
						break;
					case 7:
						corner = Corner.MiddleUp;
						break;
					case 8:
						corner = Corner.LeftUp;
						break;
				}
				// dx and dy pick 0, half or all of the center piece's width and height, and each
				// piece is anchored there by the corner chosen in the switch above. For example,
				// piece 0 puts its RightBottom point on the center piece's top-left point.
				float dx = (i % 3) * 0.5f;
				float dy = (i / 3) * 0.5f;
				gui[i].Size = s;
				gui[i].SetCorner(corner, OrthoScreen.ScreenToOrtho(new Vector2(r.x + r.width * dx, r.y - r.height * dy)));
			}
			IsVisible = v;
		}
		
		public bool IsVisible {
			get {
				return isVisible;
			}
			set {
				isVisible = value;
				foreach(ActionGUI a in gui) {
					a.Scale = value ? Vector2.one : Vector2.zero;
				}
			}
		}
	}
}
