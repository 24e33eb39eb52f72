/*
 * Measures memory around the mod's content steps and writes it to the plugin log.
 * MemoryReport.Measure wraps a step. It takes a Snap (process commit from Windows counters or the
 * Process class, Unity's profiler counters, the managed heap) before and after the step, and
 * stores the difference as a Step. For steps in the census list it also asks MemoryCensus for a
 * line naming the textures, meshes, materials, clips and game objects that appeared in between.
 * Line and Say later fold the stored Steps and the Inside parts into one summary and consume them,
 * so each summary covers only what came after the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

namespace CysaRa
{
    /// <summary>
    /// Records which Unity assets existed before a step, so that afterwards only the assets created
    /// in between are listed and sized. Before makes an instance, and Measure uses it once through
    /// Say when the step ends.
    /// </summary>
    internal sealed class MemoryCensus
    {
        /// <summary>
        /// Follows Timing.On and is switched off only when MP_MEMORY_CENSUS is exactly "0". An
        /// unset variable reads as null, which is not "0", so the census stays on.
        /// </summary>
        internal static bool On { get { return Timing.On && Environment.GetEnvironmentVariable("MP_MEMORY_CENSUS") != "0"; } }

        internal static MemoryCensus Before(string step)
        {
            // Null means no census: it is switched off, the name is empty, the step is outside
            // Steps, or listing the objects failed. Measure checks for null before calling Say.
            if (!On || string.IsNullOrEmpty(step) || !Steps.Contains(step)) { return null; }
            try
            {
                MemoryCensus c = new MemoryCensus();
                // Only instance IDs are kept, not the objects, so the snapshot holds no
                // references. Game objects are compared by total count, not by identity, so a
                // plain number is enough for them.
                Ids(c._textures, Resources.FindObjectsOfTypeAll<Texture>());
                Ids(c._meshes,   Resources.FindObjectsOfTypeAll<Mesh>());
                Ids(c._materials, Resources.FindObjectsOfTypeAll<Material>());
                Ids(c._clips,    Resources.FindObjectsOfTypeAll<AudioClip>());
                c._objects = Resources.FindObjectsOfTypeAll<GameObject>().Length;
                return c;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Instance IDs of every asset of each kind present when Before ran; Line skips anything
        /// whose ID is in these sets.
        /// </summary>
        private readonly HashSet<int> _textures = new HashSet<int>();
        private readonly HashSet<int> _meshes = new HashSet<int>();
        private readonly HashSet<int> _materials = new HashSet<int>();
        private readonly HashSet<int> _clips = new HashSet<int>();
        private int _objects;

        // The content steps that get a census.
        internal static readonly HashSet<string> Steps = new HashSet<string>(StringComparer.Ordinal)
        { "SupporterLegendaries", "RedOne", "LivingWater", "Vetr", "Vordr", "RuneHearth", "RuneHand", "RoofPieces", "YulePieces", "Underwater", "UnderwaterGear" };

        /// <summary>
        /// The null check uses Unity's overloaded comparison, so destroyed objects still returned
        /// by the search are skipped as well.
        /// </summary>
        private static void Ids(HashSet<int> into, UnityEngine.Object[] all) { foreach (UnityEngine.Object one in all) { if (one != null) { into.Add(one.GetInstanceID()); } } }

        /// <summary>
        /// Any failure while building the line is logged at debug level instead of escaping from
        /// the finally block of Measure that calls this.
        /// </summary>
        internal void Say(string step, long commit, long native, long managed)
        {
            try { Plugin.Log.LogInfo(Line(step, commit, native, managed)); }
            catch (Exception e) { Plugin.Log.LogDebug("The memory census for " + step + " could not be written: " + e.Message); }
        }
        /// <summary>
        /// Walks each asset kind again, keeps only those whose IDs were absent at Before, and sums
        /// their estimated bytes. The game-object figure is a difference of totals, so it is
        /// negative when the step destroyed more objects than it made.
        /// </summary>
        private string Line(string step, long commit, long native, long managed)
        {
            List<Found> textures = new List<Found>();
            long textureTotal = 0; int renderTargets = 0;
            foreach (Texture one in Resources.FindObjectsOfTypeAll<Texture>())
            {
                if (one == null || _textures.Contains(one.GetInstanceID())) { continue; }
                long bytes = TextureBytes(one);
                // Render targets are counted separately, so the line can say how many of the new
                // textures are render targets.
                if (one is RenderTexture) { renderTargets++; }
                textureTotal += bytes;
                textures.Add(new Found { Name = (!string.IsNullOrEmpty(one.name) ? one.name : "unnamed") + " " + one.width.ToString(CultureInfo.InvariantCulture) + "x" + one.height.ToString(CultureInfo.InvariantCulture) + " " + Kind(one), Bytes = bytes });
            }
            List<Found> meshes = new List<Found>();
            long meshTotal = 0, vertices = 0; int readable = 0;
            foreach (Mesh one in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                if (one == null || _meshes.Contains(one.GetInstanceID())) { continue; }
                bool kept;
                long bytes = MeshBytes(one, out kept);
                if (kept) { readable++; }
                meshTotal += bytes; vertices += one.vertexCount;
                meshes.Add(new Found { Name = (!string.IsNullOrEmpty(one.name) ? one.name : "unnamed") + " " + one.vertexCount.ToString(CultureInfo.InvariantCulture) + " vertices" + (kept ? " kept readable" : ""), Bytes = bytes });
            }
            int materials = 0;
            foreach (Material one in Resources.FindObjectsOfTypeAll<Material>()) { if (one != null && !_materials.Contains(one.GetInstanceID())) { materials++; } }
            int clips = 0; long pcm = 0;
            foreach (AudioClip one in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (one == null || _clips.Contains(one.GetInstanceID())) { continue; }
                clips++;
                // Only clips fully decompressed in memory are counted, at two bytes per sample per
                // channel. A loaded stereo clip of 441000 samples adds 441000 × 2 × 2 = 1764000
                // bytes, about 1.7 MB.
                if (one.loadType == AudioClipLoadType.DecompressOnLoad && one.loadState == AudioDataLoadState.Loaded) { pcm += (long)one.samples * one.channels * 2; }
            }
            int objects = Resources.FindObjectsOfTypeAll<GameObject>().Length - _objects;
            return "Memory census for " + step + ": it added " + textures.Count.ToString(CultureInfo.InvariantCulture) + " texture(s) holding about " + MemoryReport.Mb(textureTotal) + " MB" + (renderTargets > 0 ? " (" + renderTargets.ToString(CultureInfo.InvariantCulture) + " of them render targets)" : "") + Top(textures, 6) + ", " + meshes.Count.ToString(CultureInfo.InvariantCulture) + " mesh(es) with " + vertices.ToString(CultureInfo.InvariantCulture) + " vertices holding about " + MemoryReport.Mb(meshTotal) + " MB, " + readable.ToString(CultureInfo.InvariantCulture) + " kept readable" + Top(meshes, 4) + ", " + materials.ToString(CultureInfo.InvariantCulture) + " material(s), " + clips.ToString(CultureInfo.InvariantCulture) + " sound clip(s) with about " + MemoryReport.Mb(pcm) + " MB unpacked, and " + objects.ToString(CultureInfo.InvariantCulture) + " game object(s). The step committed " + Signed(commit) + " MB, Unity counted " + Signed(native) + " MB native and " + Signed(managed) + " MB managed; textures and meshes live mostly in the graphics driver, which Unity's native figure leaves out.";
        }
        private sealed class Found { internal string Name; internal long Bytes; }
        /// <summary>
        /// Sorts the given list in place, largest first, so the caller's list order changes. Sizes
        /// here keep one decimal, unlike the whole-MB totals around them.
        /// </summary>
        private static string Top(List<Found> all, int most) { if (all.Count == 0) { return ""; } all.Sort(delegate(Found a, Found b) { return b.Bytes.CompareTo(a.Bytes); }); List<string> parts = new List<string>(); for (int i = 0; i < all.Count && i < most; i++) { parts.Add(all[i].Name + " " + Math.Round(all[i].Bytes / 1048576.0, 1).ToString(CultureInfo.InvariantCulture) + " MB"); } return " (biggest: " + string.Join(", ", parts.ToArray()) + ")"; }
        /// <summary>
        /// Rounds to whole MB and puts a plus on zero and on gains: 1.6 MB gives "+2", and -0.4 MB
        /// rounds to zero and gives "+0".
        /// </summary>
        private static string Signed(long bytes) { long mb = (long)Math.Round(bytes / 1048576.0); return (mb >= 0 ? "+" : "") + mb.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Gives the pixel format for 2D textures and render targets, and the type name for any
        /// other texture.
        /// </summary>
        private static string Kind(Texture one) { Texture2D t2 = one as Texture2D; if (t2 != null) { return t2.format.ToString(); } RenderTexture rt = one as RenderTexture; if (rt != null) { return "render target " + rt.format.ToString(); } return one.GetType().Name; }

        // The bytes a texture holds: a Texture2D from its format, a render
        // texture from its format and depth, anything else at four bytes a
        // pixel.
        internal static long TextureBytes(Texture one)
        {
            // A Texture2D goes through MemoryReport's format table, so the census and the texture
            // summary size it the same way.
            Texture2D t2 = one as Texture2D; if (t2 != null) { return MemoryReport.TextureBytes(t2); }
            RenderTexture rt = one as RenderTexture;
            if (rt != null)
            {
                // volumeDepth counts the slices of a 3D or array target; Max keeps a zero from
                // wiping out the size of a flat one.
                long pixels = (long)rt.width * rt.height * Math.Max(1, rt.volumeDepth);
                // Bytes per pixel of the formats a render texture is made of.
                int color = 4;
                switch (rt.format)
                {
                    case RenderTextureFormat.ARGBHalf:
                    case RenderTextureFormat.RGFloat:
                    case RenderTextureFormat.RGHalf:
                        color = 8; break;
                    case RenderTextureFormat.ARGBFloat:
                        color = 16; break;
                    case RenderTextureFormat.R8:
                        color = 1; break;
                    case RenderTextureFormat.RHalf:
                    case RenderTextureFormat.R16:
                        color = 2; break;
                    default: break;
                }
                // depth is in bits, so depth/8 adds its bytes per pixel, and mips add a third.
                // Multiplying before the /3 keeps integer precision: a 1920x1080 ARGB32 target
                // with a 24-bit depth buffer and no mips is 2073600 × 7 × 3 / 3 = 14515200 bytes,
                // about 14 MB.
                return pixels * (color + rt.depth / 8) * (rt.useMipMap ? 4 : 3) / 3;
            }
            // A cube map holds six faces at four bytes a pixel.
            if (one is Cubemap) { return (long)one.width * one.height * 4 * 6; }
            return (long)one.width * one.height * 4;
        }

        // What a Mesh holds, read from the geometry rather than from Unity's
        // counters, and doubled when the mesh is kept CPU-readable.
        internal static long MeshBytes(Mesh one, out bool kept)
        {
            // kept is set only after all sizes are read, so a failure part-way returns the partial
            // byte count as not readable and never doubled.
            kept = false;
            if (one == null) { return 0; }
            long bytes = 0;
            try
            {
                // Per vertex stream, at the stride the GPU reports.
                int vertices = one.vertexCount;
                // A mesh of 1000 vertices in one stream with a stride of 48 adds 48000 bytes here.
                for (int s = 0; s < one.vertexBufferCount; s++) { bytes += (long)vertices * one.GetVertexBufferStride(s); }
                // Indices follow the format, 16 or 32 bits.
                int indexSize = one.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32 ? 4 : 2;
                // GetIndexCount is unsigned, so the product widens to long. 3000 16-bit indices
                // add 6000 bytes, giving 54000 for the example mesh, or 108000 once it is doubled
                // for being readable.
                for (int s = 0; s < one.subMeshCount; s++) { bytes += one.GetIndexCount(s) * indexSize; }
                kept = one.isReadable;
            }
            catch (Exception) { return bytes; }
            return kept ? bytes * 2 : bytes;
        }
    }

    internal static class MemoryReport
    {
        /// <summary>
        /// Sequential layout of the Win32 PROCESS_MEMORY_COUNTERS_EX structure. The nuint fields
        /// follow pointer size, so the layout fits both 32- and 64-bit processes, and PrivateUsage,
        /// the commit charge, exists only in this extended form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Counters
        {
            public uint Size;
            public uint PageFaults;
            public nuint PeakWorkingSet;
            public nuint WorkingSet;
            public nuint PeakPagedPool;
            public nuint PagedPool;
            public nuint PeakNonPagedPool;
            public nuint NonPagedPool;
            public nuint PagefileUsage;
            public nuint PeakPagefileUsage;
            public nuint PrivateUsage;
        }

        /// <summary>
        /// One function under two entry points: the kernel32 name is tried first and the psapi one
        /// is the fallback.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
        private static extern bool ProcessInfo(IntPtr process, out Counters counters, uint size);
        [DllImport("psapi.dll", EntryPoint = "GetProcessMemoryInfo")]
        private static extern bool PsapiInfo(IntPtr process, out Counters counters, uint size);

        /// <summary>
        /// Depth of the Measure calls now running; Later ignores commit while it is above zero.
        /// </summary>
        private static int _measuring;
        /// <summary>
        /// Baseline reading for every "since CysaRa started loading" delta in Line; it stays all
        /// zeros until Start runs.
        /// </summary>
        private static Snap _start;
        private static bool _started;
        private static bool _noWindows;

        internal static void Start()
        {
            // Only the first call sets the baseline for "since CysaRa started loading". Line
            // reads _start even if Start was never called, and in that case the baseline is all
            // zeros.
            if (_started) { return; }
            _started = true;
            _start = Take();
        }

        // One reading, commit charge first (kernel32, psapi fallback, then
        // the Process class), then Unity's own counters and the managed heap.
        internal static Snap Take()
        {
            // Fields stay at zero when a counter cannot be read, so a failed reading shows up as a
            // drop to zero in any delta taken from it.
            Snap s = new Snap();
            Os(out s.Commit, out s.Working);
            try
            {
                s.Native = Profiler.GetTotalAllocatedMemoryLong();
                s.Heap = Profiler.GetMonoHeapSizeLong();
                s.Reserved = Profiler.GetTotalReservedMemoryLong();
            }
            catch (Exception) { }
            // false asks for the current size without forcing a collection, so the reading does
            // not shrink the heap it is measuring.
            try { s.Managed = GC.GetTotalMemory(false); }
            catch (Exception) { }
            return s;
        }

        // Per process on Windows; elsewhere .NET's own count.
        private static bool _noKernel;
        /// <summary>
        /// -1 is the Windows pseudo-handle for the current process, which needs no opening or
        /// closing.
        /// </summary>
        private static readonly IntPtr Self = new IntPtr(-1);
        /// <summary>
        /// Sets _noKernel when the kernel32 entry throws, and sets _noWindows only when psapi then
        /// throws as well, so later calls skip whatever failed. A call that merely returns false is
        /// tried again on the next reading.
        /// </summary>
        private static void Os(out long commit, out long working)
        {
            commit = 0; working = 0;
            if (!_noWindows)
            {
                Counters c = default(Counters); uint size = (uint)Marshal.SizeOf(typeof(Counters));
                bool done = false;
                // The kernel32 entry first, psapi's for older hosts.
                if (!_noKernel) { try { done = ProcessInfo(Self, out c, size); } catch (Exception) { _noKernel = true; } }
                if (!done) { try { done = PsapiInfo(Self, out c, size); } catch (Exception) { _noWindows = _noKernel; } }
                // A commit of zero is never the process's size.
                if (done && c.PrivateUsage.ToUInt64() != 0) { commit = (long)c.PrivateUsage.ToUInt64(); working = (long)c.WorkingSet.ToUInt64(); return; }
            }
            // Reached when the Windows calls are abandoned, fail, or report zero commit; a failure
            // here leaves both figures at zero.
            try
            {
                using (Process me = Process.GetCurrentProcess())
                {
                    commit = me.PrivateMemorySize64;
                    working = me.WorkingSet64;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every measured step in order, never cleared. Registered and StepTimes read all of them;
        /// Biggest reads only those after _told.
        /// </summary>
        private static readonly List<Step> Steps = new List<Step>();

        // Commit credited to a step outside its Measure.
        private static readonly Dictionary<string, long> LaterCommit = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Adds commit to a step's later total only when no Measure is running, because a running
        /// Measure's before/after delta already includes it. Repeated calls for one step add up.
        /// </summary>
        internal static void Later(string step, long commit) { if (_measuring > 0 || string.IsNullOrEmpty(step)) { return; } long was; LaterCommit.TryGetValue(step, out was); LaterCommit[step] = was + commit; }
        /// <summary>
        /// Registered commit plus anything Later added under the same name.
        /// </summary>
        internal static long Committed(string step) { if (string.IsNullOrEmpty(step)) { return 0; } long c = Registered(step); long was; if (LaterCommit.TryGetValue(step, out was)) { c += was; } return c; }
        /// <summary>
        /// A step measured more than once is summed over all its entries.
        /// </summary>
        internal static long Registered(string step) { long bytes = 0; if (string.IsNullOrEmpty(step)) { return bytes; } foreach (Step one in Steps) { if (string.Equals(one.Name, step, StringComparison.Ordinal)) { bytes += one.Commit; } } return bytes; }

        // The parts inside a step, by name: commit and what Unity counted
        // between a Take and the Inside call, added up per name for the whole
        // run and listed in the next line, biggest first.
        private sealed class Part
        {
            internal string Name;
            internal long Commit;
            internal long Native;
            internal long Heap;
            internal long Reserved;
            internal int Times;
        }
        private static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>(StringComparer.Ordinal);
        /// <summary>
        /// before must come from Take. Each call adds the delta up to now to the part of that name
        /// and counts one more time. Parts pile up until Within lists and clears them.
        /// </summary>
        internal static void Inside(string name, Snap before)
        {
            try
            {
                Snap now = Take();
                Part p;
                if (!Parts.TryGetValue(name, out p)) { p = new Part { Name = name }; Parts[name] = p; }
                p.Commit += now.Commit - before.Commit;
                p.Native += now.Native - before.Native;
                p.Heap += now.Heap - before.Heap;
                p.Reserved += now.Reserved - before.Reserved;
                p.Times++;
            }
            catch (Exception) { }
        }
        // Every Texture2D the game holds, measured from its format and mip
        // count; with kinds, also added up by the last part of the name and
        // the format.
        internal static long TextureBytes(Dictionary<string, long> kinds)
        {
            // With kinds null only the total is computed. Any failure stops the walk and returns
            // what was summed so far.
            long total = 0;
            try
            {
                foreach (Texture2D one in Resources.FindObjectsOfTypeAll<Texture2D>())
                {
                    if (one == null) { continue; }
                    long b = TextureBytes(one);
                    total += b;
                    if (kinds != null)
                    {
                        string n = one.name ?? "";
                        int mark = n.LastIndexOf('_');
                        // The key is the text after the last underscore plus the format, so
                        // "rock_normal" in DXT5 gives "normal DXT5". A name with no underscore, or
                        // one ending in an underscore, is used whole.
                        string key = (mark >= 0 && mark < n.Length - 1 ? n.Substring(mark + 1) : n) + " " + one.format.ToString();
                        long was; kinds.TryGetValue(key, out was); kinds[key] = was + b;
                    }
                }
            }
            catch (Exception) { }
            return total;
        }
        internal static long TextureBytes(Texture2D tex)
        {
            if (tex == null) { return 0; }
            // Mip chains add a third. A 2048x2048 DXT5 texture with mips is 4194304 × 1 × 1.333,
            // about 5591000 bytes or 5.3 MB.
            return (long)((double)tex.width * tex.height * PerPixel(tex.format) * (tex.mipmapCount > 1 ? 1.333 : 1));
        }
        /// <summary>
        /// Bytes per pixel. Block formats pack 4x4 pixels into 8 or 16 bytes, which gives 0.5 or 1,
        /// and any format not listed counts as 4.
        /// </summary>
        private static double PerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.DXT1: case TextureFormat.BC4: case TextureFormat.DXT1Crunched: return 0.5;
                case TextureFormat.Alpha8: case TextureFormat.DXT5: case TextureFormat.BC6H: case TextureFormat.BC7:
                case TextureFormat.BC5: case TextureFormat.DXT5Crunched: case TextureFormat.R8:
                    return 1;
                case TextureFormat.ARGB4444: case TextureFormat.RGB565: case TextureFormat.R16: case TextureFormat.RGBA4444:
                case TextureFormat.RHalf: case TextureFormat.RG16:
                    return 2;
                case TextureFormat.RGBAHalf: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }
        // The texture kinds that grew by half a MB or more since before,
        // biggest first; only the top 25 are written.
        internal static string TextureChange(long before, Dictionary<string, long> was)
        {
            // was must hold keys built by TextureBytes(kinds) at the earlier moment. Keys found
            // only in was are never visited, so kinds that shrank or vanished do not appear.
            Dictionary<string, long> after = new Dictionary<string, long>(StringComparer.Ordinal);
            long now = TextureBytes(after);
            List<KeyValuePair<string, long>> gone = new List<KeyValuePair<string, long>>();
            foreach (KeyValuePair<string, long> one in after)
            {
                long was0; was.TryGetValue(one.Key, out was0);
                // The growth must be at least 512 KiB for a kind to be listed. Signed then rounds
                // it to whole MB, so a kind that grew 0.6 MB shows as "+1".
                if (one.Value - was0 >= 512 * 1024) { gone.Add(new KeyValuePair<string, long>(one.Key, one.Value - was0)); }
            }
            gone.Sort(delegate(KeyValuePair<string, long> a, KeyValuePair<string, long> b) { return b.Value.CompareTo(a.Value); });
            List<string> parts = new List<string>();
            for (int i = 0; i < gone.Count && i < 25; i++) { parts.Add(gone[i].Key + " " + Signed(gone[i].Value)); }
            return "textures held went from about " + Mb(before) + " MB to " + Mb(now) + " MB (" + Signed(now - before) + "), growing most in: " + string.Join(", ", parts.ToArray());
        }
        /// <summary>
        /// Empties Parts, so each summary shows only the parts added since the last one. The list
        /// is sorted by commit but filtered on both commit and native, so the loop skips small
        /// entries rather than stopping: a part with little commit but 5 MB native still appears.
        /// </summary>
        private static string Within()
        {
            if (Parts.Count == 0) { return ""; }
            List<Part> list = new List<Part>(Parts.Values); Parts.Clear();
            list.Sort(delegate(Part a, Part b) { return b.Commit.CompareTo(a.Commit); });
            List<string> parts = new List<string>();
            for (int i = 0; i < list.Count && parts.Count < 30; i++)
            {
                if (list[i].Commit < 1048576 && list[i].Native < 1048576) { continue; }
                parts.Add(list[i].Name + " " + Signed(list[i].Commit) + " commit / " + Signed(list[i].Native) + " native / " + Signed(list[i].Reserved) + " reserved / " + Signed(list[i].Heap) + " mono heap (" + list[i].Times.ToString() + "x)");
            }
            return " Inside the steps, in MB: " + (parts.Count == 0 ? "nothing over 1 MB" : string.Join(", ", parts.ToArray())) + ".";
        }
        /// <summary>
        /// Covers every step of the run, not only new ones; most caps how many steps are named.
        /// </summary>
        internal static string StepTimes(int most)
        {
            double total = 0;
            foreach (Step one in Steps) { total += one.Ms; }
            return "CysaRa content steps by time: " + Steps.Count.ToString() + " step(s), " + Math.Round(total).ToString(CultureInfo.InvariantCulture) + " ms together; " + string.Join(", ", Steps.OrderByDescending(delegate(Step x) { return x.Ms; }).Take(most).Select(delegate(Step x) { return x.Name + " " + Math.Round(x.Ms).ToString(CultureInfo.InvariantCulture) + " ms"; }).ToArray()) + ".";
        }

        // One line with what each named feature step registered, in MB of
        // commit.
        internal static void SayEach(string when, IEnumerable<string> steps)
        {
            try { Plugin.Log.LogInfo(EachLine(when, steps)); }
            catch (Exception e) { Plugin.Log.LogDebug("The memory line of each feature step could not be written: " + e.Message); }
        }
        /// <summary>
        /// Uses Registered alone, so commit added through Later is left out of this line.
        /// </summary>
        internal static string EachLine(string when, IEnumerable<string> steps)
        {
            List<string> parts = new List<string>();
            foreach (string one in steps) { if (!string.IsNullOrEmpty(one)) { parts.Add(one + " " + Signed(Registered(one))); } }
            return "CysaRa memory of each feature step " + when + ", in MB of commit: " + (parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray())) + ".";
        }
        internal static void Say(string when, string extra = null)
        {
            try { Plugin.Log.LogInfo(Line(when, extra)); }
            catch (Exception e) { Plugin.Log.LogDebug("The memory line could not be written: " + e.Message); }
        }
        /// <summary>
        /// Calling this consumes state: Biggest advances _told and Within clears Parts, so a second
        /// call straight after names no new steps or parts. The deltas are taken against _start,
        /// which is all zeros if Start never ran.
        /// </summary>
        internal static string Line(string when, string extra = null)
        {
            Snap now = Take();
            string line = "CysaRa memory " + when + ": the game commits " + Mb(now.Commit) + " MB, " + Signed(now.Commit - _start.Commit) + " MB since CysaRa started loading (the game loads its own menu and world in that time too, so CysaRa's share is at most that), working set " + Mb(now.Working) + " MB, Unity native " + Mb(now.Native) + " MB (" + Signed(now.Native - _start.Native) + "), managed heap " + Mb(now.Heap) + " MB with " + Mb(now.Managed) + " MB in use. ";
            string vault = Content.VaultCopies.Summary();
            line += Biggest() + Within() + " " + Bundles.Summary() + (vault.Length > 0 ? " " + vault : "");
            if (!string.IsNullOrEmpty(_hooks)) { line += " " + _hooks; }
            if (!string.IsNullOrEmpty(extra)) { line += " " + extra; }
            return line;
        }
        /// <summary>
        /// How many entries of Steps the last summary has already covered.
        /// </summary>
        private static int _told;
        // What hooking into the game at the start cost, as told by the
        // patching code.
        private static string _hooks;
        /// <summary>
        /// Only the latest call is kept, and Line appends that text to every summary after it.
        /// </summary>
        internal static void Patching(int hooked, int waiting, double ms, bool gating)
        {
            _hooks = "Hooking into the game at the start took " + Math.Round(ms).ToString(CultureInfo.InvariantCulture) + " ms for " + hooked.ToString(CultureInfo.InvariantCulture) + " parts" + (gating ? ", with " + waiting.ToString(CultureInfo.InvariantCulture) + " more waiting for their feature (Leave switched off features unhooked)." : " (Leave switched off features unhooked is off, so every part went in, like before).");
        }
        internal static string Hooks { get { return _hooks ?? ""; } }
        // One number for a content step: commit charge after it, minus before
        // (negative when the step let more go than it kept), the same delta
        // from Unity's own counter and the managed heap next to it, and how
        // long it took. The name goes on the step's census line too.
        internal static void Measure(string name, Action body)
        {
            // The census lists objects before the before reading and writes its line after the
            // after reading, so its own allocations fall outside the step's delta.
            MemoryCensus c = MemoryCensus.Before(name);
            Snap before = Take(); long start = Stopwatch.GetTimestamp();
            _measuring++;
            // The finally block records the step even when body throws; the exception still
            // propagates once the step is recorded.
            try { body(); }
            finally
            {
                _measuring--;
                Snap after = Take();
                Steps.Add(new Step { Name = name, Commit = after.Commit - before.Commit, Native = after.Native - before.Native, Managed = after.Managed - before.Managed, Ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency });
                if (c != null) { c.Say(name, after.Commit - before.Commit, after.Native - before.Native, after.Managed - before.Managed); }
            }
        }
        // The steps measured since the last line, heaviest first by commit or
        // by native plus managed, naming at most twelve over 1 MB.
        private static string Biggest()
        {
            // Returns an empty string when no step has been measured since the last summary.
            if (Steps.Count <= _told) { return ""; }
            List<Step> fresh = Steps.GetRange(_told, Steps.Count - _told);
            _told = Steps.Count;
            long commit = 0, native = 0;
            foreach (Step step in fresh) { commit += step.Commit; native += step.Native; }
            // Sorted by Weight, so a step with a large native or managed rise ranks high even when
            // its commit barely moved.
            fresh.Sort(delegate(Step a, Step b) { return Weight(b).CompareTo(Weight(a)); });
            List<string> parts = new List<string>();
            for (int i = 0; i < fresh.Count && parts.Count < 12; i++)
            {
                // Once the named ones are all small the rest are noise, and
                // the line would be too big to read.
                if (Weight(fresh[i]) < 1024 * 1024) { break; }
                parts.Add(fresh[i].Name + " " + Signed(fresh[i].Commit) + " commit / " + Signed(fresh[i].Native) + " native / " + Signed(fresh[i].Managed) + " managed");
            }
            return fresh.Count.ToString() + " CysaRa step(s) measured, together " + Signed(commit) + " MB commit and " + Signed(native) + " MB Unity native; the biggest in MB: " + (parts.Count == 0 ? "none over 1 MB" : string.Join(", ", parts.ToArray())) + ".";
        }
        /// <summary>
        /// Weight is the larger of commit and native plus any managed growth; a managed drop is not
        /// subtracted. Commit 3 MB, native 1 MB and managed +4 MB weigh 5 MB, while native 2 MB
        /// with managed -3 MB weighs 2 MB.
        /// </summary>
        private static long Weight(Step step) { return Math.Max(step.Commit, step.Native + Math.Max(0, step.Managed)); }
        private sealed class Step { internal string Name; internal long Commit, Native, Managed; internal double Ms; }
        /// <summary>
        /// Rounds to whole MB with no sign, and midpoints round to even, so 2.5 MB reads "2".
        /// </summary>
        internal static string Mb(long bytes) { return Math.Round(bytes / (1024.0 * 1024.0)).ToString(CultureInfo.InvariantCulture); }
        private static string Signed(long bytes) { long mb = (long)Math.Round(bytes / (1024.0 * 1024.0)); return (mb >= 0 ? "+" : "") + mb.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// All values are bytes. Commit and Working come from the OS, Native, Heap and Reserved
        /// from Unity's profiler, and Managed from the GC.
        /// </summary>
        internal struct Snap { internal long Commit, Working, Native, Managed, Heap, Reserved; }
    }
}
