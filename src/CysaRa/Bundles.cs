using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace CysaRa
{
    // Opens the asset bundles the mod ships: from an unpacked copy on disk, from the copy
    // embedded in the DLL, or from a loose file beside the DLL. A missing or unreadable
    // bundle is reported once and never stops the rest of the mod.
    internal static class Bundles
    {
        /// <summary>
        /// Embedded bundles are looked up under this prefix followed by the bundle name, so
        /// "x.bundle" is read from the resource "CysaRa.Bundles.x.bundle".
        /// </summary>
        private const string ResourcePrefix = "CysaRa.Bundles.";

        internal const string FromCopy = "copy";
        internal const string FromMod = "mod";
        internal const string FromFolder = "folder";

        /// <summary>
        /// All of these tables ignore case, so "Items.bundle" and "items.bundle" share one entry.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Opened = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Stream> Streams = new Dictionary<string, Stream>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded assets, keyed by "type|bundle|asset", so a sprite and a prefab of the same name
        /// are kept apart.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> Taken = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "bundle|message" pairs that have already been warned about.
        /// </summary>
        private static readonly HashSet<string> Complained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Where each open bundle came from: FromCopy, FromMod or FromFolder.
        private static readonly Dictionary<string, string> Source = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The change in Unity's allocated memory across the call that opened each bundle; 0 where it could not be measured.
        private static readonly Dictionary<string, long> Held = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // The size in bytes of each bundle as it was read.
        private static readonly Dictionary<string, long> Sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens a bundle at most once. A failure is stored as null too, so a missing bundle is not
        /// searched for and warned about again on every call.
        /// </summary>
        internal static AssetBundle Open(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Read runs inside the lock, so two threads asking for the same bundle cannot both
            // load it.
            lock (Opened)
            {
                AssetBundle b;
                if (Opened.TryGetValue(name, out b)) return b;
                AssetBundle r = Read(name);
                Opened[name] = r;
                return r;
            }
        }

        // True when the bundle is open, embedded in this assembly, or lying beside it.
        internal static bool Present(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            lock (Opened)
            {
                AssetBundle o;
                // An entry that holds a failed open counts as not present. It does not fall
                // through to the resource and folder checks.
                if (Opened.TryGetValue(name, out o)) return (UnityEngine.Object)o != null;
            }

            try
            {
                // Only the resource metadata is asked for here, so answering does not open a
                // stream.
                if (typeof(Bundles).Assembly.GetManifestResourceInfo(ResourcePrefix + name) != null)
                    return true;
            }
            catch { }

            return Beside(name) != null;
        }

        private static AssetBundle Read(string name)
        {
            Assembly asm = typeof(Bundles).Assembly;
            string full = ResourcePrefix + name;

            Stream s = null;
            try { s = asm.GetManifestResourceStream(full); }
            catch (Exception e) { Say(name, "the bundle could not be read out of the mod: " + e.Message); return null; }

            if (s == null)
            {
                // Not embedded in this build: fall back to a bundle in the mod's folder.
                string beside = Beside(name);
                if (beside != null) return FromFile(name, beside);

                // The names the build does carry are listed in the warning, which makes a
                // misspelled bundle name easy to spot.
                string[] all = asm.GetManifestResourceNames();
                List<string> among = new List<string>();
                foreach (string n in all)
                    if (n.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase))
                        among.Add(n.Substring(ResourcePrefix.Length));
                Say(name, among.Count == 0
                    ? "it is neither inside this build nor in a Bundles folder beside CysaRa.dll (" + Folder() + "). Reinstall the whole CysaRa folder, not just the DLL"
                    : "no such bundle in this build or beside it. It carries: " + string.Join(", ", among.ToArray()));
                return null;
            }

            // An unpacked copy already on the disk is read from there instead of the one
            // inside this assembly; if it will not open, the embedded one is used.
            string copy = Copies.Ready(name, s);
            if (copy != null)
            {
                AssetBundle fromCopy = FromCopyFile(name, copy);
                // The embedded stream was only needed to prepare the copy, so it is closed once
                // the copy opens.
                if (fromCopy != null) { s.Dispose(); return fromCopy; }
            }

            long readStarted = Stopwatch.GetTimestamp();
            // The memory reading is taken before loading so that Opened_ can record what this
            // bundle added.
            long nativeBefore = Native();
            AssetBundle b;
            long size = 0;
            try
            {
                if (!s.CanSeek)
                {
                    // LoadFromStream needs a seekable stream, so the bundle is buffered in memory first.
                    MemoryStream buffered = new MemoryStream();
                    // The resource stream is closed once it is copied, and from here on only the
                    // buffer is kept.
                    using (s) s.CopyTo(buffered);
                    buffered.Position = 0;
                    s = buffered;
                }
                // For a stream that cannot seek, this is the length of the buffered copy, which is
                // the whole bundle.
                size = s.Length;
                b = AssetBundle.LoadFromStream(s);
            }
            catch (Exception e)
            {
                // Disposing here covers both the buffer and an unbuffered resource stream, because
                // s now points at whichever was used.
                s.Dispose();
                Say(name, "Unity refused the bundle: " + e.Message + ". This usually means it was built with a different Unity version than the game runs.");
                return null;
            }

            if (b == null)
            {
                s.Dispose();
                Say(name, "Unity returned nothing for a bundle of " + size + " bytes. The usual cause is a Unity version mismatch between the bundle and the game.");
                return null;
            }

            // The stream stays attached to the bundle for its whole life, see Release.
            Streams[name] = s;

            Opened_(name, FromMod, size, nativeBefore);
            // Asks Copies to unpack this bundle for the next run, which only happens after it has
            // loaded from memory.
            Copies.Want(name);
            Plugin.Log.LogInfo("Loaded the " + name + " bundle: " + size + " bytes, " + b.GetAllAssetNames().Length + " assets, in " + Ms(readStarted) + " ms.");

            return b;
        }

        // Opens the unpacked copy of a bundle; a copy that cannot be opened or lists no
        // assets is dropped, and null tells the caller to read the embedded one instead.
        private static AssetBundle FromCopyFile(string name, string file)
        {
            long started = Stopwatch.GetTimestamp();
            long before = Native();

            AssetBundle b = null;
            string refused = null;
            try { b = AssetBundle.LoadFromFile(file); }
            catch (Exception e) { refused = e.Message; }

            int assets = 0;
            if (b != null)
            {
                try { assets = b.GetAllAssetNames().Length; }
                catch (Exception e) { refused = e.Message; }
                // A bundle that opens but lists no assets is unloaded completely and counted as a
                // failed copy.
                if (assets == 0) { try { b.Unload(true); } catch { } b = null; }
            }

            if (b == null)
            {
                // The bad copy is removed so the next run does not try it again.
                Copies.Drop(file);
                Plugin.Log.LogWarning("The unpacked copy of the " + name + " bundle in " + Copies.Folder + " could not be opened" + (string.IsNullOrEmpty(refused) ? "" : " (" + refused + ")") + ", so it is read from the mod as before and unpacked again later.");
                return null;
            }

            long size = 0;
            // The size is only used for reporting, so a file that cannot be measured stays at 0.
            try { size = new FileInfo(file).Length; } catch { }
            Opened_(name, FromCopy, size, before);
            Plugin.Log.LogInfo("Loaded the " + name + " bundle from its unpacked copy: " + size + " bytes, " + assets + " assets, in " + Ms(started) + " ms.");

            return b;
        }

        // Records where a newly opened bundle came from, its size, and the memory it added.
        private static void Opened_(string name, string from, long size, long before)
        {
            Source[name] = from;
            Sizes[name] = size;

            long now = Native();
            // A reading of 0 or a fall in memory records 0 rather than a negative or made-up
            // amount. For example, 500 MB before and 520 MB after records 20 MB.
            Held[name] = before > 0 && now > before ? (now - before) : 0;
        }

        // Unity's total allocated memory, or 0 where it cannot be read.
        internal static long Native()
        {
            // The profiler call can throw where it is not available, and in that case 0 means
            // unknown.
            try { return UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong(); }
            catch { return 0; }
        }

        /// <summary>
        /// Builds a one-line report of the open bundles. Bundles that failed to open are skipped,
        /// and a bundle from the folder counts as "unpacked whole into memory" together with the
        /// embedded ones.
        /// </summary>
        internal static string Summary()
        {
            List<string> lines = new List<string>();
            long native = 0;
            int copied = 0, kept = 0;
            // The tables are read under the same lock that Open uses, so the list does not change
            // during the loop.
            lock (Opened) foreach (KeyValuePair<string, AssetBundle> open in Opened)
            {
                if (open.Value == null) continue;
                string how; Source.TryGetValue(open.Key, out how);
                long held; Held.TryGetValue(open.Key, out held);
                native += held;
                // Any source other than the copy, including FromFolder and an unknown one, is
                // counted as kept.
                if (how == FromCopy) copied++; else kept++;
                lines.Add(open.Key.Replace(".bundle", "") + " (" + (how ?? "?") + ", " + Mb(held) + " MB)");
            }
            lines.Sort(StringComparer.Ordinal);

            return lines.Count + " bundle(s) open, " + copied + " read from their unpacked copies and " + kept
                + " unpacked whole into memory, holding about " + Mb(native) + " MB: "
                + (lines.Count == 0 ? "none" : string.Join(", ", lines.ToArray())) + ". "
                + Copies.State();
        }

        internal static List<string> OpenNames()
        {
            List<string> names = new List<string>();
            lock (Opened) foreach (KeyValuePair<string, AssetBundle> open in Opened)
                if (open.Value != null) names.Add(open.Key);
            return names;
        }

        internal static string SourceOf(string name)
        {
            lock (Opened)
            {
                string how;
                // A null name is turned into an empty string, because Dictionary throws on a null
                // key.
                return Source.TryGetValue(name ?? "", out how) ? how : null;
            }
        }

        /// <summary>
        /// Rounds to whole megabytes, so 1,572,864 bytes becomes "2". The invariant culture keeps
        /// the digits the same in every locale.
        /// </summary>
        internal static string Mb(long bytes) { return Math.Round(bytes / (1024.0 * 1024.0)).ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds with one decimal place.
        /// </summary>
        private static string Ms(long started) { return Math.Round((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency, 1).ToString(System.Globalization.CultureInfo.InvariantCulture); }

        // Lets go of one bundle and of the stream an in-memory bundle is attached to.
        internal static void Release(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (Opened)
            {
                AssetBundle b;
                if (Opened.TryGetValue(name, out b))
                {
                    Opened.Remove(name);
                    // Unload(false) keeps assets that are already loaded alive, so prefabs and
                    // sprites already handed out still work.
                    if (b != null) { try { b.Unload(false); } catch (Exception e) { Plugin.Log.LogDebug("Could not let go of the " + name + " bundle: " + e.Message); } }
                }
                Source.Remove(name);
                Held.Remove(name);
                Sizes.Remove(name);
                Stream s;
                // The stream is closed only after the bundle is unloaded, so the bundle never
                // reads from a closed stream.
                if (Streams.TryGetValue(name, out s)) { Streams.Remove(name); try { s.Dispose(); } catch { } }
            }
        }

        // Where this DLL sits, falling back to BepInEx's plugin folder.
        internal static string Folder()
        {
            try
            {
                string here = typeof(Bundles).Assembly.Location;
                // Location is empty when the assembly was loaded from bytes, so BepInEx's plugin
                // folder is used instead.
                return !string.IsNullOrEmpty(here) ? Path.GetDirectoryName(here) : BepInEx.Paths.PluginPath;
            }
            catch { return BepInEx.Paths.PluginPath; }
        }

        // A bundle lying loose in a Bundles folder beside the DLL, or beside the DLL itself.
        private static string Beside(string name)
        {
            string folder = Folder();
            // The Bundles subfolder is checked before the DLL's own folder.
            foreach (string path in new string[] { Path.Combine(Path.Combine(folder, "Bundles"), name), Path.Combine(folder, name) })
            {
                try { if (File.Exists(path)) return path; }
                catch { }
            }
            return null;
        }

        private static AssetBundle FromFile(string name, string file)
        {
            AssetBundle b;
            long size = 0;
            long before = Native();
            try
            {
                size = new FileInfo(file).Length;
                b = AssetBundle.LoadFromFile(file);
            }
            catch (Exception e)
            {
                // No stream is kept for a loose file, because Unity reads it from disk.
                Say(name, "Unity refused " + file + ": " + e.Message);
                return null;
            }

            if (b == null)
            {
                Say(name, "Unity returned nothing for " + file + " (" + size + " bytes). The file may be damaged or from another Unity version; reinstall CysaRa.");
                return null;
            }

            Opened_(name, FromFolder, size, before);
            Plugin.Log.LogInfo("Loaded the " + name + " bundle from " + file + ": " + size + " bytes, " + b.GetAllAssetNames().Length + " assets.");
            return b;
        }

        // True when the bundle holds an asset of that name, whatever its path or extension.
        internal static bool Holds(string bundleName, string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return false;
            AssetBundle b = Open(bundleName);
            if (b == null) return false;
            foreach (string asset in b.GetAllAssetNames())
            {
                // Only the file name is compared, without path or extension, so
                // "assets/ui/Icon.png" matches "icon".
                if (!string.IsNullOrEmpty(asset) && string.Equals(Path.GetFileNameWithoutExtension(asset), assetName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        internal static GameObject Prefab(string bundleName, string assetName)
        {
            string key = "GameObject|" + bundleName + "|" + assetName;
            UnityEngine.Object taken;
            // A cached object that Unity has since destroyed compares equal to null, so it is
            // loaded again.
            if (Taken.TryGetValue(key, out taken) && taken != null) return (GameObject)taken;

            AssetBundle b = Open(bundleName);
            if (b == null) return null;

            GameObject prefab;
            try { prefab = b.LoadAsset<GameObject>(assetName); }
            catch (Exception e)
            {
                Say(bundleName, "loading " + assetName + " threw: " + e.Message);
                return null;
            }

            if (prefab == null)
                Say(bundleName, "the bundle has no object called " + assetName + ". It holds: " + string.Join(", ", b.GetAllAssetNames()));
            else
                Taken[key] = prefab;
            return prefab;
        }

        internal static UnityEngine.Sprite Sprite(string bundleName, string assetName)
        {
            string key = "Sprite|" + bundleName + "|" + assetName;
            UnityEngine.Object taken;
            if (Taken.TryGetValue(key, out taken) && taken != null) return (UnityEngine.Sprite)taken;

            AssetBundle b = Open(bundleName);
            if (b == null) return null;

            UnityEngine.Sprite picture = null;
            try
            {
                picture = b.LoadAsset<UnityEngine.Sprite>(assetName);
                if (picture == null)
                {
                    // A texture imported as a sprite sheet keeps its sprites as sub-assets.
                    UnityEngine.Sprite[] subs = b.LoadAssetWithSubAssets<UnityEngine.Sprite>(assetName);
                    // When the sheet holds several sprites, the first one is used.
                    picture = subs != null && subs.Length != 0 ? subs[0] : null;
                }
            }
            catch (Exception e)
            {
                Say(bundleName, "loading the picture " + assetName + " threw: " + e.Message);
                return null;
            }

            if (picture == null)
                Say(bundleName, "the bundle has no picture called " + assetName + ".");
            else
                Taken[key] = picture;
            return picture;
        }

        // Warns once per bundle and reason.
        private static void Say(string name, string what)
        {
            // Add returns false for a pair that has already been seen, which keeps the log to one
            // warning per problem.
            if (!Complained.Add(name + "|" + what)) return;
            Plugin.Log.LogWarning("CysaRa could not use the " + name + " bundle: " + what + " Everything else in the mod is unaffected.");
        }
    }
}
