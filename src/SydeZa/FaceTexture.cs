/*
 * Loads face-expression texture sets, from a byte array or a FaceTextureHolder, into a
 * FaceTexture, which then swaps textures on a character's materials when given an expression tag.
 * A FaceTexture keeps one map from expression key to texture name and another from texture name to
 * Texture2D. Apply builds a key from the object name and the tag, resolves it through both maps,
 * and assigns the base, mouth and eye textures. Materials are gathered, and the clear fallback
 * texture is created, only on the first tag that parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SydeZa
{

    /// <summary>
    /// 表情テクスチャファイル.
    /// </summary>
    public class FaceTexMapFile
    {
        public FaceTexMapFile()
        {
        }

        /// <summary>
        /// 表情テクスチャ情報の 読み込み.
        /// </summary>
        public FaceTexture Load(byte[] data)
        {
            // Reads in order: the material name, an Int32 count of (expression key, texture name)
            // string pairs, an Int32 texture count, that many texture names, and then, per
            // texture, an Int32 byte length followed by the image bytes. Strings use
            // BinaryReader's length-prefixed format, and truncated data throws
            // EndOfStreamException.
            MemoryStream m = new MemoryStream(data);
            BinaryReader br = new BinaryReader(m);

            FaceTexture fp = new FaceTexture();

            //マテリアル名読み込み
            fp.TargetMaterialName = br.ReadString();

            //表情名
            int num = br.ReadInt32();
            List<string> Texname = new List<string>();
            for (int j = 0; j < num; j++)
            {
                //表情に対応する名前
                string fpname = br.ReadString();
                string texname = br.ReadString();
                // Indexer assignment, so a repeated expression key keeps its last texture name.
                fp.FaceToTexNames[fpname] = texname;
                Texname.Add(texname);
            }

            //テクスチャ名
            int texnum = br.ReadInt32();
            List<string> TextureNameList = new List<string>();
            for (int j = 0; j < texnum; j++)
            {
                TextureNameList.Add(br.ReadString());
            }

            //テクスチャ読み込み
            List<Texture2D> textures = new List<Texture2D>();
            for (int j = 0; j < texnum; j++)
            {
                int size = br.ReadInt32();
                Texture2D tex = new Texture2D(1, 1);
                // LoadImage replaces the 1x1 contents and size with the decoded PNG or JPG image.
                tex.LoadImage(br.ReadBytes(size));
                textures.Add(tex);
            }

            // Names and images are paired by position: the j-th name read maps to the j-th image.
            for (int j = 0; j < texnum; j++)
            {
                fp.TextureData[TextureNameList[j]] = textures[j];
            }

            m.Close();
            br.Close();

            return fp;
        }

        /// <summary>
        /// 表情テクスチャ情報の 読み込み.
        /// </summary>
        public FaceTexture Load(FaceTextureHolder holder)
        {
            // Gives the same result as the byte loader. FaceName and TextureName are parallel
            // arrays walked by FaceName's length, and textures are paired by position with
            // TextureNameList, which must have at least TextureList.Length entries.
            FaceTexture fp = new FaceTexture();

            //マテリアル名読み込み
            fp.TargetMaterialName = holder.FaceTarget;

            //表情名
            int num = holder.FaceName.Length;
            List<string> Texname = new List<string>();
            for (int j = 0; j < num; j++)
            {
                //表情に対応する名前
                string fpname = holder.FaceName[j];
                string texname = holder.TextureName[j];
                fp.FaceToTexNames[fpname] = texname;
                Texname.Add(texname);
            }

            //テクスチャ名
            int texnum = holder.TextureList.Length;
            List<string> TextureNameList = new List<string>();

            foreach (string st in holder.TextureNameList)
            {
                TextureNameList.Add(st);
            }

            //テクスチャ読み込み
            List<Texture2D> textures = new List<Texture2D>();
            for (int j = 0; j < texnum; j++)
            {
                textures.Add(holder.TextureList[j]);
            }

            for (int j = 0; j < texnum; j++)
            {
                fp.TextureData[TextureNameList[j]] = textures[j];
            }

            return fp;
        }
    }

    /// <summary>
    /// 表情テクスチャの情報
    /// </summary>
    public class FaceTexture
    {
        const string eBase = "base";
        const string eCategory = "category";
        const string eEyeOpen = "eye_open";
        const string eEyeClose = "eye_close";
        const string eEyeUp = "eye_up";
        const string eEyeDown = "eye_down";
        const string eEyeLeft = "eye_left";
        const string eEyeRight = "eye_right";
        const string eMouthClose = "mouth_close";
        const string eMouthA = "mouth_a";
        const string eMouthI = "mouth_i";
        const string eMouthU = "mouth_u";
        const string eMouthE = "mouth_e";
        const string eMouthO = "mouth_o";

        const string jEyeOpen = "開";
        const string jEyeClose = "閉";
        const string jEyeUp = "上";
        const string jEyeDown = "下";
        const string jEyeLeft = "左";
        const string jEyeRight = "右";

        /// <summary>
        /// The close token is the same character for eye and mouth, which works because the two use
        /// separate dictionaries.
        /// </summary>
        const string jMouthClose = "閉";
        const string jMouthA = "ア";
        const string jMouthI = "イ";
        const string jMouthU = "ウ";
        const string jMouthE = "エ";
        const string jMouthO = "オ";

        public string TargetMaterialName;

        private Dictionary<string, string> dicJpToEnEye = new Dictionary<string, string>();
        private Dictionary<string, string> dicJpToEnMouth = new Dictionary<string, string>();

        public Dictionary<string, string> FaceToTexNames = new Dictionary<string, string>();
        public Dictionary<string, Texture2D> TextureData = new Dictionary<string, Texture2D>();
        private Texture2D texClear;

        public List<Material> TargetMaterial = new List<Material>();

        /// <summary>
        /// Setup runs once, on the first tag that parses, because it needs the GameObject passed to
        /// Apply.
        /// </summary>
        private bool isFirstSet = true;

        /// <summary>
        /// Last tag applied; an identical tag is skipped, and the value changes only after a
        /// successful parse.
        /// </summary>
        private string prevTag = string.Empty;

        public FaceTexture()
        {
            dicJpToEnEye.Add(jEyeOpen, eEyeOpen);
            dicJpToEnEye.Add(jEyeClose, eEyeClose);
            dicJpToEnEye.Add(jEyeUp, eEyeUp);
            dicJpToEnEye.Add(jEyeDown, eEyeDown);
            dicJpToEnEye.Add(jEyeLeft, eEyeLeft);
            dicJpToEnEye.Add(jEyeRight, eEyeRight);

            dicJpToEnMouth.Add(jMouthClose, eMouthClose);
            dicJpToEnMouth.Add(jMouthA, eMouthA);
            dicJpToEnMouth.Add(jMouthI, eMouthI);
            dicJpToEnMouth.Add(jMouthU, eMouthU);
            dicJpToEnMouth.Add(jMouthE, eMouthE);
            dicJpToEnMouth.Add(jMouthO, eMouthO);
        }

        private void Setup(GameObject o)
        {
            //メインテクスチャ検索
            SetupMaterial(o);
            // A 1x1 fully transparent RGBA32 texture without mipmaps, used for the mouth and eye
            // slots when no texture is found; Apply uploads the pixel.
            texClear = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
            texClear.SetPixel(0,0, Color.clear);
            texClear.Apply();
        }

        /// <summary>
        /// Walks o and all its descendants recursively, collecting every shared material named
        /// TargetMaterialName and switching it to the named toon shader. Because shared materials
        /// are edited, other renderers using them change too, and a material on several renderers
        /// is added once per renderer.
        /// </summary>
        private void SetupMaterial(GameObject o)
        {
            //マテリアル取得
            Renderer[] rs = o.GetComponents<Renderer>();
            if (rs != null)
            {
                foreach (Renderer r in rs)
                {
                    //マテリアル
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m.name == TargetMaterialName)
                        {
                            TargetMaterial.Add(m);
                            m.shader = Shader.Find("Toon/Normal Outline 3Tex");
                        }
                    }
                }
            }

            //子要素を辿る
            for (int i = 0; i < o.transform.childCount; i++)
            {
                SetupMaterial(o.transform.GetChild(i).gameObject);
            }
        }

        private string FindFrontAndBack(string front, string back, Dictionary<string, string> dic)
        {
            // Returns the value of the first key with both the prefix and the suffix, in
            // dictionary enumeration order, or null if none matches.
            foreach (var kvp in dic)
            {
                string key = kvp.Key;
                if (key.StartsWith(front, StringComparison.Ordinal) && key.EndsWith(back, StringComparison.Ordinal))
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// TAGに対応した表情を適用します.
        /// </summary>
        public void Apply(string tag,GameObject o)
        {
            //タグが無い場合は何もしない.
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            //タグが異なるか確認
            if(tag!=prevTag)
            {
                //タグをパース
                string[] spl = tag.Split('>');
                // Tags split on '>' need at least four parts: two name parts, an eye token and a
                // mouth token. Shorter tags do nothing and are not remembered, so they are parsed
                // again on the next call.
                if (spl.Length >= 4)
                {
                    //眼
                    string prefix = o.name + "_face_" + spl[0] + "_" + spl[1] + "_";
                    // For object "Obj" and tag "a>b>開>ア" the keys are "Obj_face_a_b_eye_open",
                    // "Obj_face_a_b_mouth_a" and "Obj_face_a_b_base". An eye or mouth token
                    // missing from the dictionaries throws KeyNotFoundException.
                    string eyeName = prefix + dicJpToEnEye[spl[2]];
                    string eye = null;
                    // If the exact key is missing, any key starting with "Obj_face_" and ending
                    // with "_b_eye_open" is accepted, so the first tag part may differ.
                    if (FaceToTexNames.ContainsKey(eyeName))
                    {
                        eye = FaceToTexNames[eyeName];
                    }
                    else
                    {
                        //カテゴリを抜いた名称を検索する.
                        eye = FindFrontAndBack(o.name + "_face_", "_" + spl[1] + "_" + dicJpToEnEye[spl[2]], FaceToTexNames);
                    }

                    //口
                    string mouthName = prefix + dicJpToEnMouth[spl[3]];
                    string mouth = null;
                    if (FaceToTexNames.ContainsKey(mouthName))
                    {
                        mouth = FaceToTexNames[mouthName];
                    }
                    else
                    {
                        //カテゴリを抜いた名称を検索する.
                        mouth = FindFrontAndBack(o.name + "_face_", "_" + spl[1] + "_" + dicJpToEnMouth[spl[3]], FaceToTexNames);
                    }

                    //あれば変更する.
                    string baseName = prefix + eBase;
                    string faceBase = null;
                    if (FaceToTexNames.ContainsKey(baseName))
                    {
                        faceBase = FaceToTexNames[baseName];
                    }
                    else
                    {
                        //カテゴリを抜いた名称を検索する.
                        faceBase = FindFrontAndBack(o.name + "_face_", "_" + spl[1] + "_base", FaceToTexNames);
                    }

                    //最初だけ取得.
                    if (isFirstSet)
                    {
                        Setup(o);
                        isFirstSet = false;
                    }

                    //対象のマテリアルに対して適用
                    foreach (Material m in TargetMaterial)
                    {
                        // A missing base keeps the material's current main texture, while a
                        // missing mouth or eye texture is replaced by the clear texture, which
                        // hides the previous one.
                        if (faceBase != null && TextureData.ContainsKey(faceBase))
                        {
                            m.mainTexture = TextureData[faceBase];
                        }

                        if (null!=mouth && TextureData.ContainsKey(mouth))
                        {
                            m.SetTexture("_SubTex1", TextureData[mouth]);
                        }
                        else
                        {
                            m.SetTexture("_SubTex1", texClear);
                        }

                        if ((null != eye) && TextureData.ContainsKey(eye))
                        {
                            m.SetTexture("_SubTex2", TextureData[eye]);
                        }
                        else
                        {
                            m.SetTexture("_SubTex2", texClear);
                        }
                    }

                    //前回の記録を更新
                    prevTag = tag;
                }
            }
        }
    }
}
