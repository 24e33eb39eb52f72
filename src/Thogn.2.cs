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
    /// Thogn — a boss built on the game's <c>DvergerMage</c>, wearing the model shipped in the mod's
    /// own bundle. His dialog component is removed, his attacks are copies of the Dverger mage's own
    /// weapons re-tuned to his damage, and he leaves his own prize when he falls.
    /// </summary>
    internal static class Thogn
    {
        /// <summary>The spawnable prefab's name.</summary>
        internal const string PrefabName = "MP_Thogn";

        /// <summary>The name of the model instance placed inside the prefab.</summary>
        internal const string BodyName = "ThognBody";

        /// <summary>The name of his cloned nova ring prefab.</summary>
        internal const string NovaName = "MP_ThognNova";

        /// <summary>The bundle the model ships in.</summary>
        private const string BundleName = "cysara_thogn.bundle";

        /// <summary>The asset inside the bundle.</summary>
        private const string BundleAsset = "MP_Thogn";

        /// <summary>The game creature he is cloned from.</summary>
        private const string BaseCreature = "DvergerMage";

        /// <summary>The game's staff-nova ring, which the clone adopts as his nova attack.</summary>
        private const string NovaSource = "DvergerStaffNova_aoe";

        /// <summary>The key that marks the Queen's death.</summary>
        internal const string Unlock = "defeated_queen";

        /// <summary>Indices into <see cref="Arms"/>.</summary>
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

        private static FieldInfo[] _sharedFields;

        /// <summary>
        /// What Thogn's attacks are made of, by prefab name, so a mod that supplies its own version
        /// of any of them is the one that runs.
        /// </summary>
        internal static readonly string[] Arms =
        {
            "Dverger_melee",
            "DvergerStaffFire_fireball",
            "DvergerStaffIce_icebolt",
            "DvergerStaffFire_clusterbomb",
            "DvergerStaffNova"
        };

        /// <summary>How much of <see cref="Hit"/> each attack deals.</summary>
        internal static readonly float[] Shares = { 0.6f, 0.85f, 1f, 0.5f, 0.8f };

        /// <summary>The AI attack interval of each attack.</summary>
        private static readonly float[] Rests = { 4f, 6f, 6f, 25f, 14f };

        /// <summary>What he always leaves where he falls.</summary>
        private static readonly string[] Drops = { "Eitr", "BlackCore", "Carapace", "Softtissue", "TrophyDvergr" };

        /// <summary>How many of each of <see cref="Drops"/>.</summary>
        private static readonly int[] DropCounts = { 8, 3, 10, 10, 1 };

        internal static readonly string[] Materials = { "Eitr", "BlackCore", "Carapace", "Softtissue" };

        internal const float Never = 0.0001f;

        internal static bool On
        {
            get { return Enabled != null && (Enabled.Value || Bosses.Everyone); }
        }

        private static float Hp
        {
            get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 24000f; }
        }

        internal static float Hit
        {
            get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 150f; }
        }

        private static float Scale
        {
            get { return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.6f; }
        }

        internal static string Soft
        {
            get { return WeakTo != null ? WeakTo.Value : "Poison"; }
        }

        internal static string Hard
        {
            get { return Resists != null ? Resists.Value : "Frost"; }
        }

        /// <summary>The scale the whole character is built at.</summary>
        internal static float BodyScale { get { return Scale; } }

        /// <summary>The configured arrival distance, clamped to 0–90, 14 by default.</summary>
        internal static float ArriveFrom
        {
            get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 14f; }
        }

        /// <summary>The shipped file name.</summary>
        internal static string BundleFile { get { return BundleName; } }

        /// <summary>The body model, or null when the shipped bundle is missing or unreadable.</summary>
        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        internal static string ArmName(int index)
        {
            return "MP_Thogn_" + Arms[index];
        }

        /// <summary>The <see cref="Arms"/> index of one of his attacks, or -1.</summary>
        internal static int ArmIndex(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return -1;
            for (int i = 0; i < Arms.Length; i++)
            {
                if (prefab == ArmName(i)) return i;
            }
            return -1;
        }

        internal static bool Is(Character character)
        {
            return character != null && Utils.GetPrefabName(character.gameObject) == PrefabName;
        }

        /// <summary>
        /// The whole character: the mage's own humanoid with its renderers switched off, the model
        /// placed inside it, and the Dverger's own weapons copied and re-tuned as his attacks.
        /// </summary>
        internal static void Register()
        {
            // Runs at most once, and only after the settings exist; a failure partway leaves _made
            // false, so a later call tries again.
            if (_made || Enabled == null) return;

            GameObject model = Bundles.Prefab(BundleName, BundleAsset);
            if (model == null)
            {
                Plugin.Log.LogWarning("Thogn has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone " + BaseCreature + ", so Thogn is unavailable. Everything else is unaffected.");
                return;
            }
            // The mage's renderers are hidden before the model goes in, so the count covers only
            // the mage's own renderers.
            int hidden = Hide(made);

            // The model goes under the clone at its origin, so every reference into the clone's own
            // hierarchy stays as built.
            GameObject body = Object.Instantiate(model, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            // Only the root is scaled, so the model grows with the collider and everything else in
            // the hierarchy.
            made.transform.localScale = Vector3.one * Scale;

            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("thogn_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                // Zero stagger factor means hits never build toward a stagger.
                character.m_staggerDamageFactor = 0f; // never nailed to the spot mid-cast

                // Scaled and footed after the Queen.
                BossScaling.Follow(character, "SeekerQueen", 6);
                BossFooting.Hold(made, "SeekerQueen", 100f);
            }

            // A boss has nothing to say.
            NpcTalk talk = made.GetComponent<NpcTalk>();
            // DestroyImmediate, because this is a prefab being built, not a live object.
            if (talk != null) Object.DestroyImmediate(talk);

            int armed = Arm(made);
            Reach(made);
            // The prize is registered before Loot, which looks up its items by prefab name.
            ThognPrize.Register();
            Loot(made);
            ThognPowers.RegisterKin();

            BossOrigin.Add(made);

            // Guarded so the component is never added twice.
            if (made.GetComponent<ThognLife>() == null) made.AddComponent<ThognLife>();
            if (made.GetComponent<ThognPowers>() == null) made.AddComponent<ThognPowers>();
            BossWeakness.Apply(made, Kind(Soft), Kind(Hard), "Thogn");

            var creature = new CustomCreature(made, false, new CreatureConfig
            {
                Faction = Character.Faction.Boss
            });
            // If the add fails, _made stays false.
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Thogn could not be added as a creature. Everything else is unaffected.");
                return;
            }

            _made = true;
            Plugin.Log.LogInfo("Thogn is ready: built on " + BaseCreature + ", " + hidden + " of its own renderers hidden, "
                + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage on his hardest cast, " + armed
                + " attacks of his own, standing at " + Scale.ToString("0.00") + " of a Dverger's frame.");
        }

        /// <summary>Blank means the option became empty, and the game reads blank as nothing at all.</summary>
        private static string Kind(string kind)
        {
            // Worked example: an empty weakness setting becomes "None" before it is applied.
            return string.IsNullOrEmpty(kind) ? "None" : kind;
        }

        /// <summary>
        /// Switches off the mage's own renderers rather than removing them, so the hierarchy stays
        /// as the game built it.
        /// </summary>
        private static int Hide(GameObject made)
        {
            int count = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // forceRenderingOff leaves each renderer and its references in place while drawing
                // nothing.
                renderer.forceRenderingOff = true;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Gives him his own copies of the Dverger's weapons in place of whatever the mage was given,
        /// and clears the mage's random loadout.
        /// </summary>
        private static int Arm(GameObject made)
        {
            Humanoid body = made.GetComponent<Humanoid>();
            if (body == null)
            {
                Plugin.Log.LogWarning("Thogn has no Humanoid to hand a staff to, so he fights with whatever the Dverger mage was given. Everything else is unaffected.");
                return 0;
            }

            // One ring for the whole boss (see NovaRing) rather than one per cast.
            GameObject nova = Thogn.NovaRing();

            var items = new List<GameObject>();
            for (int i = 0; i < Arms.Length; i++)
            {
                GameObject arm = Mine(i, nova);
                if (arm != null) items.Add(arm);
            }
            // With no copies at all, the mage's loadout is left exactly as it was.
            if (items.Count == 0)
            {
                Plugin.Log.LogWarning("Thogn found none of the Dverger mage's own attacks in this world, so he keeps whatever the game gave the mage. Everything else is unaffected.");
                return 0;
            }

            body.m_defaultItems = items.ToArray();
            // The random loadouts are emptied so only his own copies are ever handed out.
            body.m_randomWeapon = new GameObject[0];
            body.m_randomArmor = new GameObject[0];
            body.m_randomShield = new GameObject[0];
            body.m_randomSets = new Humanoid.ItemSet[0];
            body.m_randomItems = new Humanoid.RandomItem[0];
            return items.Count;
        }

        /// <summary>The nova ring his nova fires, cloned on first use.</summary>
        private static GameObject NovaRing()
        {
            GameObject made = PrefabManager.Instance.GetPrefab(NovaName);
            // A second call returns the ring already made instead of cloning again.
            if (made != null) return made;

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(NovaName, NovaSource);
            Aoe ring = clone != null ? clone.GetComponent<Aoe>() : null;
            if (ring == null)
            {
                Plugin.Log.LogWarning("Could not clone the game's " + NovaSource + " for Thogn's ice ring, so his ring is the Dverger mage's own and it bites him too. Everything else is unaffected.");
                return null;
            }

            // The ring takes its damage from the attack that fires it.
            ring.m_useAttackSettings = true;

            // Enemies only: never its owner, his own kind or his friends.
            ring.m_hitOwner = false;
            ring.m_hitSame = false;
            ring.m_hitFriendly = false;
            ring.m_hitEnemy = true;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            return clone;
        }

        /// <summary>One of his own attacks, or null to leave the mage's alone.</summary>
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
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                // A failed add is only logged; the clone is still used as his weapon.
                if (made != null
                    && !ItemManager.Instance.AddItem(new CustomItem(made, false)))
                {
                    Plugin.Detail("Thogn's own " + source.name + " could not be added to the game's item list, so the game "
                        + "logs a missing item each time he readies it. He still fights with it.");
                }
            }

            var drop = made != null ? made.GetComponent<ItemDrop>() : null;
            // Without its own item data, editing the clone could reach the mage's, so the attack
            // is dropped.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Thogn could not copy " + source.name + ", so he goes without it rather than changing every Dverger mage in the world.");
                return null;
            }

            // A clone copies the reference to its shared data, so this is the mage's own copy until it
            // is swapped for one of its own.
            var original = source.GetComponent<ItemDrop>();
            // Only when the clone still points at the mage's shared data is a copy made; if the
            // clone already holds its own, as on a second pass, it is edited in place.
            if (original != null && original.m_itemData != null && original.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                // Without this swap, the damage, interval and attack edits below would change
                // every Dverger mage's weapon too.
                var own = Thogn.Apart(drop.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("Thogn shares " + source.name + " with the Dverger mage and a copy could not be made, so he goes without it rather than changing every Dverger mage in the world.");
                    return null;
                }
                drop.m_itemData.m_shared = own;
            }

            var shared = drop.m_itemData.m_shared;

            // Every attack drops as the item it came from.
            drop.m_itemData.m_dropPrefab = made;

            // The damage is rescaled so each attack totals its share of his hit.
            var power = shared.m_damages;
            float source_total = power.GetTotalDamage();
            // A weapon with no damage at all gets a single point of frost, so the rescale below
            // has a nonzero total to divide by and the attack still lands its share.
            if (source_total <= 0f) { power = default(HitData.DamageTypes); power.m_frost = 1f; source_total = 1f; }
            // Worked example at the defaults: the fireball's total damage becomes 150 × 0.85 =
            // 127.5, whatever the stock staff dealt, because every damage type is multiplied by
            // the same factor and keeps its proportion.
            float carried = Thogn.Hit * Thogn.Shares[index] / source_total;
            power.Modify(carried);
            shared.m_damages = power;
            // Worked example: the shower waits 25 seconds between casts, the poke 4.
            shared.m_aiAttackInterval = Thogn.Rests[index];

            // His own copy of the attack, so the mage's stays as the game built it; the nova fires
            // his own ring.
            if (shared.m_attack != null)
            {
                var attack = shared.m_attack.Clone();

                // Index 4 is the nova; when the ring could not be cloned, the attack keeps the
                // mage's own projectile.
                if (index == 4 && nova != null) attack.m_attackProjectile = nova;

                shared.m_attack = attack;
            }

            // The shower and the nova stay out of the stock AI's own rotation.
            if (index == 3 || index == 4)
            {
                // A health threshold this small keeps the stock AI from picking these two attacks
                // in its own rotation; they are left for other code to fire.
                shared.m_aiMaxHealthPercentage = Never;
                // The shower stays prioritized so that when it is chosen, it goes ahead of the
                // others.
                shared.m_aiPrioritized = index == 3;
            }

            return made;
        }

        /// <summary>
        /// A field-by-field copy of an item's shared data, so his edits never reach the mage's own.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            if (from == null) return null;
            try
            {
                if (_sharedFields == null)
                {
                    // The field list is read once and reused; it includes non-public fields so the
                    // copy misses nothing the game stores.
                    _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                var to = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo f in _sharedFields)
                {
                    // Constants and statics belong to the type, not the instance, so they are
                    // skipped.
                    if (f == null || f.IsStatic || f.IsLiteral) continue;
                    // This is a shallow copy: reference fields, such as the attack, still point at
                    // the mage's objects, which is why the attack is cloned separately.
                    f.SetValue(to, f.GetValue(from));
                }
                return to;
            }
            catch (System.Exception ex)
            {
                // On failure the caller gets null and goes without that attack rather than touch
                // the mage's data.
                Plugin.Detail("Thogn could not copy weapon data: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// What he hunts with: a wider alert and view range, no chase limit, attacks on player
        /// structures, and no fleeing.
        /// </summary>
        private static void Reach(GameObject made)
        {
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai == null) return;
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            // Zero here means he has no chase limit.
            ai.m_maxChaseDistance = 0f;
            ai.m_attackPlayerObjects = true;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            // Zero health fraction, so he never flees when hurt.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_aggravatable = false;
            ai.m_avoidWater = false;
        }

        /// <summary>
        /// What he leaves behind: his fixed rewards, and his trophy and horn, one per player.
        /// </summary>
        private static void Loot(GameObject made)
        {
            CharacterDrop drops = made.GetComponent<CharacterDrop>();
            if (drops == null) drops = made.AddComponent<CharacterDrop>();

            var list = new List<CharacterDrop.Drop>();
            // Drops and DropCounts are read by the same index, so both arrays must stay the same
            // length and order.
            for (int i = 0; i < Drops.Length; i++) Add(list, Drops[i], DropCounts[i], false);
            // One per player, so every player present gets a trophy and a horn.
            Add(list, "MP_ThognTrophy", 1, true);
            Add(list, "MP_ThognHorn", 1, true);
            drops.m_drops = list;
            Plugin.Detail("Thogn leaves " + list.Count + " kinds of reward where he falls.");
        }

        /// <summary>One reward, via the prefab the game and the mod already know, or none at all.</summary>
        private static void Add(List<CharacterDrop.Drop> list, string name, int count, bool each)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Thogn was to leave " + name + " where he falls and the game has none, "
                    + "so that one is left out. Everything else is unaffected.");
                return;
            }
            list.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = count,
                m_amountMax = count,
                m_chance = 1f,
                m_onePerPlayer = each,
                m_levelMultiplier = false
            });
        }

        /// <summary>The first living Thogn within the given distance, or null.</summary>
        internal static Character Standing(Vector3 near, float within)
        {
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate.IsDead() || !Is(candidate)) continue;
                // Distance is measured on the ground plane only; height is ignored.
                if (Utils.DistanceXZ(candidate.transform.position, near) <= within) return candidate;
            }
            return null;
        }

        internal static List<string> Summon()
        {
            var reply = new List<string>();
            if (!On)
            {
                reply.Add("Thogn is off. Turn the Thogn boss setting on and load a world again.");
                return reply;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                reply.Add("Thogn is not in this world's prefab list. The log says why he could not be built.");
                return reply;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                reply.Add("There is nobody here to put him in front of.");
                return reply;
            }

            // Worked example: he appears 12 m ahead of the player, facing back toward them.
            Vector3 place = player.transform.position + player.transform.forward * 12f;
            if (ZoneSystem.instance != null)
            {
                // Raised to at least ground height plus half a metre, so he never spawns inside
                // the terrain.
                place.y = Mathf.Max(place.y, ZoneSystem.instance.GetGroundHeight(place)) + 0.5f;
            }

            GameObject thogn = BossOrigin.Raise(prefab, place, Quaternion.LookRotation(-player.transform.forward));
            if (thogn == null)
            {
                reply.Add("He would not come.");
                return reply;
            }
            MonsterAI ai = thogn.GetComponent<MonsterAI>();
            // Makes him come for the player at once instead of waiting to notice them.
            if (ai != null) ai.SetHuntPlayer(true);

            var character = thogn.GetComponent<Character>();
            reply.Add("Thogn the Unanswering stands " + Mathf.RoundToInt(Vector3.Distance(place, player.transform.position)) + " m away with "
                + (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown") + " health.");
            reply.Add("He hunts, he casts, and he can be killed. cysara thogn clear sends him and whoever answered him away.");
            return reply;
        }

        internal static List<string> Clear()
        {
            var reply = new List<string>();
            if (ZNetScene.instance == null)
            {
                reply.Add("There is no world to clear him from.");
                return reply;
            }
            int cleared = 0;
            // Iterates over a copy, because destroying characters changes the live list.
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            {
                if (character == null || !Is(character)) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                // Objects with no valid network view are skipped, since they cannot be destroyed
                // over the network.
                if (view == null || !view.IsValid()) continue;
                ThognPowers powers = character.GetComponent<ThognPowers>();
                // SendAway runs before destruction so whatever answered him is cleared along with
                // him.
                if (powers != null) powers.SendAway();
                // Ownership is claimed first, because only the owner may destroy a networked
                // object.
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(character.gameObject);
                cleared++;
            }
            reply.Add(cleared > 0 ? "Sent " + cleared + " Thogn away, and whoever answered him." : "There is no Thogn standing about.");
            return reply;
        }
    }
}
