/*
 * Keeps LZ4 copies of pack bundles in a cache folder, each named by bundle, Unity version and the
 * first 16 hex characters of its checksum. Open loads such a copy when one exists, is non-empty
 * and lists assets; otherwise it returns null and the caller reads the pack. Want records that a
 * bundle was unpacked whole and queues a job. A single Work coroutine runs the jobs one at a time:
 * Make copies the source on a background thread, has Unity recompress it, then moves the result
 * into place, and Tidy clears older copies. The first failure calls Stop, which turns the whole
 * mechanism off for the session, and Keep prunes the folder once against the pack's manifest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps LZ4 copies of the look pack's bundles, one file per bundle (BepInEx/cache/CysaRa/vault).
    /// Unity reads such a bundle from disk as needed, so from the next start each look and icon is read
    /// from its own file when shown instead of the whole pack being unpacked into memory. The pack itself
    /// is not changed.
    /// </summary>
    internal static class VaultCopies
    {
        /// <summary>
        /// Marks finished copies; Keep and Tidy use it to tell copies apart from the temporary .src
        /// and .part files that Make writes.
        /// </summary>
        private const string Ending = ".bundle";
        /// <summary>
        /// Caps the Queued set rather than Waiting: once 64 name|sum pairs have been queued this
        /// session, Want queues nothing further.
        /// </summary>
        private const int MostOpen = 64;

        /// <summary>
        /// Pending jobs, each an array of bundle name, source path and checksum, taken in arrival
        /// order by Work.
        /// </summary>
        private static readonly Queue<string[]> Waiting = new Queue<string[]>();
        /// <summary>
        /// Keys are "name|sum", so the same bundle under a new checksum counts as a separate job.
        /// </summary>
        private static readonly HashSet<string> Queued = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// KitSum results keyed by path, length and write time, so a rewritten file misses the
        /// cache and is hashed again.
        /// </summary>
        private static readonly Dictionary<string, string> Kits = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Open adds a name here and removes it from Whole, and Want does the reverse, so a name
        /// sits in at most one of the two sets.
        /// </summary>
        private static readonly HashSet<string> FromCopy = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Whole = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Last checksum seen per bundle through Open or Want; HasCopy can only answer for names
        /// recorded here.
        /// </summary>
        private static readonly Dictionary<string, string> Sums = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> MadeNow = new HashSet<string>(StringComparer.Ordinal);

        private static bool _running;
        private static bool _stopped;
        private static string _unity;
        /// <summary>
        /// Handoff from the copy thread: 0 while copying, 1 done, 2 failed. It is volatile because
        /// the thread writes it and the coroutine polls it. One slot is enough since Work runs one
        /// Make at a time.
        /// </summary>
        private static volatile int _copied;
        private static string _copyProblem;
        private static int _made;
        private static long _madeBytes;
        private static bool _tidied;
        private static bool _told;
        private static string _problem;

        /// <summary>
        /// Only the exact value "1" switches copies off; any other value leaves them on.
        /// </summary>
        internal static bool Off => Environment.GetEnvironmentVariable("MP_VAULT_COPIES_OFF") == "1";

        internal static int UsedCount => FromCopy.Count;

        internal static int WholeCount => Whole.Count;

        internal static int MadeCount => _made;

        internal static bool Busy => _running;

        internal static bool Stopped => _stopped;

        internal static IEnumerable<string> WholeNames => Whole;

        internal static bool MadeThisSession(string name) => !string.IsNullOrEmpty(name) && MadeNow.Contains(name);

        /// <summary>
        /// Returns false for a name never passed to Open or Want, because without a recorded
        /// checksum there is no path to check.
        /// </summary>
        internal static bool HasCopy(string name)
        {
            string sum;
            if (string.IsNullOrEmpty(name) || !Sums.TryGetValue(name, out sum) || !Usable(name, sum))
            {
                return false;
            }
            try
            {
                string path = PathFor(name, sum);
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string Folder
        {
            get
            {
                try
                {
                    // Falls back to a relative BepInEx/cache path if the BepInEx cache path or the
                    // combine throws.
                    return Path.Combine(Path.Combine(Paths.CachePath, "CysaRa"), "vault");
                }
                catch (Exception)
                {
                    return Path.Combine("BepInEx", "cache");
                }
            }
        }

        /// <summary>
        /// Builds the version part of copy names once and caches it. Each character that is not a
        /// letter, digit or dot becomes '_', so "1.2 x" becomes "1.2_x".
        /// </summary>
        private static string Unity()
        {
            if (_unity != null)
            {
                return _unity;
            }
            string raw = Application.unityVersion;
            if (string.IsNullOrEmpty(raw))
            {
                raw = "unity";
            }
            char[] chars = raw.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!(char.IsLetterOrDigit(chars[i]) || chars[i] == '.'))
                {
                    chars[i] = '_';
                }
            }
            _unity = new string(chars);
            return _unity;
        }

        /// <summary>Is a bundle name and a trusted content checksum safe to use as part of a file name?</summary>
        private static bool Usable(string name, string sum) => !_stopped && !Off
            && !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(sum)
            && sum.Length >= 16 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        /// <summary>Every copy's name holds the Unity version and the checked checksum, so an update of the pack or of the game simply leaves the old one behind.</summary>
        internal static string PathFor(string name, string sum) =>
            Path.Combine(Folder, name + "." + Unity() + "." + sum.Substring(0, 16).ToLowerInvariant() + Ending);

        /// <summary>SHA-256 of the given file as hex, remembered per path, size and write time.</summary>
        internal static string KitSum(string path)
        {
            // Returns null for an empty path, a missing or empty file, or any read failure;
            // otherwise 64 lowercase hex characters.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length <= 0)
                {
                    return null;
                }
                // Length and write ticks in hex make up the cache key, so a changed file gets a
                // fresh hash.
                string key = path + "|" + info.Length.ToString("x") + "|" + info.LastWriteTimeUtc.Ticks.ToString("x");
                string known;
                if (Kits.TryGetValue(key, out known))
                {
                    return known;
                }
                string computed;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (SHA256 hasher = SHA256.Create())
                {
                    byte[] hash = hasher.ComputeHash(stream);
                    StringBuilder hex = new StringBuilder(64);
                    for (int i = 0; i < hash.Length; i++)
                    {
                        hex.Append(hash[i].ToString("x2"));
                    }
                    computed = hex.ToString();
                }
                Kits[key] = computed;
                return computed;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the copy of this bundle made under its checksum, if one exists and holds assets.
        /// Returns null otherwise.
        /// </summary>
        internal static AssetBundle Open(string name, string sum)
        {
            // The sum is recorded before the Usable check, so HasCopy and later Want calls know it
            // even when no copy can be used now.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(sum))
            {
                Sums[name] = sum;
            }
            if (!Usable(name, sum))
            {
                return null;
            }
            string path;
            try
            {
                path = PathFor(name, sum);
                if (!File.Exists(path) || new FileInfo(path).Length <= 0)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

            AssetBundle bundle = null;
            string failure = null;
            try
            {
                bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception failed)
            {
                failure = failed.Message;
            }
            if (bundle != null)
            {
                // A copy that loads but lists no assets is treated like one that failed to load.
                int count = 0;
                try
                {
                    count = bundle.GetAllAssetNames().Length;
                }
                catch (Exception failed)
                {
                    failure = failed.Message;
                }
                if (count > 0)
                {
                    // Counted as read from its copy; Summary reports these sets.
                    FromCopy.Add(name);
                    Whole.Remove(name);
                    return bundle;
                }
                try
                {
                    // Unload(true) also drops any objects already loaded from the failed copy
                    // before the file is deleted.
                    bundle.Unload(true);
                }
                catch (Exception)
                {
                }
            }
            // One that cannot be opened is dropped so the pack keeps working.
            TryDelete(path);
            Plugin.Log.LogWarning("Legendary vault: the unpacked copy of " + name + " in " + Folder + " could not be opened"
                + (string.IsNullOrEmpty(failure) ? "" : " (" + failure + ")")
                + ", so it is read from the pack as before and unpacked again later.");
            return null;
        }

        /// <summary>Something wants this bundle's assets loaded right away; queue an unpacked copy for the next start.</summary>
        internal static void Want(string name, string source, string sum)
        {
            // The bundle is counted as unpacked whole even when no copy gets queued below.
            if (!string.IsNullOrEmpty(name))
            {
                FromCopy.Remove(name);
                Whole.Add(name);
                if (!string.IsNullOrEmpty(sum))
                {
                    Sums[name] = sum;
                }
            }
            // Nothing is queued without a usable name and sum, a source path, a non-headless
            // LegendArt, or room under MostOpen.
            if (!Usable(name, sum) || LegendArt.Headless || string.IsNullOrEmpty(source) || Queued.Count >= MostOpen)
            {
                return;
            }
            // A pair already queued this session is ignored, even if its job has finished.
            if (!Queued.Add(name + "|" + sum))
            {
                return;
            }
            Waiting.Enqueue(new[] { name, source, sum });

            // Only one Work coroutine exists at a time; while _running stays set, later calls just
            // add to Waiting.
            if (!_running)
            {
                _running = true;
                Supporters.Run(Work());
            }
        }

        internal static string Summary()
        {
            // An empty string means neither Open nor Want has recorded any bundle.
            if (FromCopy.Count == 0 && Whole.Count == 0)
            {
                return "";
            }
            string line = "Vault bundles: " + FromCopy.Count + " read from their unpacked copies, " + Whole.Count
                + " unpacked whole into memory"
                + (_made > 0 ? ", " + _made + " unpacked into " + Folder + " for the next start" : "") + ".";
            if (Off)
            {
                return line + " Unpacked copies are switched off with MP_VAULT_COPIES_OFF.";
            }
            if (_stopped)
            {
                return line + " Unpacked copies are off this session: " + (_problem ?? "they could not be written") + ".";
            }
            if (_running)
            {
                // Adds one for the job Make is working on, since it has already left Waiting.
                return line + " Unpacking " + (Waiting.Count + 1).ToString(CultureInfo.InvariantCulture) + " of them into "
                    + Folder + " for the next start.";
            }
            return line;
        }

        /// <summary>Once the pack is in use, keeps the folder down to the pack's bundles, one per name, for this Unity version, and takes out leftovers older than an hour.</summary>
        internal static void Keep(VaultManifest pack)
        {
            // Runs at most once per session, and never headless or while Off.
            if (_tidied || Off || LegendArt.Headless)
            {
                return;
            }
            _tidied = true;
            try
            {
                string folder = Folder;
                if (!Directory.Exists(folder))
                {
                    return;
                }
                // The ".<unity>." marker separates the bundle name from the checksum part in copy
                // names.
                string mine = "." + Unity() + ".";
                Dictionary<string, string> keep = new Dictionary<string, string>(StringComparer.Ordinal);
                // Maps each usable pack bundle to the exact file name its current copy should
                // have.
                if (pack != null)
                {
                    foreach (VaultBundle bundle in pack.Bundles)
                    {
                        if (bundle != null && Usable(bundle.Name, bundle.Sha))
                        {
                            keep[bundle.Name] = Path.GetFileName(PathFor(bundle.Name, bundle.Sha));
                        }
                    }
                }
                // Non-copy files newer than an hour are left alone, so temporary files still being
                // written are not removed.
                DateTime cutoff = DateTime.UtcNow.AddHours(-1);
                foreach (string file in Directory.GetFiles(folder))
                {
                    string file2 = Path.GetFileName(file);
                    if (file2.EndsWith(Ending, StringComparison.OrdinalIgnoreCase))
                    {
                        // Copy names start with the bundle name up to the Unity part; Usable does
                        // not reject dots in names, so the name is cut where the Unity part starts.
                        int cut = file2.LastIndexOf(mine, StringComparison.Ordinal);
                        string bundle = cut > 0 ? file2.Substring(0, cut) : file2;
                        // True when the Unity part is missing, which covers copies from another
                        // Unity version.
                        bool othersPatch = cut < 0;
                        bool older;
                        string wanted;
                        // Example: keep["hats"] is "hats.U.aaaa….bundle" and the file is
                        // "hats.U.bbbb….bundle", so the file is an older copy and is deleted.
                        // Copies of bundles missing from the manifest are kept.
                        older = keep.TryGetValue(bundle, out wanted) && !string.Equals(file2, wanted, StringComparison.OrdinalIgnoreCase);
                        if (othersPatch || older)
                        {
                            TryDelete(file);
                        }
                        continue;
                    }
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                        {
                            TryDelete(file);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static IEnumerator Work()
        {
            // Stop clears Waiting and sets _stopped, so the loop ends after the current job.
            while (Waiting.Count > 0 && !_stopped)
            {
                // Waits frame by frame while Copies.Busy is set before taking the next job.
                while (Copies.Busy)
                {
                    yield return null;
                }
                string[] job = Waiting.Dequeue();
                // Yields Make as a nested step, so its work finishes before the next job is
                // dequeued.
                yield return Make(job[0], job[1], job[2]);
            }
            // _running is cleared only here, which lets the next Want start a fresh coroutine.
            _running = false;
            Told();
        }

        private static void Told()
        {
            // Logs at most once per session, and only when something was made and nothing stopped.
            if (_told || _made == 0 || _stopped)
            {
                return;
            }
            _told = true;
            Plugin.Log.LogInfo("Legendary vault: unpacked " + _made.ToString(CultureInfo.InvariantCulture)
                + " of the pack's bundles into " + Folder + " (" + Bundles.Mb(_madeBytes) + " MB on disk). From the"
                + " next start the pack's looks and icons are read from there as needed instead of being unpacked"
                + " whole into memory.");
        }

        /// <summary>Writes one LZ4 copy into a private file and, once finished, moves it to its own name in the folder.</summary>
        private static IEnumerator Make(string name, string source, string sum)
        {
            string final;
            string src;
            string part;
            try
            {
                final = PathFor(name, sum);
                // Another process or an earlier run may already have made this copy.
                if (File.Exists(final))
                {
                    yield break;
                }
                Directory.CreateDirectory(Folder);
                // The process id goes into the temporary names so two processes sharing the folder
                // do not write the same temp files; it stays 0 if the id cannot be read.
                int pid = 0;
                try
                {
                    pid = Process.GetCurrentProcess().Id;
                }
                catch (Exception)
                {
                }
                string own = Path.Combine(Folder, name + "." + pid.ToString(CultureInfo.InvariantCulture));
                src = own + ".src";
                part = own + ".part";
            }
            catch (Exception failed)
            {
                Stop(failed.Message);
                yield break;
            }

            // Copying the whole file runs off the frame, then Unity repacks it as its own LZ4 image.
            _copied = 0;
            _copyProblem = null;
            // Locals give the thread fixed values to capture.
            string from = source;
            string into = src;
            new Thread(() =>
            {
                try
                {
                    // Overwriting replaces a stale .src left by an earlier run of this process id.
                    File.Copy(from, into, true);
                    _copied = 1;
                }
                catch (Exception failed)
                {
                    _copyProblem = failed.Message;
                    _copied = 2;
                }
            })
            { IsBackground = true }.Start();

            // Polls once per frame so the copy never blocks the frame.
            while (_copied == 0)
            {
                yield return null;
            }
            if (_copied != 1)
            {
                TryDelete(src);
                Stop("the pack bundle could not be copied: " + _copyProblem);
                yield break;
            }

            AssetBundleRecompressOperation job;
            try
            {
                // Recompresses the .src copy into the .part file as LZ4 at low thread priority;
                // the source in the pack is only read.
                job = AssetBundle.RecompressAssetBundleAsync(src, part, BuildCompression.LZ4Runtime, 0u, UnityEngine.ThreadPriority.Low);
            }
            catch (Exception failed)
            {
                TryDelete(src);
                Stop(failed.Message);
                yield break;
            }
            if (job == null)
            {
                TryDelete(src);
                Stop("Unity did not start repacking " + name);
                yield break;
            }
            while (!job.isDone)
            {
                yield return null;
            }
            try
            {
                // A job reported as successful still counts as failed if the .part file is missing
                // or empty.
                if (!(job.success && File.Exists(part) && new FileInfo(part).Length > 0))
                {
                    Stop("Unity could not repack " + name + ": " + job.humanReadableResult);
                    yield break;
                }
                long madeBytes = new FileInfo(part).Length;
                // If the final copy appeared meanwhile, this result is dropped and the existing
                // file is kept.
                if (File.Exists(final))
                {
                    TryDelete(part);
                }
                else
                {
                    File.Move(part, final);
                }
                _made++;
                _madeBytes += madeBytes;
                MadeNow.Add(name);
                // Passes the final file name so Tidy keeps it while clearing other copies of this
                // bundle.
                Tidy(name, Path.GetFileName(final));
            }
            catch (Exception failed)
            {
                Stop(failed.Message);
            }
            finally
            {
                // Runs on every exit from this block, including the yield break, so no temporary
                // files are left behind.
                TryDelete(src);
                TryDelete(part);
            }
        }

        /// <summary>Once this name's copy is in place, removes any other copy of the same bundle and leftovers older than an hour.</summary>
        private static void Tidy(string name, string keep)
        {
            // Called after each successful Make, unlike Keep, which runs only once per session.
            DateTime cutoff = DateTime.UtcNow.AddHours(-1);
            foreach (string file in Directory.GetFiles(Folder))
            {
                string file2 = Path.GetFileName(file);
                if (string.Equals(file2, keep, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (file2.EndsWith(Ending, StringComparison.OrdinalIgnoreCase))
                {
                    // Removes any other copy whose name starts with "name.", whatever its Unity or
                    // checksum part. Example: keeping "hats.U.aaaa.bundle" removes
                    // "hats.V.bbbb.bundle".
                    if (file2.StartsWith(name + ".", StringComparison.Ordinal))
                    {
                        TryDelete(file);
                    }
                    continue;
                }
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        TryDelete(file);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Only the first reason is kept and logged. After this, Usable returns false, so Open
        /// returns null and the pack is used instead.
        /// </summary>
        private static void Stop(string why)
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _problem = why;
            Waiting.Clear();
            Plugin.Log.LogWarning("Legendary vault could not keep unpacked copies of its pack bundles in " + Folder
                + " (" + why + "), so they keep loading from the pack as before. Nothing else is affected.");
        }

        /// <summary>
        /// Errors are swallowed, because a file that cannot be deleted only leaves a leftover for
        /// Keep or Tidy to retry later.
        /// </summary>
        private static void TryDelete(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
