using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Harmony = HarmonyLib.Harmony;

namespace CysaRa.Patches
{
    /// <summary>
    /// A felled tree puts a sapling back down where it stood, either as it
    /// falls or once its stump has been cleared, and the forest thickens
    /// again as the sapling grows.
    /// </summary>
    [HarmonyPatch]
    internal static class TreeReplantPatches
    {
        /// <summary>The moment a replacement comes up: as the tree goes down, or once its stump has been cleared.</summary>
        private const string WhenFalls = "When the tree falls";
        /// <summary>
        /// The trigger setting is compared case-insensitively and with spaces trimmed, so these
        /// strings must match the config choices.
        /// </summary>
        private const string WhenCleared = "When the stump is cleared";

        /// <summary>
        /// What comes up where a tree fell.
        /// </summary>
        internal const string SameTree = "Same tree";
        /// <summary>
        /// Compared the same way against the species setting; any other value keeps the fallen
        /// tree's own species.
        /// </summary>
        internal const string AnyHere = "Any tree that grows here";

        /// <summary>How close a crafting station may stand before nothing is put back.</summary>
        internal static Synced<int> KeepClear;

        /// <summary>
        /// Which species comes up where a tree fell: the one that was there, or any the ground suits.
        /// </summary>
        internal static Synced<string> Species;

        /// <summary>Whether a Spring sapling takes root more readily and a Winter one not at all.</summary>
        internal static Synced<bool> FollowSeasons;

        /// <summary>
        /// The scene these pairings were read from.
        /// </summary>
        private static ZNetScene _mapped;

        /// <summary>
        /// The sapling a tree grew from, by the names of the grown tree, its log
        /// and its stump.
        /// </summary>
        private static readonly Dictionary<string, GameObject> ByTree =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Stumps are kept apart from trees and logs because a cleared stump is looked up only
        /// here.
        /// </summary>
        private static readonly Dictionary<string, GameObject> ByStump =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// True only when replanting is on, a world is loaded and at least one pairing is known.
        /// </summary>
        private static bool Ready()
        {
            if (Plugin.TreeReplanting == null || Plugin.TreeReplanting.Value is false
                || ZNet.instance == null || ZNetScene.instance == null)
            {
                return false;
            }

            // Rebuilds the maps the first time each new scene is seen, so a reloaded world is
            // never served stale prefabs.
            Map();
            return ByTree.Count > 0 || ByStump.Count > 0;
        }

        private static void Map()
        {
            ZNetScene scene = ZNetScene.instance;
            // Compared by reference, so the prefab tables are scanned only once per scene.
            if (ReferenceEquals(scene, _mapped))
            {
                return;
            }
            _mapped = scene;
            ByTree.Clear();
            ByStump.Clear();
            // Saplings is refilled along with the maps, because the any-species choice draws from
            // it.
            Saplings.Clear();

            var tables = scene.m_prefabs;
            if (tables == null)
            {
                return;
            }

            // Every pairing, read from what each sapling grows into.
            var taller = new List<string>();
            foreach (var sapling in tables)
            {
                Plant plant = sapling != null ? sapling.GetComponent<Plant>() : null;
                // Only prefabs that grow into something can count as saplings.
                if (plant?.m_grownPrefabs is null)
                {
                    continue;
                }
                foreach (var country in plant.m_grownPrefabs)
                {
                    // Grown results without a TreeBase, such as crops, are skipped.
                    TreeBase grown = country != null ? country.GetComponent<TreeBase>() : null;
                    if (grown is null)
                    {
                        continue;
                    }
                    // A sapling that grows into several trees is still listed only once, so it is
                    // not favoured in the random pick.
                    if (!Saplings.Contains(sapling))
                    {
                        Saplings.Add(sapling);
                    }
                    Remember(ByTree, country.name, sapling);
                    if (grown.m_logPrefab != null)
                    {
                        Remember(ByTree, grown.m_logPrefab.name, sapling);
                    }
                    if (grown.m_stubPrefab != null)
                    {
                        Remember(ByStump, grown.m_stubPrefab.name, sapling);
                    }
                }
            }

            // Trees no sapling is known for are reported and left alone.
            foreach (var prefab in tables)
            {
                TreeBase tree = prefab != null ? prefab.GetComponent<TreeBase>() : null;
                // Checked with the same lookup that felling uses, so the list names exactly the
                // trees that will never replant.
                if (tree != null && SaplingFor(tree, prefab.name) == null)
                {
                    taller.Add(prefab.name);
                }
            }
            Plugin.Log?.LogInfo("Tree replanting knows a sapling for " + ByTree.Count + " trees and "
                + ByStump.Count + " stumps.");
            if (taller.Count > 0)
            {
                Plugin.Log?.LogInfo("Trees left alone, this game has no sapling for them: "
                    + string.Join(", ", taller) + ".");
            }
        }

        /// <summary>
        /// The first sapling found for a name wins, and later ones are ignored.
        /// </summary>
        private static void Remember(Dictionary<string, GameObject> map, string name, GameObject sapling)
        {
            if (!string.IsNullOrEmpty(name) && sapling != null && !map.ContainsKey(name))
            {
                map[name] = sapling;
            }
        }

        /// <summary>
        /// The sapling a fallen tree grew from, matched by its own name, then its
        /// log's, then its stump's.
        /// </summary>
        private static GameObject SaplingFor(TreeBase tree, string name)
        {
            if (tree is null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(name) && ByTree.TryGetValue(name, out GameObject bySelf))
            {
                return bySelf;
            }
            if (tree.m_logPrefab != null && ByTree.TryGetValue(tree.m_logPrefab.name, out GameObject byLog))
            {
                return byLog;
            }
            if (tree.m_stubPrefab != null && ByStump.TryGetValue(tree.m_stubPrefab.name, out GameObject byStump))
            {
                return byStump;
            }
            return null;
        }

        /// <summary>Whether the configured moment is the one the tree has just reached.</summary>
        private static bool Fires(string trigger)
        {
            // With no stumps the clearing never happens, so only the fall can fire.
            if (Content.TreeStumps.NoStumps)
            {
                return trigger == WhenFalls;
            }
            string configured = Plugin.TreeReplantTrigger?.Value ?? "";
            string other = trigger == WhenFalls ? WhenCleared : WhenFalls;
            // Anything but the other moment fires, so an empty or unknown setting fires at both
            // the fall and the clearing.
            return !string.Equals(configured.Trim(), other, StringComparison.OrdinalIgnoreCase);
        }

        private static long Feller(HitData hit)
        {
            // 0 when the hit came from no player.
            return hit?.GetAttacker() is Player feller ? feller.GetPlayerID() : 0L;
        }

        /// <summary>
        /// Whether enabled wards cover this spot and none of them permits this player. A tree cut inside
        /// someone else's ward does not put its sapling back.
        /// </summary>
        private static bool WardRefuses(Vector3 at, long playerId)
        {
            // Read from the game's own ward list, which is private, so it may be missing.
            System.Collections.Generic.List<PrivateArea> wards = AllWards != null ? AllWards() : null;
            if (wards == null)
            {
                return false;
            }

            bool refused = false;
            bool granted = false;
            foreach (PrivateArea ward in wards)
            {
                // Distance is measured on the ground plane only; height is ignored.
                if (ward == null || Utils.DistanceXZ(ward.transform.position, at) >= ward.m_radius)
                {
                    continue;
                }
                ZNetView view = ward.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo is null || zdo.GetBool(ZDOVars.s_enabled, false) is false)
                {
                    continue;
                }
                if (Content.Excavation.WardPermits(ward, zdo, playerId))
                {
                    granted = true;
                }
                else
                {
                    refused = true;
                }
            }
            // One permitting ward is enough: the spot is refused only when every enabled covering
            // ward refuses.
            return refused && granted is false;
        }

        private static void Replant(GameObject sapling, Vector3 at, Quaternion rot, long playerId, Transform ignore)
        {
            // The chance is a percentage. With 40 in Spring it becomes 80, and a roll of 0 to 99
            // below 80 plants.
            int chance = SeasonChance(Plugin.TreeReplantChance != null ? Plugin.TreeReplantChance.Value : 0);
            // At 100 or more no roll is made, so planting is certain.
            if (chance <= 0 || (chance < 100 && UnityEngine.Random.Range(0, 100) >= chance))
            {
                return;
            }

            // Nothing is planted high above the ground a tree can grow on.
            if (at.y > 3000f)
            {
                return;
            }

            // Nothing is planted where building is forbidden or next to a station.
            if (Location.IsInsideNoBuildLocation(at) || NearStation(at))
            {
                return;
            }

            // The chosen species replaces the fallen one only when one suits here; otherwise the
            // fallen one's sapling stays.
            if (AnySpecies())
            {
                sapling = SuitedHere(at) ?? sapling;
            }
            Plant plant = sapling != null ? sapling.GetComponent<Plant>() : null;
            if (plant is null)
            {
                return;
            }
            // The sapling must suit the spot's biome.
            if ((int)plant.m_biome != (int)Heightmap.Biome.None
                && ((int)Heightmap.FindBiome(at) & (int)plant.m_biome) is 0)
            {
                return;
            }
            // The ignore transform lets the stump being cleared not count as blocking room.
            if (WardRefuses(at, playerId) || WorldTweakPatches.HasRoom(plant, at, ignore, true) is false)
            {
                return;
            }

            GameObject seed = UnityEngine.Object.Instantiate(sapling, at, rot);
            if (seed is null)
            {
                return;
            }
            // The feller is marked on the new sapling, with 0 when no player felled the tree.
            Content.LumberjackSkill.MarkSapling(seed, playerId);

            int minutes = Plugin.TreeReplantDelayMinutes != null ? Plugin.TreeReplantDelayMinutes.Value : 0;
            if (minutes <= 0 || ZNet.instance is null)
            {
                return;
            }
            // The sapling's growth is delayed by moving its plant time forward.
            ZNetView view = seed.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Setting the plant time 30 minutes ahead, for example, makes the sapling count as
            // planted then, so growth starts that much later.
            zdo?.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddMinutes(minutes).Ticks);
        }

        /// <summary>Whether any tree the spot suits may come up in place of the fallen one.</summary>
        private static bool AnySpecies()
        {
            string configured = Species != null ? Species.Value ?? "" : "";
            return string.Equals(configured.Trim(), AnyHere,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A uniformly chosen sapling the spot's biome suits; null when none of them can take root there.</summary>
        private static GameObject SuitedHere(Vector3 at)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(at);
            Suited.Clear();
            foreach (var sapling in Saplings)
            {
                Plant plant = sapling != null ? sapling.GetComponent<Plant>() : null;
                // Saplings with no biome are left out here, unlike in the biome check on the
                // chosen sapling.
                if (plant != null && plant.m_biome != Heightmap.Biome.None && (((int)plant.m_biome & (int)biome)) != 0)
                {
                    Suited.Add(sapling);
                }
            }
            // Random.Range with int bounds excludes the upper bound, so the index is always valid.
            GameObject chosen = Suited.Count > 0 ? Suited[UnityEngine.Random.Range(0, Suited.Count)] : null;
            Suited.Clear();
            return chosen;
        }

        private static readonly List<GameObject> Saplings = new List<GameObject>();
        private static readonly List<GameObject> Suited = new List<GameObject>();

        private static readonly AccessTools.FieldRef<List<PrivateArea>> AllWards =
            SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
        private static readonly AccessTools.FieldRef<System.Collections.Generic.List<CraftingStation>> AllStations =
            SafeAccess.StaticFieldRef<System.Collections.Generic.List<CraftingStation>>(typeof(CraftingStation), "m_allStations");

        /// <summary>Whether a crafting station stands within reach of the spot.</summary>
        private static bool NearStation(Vector3 at)
        {
            // A reach of 0 or below turns the station check off.
            int reach = KeepClear != null ? KeepClear.Value : 0;
            var stations = reach > 0 && AllStations != null ? AllStations() : null;
            if (stations is null)
            {
                return false;
            }
            foreach (CraftingStation station in stations)
            {
                if (station != null && Utils.DistanceXZ(station.transform.position, at) < reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The seasonal chance: doubled in Spring, none in Winter, unchanged otherwise.</summary>
        private static int SeasonChance(int chance)
        {
            if (FollowSeasons is null || FollowSeasons.Value is false || Content.Seasons.Active is false)
            {
                return chance;
            }
            switch (Content.Seasons.Current)
            {
                case Content.Seasons.Season.Spring:
                    // Capped so that doubling never goes past certainty.
                    return Math.Min(100, chance * 2);
                case Content.Seasons.Season.Winter:
                    return 0;
                default:
                    return chance;
            }
        }

        private static bool Owns(ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner();
        }

        private static readonly AccessTools.FieldRef<TreeBase, ZNetView> TreeView =
            SafeAccess.FieldRef<TreeBase, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Destructible, ZNetView> RubbleView =
            SafeAccess.FieldRef<Destructible, ZNetView>("m_nview");

        /// <summary>
        /// The felling: the tree was standing and owned here before the hit,
        /// and is no longer active after it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static void TreeStanding(TreeBase __instance, out bool __state)
        {
            // Only the owning client replants, so each fall plants one sapling rather than one per
            // client.
            __state = __instance != null && __instance.gameObject.activeSelf
                && Owns(TreeView != null ? TreeView(__instance) : null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static void TreeFelled(TreeBase __instance, HitData hit, bool __state)
        {
            // Still active after the hit means the tree survived it.
            if (__state is false || __instance is null || __instance.gameObject.activeSelf
                || Fires(WhenFalls) is false || Ready() is false)
            {
                return;
            }
            GameObject sapling = SaplingFor(__instance, Utils.GetPrefabName(__instance.gameObject));
            // A null sapling is passed on when any species is allowed, because Replant picks one
            // that suits the spot.
            if (sapling != null || AnySpecies())
            {
                Replant(sapling, __instance.transform.position, __instance.transform.rotation, Feller(hit), null);
            }
        }

        /// <summary>
        /// The cleared stump.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Destructible), "Destroy", new Type[] { typeof(HitData) })]
        private static void StumpStanding(Destructible __instance, out bool __state)
        {
            // Every destroyed Destructible passes here; only those named as a known stump are
            // replanted below.
            __state = __instance != null && Owns(RubbleView != null ? RubbleView(__instance) : null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Destructible), "Destroy", new Type[] { typeof(HitData) })]
        private static void StumpCleared(Destructible __instance, HitData hit, bool __state)
        {
            if (__state is false || __instance is null || Fires(WhenCleared) is false || Ready() is false)
            {
                return;
            }
            if (ByStump.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out GameObject sapling))
            {
                Replant(sapling, __instance.transform.position, __instance.transform.rotation, Feller(hit),
                    __instance.transform);
            }
        }
    }
}
