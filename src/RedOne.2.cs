/*
 * Builds a boss by cloning the game's Charred_Melee prefab through Jotunn and parenting the mod's
 * bundled body model under the clone. Health, boss faction and size come from synced settings.
 * Register drives the build once. Arm calls Mine for each attack source. Mine clones the item,
 * lets Spearify swap its visible mesh for the bundled spear, separates its shared data with Apart
 * and rescales its damage. Loot then rebuilds the drop table. Held is static state that Arm
 * refills and that Register and Carried report.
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
    // The Red One: a boss built out of the Charred warrior the game already
    // has rather than authored from nothing — a clone of Charred_Melee with
    // the mod's own model dropped over his body. He is a Charred warrior made
    // larger (Scale).
    internal static class RedOne
    {
        internal const string PrefabName = "MP_RedOne";
        private const  string BaseCreature = "Charred_Melee";
        private const  string BundleName = "cysara_redone.bundle";
        private const  string BundleAsset = "MP_RedOne";

        // His spear is the model's own. On every weapon he carries, the
        // Charred's own mesh renderers are put away and this spear is worn
        // in their place; the weapon's colliders and animation stay.
        internal const  string SpearAsset = "MP_RedOneSpear";

        internal const string BodyName  = "RedOneBody";
        internal const string CloakName = "Clothe_Cloak";
        internal const string LodsName  = "RedOneLods";

        // Every weapon he carries reaches at least this far.
        private const float Reach = 2.6f;

        /// <summary>
        /// Item names that Mine resolves through Find; ThrowSource is used only when ThrowOn is
        /// true, BeamSource only when BeamOn is true.
        /// </summary>
        private const string ThrowSource = "charred_twitcher_throw";
        private const string BeamSource  = "charred_magestaff_fire";

        /// <summary>
        /// Each setting stays null until it is assigned outside this class; every property below
        /// checks for null and falls back, and Register does nothing while Enabled is null.
        /// </summary>
        internal static Synced<bool>   Enabled;
        internal static Synced<float>  Health;
        internal static Synced<float>  Damage;
        internal static Synced<float>  Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float>  Arrive;
        internal static Synced<bool>   Throws;
        internal static Synced<bool>   Beam;
        internal static Synced<bool>   Lightning;

        /// <summary>
        /// _made is set only after AddCreature succeeds, so any earlier failure leaves Register
        /// able to run again; _spear caches the bundled spear prefab once it loads.
        /// </summary>
        private static bool _made;
        private static GameObject _spear;

        internal static string BundleFile => BundleName;

        /// <summary>
        /// True when Enabled exists and is set, or when Bosses.Everyone is true; each power switch
        /// below also requires On.
        /// </summary>
        internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);
        internal static bool ThrowOn => On && Throws != null && Throws.Value;
        internal static bool BeamOn => On && Beam != null && Beam.Value;
        internal static bool LightningOn => On && Lightning != null && Lightning.Value;

        /// <summary>
        /// Settings are clamped with fallbacks: a Health of 500000 becomes 200000, an unset Damage
        /// gives 140, and a Size of 0.2 becomes 0.5.
        /// </summary>
        private static float Hp => Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 30000f;
        private static float Hit => Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 140f;
        internal static float Blow => Hit;
        private static float Scale => Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.4f;
        internal static string Soft => WeakTo != null ? WeakTo.Value : "Frost";
        internal static string Hard => Resists != null ? Resists.Value : "Lightning";
        internal static float BodyScale => Scale;
        internal static float ArriveFrom => Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 26f;
        /// <summary>
        /// The descriptions written by the last Arm call.
        /// </summary>
        internal static IEnumerable<string> Carried => Held;
        internal static GameObject Spear => _spear;

        /// <summary>
        /// Loads the body prefab on every call; unlike SpearModel it keeps no cache.
        /// </summary>
        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        internal static GameObject SpearModel()
        {
            // A null result is not cached, so the next call tries loading again.
            if (_spear == null)
                _spear = Bundles.Prefab(BundleName, SpearAsset);
            return _spear;
        }

        /// <summary>
        /// Order matters here. The spear is loaded before Arm so that Spearify has a model. The
        /// stats are set before the root is scaled. _made is set only once the creature manager
        /// accepts the clone.
        /// </summary>
        internal static void Register()
        {
            if (_made || Enabled == null)
                return;

            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("The Red One has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }
            // Loads and caches the spear now so every weapon clone made in Arm can wear it; if it
            // stays null, Spearify skips the visual swap and the weapons keep the Charred's look.
            SpearModel();

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Charred_Melee, so the Red One is unavailable. Everything else is unaffected.");
                return;
            }

            // The body sits at the clone's origin with unit local scale, so it grows with the root
            // scale set further down.
            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;

            // Without a Character component these stats are skipped, but the prefab is still
            // scaled, armed, looted and registered.
            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("redone_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                BossScaling.Follow(character, "Fader", 7);
                BossFooting.Hold(made, "Fader", 100f);
            }
            // Uniform scale of the whole clone, body model included; 1.4 when Size is unset.
            made.transform.localScale = Vector3.one * Scale;

            Arm(made);
            Loot(made);
            BossOrigin.Add(made);

            // Guards against a second copy when the cloned Charred already carries the component.
            if (made.GetComponent<RedOneLife>() == null)
                made.AddComponent<RedOneLife>();
            if (made.GetComponent<RedOnePowers>() == null)
                made.AddComponent<RedOnePowers>();

            BossWeakness.Apply(made, Soft, Hard, "The Red One");

            var creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("The Red One could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            // Hounds and lightning are registered only after the creature itself was accepted.
            RedOnePowers.RegisterHounds();
            RedOneLightning.Register();

            // Held is empty, and the log says he carries what the game gave him, when Arm returned
            // early.
            Plugin.Log.LogInfo("The Red One is ready: built on Charred_Melee, "
                + Mathf.RoundToInt(Hp) + " health, "
                + Mathf.RoundToInt(Hit) + " damage a blow, standing at "
                + Scale.ToString("0.00") + " of a Charred warrior's frame, carrying "
                + (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
        }

        // A field-by-field copy of a weapon's shared data, so changing his
        // copy does not change the Charred's.
        internal static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            // Null input gives null, and so does any exception during reflection, so callers must
            // treat null as no separate copy. Every instance field, public and private, is
            // assigned across. Reference-typed fields therefore still point at the source's
            // objects, while struct fields such as m_damages become independent.
            if (from == null)
                return null;
            try
            {
                var copy = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field == null || field.IsStatic || field.IsLiteral)
                        continue;
                    field.SetValue(copy, field.GetValue(from));
                }
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Detail("The Red One could not copy weapon data: " + e.Message);
                return null;
            }
        }

        internal static GameObject Find(string source)
        {
            // A registered prefab with this exact name wins. Otherwise each Humanoid in Armouries
            // is searched in order, default items before random weapons, and the first exact name
            // match is returned. Null means nothing matched.
            GameObject found = PrefabManager.Instance.GetPrefab(source);
            if (found != null)
                return found;

            for (int i = 0; i < Armouries.Length; i++)
            {
                GameObject owner = PrefabManager.Instance.GetPrefab(Armouries[i]);
                Humanoid humanoid = owner == null ? null : owner.GetComponent<Humanoid>();
                if (humanoid == null)
                    continue;
                GameObject item = Among(humanoid.m_defaultItems, source) ?? Among(humanoid.m_randomWeapon, source);
                if (item != null)
                    return item;
            }
            return null;
        }

        private static GameObject Among(GameObject[] items, string source)
        {
            // A null array or null entries are skipped rather than failing.
            if (items == null)
                return null;
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null && items[i].name == source)
                    return items[i];
            }
            return null;
        }

        private static void Spearify(GameObject copy)
        {
            // Only renderers under an ItemDrop are hidden, and any already named as the spear is
            // skipped. The renderers stay on the object, so colliders and animation are untouched.
            // forceRenderingOff keeps them unrendered even if enabled is switched back on.
            GameObject spear = SpearModel();
            if (copy == null || spear == null)
                return;

            int hidden = 0;
            var names = new List<string>();
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer.transform.name == SpearAsset || renderer.GetComponentInParent<ItemDrop>() == null)
                    continue;
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
                names.Add(renderer.gameObject.name + " (" + renderer.GetType().Name + ")");
                hidden++;
            }
            // LOD groups on the copy are disabled as well as its renderers.
            foreach (LODGroup lods in copy.GetComponentsInChildren<LODGroup>(true))
                lods.enabled = false;
            Plugin.Detail("The Red One's " + copy.name + " turned off: " + string.Join(", ", names.ToArray()));

            // The spear goes under the child named attach when one exists, otherwise under the
            // clone's root.
            Transform attach = copy.transform.Find("attach") ?? copy.transform;
            GameObject worn = UnityEngine.Object.Instantiate(spear, attach);
            worn.name = SpearAsset;
            worn.transform.localPosition = Vector3.zero;
            worn.transform.localRotation = Quaternion.identity;
            worn.transform.localScale = SpearLook;
            Plugin.Detail("The Red One's " + copy.name + " wears his own spear now, with " + hidden + " of the Charred's own part(s) put away.");
        }

        // Fire and slash become lightning; a weapon with neither turns most
        // of its pierce into lightning.
        private static void Spark(ItemDrop.ItemData.SharedData shared)
        {
            // Example: fire 20, slash 30 and pierce 10 give lightning 50, fire 0, slash 0, pierce
            // 10, because pierce is converted only when no lightning results. Pierce 100 alone
            // gives lightning 70 and pierce 30. The damage struct is edited as a local copy and
            // must be written back.
            if (shared == null)
                return;
            HitData.DamageTypes damages = shared.m_damages;
            float fire = damages.m_fire;
            if (fire > 0f)
            {
                damages.m_lightning += fire;
                damages.m_fire = 0f;
            }
            if (damages.m_slash > 0f)
            {
                damages.m_lightning += damages.m_slash;
                damages.m_slash = 0f;
            }
            if (damages.m_lightning <= 0f && damages.m_pierce > 0f)
            {
                damages.m_lightning = damages.m_pierce * 0.7f;
                damages.m_pierce *= 0.3f;
            }
            shared.m_damages = damages;
        }

        // A spear pierces: slash becomes pierce.
        private static void Pierce(ItemDrop.ItemData.SharedData shared)
        {
            // Example: slash 40 and pierce 10 become pierce 50. Like Spark, it writes the struct
            // copy back.
            if (shared == null)
                return;
            HitData.DamageTypes damages = shared.m_damages;
            if (damages.m_slash > 0f)
            {
                damages.m_pierce += damages.m_slash;
                damages.m_slash = 0f;
            }
            shared.m_damages = damages;
        }

        private static GameObject Mine(string source, float share)
        {
            // Returns null only when Find finds nothing; otherwise it returns the clone, or the
            // original itself when cloning fails.
            GameObject original = Find(source);
            if (original == null)
            {
                Plugin.Log.LogWarning("The Red One looked for the game's own " + source + " to fight with and it is not in this world, so he goes without that one. Everything else is unaffected.");
                return null;
            }

            string name = "MP_RedOne_" + original.name;
            // A clone already registered under this name is reused, without running Spearify or
            // AddItem again; its damage is still rescaled below.
            GameObject copy = PrefabManager.Instance.GetPrefab(name);
            if (copy == null)
            {
                copy = PrefabManager.Instance.CreateClonedPrefab(name, original);
                if (copy != null)
                {
                    Spearify(copy);
                    if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
                        Plugin.Log.LogWarning("The Red One's own " + original.name + " could not be added to the game's item list, so the game will not find a prefab for it when he draws it and it may not show in his hand. He still fights with it. Everything else is unaffected.");
                }
            }
            if (copy == null)
                return original;

            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return copy;
            // Points the item's drop prefab at the clone, so the game resolves it to this prefab
            // and not the Charred's.
            drop.m_itemData.m_dropPrefab = copy;

            // When the clone's shared data is the very object the original uses, it is separated
            // before any edit. Otherwise the damage and name changes would reach every Charred
            // carrying the original. If separating fails, the clone is returned unedited.
            ItemDrop originalDrop = original.GetComponent<ItemDrop>();
            if (originalDrop != null && originalDrop.m_itemData != null
                && originalDrop.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData own = Apart(drop.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("The Red One shares " + original.name + " with the Charred he was built from and a copy could not be made, so it is left alone rather than arming every Charred in the world.");
                    return copy;
                }
                drop.m_itemData.m_shared = own;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            HitData.DamageTypes damages = shared.m_damages;
            // Modify multiplies every damage type, so the total becomes Hit times share whatever
            // it was before. For example, a total of 100 with Hit 140 and share 1.08 gives a
            // factor of 1.512 and a total of 151.2. Running this again on a reused clone lands on
            // the same total.
            float total = damages.GetTotalDamage();
            if (total > 0f && share > 0f)
            {
                damages.Modify(Hit * share / total);
                shared.m_damages = damages;
            }
            // Runs after scaling, so moving slash into pierce keeps the total unchanged.
            Pierce(shared);
            // Raises the AI attack range to at least Reach and never lowers a longer one.
            if (shared.m_aiAttackRange < Reach)
                shared.m_aiAttackRange = Reach;
            shared.m_name = Loc.Token("redone_spear");
            return copy;
        }

        private static void Arm(GameObject made)
        {
            // Cleared first so a repeated call does not pile up descriptions.
            Held.Clear();
            Humanoid humanoid = made.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("The Red One has no Humanoid to hand a weapon to, so he fights with whatever the Charred was given. Everything else is unaffected.");
                return;
            }

            var items = new List<GameObject>();
            // Swings, Shares and Names are read by the same index, so they must keep the same
            // length and order.
            for (int i = 0; i < Swings.Length; i++)
            {
                GameObject item = Mine(Swings[i], Shares[i]);
                if (item != null)
                {
                    items.Add(item);
                    Held.Add("his spear on their " + Names[i]);
                }
            }

            if (BeamOn)
            {
                // At the default Hit of 140, the beam's total is 0.95 × 140 = 133.
                GameObject beam = Mine(BeamSource, 0.95f);
                if (beam != null)
                {
                    ItemDrop drop = beam.GetComponent<ItemDrop>();
                    // Mine has already run Pierce, so slash is zero by now. Spark then turns fire
                    // into lightning, or, when there is neither fire nor lightning, moves 70% of
                    // the pierce into lightning.
                    if (drop != null && drop.m_itemData != null)
                        Spark(drop.m_itemData.m_shared);
                    items.Add(beam);
                    Held.Add("a beam of lightning out of the spear");
                }
            }

            if (ThrowOn)
            {
                GameObject thrown = Mine(ThrowSource, 0.9f);
                if (thrown != null)
                {
                    items.Add(thrown);
                    Held.Add("a spear he throws");
                }
            }

            // In this case, as with a missing Humanoid, the cloned Charred's own item lists are
            // left as they were.
            if (items.Count == 0)
            {
                Plugin.Log.LogWarning("The Red One found none of the Charred's own attacks to build his spear on, so he fights with what the Charred carries. Everything else is unaffected.");
                return;
            }

            // Logging only; items without shared data are skipped.
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop drop = items[i] == null ? null : items[i].GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
                if (shared == null)
                    continue;
                Plugin.Detail("The Red One's " + items[i].name + " plays the Charred's '"
                    + (shared.m_attack == null ? "nothing" : shared.m_attack.m_attackAnimation)
                    + "' and reaches " + shared.m_aiAttackRange.ToString("0.0") + " m.");
            }

            // Replaces the default items and empties the random weapons, so he carries exactly the
            // items built here.
            humanoid.m_defaultItems = items.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
        }

        private static void Loot(GameObject made)
        {
            // The clone's whole drop list is replaced below, so none of the Charred's own drops
            // remain.
            CharacterDrop characterDrop = made.GetComponent<CharacterDrop>();
            if (characterDrop == null)
                characterDrop = made.AddComponent<CharacterDrop>();

            // Called before the GetPrefab lookups; a prize prefab not registered by then is left
            // out of the drops.
            RedOnePrize.Register();

            var drops = new List<CharacterDrop.Drop>();
            // Gungnir and the trophy always drop, one per player, unscaled by level.
            GameObject gungnir = PrefabManager.Instance.GetPrefab("MP_Gungnir");
            if (gungnir != null)
                drops.Add(new CharacterDrop.Drop { m_prefab = gungnir, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });

            GameObject trophy = PrefabManager.Instance.GetPrefab("MP_RedOneTrophy");
            if (trophy != null)
                drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });

            // Drops and DropCounts are read by the same index; each drops a fixed amount, such as
            // 4 of the first, and missing prefabs are skipped silently.
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(Drops[i]);
                if (prefab == null)
                    continue;
                drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = DropCounts[i], m_amountMax = DropCounts[i], m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false });
            }

            characterDrop.m_drops = drops;
            Plugin.Log.LogInfo("The Red One leaves " + drops.Count + " kind(s) of reward where he falls"
                + (gungnir != null ? ", Gungnir among them" : ", but not Gungnir, which did not register") + ".");
        }

        /// <summary>
        /// Local scale of each worn spear relative to its attach point.
        /// </summary>
        internal static readonly Vector3 SpearLook = new Vector3(1.5f, 1.7f, 1.5f);

        private static readonly string[] Swings = {
            "charred_greatsword_swing", "charred_greatsword_thrust",
            "charred_greatsword_feint", "charred_greatsword_thrustfeint"
        };
        /// <summary>
        /// Damage shares relative to Hit: at Hit 140, the thrusts total 151.2 and the feint 120.4.
        /// </summary>
        private static readonly float[] Shares    = {1f, 1.08f, 0.86f, 1.08f};
        private static readonly string[] Names    = {"swing", "thrust", "feint", "thrusting feint"};

        private static readonly List<string> Held = new List<string>();
        /// <summary>
        /// Searched in this order by Find when an attack is not a prefab of its own.
        /// </summary>
        private static readonly string[] Armouries = {"Charred_Melee", "Charred_Twitcher"};
        private static readonly string[] Drops = {"FlametalNew", "BlackMetal", "Eitr", "TrophySeekerQueen"};
        private static readonly int[] DropCounts = {4, 1, 2, 1};
    }
}
