/*
 * Registers a feeder piece cloned from the wooden chest and lets companions find the nearest
 * usable feeder that holds food. A companion eats the highest-food consumable in it and keeps up
 * to three meals as a delimited string on its own ZDO. Eat and Digest read that string, drop
 * expired meals and write it back; ApplyMaxHealth then sets the max health from a stored base, a
 * level factor and the meals' health bonus. The feeder list is rescanned at most once a second and
 * split into companion feeders and tame pen feeders. A Harmony postfix adds food and range lines
 * to a feeder's hover text, and CompanionFeederLook swaps each placed feeder between its chest
 * renderers and a cached copy of a game table, re-applying when the config changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The class-level HarmonyPatch attribute marks this class for Harmony's attribute-based
    /// patching, which picks up the FeederHoverText postfix declared below.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionFeeder
    {
        /// <summary>
        /// This name is the clone's prefab name and is also how IsFeeder recognises feeders, by
        /// name prefix or by PrefabHash. PrefabHash hashes the same text as its own literal, so
        /// renaming one needs the other changed too.
        /// </summary>
        internal const string PrefabName = "MP_CompanionFeeder";

        // Where the held food lives on the companion's ZDO: ';'-separated "name|health|regen|total|end" entries for
        // the last meals eaten, where 'end' is on the server clock (ZNet.GetTimeSeconds).
        internal const string FedKey = "MP_Fed";

        /// <summary>
        /// The game's wooden chest is cloned as the feeder body. Register then renames its
        /// Container and resizes it to 4 by 2, giving 8 slots.
        /// </summary>
        private const string BaseChest = "piece_chest_wood";
        // At most this many meals are held at once.
        private const int MaxMeals = 3;
        internal const float EatReach = 3f;
        /// <summary>
        /// Used twice: as the floor on a meal's duration in Eat, and as the seconds-per-minute
        /// divisor in Eat's log line.
        /// </summary>
        internal const float EatCooldown = 60f;
        /// <summary>
        /// TableSource tries these in order and uses the first one that resolves to a prefab with a
        /// mesh.
        /// </summary>
        private static readonly string[] TableBases = new string[]
        {
            "piece_table", "piece_tablesquare", "piece_table_oak", "piece_blackmarble_table", "piece_maptable"
        };
        // The tables tried for the small feeder look.
        private static readonly string[] SmallTableBases = new string[]
        {
            "piece_table_round", "piece_table_runed_small", "piece_table"
        };

        /// <summary>
        /// The steps run in order: clone, set up the container, build the piece, add the look
        /// component, then register. RefreshAll is subscribed to ConfigSync.Changed only when
        /// AddPiece succeeds, so a failed registration leaves no look handler attached.
        /// </summary>
        internal static void Register()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseChest);
            // A failed clone logs and returns before any piece, component or handler exists.
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone 'piece_chest_wood'; the companion feeder will be unavailable.");
                return;
            }

            Container container = prefab.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = Loc.Token("compa_feeder_name");
                container.m_width = 4;
                container.m_height = 2;
            }

            // The build cost is 10 Wood and 2 Resin, both marked Recover so they are refunded when
            // the piece is taken down.
            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("compa_feeder_name"),
                Description = Loc.Token("compa_feeder_desc"),
                Icon = Art.Sprite(PrefabName),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true }
                }
            });
            // The look component is added before the piece registers, so every instance carries it.
            prefab.AddComponent<CompanionFeederLook>();
            Features.TrackFeeder(piece);
            if (PieceManager.Instance.AddPiece(piece))
            {
                // Once subscribed, a config change re-runs Apply on every live feeder, so already
                // placed feeders switch look without being rebuilt.
                ConfigSync.Changed += CompanionFeederLook.RefreshAll;
                Plugin.Log.LogInfo("Registered Companion feeder.");
            }
        }

        // Whether the configured look is one of the table looks.
        internal static bool WantsTable()
        {
            // The comparison is exact and case-sensitive. Any other value, or a missing config
            // entry, means the chest look.
            return Plugin.FeederLook != null
                && (Plugin.FeederLook.Value == "Table" || Plugin.FeederLook.Value == "Small table");
        }

        internal static bool WantsSmall()
        {
            // "Small table" passes both WantsTable and WantsSmall, which is why Apply reads both
            // to choose between the two table copies.
            return Plugin.FeederLook != null && Plugin.FeederLook.Value == "Small table";
        }

        // The first of the game's table prefabs that carries a mesh.
        private static GameObject TableSource(bool small)
        {
            // The small look draws from SmallTableBases and the full look from TableBases, each in
            // array order.
            foreach (string baseName in small ? SmallTableBases : TableBases)
            {
                GameObject table = PrefabManager.Instance.GetPrefab(baseName);
                // Falls back to ZNetScene's prefab list when PrefabManager has no prefab under
                // that name.
                if (table == null && ZNetScene.instance != null)
                {
                    table = ZNetScene.instance.GetPrefab(baseName);
                }

                // The true argument includes inactive children, so a mesh sitting on a disabled
                // part still qualifies the table.
                if (table != null && table.GetComponentInChildren<MeshFilter>(true) != null)
                {
                    return table;
                }
            }

            // Null means no listed name gave a prefab with a mesh. TableLook then logs a warning
            // and the feeder keeps its chest look.
            return null;
        }

        // Turns off every renderer under a part, unless it is the part to keep.
        private static void HideParts(GameObject part, GameObject keep)
        {
            // Returns early when the part is the kept model itself, so hiding the worn or broken
            // parts can't hide the new model if both fields point at the same object.
            if (part == null || part == keep)
            {
                return;
            }

            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        private static void HideRenderer(Renderer renderer)
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        // Keeps only the new, snow-free model: worn and broken parts and snow renderers are hidden,
        // and renderers found only in lower LOD levels are turned off.
        private static void TrimLook(GameObject look)
        {
            // WearNTear keeps worn, broken and snow variants next to the new model. Without this
            // step they would all draw on top of one another once StripToLook removes the
            // WearNTear that normally switches them.
            WearNTear wnt = look.GetComponent<WearNTear>();
            if (wnt != null)
            {
                HideParts(wnt.m_worn, wnt.m_new);
                HideParts(wnt.m_broken, wnt.m_new);
                HideRenderer(wnt.m_snow);
                HideRenderer(wnt.m_snowWorn);
                HideRenderer(wnt.m_snowBroken);
            }
            // StripToLook later destroys the LODGroup, after which every LOD level would draw at
            // once. Renderers that appear only in a lower level are disabled first; for example,
            // with LOD0 {A} and LOD1 {A, B}, B is turned off and A stays on.
            foreach (LODGroup group in look.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group != null ? group.GetLODs() : null;
                // A group with fewer than two levels has no lower-only renderers, so it is left as
                // it is.
                if (lods == null || lods.Length < 2)
                {
                    continue;
                }

                // The null-coalescing fallback treats a level with a null renderers array as empty
                // rather than failing.
                List<Renderer> top = new List<Renderer>(lods[0].renderers ?? new Renderer[0]);
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer renderer in lods[i].renderers ?? new Renderer[0])
                    {
                        if (renderer != null && !top.Contains(renderer))
                        {
                            renderer.enabled = false;
                        }
                    }
                }
            }
        }

        // Combined bounds of the enabled meshes, in the root's local space.
        private static Bounds MeshBounds(GameObject root)
        {
            // If no enabled mesh is found, the box stays zero-sized at the origin. TableLook's
            // 0.01 size checks then skip scaling for it.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            // Becomes true once the first corner seeds the box. Seeding from a real corner rather
            // than encapsulating into the origin box keeps the origin out of the result.
            bool first = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }

                Renderer renderer = filter.GetComponent<Renderer>();
                // Renderers disabled by TrimLook or HideParts are skipped, so hidden worn or LOD
                // meshes don't widen the bounds.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                Bounds box = mesh.bounds;
                // The eight corners come from the bits of i: bit 0 picks x, bit 1 picks y, bit 2
                // picks z. For example, i = 5 (binary 101) is max x, min y, max z. Each corner
                // goes to world space and back into the root's space, so rotated or scaled
                // children are measured where they actually sit.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? box.min.x : box.max.x,
                        (i & 2) == 0 ? box.min.y : box.max.y,
                        (i & 4) == 0 ? box.min.z : box.max.z);
                    Vector3 local = root.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (first)
                    {
                        bounds.Encapsulate(local);
                    }
                    else
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        first = true;
                    }
                }
            }

            return bounds;
        }

        // Removes every component but transforms, mesh filters and mesh renderers, so the copy is only a look.
        private static void StripToLook(GameObject look)
        {
            // The true argument includes components on inactive children too.
            foreach (Component component in look.GetComponentsInChildren<Component>(true))
            {
                // Everything other than transforms, mesh filters and mesh renderers is destroyed,
                // which removes colliders, scripts and any other behaviour from the copy.
                if (component == null || component is Transform || component is MeshFilter
                    || component is MeshRenderer || component is SkinnedMeshRenderer)
                {
                    continue;
                }

                // A component that refuses to be destroyed is logged at debug level and left in
                // place, and the loop moves on to the rest.
                try
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Left a " + component.GetType().Name
                        + " on the feeder table look: " + e.Message);
                }
            }
        }

        // Builds, once per size, the copy of a game table the feeder wears (scaled to the chest's
        // footprint for the small one), or null where no table is found.
        private static bool _tableLookTried;
        /// <summary>
        /// Each Tried flag makes the build a one-time attempt per size. After the first try the
        /// cached value is returned even when it is null, so a missing table stays missing for the
        /// rest of the session.
        /// </summary>
        private static bool _smallLookTried;
        private static GameObject _tableLook;
        private static GameObject _smallLook;

        /// <summary>
        /// Builds a single template per size under a hidden holder. CompanionFeederLook.Apply
        /// instantiates that template onto each feeder, so the trim, strip and measuring work runs
        /// only once.
        /// </summary>
        internal static GameObject TableLook(GameObject feeder, bool small = false)
        {
            if (small ? _smallLookTried : _tableLookTried)
            {
                return small ? _smallLook : _tableLook;
            }
            // The flag is set before the build is attempted, so a failed attempt also counts as
            // tried.
            if (small)
            {
                _smallLookTried = true;
            }
            else
            {
                _tableLookTried = true;
            }

            GameObject source = TableSource(small);
            if (source == null || feeder == null)
            {
                Plugin.Log.LogWarning("Could not find a table in the game to build the feeder table look from, so the feeder keeps its chest look.");
                return null;
            }

            GameObject holder = new GameObject("MP_FeederLookHolder");
            // The holder is made inactive before the copy is instantiated under it, so the copy's
            // game scripts never run Awake before StripToLook removes them. DontDestroyOnLoad
            // keeps the template alive across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject copy = UnityEngine.Object.Instantiate(source, holder.transform, false);
            copy.name = "MP_FeederTableLook";
            TrimLook(copy);
            StripToLook(copy);

            // Measured after trimming, so only the meshes that will actually show count toward the
            // size.
            Bounds look = MeshBounds(copy);
            GameObject chestPrefab = PrefabManager.Instance.GetPrefab(PrefabName);
            // The chest is measured from the registered prefab when available, otherwise from the
            // asking feeder instance.
            Bounds chest = MeshBounds(chestPrefab != null ? chestPrefab : feeder);
            float scale = 1f;
            // Only the small look is scaled; the full table stays at scale 1. The smaller of the
            // width and depth ratios is used so the table fits the chest on both axes, clamped to
            // 0.05 to 4. Example: chest 1.6 × 0.8 and table 2.0 × 1.0 gives ratios 0.8 and 0.8, so
            // scale 0.8.
            if (small && look.size.x > 0.01f && look.size.z > 0.01f
                && chest.size.x > 0.01f && chest.size.z > 0.01f)
            {
                scale = Mathf.Clamp(Mathf.Min(chest.size.x / look.size.x, chest.size.z / look.size.z),
                    0.05f, 4f);
            }

            copy.transform.localScale = new Vector3(scale, scale, scale);
            // Centers the look on the chest in x and z and sets its bottom on the chest's bottom
            // in y. The look's values are multiplied by scale because they were measured at scale
            // 1; for example, chest min.y 0 and look min.y −0.1 at scale 0.5 give y = 0.05. Apply
            // instantiates with worldPositionStays false, so this local offset and scale carry
            // over onto each feeder's root.
            copy.transform.localPosition = new Vector3(
                chest.center.x - look.center.x * scale,
                chest.min.y - look.min.y * scale,
                chest.center.z - look.center.z * scale);
            if (small)
            {
                _smallLook = copy;
                Plugin.Log.LogInfo("Built the feeder small table look from '" + source.name + "'.");
                return _smallLook;
            }

            _tableLook = copy;
            Plugin.Log.LogInfo("Built the feeder table look from '" + source.name + "'.");
            return _tableLook;
        }

        // How far feeders are looked for, clamped to 5-50.
        internal static float Range()
        {
            // Falls back to 20 when the config entry is missing, then clamps the result to 5 to
            // 50.
            return Mathf.Clamp(Plugin.FeederRange != null ? Plugin.FeederRange.Value : 20f, 5f, 50f);
        }

        // Scales how long a fed meal lasts.
        private static float DurationMultiplier()
        {
            // Defaults to 1 and is clamped to 0.1 to 10. For example, 0.5 halves every meal's burn
            // time before Eat applies its 60-second floor.
            return Mathf.Clamp(Plugin.CompanionFoodDurationMultiplier != null
                ? Plugin.CompanionFoodDurationMultiplier.Value : 1f, 0.1f, 10f);
        }

        // A feeder is this mod's feeder piece or a tame pen feeder.
        internal static bool IsFeeder(Container container)
        {
            // With a valid ZDO the prefab hash decides; otherwise it falls back to the GameObject
            // name prefix, which a clone name such as "MP_CompanionFeeder(Clone)" also passes.
            // Tame pen feeders count as feeders on both paths.
            if (container == null)
            {
                return false;
            }
            ZNetView netView = container.GetComponent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo != null)
            {
                return zdo.GetPrefab() == PrefabHash || TamePens.IsTameFeeder(container);
            }

            return container.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal)
                || TamePens.IsTameFeeder(container);
        }

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            // An item counts as food only if it is a Consumable with positive m_food. A null item
            // or null shared data gives false.
            return item?.m_shared != null && item.m_shared.m_food > 0f
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        /// <summary>
        /// Sums stack sizes rather than counting slots. For example, 5 of one food plus 3 of
        /// another gives 8; non-food items add nothing.
        /// </summary>
        internal static int FoodCount(Container feeder)
        {
            Inventory inventory = feeder != null ? feeder.GetInventory() : null;
            if (inventory == null)
            {
                return 0;
            }

            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsFood(item))
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        // What the feeder holds that anyone would eat: food, food the tames nearby eat, or
        // everything in a tame pen feeder.
        internal static int ServedCount(Container feeder)
        {
            // Extends FoodCount with items that nearby tames eat, and counts every item when the
            // container is a tame pen feeder. This count feeds the hover text.
            Inventory inventory = feeder != null ? feeder.GetInventory() : null;
            if (inventory == null)
            {
                return 0;
            }

            HashSet<string> tameFood = TameFoodNear(feeder);
            bool tameFeeder = TamePens.IsTameFeeder(feeder);
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (tameFeeder || IsFood(item) || (item?.m_shared != null && tameFood.Contains(item.m_shared.m_name)))
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        // Cached for a second per feeder: the hover text is asked very often and the food set rarely
        // changes that fast.
        private static int _tameFoodFeeder;
        private static float _tameFoodUntil;
        private static readonly HashSet<string> TameFood = new HashSet<string>();

        private static HashSet<string> TameFoodNear(Container feeder)
        {
            int id = feeder.GetInstanceID();
            // Keyed on the Unity instance ID, and valid until one second of Time.time has passed.
            if (id == _tameFoodFeeder && Time.time < _tameFoodUntil)
            {
                return TameFood;
            }

            _tameFoodFeeder = id;
            _tameFoodUntil = Time.time + 1f;
            TameFood.Clear();
            // The set stays empty unless the tame pantry or tame pens are on. Otherwise
            // TamePantry.FoodNear fills the shared set around the feeder within Range().
            if (TamePantry.Enabled || TamePens.On)
            {
                TamePantry.FoodNear(feeder.transform.position, Range(), TameFood);
            }

            return TameFood;
        }

        // Every active feeder, rescanned at most once a second.
        private static float _nextFeederScan;
        private static readonly List<Container> Feeders = new List<Container>();

        // Tame pen feeders, kept apart from the companions' feeders.
        private static readonly List<Container> PenFeeders = new List<Container>();

        /// <summary>
        /// Runs at most one rescan per second over ContainerRegistry.Live() and skips inactive
        /// containers. The tame feeder test comes first, so a pen feeder lands only in PenFeeders
        /// even though IsFeeder would also accept it. Food-kind barrels from FoodBarrels join the
        /// companion list.
        /// </summary>
        internal static List<Container> AllFeeders()
        {
            if (Time.time >= _nextFeederScan)
            {
                // The next scan time is set before scanning, so calls within the same second reuse
                // the lists.
                _nextFeederScan = Time.time + 1f;
                Feeders.Clear();
                PenFeeders.Clear();
                foreach (Container container in ContainerRegistry.Live())
                {
                    if (container == null || !container.isActiveAndEnabled)
                    {
                        continue;
                    }

                    if (TamePens.IsTameFeeder(container))
                    {
                        PenFeeders.Add(container);
                    }
                    else if (IsFeeder(container) || FoodBarrels.KindOf(container) == FoodBarrels.Kind.Food)
                    {
                        Feeders.Add(container);
                    }
                }
            }

            return Feeders;
        }

        /// <summary>
        /// Calls AllFeeders only for its rescan side effect, then returns the pen list it fills.
        /// </summary>
        internal static List<Container> TameFeeders()
        {
            AllFeeders();
            return PenFeeders;
        }

        /// <summary>
        /// True when any companion feeder within Range() holds food. Unlike Find, it ignores in-use
        /// state, owner permission, hazards and skip timers, so it can answer yes where Find would
        /// return null.
        /// </summary>
        internal static bool FeederWithFoodNear(Vector3 position)
        {
            float range = Range();
            float rangeSq = range * range;
            foreach (Container feeder in AllFeeders())
            {
                if (feeder != null && (feeder.transform.position - position).sqrMagnitude <= rangeSq
                    && FoodCount(feeder) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        // The food finder: nearest safe, free feeder the owner may use, with food in it, that is not
        // on its own eating cooldown.
        internal static Container Find(Vector3 position, long ownerId, Dictionary<int, float> skip)
        {
            return Find(position, ownerId, skip, Range());
        }

        /// <summary>
        /// rangeSq shrinks to the best distance found so far, so later feeders must be at least as
        /// close. Example: range 20 gives 400; a feeder at 10 m (100) becomes best and sets 100, so
        /// one at 15 m (225) is skipped. A later feeder at exactly the same distance replaces the
        /// earlier one.
        /// </summary>
        internal static Container Find(Vector3 position, long ownerId, Dictionary<int, float> skip, float range)
        {
            float rangeSq = range * range;
            Container best = null;
            foreach (Container feeder in AllFeeders())
            {
                if (feeder == null)
                {
                    continue;
                }

                float distSq = (feeder.transform.position - position).sqrMagnitude;
                float until;
                if (distSq > rangeSq || feeder.IsInUse() || SharedChests.InUseAnywhere(feeder))
                {
                    continue;
                }

                // The skip map holds an instance ID and the Time.time until which that feeder is
                // ignored. Expired entries are simply passed over, not removed.
                if (skip != null && skip.TryGetValue(feeder.GetInstanceID(), out until) && until > Time.time)
                {
                    continue;
                }

                // The food, owner-permission and hazard checks come after the cheaper distance,
                // in-use and skip tests.
                if (FoodCount(feeder) > 0 && CompanionSense.OwnerCanUse(feeder, ownerId)
                    && !CompanionSense.Hazard(feeder.transform.position))
                {
                    best = feeder;
                    rangeSq = distSq;
                }
            }

            return best;
        }

        private static double Now()
        {
            // With no ZNet the clock reads 0, so Read keeps every entry whose stored end is
            // positive.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        }

        private static string Clean(string text)
        {
            // Swaps both separator characters for spaces so a name can't split an entry or a
            // field. Null becomes an empty string.
            return (text ?? "").Replace(";", " ").Replace("|", " ");
        }

        /// <summary>
        /// Mirrors one stored entry. Total is the meal's full duration in seconds; End is the
        /// absolute server time when it runs out.
        /// </summary>
        internal struct Meal
        {
            internal string Name;
            internal float Health;
            internal float Regen;
            internal float Total;
            internal double End;
        }

        /// <summary>
        /// Entries with fewer than five fields, a non-numeric value, or an end at or before now are
        /// silently dropped. Parsing uses the invariant culture to match Write. Example:
        /// "Bread|20|1|1200|5400.5" is kept at now 5000 and dropped at now 5400.5.
        /// </summary>
        internal static List<Meal> Read(ZDO zdo)
        {
            List<Meal> meals = new List<Meal>();
            string raw = zdo != null ? zdo.GetString(FedKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(raw))
            {
                return meals;
            }

            double now = Now();
            foreach (string entry in raw.Split(';'))
            {
                string[] parts = entry.Split('|');
                if (parts.Length < 5
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float health)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float regen)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float total)
                    || !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double end)
                    || end <= now)
                {
                    continue;
                }

                meals.Add(new Meal { Name = parts[0], Health = health, Regen = regen, Total = total, End = end });
            }

            return meals;
        }

        /// <summary>
        /// Writes the meals back in list order. Health and regen keep up to two decimals; total and
        /// end keep one, so a stored end can shift by up to 0.05 s. The Set is skipped when the
        /// text is unchanged.
        /// </summary>
        private static void Write(ZDO zdo, List<Meal> meals)
        {
            if (zdo == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            foreach (Meal meal in meals)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(Clean(meal.Name)).Append('|')
                    .Append(meal.Health.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                    .Append(meal.Regen.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                    .Append(meal.Total.ToString("0.#", CultureInfo.InvariantCulture)).Append('|')
                    .Append(meal.End.ToString("0.#", CultureInfo.InvariantCulture));
            }

            string value = sb.ToString();
            if (zdo.GetString(FedKey, string.Empty) != value)
            {
                zdo.Set(FedKey, value);
            }
        }

        /// <summary>
        /// Adds up the Health of the unexpired meals; for example, meals of 30 and 20 give a bonus
        /// of 50.
        /// </summary>
        internal static float Bonus(ZDO zdo)
        {
            float bonus = 0f;
            foreach (Meal meal in Read(zdo))
            {
                bonus += meal.Health;
            }

            return bonus;
        }

        // 'keepFed' lets an owner waiting with the companion top up even a full meter, so the count
        // ticks down in real time instead of only when a meal wears off.
        internal static bool WantsFood(Character character, ZDO zdo)
        {
            return WantsFood(character, zdo, false);
        }

        /// <summary>
        /// Checks run in order: no meals means true; near-full health means false unless keepFed;
        /// fewer than three meals means true. Otherwise it is true if any meal has less than half
        /// its duration left, e.g. Total 1200 with 500 s left, since 500 &lt; 600.
        /// </summary>
        internal static bool WantsFood(Character character, ZDO zdo, bool keepFed)
        {
            if (character == null || zdo == null || character.IsDead())
            {
                return false;
            }

            List<Meal> meals = Read(zdo);
            if (meals.Count == 0)
            {
                return true;
            }

            if (character.GetHealthPercentage() >= 0.999f && !keepFed)
            {
                return false;
            }

            if (meals.Count < MaxMeals)
            {
                return true;
            }

            double now = Now();
            foreach (Meal meal in meals)
            {
                if (meal.Total > 0f && meal.End - now < meal.Total * 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same test as IsFood and keeps the item with the highest m_food. On a tie, the
        /// first one in inventory order wins.
        /// </summary>
        private static ItemDrop.ItemData BestFood(Inventory inventory)
        {
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null || item.m_shared.m_food <= 0f
                    || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                {
                    continue;
                }

                if (best == null || item.m_shared.m_food > best.m_shared.m_food)
                {
                    best = item;
                }
            }

            return best;
        }

        /// <summary>
        /// Needs the caller to own the companion's view, the feeder to be free and usable by the
        /// owner, and Nearby.OwnForWrite to succeed. One item is removed before the meal is
        /// written, so a failed removal returns false with no state changed.
        /// </summary>
        internal static bool Eat(Character character, ZNetView view, Container feeder, long ownerId)
        {
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || feeder == null)
            {
                return false;
            }

            if (feeder.IsInUse() || SharedChests.InUseAnywhere(feeder) || !CompanionSense.OwnerCanUse(feeder, ownerId))
            {
                return false;
            }

            Inventory inventory = feeder.GetInventory();
            if (inventory == null || !Nearby.OwnForWrite(feeder))
            {
                return false;
            }

            ItemDrop.ItemData item = BestFood(inventory);
            if (item == null)
            {
                return false;
            }

            string name = item.m_shared.m_name;
            float food = item.m_shared.m_food;
            float regen = item.m_shared.m_foodRegen;
            // The prefab's duration scaled by the config, floored at the minute rhythm.
            float total = Mathf.Max(EatCooldown, item.m_shared.m_foodBurnTime * DurationMultiplier());
            if (!inventory.RemoveItem(item, 1))
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            List<Meal> meals = Read(zdo);
            Meal meal = new Meal { Name = name, Health = food, Regen = regen, Total = total, End = Now() + total };
            // Eating a food that is already held refreshes that slot, so one food never takes two
            // slots. When all three slots are full of other foods, the meal with the lowest Health
            // is replaced; on a tie the earliest slot goes.
            int replaced = meals.FindIndex(m => m.Name == name);
            if (replaced >= 0)
            {
                meals[replaced] = meal;
            }
            else if (meals.Count < MaxMeals)
            {
                meals.Add(meal);
            }
            else
            {
                int weakest = 0;
                for (int i = 1; i < meals.Count; i++)
                {
                    if (meals[i].Health < meals[weakest].Health)
                    {
                        weakest = i;
                    }
                }

                meals[weakest] = meal;
            }

            Write(zdo, meals);
            // Called after Write so the new meal's bonus is part of the recomputed cap.
            ApplyMaxHealth(character, view);
            // The bonus raises the cap before the heal, so the food's own point shows as a gain.
            character.Heal(Mathf.Max(1f, regen), true);
            EatAnimation(character, feeder.transform.position);
            // Enough meals eaten raises the level (which raises the cap again).
            CompanionLevels.Earn(character, 2f);
            Plugin.Log.LogInfo(character.m_name + " ate " + CompanionSense.A(CompanionSense.Plain(name))
                + " from a feeder and is fed for " + Mathf.RoundToInt(total / EatCooldown) + " min.");
            return true;
        }

        private static void EatAnimation(Character character, Vector3 at)
        {
            // Flattening y makes the companion turn only on the horizontal plane. Facing is
            // skipped within 0.1 m, where the direction is near zero.
            Vector3 toward = at - character.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f)
            {
                character.transform.rotation = Quaternion.LookRotation(toward.normalized);
            }

            ZSyncAnimation animation = character.GetZAnim();
            // The trigger is set only when the animator has an "eat" trigger parameter, so
            // creatures without one just skip the animation.
            if (animation != null && animation.HasParameter("eat", UnityEngine.AnimatorControllerParameterType.Trigger))
            {
                animation.SetTrigger("eat");
            }

            Humanoid humanoid = character as Humanoid;
            // Consume effects play only for Humanoid characters that have effects set.
            if (humanoid != null && humanoid.m_consumeItemEffects != null)
            {
                humanoid.m_consumeItemEffects.Create(character.transform.position, Quaternion.identity);
            }
        }

        /// <summary>
        /// desired = stored base × level factor + meal bonus; for example, base 200, factor 1.5 and
        /// meals of 30 and 20 give 350. A companion with no stored base is left alone. SetMaxHealth
        /// is called only when the cap is off by more than 0.5.
        /// </summary>
        internal static void ApplyMaxHealth(Character character, ZNetView view)
        {
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            // The natural cap (set once per spawn) times the level factor, plus the active meals' bonus.
            float basePerLevel = zdo.GetFloat("MP_MaxHealth", 0f);
            if (basePerLevel <= 0f)
            {
                return;
            }

            float desired = basePerLevel * CompanionLevels.HealthFactor(zdo) + Bonus(zdo);
            if (Mathf.Abs(character.GetMaxHealth() - desired) > 0.5f)
            {
                character.SetMaxHealth(desired);
            }
        }

        /// <summary>
        /// Read drops expired meals and Write persists that pruning, and then ApplyMaxHealth lowers
        /// the cap to match. The heal is each meal's regen, or 5% of its health (at least 1) when
        /// regen is 0; for example, regen 2 plus a zero-regen meal with 30 health gives 2 + 1.5 =
        /// 3.5.
        /// </summary>
        internal static void Digest(Character character, ZNetView view)
        {
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            List<Meal> meals = Read(zdo);
            Write(zdo, meals);
            ApplyMaxHealth(character, view);
            if (meals.Count == 0 || character.GetHealthPercentage() >= 0.999f)
            {
                return;
            }

            float amount = 0f;
            foreach (Meal meal in meals)
            {
                amount += meal.Regen > 0f ? meal.Regen : Mathf.Max(1f, meal.Health * 0.05f);
            }

            character.Heal(amount, false);
        }

        /// <summary>
        /// Compared with ZDO.GetPrefab() in IsFeeder.
        /// </summary>
        private static readonly int PrefabHash = "MP_CompanionFeeder".GetStableHashCode();

        // The companion's fed status line for its hover text.
        internal static string HoverLine(ZDO zdo, Vector3 position)
        {
            List<Meal> meals = Read(zdo);
            if (meals.Count == 0)
            {
                // Say the feeder is ready, so the player knows the companion will come to eat.
                return FeederWithFoodNear(position) ? Loc.T("compa_hungry") : string.Empty;
            }

            double now = Now();
            meals.Sort((a, b) => b.End.CompareTo(a.End));
            List<string> parts = new List<string>();
            foreach (Meal meal in meals)
            {
                int minutes = Mathf.Max(1, Mathf.CeilToInt((float)((meal.End - now) / 60.0)));
                parts.Add(Loc.T("compa_meal", CompanionSense.Plain(meal.Name), minutes));
            }

            return Loc.T("compa_fed", string.Join("; ", parts.ToArray()));
        }

        // A feeder says what it holds and its range under the first line of its chest hover text;
        // the result is cached for half a second.
        private static Container _hoverFeeder;
        private static string _hoverIn;
        private static string _hoverOut;
        private static float _hoverUntil;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void FeederHoverText(Container __instance, ref string __result)
        {
            // Non-feeders and empty hover texts pass through untouched.
            if (!IsFeeder(__instance) || string.IsNullOrEmpty(__result))
            {
                return;
            }

            float now = Time.time;
            if (ReferenceEquals(__instance, _hoverFeeder) && now < _hoverUntil
                && string.Equals(__result, _hoverIn))
            {
                __result = _hoverOut;
                return;
            }

            string before = __result;
            int served = ServedCount(__instance);
            // Picks the wording by feeder kind: tame pen feeders get their own line; companion
            // feeders mention tames when the tame pantry is on and pens don't feed separately.
            string range = TamePens.IsTameFeeder(__instance)
                ? Loc.T("tamepen_feeder_range", Mathf.RoundToInt(Range()))
                : TamePantry.Enabled && !TamePens.SeparateOn
                    ? Loc.T("compa_feeder_range_tames", Mathf.RoundToInt(Range()))
                    : Loc.T("compa_feeder_range", Mathf.RoundToInt(Range()));
            string extra = "\n<color=#E8E0D0>"
                + (served == 0 ? Loc.T("compa_feeder_empty") : Loc.Plural("compa_feeder_food", served))
                + "</color>\n<color=#9A9187><size=14>" + range + "</size></color>";
            // The extra lines go right after the first line, before the rest of the original text.
            // Example: "Feeder\n[E] Open" becomes "Feeder" + extra + "\n[E] Open"; a one-line text
            // just gets extra appended.
            int break_ = __result.IndexOf('\n');
            __result = break_ >= 0
                ? __result.Substring(0, break_) + extra + __result.Substring(break_)
                : __result + extra;
            _hoverFeeder = __instance;
            _hoverIn = before;
            _hoverOut = __result;
            _hoverUntil = now + 0.5f;
        }
    }

    // Switches a feeder between its chest look and a table look, as configured.
    internal sealed class CompanionFeederLook : MonoBehaviour
    {
        /// <summary>
        /// Every awake instance registers here in Awake and leaves in OnDestroy, so RefreshAll can
        /// reach every placed feeder.
        /// </summary>
        private static readonly List<CompanionFeederLook> Live = new List<CompanionFeederLook>();
        /// <summary>
        /// Captured in Awake, before any table copy is parented here, so it holds only the chest's
        /// own renderers. Toggling them therefore never touches the table copies.
        /// </summary>
        private Renderer[] _chestParts;
        private GameObject _table;
        private GameObject _small;
        /// <summary>
        /// _known stays false until Apply first completes; _shownAs then records which of "chest",
        /// "table" or "small" is showing.
        /// </summary>
        private bool _known;
        private string _shownAs = "";

        private void Awake()
        {
            Live.Add(this);
            _chestParts = GetComponentsInChildren<Renderer>(true);
            Apply();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        internal static void RefreshAll()
        {
            // Walks backwards so RemoveAt doesn't skip the next entry. Unity's == null also
            // catches destroyed instances still in the list.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null)
                {
                    Live.RemoveAt(i);
                }
                else
                {
                    Live[i].Apply();
                }
            }
        }

        private void Apply()
        {
            // Tame pen feeders keep their own look and are never switched.
            if (TamePens.IsTameFeeder(this))
            {
                return;
            }

            bool small = CompanionFeeder.WantsSmall();
            bool table = CompanionFeeder.WantsTable();
            string want = table ? (small ? "small" : "table") : "chest";
            // Nothing changes when the wanted look is already showing.
            if (_known && _shownAs == want)
            {
                return;
            }

            // Copies are built lazily, only for the size wanted, and kept as children so later
            // switches just toggle them.
            if (table && small && _small == null)
            {
                GameObject look = CompanionFeeder.TableLook(gameObject, true);
                if (look != null)
                {
                    _small = UnityEngine.Object.Instantiate(look, transform, false);
                    _small.name = "MP_FeederSmallTable";
                    _small.SetActive(true);
                }
            }

            if (table && !small && _table == null)
            {
                GameObject look = CompanionFeeder.TableLook(gameObject);
                if (look != null)
                {
                    _table = UnityEngine.Object.Instantiate(look, transform, false);
                    _table.name = "MP_FeederTable";
                    _table.SetActive(true);
                }
            }

            GameObject shown = !table ? null : (small ? _small : _table);
            // If the wanted table copy couldn't be built, Apply returns before hiding the chest.
            // _known and _shownAs are left unchanged, so the current look stays.
            if (table && shown == null)
            {
                return;
            }

            // At most one table copy is active, the one matching the wanted look.
            if (_table != null)
            {
                _table.SetActive(_table == shown);
            }
            if (_small != null)
            {
                _small.SetActive(_small == shown);
            }
            if (_chestParts != null)
            {
                foreach (Renderer renderer in _chestParts)
                {
                    if (renderer != null)
                    {
                        // shown is null only in chest mode, so the chest renderers come back
                        // exactly when no table copy is showing.
                        renderer.enabled = shown == null;
                    }
                }
            }

            _known = true;
            _shownAs = want;
        }
    }

}
