using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Things that live down there, and why you go looking.
    ///
    /// The creatures are clones. A lamprey is the game's own Leech scaled up and tinted blue,
    /// a whelp is a small Serpent, and they keep their own behaviour, shapes and sounds.
    ///
    /// All boss-free, with fleeing off and short chases, and they are gone if they stray too far
    /// from where they were put or end up in the shallows with nobody near.
    ///
    /// And the reason any of this matters:
    /// - Guard posts on the wreck chest and on the pearl and coral pickables. An unloaded post
    ///   spawns nothing.
    /// - The wreck chest refills when it is opened empty and a few days have passed, with a
    ///   chance of deep mead or a chart.
    /// - Treasure charts, which are worth nothing to a vendor.
    ///
    /// Gated by "Sea guardians and Underwater world": off leaves the whole sea quiet.
    /// </summary>
    [HarmonyPatch]
    internal static class UnderwaterGuardians
    {
        internal const string Lamprey = "MP_UW_Lamprey";
        internal const string Whelp = "MP_UW_SerpentWhelp";
        internal const string LampreyBase = "Leech";
        internal const string WhelpBase = "Serpent";
        internal const string ChartBase = "LeatherScraps";

        // Carriers of the keys used below.
        internal const string HomeKey = "MP_UW_guardhome";
        internal const string RestKey = "MP_UW_guardrest";
        internal const string RefillKey = "MP_UW_refillday";

        internal const float LampreyHealth = 70f;

        internal const float WhelpHealth = 220f;
        internal const float WhelpScale = 0.3f;

        // How deep they swim, through m_canSwim and m_swimDepth, and how far they may go.
        internal const float Hover = 1.6f;
        internal const float Leash = 70f;
        internal const float TooShallow = 4f;

        // Spawn area. Triggered by how close you are, bounded by a real count, so an unloaded
        // post spawns nothing. The game's own scheduler does the spawning; it is private, so it
        // is invoked by reflection.
        internal const float Trigger = 60f;
        internal const float SpawnEvery = 4f;
        internal const float SpawnSpread = 6f;
        internal const float SiteReach = 40f;
        internal const int RuinGuards = 3;
        internal const int FieldGuards = 2;

        // Twenty minutes of game clock for a post to rest.
        internal const float RestSeconds = 1200f;

        // Inside this of a merchant no guard spawns.
        internal const float MerchantPeace = 30f;
        internal const float RareShare = 0.2f;

        private static readonly Color LampreyTint = new Color(0.30f, 0.55f, 0.70f);
        private static readonly Color WhelpTint = new Color(0.55f, 0.75f, 0.70f);
        private static readonly Color ChartTint = new Color(0.85f, 0.65f, 0.30f);

        internal static Synced<bool> Enabled;

        internal static bool On { get { return Enabled != null && Enabled.Value && UnderwaterGear.On; } }

        private static bool _registered;

        internal static void Register()
        {
            // Register runs once per process; a second call would clone and post nothing new,
            // since every step below refuses prefabs that already exist.
            if (_registered) { return; }
            _registered = true;

            int made = 0;
            if (MakeLamprey()) { made++; }
            if (MakeWhelp()) { made++; }
            if (MakeChart()) { made++; }

            // Posts need the lamprey clone, so they are placed after the creatures are made; a
            // post made before would be refused for want of a lamprey.
            int posts = 0;
            if (Post("MP_UW_WreckChest", true)) { posts++; }
            if (Post("MP_UW_PickPearl", false)) { posts++; }
            if (Post("MP_UW_PickCoral", false)) { posts++; }

            // The hoard itself.
            GameObject chest = PrefabManager.Instance.GetPrefab("MP_UW_WreckChest");
            // The marker is added only once, so a chest that already carries one gets no second
            // glow.
            if (chest != null && chest.GetComponent<UnderwaterSeaChest>() == null)
            {
                chest.AddComponent<UnderwaterSeaChest>();
                GameObject glow = new GameObject("MPUW_ChestGlow");
                glow.transform.SetParent(chest.transform, false);
                glow.transform.localPosition = new Vector3(0, 0.9f, 0);
                UnderwaterHalo halo = glow.AddComponent<UnderwaterHalo>();
                halo.Colour = new Color(1f, 0.8f, 0.45f, 0.18f);
                halo.Size = 1.4f;
            }

            Plugin.Log.LogInfo("Sea guardians: made " + made + " of 3 parts and " + posts + " guard posts. They wait for Sea guardians and Underwater world.");
        }

        // ----- the creatures -----

        private static GameObject Clone(string name, string from)
        {
            // A prefab already under the new name means the clone was made before; returning null
            // makes the caller count it as not made rather than clone it twice.
            if (PrefabManager.Instance.GetPrefab(name) != null) { return null; }
            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                Plugin.Log.LogWarning("Sea guardians found no " + from + " in this build of the game, so " + name + " is left out.");
                return null;
            }
            // Every setting below is written on this clone, so the game's own Leech, Serpent and
            // leather scrap stay as they were.
            return PrefabManager.Instance.CreateClonedPrefab(name, from);
        }

        /// <summary>Names it, sets its health and faction, and makes it boss-free.</summary>
        private static void Shape(GameObject made, string nameKey, float health, Color tint)
        {
            Character c = made.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = Loc.Token(nameKey);
                c.m_health = health;
                c.m_boss = false;
                c.m_faction = Character.Faction.SeaMonsters;
                c.m_canSwim = true;
                c.m_swimDepth = Hover;
                c.m_tolerateWater = true;
            }

            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_alertRange = 25f;
                // Sight and hearing share the merchant's peace radius, 30 m, so a guard notices
                // nothing farther off than that.
                ai.m_viewRange = MerchantPeace;
                ai.m_hearRange = MerchantPeace;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_avoidWater = false;
                ai.m_aggravatable = false;
                // The chase limit is the same 70 m leash that removes a stray guard, so a chase
                // never runs past the point where it would be despawned.
                ai.m_maxChaseDistance = Leash;
                ai.m_randomMoveRange = 8f;
            }

            // Tint materials on a copy.
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers and materials with no _Color are left alone; only tintable
                // materials get a copy.
                if (r == null || r is ParticleSystemRenderer || r.sharedMaterial == null) { continue; }
                if (r.sharedMaterial.HasProperty("_Color"))
                {
                    // A new material per renderer keeps the source prefab's shared material
                    // untinted. The colour moves 60% of the way to the tint: a red of 1.0 toward
                    // 0.30 becomes 0.58.
                    Material m = new Material(r.sharedMaterial);
                    m.color = Color.Lerp(m.color, tint, 0.6f);
                    r.sharedMaterial = m;
                }
            }

            if (made.GetComponent<UnderwaterGuardian>() == null) { made.AddComponent<UnderwaterGuardian>(); }
        }

        private static void Drops(GameObject made, params KeyValuePair<string, int>[] drops)
        {
            // The clone's own drop table is replaced by this one.
            CharacterDrop table = made.GetComponent<CharacterDrop>() ?? made.AddComponent<CharacterDrop>();
            List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();
            foreach (KeyValuePair<string, int> d in drops)
            {
                GameObject item = UnderwaterGear.ItemPrefab(d.Key);
                // An item prefab that cannot be found is skipped, so the table may end up shorter
                // than the list given, or empty.
                if (item == null) { continue; }
                list.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = 1,
                    m_amountMax = Mathf.Max(1, d.Value),
                    m_chance = d.Key == "MP_UW_Pearl" ? 0.35f : 1f,
                    m_levelMultiplier = true
                });
            }
            table.m_drops = list;
        }

        private static bool Add(GameObject made)
        {
            CustomCreature creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.SeaMonsters });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Sea guardians could not add " + made.name + " to the game.");
                return false;
            }
            return true;
        }

        private static bool MakeLamprey()
        {
            GameObject made = Clone(Lamprey, LampreyBase);
            if (made == null) { return false; }
            Shape(made, "uw_mob_lamprey", LampreyHealth, LampreyTint);

            // The game's own leech, a quarter bigger.
            made.transform.localScale = Vector3.one * 1.25f;
            Drops(made,
                new KeyValuePair<string, int>("MP_UW_SeaGlass", 2),
                new KeyValuePair<string, int>("Bloodbag", 1),
                new KeyValuePair<string, int>("MP_UW_Pearl", 1));
            return Add(made);
        }

        private static bool MakeWhelp()
        {
            GameObject made = Clone(Whelp, WhelpBase);
            if (made == null) { return false; }
            Shape(made, "uw_mob_whelp", WhelpHealth, WhelpTint);

            // A Serpent is already a sea creature; the whelp is a small one.
            made.transform.localScale = Vector3.one * WhelpScale;
            Character c = made.GetComponent<Character>();
            if (c != null)
            {
                c.m_swimSpeed = 3f;
                // Stagger damage is scaled by the same 0.3 as the body size.
                c.m_staggerDamageFactor = WhelpScale;
            }
            Drops(made,
                new KeyValuePair<string, int>("SerpentScale", 2),
                new KeyValuePair<string, int>("MP_UW_Coral", 2),
                new KeyValuePair<string, int>("MP_UW_Pearl", 1));
            return Add(made);
        }

        /// <summary>
        /// A chart is the game's own leather scrap, renamed, light and without value to a vendor.
        /// </summary>
        private static bool MakeChart()
        {
            GameObject made = Clone("MP_SeaTreasureChart", ChartBase);
            if (made == null) { return false; }
            ItemDrop drop = made.GetComponent<ItemDrop>();
            // This assumes leather scrap carries an ItemDrop; a clone without one would throw
            // here.
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = Loc.Token("uw_item_treasurechart");
            s.m_description = Loc.Token("uw_item_treasurechart_desc");
            s.m_maxStackSize = 5;
            s.m_weight = 0.2f;
            s.m_value = 0;
            s.m_teleportable = true;

            FishingItems.Paint(made, ChartTint, 0.7f, true);
            // With no icon on the source the tint gets null, and the icons stay as they were
            // unless a sprite comes back.
            Sprite icon = FishingItems.TintIcon(s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null, ChartTint, 0.7f, "MP_SeaTreasureChart");
            if (icon != null) { s.m_icons = new[] { icon }; }

            if (!ItemManager.Instance.AddItem(new CustomItem(made, false)))
            {
                Plugin.Log.LogWarning("Sea guardians could not add the treasure chart to the game.");
                return false;
            }
            return true;
        }

        // ----- the posts -----

        /// <summary>
        /// Puts a game SpawnArea on a post: triggered by a player within range, bounded by a
        /// real count, and run by the game's own scheduler. The guard post component decides
        /// whether any are allowed at all.
        /// </summary>
        private static bool Post(string prefabName, bool ruin)
        {
            GameObject post = PrefabManager.Instance.GetPrefab(prefabName);
            GameObject lamprey = PrefabManager.Instance.GetPrefab(Lamprey);
            // Only a networked post that has not been given one yet.
            if (post == null || lamprey == null || post.GetComponent<ZNetView>() == null || post.GetComponent<UnderwaterGuardPost>() != null) { return false; }

            SpawnArea area = post.AddComponent<SpawnArea>();
            area.m_prefabs = new List<SpawnArea.SpawnData>();
            // The lamprey weighs 3 against the whelp's 1.5, so at the wreck about two in three
            // spawns are lampreys.
            area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = lamprey, m_weight = 3f, m_minLevel = 1, m_maxLevel = 2 });

            // Only the wreck gets the whelp. Other posts get the lamprey alone.
            GameObject whelp = PrefabManager.Instance.GetPrefab(Whelp);
            if (ruin && whelp != null) { area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = whelp, m_weight = 1.5f, m_minLevel = 1, m_maxLevel = 1 }); }

            area.m_levelupChance = 10f;
            area.m_spawnIntervalSec = SpawnEvery;
            area.m_triggerDistance = Trigger;
            area.m_setPatrolSpawnPoint = true;
            area.m_spawnRadius = SpawnSpread;
            area.m_nearRadius = 12f;
            area.m_farRadius = SiteReach;
            // The wreck allows 3 near and 3 in all; other posts allow 1 near and 2 in all within
            // the 40 m far radius.
            area.m_maxNear = ruin ? RuinGuards : 1;
            area.m_maxTotal = ruin ? RuinGuards : FieldGuards;
            area.m_onGroundOnly = false;
            // An empty effect list means spawns appear without the game's spawn effects.
            area.m_spawnEffects = new EffectList();

            post.AddComponent<UnderwaterGuardPost>();
            return true;
        }

        /// <summary>Only while the world is on, and refused outright inside a merchant's patch.</summary>
        internal static bool MaySpawn(SpawnArea area)
        {
            UnderwaterGuardPost post = area != null ? area.GetComponent<UnderwaterGuardPost>() : null;
            // Anywhere else the game does its own thing.
            if (post == null) { return true; }
            if (!On) { return false; }
            // The gear merchant's peace extends down here.
            if (UnderwaterMark.MerchantNear(area.transform.position, MerchantPeace)) { return false; }

            // Not while the post rests.
            return !post.Resting();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
        private static bool OnlyWhenOn(SpawnArea __instance) { return MaySpawn(__instance); }

        /// <summary>A fallen guard puts the posts near it to rest.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "OnDeath")]
        private static void GuardFell(Character __instance)
        {
            // Only deaths of guardians trigger rest; any other creature dying passes through.
            if (__instance == null || __instance.GetComponent<UnderwaterGuardian>() == null) { return; }
            Rest(__instance.transform.position);
        }

        /// <summary>The post at that place, and any other within reach, rest. Returns how many.</summary>
        internal static int Rest(Vector3 at)
        {
            // Without a running network the clock is 0, so rest ends 1200 s after the start of
            // game time.
            long until = (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0) + RestSeconds);
            int slept = 0;
            // The walk runs backwards so removing destroyed posts does not skip entries.
            for (int i = UnderwaterGuardPost.Live.Count - 1; i >= 0; i--)
            {
                UnderwaterGuardPost post = UnderwaterGuardPost.Live[i];
                if (post == null) { UnderwaterGuardPost.Live.RemoveAt(i); continue; }
                // Every post within 40 m rests, not just the one that spawned the guard.
                if (Vector3.Distance(post.transform.position, at) > SiteReach) { continue; }
                if (post.Rest(until)) { slept++; }
            }
            return slept;
        }

        /// <summary>
        /// One guard is chosen by the game's own scheduler, not by a roll here, with the area's
        /// own weights and checks.
        /// </summary>
        internal static GameObject Summon(SpawnArea area)
        {
            // Nothing here unless the area exists and UpdateSpawn would have let it run.
            if (area == null || !MaySpawn(area)) { return null; }
            int before = UnderwaterGuardian.Live.Count;
            // SpawnOne is private, hence reflection; if it cannot be found nothing spawns and null
            // is returned.
            System.Reflection.MethodInfo spawn = AccessTools.Method(typeof(SpawnArea), "SpawnOne");
            spawn?.Invoke(area, null);
            // A new guard is detected by the live list growing, which relies on its OnEnable
            // adding it to the end during the call.
            return UnderwaterGuardian.Live.Count > before ? UnderwaterGuardian.Live[UnderwaterGuardian.Live.Count - 1].gameObject : null;
        }

        internal static int Day()
        {
            return EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        }

        internal static bool Due(int stored, int day)
        {
            // A negative stored day means never filled, which is always due; otherwise three full
            // game days must pass, e.g. stored 10 is due on day 13.
            return stored < 0 || day - stored >= 3;
        }

        internal static string Rare(float roll, bool charts)
        {
            // Rolls of 0.2 or above give nothing rare, so a rare find comes one time in five.
            if (roll >= RareShare) { return null; }
            // The roll is rescaled to 0..1 within the rare share: half goes to deep mead, then a
            // quarter each to the two charts. With charts off all of it is mead. Roll 0.16 gives
            // 0.8, the sea chart.
            float where = roll / RareShare;
            return where < 0.5f || !charts ? "MP_UW_MeadDeep" : where < 0.75f ? "MP_SeaTreasureChart" : "MP_SeaChart";
        }

        /// <summary>
        /// Fills an empty chest once it is due, or at once when forced. Only the owner writes.
        /// Returns how many stacks went in.
        /// </summary>
        internal static int Refill(Container box, bool force)
        {
            ZNetView view = box != null ? box.GetComponent<ZNetView>() : null;
            // Only the owner writes the refill day and items, so two clients opening at once
            // cannot both fill the chest.
            if (view == null || !view.IsValid() || !view.IsOwner() || !On) { return 0; }
            ZDO zdo = view.GetZDO();
            int day = Day();
            int stored = zdo.GetInt(RefillKey, -1);
            Inventory inventory = box.GetInventory();
            if (inventory == null) { return 0; }
            // A chest with items in it, or not yet due, is not filled unless forced.
            if (!force && (inventory.NrOfItems() > 0 || !Due(stored, day)))
            {
                // A chest seen for the first time starts its clock here.
                if (stored < 0) { zdo.Set(RefillKey, day); }
                return 0;
            }

            int added = 0;
            // The chest's own default items are used when set; the shared loot table is used
            // otherwise.
            foreach (ItemDrop.ItemData item in (box.m_defaultItems ?? UnderwaterGear.Loot()).GetDropListItems())
            {
                if (inventory.AddItem(item)) { added++; }
            }

            string rare = Rare(UnityEngine.Random.value, UnderwaterSonar.ChartsOn);
            GameObject prefab = rare != null ? UnderwaterGear.ItemPrefab(rare) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                // A clone, so the prefab's own item data is never put in a chest; its stack is
                // forced to one.
                ItemDrop.ItemData extra = drop.m_itemData.Clone();
                extra.m_dropPrefab = prefab;
                extra.m_stack = 1;
                if (inventory.AddItem(extra)) { added++; }
            }

            added += UnderwaterHoard.Fill(box, inventory);
            // The day is stored after every fill, forced ones too, which restarts the three-day
            // wait.
            zdo.Set(RefillKey, day);
            return added;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static void RefillOnOpen(Container __instance)
        {
            if (__instance != null && __instance.GetComponent<UnderwaterSeaChest>() != null)
            {
                Refill(__instance, false);
            }
        }
    }
}
