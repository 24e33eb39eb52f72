/*
 * Builds a raid boss by cloning the game's GoblinBrute prefab, hiding its renderers and parenting
 * a model from an asset bundle under it, then retunes its stats, weapons, AI, death ragdoll and
 * drops before handing it to Jotunn's CreatureManager. Register runs that build, and once it
 * succeeds the _made flag turns later calls away. Arm, Reach, Corpse and Loot each edit the cloned
 * prefab in place, and Arm relies on Mine, Find, Wield and Apart to produce weapon prefabs whose
 * item data is kept apart from the berserker's. The Synced settings are read through clamped
 * properties that fall back to fixed defaults while unbound. Summon, Show and Clear serve console
 * commands at play time and share the _shown field, so a previewed model can later be replaced or
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Bokr
    {
        internal const string PrefabName = "MP_Bokr";
        internal const string BodyName = "BokrBody";
        internal const string BundleName = "cysara_bokr.bundle";
        private const string BundleAsset = "MP_Bokr";
        private const string MaulAsset = "MP_BokrMaul";
        private const string BaseCreature = "GoblinBrute";
        private const string SwingSource = "GoblinBrute_Attack";
        private const string RageSource = "GoblinBrute_RageAttack";
        private const string TauntSource = "GoblinBrute_Taunt";
        /// <summary>
        /// Fraction of Hit given to the rage weapon: with Hit at its default of 150, the rage
        /// attack's total blockable damage is set to 120.
        /// </summary>
        private const float RageShare = 0.8f;
        /// <summary>
        /// Fraction of Hit given to the taunt: 75 when Hit is 150.
        /// </summary>
        private const float TauntShare = 0.5f;
        /// <summary>
        /// Multiplied by Scale to size each maul mesh part: at the default Scale of 1.4 this gives
        /// 0.92 × 1.4 = 1.288.
        /// </summary>
        private const float MaulSize = 0.92f;
        /// <summary>
        /// Radius around the local player within which Clear removes this boss.
        /// </summary>
        private const float ClearReach = 120f;
        internal const string RagdollName = "MP_Bokr_ragdoll";
        /// <summary>
        /// Filled by Arm with one phrase per weapon it managed to make, and read only by the
        /// summary log in Register.
        /// </summary>
        private static readonly List<string> Held = new List<string>();
        /// <summary>
        /// Parallel to DropCounts: the amount at each index belongs to the name at the same index,
        /// so the two arrays must keep the same length for Loot to index both.
        /// </summary>
        private static readonly string[] Drops = { "BlackMetal", "Needle", "Tar", "LinenThread", "GoblinTotem", "TrophyGoblinBrute" };
        private static readonly int[] DropCounts = { 4, 14, 4, 4, 2, 1 };

        /// <summary>
        /// These stay null until bound, and every property below tests for null before reading
        /// them.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;

        /// <summary>
        /// Set only at the end of a successful Register, so a failed build can run again on a later
        /// call.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// Cache for MaulModel, filled on first use.
        /// </summary>
        private static GameObject _maul;
        /// <summary>
        /// The single preview made by Show, which Show and Clear destroy before forgetting it.
        /// </summary>
        private static GameObject _shown;

        /// <summary>
        /// False while settings are unbound; once bound, either the boss's own switch or the shared
        /// Bosses.Everyone switch turns it on.
        /// </summary>
        internal static bool On { get { return Enabled != null && (Enabled.Value || Bosses.Everyone); } }
        /// <summary>
        /// Health setting clamped to 10–200000: a value of 500000 becomes 200000 and 5 becomes 10;
        /// 20000 is used while unbound.
        /// </summary>
        private static float Hp { get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 20000f; } }
        private static float Hit { get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 150f; } }
        private static float Scale { get { return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.4f; } }
        internal static string Soft { get { return WeakTo != null ? WeakTo.Value : "Frost"; } }
        internal static string Hard { get { return Resists != null ? Resists.Value : "Pierce"; } }
        internal static float BodyScale { get { return Scale; } }
        internal static float ArriveFrom { get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 22f; } }

        /// <summary>
        /// Unlike MaulModel, this asks Bundles for the prefab on every call instead of caching it.
        /// </summary>
        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        internal static GameObject MaulModel()
        {
            // A null result leaves the cache empty, so the next call asks Bundles again.
            if (_maul == null)
            {
                _maul = Bundles.Prefab(BundleName, MaulAsset);
            }
            return _maul;
        }

        internal static void Register()
        {
            // Only Enabled is checked here, not its value, so the prefab is built even when the
            // boss is switched off, and Summon then falls back to Show.
            if (_made || Enabled == null)
            {
                return;
            }

            // The bundle model is checked before cloning, so nothing is registered when the build
            // lacks it.
            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("Bokr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone GoblinBrute, so Bokr is unavailable. Everything else is unaffected.");
                return;
            }

            // Hide runs before the bundle model is parented in; with the order swapped the new
            // model's renderers would be switched off as well.
            int hidden = Hide(made);

            // The model's local transform is reset so it sits at the clone's origin; the scale on
            // the root then sizes the hidden berserker and the visible body together.
            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            made.transform.localScale = Vector3.one * Scale;

            // With no Character, the stats are left as cloned and Corpse returns without changes.
            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("bokr_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                BossScaling.Follow(character, "GoblinKing", 5);
                BossFooting.Hold(made, "GoblinKing", 100f);
            }

            // Loot only includes prefabs that PrefabManager can find by name at the moment it
            // runs, so anything providing its named rewards has to be registered before that call.
            Arm(made);
            Reach(made);
            Corpse(character);
            BokrPrize.Register();
            Loot(made);
            BokrPowers.RegisterKin();
            BossOrigin.Add(made);

            // Each component is added only when missing, so the prefab never carries two of
            // either.
            if (made.GetComponent<BokrLife>() == null)
            {
                made.AddComponent<BokrLife>();
            }
            if (made.GetComponent<BokrPowers>() == null)
            {
                made.AddComponent<BokrPowers>();
            }

            BossWeakness.Apply(made, Soft, Hard, "Bokr");

            // If this fails, _made stays false and a later Register call runs the whole build
            // again.
            CustomCreature creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Bokr could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            // An empty Held means Arm produced no weapon and the berserker's own items were left
            // in place.
            Plugin.Log.LogInfo("Bokr is ready: built on GoblinBrute, " + hidden + " of its own renderers hidden, " + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a blow, standing at " + Scale.ToString("0.00") + " of a Fuling berserker's frame, carrying " + (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
        }

        private static int Hide(GameObject made)
        {
            int count = 0;
            // Inactive children are included, and forceRenderingOff hides each renderer while
            // leaving its object, colliders and animation in place.
            Renderer[] renderers = made.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }
                renderers[i].forceRenderingOff = true;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Makes a shallow, field-by-field copy through reflection: reference-type fields in the
        /// copy still point at the same objects as the source, which is why Mine clones m_attack
        /// instead of editing it.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            if (from == null)
            {
                return null;
            }
            try
            {
                ItemDrop.ItemData.SharedData copy = new ItemDrop.ItemData.SharedData();
                FieldInfo[] fields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    // Constants and static fields belong to the type, not to an instance, so only
                    // instance fields are copied.
                    if (field == null || field.IsStatic || field.IsLiteral)
                    {
                        continue;
                    }
                    field.SetValue(copy, field.GetValue(from));
                }
                return copy;
            }
            catch (Exception ex)
            {
                Plugin.Detail("Bokr could not copy weapon data: " + ex.Message);
                return null;
            }
        }

        // The prefab to take a weapon from: the one named, and failing that the one the berserker is already
        // given, because a base tuning that renames or does not ship one must not leave the boss unarmed.
        private static GameObject Find(string source)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab != null)
            {
                return prefab;
            }
            // The fallback matches the berserker's default items only by exact name.
            GameObject brute = PrefabManager.Instance.GetPrefab(BaseCreature);
            Humanoid human = brute != null ? brute.GetComponent<Humanoid>() : null;
            if (human == null || human.m_defaultItems == null)
            {
                return null;
            }
            for (int i = 0; i < human.m_defaultItems.Length; i++)
            {
                GameObject item = human.m_defaultItems[i];
                if (item != null && item.name == source)
                {
                    return item;
                }
            }
            return null;
        }

        // The berserker's weapon, wearing the boss's own maul mesh and materials, with its trail stretched to match.
        private static void Wield(GameObject copy)
        {
            GameObject own = MaulModel();
            MeshFilter donor = own != null ? own.GetComponent<MeshFilter>() : null;
            MeshRenderer finish = own != null ? own.GetComponent<MeshRenderer>() : null;
            // All three pieces are needed; otherwise the copy keeps the berserker's own mesh and
            // trail.
            if (copy == null || donor == null || finish == null)
            {
                return;
            }
            float size = MaulSize * Scale;
            int taken = 0;
            // Every MeshFilter that has a MeshRenderer gets the same donor mesh and materials, so
            // a weapon built from several parts shows the maul once per part.
            MeshFilter[] parts = copy.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                MeshRenderer appearance = parts[i] != null ? parts[i].GetComponent<MeshRenderer>() : null;
                if (appearance == null)
                {
                    continue;
                }
                parts[i].sharedMesh = donor.sharedMesh;
                appearance.sharedMaterials = finish.sharedMaterials;
                parts[i].transform.localPosition = Vector3.zero;
                parts[i].transform.localRotation = Quaternion.identity;
                parts[i].transform.localScale = Vector3.one * size;
                taken++;
            }
            // The trail ends are moved along local z: with a size of 1.288, the base sits at 2.576
            // and the tip at about 3.735.
            Transform attach = copy.transform.Find("attach/equiped/trail");
            Transform foot = attach != null ? attach.Find("base") : null;
            Transform head = attach != null ? attach.Find("tip") : null;
            if (foot != null)
            {
                foot.localPosition = new Vector3(0f, 0f, 2f * size);
            }
            if (head != null)
            {
                head.localPosition = new Vector3(0f, 0f, 2.9f * size);
            }
            Plugin.Detail("Bokr's " + copy.name + " wears his own maul now, on " + taken + " part(s) at " + size.ToString("0.00") + " of its built size.");
        }

        // A copy of the game's weapon under the boss's own name, its damage set to the given share of his blow and
        // its reach scaled to his size. If the copy still shares its data with the original, that data is copied
        // apart first so the berserkers keep their own.
        private static GameObject Mine(string source, float share)
        {
            GameObject donor = Find(source);
            if (donor == null)
            {
                Plugin.Log.LogWarning("Bokr looked for the game's own " + source + " to fight with and it is not in this world, so he goes without that one. Everything else is unaffected.");
                return null;
            }
            // Prefixing the donor's name gives each source its own clone, for example
            // MP_Bokr_GoblinBrute_Attack.
            string name = PrefabName + "_" + donor.name;
            // An existing clone is reused, so Wield and AddItem run only when the clone is first
            // created.
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, donor);
                if (made != null)
                {
                    Wield(made);
                    if (!ItemManager.Instance.AddItem(new CustomItem(made, false)))
                    {
                        Plugin.Log.LogWarning("Bokr's own " + donor.name + " could not be added to the game's item list, so the game will not find a prefab for it when he draws it and it may not show in his hand. He still fights with it. Everything else is unaffected.");
                    }
                }
            }
            if (made == null)
            {
                // If cloning failed, the game's own weapon is returned unchanged, since editing it
                // would change every berserker.
                return donor;
            }
            ItemDrop drop = made.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return made;
            }
            // Points the item's drop prefab at the clone rather than at the game's weapon.
            drop.m_itemData.m_dropPrefab = made;
            ItemDrop original = donor.GetComponent<ItemDrop>();
            // The same SharedData reference means the clone still shares item data with the
            // original, and the edits below would reach every berserker's weapon.
            if (original != null && original.m_itemData != null && original.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData apart = Apart(drop.m_itemData.m_shared);
                if (apart == null)
                {
                    Plugin.Log.LogWarning("Bokr shares " + donor.name + " with the berserker he was built from and a copy could not be made, so it is left alone rather than arming every berserker in the world.");
                    return made;
                }
                drop.m_itemData.m_shared = apart;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            HitData.DamageTypes types = shared.m_damages;
            // Modify scales every damage type by one factor: a weapon totalling 60 with Hit 150
            // and share 0.8 gets 150 × 0.8 / 60 = 2, ending at 120. The target is an absolute
            // total, so a reused clone that already totals 120 gets a factor of 1.
            float had = types.GetTotalBlockableDamage();
            // A weapon with no blockable damage is left alone, which also avoids dividing by zero.
            if (had > 0f && share > 0f)
            {
                types.Modify(Hit * share / had);
                // The modified value is written back into shared so the change lands on the item
                // data.
                shared.m_damages = types;
            }
            float size = Scale;
            if (shared.m_attack != null)
            {
                // The Attack is cloned before it is stretched, so the object the berserker's
                // weapon still holds is not altered. A range of 3 becomes 4.2 at Scale 1.4.
                Attack push = shared.m_attack.Clone();
                push.m_attackRange = push.m_attackRange * size;
                push.m_attackHeight = push.m_attackHeight * size;
                push.m_attackRayWidth = push.m_attackRayWidth * size;
                shared.m_attack = push;
            }
            // Only AI ranges between 0 and 15 are scaled; larger values are kept as they are.
            if (shared.m_aiAttackRange > 0f && shared.m_aiAttackRange < 15f)
            {
                shared.m_aiAttackRange = shared.m_aiAttackRange * size;
            }
            shared.m_name = Loc.Token("bokr_maul");
            return made;
        }

        private static void Arm(GameObject made)
        {
            // Cleared first so a repeated build does not list the same weapons twice.
            Held.Clear();
            Humanoid human = made.GetComponent<Humanoid>();
            if (human == null)
            {
                Plugin.Log.LogWarning("Bokr has no Humanoid to hand a weapon to, so he fights with whatever the berserker was given. Everything else is unaffected.");
                return;
            }
            List<GameObject> items = new List<GameObject>();
            // The main swing takes the full Hit, and the rage and taunt take their shares of it.
            GameObject swing = Mine(SwingSource, 1f);
            if (swing != null)
            {
                items.Add(swing);
                Held.Add("his tally maul on the berserker's two swings");
            }
            GameObject rage = Mine(RageSource, RageShare);
            if (rage != null)
            {
                items.Add(rage);
                Held.Add("the three blow rage");
            }
            GameObject taunt = Mine(TauntSource, TauntShare);
            if (taunt != null)
            {
                items.Add(taunt);
                Held.Add("the taunt");
            }
            // With no weapon made, the berserker's own item setup is left untouched.
            if (items.Count == 0)
            {
                return;
            }
            // The random weapon, armour, shield and set lists are emptied so the game picks
            // nothing for him beyond these default items.
            human.m_defaultItems = items.ToArray();
            human.m_randomWeapon = new GameObject[0];
            human.m_randomArmor = new GameObject[0];
            human.m_randomShield = new GameObject[0];
            human.m_randomSets = new Humanoid.ItemSet[0];
        }

        // A raid boss is meant to come and find the players, so the chase leash is off, he never flees, he goes
        // into water, and he sees and hears further than a berserker.
        private static void Reach(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return;
            }
            // Max keeps any larger range the berserker already had, and lifts smaller ones to 40
            // and 50.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_avoidWater = false;
        }

        // The berserker's ragdoll among the death effects is swapped for a copy of it that carries BokrDeath.
        private static void Corpse(Character character)
        {
            EffectList list = character != null ? character.m_deathEffects : null;
            if (list == null || list.m_effectPrefabs == null)
            {
                return;
            }
            // The new array matches the old one in length and order, so effects that are not
            // ragdolls keep their place.
            EffectList.EffectData[] copy = new EffectList.EffectData[list.m_effectPrefabs.Length];
            int swapped = 0;
            for (int i = 0; i < copy.Length; i++)
            {
                EffectList.EffectData effect = list.m_effectPrefabs[i];
                copy[i] = effect;
                if (effect == null || effect.m_prefab == null || effect.m_prefab.GetComponent<Ragdoll>() == null)
                {
                    continue;
                }
                // The ragdoll clone is looked up by name first, so several ragdoll entries or
                // repeated builds share one prefab that carries BokrDeath.
                GameObject corpse = PrefabManager.Instance.GetPrefab(RagdollName);
                if (corpse == null)
                {
                    corpse = PrefabManager.Instance.CreateClonedPrefab(RagdollName, effect.m_prefab);
                    if (corpse == null)
                    {
                        // If the clone cannot be made, that entry keeps the berserker's ragdoll
                        // and is not counted as swapped.
                        continue;
                    }
                    corpse.AddComponent<BokrDeath>();
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(corpse, false));
                }
                // A new EffectData carries over every setting and changes only the prefab, so the
                // original entry object is not edited.
                copy[i] = new EffectList.EffectData
                {
                    m_prefab = corpse,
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
                };
                swapped++;
            }
            // A new EffectList replaces the old one instead of writing into its array.
            character.m_deathEffects = new EffectList { m_effectPrefabs = copy };
            if (swapped == 0)
            {
                Plugin.Log.LogWarning("Bokr found no body among the berserker's death effects to make his own, so a berserker's body is left where he falls. Everything else is unaffected.");
            }
        }

        // What he leaves where he falls, all of it certain: the berserker's materials and trophy, then a ledger page
        // and his own trophy, one for each player.
        private static void Loot(GameObject made)
        {
            CharacterDrop old = made.GetComponent<CharacterDrop>();
            if (old == null)
            {
                old = made.AddComponent<CharacterDrop>();
            }
            List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
            List<string> names = new List<string>(Drops);
            List<int> amounts = new List<int>(DropCounts);
            // The base drops start with once set to false, so they drop a single time per kill,
            // while the ledger page and the trophy added below drop once for each player.
            List<bool> once = new List<bool>(new bool[Drops.Length]);
            names.Add("MP_LedgerPage");
            amounts.Add(1);
            once.Add(true);
            names.Add("MP_BokrTrophy");
            amounts.Add(1);
            once.Add(true);
            for (int i = 0; i < names.Count; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(names[i]);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Bokr was to leave " + names[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                    continue;
                }
                // Min and max are equal, so each count is fixed (14 Needle, for example), and star
                // level does not multiply it.
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = amounts[i],
                    m_amountMax = amounts[i],
                    m_chance = 1f,
                    m_onePerPlayer = once[i],
                    m_levelMultiplier = false
                });
            }
            // The list replaces every drop the berserker had.
            old.m_drops = drops;
            Plugin.Detail("Bokr leaves " + drops.Count + " kinds of reward where he falls.");
        }

        // Called by the console command. Sets Bokr standing in front of you, or shows his model when the boss is off.
        // Returns the lines the console shows.
        internal static List<string> Summon()
        {
            List<string> said = new List<string>();
            // A boss that is off cannot be spawned, so the command shows the bare model instead.
            if (!On)
            {
                return Show(said);
            }
            // The prefab is taken from ZNetScene, the network scene that the spawn goes through.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                said.Add(Loc.T("bokr_cmd_missing"));
                return said;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                said.Add(Loc.T("bokr_cmd_nobody"));
                return said;
            }
            // The spot is 12 units ahead of the player; when the zone system is present it is
            // lifted to at least the ground height, plus 0.5, so he does not appear under the
            // terrain.
            Vector3 at = player.transform.position + player.transform.forward * 12f;
            if (ZoneSystem.instance != null)
            {
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f;
            }
            // He is turned to face back toward the player.
            GameObject result = BossOrigin.Raise(prefab, at, Quaternion.LookRotation(-player.transform.forward));
            if (result == null)
            {
                said.Add(Loc.T("bokr_cmd_norise"));
                return said;
            }
            Character character = result.GetComponent<Character>();
            // The distance reported is measured after the height change, so it can be a little
            // over 12.
            said.Add(Loc.T("bokr_cmd_stands", Mathf.RoundToInt(Vector3.Distance(at, player.transform.position)), character != null ? Mathf.RoundToInt(character.GetMaxHealth()) : 0));
            return said;
        }

        // Puts his model down in front of you at his size, as a plain thing with nothing to fight, and says how
        // many triangles its skinned meshes hold.
        private static List<string> Show(List<string> said)
        {
            GameObject model = Model();
            if (model == null)
            {
                said.Add(Loc.T("bokr_cmd_nobundle"));
                return said;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                said.Add(Loc.T("bokr_cmd_nobody"));
                return said;
            }
            // Any earlier preview is destroyed first, so only one stands at a time.
            if (_shown != null)
            {
                UnityEngine.Object.Destroy(_shown);
                _shown = null;
            }
            // The preview goes 8 units ahead, with no ground adjustment, and is sized to the
            // boss's Scale.
            Vector3 at = player.transform.position + player.transform.forward * 8f;
            _shown = UnityEngine.Object.Instantiate(model, at, Quaternion.LookRotation(-player.transform.forward));
            if (_shown == null)
            {
                said.Add(Loc.T("bokr_cmd_norise"));
                return said;
            }
            _shown.transform.localScale = Vector3.one * Scale;
            int triangles = 0;
            SkinnedMeshRenderer[] bodies = _shown.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].sharedMesh != null)
                {
                    // The triangles array holds three indices per triangle, so 3000 indices count
                    // as 1000 triangles.
                    triangles += bodies[i].sharedMesh.triangles.Length / 3;
                }
            }
            said.Add(Loc.T("bokr_cmd_model", triangles));
            return said;
        }

        // Takes Bokr down: the shown model and any boss that is his and is close to you.
        internal static List<string> Clear()
        {
            List<string> said = new List<string>();
            int gone = 0;
            // A destroyed preview counts as one removal in the message.
            if (_shown != null)
            {
                UnityEngine.Object.Destroy(_shown);
                _shown = null;
                gone++;
            }
            Player player = Player.m_localPlayer;
            if (player != null && ZNetScene.instance != null)
            {
                // The characters are copied into a new list so that destroying them during the
                // loop does not change the list being walked.
                List<Character> all = new List<Character>(Character.GetAllCharacters());
                foreach (Character character in all)
                {
                    if (character == null || !BokrPowers.IsOurs(character))
                    {
                        continue;
                    }
                    if (Vector3.Distance(character.transform.position, player.transform.position) > ClearReach)
                    {
                        continue;
                    }
                    ZNetView view = character.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }
                    // Ownership is claimed first so this client owns the object when it asks
                    // ZNetScene to destroy it.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(character.gameObject);
                    gone++;
                }
            }
            // The cleared message reports how many were removed and the reach used, 120.
            said.Add(gone == 0 ? Loc.T("bokr_cmd_none") : Loc.T("bokr_cmd_cleared", gone, Mathf.RoundToInt(ClearReach)));
            return said;
        }
    }
}
