/*
 * Drives an on-screen playback bar for a TimeKeeper, using a shared SydeZa.CSGUI that draws
 * buttons, planes, a timeline and a label list with one cloned material. Start builds the
 * controls, SetButtonSize picks an icon size, and ResizeWindow lays everything out again whenever
 * the screen size changes. StartGUI must run once a TimeKeeper exists, because Update does nothing
 * until IsEnable is set. Each frame, Update fades the GUI in or out, tracks the mouse and touches,
 * and acts on button releases, held rewind or fast-forward, and timeline drags. Camera behaviour
 * is changed only through SendMessage calls to Camera.main.
 */
using System;
using System.Collections.Generic;

using SydeZa;

using UnityEngine;
using UnityEngine.UI;

namespace CSViewer {
/// <summary>
/// SetTimeKeeper and StartGUI read controls that Start creates, so they must be called after Start.
/// </summary>
public class CSPlayerGUI : MonoBehaviour {

	/// <summary>
	/// Icon indices into the button texture; buttonPlay shows the play icon while paused and the
	/// pause icon while playing.
	/// </summary>
	private const int playIconID  = 0;
	private const int pauseIconID = 1;

	private const int BUTTON_NUM = 5;

	/// <summary>
	/// Inset in pixels that MarginRect applies to each side of the placeholder button rectangles
	/// built in Start.
	/// </summary>
	private const float DEFAULT_MARGIN = 4;

	public string officialSite;

	SydeZa.CSGUI gui;

	public Material mtlGUI;
	/// <summary>
	/// Per-instance copy of mtlGUI, so changing its texture and alpha leaves the shared material
	/// asset untouched.
	/// </summary>
	Material mtlClone;

	public TimeKeeper timeKeeper;

	public GameObject objHelpFinger;
	public GameObject objHelpMouse;
	public GameObject objTextSite;

	// CSButton
	SydeZa.CSButton buttonReturn;
	SydeZa.CSButton buttonRewind;
	SydeZa.CSButton buttonPlay;
	SydeZa.CSButton buttonFastFoward;
	SydeZa.CSButton buttonRepeat;
	
	SydeZa.CSButton buttonCamera;
	SydeZa.CSButton buttonHelp;
	SydeZa.CSButton buttonMaximize;
	
	SydeZa.CSPlane topPlane;
	SydeZa.CSPlane basePlane;
	
	SydeZa.CSTimeLine timeline;

	// CSListBox
	SydeZa.CSListBox labelSelectListBox;

	GUIText guiTimeText;
	GUIText guiTimeEnd;
	GUIText guiPlaySpeed;
	
	/// <summary>
	/// Ascending speed steps used by GetNextPlaySpeed and GetDownPlaySpeed; the last entry, 3, is
	/// the fastest speed either can return.
	/// </summary>
	float[] speedRatio = new float[]{0.1f, 0.2f, 0.3f, 0.5f, 0.7f, 1f, 1.2f, 1.5f, 1.8f, 2f, 2f, 2.5f, 3f};
	/// <summary>
	/// Signed speed target; while rewind or fast-forward is held it can sit between table entries,
	/// and GetDownPlaySpeed snaps it to a real step.
	/// </summary>
	float currentPlaySpeed = 1;

	/// <summary>
	/// Windowed size saved before going fullscreen, so the maximize button can restore it.
	/// </summary>
	int defaultScreenX;
	int defaultScreenY;
	
	
	// カメラ操作
	List<CameraMotionInfo> cameraMotionList = new List<CameraMotionInfo>();


	// 各種パラメーター
	int texButtonSize = 24;
	/// <summary>
	/// Allowed icon sizes; each must match a case in SetButtonSize's texture switch.
	/// </summary>
	int[] buttonSizeList = new int[]{36, 54, 72, 108};
	
	public Texture2D tex36;
	public Texture2D tex54;
	public Texture2D tex72;
	public Texture2D tex108;

	/// <summary>
	/// Returns the largest table value not above |currentPlaySpeed|, with the original sign; e.g.
	/// -1.3 gives -1.2. Below 0.1 nothing matches and the result is ±1. Mathf.Sign treats zero as
	/// positive.
	/// </summary>
	float GetDownPlaySpeed()
	{
		float sign = Mathf.Sign(currentPlaySpeed);
		float spd = Mathf.Abs(currentPlaySpeed);
		
		float diff = 1;
		foreach(float s in speedRatio)
		{
			float r = s - spd;
			if(r <= 0)
			{
				diff = s;
			}
		}
		
		return diff * sign;
	}
	
	/// <summary>
	/// Returns the first table value strictly above |currentPlaySpeed|, keeping the sign; e.g. 1
	/// gives 1.2 and -0.01 gives -0.1. At 3 or more it stays at ±3.
	/// </summary>
	float GetNextPlaySpeed()
	{
		float sign = Mathf.Sign(currentPlaySpeed);
		float spd = Mathf.Abs(currentPlaySpeed);
		
		foreach(float s in speedRatio)
		{
			if(s > spd)
			{
				return s * sign;
			}
		}
		
		return speedRatio[speedRatio.Length - 1] * sign;
	}
	
	/// <summary>
	/// Shrinks a rectangle by the margins on every side; e.g. width 100 with marginX 4 becomes x+4
	/// and width 92.
	/// </summary>
	Rect MarginRect(Rect r, float marginX, float marginY)
	{
		r.x += marginX;
		r.y += marginY;
		r.width -= marginX * 2;
		r.height -= marginY * 2;
		return r;
	}
	
	/// <summary>
	/// Applies the auto-camera state to the camera, and when label jumping is enabled adds one list
	/// item per label, with the label stored in Tag for the release handler in Update.
	/// </summary>
	void SetTimeKeeper(TimeKeeper tk)
	{
		timeKeeper = tk;
		
		Camera.main.SendMessage("SetCameraLock", !buttonCamera.IsSlash);
		
		if(tk.LabelJumpEnable)
		{
			foreach(TimeLineLabel lab in tk.Labels)
			{
				SydeZa.CSListBoxItem lb = labelSelectListBox.AddItem(lab.Name);
				lb.Tag = lab;
			}
		}
	}
	
	/// <summary>
	/// Creates every control with provisional geometry; SetButtonSize(0) at the end gives them
	/// their real layout through ResizeWindow.
	/// </summary>
	void Start()
	{
		defaultScreenX = Screen.width;
		defaultScreenY = Screen.height;
		
		// Every later colour and texture change goes to this clone, never to mtlGUI.
		mtlClone = Instantiate(mtlGUI) as Material;
		gui = new SydeZa.CSGUI(mtlClone);
		
		float mx = DEFAULT_MARGIN;
		float my = DEFAULT_MARGIN;
		float h = 42;
		float yh = Screen.height - h;
		float w = Screen.width / 7f;
		
		// Rect() <- Rect(real, dummy)
		Rect buttonRealRectReturn = new Rect(w * 0, yh, w, h);
		// Each button receives an inset rectangle and the full cell; both are replaced by
		// SetIconTransform or SetIconTransformUp during ResizeWindow.
		Rect buttonRectReturn = MarginRect(buttonRealRectReturn, mx, my);
		buttonReturn = gui.AddButton("Return", buttonRectReturn, buttonRealRectReturn, 6);
		
		Rect buttonRealRectRewind = new Rect(w * 1, yh, w, h);
		Rect buttonRectRewind = MarginRect(buttonRealRectRewind, mx, my);
		buttonRewind = gui.AddButton("Rewind", buttonRectRewind, buttonRealRectRewind, 4);
		
		Rect buttonRealRectPlay = new Rect(w * 2, yh, w, h);
		Rect buttonRectPlay = MarginRect(buttonRealRectPlay, mx, my);
		buttonPlay = gui.AddButton("Play", buttonRectPlay, buttonRealRectPlay, 1);
		
		Rect buttonRealRectFastFoward = new Rect(w * 3, yh, w, h);
		Rect buttonRectFastFoward = MarginRect(buttonRealRectFastFoward, mx, my);
		buttonFastFoward = gui.AddButton("FastFoward", buttonRectFastFoward, buttonRealRectFastFoward, 2);
		
		Rect buttonRealRectRepeat = new Rect(w * 3, yh, w, h);
		Rect buttonRectRepeat = MarginRect(buttonRealRectRepeat, mx, my);
		buttonRepeat = gui.AddButton("Repeat", buttonRectRepeat, buttonRealRectRepeat, 7);
		
		Rect buttonRealRectAutoCamera = new Rect(w * 5, yh, w, h);
		Rect buttonRectAutoCamera = MarginRect(buttonRealRectAutoCamera, mx, my);
		buttonCamera = gui.AddButton("AutoCamera", buttonRectAutoCamera, buttonRealRectAutoCamera, 9);
		
		Rect buttonRealRectHelp = new Rect(w * 5, yh, w, h);
		Rect buttonRectHelp = MarginRect(buttonRealRectHelp, mx, my);
		buttonHelp = gui.AddButton("Help", buttonRectHelp, buttonRealRectHelp, 11);
		
		Rect buttonRealRectMaximize = new Rect(w * 5, yh, w, h);
		Rect buttonRectMaximize = MarginRect(buttonRealRectMaximize, mx, my);
		buttonMaximize = gui.AddButton("Maximize", buttonRectMaximize, buttonRealRectMaximize, 15);
		
		
		float rpTop = 40;
		// The planes mark the top and bottom bars; touches that start on them do not steer the
		// camera.
		topPlane = gui.AddPlane(new Rect(0, 0, Screen.width, rpTop));

		float rp = 140;
		basePlane = gui.AddPlane(new Rect(0, Screen.height - rp, Screen.width, rp));

		timeline = gui.AddTimeLine();

		// ListBox
		labelSelectListBox = gui.AddListBox(Vector2.one * 50);

		
		// Text objects are made at runtime, so they need no scene setup; ResizeWindow sets their
		// positions and font sizes.
		GameObject objTimeText = new GameObject("TimeText");
		guiTimeText = objTimeText.AddComponent<GUIText>();
		guiTimeText.anchor = TextAnchor.LowerLeft;
		objTimeText.layer = LayerMask.NameToLayer("TransparentFX");
		
		GameObject objTimeEnd = new GameObject("TimeEnd");
		guiTimeEnd = objTimeEnd.AddComponent<GUIText>();
		guiTimeEnd.anchor = TextAnchor.LowerRight;
		objTimeEnd.layer = LayerMask.NameToLayer("TransparentFX");
		
		GameObject objPlaySpeed = new GameObject("PlaySpeed");
		guiPlaySpeed = objPlaySpeed.AddComponent<GUIText>();
		guiPlaySpeed.anchor = TextAnchor.LowerLeft;
		objPlaySpeed.layer = LayerMask.NameToLayer("TransparentFX");


		// Zero asks SetButtonSize to choose a size from the screen.
		SetButtonSize(0);
	}

	Color colorLightGray = new Color(0.8f, 0.8f, 0.8f, 1);
	
	// カメラ操作
	void AddCameraMotion(CameraMotionInfo info)
	{
		info.textButton = gui.AddTextButton(info.Desc);
		cameraMotionList.Add(info);
	}

	/// <summary>
	/// Only while true are the camera motion text buttons shown and able to send SetCameraMotion.
	/// </summary>
	bool cameraSelect = false;
	/// <summary>
	/// True while a press that began on the timeline is being dragged; moveTimelinePause stores the
	/// pause state to restore when it ends.
	/// </summary>
	bool moveTimeline = false;
	bool moveTimelinePause = false;

	/// <summary>
	/// Sets texButtonSize, swaps the matching icon texture into the cloned material, then
	/// relayouts. A nonzero size not in buttonSizeList keeps the current texture.
	/// </summary>
	void SetButtonSize(int size)
	{
		if(size == 0)
		{
			// Auto Detect
			if(Screen.dpi == 0f)
			{
				// With no reported DPI, a 0.5 factor stands in for the DPI/320 ratio.
				size = (int)(MinWidthHeight / 5f * 0.5f);
			}
			else
			{
				size = (int)(MinWidthHeight / 5f * (Screen.dpi / 320f));
			}
			size = size / 2;

			// Picks the largest list size that does not exceed the estimate; e.g. 1080 px and 480
			// dpi gives 1080/5*1.5/2 = 162, so 108 is chosen.
			int diffMin = int.MaxValue;
			int diffIndex = size;
			bool sizeSet = false;
			foreach(int s in buttonSizeList)
			{
				int d = Mathf.Abs(s - size);
				if(d < diffMin && size >= s)
				{
					diffMin	= d;
					diffIndex = s;
					sizeSet = true;
				}
			}
			if(sizeSet)
			{
				size = diffIndex;
			}
			else
			{
				// Estimates below 36, such as 720 px with no DPI (720/5*0.5/2 = 36 is kept, but 35
				// is not), fall back to the smallest size.
				size = buttonSizeList[0];
			}
		}
		texButtonSize = size;
		
		switch(size)
		{
			case 36:
				mtlClone.mainTexture = tex36;
				break;
			case 54:
				mtlClone.mainTexture = tex54;
				break;
			case 72:
				mtlClone.mainTexture = tex72;
				break;
			case 108:
				mtlClone.mainTexture = tex108;
				break;
		}
		
		ResizeWindow();
	}
	
	int MinWidthHeight
	{
		get
		{
			if(Screen.width < Screen.height)
			{
				return Screen.width;
			}
			return Screen.height;
		}
	}
	
	/// <summary>
	/// On-screen button edge in pixels, twice the texture cell size; e.g. 36 gives 72.
	/// </summary>
	float ButtonWidth
	{
		get
		{
			return texButtonSize * 2;
		}
	}

	/// <summary>
	/// Centres five buttons in the bottom row, with gaps of at most half a button. Example: width
	/// 1000 and ButtonWidth 72 give spacing min(128, 36) = 36, row width 504, left offset 248. If
	/// five buttons do not fit, the spacing is 0 and the row overflows evenly on both sides.
	/// </summary>
	void SetIconTransform(SydeZa.CSButton s, int pos)
	{
		float spacing = 0f;

		float sh = Screen.height - ButtonWidth;
		float sw = Screen.width - ButtonWidth * 5;
		if(sw > 0)
		{
			spacing = Mathf.Min(sw / 5, ButtonWidth * 0.5f);
			sw = Screen.width - ((ButtonWidth + spacing) * 5 - spacing * 1);
		}
		Rect r = new Rect((ButtonWidth + spacing) * pos + sw * 0.5f, sh, ButtonWidth, ButtonWidth);
		s.SetButtonRect(r, texButtonSize);
	}
	
	void SetIconTransformUp(SydeZa.CSButton s, int pos)
	{
		// Top-right buttons, where pos 0 is the rightmost and each higher pos moves one button
		// width left.
		Rect r = new Rect(Screen.width - ButtonWidth * 1 - ButtonWidth * pos, ButtonWidth * 0, ButtonWidth, ButtonWidth);
		s.SetButtonRect(r, texButtonSize);
	}

	/// <summary>
	/// Returns viewport-fraction coordinates for a GUIText near bottom-row icon pos, flipping y
	/// because GUIText positions grow upward. It centres the row without the spacing used by
	/// SetIconTransform.
	/// </summary>
	Vector2 GetIconPosition(int pos)
	{
		float sh = Screen.height - ButtonWidth;
		float sw = Screen.width - ButtonWidth * 5;
		
		return new Vector2((ButtonWidth * pos + sw * 0.5f + ButtonWidth * 0.8f) / Screen.width, 1 - (sh + ButtonWidth * 0.5f) / Screen.height);
	}
	
	/// <summary>
	/// Computes all geometry from ButtonWidth and the current screen, so it is safe to call again
	/// after any resize or size change.
	/// </summary>
	void ResizeWindow()
	{
		// Button
		SetIconTransform(buttonReturn, 0);
		SetIconTransform(buttonRewind, 1);
		SetIconTransform(buttonPlay, 2);
		SetIconTransform(buttonFastFoward, 3);
		SetIconTransform(buttonRepeat, 4);
		
		SetIconTransformUp(buttonCamera, 0);
		SetIconTransformUp(buttonHelp, 1);
		SetIconTransformUp(buttonMaximize, 2);
		
		objTextSite.GetComponent<GUIText>().fontSize = (int)(ButtonWidth / 4);
		objTextSite.transform.position = new Vector3(ButtonWidth / 3 / Screen.width, 1 - ButtonWidth / 3 / Screen.height, 0);

		// Plane
		float rp = ButtonWidth * 1.5f;
		// The top bar is one button high and the bottom bar one and a half.
		topPlane.SetRect(new Rect(0, 0, Screen.width, ButtonWidth * 1), texButtonSize);
		basePlane.SetRect(new Rect(0, Screen.height-rp, Screen.width, rp), texButtonSize);

		// TimeLine
		int guiFontsize = (int)(Mathf.Max(14, ButtonWidth*0.2f));
		float w = guiFontsize * 5;
		timeline.ResetRect(Screen.height - ButtonWidth*1.15f, ButtonWidth * 0.1f, texButtonSize, w);

		// ListBox
		labelSelectListBox.ResetRect(texButtonSize, ButtonWidth * 1f);

		// Text
		Vector2 tp = new Vector2(ButtonWidth*0.2f/Screen.width, ButtonWidth * 1.15f / Screen.height);
		guiTimeText.transform.position = new Vector3(tp.x, tp.y);
		guiTimeText.fontSize = guiFontsize;
		
		Vector2 ep = new Vector2(1-ButtonWidth*0.2f/Screen.width, ButtonWidth * 1.15f / Screen.height);
		guiTimeEnd.transform.position = new Vector3(ep.x, ep.y);
		guiTimeEnd.fontSize = guiFontsize;

		Vector2 ps = GetIconPosition(2);
		guiPlaySpeed.transform.position = new Vector3(ps.x, ps.y);
		guiPlaySpeed.fontSize = (int)(ButtonWidth*0.2f);

		// Help images are square, as large as the shorter screen side less two buttons, and
		// centred on their transform through a negative inset.
		int helpMove = (int)(MinWidthHeight - ButtonWidth*2);
		objHelpFinger.GetComponent<GUITexture>().pixelInset = new Rect(-helpMove/2,-helpMove/2, helpMove,helpMove);
		objHelpMouse.GetComponent<GUITexture>().pixelInset = new Rect(-helpMove/2,-helpMove/2, helpMove,helpMove);
		
		// カメラ操作パネルの位置修正
		for(int i = 0;i < cameraMotionList.Count;i++)
		{
			// Camera motion buttons are stacked upward from two buttons above the bottom edge,
			// half a button apart, anchored at the right screen edge.
			cameraMotionList[i].textButton.SetPosition(new Rect(Screen.width, Screen.height - (ButtonWidth*2 + ButtonWidth * 0.5f * i), 0, ButtonWidth*0.4f), texButtonSize);
		}
	}

	/// <summary>
	/// Enables Update, starts audio on the TimeKeeper and begins with the GUI hidden; timeKeeper
	/// must already be set.
	/// </summary>
	void StartGUI()
	{
		IsEnable = true;
		timeKeeper.SendMessage("AudioPlay");

		guiVisible = false;
		
		// The loop setting persists across runs and defaults to on; icon 8 marks the slashed
		// state, meaning loop off.
		timeKeeper.IsLoop = PlayerPrefs.GetInt("IsLoop", 1) == 1;
		buttonRepeat.IsSlash = !timeKeeper.IsLoop;
		buttonRepeat.IconID = buttonRepeat.IsSlash ? 8 : 7;
	}

	// Update
	int prevScreenX;
	int prevScreenY;

	bool guiVisible = false;
	float guiAlpha = 0;
	/// <summary>
	/// Set by mouse movement or a mouse press without touches, so hover highlighting works for
	/// mouse users; cleared on each release.
	/// </summary>
	bool isMouse = false;
	
	/// <summary>
	/// clickMouseTime counts up from the last press; on each press its value moves into
	/// prevMouseTime, which keeps counting to measure double clicks.
	/// </summary>
	float clickMouseTime = 0;
	float prevMouseTime = 0;
	
	/// <summary>
	/// Seconds without input; past 4 the GUI hides.
	/// </summary>
	float noTouchTime = 0;
	Vector3 buttonDownPosition;
	/// <summary>
	/// Set when a press reveals the hidden GUI, so the matching release does not also trigger a
	/// control.
	/// </summary>
	bool invisibleClick = false;
	bool helpExist = false;
	/// <summary>
	/// True when the current press began on a bar or label item, or once a drag has already
	/// switched auto camera off.
	/// </summary>
	bool touchPlane = false;
	float touchMoveLen = 0f;

	public bool IsEnable;
	
	/// <summary>
	/// Each branch below reads input state for this frame, so the order matters: the mouse-down
	/// bookkeeping must come before the release and hold handlers that use it.
	/// </summary>
	void Update()
	{
		if(!IsEnable)
		{
			return;
		}
		
		// 画面リサイズ
		if(Screen.width != prevScreenX || Screen.height != prevScreenY)
		{
			// The prev fields start at zero, so the first enabled frame always runs a layout.
			ResizeWindow();
		
			prevScreenX = Screen.width;
			prevScreenY = Screen.height;
			
			if(!Screen.fullScreen)
			{
				// In windowed mode the new size is applied as the resolution.
				Screen.SetResolution(prevScreenX, prevScreenY, false);
			}
		}

		// GUIの表示状態
		if(guiVisible)
		{
			// Alpha moves 4 per second, so a full fade takes a quarter second.
			guiAlpha = Mathf.Clamp01(guiAlpha + Time.deltaTime * 4);
		}
		else
		{
			guiAlpha = Mathf.Clamp01(guiAlpha - Time.deltaTime * 4);
		}
		
		// GUIの透明度
		Color c = Color.white;
		c.a = guiAlpha;
		mtlClone.color = c;
		guiTimeText.color = c;
		guiTimeEnd.color = c;
		guiPlaySpeed.color = c;
		objTextSite.GetComponent<GUIText>().color = c;

		foreach(CameraMotionInfo cm in cameraMotionList)
		{
			cm.textButton.SetColor(c);
		}
		labelSelectListBox.SetAlpha(guiAlpha);
		

		prevMouseTime += Time.deltaTime;
		clickMouseTime += Time.deltaTime;

		
		// アイコンの切り替え
		if(timeKeeper != null)
		{
			buttonPlay.IconID = timeKeeper.IsPause ? playIconID : pauseIconID;
		}
		
		Vector2 iv = Input.mousePosition;
		if(Input.GetMouseButtonDown(0))
		{
			// prevMouseTime now holds the gap since the previous press and keeps growing while
			// this press is held.
			prevMouseTime = clickMouseTime;
			clickMouseTime = 0;
			
			// クリックされたらマウスの位置を記録しておく
			buttonDownPosition = iv;
			
			// Screen座標からGUI座標に変換
			bool labelOn = false;
			foreach(SydeZa.CSListBoxItem s in labelSelectListBox.Items)
			{
				Rect gr = s.ItemRect;
				// List item rects use a top-left origin; this flips them to the bottom-left origin
				// of Input.mousePosition.
				gr.y = Screen.height - (gr.y + gr.height);
				if(gr.Contains(iv))
				{
					labelOn = true;
					break;
				}
			}
			// Camera input is switched off for presses on the bars or list; it is re-enabled on
			// release.
			if(topPlane.IsON(iv) || basePlane.IsON(iv) || labelOn)
			{
			// 画面の下の方に触れているときはカメラ操作を無効にする
				touchPlane = true;
				Camera.main.SendMessage("SetCameraInputable", false);
			}
			else
			{
				touchPlane = false;
			}
			touchMoveLen = 0;
		}

		/**
		 * 非表示状態での操作
		 */
		if(!guiVisible)
		{
			// クリックされたら表示状態に切り替える
			if(Input.GetMouseButtonDown(0))
			{
				// The help button's slash state is flipped here as well.
				invisibleClick = true;

				// ヘルプをかいじょ
				helpExist = false;
				objHelpFinger.SetActive(false);
				objHelpMouse.SetActive(false);
				
				buttonHelp.IsSlash = !buttonHelp.IsSlash;
			}
		}
		/**
		 * 表示状態での操作
		 */
		else if(timeKeeper != null)
		{
			float cur = timeKeeper.CurrentTime;
			float tim = timeKeeper.TimeLength;

			// ホームページのアドレス
			Rect homepageRect = objTextSite.GetComponent<GUIText>().GetScreenRect();
			// Extends the site link's hit area by one text height to the left and below, keeping
			// its right and top edges.
			float homePageMargin = homepageRect.height;
			homepageRect.x -= homePageMargin;
			homepageRect.width += homePageMargin;
			homepageRect.y -= homePageMargin;
			homepageRect.height *= 2;

			// Touch input also reports mouse button 0, so the touchCount check keeps touches from
			// switching on hover mode.
			bool isMouseMove = (Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0);
			bool isMouseDown = (Input.GetMouseButton(0) && Input.touchCount == 0);
			if(isMouseMove)
			{
				isMouse = true;
			}
			else if(isMouseDown)
			{
				isMouse = true;
			}
			
			// Controls highlight while pressed or, in mouse mode, on hover; a release later acts
			// on whichever control is highlighted.
			if(Input.GetMouseButton(0) || isMouse)
			{
				buttonReturn.IsActive		= buttonReturn.IsON(iv);
				buttonRewind.IsActive		= buttonRewind.IsON(iv);
				buttonPlay.IsActive			= buttonPlay.IsON(iv);
				buttonFastFoward.IsActive	= buttonFastFoward.IsON(iv);
				buttonRepeat.IsActive		= buttonRepeat.IsON(iv);
				buttonCamera.IsActive		= buttonCamera.IsON(iv);
				buttonHelp.IsActive			= buttonHelp.IsON(iv);
				buttonMaximize.IsActive		= buttonMaximize.IsON(iv);
				
				if(homepageRect.Contains(iv))
				{
					objTextSite.GetComponent<GUIText>().color = colorLightGray;
				}
				else
				{
					objTextSite.GetComponent<GUIText>().color = Color.white;
				}
				
				// Screen座標からGUI座標に変換
				foreach(SydeZa.CSListBoxItem s in labelSelectListBox.Items)
				{
					Rect gr = s.ItemRect;
					gr.y = Screen.height - (gr.y + gr.height);
					s.IsActive = gr.Contains(iv);
				}
			}
			else
			{
				buttonReturn.IsActive		= false;
				buttonRewind.IsActive		= false;
				buttonPlay.IsActive			= false;
				buttonFastFoward.IsActive	= false;
				buttonRepeat.IsActive		= false;
				buttonCamera.IsActive		= false;
				buttonHelp.IsActive			= false;
				buttonMaximize.IsActive		= false;
				
				foreach(SydeZa.CSListBoxItem s in labelSelectListBox.Items)
				{
					s.IsActive = false;
				}
			}
			
			// リリースしたらON処理
			if(Input.GetMouseButtonUp(0) && !invisibleClick)
			{
				// Only one action runs per release, in this order of priority: label, buttons,
				// site link, maximize, then camera motion selection.
				bool labelSelect = false;
				foreach(SydeZa.CSListBoxItem s in labelSelectListBox.Items)
				{
					if(s.IsActive)
					{
						labelSelect = true;
						timeKeeper.CurrentLabel = s.Tag as SydeZa.TimeLineLabel;
					}
				}
				
				if(labelSelect)
				{
					foreach(SydeZa.CSListBoxItem s in labelSelectListBox.Items)
					{
						s.IsSelected = s.IsActive;
					}
				}
				// 先頭に戻る
				else if(buttonReturn.IsActive)
				{
					// Return jumps to the start and resets speed to 1x; cur is updated so this
					// frame's display matches.
					cur = timeKeeper.StartTime;
					timeKeeper.PlaySpeed = 1;
					timeKeeper.SetStartTime();
				}
				// 巻き戻し
				else if(buttonRewind.IsActive)
				{
					// なにもしない
				}
				// PAUSE
				else if(buttonPlay.IsActive)
				{
					// Toggles the icon first and derives the pause state from it; resuming at or
					// past EndTime restarts from StartTime.
					buttonPlay.IconID = buttonPlay.IconID == playIconID ? pauseIconID : playIconID;
					if(buttonPlay.IconID == pauseIconID && cur >= timeKeeper.EndTime)
					{
						cur = timeKeeper.StartTime;
						timeKeeper.CurrentTime = cur;
					}
					timeKeeper.IsPause = buttonPlay.IconID == playIconID;
					timeKeeper.PlaySpeed = 1;
					currentPlaySpeed = 1;
				}
				// 早送り
				else if(buttonFastFoward.IsActive)
				{
					// なにもしない
				}
				// リピート
				else if(buttonRepeat.IsActive)
				{
					// Flips loop and saves it, so StartGUI restores it next run.
					buttonRepeat.IsSlash = !buttonRepeat.IsSlash;
					buttonRepeat.IconID = buttonRepeat.IsSlash ? 8 : 7;
					
					timeKeeper.IsLoop = !buttonRepeat.IsSlash;
					PlayerPrefs.SetInt("IsLoop", timeKeeper.IsLoop ? 1 : 0);
				}
				// カメラ
				else if(buttonCamera.IsActive)
				{
					buttonCamera.IsSlash = !buttonCamera.IsSlash;
					Camera.main.SendMessage("SetCameraLock", !buttonCamera.IsSlash);
				}
				// ヘルプ
				else if(buttonHelp.IsActive)
				{
					// Showing help hides the GUI and uses the finger image when touches are
					// present; pressing again while either image is shown hides both.
					bool helpExistPrev = (objHelpFinger.activeSelf || objHelpMouse.activeSelf);
					buttonHelp.IsSlash = !buttonHelp.IsSlash;
					
					bool isFinger = (Input.touchCount > 0);
					if(!helpExistPrev)
					{
						helpExist = true;
						guiVisible = false;
						
						if(isFinger)
						{
							objHelpFinger.SetActive(true);
						}
						else
						{
							objHelpMouse.SetActive(true);
						}
					}
					else
					{
						objHelpFinger.SetActive(false);
						objHelpMouse.SetActive(false);
					}
				}
				// ホームページを開く
				else if(homepageRect.Contains(iv))
				{
					Application.OpenURL(officialSite);
				}
				// 最大化
				else if(buttonMaximize.IsActive)
				{
					// Entering fullscreen saves the windowed size first; leaving restores it.
					if(!Screen.fullScreen)
					{
						buttonMaximize.IconID = 15;
						defaultScreenX = Screen.width;
						defaultScreenY = Screen.height;
						Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
					}
					else
					{
						buttonMaximize.IconID = 14;
						Screen.SetResolution(defaultScreenX, defaultScreenY, false);
					}
				}
				else if(!moveTimeline && !topPlane.IsON(iv) && !basePlane.IsON(iv))
				{
					foreach(CameraMotionInfo cm in cameraMotionList)
					{
						if(cameraSelect && cm.textButton.textRect.Contains(iv))
						{
							Camera.main.SendMessage("SetCameraMotion", cm.Data);
							cameraSelect = false;
						}
					}
				}

				// Release always re-enables camera input and ends any timeline drag, restoring the
				// pause state saved when it began.
				Camera.main.SendMessage("SetCameraInputable", true);
				if(moveTimeline)
				{
					moveTimeline = false;
					timeKeeper.IsPause = moveTimelinePause;
				}
				
				isMouse = false;
			}
			
			// 早送り・巻き戻しをタップ押し続けで効果を高める
			if(Input.GetMouseButton(0) && !invisibleClick)
			{
				// Acts only if the press began on this button, so sliding onto it does not trigger
				// it.
				if(buttonRewind.IsActive && buttonRewind.IsON(buttonDownPosition))
				{
					// 一時停止中は一時停止解除
					if(timeKeeper.IsPause)
					{
						timeKeeper.IsPause = false;
						buttonPlay.IconID = timeKeeper.IsPause ? playIconID : pauseIconID;
						
						// Seeding with -0.01 makes GetNextPlaySpeed return the slowest reverse
						// step, -0.1.
						currentPlaySpeed = -0.01f;
						currentPlaySpeed = GetNextPlaySpeed();
						
						timeKeeper.PlaySpeed = currentPlaySpeed;
					}
					// 巻き戻し速度が順方向
					else if(timeKeeper.PlaySpeed > 0)
					{
						// If playback runs forward, the first rewind input switches straight to
						// -1x.
						currentPlaySpeed = -1;
						timeKeeper.PlaySpeed = currentPlaySpeed;
					}
					else
					{
						// ダウンしてたら切り上げる
						if(Input.GetMouseButtonDown(0))
						{
							currentPlaySpeed = GetNextPlaySpeed();
						}
						// でなければ押しつづけのチェック
						else
						{
							// While held, the target creeps 10% of the gap to the next step each
							// frame; e.g. at 1.2 the next step is 1.5, so it grows by 0.03 per
							// frame and the TimeKeeper reaches 1.5 after about ten frames.
							float diff = GetNextPlaySpeed() - timeKeeper.PlaySpeed;
							currentPlaySpeed = Mathf.Clamp(currentPlaySpeed + diff*0.1f, -3.0f, 3.0f);
						}
						
						// The TimeKeeper only receives snapped table values, never the in-between
						// target.
						timeKeeper.PlaySpeed = GetDownPlaySpeed();
					}
				}
				else if(buttonFastFoward.IsActive && buttonFastFoward.IsON(buttonDownPosition))
				{
					// 一時停止中は一時停止解除
					if(timeKeeper.IsPause)
					{
						timeKeeper.IsPause = false;
						buttonPlay.IconID = timeKeeper.IsPause ? playIconID : pauseIconID;
						
						currentPlaySpeed = 0.01f;
						currentPlaySpeed = GetNextPlaySpeed();
						
						timeKeeper.PlaySpeed = currentPlaySpeed;
					}
					// 巻き戻し逆方向
					else if(timeKeeper.PlaySpeed < 0)
					{
						currentPlaySpeed = 1;
						timeKeeper.PlaySpeed = currentPlaySpeed;
					}
					else
					{
						// ダウンしてたら切り上げる
						if(Input.GetMouseButtonDown(0))
						{
							currentPlaySpeed = GetNextPlaySpeed();
						}
						// でなければ押しつづけのチェック
						else
						{
							float diff = GetNextPlaySpeed() - timeKeeper.PlaySpeed;
							currentPlaySpeed = Mathf.Clamp(currentPlaySpeed + diff*0.1f, -3.0f, 3.0f);
						}
						
						timeKeeper.PlaySpeed = GetDownPlaySpeed();
					}
				}
			}
			
			// 再生速度を見て、アイコンをセットアップ
			buttonFastFoward.IconID = 2;
			buttonRewind.IconID = 4;
			// Fast-forward shows icon 3 for any forward speed other than 1x; rewind shows icon 5
			// for zero or negative speed.
			if(timeKeeper.PlaySpeed > 0)
			{
				if(Mathf.Abs(timeKeeper.PlaySpeed - 1) > 0.001f)
				{
					buttonFastFoward.IconID = 3;
				}
			}
			else
			{
				buttonRewind.IconID = 5;
			}
			buttonCamera.IconID = buttonCamera.IsSlash ? 9 : 10;
			
			
			// タイムラインの操作
			if(Input.GetMouseButtonDown(0))
			{
				// A press within 0.3 buttons of the timeline starts a drag, pausing playback for
				// its duration.
				moveTimeline = timeline.IsON(Input.mousePosition, ButtonWidth * 0.3f);
				if(moveTimeline)
				{
					moveTimelinePause = timeKeeper.IsPause;
					timeKeeper.IsPause = true;
				}
			}
			if(moveTimeline && Input.GetMouseButton(0))
			{
				// ポジションの反映
				float p = timeline.Position;
				timeline.SetUI(Input.mousePosition, ref p);
				// Converts the 0–1 timeline fraction to time; e.g. 0.5 of a 120 s clip starting at
				// 10 s gives 70.
				cur = p * tim + timeKeeper.StartTime;
				
				timeKeeper.CurrentTime = cur;
			}

			// 時間表示
			float disp = cur - timeKeeper.StartTime;
			// The timeline is driven from cur every frame, so it follows both playback and drags.
			timeline.Position = (cur - timeKeeper.StartTime) / tim;
			// Elapsed and total times are shown as minutes and seconds; e.g. 125 s gives 02:05.
			guiTimeText.text = string.Format("{0:00}:{1:00}", (int)(disp / 60), (int)(disp % 60));
			guiTimeEnd.text = string.Format("{0:00}:{1:00}", (int)(tim / 60), (int)(tim % 60));
			guiPlaySpeed.text = string.Format("x{0:0.0}", timeKeeper.PlaySpeed);

			foreach(SydeZa.CSListBoxItem s in labelSelectListBox.Items)
			{
				s.Update();
			}
			gui.Update();
	}
	else
	{
		// 実体化を待つ
		GameObject obj = GameObject.Find("TimeKeeper");
		if(obj != null)
		{
			timeKeeper = obj.GetComponent<TimeKeeper>();
		}
		gui.Update();
	}

		
		// 一定の移動があった場合は、オートカメラを解除
		if(Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
		{
			// Touches add up the movement of all fingers each frame; the mouse uses straight
			// distance from the press point.
			if (Input.touchCount > 0)
			{
				// タッチしている指の数だけ移動量を足し上げる
				for(int i = 0; i < Input.touchCount; i++)
				{
					touchMoveLen += Input.touches[i].deltaPosition.magnitude;
				}
			}
			else
			{
				// 以前のマウス位置からの移動量
				touchMoveLen = (Input.mousePosition - buttonDownPosition).magnitude;
			}

			// A drag over 10 px that did not start on a bar turns auto camera off once; touchPlane
			// blocks repeats for the rest of the press.
			if(!touchPlane && touchMoveLen > 10)
			{
				buttonCamera.IsSlash = true;
				Camera.main.SendMessage("SetCameraLock", !buttonCamera.IsSlash);
				Camera.main.SendMessage("SetCameraInputable", true);
				touchPlane = true;
			}
		}


		// ダブルクリックでオートカメラに戻す
		if(Input.GetMouseButtonUp(0) && prevMouseTime < 0.5f)
		{
			// Press and release within half a second of the previous press turns auto camera back
			// on.
			buttonCamera.IsSlash = false;
			Camera.main.SendMessage("SetCameraLock", !buttonCamera.IsSlash);
		}
		// カメラ操作の適用
		foreach(CameraMotionInfo cm in cameraMotionList)
		{
			// Camera motion buttons are shown only in selection mode.
			cm.textButton.SetVisible(cameraSelect);
		}
		
		// タッチが終わったあとに
		if(Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2))
		{
			// A short tap with no help shown toggles the GUI, except that a tap on a bar or list
			// while visible keeps it shown.
			if(!helpExist && touchMoveLen < 10)
			{
				noTouchTime = 0;
				if(guiVisible)
				{
					if(!touchPlane)
					{
						guiVisible = false;
					}
				}
				else
				{
					guiVisible = true;
				}
				invisibleClick = false;
				// Returning here skips the idle timer for this frame.
				return;
			}
		}

		// 触れてないの続いたらgui非表示
		if(Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2) || Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0)
		{
			noTouchTime = 0;
		}
		else
		{
			noTouchTime += Time.deltaTime;
			// Four seconds with no button or mouse motion hides the GUI.
			if(noTouchTime > 4)
			{
				guiVisible = false;
			}
		}
	}
}
}
