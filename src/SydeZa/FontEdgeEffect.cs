/*
 * Applies the same erosion-and-outline compositing as FontEdgeCreator's second pass to this
 * camera's whole frame on every render, with width and colours taken from the public fields.
 */
using UnityEngine;

namespace SydeZa
{
    public class FontEdgeEffect : MonoBehaviour
    {
        public Material mtlErosion;
        public Material mtlOutlineFont;
        /// <summary>
        /// This is the number of erosion passes; 0 or less skips erosion and uses the unmodified
        /// frame as _BlurTex.
        /// </summary>
        public int _OutlineWidth = 2;
        public Color _ForeColor = Color.white;
        public Color _EdgeColor = Color.black;

        public Vector4 _Transform = new Vector4(0, 0, 1, 1);

        // Use this for initialization
        void Start()
        {
            mtlErosion = new Material(Shader.Find("Custom/Erosion"));
            mtlOutlineFont = new Material(Shader.Find("Custom/FontOutline"));
        }

        void OnRenderImage(RenderTexture src, RenderTexture dest)
        {
            // This is rebuilt each frame to (0,0,1,1), overwriting whatever _Transform held
            // before.
            Vector4 transform = Vector4.zero;
            transform.z = 1;
            transform.w = 1;
            transform.y = (1 - transform.w) * 0.5f;
            _Transform = transform;

            mtlErosion.SetFloat("_OffsetX", 1.0f / src.width);
            mtlErosion.SetFloat("_OffsetY", 1.0f / src.height);
            // The temporaries are taken each frame and released after the final blit; the second
            // one is taken only when two or more passes are needed.
            RenderTexture tmpBlur = RenderTexture.GetTemporary(src.width, src.height);
            RenderTexture tmpBlur2 = null;
            RenderTexture tmp1 = tmpBlur;
            RenderTexture source = src;
            int outline = _OutlineWidth;
            if (outline > 0)
            {
                Graphics.Blit(source, tmp1, mtlErosion);
                if (outline >= 2)
                {
                    tmpBlur2 = RenderTexture.GetTemporary(src.width, src.height);
                    RenderTexture tmp2 = tmpBlur2;
                    // The loop alternates the two temporaries so tmp1 always names the latest
                    // result; for a width of 2, the passes go src to tmpBlur, then tmpBlur to
                    // tmpBlur2.
                    for (int i = 1; i != outline; ++i)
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
                mtlOutlineFont.SetTexture("_BlurTex", src);
            }
            mtlOutlineFont.SetVector("_FontColor", _ForeColor);
            mtlOutlineFont.SetVector("_OutlineColor", _EdgeColor);
            mtlOutlineFont.SetTexture("_FontTex", src);
            mtlOutlineFont.SetVector("_Transform", _Transform);

            // The source frame supplies both _FontTex and the blit input, and the composite goes
            // straight to dest.
            Graphics.Blit(src, dest, mtlOutlineFont);

            RenderTexture.ReleaseTemporary(tmpBlur);
            if (tmpBlur2 != null)
            {
                RenderTexture.ReleaseTemporary(tmpBlur2);
            }
        }
    }
}
