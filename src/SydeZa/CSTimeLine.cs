/*
 * Draws a horizontal timeline in a shared batch: a bar spanning the screen width minus a margin on
 * each side, start and end caps, and two markers at a normalized position. ResetRect must run
 * before the layout is usable, since it sets the cells, sizes and margin and then re-runs the
 * Position setter, which places every piece. SetUI and IsON test screen points against the bar's
 * current corners.
 */
using UnityEngine;

namespace SydeZa {
	class CSTimeLine {

		ActionGUI guiBar;
		ActionGUI guiMarker;
		ActionGUI guiMarkerSmall;
		ActionGUI guiStart;
		ActionGUI guiEnd;
		ActionGUIBatch gui;
		float barPosY;
		Color barGray = Color.white;
		float marginTimeline;

		float pos;

		public CSTimeLine(float barHeight, float barPositionY, ActionGUIBatch batch) {
			gui = batch;
			barPosY = barPositionY;

			guiBar = new ActionGUI();
			guiBar.z = 50;
			guiBar.Color = barGray;
			batch.guiItems.Add(guiBar);

			guiMarker = new ActionGUI();
			guiMarker.z = 30;
			guiMarker.Color = new Color(1, 1, 1, 0.5f);
			batch.guiItems.Add(guiMarker);

			guiMarkerSmall = new ActionGUI();
			guiMarkerSmall.z = 20;
			batch.guiItems.Add(guiMarkerSmall);

			guiStart = new ActionGUI();
			guiStart.z = 41;
			batch.guiItems.Add(guiStart);

			guiEnd = new ActionGUI();
			guiEnd.z = 41;
			guiEnd.Color = barGray;
			batch.guiItems.Add(guiEnd);

			Position = 0;
		}

		public void ResetRect(float posY, float barHeight, int iconSize, float margin) {
			marginTimeline = margin;
			guiBar.SetupUV(gui.Tex.width, gui.Tex.height, iconSize, iconSize);
			guiBar.SetUVAnim(12);
			guiMarker.SetupUV(gui.Tex.width, gui.Tex.height, iconSize, iconSize);
			guiMarker.SetUVAnim(13);
			guiMarkerSmall.SetupUV(gui.Tex.width, gui.Tex.height, iconSize, iconSize);
			guiMarkerSmall.SetUVAnim(13);
			// The caps use half-width cells, so indices 26 and 27 count in columns that are
			// iconSize / 2 wide.
			guiStart.SetupUV(gui.Tex.width, gui.Tex.height, (int)(iconSize*0.5f), iconSize);
			guiStart.SetUVAnim(26);
			guiEnd.SetupUV(gui.Tex.width, gui.Tex.height, (int)(iconSize * 0.5f), iconSize);
			guiEnd.SetUVAnim(27);
			guiBar.Size = new Vector2(Screen.width - margin*2, barHeight) * OrthoScreen.ScreenToOrthoRatio;
			guiMarker.Size = new Vector2(barHeight * 4, barHeight * 4) * OrthoScreen.ScreenToOrthoRatio;
			guiMarkerSmall.Size = new Vector2(barHeight * 2, barHeight * 2) * OrthoScreen.ScreenToOrthoRatio;
			guiStart.Size = new Vector2(barHeight * 0.5f, barHeight) * OrthoScreen.ScreenToOrthoRatio;
			guiEnd.Size = new Vector2(barHeight * 0.5f, barHeight) * OrthoScreen.ScreenToOrthoRatio;
			barPosY = posY;
			Position = 0;
		}

		/// <summary>
		/// The bar is anchored by its right end at the right margin, the end cap starts at that
		/// point, and the start cap ends at the left margin. The marker x is value times the inner
		/// width plus the margin; a screen width of 1000, a margin of 50 and a value of 0.5 give
		/// 500.
		/// </summary>
		public float Position {
			set {
				float margin = marginTimeline;
				Vector2 pos = Vector2.zero;
				pos.x = margin;
				pos.y = Screen.height - barPosY;
				guiStart.SetCorner(Corner.RightCenter, OrthoScreen.ScreenToOrtho(pos));
				this.pos = Mathf.Clamp01(value);
				guiBar.ScaleX = 1;
				pos.x = Screen.width - margin;
				pos.y = Screen.height - barPosY;
				guiBar.SetCorner(Corner.RightCenter, OrthoScreen.ScreenToOrtho(pos));
				guiEnd.SetCorner(Corner.LeftCenter, OrthoScreen.ScreenToOrtho(pos));
				pos.x = (Screen.width - margin * 2) * value + margin;
				pos.y = Screen.height - barPosY;
				guiMarker.Position = OrthoScreen.ScreenToOrtho(pos);
				guiMarkerSmall.Position = OrthoScreen.ScreenToOrtho(pos);
			}
			get {
				return pos;
			}
		}

		/// <summary>
		/// Writes through p the clamped fraction of pos.x between the bar's left and right ends.
		/// </summary>
		public void SetUI(Vector2 pos, ref float p) {
			float start = OrthoScreen.OrthoToScreen(guiBar.GetCorner(Corner.LeftUp)).x;
			float end = OrthoScreen.OrthoToScreen(guiBar.GetCorner(Corner.RightUp)).x;
			p = Mathf.Clamp01((pos.x - start)/(end - start));
		}
		
		/// <summary>
		/// Tests against the box between those two corners of the bar, grown by margin on every
		/// side.
		/// </summary>
		public bool IsON(Vector2 pos, float margin) {
			Vector2 m = Vector2.one * margin;
			Vector2 start = OrthoScreen.OrthoToScreen(guiBar.GetCorner(Corner.LeftUp)) - m;
			Vector2 end = OrthoScreen.OrthoToScreen(guiBar.GetCorner(Corner.RightBottom)) + m;
			if (start.x <= pos.x && start.y <= pos.y && end.x >= pos.x && end.y >= pos.y) return true;
			return false;
		}
		
		
	}
}
