/*
 * Builds a batched screen GUI around one ActionGUIBatch attached to a "GUI" GameObject on the
 * TransparentFX layer. CSGUI creates widgets and passes each one the shared batch. CSPlane adds
 * its quad to batch.guiItems itself. CSPlane draws a black rectangle at 40% opacity, keeps its
 * rect in top-down screen coordinates, and flips y only for drawing and hit tests.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	class CSPlane
    {
        ActionGUI guiPlane;
        /// <summary>
        /// Kept unflipped. Only the local copy r is flipped, because Rect is a struct.
        /// </summary>
        Rect rect;
        ActionGUIBatch gui;
		public CSPlane(Rect r,ActionGUIBatch batch)
        {
            gui = batch;
            rect = r;
            // Converts between top-down and bottom-up y. For example, with a height of 600, a y of
            // 100 becomes 500.
            r.y = Screen.height - r.y;
			guiPlane = new ActionGUI ();
            guiPlane.SetupUV(batch.Tex.width, batch.Tex.height, CSButton.BUTTON_SIZE, CSButton.BUTTON_SIZE);
			guiPlane.SetUVAnim (12);
			guiPlane.Size = new Vector2 (r.width,r.height) * OrthoScreen.ScreenToOrthoRatio;
            guiPlane.SetCorner(SydeZa.Corner.LeftUp, OrthoScreen.ScreenToOrtho(new Vector2(r.x, r.y)));
			guiPlane.Color = new Color (0, 0, 0, 0.4f);
            guiPlane.z = 100;

			batch.guiItems.Add (guiPlane);
		}
        public void SetRect(Rect r,int buttonSize)
        {
            // Unlike the constructor, this uses the caller's buttonSize instead of
            // CSButton.BUTTON_SIZE for the UV grid.
            guiPlane.SetupUV(gui.Tex.width, gui.Tex.height, buttonSize,buttonSize);
            guiPlane.SetUVAnim(12);
            rect = r;
            r.y = Screen.height - r.y;
            guiPlane.Size = new Vector2(r.width, r.height) * OrthoScreen.ScreenToOrthoRatio;
            guiPlane.SetCorner(SydeZa.Corner.LeftUp, OrthoScreen.ScreenToOrtho(new Vector2(r.x, r.y)));
        }
        public bool IsON(Vector2 pos)
        {
            // Flips the input the same way so it matches rect. With a height of 600, a pos.y of
            // 550 becomes 50.
            pos.y = Screen.height - pos.y;
            return rect.Contains(pos);
        }
	}

	class CSGUI {
		public  ActionGUIBatch batch;
		private GameObject obj;

		public CSGUI(Material mtl){
			obj = new GameObject ("GUI");
			obj.layer = LayerMask.NameToLayer ("TransparentFX");
			batch = new ActionGUIBatch ();
			batch.Setup (obj, mtl);
            batch.IsColored = true;
		}

        public bool IsVisible {
            // Deactivating the GameObject hides every item in the batch at once.
            set { obj.SetActive(value); }
            get { return obj.activeSelf; }
        }

        public void Update(){
			batch.ZSort ();
			batch.Update ();
		}

        public CSTextButton AddTextButton(String text)
        {
            return new CSTextButton(text,batch);
        }


		public CSButton AddButton( string name,Rect rect,Rect mrect,int icon ){
			return new CSButton (name,rect, mrect,batch, icon);
		}

		public CSTimeLine AddTimeLine(){
            // Places the timeline 3 pixels from the left and 112 pixels above the bottom of the
            // screen.
            return new CSTimeLine(3, Screen.height - 112, batch);
		}

        public CSPlane AddPlane(Rect rect)
        {
            return new CSPlane(rect,batch);
        }

        public CSListBox AddListBox(Vector2 pos)
        {
            return new CSListBox(batch);
        }
    }
   
}
