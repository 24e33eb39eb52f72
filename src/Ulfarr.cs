/*
 * Builds a boss creature by cloning the game's Fenring Cultist prefab through Jotunn, hiding the
 * clone's mesh renderers and parenting a bundled model in their place, then setting its health,
 * faction, AI, attacks, loot and extra components from synced settings that fall back to clamped
 * defaults. Register does the work once; it calls Arm, which uses Mine and Find to clone Fenring
 * attack items, give each its own shared data, set damage through Bite and ShareOf, and fit ranges
 * in Reach, while recording each in Held for the final log. Is and Standing pick the boss out
 * among live characters, Profile describes his fight as data, and Summon spawns one in front of
 * the local player and returns status lines.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The Ulfarr boss, built as a clone of the game's Fenring Cultist with its own
    // model drawn in place of the cultist's renderers.
    internal static class Ulfarr
    {
        /// <summary>
        /// Is compares prefab names against this, and Summon looks it up in ZNetScene, so both
        /// depend on the clone keeping exactly this name.
        /// </summary>
        internal const string PrefabName = "MP_Ulfarr";
        internal const string BodyName = "UlfarrBody";

        internal const string Unlock = "defeated_dragon";

        // The attacks he fights with, cloned from the Fenring's own under Ulfarr's names.
        // The share is the part of his damage each one deals.
        internal const string ClawName = "MP_Ulfarr_Claw";
        internal const string RendName = "MP_Ulfarr_Rend";
        internal const string BreathName = "MP_Ulfarr_Breath";
        internal const string BurstName = "MP_Ulfarr_Burst";
        internal const string HowlName = "MP_Ulfarr_Howl";
        /// <summary>
        /// Multipliers on Hit, applied in Bite through ShareOf; with Hit at 110, the claw deals 110
        /// and the rend 1.2 × 110 = 132.
        /// </summary>
        internal const float ClawShare = 1.0f;
        internal const float RendShare = 1.2f;
        internal const float BreathShare = 0.9f;
        internal const float BurstShare = 0.6f;
        internal const float PounceShare = 1.25f;
        internal const float FrostShare = 0.35f;

        private const string BundleName = "cysara_ulfarr.bundle";
        private const string BundleAsset = "MP_Ulfarr";
        private const string BaseCreature = "Fenring_Cultist";

        private const float RunSpeed = 7.5f;

        // All of these are read on every use, so a changed setting is picked up.
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;

        /// <summary>
        /// True only once Enabled is bound; with Enabled null the boss is off even when
        /// Bosses.Everyone is set.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && (Enabled.Value || Bosses.Everyone); }
        }

        private static float Hp
        {
            // The setting is clamped to 10–200000, so 5 becomes 10; with no setting bound the boss
            // gets 14000.
            get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 14000f; }
        }

        internal static float Hit
        {
            get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 110f; }
        }

        private static float Scale
        {
            get { return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.5f; }
        }

        internal static string Soft
        {
            get { return WeakTo != null ? WeakTo.Value : "Fire"; }
        }

        internal static string Hard
        {
            get { return Resists != null ? Resists.Value : "Frost"; }
        }

        internal static float BodyScale
        {
            get { return Scale; }
        }

        internal static float ArriveFrom
        {
            // Clamped to 0–90; 22 when no setting is bound.
            get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 22f; }
        }

        internal static string BundleFile
        {
            get { return BundleName; }
        }

        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        // One named piece the bundle carries.
        internal static GameObject Asset(string name)
        {
            return Bundles.Prefab(BundleName, name);
        }

        // The pelt texture from the same bundle the body comes from. Null when the
        // bundle is absent or does not carry it.
        internal static Texture2D Pelt()
        {
            // Both a missing bundle and a LoadAsset that throws give null, so callers need only
            // one null check.
            AssetBundle bundle = Bundles.Open(BundleName);
            if (bundle == null)
            {
                return null;
            }

            try
            {
                return bundle.LoadAsset<Texture2D>("MP_Ulfarr_Pelt");
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void Register()
        {
            // _made is set only after AddCreature succeeds, so every earlier return leaves it
            // false. A binding that has not happened yet also skips the build.
            if (_made || Enabled == null)
            {
                return;
            }

            GameObject model = Model();
            if (model == null)
            {
                Plugin.Log.LogWarning("Ulfarr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            // Clone, never mutate: writing into the cultist itself would change every
            // Fenring Cultist in the game.
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Fenring_Cultist, so Ulfarr is unavailable. Everything else is unaffected.");
                return;
            }

            // The cultist's own renderers are hidden and the model is drawn in their place.
            int hidden = Hide(made);
            // The body sits at the clone's origin with unit local scale, so its size comes only
            // from the root scale set next.
            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;

            // Scale multiplies the whole clone; at the default 1.5, model and cultist frame both
            // stand at 1.5 times size.
            made.transform.localScale = Vector3.one * Scale;

            Character creature = made.GetComponent<Character>();
            if (creature != null)
            {
                creature.m_name = Loc.Token("ulfarr_name");
                creature.m_health = Hp;

                creature.m_faction = Character.Faction.Boss;
                creature.m_boss = true;

                // "" rather than null.
                creature.m_defeatSetGlobalKey = "";

                // Keeps whichever is faster, the cultist's own run speed or 7.5.
                creature.m_runSpeed = Mathf.Max(creature.m_runSpeed, RunSpeed);

                // No stagger.
                creature.m_staggerDamageFactor = 0f;

                // A new struct replaces every modifier the cultist had; only chop and pickaxe are
                // set here and the rest take their default values. BossWeakness.Apply runs later,
                // so this replacement does not undo it.
                creature.m_damageModifiers = new HitData.DamageModifiers
                {
                    m_chop = HitData.DamageModifier.Ignore,
                    m_pickaxe = HitData.DamageModifier.Ignore
                };

                BossScaling.Follow(creature, "Dragon", 4);
                BossFooting.Hold(made, "Dragon", 500f);
            }

            // Arm reads Scale and Hit, so the settings are read at this moment. Loot looks up
            // MP_UlfarrTrophy and MP_CapeUlfarr by prefab name and skips any not yet registered,
            // so whatever registers them has to run before it.
            Arm(made);
            Mind(made);
            UlfarrPrize.Register();
            Loot(made);
            UlfarrPowers.RegisterPack();
            UlfarrPowers.RegisterCold();
            BossOrigin.Add(made);
            // Each component is added only when absent, so the clone never ends up with two of
            // them.
            if (made.GetComponent<UlfarrLife>() == null)
            {
                made.AddComponent<UlfarrLife>();
            }
            if (made.GetComponent<UlfarrPowers>() == null)
            {
                made.AddComponent<UlfarrPowers>();
            }

            BossWeakness.Apply(made, Soft, Hard, "Ulfarr");

            // The clone carries its components and values from the steps above; only the faction
            // is given again through the config.
            CustomCreature creatureEntry = new CustomCreature(made, false, new CreatureConfig
            {
                Faction = Character.Faction.Boss
            });
            // On failure _made stays false and nothing else is undone.
            if (!CreatureManager.Instance.AddCreature(creatureEntry))
            {
                Plugin.Log.LogWarning("Ulfarr could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            Plugin.Log.LogInfo("Ulfarr is ready: built on Fenring_Cultist, " + hidden + " of its own renderers hidden, " +
                Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a claw, standing at " + Scale.ToString("0.00") +
                " of a Fenring's frame, carrying " + (Held.Count == 0 ? "what the game gave the cultist" : string.Join(", ", Held.ToArray())) + ".");
        }

        // Only mesh and skinned-mesh renderers are turned off; lights, particles and
        // the animator are left alone.
        private static int Hide(GameObject made)
        {
            // The true argument includes inactive children. forceRenderingOff stops drawing while
            // the renderers stay in place, so anything that looks them up still finds them.
            int hidden = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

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
            // Without a MonsterAI the cultist's behaviour is left as it was.
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return;
            }

            // Max raises the ranges to at least 40 and 50 but keeps larger values from the
            // cultist.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;

            // He never flees.
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;

            // Fire does not keep him away.
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;

            // Every 12 seconds he circles his target at 7 m for 2.5 seconds.
            ai.m_circleTargetInterval = 12f;
            ai.m_circleTargetDuration = 2.5f;
            ai.m_circleTargetDistance = 7f;
        }

        // A field-by-field copy of an item's shared data, so a cloned attack no longer
        // shares it with the Fenring it came from.
        internal static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            // Copies every instance field by value, so reference fields such as m_attack still
            // point at the original's objects; Mine clones m_attack afterwards for that reason.
            if (from == null)
            {
                return null;
            }

            try
            {
                ItemDrop.ItemData.SharedData mine = new ItemDrop.ItemData.SharedData();
                foreach (System.Reflection.FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (field == null || field.IsStatic || field.IsLiteral)
                    {
                        continue;
                    }

                    field.SetValue(mine, field.GetValue(from));
                }

                return mine;
            }
            catch (Exception e)
            {
                // Any reflection failure returns null, and Mine then leaves that attack out.
                Plugin.Detail("Ulfarr could not copy weapon data: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Searched in this order, so an item on the Hildir cultist wins over one of the same name
        /// on the plain cultist or the Fenring.
        /// </summary>
        private static readonly string[] Armouries = { "Fenring_Cultist_Hildir", "Fenring_Cultist", "Fenring" };
        private static readonly string[] ClawSources = { "Fenring_attack_iceclaw", "Fenring_attack_fireclaw" };
        private static readonly string[] RendSources = { "Fenring_attack_iceclaw_double", "Fenring_attack_fireclaw_double" };
        private static readonly string[] BreathSources = { "Fenring_attack_frost", "Fenring_attack_flames" };
        private static readonly string[] BurstSources = { "Fenring_attack_IceNova" };
        private static readonly string[] HowlSources = { "Fenring_taunt" };

        // What Ulfarr was handed, for the log.
        private static readonly System.Collections.Generic.List<string> Held = new System.Collections.Generic.List<string>();

        // The first source found, either as a prefab of its own or among the default
        // items of one of the Fenring figures.
        private static GameObject Find(string[] sources)
        {
            // For each source in order, a prefab of that name is tried first, then the default
            // items of each armoury; the first source found wins, so the ice claw is taken before
            // the fire claw when both exist.
            foreach (string source in sources)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(source);
                if (prefab != null)
                {
                    return prefab;
                }

                for (int i = 0; i < Armouries.Length; i++)
                {
                    GameObject armoury = PrefabManager.Instance.GetPrefab(Armouries[i]);
                    Humanoid owner = armoury == null ? null : armoury.GetComponent<Humanoid>();
                    GameObject[] items = owner == null ? null : owner.m_defaultItems;
                    if (items == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < items.Length; j++)
                    {
                        if (items[j] != null && items[j].name == source)
                        {
                            return items[j];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Any name not listed, the howl included, gets 0, and Mine then leaves that attack's
        /// cloned damage as it is.
        /// </summary>
        internal static float ShareOf(string name)
        {
            switch (name)
            {
                case ClawName:
                    return ClawShare;
                case RendName:
                    return RendShare;
                case BreathName:
                    return BreathShare;
                case BurstName:
                    return BurstShare;
                default:
                    return 0f;
            }
        }

        // The damage one of his attacks deals: claws slash, with part of it turned to
        // frost when frosted; breath and burst are all frost.
        internal static HitData.DamageTypes Bite(string name, float hit, bool frosted)
        {
            // Example with hit 110: an unfrosted claw is 110 slash; a frosted claw is 71.5 slash
            // and 38.5 frost, since 0.65 + 0.35 keeps the total at 110; a breath is 0.9 × 110 = 99
            // frost. Any other name gets empty damage.
            HitData.DamageTypes bite = new HitData.DamageTypes();
            float share = hit * ShareOf(name);
            if (name == ClawName || name == RendName)
            {
                bite.m_slash = frosted ? share * 0.65f : share;
                bite.m_frost = frosted ? share * FrostShare : 0f;
            }
            else if (name == BreathName || name == BurstName)
            {
                bite.m_frost = share;
            }

            return bite;
        }

        private static GameObject Mine(string name, string[] sources, string what)
        {
            // Null means none of the sources exist, and the attack is left out.
            GameObject source = Find(sources);
            if (source == null)
            {
                Plugin.Log.LogWarning("Ulfarr looked for the game's own " + sources[0] + " to fight with and it is not in this world, so he goes without " + what + ". Everything else is unaffected.");
                return null;
            }

            // A prefab already registered under this name is reused and not cloned or added to the
            // item list again.
            GameObject mine = PrefabManager.Instance.GetPrefab(name);
            if (mine == null)
            {
                mine = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (mine != null && !ItemManager.Instance.AddItem(new CustomItem(mine, false)))
                {
                    Plugin.Log.LogWarning("Ulfarr's own " + name + " could not be added to the game's item list, so the game may not find it when he uses it. He still fights. Everything else is unaffected.");
                }
            }

            if (mine == null)
            {
                Plugin.Log.LogWarning("Ulfarr could not copy " + source.name + ", so he goes without " + what + " rather than changing every Fenring in the world.");
                return null;
            }

            ItemDrop item = mine.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return mine;
            }

            // The drop prefab points at his clone, not the Fenring item it came from.
            item.m_itemData.m_dropPrefab = mine;

            // A clone can still share its data with the original; if so it gets a copy.
            ItemDrop original = source.GetComponent<ItemDrop>();
            // Equal references mean the clone still shares its data with the original, so any
            // change below would reach every Fenring.
            if (original != null && original.m_itemData != null && original.m_itemData.m_shared == item.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData apart = Apart(item.m_itemData.m_shared);
                if (apart == null)
                {
                    Plugin.Log.LogWarning("Ulfarr shares " + source.name + " with the Fenring it came from and a copy could not be made, so he goes without " + what + " rather than changing every Fenring in the world.");
                    return null;
                }

                item.m_itemData.m_shared = apart;
            }

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (shared.m_attack != null)
            {
                // After Apart the attack object is still shared, so it gets its own clone before
                // Reach changes it.
                shared.m_attack = shared.m_attack.Clone();
            }

            // Only attacks with a share get new damage, worked out from the current Hit and
            // without frost.
            if (ShareOf(name) > 0f)
            {
                shared.m_damages = Bite(name, Hit, false);
            }

            Reach(name, shared);
            // Held lists only attacks that made it this far, in the order Arm asks for them.
            Held.Add(what);
            return mine;
        }

        // How far and how often each attack is used, fitted to his size.
        private static void Reach(string name, ItemDrop.ItemData.SharedData mine)
        {
            // Example at scale 1.5: both claws reach max(2.2, 2.4) = 2.4; breath and burst reach 7
            // × max(1, 1.2) = 8.4. At scale 0.5 they stay at 2.2 and 7.
            float scale = Scale;
            Attack attack = mine.m_attack;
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
                // The breath is held back inside 2.5 m and used at most every 11 seconds.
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
                // The howl is used at most once a minute and not from closer than 8 m.
                case HowlName:
                    mine.m_aiAttackInterval = 60f;
                    mine.m_aiAttackRangeMin = 8f;
                    break;
            }

            if (attack != null && (name == ClawName || name == RendName))
            {
                // Only the melee claws have their hit range and ray width grown with size; below
                // scale 1 they keep the Fenring's values.
                attack.m_attackRange *= Mathf.Max(1f, scale);
                attack.m_attackRayWidth *= Mathf.Max(1f, scale);
                attack.m_attackHeight = Mathf.Max(attack.m_attackHeight, RendShare);
            }
        }

        private static void Arm(GameObject made)
        {
            // Cleared so the log lists only this pass's attacks.
            Held.Clear();
            Humanoid humanoid = made.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("Ulfarr has no Humanoid to hand an attack to, so he fights with whatever the cultist was given. Everything else is unaffected.");
                return;
            }

            System.Collections.Generic.List<GameObject> items = new System.Collections.Generic.List<GameObject>();
            // Items are listed rend first, then claw, breath, burst and howl, and only the ones
            // found are kept.
            GameObject rend = Mine(RendName, RendSources, "the double claw");
            GameObject claw = Mine(ClawName, ClawSources, "the claw");
            GameObject breath = Mine(BreathName, BreathSources, "the frost breath");
            GameObject burst = Mine(BurstName, BurstSources, "the frost burst");
            GameObject howl = Mine(HowlName, HowlSources, "the howl");
            foreach (GameObject item in new[] { rend, claw, breath, burst, howl })
            {
                if (item != null)
                {
                    items.Add(item);
                }
            }

            // With neither claw found, the default items are not replaced and the cultist keeps
            // its own gear, even if other attacks were cloned.
            if (claw == null && rend == null)
            {
                Plugin.Log.LogWarning("Ulfarr found neither of the Fenring's claws to build his own on, so he fights with what the cultist carries, fire and all. Everything else is unaffected.");
                return;
            }

            // Emptying the random weapons and sets leaves the listed attacks as his only gear.
            humanoid.m_defaultItems = items.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
        }

        // What he drops when he falls, off Valheim's own prefab names.
        private static readonly string[] Drops = { "Silver", "WolfPelt", "WolfFang", "FreezeGland", "TrophyFenring", "TrophyUlv" };
        /// <summary>
        /// Matched to Drops by index; it must stay the same length and order.
        /// </summary>
        private static readonly int[] DropCounts = { 4, 8, 8, 8, 1, 1 };

        private static void Loot(GameObject made)
        {
            // A CharacterDrop is added when the clone has none, so assigning m_drops below always
            // has a target.
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop == null)
            {
                drop = made.AddComponent<CharacterDrop>();
            }

            // His own trophy and cape, once per player at certainty.
            System.Collections.Generic.List<CharacterDrop.Drop> drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
            // Every kill drops these once per player, with no level multiplier.
            string[] custom = { "MP_UlfarrTrophy", "MP_CapeUlfarr" };
            for (int c = 0; c < custom.Length; c++)
            {
                GameObject piece = PrefabManager.Instance.GetPrefab(custom[c]);
                if (piece == null)
                {
                    continue;
                }

                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = piece,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = 1f,
                    m_onePerPlayer = true,
                    m_levelMultiplier = false
                });
            }

            // Each entry drops a fixed amount at certainty; a missing prefab is logged and
            // skipped, so the others still drop.
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(Drops[i]);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Ulfarr was to leave " + Drops[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                    continue;
                }

                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = DropCounts[i],
                    m_amountMax = DropCounts[i],
                    m_chance = 1f,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false
                });
            }

            // The list replaces every drop the cultist had.
            drop.m_drops = drops;
            Plugin.Detail("Ulfarr leaves " + drops.Count + " kinds of reward where he falls.");
        }

        // Whether a character is this boss, by the cloned prefab's name.
        internal static bool Is(Character character)
        {
            // The prefab name is what is checked, so ordinary Fenring Cultists never match.
            return character != null && Utils.GetPrefabName(character.gameObject) == PrefabName;
        }

        // The first living Ulfarr within reach of a point.
        internal static Character Standing(Vector3 near, float reach)
        {
            // The distance ignores height, and the first match in list order is returned, not the
            // nearest.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !Is(character))
                {
                    continue;
                }

                // With reach 0 only a boss at exactly the same horizontal spot matches.
                if (Utils.DistanceXZ(character.transform.position, near) <= reach)
                {
                    return character;
                }
            }

            return null;
        }

        internal static BossProfile Profile()
        {
            // Live, SecondAt and ThirdAt are delegates, so each read gets the current setting
            // instead of the value when the profile was made.
            return new BossProfile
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
                Tint = new Color(0.5f, 0.8f, 1f, 1f),
                Flash = new Color(0.8f, 0.92f, 1f, 1f),
                Arena = 32f,
                ArenaFx = new[] { "vfx_frostarrow_hit", "fx_iceshard_hit" },
                IntroFx = new[] { "sfx_fenring_howl", "fx_fenring_icenova", "vfx_BombBlob_explode_frost" },
                LookHeight = 3.4f,
                ShotDistance = 9f,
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
                        Radius = 3.5f,
                        Frost = BurstShare,
                        Blunt = 0.4f,
                        Push = 70f,
                        Shake = RendShare
                    },
                    new BossStrike
                    {
                        Body = "",
                        Fall = 0.2f,
                        Hit = new[] { "fx_fenring_icenova", "vfx_frostarrow_hit", "fx_iceshard_hit" },
                        Radius = 3f,
                        Frost = ClawShare,
                        Push = 30f,
                        Shake = 0.8f
                    }
                },
                Waves = 4,
                WaveGap = 1.1f,
                Scatter = 5,
                SuperHit = 50f,
                AmbientFrom = "vfx_Freezing|vfx_Frost",
                AmbientA = new Color(0.55f, 0.8f, 1f, 1f),
                AmbientB = new Color(BreathShare, 0.96f, 1f, 1f),
                AmbientStage = 2,
                AmbientRadius = 2.4f,
                AmbientHeight = 2.4f,
                DeathFx = new[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost", "vfx_fenring_death" }
            };
        }

        /// <summary>
        /// Set only at the end of Register, after the creature has been added.
        /// </summary>
        private static bool _made;

        /// <summary>
        /// Raises the boss in front of the local player and reports what happened.
        /// </summary>
        internal static System.Collections.Generic.List<string> Summon()
        {
            // Each failure adds one explaining line and returns at once, so the caller always gets
            // at least one line.
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            if (!On)
            {
                lines.Add("Ulfarr is off. Turn the Ulfarr boss setting on and load a world again.");
                return lines;
            }

            // The lookup goes through ZNetScene, so a boss that Register could not add is reported
            // here.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                lines.Add("Ulfarr is not in this world's prefab list. The log says why he could not be built.");
                return lines;
            }

            Player me = Player.m_localPlayer;
            if (me == null)
            {
                lines.Add("There is nobody here to put him in front of.");
                return lines;
            }

            // 14 m ahead of the player, raised to the ground height there, so he does not appear
            // below the terrain.
            Vector3 spot = me.transform.position + me.transform.forward * 14f;
            if (ZoneSystem.instance != null)
            {
                spot.y = Mathf.Max(spot.y, ZoneSystem.instance.GetGroundHeight(spot));
            }

            // The rotation is the reverse of the player's facing, so he rises looking back at the
            // player.
            GameObject raised = BossOrigin.Raise(prefab, spot, Quaternion.LookRotation(-me.transform.forward));
            if (raised == null)
            {
                lines.Add("He would not rise.");
                return lines;
            }

            Character creature = raised.GetComponent<Character>();
            // The distance is measured from the raised spot, so it can read more than 14; with
            // ground 3 m above the player it is √(196 + 9) ≈ 14.3, shown as 14.
            lines.Add("Ulfarr the Unfed rises " + Mathf.RoundToInt(Vector3.Distance(spot, me.transform.position)) + " m away with " +
                (creature != null ? Mathf.RoundToInt(creature.GetMaxHealth()).ToString() : "unknown") + " health.");
            lines.Add("He hunts, he hits, and he can be killed. cysara ulfarr clear takes every one of him near you away, his pack with him.");
            return lines;
        }
    }
}
