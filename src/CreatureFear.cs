/*
 * Makes hostile creatures run from a player whose gear stands well above their tier, and also
 * holds a creature mover and two crescent weapon powers. For the fear, the local player's update
 * writes a gear tier onto its own avatar's ZDO every three seconds. The patched MonsterAI update
 * reads the tier of the player it targets, judges the creature once every two to two and a half
 * seconds, and while it is afraid runs only the base AI update and then flees, or calms down past
 * 35 m. Nests and spawners gather into a shared set of homes, and no creature flees near one.
 * CreatureMover claims ownership of a character before it sets the transform, the rigidbody and
 * the ZDO. The crescent classes clamp dictionary settings into MoonTurn and FullMoon state: a turn
 * pays stamina and strikes every character in a radius with fire, and a chain of blows looses a
 * ring of projectile crescents.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Creatures weigh the player before they pick the fight.
    //
    // The mechanism is gear tiers: each player publishes the tier of its
    // armour and weapon on its own avatar, and a creature that stands far
    // enough below it flees instead of fighting. Bosses, tamed creatures,
    // folk, bounties and creatures near a home never flee.
    [HarmonyPatch]
    internal static class CreatureFear
    {
        /// <summary>
        /// Both settings may be null until they are set; On treats a null Enabled as off, and
        /// Distance treats a null Gap as a gap of 2.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> Gap;

        internal static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// The gap is clamped to 1..6, so a configured 9 acts as 6 and a configured 0 acts as 1.
        /// </summary>
        private static int Distance => Gap != null ? Mathf.Clamp(Gap.Value, 1, 6) : 2;

        // What the player wears and holds: armour and weapon, each to its
        // tier, so stripping down brings the creature back.
        internal static int ArmourTier(float armour)
        {
            // Armour of 40 gives tier 2, because 36 ≤ 40 < 50; armour of 100 gives tier 6.
            return Step(ArmourSteps, armour);
        }

        internal static int WeaponTier(float damage)
        {
            // Damage of 70 gives tier 3, because 65 ≤ 70 < 85; a player holding no weapon passes 0
            // and gets tier 0.
            return Step(WeaponSteps, damage);
        }

        internal static int PowerOf(float armour, float damage)
        {
            // Integer division rounds down: armour tier 5 and weapon tier 2 give 7 / 2 = 3, so
            // both pieces of gear must rise to lift the published power.
            return (ArmourTier(armour) + WeaponTier(damage)) / 2;
        }

        // A creature of three stars or more counts one tier higher.
        internal static bool FarBelow(int creature, int stars, int power, int gap)
        {
            // Judge passes body.GetLevel() as stars. With creature tier 2 at level 3, judged is 3;
            // a power of 5 with a gap of 2 gives 5 - 3 = 2 ≥ 2, so the creature is far below. A
            // gap under 1 is treated as 1, so a creature is never far below an equal power.
            int judged = creature + (stars >= 3 ? 1 : 0);
            return power - judged >= Mathf.Max(1, gap);
        }

        /// <summary>
        /// Each table has seven ascending thresholds, so tiers run from 0 to 6; the first threshold
        /// is 0, so values at or just above zero land in tier 0.
        /// </summary>
        private static readonly float[] ArmourSteps = { 0f, 16f, 36f, 50f, 62f, 74f, 88f };
        private static readonly float[] WeaponSteps = { 0f, 25f, 45f, 65f, 85f, 105f, 125f };

        /// <summary>
        /// Scans every step without breaking and keeps the last index whose threshold the value
        /// reaches, which is the highest tier only because the arrays ascend; a negative value
        /// matches nothing and stays at 0.
        /// </summary>
        private static int Step(float[] steps, float value)
        {
            int tier = 0;
            for (int i = 0; i < steps.Length; i++)
            {
                if (value >= steps[i])
                {
                    tier = i;
                }
            }
            return tier;
        }

        // Natural homes, found from the object rather than a scene scan:
        // a nest registers its area, a spawner its own place.
        private static readonly HashSet<MonoBehaviour> Homes = new HashSet<MonoBehaviour>();

        // Where a creature guards, judged by where it lives now.
        private const float HomeNest = 25f;
        /// <summary>
        /// Spawners guard 20 m, measured against each spawner's own position.
        /// </summary>
        private const float HomeSpawner = 20f;
        /// <summary>
        /// Passed as the radius to Location.IsInsideLocation, so a position within 8 m of a
        /// location counts as home.
        /// </summary>
        private const float HomeLocation = 8f;
        /// <summary>
        /// Set when a nest wakes while the fear is off; the next NearHome call sees it and rescans
        /// the world for nests.
        /// </summary>
        private static bool _nestsMissed;
        /// <summary>
        /// Once Homes reaches this size, NestAwake drops destroyed entries and resets the threshold
        /// to twice the survivors, never below 512: 600 entries with 200 alive give 512, and 400
        /// alive give 800.
        /// </summary>
        private static int _pruneAt = 512;
        /// <summary>
        /// Scratch list that NearHome reuses to collect destroyed homes, because the set cannot be
        /// changed inside its own foreach.
        /// </summary>
        private static readonly List<MonoBehaviour> Gone = new List<MonoBehaviour>();
        /// <summary>
        /// Unity's overloaded == makes a destroyed object compare equal to null, so this catches
        /// both real nulls and destroyed nests; the delegate is created once and reused for every
        /// prune.
        /// </summary>
        private static readonly Predicate<MonoBehaviour> IsGone = delegate(MonoBehaviour home) { return home == null; };

        /// <summary>
        /// The ZDO field name both the publishing player and every judging creature use; hashing it
        /// once gives both sides the same int key.
        /// </summary>
        internal const string TierKey = "MP_FearTier";
        private static readonly int TierHash = TierKey.GetStableHashCode();
        /// <summary>
        /// A creature whose ZDO holds a non-empty string under this key is treated as a bounty and
        /// never flees.
        /// </summary>
        private static readonly int BountyHash = "MP_BountyId".GetStableHashCode();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnArea), "Awake")]
        private static void NestAwake(SpawnArea __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Nests that wake while the fear is off are not added here; FindMissedNests picks them
            // up later.
            if (!On)
            {
                // A nest built while the mod is off is still there when it
                // is switched on, so its moment is not lost with the scan
                // that had to skip it.
                _nestsMissed = true;
                return;
            }
            // Nests have no destroy hook in this class, so destroyed ones stay in the set until
            // this prune or a NearHome pass removes them.
            if (Homes.Count >= _pruneAt)
            {
                Homes.RemoveWhere(IsGone);
                _pruneAt = Mathf.Max(512, Homes.Count * 2);
            }
            // The set ignores a nest that is already present, so a nest seen by both Awake and a
            // rescan is kept once.
            Homes.Add(__instance);
        }

        // Nests the world already holds, found the next time a home is
        // looked for after a nest was skipped.
        private static void FindMissedNests()
        {
            // The flag is cleared before the scan, so one missed nest costs one world scan rather
            // than a scan on every call; Unity's FindObjectsOfType returns loaded, active
            // instances.
            _nestsMissed = false;
            foreach (SpawnArea nest in UnityEngine.Object.FindObjectsOfType<SpawnArea>())
            {
                if (nest != null)
                {
                    Homes.Add(nest);
                }
            }
        }

        /// <summary>
        /// Unlike nests, spawners are added whether or not the fear is on, and OnDestroy removes
        /// them again.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
        private static void SpawnerAwake(CreatureSpawner __instance)
        {
            if (__instance != null)
            {
                Homes.Add(__instance);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CreatureSpawner), "OnDestroy")]
        private static void SpawnerGone(CreatureSpawner __instance)
        {
            // Removing a spawner that was never added just does nothing.
            Homes.Remove(__instance);
        }

        // Each player reads its own armour and weapon every three seconds
        // and writes the tier onto its own avatar when it changes. That is
        // all the network speaks: one ZDO field.
        private static int _published = -1;
        /// <summary>
        /// A static throttle time; only the local player passes the guard below, so one clock
        /// serves the one publisher.
        /// </summary>
        private static float _nextPublish;
        private const float PublishEvery = 3f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Publish(Player __instance)
        {
            // Only the local player's avatar publishes, and only once every PublishEvery seconds.
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _nextPublish)
            {
                return;
            }
            // The next check is scheduled before the On test, so even a disabled feature is looked
            // at only every three seconds.
            _nextPublish = Time.time + PublishEvery;
            if (!On)
            {
                // Forgetting the last value forces a write on the first check after the feature is
                // switched back on.
                _published = -1;
                return;
            }
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only the owner of the avatar's view writes the field.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    return;
                }
                ItemDrop.ItemData wep = __instance.GetCurrentWeapon();
                float dmg = wep != null ? wep.GetDamage().GetTotalDamage() : 0f;
                int power = PowerOf(__instance.GetBodyArmor(), dmg);
                // The field is checked as well as the memory: another
                // owner of this avatar may have written a zero since.
                if (power != _published || nv.GetZDO().GetInt(TierHash, -1) != power)
                {
                    _published = power;
                    nv.GetZDO().Set(TierHash, power, false);
                }
            }
            catch (Exception e)
            {
                // A failure only logs at debug level, and the next attempt comes three seconds
                // later.
                Plugin.Log.LogDebug("Creature fear could not weigh your gear: " + e.Message);
            }
        }

        // Past this distance a fleeing creature calms down and forgets
        // the player.
        private const float CalmDistance = 35f;

        // The game's own pieces the fear drives; without any of them the
        // creatures fight as they always have.
        private static readonly Func<BaseAI, float, bool> BaseUpdate = NonVirtual(typeof(BaseAI), "UpdateAI", new Type[] { typeof(float) });
        /// <summary>
        /// All six accessors are resolved once at load; Ready treats a null from any of them as
        /// unavailable, and the fear then stays out of the way.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> BodyOf = SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Flee, IdleMovement and SetAlerted are reached by name with exact parameter types, so the
        /// patch only acts when matching signatures are found.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, bool> Flee = SafeAccess.Call<Func<BaseAI, float, Vector3, bool>>(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) });
        private static readonly Action<BaseAI, float> Idle = SafeAccess.Call<Action<BaseAI, float>>(typeof(BaseAI), "IdleMovement", new Type[] { typeof(float) });
        private static readonly Action<BaseAI, bool> Alert = SafeAccess.Call<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });

        /// <summary>
        /// Checked on every patched update; when it is false, Think always lets the original run.
        /// </summary>
        private static bool Ready => BaseUpdate != null && BodyOf != null && TargetOf != null && Flee != null && Idle != null && Alert != null;

        // The base AI's own update, called past the monster's override.
        private static Func<BaseAI, float, bool> NonVirtual(Type type, string name, Type[] parameters)
        {
            try
            {
                MethodInfo method = AccessTools.Method(type, name, parameters, null);
                // The false argument asks Harmony for a non-virtual call. Calling UpdateAI
                // virtually on a MonsterAI would enter the patched override and run Think again,
                // so this delegate reaches BaseAI's body only.
                return method != null ? AccessTools.MethodDelegate<Func<BaseAI, float, bool>>(method, null, false, new[] { typeof(BaseAI), typeof(float) }) : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Creature fear could not reach " + type.Name + "." + name + ", so creatures fight as they always have: " + e.Message);
                return null;
            }
        }

        // The prefix still runs the original when the fear does not
        // apply, so nothing else is stepped on.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) })]
        private static bool Think(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            // If an earlier prefix already cancelled the original, that choice is passed on and
            // nothing here runs.
            if (!__runOriginal || !On || !Ready || __instance == null)
            {
                return __runOriginal;
            }
            try
            {
                // Only a player target can frighten; any other target or no target leaves the
                // creature to the game's own logic.
                Player player = TargetOf(__instance) as Player;
                if (player == null || player.IsDead())
                {
                    return true;
                }
                Character body = BodyOf(__instance);
                // Afraid returns a cached judgement, so most frames skip the full Judge.
                if (body == null || !Afraid(__instance, body, player))
                {
                    return true;
                }
                // Creatures that despawn in daylight keep their own update during the day, so they
                // still leave as the game expects.
                if (__instance.DespawnInDay() && EnvMan.IsDay())
                {
                    return true;
                }
                // If the base update reports false, that result is returned and the monster logic
                // is skipped for this frame.
                if (!BaseUpdate(__instance, dt))
                {
                    __result = false;
                    return false;
                }
                // Past CalmDistance the creature drops its target, stops being alerted and idles;
                // the next frame then has no player target and runs the original update.
                if (Vector3.Distance(body.transform.position, player.transform.position) > CalmDistance)
                {
                    TargetOf(__instance) = null;
                    Alert(__instance, false);
                    Idle(__instance, dt);
                }
                else
                {
                    // Inside that distance the creature flees from the player's current position
                    // on every frame it stays afraid.
                    Flee(__instance, dt, player.transform.position);
                }
                // Returning false with a true result replaces MonsterAI's own chase and attack for
                // this frame.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("A frightened creature lost its nerve: " + e.Message);
                // On any exception the original update runs, so a failure leaves the creature
                // fighting.
                return true;
            }
        }

        // A creature's reading of a player is kept for about two seconds.
        private const float Recheck = 2f;

        /// <summary>
        /// One judgement per creature: which player it was made for, its result, and when it
        /// expires.
        /// </summary>
        private sealed class Memo
        {
            internal float Until;
            internal bool Afraid;
            internal Character For;
        }

        /// <summary>
        /// ConditionalWeakTable does not keep a MonsterAI alive, so a memo disappears once its
        /// creature is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<MonsterAI, Memo> Memos = new ConditionalWeakTable<MonsterAI, Memo>();

        private static bool Afraid(MonsterAI ai, Character body, Player player)
        {
            // A fresh memo has Until at 0 and no player, so the first call always judges.
            Memo memo = Memos.GetOrCreateValue(ai);
            // A change of target player invalidates the memo at once, even before it expires.
            if (memo.For == player && Time.time < memo.Until)
            {
                return memo.Afraid;
            }
            memo.For = player;
            // The random half second spreads rechecks so creatures that met a player together do
            // not all judge on the same frame; judged at time 100, the next judgement falls
            // between 102 and 102.5.
            memo.Until = Time.time + Recheck + UnityEngine.Random.Range(0f, 0.5f);
            memo.Afraid = Judge(ai, body, player);
            return memo.Afraid;
        }

        // A creature keeps its nerve if it is a boss, tamed, hunting, no
        // enemy of the player, folk or a bounty; if the player's tier is
        // unknown or not far enough above its own; or if either of them
        // stands near a home.
        private static bool Judge(MonsterAI ai, Character body, Player player)
        {
            // Each exemption here returns false before any ZDO is read, which keeps exempt
            // creatures cheap to judge.
            if (body.IsBoss() || body.IsTamed() || body is Player || ai.HuntPlayer()
                || !BaseAI.IsEnemy(body, player) || Folk(body))
            {
                return false;
            }
            ZNetView nv = body.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // A creature without a valid ZDO is never afraid, and neither is one carrying a bounty
            // id.
            if (z == null || !string.IsNullOrEmpty(z.GetString(BountyHash, "")))
            {
                return false;
            }
            ZNetView playerNv = player.GetComponent<ZNetView>();
            ZDO playerZ = playerNv != null && playerNv.IsValid() ? playerNv.GetZDO() : null;
            // A player whose avatar never received the field reads as -1, and such a player
            // frightens nothing.
            int power = playerZ != null ? playerZ.GetInt(TierHash, -1) : -1;
            if (power < 0)
            {
                return false;
            }
            // The creature's tier comes from its prefab name, or from its biome when no name
            // matches, and its level may raise it by one.
            if (!FarBelow(TierOf(body, z.GetPrefab()), body.GetLevel(), power, Distance))
            {
                return false;
            }
            // Either the creature or the player standing near a home keeps the creature fighting.
            return !NearHome(body.transform.position) && !NearHome(player.transform.position);
        }

        private static bool NearHome(Vector3 at)
        {
            // Locations are checked first, so a position inside one never walks the Homes set.
            if (Location.IsInsideLocation(at, HomeLocation))
            {
                return true;
            }
            // A pending rescan runs here, lazily, when a home is first needed.
            if (_nestsMissed)
            {
                FindMissedNests();
            }
            bool home = false;
            foreach (MonoBehaviour place in Homes)
            {
                if (place == null)
                {
                    Gone.Add(place);
                    continue;
                }
                // Any home that is not a nest is a spawner here, because only these two types are
                // ever added.
                float reach = place is SpawnArea ? HomeNest : HomeSpawner;
                // Squared distances avoid a square root: a nest 20 m away gives 400 ≤ 625, so the
                // position is home.
                if ((place.transform.position - at).sqrMagnitude <= reach * reach)
                {
                    home = true;
                    // Stopping at the first match leaves destroyed entries further along for a
                    // later pass or prune.
                    break;
                }
            }
            // Dead homes found during the scan are removed only after the loop, then the scratch
            // list is emptied for the next call.
            if (Gone.Count > 0)
            {
                foreach (MonoBehaviour place in Gone)
                {
                    Homes.Remove(place);
                }
                Gone.Clear();
            }
            return home;
        }

        /// <summary>
        /// Counts a body as folk by its components, its group, its prefab name or the type names of
        /// its parts; the first match returns true.
        /// </summary>
        internal static bool Folk(Character body)
        {
            if (body.GetComponent<CompanionBehaviour>() != null
                || body.GetComponent<VillageTalk.Talker>() != null
                || body.GetComponent<StewardBody>() != null
                || body.GetComponentInParent<Trader>() != null)
            {
                return true;
            }
            // A hearthguard group or any group that FactionBook maps to a non-zero value counts as
            // folk.
            if (body.m_group == "CysaRaHearthguard" || FactionBook.OfGroup(body.m_group) != 0)
            {
                return true;
            }
            string name = Utils.GetPrefabName(body.gameObject);
            // Prefab names are compared ordinally and case-sensitively, so only exact casing
            // matches.
            if (name.StartsWith(LodgePrefix, StringComparison.Ordinal)
                || name == "MP_Villager" || name == "MP_VillageTrader")
            {
                return true;
            }
            // The lodge folk, the keeper and the arena foes are told apart
            // by the parts they are made of.
            foreach (MonoBehaviour part in body.GetComponents<MonoBehaviour>())
            {
                // Types are matched by their short name against FolkParts, so any component with
                // one of those names counts.
                if (part != null && Array.IndexOf(FolkParts, part.GetType().Name) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private const string LodgePrefix = "MPL_";

        private static readonly string[] FolkParts = { "LodgeBody", "LodgeElder", "LodgeRival", "RingWarden", "KeeperBody", "ArenaFoe" };

        // Many creatures share a few kinds, so a reading by name is kept
        // per prefab.
        private static readonly Dictionary<int, int> PrefabTiers = new Dictionary<int, int>();

        // Longest matching name wins, so BlobTar is not read as Blob. A
        // creature named by none is judged by the biome it stands in.
        private static readonly KeyValuePair<string, int>[] Tiers =
        {
            new KeyValuePair<string, int>("Boar", 0), new KeyValuePair<string, int>("Neck", 0), new KeyValuePair<string, int>("Greyling", 0), new KeyValuePair<string, int>("Eikthyr", 0),
            new KeyValuePair<string, int>("Greydwarf", 1), new KeyValuePair<string, int>("Skeleton", 1), new KeyValuePair<string, int>("Ghost", 1), new KeyValuePair<string, int>("Troll", 1), new KeyValuePair<string, int>("Bjorn", 1),
            new KeyValuePair<string, int>("Draugr", 2), new KeyValuePair<string, int>("Blob", 2), new KeyValuePair<string, int>("Leech", 2), new KeyValuePair<string, int>("Surtling", 2), new KeyValuePair<string, int>("Wraith", 2), new KeyValuePair<string, int>("Abomination", 2),
            new KeyValuePair<string, int>("Wolf", 3), new KeyValuePair<string, int>("Hatchling", 3), new KeyValuePair<string, int>("Fenring", 3), new KeyValuePair<string, int>("Ulv", 3), new KeyValuePair<string, int>("StoneGolem", 3), new KeyValuePair<string, int>("Bat", 3),
            new KeyValuePair<string, int>("Goblin", 4), new KeyValuePair<string, int>("Lox", 4), new KeyValuePair<string, int>("Deathsquito", 4), new KeyValuePair<string, int>("BlobTar", 4), new KeyValuePair<string, int>("Unbjorn", 4),
            new KeyValuePair<string, int>("Seeker", 5), new KeyValuePair<string, int>("Gjall", 5), new KeyValuePair<string, int>("Tick", 5), new KeyValuePair<string, int>("Dverger", 5), new KeyValuePair<string, int>("Hare", 5),
            new KeyValuePair<string, int>("Charred", 6), new KeyValuePair<string, int>("Morgen", 6), new KeyValuePair<string, int>("Asksvin", 6), new KeyValuePair<string, int>("Volture", 6), new KeyValuePair<string, int>("FallenValkyrie", 6), new KeyValuePair<string, int>("BonemawSerpent", 6), new KeyValuePair<string, int>("Fader", 6)
        };

        /// <summary>
        /// Named tiers are cached by prefab hash; the biome fallback is not cached, because it
        /// depends on where the creature stands.
        /// </summary>
        private static int TierOf(Character body, int prefab)
        {
            int cached;
            if (PrefabTiers.TryGetValue(prefab, out cached))
            {
                return cached;
            }
            string name = Utils.GetPrefabName(body.gameObject);
            int best = -1;
            int length = 0;
            foreach (KeyValuePair<string, int> tier in Tiers)
            {
                // Only prefixes are matched. "BlobTar" matches both "Blob" (4 letters) and
                // "BlobTar" (7), and the longer one gives tier 4. When two keys are the same
                // length, the first one listed wins.
                if (name.StartsWith(tier.Key, StringComparison.Ordinal) && tier.Key.Length > length)
                {
                    length = tier.Key.Length;
                    best = tier.Value;
                }
            }
            if (best < 0)
            {
                // An unnamed creature is judged by the ground it stands on each time it is judged.
                return BiomeTier(body.transform.position);
            }
            PrefabTiers[prefab] = best;
            return best;
        }

        private static int BiomeTier(Vector3 at)
        {
            // Without a world generator the creature is read as Meadows, tier 0; any biome not
            // listed here falls to tier 6.
            switch (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: case Heightmap.Biome.Ocean: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                default: return 6;
            }
        }
    }

    // Puts a creature at a place at once, taking ownership of it first so
    // the move holds for everyone.
    internal static class CreatureMover
    {
        /// <summary>
        /// Returns false and changes nothing when the character or its network view is missing or
        /// invalid; otherwise it always moves the character and returns true.
        /// </summary>
        internal static bool Move(Character character, Vector3 position, Quaternion rotation)
        {
            if (character == null)
            {
                return false;
            }
            ZNetView nv = character.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                return false;
            }
            if (!nv.IsOwner())
            {
                // Ownership is claimed before anything is written, so the position and rotation
                // land in a ZDO this client owns.
                nv.ClaimOwnership();
            }
            character.transform.SetPositionAndRotation(position, rotation);
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody is placed and its velocity cleared, so the physics step neither
                // pulls the creature back nor carries its old motion.
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
            // The ZDO receives the same position and rotation as the transform, so other clients
            // see the same place.
            nv.GetZDO().SetPosition(position);
            nv.GetZDO().SetRotation(rotation);
            return true;
        }
    }

    // The crescent powers read their settings each clamped to its range.
    internal abstract class CrescentClass : LegendPowerClass
    {
        protected static float Clamp(Dictionary<string, object> p, string key, float fallback, float low, float high)
        {
            // A setting outside its range is pulled to the nearest bound: a radius of 50 with
            // bounds 1 to 20 becomes 20.
            return Mathf.Clamp(LegendDefinitions.Num(p, key, fallback), low, high);
        }

        protected static int Count(Dictionary<string, object> p, string key, int fallback, int low, int high)
        {
            // Same clamping for whole-number settings, such as a chain length of 40 becoming 20.
            return Mathf.Clamp(LegendDefinitions.Int(p, key, fallback), low, high);
        }
    }

    // Moon Turn: every turn of its bearer cuts a circle of fire around
    // them, wider on a greater turn, paid for in stamina.
    internal sealed class MoonTurnClass : CrescentClass
    {
        internal const string Key = "moon_turn";
        internal override string Name => Key;

        /// <summary>
        /// Each setting starts from the field's default in a new MoonTurn, so a missing key keeps
        /// that default; unlike FullMoonClass, this also calls CrescentPowers.Listen on every
        /// attach.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            MoonTurn turn = new MoonTurn();
            turn.Radius = Clamp(p, "radius", turn.Radius, 1f, 20f);
            turn.GreatRadius = Clamp(p, "great_radius", turn.GreatRadius, 1f, 20f);
            turn.Share = Clamp(p, "share", turn.Share, 0f, 3f);
            turn.Push = Clamp(p, "push", turn.Push, 0f, 500f);
            turn.Stagger = Clamp(p, "stagger", turn.Stagger, 0f, 5f);
            turn.Stamina = Clamp(p, "stamina", turn.Stamina, 0f, 100f);
            turn.Cooldown = Clamp(p, "cooldown", turn.Cooldown, 0f, 30f);
            turn.Look = LegendDefinitions.Str(p, "look", turn.Look);
            turn.Sound = LegendDefinitions.Str(p, "sound", turn.Sound);
            turn.Hit = LegendDefinitions.Str(p, "hit", turn.Hit);
            CrescentPowers.Listen();
            return turn;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A state that is not a MoonTurn forges no text rather than failing.
            MoonTurn turn = state as MoonTurn;
            if (turn == null)
            {
                return "";
            }
            return turn.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MoonTurn turn = state as MoonTurn;
            if (turn == null)
            {
                return "";
            }
            return turn.Describe(item, legend);
        }
    }

    /// <summary>
    /// Defaults used when a setting is absent from the definition; Share scales the fire damage
    /// rolled for each turn.
    /// </summary>
    internal sealed class MoonTurn
    {
        internal float Radius = 5f;
        internal float GreatRadius = 6.5f;
        internal float Share = 0.55f;
        internal float Push = 80f;
        internal float Stagger = 1.5f;
        internal float Stamina = 18f;
        internal float Cooldown = 1.5f;
        internal string Look = "fx_Fader_Spin";
        internal string Sound = "sfx_fader_spin";
        internal string Hit = "fx_goblinking_beam_hit";

        /// <summary>
        /// Earliest time the next turn may fire; it is kept per instance, and Forge resets it to 0.
        /// </summary>
        private float _readyAt;

        internal string Forge()
        {
            _readyAt = 0f;
            // Only the plain radius is rounded into the text: the default 5 reads as "5 m".
            return ", and every turn of its shape cuts a circle " + Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m around";
        }

        internal void Turned(Player player, ItemDrop.ItemData item, bool greater)
        {
            // A turn inside the cooldown is ignored before any stamina is spent.
            if (player == null || item == null || player.IsDead() || Time.time < _readyAt)
            {
                return;
            }
            // A stamina cost of 0 makes turns free and skips the stamina check.
            if (Stamina > 0f)
            {
                // A turn you cannot pay for never happened.
                if (!player.HaveStamina(Stamina))
                {
                    return;
                }
                player.UseStamina(Stamina);
            }
            // The cooldown starts only after the stamina is paid, so an unpaid turn does not block
            // the next one.
            _readyAt = Time.time + Cooldown;
            Vector3 at = player.transform.position;
            Vector3 chest = player.GetCenterPoint();
            JarlPowers.Show(Look, at, player.transform.forward);
            OdinsTwinBlades.Show(Sound, chest);
            // The base radius is scaled by the item's reach: 5 × 1.2 = 6 m on a plain turn, and
            // 6.5 × 1.2 = 7.8 m on a greater one.
            float radius = (greater ? GreatRadius : Radius) * LegendGrowth.Reach(item);
            List<Character> gathered = new List<Character>(16);
            OdinsTwinBlades.Around(player, chest, radius, gathered);
            // Only fire is filled in, so the strike carries no other damage types.
            HitData.DamageTypes damage = new HitData.DamageTypes();
            damage.m_fire = OdinsTwinBlades.Roll(player, item, Share);
            foreach (Character body in gathered)
            {
                // Every gathered character receives the same damage, push and stagger, and its own
                // hit effect.
                JarlPowers.Strike(player, item, body, damage, Push, Stagger, Vector3.zero);
                OdinsTwinBlades.Show(Hit, body.GetCenterPoint());
            }
            Plugin.Detail("Supporter legendaries: the moon turned and cut " + gathered.Count + ".");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            float grown = LegendGrowth.Reach(item);
            // Fills the localised text with four values in order: fire damage, plain radius,
            // greater radius and stamina cost, with both radii scaled by reach.
            return Loc.T(LegendCharge.Key(legend, "_power_moon_turn", "legend_nightgods_edge_power_moon_turn"), new object[]
            {
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * grown).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(GreatRadius * grown).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }
    }

    // Full Moon: every Nth blow of a chain, each within the gap of the
    // last, looses a ring of crescents around the bearer.
    internal sealed class FullMoonClass : CrescentClass
    {
        internal const string Key = "full_moon";
        internal override string Name => Key;

        /// <summary>
        /// Chain is clamped to 2..20 and Crescents to 2..16, so a moon always needs at least two
        /// blows and looses at least two crescents.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            FullMoon moon = new FullMoon();
            moon.Chain = Count(p, "chain", moon.Chain, 2, 20);
            moon.Gap = Clamp(p, "gap", moon.Gap, 0.5f, 10f);
            moon.Crescents = Count(p, "crescents", moon.Crescents, 2, 16);
            moon.Share = Clamp(p, "share", moon.Share, 0f, 3f);
            return moon;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            FullMoon moon = state as FullMoon;
            if (moon == null)
            {
                return "";
            }
            return moon.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FullMoon moon = state as FullMoon;
            if (moon == null)
            {
                return "";
            }
            return moon.Describe(item, legend);
        }
    }

    /// <summary>
    /// Counts a player's chained blows and, on the last blow of a full chain, fires a ring of slash
    /// projectiles.
    /// </summary>
    internal sealed class FullMoon
    {
        internal int Chain = 5;
        internal float Gap = 2.5f;
        internal int Crescents = 8;
        // Share of the weapon's damage each crescent carries.
        internal float Share = 0.2f;

        /// <summary>
        /// Crescents start 1.1 m above the player and 1.4 m out along their own direction.
        /// </summary>
        private const float Lift = 1.1f;
        private const float Ahead = 1.4f;
        private const int Loud = 2;
        /// <summary>
        /// _chained counts blows in the current chain, and _lastAt holds when the last one landed;
        /// Forge resets both.
        /// </summary>
        private int _chained;
        private float _lastAt;

        internal string Forge()
        {
            _chained = 0;
            _lastAt = 0f;
            return ", and every " + Chain.ToString(System.Globalization.CultureInfo.InvariantCulture) + "th blow in a chain looses a full moon of " + Crescents.ToString(System.Globalization.CultureInfo.InvariantCulture) + " crescents";
        }

        internal void Land(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || legend == null)
            {
                return;
            }
            float now = Time.time;
            // A blow that comes later than Gap after the previous one restarts the chain: with a
            // gap of 2.5, blows at 0, 1 and 2 and then at 5 leave the count at 1.
            if (_chained > 0 && now - _lastAt > Gap)
            {
                _chained = 0;
            }
            _chained++;
            _lastAt = now;
            // With Chain 5, blows one to four only count, and the fifth looses the moon; the Max
            // guard keeps a chain of at least two.
            if (_chained < Mathf.Max(2, Chain))
            {
                return;
            }
            // The count is reset before the slash is looked up, so a weapon without a slash form
            // still spends the chain.
            _chained = 0;
            LegendSlash slash = LegendForms.Cutting(legend);
            if (slash == null || slash.Made == null)
            {
                return;
            }
            Vector3 front = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            int count = Mathf.Max(2, Crescents);
            // A moon is only ever many of the same steel, so past a few the
            // ring reads identically and the whoosh does not need to.
            int every = LegendFx.Loud ? 1 : Mathf.Max(1, count / LegendFx.Many(2, 1));
            // Crescents whose index is a multiple of every are strong, and the rest are quiet;
            // when every is 1, all are strong.
            for (int i = 0; i < count; i++)
            {
                // Angles are spread evenly around the vertical axis: 8 crescents fly at 0, 45, 90
                // and so on up to 315 degrees from the player's facing.
                Vector3 way = Quaternion.AngleAxis(360f * i / count, Vector3.up) * front;
                Loose(player, item, slash, way, i % every == 0);
            }
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_full_moon", "legend_nightgods_edge_full_moon"), Array.Empty<object>()));
            Plugin.Detail("Supporter legendaries: a full moon of " + count + " crescents.");
        }

        // Looses one crescent; a quiet one carries no hit effects and no
        // light.
        private void Loose(Player player, ItemDrop.ItemData item, LegendSlash slash, Vector3 way, bool strong)
        {
            // Each crescent spawns offset along its own direction, so the ring starts around the
            // player rather than inside them.
            Vector3 spawn = player.transform.position + Vector3.up * Lift + way * Ahead;
            GameObject made = UnityEngine.Object.Instantiate(slash.Made, spawn, Quaternion.LookRotation(way, Vector3.up));
            if (made == null)
            {
                return;
            }
            // Quiet crescents get an empty hit effect list and a disabled light; their damage is
            // unchanged.
            if (!strong)
            {
                Projectile quiet = made.GetComponent<Projectile>();
                if (quiet != null)
                {
                    quiet.m_hitEffects = new EffectList();
                }
                Light glow = made.GetComponent<Light>();
                if (glow != null)
                {
                    glow.enabled = false;
                }
            }
            // The real form may begin asleep, as prefabs whose meshes stay
            // off until they fly; a flying prefab must end awake.
            if (!made.activeSelf)
            {
                made.SetActive(true);
            }
            // Only the x and y of the spread are scaled by the grown size; z is left as it is.
            float grown = LegendGrowth.Loud(item) * LegendFx.Big(0.9f, 1.15f);
            made.transform.localScale = new Vector3(slash.Spread.x * grown, slash.Spread.y * grown, slash.Spread.z);
            IProjectile flying = made.GetComponent<IProjectile>();
            // A prefab that cannot fly as a projectile is destroyed at once and never deals
            // damage.
            if (flying == null)
            {
                UnityEngine.Object.Destroy(made);
                return;
            }
            HitData.DamageTypes damage = item.GetDamage();
            // Each crescent carries the weapon's damage scaled by Share: at 0.2, a 100-damage
            // weapon gives 20 per crescent.
            damage.Modify(Share);
            HitData hit = new HitData { m_damage = damage, m_skill = item.m_shared.m_skillType, m_hitType = HitData.HitType.PlayerHit };
            hit.SetAttacker(player);
            // Velocity is the direction times the slash's speed; the -1 and null arguments go to
            // IProjectile.Setup as they stand.
            flying.Setup(player, way * slash.Speed, -1f, hit, item, null);
            Projectile shot = made.GetComponent<Projectile>();
            if (shot != null)
            {
                // The slash's lifetime replaces the projectile's own, and the crescent never hits
                // its owner, never hurts friends and never drops an item.
                shot.m_ttl = slash.Life;
                shot.m_hitOwner = false;
                shot.m_hitFriendly = false;
                shot.m_noDamageFriendly = true;
                shot.m_respawnItemOnHit = false;
                shot.m_spawnItem = null;
            }
            LegendReach grows = made.GetComponent<LegendReach>();
            if (grows != null)
            {
                // The blast radius grows with the item's reach in the same way as the Moon Turn
                // circle.
                grows.Blast = slash.Radius * LegendGrowth.Reach(item);
            }
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Fills the localised text with chain length, gap to one decimal place, crescent count
            // and the damage each crescent carries.
            return Loc.T(LegendCharge.Key(legend, "_power_full_moon", "legend_nightgods_edge_power_full_moon"), new object[]
            {
                Chain.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Gap.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                Crescents.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }
    }
}
