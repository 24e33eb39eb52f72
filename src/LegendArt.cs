/*
 * Holds back each registered legendary's looks until the game first needs it. Wait records a
 * prefab, a callback that applies its looks, and extra objects, and indexes the entry both by
 * prefab and by the stable hash of each name. Harmony prefixes on attaching, equipping, item
 * stands, drops and spawns call Ready with a prefab, hash or name. Clothe then forgets the entry,
 * runs the callback once, reapplies GlowTrim to the prefab and its extras, and logs the time and
 * committed memory it took. Mode chooses between dressing now, later or never, and later needs
 * Hooked to confirm that the eight listed methods carry a patch from this class. Woke also copies
 * the new look onto item copies that were made from the prefab before it was dressed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Each supporter legendary keeps its looks waiting, along with the other pieces (a statue, a staff head, a weapon's
    /// visual) that must change the same way, until the game first needs one of them.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendArt
    {
        /// <summary>
        /// Results of Mode: Never whenever Headless is true, Later when waiting is possible, Now
        /// otherwise.
        /// </summary>
        internal const int Now = 0, Later = 1, Never = 2;

        /// <summary>
        /// Cached result of Hooked; null until first asked, so the patch check and its warning run
        /// at most once.
        /// </summary>
        private static bool? _hooked;
        /// <summary>
        /// Cached AtOnce; the environment variable and HookGate are read only the first time.
        /// </summary>
        private static bool? _atOnce;

        /// <summary>No graphics device, or the vault pack runs headless.</summary>
        internal static bool Headless =>
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || VaultPack.Headless;

        /// <summary>
        /// Put every look on at the start, as before.
        /// </summary>
        internal static bool AtOnce => _atOnce ?? (_atOnce =
            Environment.GetEnvironmentVariable("MP_LEGEND_ART_AT_ONCE") == "1" ||
            !HookGate.LegendsLater).Value;

        /// <summary>True while a legendary's looks are being put on.</summary>
        internal static bool Clothing => _busy > 0;
        /// <summary>
        /// A counter rather than a flag, so if one callback leads to another Clothe, Clothing stays
        /// true until the outer one finishes; it is decremented in a finally, so a throwing
        /// callback cannot leave it above zero.
        /// </summary>
        private static int _busy;

        /// <summary>
        /// Entries keyed by the legendary prefab itself; Count is how many are still undressed.
        /// </summary>
        private static readonly Dictionary<GameObject, Waiting> ByPrefab = new Dictionary<GameObject, Waiting>();
        /// <summary>
        /// The same entries keyed by the stable hash of the prefab's name and of each extra's name,
        /// which is what the hooked game methods pass; several hashes can point at one entry.
        /// </summary>
        private static readonly Dictionary<int, Waiting> ByHash = new Dictionary<int, Waiting>();
        /// <summary>
        /// Names of legendaries already dressed, in the order they were dressed; an entry is added
        /// on each successful Clothe and none is removed here.
        /// </summary>
        private static readonly List<string> Dressed = new List<string>();

        private sealed class Waiting
        {
            internal GameObject Prefab;
            internal string Name;
            /// <summary>
            /// Applies the looks; whatever text it returns is appended to the log line in Clothe,
            /// and null is treated as empty.
            /// </summary>
            internal Func<string> Clothe;
            /// <summary>
            /// Every hash this entry put into ByHash, so that Forget can remove exactly those.
            /// </summary>
            internal readonly List<int> Hashes = new List<int>();
            /// <summary>
            /// Pieces whose glow trim is redone after the callback succeeds.
            /// </summary>
            internal readonly List<GameObject> Also = new List<GameObject>();
        }

        internal static int Count => ByPrefab.Count;
        internal static int DressedCount => Dressed.Count;
        internal static IEnumerable<string> DressedNames => Dressed;

        /// <summary>
        /// Returns Never on a headless run whatever waits is, Later only when the caller asks to
        /// wait, AtOnce is off and every hook is in place, and Now otherwise; Hooked is evaluated
        /// last, so its check and warning are skipped when waits is false or AtOnce is set.
        /// </summary>
        internal static int Mode(bool waits)
        {
            if (Headless)
            {
                return Never;
            }

            return waits && !AtOnce && Hooked() ? Later : Now;
        }

        internal static bool Waits(GameObject prefab) => prefab != null && ByPrefab.ContainsKey(prefab);

        /// <summary>
        /// Remembers how to put one legendary's looks on, and the pieces that must agree with that legendary's own look - a
        /// statue, a staff head or a weapon's visual.
        /// </summary>
        internal static void Wait(GameObject prefab, Func<string> clothe, IEnumerable<GameObject> also)
        {
            if (prefab == null || clothe == null)
            {
                return;
            }

            // Registering the same prefab again first drops its old entry and the hashes it owned,
            // so the new callback and extras replace the old ones instead of mixing with them.
            Forget(prefab);
            Waiting one = new Waiting { Prefab = prefab, Name = prefab.name, Clothe = clothe };
            ByPrefab[prefab] = one;
            Add(one, prefab.name.GetStableHashCode());

            if (also == null)
            {
                return;
            }

            foreach (GameObject extra in also)
            {
                if (extra != null)
                {
                    one.Also.Add(extra);
                    // An extra whose name hashes like one already listed is still kept in Also but
                    // adds no second hash.
                    Add(one, extra.name.GetStableHashCode());
                }
            }
        }

        private static void Add(Waiting one, int hash)
        {
            // A zero hash is never stored, matching Ready(int), which ignores zero; duplicates are
            // skipped so Hashes stays distinct.
            if (hash == 0 || one.Hashes.Contains(hash))
            {
                return;
            }

            one.Hashes.Add(hash);
            // Overwrites any other entry that holds this hash, so when two legendaries share a
            // piece name, the later Wait wins that hash.
            ByHash[hash] = one;
        }

        internal static void Forget(GameObject prefab)
        {
            if (prefab == null || !ByPrefab.TryGetValue(prefab, out Waiting one))
            {
                return;
            }

            ByPrefab.Remove(prefab);
            foreach (int hash in one.Hashes)
            {
                // A hash is removed only while it still points at this entry; if a later Wait took
                // it over, that newer mapping stays.
                if (ByHash.TryGetValue(hash, out Waiting owner) && ReferenceEquals(owner, one))
                {
                    ByHash.Remove(hash);
                }
            }
        }

        internal static void Ready(GameObject prefab)
        {
            // The Count checks are cheap early outs, because these overloads run from prefixes on
            // every equip, drop, attach and spawn.
            if (ByPrefab.Count > 0 && prefab != null && ByPrefab.TryGetValue(prefab, out Waiting one))
            {
                Clothe(one);
            }
        }

        internal static void Ready(int hash)
        {
            if (ByHash.Count > 0 && hash != 0 && ByHash.TryGetValue(hash, out Waiting one))
            {
                Clothe(one);
            }
        }

        internal static void Ready(string name)
        {
            if (ByHash.Count > 0 && !string.IsNullOrEmpty(name))
            {
                // A piece registered by its object's name is found here by hashing that same name.
                Ready(name.GetStableHashCode());
            }
        }

        internal static void ReadyAll()
        {
            // Iterates over a copy because each Clothe removes its own entry from ByPrefab.
            foreach (Waiting one in new List<Waiting>(ByPrefab.Values))
            {
                Clothe(one);
            }
        }

        private static void Clothe(Waiting one)
        {
            // Forgetting before the callback means each entry is dressed at most once: a hook that
            // fires again during the callback, or after it throws, finds nothing, and a failed
            // legendary is not retried.
            Forget(one.Prefab);
            // A prefab destroyed since Wait compares equal to null under Unity's equality and is
            // only dropped.
            if (one.Prefab == null)
            {
                return;
            }

            MemoryReport.Snap origin = MemoryReport.Take();
            long beganAt = Stopwatch.GetTimestamp();
            string colour;
            _busy++;
            try
            {
                colour = one.Clothe() ?? "";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + one.Name +
                    " could not put on its own looks, so it keeps the look it has. Everything else is unaffected. " +
                    ex.Message);
                // A failed callback skips the glow trim, Dressed and the memory report.
                return;
            }
            finally
            {
                _busy--;
            }

            GlowTrim.Again(one.Prefab);
            foreach (GameObject extra in one.Also)
            {
                GlowTrim.Again(extra);
            }

            Dressed.Add(one.Name);

            MemoryReport.Snap done = MemoryReport.Take();
            MemoryReport.Later("SupporterLegendaries", done.Commit - origin.Commit);
            double ticks = Stopwatch.GetTimestamp() - beganAt;
            // Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, a gap of 2,500,000
            // ticks gives 2,500,000 × 1000 / 10,000,000 = 250 ms.
            double ms = ticks * 1000.0 / Stopwatch.Frequency;
            Plugin.Log.LogInfo("Supporter legendaries: " + one.Name +
                               " put on its own looks the first time it was needed, in " +
                               Math.Round(ms).ToString(CultureInfo.InvariantCulture) + " ms and " +
                               MemoryReport.Mb(done.Commit - origin.Commit) + " MB of committed memory" + colour +
                               ". " + ByPrefab.Count + " still wait in their bundles.");
        }

        /// <summary>Whether every hook of this class is in place; if not, every legendary puts on its looks at the start.</summary>
        private static bool Hooked()
        {
            if (_hooked.HasValue)
            {
                return _hooked.Value;
            }

            // Each listed method must carry a prefix or postfix from this class, and a single
            // method without one makes the answer false, so Mode returns Now for every request.
            _hooked =
                Ours(AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.AttachItem))) &&
                Ours(AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))) &&
                Ours(AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetChestEquipped))) &&
                Ours(AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetLegEquipped))) &&
                Ours(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject))) &&
                Ours(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.DropItem))) &&
                Ours(AccessTools.Method(typeof(ItemStand), nameof(ItemStand.SetVisualItem))) &&
                Ours(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Awake)));

            if (!_hooked.Value)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: the game could not be hooked where items are shown, so every legendary puts on its looks at the start as before. Everything else is unaffected.");
            }

            return _hooked.Value;
        }

        private static bool Ours(MethodBase method)
        {
            // A method AccessTools could not find arrives as null, and Harmony.GetPatchInfo gives
            // null for a method with no patches; both count as not ours.
            HarmonyLib.Patches patches = method != null ? Harmony.GetPatchInfo(method) : null;
            if (patches == null)
            {
                return false;
            }

            // A patch counts as ours when its method is declared in LegendArt; patches from other
            // plugins on the same method are ignored.
            foreach (Patch patch in patches.Prefixes)
            {
                if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == typeof(LegendArt))
                {
                    return true;
                }
            }

            foreach (Patch patch in patches.Postfixes)
            {
                if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == typeof(LegendArt))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>A legendary's own look goes on before it is held or stood or worn.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
        private static void Holding(int __0)
        {
            // As a VeryHigh-priority prefix, this dresses the item before AttachItem and before
            // lower-priority prefixes run; __0 is taken as the item's name hash.
            Ready(__0);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
        private static void Wearing(int __0)
        {
            // Same route as Holding, for armour attached to the body.
            Ready(__0);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetChestEquipped))]
        private static void Chest(int __0)
        {
            // Chest and legs pieces go through the same hash lookup.
            Ready(__0);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLegEquipped))]
        private static void Legs(int __0)
        {
            Ready(__0);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), typeof(ItemDrop.ItemData), typeof(bool))]
        private static void Equipping(ItemDrop.ItemData __0)
        {
            // Equipping works from the item's drop prefab rather than a hash, so it looks in
            // ByPrefab.
            if (ByPrefab.Count > 0 && __0 != null)
            {
                Ready(__0.m_dropPrefab);
            }
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
        private static void Stood(int __0)
        {
            Ready(__0);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        private static void Spawning(ZDO __0)
        {
            // The prefab hash stored in the ZDO lets a legendary that arrives as network data be
            // dressed before its object is created.
            if (ByHash.Count > 0 && __0 != null)
            {
                Ready(__0.GetPrefab());
            }
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RPC_SpawnObject))]
        private static void Called(int __3)
        {
            // Here the fourth argument is taken as the prefab hash of the object to spawn.
            Ready(__3);
        }

        /// <summary>A legendary's looks go on before it is dropped.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        private static void Dropping(ItemDrop.ItemData __0)
        {
            if (ByPrefab.Count > 0 && __0 != null)
            {
                // Dropping likewise goes by drop prefab, so the dropped object is instantiated
                // from an already dressed prefab.
                Ready(__0.m_dropPrefab);
            }
        }

        /// <summary>
        /// A legendary that was made from its prefab before its looks went on puts them on, and takes them over, as it wakes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        private static void Woke(ItemDrop __instance)
        {
            // Leaves things alone when nothing waits, when the item has no data, or while
            // ZNetView.m_forceDisableInit is set.
            if (ByPrefab.Count == 0 || __instance == null || __instance.m_itemData == null || ZNetView.m_forceDisableInit)
            {
                return;
            }

            GameObject prefab = __instance.m_itemData.m_dropPrefab;
            // Skipping when the drop prefab is this very object keeps the prefab from being
            // matched against itself.
            if (prefab == null || ReferenceEquals(prefab, __instance.gameObject) || !ByPrefab.TryGetValue(prefab, out Waiting one))
            {
                return;
            }

            Clothe(one);
            // Clothe forgets the entry before its callback, so an entry present again here was
            // registered anew during it, and the copy is then left unmatched.
            if (ByPrefab.ContainsKey(prefab))
            {
                return;
            }

            try
            {
                Match(__instance.gameObject, prefab);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Supporter legendaries: a " + prefab.name +
                    " that was made before its looks were put on could not take them, so that one keeps the plain look until it is picked up. " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Gives a live copy the prefab's children and materials, and rebuilds its LOD levels from the matching renderers,
        /// found by their path of names below the root.
        /// </summary>
        private static void Match(GameObject live, GameObject prefab)
        {
            // Children are gathered first and destroyed afterwards, because destroying while
            // walking the transform would change the list being walked; DestroyImmediate removes
            // them at once, so Find below cannot reach an old child of the same name.
            List<GameObject> gone = new List<GameObject>();
            foreach (Transform child in live.transform)
            {
                gone.Add(child.gameObject);
            }

            foreach (GameObject child in gone)
            {
                Object.DestroyImmediate(child);
            }

            foreach (Transform child in prefab.transform)
            {
                // Unity appends (Clone) to instantiated names, so the name is reset to keep the
                // name paths equal to the prefab's, and the local transform is copied from the
                // source.
                GameObject copy = Object.Instantiate(child.gameObject, live.transform, false);
                copy.name = child.name;
                copy.transform.localPosition = child.localPosition;
                copy.transform.localRotation = child.localRotation;
                copy.transform.localScale = child.localScale;
            }

            // Only the root MeshRenderer's materials are copied; child renderers come with their
            // copied children.
            MeshRenderer fabric = prefab.GetComponent<MeshRenderer>();
            MeshRenderer shown = live.GetComponent<MeshRenderer>();
            if (fabric != null && shown != null)
            {
                shown.sharedMaterials = fabric.sharedMaterials;
            }

            LODGroup prefabLod = prefab.GetComponent<LODGroup>();
            LODGroup liveLod = live.GetComponent<LODGroup>();
            if (prefabLod == null || liveLod == null)
            {
                return;
            }

            // Each prefab level keeps its settings, but its renderers are swapped for the live
            // copy's matches before SetLODs applies the levels to the live group.
            LOD[] lods = prefabLod.GetLODs();
            for (int index = 0; index < lods.Length; index++)
            {
                List<Renderer> rendering = new List<Renderer>();
                // A level with a null renderer list is treated as empty, and renderers with no
                // counterpart on the live copy are left out of the level.
                foreach (Renderer one in lods[index].renderers ?? new Renderer[0])
                {
                    Renderer match = one != null ? Same(live.transform, prefab.transform, one) : null;
                    if (match != null)
                    {
                        rendering.Add(match);
                    }
                }

                lods[index].renderers = rendering.ToArray();
            }

            liveLod.SetLODs(lods);
        }

        private static Renderer Same(Transform live, Transform prefab, Renderer one)
        {
            // A renderer on the prefab root maps to the component of the same type on the live
            // root.
            if (ReferenceEquals(one.transform, prefab))
            {
                return live.GetComponent(one.GetType()) as Renderer;
            }

            // Builds a path by walking up to, but not including, the prefab root; a renderer named
            // Blade under Hilt under the root gives Hilt/Blade, which Find resolves under the live
            // root.
            string chain = one.name;
            for (Transform up = one.transform.parent; up != null && !ReferenceEquals(up, prefab); up = up.parent)
            {
                chain = up.name + "/" + chain;
            }

            Transform at = live.Find(chain);
            // Looked up by the renderer's runtime type; a missing path or component gives null,
            // and that renderer is dropped from its level.
            return at != null ? at.GetComponent(one.GetType()) as Renderer : null;
        }
    }
}
