// Stand-in for the Unity engine: Camera (projection maths, no rendering), Screen, QualitySettings, LayerMask,
// PlayerPrefs, Resources, Cursor, GUIUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main => Engine.FindAll(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera current => main;
        public static Camera[] allCameras => Engine.FindAll(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : pixelWidth / (float)pixelHeight;
        public Rect pixelRect => new Rect(0, 0, pixelWidth, pixelHeight);

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            if (orthographic)
                return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
            var z = local.z == 0f ? 1e-6f : local.z;
            return new Vector3(0.5f + local.x / (2f * z * TanHalf * aspect), 0.5f + local.y / (2f * z * TanHalf), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var local = orthographic
                ? new Vector3((v.x - 0.5f) * 2f * orthographicSize * aspect, (v.y - 0.5f) * 2f * orthographicSize, v.z)
                : new Vector3((v.x - 0.5f) * 2f * v.z * TanHalf * aspect, (v.y - 0.5f) * 2f * v.z * TanHalf, v.z);
            return transform.TransformPoint(local);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
        public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);

        public Ray ViewportPointToRay(Vector3 v)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane)), transform.forward);
            var far = ViewportToWorldPoint(new Vector3(v.x, v.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }

        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
        /// <summary>
        /// An empty body: nothing is drawn, where Unity renders the camera once.
        /// </summary>
        public void Render() { }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// A fixed double 60 here. In Unity this property is a RefreshRate struct taken from the
        /// display.
        /// </summary>
        public double refreshRateRatio => 60;
        public override string ToString() => $"{width} x {height}";
    }

    public static class Screen
    {
        /// <summary>
        /// The size starts at 1920 by 1080 and changes only through SetResolution, which applies it
        /// at once. Unity reports the real window size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
    }

    public static class QualitySettings
    {
        // The project orders its levels from the most to the least expensive (its quality slider and the
        // frame-rate prompt treat the next index as cheaper), and starts on the first.
        private static int _level;
        public static string[] names { get; set; } = { "High", "Medium", "Low" };
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// applyExpensiveChanges is ignored, and the index is clamped into names, so 5 with three
        /// names gives 2.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
    }

    [Serializable]
    public struct LayerMask
    {
        /// <summary>
        /// Only these built-in layers are known, with index 3 unnamed. Layers a project defines
        /// give -1 from NameToLayer.
        /// </summary>
        private static readonly List<string> Layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Layers.IndexOf(layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Layers.Count ? Layers[layer] : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    /// <summary>Kept in a JSON file under persistentDataPath, as the engine keeps them per user.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> _values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        private static Dictionary<string, string> Values
            => _values ??= File.Exists(FilePath)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        /// <summary>
        /// Every value is kept as text in one map, so GetString on a key set by SetInt returns the
        /// digits. Unity returns the default on such a type mismatch.
        /// </summary>
        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static float GetFloat(string key, float defaultValue = 0f)
            => Values.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        public static void Save() => File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(Values));
    }

    /// <summary>Resources registered by the start (prefabs, text) under their Resources path.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        public static void Register(string path, Object asset) => Registered[path] = asset;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path)
        {
            if (Registered.TryGetValue(path, out var o)) return o;
            var file = Path.Combine(Application.dataPath, "Resources", path);
            foreach (var ext in new[] { "", ".txt", ".json", ".md", ".csv" })
                if (File.Exists(file + ext)) return new TextAsset(File.ReadAllText(file + ext)) { name = Path.GetFileName(path) };
            return null;
        }
        /// <summary>
        /// The type argument is ignored, where Unity returns only an asset of that type.
        /// </summary>
        public static Object Load(string path, Type type) => Load(path);
        /// <summary>
        /// The match is a plain prefix test on the registered path, so "UI" also takes "UIExtra/x".
        /// Files on disk are not searched here.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
            => Registered.Where(kv => kv.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).OfType<T>().ToArray();
        /// <summary>
        /// Returns null, where Unity returns an AsyncOperation to wait on.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => null;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>The cursor image set last (null: the system arrow), its hotspot and mode.</summary>
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }
        public static CursorMode mode { get; private set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; Cursor.hotspot = hotspot; mode = cursorMode; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The machine name stands in for the identifier Unity derives from the hardware.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceModel => "PC";
        public static int systemMemorySize => 16384;
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
        public void Begin() { }
        public void End() { }
        public readonly struct AutoScope : System.IDisposable { public void Dispose() { } }
    }
}
