// Stands in for Unity's rendering types: textures with real pixels, sprites, materials, renderers, cameras, lights, particles, animators (no drawing).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Pixels live in managed Color32 arrays that Texture2D, RenderTexture.active, ReadPixels and
    /// Graphics.Blit copy between directly, with no GPU copy as Unity keeps, so Apply uploads
    /// nothing, Camera.Render leaves its target untouched and no mip levels are ever built.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    // Pixels are kept bottom row first, as Unity addresses them.
    public class Texture : Object
    {
        internal Color32[] px = new Color32[0];
        internal int w, h;
        public virtual int width { get => w; set => throw new NotSupportedException("width is read-only"); }
        public virtual int height { get => h; set => throw new NotSupportedException("height is read-only"); }
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        internal void Alloc(int width, int height) { w = width; h = height; px = new Color32[width * height]; }
    }

    public class Texture2D : Texture
    {
        bool readable = true;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        internal Texture2D() { Alloc(2, 2); }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored here, and so is linear in the overload below, whereas Unity uses
        /// them to build mip levels and to choose the colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Alloc(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        void Readable() { if (!readable) throw new ArgumentException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings."); }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            else { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            return y * w + x;
        }
        public Color GetPixel(int x, int y) { Readable(); return w == 0 || h == 0 ? Color.clear : (Color)px[Index(x, y)]; }
        public void SetPixel(int x, int y, Color c) { Readable(); if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }
        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int bw, int bh)
        {
            Readable();
            var r = new Color[bw * bh];
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) r[j * bw + i] = px[(y + j) * w + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < bw * bh) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) px[(y + j) * w + x + i] = colors[j * bw + i];
        }
        public Color32[] GetPixels32() { Readable(); return (Color32[])px.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, px, px.Length);
        }
        public void Apply() { }
        /// <summary>
        /// updateMipmaps is ignored, and makeNoLongerReadable only sets a flag: every later pixel
        /// read or write throws, as in Unity, but the pixels stay in memory.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
        // Only the size changes; the pixels are left blank, as Unity leaves them undefined.
        public bool Resize(int width, int height) { Alloc(width, height); return true; }
        public bool Resize(int width, int height, TextureFormat textureFormat, bool hasMipMap) { format = textureFormat; return Resize(width, height); }

        // Decodes PNG/JPEG bytes into the texture and takes the image's size.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            Alloc(img.Width, img.Height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            // Always RGBA32 here, whereas Unity loads PNG data as ARGB32 and JPEG data as RGB24.
            format = TextureFormat.RGBA32;
            readable = !markNonReadable;
            return true;
        }

        byte[] TopDown()
        {
            Readable();
            var d = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x]; int o = ((h - 1 - y) * w + x) * 4;
                    d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; d[o + 3] = c.a;
                }
            return d;
        }
        public byte[] EncodeToPNG()
        {
            var d = TopDown();
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(d, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        // Copies a block of the active render texture (the blank screen when none is active).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int tx = destX + i, ty = destY + j, fx = sx + i, fy = sy + j;
                    if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    px[ty * w + tx] = rt != null && fx >= 0 && fy >= 0 && fx < rt.w && fy < rt.h ? rt.px[fy * rt.w + fx] : new Color32(0, 0, 0, 255);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int depth;
        public RenderTextureFormat format = RenderTextureFormat.Default;
        internal RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.depth = depth; this.format = format; Alloc(width, height); }
        public override int width { get => w; set => Alloc(value, h); }
        public override int height { get => h; set => Alloc(w, value); }
        public void Release() { px = new Color32[w * h]; }
        /// <summary>
        /// Always allocates a new texture, whereas Unity hands back pooled ones, so two requests
        /// here never share pixels.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        /// <summary>
        /// Only blanks the pixels: no pool exists to return the texture to, and it stays usable
        /// afterwards.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        internal Sprite() { }
        // pivot is given relative to the rect (0..1) and kept in pixels, as Unity reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal Shader() { }
        public static Shader Find(string name)
        {
            lock (found)
            {
                // Any name yields a Shader, cached per name, whereas Unity returns null for a
                // shader it cannot find, so a null check after Find never fires here.
                if (found.TryGetValue(name, out var s) && s != null) return s;
                return found[name] = new Shader { name = name };
            }
        }
    }

    // A material keeps the values set on it; the properties it has are those its colour/texture/set calls gave it.
    public class Material : Object
    {
        [Serializable] internal class Prop { public string key; public object value; }
        internal List<Prop> props = new List<Prop>();
        public Shader shader { get; set; }
        public int renderQueue = 2000;
        internal Material() : this(Shader.Find("Standard")) { }
        public Material(Shader shader) { this.shader = shader; Set("_Color", Color.white); Set("_MainTex", null); }
        public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }
        public void CopyPropertiesFromMaterial(Material m) { shader = m.shader; renderQueue = m.renderQueue; props = m.props.ConvertAll(p => new Prop { key = p.key, value = p.value }); }
        void Set(string key, object v) { var p = props.Find(x => x.key == key); if (p == null) props.Add(new Prop { key = key, value = v }); else p.value = v; }
        object Get(string key) => props.Find(x => x.key == key)?.value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => props.Exists(x => x.key == name);
        public void SetFloat(string name, float v) => Set(name, v);
        public float GetFloat(string name) => Get(name) is float f ? f : 0f;
        public void SetInt(string name, int v) => Set(name, (float)v);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color v) => Set(name, v);
        public Color GetColor(string name) => Get(name) is Color c ? c : Color.clear;
        public void SetTexture(string name, Texture v) => Set(name, v);
        public Texture GetTexture(string name) => Get(name) as Texture;
    }

    // material/materials hand out this renderer's own copies the first time, as Unity does.
    public class Renderer : Component
    {
        Material[] shared;
        bool instanced;
        public bool enabled = true;
        Material[] Shared() => shared ??= new[] { new Material(Shader.Find("Standard")) { name = "Default-Material" } };
        public Material sharedMaterial { get => Shared().Length > 0 ? shared[0] : null; set { Shared(); if (shared.Length == 0) shared = new Material[1]; shared[0] = value; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])Shared().Clone(); set { shared = (Material[])value.Clone(); instanced = false; } }
        public Material material { get => materials.Length > 0 ? shared[0] : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                Shared();
                if (!instanced)
                {
                    shared = Array.ConvertAll(shared, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public float depth;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public void Render() { }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Camera-space point (x right, y up, z forward) for a screen point at distance z.
        Vector3 Local(Vector3 s)
        {
            float nx = 2f * s.x / pixelWidth - 1f, ny = 2f * s.y / pixelHeight - 1f;
            return orthographic ? new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, s.z)
                                : new Vector3(nx * TanHalf * aspect * s.z, ny * TanHalf * s.z, s.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Quaternion r = transform.rotation;
            Vector3 near = transform.position + r * Local(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 dir = orthographic ? r * Vector3.forward : near - transform.position;
            return new Ray(near, dir);
        }
        public Vector3 ScreenToWorldPoint(Vector3 pos) => transform.position + transform.rotation * Local(pos);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float hx = orthographic ? orthographicSize * aspect : TanHalf * aspect * l.z, hy = orthographic ? orthographicSize : TanHalf * l.z;
            return new Vector3((l.x / hx + 1f) * 0.5f * pixelWidth, (l.y / hy + 1f) * 0.5f * pixelHeight, l.z);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public static class Graphics
    {
        // Draws nothing: the pixels are copied only when both sizes match, else the target stays as it is.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        /// <summary>
        /// mat is ignored, whereas Unity runs that material's shader over the copy.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (source == null || dest == null) return;
            if (source.width == dest.width && source.height == dest.height) Array.Copy(source.px, dest.px, dest.px.Length);
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class TextMesh : Component
    {
        public string text = "";
        public Color color = Color.white;
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    // The particle system keeps its settings and play state; it simulates no particles.
    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; color = colorMax = c; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = gradientMax = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(time) : color;
        }
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float c) : this() { constant = constantMax = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        [Serializable] internal class State
        {
            public float duration = 5f, simulationSpeed = 1f, gravityModifier;
            public bool loop = true, playOnAwake = true, colorEnabled;
            public int maxParticles = 1000;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public MinMaxCurve startSize = 1f, startSpeed = 5f, startLifetime = 5f, startRotation = 0f;
        }
        internal State s = new State();
        public struct MainModule
        {
            internal State s;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            /// <summary>
            /// Only value.constant is kept, so a curve assigned here reads back as a Constant-mode
            /// curve and loses its mode and min/max, unlike Unity.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value.constant; }
        }
        public struct ColorOverLifetimeModule
        {
            internal State s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }
        public MainModule main => new MainModule { s = s };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = s };

        bool playing, paused;
        public float time;
        public int particleCount { get; private set; }
        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        IEnumerable<ParticleSystem> With(bool children) => children ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in With(withChildren)) { p.playing = true; p.paused = false; } }
        public void Pause(bool withChildren = true) { foreach (var p in With(withChildren)) if (p.playing) p.paused = true; }
        public void Stop(bool withChildren = true) { foreach (var p in With(withChildren)) { p.playing = false; p.paused = false; p.time = 0; } }
        public void Clear(bool withChildren = true) { foreach (var p in With(withChildren)) p.particleCount = 0; }
    }

    public class RuntimeAnimatorController : Object { }

    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    // Keeps the parameters set and the state last asked for; plays no animation.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> param = new Dictionary<string, object>();
        internal string state, lastTrigger;
        internal float stateTime;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed = 1f;
        public AnimatorUpdateMode updateMode = AnimatorUpdateMode.Normal;
        /// <summary>
        /// The trigger stays true because no state machine consumes it, whereas Unity clears a
        /// trigger once a transition uses it.
        /// </summary>
        public void SetTrigger(string name) { param[name] = true; lastTrigger = name; }
        public void SetBool(string name, bool v) => param[name] = v;
        public void SetFloat(string name, float v) => param[name] = v;
        public float GetFloat(string name) => param.TryGetValue(name, out var v) && v is float f ? f : 0f;
        /// <summary>
        /// layer is ignored and any state name is accepted, since no controller is consulted.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { state = stateName; stateTime = normalizedTime; }
        public void Update(float deltaTime) { stateTime += deltaTime * speed; }
    }
}
