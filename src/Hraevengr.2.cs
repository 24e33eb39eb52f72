/*
 * Builds a boss creature by cloning the game's Charred_Mage prefab, hiding its own meshes and fire
 * glows, and parenting a bundled model underneath as the visible body. Register does the one-time
 * build: it sets health, faction and damage modifiers, arms the clone with renamed copies of
 * Charred attack items whose damage comes from Bite and whose reach comes from Reach, swaps its
 * ash death for a timed ragdoll with cold effects, fills its loot and adds it through Jotunn's
 * CreatureManager. The Synced settings are read through clamped properties with fallbacks, so
 * derived values stay in range even before they are bound. The static Held list is shared state,
 * filled while arming and read by the final log line.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The frost boss: a Charred warlock's frame wearing his own body, armed with glaive blows and a frost bolt.
    /// </summary>
    internal static class Hraevengr
    {
        /// <summary>
        /// Names under which the clone and its ragdoll are registered; Is and Summon look the boss
        /// up by PrefabName.
        /// </summary>
        internal const string PrefabName = "MP_Hraevengr";
        internal const string BodyName = "HraevengrBody";
        internal const string RagdollName = "MP_Hraevengr_ragdoll";
        internal const string Unlock = "defeated_dragon";
        /// <summary>
        /// These three names double as keys for ShareOf, Bite and Reach, so renaming one changes
        /// which branch it falls into.
        /// </summary>
        internal const string SwingName = "MP_Hraevengr_Swing";
        internal const string ThrustName = "MP_Hraevengr_Thrust";
        internal const string BoltName = "MP_Hraevengr_Bolt";
        /// <summary>
        /// Multipliers on Hit for each attack: with Hit at its 110 fallback, a swing is worth 110,
        /// a thrust 121 and a bolt 88.
        /// </summary>
        internal const float SwingShare = 1f;
        internal const float ThrustShare = 1.1f;
        internal const float BoltShare = 0.8f;
        /// <summary>
        /// Fraction of a frosted melee blow that becomes frost; Bite keeps 0.65 as physical, so the
        /// two parts add back up to the full share.
        /// </summary>
        internal const float FrostShare = 0.35f;
        private const string BundleName = "cysara_hraevengr.bundle";
        private const string BundleAsset = "MP_Hraevengr";
        private const string BaseCreature = "Charred_Mage";
        private const string BoltProjectile = "DvergerStaffIce_projectile";
        private const float RunSpeed = 6.5f;
        private const string BorrowedRagdoll = "Charred_Melee_Ragdoll";
        /// <summary>
        /// Seconds the ragdoll lasts; Laid writes it into Ragdoll.m_ttl and Corpse quotes it in its
        /// log line.
        /// </summary>
        internal const float CorpseLasts = 12f;

        /// <summary>
        /// While any of these is still null, the matching property below returns a built-in value
        /// instead of failing.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;

        /// <summary>
        /// Set only after the creature has been added, so Register returns early on every call
        /// after a success.
        /// </summary>
        private static bool _made;

        internal static bool On
        {
            // False while Enabled is unbound; otherwise the boss counts as on when either its own
            // setting or Bosses.Everyone is true.
            get { return Enabled != null && (Enabled.Value || Bosses.Everyone); }
        }

        private static float Hp
        {
            // Clamped to 10..200000, so a bad setting cannot give zero or extreme health; 15000
            // while unbound.
            get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 15000f; }
        }

        internal static float Hit
        {
            // Base damage per blow, clamped to 1..2000 with 110 as the fallback; Bite multiplies
            // it by each attack's share.
            get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 110f; }
        }

        private static float Scale
        {
            // Whole-clone scale, clamped to 0.5..3 with 1.5 as the fallback; Register applies it
            // to the clone's root, and Reach uses it to stretch melee range.
            get { return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.5f; }
        }

        internal static string Soft
        {
            // Damage type names handed to BossWeakness.Apply as the weakness and resistance;
            // unlike the numeric settings, they pass through unchecked.
            get { return WeakTo != null ? WeakTo.Value : "Spirit"; }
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
            // Clamped to 0..90 with 20 as the fallback.
            get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 20f; }
        }

        internal static string BundleFile
        {
            get { return BundleName; }
        }

        /// <summary>
        /// Both loaders read from the same bundle; Register uses Asset to check for the wing
        /// models.
        /// </summary>
        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        internal static GameObject Asset(string name)
        {
            return Bundles.Prefab(BundleName, name);
        }

        /// <summary>
        /// Loads the texture straight from the bundle; a missing bundle or any exception from
        /// LoadAsset gives null, so callers must handle null.
        /// </summary>
        internal static Texture2D Feather()
        {
            AssetBundle bundle = Bundles.Open(BundleName);
            if (bundle == null) return null;
            try
            {
                return bundle.LoadAsset<Texture2D>("MP_Hraevengr_Feather");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One-time build of the boss prefab. Each early return logs a warning and leaves _made
        /// false; _made is set only after CreatureManager accepts the creature.
        /// </summary>
        internal static void Register()
        {
            if (_made || Enabled == null) return;

            // The bundled model is checked before cloning, so a build without the asset never
            // creates a clone.
            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("Hraevengr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Charred_Mage, so Hraevengr is unavailable. Everything else is unaffected.");
                return;
            }

            // Hide and Dim run before the bundled body is parented in at the next step, so they
            // only touch the Charred's own renderers, glow objects and lights, never the new
            // model's.
            int hidden = Hide(made);
            int dimmed = Dim(made);

            // The body sits at the clone's origin with unit local scale, so its size comes only
            // from the root scale set just after; at Scale 1.5 the model shows at 1.5 times its
            // bundled size.
            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            made.transform.localScale = Vector3.one * Scale;

            // Without a Character component these stats are skipped, but the rest of the build
            // still runs.
            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("hraevengr_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                character.m_defeatSetGlobalKey = "";
                // Max keeps the base creature's run speed when it is already faster than 6.5.
                character.m_runSpeed = Mathf.Max(character.m_runSpeed, RunSpeed);
                character.m_staggerDamageFactor = 0f;
                // A default struct leaves every other modifier at the enum's zero value; only chop
                // and pickaxe are set, to Ignore.
                HitData.DamageModifiers modifiers = default(HitData.DamageModifiers);
                modifiers.m_chop = HitData.DamageModifier.Ignore;
                modifiers.m_pickaxe = HitData.DamageModifier.Ignore;
                character.m_damageModifiers = modifiers;
                BossScaling.Follow(character, "Dragon", 4);
                BossFooting.Hold(made, "Dragon", 500f);
            }

            // Counts the two wing assets in the bundle; the total only decides whether to warn,
            // and the build goes on either way.
            int wings = (Asset("MP_HraevengrWingL") != null ? 1 : 0) + (Asset("MP_HraevengrWingR") != null ? 1 : 0);
            if (wings < 2)
            {
                Plugin.Log.LogWarning("Hraevengr's bundle is missing a wing, so he fights without them. Everything else is unaffected.");
            }

            // Arm clears and refills Held before the log line below reads it; Corpse gets the
            // character fetched above, or null when there is none.
            Arm(made);
            Mind(made);
            Corpse(character);
            HraevengrPrize.Register();
            Loot(made);
            HraevengrPowers.RegisterHost();
            HraevengrPowers.RegisterCold();
            HraevengrGift.Register();
            BossOrigin.Add(made);

            // Components are added only when absent, so a base prefab that already carries them
            // gets no duplicates.
            if (made.GetComponent<HraevengrLife>() == null) made.AddComponent<HraevengrLife>();
            if (made.GetComponent<HraevengrPowers>() == null) made.AddComponent<HraevengrPowers>();

            BossWeakness.Apply(made, Soft, Hard, "Hraevengr");

            // Only a successful AddCreature marks the build as done; on failure _made stays false.
            CustomCreature creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Hraevengr could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            // Lists the attack descriptions in Held; when Held is empty, the message falls back to
            // the warlock's own gear.
            Plugin.Log.LogInfo("Hraevengr is ready: built on Charred_Mage, " + hidden + " of its own renderers hidden and " + dimmed
                + " of its fire glows put out, " + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit)
                + " damage a swing, standing at " + Scale.ToString("0.00") + " of a Charred's frame, carrying "
                + (Held.Count == 0 ? "what the game gave the warlock" : string.Join(", ", Held.ToArray())) + ".");
        }

        /// <summary>
        /// Counts and suppresses only MeshRenderer and SkinnedMeshRenderer components, including
        /// those on inactive children; other renderer kinds are left alone. forceRenderingOff hides
        /// them without disabling the components.
        /// </summary>
        private static int Hide(GameObject made)
        {
            int count = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    renderer.forceRenderingOff = true;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Makes two passes. The first deactivates active children whose names are in HostGlow. The
        /// second disables every still-enabled Light, including lights under objects the first pass
        /// just deactivated. Only actual switches are counted, so a second run over the same clone
        /// returns 0.
        /// </summary>
        private static int Dim(GameObject made)
        {
            int count = 0;
            foreach (Transform child in made.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && Array.IndexOf(HostGlow, child.name) >= 0 && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    count++;
                }
            }
            foreach (Light light in made.GetComponentsInChildren<Light>(true))
            {
                if (light != null && light.enabled)
                {
                    light.enabled = false;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Raises alert and view ranges to at least 40 and 50 without lowering larger base values,
        /// turns off the flee and fire-avoidance flags, and sets the circling interval, duration
        /// and distance to 10, 2 and 8.
        /// </summary>
        private static void Mind(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null) return;
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
            ai.m_circleTargetInterval = 10f;
            ai.m_circleTargetDuration = 2f;
            ai.m_circleTargetDistance = 8f;
        }

        /// <summary>
        /// Tries each source name in turn: first as a registered prefab, then among the default
        /// items of each Charred in Armouries. The first source with any hit wins, so earlier names
        /// take priority; returns null when no source is found anywhere.
        /// </summary>
        private static GameObject Find(string[] sources)
        {
            foreach (string source in sources)
            {
                GameObject found = PrefabManager.Instance.GetPrefab(source);
                if (found != null) return found;

                for (int i = 0; i < Armouries.Length; i++)
                {
                    GameObject armoury = PrefabManager.Instance.GetPrefab(Armouries[i]);
                    Humanoid humanoid = armoury == null ? null : armoury.GetComponent<Humanoid>();
                    GameObject[] items = humanoid == null ? null : humanoid.m_defaultItems;
                    if (items == null) continue;
                    for (int j = 0; j < items.Length; j++)
                    {
                        if (items[j] != null && items[j].name == source) return items[j];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unknown names give 0, which makes Bite return all-zero damage.
        /// </summary>
        internal static float ShareOf(string name)
        {
            switch (name)
            {
                case SwingName: return SwingShare;
                case ThrustName: return ThrustShare;
                case BoltName: return BoltShare;
                default: return 0f;
            }
        }

        /// <summary>
        /// Splits hit times the attack's share into damage types. With hit 110, a swing gives 110
        /// slash, or 71.5 slash and 38.5 frost when frosted. A thrust gives 121 pierce, or 78.65
        /// pierce and 42.35 frost. A bolt gives 88, split into 66 frost and 22 spirit, whatever
        /// frosted says.
        /// </summary>
        internal static HitData.DamageTypes Bite(string name, float hit, bool frosted)
        {
            HitData.DamageTypes damage = default(HitData.DamageTypes);
            float share = hit * ShareOf(name);
            float physical = frosted ? share * 0.65f : share;
            float frost = frosted ? share * FrostShare : 0f;
            switch (name)
            {
                case SwingName:
                    damage.m_slash = physical;
                    damage.m_frost = frost;
                    break;
                case ThrustName:
                    damage.m_pierce = physical;
                    damage.m_frost = frost;
                    break;
                case BoltName:
                    damage.m_frost = share * 0.75f;
                    damage.m_spirit = share * 0.25f;
                    break;
            }
            return damage;
        }

        /// <summary>
        /// Builds one of the boss's attack items from a Charred original and returns it, or null
        /// when he goes without. The copy is cloned and registered once under name and reused on
        /// later calls. Its shared data is separated from the original's before any edit, so the
        /// base items keep their own damage and reach.
        /// </summary>
        private static GameObject Mine(string name, string[] sources, string what)
        {
            GameObject original = Find(sources);
            if (original == null)
            {
                // sources[0] is named in the warning, so each source array must hold at least one
                // entry.
                Plugin.Log.LogWarning("Hraevengr looked for the game's own " + sources[0] + " to fight with and it is not in this world, so he goes without " + what + ". Everything else is unaffected.");
                return null;
            }

            // Reuses an item already registered under this name instead of cloning again.
            GameObject copy = PrefabManager.Instance.GetPrefab(name);
            if (copy == null)
            {
                copy = PrefabManager.Instance.CreateClonedPrefab(name, original);
                // A failed AddItem only warns; the clone is still used.
                if (copy != null && !ItemManager.Instance.AddItem(new CustomItem(copy, false)))
                {
                    Plugin.Log.LogWarning("Hraevengr's own " + name + " could not be added to the game's item list, so the game may not find it when he uses it. He still fights. Everything else is unaffected.");
                }
            }
            if (copy == null)
            {
                Plugin.Log.LogWarning("Hraevengr could not copy " + original.name + ", so he goes without " + what + " rather than changing every Charred in the world.");
                return null;
            }

            // Hides what the item would show under its attach child.
            Unseen(copy);

            ItemDrop drop = copy.GetComponent<ItemDrop>();
            // Items without complete ItemDrop data are returned as they are, with no damage or
            // reach changes and no entry in Held.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return copy;

            // Points the item's drop prefab at the copy itself rather than at the original.
            drop.m_itemData.m_dropPrefab = copy;

            ItemDrop originalDrop = original.GetComponent<ItemDrop>();
            // This is a reference comparison. If the copy still holds the very same SharedData
            // object as the original, editing it would change the original too, so it is swapped
            // for what Ulfarr.Apart returns. A null from Apart abandons this attack.
            if (originalDrop != null && originalDrop.m_itemData != null && originalDrop.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData apart = Ulfarr.Apart(drop.m_itemData.m_shared);
                if (apart == null)
                {
                    Plugin.Log.LogWarning("Hraevengr shares " + original.name + " with the Charred it came from and a copy could not be made, so he goes without " + what + " rather than changing every Charred in the world.");
                    return null;
                }
                drop.m_itemData.m_shared = apart;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // The Attack is cloned before Reach scales its range and width, so the change lands
            // only on this copy's Attack.
            if (shared.m_attack != null) shared.m_attack = shared.m_attack.Clone();
            // Damage is set unfrosted here, so swing and thrust start as pure slash and pierce,
            // while a bolt is frost and spirit regardless.
            shared.m_damages = Bite(name, Hit, false);
            Reach(name, shared);
            // Held gets the description only once the item is fully set up.
            Held.Add(what);
            return copy;
        }

        /// <summary>
        /// Disables renderers, particle emission and lights under the item's attach child,
        /// including inactive ones; an item without an attach child is left as it is.
        /// </summary>
        private static void Unseen(GameObject copy)
        {
            Transform attach = copy.transform.Find("attach");
            if (attach == null) return;
            foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (ParticleSystem particles in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
            }
            foreach (Light light in attach.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
        }

        /// <summary>
        /// Sets the AI's use ranges per attack, then adjusts the cloned Attack. Melee AI range
        /// grows with Scale but never drops below a floor: at Scale 1.5 a swing reaches max(2.4,
        /// 2.55) = 2.55 and a thrust max(2.6, 2.85) = 2.85; at 1.0 the floors 2.4 and 2.6 apply.
        /// </summary>
        private static void Reach(string name, ItemDrop.ItemData.SharedData mine)
        {
            float scale = Scale;
            Attack attack = mine.m_attack;
            switch (name)
            {
                case SwingName:
                    mine.m_aiAttackRange = Mathf.Max(2.4f, 1.7f * scale);
                    mine.m_aiAttackInterval = 2.5f;
                    mine.m_aiAttackMaxAngle = 35f;
                    break;
                case ThrustName:
                    mine.m_aiAttackRange = Mathf.Max(2.6f, 1.9f * scale);
                    mine.m_aiAttackInterval = 6f;
                    mine.m_aiAttackMaxAngle = 25f;
                    break;
                case BoltName:
                    mine.m_aiAttackRange = 22f;
                    mine.m_aiAttackRangeMin = 6f;
                    mine.m_aiAttackInterval = 7f;
                    mine.m_aiMaxHealthPercentage = 1f;
                    break;
            }
            if (attack == null) return;

            if (name == SwingName || name == ThrustName)
            {
                // Hit range and ray width grow with the body but never shrink: at Scale 0.5 they
                // stay as cloned, and at 1.5 they grow by half.
                attack.m_attackRange *= Mathf.Max(1f, scale);
                attack.m_attackRayWidth *= Mathf.Max(1f, scale);
                attack.m_attackHeight = Mathf.Max(attack.m_attackHeight, 1.6f);
            }
            if (name == BoltName)
            {
                // Without the ice projectile, the bolt keeps whatever projectile the cloned attack
                // had, and only its speed and height are raised.
                GameObject projectile = PrefabManager.Instance.GetPrefab(BoltProjectile);
                if (projectile != null)
                {
                    attack.m_attackProjectile = projectile;
                }
                else
                {
                    Plugin.Log.LogWarning("Hraevengr found no DvergerStaffIce_projectile for his frost bolt, so it flies as the warlock's own fire. Everything else is unaffected.");
                }
                // Max raises the speeds to at least 26 and 24 without lowering faster values.
                attack.m_projectileVel = Mathf.Max(attack.m_projectileVel, 26f);
                attack.m_projectileVelMin = Mathf.Max(attack.m_projectileVelMin, 24f);
                attack.m_attackHeight = Mathf.Max(attack.m_attackHeight, 2.2f);
            }
        }

        /// <summary>
        /// Replaces the Humanoid's default items with the copies Mine returns and empties every
        /// random weapon, set, shield and armour list, so none of the Charred's other gear is mixed
        /// in. Held is cleared first, so it describes only the latest attempt.
        /// </summary>
        private static void Arm(GameObject made)
        {
            Held.Clear();
            Humanoid humanoid = made.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("Hraevengr has no Humanoid to hand an attack to, so he fights with whatever the warlock was given. Everything else is unaffected.");
                return;
            }

            List<GameObject> items = new List<GameObject>();
            GameObject swing = Mine(SwingName, SwingSources, "the glaive swing");
            GameObject thrust = Mine(ThrustName, ThrustSources, "the glaive thrust");
            GameObject bolt = Mine(BoltName, BoltSources, "the frost bolt");
            foreach (GameObject item in new GameObject[] { swing, thrust, bolt })
            {
                if (item != null) items.Add(item);
            }

            // The bolt alone is not enough: unless at least one melee copy exists, the default
            // items are left as they were, even if the bolt copy was made.
            if (swing == null && thrust == null)
            {
                Plugin.Log.LogWarning("Hraevengr found neither of the Charred's greatsword blows to build his own on, so he fights with what the warlock carries. Everything else is unaffected.");
                return;
            }

            humanoid.m_defaultItems = items.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
        }

        /// <summary>
        /// Rebuilds the death effects. Charred ash named in FireDeath is dropped and counted,
        /// effects without a Ragdoll are kept unchanged, and each ragdoll effect is replaced by the
        /// boss's own ragdoll from Laid. ColdDeath effects are then appended.
        /// </summary>
        private static void Corpse(Character character)
        {
            EffectList effects = character != null ? character.m_deathEffects : null;
            if (effects == null || effects.m_effectPrefabs == null) return;

            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            int bodies = 0;
            int ash = 0;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
            {
                if (effect == null || effect.m_prefab == null) continue;

                if (Array.IndexOf(FireDeath, effect.m_prefab.name) >= 0)
                {
                    ash++;
                }
                else if (effect.m_prefab.GetComponent<Ragdoll>() == null)
                {
                    kept.Add(effect);
                }
                else
                {
                    GameObject laid = Laid(effect.m_prefab);
                    if (laid == null) continue;
                    // The listed settings of the original entry are carried over, so only the
                    // prefab differs.
                    kept.Add(new EffectList.EffectData
                    {
                        m_prefab = laid,
                        m_enabled = effect.m_enabled,
                        m_variant = effect.m_variant,
                        m_attach = effect.m_attach,
                        m_follow = effect.m_follow,
                        m_inheritParentRotation = effect.m_inheritParentRotation,
                        m_inheritParentScale = effect.m_inheritParentScale,
                        m_multiplyParentVisualScale = effect.m_multiplyParentVisualScale,
                        m_randomRotation = effect.m_randomRotation,
                        m_scale = effect.m_scale,
                        m_childTransform = effect.m_childTransform
                    });
                    bodies++;
                }
            }

            // When the base creature had no usable ragdoll effect, a Charred_Melee ragdoll is
            // borrowed as the source for Laid.
            if (bodies == 0)
            {
                GameObject borrowed = PrefabManager.Instance.GetPrefab(BorrowedRagdoll);
                GameObject laid = borrowed != null ? Laid(borrowed) : null;
                if (laid != null)
                {
                    kept.Add(new EffectList.EffectData { m_prefab = laid });
                    bodies++;
                }
            }

            int cold = Effects(ColdDeath, kept);
            // A fresh EffectList is assigned instead of editing the old array in place.
            character.m_deathEffects = new EffectList { m_effectPrefabs = kept.ToArray() };

            // With no body, the cold effects are still in place; only the detail log is skipped.
            if (bodies == 0)
            {
                Plugin.Log.LogWarning("Hraevengr found no Charred_Melee_Ragdoll to fall as, so he leaves no body when he falls. Everything else is unaffected.");
                return;
            }

            Plugin.Detail("Hraevengr falls as his own body and lies " + Mathf.RoundToInt(CorpseLasts)
                + " s before the frost takes it, with " + cold + " cold death effect(s) in place of " + ash + " of the Charred's ash.");
        }

        /// <summary>
        /// Returns the single ragdoll prefab named RagdollName. The first call clones it from the
        /// given source and registers it; later calls reuse that prefab whatever from is passed.
        /// Each call reapplies the ttl, the no-drop flag and the fade effects.
        /// </summary>
        private static GameObject Laid(GameObject from)
        {
            GameObject ragdoll = PrefabManager.Instance.GetPrefab(RagdollName);
            if (ragdoll == null)
            {
                ragdoll = PrefabManager.Instance.CreateClonedPrefab(RagdollName, from);
                if (ragdoll == null) return null;
                ragdoll.AddComponent<HraevengrDeath>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(ragdoll, false));
            }
            // Also covers a reused prefab, so the component is present however the ragdoll was
            // obtained.
            if (ragdoll.GetComponent<HraevengrDeath>() == null) ragdoll.AddComponent<HraevengrDeath>();

            Ragdoll body = ragdoll.GetComponent<Ragdoll>();
            if (body != null)
            {
                body.m_ttl = CorpseLasts;
                body.m_dropItems = false;
                List<EffectList.EffectData> fade = new List<EffectList.EffectData>();
                Effects(ColdFade, fade);
                // The removal effect is replaced only when at least one ColdFade prefab exists;
                // otherwise the cloned ragdoll keeps its own.
                if (fade.Count > 0) body.m_removeEffect = new EffectList { m_effectPrefabs = fade.ToArray() };
            }
            return ragdoll;
        }

        /// <summary>
        /// Appends one plain entry per name that resolves to a prefab, in array order, skipping
        /// missing ones, and returns how many were added.
        /// </summary>
        private static int Effects(string[] names, List<EffectList.EffectData> into)
        {
            int count = 0;
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;
                into.Add(new EffectList.EffectData { m_prefab = prefab });
                count++;
            }
            return count;
        }

        /// <summary>
        /// Replaces the whole drop list. The trophy and cape come first, one per player and only if
        /// registered; then each entry of Drops follows with the matching count from DropCounts. A
        /// missing trophy or cape is skipped silently, while a missing material logs a warning.
        /// </summary>
        private static void Loot(GameObject made)
        {
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop == null) drop = made.AddComponent<CharacterDrop>();

            List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
            foreach (string name in new string[] { "MP_HraevengrTrophy", "MP_CapeHraevengr" })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) continue;
                drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });
            }
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(Drops[i]);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Hraevengr was to leave " + Drops[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                }
                else
                {
                    // Drops and DropCounts are parallel by index, so both arrays must keep the
                    // same length and order; with m_levelMultiplier false, counts stay fixed, for
                    // example always 10 Feathers.
                    drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = DropCounts[i], m_amountMax = DropCounts[i], m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false });
                }
            }
            drop.m_drops = drops;
            Plugin.Detail("Hraevengr leaves " + drops.Count + " kinds of reward where he falls.");
        }

        /// <summary>
        /// Matches on the instance's prefab name, so any spawned copy of this prefab counts.
        /// </summary>
        internal static bool Is(Character character)
        {
            return character != null && Utils.GetPrefabName(character.gameObject) == PrefabName;
        }

        /// <summary>
        /// Returns the first living boss whose horizontal distance to near is within reach; height
        /// is ignored, and iteration order decides which one when several qualify.
        /// </summary>
        internal static Character Standing(Vector3 near, float reach)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != null && !character.IsDead() && Is(character) && Utils.DistanceXZ(character.transform.position, near) <= reach)
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new BossProfile on each call. Live, SecondAt and ThirdAt are lambdas, so they
        /// read On and the HraevengrPowers thresholds when evaluated, not when the profile is made.
        /// </summary>
        internal static BossProfile Profile()
        {
            BossProfile profile = new BossProfile();
            profile.Id = "hraevengr";
            profile.Prefab = PrefabName;
            profile.Live = () => On;
            profile.PhaseKey = "MP_HraevengrPhase";
            profile.SecondAt = () => HraevengrPowers.SecondAt;
            profile.ThirdAt = () => HraevengrPowers.ThirdAt;
            profile.NameKey = "hraevengr_name";
            profile.EpithetKey = "director_hraevengr_epithet";
            profile.StageTwoKey = "director_hraevengr_stage_two";
            profile.StageThreeKey = "director_hraevengr_stage_three";
            profile.SuperKey = "director_hraevengr_super";
            profile.LastKey = "director_hraevengr_last";
            profile.Music = "boss_moder";
            profile.Tint = new Color(0.35f, 0.55f, 1f, 1f);
            profile.Flash = new Color(0.7f, 0.82f, 1f, 1f);
            profile.Arena = 34f;
            profile.ArenaFx = new string[] { "vfx_frostarrow_hit", "vfx_ghost_hit" };
            profile.IntroFx = new string[] { "sfx_raven_kaw", "fx_fenring_icenova", "vfx_BombBlob_explode_frost" };
            profile.LookHeight = 3.6f;
            profile.ShotDistance = 10f;
            profile.RoarTrigger = "taunt";
            profile.RoarFx = new string[] { "sfx_wraith_alerted", "fx_fenring_icenova" };
            profile.ShockFx = new string[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost" };
            profile.ShockRadius = 11f;
            profile.ShockPush = 110f;
            profile.StageVolley = new int[] { 0, 0, 0, 5 };
            profile.VolleyStrike = 1;
            profile.ChannelTrigger = "taunt";
            profile.ChannelFx = new string[] { "sfx_wraith_alerted", "fx_fenring_icenova", "vfx_Freezing" };
            profile.SkyEnv = "SnowStorm";
            profile.DomainEnv = "Snow|Twilight_Snow";
            profile.SuperRingFx = new string[] { "vfx_frostarrow_hit" };
            profile.Strikes = new BossStrike[]
            {
                new BossStrike
                {
                    Body = "",
                    Fall = 0.2f,
                    Hit = new string[] { "fx_iceshard_hit", "vfx_BombBlob_explode_frost", "vfx_RockDestroyed_large" },
                    Radius = 3.5f,
                    Frost = 0.6f,
                    Spirit = 0.4f,
                    Push = 70f,
                    Shake = 1.2f
                },
                new BossStrike
                {
                    Body = "",
                    Fall = 0.2f,
                    Hit = new string[] { "fx_fenring_icenova", "vfx_ghost_hit", "fx_iceshard_hit" },
                    Radius = 3f,
                    Frost = 0.7f,
                    Spirit = 0.3f,
                    Push = 30f,
                    Shake = 0.8f
                }
            };
            profile.Waves = 4;
            profile.WaveGap = 1.1f;
            profile.Scatter = 5;
            profile.SuperHit = 50f;
            profile.AmbientFrom = "vfx_Freezing|vfx_Frost";
            profile.AmbientA = new Color(0.35f, 0.55f, 1f, 1f);
            profile.AmbientB = new Color(0.08f, 0.1f, 0.2f, 1f);
            profile.AmbientStage = 2;
            profile.AmbientRadius = 2.4f;
            profile.AmbientHeight = 2.6f;
            profile.DeathFx = new string[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost", "vfx_ghost_death" };
            return profile;
        }

        /// <summary>
        /// Returns chat lines rather than throwing. Each failed check adds one localized message
        /// and stops, in this order: disabled, prefab missing from ZNetScene, no local player,
        /// raise failed.
        /// </summary>
        internal static List<string> Summon()
        {
            List<string> lines = new List<string>();
            if (!On)
            {
                lines.Add(Loc.T("hraevengr_cmd_off"));
                return lines;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                lines.Add(Loc.T("hraevengr_cmd_missing"));
                return lines;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                lines.Add(Loc.T("hraevengr_cmd_nobody"));
                return lines;
            }

            // Spawns 14 m ahead of the player and lifts the point to ground height when it would
            // be below it; the boss is turned to face back toward the player.
            Vector3 at = player.transform.position + player.transform.forward * 14f;
            if (ZoneSystem.instance != null)
            {
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            }

            GameObject raised = BossOrigin.Raise(prefab, at, Quaternion.LookRotation(-player.transform.forward));
            if (raised == null)
            {
                lines.Add(Loc.T("hraevengr_cmd_norise"));
                return lines;
            }

            HraevengrPowers.Say(1, at, 0f);
            Character character = raised.GetComponent<Character>();
            // The reported distance is measured from the possibly raised spawn point, so it can
            // exceed 14 on a slope; max health reads 0 when the raised object lacks a Character.
            lines.Add(Loc.T("hraevengr_cmd_stands",
                Mathf.RoundToInt(Vector3.Distance(at, player.transform.position)),
                character != null ? Mathf.RoundToInt(character.GetMaxHealth()) : 0));
            lines.Add(Loc.T("hraevengr_cmd_clearhint"));
            return lines;
        }

        /// <summary>
        /// Effect prefab names: FireDeath is removed from the base death effects, ColdDeath is
        /// added to them, and ColdFade plays when the ragdoll is removed.
        /// </summary>
        internal static readonly string[] FireDeath = new string[] { "fx_charred_death", "sfx_charred_death" };
        internal static readonly string[] ColdDeath = new string[] { "fx_fenring_icenova", "vfx_ghost_death", "sfx_wraith_death" };
        internal static readonly string[] ColdFade = new string[] { "vfx_TrollFrost_Death", "vfx_ghost_death", "sfx_ghost_death" };
        /// <summary>
        /// Charred prefabs whose default items Find searches when a direct prefab lookup fails.
        /// </summary>
        private static readonly string[] Armouries = new string[] { "Charred_Mage", "Charred_Melee", "Charred_Twitcher" };
        private static readonly string[] SwingSources = new string[] { "charred_greatsword_swing" };
        private static readonly string[] ThrustSources = new string[] { "charred_greatsword_thrust" };
        private static readonly string[] BoltSources = new string[] { "charred_magestaff_fire" };
        /// <summary>
        /// Child object names that Dim switches off on the clone.
        /// </summary>
        private static readonly string[] HostGlow = new string[] { "EyeGlow", "EyeGlow (1)", "fx_charred_chestglow" };
        /// <summary>
        /// Descriptions of the attacks Mine finished; cleared by Arm and read by the Register log.
        /// </summary>
        private static readonly List<string> Held = new List<string>();
        private static readonly string[] Drops = new string[] { "Silver", "Obsidian", "Crystal", "FreezeGland", "Feathers", "TrophyCultist", "TrophyWraith" };
        private static readonly int[] DropCounts = new int[] { 3, 6, 4, 6, 10, 1, 1 };
        internal static readonly string[] Materials = new string[] { "Silver", "Obsidian", "Crystal", "FreezeGland" };
    }
}
