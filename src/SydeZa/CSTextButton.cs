/*
 * Shows a right-anchored GUIText label over a translucent green quad in a shared batch. Visibility
 * is switched by activating the label and zeroing the quad's scale.
 */
using UnityEngine;

namespace SydeZa {
	public class CSTextButton {

        ActionGUIBatch gui;
        public GameObject objText;
        ActionGUI guiPlane;
        public Rect textRect;
        public bool IsVisible = true;

        public CSTextButton(string text, ActionGUIBatch batch) {
            gui = batch;
            objText = new GameObject(text);
            GUIText txt = (GUIText)objText.AddComponent(typeof(GUIText));
            txt.text = text;
            txt.anchor = TextAnchor.MiddleRight;
            objText.layer = LayerMask.NameToLayer("TransparentFX");
            guiPlane = new ActionGUI();
            guiPlane.z = 30;
            guiPlane.Color = new Color(0, 0.5f, 0, 0.4f);
            batch.guiItems.Add(guiPlane);
        }

        /// <summary>
        /// Forces visibility during layout, because with a zero scale SetCorner would place the
        /// quad's center, not its corner, on the target point. The text sits at the right screen
        /// edge with its vertical middle at the rect's middle, and rect.y is taken as measured from
        /// the bottom. The quad is fitted to the label's measured screen rect, which is also saved
        /// in textRect, and the previous visibility is restored last.
        /// </summary>
        public void SetPosition(Rect rect, int buttonSize) {
            bool visi = IsVisible;
            SetVisible(true);
            objText.GetComponent<GUIText>().fontSize = (int)rect.height;
            Vector3 pos = Vector3.zero;
            pos.x = 1;
            pos.y = (rect.y + rect.height * 0.5f) / Screen.height;
            objText.transform.position = pos;
            guiPlane.SetupUV(gui.Tex.width, gui.Tex.height, buttonSize, buttonSize);
            guiPlane.SetUVAnim(12);
            Rect r = objText.GetComponent<GUIText>().GetScreenRect();
            guiPlane.Size = new Vector2(r.width, r.height) * OrthoScreen.ScreenToOrthoRatio;
            guiPlane.SetCorner(Corner.LeftBottom, OrthoScreen.ScreenToOrtho(new Vector2(r.x, r.y)));
            textRect = r;
            SetVisible(visi);
        }

        public void SetVisible(bool b) {
            IsVisible = b;
            objText.SetActive(b);
            guiPlane.Scale = b ? Vector2.one : Vector2.zero;
        }

        public void SetColor(Color c) {
            objText.GetComponent<GUIText>().color = c;
        }
    }
}
