using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class SeeThroughPieces
    {
        /// <summary>
        /// Names found in this session's prefabs, rebuilt on each ZNetScene Awake.
        /// </summary>
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by collider instance id; a null entry caches a collider that is not a pass-through
        /// piece.
        /// </summary>
        private static readonly Dictionary<int, string> Seen = new Dictionary<int, string>();
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            "iron_grate", "iron_wall_1x1", "iron_wall_1x1_rusty", "iron_wall_2x2",
            "iron_floor_1x1", "iron_floor_1x1_v2", "iron_floor_2x2",
            "stave_deco_wall_2x2", "darkwood_decowall", "piece_dvergr_metal_wall_2x2",
            "ashwood_decowall_2x2", "ashwood_decowall_divider", "ashwood_decowall_tree",
            "ashwood_deco_floor",
        };
        private static bool _logged;

        //             Otherwise a name matches when it carries cage, grate, fence or bars, unless it
        //             carries stone or barstack; stone_wall_bars_1x1 is a proper wall and is excluded
        //             because its prefab name carries "stone".
        internal static bool Matches(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            //             The names the game is known to ship are always honoured whatever else they
            //             contain.
            if (Known.Contains(name)) { return true; }
            string lower = name.ToLowerInvariant();
            if (lower.Contains("stone") || lower.Contains("barstack")) { return false; }
            return lower.Contains("cage") || lower.Contains("grate")
                || lower.Contains("fence") || lower.Contains("bars");
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void FindThem(ZNetScene __instance)
        {
            Names.Clear();
            Seen.Clear();
            Told.Clear();
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                // Only pieces that can wear (have WearNTear) count; a name match alone is not
                // enough.
                if (prefab == null || prefab.GetComponent<WearNTear>() == null) { continue; }
                if (!Matches(prefab.name)) { continue; }
                Names.Add(prefab.name);
            }
            // The found and absent lists are logged only on the first scene load.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Arrows pass through cages and grates: "
                    + (Names.Count == 0 ? "none found" : string.Join(", ", Names.OrderBy(n => n, StringComparer.Ordinal))));
                //             Said once at startup so the setting reads 'no effect' on a game without
                //             them rather than leaving someone checking an arrow that cannot hit one.
                List<string> absent = new List<string>();
                foreach (string wanted in Known)
                {
                    if (!Names.Contains(wanted)) { absent.Add(wanted); }
                }
                if (absent.Count > 0)
                {
                    absent.Sort(StringComparer.Ordinal);
                    Plugin.Log.LogInfo("Arrows pass through cages and grates: this game has no piece"
                        + " called " + string.Join(", ", absent.ToArray()) + ", so those are skipped.");
                }
            }
        }

        private static void Tell(string name, bool on)
        {
            //             One line per piece per setting per session, capped so that a long play can never
            //             grow the set without bound.
            if (Told.Count > 64) { return; }
            string key = name + (on ? " on" : " off");
            if (!Told.Add(key)) { return; }
            if (on)
            {
                Plugin.Detail("Arrows pass through cages and grates: an arrow reached '" + name
                    + "' and the setting is on, so the hit is being skipped and the arrow carries on.");
                return;
            }
            //             The 'off' case is the useful one: this line tells whether the setting that was
            //             turned on is actually the one being read.
            Plugin.Detail("Arrows pass through cages and grates: an arrow reached '" + name
                + "' but the setting reads off here, so the arrow stops the way the game always has."
                + " If you turned it on, the value in cysara.cfg is not the value the game is using.");
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        private static bool PassThrough(Collider collider)
        {
            // Returning true lets the game's OnHit run; with no setting or no matching pieces
            // every hit proceeds normally.
            if (collider == null || Plugin.ArrowsPassThroughCages == null || Names.Count == 0)
            {
                return true;
            }
            int id = collider.GetInstanceID();
            string name;
            if (!Seen.TryGetValue(id, out name))
            {
                WearNTear wnt = collider.GetComponentInParent<WearNTear>();
                string found = wnt != null ? Utils.GetPrefabName(wnt.gameObject) : null;
                // A name outside Names is cached as null so repeat hits on it skip the parent
                // lookup.
                name = found != null && Names.Contains(found) ? found : null;
                //             Bounded in case colliders are destroyed between shots; clearing only ever
                //             costs a repeat of a GetComponentInParent.
                if (Seen.Count > 8192) { Seen.Clear(); }
                Seen[id] = name;
            }
            if (name == null) { return true; }
            //             Read once, so what is told is what was done.
            bool passes = Plugin.ArrowsPassThroughCages.Value;
            Tell(name, passes);
            // A false return skips the game's OnHit, so the arrow is not stopped by this piece.
            return !passes;
        }
    }
}
