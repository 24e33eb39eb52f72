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
    /// <summary>
    /// Gravejarl, a boss built on the game's own Draugr_Elite, with his own model,
    /// health, damage, size, weaknesses, weapons and loot. Nothing is registered
    /// unless the Gravejarl boss setting is on.
    /// </summary>
    internal static class Gravejarl
    {
        internal const string PrefabName = "MP_Gravejarl";
        private const string BaseCreature = "Draugr_Elite";
        private const string BundleName = "cysara_gravejarl.bundle";
        private const string BundleAsset = "MP_GravejarlV2";
        internal const string BodyName = "GravejarlBody";

        /// <summary>
        /// The game's own weapons his copies are made from.
        /// </summary>
        internal const string SwordPrefab = "draugr_sword";

        internal const string AxePrefab = "draugr_axe";
        internal const string BowPrefab = "draugr_bow";
        internal const string ArrowPrefab = "draugr_arrow";

        /// <summary>
        /// The axe's and the bow's damage as a share of the Damage setting; the sword
        /// takes the full setting.
        /// </summary>
        private const float AxeShare = 1.35f;

        private const float BowShare = 0.55f;

        internal const int Quiver = 40;

        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;

        /// <summary>
        /// How tall he is, as a share of a draugr's frame. 1.0 leaves him at a
        /// draugr's size.
        /// </summary>
        internal static Synced<float> Size;

        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;

        /// <summary>
        /// How far from the altar, in metres, he rises before walking in to it. At
        /// half a metre or less he rises right beside it and stays there.
        /// </summary>
        internal static Synced<float> Arrive;

        internal static Synced<bool> Rack;
        internal static Synced<bool> Bowman;

        /// <summary>
        /// The share of his health, in percent, below which he draws the grave axe.
        /// </summary>
        internal static Synced<int> WoundedAt;

        private static bool _made;
        private static GameObject _arrow;

        internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);

        /// <summary>
        /// Whether he is given his own sword, axe and bow rather than copies of the
        /// draugr's own weapons.
        /// </summary>
        internal static bool RackOn => On && Rack != null && Rack.Value;

        internal static bool BowOn => RackOn && Bowman != null && Bowman.Value;

        internal static string BundleFile => BundleName;

        private static float Hp => Health == null ? 10000f : Mathf.Clamp(Health.Value, 10f, 100000f);

        private static float Hit => Damage == null ? 60f : Mathf.Clamp(Damage.Value, 1f, 2000f);

        private static float Scale => Size == null ? 1.1f : Mathf.Clamp(Size.Value, 0.50f, 3.0f);

        internal static string Soft => WeakTo == null ? "Spirit" : WeakTo.Value;

        internal static string Hard => Resists == null ? "Poison" : Resists.Value;

        internal static float BodyScale => Scale;

        internal static float ArriveFrom => Arrive == null ? 18f : Mathf.Clamp(Arrive.Value, 0f, 90f);

        private static float WoundedShare => (WoundedAt == null ? 50 : Mathf.Clamp(WoundedAt.Value, 5, 95)) / 100f;

        /// <summary>
        /// What the Gravejarl is actually holding, recorded as he is armed, so the log and
        /// the console can say what he carries.
        /// </summary>
        private static readonly List<string> Held = new List<string>();

        internal static IEnumerable<string> Carried => Held;

        /// <summary>
        /// The arrow his bow is loaded with, when he has one.
        /// </summary>
        internal static GameObject ArrowKind => _arrow;

        /// <summary>
        /// The model from the asset bundle.
        /// </summary>
        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        /// <summary>
        /// Draugr prefabs whose weapons are searched when a weapon is not in the
        /// prefab list.
        /// </summary>
        private static readonly string[] Armouries = { "Draugr", "Draugr_Elite", "Draugr_Ranged" };

        internal static void Register()
        {
            if (_made || Enabled == null)
            {
                return;
            }

            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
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

            GameObject body = UnityEngine.Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;

            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("gravejarl_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;

                // The boss flag is what boss-scaling mods are looking for.
                character.m_boss = true;

                BossScaling.Follow(character, "Bonemass", 3);
                BossFooting.Hold(made, "Bonemass", 100f);
            }

            made.transform.localScale = Vector3.one * Scale;
            Arm(made);
            Spare();
            Reach(made);
            Loot(made);

            BossOrigin.Add(made);

            if (made.GetComponent<GravejarlLife>() == null)
            {
                made.AddComponent<GravejarlLife>();
            }

            if (made.GetComponent<GravejarlPowers>() == null)
            {
                made.AddComponent<GravejarlPowers>();
            }

            BossWeakness.Apply(made, Soft, Hard, "The Gravejarl");

            CustomCreature creature = new CustomCreature(made, false, new CreatureConfig
            {
                Faction = Character.Faction.Boss,
            });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("The Gravejarl could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            Plugin.Log.LogInfo("The Gravejarl is ready: built on Draugr_Elite, " + Mathf.RoundToInt(Hp) +
                               " health, " + Mathf.RoundToInt(Hit) + " damage a blow, standing at " +
                               Scale.ToString("0.00") + " of a draugr's frame, carrying " +
                               (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
        }

        /// <summary>
        /// A field-for-field copy of a weapon's shared data, so that changing his copy
        /// does not change the game's own weapon that shares the same block.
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
                foreach (FieldInfo property in typeof(ItemDrop.ItemData.SharedData).GetFields(
                             BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (property != null && !property.IsStatic && !property.IsLiteral)
                    {
                        property.SetValue(copy, property.GetValue(from));
                    }
                }

                return copy;
            }
            catch (Exception ex)
            {
                Plugin.Detail("The Gravejarl could not copy weapon data: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The game's own copy of a weapon: from the prefab list, or else from the
        /// weapons a draugr of the armouries carries.
        /// </summary>
        private static GameObject Find(string source)
        {
            GameObject found = PrefabManager.Instance.GetPrefab(source);
            if (found != null)
            {
                return found;
            }

            foreach (string armoury in Armouries)
            {
                GameObject box = PrefabManager.Instance.GetPrefab(armoury);
                Humanoid man = box == null ? null : box.GetComponent<Humanoid>();
                if (man == null)
                {
                    continue;
                }

                GameObject taken = Among(man.m_defaultItems, source) ?? Among(man.m_randomWeapon, source);
                if (taken != null)
                {
                    Plugin.Detail("The Gravejarl found " + source + " on " + armoury +
                                  " rather than in the world's prefab list.");
                    return taken;
                }
            }

            return null;
        }

        private static GameObject Among(GameObject[] items, string source)
        {
            if (items == null)
            {
                return null;
            }

            foreach (GameObject item in items)
            {
                if (item != null && item.name == source)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// His own copy of a game weapon, its damage set to a share of the Damage
        /// setting and, where given, drawn only below a share of his health.
        /// </summary>
        private static GameObject Mine(string source, float share, float onlyBelow)
        {
            GameObject from = Find(source);
            if (from == null)
            {
                Plugin.Log.LogWarning("The Gravejarl looked for the game's own " + source + " to fight with and it is not in this world, so he goes without that one. Everything else is unaffected.");
                return null;
            }

            return Mine(from, share, onlyBelow);
        }

        private static GameObject Mine(GameObject from, float share, float onlyBelow)
        {
            if (from == null)
            {
                return null;
            }

            string name = PrefabName + "_" + from.name;
            GameObject clone = PrefabManager.Instance.GetPrefab(name);
            if (clone == null)
            {
                clone = PrefabManager.Instance.CreateClonedPrefab(name, from);
                GravejarlArms.Enchant(clone);
                // Without an item registration the game cannot find this prefab by its
                // name when he draws it.
                if (clone != null && !ItemManager.Instance.AddItem(new CustomItem(clone, false)))
                {
                    Plugin.Log.LogWarning("The Gravejarl's own " + from.name + " could not be added to the game's item list, so the game will not find a prefab for it when he draws it and it may not show in his hand. He still fights with it. Everything else is unaffected.");
                }
            }

            if (clone == null)
            {
                return from;
            }

            ItemDrop drop = clone.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return clone;
            }

            drop.m_itemData.m_dropPrefab = clone;

            // A clone still shares the source weapon's shared data; it gets its own so
            // the game's weapon is left unchanged.
            ItemDrop committed = from.GetComponent<ItemDrop>();
            if (committed != null && committed.m_itemData != null &&
                ReferenceEquals(committed.m_itemData.m_shared, drop.m_itemData.m_shared))
            {
                ItemDrop.ItemData.SharedData detail = Apart(drop.m_itemData.m_shared);
                if (detail == null)
                {
                    Plugin.Log.LogWarning("The Gravejarl shares " + from.name + " with the draugr he was built from and a copy could not be made, so it is left alone rather than arming every draugr in the world.");
                    return clone;
                }

                drop.m_itemData.m_shared = detail;
            }

            HitData.DamageTypes damages = drop.m_itemData.m_shared.m_damages;
            float was = damages.GetTotalDamage();
            if (was > 0f && share > 0f)
            {
                damages.Modify(Hit * share / was);
                drop.m_itemData.m_shared.m_damages = damages;
            }

            if (onlyBelow > 0f && onlyBelow < 1f)
            {
                // The AI holds back from this weapon until his health is below this
                // share of his maximum.
                drop.m_itemData.m_shared.m_aiMaxHealthPercentage = onlyBelow;
            }

            return clone;
        }

        /// <summary>
        /// Hands him his sword, axe and, when set, bow and arrows; without those he gets
        /// copies of the draugr's own weapons.
        /// </summary>
        private static void Arm(GameObject made)
        {
            Held.Clear();
            Humanoid human = made.GetComponent<Humanoid>();
            if (human == null)
            {
                Plugin.Log.LogWarning("The Gravejarl has no Humanoid to hand a weapon to, so he fights with whatever the draugr was given. Everything else is unaffected.");
                return;
            }

            if (!RackOn)
            {
                Plain(human);
                return;
            }

            List<GameObject> weapons = new List<GameObject>();

            GameObject blade = Mine(SwordPrefab, 1f, 0f);
            if (blade != null)
            {
                weapons.Add(blade);
                Held.Add("a rusted sword");
            }

            GameObject grave = Mine(AxePrefab, AxeShare, WoundedShare);
            if (grave != null)
            {
                weapons.Add(grave);
                Held.Add("a grave axe he only draws below " +
                         Mathf.RoundToInt(WoundedShare * 100f) + " percent health");
            }

            if (BowOn)
            {
                GameObject bow = Mine(BowPrefab, BowShare, 0f);
                if (bow != null)
                {
                    weapons.Add(bow);
                    Held.Add("a draugr bow for anyone who backs away");

                    GameObject arrow = Find(ArrowPrefab);
                    _arrow = arrow;
                    if (arrow != null)
                    {
                        weapons.Add(arrow);
                    }
                    else
                    {
                        Plugin.Log.LogWarning("The Gravejarl carries a bow but the game has no draugr_arrow to fill his quiver with, so he shoots only if that bow needs no arrows. Everything else is unaffected.");
                    }
                }
            }

            if (weapons.Count == 0)
            {
                Plain(human);
                return;
            }

            human.m_defaultItems = weapons.ToArray();
            human.m_randomWeapon = new GameObject[0];
        }

        /// <summary>
        /// Makes the axe and bow copies when arming him did not.
        /// </summary>
        private static void Spare()
        {
            GameObject made = PrefabManager.Instance.GetPrefab(PrefabName + "_" + AxePrefab);
            if (made == null)
            {
                Mine(AxePrefab, AxeShare, WoundedShare);
            }

            made = PrefabManager.Instance.GetPrefab(PrefabName + "_" + BowPrefab);
            if (made == null)
            {
                Mine(BowPrefab, BowShare, 0f);
            }
        }

        /// <summary>
        /// Replaces the draugr's own weapons with his own copies of them.
        /// </summary>
        private static void Plain(Humanoid human)
        {
            human.m_defaultItems = Copies(human.m_defaultItems);
            human.m_randomWeapon = Copies(human.m_randomWeapon);
            Held.Add("the draugr's own weapon");
        }

        /// <summary>
        /// His own copy of each weapon in the list, so the game's shared item prefabs
        /// are never changed.
        /// </summary>
        private static GameObject[] Copies(GameObject[] was)
        {
            if (was == null || was.Length == 0)
            {
                return was;
            }

            GameObject[] now = new GameObject[was.Length];
            for (int i = 0; i < was.Length; i++)
            {
                now[i] = was[i] == null ? null : Mine(was[i], 1f, 0f);
            }

            return now;
        }

        /// <summary>
        /// Widens how far he notices a player and keeps him from fleeing.
        /// </summary>
        private static void Reach(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return;
            }

            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);

            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfLowHealth = 0f;
        }

        private static readonly string[] Drops = { "Iron", "IronScrap", "Chain", "WitheredBone", "TrophyDraugrElite" };
        private static readonly int[] DropCounts = { 3, 1, 4, 6, 1 };

        /// <summary>
        /// Fixed rewards on his body instead of the draugr's own drops.
        /// </summary>
        private static void Loot(GameObject made)
        {
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop == null)
            {
                drop = made.AddComponent<CharacterDrop>();
            }

            List<CharacterDrop.Drop> loot = new List<CharacterDrop.Drop>();
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject thing = PrefabManager.Instance.GetPrefab(Drops[i]);
                if (thing == null)
                {
                    continue;
                }

                loot.Add(new CharacterDrop.Drop
                {
                    m_prefab = thing,
                    m_amountMin = DropCounts[i],
                    m_amountMax = DropCounts[i],
                    m_chance = 1f,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false,
                });
            }

            drop.m_drops = loot;
            Plugin.Detail("The Gravejarl leaves " + loot.Count + " kinds of reward where he falls.");
        }

        /// <summary>
        /// The console summon: raises him ten metres in front of the local player.
        /// </summary>
        internal static List<string> Summon()
        {
            List<string> report = new List<string>();
            if (!On)
            {
                report.Add("The Gravejarl is off. Turn the Gravejarl boss setting on and load a world again.");
                return report;
            }

            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (made == null)
            {
                report.Add("The Gravejarl is not in this world's prefab list. The log says why he could not be built.");
                return report;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                report.Add("There is nobody here to put him in front of.");
                return report;
            }

            Vector3 where = player.transform.position + player.transform.forward * 10f;
            if (ZoneSystem.instance != null)
            {
                where.y = Mathf.Max(where.y, ZoneSystem.instance.GetGroundHeight(where)) + 0.5f;
            }

            GameObject boss = BossOrigin.Raise(made, where, Quaternion.LookRotation(-player.transform.forward));
            if (boss == null)
            {
                report.Add("He would not spawn.");
                return report;
            }

            Character character = boss.GetComponent<Character>();
            report.Add("The Gravejarl stands up " + Mathf.RoundToInt(Vector3.Distance(where, player.transform.position)) + " m away with " +
                       (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown") + " health.");
            report.Add("He carries " + (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held.ToArray())) + ".");
            return report;
        }
    }
}
