// Stand-in for UnityEngine rendering (textures, sprites, materials, meshes, renderers, lights, gradients), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's textures, sprites, materials, meshes, renderers, gradients and curves as
    /// managed data with no GPU behind them. Textures keep their pixels in an array, and materials
    /// and property blocks keep values in dictionaries keyed by property name. Meshes hold real
    /// vertex and triangle arrays, with bounds and normals computed on the CPU. Renderer bounds
    /// come from the MeshFilter's mesh, and Primitives builds and caches the small meshes that
    /// CreatePrimitive uses.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        internal int widthField, heightField;
        public virtual int width { get => widthField; set => widthField = value; }
        public virtual int height { get => heightField; set => heightField = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public int anisoLevel { get; set; } = 1;
    }

    // Pixels live in a plain array (width x height, row 0 at the bottom); nothing reaches a GPU.
    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }
        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                return white;
            }
        }

        internal void Resize(int w, int h)
        {
            widthField = Math.Max(0, w);
            heightField = Math.Max(0, h);
            pixels = new Color[widthField * heightField];
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, unlike Unity, which clamps or repeats
        /// them according to the texture's wrap mode. For example, on a 4x4 texture GetPixel(5, 0)
        /// reads the pixel at (3, 0), where Unity with Repeat would read (1, 0).
        /// </summary>
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? Color.clear : pixels[Mathf.Clamp(y, 0, heightField - 1) * widthField + Mathf.Clamp(x, 0, widthField - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < widthField && y < heightField) pixels[y * widthField + x] = color; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Empty in this stub, unlike Unity, which copies pixels from the active render target into
        /// this texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG (IHDR) or JPEG (SOF) header; the pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored here, unlike Unity, which frees the CPU-side copy of the
            // pixels when it is true.
            if (tex == null || data == null) return false;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G'
                && data[12] == (byte)'I' && data[13] == (byte)'H' && data[14] == (byte)'D' && data[15] == (byte)'R')
            {
                int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                if (w <= 0 || h <= 0) return false;
                tex.Resize(w, h);
                return true;
            }
            if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        tex.Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                        return true;
                    }
                    i += 2 + len;
                }
            }
            tex.Resize(8, 8);
            return false;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { widthField = width; heightField = height; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always makes a new texture and ignores format and readWrite, unlike Unity, which hands
        /// out pooled textures in the requested format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Empty in this stub, unlike Unity, which draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: rect is outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // An unknown name makes a new shader here, unlike Unity, which returns null when no
            // shader has that name. A destroyed cached shader is replaced.
            if (!shaders.TryGetValue(name, out Shader s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    // Property store by name; HasProperty answers for the properties the material holds.
    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            props = new Dictionary<string, object>(source.props);
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => name != null && props.ContainsKey(name);
        private T Get<T>(string name, T fallback) => name != null && props.TryGetValue(name, out object v) && v is T t ? t : fallback;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetColor(string name, Color value) => props[name] = value;
        public Texture GetTexture(string name) { Texture t = Get<Texture>(name, null); return t ? t : null; }
        public void SetTexture(string name, Texture value) => props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => props[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void Clear() => props.Clear();
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        internal void CopyFrom(MaterialPropertyBlock other) { props.Clear(); foreach (var p in other.props) props[p.Key] = p.Value; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    // Real geometry: vertices, per-submesh triangles, normals, uvs, bounds and CombineMeshes.
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uv0 = new Vector2[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds boundsField;

        /// <summary>
        /// Fixed at 0 in this stub, while Unity reports the mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set
            {
                int[] t = (int[])(value ?? new int[0]).Clone();
                if (t.Any(i => i < 0 || i >= verts.Length)) throw new UnityException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                subMeshes = new List<int[]> { t };
                RecalculateBounds();
            }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (value >= 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }
        public Bounds bounds { get => boundsField; set => boundsField = value; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsField = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); boundsField = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyNormals = false, anyUv = false;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                anyNormals |= m.norms.Length > 0; anyUv |= m.uv0.Length > 0;
            }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int offset = v.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m.verts[i]));
                    if (anyNormals) n.Add(i < m.norms.Length ? mat.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    if (anyUv) u.Add(i < m.uv0.Length ? m.uv0[i] : Vector2.zero);
                }
                int index = Mathf.Clamp(ci.subMeshIndex, 0, m.subMeshes.Count - 1);
                int[] tris = m.subMeshes[index].Select(t => t + offset).ToArray();
                if (mergeSubMeshes) merged.AddRange(tris);
                else subs.Add(tris);
            }
            verts = v.ToArray(); norms = n.ToArray(); uv0 = u.ToArray();
            subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        private Mesh meshInstance;
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get
            {
                if (meshInstance && sharedMesh == meshInstance) return meshInstance;
                if (!sharedMesh) return sharedMesh = meshInstance = new Mesh();
                meshInstance = Object.Instantiate(sharedMesh);
                meshInstance.name = sharedMesh.name + " Instance";
                return sharedMesh = meshInstance;
            }
            set => sharedMesh = meshInstance = value;
        }
    }

    // Renderer materials: sharedMaterials is the stored array (handed out as a copy); material(s)
    // clone the shared ones once, as Unity's per-renderer instances do.
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;
        private MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        internal virtual Bounds LocalBounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m ? m.bounds : new Bounds(); } }

        // World-space box around the eight transformed corners of the local bounds.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = local.extents, c = local.center;
                var world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { shared = shared.Length == 0 ? new Material[1] : (Material[])shared.Clone(); shared[0] = value; instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public Material material
        {
            get { Instance(); return shared.Length > 0 ? shared[0] : null; }
            set { sharedMaterial = value; instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])shared.Clone(); }
            set { sharedMaterials = value; instanced = true; }
        }
        private void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < shared.Length; i++)
                if (shared[i]) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (block != null) properties.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { block = null; return; } block = new MaterialPropertyBlock(); block.CopyFrom(properties); }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds => localBounds;
        public float GetBlendShapeWeight(int index) => blendShapeWeights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blendShapeWeights[index] = value;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; }
    }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public enum LightType { Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Projector : Behaviour
    {
        public Material material { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Always returns zero in this stub, unlike Unity, which projects the point through the
        /// camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => Vector3.zero;
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] colorKeysField = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphaKeysField = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colorKeysField.Clone(); set => colorKeysField = Sorted(value); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphaKeysField.Clone(); set => alphaKeysField = SortedA(value); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        private static GradientColorKey[] Sorted(GradientColorKey[] k) => (k ?? new GradientColorKey[0]).OrderBy(x => x.time).ToArray();
        private static GradientAlphaKey[] SortedA(GradientAlphaKey[] k) => (k ?? new GradientAlphaKey[0]).OrderBy(x => x.time).ToArray();
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            float a = 1f;
            if (colorKeysField.Length > 0) c = Sample(colorKeysField.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            if (alphaKeysField.Length > 0) a = Sample(alphaKeysField.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x;
            return new Color(c.r, c.g, c.b, a);
        }
        private Vector4 Sample((float time, Vector4 value)[] keys, float t)
        {
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    if (mode == GradientMode.Fixed) return keys[i].value;
                    float span = keys[i].time - keys[i - 1].time;
                    return Vector4.Lerp(keys[i - 1].value, keys[i].value, span > 0f ? (t - keys[i - 1].time) / span : 1f);
                }
            return keys[keys.Length - 1].value;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Piecewise-linear between keys.
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        /// <summary>
        /// Unity evaluates curves as Hermite splines using each key's tangents. This Keyframe has
        /// no tangents, so values between keys are straight-line blends: keys (0,0) and (2,4) give
        /// 2 at time 1.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    float span = keys[i].time - keys[i - 1].time;
                    return Mathf.LerpUnclamped(keys[i - 1].value, keys[i].value, span > 0f ? (time - keys[i - 1].time) / span : 1f);
                }
            return keys[keys.Length - 1].value;
        }
    }

    // The cube, sphere, cylinder ... that CreatePrimitive builds: a small real mesh with one submesh.
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshFor(type); break;
            }
            return go;
        }

        private static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m) return m;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int i = verts.Count;
                verts.AddRange(new[] { a, b, c, d });
                tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    {
                        const float h = 0.5f;
                        Quad(new Vector3(-h, -h, h), new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h));
                        Quad(new Vector3(h, -h, -h), new Vector3(-h, -h, -h), new Vector3(-h, h, -h), new Vector3(h, h, -h));
                        Quad(new Vector3(-h, h, h), new Vector3(h, h, h), new Vector3(h, h, -h), new Vector3(-h, h, -h));
                        Quad(new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, -h, h), new Vector3(-h, -h, h));
                        Quad(new Vector3(h, -h, h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(h, h, h));
                        Quad(new Vector3(-h, -h, -h), new Vector3(-h, -h, h), new Vector3(-h, h, h), new Vector3(-h, h, -h));
                        break;
                    }
                case PrimitiveType.Plane:
                    Quad(new Vector3(-5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f), new Vector3(5f, 0f, -5f));
                    break;
                case PrimitiveType.Quad:
                    Quad(new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f));
                    break;
                default:
                    {
                        // Sphere (radius 0.5), capsule and cylinder (height 2, radius 0.5) as lat/long bands.
                        const int rings = 8, segments = 12;
                        for (int r = 0; r <= rings; r++)
                        {
                            float v = (float)r / rings;
                            float y, radius;
                            if (type == PrimitiveType.Sphere) { float a = Mathf.PI * v; y = -0.5f * Mathf.Cos(a); radius = 0.5f * Mathf.Sin(a); }
                            else if (type == PrimitiveType.Cylinder) { y = Mathf.Lerp(-1f, 1f, v); radius = r == 0 || r == rings ? 0f : 0.5f; }
                            else { float a = Mathf.PI * v; y = -0.5f * Mathf.Cos(a) + (v < 0.5f ? -0.5f : 0.5f); radius = 0.5f * Mathf.Sin(a); }
                            for (int s = 0; s <= segments; s++)
                            {
                                float phi = 2f * Mathf.PI * s / segments;
                                verts.Add(new Vector3(radius * Mathf.Cos(phi), y, radius * Mathf.Sin(phi)));
                            }
                        }
                        for (int r = 0; r < rings; r++)
                            for (int s = 0; s < segments; s++)
                            {
                                int a = r * (segments + 1) + s, b = a + segments + 1;
                                tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                            }
                        break;
                    }
            }
            m = new Mesh { name = type.ToString(), vertices = verts.ToArray() };
            m.triangles = tris.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            meshes[type] = m;
            return m;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
