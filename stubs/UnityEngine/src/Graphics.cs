// Stands in for the Unity engine: materials, shaders, textures, sprites, fonts, cameras, lights,
// canvases and render settings. They hold what is set on them; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum SpriteMeshType { FullRect, Tight }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        internal static readonly Dictionary<int, float> GlobalFloats = new();
        Shader(string name) => this.name = name;
        /// <summary>
        /// Always true, even for a name that no shader has.
        /// </summary>
        public bool isSupported => true;
        /// <summary>Every shader name is found, as a named placeholder.</summary>
        public static Shader Find(string name) => new Shader(name);
        public static int PropertyToID(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; }
        }
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) { lock (GlobalFloats) GlobalFloats[id] = value; }
        public static float GetGlobalFloat(int id) { lock (GlobalFloats) return GlobalFloats.TryGetValue(id, out var v) ? v : 0f; }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _values = new();
        readonly HashSet<string> _keywords = new();
        readonly Dictionary<string, string> _tags = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source._values) _values[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
            foreach (var t in source._tags) _tags[t.Key] = t.Value;
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True for any name or id, and so is the int overload below; Unity answers from the
        /// material's shader.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetFloat(string name, float v) => _values[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => _values[id] = v;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int v) => SetFloat(name, v);
        public void SetColor(string name, Color c) => _values[Shader.PropertyToID(name)] = c;
        public void SetColor(int id, Color c) => _values[id] = c;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
        public void SetVector(string name, Vector4 v) => _values[Shader.PropertyToID(name)] = v;
        public void SetVector(int id, Vector4 v) => _values[id] = v;
        public Vector4 GetVector(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Vector4 x ? x : Vector4.zero;
        public void SetTexture(string name, Texture t) => _values[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => _values[id] = t;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => _values.TryGetValue(id, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : "";
        internal override Object CloneObject() => new Material(this);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
    }

    /// <summary>Holds its pixels, row by row from the bottom.</summary>
    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            base.width = width; base.height = height; format = textureFormat;
            _pixels = new Color32[width * height];
            mipmapCount = mipCount < 0 ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : Math.Max(1, mipCount);
        }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        /// <summary>
        /// Any mip level but 0 is ignored; Unity writes that level's pixels.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public Color[] GetPixels() => _pixels.Select(c => (Color)c).ToArray();
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode holds; Unity clamps or
        /// repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Does nothing here, as there is no GPU copy to upload; in Unity these calls upload the
        /// pixels.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { base.width = w; base.height = h; _pixels = new Color32[w * h]; return true; }
        /// <summary>A valid baseline JPEG of this size; as nothing is drawn, its picture is plain grey.</summary>
        public byte[] EncodeToJPG(int quality) => Jpeg.Grey(width, height);
        public byte[] EncodeToJPG() => EncodeToJPG(75);
        /// <summary>
        /// A new texture on each read, for blackTexture too; Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4, TextureFormat.RGBA32, false);
    }

    static class Jpeg
    {
        internal static byte[] Grey(int width, int height)
        {
            var o = new List<byte> { 0xFF, 0xD8 };
            void Segment(byte marker, params byte[] body)
            {
                o.Add(0xFF); o.Add(marker);
                o.Add((byte)((body.Length + 2) >> 8)); o.Add((byte)(body.Length + 2));
                o.AddRange(body);
            }
            Segment(0xDB, new byte[] { 0 }.Concat(Enumerable.Repeat((byte)1, 64)).ToArray());
            Segment(0xC0, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
            // One code, "0", in each table: DC difference 0 and end of block.
            var table = new byte[17]; table[0] = 1;
            Segment(0xC4, new byte[] { 0x00 }.Concat(table).ToArray());
            Segment(0xC4, new byte[] { 0x10 }.Concat(table).ToArray());
            Segment(0xDA, 1, 1, 0x00, 0, 63, 0);
            long bits = 2L * ((width + 7) / 8) * ((height + 7) / 8);
            for (long b = 0; b < bits / 8; b++) o.Add(0x00);
            if (bits % 8 != 0) o.Add((byte)(0xFF >> (int)(bits % 8)));
            o.Add(0xFF); o.Add(0xD9);
            return o.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        bool _created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; depth_ = depth; this.format = format; }
        readonly int depth_;
        public int depth => depth_;
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public static RenderTexture active { get; set; }
        public bool Create() => _created = true;
        public bool IsCreated() => _created;
        public void Release() => _created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        /// <summary>
        /// extrude, meshType and border are dropped here; Unity uses them and keeps the border on
        /// the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
        public int fontSize => 14;
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> All = new();
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => All.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// Same as main; in Unity this is the camera now rendering, and null outside rendering.
        /// </summary>
        public static Camera current => main;
        internal static Camera[] Enabled() => All.Where(c => c && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
        /// <summary>
        /// Does nothing, so no image is made, even with a targetTexture.
        /// </summary>
        public void Render() { }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix
        {
            get => orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(p);
            var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            if (c.w == 0f) return Vector3.zero;
            return new Vector3((c.x / c.w * 0.5f + 0.5f) * pixelWidth, (c.y / c.w * 0.5f + 0.5f) * pixelHeight, -v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        /// <summary>
        /// Always a perspective ray from the camera position, even when orthographic is set; Unity
        /// gives parallel rays for an orthographic camera.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p)
        {
            float x = (p.x / pixelWidth) * 2f - 1f, y = (p.y / pixelHeight) * 2f - 1f;
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = transform.rotation * new Vector3(x * t * aspect, y * t, 1f);
            return new Ray(transform.position, dir);
        }
        public Ray ViewportPointToRay(Vector3 p) => ScreenPointToRay(new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z));
    }

    public struct Ray
    {
        public Vector3 origin;
        Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t is not null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) top = c;
                return top;
            }
        }
        public bool isRootCanvas => rootCanvas == this;
        /// <summary>
        /// Nothing is laid out in this stub, so this does nothing.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RGBA, #RRGGBB, #RRGGBBAA and a few colour names.</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(html)) return false;
            // Unity also knows names such as orange, purple, lime and navy; each of those gives
            // false here.
            if (html[0] != '#')
            {
                switch (html.ToLowerInvariant())
                {
                    case "white": color = Color.white; return true;
                    case "black": color = Color.black; return true;
                    case "red": color = Color.red; return true;
                    case "green": color = Color.green; return true;
                    case "blue": color = Color.blue; return true;
                    case "yellow": color = Color.yellow; return true;
                    case "cyan": color = Color.cyan; return true;
                    case "magenta": color = Color.magenta; return true;
                    case "grey": case "gray": color = Color.gray; return true;
                    default: return false;
                }
            }
            var hex = html.Substring(1);
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGB(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}"; }
        public static string ToHtmlStringRGBA(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}{x.a:X2}"; }
    }

    /// <summary>Screen points against RectTransforms, for screen-space canvases (the camera is not used).</summary>
    public static class RectTransformUtility
    {
        /// <summary>
        /// Always returns true; Unity returns false when the screen point cannot be brought onto
        /// the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam is null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var toRoot = root.worldToLocalMatrix;
            var corners = new Vector3[4];
            Bounds b = default; bool first = true;
            foreach (var r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    var p = toRoot.MultiplyPoint3x4(c);
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
                }
            }
            return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public struct ScriptableRenderContext { }

    public class RenderPipelineAsset : ScriptableObject { }

    /// <summary>No pipeline is set up, so requests are never supported and the callers take their fallbacks.</summary>
    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public int slice;
        }
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline => null;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>The end of a frame: each enabled camera is "drawn", its callbacks raised (nothing is drawn).</summary>
        internal static void RenderCameras()
        {
            // Raised for every enabled camera in order of depth; Unity raises these only under a
            // scriptable render pipeline, which this stub reports as absent.
            foreach (var camera in Camera.Enabled())
            {
                beginCameraRendering?.Invoke(default, camera);
                endCameraRendering?.Invoke(default, camera);
            }
        }
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Always null, even after defaultRenderPipeline is set; Unity returns the active pipeline
        /// asset.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}
