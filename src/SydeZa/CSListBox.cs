/*
 * Builds a vertical list whose rows each pair a GUIText label with a colored background quad and a
 * one-pixel separator quad, all in a shared batch. CSListBox parents the labels under one object
 * and lays out the rows in ResetRect. Each row's SetRect sets the font size and places both quads.
 * Each row's Update chooses the background color from its selected and active flags, so it must be
 * called after those flags change.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SydeZa {
	public class CSListBoxItem {
		public string Text;
		public GameObject gameObject;
		public Rect ItemRect;
		ActionGUI guiPlane;
		ActionGUI guiLine;
		ActionGUIBatch gui;
		public object Tag;
		bool isActive;
		bool isSelected;

		Color32 colWhite = new Color32(255, 255, 255, 255);
		Color32 colDark = new Color32(30, 30, 30, 255);
		Color32 colSelected = new Color32(107, 198, 0, 255);
		Color32 colSelectedA = new Color32(57, 158, 100, 255);
		Color32 colActive = new Color32(0, 107, 198, 255);
		Color32 colDeactive = new Color32(80, 80, 80, 255);

		public CSListBoxItem(Transform parent, string text, ActionGUIBatch g) {
			gui = g;
			GameObject obj = new GameObject(text);
			gameObject = obj;
			obj.transform.parent = parent;
			obj.layer = LayerMask.NameToLayer("TransparentFX");
            GUIText txt = (GUIText)obj.AddComponent(typeof(GUIText));
            txt.text = text;

			guiPlane = new ActionGUI();
			guiPlane.Color = new Color32(80, 80, 80, 255);
			gui.guiItems.Add(guiPlane);

			guiLine = new ActionGUI();
			guiLine.Color = new Color32(255, 255, 255, 255);
			gui.guiItems.Add(guiLine);
		}

		/// <summary>
		/// The font is 80% of the row height, and the rest is split evenly as a margin; a 50-pixel
		/// row gives size 40 and margin 5. The label position is in viewport fractions, with y
		/// flipped from GUI space.
		/// </summary>
		public void SetRect(Rect rect, int iconSize, bool isLast) {
			ItemRect = rect;
			float s = rect.height * 0.8f;
			float m = (rect.height - s)*0.5f;
			gameObject.GetComponent<GUIText>().fontSize = (int)s;
			float x = (rect.x + m)/Screen.width;
			float y = 1.0f - (rect.y + m) / Screen.height;
			Vector3 pos = Vector3.zero;
			pos.x = x;
			pos.y = y;
			gameObject.transform.position = pos;
			guiPlane.SetupUV(gui.Tex.width, gui.Tex.height, iconSize, iconSize);
			guiPlane.SetUVAnim(12);
			guiPlane.Size = new Vector2(rect.width, rect.height)*OrthoScreen.ScreenToOrthoRatio;
			guiPlane.z = 50;
			// Both quads use cell 12 and are anchored by Corner.LeftUp. The plane sits at the
			// row's top-left, and the separator sits on the row's bottom edge at z 49, one below
			// the plane; the separator is dark on the last row.
			guiPlane.SetCorner(Corner.LeftUp, OrthoScreen.ScreenToOrtho(new Vector2(rect.x, Screen.height - rect.y)));
			guiLine.SetupUV(gui.Tex.width, gui.Tex.height, iconSize, iconSize);
			guiLine.SetUVAnim(12);
			guiLine.Size = new Vector2(rect.width, 1.0f)*OrthoScreen.ScreenToOrthoRatio;
			guiLine.z = 49;
			guiLine.Color =  isLast ? colDark : colWhite;
			guiLine.SetCorner(Corner.LeftUp, OrthoScreen.ScreenToOrtho(new Vector2(rect.x, Screen.height - (rect.y + rect.height))));

		}

		public void Update() {
			if (isSelected) {
				guiPlane.Color = isActive ? colSelectedA : colSelected;
			} else {
				guiPlane.Color = isActive ? colActive : colDeactive;
			}
		}

		public bool IsActive {
			set {
				isActive = value;
			}
			get {
				return isActive;
			}
		}
		public bool IsSelected {
			set {
				isSelected = value;
			}
			get {
				return isSelected;
			}
		}
	}

	public class CSListBox {
		ActionGUIBatch gui;
		public List<CSListBoxItem> Items = new List<CSListBoxItem>();
		ActionGUI guiPlane;
		Transform parentTransform;

		public CSListBox(ActionGUIBatch batch) {
			gui = batch;

			GameObject obj = new GameObject("LISTBOX");
			parentTransform = obj.transform;
			guiPlane = new ActionGUI();
			guiPlane.Color = new Color32(255, 255, 255, 255);
		}

		public CSListBoxItem AddItem(string s) {
			CSListBoxItem item = new CSListBoxItem(parentTransform, s, gui);
			Items.Add(item);
			return item;
		}

		/// <summary>
		/// Rows are iconSize * 0.8 high and start half a bar height from the left and one and a
		/// half bar heights from the top. With iconSize 40 and barHeight 20, row 2 lands at x 10
		/// and y 2 * 32 + 30 = 94. Every row gets the widest label's width plus 20% of the row
		/// height.
		/// </summary>
		public void ResetRect(int iconSize, float barHeight) {
			guiPlane.SetupUV(gui.Tex.width, gui.Tex.height, iconSize, iconSize);
			guiPlane.SetUVAnim(12);
			guiPlane.Size = Vector2.one * 100 * OrthoScreen.ScreenToOrthoRatio;
			guiPlane.z = 50;
			guiPlane.Position = Vector2.one * 50;
			guiPlane.SetCorner(Corner.LeftUp, Vector2.zero);

			int n = Items.Count;
			float s = iconSize * 0.8f;
			float maxW = 0;
			for (int i = 0; i < n; i++) {
				CSListBoxItem tl = Items[i];
				// Widths are measured before SetRect applies the new font size, so they reflect
				// the size each label currently has.
				maxW = Mathf.Max(maxW, tl.gameObject.GetComponent<GUIText>().GetScreenRect().width);
			}
			maxW += s * 0.2f;
			for (int i = 0; i < n; i++) {
				CSListBoxItem tl = Items[i];
				Rect r = new Rect(barHeight*0.5f, i * s + barHeight * 1.5f, maxW, s);
				tl.SetRect(r, iconSize, i == (n - 1));
			}
		}
		/// <summary>
		/// Changes only the labels' alpha; the quads keep their colors.
		/// </summary>
		public void SetAlpha(float a) {
			int n = Items.Count;
			for(int i = 0; i < n; i++) {
				CSListBoxItem tl = Items[i];
				Color c = tl.gameObject.GetComponent<GUIText>().color;
				c.a = a;
				tl.gameObject.GetComponent<GUIText>().color = c;
			
			}
		}
	}
}
