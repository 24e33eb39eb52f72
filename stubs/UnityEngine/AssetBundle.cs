// The engine's plain stand-in: AssetBundle, opened from a file, bytes or a stream, handing out blank placeholders of the asked type, named as asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _names = new List<string>();

        private AssetBundle()
        {
        }

        /// <summary>The bytes the bundle was opened from.</summary>
        public byte[] Bytes { get; private set; }

        public bool isStreamedSceneAssetBundle => false;

        internal static void ResetAll()
        {
            Loaded.Clear();
        }

        private static AssetBundle Open(string bundleName, byte[] bytes)
        {
            var bundle = new AssetBundle { name = bundleName ?? string.Empty, Bytes = bytes ?? Array.Empty<byte>() };
            Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);

        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0ul);

        /// <summary>
        /// The crc and offset are ignored, and any existing file opens as a bundle, unlike Unity,
        /// which checks the CRC, reads from the offset and returns null for a file that is not a
        /// valid bundle.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return Open(Path.GetFileName(path), File.ReadAllBytes(path));
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0u);

        /// <summary>
        /// The crc is ignored and any non-null bytes are accepted, whereas Unity checks the CRC and
        /// returns null for bytes that are not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
        {
            if (binary == null)
            {
                return null;
            }
            return Open(string.Empty, binary);
        }

        public static AssetBundle LoadFromStream(Stream stream) => LoadFromStream(stream, 0u, 0u);

        public static AssetBundle LoadFromStream(Stream stream, uint crc) => LoadFromStream(stream, crc, 0u);

        /// <summary>
        /// The crc and managedReadBufferSize are ignored, and the whole stream is copied into
        /// memory at once.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize)
        {
            if (stream == null)
            {
                return null;
            }
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return Open(stream is FileStream file ? Path.GetFileName(file.Name) : string.Empty, memory.ToArray());
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.Where(bundle => !bundle._destroyed).ToArray();

        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method) => RecompressAssetBundleAsync(inputPath, outputPath, method, 0u, ThreadPriority.Low);

        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC) => RecompressAssetBundleAsync(inputPath, outputPath, method, expectedCRC, ThreadPriority.Low);

        /// <summary>
        /// The file is copied unchanged and the operation is finished before it is returned, so
        /// method, expectedCRC and priority have no effect, unlike Unity, which recompresses in the
        /// background.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC, ThreadPriority priority)
        {
            var operation = new AssetBundleRecompressOperation(inputPath, outputPath);
            try
            {
                File.Copy(inputPath, outputPath, true);
                operation.Finish(true, "Success");
            }
            catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException || failure is ArgumentException)
            {
                operation.Finish(false, failure.Message);
            }
            return operation;
        }

        /// <summary>
        /// Only names already passed to LoadAsset are known here, whereas Unity checks the bundle's
        /// contents; GetAllAssetNames below has the same limit.
        /// </summary>
        public bool Contains(string name) => _names.Contains(name?.ToLowerInvariant());

        public string[] GetAllAssetNames() => _names.ToArray();

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>
        /// Any non-empty name gives a new blank placeholder, unlike Unity, which returns null for
        /// an asset the bundle does not hold.
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            if (_destroyed || string.IsNullOrEmpty(name))
            {
                return null;
            }
            type ??= typeof(Object);
            string key = name + "|" + type.FullName;
            if (_assets.TryGetValue(key, out Object existing) && existing)
            {
                return existing;
            }
            Object placeholder = Placeholders.Create(type, Path.GetFileNameWithoutExtension(name));
            if (placeholder != null)
            {
                _assets[key] = placeholder;
                if (!_names.Contains(name.ToLowerInvariant()))
                {
                    _names.Add(name.ToLowerInvariant());
                }
            }
            return placeholder;
        }

        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));

        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();

        public Object[] LoadAllAssets(Type type) => _assets.Values.Where(asset => asset && type.IsInstanceOfType(asset)).Distinct().ToArray();

        /// <summary>
        /// Only the main placeholder is returned, without the sub-assets that Unity also returns.
        /// </summary>
        public Object[] LoadAssetWithSubAssets(string name) => new[] { LoadAsset(name) };

        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => new[] { LoadAsset<T>(name) };

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _assets.Values)
                {
                    if (asset)
                    {
                        DestroyImmediate(asset);
                    }
                }
            }
            _assets.Clear();
            _names.Clear();
            Loaded.Remove(this);
            _destroyed = true;
        }
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        internal AssetBundleRecompressOperation(string inputPath, string outputPath)
        {
            this.inputPath = inputPath;
            this.outputPath = outputPath;
        }

        public string humanReadableResult { get; private set; } = string.Empty;

        public string inputPath { get; }

        public string outputPath { get; }

        public bool success { get; private set; }

        internal void Finish(bool succeeded, string text)
        {
            success = succeeded;
            humanReadableResult = text;
            Complete();
        }
    }

    public struct BuildCompression
    {
        public static readonly BuildCompression Uncompressed = new BuildCompression("Uncompressed");
        public static readonly BuildCompression LZ4 = new BuildCompression("LZ4");
        public static readonly BuildCompression LZMA = new BuildCompression("LZMA");
        public static readonly BuildCompression UncompressedRuntime = new BuildCompression("UncompressedRuntime");
        public static readonly BuildCompression LZ4Runtime = new BuildCompression("LZ4Runtime");

        private readonly string _kind;

        private BuildCompression(string kind)
        {
            _kind = kind;
        }

        public override string ToString() => _kind ?? "Uncompressed";
    }

    internal static class Placeholders
    {
        /// <summary>A blank object of the asked type, named as asked: a GameObject (or one holding the asked component) or an asset.</summary>
        public static Object Create(Type type, string name)
        {
            if (type == typeof(Object) || type == typeof(GameObject))
            {
                return Hidden(new GameObject(name));
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract)
                {
                    return null;
                }
                GameObject holder = Hidden(new GameObject(name));
                return typeof(Transform).IsAssignableFrom(type) ? holder.transform : holder.AddComponent(type);
            }
            if (type.IsAbstract)
            {
                return null;
            }
            Object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                asset = ScriptableObject.CreateInstance(type);
            }
            else if (type == typeof(Texture) || type == typeof(Texture2D))
            {
                asset = new Texture2D(2, 2);
            }
            else if (type == typeof(RenderTexture))
            {
                asset = new RenderTexture(256, 256, 24);
            }
            else if (type == typeof(Cubemap))
            {
                asset = new Cubemap(2, TextureFormat.RGBA32, false);
            }
            else if (type == typeof(Sprite))
            {
                var texture = new Texture2D(2, 2) { name = name };
                asset = Sprite.Create(texture, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(Material))
            {
                asset = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(Shader))
            {
                return Shader.Find(name);
            }
            else if (type == typeof(AudioClip))
            {
                asset = AudioClip.Create(name, 4410, 1, 44100, false);
            }
            else if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                asset = (Object)Activator.CreateInstance(type, true);
            }
            else
            {
                return null;
            }
            asset.name = name;
            return asset;
        }

        private static GameObject Hidden(GameObject gameObject)
        {
            gameObject._isAsset = true;
            return gameObject;
        }
    }
}
