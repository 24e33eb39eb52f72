using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa
{
    // Unpacked, on-disk copies of the mod's own bundles.
    //
    // Each embedded bundle is written out to a scratch file on a background thread and then
    // repacked by Unity with LZ4 compression into the cache folder, one bundle at a time,
    // driven from the main thread once a frame. A later start finds the copy by the bundle's
    // name, size and content hash and loads it from disk instead of from the mod.
    //
    // Content hashes are remembered in a sums file named after the mod's build, so that
    // they need not be worked out again on every start.
    internal static class Copies
    {
        private const string ResourcePrefix = "CysaRa.Bundles.";
        private const string Ending = ".bundle";

        private const string SumsStart = "sums.";
        private const string SumsEnding = ".txt";

        private static string _build;
        private static string _unity;

        // A bundle's content hash, keyed by its name and size, remembered from an earlier
        // start rather than hashed all over again.
        private static readonly Dictionary<string, string> Sums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _sumsRead;
        private static Thread _summer;
        private static volatile bool _summed;

        private static readonly Queue<string> Waiting = new Queue<string>();
        private static readonly HashSet<string> Queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // What was unpacked this start.
        private static readonly HashSet<string> Made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool _wanted;
        private static bool _seeded;
        private static bool _stopped;
        private static bool _told;

        // The one unpack at a time. Begin is called on the main thread and nowhere else.
        private static string _working;
        private static string _part;

        // handed between the main thread and the writer:
        private static string _source;
        private static string _final;
        private static Thread _writer;
        private static volatile int _written; // 0 writing, 1 written, 2 gave up
        private static string _writeProblem;

        // repacking that one file
        private static AssetBundleRecompressOperation _job;

        private static int _made;
        private static long _madeBytes;
        private static string _problem;

        internal static string Folder
        {
            get
            {
                try
                {
                    return Path.Combine(Path.Combine(Paths.CachePath, "CysaRa"), "bundles");
                }
                catch (Exception)
                {
                    return Path.Combine("BepInEx", "cache");
                }
            }
        }

        /// <summary>True while there is still unpacking to be done this start.</summary>
        internal static bool Busy
        {
            // Before Seed has run, Busy reports true as soon as anything is wanted, even if
            // nothing turns out to need unpacking.
            get { return _wanted && !_stopped && (Waiting.Count > 0 || _writer != null || _job != null || !_seeded); }
        }

        // Used inside a file name, so it is kept to characters a file name may carry.
        private static string Build()
        {
            if (_build != null)
            {
                return _build;
            }
            try
            {
                // The first twelve hex digits of the module id, which changes with every build.
                _build = typeof(Copies).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);
            }
            catch (Exception)
            {
                // An empty build makes SumsFile null, so no sums are read or saved, and every
                // start hashes again.
                _build = "";
            }
            return _build;
        }

        private static string Unity()
        {
            if (_unity == null)
            {
                _unity = Clean(Application.unityVersion);
            }
            return _unity;
        }

        private static string SumsFile()
        {
            var build = Build();
            return string.IsNullOrEmpty(build) ? null : Path.Combine(Folder, SumsStart + build + SumsEnding);
        }

        // A copy's file name carries the bundle's name, the Unity version, the bundle's size
        // and its content hash, so a changed bundle or a changed game never finds an old copy.
        internal static string PathFor(string name, long length, string sum)
        {
            // A bundle named "gear.bundle" that is 1048576 bytes long gives
            // "gear.<unity>.100000.<16 hex digits>.bundle". Stem strips the ".bundle", and the
            // size is written in hex.
            return Path.Combine(Folder, Stem(name) + "." + Unity() + "." + length.ToString("x") + "." + sum + Ending);
        }

        /// <summary>
        /// The unpacked copy that can stand in for the bundle read from
        /// <paramref name="embedded"/>, found by its length and content hash. Null when no
        /// copy of this bundle has been made yet.
        /// </summary>
        internal static string Ready(string name, Stream embedded)
        {
            if (string.IsNullOrEmpty(name) || embedded == null)
            {
                return null;
            }
            try
            {
                // The stream has to be rewound after hashing, so a stream that cannot seek is
                // never matched to a copy.
                if (!embedded.CanSeek)
                {
                    return null;
                }
                var length = embedded.Length;
                ReadSums();
                var sum = SumOf(name, length);
                if (sum == null)
                {
                    // A bundle whose hash is not remembered yet is hashed here once, and noted.
                    embedded.Position = 0;
                    sum = Hash(embedded);
                    embedded.Position = 0;
                    Remember(name, length, sum);
                    // While the background hashing is still running, it saves the file itself once
                    // it ends. From then on, a sum found here is written at once.
                    if (_summed)
                    {
                        SaveSums();
                    }
                }
                var file = PathFor(name, length, sum);
                if (!File.Exists(file))
                {
                    return null;
                }
                var info = new FileInfo(file);
                // An empty file on disk counts as no copy.
                if (info.Length <= 0)
                {
                    return null;
                }
                // Found is a plain set with no lock, so this is only for the main thread.
                Found.Add(name);
                return file;
            }
            catch (Exception)
            {
                try
                {
                    embedded.Position = 0;
                }
                catch (Exception)
                {
                    // The next read of the stream fails on its own and logs it.
                }
                return null;
            }
        }

        /// <summary>True when this bundle really was taken from an unpacked copy this start.</summary>
        internal static bool HadCopy(string name)
        {
            return !string.IsNullOrEmpty(name) && Found.Contains(name);
        }

        internal static int MadeCount { get { return Made.Count; } }
        internal static int FoundCount { get { return Found.Count; } }

        /// <summary>
        /// Somebody decided an unpacked copy would help: from now on Tick does the work.
        /// </summary>
        internal static void Want(string name)
        {
            // The name is not used. Any call switches the whole unpacking on.
            _wanted = true;
        }

        /// <summary>
        /// Deletes a copy that should no longer be used, and asks for the unpacking to run.
        /// </summary>
        internal static void Drop(string file)
        {
            TryDelete(file);
            _wanted = true;
        }

        /// <summary>For the item dictionary's state.</summary>
        internal static string State()
        {
            if (_stopped)
            {
                return "Unpacked copies are off this session: " + (_problem ?? "they could not be written") + ".";
            }
            if (_made > 0 && !Busy)
            {
                return "This start unpacked " + _made + " bundle(s) into " + Folder + " (" + Bundles.Mb(_madeBytes) + " MB) for the next one.";
            }
            if (Busy)
            {
                return "Unpacking " + (Waiting.Count + (_working != null ? 1 : 0)) + " bundle(s) into " + Folder + " for the next start.";
            }
            return "Unpacked copies live in " + Folder + ".";
        }

        /// <summary>Asked of the main thread once a frame; does nothing once there is nothing to do.</summary>
        internal static void Tick()
        {
            if (!_wanted || _stopped)
            {
                return;
            }
            try
            {
                Step();
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
            }
        }

        private static void Step()
        {
            // The order per tick is: hash everything in the background (Prepare) until _summed,
            // then Seed once, then run one unpack at a time.
            if (!_seeded)
            {
                if (!_summed)
                {
                    Prepare();
                    return;
                }
                Seed();
                return;
            }
            if (_job != null)
            {
                if (_job.isDone)
                {
                    Finish();
                }
                return;
            }
            if (_writer != null)
            {
                if (_written == 0)
                {
                    // The writer thread sets _written, which is volatile, and the main thread
                    // polls it here once a frame.
                    return;
                }
                _writer = null;
                if (_written != 1)
                {
                    Stop("the bundle could not be written out: " + _writeProblem);
                    return;
                }
                // The file now holds the bundle: hand it to Unity to repack.
                _job = AssetBundle.RecompressAssetBundleAsync(_source, _part,
                    BuildCompression.LZ4Runtime, 0, UnityEngine.ThreadPriority.Low);
                if (_job == null)
                {
                    Stop("Unity did not start repacking " + _working);
                }
                return;
            }
            if (Waiting.Count == 0)
            {
                if (!_told && _made > 0)
                {
                    _told = true;
                    Plugin.Log.LogInfo("CysaRa unpacked " + _made + " of its bundles into " + Folder + " (" + Bundles.Mb(_madeBytes) + " MB on disk). From the next start they are read from there as needed instead of being unpacked whole into memory, which keeps several hundred MB out of the game's memory and makes the start faster.");
                }
                return;
            }
            Begin(Waiting.Dequeue());
        }

        /// <summary>
        /// Finds what the mod carries, removes what the folder holds that nothing uses any
        /// more, and queues the bundles that have no copy yet.
        /// </summary>
        private static void Seed()
        {
            // Set first, so a Seed that throws (Tick turns that into Stop) is never run a second
            // time.
            _seeded = true;
            var asm = typeof(Copies).Assembly;
            Directory.CreateDirectory(Folder);

            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var wanted = new List<string>();
            foreach (var resource in asm.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                    || !resource.EndsWith(Ending, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var name = resource.Substring(ResourcePrefix.Length);
                long length;
                using (var stream = asm.GetManifestResourceStream(resource))
                {
                    if (stream == null || !stream.CanSeek)
                    {
                        continue;
                    }
                    length = stream.Length;
                }
                var sum = SumOf(name, length);
                if (sum == null)
                {
                    // The length is taken again from the stream that was actually hashed.
                    sum = HashResource(asm, resource, out length);
                    if (sum == null)
                    {
                        continue;
                    }
                    Remember(name, length, sum);
                }
                var file = PathFor(name, length, sum);
                keep.Add(Path.GetFileName(file));
                // Queued keeps a name from being queued twice in one start.
                if (!File.Exists(file) && Queued.Add(name))
                {
                    wanted.Add(name);
                }
            }
            // The next start reads these back rather than hashing the bundles again.
            SaveSums();
            var sums = SumsFile();
            if (sums != null)
            {
                keep.Add(Path.GetFileName(sums));
            }
            // Runs only after the sums file is in keep, so Tidy never deletes it.
            Tidy(keep);

            // Queued in name order.
            wanted.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var name in wanted)
            {
                Waiting.Enqueue(name);
            }
            if (wanted.Count > 0)
            {
                Plugin.Log.LogInfo("CysaRa is unpacking " + wanted.Count + " of its bundles into " + Folder + " in the background, one at a time. This happens once for each bundle that is new or changed; the game plays normally meanwhile.");
            }
        }

        /// <summary>
        /// Removes copies that are not to be kept, and any other file not to be kept once it
        /// is an hour old.
        /// </summary>
        private static void Tidy(HashSet<string> keep)
        {
            var settled = DateTime.UtcNow.AddHours(-1);
            foreach (var file in Directory.GetFiles(Folder))
            {
                var leaf = Path.GetFileName(file);
                // Any ".bundle" not in keep goes at once, whatever its age. That includes copies
                // for another Unity version or other bundle contents.
                if (leaf.EndsWith(Ending, StringComparison.OrdinalIgnoreCase))
                {
                    if (!keep.Contains(leaf))
                    {
                        TryDelete(file);
                    }
                    continue;
                }
                // Other files, such as another instance's ".src" and ".part" scratch files, get an
                // hour before they are deleted.
                if (keep.Contains(leaf))
                {
                    continue;
                }
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < settled)
                    {
                        TryDelete(file);
                    }
                }
                catch (Exception)
                {
                    // The next start has the rest of them.
                }
            }
        }

        /// <summary>
        /// Unpacks one bundle: writes its embedded file out on a thread of its own; once that
        /// has finished, Step has Unity repack it into the copy's final place.
        /// </summary>
        private static void Begin(string name)
        {
            var asm = typeof(Copies).Assembly;
            var resource = ResourcePrefix + name;
            long length;
            using (var stream = asm.GetManifestResourceStream(resource))
            {
                if (stream == null || !stream.CanSeek)
                {
                    return;
                }
                length = stream.Length;
            }
            var sum = SumOf(name, length);
            if (sum == null)
            {
                // Seed remembers the sum of every bundle it queues.
                return;
            }
            _final = PathFor(name, length, sum);
            // A copy that already exists needs no work. _writer stays null, so the next tick
            // starts the next name.
            if (File.Exists(_final))
            {
                return;
            }
            // The process id keeps the scratch files of two running instances apart.
            var pid = 0;
            try
            {
                pid = Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
                // Without an id the scratch files are simply named with 0.
            }
            // For example, "gear.bundle" in process 1234 gives "gear.1234.src" and
            // "gear.1234.part".
            var scratch = Path.Combine(Folder, Stem(name) + "." + pid.ToString(CultureInfo.InvariantCulture));
            _working = name;
            _source = scratch + ".src";
            _part = scratch + ".part";
            _written = 0;
            _writeProblem = null;
            var source = _source;
            // The thread uses the local source, not _source, so it always writes to the path set
            // for this unpack.
            _writer = new Thread(() =>
            {
                try
                {
                    using (var stream = asm.GetManifestResourceStream(resource))
                    using (var file = new FileStream(source, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        stream.CopyTo(file, 1 << 20);
                    }
                    _written = 1;
                }
                catch (Exception ex)
                {
                    _writeProblem = ex.Message;
                    _written = 2;
                }
            });
            _writer.IsBackground = true;
            _writer.Start();
        }

        private static void Finish()
        {
            var ok = _job.success;
            var result = _job.humanReadableResult;
            _job = null;
            try
            {
                // Any failed repack stops all unpacking for this session, not just this bundle.
                if (!ok || !File.Exists(_part) || new FileInfo(_part).Length <= 0)
                {
                    Stop("Unity could not repack " + _working + ": " + result);
                    return;
                }
                var made = new FileInfo(_part).Length;
                // Another running instance may have made the same copy in the meantime. Its copy
                // is kept and this one is thrown away.
                if (File.Exists(_final))
                {
                    TryDelete(_part);
                }
                else
                {
                    File.Move(_part, _final);
                }
                _made++;
                _madeBytes += made;
                Made.Add(_working);
            }
            finally
            {
                // Runs whether or not the repack succeeded. After a successful move, _part no
                // longer exists, so deleting it does nothing.
                TryDelete(_source);
                TryDelete(_part);
                _working = null;
            }
        }

        private static void Stop(string why)
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _problem = why;
            // Stopping lasts for the whole session: Tick returns early from then on.
            Waiting.Clear();
            TryDelete(_source);
            TryDelete(_part);
            Plugin.Log.LogWarning("CysaRa could not keep unpacked copies of its bundles in " + Folder + " (" + why + "), so they keep loading from the mod as before. Nothing else is affected.");
        }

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
                // An unused file in the mod's own folder; the next start's work is not lost to it.
            }
        }

        // The sums file's key is the name and size together - formatted here, and only here.
        private static string SumKey(string name, long length)
        {
            // For example, "gear.bundle" of 1048576 bytes gives "gear.bundle|100000". SaveSums
            // splits on the last '|', because the hex size never contains one.
            return name + "|" + length.ToString("x");
        }

        /// <summary>The remembered content hash for these bytes; the first eight bytes of SHA-256, in hex.</summary>
        private static string SumOf(string name, long length)
        {
            lock (Sums)
            {
                string sum;
                return Sums.TryGetValue(SumKey(name, length), out sum) ? sum : null;
            }
        }

        private static void Remember(string name, long length, string sum)
        {
            lock (Sums)
            {
                Sums[SumKey(name, length)] = sum;
            }
        }

        // Reads the stream from wherever the caller had left it, to its end.
        private static string Hash(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                // A zero-length final block finishes the hash after the loop has fed in every
                // byte.
                sha.TransformFinalBlock(buffer, 0, 0);
                var hash = sha.Hash;
                var x = new StringBuilder(16);
                // Eight bytes make sixteen hex digits, which is exactly the length ReadSums
                // accepts.
                for (int i = 0; i < 8; i++)
                {
                    x.Append(hash[i].ToString("x2"));
                }
                return x.ToString();
            }
        }

        // The same hash of one of the mod's own bundles, off its own stream.
        private static string HashResource(Assembly asm, string resource, out long length)
        {
            length = 0;
            using (var stream = asm.GetManifestResourceStream(resource))
            {
                if (stream == null || !stream.CanSeek)
                {
                    return null;
                }
                length = stream.Length;
                return Hash(stream);
            }
        }

        // Read once a start; a file that cannot be read leaves nothing remembered.
        private static void ReadSums()
        {
            if (_sumsRead)
            {
                return;
            }
            _sumsRead = true;
            var file = SumsFile();
            if (file == null || !File.Exists(file))
            {
                return;
            }
            try
            {
                foreach (var row in File.ReadAllLines(file))
                {
                    var cells = row.Split('\t');
                    long length;
                    // A row needs a name, a positive hex size and a 16-digit hash. Any other row
                    // is skipped without a warning.
                    if (cells.Length == 3 && cells[0].Length > 0 && cells[2].Length == 16
                        && long.TryParse(cells[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out length)
                        && length > 0)
                    {
                        Remember(cells[0], length, cells[2]);
                    }
                }
            }
            catch (Exception)
            {
                lock (Sums)
                {
                    // One unreadable file throws away every sum, including those already read from
                    // it, so nothing half-read is trusted.
                    Sums.Clear();
                }
            }
        }

        // Written with a tab between a bundle's name, its size and its hash, through a temporary file beside it.
        private static void SaveSums()
        {
            var file = SumsFile();
            if (file == null)
            {
                return;
            }
            lock (Sums)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var all = new StringBuilder();
                    foreach (var row in Sums)
                    {
                        // The last '|' is used because a name may contain one, while the hex size
                        // never does.
                        var cut = row.Key.LastIndexOf('|');
                        if (cut <= 0)
                        {
                            continue;
                        }
                        all.Append(row.Key.Substring(0, cut)).Append('\t').Append(row.Key.Substring(cut + 1)).Append('\t').Append(row.Value).Append('\n');
                    }
                    // Written beside the file first, so an interrupted write leaves the old sums
                    // file as it was. The delete and move that follow are two separate steps.
                    var part = file + ".part";
                    File.WriteAllText(part, all.ToString());
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                    File.Move(part, file);
                }
                catch (Exception)
                {
                    // Nothing lost: the next start hashes again, which is what this was avoiding.
                }
            }
        }

        /// <summary>
        /// Reads the remembered sums and hashes, once and on a thread of its own, every
        /// bundle whose sum is not remembered yet, then saves them.
        /// </summary>
        internal static void Prepare()
        {
            if (_summer != null || _summed)
            {
                return;
            }
            try
            {
                // Read on this thread before the hashing thread starts.
                Unity();
                ReadSums();
                var asm = typeof(Copies).Assembly;
                var missing = new List<string>();
                foreach (var resource in asm.GetManifestResourceNames())
                {
                    if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        || !resource.EndsWith(Ending, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    long length;
                    using (var stream = asm.GetManifestResourceStream(resource))
                    {
                        if (stream == null || !stream.CanSeek)
                        {
                            continue;
                        }
                        length = stream.Length;
                    }
                    if (SumOf(resource.Substring(ResourcePrefix.Length), length) == null)
                    {
                        missing.Add(resource);
                    }
                }
                if (missing.Count == 0)
                {
                    _summed = true;
                    return;
                }
                _summer = new Thread(() =>
                {
                    try
                    {
                        foreach (var resource in missing)
                        {
                            var name = resource.Substring(ResourcePrefix.Length);
                            long length;
                            using (var stream = asm.GetManifestResourceStream(resource))
                            {
                                if (stream == null || !stream.CanSeek)
                                {
                                    continue;
                                }
                                length = stream.Length;
                            }
                            // Checked again, because Ready may have hashed this bundle on the main
                            // thread since the list was made.
                            if (SumOf(name, length) == null)
                            {
                                var sum = HashResource(asm, resource, out length);
                                if (sum != null)
                                {
                                    Remember(name, length, sum);
                                }
                            }
                        }
                        SaveSums();
                    }
                    catch (Exception)
                    {
                        // The next start hashes what this one did not.
                    }
                    finally
                    {
                        // Set even when hashing fails, so Step moves on to Seed, which hashes on
                        // the main thread whatever is still missing.
                        _summed = true;
                    }
                });
                _summer.IsBackground = true;
                _summer.Priority = System.Threading.ThreadPriority.BelowNormal;
                _summer.Start();
            }
            catch (Exception)
            {
                _summed = true;
            }
        }

        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "unity";
            }
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Anything other than letters, digits and dots becomes '_'. For example, "a b/c"
                // becomes "a_b_c".
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private static string Stem(string name)
        {
            return name.EndsWith(Ending, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - Ending.Length)
                : name;
        }
    }
}
