/*
 * Drives a fading playback-control overlay for a SydeZa.TimeKeeper: bottom transport buttons,
 * top-right camera, help and full-screen buttons, a timeline scrubber, time and speed labels, a
 * label list and a site link. Start builds the widgets through CSGUI on a cloned material;
 * SetButtonSize picks a button size from screen size and DPI, and ResizeWindow lays everything out
 * from it. Update is idle until StartGUI sets IsEnable, then each frame fades the overlay,
 * highlights controls under the pointer, acts on release and handles held rewind, fast forward and
 * timeline dragging. The main camera is driven only through SendMessage. A short tap toggles the
 * overlay, and four idle seconds hide it.
 */
using System.Collections.Generic;
using SydeZa;

namespace ZALVARIX
{
	public class CSPlayerGUIDRF : UnityEngine.MonoBehaviour
	{
		/// <summary>
		/// URL passed to Application.OpenURL when a release lands on the enlarged hit area around
		/// the site text while the overlay is visible.
		/// </summary>
		public string officialSite;
		private SydeZa.CSGUI gui;
		public UnityEngine.Material mtlGUI;
		/// <summary>
		/// Copy of mtlGUI made in Start; Update writes the fade colour into it every frame and
		/// SetButtonSize swaps its texture, so the mtlGUI asset itself is not changed.
		/// </summary>
		private UnityEngine.Material mtlClone;
		public SydeZa.TimeKeeper timeKeeper;
		public UnityEngine.GameObject objHelpFinger;
		public UnityEngine.GameObject objHelpMouse;
		public UnityEngine.GameObject objTextSite;
		
		private SydeZa.CSButton buttonReturn;
		private SydeZa.CSButton buttonRewind;
		private SydeZa.CSButton buttonPlay;
		private SydeZa.CSButton buttonFastFoward;
		private SydeZa.CSButton buttonRepeat;
		private SydeZa.CSButton buttonCamera;
		private SydeZa.CSButton buttonHelp;
		private SydeZa.CSButton buttonMaximize;
		private SydeZa.CSPlane topPlane;
		private SydeZa.CSPlane basePlane;
		private SydeZa.CSTimeLine timeline;
		private SydeZa.CSListBox labelSelectListBox;
		private UnityEngine.GUIText guiTimeText;
		private UnityEngine.GUIText guiTimeEnd;
		private UnityEngine.GUIText guiPlaySpeed;
		/// <summary>
		/// The Play button shows icon 0 while the TimeKeeper is paused and icon 1 while it plays;
		/// the release handler flips between them with one minus the current ID.
		/// </summary>
		private const int playIconID = 0;
		private const int pauseIconID = 1;
		/// <summary>
		/// Screen size captured in Start, restored when the Maximize button leaves full screen.
		/// </summary>
		private int defaultScreenX;
		private int defaultScreenY;
		/// <summary>
		/// Button textures for each entry of buttonSizeList; SetButtonSize puts the one matching
		/// texButtonSize on mtlClone.
		/// </summary>
		public UnityEngine.Texture2D tex36;
		public UnityEngine.Texture2D tex54;
		public UnityEngine.Texture2D tex72;
		public UnityEngine.Texture2D tex108;

		private const float DEFAULT_MARGIN = 4.0f;
		/// <summary>
		/// Only while this is true are the camera motion text buttons shown and can a release on
		/// one send SetCameraMotion; it is cleared after such a selection.
		/// </summary>
		private bool cameraSelect;
		/// <summary>
		/// True while a press that began on the timeline is being dragged; moveTimelinePause keeps
		/// the pause state from before the drag so the release can restore it.
		/// </summary>
		private bool moveTimeline;
		private bool moveTimelinePause;
		private int prevScreenX;
		private int prevScreenY;
		private const int BUTTON_NUM = 5;
		/// <summary>
		/// Seconds without any button held or mouse motion; past 4 the overlay is hidden.
		/// </summary>
		private float noTouchTime;
		private bool guiVisible;
		/// <summary>
		/// Overlay opacity in 0..1, moved toward guiVisible at 4 per second, so a full fade takes
		/// 0.25 s.
		/// </summary>
		private float guiAlpha;
		/// <summary>
		/// Magnitude steps for rewind and fast forward; the sign is handled separately by the two
		/// lookup methods, so the fastest speed either way is 3.0.
		/// </summary>
		private float[] speedRatio = {0.1f,0.2f,0.3f,0.5f,0.7f,1.0f,1.2f,1.5f,1.8f,2.0f,2.0f,2.5f,3.0f};
		/// <summary>
		/// Signed speed that may sit between table steps while rewind or fast forward is held; the
		/// TimeKeeper only receives table values derived from it.
		/// </summary>
		private float currentPlaySpeed = 1.0f;
		/// <summary>
		/// Set when the mouse moves or the left button is held with no touches; hover highlighting
		/// runs while it is set, and a handled release clears it.
		/// </summary>
		private bool isMouse;
		/// <summary>
		/// clickMouseTime counts from the latest left press. On each press prevMouseTime takes the
		/// time since the previous press and keeps counting, so at release it spans from the
		/// previous press to now.
		/// </summary>
		private float clickMouseTime;
		private float prevMouseTime;
		/// <summary>
		/// Pointer position at the latest left press, used to require that rewind and fast forward
		/// were pressed on the button itself and to measure mouse drag distance.
		/// </summary>
		private UnityEngine.Vector3 buttonDownPosition;
		/// <summary>
		/// Set by a press while the overlay is hidden and cleared by a tap release; the release
		/// actions and held rewind or fast forward are skipped while it is set.
		/// </summary>
		private bool invisibleClick;
		/// <summary>
		/// True while a help image is shown; it stops releases from toggling the overlay until the
		/// next press clears it.
		/// </summary>
		bool helpExist;
		/// <summary>
		/// True when the current press started on the top or base panel or on a list item, or once
		/// a drag elsewhere has passed 10 pixels; a tap release then keeps a visible overlay open.
		/// </summary>
		private bool touchPlane;
		private List<CameraMotionInfo> cameraMotionList = new List<CameraMotionInfo>();

		/// <summary>
		/// Pixel size of the chosen button texture; ButtonWidth is twice this and drives every
		/// layout measure.
		/// </summary>
		private int texButtonSize = 24;
		private int[] buttonSizeList = {36, 54, 72, 108};
		public bool IsEnable = false;

		private UnityEngine.Color colorLightGray = new UnityEngine.Color(0.8f,0.8f,0.8f,1.0f);

		/// <summary>
		/// Pointer travel since the latest press: summed touch deltas, or distance from
		/// buttonDownPosition for a mouse. 10 pixels separates a tap from a drag.
		/// </summary>
		float touchMoveLen;

		/// <summary>
		/// Returns the largest table step not above the magnitude of currentPlaySpeed, with its
		/// sign, and falls back to 1.0 below 0.1. For -1.35 the last step not above 1.35 is 1.2,
		/// giving -1.2. Mathf.Sign gives 1 for zero, so zero yields 1.0.
		/// </summary>
		float GetDownPlaySpeed()
		{
			float sign = UnityEngine.Mathf.Sign(currentPlaySpeed);
			float speed = UnityEngine.Mathf.Abs(currentPlaySpeed);
			float downSpeed = 1.0f;
			foreach (float ratioSpeed in speedRatio)
			{
				float d = ratioSpeed - speed;
				if (d <= 0.0f)
				{
					downSpeed = ratioSpeed;
				}
			}

			return downSpeed * sign;
		}

		/// <summary>
		/// Returns the first table step strictly above the magnitude of currentPlaySpeed, with its
		/// sign, or the last step (3.0) once none is larger. For 1.0 it gives 1.2; for -0.01 it
		/// gives -0.1.
		/// </summary>
		float GetNextPlaySpeed()
		{
			float sign = UnityEngine.Mathf.Sign(currentPlaySpeed);
			float speed = UnityEngine.Mathf.Abs(currentPlaySpeed);
			foreach (float ratioSpeed in speedRatio)
			{
				if (ratioSpeed > speed)
				{
					return ratioSpeed * sign;
				}
			}
			return speedRatio[speedRatio.Length-1] * sign;
		}

		/// <summary>
		/// Shrinks a rect by marginX on left and right and marginY on top and bottom; Rect is a
		/// struct, so the caller's value is unchanged. Width 100 with margin 4 becomes x+4, width
		/// 92.
		/// </summary>
		UnityEngine.Rect MarginRect( UnityEngine.Rect r, float marginX, float marginY )
		{
			r.x += marginX;
			r.y += marginY;
			r.width -= marginX * 2.0f;
			r.height -= marginY * 2.0f;
			return r;
		}

		/// <summary>
		/// Adopts a TimeKeeper, pushes the current camera lock state to the main camera, and when
		/// label jumping is enabled adds a list item per label, tagged with the label so a release
		/// on it can set CurrentLabel. Needs Start to have created buttonCamera and the list box.
		/// </summary>
		void SetTimeKeeper( SydeZa.TimeKeeper tk )
		{
			timeKeeper = tk;
			UnityEngine.Camera.main.SendMessage("SetCameraLock",!buttonCamera.IsSlash);
			if( tk.LabelJumpEnable )
			{

				foreach( SydeZa.TimeLineLabel l in tk.Labels )
				{
					SydeZa.CSListBoxItem item = labelSelectListBox.AddItem( l.Name );
					item.Tag = l;
				}
			}
		}

		/// <summary>
		/// Creates every widget once. The rects given here assume seven equal columns and a
		/// 42-pixel bar, but SetButtonSize(0) at the end runs ResizeWindow, which replaces them
		/// with the size-based layout.
		/// </summary>
		void Start()
		{
			defaultScreenX = UnityEngine.Screen.width;
			defaultScreenY = UnityEngine.Screen.height;
			mtlClone = UnityEngine.Object.Instantiate(mtlGUI) as UnityEngine.Material;
			gui = new SydeZa.CSGUI( mtlClone );
			float marginX = DEFAULT_MARGIN;
			float marginY = DEFAULT_MARGIN;

			float buttonHeight = 42;
			float buttonY = UnityEngine.Screen.height-buttonHeight;

			float singleButtonW = UnityEngine.Screen.width / 7.0f;

			UnityEngine.Rect buttonRealRectReturn = new UnityEngine.Rect( 0, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectReturn = MarginRect( buttonRealRectReturn, marginX, marginY );
			// The last argument uses the same numbers that Update later assigns to IconID for this
			// button.
			buttonReturn = gui.AddButton( "Return", buttonRectReturn, buttonRealRectReturn, 6 );

			UnityEngine.Rect buttonRealRectRewind = new UnityEngine.Rect( singleButtonW*1, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectRewind = MarginRect( buttonRealRectRewind, marginX, marginY );
			buttonRewind = gui.AddButton( "Rewind", buttonRectRewind, buttonRealRectRewind, 4 );

			UnityEngine.Rect buttonRealRectPlay = new UnityEngine.Rect( singleButtonW*2, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectPlay = MarginRect( buttonRealRectPlay, marginX, marginY );
			buttonPlay = gui.AddButton( "Play", buttonRectPlay, buttonRealRectPlay, 1 );

			UnityEngine.Rect buttonRealRectFastFoward = new UnityEngine.Rect( singleButtonW*3, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectFastFoward = MarginRect( buttonRealRectFastFoward, marginX, marginY );
			buttonFastFoward = gui.AddButton( "FastFoward", buttonRectFastFoward, buttonRealRectFastFoward, 2 );

			UnityEngine.Rect buttonRealRectRepeat = new UnityEngine.Rect( singleButtonW*3, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectRepeat = MarginRect( buttonRealRectRepeat, marginX, marginY );
			buttonRepeat = gui.AddButton("Repeat", buttonRectRepeat, buttonRealRectRepeat, 7 );

			UnityEngine.Rect buttonRealRectAutoCamera = new UnityEngine.Rect( singleButtonW*5, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectAutoCamera = MarginRect( buttonRealRectAutoCamera, marginX, marginY );
			buttonCamera = gui.AddButton( "AutoCamera", buttonRectAutoCamera, buttonRealRectAutoCamera, 9 );

			UnityEngine.Rect buttonRealRectHelp = new UnityEngine.Rect( singleButtonW*5, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectHelp = MarginRect( buttonRealRectHelp, marginX, marginY );
			buttonHelp = gui.AddButton( "Help", buttonRectHelp, buttonRealRectHelp, 11 );

			UnityEngine.Rect buttonRealRectMaximize = new UnityEngine.Rect( singleButtonW*5, buttonY, singleButtonW, buttonHeight );
			UnityEngine.Rect buttonRectMaximize = MarginRect( buttonRealRectMaximize, marginX, marginY );
			buttonMaximize = gui.AddButton( "Maximize", buttonRectMaximize, buttonRealRectMaximize, 15 );

			float topPlaneHeight = 40;
			topPlane = gui.AddPlane( new UnityEngine.Rect(0, 0, UnityEngine.Screen.width, topPlaneHeight*1));

			float basePlaneHeight = 60 + 40 + 40;
			basePlane = gui.AddPlane( new UnityEngine.Rect(0,UnityEngine.Screen.height-basePlaneHeight,UnityEngine.Screen.width,basePlaneHeight));

			timeline = gui.AddTimeLine();

			labelSelectListBox = gui.AddListBox( UnityEngine.Vector2.one*50 );

			guiTimeText = new UnityEngine.GameObject("TimeText").AddComponent<UnityEngine.GUIText>();
			guiTimeText.anchor = UnityEngine.TextAnchor.MiddleLeft;
			guiTimeText.gameObject.layer = UnityEngine.LayerMask.NameToLayer( "TransparentFX" );
			guiTimeEnd = new UnityEngine.GameObject("TimeEnd").AddComponent<UnityEngine.GUIText>();
			guiTimeEnd.anchor = UnityEngine.TextAnchor.MiddleRight;
			guiTimeEnd.gameObject.layer = UnityEngine.LayerMask.NameToLayer( "TransparentFX" );
			guiPlaySpeed = new UnityEngine.GameObject("PlaySpeed").AddComponent<UnityEngine.GUIText>();
			guiPlaySpeed.anchor = UnityEngine.TextAnchor.MiddleLeft;
			guiPlaySpeed.gameObject.layer = UnityEngine.LayerMask.NameToLayer( "TransparentFX" );
			// Zero asks for automatic sizing; this also performs the first layout, which needs
			// every widget above to exist.
			SetButtonSize(0);
		}

		/// <summary>
		/// Adds a text button labelled with info.Desc and keeps the info; ResizeWindow stacks these
		/// buttons by list index and Update shows them only while cameraSelect is set.
		/// </summary>
		void AddCameraMotion( CameraMotionInfo info )
		{
			info.textButton = gui.AddTextButton( info.Desc );
			cameraMotionList.Add( info );
		}

		/// <summary>
		/// A size of 0 derives one from the shorter screen side: a fifth of it scaled by dpi/320
		/// (or 0.5 when DPI is 0), then halved, then snapped down to the largest entry of
		/// buttonSizeList not above it, or 36 if all are larger. Example: 1080 high with DPI 0
		/// gives 108, halved 54, kept as 54; DPI 440 gives 297, halved 148, snapped to 108.
		/// </summary>
		void SetButtonSize(int size)
		{
			if (size == 0)
			{
				if (UnityEngine.Screen.dpi == 0.0f)
				{
					size = (int)((float)MinWidthHeight/5.0f * 0.5f);
				}
				else
				{
					size = (int)((float)MinWidthHeight / 5.0f * (UnityEngine.Screen.dpi/320.0f));
				}
				
				size /= 2;

				int nearSize = size;
				int nearNum = int.MaxValue;
				bool found = false;
				// Every accepted candidate must be at most size, so the nearest one is the largest
				// such entry.
				foreach (int i in buttonSizeList)
				{
					int d = UnityEngine.Mathf.Abs(i - size);
					if (d < nearNum && size >= i)
					{
						nearNum = d;
						nearSize = i;
						found = true;
					}
				}
				
				if (found)
				{
					size = nearSize;
				}
				else
				{
					size = buttonSizeList[0];
				}
			}

			texButtonSize = size;
			// A nonzero size outside the list still sets texButtonSize but leaves the texture as
			// it was.
			switch( size )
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

		/// <summary>
		/// Shorter screen side in pixels.
		/// </summary>
		int MinWidthHeight
		{
			get
			{
				if (UnityEngine.Screen.width < UnityEngine.Screen.height)
				{
					return UnityEngine.Screen.width;
				}

				return UnityEngine.Screen.height;
			}
		}
		
		/// <summary>
		/// Side length in pixels of each square button, twice the texture size: 54 gives 108.
		/// </summary>
		float ButtonWidth
		{
			get
			{
				return texButtonSize * 2.0f;
			}
		}

		/// <summary>
		/// Places a bottom-row button in slot pos of five, centred horizontally. With spare width w
		/// the gap is the smaller of w/5 and half a button, and the row is centred on what is left.
		/// Screen 1280, button 108: gap 54, leftover 524, slot 0 at x 262, slot 4 ending at 1018.
		/// When the buttons do not fit, the gap is 0 and the row overhangs both sides equally.
		/// </summary>
		void SetIconTransform( SydeZa.CSButton s, int pos )
		{
			float marginW = 0.0f;
			float buttonY = UnityEngine.Screen.height - ButtonWidth;
			float w = UnityEngine.Screen.width - ButtonWidth * 5.0f;
			if (w > 0.0f)
			{
				marginW = UnityEngine.Mathf.Min(w / 5.0f, ButtonWidth * 0.5f);
				w = UnityEngine.Screen.width-( (ButtonWidth+marginW) * 5.0f - marginW*1.0f );
			}

			UnityEngine.Rect buttonRect = new UnityEngine.Rect((ButtonWidth+marginW)*pos+w*0.5f,buttonY,ButtonWidth,ButtonWidth);
			s.SetButtonRect( buttonRect, texButtonSize );
		}

		/// <summary>
		/// Places a button in slot pos counted leftwards from the right edge at y 0; with width
		/// 1280 and button 108, slot 0 is at x 1172 and slot 2 at 956.
		/// </summary>
		void SetIconTransformUp( SydeZa.CSButton s, int pos )
		{

			UnityEngine.Rect buttonRect = new UnityEngine.Rect(UnityEngine.Screen.width-ButtonWidth*1.0f-ButtonWidth*pos,ButtonWidth*0.0f,ButtonWidth,ButtonWidth);
			s.SetButtonRect( buttonRect, texButtonSize );
		}

		/// <summary>
		/// Returns a viewport point (0..1, y up) 0.8 buttons into slot pos of the bottom row, at
		/// the row's vertical centre; ResizeWindow anchors the speed label at slot 2 with it.
		/// </summary>
		UnityEngine.Vector2 GetIconPosition( int pos )
		{
			float buttonY = UnityEngine.Screen.height - ButtonWidth;
			float w = UnityEngine.Screen.width - ButtonWidth * 5.0f;

			return new UnityEngine.Vector2((ButtonWidth*pos+w*0.5f+ButtonWidth*0.8f)/UnityEngine.Screen.width,1.0f-(buttonY + ButtonWidth * 0.5f)/UnityEngine.Screen.height);
		}

		/// <summary>
		/// Recomputes every widget's rect, font size and position from ButtonWidth and the current
		/// screen size. GUIText and GUITexture positions are written in viewport units, hence the
		/// divisions by screen width and height. Must run after Start has created the widgets.
		/// </summary>
		void ResizeWindow()
		{
			SetIconTransform( buttonReturn, 0 );
			SetIconTransform( buttonRewind, 1 );
			SetIconTransform( buttonPlay, 2 );
			SetIconTransform( buttonFastFoward, 3 );
			SetIconTransform( buttonRepeat , 4);

			SetIconTransformUp( buttonCamera, 0 );
			SetIconTransformUp( buttonHelp, 1 );
			SetIconTransformUp( buttonMaximize, 2 );

			// Site text font is a quarter of a button, placed a third of a button in from the
			// top-left corner.
			objTextSite.guiText.fontSize = (int)(ButtonWidth/4.0f);
			objTextSite.transform.position = new UnityEngine.Vector3(ButtonWidth/3.0f/UnityEngine.Screen.width,1.0f-ButtonWidth/3.0f/UnityEngine.Screen.height,0.0f);

			float basePlaneHeight = ButtonWidth*1.5f;
			topPlane.SetRect( new UnityEngine.Rect(0, 0, UnityEngine.Screen.width, ButtonWidth * 1.0f), texButtonSize );

			basePlane.SetRect( new UnityEngine.Rect(0,UnityEngine.Screen.height-basePlaneHeight,UnityEngine.Screen.width,basePlaneHeight), texButtonSize );

			// Time labels use 20% of a button but never less than 14; tlX, five font sizes, is
			// passed to the timeline.
			int tlFontSize = (int)UnityEngine.Mathf.Max(14.0f, ButtonWidth*0.2f );
			float tlX = tlFontSize * 5;
			timeline.ResetRect( UnityEngine.Screen.height - ButtonWidth*1.15f, ButtonWidth*0.1f, texButtonSize, tlX );
			labelSelectListBox.ResetRect(texButtonSize,ButtonWidth*1.0f);

			// Elapsed time sits 0.2 buttons from the left edge and total time 0.2 buttons from the
			// right, both 1.15 buttons above the bottom.
			UnityEngine.Vector2 timeOffsetS = new UnityEngine.Vector2(ButtonWidth*0.2f/UnityEngine.Screen.width,ButtonWidth*1.15f/UnityEngine.Screen.height);
			guiTimeText.transform.position = new UnityEngine.Vector3(timeOffsetS.x,timeOffsetS.y);
			guiTimeText.fontSize = tlFontSize;
			UnityEngine.Vector2 timeOffsetE = new UnityEngine.Vector2(1.0f-ButtonWidth*0.2f/UnityEngine.Screen.width,ButtonWidth*1.15f/UnityEngine.Screen.height);
			guiTimeEnd.transform.position = new UnityEngine.Vector3(timeOffsetE.x,timeOffsetE.y);
			guiTimeEnd.fontSize = tlFontSize;

			UnityEngine.Vector2 playSpeedButtonOffset = GetIconPosition(2);
			guiPlaySpeed.transform.position = new UnityEngine.Vector3(playSpeedButtonOffset.x,playSpeedButtonOffset.y);
			guiPlaySpeed.fontSize = (int)(ButtonWidth*0.2f);

			// Help images are square, the shorter screen side minus two buttons, centred on their
			// object by a negative half-size inset: 720 with button 108 gives 504 at (-252, -252).
			int helpSize = (int)(MinWidthHeight - ButtonWidth * 2.0f);
			objHelpFinger.guiTexture.pixelInset = new UnityEngine.Rect(-helpSize/2, -helpSize/2, helpSize, helpSize);
			objHelpMouse.guiTexture.pixelInset = new UnityEngine.Rect(-helpSize/2, -helpSize/2, helpSize, helpSize);

			for( int i = 0; i < cameraMotionList.Count; i++ )
			{
				// Camera motion buttons start at x equal to the screen width and are stacked half
				// a button apart by index i.
				cameraMotionList[i].textButton.SetPosition( new UnityEngine.Rect(UnityEngine.Screen.width,UnityEngine.Screen.height-(ButtonWidth*2.0f+ButtonWidth*0.5f*i),0.0f,ButtonWidth*0.4f), texButtonSize );
			}
		}

		/// <summary>
		/// Turns on Update, sends AudioPlay to the TimeKeeper and starts with the overlay hidden;
		/// timeKeeper must already be set.
		/// </summary>
		void StartGUI()
		{
			IsEnable = true;
			timeKeeper.SendMessage( "AudioPlay" );
			guiVisible = false;
		}
		
		/// <summary>
		/// Per-frame order matters: layout and fade first, then press classification, then hover,
		/// release actions and held buttons while visible, then drag, double-tap and visibility
		/// rules that read the flags set earlier in the same frame.
		/// </summary>
		void Update()
		{
			if (!IsEnable)
				return;

			// prevScreenX and prevScreenY start at 0, so the first enabled frame always lays out
			// again.
			if (UnityEngine.Screen.width != prevScreenX || UnityEngine.Screen.height != prevScreenY)
			{
				ResizeWindow();
				prevScreenX = UnityEngine.Screen.width;
				prevScreenY = UnityEngine.Screen.height;
			}

			if (guiVisible)
			{
				guiAlpha = UnityEngine.Mathf.Clamp01( guiAlpha + UnityEngine.Time.deltaTime*4.0f );
			}
			else
			{
				guiAlpha = UnityEngine.Mathf.Clamp01( guiAlpha - UnityEngine.Time.deltaTime*4.0f );
			}

			// The alpha goes into the cloned material, every text, the camera motion buttons and
			// the list box, so the whole overlay fades together.
			UnityEngine.Color col = UnityEngine.Color.white;
			col.a = guiAlpha;

			mtlClone.color = col;
			guiTimeText.color = col;
			guiTimeEnd.color = col;
			guiPlaySpeed.color = col;

			objTextSite.guiText.color = col;

			foreach( CameraMotionInfo info in cameraMotionList)
			{
				info.textButton.SetColor( col );
			}

			labelSelectListBox.SetAlpha(guiAlpha);

			// Both timers advance before the press check, so on a press prevMouseTime takes the
			// full interval since the previous press.
			prevMouseTime += UnityEngine.Time.deltaTime;
			clickMouseTime += UnityEngine.Time.deltaTime;

			if (timeKeeper != null)
				buttonPlay.IconID = timeKeeper.IsPause?playIconID:pauseIconID;

			UnityEngine.Vector2 mp = (UnityEngine.Vector2)UnityEngine.Input.mousePosition;
			// A press on a panel or list item sets touchPlane and turns camera input off; it is
			// turned back on when a release is handled while the overlay is visible.
			if (UnityEngine.Input.GetMouseButtonDown(0))
			{
				prevMouseTime = clickMouseTime;
				clickMouseTime = 0.0f;

				buttonDownPosition = (UnityEngine.Vector3)mp;

				bool onLabelSelect = false;
				foreach( SydeZa.CSListBoxItem s in labelSelectListBox.Items )
				{
					UnityEngine.Rect r = s.ItemRect;
					// ItemRect is flipped from top-down to bottom-up coordinates to compare with
					// Input.mousePosition: y 0, height 50 on a 720 screen becomes y 670.
					r.y = UnityEngine.Screen.height - (r.y+r.height);
					if( r.Contains( mp ) )
					{
						onLabelSelect = true;
						break;
					}
				}
				if(topPlane.IsON( mp ) || basePlane.IsON( mp ) || onLabelSelect)
				{
					touchPlane = true;
					UnityEngine.Camera.main.SendMessage("SetCameraInputable",false);
				}
				else
				{
					touchPlane = false;
				}
				touchMoveLen = 0.0f;
			}
			
			if (!guiVisible)
			{
				// MouseDown
				if (UnityEngine.Input.GetMouseButtonDown(0))
				{
					// A press on the hidden overlay dismisses any help image and sets
					// invisibleClick.
					invisibleClick = true;
					
					helpExist = false;
					objHelpFinger.SetActive(false);
					objHelpMouse.SetActive(false);						
					buttonHelp.IsSlash = false;
				}
			}
			else if (timeKeeper != null)
			{
				// currentTime is a local copy; button actions and dragging update it so the
				// timeline and clock show the new time this frame.
				float currentTime = timeKeeper.CurrentTime;
				float timeAll = timeKeeper.TimeLength;

				// Site hit area: the text rect extended by one text height toward lower x and
				// lower y.
				UnityEngine.Rect siteRect = objTextSite.guiText.GetScreenRect();
				float tw = siteRect.height;
				siteRect.x-=tw;
				siteRect.width+=tw;
				siteRect.y-=tw;
				siteRect.height*=2.0f;

				if (UnityEngine.Input.GetAxis("Mouse X")!=0.0f || UnityEngine.Input.GetAxis("Mouse Y")!=0.0f)
				{
					isMouse = true;
				}
				else if( UnityEngine.Input.GetMouseButton(0) && UnityEngine.Input.touchCount == 0 )
				{
					isMouse = true;
				}
				
				// IsActive
				if (UnityEngine.Input.GetMouseButton(0) || isMouse)
				{
					// Hover: each control is active exactly when the pointer is over it, so a
					// release acts on the control under the pointer at release time.
					buttonReturn.IsActive = buttonReturn.IsON( mp );
					buttonRewind.IsActive = buttonRewind.IsON( mp );
					buttonPlay.IsActive = buttonPlay.IsON( mp );
					buttonFastFoward.IsActive = buttonFastFoward.IsON( mp);
					buttonRepeat.IsActive = buttonRepeat.IsON( mp );

					buttonCamera.IsActive = buttonCamera.IsON( mp );
					buttonHelp.IsActive = buttonHelp.IsON( mp );
					buttonMaximize.IsActive = buttonMaximize.IsON( mp );

					if( siteRect.Contains( mp ) )
					{
						objTextSite.guiText.color = colorLightGray;
					}
					else
					{
						objTextSite.guiText.color = UnityEngine.Color.white;
					}

					foreach( SydeZa.CSListBoxItem s in labelSelectListBox.Items )
					{
						UnityEngine.Rect r = s.ItemRect;
						r.y = UnityEngine.Screen.height - (r.y+r.height);
						s.IsActive = r.Contains( mp );
					}
				}
				else
				{
					buttonReturn.IsActive = false;
					buttonRewind.IsActive = false;
					buttonPlay.IsActive = false;
					buttonFastFoward.IsActive = false;
					buttonRepeat.IsActive = false;
					buttonCamera.IsActive = false;
					buttonHelp.IsActive = false;
					buttonMaximize.IsActive = false;
					foreach( SydeZa.CSListBoxItem s in labelSelectListBox.Items )
					{
						s.IsActive = false;
					}
				}

				// MouseUp
				if (UnityEngine.Input.GetMouseButtonUp(0) && invisibleClick == false)
				{
					// Only the first matching control in this chain acts: list labels first, then
					// the buttons, the site link before Maximize, and camera motion choices last.
					bool selectLabel = false;
					foreach( SydeZa.CSListBoxItem s in labelSelectListBox.Items )
					{
						if( s.IsActive )
						{
							selectLabel = true;
							timeKeeper.CurrentLabel = s.Tag as SydeZa.TimeLineLabel;
						}
					}
					if(selectLabel)
					{
						foreach( SydeZa.CSListBoxItem s in labelSelectListBox.Items )
						{
							s.IsSelected = s.IsActive;
						}
					}
					else if (buttonReturn.IsActive)
					{
						// Return jumps back to StartTime at normal speed; the play or pause state
						// is left as it is.
						currentTime = timeKeeper.StartTime;
						timeKeeper.PlaySpeed = 1.0f;
						timeKeeper.SetStartTime();
					}
					else if (buttonRewind.IsActive)
					{
						// pass.
					}
					else if (buttonPlay.IsActive)
					{
						// The icon is flipped first and pause follows it; starting playback at or
						// past EndTime rewinds to StartTime first. Speed returns to 1 either way.
						buttonPlay.IconID = 1-buttonPlay.IconID;
						if (buttonPlay.IconID == pauseIconID && currentTime >= timeKeeper.EndTime)
						{
							currentTime = timeKeeper.StartTime;
							timeKeeper.CurrentTime = currentTime;
						}
						timeKeeper.IsPause = (buttonPlay.IconID == playIconID);
						timeKeeper.PlaySpeed = 1.0f;
						currentPlaySpeed = 1.0f;
					}
					else if (buttonFastFoward.IsActive)
					{
						// pass.
					}
					else if (buttonRepeat.IsActive)
					{
						// Slash means repeat off: icon 8 and IsLoop false.
						buttonRepeat.IsSlash = !buttonRepeat.IsSlash;
						buttonRepeat.IconID = buttonRepeat.IsSlash?8:7;
						timeKeeper.IsLoop = !buttonRepeat.IsSlash;
					}
					else if (buttonCamera.IsActive)
					{
						// Slash means the automatic camera is off; the camera is sent
						// SetCameraLock with the inverse.
						buttonCamera.IsSlash = !buttonCamera.IsSlash;
						UnityEngine.Camera.main.SendMessage("SetCameraLock",!buttonCamera.IsSlash);
					}
					else if (buttonHelp.IsActive)
					{
						// Showing help hides the overlay and picks the finger image when touches
						// are present, otherwise the mouse image; helpExist then stops releases
						// from toggling the overlay until the next press.
						buttonHelp.IsSlash = !buttonHelp.IsSlash;
						bool fingerMOde = UnityEngine.Input.touchCount > 0;
						if (buttonHelp.IsSlash)
						{
							helpExist = true;
							guiVisible = false;
							if (fingerMOde)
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
					else if (siteRect.Contains( mp ) )
					{
						UnityEngine.Application.OpenURL(officialSite);
					}
					else if (buttonMaximize.IsActive)
					{
						// Enters full screen at the display's current resolution, or returns to
						// the windowed size recorded in Start.
						if (!UnityEngine.Screen.fullScreen)
						{
							buttonMaximize.IconID = 15;
							UnityEngine.Screen.SetResolution(UnityEngine.Screen.currentResolution.width,UnityEngine.Screen.currentResolution.height,true);
						}
						else
						{
							buttonMaximize.IconID = 14;
							UnityEngine.Screen.SetResolution(defaultScreenX,defaultScreenY,false);
						}
					}
					else if (!moveTimeline && !topPlane.IsON(mp) && !basePlane.IsON(mp))
					{
						// Only a release off both panels that does not end a timeline drag can
						// pick a camera motion.
						foreach( CameraMotionInfo info in cameraMotionList)
						{
							if (cameraSelect && info.textButton.textRect.Contains(mp))
							{
								UnityEngine.Camera.main.SendMessage("SetCameraMotion",info.Data);
								cameraSelect = false;
							}
						}
					}

					// After any handled release: camera input comes back, a timeline drag ends
					// with the earlier pause state restored, and mouse hover mode is cleared.
					UnityEngine.Camera.main.SendMessage("SetCameraInputable",true);
					if (moveTimeline)
					{
						moveTimeline = false;
						timeKeeper.IsPause = moveTimelinePause;
					}
					isMouse = false;
				}
				if (UnityEngine.Input.GetMouseButton(0) && !invisibleClick)
				{
					// Border
					if (buttonRewind.IsActive && buttonRewind.IsON( buttonDownPosition ) )
					{
						// Held rewind, only when the press began on the button. Paused: playback
						// starts at -0.1. Playing forward: jumps to -1. Already reversing: the
						// press frame steps currentPlaySpeed one table step faster; later frames
						// drift it by a tenth of the gap to the next step, and the TimeKeeper gets
						// the step at or below it.
						if (timeKeeper.IsPause)
						{
							timeKeeper.IsPause=false;
							buttonPlay.IconID = timeKeeper.IsPause?playIconID:pauseIconID;
							
							currentPlaySpeed = -0.01f;
							currentPlaySpeed = GetNextPlaySpeed();
							timeKeeper.PlaySpeed = currentPlaySpeed;
						}
						else if(timeKeeper.PlaySpeed > 0.0f)
						{
							currentPlaySpeed = -1.0f;
							timeKeeper.PlaySpeed = currentPlaySpeed;
						}
						else
						{	
							if (UnityEngine.Input.GetMouseButtonDown(0))
							{
								currentPlaySpeed = GetNextPlaySpeed();
							}
							else
							{
								// Example: currentPlaySpeed -1.0, TimeKeeper -1.0: next step -1.2,
								// dif -0.2, so -0.02 per frame; after about ten frames the
								// magnitude reaches 1.2 and the TimeKeeper speed snaps to -1.2.
								// The clamp caps it at ±3.
								float dif = GetNextPlaySpeed() - timeKeeper.PlaySpeed;
								currentPlaySpeed = UnityEngine.Mathf.Clamp(currentPlaySpeed + dif * 0.1f,-3.0f,3.0f);
							}
							timeKeeper.PlaySpeed = GetDownPlaySpeed();
						}
					}
					else if (buttonFastFoward.IsActive && buttonFastFoward.IsON( buttonDownPosition ))
					{
						// Mirror of rewind with positive speeds: paused starts at 0.1, reversing
						// jumps to 1, and holding climbs the table toward 3.
						if (timeKeeper.IsPause)
						{
							timeKeeper.IsPause=false;
							buttonPlay.IconID = timeKeeper.IsPause?playIconID:pauseIconID;

							currentPlaySpeed = 0.01f;
							currentPlaySpeed = GetNextPlaySpeed();
							timeKeeper.PlaySpeed = currentPlaySpeed;
						}
						else if(timeKeeper.PlaySpeed < 0.0f)
						{
							currentPlaySpeed = 1.0f;
							timeKeeper.PlaySpeed = currentPlaySpeed;
						}
						else
						{	
							if (UnityEngine.Input.GetMouseButtonDown(0))
							{
								currentPlaySpeed = GetNextPlaySpeed();
							}
							else
							{
								float dif = GetNextPlaySpeed() - timeKeeper.PlaySpeed;
								currentPlaySpeed = UnityEngine.Mathf.Clamp(currentPlaySpeed + dif * 0.1f,-3.0f,3.0f);
							}
							timeKeeper.PlaySpeed = GetDownPlaySpeed();
						}
					}
				}

				// ICON
				buttonFastFoward.IconID = 2;
				// Icons reset each frame, then fast forward shows 3 for any forward speed other
				// than 1 and rewind shows 5 for any speed at or below 0.
				buttonRewind.IconID = 4;
				
				if (timeKeeper.PlaySpeed > 0.0f)
				{
					if (UnityEngine.Mathf.Abs(timeKeeper.PlaySpeed-1.0f) > 0.001f)
					{
						buttonFastFoward.IconID = 3;
					}
				}
				else
				{
					buttonRewind.IconID = 5;
				}
				
				buttonCamera.IconID = buttonCamera.IsSlash?9:10;
				
				if (UnityEngine.Input.GetMouseButtonDown(0))
				{
					// A press within 0.3 buttons of the timeline starts a drag; the earlier pause
					// state is saved and playback is paused during it.
					moveTimeline = timeline.IsON( (UnityEngine.Vector2)UnityEngine.Input.mousePosition, ButtonWidth*0.3f );
					if (moveTimeline)
					{
						moveTimelinePause = timeKeeper.IsPause;
						timeKeeper.IsPause = true;
					}
				}
				if (moveTimeline && UnityEngine.Input.GetMouseButton(0))
				{
					float timePos = timeline.Position;
					timeline.SetUI((UnityEngine.Vector2)UnityEngine.Input.mousePosition,ref timePos);
					// timePos is a fraction of the length: length 120, start 10, fraction 0.25
					// gives 40.
					currentTime = timePos*timeAll + timeKeeper.StartTime;
					timeKeeper.CurrentTime = currentTime;
				}
				
				float tt = currentTime - timeKeeper.StartTime;
				timeline.Position = (currentTime - timeKeeper.StartTime) / timeAll;
				// Elapsed and total time as minutes and seconds: 75.4 s shows 01:15.
				guiTimeText.text = string.Format("{0:00}:{1:00}",(int)(tt/60.0f),(int)(tt%60.0f) );
				guiTimeEnd.text = string.Format("{0:00}:{1:00}",(int)(timeAll/60.0f),(int)(timeAll%60.0f) );
				guiPlaySpeed.text = string.Format("x{0:0.0}",timeKeeper.PlaySpeed );

				foreach( SydeZa.CSListBoxItem s in labelSelectListBox.Items )
				{
					s.Update();
				}

				gui.Update();
			}
			else
			{
				// With the overlay visible but no TimeKeeper yet, the object named TimeKeeper is
				// looked up every frame until one is found.
				UnityEngine.GameObject timeGO = UnityEngine.GameObject.Find("TimeKeeper");
				if (timeGO != null)
				{
					timeKeeper = timeGO.GetComponent<SydeZa.TimeKeeper>();
				}
				gui.Update();
			}

			// Touch Plane
			if(UnityEngine.Input.GetMouseButton(0) || UnityEngine.Input.GetMouseButton(1) || UnityEngine.Input.GetMouseButton(2))
			{
				// Touches add this frame's movement of every finger; a mouse uses straight
				// distance from the press point.
				if( UnityEngine.Input.touchCount > 0 )
				{
					for( int i = 0; i < UnityEngine.Input.touchCount; i++ )
					{
						touchMoveLen += UnityEngine.Input.touches[i].deltaPosition.magnitude;
					}
				}
				else
				{
					touchMoveLen = (UnityEngine.Input.mousePosition - buttonDownPosition).magnitude;
				}
				// A drag over 10 pixels that did not start on a panel switches to manual camera
				// (slash on, lock off) with input on; touchPlane is set so this runs once per
				// press.
				if(!touchPlane && touchMoveLen > 10)
				{
					buttonCamera.IsSlash=true;
					UnityEngine.Camera.main.SendMessage("SetCameraLock",!buttonCamera.IsSlash);
					UnityEngine.Camera.main.SendMessage("SetCameraInputable",true);
					touchPlane = true;
				}
			}
			
			//Auto Camera On When The Touch Is Brief.
			if(UnityEngine.Input.GetMouseButtonUp(0)&&prevMouseTime < 0.5f)
			{
				// prevMouseTime here spans from the press before this one to this release, so the
				// camera lock comes back when two presses fall within 0.5 s, as in press at 0,
				// press at 0.3, release at 0.4.
				buttonCamera.IsSlash=false;
				UnityEngine.Camera.main.SendMessage("SetCameraLock",!buttonCamera.IsSlash);
			}

			foreach( CameraMotionInfo info in cameraMotionList)
			{
				// Camera motion buttons are shown only while cameraSelect is set.
				info.textButton.SetVisible(cameraSelect);
			}

			if((UnityEngine.Input.GetMouseButtonUp(0) ||
			   UnityEngine.Input.GetMouseButtonUp(1) ||
			   UnityEngine.Input.GetMouseButtonUp(2)) &&
			   !helpExist && touchMoveLen < 10.0f)
			{
				// A tap (under 10 pixels of movement, no help shown) shows a hidden overlay, or
				// hides a visible one unless the press began on a panel or list item, so tapping a
				// control keeps it open. The tap also clears invisibleClick.
				noTouchTime = 0.0f;
				if (guiVisible)
				{
					if (!touchPlane)
					{
						guiVisible = false;
					}
				}
				else
				{
					guiVisible = true;
				}
				invisibleClick = false;
			}
			else if(UnityEngine.Input.GetMouseButton(0) ||
			        UnityEngine.Input.GetMouseButton(1) ||
			        UnityEngine.Input.GetMouseButton(2) ||
			        UnityEngine.Input.GetAxis("Mouse X") != 0.0f ||
			        UnityEngine.Input.GetAxis("Mouse Y") != 0.0f )
			{
				noTouchTime = 0.0f;
			}
			else
			{
				// No held button and no mouse motion: after 4 s idle the overlay fades out.
				noTouchTime+=UnityEngine.Time.deltaTime;
				if (noTouchTime > 4.0f)
				{
					guiVisible = false;
				}
			}
		}
	}
}
