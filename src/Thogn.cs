using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content
{
    // Thogn the Unanswering, a boss built on the game's Dverger mage: his own
    // model, his own copies of the mage's attacks, his own loot and powers.
    internal static class Thogn
    {
        internal const string PrefabName = "MP_Thogn";
        internal const string BodyName = "ThognBody";
        internal const string NovaName = "MP_ThognNova";
        private const string BundleName = "cysara_thogn.bundle";
        private const string BundleAsset = "MP_Thogn";
        private const string BaseCreature = "DvergerMage";
        private const string NovaSource = "DvergerStaffNova_aoe";

        // The game's own attacks, lifted out of the mage and handed on. If any
        // of them is absent the kit is built from the ones that are present,
        // and if none is, he keeps the mage's own.
        internal static readonly string[] Arms = { "Dverger_melee", "DvergerStaffFire_fireball", "DvergerStaffIce_icebolt", "DvergerStaffFire_clusterbomb", "DvergerStaffNova" };

        internal const string Unlock = "defeated_queen";

        // Indices into Arms.
        internal const int Poke = 0;
        internal const int Fireball = 1;
        internal const int Icebolt = 2;
        internal const int Shower = 3;
        internal const int Nova = 4;

        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;
        internal static Synced<float> Arrive;

        private static bool _made;

        /// <summary>
        /// This is false until the settings exist. Otherwise the boss is on when his own switch or
        /// Bosses.Everyone is set.
        /// </summary>
        internal static bool On { get { return Enabled != null && (Enabled.Value || Bosses.Everyone); } }

        /// <summary>
        /// Out-of-range settings are pinned, for example 500000 becomes 200000. The literal applies
        /// only before settings are bound.
        /// </summary>
        private static float Hp { get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 24000f; } }

        internal static float Hit { get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 150f; } }

        private static float Scale { get { return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.6f; } }

        internal static string Soft { get { return WeakTo != null ? WeakTo.Value : "Poison"; } }
        internal static string Hard { get { return Resists != null ? Resists.Value : "Frost"; } }

        internal static float BodyScale { get { return Scale; } }

        internal static float ArriveFrom { get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 14f; } }

        internal static string BundleFile { get { return BundleName; } }

        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        internal static string ArmName(int index)
        {
            return PrefabName + "_" + Arms[index];
        }

        // Which arm a prefab name is, or -1 for anything that is not one of
        // his.
        internal static int ArmIndex(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return -1;
            // Only the names built by ArmName match, not the game's originals.
            for (int i = 0; i < Arms.Length; i++) if (prefab == ArmName(i)) return i;
            return -1;
        }

        internal static bool Is(Character character)
        {
            return character != null && Utils.GetPrefabName(character.gameObject) == PrefabName;
        }

        internal static void Register()
        {
            // _made is set only after the creature is added. A null Enabled means the settings are
            // not bound yet, so nothing is built.
            if (_made || Enabled == null) return;

            GameObject body = Bundles.Prefab(BundleName, BundleAsset);
            if (body == null)
            {
                // The bundle is missing or no longer carries him: the boss is
                // left out and the rest of the game is untouched.
                Plugin.Log.LogWarning("Thogn has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone DvergerMage, so Thogn is unavailable. Everything else is unaffected.");
                return;
            }

            // Every renderer is switched off before his own model is instantiated under the clone,
            // so his model stays visible. Swapping these two steps would hide him as well.
            int hidden = Hide(made);

            GameObject model = UnityEngine.Object.Instantiate(body, made.transform);
            model.name = BodyName;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;
            // One factor on the root, so the model and the mage's colliders
            // grow together.
            made.transform.localScale = Vector3.one * Scale;

            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("thogn_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                // At zero, damage adds nothing towards a stagger.
                character.m_staggerDamageFactor = 0f;
                BossScaling.Follow(character, "SeekerQueen", 6);
                BossFooting.Hold(made, "SeekerQueen", 100f);
            }

            // The Dverger's talking behaviour is not his.
            NpcTalk talk = made.GetComponent<NpcTalk>();
            if (talk != null) UnityEngine.Object.DestroyImmediate(talk);

            int taken = Arm(made);

            Reach(made);

            // His spoil, before the loot so the table takes it with everything else.
            ThognPrize.Register();

            Loot(made);

            ThognPowers.RegisterKin();

            BossOrigin.Add(made);

            if (made.GetComponent<ThognLife>() == null)
            {
                made.AddComponent<ThognLife>();
            }

            if (made.GetComponent<ThognPowers>() == null)
            {
                made.AddComponent<ThognPowers>();
            }
            // An empty setting is passed on as "None".
            BossWeakness.Apply(made, Kind(Soft), Kind(Hard), "Thogn");

            CustomCreature custom = new CustomCreature(made, false,
                new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(custom))
            {
                Plugin.Log.LogWarning("Thogn could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            Plugin.Log.LogInfo("Thogn is ready: built on " + BaseCreature + ", " + hidden + " of its own renderers hidden, "
                + Mathf.RoundToInt(Hp) + " health, "
                + Mathf.RoundToInt(Hit) + " damage on his hardest cast, "
                + taken + " attacks of his own, standing at " + Scale.ToString("0.00") + " of a Dverger's frame.");
        }

        private static string Kind(string kind)
        {
            return string.IsNullOrEmpty(kind) ? "None" : kind;
        }

        // Every renderer of the cloned mage is switched off, so only his own
        // model draws.
        private static int Hide(GameObject made)
        {
            int n = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                renderer.forceRenderingOff = true;
                n++;
            }
            return n;
        }

        // Hands Thogn the game's own attacks, as copies in his own name, and
        // clears every random item the mage could be given.
        // Returns how many attacks he is armed with, for the log.
        private static int Arm(GameObject made)
        {
            Humanoid humanoid = made.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("Thogn has no Humanoid to hand a staff to, so he fights with whatever the Dverger mage was given. Everything else is unaffected.");
                return 0;
            }

            // His own nova ring first, so his nova attack can point at it.
            GameObject nova = NovaRing();

            List<GameObject> kit = new List<GameObject>();
            for (int i = 0; i < Arms.Length; i++)
            {
                GameObject arm = Mine(i, nova);
                if (arm != null) kit.Add(arm);
            }
            if (kit.Count == 0)
            {
                Plugin.Log.LogWarning("Thogn found none of the Dverger mage's own attacks in this world, so he keeps whatever the game gave the mage. Everything else is unaffected.");
                return 0;
            }

            // The random lists are emptied so no mage gear is rolled in beside his kit.
            humanoid.m_defaultItems = kit.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            return kit.Count;
        }

        // His own copy of the game's nova ring, set to use the attack's
        // settings and hit only enemies, never himself or his side.
        private static GameObject NovaRing()
        {
            // The ring is registered once. A later call returns that prefab instead of cloning the
            // name again.
            GameObject existing = PrefabManager.Instance.GetPrefab(NovaName);
            if (existing != null) return existing;

            GameObject ring = PrefabManager.Instance.CreateClonedPrefab(NovaName, NovaSource);
            Aoe aoe = ring != null ? ring.GetComponent<Aoe>() : null;
            if (aoe == null)
            {
                Plugin.Log.LogWarning("Could not clone the game's " + NovaSource + " for Thogn's ice ring, so his ring is the Dverger mage's own and it bites him too. Everything else is unaffected.");
                return null;
            }

            // With attack settings on, the ring deals the nova arm's scaled damage rather than its
            // own. The hit flags keep it off him and his side.
            aoe.m_useAttackSettings = true;
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitFriendly = false;
            aoe.m_hitEnemy = true;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(ring, false));
            return ring;
        }

        // One arm as he uses it: a copy of the game's own attack prefab in
        // his own name, with his damage and its own rest, and with the shared
        // weapon data apart when it is shared with the mage's.
        private static GameObject Mine(int index, GameObject nova)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(Arms[index]);
            if (source == null)
            {
                Plugin.Log.LogWarning("Thogn looked for the game's own " + Arms[index]
                    + " and it is not in this world, so he goes without that one. Everything else is unaffected.");
                return null;
            }

            string name = ArmName(index);
            // A copy made earlier under his name is reused, and only its data is reset below.
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
                // Failing to register the item is logged at detail level only; the arm is still
                // used.
                if (prefab != null && !ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
                {
                    Plugin.Detail("Thogn's own " + source.name + " could not be added to the game's item list, so the game logs a missing item each time he readies it. He still fights with it.");
                }
            }

            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Without its own item data the copy could only be armed by touching the source, so
            // the arm is dropped.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Thogn could not copy " + source.name + ", so he goes without it rather than changing every Dverger mage in the world.");
                return null;
            }

            ItemDrop sourceDrop = source.GetComponent<ItemDrop>();
            // A cloned prefab can still hold the very same shared record as the mage's. Writing
            // damage, rests or attacks into that record would change every Dverger mage, so the
            // record is replaced by a copy first.
            if (sourceDrop != null && sourceDrop.m_itemData != null && sourceDrop.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData apart = Apart(drop.m_itemData.m_shared);
                if (apart == null)
                {
                    Plugin.Log.LogWarning("Thogn shares " + source.name + " with the Dverger mage and a copy could not be made, so he goes without it rather than changing every Dverger mage in the world.");
                    return null;
                }
                drop.m_itemData.m_shared = apart;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // The drop prefab points at his copy, not the game's original.
            drop.m_itemData.m_dropPrefab = prefab;

            // Scaled so the total is his share of Hit; an attack with no
            // damage at all becomes frost.
            HitData.DamageTypes damages = shared.m_damages;
            float total = damages.GetTotalDamage();
            if (total <= 0f)
            {
                // A zero total would divide by zero below. With frost 1 and total 1, the nova at
                // default settings comes out at 150 × 0.8 = 120 frost.
                damages = new HitData.DamageTypes();
                damages.m_frost = 1f;
                total = 1f;
            }
            // Every damage type is scaled by one factor, so the total becomes Hit times the arm's
            // share. For example, with Hit 150 and a fireball totalling 50, the share 0.85 gives a
            // factor of 127.5 / 50 = 2.55.
            damages.Modify(Hit * Shares[index] / total);
            shared.m_damages = damages;

            // Each arm's time between uses, for example 25 for the shower and 4 for the poke.
            shared.m_aiAttackInterval = Rests[index];

            if (shared.m_attack != null)
            {
                // Apart copies field values one by one, so reference fields such as the attack
                // still point at the mage's object. This clone keeps the projectile change below
                // off the mage.
                Attack attack = shared.m_attack.Clone();
                // 4 is Nova. Without his own ring he fires the mage's, which bites him too.
                if (index == 4 && nova != null)
                {
                    attack.m_attackProjectile = nova;
                }

                shared.m_attack = attack;
            }

            // 3 and 4 are Shower and Nova. Both get the Never health limit, and only the shower is
            // marked prioritized.
            if (index == 3 || index == 4)
            {
                shared.m_aiMaxHealthPercentage = Never;
                shared.m_aiPrioritized = index == 3;
            }

            return prefab;
        }

        // A field-by-field copy of a shared weapon record, so changing his
        // never changes the mage's.
        internal static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            if (from == null) return null;
            try
            {
                // The field list is fetched on the first call and reused after that.
                if (_sharedFields == null)
                {
                    _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                ItemDrop.ItemData.SharedData copy = new ItemDrop.ItemData.SharedData();
                FieldInfo[] fields = _sharedFields;
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (field == null || field.IsStatic || field.IsLiteral) continue;
                    field.SetValue(copy, field.GetValue(from));
                }
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Detail("Thogn could not copy weapon data: " + e.Message);
                return null;
            }
        }

        // His sight and chase: he sees far, never gives up the chase, goes
        // after player buildings and never flees.
        private static void Reach(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null) return;

            // Max keeps a longer range the mage already had.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            // Zero here, with the flag above off, removes both ways he could flee.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_aggravatable = false;
            ai.m_avoidWater = false;
        }

        // His reward, and his trophy and horn once per player.
        private static void Loot(GameObject made)
        {
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop == null) drop = made.AddComponent<CharacterDrop>();

            List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();

            for (int i = 0; i < Drops.Length; i++) Add(list, Drops[i], DropCounts[i], false);

            Add(list, "MP_ThognTrophy", 1, true);
            Add(list, "MP_ThognHorn", 1, true);

            drop.m_drops = list;
            Plugin.Detail("Thogn leaves " + list.Count + " kinds of reward where he falls.");
        }

        // A drop of what is actually in the world: a missing name loses one
        // entry and says which, and the rest of the loot still drops.
        private static void Add(List<CharacterDrop.Drop> list, string name, int count, bool each)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Thogn was to leave " + name + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                return;
            }

            list.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = count,
                m_amountMax = count,
                m_chance = 1f,
                m_onePerPlayer = each,
                m_levelMultiplier = false,
            });
        }

        /// <summary>
        /// The first living Thogn within a distance of a point, or null.
        /// </summary>
        internal static Character Standing(Vector3 near, float within)
        {
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate.IsDead() || !Is(candidate)) continue;
                // Only horizontal distance counts, so height differences are ignored.
                if (Utils.DistanceXZ(candidate.transform.position, near) <= within) return candidate;
            }
            return null;
        }

        // Put him on the ground in front of the local player and send him
        // hunting.
        internal static List<string> Summon()
        {
            List<string> report = new List<string>();
            if (!On)
            {
                report.Add("Thogn is off. Turn the Thogn boss setting on and load a world again.");
                return report;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                report.Add("Thogn is not in this world's prefab list. The log says why he could not be built.");
                return report;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                report.Add("There is nobody here to put him in front of.");
                return report;
            }

            Vector3 spot = player.transform.position + player.transform.forward * 12f;
            if (ZoneSystem.instance != null)
            {
                // He takes the higher of the player's height and the ground, plus 0.5. For
                // example, a player at 30 over ground at 32 gives 32.5. Without a ZoneSystem the
                // player's height is kept.
                spot.y = Mathf.Max(spot.y, ZoneSystem.instance.GetGroundHeight(spot)) + 0.5f;
            }

            // Looking along the player's reversed forward turns him to face the player.
            GameObject made = BossOrigin.Raise(prefab, spot, Quaternion.LookRotation(-player.transform.forward));
            if (made == null)
            {
                report.Add("He would not come.");
                return report;
            }

            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null) ai.SetHuntPlayer(true);

            Character character = made.GetComponent<Character>();
            // Measured from the raised spot, so this can read a little over 12.
            report.Add("Thogn the Unanswering stands " + Mathf.RoundToInt(Vector3.Distance(spot, player.transform.position))
                + " m away with "
                + (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown")
                + " health.");
            report.Add("He hunts, he casts, and he can be killed. cysara thogn clear sends him and whoever answered him away.");
            return report;
        }

        // Removes every Thogn through ZNetScene.Destroy, taking ownership
        // first, and sends his companions away with him (ThognPowers.SendAway).
        internal static List<string> Clear()
        {
            List<string> report = new List<string>();
            if (ZNetScene.instance == null)
            {
                report.Add("There is no world to clear him from.");
                return report;
            }

            int cleared = 0;
            // The loop walks a copy, since destroying a character can take it out of the live list
            // mid-walk.
            foreach (Character candidate in new List<Character>(Character.GetAllCharacters()))
            {
                if (candidate == null || !Is(candidate)) continue;
                ZNetView net = candidate.GetComponent<ZNetView>();
                // Characters with no valid network view are skipped and not counted.
                if (net == null || !net.IsValid()) continue;

                ThognPowers powers = candidate.GetComponent<ThognPowers>();
                // His companions are sent away while he still exists.
                if (powers != null) powers.SendAway();

                // Ownership is claimed so the destroy is carried out from this peer.
                if (!net.IsOwner()) net.ClaimOwnership();
                ZNetScene.instance.Destroy(candidate.gameObject);
                cleared++;
            }

            report.Add(cleared > 0 ? "Sent " + cleared + " Thogn away, and whoever answered him." : "There is no Thogn standing about.");
            return report;
        }

        /// <summary>
        /// Shares and Rests are read by arm index, so both must keep the order of Arms and have at
        /// least five entries, or Mine throws.
        /// </summary>
        internal static readonly float[] Shares = { 0.6f, 0.85f, 1f, 0.5f, 0.8f };
        private static readonly float[] Rests = { 4f, 6f, 6f, 25f, 14f };

        // The shared record's fields, looked up once.
        private static FieldInfo[] _sharedFields;

        internal const float Never = 0.0001f;

        /// <summary>
        /// DropCounts pairs with Drops by index and must be at least as long.
        /// </summary>
        private static readonly string[] Drops = { "Eitr", "BlackCore", "Carapace", "Softtissue", "TrophyDvergr" };
        private static readonly int[] DropCounts = { 8, 3, 10, 10, 1 };

        internal static readonly string[] Materials = { "Eitr", "BlackCore", "Carapace", "Softtissue" };
    }
}
