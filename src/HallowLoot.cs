/*
 * Builds the Hallow Hunt loot as renamed clones of vanilla prefabs: three plain items (pumpkin,
 * ember, trophy) and three crafted ones (Lost Head, Crown, Scythe), whose recipes are collected in
 * a list. Register runs the whole setup once, in this order: clone, give each clone its own shared
 * data, rename and re-icon it, swap its mesh for a bundled piece, then apply per-item tweaks. It
 * then hooks Apply and DressKing to config and registration events, so recipe visibility follows
 * HallowHunt.On and the Hallow King gets these drops. WildPumpkin, Find and FindHead serve callers
 * elsewhere, and NightLamp switches the crown's lights on at night.
 */
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content
{
    internal static class HallowLoot
    {
        /// <summary>
        /// Vanilla prefab names the clones are made from; Plain and Crafted give up on an item,
        /// with a warning, when its base is absent.
        /// </summary>
        internal const string PumpkinBase = "Turnip";

        /// <summary>
        /// Also serves as the Lost Head's third ingredient, so the recipe consumes one of the item
        /// it is shaped from.
        /// </summary>
        internal const string LostHeadBase = "SurtlingCore";

        internal const string EmberBase = "Coal";

        /// <summary>
        /// Dress compares the source against this name to decide whether Wear gets CrownSeat as a
        /// fallback seat.
        /// </summary>
        internal const string CrownBase = "HelmetTrollLeather";

        internal const string ScytheBase = "AtgeirBronze";

        internal const string TrophyBase = "TrophyTheElder";

        /// <summary>
        /// Prefab whose "attach" transform positions a new attach point when the crown clone has
        /// none of its own.
        /// </summary>
        internal const string CrownSeat = "HelmetBronze";

        internal const string Workbench = "piece_workbench";

        internal const string Forge = "forge";

        /// <summary>
        /// Shares of a Scythe damage total; with ScytheSpirit they sum to 1, so Split keeps the
        /// total (50 becomes 42.5 Slash and 7.5 Spirit).
        /// </summary>
        internal const float ScytheSlash = 0.85f;

        internal const float ScytheSpirit = 0.15f;

        /// <summary>
        /// Used both as the King's lowest pumpkin drop and as the Lost Head's pumpkin cost.
        /// </summary>
        internal const int PumpkinsLeast = 3;

        /// <summary>
        /// KingDrops passes this plus one as the drop maximum, while DressKing's log reports this
        /// value as the top of the range.
        /// </summary>
        internal const int PumpkinsMost = 6;

        /// <summary>
        /// Number of separate one-per-player ember lines KingDrops adds, each worth one ember.
        /// </summary>
        internal const int EmbersEach = 3;

        /// <summary>
        /// Matched exactly against the prefab name in WildPumpkin; any other variant never turns.
        /// </summary>
        internal static readonly string[] WildGreydwarfs =
        {
            "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman"
        };

        /// <summary>
        /// Opaque light blue used for every light and particle start colour this class sets.
        /// </summary>
        internal static readonly Color BlueFire = new Color(0.40f, 0.66f, 1.0f, 1.0f);

        /// <summary>
        /// Only Crafted adds to this list, and only Apply reads it; plain items have no recipe to
        /// toggle.
        /// </summary>
        private static readonly System.Collections.Generic.List<Recipe> Recipes =
            new System.Collections.Generic.List<Recipe>();

        /// <summary>
        /// Keeps Register from running twice, which would clone again and subscribe the handlers a
        /// second time.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// Limits DressKing's summary log to its first successful run; later runs still rebuild the
        /// drops.
        /// </summary>
        private static bool _kingDressed;

        /// <summary>
        /// Empty; all setup happens in Register.
        /// </summary>
        internal static void Init()
        {
        }

        internal static void Register()
        {
            // A repeat call returns before touching anything.
            if (_made)
            {
                return;
            }
            _made = true;

            // Plain can return null; Stack ignores a null item. Pumpkins stack to 50 at 0.5 weight
            // each.
            Stack(Plain("MP_HallowPumpkin", PumpkinBase, "MP_HallowPumpkin", "MP_HallowIcon_Pumpkin",
                "hallow_pumpkin_name", "hallow_pumpkin_desc"), 50, 0.5f);
            Stack(Plain("MP_HallowEmber", EmberBase, "MP_HallowEmber", "MP_HallowIcon_Ember",
                "hallow_ember_name", "hallow_ember_desc"), 50, 0.1f);
            // The trophy keeps the stack size and weight of the cloned trophy.
            Plain("MP_TrophyHallowKing", TrophyBase, "MP_TrophyHallowKing", "MP_HallowIcon_Trophy",
                "hallow_trophy_name", "hallow_trophy_desc");

            // Crafted returns null on any failure, and Stack and GroundLamp both tolerate that.
            GameObject head = Crafted("MP_HallowLostHead", LostHeadBase, "MP_HallowLostHead",
                "MP_HallowIcon_LostHead", "hallow_lost_head_name", "hallow_lost_head_desc",
                Workbench, 2, new RequirementConfig[]
                {
                    new RequirementConfig { Item = "MP_HallowPumpkin", Amount = PumpkinsLeast },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 5 },
                    new RequirementConfig { Item = LostHeadBase, Amount = 1 }
                });
            // A weight of -1 leaves the cloned weight as it was and only sets the stack to 5.
            Stack(head, 5, -1f);
            GroundLamp(head);

            // AmountPerLevel is the extra cost per upgrade level; the pumpkins are paid only at
            // first crafting.
            Crown(Crafted("MP_HallowCrown", CrownBase, "MP_HallowCrown", "MP_HallowIcon_Crown",
                "hallow_crown_name", "hallow_crown_desc", Workbench, 2, new RequirementConfig[]
                {
                    new RequirementConfig { Item = "MP_HallowEmber", Amount = 2, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "MP_HallowPumpkin", Amount = 2, AmountPerLevel = 0 },
                    new RequirementConfig { Item = "TrollHide", Amount = 2, AmountPerLevel = 2 }
                }));
            Scythe(Crafted("MP_HallowScythe", ScytheBase, "MP_HallowScythe", "MP_HallowIcon_Scythe",
                "hallow_scythe_name", "hallow_scythe_desc", Forge, 1, new RequirementConfig[]
                {
                    new RequirementConfig { Item = "MP_HallowEmber", Amount = 3, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Bronze", Amount = 6, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "FineWood", Amount = 4, AmountPerLevel = 0 }
                }));

            // Apply reruns when synced config changes or items are registered, so recipes follow
            // HallowHunt.On without a restart.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            // DressKing waits for prefab registration, since the King's prefab may not exist yet
            // when Register runs.
            PrefabManager.OnPrefabsRegistered += DressKing;
            // One immediate pass so recipes start in the current state rather than the clone's
            // default.
            Apply();

            Plugin.Log.LogInfo("Hallow Hunt loot is ready: Hallow pumpkins, Hallow embers, the Lost Head, "
                + "the Hallow Crown, the Rusted Scythe and the Hallow King trophy. "
                + "Their recipes show while Hallow Hunt is on.");
        }

        /// <summary>
        /// Shows the loot recipes to everyone while Hallow Hunt is on, and hides
        /// them when it is off. Nothing is removed from anyone's inventory.
        /// </summary>
        internal static void Apply()
        {
            // Read once, so every recipe in one pass gets the same state.
            bool on = HallowHunt.On;
            foreach (Recipe recipe in Recipes)
            {
                // Skips null entries, though Crafted only adds non-null recipes.
                if (recipe != null)
                {
                    recipe.m_enabled = on;
                }
            }
        }

        /// <summary>Drop lines for the Hallow King: his trophy once, his embers for each player, his pumpkins to plenty.</summary>
        internal static System.Collections.Generic.List<CharacterDrop.Drop> KingDrops()
        {
            // With every prefab found the list holds 1 trophy line, EmbersEach ember lines and 1
            // pumpkin line (5 in all). A missing prefab is logged and its lines are skipped, so
            // the list can even be empty.
            var drops = new System.Collections.Generic.List<CharacterDrop.Drop>();

            GameObject trophy = Find("MP_TrophyHallowKing");
            GameObject ember = Find("MP_HallowEmber");
            GameObject pumpkin = Find("MP_HallowPumpkin");

            if (trophy != null)
            {
                // Exactly one trophy, certain, with m_dontScale set and no level multiplier.
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = trophy, m_amountMin = 1, m_amountMax = 1, m_chance = 1f,
                    m_levelMultiplier = false, m_dontScale = true
                });
            }
            else
            {
                Plugin.Log.LogWarning("The Hallow King has no MP_TrophyHallowKing to drop, so his trophy is left out.");
            }

            if (ember != null)
            {
                // Separate identical lines rather than one line of three, each marked one per
                // player.
                for (int i = 0; i < EmbersEach; i += 1)
                {
                    drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = ember, m_amountMin = 1, m_amountMax = 1, m_chance = 1f,
                        m_onePerPlayer = true, m_levelMultiplier = false, m_dontScale = true
                    });
                }
            }
            else
            {
                Plugin.Log.LogWarning("The Hallow King has no MP_HallowEmber to drop, so his embers are left out.");
            }

            if (pumpkin != null)
            {
                // Unlike the other lines this one does not set m_dontScale, and its amount runs
                // from PumpkinsLeast to PumpkinsMost + 1.
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = pumpkin, m_amountMin = PumpkinsLeast, m_amountMax = PumpkinsMost + 1, m_chance = 1f,
                    m_levelMultiplier = false
                });
            }
            else
            {
                Plugin.Log.LogWarning("The Hallow King has no MP_HallowPumpkin to drop, so his pumpkins are left out.");
            }

            return drops;
        }

        /// <summary>Gives the Hallow King his own drops instead of the Elder's.</summary>
        internal static void DressKing()
        {
            // Returns quietly when the King prefab is not registered yet; a later
            // OnPrefabsRegistered call retries.
            GameObject king = PrefabManager.Instance.GetPrefab("MP_HallowKing");
            if (king == null)
            {
                return;
            }

            // The King may be an Elder clone that already has a CharacterDrop, or none at all;
            // either way one is present afterwards.
            CharacterDrop drop = king.GetComponent<CharacterDrop>();
            if (drop == null)
            {
                drop = king.AddComponent<CharacterDrop>();
            }

            var loot = KingDrops();
            // Assigns a new list, so any drop lines the clone carried from the Elder are
            // discarded.
            drop.m_drops = loot;

            if (!_kingDressed)
            {
                _kingDressed = true;
                Plugin.Log.LogInfo("The Hallow King drops his trophy, " + EmbersEach + " Hallow embers for each "
                    + "player and " + PumpkinsLeast + " to " + PumpkinsMost + " Hallow pumpkins, in " + loot.Count
                    + " drop lines. The Elder's own drops are gone from him.");
            }
        }

        /// <summary>
        /// True when this Greydwarf should turn into a Hallowgreyd: a wild one, not
        /// of a horde nor summoned by the King, at night in the Black Forest, with
        /// Hallow Hunt on and unlocked, and within the chance.
        /// </summary>
        internal static bool WildPumpkin(Character who)
        {
            // Cheapest checks come first; a missing PumpkinChance setting means no conversion at
            // all.
            if (who == null || !HallowHunt.On || HallowSettings.PumpkinChance == null)
            {
                return false;
            }

            string name = Utils.GetPrefabName(who.gameObject);
            // Horde members and heads the King summoned are excluded even when their name matches.
            if (System.Array.IndexOf(WildGreydwarfs, name) < 0 || HallowHorde.Is(who) || HallowKingHeads.Summoned(who))
            {
                return false;
            }

            if (!EnvMan.IsNight() || !HallowHunt.Unlocked)
            {
                return false;
            }

            if (Heightmap.FindBiome(who.transform.position) != Heightmap.Biome.BlackForest)
            {
                return false;
            }

            // Random.value times 100 is compared with the clamped chance: 25 passes about one time
            // in four, 0 never passes, and anything above 100 acts as 100.
            return Random.value * 100f < Mathf.Clamp(HallowSettings.PumpkinChance.Value, 0f, 100f);
        }

        /// <summary>Finds a prefab in the game's item list or a mod's, whichever has it.</summary>
        internal static GameObject Find(string name)
        {
            // The game's ObjectDB is tried first and PrefabManager second; before ObjectDB exists
            // only PrefabManager is asked.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return item != null ? item : PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>True for a Lost Head item.</summary>
        internal static bool IsHead(ItemDrop.ItemData item)
        {
            // Matches on the drop prefab's name, which Dress sets to the clone itself, so only
            // Lost Heads built here match.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "MP_HallowLostHead";
        }

        /// <summary>
        /// Returns the first Lost Head in the player's inventory, or null for no player, no
        /// inventory or no head.
        /// </summary>
        internal static ItemDrop.ItemData FindHead(Player player)
        {
            Inventory pack = player != null ? player.GetInventory() : null;
            var all = pack != null ? pack.GetAllItems() : null;
            if (all == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in all)
            {
                if (IsHead(item))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// An item with no recipe: a clone of a vanilla one under a new name, icon
        /// and drop prefab.
        /// </summary>
        private static GameObject Plain(string name, string source, string asset, string icon, string nameKey,
            string descKey)
        {
            // An item of that name already registered is returned as it is, so no duplicate is
            // cloned.
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
            {
                return existing;
            }

            if (PrefabManager.Instance.GetPrefab(source) == null)
            {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, so the Hallow Hunt "
                    + "leaves that one out. Everything else is unaffected.");
                return null;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (copy == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }

            // Dress runs before AddItem, so the item is registered with its new name, icon and
            // mesh.
            Dress(copy, source, asset, icon, nameKey, descKey);
            // A failed add is only warned about; the clone is still returned and tweaked by the
            // caller.
            if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
            {
                Plugin.Log.LogWarning(name + " could not be added to the game's item list, so it will not survive "
                    + "being dropped.");
            }
            return copy;
        }

        /// <summary>
        /// A crafted item, made with the game's own recipe: a clone of the item it
        /// is shaped from, a station and a level, and the materials in those
        /// amounts.
        /// </summary>
        private static GameObject Crafted(string name, string source, string asset, string icon, string nameKey,
            string descKey, string station, int level, RequirementConfig[] needs)
        {
            // Unlike Plain, there is no check for an existing item of the same name.
            if (PrefabManager.Instance.GetPrefab(source) == null)
            {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, so the Hallow Hunt "
                    + "leaves that one out. Everything else is unaffected.");
                return null;
            }

            var config = new ItemConfig
            {
                Name = Loc.Token(nameKey),
                Description = Loc.Token(descKey),
                CraftingStation = station,
                MinStationLevel = level,
                Amount = 1,
                Requirements = needs
            };

            // Jotunn's CustomItem clones the source and builds the recipe from the config; a null
            // ItemPrefab means the clone failed.
            CustomItem made = new CustomItem(name, source, config);
            if (made.ItemPrefab == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }

            Dress(made.ItemPrefab, source, asset, icon, nameKey, descKey);
            // On failure null is returned, so Crown and Scythe skip their tweaks and no recipe is
            // recorded.
            if (!ItemManager.Instance.AddItem(made))
            {
                Plugin.Log.LogWarning(name + " could not be added to the game, so it can't be made this session.");
                return null;
            }

            // Only a built recipe is kept, for Apply to enable and disable.
            if (made.Recipe != null && made.Recipe.Recipe != null)
            {
                Recipes.Add(made.Recipe.Recipe);
            }
            return made.ItemPrefab;
        }

        /// <summary>
        /// Takes a clone's look off the vanilla item it was shaped from, and puts
        /// the Hallow Hunt's own icon and name on it. Every tooltip reads the
        /// item's name from these shared data, so a clone otherwise shows the
        /// vanilla thing's name.
        /// </summary>
        private static void Dress(GameObject copy, string source, string asset, string icon, string nameKey,
            string descKey)
        {
            // Without shared data nothing is changed, so the clone keeps the vanilla look and
            // name.
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return;
            }

            GameObject origin = PrefabManager.Instance.GetPrefab(source);
            // Own must run before the name, description and icon are written; otherwise those
            // writes would land on the vanilla item's shared data. It is skipped when the source
            // lookup returns the clone itself.
            Own(drop, origin != null && origin != copy ? origin.GetComponent<ItemDrop>() : null);

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Loc.Token(nameKey);
            shared.m_description = Loc.Token(descKey);
            // Pointing the drop prefab at the clone is what lets IsHead recognise a Lost Head by
            // name.
            drop.m_itemData.m_dropPrefab = copy;

            // A missing sprite leaves the clone's icon array unchanged.
            Sprite picture = Bundles.Sprite("mp_hallow.bundle", icon);
            if (picture != null)
            {
                shared.m_icons = new[] { picture };
            }

            // Only the crown gets a fallback seat; other items get an attach point at the prefab's
            // origin when they have none.
            Wear(copy, asset, source == CrownBase ? CrownSeat : null);
        }

        /// <summary>
        /// A clone's shared data is the vanilla item's own, so the Hallow item's
        /// name, icon and damage would be the vanilla one's too. Give the clone its
        /// own copy first, and the vanilla item is left as it was.
        /// </summary>
        private static void Own(ItemDrop drop, ItemDrop origin)
        {
            // Copies only while the clone and its origin hold the very same SharedData object; one
            // that is already separate is left alone.
            if (origin == null || origin.m_itemData == null || origin.m_itemData.m_shared == null
                || origin.m_itemData.m_shared != drop.m_itemData.m_shared)
            {
                return;
            }

            ItemDrop.ItemData.SharedData mine = drop.m_itemData.m_shared;
            // A field-by-field copy of every writable instance field, public or not.
            // Reference-typed fields such as arrays still point at the origin's objects, so Dress
            // assigns a new icon array instead of editing the old one.
            var copy = new ItemDrop.ItemData.SharedData();
            foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (!field.IsLiteral && !field.IsInitOnly)
                {
                    field.SetValue(copy, field.GetValue(mine));
                }
            }
            drop.m_itemData.m_shared = copy;
        }

        /// <summary>
        /// Puts the bundled piece on a clone of a worn thing. The clone's own
        /// meshes go, and the piece sits where the clone's main mesh sat. A bundle
        /// that is not there leaves the clone as it was.
        /// </summary>
        internal static bool Wear(GameObject copy, string asset, string seat = null)
        {
            // With no bundled piece or no clone, nothing is removed and false is returned.
            GameObject piece = Bundles.Prefab("mp_hallow.bundle", asset);
            if (copy == null || piece == null)
            {
                return false;
            }

            Transform worn = copy.transform.Find("attach");
            Vector3 whereOnTheClone = Vector3.zero;
            Quaternion turnedTo = Quaternion.identity;
            // The main mesh's pose relative to "attach" is taken before the meshes are destroyed,
            // so the new piece can sit exactly where it sat.
            if (worn != null && Main(worn, out Transform main))
            {
                whereOnTheClone = worn.InverseTransformPoint(main.position);
                turnedTo = Quaternion.Inverse(worn.rotation) * main.rotation;
            }

            // LOD groups go first, then every mesh renderer with its filter, then skinned
            // renderers, including inactive children.
            foreach (LODGroup group in copy.GetComponentsInChildren<LODGroup>(true))
            {
                Object.DestroyImmediate(group);
            }
            foreach (MeshRenderer renderer in copy.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Object.DestroyImmediate(renderer);
                if (filter != null)
                {
                    Object.DestroyImmediate(filter);
                }
            }
            foreach (SkinnedMeshRenderer skinned in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Object.DestroyImmediate(skinned);
            }

            // The worn thing's own skin point holds the vanilla look.
            Transform skinPoint = copy.transform.Find("attach_skin");
            if (skinPoint != null)
            {
                Object.DestroyImmediate(skinPoint.gameObject);
            }

            // A clone can bring the original item's smoke with it, which the piece
            // here replaces.
            foreach (Transform particles in copy.GetComponentsInChildren<Transform>(true))
            {
                if (particles != null && particles.name == "evil_smoke")
                {
                    Object.DestroyImmediate(particles.gameObject);
                }
            }

            // Runs only when the clone had no attach point; the new one copies the seat prefab's
            // attach pose, or stays at the origin.
            if (worn == null)
            {
                worn = new GameObject("attach").transform;
                worn.SetParent(copy.transform, false);
                Transform aim = null;
                GameObject seat0 = seat != null ? PrefabManager.Instance.GetPrefab(seat) : null;
                if (seat0 != null)
                {
                    aim = seat0.transform.Find("attach");
                }
                if (aim != null)
                {
                    worn.localPosition = aim.localPosition;
                    worn.localRotation = aim.localRotation;
                }
            }

            // Placed at the recorded pose, or at the attach point's own origin when no main mesh
            // was found, at unit scale.
            GameObject worn0 = Object.Instantiate(piece, worn);
            worn0.name = asset;
            worn0.transform.localPosition = whereOnTheClone;
            worn0.transform.localRotation = turnedTo;
            worn0.transform.localScale = Vector3.one;
            // Every part takes the clone's layer so the piece is treated like the rest of the
            // item.
            int layer = copy.layer;
            foreach (Transform part in worn0.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.layer = layer;
            }
            return true;
        }

        /// <summary>The largest mesh under a clone's attach point.</summary>
        private static bool Main(Transform attach, out Transform main)
        {
            // Starting at -1 lets even a zero-volume mesh win; on a tie the first renderer found
            // is kept.
            main = null;
            float most = -1f;
            foreach (MeshRenderer renderer in attach.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                // Bounds are scaled by world scale: a 0.2 by 0.3 by 0.1 mesh at scale 2 gives 0.4
                // by 0.6 by 0.2, a volume of 0.048.
                Vector3 size = Vector3.Scale(filter.sharedMesh.bounds.size, renderer.transform.lossyScale);
                float volume = Mathf.Abs(size.x * size.y * size.z);
                if (volume > most)
                {
                    most = volume;
                    main = renderer.transform;
                }
            }
            return main != null;
        }

        /// <summary>Sets how many stack, and sets the weight where one is given.</summary>
        private static void Stack(GameObject item, int most, float weight)
        {
            // A null item or one without shared data is ignored.
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return;
            }
            drop.m_itemData.m_shared.m_maxStackSize = most;
            if (weight >= 0f)
            {
                drop.m_itemData.m_shared.m_weight = weight;
            }
            // Every stacked item is made teleportable, whatever the source allowed.
            drop.m_itemData.m_shared.m_teleportable = true;
        }

        /// <summary>A cold wisp burning in the head: blue, not the game's.</summary>
        private static void GroundLamp(GameObject head)
        {
            if (head == null)
            {
                return;
            }
            int lit = 0;
            // Existing lights are recoloured, capped at 0.8 intensity (1.5 becomes 0.8, 0.5 stays)
            // and given range 3.
            foreach (Light lamp in head.GetComponentsInChildren<Light>(true))
            {
                lamp.color = BlueFire;
                lamp.intensity = Mathf.Min(lamp.intensity, 0.8f);
                lamp.range = 3f;
                lit += 1;
            }
            // A head with no light of its own gets one point light, 0.25 above its origin.
            if (lit == 0)
            {
                var lamp = new GameObject("HallowHeadLight");
                lamp.transform.SetParent(head.transform, false);
                lamp.transform.localPosition = new Vector3(0f, 0.25f, 0f);
                var light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = BlueFire;
                light.range = 3f;
                light.intensity = 0.8f;
                light.shadows = LightShadows.None;
            }
            // Only the start colour of each particle system changes; other settings stay those of
            // the clone.
            foreach (ParticleSystem flame in head.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = flame.main;
                main.startColor = new ParticleSystem.MinMaxGradient(BlueFire);
            }
        }

        /// <summary>Worn on the head: the game's set bonus is cleared on the copy, hair and beard are hidden, and a blue light on it shines only at night.</summary>
        private static void Crown(GameObject crown)
        {
            ItemDrop drop = crown != null ? crown.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
            // Clearing the name, size and effect keeps the crown out of the vanilla set it was
            // cloned from.
            data.m_setName = "";
            data.m_setSize = 0;
            data.m_setStatusEffect = null;
            data.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
            data.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;

            // With no attach point the crown gets no light and no NightLamp.
            Transform seat = crown.transform.Find("attach");
            if (seat == null)
            {
                return;
            }
            var lamp = new GameObject("HallowCrownLight");
            lamp.transform.SetParent(seat, false);
            lamp.transform.localPosition = new Vector3(0f, 0.25f, 0.10f);
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = BlueFire;
            light.range = 4f;
            light.intensity = 0.7f;
            light.shadows = LightShadows.None;
            // NightLamp sits on the attach point, so in Awake it gathers this light and any lights
            // in the bundled piece below it.
            seat.gameObject.AddComponent<NightLamp>();
        }

        /// <summary>
        /// Polls night once per second instead of every frame.
        /// </summary>
        internal sealed class NightLamp : MonoBehaviour
        {
            private Light[] _lamps;
            private float _next;

            private void Awake()
            {
                // Lights are collected once; a light added under the object later is not switched.
                _lamps = gameObject.GetComponentsInChildren<Light>(true);
                Show();
            }

            private void Update()
            {
                // _next starts at 0, so the first Update checks at once.
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + 1f;
                Show();
            }

            private void Show()
            {
                if (_lamps == null)
                {
                    return;
                }
                bool lit = EnvMan.IsNight();
                foreach (Light lamp in _lamps)
                {
                    // Writes only when the state differs from the current night flag.
                    if (lamp != null && lamp.enabled != lit)
                    {
                        lamp.enabled = lit;
                    }
                }
            }
        }

        /// <summary>
        /// The Scythe's damage, base and per level, is all Slash and Spirit, split
        /// from its total.
        /// </summary>
        private static void Scythe(GameObject scythe)
        {
            ItemDrop drop = scythe != null ? scythe.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
            // Both the base damage and the per-level damage are rebuilt from their own totals.
            data.m_damages = Split(data.m_damages);
            data.m_damagesPerLevel = Split(data.m_damagesPerLevel);
        }

        /// <summary>
        /// Sums the nine damage fields named here, each counted once.
        /// </summary>
        internal static float Total(HitData.DamageTypes bite)
        {
            return bite.m_damage + bite.m_blunt + bite.m_slash + bite.m_pierce + bite.m_fire + bite.m_frost
                + bite.m_lightning + bite.m_poison + bite.m_spirit;
        }

        /// <summary>
        /// A struct taken by value: e.g. 40 blunt plus 10 fire gives a total of 50, which becomes
        /// 42.5 slash and 7.5 spirit. Any field not named in Total is left as it was.
        /// </summary>
        internal static HitData.DamageTypes Split(HitData.DamageTypes bite)
        {
            float total = Total(bite);
            bite.m_damage = 0f;
            bite.m_blunt = 0f;
            bite.m_pierce = 0f;
            bite.m_fire = 0f;
            bite.m_frost = 0f;
            bite.m_lightning = 0f;
            bite.m_poison = 0f;
            bite.m_slash = total * ScytheSlash;
            bite.m_spirit = total * ScytheSpirit;
            return bite;
        }
    }
}
