/*
 * Shows timed caption clips over the screen, with each clip's text, background rectangle and
 * opacity taken from its AdditionalData strings. Each Update finds the clip that is active at the
 * current frame and lays it out again only when that clip or the screen size has changed. Text is
 * measured and wrapped through a hidden GUIText, then drawn as a TextMesh that a private
 * orthographic camera renders into a screen-sized RenderTexture, which a full-screen GUITexture
 * shows. Clips that RequestFontMake has put in dicFontInfo show a prepared outlined texture
 * instead, once one is present. Start must run before Update or RequestFontMake, because both use
 * the components it creates on objRoot.
 */
using UnityEngine;
using System.Collections.Generic;

using System;
using System.Globalization;

namespace SydeZa
{
    public class ClipCaption : ClipObject
    {
        /// <summary>
        /// Incremented by every constructor, so each caption gets its own captionID. The counter is
        /// shared by all instances.
        /// </summary>
        static int s_captionID = 0;

        /// <summary>
        /// Clip used at the last layout. Update lays out again only when the active clip differs
        /// from this one or the screen size has changed.
        /// </summary>
        MotionClip prevClip;

        GameObject bgPlane;
        GameObject objGUI;
        GameObject fontCaption;
        GameObject objTextMesh, objImage;
        Camera camTextMesh;
        RenderTexture rtTextMesh;
        FontEdgeEffect fontEdgeEffect;

        /// <summary>
        /// Clips whose captions come from a prepared outlined texture instead of the TextMesh. Only
        /// RequestFontMake fills it.
        /// </summary>
        Dictionary<MotionClip, FontInfo> dicFontInfo = new Dictionary<MotionClip, FontInfo>();
        /// <summary>
        /// This instance's copy of the static counter. It is used as a z offset so that each
        /// caption's TextMesh and camera sit at their own depth.
        /// </summary>
        int captionID = 0;

        /// <summary>
        /// Last seen screen size. Because it starts at 0, the first Update always rebuilds the
        /// render texture and lays out the caption, even if the clip is unchanged.
        /// </summary>
        int prevScreenX = 0;
        int prevScreenY = 0;

        public ClipCaption(GameObject root, string fn, bool convHand, byte[] motion, TimeKeeper tk, GameObject font )
            : base(root, fn, convHand, motion, tk)
        {
            // Optional template for the TextMesh. When it is null, Start builds a bare TextMesh
            // instead.
            fontCaption = font;

            captionID = s_captionID;
            s_captionID++;
        }

        public void Start()
        {
            // Fills Mixer before anything reads Mixer.Clips or the current clip. The GUIText added
            // next is kept disabled by Update and serves only to measure and wrap text for
            // FormatGuiTextArea.
            MotionLoad();

            /// キャプション表示のセット
            GUIText guiTextCaption = objRoot.AddComponent<GUIText>();

            /// BGの表示するポリゴンのセット
            bgPlane = new GameObject("bgPlane");
            GUITexture guiTextureBg = bgPlane.AddComponent<GUITexture>();
            bgPlane.transform.parent = objRoot.transform;

            /// GUITextureのセット
            Texture2D textureBg = new Texture2D(1, 1);
            // A 1x1 white texture, so the background colour comes entirely from the GUITexture
            // tint that Update sets.
            textureBg.SetPixel(0, 0, Color.white);
            textureBg.Apply();

            guiTextureBg.texture = textureBg;
            // Stays hidden until a clip with usefillrect set to 1 is laid out.
            bgPlane.SetActive(false);

            /// TextMeshのセット
            if (fontCaption != null)
            {
                // Works on a copy, so the passed font object itself is never reparented or moved.
                objTextMesh = GameObject.Instantiate(fontCaption) as GameObject;
                objTextMesh.SetActive(true);
            }
            else
            {
                objTextMesh = new GameObject("textMesh");
                TextMesh tMesh = objTextMesh.AddComponent<TextMesh>();
            }
            objTextMesh.transform.parent = objRoot.transform;
            // Sets z to captionID. SetTextMesh later overwrites this with a world position.
            objTextMesh.transform.localPosition = new Vector3(0, 0, captionID);

            // Putting the text on this layer lets the caption camera's culling mask pick it out
            // alone.
            objTextMesh.layer = LayerMask.NameToLayer("Ignore Raycast");

            GameObject camTm = new GameObject("_fontCam");
            camTextMesh = camTm.AddComponent<Camera>();
            // Screen-sized render target. Update destroys and recreates it whenever the screen
            // size changes.
            rtTextMesh = new RenderTexture(Screen.width, Screen.height, 0);
            camTextMesh.targetTexture = rtTextMesh;
            camTextMesh.cullingMask = 1 << LayerMask.NameToLayer("Ignore Raycast");
            camTextMesh.backgroundColor = Color.clear;
            camTextMesh.orthographic = true;
            // A half-height of Screen.height shows 2*Screen.height world units vertically and
            // 2*Screen.width horizontally. SetTextMesh uses this same scale to turn viewport
            // coordinates into world units.
            camTextMesh.orthographicSize = Screen.height;
            // The narrow 0.1 to 1.0 clip range, together with the captionID z offsets given here
            // and in SetTextMesh, keeps the text of different caption instances apart by depth.
            camTextMesh.nearClipPlane = 0.1f;
            camTextMesh.farClipPlane = 1.0f;

            // SetTextMesh fills in the colours and width on this component for each clip.
            fontEdgeEffect = camTextMesh.gameObject.AddComponent<FontEdgeEffect>();

            camTm.transform.parent = objRoot.transform;
            camTm.transform.localPosition = new Vector3(0, 0, captionID);

            objImage = new GameObject("ImageDisplay");
            GUITexture guiTexture = objImage.AddComponent<GUITexture>();

            // Shows the rendered text over the whole screen. In viewport units, position 0.5,0.5
            // is the centre.
            guiTexture.texture = rtTextMesh;
            objImage.transform.position = new Vector3(0.5f, 0.5f, 0.5f);
            objImage.transform.parent = objRoot.transform;
        }
        /// <summary>
        /// Replaces hexadecimal numeric references. The source is split on &amp;#x, and in each
        /// later piece the digits up to the first ';' become one char, followed by the rest of the
        /// piece. Example: "A&amp;#x42;C" splits into "A" and "42;C"; 0x42 is 66, so the result is
        /// "ABC". Pieces with no ';' or with digits that fail to parse keep their text. Because the
        /// pieces are rejoined with an empty separator, the &amp;#x marker in front of them is
        /// dropped as well.
        /// </summary>
        public static string DecodeHtmlChars(string source)
        {
            // 文字列を数値文字で分割して数値を順に取り出す
            string[] tmp = source.Split(new[] { "&#x" }, StringSplitOptions.None);
            // Starts at 1 because the first piece comes before any reference.
            for (int i = 1; i < tmp.Length; i++)
            {
                // 「&#x3042;」の場合、「3042」から切り取る
                int semicolonIdx = tmp[i].IndexOf(';');
                if (semicolonIdx < 0)
                    continue;
                string ncrValue = tmp[i].Substring(0, semicolonIdx);

                try
                {
                    // さっき取り出した文字列の16進数値を10進の整数に変換
                    int intValue = System.Convert.ToInt32(ncrValue, 16);

                    // 10進値を文字コードとして解釈し、元の文字と文字コード結合済みのテキストを後ろにくっつける
                    tmp[i] = (char)intValue + tmp[i].Substring(semicolonIdx + 1);
                }
                catch (Exception) // 数値変換に失敗した場合は無変換で次の文字列へ
                {

                }
            }

            return string.Join(string.Empty, tmp);
        }
        /// <summary>
        /// Linear scan of spChars. An empty spChars gives false.
        /// </summary>
        static bool IsSpChar(char c, string spChars)
        {
            foreach (char sp in spChars)
            {
                if (c == sp)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Wraps guiText.text in place to fit maxAreaWidth screen pixels and returns the screen
        /// rectangle of the result. Words split on spaces are added one at a time, and the whole
        /// text is measured again with GetScreenRect after each. A word that would overflow starts
        /// a new line, and a word wider than the area on its own is cut into the longest prefixes
        /// that fit. With lineBreak false the text is only measured. Callers read guiText.text
        /// afterwards to get the wrapped text, so the font and size must be set first.
        /// </summary>
        public static Rect FormatGuiTextArea(GUIText guiText, float maxAreaWidth, bool lineBreak)
        {
            Rect guiRect = new Rect();
            if (lineBreak == true)
            {
                // Characters that, if a cut would put one of them first on the next line, pull the
                // cut back by one character.
                string spChars = Uri.UnescapeDataString("%E3%80%82") +   // 。
                                 Uri.UnescapeDataString("%EF%BC%81") +   // ！
                                 Uri.UnescapeDataString("%E3%80%81");    // 、

                string[] sp = guiText.text.Split(' ');
                string ret = string.Empty;
                for (int i = 0; i < sp.Length; i++)
                {
                    // Trial text: everything accepted so far plus this word. A space follows every
                    // word except the last.
                    guiText.text = ret + sp[i] + ((i + 1) != sp.Length ? " " : string.Empty);

                    guiRect = guiText.GetScreenRect();
                    // The word overflows, so it is measured alone. If it fits on its own, the loop
                    // below is skipped and the word just moves to a new line.
                    if (guiRect.width > maxAreaWidth)
                    {
                        string ss = sp[i];
                        guiText.text = ss;
                        guiRect = guiText.GetScreenRect();
                        while (guiRect.width > maxAreaWidth)
                        {
                            // Tries prefixes from the longest proper prefix down to one character
                            // and stops at the first that fits.
                            int j = ss.Length - 1;
                            for (; j >= 1; j--)
                            {
                                string s = ss.Substring(0, j);
                                guiText.text = s;
                                guiRect = guiText.GetScreenRect();
                                if (guiRect.width <= maxAreaWidth)
                                {
                                    // Example: if a prefix of 3 fits and ss[3] is a listed
                                    // character, only ss[0] and ss[1] stay on this line, and ss[2]
                                    // moves down together with ss[3].
                                    if (j < ss.Length && IsSpChar(ss[j], spChars))
                                        j--;
                                    break;
                                }
                            }
                            // If no prefix fits, or the pull-back reached 0, one character is
                            // still taken. This way ss always shrinks and the loop ends.
                            j = (j <= 0) ? 1 : j;
                            ret += "\n" + ss.Substring(0, j);

                            ss = ss.Substring(j);
                            guiText.text = ss;
                            guiRect = guiText.GetScreenRect();
                        }
                        // The remainder now fits and starts its own line. The following words
                        // continue on that line.
                        ret += "\n" + ss + " ";
                    }
                    else
                    {
                        // The trial text fitted, so it becomes the accepted text.
                        ret = guiText.text;
                    }
                }
                guiText.text = ret;
            }
            guiRect = guiText.GetScreenRect();

            return guiRect;
        }

        /// <summary>
        /// Requires a Pro license and at least one clip. For every clip whose outlinewidth and
        /// useoutline are both positive, it builds a FontInfo, records it in dicFontInfo and sends
        /// it to a FontEdgeCreator with SendMessage. If the scene has no FontEdgeCreator, one is
        /// created under objRoot. Start must have run first, because the text is laid out through
        /// the GUIText on objRoot; that GUIText is left holding the last clip's wrapped text. A
        /// second call would add the same clips again, and dicFontInfo.Add throws on a duplicate
        /// key.
        /// </summary>
        void RequestFontMake()
        {
            if (!Application.HasProLicense())
                return;

            if (Mixer.Clips.Count <= 0)
                return;

            FontEdgeCreator fec = GameObject.FindObjectOfType<FontEdgeCreator>();
            if (fec == null)
            {
                GameObject go = new GameObject("FontEdgeCreator");
                go.AddComponent<Camera>();
                go.AddComponent<GUILayer>();
                go.transform.parent = objRoot.transform;

                fec = go.AddComponent<FontEdgeCreator>();
            }

            // Hidden holder for a prepared outline texture. Update shows it and assigns the
            // texture once the clip's FontInfo has one.
            objGUI = new GameObject("FontTexture" + objRoot.name);
            objGUI.AddComponent<GUITexture>();
            objGUI.transform.position = new Vector3(0.5f,0.5f,1.0f);
            objGUI.transform.parent = objRoot.transform;
            objGUI.SetActive(false);

            // screenRatio is computed after the camera's ScreenHeight is read, so it scales
            // against the same height as lineSpacing.
            int screenHeight = 600;
            // Uses a design height of 600 when there is no main camera or the camera has no
            // CameraBehaviour.
            if (Camera.main != null)
            {
                CameraBehaviour camBehaviour = Camera.main.GetComponent<CameraBehaviour>();
                if (camBehaviour != null)
                {
                    screenHeight = camBehaviour.ScreenHeight;
                }
            }
            // Scales design pixels to the real screen. Example: Screen.height 1200 against 600
            // gives a ratio of 2.
            float screenRatio = (float)Screen.height / (float)screenHeight;

            foreach (MotionClip clip in Mixer.Clips)
            {
                // Both keys must exist and parse as integers, or int.Parse throws. Every key read
                // below is likewise required for an outlined clip.
                if (int.Parse(clip.AdditionalData["outlinewidth"]) > 0 && int.Parse(clip.AdditionalData["useoutline"]) > 0)
                {
                    FontInfo info = new FontInfo();
                    // Extra spacing in design pixels, taken as a fraction of the design height.
                    // Example: linespace 60 with height 600 gives 1.1.
                    info.lineSpacing = 1 + float.Parse(clip.AdditionalData["linespace"], CultureInfo.InvariantCulture) / screenHeight;
                    info.size = (int)(float.Parse(clip.AdditionalData["fontsize"], CultureInfo.InvariantCulture) * screenRatio);
                    info.outline = int.Parse(clip.AdditionalData["outlinewidth"]);                    

                    Color col = Color.white;
                    col.r = float.Parse(clip.AdditionalData["textcolor_r"], CultureInfo.InvariantCulture);
                    col.g = float.Parse(clip.AdditionalData["textcolor_g"], CultureInfo.InvariantCulture);
                    col.b = float.Parse(clip.AdditionalData["textcolor_b"], CultureInfo.InvariantCulture);
                    col.a = float.Parse(clip.AdditionalData["textcolor_a"], CultureInfo.InvariantCulture);
                    info.textColor = col;

                    Color ocol = Color.white;
                    ocol.r = float.Parse(clip.AdditionalData["outlinecolor_r"], CultureInfo.InvariantCulture);
                    ocol.g = float.Parse(clip.AdditionalData["outlinecolor_g"], CultureInfo.InvariantCulture);
                    ocol.b = float.Parse(clip.AdditionalData["outlinecolor_b"], CultureInfo.InvariantCulture);
                    ocol.a = float.Parse(clip.AdditionalData["outlinecolor_a"], CultureInfo.InvariantCulture);
                    info.outlineColor = ocol;

                    // Wrap width in real pixels. Example: planewidth 400 at ratio 2 wraps at 800.
                    float planeWidth = int.Parse(clip.AdditionalData["planewidth"]) * screenRatio;

                    objRoot.GetComponent<GUIText>().fontSize = info.size;
                    objRoot.GetComponent<GUIText>().text = clip.AdditionalData["text"];
                    info.rectFont = FormatGuiTextArea(objRoot.GetComponent<GUIText>(),planeWidth , int.Parse(clip.AdditionalData["linebreak"]) > 0);

                    // Read after FormatGuiTextArea so the stored text includes the line breaks it
                    // inserted.
                    info.text = objRoot.GetComponent<GUIText>().text;
                    info.font = objRoot.GetComponent<GUIText>().font;

                    info.clip = clip;

                    dicFontInfo.Add(clip, info);
                    // キャプションの縁取りのリクエスト。
                    fec.SendMessage("AddFontInfo", info);
                }
            }
        }

        /// <summary>
        /// Applies one clip's settings to the TextMesh, the full-screen image and the edge effect.
        /// pos arrives in viewport units (0 to 1, origin at the bottom left). It is moved so the
        /// centre is 0 and then scaled to the caption camera's world units. Example: x 0.75 on an
        /// 800-wide screen becomes (0.75 - 0.5) * 800 * 2 = 400.
        /// </summary>
        void SetTextMesh(int fontSize, string text, Vector3 pos, float screenRatio, TextAlignment align, TextAnchor anchor,
            float lineSpacing, float viewOpacity, Color textColor, Color outlineColor, int outlineWidth)
        {
            pos.x -= 0.5f;
            pos.y -= 0.5f;

            TextMesh tm = objTextMesh.GetComponent<TextMesh>();
            tm.text = text;

            tm.alignment = align;
            tm.anchor = anchor;
            tm.lineSpacing = lineSpacing;

            pos.x = pos.x * Screen.width * 2;
            pos.y = pos.y * Screen.height * 2;
            // z is 0.5 + captionID, matching the per-caption depth that Start gives the camera.
            pos.z = 0.5f + captionID;

            objTextMesh.transform.position = pos;
            // For dynamic fonts the size is set on the mesh itself, so the ratio is 1 and the
            // scale stays 20. For fixed-size fonts the mesh is scaled instead. Example: size 20
            // against a font size of 40 gives 10.
            if (tm.font.dynamic)
            {
                tm.fontSize = fontSize;
                objTextMesh.transform.localScale = Vector3.one * 20 * ((float)fontSize / (float)tm.fontSize);
            }
            else
            {
                objTextMesh.transform.localScale = Vector3.one * 20 * ((float)fontSize / (float)tm.font.fontSize);
            }

            GUITexture guiTexture = objImage.GetComponent<GUITexture>();
            if (guiTexture != null)
            {
                Color color = guiTexture.color;
                // Alpha is halved to match the neutral 0.5 tint of a legacy GUITexture, so full
                // viewOpacity gives 0.5.
                color.a = viewOpacity * 0.5f;
                guiTexture.color = color;
            }

            if (fontEdgeEffect != null)
            {
                fontEdgeEffect._ForeColor = textColor;
                fontEdgeEffect._EdgeColor = outlineColor;
                fontEdgeEffect._OutlineWidth = outlineWidth;
            }
        }

        /// <summary>
        /// Shows or hides the whole TextMesh path together: the caption camera, the text object and
        /// the full-screen image.
        /// </summary>
        void SetTextMeshEnable(bool b)
        {
            camTextMesh.enabled = b;
            objTextMesh.SetActive(b);
            objImage.SetActive(b);
        }

        /// <summary>
        /// Each frame, it rebuilds the render target if the screen size changed, works out the
        /// current frame, and lays the caption out again only when the active clip or the screen
        /// size changed. After that, also every frame, it switches between the prepared outline
        /// texture and the TextMesh, depending on whether the clip is in dicFontInfo.
        /// </summary>
        public void Update()
        {
            bool changeViewMode = false;
            if (prevScreenX != Screen.width || prevScreenY != Screen.height)
            {
                prevScreenX = Screen.width;
                prevScreenY = Screen.height;

                if (rtTextMesh != null)
                {
                    GameObject.Destroy(rtTextMesh);
                }
                rtTextMesh = new RenderTexture(Screen.width, Screen.height, 0);
                camTextMesh.targetTexture = rtTextMesh;
                camTextMesh.orthographicSize = Screen.height;
                objImage.guiTexture.texture = rtTextMesh;

                changeViewMode = true;
            }

            // Counts 60 frames per second of real time, wrapped to the mixer's length. When a
            // TimeKeeper is given, its frame replaces this value.
            currentFrame += Time.deltaTime * 60.0f;

            float currentFrm = currentFrame % Mixer.EndFrame;

            if (timeKeeper != null)
            {
                currentFrm = timeKeeper.CurrentFrame60;
            }

            // The design resolution defaults to 800x600 unless the main camera's CameraBehaviour
            // supplies one. Clip positions and sizes are given in these units.
            int screenWidth = 800;
            int screenHeight = 600;
            if (Camera.main != null)
            {
                CameraBehaviour camBehaviour = Camera.main.GetComponent<CameraBehaviour>();
                if (camBehaviour != null)
                {
                    screenWidth = camBehaviour.ScreenWidth;
                    screenHeight = camBehaviour.ScreenHeight;
                }
            }

            MotionClip current = Mixer.GetCurrentFrameClip(currentFrm);

            if (prevClip != current || changeViewMode)
            {
                prevClip = current;

                if (current == null)
                {
                    objRoot.GetComponent<GUIText>().enabled = false;
                    SetTextMeshEnable(false);
                    bgPlane.SetActive(false);
                    if (objGUI != null)
                        objGUI.SetActive(false);
                }
                else
                {
                    float screenRatio = (float)Screen.height / (float)screenHeight;

                    // Clip positions are in design pixels measured from the top left. Viewport y
                    // runs upward, so y is flipped. Example: viewposx 400 and viewposy 150 on
                    // 800x600 give 0.5 and 0.75.
                    float viewPosX = (float.Parse(current.AdditionalData["viewposx"], CultureInfo.InvariantCulture)) / screenWidth;
                    float viewPosY = 1.0f - (float.Parse(current.AdditionalData["viewposy"], CultureInfo.InvariantCulture)) / screenHeight;
                    float viewOpacity = float.Parse(current.AdditionalData["viewopacity"], CultureInfo.InvariantCulture);

                    float planeWidth = int.Parse(current.AdditionalData["planewidth"]) * screenRatio;
                    float planeHeight = int.Parse(current.AdditionalData["planeheight"]) * screenRatio;

                    GUIText gui = objRoot.GetComponent<GUIText>();
                    if (dicFontInfo.ContainsKey(current) == false)
                    {
                        // The GUIText only measures and wraps; the TextMesh draws the text.
                        gui.enabled = false;

                        gui.text = current.AdditionalData["text"];
                        gui.lineSpacing = 1 + float.Parse(current.AdditionalData["linespace"], CultureInfo.InvariantCulture) / screenHeight;
                        // Font size is the clip's size plus 1, then scaled. Example: fontsize 20
                        // at ratio 2 gives 42.
                        gui.fontSize = (int)((float.Parse(current.AdditionalData["fontsize"], CultureInfo.InvariantCulture) + 1) * screenRatio);

                        Rect guiRect = FormatGuiTextArea(gui, planeWidth, int.Parse(current.AdditionalData["linebreak"]) > 0);

                        Vector3 pos = Vector3.zero;
                        pos.z = 1;
                        TextAlignment align = TextAlignment.Center;
                        // Left and right alignment move the anchor point by half of the unused
                        // plane width, in viewport units. Example: a 400 plane with 200 of text on
                        // an 800-wide screen moves it by 0.125. Codes other than 1, 2 and 4 leave
                        // x at 0 with centred text.
                        switch (current.AdditionalData["horizontalalign"])
                        {
                            case "1":
                                align = TextAlignment.Left;
                                pos.x = viewPosX - (planeWidth - guiRect.width) / Screen.width * 0.5f;
                                break;

                            case "2":
                                align = TextAlignment.Center;
                                pos.x = viewPosX;
                                break;

                            case "4":
                                align = TextAlignment.Right;
                                pos.x = viewPosX + (planeWidth - guiRect.width) / Screen.width * 0.5f;
                                break;
                        }
                        // Applies the alignment chosen in the case branches to the GUIText.
                        gui.alignment = align;

                        TextAnchor anchor = TextAnchor.MiddleCenter;
                        // Top and bottom alignment move y by half the plane height so the text
                        // sits at that edge of the plane. Unknown codes leave y at 0.
                        switch (current.AdditionalData["verticalalign"])
                        {
                            case "1":
                                pos.y = planeHeight * 0.5f / Screen.height + viewPosY;
                                anchor = TextAnchor.UpperCenter;
                                break;

                            case "2":
                                pos.y = viewPosY;
                                anchor = TextAnchor.MiddleCenter;
                                break;

                            case "4":
                                pos.y = -planeHeight * 0.5f / Screen.height + viewPosY;
                                anchor = TextAnchor.LowerCenter;
                                break;
                        }
                        gui.anchor = anchor;

                        Color color = Color.white;
                        color.r = float.Parse(current.AdditionalData["textcolor_r"], CultureInfo.InvariantCulture);
                        color.g = float.Parse(current.AdditionalData["textcolor_g"], CultureInfo.InvariantCulture);
                        color.b = float.Parse(current.AdditionalData["textcolor_b"], CultureInfo.InvariantCulture);
                        // Text alpha combines the clip's colour alpha with its overall opacity.
                        color.a = float.Parse(current.AdditionalData["textcolor_a"], CultureInfo.InvariantCulture) * viewOpacity;

                        Color outlineColor = Color.white;
                        outlineColor.r = float.Parse(current.AdditionalData["outlinecolor_r"], CultureInfo.InvariantCulture);
                        outlineColor.g = float.Parse(current.AdditionalData["outlinecolor_g"], CultureInfo.InvariantCulture);
                        outlineColor.b = float.Parse(current.AdditionalData["outlinecolor_b"], CultureInfo.InvariantCulture);
                        outlineColor.a = float.Parse(current.AdditionalData["outlinecolor_a"], CultureInfo.InvariantCulture);

                        int outline = int.Parse(current.AdditionalData["outlinewidth"]);

                        SetTextMesh((int)((float.Parse(current.AdditionalData["fontsize"], CultureInfo.InvariantCulture) + 1) * screenRatio),
                            gui.text, pos, screenRatio, align, anchor, gui.lineSpacing, viewOpacity, color, outlineColor, outline);

                        SetTextMeshEnable(true);
                    }
                    else
                    {
                        // Outlined clips hide both live text paths. The prepared texture is
                        // handled after this layout block.
                        gui.enabled = false;
                        SetTextMeshEnable(false);
                    }

                    // The background GUITexture is centred on the view point and scaled as a
                    // fraction of the screen. Example: a 400x300 plane on 800x600 gives 0.5x0.5.
                    if (current.AdditionalData["usefillrect"] == "1")
                    {
                        Vector3 pos = Vector3.zero;
                        pos.x = viewPosX;
                        pos.y = viewPosY;

                        bgPlane.transform.position = pos;

                        Vector3 scale = Vector3.one;
                        scale.x = planeWidth / Screen.width;
                        scale.y = planeHeight / Screen.height;
                        bgPlane.transform.localScale = scale;

                        Color color = Color.white;
                        // All channels are halved to match the neutral 0.5 GUITexture tint, and
                        // alpha is also multiplied by viewOpacity.
                        color.r = float.Parse(current.AdditionalData["fillcolor_r"], CultureInfo.InvariantCulture) * 0.5f;
                        color.g = float.Parse(current.AdditionalData["fillcolor_g"], CultureInfo.InvariantCulture) * 0.5f;
                        color.b = float.Parse(current.AdditionalData["fillcolor_b"], CultureInfo.InvariantCulture) * 0.5f;
                        color.a = float.Parse(current.AdditionalData["fillcolor_a"], CultureInfo.InvariantCulture) * 0.5f * viewOpacity;
                        bgPlane.GetComponent<GUITexture>().color = color;

                        bgPlane.SetActive(true);
                    }
                    else
                    {
                        bgPlane.SetActive(false);
                    }
                }
            }

            // Runs every frame, because the prepared texture can arrive after the clip has been
            // laid out.
            if (current != null && dicFontInfo.ContainsKey(current) == true)
            {
                if (dicFontInfo[current].tex == null)
                {
                    objGUI.SetActive(false);
                    objGUI.GetComponent<GUITexture>().texture = null;
                }
                else
                {
                    float viewOpacity = float.Parse(current.AdditionalData["viewopacity"], CultureInfo.InvariantCulture);

                    objGUI.SetActive(true);
                    objGUI.GetComponent<GUITexture>().texture = dicFontInfo[current].tex;

                    Color color = Color.white;
                    // The neutral 0.5 tint keeps the texture's own colours, and only alpha follows
                    // viewOpacity.
                    color.r = 0.5f;
                    color.g = 0.5f;
                    color.b = 0.5f;
                    color.a = viewOpacity * 0.5f;
                    objGUI.GetComponent<GUITexture>().color = color;
                }
            }
            else
            {
                // objGUI exists only after RequestFontMake has run. Then, every frame, the
                // TextMesh path is shown for any current clip that has no dicFontInfo entry.
                if (objGUI != null)
                {
                    objGUI.SetActive(false);
                    SetTextMeshEnable(current != null);
                }
            }
        }
    }
}
