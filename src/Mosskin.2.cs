using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// Mosskin: a boss built on the troll. The troll's own renderers are
    /// switched off and the bundled model is worn over its body, so he moves
    /// and is hit the way the troll is. His weapons are copies of his own, so
    /// ordinary trolls keep their damage.
    ///
    /// He can be raised from the console or at the Moss Ring.
    internal static class Mosskin
    {
        internal const string PrefabName = "MP_Mosskin";
        private const string BundleName = "cysara_mosskin.bundle";
        private const string BundleAsset = "MP_Mosskin";
        private const string BaseCreature = "Troll";

        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<float> Arrive;
        internal static Synced<string> WeakTo, Resists;

        private static bool _made;

        internal static bool On { get { return Enabled != null && (Enabled.Value || Bosses.Everyone); } }

        private static float Hp { get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 100000f) : 5000f; } }
        private static float Hit { get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 90f; } }
        private static float Scale { get { return Size != null ? Mathf.Clamp(Size.Value, 0.2f, 4f) : 1.5f; } }

        internal static GameObject Model() { return Bundles.Prefab(BundleName, BundleAsset); }

        internal static float BodyScale { get { return Scale; } }
        internal static string Soft { get { return WeakTo != null ? WeakTo.Value : "Fire"; } }
        internal static string Hard { get { return Resists != null ? Resists.Value : "Pierce"; } }
        internal static float ArriveFrom { get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 24f; } }

        private static readonly string[] Drops = { "Copper", "Tin", "SurtlingCore", "TrophyForestTroll", "Ruby" };
        private static readonly int[] DropCounts = { 2, 2, 3, 1, 6 };

        internal static void Register()
        {
            if (_made || Enabled == null) { return; }

            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("Mosskin has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone " + BaseCreature + ", so Mosskin is unavailable. Everything else is unaffected.");
                return;
            }

            // The troll's own renderers are switched off and his model is
            // worn over its body.
            int hidden = Hide(made);

            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = "MosskinBody";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;

            // The root is scaled once, not the body, so the hitbox and the
            // limbs come out in the same proportion.
            made.transform.localScale = Vector3.one * Scale;

            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("mosskin_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                BossScaling.Follow(character, "Eikthyr", 1);
                BossFooting.Hold(made, "Eikthyr", 50f);

                character.m_crouchSpeed = 1.6f;
                character.m_walkSpeed = 1.9f;
                character.m_runSpeed = 4.4f;
            }

            Tune(made);
            BossWeakness.Apply(made, Soft, Hard, "Mosskin");
            Loot(made);
            BossOrigin.Add(made);

            if (made.GetComponent<MosskinLife>() == null) { made.AddComponent<MosskinLife>(); }
            if (made.GetComponent<MosskinPowers>() == null) { made.AddComponent<MosskinPowers>(); }

            CustomCreature creature = new CustomCreature(made, fixReference: false, new CreatureConfig
            {
                Faction = Character.Faction.Boss
            });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Mosskin could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            Plugin.Log.LogInfo("Mosskin is ready: built on " + BaseCreature + ", " + hidden
                + " of its own renderers hidden, " + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a blow.");
        }

        /// Turns the troll's renderers off, all but those whose object is
        /// named for Mosskin. Returns how many were hidden.
        private static int Hide(GameObject made)
        {
            int hidden = 0;
            foreach (SkinnedMeshRenderer sk in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk.gameObject.name.StartsWith("Mosskin", StringComparison.OrdinalIgnoreCase)) { continue; }
                sk.forceRenderingOff = true;
                sk.enabled = false;
                hidden++;
            }
            foreach (MeshRenderer m in made.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m.gameObject.name.StartsWith("Mosskin", StringComparison.OrdinalIgnoreCase)) { continue; }
                m.enabled = false;
                hidden++;
            }
            return hidden;
        }

        /// What he leaves where he falls, set on a CharacterDrop rather than
        /// read off the clone, which carried the troll's own. Each is chanced
        /// on its own at a hundred per cent so a kill always leaves something.
        private static void Loot(GameObject made)
        {
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop == null) { drop = made.AddComponent<CharacterDrop>(); }

            List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(Drops[i]);
                if (item == null) { continue; }
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = DropCounts[i],
                    m_amountMax = DropCounts[i],
                    m_chance = 1f,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false
                });
            }
            drop.m_drops = drops;
            Plugin.Detail("Mosskin leaves " + drops.Count + " kinds of reward where he falls.");
        }

        /// A copy of a weapon's shared data, field by field, so a copy of an item
        /// can be given his own without also changing the one it was copied from.
        /// Null when that cannot be done, which is reported rather than thrown.
        private static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            if (from == null) { return null; }
            try
            {
                ItemDrop.ItemData.SharedData made = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(made, field.GetValue(from));
                }
                return made;
            }
            catch (Exception e)
            {
                Plugin.Detail("Mosskin could not copy weapon data: " + e.Message);
                return null;
            }
        }

        private static void Tune(GameObject made)
        {
            Humanoid human = made.GetComponent<Humanoid>();
            if (human != null)
            {
                // Each weapon is swapped for a copy of his own, and a copy of
                // the shared data is made first for any the copy still shares
                // with the troll's, so changing the damage does not raise
                // every troll in the world.
                Dictionary<GameObject, GameObject> done = new Dictionary<GameObject, GameObject>();
                int shared = 0;
                human.m_defaultItems = Copies(human.m_defaultItems, done, ref shared);
                human.m_randomWeapon = Copies(human.m_randomWeapon, done, ref shared);
                if (human.m_randomSets != null)
                {
                    Humanoid.ItemSet[] sets = new Humanoid.ItemSet[human.m_randomSets.Length];
                    for (int i = 0; i < sets.Length; i++)
                    {
                        Humanoid.ItemSet set = human.m_randomSets[i];
                        if (set == null) { continue; }
                        sets[i] = new Humanoid.ItemSet { m_name = set.m_name, m_items = Copies(set.m_items, done, ref shared) };
                    }
                    human.m_randomSets = sets;
                }
                if (shared > 0)
                {
                    Plugin.Log.LogInfo("Mosskin: " + shared + " weapon(s) still shared their data with the troll after cloning, so a copy was made first. Ordinary trolls keep their own damage.");
                }
                Plugin.Detail("Mosskin carries " + done.Count + " weapon(s) of his own, each set to " + Mathf.RoundToInt(Hit) + " damage a blow.");
            }

            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);

                // He does not give up the chase, and he attacks what players
                // have built.
                ai.m_maxChaseDistance = 0f;
                ai.m_attackPlayerObjects = true;

                // Nothing will make him run.
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfLowHealth = 0f;
            }
        }

        /// The weapons Mosskin carries, each swapped for a copy of his own.
        /// An empty slot stays empty.
        private static GameObject[] Copies(GameObject[] was, Dictionary<GameObject, GameObject> done, ref int shared)
        {
            if (was == null) { return null; }
            GameObject[] made = new GameObject[was.Length];
            for (int i = 0; i < made.Length; i++)
            {
                GameObject item = was[i];
                if (item == null) { continue; }

                // The same copy for every loadout, so a weapon that comes
                // up twice is one item and not two.
                GameObject mine;
                if (!done.TryGetValue(item, out mine))
                {
                    mine = Mine(item, ref shared);
                    done[item] = mine;
                }
                made[i] = mine;
            }
            return made;
        }

        /// The item the troll was given, made his own: a copy under his prefab
        /// name, registered with the item list, and given a damage table of his
        /// own when it still shares the troll's, scaled to his damage a blow.
        /// If no copy could be made, the troll's own is handed back unchanged.
        private static GameObject Mine(GameObject source, ref int shared)
        {
            string name = PrefabName + "_" + source.name;
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made != null && made.GetComponent<ItemDrop>() != null
                    && !ItemManager.Instance.AddItem(new CustomItem(made, fixReference: false)))
                {
                    Plugin.Log.LogWarning("Mosskin's own " + source.name + " could not be added to the game's item list, so "
                        + "the game will not find a prefab for it when he draws it. He still fights with it. Everything else is unaffected.");
                }
            }
            if (made == null) { return source; }

            ItemDrop dropped = made.GetComponent<ItemDrop>();
            if (dropped == null || dropped.m_itemData == null || dropped.m_itemData.m_shared == null) { return made; }

            // Without this a copied weapon picks up as the troll's own.
            dropped.m_itemData.m_dropPrefab = made;

            ItemDrop template = source.GetComponent<ItemDrop>();
            bool same = template != null && template.m_itemData != null && template.m_itemData.m_shared == dropped.m_itemData.m_shared;
            if (same)
            {
                // The copy still holds the troll's damage table, so scaling it
                // would change every troll. A table of his own is made first.
                ItemDrop.ItemData.SharedData data = Apart(dropped.m_itemData.m_shared);
                if (data == null)
                {
                    Plugin.Log.LogWarning("Mosskin shares " + made.name + " with the troll it was built from and a copy could not be made, so its damage is left alone rather than raising every troll in the world.");
                    return made;
                }
                dropped.m_itemData.m_shared = data;
                shared++;
            }
            HitData.DamageTypes original = dropped.m_itemData.m_shared.m_damages;
            float blockable = original.GetTotalBlockableDamage() > 0f ? original.GetTotalBlockableDamage() : original.GetTotalDamage();
            if (blockable > 0f)
            {
                original.Modify(Hit / blockable);
                dropped.m_itemData.m_shared.m_damages = original;
            }
            return made;
        }

        /// Stands Mosskin in front of the player, for the console and for
        /// testing.
        internal static List<string> Summon()
        {
            List<string> lines = new List<string>();
            if (!On)
            {
                lines.Add("Mosskin is off. Turn the Mosskin boss setting on and load a world again.");
                return lines;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                lines.Add("Mosskin is not in this world's prefab list. The log says why it could not be built.");
                return lines;
            }

            Player player = Player.m_localPlayer;
            if (player == null) { lines.Add("There is nobody here to put him in front of."); return lines; }

            Vector3 at = player.transform.position + player.transform.forward * 14f;
            if (ZoneSystem.instance != null) { at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f; }
            GameObject made = BossOrigin.Raise(prefab, at, Quaternion.LookRotation(-player.transform.forward));

            if (made == null) { lines.Add("He would not spawn."); return lines; }
            Character c = made.GetComponent<Character>();
            lines.Add("Mosskin stands up " + Mathf.RoundToInt(Vector3.Distance(at, player.transform.position)) + " m away with "
                + (c != null ? Mathf.RoundToInt(c.GetMaxHealth()).ToString() : "unknown") + " health.");
            lines.Add("He hunts, he hits, and he can be killed.");
            return lines;
        }
    }
}
