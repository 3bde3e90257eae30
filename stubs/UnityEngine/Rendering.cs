// Stand-in for the Unity engine: assets and scene components that a renderer, audio or physics would use. They hold
// their values; nothing is drawn, played or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Messages.Invoke(o, "Awake", Array.Empty<object>());
            StandIn.Messages.Invoke(o, "OnEnable", Array.Empty<object>());
            return o;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        private void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public byte[] EncodedImage { get; private set; }

        /// <summary>Reads the size from a PNG or JPEG header; the pixels stay blank (no decoder).</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                Resize(BigEndian(data, 16), BigEndian(data, 20));
                EncodedImage = data;
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (var i = 2; i + 8 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    var marker = data[i + 1];
                    var length = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                        EncodedImage = data;
                        return true;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Coordinates index the flat array directly, so an x past the row end reads from the next
        /// row and any other out-of-range value throws, unlike Unity, which clamps or repeats them
        /// by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = Array.ConvertAll(colors, c => (Color)c);
        public Color GetPixelBilinear(float u, float v)
        {
            float x = Mathf.Clamp(u * width - 0.5f, 0, width - 1), y = Mathf.Clamp(v * height - 0.5f, 0, height - 1);
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x1, y0), x - x0), Color.Lerp(GetPixel(x0, y1), GetPixel(x1, y1), x - x0), y - y0);
        }

        /// <summary>The pixels as an RGBA PNG (rows bottom-up in the texture, top-down in the file, as the engine writes them).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new System.IO.MemoryStream();
            for (var y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (var x = 0; x < width; x++) { Color32 c = GetPixel(x, y); raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var packed = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(z);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            data.CopyTo(body, 4);
            var n = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
            s.Write(n); s.Write(body);
            var crc = 0xFFFFFFFFu;
            foreach (var b in body) { crc ^= b; for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
            s.Write(n);
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }
        /// <summary>
        /// Both are new 4x4 textures whose pixels are the default Color with every channel zero, so
        /// whiteTexture is not white as it is in Unity, and each read returns a fresh texture.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        public static Texture2D blackTexture => new Texture2D(4, 4);
    }

    public sealed class Cubemap : Texture { }
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        private bool _created;
        public bool IsCreated() => _created;
        public bool Create() => _created = true;
        public void Release() => _created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The bounds are centred on the origin whatever the pivot, unlike Unity, where a sprite's
        /// bounds shift with its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object
    {
        /// <summary>
        /// This never gives null: any name yields a new Shader, whereas Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; if (source != null) foreach (var kv in source._values) _values[kv.Key] = kv.Value; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Scale and offset are kept under keys of their own, so a Vector4 set on _MainTex_ST is
        /// not read here, while in Unity both come from _MainTex_ST.
        /// </summary>
        public Vector2 mainTextureScale { get => Get("_MainTex_ST", Vector2.one); set => _values["_MainTex_ST"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => _values["_MainTex_Offset"] = value; }
        public int renderQueue { get; set; } = 2000;
        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        /// <summary>
        /// This is true only for names set on this material, not for the properties the shader
        /// declares as in Unity.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => _values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => _values[name] = value;
        public int GetInt(string name) => Get(name, 0);
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void EnableKeyword(string k) => _values["#" + k] = true;
        public void DisableKeyword(string k) => _values.Remove("#" + k);
        public bool IsKeywordEnabled(string k) => _values.ContainsKey("#" + k);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; }
        /// <summary>
        /// Normals, uv and colors survive Clear here, while Unity's Clear empties all vertex data.
        /// </summary>
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); }
        public int subMeshCount => 1;
        public Rendering.SubMeshDescriptor GetSubMesh(int index) => new Rendering.SubMeshDescriptor(0, triangles.Length);
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        /// <summary>
        /// A filter starts with an empty mesh rather than none, and mesh and sharedMesh are one
        /// object, while Unity's mesh getter copies the shared mesh on first use.
        /// </summary>
        public Mesh mesh { get; set; } = new Mesh();
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public class Renderer : Component
    {
        private Material _material;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// The material is the very object sharedMaterial returns, not a per-renderer copy as in
        /// Unity, and a missing one is made on first read with a null shader.
        /// </summary>
        public Material material { get => _material ??= new Material((Shader)null); set => _material = value; }
        public Material sharedMaterial { get => material; set => material = value; }
        /// <summary>
        /// Only one material slot is kept: setting drops all but the first, and an empty array
        /// leaves the slot null until the next read creates one.
        /// </summary>
        public Material[] materials { get => new[] { material }; set => material = value.Length > 0 ? value[0] : null; }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        /// <summary>
        /// Bounds come from the transform, with its position as centre and lossyScale as size, not
        /// from the mesh or sprite as in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public int sortingOrder { get; set; }
        public bool shadowCastingMode { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[2];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public Vector3 GetPosition(int index) => _points[index];
        public void SetPositions(Vector3[] ps) { _points = (Vector3[])ps.Clone(); }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Collider : Component
    {
        public Collider() { Physics.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// These bounds ignore the collider's shape: SphereCollider, CapsuleCollider and
        /// MeshCollider inherit them, so their center, radius, height and mesh never enter the
        /// bounds, unlike Unity.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Vector3 ClosestPoint(Vector3 position) => ColliderShape.ClosestPoint(this, position);
        /// <summary>The body it moves with: its own or a parent's; a character controller is a body of its own (one it rides on does not take it in).</summary>
        public Rigidbody attachedRigidbody => this is CharacterController ? GetComponent<Rigidbody>() : GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();
        public float length { get; set; }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip
            {
                name = name, length = frequency > 0 ? lengthSamples / (float)frequency : 0f, samples = lengthSamples,
                channels = channels, frequency = frequency, _data = new float[lengthSamples * channels]
            };

        /// <summary>Copies samples from the offset (in sample frames) on, wrapping round the clip like the engine.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            for (var i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            for (var i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }
    }

    /// <summary>Plays nothing: it keeps time, so isPlaying is true for the clip's length after Play.</summary>
    public class AudioSource : Behaviour
    {
        private double _endsAt = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying => _endsAt >= 0 && (loop || Time.timeAsDouble < _endsAt);
        public void Play() => _endsAt = Time.timeAsDouble + (clip?.length ?? 0f);
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) => _endsAt = Math.Max(_endsAt, Time.timeAsDouble + (c?.length ?? 0f));
        public void Stop() => _endsAt = -1;
        /// <summary>
        /// Pause forgets the play time just as Stop does, so there is nothing to resume, unlike
        /// Unity.
        /// </summary>
        public void Pause() => _endsAt = -1;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url { get; set; }
        public bool isPlaying { get; private set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; }
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
    }
}
