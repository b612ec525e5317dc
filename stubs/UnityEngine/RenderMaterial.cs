// Stand-in for the Unity engine: materials and shaders. A material keeps its properties by name;
// a shader is only a name.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors;
        readonly Dictionary<string, float> floats;
        readonly Dictionary<string, Texture> textures;
        readonly Dictionary<string, Vector2> offsets, scales;
        readonly HashSet<string> keywords, disabledPasses;

        public Material(Shader shader)
        {
            this.shader = shader;
            colors = new Dictionary<string, Color>(); floats = new Dictionary<string, float>();
            textures = new Dictionary<string, Texture>(); offsets = new Dictionary<string, Vector2>();
            scales = new Dictionary<string, Vector2>(); keywords = new HashSet<string>(); disabledPasses = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures); offsets = new Dictionary<string, Vector2>(source.offsets);
            scales = new Dictionary<string, Vector2>(source.scales); keywords = new HashSet<string>(source.keywords);
            disabledPasses = new HashSet<string>(source.disabledPasses);
            renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public Color color
        {
            get => colors.TryGetValue("_BaseColor", out var c) || colors.TryGetValue("_Color", out c) ? c : default;
            set { colors["_Color"] = value; colors["_BaseColor"] = value; }
        }

        public Texture mainTexture
        {
            get => textures.TryGetValue("_BaseMap", out var t) || textures.TryGetValue("_MainTex", out t) ? t : null;
            set { textures["_MainTex"] = value; textures["_BaseMap"] = value; }
        }

        public Vector2 mainTextureScale
        {
            get => scales.TryGetValue("_BaseMap", out var s) || scales.TryGetValue("_MainTex", out s) ? s : Vector2.one;
            set { scales["_MainTex"] = value; scales["_BaseMap"] = value; }
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName);
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        internal Shader(string name) { this.name = name; }

        // The engine's built-in shaders are always there, so any name gives a shader.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for an unknown name, while here a shader is made and
            // cached by name, and made anew once the cached one is destroyed.
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// Fixed at true in this stub, while Unity reports whether the shader can run on the
        /// current hardware.
        /// </summary>
        public bool isSupported => true;
    }
}
