/*
 * Loads PNG pictures embedded in the assembly under the CysaRa.Icons. prefix and turns them into
 * Unity sprites or mipmapped textures. List scans the manifest resource names once and maps each
 * picture's bare name to its full resource name. Read pulls the bytes through that map, and Build
 * or Cloth decode them into a fresh texture through ImageConversion.LoadImage, which Decoder looks
 * up once. Sprites are cached by name in Made, failures included, so a broken picture is built
 * once and warned about once. Name lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa
{
    internal static class Art
    {
        private const string ResourcePrefix = "CysaRa.Icons.";
        private const string Extension = ".png";

        /// <summary>
        /// Result of Build for each name, including null for pictures that failed, so a failure is
        /// not retried. It is also the lock object for Sprite and Carries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each bare picture name to its full resource name and is filled by List.
        /// </summary>
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names already warned about, so Complain logs only the first problem reported for each
        /// name.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before the scan starts, so List scans at most once even if the scan throws.
        /// </summary>
        private static bool _listed;
        /// <summary>
        /// Lets Decoder remember a null lookup too, so the reflection search happens only once.
        /// </summary>
        private static bool _looked;
        private static Func<Texture2D, byte[], bool> _decode;

        /// <summary>
        /// Returns the cached sprite, or builds it and caches it under the lock. Null or empty
        /// names return null without touching the cache.
        /// </summary>
        internal static Sprite Sprite(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Made)
            {
                Sprite cached;
                if (Made.TryGetValue(name, out cached))
                {
                    return cached;
                }
                Sprite built = Build(name);
                Made[name] = built;
                return built;
            }
        }

        /// <summary>
        /// Wraps the sprite in a one-element array, and returns null rather than an empty array
        /// when there is no sprite.
        /// </summary>
        internal static Sprite[] Icons(string name)
        {
            Sprite one = Sprite(name);
            return one != null ? new Sprite[] { one } : null;
        }

        /// <summary>
        /// Answers from the resource listing alone without reading or decoding anything, so it can
        /// be true for a picture that Has would reject.
        /// </summary>
        internal static bool Carries(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            lock (Made)
            {
                List();
                return Files.ContainsKey(name);
            }
        }

        /// <summary>
        /// Unlike Carries, this builds and caches the sprite, so it is false for a picture that
        /// exists but fails to decode.
        /// </summary>
        internal static bool Has(string name)
        {
            return Sprite(name) != null;
        }

        /// <summary>
        /// Returns a copy of the keys rather than a live view of the map.
        /// </summary>
        internal static IEnumerable<string> Names()
        {
            List();
            return new List<string>(Files.Keys);
        }

        private static Sprite Build(string name)
        {
            byte[] data = Read(name);
            if (data == null || data.Length == 0)
            {
                return null;
            }
            Func<Texture2D, byte[], bool> decoder = Decoder();
            if (decoder == null)
            {
                Complain(name, "Unity's image reader is not where the mod expects it");
                return null;
            }
            Texture2D texture = null;
            try
            {
                // The 2x2 size is a placeholder that LoadImage replaces with the decoded picture's
                // size. Icons get no mipmaps.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = "CysaRa_" + name;
                // Keeps the texture out of saves and out of unused-asset unloading, so it survives
                // while the cache holds the sprite.
                texture.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                if (!decoder(texture, data))
                {
                    Complain(name, "the file is not a picture Unity can read");
                    Discard(texture);
                    return null;
                }
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Uploads the pixels without updating mipmaps and leaves them readable on the CPU.
                texture.Apply(false, false);
                // Covers the whole picture with a centred pivot at 100 pixels per unit, so a 64x64
                // picture becomes a sprite 0.64 units wide.
                Sprite sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, (float)texture.width, (float)texture.height), new Vector2(0.5f, 0.5f), 100f);
                if (sprite == null)
                {
                    Complain(name, "Unity would not turn the picture into an icon");
                    Discard(texture);
                    return null;
                }
                sprite.name = "CysaRa_" + name;
                sprite.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception error)
            {
                // Any exception ends in a null result, which Sprite caches like any other failure.
                Complain(name, "it could not be read: " + error.Message);
                Discard(texture);
                return null;
            }
        }

        /// <summary>
        /// Builds a mipmapped texture instead of a sprite and caches nothing, so each call decodes
        /// a new texture for the caller. An unknown name is still reported by Read, but a missing
        /// decoder returns null without a warning.
        /// </summary>
        internal static Texture2D Cloth(string name)
        {
            byte[] data = Read(name);
            Func<Texture2D, byte[], bool> decoder = Decoder();
            if (data == null || data.Length == 0 || decoder == null)
            {
                return null;
            }
            Texture2D texture = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.name = "CysaRa_" + name;
                texture.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                if (!decoder(texture, data))
                {
                    Complain(name, "the file is not a picture Unity can read");
                    Discard(texture);
                    return null;
                }
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 4;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Generates the mipmaps and then drops the CPU copy, so the texture's pixels can
                // no longer be read back.
                texture.Apply(true, true);
                return texture;
            }
            catch (Exception error)
            {
                Complain(name, "it could not be read: " + error.Message);
                Discard(texture);
                return null;
            }
        }

        /// <summary>
        /// Finds LoadImage(Texture2D, byte[]) through SafeAccess and remembers the result whether
        /// or not it is null.
        /// </summary>
        private static Func<Texture2D, byte[], bool> Decoder()
        {
            if (_looked)
            {
                return _decode;
            }
            _looked = true;
            _decode = SafeAccess.Call<Func<Texture2D, byte[], bool>>(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            return _decode;
        }

        /// <summary>
        /// Goes through the listing rather than the raw name, so the name matches in any case. It
        /// warns and returns null when the name is unknown or the stream cannot be opened.
        /// </summary>
        private static byte[] Read(string name)
        {
            List();
            string resource;
            if (!Files.TryGetValue(name, out resource))
            {
                Complain(name, "the mod does not carry a picture by that name");
                return null;
            }
            try
            {
                using (Stream stream = typeof(Art).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Complain(name, "the picture inside the mod could not be opened");
                        return null;
                    }
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        return buffer.ToArray();
                    }
                }
            }
            catch (Exception error)
            {
                Complain(name, "the picture inside the mod could not be opened: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Takes only resources that start with the prefix in its exact case and end in .png in any
        /// case. The key is the text between the two and may contain further dots.
        /// </summary>
        private static void List()
        {
            if (_listed)
            {
                return;
            }
            _listed = true;
            try
            {
                foreach (string resource in typeof(Art).Assembly.GetManifestResourceNames())
                {
                    if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        || !resource.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    int start = ResourcePrefix.Length;
                    // For "CysaRa.Icons.Sword.png": start 18, length 27 - 18 - 4 = 5, giving
                    // the key "Sword".
                    int length = resource.Length - start - Extension.Length;
                    // Skips a resource made of only the prefix and the extension, which would
                    // otherwise give an empty key.
                    if (length > 0)
                    {
                        // Because keys ignore case, a later resource that differs only in case
                        // replaces an earlier one.
                        Files[resource.Substring(start, length)] = resource;
                    }
                }
            }
            catch (Exception error)
            {
                Plugin.Log?.LogWarning("CysaRa could not look through its own pictures: " + error.Message + ". Every item keeps the icon it had and nothing else is affected.");
            }
        }

        /// <summary>
        /// Destroys a half-built texture and ignores any exception, since the caller is already
        /// returning null.
        /// </summary>
        private static void Discard(Texture2D texture)
        {
            if (texture == null)
            {
                return;
            }
            try
            {
                UnityEngine.Object.Destroy(texture);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lock covers only the set. When no log exists the name is still marked as reported,
        /// so it is not warned about later.
        /// </summary>
        private static void Complain(string name, string what)
        {
            lock (Reported)
            {
                if (!Reported.Add(name))
                {
                    return;
                }
            }
            ManualLogSource log = Plugin.Log;
            if (log == null)
            {
                return;
            }
            log.LogWarning("CysaRa wanted its own icon " + name + " and " + what + ". Whatever uses that icon keeps the one it had. Nothing else in the mod is affected.");
        }
    }
}
