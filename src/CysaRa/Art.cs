using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa
{
    // The mod's own pictures.
    //
    // Each embedded PNG under the icon prefix is read on first use and becomes a single
    // icon. The icon is remembered by the picture's name for the rest of the session.
    internal static class Art
    {
        private const string ResourcePrefix = "CysaRa.Icons.";
        private const string Extension = ".png";

        // Already-built icons, by the picture's name. An icon is made once and reused.
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        // Every embedded picture, by name, filled the first time anything is asked for.
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _listed;

        // Texture2D.LoadImage, looked up once. It stays null when it cannot be found, and
        // then no picture is loaded.
        private static bool _looked;
        private static Func<Texture2D, byte[], bool> _decode;

        /// <summary>
        /// The mod's own icon by this name, or null when that picture cannot be had.
        /// Built once and remembered.
        /// </summary>
        internal static Sprite Sprite(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // One lock guards the icon cache, the picture list and every build, so two threads
            // asking for the same picture still build it only once. While one picture is being
            // decoded, every other icon request waits.
            lock (Made)
            {
                if (Made.TryGetValue(name, out var done))
                {
                    return done;
                }
                // Build runs inside the lock, so a slow decode holds up every caller of Sprite,
                // Icons and Has.
                var made = Build(name);
                // A null is remembered too, so a picture that will not load does not go and
                // find out again on every item, every frame, for the rest of the session.
                Made[name] = made;
                return made;
            }
        }

        /// <summary>
        /// The icon of one embedded picture as a one-element array, or null when the
        /// picture cannot be had.
        /// </summary>
        internal static Sprite[] Icons(string name)
        {
            var icon = Sprite(name);
            // Each call hands out a new array, so callers never share one. The icon inside it is
            // the shared, remembered one.
            return icon == null ? null : new[] { icon };
        }

        /// <summary>True when the mod was built with a picture by this name in it.</summary>
        internal static bool Carries(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            lock (Made)
            {
                // List itself takes no lock, so it is called under the same lock Sprite uses.
                List();
                return Files.ContainsKey(name);
            }
        }

        /// <summary>
        /// True when an icon can actually be made from a picture by this name.
        /// </summary>
        internal static bool Has(string name)
        {
            return Sprite(name) != null;
        }

        /// <summary>Every picture the mod carries, by name. For reporting only.</summary>
        internal static IEnumerable<string> Names()
        {
            // Unlike Carries, this reads the list without taking the lock.
            List();
            return new List<string>(Files.Keys);
        }

        private static Sprite Build(string name)
        {
            var file = Read(name);
            // An empty resource is treated as missing. Read only complains when the name is
            // unknown or the stream fails, so an empty file is dropped without a warning.
            if (file == null || file.Length == 0)
            {
                return null;
            }

            // When LoadImage cannot be found, each picture name still gets its own one-time
            // warning through Complain.
            var decode = Decoder();
            if (decode == null)
            {
                Complain(name, "Unity's image reader is not where the mod expects it");
                return null;
            }

            // A small placeholder first: LoadImage replaces the pixels and, for a
            // PNG, brings the texture's own size with it.
            Texture2D texture = null;
            try
            {
                // No mip chain for icons. The 2x2 size is a placeholder that the decode
                // overwrites.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "CysaRa_" + name,
                    hideFlags = HideFlags.HideAndDontSave
                };
                if (!decode(texture, file))
                {
                    Complain(name, "the file is not a picture Unity can read");
                    Discard(texture);
                    return null;
                }
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // No mip maps; the texture is made non-readable unless its picture is
                // listed in ReadBack.
                texture.Apply(false, !ReadBack.Contains(name));

                // Centre pivot and 100 pixels per unit. For example, a 64x64 picture gives an icon
                // 0.64 units across. FullRect skips the tight mesh Unity would otherwise work out
                // from the alpha.
                var sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                if (sprite == null)
                {
                    Complain(name, "Unity would not turn the picture into an icon");
                    Discard(texture);
                    return null;
                }
                sprite.name = "CysaRa_" + name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception ex)
            {
                Complain(name, "it could not be read: " + ex.Message);
                Discard(texture);
                return null;
            }
        }

        /// <summary>
        /// A texture with mip maps made from the embedded picture by this name, or null
        /// when that picture cannot be had. Built anew on every call.
        /// </summary>
        internal static Texture2D Cloth(string name)
        {
            // Nothing here keeps or destroys the result. Each call decodes again and allocates a
            // new texture, so whoever receives it holds the only reference.
            var file = Read(name);
            var decode = Decoder();
            // Unlike Build, a missing decoder gives no warning here, and this path never takes the
            // lock.
            if (file == null || file.Length == 0 || decode == null)
            {
                return null;
            }
            Texture2D texture = null;
            try
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = "CysaRa_" + name,
                    hideFlags = HideFlags.HideAndDontSave
                };
                if (!decode(texture, file))
                {
                    Complain(name, "the file is not a picture Unity can read");
                    Discard(texture);
                    return null;
                }
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.anisoLevel = 4;
                // Builds the mip maps from the decoded pixels, then drops the CPU copy.
                texture.Apply(true, true);
                return texture;
            }
            catch (Exception ex)
            {
                Complain(name, "it could not be read: " + ex.Message);
                Discard(texture);
                return null;
            }
        }

        /// <summary>
        /// The one way of turning a picture file into a picture: Texture2D.LoadImage, found
        /// once and remembered - or not there at all, and remembered as that too.
        /// </summary>
        private static Func<Texture2D, byte[], bool> Decoder()
        {
            // _looked is set before the lookup, so a lookup that fails is never tried again this
            // session.
            if (_looked)
            {
                return _decode;
            }
            _looked = true;
            _decode = SafeAccess.Call<Func<Texture2D, byte[], bool>>(
                typeof(ImageConversion), "LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]) });
            return _decode;
        }

        // The bytes of one embedded picture, read out of the mod on every call.
        private static byte[] Read(string name)
        {
            List();
            if (!Files.TryGetValue(name, out var resource))
            {
                Complain(name, "the mod does not carry a picture by that name");
                return null;
            }
            try
            {
                using (var stream = typeof(Art).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Complain(name, "the picture inside the mod could not be opened");
                        return null;
                    }
                    using (var file = new MemoryStream())
                    {
                        stream.CopyTo(file);
                        return file.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Complain(name, "the picture inside the mod could not be opened: " + ex.Message);
                return null;
            }
        }

        private static void List()
        {
            if (_listed)
            {
                return;
            }
            // Set before the scan, so a scan that throws leaves whatever it had gathered by then,
            // and the scan never runs again.
            _listed = true;
            try
            {
                var assembly = typeof(Art).Assembly;
                foreach (var resource in assembly.GetManifestResourceNames())
                {
                    if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        || !resource.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // For example, "CysaRa.Icons.Axe.png" is 25 characters long: mid is 18
                    // and end is 25 - 18 - 4 = 3, giving "Axe".
                    var mid = ResourcePrefix.Length;
                    var end = resource.Length - mid - Extension.Length;
                    // A resource named only the prefix plus ".png" has no name left and is
                    // skipped.
                    if (end <= 0)
                    {
                        continue;
                    }
                    // Keys ignore case, so two resources that differ only in case end up as one,
                    // and the later one wins.
                    Files[resource.Substring(mid, end)] = resource;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("CysaRa could not look through its own pictures: " + ex.Message + ". Every item keeps the icon it had and nothing else is affected.");
            }
        }

        private static void Discard(Texture2D texture)
        {
            if (texture == null)
            {
                return;
            }
            try
            {
                // Destroy takes effect at the end of the frame, not at once.
                UnityEngine.Object.Destroy(texture);
            }
            catch
            {
                // Losing an unused placeholder is of no interest.
            }
        }

        private static void Complain(string name, string what)
        {
            lock (Reported)
            {
                // One warning per picture name for the whole session, whatever the reason. Later
                // problems with the same name stay silent.
                if (!Reported.Add(name))
                {
                    return;
                }
            }
            Plugin.Log?.LogWarning("CysaRa wanted its own icon " + name + " and " + what + ". Whatever uses that icon keeps the one it had. Nothing else in the mod is affected.");
        }

        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Pictures whose texture stays readable after it is applied.
        private static readonly HashSet<string> ReadBack = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MP_LanternRing_Green",
        };

    }
}
