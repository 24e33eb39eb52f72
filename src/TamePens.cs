/*
 * Adds three hammer pieces, each cloned from the wood chest and given a model of scaled plank
 * boxes: a feeder that keeps its storage, plus a water trough and a hay bale that do not. Harmony
 * patches on Tameable.IsHungry, EggGrow and Procreation.Procreate change taming and hatching near
 * those pieces. They read the Waters and Hays lists, which PenMarker fills and empties as the
 * pieces enable and disable. Register has to run once the vanilla prefabs can be found. Apply
 * pushes the Enabled switch onto the registered pieces and refreshes the feeder looks. The patches
 * change fields only for one call, store the old values in GrowWas and LayWas, and restore them in
 * finalizers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class TamePens
    {
        /// <summary>
        /// The prefab names double as the names of networked objects; PrefabIs also matches them as
        /// name prefixes, so clones whose names carry a suffix still count.
        /// </summary>
        internal const string FeederName = "MP_TameFeeder";
        internal const string WaterName = "MP_WaterTrough";
        internal const string HayName = "MP_HayBale";

        // Every pen piece starts from the wood chest and gets a model built
        // from plank boxes.
        private const string BaseChest = "piece_chest_wood";
        private const string PlankSource = "wood_floor_1x1";
        private static readonly string[] StrawSources = { "rug_straw", "roof_hay" };
        private static readonly string[] WaterSources = { "piece_bathtub" };
        /// <summary>
        /// These hashes come from the same strings as the names above, so they equal the prefab
        /// hash stored in the ZDO of any networked copy.
        /// </summary>
        private static readonly int FeederHash = "MP_TameFeeder".GetStableHashCode();
        private static readonly int WaterHash = "MP_WaterTrough".GetStableHashCode();
        private static readonly int HayHash = "MP_HayBale".GetStableHashCode();

        // How close a water trough or a hay bale has to be.
        internal const float WaterReach = 8f;
        internal const float HayReach = 2.5f;
        internal const float WaterFedFactor = 1.5f;   // a tameable by water stays fed this much longer
        internal const float HayHatchFactor = 0.75f;  // eggs on straw need three quarters of the time

        // Pieces register as enabled, so the switch has to be applied to the
        // pieces themselves or turning it off takes effect only after a restart.
        internal static Synced<bool> Enabled;
        internal static Synced<bool> Separate;
        /// <summary>
        /// Guards the event hooks so that calling Register again does not subscribe Apply a second
        /// time.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Holds only pieces that PieceManager accepted, so Apply toggles exactly what was
        /// registered.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        internal static Synced<string> FeederLook;

        internal const float NestStep = 0.7f;
        private const float NestLift = 0.3f;
        /// <summary>
        /// Zero means the layer mask has not been built yet; EggAside fills it on first use.
        /// </summary>
        private static int _solid;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }
        internal static bool SeparateOn
        {
            get { return On && Separate != null && Separate.Value; }
        }

        // Unless the player chose the plain chest, the feeder shows as a trough.
        internal static bool WantsTrough
        {
            // A missing setting or any value other than the exact text "Chest" gives the trough.
            get { return FeederLook == null || FeederLook.Value != "Chest"; }
        }

        // By the prefab hash where the object is networked, else by its name.
        internal static bool IsTameFeeder(Component component)
        {
            return PrefabIs(component, FeederHash, FeederName);
        }

        /// <summary>
        /// A networked object is matched by its ZDO prefab hash, since its GameObject name may
        /// differ. An object without a valid ZNetView, such as a prefab or a ghost, falls back to
        /// an ordinal prefix test on its name.
        /// </summary>
        private static bool PrefabIs(Component component, int hash, string name)
        {
            if (component == null)
            {
                return false;
            }
            ZNetView view = component.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null ? zdo.GetPrefab() == hash : component.gameObject.name.StartsWith(name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Safe to repeat. Once the feeder prefab exists, later calls only reapply the switch. If
        /// the plank mesh cannot be found, no piece is built at all.
        /// </summary>
        internal static void Register()
        {
            if (!_hooked)
            {
                _hooked = true;
                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
            }
            // The feeder stands in for all three pieces here, since they are built together in one
            // pass.
            if (PrefabManager.Instance.GetPrefab(FeederName) != null)
            {
                Apply();
                return;
            }
            Mesh mesh;
            Material[] materials;
            if (!Plank(out mesh, out materials))
            {
                Plugin.Log.LogWarning("Could not find '" + PlankSource + "'; the tame pen pieces will be unavailable.");
                return;
            }
            MakeFeeder(mesh, materials);
            MakeWater(mesh, materials);
            MakeHay(mesh, materials);
            Apply();
        }

        /// <summary>
        /// Runs on every synced config change and after Jotunn registers pieces, so turning the
        /// switch off disables the pieces at once and a change of the feeder look takes effect
        /// without a restart.
        /// </summary>
        internal static void Apply()
        {
            bool on = On;
            foreach (Piece piece in Pieces)
            {
                if (piece != null)
                {
                    piece.m_enabled = on;
                }
            }
            TroughLook.RefreshAll();
        }

        private static GameObject Find(string name)
        {
            // Jotunn's prefab cache is tried first; ZNetScene is asked only once a scene exists.
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
            }
            return prefab;
        }

        // The plank mesh of the wood floor, skipping snowy variants; a mesh
        // named after the piece wins over any other usable one.
        private static bool Plank(out Mesh mesh, out Material[] materials)
        {
            mesh = null;
            materials = null;
            GameObject prefab = Find(PlankSource);
            if (prefab == null)
            {
                return false;
            }
            WearNTear wear = prefab.GetComponent<WearNTear>();
            // For a piece with wear states, the intact-state object holds the model, so the search
            // starts there.
            GameObject root = wear != null && wear.m_new != null ? wear.m_new : prefab;
            MeshFilter chosen = null;
            // Inactive children are included, but Usable still rejects filters whose own
            // GameObject is inactive.
            foreach (MeshFilter candidate in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (Usable(candidate))
                {
                    if (candidate.sharedMesh.name == PlankSource)
                    {
                        chosen = candidate;
                        break;
                    }
                    if (chosen == null)
                    {
                        chosen = candidate;
                    }
                }
            }
            if (chosen == null)
            {
                return false;
            }
            mesh = chosen.sharedMesh;
            // Usable has already checked that this renderer exists and has materials.
            materials = chosen.GetComponent<MeshRenderer>().sharedMaterials;
            return true;
        }

        private static bool Snowy(string name)
        {
            // A null name is not snowy. The match ignores case, so "Snow" and "SNOW" also count.
            return name != null && name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // An active, shown mesh with no snowy name and no snowy material.
        private static bool Usable(MeshFilter filter)
        {
            // activeSelf checks only the filter's own object, not its parents. A single snowy
            // material is enough to reject the whole mesh.
            if (filter == null || filter.sharedMesh == null || !filter.gameObject.activeSelf
                || Snowy(filter.name) || Snowy(filter.sharedMesh.name))
            {
                return false;
            }
            MeshRenderer shown = filter.GetComponent<MeshRenderer>();
            if (shown == null || !shown.enabled || shown.sharedMaterials == null || shown.sharedMaterials.Length == 0)
            {
                return false;
            }
            foreach (Material material in shown.sharedMaterials)
            {
                if (material == null || Snowy(material.name))
                {
                    return false;
                }
            }
            return true;
        }

        // The first non-snowy material on the named prefabs whose material or
        // renderer name holds the given text, or any at all if it is empty.
        private static Material[] Borrowed(string[] sources, string contains)
        {
            // Sources are tried in order, and the first match across all of them wins. Prefabs
            // that cannot be found are skipped, and null means nothing matched anywhere.
            foreach (string source in sources)
            {
                GameObject prefab = Find(source);
                if (prefab == null)
                {
                    continue;
                }
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null || renderer is ParticleSystemRenderer || renderer.sharedMaterials == null
                        || !renderer.gameObject.activeSelf || Snowy(renderer.name))
                    {
                        continue;
                    }
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null || Snowy(material.name))
                        {
                            continue;
                        }
                        // With an empty search text, the first non-snowy material on an active,
                        // non-particle renderer is taken; MakeHay relies on this.
                        if (contains.Length == 0 || material.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0
                            || renderer.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Only that one material is returned, so every submesh of the box gets
                            // the same look.
                            return new[] { material };
                        }
                    }
                }
            }
            return null;
        }

        private static Sprite IconOf(string name)
        {
            GameObject prefab = Find(name);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Stretches a mesh so its bounds fill the given size, centred at centre in the parent's
        /// space. For example, a mesh 2 units wide asked to be 0.5 wide gets x scale 0.25.
        /// </summary>
        internal static void Box(Transform parent, string name, Mesh mesh, Material[] materials, Vector3 centre, Vector3 size)
        {
            GameObject box = new GameObject(name) { layer = parent.gameObject.layer };
            box.transform.SetParent(parent, false);
            Bounds bounds = mesh.bounds;
            // The 0.001 floor keeps a flat axis of the mesh, with zero size, from dividing by
            // zero.
            Vector3 scale = new Vector3(
                size.x / Mathf.Max(0.001f, bounds.size.x),
                size.y / Mathf.Max(0.001f, bounds.size.y),
                size.z / Mathf.Max(0.001f, bounds.size.z));
            box.transform.localScale = scale;
            // The scaled bounds centre is subtracted so the box's middle, not its pivot, lands on
            // centre. A mesh centred at x 1 and scaled by 0.25 is moved left by 0.25.
            box.transform.localPosition = centre - Vector3.Scale(bounds.center, scale);
            box.AddComponent<MeshFilter>().sharedMesh = mesh;
            box.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        /// <summary>
        /// Builds the trough under a child named "MP_Trough", which TroughLook finds by that name
        /// to toggle it; the name must stay the same.
        /// </summary>
        internal static GameObject Trough(Transform parent, Mesh plank, Material[] wood, Material[] water)
        {
            GameObject shown = new GameObject("MP_Trough") { layer = parent.gameObject.layer };
            shown.transform.SetParent(parent, false);
            Transform root = shown.transform;
            // A wooden basin on two legs, with a water surface when one is given.
            Box(root, "Bottom", plank, wood, new Vector3(0.00f, 0.12f, 0f), new Vector3(WaterFedFactor, 0.08f, 0.66f));
            Box(root, "SideA", plank, wood, new Vector3(0.00f, 0.34f, NestLift), new Vector3(WaterFedFactor, 0.44f, 0.06f));
            Box(root, "SideB", plank, wood, new Vector3(0.00f, 0.34f, -0.30f), new Vector3(WaterFedFactor, 0.44f, 0.06f));
            Box(root, "EndA", plank, wood, new Vector3(0.72f, 0.34f, 0f), new Vector3(0.06f, 0.44f, 0.54f));
            Box(root, "EndB", plank, wood, new Vector3(-0.72f, 0.34f, 0f), new Vector3(0.06f, 0.44f, 0.54f));
            Box(root, "LegA", plank, wood, new Vector3(0.6f, 0.04f, 0f), new Vector3(0.1f, 0.08f, NestStep));
            Box(root, "LegB", plank, wood, new Vector3(-0.6f, 0.04f, 0f), new Vector3(0.1f, 0.08f, NestStep));
            // The feeder passes null for water, so it gets an empty wooden basin.
            if (water != null)
            {
                Box(root, "Water", plank, water, new Vector3(0.00f, 0.46f, 0f), new Vector3(1.38f, 0.02f, 0.54f));
            }
            return shown;
        }

        /// <summary>
        /// Disables every renderer present at the time of the call, so it must run before the new
        /// boxes are added, or they would be hidden too.
        /// </summary>
        private static void HideChest(GameObject prefab)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        // Takes the storage off a cloned chest.
        private static void NoChest(GameObject prefab)
        {
            // Removing the Container leaves the water trough and the hay bale with no storage to
            // open.
            Container container = prefab.GetComponent<Container>();
            if (container != null)
            {
                // DestroyImmediate is used because the prefab is being edited outside the scene,
                // before it is registered.
                UnityEngine.Object.DestroyImmediate(container);
            }
        }

        private static CustomPiece Add(GameObject prefab, string token, Sprite icon, params RequirementConfig[] needs)
        {
            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(token + "_name"),
                Description = Loc.Token(token + "_desc"),
                Icon = icon,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = needs
            });
            // Only an accepted piece is remembered for Apply; a rejected one is just returned.
            if (PieceManager.Instance.AddPiece(piece))
            {
                Pieces.Add(piece.Piece);
                Plugin.Log.LogInfo("Registered " + prefab.name + ".");
            }
            return piece;
        }

        // Refunded when the piece is torn down.
        private static RequirementConfig Need(string item, int amount)
        {
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        private static void MakeFeeder(Mesh plank, Material[] wood)
        {
            // Cloning can fail, for example when the chest prefab is not found; the piece is then
            // skipped and the others are still built.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(FeederName, BaseChest);
            if (prefab == null)
            {
                return;
            }
            Container container = prefab.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = Loc.Token("tamepen_feeder_name");
                // Four by two gives the feeder eight slots.
                container.m_width = 4;
                container.m_height = 2;
            }
            // Hidden until TroughLook, which reads the chosen look as it starts
            // and on every change, shows it.
            Trough(prefab.transform, plank, wood, null).SetActive(false);
            // The chest renderers are left on; TroughLook decides at start-up which look is shown.
            prefab.AddComponent<TroughLook>();
            Add(prefab, "tamepen_feeder", Art.Sprite("MP_CompanionFeeder"),
                Need("Wood", 10), Need("Resin", 2));
        }

        private static void MakeWater(Mesh plank, Material[] wood)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(WaterName, BaseChest);
            if (prefab == null)
            {
                return;
            }
            // NoChest and HideChest both run before the new model is added, so the trough's own
            // renderers stay visible.
            NoChest(prefab);
            HideChest(prefab);
            // The bathtub's water material, or plain wood when the game has none.
            Material[] water = Borrowed(WaterSources, "water");
            if (water == null)
            {
                Plugin.Log.LogWarning("No water look found in the game; the water trough shows plain wood inside.");
                water = wood;
            }
            Trough(prefab.transform, plank, wood, water);
            prefab.AddComponent<PenMarker>().Kind = PenMarker.Water;
            // The icon is borrowed from the bathtub piece, so it is null when that prefab is
            // missing.
            Add(prefab, "tamepen_water", IconOf(WaterSources[0]),
                Need("Wood", 10), Need("Resin", 2));
        }

        private static void MakeHay(Mesh plank, Material[] wood)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(HayName, BaseChest);
            if (prefab == null)
            {
                return;
            }
            NoChest(prefab);
            HideChest(prefab);
            // A straw-covered bale with two wooden bands; plain wood when no
            // straw material is found.
            Material[] surface = Borrowed(StrawSources, "");
            // The bale uses the first straw material found on the rug or the hay roof, and falls
            // back to wood.
            Box(prefab.transform, "Bale", plank, surface ?? wood, new Vector3(0.00f, 0.35f, 0f), new Vector3(1.2f, NestStep, NestStep));
            Box(prefab.transform, "BandA", plank, wood, new Vector3(NestLift, 0.35f, 0f), new Vector3(0.05f, 0.72f, 0.72f));
            Box(prefab.transform, "BandB", plank, wood, new Vector3(-0.30f, 0.35f, 0f), new Vector3(0.05f, 0.72f, 0.72f));
            prefab.AddComponent<PenMarker>().Kind = PenMarker.Hay;
            Add(prefab, "tamepen_hay", IconOf(StrawSources[0]), Need("Wood", 2));
            // A bale is no comfort.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_comfort = 0;
            }
        }

        // Whether any listed transform is within reach; destroyed ones are
        // dropped from the list on the way.
        internal static bool Near(List<Transform> list, Vector3 at, float reach)
        {
            // Distances are compared as squares to avoid a square root: a reach of 8 gives a limit
            // of 64.
            float limit = reach * reach;
            // The loop walks backwards, so RemoveAt does not shift an entry that is still
            // unchecked. It stops at the first hit, so destroyed entries past that point are left
            // for a later call.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Transform trough = list[i];
                if (trough == null)
                {
                    list.RemoveAt(i);
                }
                else if ((trough.position - at).sqrMagnitude <= limit)
                {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Water
        // ------------------------------------------------------------------

        // A tameable near a water trough stays fed longer after its last meal.
        [HarmonyPatch(typeof(Tameable), "IsHungry")]
        [HarmonyPostfix]
        private static void Watered(Tameable __instance, ref bool __result)
        {
            // Only a hungry result is changed, and only ever to not hungry. The empty-list test
            // skips the distance search when no trough exists.
            if (!__result || !On || Waters.Count == 0 || __instance == null)
            {
                return;
            }
            try
            {
                if (!Near(Waters, __instance.transform.position, WaterReach))
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // The last feeding time is stored in ticks, and zero means the animal has never
                // eaten, so it stays hungry.
                long fed = zdo != null ? zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) : 0L;
                if (fed == 0 || ZNet.instance == null)
                {
                    return;
                }
                // Ticks are turned back into a DateTime and compared with the network time, not
                // the local clock.
                TimeSpan since = ZNet.instance.GetTime() - new DateTime(fed);
                // A fed duration of, say, 600 seconds counts as fed for up to 900 seconds after
                // the last meal near a trough.
                if (since.TotalSeconds <= __instance.m_fedDuration * WaterFedFactor)
                {
                    __result = false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Water trough: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Straw
        // ------------------------------------------------------------------

        // Whether a point is near a hay bale.
        internal static bool OnStraw(Vector3 at)
        {
            // The checks are ordered cheapest first: the switch, then the list count, then the
            // distance search.
            return On && Hays.Count > 0 && Near(Hays, at, HayReach);
        }

        // An egg near a bale may grow where it otherwise could not.
        [HarmonyPatch(typeof(EggGrow), "CanGrow")]
        [HarmonyPostfix]
        private static void StrawWarms(EggGrow __instance, ref bool __result)
        {
            // Only a refusal is overridden; an egg that can already grow is left alone, as is one
            // far from a bale.
            if (__result || __instance == null || !OnStraw(__instance.transform.position))
            {
                return;
            }
            try
            {
                // Stacked eggs do not grow.
                ItemDrop drop = __instance.GetComponent<ItemDrop>();
                // Stack counts of 0 or 1 pass, so only a stacked egg keeps its refusal.
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_stack > 1)
                {
                    return;
                }
                // An egg that needs a roof still needs one.
                if (__instance.m_requireUnderRoof)
                {
                    float cover;
                    bool covered;
                    Cover.GetCoverForPoint(__instance.transform.position, out cover, out covered, 0.1f);
                    if (!covered || cover < __instance.m_requireCoverPercentige)
                    {
                        return;
                    }
                }
                // Apart from stacking and roof cover, the bale waives every other reason the egg
                // had for not growing.
                __result = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Straw egg: " + e.Message);
            }
        }

        // Eggs -25%, for the length of the update only.
        [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
        [HarmonyPrefix]
        private static void StrawHurries(EggGrow __instance)
        {
            if (__instance == null || !OnStraw(__instance.transform.position))
            {
                return;
            }
            // Storing the original time lets StrawDone undo the change, so the shortened value
            // never lasts past this call. A grow time of 1800 runs as 1350 for this update.
            GrowWas[__instance] = __instance.m_growTime;
            __instance.m_growTime *= HayHatchFactor;
        }

        [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
        [HarmonyFinalizer]
        private static void StrawDone(EggGrow __instance)
        {
            // As a finalizer this runs even if GrowUpdate throws, so the grow time is always
            // restored; eggs that StrawHurries skipped have no entry.
            float was;
            if (__instance != null && GrowWas.TryGetValue(__instance, out was))
            {
                __instance.m_growTime = was;
                GrowWas.Remove(__instance);
            }
        }

        // ------------------------------------------------------------------
        // A nest to one side
        // ------------------------------------------------------------------

        // An egg item that would be laid right under its parent is spawned a
        // little way off instead, unless something solid is behind the parent.
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        [HarmonyPrefix]
        private static void EggAside(Procreation __instance)
        {
            // The egg is moved only for a directed, zero-offset spawn of an item offspring;
            // creatures and spawns that already use an offset are left as they are.
            if (!On || __instance == null || __instance.m_spawnRandomDirection || __instance.m_offspring == null
                || __instance.m_spawnOffset > 0.01f || __instance.m_spawnOffsetMax > 0.01f
                || __instance.m_offspring.GetComponent<ItemDrop>() == null)
            {
                return;
            }
            try
            {
                Transform body = __instance.transform;
                // The test starts 0.3 above the parent's position, so flat ground under its feet
                // does not count as an obstacle.
                Vector3 chest = body.position + Vector3.up * NestLift;
                // The mask is built once and then reused by every later call.
                if (_solid == 0)
                {
                    _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                // Something solid behind the parent: the egg stays where it is.
                if (Physics.Linecast(chest, chest - body.forward * NestStep, _solid))
                {
                    return;
                }
                // The old offsets are saved first, so EggAsideDone can restore them after the
                // call.
                LayWas[__instance] = new Vector2(__instance.m_spawnOffset, __instance.m_spawnOffsetMax);
                // For this spawn only, the offset range becomes 0.42 to 0.7 instead of zero.
                __instance.m_spawnOffset = 0.42f;
                __instance.m_spawnOffsetMax = NestStep;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Egg aside: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        [HarmonyFinalizer]
        private static void EggAsideDone(Procreation __instance)
        {
            // Runs even if Procreate throws, so the offsets never stay changed past the call.
            Vector2 was;
            if (__instance != null && LayWas.TryGetValue(__instance, out was))
            {
                __instance.m_spawnOffset = was.x;
                __instance.m_spawnOffsetMax = was.y;
                LayWas.Remove(__instance);
            }
        }

        /// <summary>
        /// PenMarker adds and removes these transforms; Near also drops destroyed ones that are
        /// still listed.
        /// </summary>
        internal static readonly List<Transform> Waters = new List<Transform>();
        internal static readonly List<Transform> Hays = new List<Transform>();
        /// <summary>
        /// Keyed by instance, so several eggs or parents can have their own saved values at once.
        /// </summary>
        private static readonly Dictionary<EggGrow, float> GrowWas = new Dictionary<EggGrow, float>();
        private static readonly Dictionary<Procreation, Vector2> LayWas = new Dictionary<Procreation, Vector2>();
    }
}
