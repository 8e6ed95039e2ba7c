// Stand-in for UnityEngine's rendering types: the renderer can't be had here, so nothing is drawn.
// Materials keep named colour properties, renderers keep shared and per-renderer materials, particle
// modules write through to their system, textures keep the size that LoadImage reads from a PNG, and
// asset bundles are read from a plain text file that names each prefab and its components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum LightType { Spot, Directional, Point }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader, even for a name that does not exist, unlike Unity, which
        /// returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
        }

        /// <summary>
        /// True only for colours set through SetColor on this material or its source, unlike Unity,
        /// where any property the shader declares counts.
        /// </summary>
        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors.TryGetValue(property, out Color color) ? color : default;
        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_materials = new Material[0];
        [SerializeField] private bool m_enabled = true;
        private bool instanced;

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = value ?? new Material[0]; instanced = false; }
        }

        /// <summary>The renderer's own copies: the first read copies the shared materials, as Unity does.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    m_materials = m_materials.Select(material => material == null ? null : new Material(material) { name = material.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public Color startColor = Color.white, endColor = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public Color startColor = Color.white, endColor = Color.white;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightType type = LightType.Point;
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        [SerializeField] private MinMaxCurve m_startSize = new MinMaxCurve(1f), m_startSpeed = new MinMaxCurve(5f);
        [SerializeField] private bool m_playOnAwake = true;
        [SerializeField] private bool m_colorOverLifetimeEnabled, m_colorBySpeedEnabled;
        [SerializeField] private MinMaxGradient m_colorOverLifetime = new MinMaxGradient(Color.white), m_colorBySpeed = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        /// <summary>
        /// Derived from playOnAwake and the object being active, unlike Unity, where it follows the
        /// system's Play and Stop state.
        /// </summary>
        public bool isPlaying => m_playOnAwake && gameObject.activeInHierarchy;
        public bool isEmitting => isPlaying;

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.m_startColor; set => system.m_startColor = value; }
            public MinMaxCurve startSize { get => system.m_startSize; set => system.m_startSize = value; }
            public MinMaxCurve startSpeed { get => system.m_startSpeed; set => system.m_startSpeed = value; }
            public bool playOnAwake { get => system.m_playOnAwake; set => system.m_playOnAwake = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_colorOverLifetimeEnabled; set => system.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.m_colorOverLifetime; set => system.m_colorOverLifetime = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_colorBySpeedEnabled; set => system.m_colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => system.m_colorBySpeed; set => system.m_colorBySpeed = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; color = max; colorMin = min; colorMax = max; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; }
        /// <summary>No pixels are kept here: the renderer can't be had, so there is nothing to read.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temporary) => Destroy(temporary);
    }

    public static class Graphics
    {
        /// <summary>Nothing is drawn: the renderer can't be had here.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            texture == null ? null : new Sprite { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes a PNG's width and height from its IHDR chunk; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is read here, unlike Unity, which also loads JPG.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature) ||
                System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0)
                return false;
            tex.Resize(width, height);
            return true;
        }

        /// <summary>The renderer can't be had here, so a texture has no pixels to encode.</summary>
        public static byte[] EncodeToPNG(Texture2D tex) => throw new NotSupportedException("The stand-in renderer keeps no pixels to encode.");
    }

    /// <summary>
    /// A bundle file here is text: the line "UnityStandIn AssetBundle", then one line a prefab,
    /// "prefab Name Component Component…", each component a UnityEngine type by name.
    /// </summary>
    public class AssetBundle : Object
    {
        private const string Header = "UnityStandIn AssetBundle";
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject root;

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws from File.ReadAllLines here, unlike Unity, which returns null
            // when a bundle fails to load.
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != Header)
                return null;
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path), root = new GameObject(Path.GetFileName(path)) };
            bundle.root.SetActive(false);
            foreach (string line in lines.Skip(1))
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0] != "prefab")
                    continue;
                GameObject prefab = new GameObject(words[1]);
                prefab.transform.SetParent(bundle.root.transform, false);
                foreach (string component in words.Skip(2))
                    prefab.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + component, true));
                bundle.prefabs[words[1]] = prefab;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            prefabs.TryGetValue(name, out GameObject prefab) ? prefab as T : null;

        /// <summary>Frees the bundle; with unloadAllLoadedObjects its prefabs are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                DestroyImmediate(root);
            prefabs.Clear();
            DestroyImmediate(this);
        }
    }
}
