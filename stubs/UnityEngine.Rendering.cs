// Stand-in for Unity's rendering, lights, UI canvas and asset bundles. Nothing is drawn: each
// object keeps what it is given, so it can be read back.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public int mipmapCount = 1;
        public int loadedMipmapLevel, desiredMipmapLevel;
        public bool streamingMipmaps;

        public static int streamingTextureCount => Object.live.OfType<Texture>().Count(t => t.streamingMipmaps);
        public static ulong currentTextureMemory => (ulong)Object.live.OfType<Texture>().Sum(t => 4L * t.width * t.height);
        public static ulong totalTextureMemory => currentTextureMemory;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "white" };
        public void SetPixels32(Color32[] colors) => pixels = colors;
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture(width, height, depth);
        /// <summary>
        /// The texture is destroyed at once, and GetTemporary always makes a new one. Unity keeps
        /// released textures in a pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class QualitySettings
    {
        public static bool streamingMipmapsActive;
    }

    public class Shader : Object
    {
        private static readonly List<string> ids = new List<string>();
        private readonly string[] properties;

        // Stand-in only: the host creates the game's shaders as the game loads them.
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index];
        internal bool Has(string property) => properties.Contains(property);

        /// <summary>
        /// These IDs are list indexes counted from 0 in the order names are first asked for.
        /// Unity's IDs are numbers with no such order.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!ids.Contains(name)) ids.Add(name);
            return ids.IndexOf(name);
        }

        internal static string IDToProperty(int id) => ids[id];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader) { name = source.name; foreach (var v in source.values) values[v.Key] = v.Value; }

        public Shader shader { get; }
        public bool HasProperty(string property) => shader.Has(property);
        public void SetTexture(string property, Texture t) => values[property] = t;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetColor(string property, Color c) => values[property] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.IDToProperty(id), c);
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.black;
        public void SetFloat(string property, float f) => values[property] = f;
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public class Renderer : Component
    {
        private Material[] instances;
        public bool enabled = true;
        public Material sharedMaterial;
        public Bounds bounds;

        // No camera draws anything here.
        public bool isVisible => false;

        // The first read gives this renderer a copy of its material, as Unity does.
        public Material[] materials => instances ??= sharedMaterial ? new[] { sharedMaterial = new Material(sharedMaterial) } : new Material[0];
    }

    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public LightType type = LightType.Point;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    /// <summary>
    /// RectTransform is a plain class here, not the Transform subclass it is in Unity, so it sits
    /// on no GameObject.
    /// </summary>
    public class RectTransform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    // The placeholder bundle is a text file: "prefab PATH" followed by its tree of named objects,
    // two spaces deeper a level, each with the components it holds; "texture PATH WIDTH HEIGHT".
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("#")) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var stack = new List<Transform> { null };
            string prefab = null;
            foreach (var line in lines.Skip(1).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var words = line.Trim().Split(' ');
                if (words[0] == "texture")
                    bundle.assets[words[1]] = new Texture2D(int.Parse(words[2]), int.Parse(words[3])) { name = Path.GetFileNameWithoutExtension(words[1]) };
                else if (words[0] == "prefab")
                    prefab = words[1];
                else
                {
                    int depth = (line.Length - line.TrimStart().Length) / 2;
                    var go = new GameObject(words[0]);
                    foreach (var component in words.Skip(1)) go.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + component));
                    if (depth == 1) { go.asset = true; bundle.assets[prefab] = go; }
                    else go.transform.SetParent(stack[depth - 1], false);
                    if (stack.Count <= depth) stack.Add(null);
                    stack[depth] = go.transform;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var a) ? a as T : null;
        public string[] GetAllAssetNames() => assets.Keys.Select(k => k.ToLowerInvariant()).ToArray();
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get; } = new RectTransform();
    }
}
