// Stands in for the engine's assets: textures, sprites, materials, shaders, renderers, colliders and asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Holds its size and plain pixel data; nothing is drawn.</summary>
    public partial class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub, unlike Unity, which
        /// allocates the texture in the given format, with mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white is not null) return _white;
                _white = new Texture2D(4, 4) { name = "WhiteTexture" };
                _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                return _white;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
            return true;
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// In this stub only makeNoLongerReadable has an effect, unlike Unity, where Apply uploads
        /// the pixels to the GPU and rebuilds the mip levels when updateMipmaps is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; }
        public Rect rect { get; }
        /// <summary>
        /// This stub always gives the same value as rect, unlike Unity, where a sprite packed into
        /// an atlas can have a textureRect that differs from its rect.
        /// </summary>
        public Rect textureRect => rect;
    }

    public partial class Shader : Object
    {
    }

    public partial class Material : Object
    {
        public Shader shader { get; set; }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public partial class Collider : Component
    {
    }

    /// <summary>
    /// The placeholder bundle is text: the first line "Prefab: Component ...", each next line a child
    /// "name" or "name: Component ...". Component names are found among the loaded assemblies.
    /// </summary>
    public sealed partial class AssetBundle : Object
    {
        private readonly string[] _lines;
        private readonly Dictionary<string, GameObject> _loaded = new Dictionary<string, GameObject>();

        private AssetBundle(byte[] data)
        {
            _lines = Encoding.UTF8.GetString(data).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle(binary);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            return LoadFromMemory(memory.ToArray());
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            if (destroyed || _lines.Length == 0 || !typeof(GameObject).IsAssignableFrom(type)) return null;
            (string prefabName, string[] components) = Split(_lines[0]);
            if (!string.Equals(prefabName, name, StringComparison.OrdinalIgnoreCase)) return null;
            if (_loaded.TryGetValue(prefabName, out GameObject existing)) return existing;
            GameObject prefab = Build(prefabName, components, null);
            foreach (string line in _lines.Skip(1))
            {
                (string childName, string[] childComponents) = Split(line);
                Build(childName, childComponents, prefab.transform);
            }
            return _loaded[prefabName] = prefab;
        }

        private static (string name, string[] components) Split(string line)
        {
            int colon = line.IndexOf(':');
            if (colon < 0) return (line, Array.Empty<string>());
            return (line.Substring(0, colon).Trim(), line.Substring(colon + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        private static GameObject Build(string name, string[] components, Transform parent)
        {
            GameObject go = new GameObject(name) { isAsset = true };
            go.transform.Link(parent);
            foreach (string component in components)
            {
                Type type = ResolveComponent(component);
                if (type == null) Debug.LogWarning("The referenced script (" + component + ") on this Behaviour is missing!");
                else go.AddComponent(type);
            }
            return go;
        }

        /// <summary>Searches the loaded assemblies, then the ones they reference (the game's may not be loaded yet).</summary>
        private static Type ResolveComponent(string simpleName)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            IEnumerable<Assembly> referenced = loaded.SelectMany(a => a.GetReferencedAssemblies()).Select(LoadOrNull).Where(a => a != null);
            foreach (Assembly assembly in loaded.Concat(referenced))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                Type match = types.FirstOrDefault(t => t.Name == simpleName && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract);
                if (match != null) return match;
            }
            return null;
        }

        private static Assembly LoadOrNull(AssemblyName name)
        {
            try
            {
                return Assembly.Load(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
