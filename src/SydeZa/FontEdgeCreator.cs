/*
 * Renders queued text captions into per-caption outlined textures with an offscreen orthographic
 * camera. Start builds the materials, a screen-sized render target and a child GUIText on the
 * Ignore Raycast layer, the only layer the camera draws. Each Update selects the caption at
 * renderFontInfo and lays out the GUIText from its clip's data. OnRenderImage then runs twice for
 * that caption: first it copies the rendered text, then it erodes it and composites the outline
 * into a new texture stored on the FontInfo. After the second call Update moves to the next
 * caption, and a screen resize restarts the whole queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SydeZa
{
    public class FontEdgeCreator : MonoBehaviour
    {
        public Texture2D texWhite;
        public Material mtlErosion;
        public Material mtlOutlineFont;
        public Material mtlTransparent;
        public RenderTexture fontTexture;
        public GameObject fontObj;

        public Vector4 _Transform = new Vector4(0, 0, 1, 1);

        /// <summary>
        /// This is static, so it is shared by every instance and reflects whichever instance's
        /// Update ran last; IsCreating reports this instance's own queue.
        /// </summary>
        static bool _isCreating = false;
        public static bool IsCreatingNow
        {
            get { return _isCreating; }
        }

        void Start()
        {
            // This 1x1 white texture is used as _FontTex when a caption's outline is zero.
            texWhite = new Texture2D(1, 1);
            texWhite.SetPixel(0, 0, Color.white);
            texWhite.Apply();
            mtlErosion = new Material(Shader.Find("Custom/Erosion"));
            mtlOutlineFont = new Material(Shader.Find("Custom/FontOutline"));
            mtlTransparent = new Material(Shader.Find("Unlit/Texture"));
            fontTexture = new RenderTexture(Screen.width, Screen.height, 0);
            fontTexture.name = "fontTexture";
            Camera cm = GetComponent<Camera>();
            cm.targetTexture = fontTexture;
            // The camera draws only the Ignore Raycast layer, which fontObj is put on below, so
            // the target holds just the caption text over a clear background.
            cm.cullingMask = 1 << LayerMask.NameToLayer("Ignore Raycast");
            cm.backgroundColor = Color.clear;
            cm.orthographic = true;

            fontObj = new GameObject("FontObj");
            fontObj.transform.position = new Vector3(0, 0.5f, 0.5f);
            fontObj.AddComponent<GUIText>();
            fontObj.layer = LayerMask.NameToLayer("Ignore Raycast");
            fontObj.transform.parent = gameObject.transform;
        }

        void Update()
        {
            GetComponent<Camera>().orthographicSize = Screen.height;
            // On resize the target is rebuilt at the new size and the queue restarts from the
            // first caption; textures already made are destroyed so every caption is redrawn at
            // the new resolution.
            if (fontTexture.width != Screen.width || fontTexture.height != Screen.height)
            {
                Destroy(fontTexture);
                fontTexture = new RenderTexture(Screen.width, Screen.height, 0);
                fontTexture.name = "fontTexture";
                GetComponent<Camera>().targetTexture = fontTexture;
                GetComponent<Camera>().enabled = true;

                renderFontInfo = 0;
                renderTime = 0;
                foreach (FontInfo f in listFontInfo)
                {
                    if (f.tex != null)
                    {
                        DestroyImmediate(f.tex);
                        f.tex = null;
                    }
                }
            }

            // renderTime counts OnRenderImage calls for the current caption; after the second call
            // its texture is finished, so the next caption is taken.
            if (renderTime >= 2)
            {
                renderTime = 0;
                renderFontInfo++;
            }
            // Once every queued caption is done, the camera is detached and disabled until a
            // resize or a newly queued caption re-enables it.
            if (renderFontInfo < listFontInfo.Count)
            {
                GetComponent<Camera>().targetTexture = fontTexture;
                GetComponent<Camera>().enabled = true;
                curFontInfo = listFontInfo[renderFontInfo];
                SetGUITextInfo(curFontInfo);
                _isCreating = true;
            }
            else
            {
                GetComponent<Camera>().targetTexture = null;
                GetComponent<Camera>().enabled = false;
                _isCreating = false;
            }
        }

        void SetGUITextInfo(FontInfo fi)
        {
            // 800x600 is the reference layout size unless the main camera carries a
            // CameraBehaviour with its own screen size; clip positions and sizes are given in that
            // space.
            int ssw = 800;
            int ssh = 600;
            if (Camera.main != null)
            {
                CameraBehaviour cb = Camera.main.GetComponent<CameraBehaviour>();
                if (cb != null)
                {
                    ssw = cb.ScreenWidth;
                    ssh = cb.ScreenHeight;
                }
            }
            MotionClip m = fi.clip;
            // A caption without a clip leaves the GUIText as it was.
            if (m != null)
            {
                GUIText t = fontObj.GetComponent<GUIText>();
                t.text = fi.text;
                t.fontSize = fi.size;
                t.lineSpacing = fi.lineSpacing;

                // This scales reference pixels to screen pixels: with Screen.height 1200 and ssh
                // 600, unit is 2, so a font size of 20 becomes (20+1)*2 = 42.
                float unit = (float)Screen.height / ssh;
                float _x = (float.Parse(m.AdditionalData["viewposx"], CultureInfo.InvariantCulture)) / ssw;
                // These lines convert the reference position to viewport fractions, flipping y so
                // a top-based value maps to the bottom-based viewport: viewposx 400 of 800 gives
                // 0.5, and viewposy 150 of 600 gives 0.75.
                float _y = 1.0f - (float.Parse(m.AdditionalData["viewposy"], CultureInfo.InvariantCulture)) / ssh;

                t.enabled = true;
                t.text = m.AdditionalData["text"];
                t.lineSpacing = 1.0f + (float.Parse(m.AdditionalData["linespace"], CultureInfo.InvariantCulture)) / ssh;
                t.fontSize = (int)((float.Parse(m.AdditionalData["fontsize"], CultureInfo.InvariantCulture) + 1) * unit);
                float _w = int.Parse(m.AdditionalData["planewidth"]) * unit;
                float _h = int.Parse(m.AdditionalData["planeheight"]) * unit;
                Rect re = ClipCaption.FormatGuiTextArea(t, _w, int.Parse(m.AdditionalData["linebreak"]) > 0);
                Vector3 pos = Vector3.zero;
                pos.z = 1;
                // The alignment codes are 1, 2 and 4; any other value leaves pos.x at 0. Left and
                // right shift the anchor by half the spare plane width as a screen fraction, e.g.
                // plane 400, text 300 and screen 1000 give 0.05.
                switch (m.AdditionalData["horizontalalign"])
                {
                    case "1":
                        t.alignment = TextAlignment.Left;
                        pos.x = _x - (_w - re.width)/ Screen.width * 0.5f;
                        break;
                    case "2":
                        t.alignment = TextAlignment.Center;
                        pos.x = _x;
                        break;
                    case "4":
                        t.alignment = TextAlignment.Right;
                        pos.x = _x + (_w - re.width) / Screen.width * 0.5f;
                        break;
                }
                // Top and bottom move the anchor half the plane height up or down from the centre;
                // an unknown code leaves pos.y at 0.
                switch (m.AdditionalData["verticalalign"])
                {
                    case "1":
                        pos.y = (_h * 0.5f) / Screen.height + _y;
                        t.anchor = TextAnchor.UpperCenter;
                        break;
                    case "2":
                        pos.y = _y;
                        t.anchor = TextAnchor.MiddleCenter;
                        break;
                    case "4":
                        pos.y = -(_h * 0.5f ) / Screen.height + _y;
                        t.anchor = TextAnchor.LowerCenter;
                        break;
                }
                fontObj.transform.position = pos;

                Color c = Color.white;
                c.r = float.Parse(m.AdditionalData["textcolor_r"], CultureInfo.InvariantCulture);
                c.g = float.Parse(m.AdditionalData["textcolor_g"], CultureInfo.InvariantCulture);
                c.b = float.Parse(m.AdditionalData["textcolor_b"], CultureInfo.InvariantCulture);
                c.a = float.Parse(m.AdditionalData["textcolor_a"], CultureInfo.InvariantCulture);
                t.color = c;
            }
        }
        public bool IsCreating
        {
            get
            {
                if (renderFontInfo < listFontInfo.Count)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This is the index into listFontInfo of the caption being rendered; it equals Count once
        /// the queue is done.
        /// </summary>
        int renderFontInfo = 0;
        FontInfo curFontInfo;

        int renderTime = 0;
        List<FontInfo> listFontInfo = new List<FontInfo>();

        /// <summary>
        /// New captions are appended after the current index, so Update picks them up on its next
        /// run even if the queue had finished.
        /// </summary>
        public void AddFontInfo(FontInfo f)
        {
            listFontInfo.Add(f);
        }

        void OnRenderImage(RenderTexture src, RenderTexture dest)
        {
            if (curFontInfo == null)
                return;
            renderTime++;
            // On the first call, the camera's rendering of the GUIText is copied through the plain
            // texture material into the destination.
            if (renderTime == 1)
            {
                Graphics.Blit(src, dest, mtlTransparent);
            }
            else if (renderTime == 2)
            {
                // With w fixed at 1, y is (1-1)*0.5 = 0, so _Transform is always (0,0,1,1).
                Vector4 transform = Vector4.zero;
                transform.z = 1;
                transform.w = 1;
                transform.y = (1 - transform.w) * 0.5f;
                _Transform = transform;
                RenderTexture temrt;
                // The new texture is owned by the FontInfo, and Update destroys it on resize.
                temrt = new RenderTexture(fontTexture.width, fontTexture.height, 0);
                curFontInfo.tex = temrt;

                // With a zero outline there is no erosion: _BlurTex is the raw text and _FontTex
                // is the white texture.
                if (curFontInfo.outline == 0)
                {
                    mtlOutlineFont.SetTexture("_BlurTex", fontTexture);
                    mtlOutlineFont.SetVector("_FontColor", curFontInfo.textColor);
                    mtlOutlineFont.SetVector("_OutlineColor", curFontInfo.outlineColor);
                    mtlOutlineFont.SetTexture("_FontTex", texWhite);
                    mtlOutlineFont.SetVector("_Transform", _Transform);
                    Graphics.Blit(fontTexture, temrt, mtlOutlineFont);
                }
                else
                {
                    // These are offsets of one texel in each direction for the erosion shader.
                    mtlErosion.SetFloat("_OffsetX", 1.0f / src.width);
                    mtlErosion.SetFloat("_OffsetY", 1.0f / src.height);
                    RenderTexture tmpBlur = RenderTexture.GetTemporary(src.width, src.height);
                    RenderTexture tmpBlur2 = null;
                    RenderTexture tmp1 = tmpBlur;
                    RenderTexture source = fontTexture;
                    // A negative outline skips erosion and uses the raw text as _BlurTex.
                    if (curFontInfo.outline > 0)
                    {
                        Graphics.Blit(source, tmp1, mtlErosion);
                        if (curFontInfo.outline >= 2)
                        {
                            tmpBlur2 = RenderTexture.GetTemporary(src.width, src.height);
                            RenderTexture tmp2 = tmpBlur2;
                            // The loop ping-pongs between the two temporaries so the total pass
                            // count equals outline. For 3, the passes go text to tmpBlur, tmpBlur
                            // to tmpBlur2, then tmpBlur2 to tmpBlur, and tmp1 ends on the last one
                            // written.
                            for (int outline = 1; outline != curFontInfo.outline; ++outline)
                            {
                                RenderTexture swap = tmp1;
                                tmp1 = tmp2;
                                tmp2 = swap;
                                Graphics.Blit(tmp2, tmp1, mtlErosion);
                            }
                        }
                        mtlOutlineFont.SetTexture("_BlurTex", tmp1);
                    }
                    else
                    {
                        tmp1 = null;
                        mtlOutlineFont.SetTexture("_BlurTex", fontTexture);
                    }
                    mtlOutlineFont.SetVector("_FontColor", curFontInfo.textColor);
                    mtlOutlineFont.SetVector("_OutlineColor", curFontInfo.outlineColor);
                    mtlOutlineFont.SetTexture("_FontTex", fontTexture);
                    mtlOutlineFont.SetVector("_Transform", _Transform);

                    Graphics.Blit(fontTexture, temrt, mtlOutlineFont);

                    // The temporaries are released only after the final blit has read them.
                    RenderTexture.ReleaseTemporary(tmpBlur);
                    if (tmpBlur2 != null)
                    {
                        RenderTexture.ReleaseTemporary(tmpBlur2);
                    }
                }
                // The GUIText stays hidden until SetGUITextInfo enables it for the next caption.
                fontObj.GetComponent<GUIText>().enabled = false;
            }
        }
    }
}
