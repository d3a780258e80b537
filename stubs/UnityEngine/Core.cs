// Stands in for Unity's engine services: Time, Input, Screen, Application, SystemInfo, Debug, PlayerPrefs, Resources, TextAsset, inspector attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)Engine.time;
        public static float deltaTime => Engine.deltaTime;
        public static float unscaledDeltaTime => Engine.unscaledDeltaTime;
        public static float unscaledTime => (float)Engine.unscaledTime;
        public static float realtimeSinceStartup => Engine.realtime;
        public static float timeSinceLevelLoad => (float)(Engine.time - Engine.levelLoadTime);
        public static int frameCount => Engine.frameCount;
        public static float timeScale { get => Engine.timeScale; set => Engine.timeScale = value; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch
    {
        public int fingerId, tapCount;
        public Vector2 position;
        public TouchPhase phase;
    }

    // Set by the host for one frame (Engine.KeyDown/MouseDown/MouseUp/Tap); mouse button 0 is also touch 0.
    public static class Input
    {
        public static Vector3 mousePosition => Engine.mouse;
        public static bool GetKeyDown(KeyCode key) => Engine.keysDown.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Engine.keysUp.Contains(key);
        /// <summary>
        /// Only button 0 is tracked, so buttons 1 and 2 always read false here, while Unity reports
        /// the right and middle mouse buttons.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && Engine.mouseHeld;
        public static bool GetMouseButtonDown(int button) => button == 0 && Engine.mouseDown;
        public static bool GetMouseButtonUp(int button) => button == 0 && Engine.mouseUp;
        public static int touchCount => Engine.mouseHeld || Engine.mouseUp ? 1 : 0;
        public static Touch GetTouch(int index)
        {
            if (index >= touchCount) throw new ArgumentException("Index out of bounds.");
            return new Touch { position = Engine.mouse, tapCount = 1, phase = Engine.mouseDown ? TouchPhase.Began : Engine.mouseUp ? TouchPhase.Ended : TouchPhase.Stationary };
        }
    }

    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public sealed class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }
    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        public static int width => Engine.ScreenWidth;
        public static int height => Engine.ScreenHeight;
        /// <summary>
        /// A fixed 96 here, while Unity reports the display's actual DPI, or 0 when it cannot tell.
        /// </summary>
        public static float dpi = 96f;
        public static int sleepTimeout = SleepTimeout.SystemSetting;
        public static bool autorotateToLandscapeLeft = true, autorotateToLandscapeRight = true, autorotateToPortrait = true, autorotateToPortraitUpsideDown = true;
        public static bool fullScreen;
        public static FullScreenMode fullScreenMode = FullScreenMode.Windowed;
        public static ScreenOrientation orientation => width >= height ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
        /// <summary>
        /// The size is the window's and the refresh rate is always 60 here, while Unity gives the
        /// desktop's own mode even when the player runs in a window.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Rect safeArea => new Rect(0, 0, width, height);
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum ApplicationInstallMode { Unknown, Store, DeveloperBuild, Adhoc, Enterprise, Editor }
    public enum ApplicationSandboxType { Unknown, NotSandboxed, Sandboxed, SandboxBroken }
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German,
        Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian,
        Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    // This process on this machine: a desktop player that draws nothing.
    public static class Application
    {
        public static string persistentDataPath { get { Directory.CreateDirectory(Engine.PersistentDataPath); return Engine.PersistentDataPath; } }
        /// <summary>
        /// The folder of the running program here, while a Unity player gives its &lt;name&gt;_Data
        /// folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), identifier);
        public static string consoleLogPath => "";
        public static string absoluteURL => "";
        public static string buildGUID => "";
        public static string cloudProjectId => "";
        /// <summary>
        /// These identity strings are fixed here, while Unity takes them from the project's player
        /// settings.
        /// </summary>
        public static string companyName => "example";
        public static string productName => "game";
        public static string identifier => "com.example.game";
        public static string installerName => "";
        public static string version => "1.0";
        public static string unityVersion => "stand-in";
        /// <summary>
        /// isBatchMode is always true here, while in Unity it is true only when the player is
        /// started with -batchmode.
        /// </summary>
        public static readonly bool genuine = true, genuineCheckAvailable = false, isBatchMode = true, isConsolePlatform = false, isEditor = false,
            isFocused = true, isMobilePlatform = false, isPlaying = true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.DeveloperBuild;
        public static ApplicationSandboxType sandboxType => ApplicationSandboxType.NotSandboxed;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static ThreadPriority backgroundLoadingPriority = ThreadPriority.Normal;
        /// <summary>
        /// The first word of the UI culture's English name is matched to an enum member, so
        /// "English (United States)" gives English. Any Chinese culture gives Chinese here, while
        /// Unity tells ChineseSimplified from ChineseTraditional.
        /// </summary>
        public static SystemLanguage systemLanguage =>
            Enum.TryParse(CultureInfo.CurrentUICulture.EnglishName.Split(' ')[0], out SystemLanguage l) ? l : SystemLanguage.Unknown;
        public static int targetFrameRate = -1;
        public static bool runInBackground = true;
        /// <summary>
        /// Nothing opens: the URL is recorded in Engine.OpenedUrls and logged, while Unity hands it
        /// to the system's browser.
        /// </summary>
        public static void OpenURL(string url) { Engine.OpenedUrls.Add(url); Debug.Log("OpenURL: " + url); }
        public static void Quit() => Engine.Quit();
    }

    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }
    public enum NPOTSupport { None, Restricted, Full }
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }

    public static class SystemInfo
    {
        static string Read(string file, string key)
        {
            try
            {
                foreach (var line in File.ReadLines(file))
                    if (key == null) return line.Trim();
                    else if (line.StartsWith(key)) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (Exception) { }
            return null;
        }
        // Stable for one PlayerPrefs folder on this machine.
        public static string deviceUniqueIdentifier
        {
            get
            {
                // SHA-1 gives 20 bytes, so the id is 40 lowercase hex characters. Unity derives
                // its id from the hardware, so its id does not change with the data folder.
                var h = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Path.GetFullPath(Engine.PersistentDataPath)));
                return Convert.ToHexString(h).ToLowerInvariant();
            }
        }
        public static readonly string deviceModel = Read("/sys/devices/virtual/dmi/id/product_name", null) ?? RuntimeInformation.OSArchitecture.ToString();
        public static readonly string deviceName = Environment.MachineName;
        public static readonly string operatingSystem = RuntimeInformation.OSDescription;
        public static readonly OperatingSystemFamily operatingSystemFamily =
            OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Other;
        public static readonly string processorType = Read("/proc/cpuinfo", "model name") ?? RuntimeInformation.ProcessArchitecture.ToString();
        public static readonly int processorCount = Environment.ProcessorCount;
        public static readonly int processorFrequency = (int)(double.TryParse(Read("/proc/cpuinfo", "cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? mhz : 0);
        public static readonly int systemMemorySize = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static readonly DeviceType deviceType = DeviceType.Desktop;
        public static readonly float batteryLevel = -1f;
        public static readonly BatteryStatus batteryStatus = BatteryStatus.Unknown;
        // No graphics device: nothing is drawn.
        public static readonly string graphicsDeviceName = "Null Device", graphicsDeviceVendor = "", graphicsDeviceVersion = "NULL 1.0";
        public static readonly Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
        public static readonly Rendering.CopyTextureSupport copyTextureSupport = Rendering.CopyTextureSupport.None;
        public static readonly int graphicsDeviceID = 0, graphicsDeviceVendorID = 0, graphicsMemorySize = 0, graphicsShaderLevel = 0,
            maxCubemapSize = 0, maxTextureSize = 16384, supportedRenderTargetCount = 1;
        public static readonly NPOTSupport npotSupport = NPOTSupport.Full;
        public static readonly bool graphicsMultiThreaded = false, graphicsUVStartsAtTop = false, usesReversedZBuffer = false,
            hasDynamicUniformArrayIndexingInFragmentShaders = false, hasHiddenSurfaceRemovalOnGPU = false,
            supports2DArrayTextures = false, supports32bitsIndexBuffer = false, supports3DRenderTextures = false, supports3DTextures = false,
            supportsAccelerometer = false, supportsAsyncCompute = false, supportsAsyncGPUReadback = false, supportsAudio = true,
            supportsComputeShaders = false, supportsCubemapArrayTextures = false, supportsGPUFence = false, supportsGyroscope = false,
            supportsHardwareQuadTopology = false, supportsImageEffects = false, supportsInstancing = false, supportsLocationService = false,
            supportsMipStreaming = false, supportsMotionVectors = false, supportsMultisampleAutoResolve = false, supportsMultisampledTextures = false,
            supportsRawShadowDepthSampling = false, supportsRenderToCubemap = false, supportsSeparatedRenderTargetsBlend = false,
            supportsShadows = false, supportsSparseTextures = false, supportsTextureWrapMirrorOnce = false, supportsVibration = false;
    }

    // To stdout and Engine.Logged.
    public static class Debug
    {
        static string Text(object m) => m?.ToString() ?? "Null";
        public static void Log(object message) => Engine.Log(Text(message));
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Engine.Log("Warning: " + Text(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Engine.Log("Error: " + Text(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Engine.Log("Exception: " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        /// <summary>
        /// Both Assert overloads run in every build here, while Unity's are compiled away unless
        /// UNITY_ASSERTIONS is defined and log as assertions rather than errors.
        /// </summary>
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError(message); }
    }

    // Kept in Engine.PersistentDataPath/PlayerPrefs.txt: one "type key value" line each, written on Save and on quit.
    public static class PlayerPrefs
    {
        internal static Dictionary<string, object> data;
        static string FilePath => Path.Combine(Engine.PersistentDataPath, "PlayerPrefs.txt");
        static Dictionary<string, object> Data
        {
            get
            {
                if (data != null) return data;
                data = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        var p = line.Split('\t');
                        if (p.Length != 3) continue;
                        string k = Uri.UnescapeDataString(p[1]), v = Uri.UnescapeDataString(p[2]);
                        data[k] = p[0] == "i" ? int.Parse(v, CultureInfo.InvariantCulture) : p[0] == "f" ? float.Parse(v, CultureInfo.InvariantCulture) : v;
                    }
                return data;
            }
        }
        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void SetFloat(string key, float value) => Data[key] = value;
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteAll() => Data.Clear();
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Data)
            {
                string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                lines.Add(t + "\t" + Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(v));
            }
            Directory.CreateDirectory(Engine.PersistentDataPath);
            File.WriteAllLines(FilePath, lines);
        }
    }

    // No asset folders: nothing to load.
    public static class Resources
    {
        /// <summary>
        /// The operation is marked complete before it is returned, while Unity's completes later,
        /// once the unloading is done.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public class TextAsset : Object
    {
        readonly string _text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text ?? ""; }
        public string text => _text;
        public byte[] bytes => Encoding.UTF8.GetBytes(_text);
        public override string ToString() => _text;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type a) { } public RequireComponent(Type a, Type b) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Vulkan = 21 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}
