/*
 * Loads Unity asset bundles for the mod, looking first for a manifest resource under
 * CysaRa.Bundles. and then for a file in a Bundles folder or beside the DLL. Open caches each
 * bundle by name, failed loads included as null, and Read or FromFile does the actual loading.
 * Prefab and Sprite then load named assets from an opened bundle and cache them in Taken. A bundle
 * loaded from an embedded stream keeps that stream in Streams, and Release unloads the bundle and
 * disposes the stream together. Say prints each distinct warning only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace CysaRa
{
    internal static class Bundles
    {
        private const string ResourcePrefix = "CysaRa.Bundles.";

        /// <summary>
        /// Bundle for each name, with null for a failed load. Its lock also guards Streams inside
        /// Release.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Opened = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Embedded streams that loaded bundles were read from, kept open until Release.
        /// </summary>
        private static readonly Dictionary<string, Stream> Streams = new Dictionary<string, Stream>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded assets keyed by asset type, bundle name and asset name.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> Taken = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Complained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A cached null means an earlier attempt failed. It is returned without retrying until
        /// Release removes the entry.
        /// </summary>
        internal static AssetBundle Open(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Opened)
            {
                AssetBundle cached;
                if (Opened.TryGetValue(name, out cached))
                {
                    return cached;
                }
                AssetBundle loaded = Read(name);
                Opened[name] = loaded;
                return loaded;
            }
        }

        /// <summary>
        /// Checks availability without loading anything. A cached result wins, so a bundle that
        /// failed to load reports false even if its file exists. Otherwise an embedded resource or
        /// a file on disk counts as present without being opened.
        /// </summary>
        internal static bool Present(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            lock (Opened)
            {
                AssetBundle loaded;
                if (Opened.TryGetValue(name, out loaded))
                {
                    return loaded != null;
                }
            }
            try
            {
                // Matches the resource name exactly, while the listing in Read matches the prefix
                // in any case.
                if (typeof(Bundles).Assembly.GetManifestResourceInfo(ResourcePrefix + name) != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return Beside(name) != null;
        }

        private static AssetBundle Read(string name)
        {
            Assembly assembly = typeof(Bundles).Assembly;
            string resource = ResourcePrefix + name;
            Stream stream = null;
            try
            {
                stream = assembly.GetManifestResourceStream(resource);
            }
            catch (Exception error)
            {
                Say(name, "the bundle could not be read out of the mod: " + error.Message);
                return null;
            }
            if (stream == null)
            {
                // With no embedded resource, a file on disk is tried before giving up.
                string beside = Beside(name);
                if (beside != null)
                {
                    return FromFile(name, beside);
                }
                // Lists the bundles this build does carry so the warning can name them. When there
                // are none, the warning points to an incomplete install instead.
                string[] names = assembly.GetManifestResourceNames();
                List<string> carried = new List<string>();
                foreach (string resourceName in names)
                {
                    if (resourceName.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        carried.Add(resourceName.Substring(ResourcePrefix.Length));
                    }
                }
                Say(name, carried.Count == 0
                    ? "it is neither inside this build nor in a Bundles folder beside CysaRa.dll ("
                        + Folder() + "). Reinstall the whole CysaRa folder, not just the DLL"
                    : "no such bundle in this build or beside it. It carries: " + string.Join(", ", carried.ToArray()));
                return null;
            }
            long size = 0;
            long started = Stopwatch.GetTimestamp();
            AssetBundle bundle;
            try
            {
                // A stream that cannot seek is copied into memory and replaced by the copy, so the
                // bundle loads from a seekable stream whose Length can be read.
                if (!stream.CanSeek)
                {
                    MemoryStream buffer = new MemoryStream();
                    using (stream)
                    {
                        stream.CopyTo(buffer);
                    }
                    buffer.Position = 0L;
                    stream = buffer;
                }
                size = stream.Length;
                bundle = AssetBundle.LoadFromStream(stream);
            }
            catch (Exception error)
            {
                // The stream, whether the original or the copy, is disposed only on failure. On
                // success it stays open in Streams.
                stream.Dispose();
                Say(name, "Unity refused the bundle: " + error.Message + ". This usually means it was built with a different Unity version than the game runs.");
                return null;
            }
            if (bundle == null)
            {
                stream.Dispose();
                Say(name, "Unity returned nothing for a bundle of " + size + " bytes. The usual cause is a Unity version mismatch between the bundle and the game.");
                return null;
            }
            // Kept open because the bundle was loaded from it; Release disposes it after unloading
            // the bundle.
            Streams[name] = stream;
            Plugin.Log.LogInfo("Loaded the " + name + " bundle: " + size + " bytes, " + bundle.GetAllAssetNames().Length + " assets, in " + Ms(started) + " ms.");
            return bundle;
        }

        private static string Ms(long started)
        {
            // Turns Stopwatch ticks into milliseconds. With a Frequency of 10,000,000 and 25,340
            // elapsed ticks, 25,340 * 1000 / 10,000,000 = 2.534, which is logged as 2.5.
            double elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            return Math.Round(elapsed, 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes the bundle from the cache so the next Open loads it again. Unload(false) leaves
        /// assets already taken from it alive, so their entries in Taken still work. The stream is
        /// disposed after the unload, and a bundle loaded from a file has no stream entry.
        /// </summary>
        internal static void Release(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            lock (Opened)
            {
                AssetBundle loaded;
                Stream stream;
                if (Opened.TryGetValue(name, out loaded))
                {
                    Opened.Remove(name);
                    if (loaded != null)
                    {
                        try
                        {
                            loaded.Unload(false);
                        }
                        catch (Exception error)
                        {
                            Plugin.Log.LogDebug("Could not let go of the " + name + " bundle: " + error.Message);
                        }
                    }
                }
                if (Streams.TryGetValue(name, out stream))
                {
                    Streams.Remove(name);
                    try
                    {
                        stream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the folder of the loaded DLL. When Location is empty or reading it throws, it
        /// falls back to the BepInEx plugin folder.
        /// </summary>
        internal static string Folder()
        {
            try
            {
                string location = typeof(Bundles).Assembly.Location;
                return string.IsNullOrEmpty(location) ? Paths.PluginPath : Path.GetDirectoryName(location);
            }
            catch (Exception)
            {
                return Paths.PluginPath;
            }
        }

        /// <summary>
        /// Returns the first path that exists, checking folder/Bundles/name before folder/name. An
        /// error on one candidate just moves on to the next.
        /// </summary>
        private static string Beside(string name)
        {
            string folder = Folder();
            string[] candidates = new string[]
            {
                Path.Combine(Path.Combine(folder, "Bundles"), name),
                Path.Combine(folder, name)
            };
            foreach (string path in candidates)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Loads straight from disk, so there is no stream to keep. Caching of the result is left
        /// to Open.
        /// </summary>
        private static AssetBundle FromFile(string name, string file)
        {
            AssetBundle bundle;
            long size = 0L;
            try
            {
                size = new FileInfo(file).Length;
                bundle = AssetBundle.LoadFromFile(file);
            }
            catch (Exception error)
            {
                Say(name, "Unity refused " + file + ": " + error.Message);
                return null;
            }
            if (bundle == null)
            {
                Say(name, "Unity returned nothing for " + file + " (" + size + " bytes). The file may be damaged or from another Unity version; reinstall CysaRa.");
                return null;
            }
            Plugin.Log.LogInfo("Loaded the " + name + " bundle from " + file + ": " + size + " bytes, " + bundle.GetAllAssetNames().Length + " assets.");
            return bundle;
        }

        /// <summary>
        /// Compares the name with each asset path's file name minus its extension, ignoring case,
        /// so "Sword" matches "assets/gear/sword.prefab". Opening the bundle here also caches it.
        /// </summary>
        internal static bool Holds(string bundleName, string assetName)
        {
            if (string.IsNullOrEmpty(assetName))
            {
                return false;
            }
            AssetBundle bundle = Open(bundleName);
            if (bundle == null)
            {
                return false;
            }
            foreach (string path in bundle.GetAllAssetNames())
            {
                if (!string.IsNullOrEmpty(path)
                    && string.Equals(Path.GetFileNameWithoutExtension(path), assetName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static GameObject Prefab(string bundleName, string assetName)
        {
            // The type prefix keeps a GameObject and a Sprite with the same name in separate
            // entries.
            string key = "GameObject|" + bundleName + "|" + assetName;
            UnityEngine.Object held;
            // Unity's null check treats a destroyed object as null, so a destroyed cached asset is
            // loaded again.
            if (Taken.TryGetValue(key, out held) && held != null)
            {
                return (GameObject)held;
            }
            AssetBundle bundle = Open(bundleName);
            if (bundle == null)
            {
                return null;
            }
            GameObject asset;
            try
            {
                asset = bundle.LoadAsset<GameObject>(assetName);
            }
            catch (Exception error)
            {
                Say(bundleName, "loading " + assetName + " threw: " + error.Message);
                return null;
            }
            // A miss is not cached, so each call runs LoadAsset again, while Say keeps the warning
            // to a single copy.
            if (asset == null)
            {
                Say(bundleName, "the bundle has no object called " + assetName + ". It holds: " + string.Join(", ", bundle.GetAllAssetNames()));
            }
            else
            {
                Taken[key] = asset;
            }
            return asset;
        }

        internal static Sprite Sprite(string bundleName, string assetName)
        {
            string key = "Sprite|" + bundleName + "|" + assetName;
            UnityEngine.Object held;
            if (Taken.TryGetValue(key, out held) && held != null)
            {
                return (Sprite)held;
            }
            AssetBundle bundle = Open(bundleName);
            if (bundle == null)
            {
                return null;
            }
            Sprite asset = null;
            try
            {
                asset = bundle.LoadAsset<Sprite>(assetName);
                if (asset == null)
                {
                    // When no top-level Sprite has that name, it takes the first Sprite among the
                    // named asset's sub-assets.
                    Sprite[] within = bundle.LoadAssetWithSubAssets<Sprite>(assetName);
                    asset = within != null && within.Length != 0 ? within[0] : null;
                }
            }
            catch (Exception error)
            {
                Say(bundleName, "loading the picture " + assetName + " threw: " + error.Message);
                return null;
            }
            if (asset == null)
            {
                Say(bundleName, "the bundle has no picture called " + assetName + ".");
            }
            else
            {
                Taken[key] = asset;
            }
            return asset;
        }

        private static void Say(string name, string what)
        {
            // Deduplicates on the bundle name and the message together, so one bundle can log
            // several different problems, each of them once.
            if (!Complained.Add(name + "|" + what))
            {
                return;
            }
            Plugin.Log.LogWarning("CysaRa could not use the " + name + " bundle: " + what + " Everything else in the mod is unaffected.");
        }
    }
}
