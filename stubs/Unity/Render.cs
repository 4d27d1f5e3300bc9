// Stand-in for the Unity engine's rendering types. Mesh data and bounds, materials with their
// properties and keywords, property blocks, textures with a mip chain, render textures and
// blits, and PNG loading are real. Nothing is drawn: a renderer is visible while it is enabled
// and active; lights, cameras, shaders (a name) and post-processing are plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertices_ = new Vector3[0], normals_ = new Vector3[0];
        private Vector2[] uv_ = new Vector2[0], uv2_ = new Vector2[0];
        private Color[] colors_ = new Color[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Bounds bounds;
        public bool isReadable = true;

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(vertices_); set => vertices_ = Copy(value); }
        public Vector3[] normals { get => Copy(normals_); set => normals_ = Copy(value); }
        public Vector2[] uv { get => Copy(uv_); set => uv_ = Copy(value); }
        public Vector2[] uv2 { get => Copy(uv2_); set => uv2_ = Copy(value); }
        public Color[] colors { get => Copy(colors_); set => colors_ = Copy(value); }
        public int vertexCount => vertices_.Length;
        public int subMeshCount => subMeshes.Count;
        /// <summary>
        /// The setter rebuilds bounds as Unity's does, but it doesn't check the indices against
        /// vertexCount. Unity rejects with an error any triangles that point past the vertex array.
        /// </summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int sub) => Copy(subMeshes[sub]);
        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices_[0], max = vertices_[0];
            foreach (Vector3 v in vertices_) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices_.Length];
            foreach (int[] s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(vertices_[s[i + 1]] - vertices_[s[i]], vertices_[s[i + 2]] - vertices_[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            normals_ = n.Select(v => v.normalized).ToArray();
        }
        // tangents only matter to drawing, which the stand-in doesn't do
        public void RecalculateTangents() { }
        // a hint to the drawing, which the stand-in doesn't do
        public void MarkDynamic() { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        private static readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>
        /// An unknown name gives a new shader of that name in this stub, unlike Unity, which
        /// returns null when it finds no shader by that name.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (found)
                return found.TryGetValue(name, out var s) ? s : found[name] = new Shader { name = name };
        }
        public static int PropertyToID(string name)
        {
            lock (ids)
                return ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        }
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static void SetGlobalVector(string name, Vector4 v) => SetGlobalVector(PropertyToID(name), v);
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out var v) && v is Vector4 x ? x : Vector4.zero;
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalFloat(string name, float v) => SetGlobalFloat(PropertyToID(name), v);
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) && v is float x ? x : 0f;
        public static void EnableKeyword(string k) => keywords.Add(k);
        public static void DisableKeyword(string k) => keywords.Remove(k);
        public static bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    /// <summary>Property values by id; shared by materials and property blocks.</summary>
    public class Properties
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private T Get<T>(int id, T none) => values.TryGetValue(id, out var v) && v is T x ? x : none;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetFloat(int id, float v) => values[id] = v;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public void SetColor(string name, Color c) => values[Shader.PropertyToID(name)] = c;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.clear);
        public void SetVector(string name, Vector4 v) => values[Shader.PropertyToID(name)] = v;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public void SetTexture(string name, Texture t) => values[Shader.PropertyToID(name)] = t;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => values.ContainsKey(id);
    }

    public class Material : Object
    {
        private readonly Properties props = new Properties();
        private readonly List<string> keywords = new List<string>();
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.props.values) props.values[kv.Key] = kv.Value;
            keywords.AddRange(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// This is true here only once a value has been set under the name. In Unity, HasProperty
        /// asks whether the material's shader declares the property, whether or not a value was
        /// set.
        /// </summary>
        public bool HasProperty(string name) => props.HasProperty(name);
        public bool HasProperty(int id) => props.HasProperty(id);
        public void SetFloat(string name, float v) => props.SetFloat(name, v);
        public void SetFloat(int id, float v) => props.SetFloat(id, v);
        public float GetFloat(string name) => props.GetFloat(name);
        public float GetFloat(int id) => props.GetFloat(id);
        public void SetColor(string name, Color c) => props.SetColor(name, c);
        public Color GetColor(string name) => props.GetColor(name);
        public void SetVector(string name, Vector4 v) => props.SetVector(name, v);
        public Vector4 GetVector(string name) => props.GetVector(name);
        public void SetTexture(string name, Texture t) => props.SetTexture(name, t);
        public Texture GetTexture(string name) => props.GetTexture(name);
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); keywords.AddRange(value); } }
    }

    public sealed class MaterialPropertyBlock : Properties
    {
        public void Clear() => values.Clear();
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public uint updateCount;
        public virtual int mipmapCount => 1;
        internal Color[] pixels;

        internal Color Texel(Color[] level, int w, int h, int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return level[y * w + x];
        }
        internal Color Bilinear(Color[] level, int w, int h, float u, float v)
        {
            float px = u * w - 0.5f, py = v * h - 0.5f;
            int x0 = (int)MathF.Floor(px), y0 = (int)MathF.Floor(py);
            float fx = px - x0, fy = py - y0;
            return Color.Lerp(Color.Lerp(Texel(level, w, h, x0, y0), Texel(level, w, h, x0 + 1, y0), fx),
                Color.Lerp(Texel(level, w, h, x0, y0 + 1), Texel(level, w, h, x0 + 1, y0 + 1), fx), fy);
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color[][] levels;
        private readonly bool mipChain, bytes;
        public bool isReadable = true;
        public TextureFormat format;

        /// <summary>
        /// The linear argument is ignored in this stub, while Unity uses it to treat the texture's
        /// data as linear rather than sRGB color.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.format = format;
            this.mipChain = mipChain;
            bytes = format != 0;
            Resize(width, height);
        }

        private void Resize(int w, int h)
        {
            width = Math.Max(1, w); height = Math.Max(1, h);
            int n = mipChain ? (int)MathF.Floor(MathF.Log2(Math.Max(width, height))) + 1 : 1;
            levels = new Color[n][];
            for (int i = 0; i < n; i++) levels[i] = new Color[Size(i).w * Size(i).h];
            pixels = levels[0];
        }
        private (int w, int h) Size(int level) => (Math.Max(1, width >> level), Math.Max(1, height >> level));
        public override int mipmapCount => levels.Length;

        // stored as bytes, as an RGBA32 texture holds them
        private Color Store(Color c) => bytes ? (Color)(Color32)c : c;

        /// <summary>
        /// Reads work whatever isReadable says here, even after Apply with makeNoLongerReadable,
        /// unlike Unity, which throws when pixel data is read from a texture that is not readable.
        /// </summary>
        public Color[] GetPixels(int level = 0) => (Color[])levels[level].Clone();
        public void SetPixels(Color[] colors, int level = 0)
        {
            Color[] l = levels[level];
            // An array shorter than the level fills only the first pixels here, unlike Unity,
            // which rejects a colors array smaller than the level's pixel count.
            for (int i = 0; i < l.Length && i < colors.Length; i++) l[i] = Store(colors[i]);
        }
        public Color32[] GetPixels32(int level = 0) => levels[level].Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors, int level = 0) => SetPixels(colors.Select(c => (Color)c).ToArray(), level);
        public Color GetPixel(int x, int y) => Texel(levels[0], width, height, x, y);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) levels[0][y * width + x] = Store(c); }
        public Color GetPixelBilinear(float u, float v) => Bilinear(levels[0], width, height, u, v);

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps)
                for (int l = 1; l < levels.Length; l++)
                {
                    var (w, h) = Size(l);
                    var (pw, ph) = Size(l - 1);
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            Color sum = Color.clear;
                            int n = 0;
                            for (int dy = 0; dy < 2; dy++)
                                for (int dx = 0; dx < 2; dx++)
                                {
                                    int sx = Math.Min(x * 2 + dx, pw - 1), sy = Math.Min(y * 2 + dy, ph - 1);
                                    sum += levels[l - 1][sy * pw + sx];
                                    n++;
                                }
                            levels[l][y * w + x] = Store(sum / n);
                        }
                }
            if (makeNoLongerReadable) isReadable = false;
            updateCount++;
        }

        internal bool Load(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(image.Width, image.Height);
            // the image's rows run top down, the texture's bottom up
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    levels[0][y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            Apply(true);
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture this does nothing in this stub, unlike Unity, which
            // then reads from the screen.
            if (!rt) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, rt.pixels[sy * rt.width + sx]);
                }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (!tex || data == null || !tex.Load(data)) return false;
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        /// <summary>
        /// Each call makes a fresh texture, and depth, format and readWrite are ignored. Unity
        /// instead hands out pooled textures that match these settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, pixels = new Color[width * height] };
        public static void ReleaseTemporary(RenderTexture rt) => DestroyImmediate(rt);
    }

    public static class Graphics
    {
        /// <summary>
        /// This copies by bilinear sampling with no shader, and it does nothing when dest is null.
        /// Unity draws through a material and, given a null destination, blits to the screen.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source || !dest || source.pixels == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Bilinear(source.pixels, source.width, source.height, (x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock block;
        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public void SetPropertyBlock(MaterialPropertyBlock b)
        {
            block = new MaterialPropertyBlock();
            if (b != null) foreach (var kv in b.values) block.values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock b)
        {
            b.Clear();
            if (block != null) foreach (var kv in block.values) b.values[kv.Key] = kv.Value;
        }
        /// <summary>The mesh's bounds carried into world space.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f && f.sharedMesh ? f.sharedMesh.bounds : new Bounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// This returns the shared mesh itself in this stub, unlike Unity, where the first read of
        /// mesh makes a copy of the shared mesh that belongs to this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])(l.renderers ?? new Renderer[0]).Clone())).ToArray();
        public void SetLODs(LOD[] value) => lods = value.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])(l.renderers ?? new Renderer[0]).Clone())).ToArray();
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f, shadowStrength = 1f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas { get { Canvas top = this; for (Transform t = transform.parent; t is not null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) top = c; } return top; } }
        // layout is worked out whenever a rect is read, so there is nothing left to bring up to date
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.PostProcessing
{
    public sealed class BloomModel { public bool enabled; }
    public sealed class PostProcessingProfile : ScriptableObject { public BloomModel bloom = new BloomModel(); }
    public sealed class PostProcessingBehaviour : MonoBehaviour { public PostProcessingProfile profile; }
}
