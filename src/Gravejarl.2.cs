/*
 * Builds the Gravejarl boss as a clone of the elite draugr, hangs a bundled model under its body,
 * tunes its health, size, senses and loot, and arms it with cloned weapons whose damage is
 * rescaled to the configured blow. Register runs the build and calls Arm, which goes through Mine
 * to find, clone, separate and retune each weapon. Held records those weapons in words so that
 * Register's log and Summon's console lines can report them. Each Synced setting is read through a
 * clamped property that falls back to a fixed default while the setting is null. Summon spawns the
 * registered prefab in front of the local player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A draugr elite made into a boss: his own model under the draugr's body,
    // tuned health, damage and size, and his own copies of the draugr's weapons.
    internal static class Gravejarl
    {
        /// <summary>
        /// The cloned prefab's name; Summon and the altar look him up in ZNetScene by it.
        /// </summary>
        internal const string PrefabName = "MP_Gravejarl";
        const string BaseCreature = "Draugr_Elite";
        const string BundleName = "cysara_gravejarl.bundle";
        const string BundleAsset = "MP_GravejarlV2";
        internal const string BodyName = "GravejarlBody";
        internal const string SwordPrefab = "draugr_sword";
        internal const string AxePrefab = "draugr_axe";
        internal const string BowPrefab = "draugr_bow";
        internal const string ArrowPrefab = "draugr_arrow";

        // Share of his tuned damage that the axe and the bow carry, relative
        // to the sword.
        const float AxeShare = 1.35f;
        /// <summary>
        /// With Hit at 60 the sword copy totals 60, the axe 60 × 1.35 = 81 and the bow 60 × 0.55 =
        /// 33.
        /// </summary>
        const float BowShare = 0.55f;
        internal const int Quiver = 40;

        /// <summary>
        /// Register does nothing while Enabled is null, and On reads false.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;
        internal static Synced<bool> Rack;
        internal static Synced<bool> Bowman;
        internal static Synced<int> WoundedAt;

        /// <summary>
        /// Set only after the creature is added, so a Register that stopped early can run again.
        /// </summary>
        static bool _made;
        /// <summary>
        /// Cleared at the start of Arm and filled by Arm or Plain.
        /// </summary>
        static readonly List<string> Held = new List<string>();
        /// <summary>
        /// Stays null until Arm finds an arrow for the bow.
        /// </summary>
        static GameObject _arrow;

        internal static string BundleFile { get { return BundleName; } }
        /// <summary>
        /// Each flag needs the one before it, so the bow needs the rack and the rack needs the
        /// boss.
        /// </summary>
        internal static bool On { get { return Enabled != null && (Enabled.Value || Bosses.Everyone); } }
        internal static bool RackOn { get { return On && Rack != null && Rack.Value; } }
        internal static bool BowOn { get { return RackOn && Bowman != null && Bowman.Value; } }

        /// <summary>
        /// Out-of-range settings are pulled into range, so 200000 gives 100000 and 0 gives 10.
        /// </summary>
        static float Hp { get { return Health == null ? 10000f : Mathf.Clamp(Health.Value, 10f, 100000f); } }
        /// <summary>
        /// The total damage the sword copy is scaled to; Mine multiplies it by each weapon's share.
        /// </summary>
        static float Hit { get { return Damage == null ? 60f : Mathf.Clamp(Damage.Value, 1f, 2000f); } }
        static float Scale { get { return Size == null ? 1.10f : Mathf.Clamp(Size.Value, 0.5f, 3f); } }

        internal static string Soft { get { return WeakTo == null ? "Spirit" : WeakTo.Value; } }
        internal static string Hard { get { return Resists == null ? "Poison" : Resists.Value; } }
        internal static float BodyScale { get { return Scale; } }
        // Distance from the altar at which he rises.
        internal static float ArriveFrom
        {
            get { return Arrive == null ? 18f : Mathf.Clamp(Arrive.Value, 0f, 90f); }
        }

        // The health fraction below which he draws the axe.
        static float WoundedShare
        {
            // A whole percent is clamped to 5–95 and then divided, so 50 gives 0.5 and 2 gives
            // 0.05.
            get { return (WoundedAt == null ? 50 : Mathf.Clamp(WoundedAt.Value, 5, 95)) / 100f; }
        }

        // What he is holding, for the console.
        internal static IEnumerable<string> Carried { get { return Held; } }
        internal static GameObject ArrowKind { get { return _arrow; } }

        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        internal static void Register()
        {
            if (_made || Enabled == null) return;

            // The model is checked before anything is cloned, so a missing bundle leaves no
            // half-built prefab.
            GameObject held = Bundles.Prefab(BundleName, BundleAsset);
            if (held == null)
            {
                Plugin.Log.LogWarning("The Gravejarl has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Draugr_Elite, so the Gravejarl is unavailable. Everything else is unaffected.");
                return;
            }

            // He is the draugr's own body with the new model put under it
            // rather than in its place.
            GameObject model = UnityEngine.Object.Instantiate(held, made.transform);
            // The local transform is reset so the model sits at the body's origin and takes its
            // size only from the scale set on the parent below.
            model.name = BodyName;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;

            Character c = made.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = Loc.Token("gravejarl_name");
                c.m_health = Hp;
                c.m_faction = Character.Faction.Boss;
                c.m_boss = true;
                BossScaling.Follow(c, "Bonemass", 3);
                BossFooting.Hold(made, "Bonemass", 100f);
            }

            // This scales the whole clone, including the model, because the model's own local
            // scale was reset to one.
            made.transform.localScale = Vector3.one * Scale;
            // The weapon damage is worked out from Hit and WoundedShare as they read at this call.
            Arm(made);
            Reach(made);
            Loot(made);

            BossOrigin.Add(made);

            // Each component is added only if the clone does not already carry it.
            if (made.GetComponent<GravejarlLife>() == null) made.AddComponent<GravejarlLife>();
            if (made.GetComponent<GravejarlPowers>() == null) made.AddComponent<GravejarlPowers>();
            BossWeakness.Apply(made, Soft, Hard, "The Gravejarl");

            CustomCreature creature = new CustomCreature(made, false,
                new Jotunn.Configs.CreatureConfig { Faction = Character.Faction.Boss });
            // On failure _made stays false.
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("The Gravejarl could not be added as a creature. Everything else is unaffected.");
                return;
            }
            _made = true;

            Plugin.Log.LogInfo("The Gravejarl is ready: built on Draugr_Elite, " +
                Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) +
                " damage a blow, standing at " + Scale.ToString("0.00") +
                " of a draugr's frame, carrying " +
                (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
        }

        // Copies a weapon's shared data so that tuning his copy leaves the
        // game's own weapon untouched for every other draugr.
        static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            // A null input gives null, which Mine treats as a failed copy.
            if (from == null) return null;
            try
            {
                ItemDrop.ItemData.SharedData made = new ItemDrop.ItemData.SharedData();
                // Copies every instance field by reflection. Reference-typed fields still point at
                // the same objects as the source.
                FieldInfo[] all = typeof(ItemDrop.ItemData.SharedData).GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < all.Length; i++)
                {
                    FieldInfo f = all[i];
                    // Static and const fields belong to the type, not to the instance, so they are
                    // skipped.
                    if (f == null || f.IsStatic || f.IsLiteral) continue;
                    f.SetValue(made, f.GetValue(from));
                }
                return made;
            }
            catch (Exception e)
            {
                // Any reflection error is logged as detail and yields null.
                Plugin.Detail("The Gravejarl could not copy weapon data: " + e.Message);
                return null;
            }
        }

        // A weapon is looked for first where it is a prefab in its own right,
        // and then among the draugr's own item sets.
        static readonly string[] Armouries = { "Draugr", "Draugr_Elite", "Draugr_Ranged" };

        /// <summary>
        /// The direct lookup comes first. After that the draugr kinds are tried in Armouries order,
        /// with each one's default items checked before its random weapons. The first match wins,
        /// and the result is null if nothing matches.
        /// </summary>
        static GameObject Find(string source)
        {
            GameObject direct = PrefabManager.Instance.GetPrefab(source);
            if (direct != null) return direct;
            for (int i = 0; i < Armouries.Length; i++)
            {
                GameObject whose = PrefabManager.Instance.GetPrefab(Armouries[i]);
                Humanoid h = whose != null ? whose.GetComponent<Humanoid>() : null;
                if (h == null) continue;
                // Fixed or drawn at random.
                GameObject inSet = Among(h.m_defaultItems, source) ?? Among(h.m_randomWeapon, source);
                if (inSet != null)
                {
                    Plugin.Detail("The Gravejarl found " + source + " on " + Armouries[i] +
                        " rather than in the world's prefab list.");
                    return inSet;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches an exact prefab name, skips null entries, and returns the first hit.
        /// </summary>
        static GameObject Among(GameObject[] items, string source)
        {
            if (items == null) return null;
            for (int i = 0; i < items.Length; i++)
                if (items[i] != null && items[i].name == source) return items[i];
            return null;
        }

        // `share` and `onlyBelow` apply to his copy alone and never to the
        // game's own prefab.
        static GameObject Mine(string source, float share, float onlyBelow)
        {
            GameObject from = Find(source);
            if (from == null)
            {
                Plugin.Log.LogWarning("The Gravejarl looked for the game's own " + source +
                    " to fight with and it is not in this world, so he goes without that one. Everything else is unaffected.");
                return null;
            }
            return Mine(from, share, onlyBelow);
        }

        /// <summary>
        /// The copy is named after its source, so draugr_sword becomes MP_Gravejarl_draugr_sword.
        /// An existing copy is reused and retuned. Damage is scaled to a target total rather than
        /// by a fixed factor, so retuning leaves it at Hit times the share.
        /// </summary>
        static GameObject Mine(GameObject from, float share, float onlyBelow)
        {
            if (from == null) return null;
            string name = "MP_Gravejarl_" + from.name;
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, from);
                GravejarlArms.Enchant(made);
                // A failed item registration is only logged; the copy is still used.
                if (made != null && !ItemManager.Instance.AddItem(new CustomItem(made, false)))
                    Plugin.Log.LogWarning("The Gravejarl's own " + from.name +
                        " could not be added to the game's item list, so the game will not find a prefab for it when he draws it and it may not show in his hand. He still fights with it. Everything else is unaffected.");
            }
            // If cloning failed, the game's own weapon is handed back and used as it is.
            if (made == null) return from;

            // A bare clone's `m_dropPrefab` still points at the original, so
            // it is pointed at the copy.
            ItemDrop d = made.GetComponent<ItemDrop>();
            // Without item data the clone is returned untuned.
            if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) return made;
            d.m_itemData.m_dropPrefab = made;

            // A clone keeps the same shared data asset, so it is given its own
            // before the damage is tuned.
            ItemDrop from_ = from.GetComponent<ItemDrop>();
            // Shared data is separated only while it is the same object as the source's. A copy
            // made on an earlier call already has its own.
            if (from_ != null && from_.m_itemData != null && from_.m_itemData.m_shared == d.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData own = Apart(d.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("The Gravejarl shares " + from.name +
                        " with the draugr he was built from and a copy could not be made, so it is left alone rather than arming every draugr in the world.");
                    // The copy is returned untuned, so the game's shared data is not altered.
                    return made;
                }
                d.m_itemData.m_shared = own;
            }
            // Scaled by the weapon's total damage to his tuned damage times
            // its share.
            HitData.DamageTypes dt = d.m_itemData.m_shared.m_damages;
            // For example, a sword totalling 40 with Hit 60 and share 1 gets a factor of 1.5 and
            // ends at 60. An axe totalling 50 gets 81 / 50 = 1.62. A zero total or zero share
            // leaves the damage as it was.
            float total = dt.GetTotalDamage();
            if (total > 0f && share > 0f) { dt.Modify(Hit * share / total); d.m_itemData.m_shared.m_damages = dt; }
            // This is written only when the value lies strictly between 0 and 1, so the 0 passed
            // for the sword and bow leaves their setting as cloned.
            if (onlyBelow > 0f && onlyBelow < 1f) d.m_itemData.m_shared.m_aiMaxHealthPercentage = onlyBelow;
            return made;
        }

        // Hands him his own copies of the draugr's sword, axe and, when
        // enabled, bow and arrows; with the rack off he gets copies of
        // whatever the draugr already carries.
        static void Arm(GameObject made)
        {
            // Cleared so that a repeated call does not pile up entries.
            Held.Clear();
            Humanoid h = made.GetComponent<Humanoid>();
            if (h == null)
            {
                Plugin.Log.LogWarning("The Gravejarl has no Humanoid to hand a weapon to, so he fights with whatever the draugr was given. Everything else is unaffected.");
                return;
            }
            if (!RackOn) { Plain(h); return; }

            // Sword first.
            List<GameObject> set = new List<GameObject>();

            // Share 1 and no health gate, so the sword is tuned to exactly Hit.
            GameObject sword = Mine(SwordPrefab, 1f, 0f);
            if (sword != null) { set.Add(sword); Held.Add("a rusted sword"); }

            // Drawn only below the wounded threshold.
            GameObject axe = Mine(AxePrefab, AxeShare, WoundedShare);
            if (axe != null)
            {
                set.Add(axe);
                Held.Add("a grave axe he only draws below " + Mathf.RoundToInt(WoundedShare * 100f) + " percent health");
            }

            if (BowOn)
            {
                GameObject bow = Mine(BowPrefab, BowShare, 0f);
                if (bow != null)
                {
                    set.Add(bow);
                    Held.Add("a draugr bow for anyone who backs away");
                    // The bow needs ammunition; the game's own arrow is
                    // carried as it is.
                    GameObject arrow = Find(ArrowPrefab);
                    // Set to the arrow that was found, or to null.
                    _arrow = arrow;
                    // The arrow is added as the game's own prefab and is not cloned or retuned.
                    if (arrow != null) set.Add(arrow);
                    else Plugin.Log.LogWarning("The Gravejarl carries a bow but the game has no " + ArrowPrefab +
                        " to fill his quiver with, so he shoots only if that bow needs no arrows. Everything else is unaffected.");
                }
            }

            // If no weapon at all could be found, he falls back to copies of the draugr's own
            // gear.
            if (set.Count == 0) { Plain(h); return; }

            // He carries exactly this set, because the random weapon pool is emptied.
            h.m_defaultItems = set.ToArray();
            h.m_randomWeapon = new GameObject[0];
        }

        // The weapons the game would give this draugr, replaced by his own
        // copies of them.
        static void Plain(Humanoid human)
        {
            // Each entry becomes a Mine copy with share 1, so every weapon is tuned to Hit. Null
            // entries stay null.
            human.m_defaultItems = Copies(human.m_defaultItems);
            human.m_randomWeapon = Copies(human.m_randomWeapon);
            // This line is added whether or not any copies were made.
            Held.Add("the draugr's own weapon");
        }

        static GameObject[] Copies(GameObject[] was)
        {
            // A null or empty array is returned unchanged.
            if (was == null || was.Length == 0) return was;
            GameObject[] kept = new GameObject[was.Length];
            for (int i = 0; i < was.Length; i++)
                kept[i] = was[i] == null ? null : Mine(was[i], 1f, 0f);
            return kept;
        }

        // Wider alert and view ranges, no leash, attacks player objects and
        // never flees.
        static void Reach(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null) return;
            // Max keeps any range the draugr already has above these values.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
        }

        // Fixed rewards, not multiplied by his level.
        static readonly string[] Drops = { "Iron", "IronScrap", "Chain", "WitheredBone", "TrophyDraugrElite" };
        /// <summary>
        /// The counts match Drops by index: three iron, one scrap, four chain, six withered bone
        /// and one trophy.
        /// </summary>
        static readonly int[] DropCounts = { 3, 1, 4, 3 * 2, 1 };

        static void Loot(GameObject made)
        {
            CharacterDrop cd = made.GetComponent<CharacterDrop>();
            if (cd == null) cd = made.AddComponent<CharacterDrop>();

            List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(Drops[i]);
                // A missing item is skipped. The same index i reads both arrays, so the counts
                // stay aligned.
                if (item == null) continue;
                list.Add(new CharacterDrop.Drop
                {
                    m_prefab = item, m_amountMin = DropCounts[i], m_amountMax = DropCounts[i],
                    m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false
                });
            }
            // This replaces whatever drops the clone inherited.
            cd.m_drops = list;
            Plugin.Detail("The Gravejarl leaves " + list.Count + " kinds of reward where he falls.");
        }

        // Used by the console to try the fight: puts him in front of the
        // local player.
        internal static List<string> Summon()
        {
            List<string> lines = new List<string>();
            if (!On)
            {
                lines.Add("The Gravejarl is off. Turn the Gravejarl boss setting on and load a world again.");
                return lines;
            }
            // He must have been registered and the scene loaded for this lookup to find him.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                lines.Add("The Gravejarl is not in this world's prefab list. The log says why he could not be built.");
                return lines;
            }
            Player player = Player.m_localPlayer;
            if (player == null) { lines.Add("There is nobody here to put him in front of."); return lines; }

            // The point is ten metres ahead, raised to the ground if it lies below it, then lifted
            // half a metre.
            Vector3 at = player.transform.position + player.transform.forward * 10f;
            if (ZoneSystem.instance != null)
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f;
            // He faces back towards the player.
            GameObject boss = BossOrigin.Raise(prefab, at, Quaternion.LookRotation(-player.transform.forward));
            if (boss == null) { lines.Add("He would not spawn."); return lines; }

            Character c = boss.GetComponent<Character>();
            // Measured from the spawn point, so it reads ten metres or more if the point was
            // raised.
            lines.Add("The Gravejarl stands up " + Mathf.RoundToInt(Vector3.Distance(at, player.transform.position)) +
                " m away with " + (c != null ? Mathf.RoundToInt(c.GetMaxHealth()).ToString() : "unknown") + " health.");
            lines.Add("He carries " + (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
            return lines;
        }
    }
}
