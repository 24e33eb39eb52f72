/*
 * Builds a boss by cloning the game's Fenring cultist prefab through Jotunn, hiding the cultist's
 * meshes and parenting a model from the mod's asset bundle under the clone. Register drives the
 * build in order: it sets the Character's stats, arms the Humanoid with cloned Fenring attack
 * items whose shared data is separated from the source's, tunes the MonsterAI, replaces the loot,
 * and hands the result to CreatureManager. The synced settings are read through clamped properties
 * at build time, with fixed defaults while a setting is unbound. The static Held list is filled
 * while arming and read by Register's closing log line. Summon spawns the registered prefab in
 * front of the local player and returns a text report, and Profile supplies boss-director data
 * whose live values are read through lambdas.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Ulfarr the Unfed: a boss built on a clone of the Fenring cultist, with
    /// every renderer of the cultist hidden and his own model from the mod's
    /// bundle put on him. He fights with copies of the Fenring's own attacks,
    /// so nothing done to his reaches any Fenring in the world. He is off
    /// unless the Ulfarr setting is switched on.
    /// </summary>
    internal static class Ulfarr
    {
        /// <summary>
        /// Prefab name of the clone; Is compares instances against it and Summon looks it up in
        /// ZNetScene.
        /// </summary>
        internal const string PrefabName = "MP_Ulfarr";

        private const string BundleName = "cysara_ulfarr.bundle";
        private const string BundleAsset = "MP_Ulfarr";
        internal const string BodyName = "UlfarrBody";
        internal const string Unlock = "defeated_dragon";

        /// <summary>
        /// Names of the cloned attack items; Mine registers clones under them, and ShareOf, Bite
        /// and Reach switch on them.
        /// </summary>
        internal const string ClawName = "MP_Ulfarr_Claw";
        internal const string RendName = "MP_Ulfarr_Rend";
        internal const string BreathName = "MP_Ulfarr_Breath";
        internal const string BurstName = "MP_Ulfarr_Burst";
        internal const string HowlName = "MP_Ulfarr_Howl";

        private const string BaseCreature = "Fenring_Cultist";

        /// <summary>
        /// A floor for run speed only; Register keeps the cultist's own value when it is higher.
        /// </summary>
        private const float RunSpeed = 7.5f;
        /// <summary>
        /// Defaults used only when the matching synced setting is null.
        /// </summary>
        private const float DefaultHealth = 14000f;
        private const float DefaultDamage = 110f;
        private const float DefaultSize = 1.5f;

        /// <summary>
        /// Fraction of Hit each attack deals; with Hit at 110, the rend deals 110 × 1.2 = 132.
        /// </summary>
        internal const float ClawShare = 1f;
        internal const float RendShare = 1.2f;
        internal const float BreathShare = 0.9f;
        internal const float BurstShare = 0.6f;
        internal const float PounceShare = 1.25f;
        /// <summary>
        /// Frosted claws split their damage 0.65 slash to 0.35 frost, so the total stays the whole
        /// share.
        /// </summary>
        internal const float FrostShare = 0.35f;

        /// <summary>
        /// Null until bound; every property below falls back to a default while its field is null,
        /// and Register does nothing while Enabled is null.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;

        /// <summary>
        /// Set only after CreatureManager accepts the creature, so later Register calls return at
        /// once after a success.
        /// </summary>
        private static bool _made;

        /// <summary>
        /// False whenever Enabled is unbound; otherwise true if his own setting or Bosses.Everyone
        /// is on.
        /// </summary>
        internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);

        /// <summary>
        /// Clamped so out-of-range settings still build him; a health of 500000 becomes 200000, and
        /// a size of 5 becomes 3.
        /// </summary>
        private static float Hp => Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : DefaultHealth;
        internal static float Hit => Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : DefaultDamage;
        private static float Scale => Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : DefaultSize;

        /// <summary>
        /// Damage type names handed to BossWeakness.Apply in Register.
        /// </summary>
        internal static string Soft => WeakTo != null ? WeakTo.Value : "Fire";
        internal static string Hard => Resists != null ? Resists.Value : "Frost";

        internal static float BodyScale => Scale;
        /// <summary>
        /// Clamped to 0–90, with 22 as the unbound default.
        /// </summary>
        internal static float ArriveFrom => Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 22f;
        internal static string BundleFile => BundleName;

        /// <summary>His pelt texture from the bundle, or null.</summary>
        internal static Texture2D Pelt()
        {
            // Returns null both when the bundle can't be opened and when loading the texture
            // throws.
            var assets = Bundles.Open(BundleName);
            if (assets == null) return null;
            try { return assets.LoadAsset<Texture2D>("MP_Ulfarr_Pelt"); } catch (System.Exception) { return null; }
        }

        internal static GameObject Model() => Bundles.Prefab(BundleName, BundleAsset);

        /// <summary>An asset from his bundle by its own name, or null.</summary>
        internal static GameObject Asset(string name) => Bundles.Prefab(BundleName, name);

        /// Builds him once. Everything a failure can cost is the one boss, and
        /// the log says which one.
        internal static void Register()
        {
            // Both guards run before any work, so nothing is cloned until the settings are bound.
            if (_made) return;
            if (Enabled == null) return;

            // The model is checked before cloning, so a bundle without it leaves no half-built
            // prefab.
            var model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("Ulfarr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            var made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Fenring_Cultist, so Ulfarr is unavailable. Everything else is unaffected.");
                return;
            }

            // Hide runs before the body is instantiated, so only the cultist's renderers are
            // counted and switched off, and the new model stays visible.
            var hidden = Hide(made);
            var body = Object.Instantiate(model, made.transform);
            body.name = BodyName;
            // Zeroed local pose and unit scale keep the body at the clone's origin; the root scale
            // on the next lines then sizes both together.
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            // Scaling the root enlarges the whole clone, the hidden meshes and the body alike; the
            // default 1.5 makes everything half again as large.
            made.transform.localScale = Vector3.one * Scale;

            var character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("ulfarr_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                // Clears any defeat key the clone inherited from the cultist.
                character.m_defeatSetGlobalKey = "";
                character.m_runSpeed = Mathf.Max(character.m_runSpeed, RunSpeed);
                // No hit ever staggers him.
                character.m_staggerDamageFactor = 0f;
                // A new modifiers value replaces the inherited one whole: chop and pickaxe are
                // ignored, and every other type is left at its default.
                character.m_damageModifiers = new HitData.DamageModifiers
                {
                    m_chop = HitData.DamageModifier.Ignore,
                    m_pickaxe = HitData.DamageModifier.Ignore
                };
                BossScaling.Follow(character, "Dragon", 4);
                BossFooting.Hold(made, "Dragon", 500f);
            }
            // UlfarrPrize.Register runs before Loot, which looks up the trophy and cape by name
            // and leaves out any not found at that moment.
            Arm(made);
            Mind(made);
            UlfarrPrize.Register();
            Loot(made);
            UlfarrPowers.RegisterPack();
            UlfarrPowers.RegisterCold();
            BossOrigin.Add(made);

            // Added only when absent, so the clone never carries two of either component.
            if (made.GetComponent<UlfarrLife>() == null) made.AddComponent<UlfarrLife>();
            if (made.GetComponent<UlfarrPowers>() == null) made.AddComponent<UlfarrPowers>();
            BossWeakness.Apply(made, Soft, Hard, "Ulfarr");

            // If the creature is refused, Register returns with _made still false.
            var info = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(info))
            {
                Plugin.Log.LogWarning("Ulfarr could not be added as a creature. Everything else is unaffected.");
                return;
            }
            _made = true;
            // With Held empty, the message reports that he keeps the cultist's own gear.
            Plugin.Log.LogInfo("Ulfarr is ready: built on " + BaseCreature + ", " + hidden + " of its own renderers hidden, " + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a claw, standing at " + Scale.ToString("0.00") + " of a Fenring's frame, carrying " + (Held.Count == 0 ? "what the game gave the cultist" : string.Join(", ", Held.ToArray())) + ".");
        }

        /// <summary>
        /// Searches inactive children too, and only MeshRenderer and SkinnedMeshRenderer are
        /// switched off; other renderer types stay as they were. forceRenderingOff stops drawing
        /// but leaves components and objects in place. The count is returned for Register's log.
        /// </summary>
        private static int Hide(GameObject made)
        {
            // Every mesh of the cultist is hidden, so only his own model shows.
            var renderers = made.GetComponentsInChildren<Renderer>(true);
            var hidden = 0;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    renderer.forceRenderingOff = true;
                    hidden++;
                }
            }
            return hidden;
        }

        private static void Mind(GameObject made)
        {
            // Without a MonsterAI the clone keeps whatever behaviour it has and the method does
            // nothing.
            var ai = made.GetComponent<MonsterAI>();
            if (ai == null) return;
            // Max keeps any larger range inherited from the cultist; otherwise alert reaches 40
            // and view reaches 50.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            // No leash: he does not give up the chase.
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            // Neither does he run.
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
            // Values fed to MonsterAI's circling behaviour around its target.
            ai.m_circleTargetInterval = 12f;
            ai.m_circleTargetDuration = 2.5f;
            ai.m_circleTargetDistance = 7f;
        }

        /// <summary>
        /// A field-by-field copy of shared weapon data, so a change to his
        /// never reaches the Fenring's own.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            // Null in gives null out, and a reflection failure is logged and also gives null; Mine
            // treats null as failure.
            if (from == null) return null;
            try
            {
                var copy = new ItemDrop.ItemData.SharedData();
                // Copies each instance field, public and non-public, by assignment, so reference
                // fields such as m_attack still point at the source's objects; Mine therefore
                // clones m_attack afterwards.
                foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    if (field != null && !field.IsStatic && !field.IsLiteral) field.SetValue(copy, field.GetValue(from));
                return copy;
            }
            catch (System.Exception ex)
            {
                Plugin.Detail("Ulfarr could not copy weapon data: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Names are tried in order, and for each name a registered prefab of that name wins before
        /// a search of the Armouries owners' default items. For ClawSources, the fire claw is used
        /// only if the ice claw is found nowhere. Returns null when nothing matches.
        /// </summary>
        private static GameObject Find(string[] sources)
        {
            foreach (var source in sources)
            {
                var exact = PrefabManager.Instance.GetPrefab(source);
                if (exact != null) return exact;
                for (var i = 0; i < Armouries.Length; i++)
                {
                    var owner = PrefabManager.Instance.GetPrefab(Armouries[i]);
                    var human = owner == null ? null : owner.GetComponent<Humanoid>();
                    var items = human == null ? null : human.m_defaultItems;
                    if (items == null) continue;
                    for (var j = 0; j < items.Length; j++)
                        if (items[j] != null && items[j].name == source) return items[j];
                }
            }
            return null;
        }

        /// <summary>
        /// What share of his hit each of his attacks carries. The howl
        /// carries none.
        /// </summary>
        internal static float ShareOf(string name)
        {
            // The howl and any unknown name get 0, which Mine reads as "keep the copied damage".
            switch (name)
            {
                case ClawName: return ClawShare;
                case RendName: return RendShare;
                case BreathName: return BreathShare;
                case BurstName: return BurstShare;
                default: return 0f;
            }
        }

        /// <summary>
        /// Ulfarr's own damage, per attack: the two claws slash, with a share
        /// of frost when frosted, and the breath and the burst are all frost.
        /// </summary>
        internal static HitData.DamageTypes Bite(string name, float hit, bool frosted)
        {
            // Worked example with hit 110: a frosted rend has whole 132, giving 85.8 slash and
            // 46.2 frost, and the breath gives 99 frost. Names without a share return an all-zero
            // DamageTypes.
            var damages = new HitData.DamageTypes();
            var whole = hit * ShareOf(name);
            if (name == ClawName || name == RendName)
            {
                damages.m_slash = frosted ? whole * 0.65f : whole;
                damages.m_frost = frosted ? whole * FrostShare : 0f;
            }
            else if (name == BreathName || name == BurstName)
            {
                damages.m_frost = whole;
            }
            return damages;
        }

        /// <summary>
        /// Returns null when no source is found, the clone can't be made, or shared data can't be
        /// separated; Arm leaves nulls out. A prefab already registered under the name is reused
        /// instead of cloned again.
        /// </summary>
        private static GameObject Mine(string name, string[] sources, string what)
        {
            var source = Find(sources);
            if (source == null)
            {
                Plugin.Log.LogWarning("Ulfarr looked for the game's own " + sources[0] + " to fight with and it is not in this world, so he goes without " + what + ". Everything else is unaffected.");
                return null;
            }
            var made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made != null && !ItemManager.Instance.AddItem(new CustomItem(made, false)))
                    Plugin.Log.LogWarning("Ulfarr's own " + name + " could not be added to the game's item list, so the game may not find it when he uses it. He still fights. Everything else is unaffected.");
            }
            if (made == null)
            {
                Plugin.Log.LogWarning("Ulfarr could not copy " + source.name + ", so he goes without " + what + " rather than changing every Fenring in the world.");
                return null;
            }
            var drop = made.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return made;
            // Points the item back at its own prefab rather than the Fenring's.
            drop.m_itemData.m_dropPrefab = made;
            // If the copy still shares its data with the Fenring's own, it is
            // taken apart field by field onto one made for Ulfarr, so nothing
            // done to his reaches every Fenring in the world.
            var theirs = source.GetComponent<ItemDrop>();
            // A reference comparison: only when both items hold the very same SharedData object is
            // it replaced.
            if (theirs != null && theirs.m_itemData != null && theirs.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                var mine = Apart(drop.m_itemData.m_shared);
                if (mine == null)
                {
                    Plugin.Log.LogWarning("Ulfarr shares " + source.name + " with the Fenring it came from and a copy could not be made, so he goes without " + what + " rather than changing every Fenring in the world.");
                    return null;
                }
                drop.m_itemData.m_shared = mine;
            }
            var data = drop.m_itemData.m_shared;
            // Cloned because the field copy in Apart keeps the same Attack object, and Reach
            // changes the attack's range.
            if (data.m_attack != null) data.m_attack = data.m_attack.Clone();
            // Damage is set from Hit at build time and without frost; the howl keeps the damage it
            // was copied with.
            if (ShareOf(name) > 0f) data.m_damages = Bite(name, Hit, false);
            Reach(name, data);
            // Records the attack's description for Register's log line.
            Held.Add(what);
            return made;
        }

        /// <summary>
        /// At a Scale of 1.5 the claw range is max(2.2, 2.4) = 2.4 and the breath range is 7 × 1.2
        /// = 8.4; at a Scale of 1 they are 2.2 and 7. The howl has no range set here, only a
        /// minimum of 8 and a 60-second interval. The clamped Scale is read once for all the cases.
        /// </summary>
        private static void Reach(string name, ItemDrop.ItemData.SharedData mine)
        {
            var scale = Scale;
            var attack = mine.m_attack;
            switch (name)
            {
                case ClawName:
                    mine.m_aiAttackRange = Mathf.Max(2.2f, 1.6f * scale);
                    mine.m_aiAttackInterval = 2f;
                    mine.m_aiAttackMaxAngle = 35f;
                    break;
                case RendName:
                    mine.m_aiAttackRange = Mathf.Max(2.2f, 1.6f * scale);
                    mine.m_aiAttackInterval = 8f;
                    mine.m_aiAttackMaxAngle = 35f;
                    break;
                case BreathName:
                    mine.m_aiAttackRange = 7f * Mathf.Max(1f, scale * 0.8f);
                    mine.m_aiAttackRangeMin = 2.5f;
                    mine.m_aiAttackInterval = 11f;
                    mine.m_aiMaxHealthPercentage = 0f;
                    break;
                case BurstName:
                    mine.m_aiAttackRange = 7f * Mathf.Max(1f, scale * 0.8f);
                    mine.m_aiAttackInterval = 18f;
                    mine.m_aiMaxHealthPercentage = 0f;
                    break;
                case HowlName:
                    mine.m_aiAttackInterval = 60f;
                    mine.m_aiAttackRangeMin = 8f;
                    break;
            }
            if (attack != null && (name == ClawName || name == RendName))
            {
                // The claws reach as far as his frame does.
                attack.m_attackRange *= Mathf.Max(1f, scale);
                attack.m_attackRayWidth *= Mathf.Max(1f, scale);
                // Max(1, scale) means a frame under 1 never shortens the claws; at 1.5, range and
                // ray width grow by half, and height is raised to at least 1.2.
                attack.m_attackHeight = Mathf.Max(attack.m_attackHeight, 1.2f);
            }
        }

        private static void Arm(GameObject made)
        {
            // Cleared first so the log reflects only this pass.
            Held.Clear();
            var human = made.GetComponent<Humanoid>();
            if (human == null)
            {
                Plugin.Log.LogWarning("Ulfarr has no Humanoid to hand an attack to, so he fights with whatever the cultist was given. Everything else is unaffected.");
                return;
            }
            var items = new List<GameObject>();
            // Every attack is built before the claw check, so clones are registered even when Arm
            // returns without using them.
            var rend = Mine(RendName, RendSources, "the double claw");
            var claw = Mine(ClawName, ClawSources, "the claw");
            var breath = Mine(BreathName, BreathSources, "the frost breath");
            var burst = Mine(BurstName, BurstSources, "the frost burst");
            var howl = Mine(HowlName, HowlSources, "the howl");
            foreach (var item in new[] { rend, claw, breath, burst, howl })
                if (item != null) items.Add(item);
            // Without either claw the cultist's items are left in place.
            if (claw == null && rend == null)
            {
                Plugin.Log.LogWarning("Ulfarr found neither of the Fenring's claws to build his own on, so he fights with what the cultist carries, fire and all. Everything else is unaffected.");
                return;
            }
            human.m_defaultItems = items.ToArray();
            // Emptied so the Humanoid's randomized weapons and sets aren't given alongside the
            // default items.
            human.m_randomWeapon = new GameObject[0];
            human.m_randomSets = new Humanoid.ItemSet[0];
        }

        private static void Loot(GameObject made)
        {
            var drop = made.GetComponent<CharacterDrop>();
            // Reuses the clone's CharacterDrop or adds one; the list assigned below replaces every
            // drop it had.
            if (drop == null) drop = made.AddComponent<CharacterDrop>();
            var drops = new List<CharacterDrop.Drop>();
            // His own trophy and cape, one for each player.
            foreach (var name in new[] { "MP_UlfarrTrophy", "MP_CapeUlfarr" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;
                // One of each per player, always dropped, with no scaling by level.
                drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });
            }
            for (var i = 0; i < Drops.Length; i++)
            {
                var prefab = PrefabManager.Instance.GetPrefab(Drops[i]);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Ulfarr was to leave " + Drops[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                    continue;
                }
                // Drops and DropCounts are read by the same index, so Silver drops 4 and
                // TrophyFenring drops 1; the count is fixed and not scaled by level.
                drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = DropCounts[i], m_amountMax = DropCounts[i], m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false });
            }
            drop.m_drops = drops;
            Plugin.Detail("Ulfarr leaves " + drops.Count + " kinds of reward where he falls.");
        }

        /// <summary>
        /// Utils.GetPrefabName strips the clone suffix, so spawned instances match PrefabName.
        /// </summary>
        internal static bool Is(Character character) => character != null && Utils.GetPrefabName(character.gameObject) == PrefabName;

        /// <summary>Ulfarr alive standing near a place.</summary>
        internal static Character Standing(Vector3 near, float reach)
        {
            // Returns the first living match within reach, measured on the ground plane only so
            // height is ignored, or null when none is near.
            foreach (var character in Character.GetAllCharacters())
                if (character != null && !character.IsDead() && Is(character) && Utils.DistanceXZ(character.transform.position, near) <= reach) return character;
            return null;
        }

        /// <summary>
        /// A new profile is built on each call; Live, SecondAt and ThirdAt are lambdas, so the
        /// setting and thresholds are read when used rather than when built.
        /// </summary>
        internal static BossProfile Profile() => new BossProfile
        {
            Id = "ulfarr",
            Prefab = PrefabName,
            Live = () => On,
            PhaseKey = "MP_UlfarrPhase",
            SecondAt = () => UlfarrPowers.SecondAt,
            ThirdAt = () => UlfarrPowers.ThirdAt,
            NameKey = "ulfarr_name",
            EpithetKey = "director_ulfarr_epithet",
            StageTwoKey = "director_ulfarr_stage_two",
            StageThreeKey = "director_ulfarr_stage_three",
            SuperKey = "director_ulfarr_super",
            LastKey = "director_ulfarr_last",
            Music = "boss_moder",
            Tint = new Color(0.50f, 0.80f, 1f),
            Flash = new Color(0.80f, 0.92f, 1f),
            Arena = 32f,
            ArenaFx = new[] { "vfx_frostarrow_hit", "fx_iceshard_hit" },
            LookHeight = 3.4f,
            ShotDistance = 9f,
            IntroFx = new[] { "sfx_fenring_howl", "fx_fenring_icenova", "vfx_BombBlob_explode_frost" },
            RoarTrigger = "attack_taunt",
            RoarFx = new[] { "sfx_fenring_howl", "fx_fenring_icenova" },
            ShockFx = new[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost" },
            ShockRadius = 10f,
            ShockPush = 110f,
            StageVolley = new[] { 0, 0, 0, 5 },
            VolleyStrike = 1,
            ChannelTrigger = "attack_taunt",
            ChannelFx = new[] { "sfx_fenring_howl", "fx_fenring_icenova", "vfx_Freezing" },
            SkyEnv = "SnowStorm",
            DomainEnv = "Snow|Twilight_Snow",
            SuperRingFx = new[] { "vfx_frostarrow_hit" },
            Strikes = new[]
            {
                new BossStrike
                {
                    Body = "",
                    Fall = 0.2f,
                    Hit = new[] { "fx_fimbulvinter_meteor_hit|vfx_BombBlob_explode_frost", "fx_iceshard_hit", "vfx_RockDestroyed_large" },
                    Radius = 3.5f, Frost = 0.6f, Blunt = 0.4f, Push = 70f, Shake = 1.2f
                },
                new BossStrike
                {
                    Body = "",
                    Fall = 0.2f,
                    Hit = new[] { "fx_fenring_icenova", "vfx_frostarrow_hit", "fx_iceshard_hit" },
                    Radius = 3f, Frost = 1f, Push = 30f, Shake = 0.8f
                },
            },
            Waves = 4,
            WaveGap = 1.1f,
            Scatter = 5,
            SuperHit = 50f,
            AmbientFrom = "vfx_Freezing|vfx_Frost",
            AmbientA = new Color(0.55f, 0.80f, 1f),
            AmbientB = new Color(0.9f, 0.96f, 1f),
            AmbientStage = 2,
            AmbientRadius = 2.4f,
            AmbientHeight = 2.4f,
            DeathFx = new[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost", "vfx_fenring_death" },
        };

        internal static List<string> Summon()
        {
            var report = new List<string>();
            // Each check ends with a one-line report, in order: the setting, the registered
            // prefab, then a local player.
            if (!On)
            {
                report.Add("Ulfarr is off. Turn the Ulfarr boss setting on and load a world again.");
                return report;
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                report.Add("Ulfarr is not in this world's prefab list. The log says why he could not be built.");
                return report;
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                report.Add("There is nobody here to put him in front of.");
                return report;
            }
            // Fourteen metres ahead of the player, raised to the ground height when below it, and
            // facing back toward the player.
            var place = player.transform.position + player.transform.forward * 14f;
            if (ZoneSystem.instance != null) place.y = Mathf.Max(place.y, ZoneSystem.instance.GetGroundHeight(place));
            var made = BossOrigin.Raise(prefab, place, Quaternion.LookRotation(-player.transform.forward));
            if (made == null)
            {
                report.Add("He would not rise.");
                return report;
            }
            var character = made.GetComponent<Character>();
            // The distance is measured from the raised spot, so it reads 14 m on flat ground and
            // more where the ground lifts it.
            report.Add("Ulfarr the Unfed rises " + Mathf.RoundToInt(Vector3.Distance(place, player.transform.position)) + " m away with " + (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown") + " health.");
            report.Add("He hunts, he hits, and he can be killed. cysara ulfarr clear takes every one of him near you away, his pack with him.");
            return report;
        }

        /// <summary>
        /// Owners searched in this order by Find for attacks carried as default items.
        /// </summary>
        private static readonly string[] Armouries = { "Fenring_Cultist_Hildir", "Fenring_Cultist", "Fenring" };
        private static readonly string[] ClawSources = { "Fenring_attack_iceclaw", "Fenring_attack_fireclaw" };
        private static readonly string[] RendSources = { "Fenring_attack_iceclaw_double", "Fenring_attack_fireclaw_double" };
        private static readonly string[] BreathSources = { "Fenring_attack_frost", "Fenring_attack_flames" };
        private static readonly string[] BurstSources = { "Fenring_attack_IceNova" };
        private static readonly string[] HowlSources = { "Fenring_taunt" };
        /// <summary>
        /// Filled by Mine, cleared by Arm and read by Register's log line.
        /// </summary>
        private static readonly List<string> Held = new List<string>();
        /// <summary>
        /// Must stay the same length as DropCounts, since Loot indexes both arrays with the same
        /// counter.
        /// </summary>
        private static readonly string[] Drops = { "Silver", "WolfPelt", "WolfFang", "FreezeGland", "TrophyFenring", "TrophyUlv" };
        private static readonly int[] DropCounts = { 4, 8, 8, 8, 1, 1 };
    }
}
