// Stand-in for meshes, shaders, materials, textures, sprites, asset bundles and renderers (engine): they keep what is set; nothing draws.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UmaChibi.Tests")]

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using StbImageSharp;

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public class Mesh : Object
    {
        [Serializable]
        internal sealed class BlendShapeFrame
        {
            internal string name; internal float weight; internal Vector3[] deltaVertices, deltaNormals, deltaTangents;
        }
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        Color32[] _colors32 = new Color32[0];
        int[] _triangles = new int[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        Bounds _bounds;
        internal List<BlendShapeFrame> blendShapes = new List<BlendShapeFrame>();

        public Mesh() { }
        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        public Vector3[] vertices { get { return Copy(_vertices); } set { _vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(_normals); } set { _normals = Copy(value); } }
        public Vector2[] uv { get { return Copy(_uv); } set { _uv = Copy(value); } }
        public Color[] colors { internal get { return Copy(_colors); } set { _colors = Copy(value); } }
        public Color32[] colors32 { internal get { return Copy(_colors32); } set { _colors32 = Copy(value); } }
        public int[] triangles { internal get { return Copy(_triangles); } set { _triangles = Copy(value); } }
        public BoneWeight[] boneWeights { internal get { return Copy(_boneWeights); } set { _boneWeights = Copy(value); } }
        public Matrix4x4[] bindposes { get { return Copy(_bindposes); } set { _bindposes = Copy(value); } }
        public Bounds bounds { get { return _bounds; } set { _bounds = value; } }
        internal int vertexCount { get { return _vertices.Length; } }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            _bounds = b;
        }

        public int blendShapeCount { get { return blendShapes.Select(f => f.name).Distinct().Count(); } }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertexCount
                || deltaNormals != null && deltaNormals.Length != vertexCount || deltaTangents != null && deltaTangents.Length != vertexCount)
                throw new ArgumentException("Blend shape frame arrays must match the vertex count");
            blendShapes.Add(new BlendShapeFrame { name = shapeName, weight = frameWeight, deltaVertices = Copy(deltaVertices),
                deltaNormals = deltaNormals == null ? null : Copy(deltaNormals), deltaTangents = deltaTangents == null ? null : Copy(deltaTangents) });
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        const string MiniSurface = "UmaChibi/MiniSurface", MiniCharaPrefix = "Gallop/3D/Chara/MiniChara";
        internal readonly HashSet<string> properties;
        internal readonly int queue;

        static Shader()
        {
            string[] std = { "_MainTex", "_Color", "_Metallic", "_Glossiness", "_SpecularHighlights", "_GlossyReflections",
                "_EmissionMap", "_EmissionColor", "_Mode", "_BlendOp", "_SrcBlend", "_DstBlend", "_ZWrite" };
            string[] particles = { "_MainTex", "_Color", "_LightingEnabled", "_ColorMode", "_FlipbookMode", "_SoftParticlesEnabled",
                "_CameraFadingEnabled", "_DistortionEnabled", "_EmissionEnabled", "_Cull", "_Mode", "_BlendOp", "_SrcBlend", "_DstBlend", "_ZWrite" };
            foreach (var s in new[] {
                new Shader("Standard", 2000, std),
                new Shader("Unlit/Texture", 2000, new[] { "_MainTex" }),
                new Shader("Unlit/Transparent", 3000, new[] { "_MainTex" }),
                new Shader("Particles/Standard Unlit", 2000, particles),
                new Shader("Legacy Shaders/Diffuse", 2000, new[] { "_MainTex", "_Color" }),
                new Shader("Legacy Shaders/Transparent/Diffuse", 3000, new[] { "_MainTex", "_Color" }) })
                builtIn.Add(s.name, s);
        }

        Shader(string shaderName, int renderQueue, IEnumerable<string> props)
        {
            name = shaderName; queue = renderQueue; properties = new HashSet<string>(props);
        }

        /// <summary>
        /// Looks up only the six names registered in the static constructor and returns null for
        /// any other name, unlike Unity, which finds any shader included in the build; shader names
        /// from a bundle are reached only through AssetBundle.LoadAsset.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            return name != null && builtIn.TryGetValue(name, out s) ? s : null;
        }

        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported { get { return true; } }

        internal static bool Supported(string shaderName)
        {
            return shaderName != null && (builtIn.ContainsKey(shaderName) || shaderName == MiniSurface
                || shaderName.StartsWith(MiniCharaPrefix, StringComparison.Ordinal));
        }

        // A new Shader object for an asset bundle line; null when the name is not a supported shader.
        internal static Shader FromBundle(string shaderName)
        {
            if (!Supported(shaderName)) return null;
            Shader b;
            if (builtIn.TryGetValue(shaderName, out b)) return new Shader(shaderName, b.queue, b.properties);
            if (shaderName == MiniSurface)
                return new Shader(shaderName, 2000, new[] { "_MainTex", "_Color", "_CharaColor", "_StageStrength", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" });
            return new Shader(shaderName, 2000, new[] { "_MainTex", "_Color" });
        }
    }

    public class Material : Object
    {
        Shader _shader;
        int _renderQueue = -1;
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException("shader");
            _shader = shader;
        }

        public Shader shader { get { return _shader; } }
        public Texture mainTexture { internal get { return GetTextureValue("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public int renderQueue { get { return _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.queue : 2000; } set { _renderQueue = value; } }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { internal get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string name) { return _shader != null && name != null && _shader.properties.Contains(name); }
        public void SetInt(string name, int value) { floats[name] = value; }
        public void SetFloat(string name, float value) { floats[name] = value; }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public void SetOverrideTag(string tag, string val) { tags[tag] = val; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        internal float GetFloatValue(string name) { float v; return floats.TryGetValue(name, out v) ? v : 0f; }
        internal int GetIntValue(string name) { return (int)GetFloatValue(name); }
        internal Color GetColorValue(string name) { Color v; return colors.TryGetValue(name, out v) ? v : default(Color); }
        internal Texture GetTextureValue(string name) { Texture v; return textures.TryGetValue(name, out v) ? v : null; }
        internal string GetTag(string tag) { string v; return tags.TryGetValue(tag, out v) ? v : null; }
        internal bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public class Texture : Object
    {
        internal Texture() { }
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored, and the buffer is always four bytes per
        /// pixel with no mip levels, unlike Unity, which allocates storage for the given format and
        /// mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive");
            this.width = width; this.height = height;
            pixels = new byte[width * height * 4];
        }

        public TextureWrapMode wrapMode { internal get; set; }
        public FilterMode filterMode { internal get; set; } = FilterMode.Bilinear;
    }

    public static class ImageConversion
    {
        // PNG and JPEG, as the engine accepts; anything else, or bytes that don't decode, leave the texture as it was.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored, so the decoded pixels stay in the texture, unlike Unity,
            // which drops the CPU copy when it is true.
            if (tex == null || data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0 || img.Data == null) return false;
            tex.width = img.Width; tex.height = img.Height; tex.pixels = img.Data;
            return true;
        }
    }

    public class Sprite : Object
    {
        internal Texture2D texture; internal Rect rect; internal Vector2 pivot; internal float pixelsPerUnit;
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class AssetBundle : Object
    {
        List<string> paths = new List<string>();
        List<Shader> assets = new List<Shader>();
        AssetBundle() { }

        // The stand-in's bundle is UTF-8 text, one asset a line: "<asset path>\t<shader name>", each a supported shader.
        public static AssetBundle LoadFromFile(string path)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)); }
            catch (Exception) { return null; }
            var lines = new List<string[]>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                var parts = line.Split('\t');
                if (parts.Length != 2 || parts[0].Length == 0 || !Shader.Supported(parts[1])
                    || line.Any(c => char.IsControl(c) && c != '\t')) return null;
                lines.Add(parts);
            }
            if (lines.Count == 0) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var p in lines) { bundle.paths.Add(p[0].ToLowerInvariant()); bundle.assets.Add(Shader.FromBundle(p[1])); }
            return bundle;
        }

        public string[] GetAllAssetNames() { return paths.ToArray(); }

        public T LoadAsset<T>(string name) where T : Object
        {
            int i = name == null ? -1 : paths.FindIndex(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? null : assets[i] as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in assets) if (a != null) DestroyNow(a);
            paths.Clear(); assets.Clear();
            DestroyNow(this);
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
        public Material sharedMaterial
        {
            internal get { return materials.Length > 0 ? materials[0] : null; }
            set { if (materials.Length == 0) materials = new[] { value }; else materials[0] = value; }
        }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        List<float> blendShapeWeights = new List<float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get { return (Transform[])_bones.Clone(); } set { _bones = value == null ? new Transform[0] : (Transform[])value.Clone(); } }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { internal get; set; }
        /// <summary>
        /// Any non-negative index is accepted and the list grows to reach it, unlike Unity, which
        /// rejects an index not below the blend shape count of sharedMesh.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            while (blendShapeWeights.Count <= index) blendShapeWeights.Add(0f);
            blendShapeWeights[index] = value;
        }
        internal float GetBlendShapeWeight(int index) { return index >= 0 && index < blendShapeWeights.Count ? blendShapeWeights[index] : 0f; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
