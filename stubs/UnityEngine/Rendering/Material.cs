// Stand-in for the Unity engine: a shader with its property values (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        void SetColor(string propertyName, Color color)
        {
            colors[propertyName] = color;
        }

        Color GetColor(string propertyName)
        {
            Color c;
            return colors.TryGetValue(propertyName, out c) ? c : new Color(1f, 1f, 1f, 1f);
        }

        public void SetFloat(string propertyName, float value)
        {
            floats[propertyName] = value;
        }

        public void SetVector(string propertyName, Vector4 vector)
        {
            vectors[propertyName] = vector;
        }

        public void SetTexture(string propertyName, Texture texture)
        {
            textures[propertyName] = texture;
        }

        Texture GetTexture(string propertyName)
        {
            Texture t;
            return textures.TryGetValue(propertyName, out t) ? t : null;
        }

        internal override Object CloneAsset()
        {
            var copy = new Material(shader);
            copy.colors = new Dictionary<string, Color>(colors);
            copy.floats = new Dictionary<string, float>(floats);
            copy.vectors = new Dictionary<string, Vector4>(vectors);
            copy.textures = new Dictionary<string, Texture>(textures);
            copy.name = name;
            return copy;
        }
    }
}
