/*
 * Builds a swamp boss by cloning the game's Abomination, hiding the clone's own renderers and
 * hanging a bundled body under it. Each weapon is swapped for a per-boss copy whose damage is
 * rescaled from the configured blow, and the boss also gets wider AI ranges and a fixed drop list.
 * VordrAltar adds a forge recipe for an ember whose enabled flag follows the synced setting.
 * Laying the ember at a rune stone with the altar label takes it, then either runs OnSummon on the
 * host or sends the altar position there by routed RPC. VordrBind supplies the bone table for
 * retargeting the body, and VordrCloth hangs part of it as Unity cloth whose per-point swing is
 * read from the mesh's second UV channel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    /// Vordr of the Reeds, a boss built on the abomination and clothed in the mosskin body.
    /// </summary>
    internal static class Vordr
    {
        /// <summary>
        /// Also serves as the prefix of every cloned weapon name in Mine, and is the name Summon
        /// and OnSummon look up in ZNetScene.
        /// </summary>
        internal const string PrefabName = "MP_Vordr";
        internal const string BodyName = "VordrBody";
        private const string BundleName = "cysara_vordr.bundle";
        private const string BundleAsset = "MP_Vordr";
        /// <summary>
        /// Name of the game prefab handed to CreateClonedPrefab, so the boss starts with its
        /// skeleton, AI, weapons and drop component.
        /// </summary>
        private const string BaseCreature = "Abomination";

        /// <summary>
        /// These synced settings may be null; the properties below then fall back to fixed
        /// defaults, and Register does nothing while Enabled is null.
        /// </summary>
        internal static Synced<bool>  Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;

        /// <summary>
        /// Set only once the creature has been added, so every earlier return in Register leaves it
        /// false.
        /// </summary>
        private static bool _made;
        internal const string WeakTo = "Fire";
        /// <summary>
        /// Radius in metres of the circle around the altar on which OnSummon places the boss.
        /// </summary>
        internal const float RiseFrom = 8f;

        /// <summary>The damage of Vordr's hardest blow before it is refitted to ours.</summary>
        private static float _hardest;

        /// <summary>
        /// A null Enabled reads as off even when Bosses.Everyone is true; otherwise either the
        /// setting or that flag turns him on.
        /// </summary>
        internal static bool On { get { return Enabled != null && (Enabled.Value || Bosses.Everyone); } }
        /// <summary>
        /// Clamped so a setting of 200000 gives 100000 and 0 gives 10; with no setting the value is
        /// 8000.
        /// </summary>
        private static float Hp       { get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 100000f) : 8000f; } }
        private static float Hit      { get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 135f; } }
        /// <summary>
        /// The same factor scales the whole clone in Register, so 0.5 halves both the base skeleton
        /// and the bundled body.
        /// </summary>
        private static float Scale    { get { return Size   != null ? Mathf.Clamp(Size.Value,   0.2f, 4f)  : 1f; } }

        internal static float BodyScale { get { return Scale; } }

        internal static string BundleFile { get { return BundleName; } }
        /// <summary>
        /// Loads the same bundle asset that Register instantiates as the body.
        /// </summary>
        internal static GameObject Model() { return Bundles.Prefab(BundleName, BundleAsset); }

        internal static void Register()
        {
            // Guards against building twice and against running before the settings exist.
            if (_made || Enabled == null) return;
            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("Vordr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            // If the bundle model is missing, nothing is cloned at all, because the model check
            // comes first.
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Abomination, so Vordr is unavailable. Everything else is unaffected.");
                return;
            }

            // Hide runs before the body is instantiated, so only the clone's own renderers are
            // counted and hidden; the body's renderers are added afterward and are never touched
            // here.
            int hidden = Hide(made);
            // The body is parented under the clone's root and reset to identity so that it follows
            // the root's scale and position.
            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            // Scaling the root scales the body with it; with Scale 1.5 the skeleton and the body
            // both grow by half.
            made.transform.localScale = Vector3.one * Scale;

            // Everything in this block is skipped if the clone has no Character, which leaves the
            // base name, health and faction in place.
            Character beast = made.GetComponent<Character>();
            if (beast != null)
            {
                beast.m_name   = Loc.Token("vordr_name");
                beast.m_health = Hp;
                beast.m_faction = Character.Faction.Boss;
                beast.m_boss   = true;
                BossScaling.Follow(beast, "gd_king", 2);
                BossFooting.Hold(made, "gd_king", 100f);
            }
            // Tune must run here, before the creature is added, because it computes the hardest
            // blow and rewrites the weapon lists from the damage values held at this moment.
            Tune(made);
            VordrPrize.Register();
            Loot(made);
            VordrPowers.RegisterKin();
            BossOrigin.Add(made);
            // Each component is added only when missing, so the clone never carries two of either.
            if (made.GetComponent<VordrLife>() == null) made.AddComponent<VordrLife>();
            if (made.GetComponent<VordrPowers>() == null) made.AddComponent<VordrPowers>();
            BossWeakness.Apply(made, WeakTo, "None", "Vordr");

            // The creature config sets the Boss faction as well, matching what was written on the
            // Character above.
            var custom = new CustomCreature(made, false,
                new Jotunn.Configs.CreatureConfig { Faction = Character.Faction.Boss });
            // When this fails, _made stays false and the reason is only logged.
            if (!CreatureManager.Instance.AddCreature(custom))
            {
                Plugin.Log.LogWarning("Vordr could not be added as a creature. Everything else is unaffected.");
                return;
            }
            _made = true;
            // The log reports the hidden-renderer count from Hide and the clamped values actually
            // used.
            Plugin.Log.LogInfo("Vordr is ready: built on Abomination, " + hidden + " of its own renderers hidden, " +
                Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a blow, standing at " +
                Scale.ToString("0.00") + " of an abomination's frame.");
        }

        /// <summary>
        /// Hide every renderer that came with the abomination. Renderers whose name starts
        /// with "Vordr" are ours and are left drawn.
        /// </summary>
        private static int Hide(GameObject made)
        {
            // Counts the renderers switched off so Register can report it.
            int hidden = 0;
            // Passing true includes renderers on inactive children, so parts that are switched off
            // now stay hidden if they are later enabled.
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Case-insensitive, so a renderer named "vordrHead" is also left drawn.
                if (r.gameObject.name.StartsWith("Vordr", StringComparison.OrdinalIgnoreCase)) continue;
                // forceRenderingOff keeps the renderer component in place but stops it from being
                // drawn.
                r.forceRenderingOff = true;
                hidden++;
            }
            return hidden;
        }

        /// <summary>
        /// Gives Vordr his own copies of the abomination's weapons and widens how far he
        /// notices and chases.
        /// </summary>
        private static void Tune(GameObject made)
        {
            // One map is shared across default items, random weapons and every random set, so a
            // prefab appearing in several lists gets a single clone.
            var copies = new Dictionary<GameObject, GameObject>();

            Humanoid human = made.GetComponent<Humanoid>();
            MonsterAI brain;
            if (human != null)
            {
                // The hardest blow must be read from the untouched weapons before Copies runs,
                // because Mine divides by it when rescaling each copy.
                _hardest = Hardest(human);
                human.m_defaultItems = Copies(human.m_defaultItems, copies);
                human.m_randomWeapon = Copies(human.m_randomWeapon, copies);
                if (human.m_randomSets != null)
                {
                    // Fresh ItemSet objects are built rather than editing the existing ones; a
                    // null entry stays null in the new array.
                    var sets = new Humanoid.ItemSet[human.m_randomSets.Length];
                    for (int s = 0; s < sets.Length; s++)
                    {
                        Humanoid.ItemSet set = human.m_randomSets[s];
                        if (set != null)
                            sets[s] = new Humanoid.ItemSet { m_name = set.m_name, m_items = Copies(set.m_items, copies) };
                    }
                    human.m_randomSets = sets;
                }
            }
            // The AI is tuned whether or not the clone has a Humanoid.
            brain = made.GetComponent<MonsterAI>();
            if (brain != null)
            {
                // The abomination's own ranges are the floor; they are only ever raised.
                brain.m_alertRange = Mathf.Max(brain.m_alertRange, 40f);
                brain.m_viewRange  = Mathf.Max(brain.m_viewRange, 50f);
                // The remaining AI fields are set outright, without regard to their values on the
                // base creature.
                brain.m_maxChaseDistance = 0f;
                brain.m_attackPlayerObjects = true;
                brain.m_fleeIfHurtWhenTargetCantBeReached = false;
                brain.m_fleeIfLowHealth = 0f;
                // Together with the next line, this sets the wake-up delay range to 1 through 2.5.
                brain.m_wakeUpDelayMin = 1f;
                brain.m_wakeUpDelayMax = 2.5f;
            }
        }

        /// <summary>The damage of the hardest blow a humanoid's weapons deal.</summary>
        private static float Hardest(Humanoid human)
        {
            // Zero when no weapon carries item data; Mine then scales each copy against its own
            // damage instead.
            float worst = 0f;
            // Only default items and random weapons are read; weapons that appear only in random
            // sets do not count toward the hardest blow.
            foreach (GameObject[] set in new[] { human.m_defaultItems, human.m_randomWeapon })
            {
                if (set == null) continue;
                foreach (GameObject prefab in set)
                {
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;
                    // Weapons totalling 90 and 135 give 135.
                    worst = Mathf.Max(worst, Total(item.m_itemData.m_shared.m_damages));
                }
            }
            return worst;
        }

        private static float Total(HitData.DamageTypes d)
        {
            // Uses the blockable total when it is above zero and otherwise the full total, so a
            // weapon with no blockable damage is still measured by its whole damage.
            return d.GetTotalBlockableDamage() > 0f ? d.GetTotalBlockableDamage() : d.GetTotalDamage();
        }

        /// <summary>
        /// What he leaves where he falls, besides a lantern and his own trophy.
        /// </summary>
        private static readonly string[] Drops = { "Iron", "Guck", "Chain", "Root", "TrophyAbomination" };
        /// <summary>
        /// Read by index alongside Drops: 3 Iron, 10 Guck, 3 Chain, 10 Root, 1 TrophyAbomination.
        /// </summary>
        private static readonly int[]    DropCounts = { 3, 10, 3, 10, 1 };

        /// <summary>
        /// Replaces the drops with Vordr's rewards, leaving out any the game does not have.
        /// </summary>
        private static void Loot(GameObject made)
        {
            // An existing drop component is reused, but its whole list is replaced further down,
            // so none of the base creature's drops survive.
            CharacterDrop loot = made.GetComponent<CharacterDrop>();
            if (loot == null) loot = made.AddComponent<CharacterDrop>();
            var drops = new List<CharacterDrop.Drop>();
            var names = new List<string>(Drops);
            var amounts = new List<int>(DropCounts);
            // The two extra rewards are appended to both lists together, keeping names and amounts
            // at the same length for the loop.
            names.Add("MP_HearthLantern"); amounts.Add(1);
            names.Add("MP_VordrTrophy");   amounts.Add(1);
            for (int i = 0; i < names.Count; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(names[i]);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Vordr was to leave " + names[i] + " where he falls and the game has none, " +
                        "so that one is left out. Everything else is unaffected.");
                    continue;
                }
                // Equal minimum and maximum with chance 1 mean every kill leaves exactly the
                // listed amount, not scaled per player or by level.
                drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = amounts[i],
                    m_amountMax = amounts[i], m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false });
            }
            // If no listed prefab exists, this leaves an empty drop list.
            loot.m_drops = drops;
            Plugin.Detail("Vordr leaves " + drops.Count + " kinds of reward where he falls.");
        }

        /// <summary>
        /// Each weapon is swapped for Vordr's own copy of it, made once per source prefab.
        /// </summary>
        private static GameObject[] Copies(GameObject[] was, Dictionary<GameObject, GameObject> mine)
        {
            // A null list stays null; otherwise the result has the same length, and null slots
            // stay null.
            if (was == null) return null;
            var now = new GameObject[was.Length];
            for (int i = 0; i < now.Length; i++)
            {
                GameObject source = was[i];
                if (source == null) continue;
                GameObject copy;
                // Looks up the shared map first, so Mine runs once per source prefab per Tune.
                if (!mine.TryGetValue(source, out copy)) { copy = Mine(source); mine[source] = copy; }
                now[i] = copy;
            }
            return now;
        }

        private static GameObject Mine(GameObject source)
        {
            // A source named "X" becomes "MP_Vordr_X".
            string name = PrefabName + "_" + source.name;
            // A prefab already registered under that name is reused rather than cloned again.
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                // Only prefabs with an ItemDrop are registered as items; if that fails, the copy
                // is still used and only a warning is logged.
                if (made != null && made.GetComponent<ItemDrop>() != null &&
                    !ItemManager.Instance.AddItem(new CustomItem(made, fixReference: false)))
                {
                    Plugin.Log.LogWarning("Vordr's own " + source.name + " could not be added to the game's item " +
                        "list, so the game will not find a prefab for it when he draws it. He still fights with it. " +
                        "Everything else is unaffected.");
                }
            }
            if (made == null)
            {
                Plugin.Log.LogWarning("Vordr could not copy " + source.name + ", so he fights with the abomination's " +
                    "own and its damage is left alone rather than changing every abomination in the world.");
                // Returning the source leaves the abomination's weapon unscaled, and the map then
                // maps that source to itself.
                return source;
            }

            ItemDrop item = made.GetComponent<ItemDrop>();
            // A copy without item data is returned as cloned, with no rescaling.
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return made;

            // Points the item at its own copy instead of the source prefab.
            item.m_itemData.m_dropPrefab = made;

            ItemDrop original = source.GetComponent<ItemDrop>();
            // Reference comparison: it is true only when the copy and the source hold the very
            // same SharedData object.
            if (original != null && original.m_itemData != null && original.m_itemData.m_shared == item.m_itemData.m_shared)
            {
                // Cloning gave this weapon the abomination's own damage block. Step onto a copy
                // of it before rescaling, or the scale would fall on the abomination as well.
                ItemDrop.ItemData.SharedData apart = Apart(item.m_itemData.m_shared);
                if (apart == null)
                {
                    Plugin.Log.LogWarning("Vordr shares " + made.name + " with the abomination it was built from and a copy " +
                        "could not be made, so its damage is left alone rather than changing every abomination in the world.");
                    return made;
                }
                item.m_itemData.m_shared = apart;
            }

            // DamageTypes is a value type, so d is a copy; Modify changes only that copy, which is
            // why it is written back below.
            HitData.DamageTypes d = item.m_itemData.m_shared.m_damages;
            float was = Total(d);
            // A weapon with no damage is left alone, which also avoids dividing by zero when
            // _hardest is zero.
            if (was <= 0f) return made;
            // With a hardest blow of 90 and Hit 135 the scale is 1.5, so a 60 weapon becomes 90
            // and the 90 one becomes 135, keeping their ratios; with no hardest blow each copy is
            // scaled on its own to Hit.
            float scale = _hardest > 0f ? Hit / _hardest : Hit / was;
            d.Modify(scale);
            item.m_itemData.m_shared.m_damages = d;
            return made;
        }

        /// <summary>
        /// SharedData is a class, so simply copying the reference would still share it.
        /// Only reached if the clone left Vordr holding the abomination's own block.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            try
            {
                // Copies every instance field, public or not, by reflection; reference fields such
                // as arrays still point at the source's objects, while m_damages, a value type, is
                // copied outright.
                var apart = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    f.SetValue(apart, f.GetValue(from));
                return apart;
            }
            catch (Exception e)
            {
                // Any reflection failure gives null, and Mine then leaves that weapon's damage
                // unchanged.
                Plugin.Detail("Vordr could not copy weapon data: " + e.Message);
                return null;
            }
        }

        /// <summary>Console lines that bring Vordr up in front of the player.</summary>
        internal static List<string> Summon()
        {
            // Each early return gives a single explanatory line; success gives two.
            var report = new List<string>();
            if (!On)
            {
                report.Add("Vordr is off. Turn the Vordr boss setting on and load a world again.");
                return report;
            }
            // Looks in the live scene's prefab list, so this needs a loaded world as well as a
            // successful Register.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                report.Add("Vordr is not in this world's prefab list. The log says why he could not be built.");
                return report;
            }
            Player player = Player.m_localPlayer;
            if (player == null) { report.Add("There is nobody here to put him in front of."); return report; }

            // The spot is 14 units along the player's facing.
            Vector3 ahead = player.transform.position + player.transform.forward * 14f;
            // He rises fourteen metres ahead, turned toward whoever called him.
            GameObject made = BossOrigin.Raise(prefab, ahead, Quaternion.LookRotation(-player.transform.forward));
            // A null from BossOrigin.Raise is reported rather than read.
            if (made == null) { report.Add("He would not rise."); return report; }
            Character c = made.GetComponent<Character>();
            // The distance is measured from the raise point to where the player stands now.
            report.Add("Vordr of the Reeds rises " + Mathf.RoundToInt(UnityEngine.Vector3.Distance(ahead, player.transform.position)) +
                " m away with " + (c != null ? Mathf.RoundToInt(c.GetMaxHealth()).ToString() : "unknown") + " health.");
            report.Add("He lies under the bog until you come within twenty metres, then stands up out of it. He hunts, he hits, and he can be killed.");
            return report;
        }
    }

    /// <summary>
    /// The Drowned Ember, crafted at a forge and laid at the Drowned Hearth to raise Vordr.
    /// </summary>
    internal static class VordrAltar
    {
        /// <summary>
        /// World key checked through BossTales.Fallen before the altar accepts an ember.
        /// </summary>
        private const string Unlock  = "defeated_gdking";
        internal const string EmberName = "MP_DrownedEmber";
        internal const string SummonRpc = "CysaRa_VordrSummon";
        private const string Altar   = "MP_Altar_Vordr";
        /// <summary>
        /// These two effect names are played at the rise point in OnSummon.
        /// </summary>
        private const string Rising  = "fx_gdking_rootspawn";  // the game's own root rising
        private const string Stirring = "fx_Abomination_arise"; // the game's own thing breathing
        /// <summary>
        /// Seconds between accepted rites, measured against Time.time on the machine where the
        /// ember is laid.
        /// </summary>
        private const float AskEvery = 10f;

        private static Recipe _recipe;
        private static bool _made;
        /// <summary>
        /// Kept per process, so the cooldown applies to this machine's presses only.
        /// </summary>
        private static float _nextAsk;

        internal static void Register()
        {
            if (_made) return;
            // The ember is shaped on the first of the bases the game has.
            string core = null;
            // Takes the first name in EmberBases that the game has, so MoltenCore is used whenever
            // it exists.
            foreach (string candidate in EmberBases)
                if (PrefabManager.Instance.GetPrefab(candidate) != null) { core = candidate; break; }
            if (core == null)
            {
                Plugin.Log.LogWarning("The game has nothing to shape a Drowned Ember from, " +
                    "so Vordr can only be raised from the console.");
                return;
            }
            // A forge recipe at station level 1 that makes one ember.
            var cfg = new Jotunn.Configs.ItemConfig
            {
                Name = Loc.Token("vordr_ember_name"),
                Description = Loc.Token("vordr_ember_desc"),
                CraftingStation = "forge",
                MinStationLevel = 1,
                Amount = 1,
                // The abomination's own trophy is the proof of him.
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "TrophyAbomination", Amount = 1 },
                    new Jotunn.Configs.RequirementConfig { Item = "Guck",            Amount = 20 },
                    new Jotunn.Configs.RequirementConfig { Item = "Bloodbag",        Amount = 10 },
                    new Jotunn.Configs.RequirementConfig { Item = "Root",            Amount = 10 },
                    new Jotunn.Configs.RequirementConfig { Item = "SurtlingCore",    Amount = 5 },
                },
            };
            // The ember is cloned from the chosen base prefab under EmberName, which IsEmber later
            // matches on.
            var item = new CustomItem(EmberName, core, cfg);
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("The Drowned Ember could not be added to the game, " +
                    "so Vordr can only be raised from the console.");
                return;
            }
            _made = true;
            // Null when Jotunn created no recipe; Apply then does nothing.
            _recipe = item.Recipe?.Recipe;
            // Apply is hooked to both config changes and item registration and then run once, so
            // the recipe's enabled flag keeps tracking Vordr.On.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo("The Drowned Ember is ready, shaped on the game's " + core + ": " +
                "worked at a forge from an abomination trophy, twenty guck, ten bloodbags, ten ancient roots " +
                "and five surtling cores, then laid in the brazier of the Drowned Hearth, a sunken hearth in " +
                "the swamp, to call Vordr of the Reeds up.");
        }

        internal static void Apply()
        {
            // With the setting off, the recipe stays registered but cannot be crafted.
            if (_recipe != null) _recipe.m_enabled = Vordr.On;
        }

        /// <summary>
        /// The altar is recognised only by an exact match of the rune stone's label.
        /// </summary>
        private static bool IsAltar(RuneStone stone) { return stone != null && stone.m_label == Altar; }
        private static bool IsEmber(ItemDrop.ItemData item)
        {
            // Matched through the drop prefab's name, so only items with a drop prefab can count.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == EmberName;
        }

        /// <summary>The ember in a player's pack, if they carry any.</summary>
        private static ItemDrop.ItemData FindEmber(Player player)
        {
            Inventory pack = player != null ? player.GetInventory() : null;
            var items = pack != null ? pack.GetAllItems() : null;
            if (items == null) return null;
            foreach (ItemDrop.ItemData item in items) if (IsEmber(item)) return item;
            return null;
        }

        /// <summary>An ember can be laid into the brazier by the same touch that lights it.</summary>
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            if (player == null || !IsAltar(stone)) return false;
            // A plain touch looks in the pack; an item used on the altar must itself be the ember.
            ItemDrop.ItemData ember = item != null ? (IsEmber(item) ? item : null) : FindEmber(player);
            if (ember == null) return false;
            // A plain touch stays quiet while the setting is off; a used item is answered.
            if (!Vordr.On && item == null) return false;
            // Returning true consumes the interaction while keeping the ember in the pack.
            if (Vordr.On && !BossTales.Fallen(Unlock))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_unfallen"));
                return true;
            }
            // The ember is kept when the setting reads off here.
            if (!Vordr.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_off"));
                Plugin.Log.LogInfo("Vordr: a Drowned Ember was laid in the Drowned Hearth but the Vordr boss setting " +
                    "reads off here" + (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") +
                    ", so it was kept.");
                return true;
            }
            // One rite at a time, so two presses in a row do not raise two bosses.
            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_wait"));
                return true;
            }
            Inventory pack = player.GetInventory();
            // The ember is taken before Vordr is asked for at the altar.
            if (pack == null || !pack.RemoveOneItem(ember)) return true;
            // The cooldown starts only once the ember is actually gone.
            _nextAsk = Time.time + AskEvery;

            // Uses the parent's position when the rune stone has one.
            Vector3 at = (stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position);
            var report = new ZPackage();
            report.Write(at);
            // Write moved the package's position past the vector, so it is rewound to 0 before
            // OnSummon reads it back in this process.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { report.SetPos(0); OnSummon(ZNet.GetUID(), report); }
            else
            {
                ZNetPeer host = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (host == null || ZRoutedRpc.instance == null)
                {
                    // No host to answer, so the ember is given back rather than burned on a rite
                    // that cannot happen.
                    pack.AddItem(ember.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_noserver"));
                    return true;
                }
                // Sends the altar position to the host's id under the SummonRpc name.
                ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, SummonRpc, report);
            }
            // Shown on clients as soon as the RPC is sent, before the host has decided anything.
            player.Message(MessageHud.MessageType.Center, Loc.T("vordr_altar_taken"));
            Plugin.Log.LogInfo("Vordr: a Drowned Ember was taken at the Drowned Hearth and Vordr is asked for at " + at.ToString("F0") + ".");
            return true;
        }

        internal static void OnSummon(long sender, ZPackage package)
        {
            // Only the server acts; clients calling this return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            Vector3 at = package.ReadVector3();
            // The host checks its own setting again, because the client's reading may differ.
            if (!Vordr.On)
            {
                Plugin.Log.LogInfo("Vordr: an altar asked for him but the Vordr boss setting is off on this server, so nothing rose.");
                return;
            }
            // On the server, the defeat check is skipped while BossProgress.On is true, unlike the
            // client-side check in Offer.
            if (!BossProgress.On && !BossTales.Fallen(Unlock))
            {
                Plugin.Log.LogWarning("Vordr: the Drowned Hearth asked for him from " + sender +
                    " but defeated_gdking is not set in this world, so nothing rose.");
                return;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Vordr.PrefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Vordr: an altar asked for him but he is not in this world's prefab list, " +
                    "so nothing rose. The log from startup says why.");
                return;
            }
            // He stands up eight metres from the altar in a random direction, facing it.
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 out_ = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Vordr.RiseFrom;
            // The height is replaced by ServerFar.Ground's value at that spot.
            out_.y = ServerFar.Ground(out_);
            // Faces him along the direction from the rise point back to the altar, passed through
            // GravejarlAltar.Flat.
            Quaternion face = Quaternion.LookRotation(GravejarlAltar.Flat(at - out_));
            // Both effects play at the rise point before he is raised.
            BossFx.Everyone(Rising, out_);
            BossFx.Everyone(Stirring, out_);
            GameObject made = BossOrigin.Raise(prefab, out_, face);
            BossTales.Tell("vordr_rise");
            // Walk is called only when a boss was actually made.
            if (made != null) GravejarlAltar.Walk(made, at, "Vordr");
            Plugin.Log.LogInfo("Vordr rises " + Mathf.RoundToInt(Vordr.RiseFrom) + " m from the Drowned Hearth at " + out_.ToString("F0") +
                (made != null ? ", lying under the bog until he stands up." : ", but the game would not make him."));
        }

        internal static string HoverLine(RuneStone stone)
        {
            // An empty string when the setting is off or the stone is not this altar.
            if (!Vordr.On || !IsAltar(stone)) return "";
            return BossTales.Fallen(Unlock) ? Loc.T("vordr_altar_hover") : Loc.T("vordr_altar_unfallen_hover");
        }

        /// <summary>
        /// What the ember is shaped from, in order of preference.
        /// </summary>
        private static readonly string[] EmberBases = { "MoltenCore", "SurtlingCore" };
    }
    /// <summary>
    /// Binds the mosskin body's parts to Vordr's skeleton.
    /// </summary>
    internal static class VordrBind
    {
        /// <summary>
        /// Used to name the bound parts and, through Weights, to find them again; that match is
        /// case-sensitive.
        /// </summary>
        private const string Prefix = "MosskinOn_";

        /// <summary>The name prefix every bound part carries.</summary>
        internal static string Tag { get { return Prefix; } }

        /// <summary>
        /// Uses the same fit scale as GravejarlBind.
        /// </summary>
        internal static float FitScale { get { return GravejarlBind.FitScale; } }

        internal static bool Retarget(GameObject creature, GameObject ours, out string why)
        {
            // Passes this boss's bone table and VordrCloth.Drape as the callback; the result and
            // the out reason come straight from GravejarlBind.Retarget.
            return GravejarlBind.Retarget(creature, ours, Joints, VordrCloth.Drape, out why);
        }

        /// <summary>Console lines for the currently spawned Vordr.</summary>
        internal static string Weights(GameObject creature)
        {
            if (creature == null) return "nothing to read.";
            // Counts, per bone index, how many vertices name it in boneIndex0; only the number of
            // distinct indices is reported.
            var heaviest = new Dictionary<int, int>();
            int parts = 0;
            foreach (SkinnedMeshRenderer smr in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only skinned parts whose name begins with the prefix and which have a mesh are
                // counted.
                if (smr.sharedMesh == null || !smr.gameObject.name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                parts++;
                foreach (BoneWeight w in smr.sharedMesh.boneWeights)
                {
                    int count;
                    heaviest.TryGetValue(w.boneIndex0, out count);
                    heaviest[w.boneIndex0] = count + 1;
                }
            }
            // A single line such as "3 part(s), 12 distinct bones carry the heaviest weight."
            return parts + " part(s), " + heaviest.Count + " distinct bones carry the heaviest weight.";
        }

        /// <summary>footprint bone -> Vordr bone.</summary>
        internal static readonly string[,] Joints =
        {
            { "root", "root" }, { "hip", "hip" },
            { "spine1", "spine1" }, { "head", "head" },
            { "l.shoulder", "l.shoulder" }, { "l.upperarm", "l.upperarm" },
            { "l.lowerarm", "l.lowerarm" }, { "l.hand", "l.hand" },
            { "r.shoulder", "r.shoulder" }, { "r.upperarm", "r.upperarm" },
            { "r.lowerarm", "r.lowerarm" }, { "r.hand", "r.hand" },
            { "spine1.002", "spine1.002" }, { "spine1.003", "spine1.003" },
            { "l.upperleg", "l.upperleg" }, { "l.lowerleg", "l.lowerleg" }, { "l.foot", "l.foot" },
            { "r.upperleg", "r.upperleg" }, { "r.lowerleg", "r.lowerleg" }, { "r.foot", "r.foot" },
            { "root1.003", "root1.003" }, { "root1.004", "root1.004" },
            { "root1.006", "root1.006" }, { "root1.007", "root1.007" },
            { "hip.002", "hip.002" }, { "hip.003", "hip.003" },
            { "hip.004", "hip.004" }, { "hip.005", "hip.005" },
        };
    }
    /// <summary>
    /// Cloth for the part that hangs, which is the green of the waterweed. How far each point
    /// may swing is read from the mesh's second UV channel.
    /// </summary>
    internal static class VordrCloth
    {
        /// <summary>
        /// Makes sure the summary is logged only once per process, on the first successful drape.
        /// </summary>
        private static bool _said;

        /// <summary>Where a point is, in fifths of a millimetre, so the copy of the mesh
        /// lands on the points the cloth is holding.</summary>
        private static long Key(Vector3 p)
        {
            // Rounds each coordinate to the nearest 1/200 of a unit, so x = 0.0123 gives 2 and
            // nearby copies of one point fall on the same integers.
            long x = Mathf.RoundToInt(p.x * 200f), y = Mathf.RoundToInt(p.y * 200f), z = Mathf.RoundToInt(p.z * 200f);
            // Mixes the three rounded values into one key with prime multipliers and XOR.
            return x * 73856093L ^ y * 19349663L ^ z * 83492791L;
        }

        internal static void Drape(GameObject holder)
        {
            // Skips a holder that already has Cloth, so repeated calls do not add a second one.
            if (holder == null || holder.GetComponent<Cloth>() != null) return;
            try
            {
                var smr = holder.GetComponent<SkinnedMeshRenderer>();
                Mesh mesh = smr != null ? smr.sharedMesh : null;
                if (mesh == null) return;
                Vector3[] verts = mesh.vertices;

                // Each point's swing, from the second UV channel.
                var loose = new List<Vector2>();
                // Channel 1 is the second UV set; only its x component is used as the swing
                // distance.
                mesh.GetUVs(1, loose);
                // An empty channel also fails this check, and the part then stays without cloth.
                if (loose.Count != verts.Length)
                {
                    Plugin.Log.LogWarning("Vordr's waterweed carries no swing map, so it hangs stiff. Nothing else is affected.");
                    return;
                }
                // Points that share a place share one swing; where copies disagree the higher wins.
                var at = new Dictionary<long, float>();
                for (int i = 0; i < verts.Length; i++)
                {
                    long k = Key(verts[i]);
                    float was;
                    // Seam copies of one position collapse to one key, keeping the largest swing;
                    // copies at 0.1 and 0.3 give 0.3.
                    if (!at.TryGetValue(k, out was) || loose[i].x > was) at[k] = loose[i].x;
                }

                var c = holder.AddComponent<Cloth>();
                c.stretchingStiffness = 0.9f;
                c.bendingStiffness = 0.2f;
                c.damping = 0.3f;
                c.friction = 0.5f;
                c.useGravity = true;
                // How much of the body's own walking and turning reaches the green.
                c.worldVelocityScale = 0.5f;
                c.worldAccelerationScale = 0.6f;

                // The cloth's own vertex list can differ from the mesh's in count and order, which
                // is why swings are looked up by position key rather than by index.
                Vector3[] key = c.vertices;
                var coefficients = c.coefficients;
                int swinging = 0, matched = 0;
                // Stops at the shorter of the two arrays.
                for (int i = 0; i < coefficients.Length && i < key.Length; i++)
                {
                    float bag;
                    // A point with no exact key falls back to the nearest mesh vertex; matched
                    // counts those fallbacks.
                    if (!at.TryGetValue(Key(key[i]), out bag)) { bag = Nearest(key[i], verts, loose); matched++; }
                    // Negative swings are clamped to 0, which holds that point where it grows.
                    coefficients[i].maxDistance = Mathf.Max(0f, bag);
                    coefficients[i].collisionSphereDistance = 0f;
                    // The 0.02 threshold only decides what the log counts as swinging.
                    if (bag > 0.02f) swinging++;
                }
                // The edited array is assigned back as a whole, since the coefficients reach the
                // cloth through the setter.
                c.coefficients = coefficients;
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogInfo("Vordr's waterweed hangs as cloth: " + swinging + " of " + coefficients.Length +
                        " points swing, the rest are held where they grow" + (matched > 0 ? ", " + matched + " matched by nearest point" : "") + ".");
                }
            }
            catch (Exception e)
            {
                // Any exception during setup is only logged.
                Plugin.Log.LogWarning("Vordr's waterweed could not be made to hang, so it stays stiff. Nothing else is affected. " + e.Message);
            }
        }

        /// <summary>For a point with no exact copy: the swing of the nearest point of the shared
        /// mesh.</summary>
        private static float Nearest(Vector3 p, Vector3[] at, List<Vector2> loose)
        {
            // Linear scan over every mesh vertex; an empty array returns a swing of 0.
            float best = float.MaxValue, bag = 0f;
            for (int i = 0; i < at.Length; i++)
            {
                float d = (at[i] - p).sqrMagnitude;
                // A strict less-than keeps the first vertex found among equally near ones.
                if (d < best) { best = d; bag = loose[i].x; }
            }
            return bag;
        }
    }
}
