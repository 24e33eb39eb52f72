/*
 * Builds the Gold-Road King boss prefab from the player body and registers it with Jotunn's
 * CreatureManager. It strips the body's companion, talk and build parts, sets boss stats from
 * clamped synced settings, and equips him with cloned copies of game spears, greatswords and
 * armour that carry their own damage, AI and tint. Register must succeed once before Raise or
 * Summon can spawn him, and `_made` keeps it from running again afterwards. At run time Raise
 * spawns an instance and writes home, road, toll and phase into its ZDO. Summon and Clear build
 * text replies for a command, and Profile returns the BossProfile of effects, strikes and waves
 * for his fight.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Auðúlfr the Gold-Road King: a boss built on the player body, wearing a gold-tinted
    // kit and a sceptre, with a greatsword waiting for his second stage. He is raised with
    // a toll on him and pays it back with interest when he falls.
    internal static class Audulfr
    {
        /// <summary>
        /// Is matches instances by this prefab name, Raise and Summon look it up in ZNetScene, and
        /// the kit check passes it to AudulfrLook.Asset.
        /// </summary>
        internal const string PrefabName = "MP_Audulfr";
        internal const string Unlock = "defeated_bonemass";
        internal const string SceptreName = "MP_Audulfr_Sceptre";
        internal const string SwordName = "MP_Audulfr_Ulfbrandr";
        internal const string HelmName = "MP_Audulfr_Helm";
        internal const string PlateName = "MP_Audulfr_Plate";
        internal const string GreavesName = "MP_Audulfr_Greaves";
        internal const string CloakName = "MP_Audulfr_Cloak";
        /// <summary>
        /// Assigned to the Humanoid's m_group in Register.
        /// </summary>
        internal const string Group = "MP_Audulfr";

        /// <summary>
        /// Each synced setting may still be null when read, so every accessor below falls back to a
        /// fixed default instead of reading `.Value`.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;
        internal static Synced<int> Toll;
        internal static Synced<int> Interest;
        internal static Synced<int> SceptreChance;
        internal static Synced<int> SwordChance;

        /// <summary>
        /// Candidate source prefabs, tried in order by First; the first one that exists and has an
        /// ItemDrop is the one copied.
        /// </summary>
        private static readonly string[] SceptreFrom = { "SpearWolfFang", "SpearElderbark", "SpearBronze" };
        private static readonly string[] SwordFrom = { "THSwordKrom", "THSwordSlayer" };
        private static readonly string[] HelmFrom = { "HelmetFenring", "HelmetDrake", "HelmetIron" };
        private static readonly string[] PlateFrom = { "ArmorWolfChest", "ArmorIronChest", "ArmorBronzeChest" };
        private static readonly string[] GreavesFrom = { "ArmorWolfLegs", "ArmorIronLegs", "ArmorBronzeLegs" };
        private static readonly string[] CloakFrom = { "CapeWolf", "CapeLox" };

        /// <summary>
        /// Read in parallel with DropCounts by index in Loot, so 5 WolfFang and 4 WolfPelt.
        /// DropCounts must be at least as long as Drops or the loop throws.
        /// </summary>
        private static readonly string[] Drops = { "WolfFang", "WolfPelt" };
        private static readonly int[] DropCounts = { 5, 4 };

        /// <summary>
        /// Plain-text descriptions of what he carries. Kit clears and refills it, Register adds the
        /// sword note, the ready log joins it, and Wearing exposes the same list.
        /// </summary>
        private static readonly List<string> Worn = new List<string>();

        /// <summary>
        /// Set only at the end of a fully successful Register, so any early return leaves a later
        /// call free to try again.
        /// </summary>
        private static bool _made;

        /// <summary>
        /// Off whenever Enabled is unbound, even if Bosses.Everyone is set; once bound, either flag
        /// turns him on.
        /// </summary>
        internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);

    /// <summary>
    /// A setting of 500000 reads as 200000 and one of 3 reads as 10; 12000 is used while unbound.
    /// </summary>
    private static float Hp => Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 12000f;

        /// <summary>
        /// The total damage of one sceptre thrust, and the input AudulfrMath.Blade gets for the
        /// sword.
        /// </summary>
        internal static float Hit => Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 85f;

        /// <summary>
        /// Applied as a uniform localScale in Register; 1.5 multiplies every axis by 1.5.
        /// </summary>
        private static float Scale => Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.5f;

    /// <summary>
    /// Written to m_runSpeed and m_speed in Register.
    /// </summary>
    private const float RunSpeed = 7f;
    private const float StandSpeed = 3.5f;

        /// <summary>
        /// Passed to BossWeakness.Apply through Kind, so an empty setting becomes "None".
        /// </summary>
        internal static string Soft => WeakTo != null ? WeakTo.Value : "Blunt";

        internal static string Hard => Resists != null ? Resists.Value : "Frost";

        internal static float BodyScale => Scale;

        /// <summary>
        /// Clamped to 0..90 with 30 as the unbound default.
        /// </summary>
        internal static float ArriveFrom => Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 30f;

        /// <summary>
        /// Clamped to 0..5000; Summon writes it as his toll and passes it to AudulfrMath.Payout.
        /// </summary>
        internal static int TollCoins => Toll != null ? Mathf.Clamp(Toll.Value, 0, 5000) : 150;

        /// <summary>
        /// Clamped to 0..300 percent, with 50 as the unbound default.
        /// </summary>
        internal static int InterestPercent => Interest != null ? Mathf.Clamp(Interest.Value, 0, 300) : 50;

        /// <summary>
        /// A percent clamped to 0..100, then made a fraction: 35 gives 0.35, 150 gives 1.0, and the
        /// unbound default 20 gives 0.2.
        /// </summary>
        internal static float GullsprotiChance => (SceptreChance != null ? Mathf.Clamp(SceptreChance.Value, 0, 100) : 20) / 100f;

        internal static float UlfbrandrChance => (SwordChance != null ? Mathf.Clamp(SwordChance.Value, 0, 100) : 20) / 100f;

        /// <summary>
        /// True only after the creature was accepted by CreatureManager.
        /// </summary>
        internal static bool Ready => _made;

        /// <summary>
        /// Exposes the live list, so readers see Kit's clear and refill if it runs again.
        /// </summary>
        internal static IEnumerable<string> Wearing => Worn;

    internal static bool Is(Character character)
        {
            // A null character, or one built from any other prefab, gives false.
            return character != null && Utils.GetPrefabName(character.gameObject) == PrefabName;
        }

        internal static void Register()
        {
            // Nothing happens once registered, or while the settings are unbound.
            if (_made || Enabled == null) return;

            // Without a body nothing else is built, and _made stays false.
            GameObject made = Content.VikingBody.Build(PrefabName);
            if (made == null)
            {
                Plugin.Log.LogWarning("Auðúlfr could not be built from the player body, so the Gold-Road King is unavailable. Everything else is unaffected.");
                return;
            }
            Humanoid human = made.GetComponent<Humanoid>();
            if (human == null)
            {
                Plugin.Log.LogWarning("Auðúlfr's body has no Humanoid to fight with, so the Gold-Road King is unavailable. Everything else is unaffected.");
                return;
            }

            // Strip removes each of these components from the body and all its children, inactive
            // ones included.
            Strip<Tameable>(made);
            Strip<CompanionBehaviour>(made);
            Strip<NpcTalk>(made);
            Strip<Piece>(made);

            human.m_name = Loc.Token("audulfr_name");
            // The prefab starts at the clamped Hp; Raise writes Hp again before every spawn.
            human.m_health = Hp;
            human.m_faction = Character.Faction.Boss;
            human.m_boss = true;
            human.m_group = Group;
            human.m_staggerDamageFactor = 0f;
            human.m_runSpeed = RunSpeed;
            human.m_speed = StandSpeed;
            // Empty, so this field sets no global key on his defeat.
            human.m_defeatSetGlobalKey = "";
            BossScaling.Follow(human, "Bonemass", 3);
            BossFooting.Hold(made, "Bonemass", 100f);

            // Kit must come before Sword: Kit clears Worn, so the sword note added next would be
            // lost if the order were swapped. The sword is only created and registered here, not
            // put into his default items.
            human.m_defaultItems = Kit();
            if (Sword() != null) Worn.Add("Úlfbrandr waiting for his second stage");

            // He wears only his own kit: every random weapon, armour, item and set cleared.
            human.m_randomWeapon = new GameObject[0];
            human.m_randomArmor = new GameObject[0];
            human.m_randomShield = new GameObject[0];
            human.m_randomSets = new Humanoid.ItemSet[0];
            human.m_randomItems = new Humanoid.RandomItem[0];

            // Reach leaves the AI untouched if the body has no MonsterAI.
            Reach(made);

            ZNetView view = made.GetComponent<ZNetView>();
            // Marks his network view persistent, so spawned instances are saved with the world.
            if (view != null) view.m_persistent = true;

            AudulfrPrize.Register();
            // Loot looks up MP_AudulfrTrophy and MP_AudulfrPelt by name, so both prefabs must
            // exist by now or they are left out with a warning.
            Loot(made);

            made.transform.localScale = Vector3.one * Scale;
            BossOrigin.Add(made);
            // Each component is added only if missing, so the body never carries two of either.
            if (made.GetComponent<AudulfrLife>() == null) made.AddComponent<AudulfrLife>();
            if (made.GetComponent<AudulfrPowers>() == null) made.AddComponent<AudulfrPowers>();
            BossWeakness.Apply(made, Kind(Soft), Kind(Hard), "Auðúlfr");

            // If AddCreature refuses him, the cloned items stay registered under their names.
            // Sceptre, Sword and Wear then return those same objects on a later attempt instead of
            // cloning again.
            CustomCreature creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Auðúlfr could not be added as a creature, so the Gold-Road King is unavailable. Everything else is unaffected.");
                return;
            }

            // Set before RegisterWolves, so the wolves are registered only for a boss that was
            // accepted.
            _made = true;
            AudulfrPowers.RegisterWolves();
            // Example: Hp 12000, Hit 85 and Scale 1.5 log as "12000 health, 85 damage a thrust,
            // standing at 1.50".
            Plugin.Log.LogInfo("Auðúlfr the Gold-Road King is ready: built on the player body, "
                + Mathf.RoundToInt(Hp).ToString() + " health, "
                + Mathf.RoundToInt(Hit).ToString() + " damage a thrust, standing at "
                + Scale.ToString("0.00") + " of a man's height, wearing "
                + (Worn.Count == 0 ? "nothing of his own" : string.Join(", ", Worn.ToArray())) + ", "
                + (AudulfrLook.Ready ? "with his own model waiting in its bundle." : "in his tinted stand-in look until his own model is made."));
        }

        // An empty setting reads as "None".
        private static string Kind(string kind)
        {
            // "" and null both become "None", while "Fire" passes through unchanged.
            return string.IsNullOrEmpty(kind) ? "None" : kind;
        }

        // Removes the player-body parts a boss has no use for.
        private static void Strip<T>(GameObject body) where T : Component
        {
            // The second argument lets DestroyImmediate remove components even when the body
            // counts as an asset rather than a scene object.
            foreach (T part in body.GetComponentsInChildren<T>(true)) UnityEngine.Object.DestroyImmediate(part, true);
        }

        private static GameObject[] Kit()
        {
            // Set afresh on every registration.
            Worn.Clear();
            // The sceptre goes in first, so it leads the default items whatever armour follows.
            List<GameObject> kit = new List<GameObject>();
            GameObject sceptre = Sceptre();
            if (sceptre != null)
            {
                kit.Add(sceptre);
                Worn.Add("Gullsproti in its stand-in shape");
            }
            // With his own model in the bundle he wears nothing but the sceptre.
            if (AudulfrLook.Ready && AudulfrLook.Asset(PrefabName) != null)
            {
                // In this case the armour copies are never created, and Worn holds only the
                // sceptre and this line.
                Worn.Add("his own body from the bundle");
                return kit.ToArray();
            }
            // Recoloured copies of real armour.
            GameObject helm = Wear(HelmName, HelmFrom, AudulfrLook.Gold);
            // Works on the copy's own SharedData, which Own split off, so the source helmet's hair
            // setting is left as it was.
            ItemDrop helmDrop = helm != null ? helm.GetComponent<ItemDrop>() : null;
            if (helmDrop != null && helmDrop.m_itemData != null && helmDrop.m_itemData.m_shared != null) helmDrop.m_itemData.m_shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
            Add(kit, helm, "a wolf-head helm");
            Add(kit, Wear(PlateName, PlateFrom, AudulfrLook.Gold), "gold plate");
            Add(kit, Wear(GreavesName, GreavesFrom, AudulfrLook.Gold), "gold greaves");
            Add(kit, Wear(CloakName, CloakFrom, AudulfrLook.Pelt), "a grey wolf cloak");
            return kit.ToArray();
        }

        private static void Add(List<GameObject> kit, GameObject piece, string said)
        {
            // A piece that could not be made is left out of both the kit and Worn, so the log
            // lists only what he really wears.
            if (piece == null) return;
            kit.Add(piece);
            Worn.Add(said);
        }

        private static GameObject First(string[] names)
        {
            // Returns null when no name resolves to a prefab with an ItemDrop, and every caller
            // treats that as "go without".
            foreach (string name in names)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(name);
                if (source != null && source.GetComponent<ItemDrop>() != null) return source;
            }
            return null;
        }

        // A prefab copy still shares its SharedData, so it is given its own before anything
        // is changed.
        private static ItemDrop.ItemData.SharedData Own(GameObject copy, GameObject from)
        {
            ItemDrop drop = copy != null ? copy.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            ItemDrop original = from.GetComponent<ItemDrop>();
            // SharedData is split off only while the copy still points at the source's object. An
            // already separate one is kept as it is.
            if (original != null && original.m_itemData != null && ReferenceEquals(original.m_itemData.m_shared, drop.m_itemData.m_shared))
            {
                ItemDrop.ItemData.SharedData apart = RedOne.Apart(drop.m_itemData.m_shared);
                // If Apart fails, null is returned, and callers give up rather than edit data the
                // source item still uses.
                if (apart == null) return null;
                drop.m_itemData.m_shared = apart;
            }
            // Points the item back at the copy, so an item made from it refers to the copy and not
            // the source prefab.
            drop.m_itemData.m_dropPrefab = copy;
            return drop.m_itemData.m_shared;
        }

        // The sceptre: a copy of the first spear the game has.
        private static GameObject Sceptre()
        {
            GameObject existing = PrefabManager.Instance.GetPrefab(SceptreName);
            // A second call returns the earlier copy untouched, so the damage and AI set below are
            // applied only once.
            if (existing != null) return existing;

            GameObject source = First(SceptreFrom);
            if (source == null)
            {
                Plugin.Log.LogWarning("Auðúlfr looked for a spear to carry and the game has none, so he fights with his fists. Everything else is unaffected.");
                return null;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(SceptreName, source);
            ItemDrop.ItemData.SharedData shared = Own(copy, source);
            // A copy with no SharedData or no attack is abandoned, and he fights unarmed.
            if (shared == null || shared.m_attack == null)
            {
                Plugin.Log.LogWarning("Auðúlfr could not copy " + source.name + ", so he fights with his fists rather than changing every " + source.name + " in the world.");
                return null;
            }

            shared.m_name = Loc.Token("audulfr_sceptre_name");
            shared.m_description = Loc.Token("audulfr_sceptre_desc");

            // The spear's own damage mix, rescaled so its total is the configured hit;
            // pure pierce if the source has none.
            HitData.DamageTypes pack = shared.m_damages;
            // Example: a pure 35 pierce spear with Hit 85 is multiplied by 85/35 and becomes 85
            // pierce. A 30 pierce plus 10 frost mix is multiplied by 2.125 and becomes 63.75
            // pierce plus 21.25 frost.
            float packDealt = pack.GetTotalDamage();
            if (packDealt <= 0f)
            {
                pack = new HitData.DamageTypes { m_pierce = 1f };
                packDealt = 1f;
            }
            pack.Modify(Hit / packDealt);
            shared.m_damages = pack;
            // Zeroed so item level adds no damage on top of the configured hit.
            shared.m_damagesPerLevel = default;

            // The copy gets its own Attack objects, one for primary and a second clone for
            // secondary, so later changes to one never touch the other.
            Attack simple = shared.m_attack.Clone();
            shared.m_attack = simple;
            shared.m_secondaryAttack = simple.Clone();
            // Source range 1.5 gives max(2, 1.5) − 0.4 = 1.6; 2.8 gives 2.4; 4 gives 3.6, which
            // clamps to 3.
            shared.m_aiAttackRange = Mathf.Clamp(Mathf.Max(2f, simple.m_attackRange) - 0.4f, 1.6f, 3f);
            shared.m_aiAttackRangeMin = 0f;
            // At least 1.6 seconds between the AI's uses of this weapon.
            shared.m_aiAttackInterval = 1.6f;
            shared.m_aiAttackMaxAngle = 20f;
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_aiPrioritized = false;
            shared.m_aiWhenWalking = true;
            shared.m_aiWhenSwiming = false;
            shared.m_aiWhenFlying = false;
            shared.m_aiInDungeonOnly = false;
            shared.m_aiInMistOnly = false;
            shared.m_aiMinHealthPercentage = 0f;
            shared.m_aiMaxHealthPercentage = 1f;
            // Durability is off, so the sceptre never wears down in his hands.
            shared.m_useDurability = false;
            AudulfrLook.Wield(copy);

            if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
                Plugin.Detail("Auðúlfr's sceptre could not be added to the game's item list, so the game logs a missing item each time he readies it. He still fights with it.");
            return copy;
        }

        // The sword for the second stage: a copy of a greatsword carrying Úlfbrandr's own
        // damage.
        private static GameObject Sword()
        {
            GameObject existing = PrefabManager.Instance.GetPrefab(SwordName);
            // Reusing the earlier copy keeps the sword's setup from being applied twice.
            if (existing != null) return existing;

            GameObject source = First(SwordFrom);
            if (source == null)
            {
                Plugin.Log.LogWarning("Auðúlfr looked for a greatsword to draw at his second stage and the game has none, so he keeps to his sceptre. Everything else is unaffected.");
                return null;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(SwordName, source);
            ItemDrop.ItemData.SharedData shared = Own(copy, source);
            // A copy with no SharedData or no attack is abandoned, and he keeps to the sceptre.
            if (shared == null || shared.m_attack == null)
            {
                Plugin.Log.LogWarning("Auðúlfr could not copy " + source.name + ", so he keeps to his sceptre rather than changing every " + source.name + " in the world.");
                return null;
            }

            shared.m_name = Loc.Token("audulfr_sword_name");
            shared.m_description = Loc.Token("audulfr_sword_desc");

            // The damage comes from AudulfrMath.Blade of the configured hit, not from the source
            // greatsword.
            shared.m_damages = AudulfrMath.Blade(Hit);
            shared.m_damagesPerLevel = default;

            // At size 1 the reach becomes 1.9 and height and ray width keep their base scale.
            Close(shared, 1f);
            shared.m_aiAttackRangeMin = 0f;
            // Slower than the sceptre's 1.6-second interval, with a wider 30-degree angle.
            shared.m_aiAttackInterval = 2.2f;
            shared.m_aiAttackMaxAngle = 30f;
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_aiPrioritized = false;
            shared.m_aiPrioritizedIfAngleCheckValid = false;
            shared.m_aiWhenWalking = true;
            shared.m_aiWhenSwiming = false;
            shared.m_aiWhenFlying = false;
            shared.m_aiInDungeonOnly = false;
            shared.m_aiInMistOnly = false;
            shared.m_aiMinHealthPercentage = 0f;
            shared.m_aiMaxHealthPercentage = 1f;
            shared.m_useDurability = false;
            AudulfrLook.Brandish(copy);

            if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
                Plugin.Detail("Auðúlfr's sword could not be added to the game's item list, so other players may not see it in his hand. He still fights with it.");
            return copy;
        }

        // Sizes the sword's reach, height and ray width to his body.
        internal static void Close(ItemDrop.ItemData.SharedData shared, float size)
        {
            // Does nothing without SharedData or an attack.
            if (shared == null || shared.m_attack == null) return;
            // Sizes below 1 count as 1, so the weapon is never shrunk.
            float by = Mathf.Max(1f, size);
            Attack tuned = shared.m_attack.Clone();
            // The reach ignores the source's range: 1.9 × size, so 3.8 at size 2.
            tuned.m_attackRange = 1.9f * by;
            tuned.m_attackHeight *= by;
            // Width is at least 0.3, then multiplied by 0.8 × size once that passes 1. At size 2 a
            // 0.3 width becomes 0.48.
            tuned.m_attackRayWidth = Mathf.Max(0.3f, tuned.m_attackRayWidth) * Mathf.Max(1f, by * 0.8f);
            // Keeps a higher stagger value if the source already has one, otherwise raises it to
            // 2.5.
            tuned.m_staggerMultiplier = Mathf.Max(tuned.m_staggerMultiplier, 2.5f);
            shared.m_attack = tuned;
            // Primary and secondary share this one Attack object, unlike the sceptre, which gets
            // two clones.
            shared.m_secondaryAttack = tuned;
            // The AI's range is taken from the new reach through AudulfrMath.Near.
            shared.m_aiAttackRange = AudulfrMath.Near(tuned.m_attackRange);
        }

        // Scales a weapon's reach, height and ray width to his size.
        internal static void Fit(ItemDrop.ItemData.SharedData shared, float size)
        {
            // Does nothing without SharedData or an attack.
            if (shared == null || shared.m_attack == null) return;
            float by = Mathf.Max(1f, size);
            Attack tuned = shared.m_attack.Clone();
            // Unlike Close, the source range counts here, with a floor of 2. Source 2.2 at size
            // 1.5 gives 3.3.
            tuned.m_attackRange = Mathf.Max(2f, tuned.m_attackRange) * by;
            tuned.m_attackHeight *= by;
            tuned.m_attackRayWidth = Mathf.Max(0.3f, tuned.m_attackRayWidth) * Mathf.Max(1f, by * 0.8f);
            shared.m_attack = tuned;
            shared.m_secondaryAttack = tuned;
            // Example: a 3.3 reach gives an AI range of 2.9, and a 6 reach gives 5.6, clamped to
            // 5.
            shared.m_aiAttackRange = Mathf.Clamp(tuned.m_attackRange - 0.4f, 2f, 5f);
        }

        // One recoloured copy of a real armour piece.
        private static GameObject Wear(string name, string[] sources, Color tint)
        {
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            // An existing prefab of this name is returned as is, so stats and tint are not applied
            // twice.
            if (existing != null) return existing;

            GameObject source = First(sources);
            if (source == null)
            {
                Plugin.Detail("Auðúlfr found nothing to make " + name + " from, so he goes without that piece.");
                return null;
            }
            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop.ItemData.SharedData shared = Own(copy, source);
            // Without its own SharedData the piece is dropped, so nothing the source item uses is
            // edited.
            if (shared == null)
            {
                Plugin.Detail("Auðúlfr could not copy " + source.name + " for " + name + ", so he goes without that piece.");
                return null;
            }
            shared.m_name = Loc.Token("audulfr_kit_name");
            shared.m_description = Loc.Token("audulfr_kit_desc");
            // The piece only changes his look, with no armour at any level.
            shared.m_armor = 0f;
            shared.m_armorPerLevel = 0f;
            // No resistances from the piece it was copied off.
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            // Nor its status effects, set bonus or movement penalty.
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_movementModifier = 0f;
            // Durability is off, so the piece never wears down.
            shared.m_useDurability = false;
            // Tinted with the colour the caller passes: AudulfrLook.Gold for plate, helm and
            // greaves, AudulfrLook.Pelt for the cloak.
            AudulfrLook.Tint(copy, tint);
            // Only logged: the copy is still returned and worn.
            if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
                Plugin.Detail("Auðúlfr's " + name + " could not be added to the game's item list, so he may not show it.");
            return copy;
        }

        // Wide awareness, no fleeing, and he hunts the player.
        private static void Reach(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            // A body without MonsterAI keeps its AI settings unchanged.
            if (ai == null) return;
            // Max keeps a larger range the body already had and raises a smaller one to 40 or 50.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            // He does not go after player-built objects.
            ai.m_attackPlayerObjects = false;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            // Zero, with the two flee flags turned off, so he is given no reason here to run.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_aggravatable = false;
            ai.m_avoidWater = true;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_enableHuntPlayer = true;
            ai.m_randomMoveRange = 0f;
        }

        // Wolf fangs and pelts for whoever is there, and a trophy and a pelt of his own
        // for each player.
        private static void Loot(GameObject made)
        {
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            // An existing CharacterDrop is reused, but its drop list is replaced whole.
            if (drop == null) drop = made.AddComponent<CharacterDrop>();
            List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();
            // Every entry of Drops is given with the count at the same index.
            for (int index = 0; index < Drops.Length; index++) Give(list, Drops[index], DropCounts[index], false);

            // Per-player entries: each player gets their own trophy and pelt.
            Give(list, "MP_AudulfrTrophy", 1, true);
            Give(list, "MP_AudulfrPelt", 1, true);
            drop.m_drops = list;
            // Counts only the entries that resolved, so a missing prefab lowers the number.
            Plugin.Detail("Auðúlfr leaves " + list.Count.ToString() + " kinds of reward where he falls, and the toll back with interest.");
        }

        // each: true gives every player their own stack.
        private static void Give(List<CharacterDrop.Drop> list, string name, int count, bool each)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            // A missing prefab removes only its own entry, and the other drops stand.
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Auðúlfr was to leave " + name + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                return;
            }
            // Min and max are equal, chance is 1 and scaling is off, so each drop gives exactly
            // its count, whatever his level.
            list.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = count,
                m_amountMax = count,
                m_chance = 1f,
                m_onePerPlayer = each,
                m_levelMultiplier = false,
                m_dontScale = true
            });
        }

        /// <summary>The Gold-Road King standing alive within the given distance of a point.</summary>
        internal static Character Standing(Vector3 near, float within)
        {
            // Returns the first match in the character list, or null if none is within range.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !Is(character)) continue;
                // Distance counts only X and Z. He is found even when he stands far above or below
                // the point.
                if (Utils.DistanceXZ(character.transform.position, near) > within) continue;
                return character;
            }
            return null;
        }

        // Raises him and writes his home, road, toll and first phase onto him.
        internal static GameObject Raise(Vector3 at, Quaternion facing, Vector3 home, Vector3 road, int toll)
        {
            // Returns null without a scene or without his prefab in it.
            GameObject scene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (scene == null) return null;
            Character character = scene.GetComponent<Character>();
            // Writes the current Hp onto the prefab before spawning, so a changed health setting
            // reaches every new spawn.
            if (character != null) character.m_health = Hp;
            GameObject made = BossOrigin.Raise(scene, at, facing);
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            // The ZDO values are written only when the view is valid; otherwise the object is
            // returned without them.
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
            {
                zdo.Set("MP_AudulfrHome", home);
                zdo.Set("MP_AudulfrRoad", road);
                // A negative toll is stored as 0.
                zdo.Set("MP_AudulfrToll", Mathf.Max(0, toll));
                // Always starts at 1; Profile reads the same key as its PhaseKey.
                zdo.Set("MP_AudulfrPhase", 1);
            }
            return made;
        }

        /// <summary>Summons him in front of the standing player.</summary>
        internal static List<string> Summon()
        {
            List<string> lines = new List<string>();
            // Each failure returns one line of reason instead of spawning anything.
            if (!On)
            {
                lines.Add("Auðúlfr is off. Turn the Audulfr boss setting on and load a world again.");
                return lines;
            }
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(PrefabName) == null)
            {
                lines.Add("Auðúlfr is not in this world's prefab list. The log says why he could not be built.");
                return lines;
            }

            Player me = Player.m_localPlayer;
            if (me == null) { lines.Add("There is nobody here to put him in front of."); return lines; }

            // Twelve metres ahead of the player; 12 is also the distance Summon reports.
            Vector3 at = me.transform.position + me.transform.forward * 12f;
            // Raised to the ground if below it, then half a metre above. A player at y 30 with
            // ground at 32 gives 32.5.
            if (ZoneSystem.instance != null) at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f;
            Vector3 toward = me.transform.forward;
            // Flattened so the road points along the ground; it is not renormalised.
            toward.y = 0f;
            // -forward turns him to face the player. Home is the player's spot and the toll is the
            // configured TollCoins.
            GameObject made = Raise(at, Quaternion.LookRotation(-me.transform.forward), me.transform.position, toward, TollCoins);
            if (made == null) { lines.Add("He would not come."); return lines; }

            MonsterAI ai = made.GetComponent<MonsterAI>();
            // Turns on hunting for this instance, in addition to m_enableHuntPlayer on the prefab.
            if (ai != null) ai.SetHuntPlayer(true);
            Character character = made.GetComponent<Character>();
            lines.Add("Auðúlfr the Gold-Road King stands "
                + Mathf.RoundToInt(Vector3.Distance(at, me.transform.position)).ToString() + " m away with "
                + (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown")
                + " health, and he will pay back "
                + AudulfrMath.Payout(TollCoins, InterestPercent).ToString() + " coins when he falls.");
            lines.Add("He hunts, he fights, and he can be killed. cysara audulfr clear sends him and his wolves away.");
            return lines;
        }

        /// <summary>Sends him away, and his wolves with him.</summary>
        internal static List<string> Clear()
        {
            List<string> lines = new List<string>();
            if (ZNetScene.instance == null) { lines.Add("There is no world to clear him from."); return lines; }

            int gone = 0;
            // Works through a copy so the loop is unaffected when destroyed characters leave the
            // live list.
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            {
                if (character == null || !Is(character)) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                // Instances without a valid network view are skipped and not counted.
                if (view == null || !view.IsValid()) continue;

                AudulfrPowers powers = character.GetComponent<AudulfrPowers>();
                // His powers send the wolves away before his body is destroyed.
                if (powers != null) powers.SendAway();
                // Claims ownership when another peer owns him, so this peer can destroy him.
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(character.gameObject);
                gone++;
            }
            lines.Add(gone > 0 ? "Sent " + gone.ToString() + " Auðúlfr away, and his wolves with him." : "There is no Auðúlfr standing about.");
            return lines;
        }

        // The profile his boss fight is run by: his hall, his two strikes and his four waves.
        internal static BossProfile Profile()
        {
            // Live, SecondAt and ThirdAt are delegates, so On and the phase thresholds are read at
            // the time they are called, not when the profile is built.
            return new BossProfile
            {
                Id = "audulfr",
                Prefab = Audulfr.PrefabName,
                Live = () => Audulfr.On,
                PhaseKey = "MP_AudulfrPhase",
                SecondAt = () => AudulfrPowers.SecondAt,
                ThirdAt = () => AudulfrPowers.ThirdAt,

                NameKey = "audulfr_name",
                EpithetKey = "director_audulfr_epithet",
                StageTwoKey = "director_audulfr_stage_two",
                StageThreeKey = "director_audulfr_stage_three",
                SuperKey = "director_audulfr_super",
                LastKey = "director_audulfr_last",
                Music = "boss_bonemass",
                Tint = AudulfrLook.Gold,
                Flash = new Color(1f, 0.92f, 0.7f, 1f),

                Arena = 30f,
                ArenaFx = new[] { "vfx_HitSparks" },
                IntroFx = new[] { "sfx_wolf_haul|sfx_fenring_howl", "vfx_coin_pile_destroyed", "sfx_coins_pile_placed" },

                LookHeight = 2.7f,
                ShotDistance = 8f,

                RoarTrigger = "",
                RoarFx = new[] { "sfx_wolf_haul|sfx_fenring_howl", "vfx_coin_pile_destroyed" },
                ShockFx = new[] { "vfx_troll_groundslam", "vfx_coin_pile_destroyed" },
                ShockRadius = 9f,
                ShockPush = 100f,

                ChannelTrigger = "",
                ChannelFx = new[] { "sfx_coins_pile_placed", "vfx_coin_stack_destroyed", "vfx_ghost_spawn" },
                SkyEnv = "Twilight_Clear|Clear",
                DomainEnv = "Twilight_Clear|Clear",

                SuperRingFx = new[] { "vfx_coin_stack_destroyed" },

                Strikes = new[]
                {
                    new BossStrike
                    {
                        // Both strikes split their damage in fractions that sum to 1: 0.6 blunt
                        // with 0.4 pierce, and 0.5 blunt with 0.5 spirit.
                        Body = "",
                        Fall = 0.3f,
                        Hit = new[] { "vfx_coin_pile_destroyed", "sfx_coins_pile_placed" },
                        Radius = 3f, Blunt = 0.6f, Pierce = 0.4f, Push = 50f, Shake = 0f
                    },
                    new BossStrike
                    {
                        Body = "",
                        Fall = 0.2f,
                        Hit = new[] { "vfx_coin_stack_destroyed", "vfx_ghost_hit" },
                        Radius = 2.6f, Blunt = 0.5f, Spirit = 0.5f, Push = 30f, Shake = 0f
                    }
                },

                Waves = 4,
                WaveGap = 1.1f,
                Scatter = 5,
                SuperHit = 45f,
                AmbientFrom = "vfx_HitSparks",
                AmbientA = AudulfrLook.Gold,
                AmbientB = new Color(1f, 0.9f, 0.62f, 1f),
                AmbientStage = 2,
                AmbientRadius = 2f,
                AmbientHeight = 1.8f,
                DeathFx = new[] { "vfx_coin_pile_destroyed", "vfx_ghost_death", "sfx_coins_destroyed" }
            };
        }
    }
}
