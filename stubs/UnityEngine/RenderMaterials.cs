// Stand-in for Unity's UnityEngine.Shader, Material and MaterialPropertyBlock (the engine is not available here): shaders by name with stable property ids and global values; materials keep their properties and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();

        // What the built-in shaders the project looks up declare (queue and properties, as in their sources).
        static readonly Dictionary<string, (int queue, string properties)> builtIn = new Dictionary<string, (int, string)>
        {
            ["Standard"] = (2000, "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _Metallic _MetallicGlossMap _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite"),
            ["UI/Default"] = (3000, "_MainTex _Color _StencilComp _Stencil _StencilOp _StencilWriteMask _StencilReadMask _ColorMask _UseUIAlphaClip"),
            ["Sprites/Default"] = (3000, "_MainTex _Color _RendererColor _Flip _AlphaTex _EnableExternalAlpha"),
            ["Hidden/Internal-Colored"] = (3000, "_Color _SrcBlend _DstBlend _ZWrite _ZTest _Cull _ZBias"),
            ["Legacy Shaders/Particles/Alpha Blended"] = (3000, "_TintColor _MainTex _InvFade"),
            ["Legacy Shaders/Particles/Additive"] = (3000, "_TintColor _MainTex _InvFade"),
        };

        public readonly HashSet<string> declaredProperties = new HashSet<string>();
        /// <summary>
        /// This is always true here. In Unity it is false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (shaders.TryGetValue(name, out var found) && found != null) return found;
            // Unity's Shader.Find returns null for a name that has no shader. Here any non-empty
            // name yields a shader, cached so later calls return the same object. Names outside
            // the table above declare no properties and keep queue 2000.
            var shader = new Shader { name = name };
            if (builtIn.TryGetValue(name, out var info))
            {
                shader.renderQueue = info.queue;
                shader.declaredProperties.UnionWith(info.properties.Split(' '));
            }
            return shaders[name] = shader;
        }

        /// <summary>
        /// Ids are handed out consecutively from 1, in the order names are first seen, and the same
        /// name always gets the same id. IDToName below reverses this and has no public Unity
        /// counterpart.
        /// </summary>
        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            if (ids.TryGetValue(name, out int id)) return id;
            idNames.Add(name);
            return ids[name] = idNames.Count;
        }

        public static string IDToName(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : null;

        public static void SetGlobalColor(int nameID, Color value) => globalVectors[nameID] = value;
        public static Color GetGlobalColor(int nameID) => globalVectors.TryGetValue(nameID, out var v) ? new Color(v.x, v.y, v.z, v.w) : default;
        public static void SetGlobalVector(int nameID, Vector4 value) => globalVectors[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => globalVectors.TryGetValue(nameID, out var v) ? v : default;
        public static void SetGlobalTexture(int nameID, Texture value) => globalTextures[nameID] = value;
        public static Texture GetGlobalTexture(int nameID) => globalTextures.TryGetValue(nameID, out var t) ? t : null;
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);

        // Stand-in only: forget global values and keywords (shaders and property ids stay, as assets do).
        public static void ResetGlobals()
        {
            globalVectors.Clear();
            globalTextures.Clear();
            globalKeywords.Clear();
        }
    }

    public partial class Material : Object
    {
        public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector2> textureOffsets = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, Vector2> textureScales = new Dictionary<int, Vector2>();
        public readonly HashSet<string> keywords = new HashSet<string>();
        int _renderQueue = -1;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000; set => _renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void CopyPropertiesFromMaterial(Material source)
        {
            Copy(source.floats, floats);
            Copy(source.vectors, vectors);
            Copy(source.textures, textures);
            Copy(source.textureOffsets, textureOffsets);
            Copy(source.textureScales, textureScales);
            keywords.Clear();
            keywords.UnionWith(source.keywords);
            _renderQueue = source._renderQueue;
        }

        static void Copy<T>(Dictionary<int, T> from, Dictionary<int, T> to)
        {
            to.Clear();
            foreach (var pair in from) to[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Unity's HasProperty asks only the shader. Here a value already set on the material also
        /// counts, even when the shader does not declare that property.
        /// </summary>
        public bool HasProperty(int nameID) =>
            floats.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID) ||
            (shader != null && Shader.IDToName(nameID) is string n && shader.declaredProperties.Contains(n));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float v) ? v : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(int nameID, Color value) => vectors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => vectors.TryGetValue(nameID, out var v) ? new Color(v.x, v.y, v.z, v.w) : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTextureOffset(string name, Vector2 value) => textureOffsets[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(string name, Vector2 value) => textureScales[Shader.PropertyToID(name)] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        public readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public void Clear() { vectors.Clear(); textures.Clear(); }
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
    }
}
