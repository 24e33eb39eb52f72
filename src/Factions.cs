/*
 * Runs NPC faction fighting on the server and passes faction news and standings to clients. A
 * Harmony postfix on ZNet.Update gives the server a tick every five seconds. Each tick watches
 * running conflicts for a winner or a timeout and removes fighters that were sent home. When the
 * event timer comes due, it starts a conflict between two sides at war near a player. Fighters are
 * spawned through Raise and Field, which write side, fighter flag and home into the ZDO. Their
 * ZDOIDs are held in static Conflict and Garrisoned lists and in the Leaving dictionary. Two more
 * patches scale the blows of evened fighters and let calm fighters stand down. Kills, notices,
 * standings and admin clear requests travel as routed RPCs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The NPC factions: every few minutes the server lets two sides at war meet near a player, raises garrisons
    /// where a village, a siege or an ally asks for them, sends the survivors home, and tells the players what
    /// their standing is. Fighters carry their side in the ZDO ("MP_FactionSide"), so every client sees them.
    /// </summary>
    [HarmonyPatch]
    internal static class Factions
    {
        /// <summary>
        /// Used as the default for every side read from a ZDO, so a creature with no mark reads as
        /// having no side.
        /// </summary>
        internal const int None = FactionBook.None;

        /// <summary>
        /// Raise writes both keys together. IsFighter accepts either one, and the start-area sweep
        /// in Watch looks only at the fighter flag.
        /// </summary>
        internal const string SideKey = "MP_FactionSide";
        internal const string FighterKey = "MP_FactionFighter";
        /// <summary>
        /// Set by Calm and read by IsCalm, which the BaseAI.IsEnemy postfix uses to drop enmity.
        /// </summary>
        private const string CalmKey = "MP_FactionCalm";
        /// <summary>
        /// Raise stores the position the fighter was raised for: the conflict centre for a
        /// conflict, the spot itself for a garrison.
        /// </summary>
        private const string HomeKey = "MP_FactionHome";
        /// <summary>
        /// Scale writes a per-fighter damage factor here, and EvenBlow multiplies that fighter's
        /// hits by it. When the key is absent it reads as 1, which leaves blows unchanged.
        /// </summary>
        private const string DamageKey = "MP_FactionDamage";
        /// <summary>
        /// Holds the index of the kit KitOut drew, so a Sea King that loads again wears the same
        /// gear.
        /// </summary>
        private const string KitKey = "MP_SeaKingKit";

        /// <summary>
        /// ReportRpc carries a client's kill to the server. Notice goes to one peer, Standing goes
        /// to everybody, and ClearRpc/ClearResultRpc form an admin's request and its answer.
        /// </summary>
        private const string ReportRpc = "CysaRa_FactionReport";
        private const string NoticeRpc = "CysaRa_FactionNotice";
        private const string StandingRpc = "CysaRa_FactionStanding";
        private const string ClearRpc = "CysaRa_FactionClear";
        private const string ClearResultRpc = "CysaRa_FactionClearResult";

        /// <summary>How often the server looks over its conflicts and garrisons.</summary>
        private const float CheckEvery = 5f;
        /// <summary>How long the winners of a conflict linger before they go home.</summary>
        private const float Linger = 60f;
        /// <summary>Fighters sent home leave once nobody is this close, or after Gone seconds.</summary>
        private const float LeaveReach = 40f;
        /// <summary>
        /// Homeward removes a leaving fighter once this many seconds have passed since it was first
        /// sent home, even if players are still close.
        /// </summary>
        private const float Gone = 120f;
        /// <summary>No conflict or fighter stays within this of the start.</summary>
        private const float SafeZone = 300f;
        /// <summary>
        /// StartEvent starts nothing while this many conflicts are listed. Staged fights sit in the
        /// same list, so they count towards the cap.
        /// </summary>
        private const int MostConflicts = 3;
        /// <summary>
        /// Raise rolls at most MostStars - 1 extra stars, giving levels 1 to 3. With a star chance
        /// of 0.5: level 1 half the time, level 2 a quarter, level 3 a quarter.
        /// </summary>
        private const int MostStars = 3;
        /// <summary>The Hearthguard turn on a player whose reputation is this low.</summary>
        private const int FoeLine = -50;

        /// <summary>
        /// Every reader checks for null. An unset Enabled means factions are off, an unset
        /// EventMinutes means no random events (and a five-minute span in Begin), and the Ashen
        /// settings fall back to 1.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<bool> FameEnabled;
        internal static Synced<int> EventMinutes;
        internal static Synced<float> AshenNumbers;
        internal static Synced<float> AshenStrength;

        /// <summary>Both sides of a conflict brought towards each other's strength.</summary>
        internal static bool EvenFights;
        /// <summary>The winners of a conflict stand down rather than going on at whatever is near.</summary>
        internal static bool StandDown = true;
        /// <summary>Sides and tiers held to what the world's beaten bosses let come.</summary>
        internal static bool ProgressGate = true;

        /// <summary>
        /// One fight between two sides. A and B hold the ZDOIDs raised for each side. Ends is start
        /// time plus the event minutes. Won stays 0 until a side has nobody left alive, then holds
        /// that time. Watch never times out a Staged conflict.
        /// </summary>
        private sealed class Conflict
        {
            public int Id;
            public Vector3 Position;
            public int SideA;
            public int SideB;
            public int Tier;
            public float Ends;
            public float Won;
            public bool Staged;
            public List<ZDOID> A;
            public List<ZDOID> B;
        }

        /// <summary>
        /// A spot held by fighters. GarrisonAt matches spots within 1 m on the ground plane, so a
        /// second Garrison call at the same place merges into this entry.
        /// </summary>
        private sealed class Garrisoned
        {
            public Vector3 Spot;
            public List<ZDOID> Fighters;
        }

        /// <summary>
        /// Leaving maps a fighter to the Time.time it was first sent home. Standings is a client's
        /// copy of the server's broadcast, and OnStanding replaces it whole each time.
        /// </summary>
        private static readonly List<Conflict> Conflicts = new List<Conflict>();
        private static readonly List<Garrisoned> Garrisons = new List<Garrisoned>();
        private static readonly Dictionary<ZDOID, float> Leaving = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, int> Standings = new Dictionary<ZDOID, int>();

        /// <summary>
        /// Both timers start at 0. The first tick after factions come on therefore checks at once,
        /// and it starts an event immediately when EventMinutes is positive.
        /// </summary>
        private static float _nextEvent;
        private static float _nextCheck;
        private static int _lastId;
        /// <summary>
        /// Set only on clients by HeardFromServer. Until the server has spoken, On follows the
        /// local setting alone.
        /// </summary>
        private static bool _heard;
        private static bool _serverOn;

        private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Whether factions run: the setting, and on a client what the server last said.</summary>
        internal static bool On => Enabled != null && Enabled.Value && (Server || !_heard || _serverOn);

        /// <summary>
        /// On the server the setting alone decides, so the server ignores this. On a client, once
        /// heard, both the local setting and the server's word must be true.
        /// </summary>
        internal static void HeardFromServer(bool on)
        {
            if (Server)
            {
                return;
            }
            _heard = true;
            _serverOn = on;
        }

        // ---- who is who ----

        private static ZDO ZdoOf(Character character)
        {
            // Null for a null character, a missing view, or a view whose ZDO is no longer valid.
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>The side a creature fights for: its mark, else the group it was made with.</summary>
        internal static int FactionOf(Character character)
        {
            // Players never belong to a faction here; their side comes from Oaths through SideOf.
            // A valid ZDO mark wins over the group the creature was built with.
            if (character == null || character is Player)
            {
                return None;
            }
            ZDO zdo = ZdoOf(character);
            int side = zdo != null ? zdo.GetInt(SideKey, None) : None;
            return FactionBook.Valid(side) ? side : FactionBook.OfGroup(character.m_group);
        }

        /// <summary>
        /// A creature counts as a fighter with either the fighter flag or a valid side mark, so a
        /// marked creature counts even if Raise did not spawn it.
        /// </summary>
        internal static bool IsFighter(ZDO zdo) =>
            zdo != null && (zdo.GetBool(FighterKey) || FactionBook.Valid(zdo.GetInt(SideKey, None)));

        internal static bool IsAshen(Character character) => FactionOf(character) == FactionBook.Ashen;

        /// <summary>The peoples of the factions, whom a player's power does not provoke.</summary>
        internal static bool Folk(Character character) => FactionOf(character) != None;

        /// <summary>A fighter that stood down after its fight.</summary>
        internal static bool IsCalm(Character character)
        {
            ZDO zdo = ZdoOf(character);
            return zdo != null && zdo.GetBool(CalmKey);
        }

        /// <summary>
        /// Players answer with their sworn side from Oaths, and creatures with their faction.
        /// </summary>
        private static int SideOf(Character character) =>
            character is Player player ? Oaths.Of(player) : FactionOf(character);

        /// <summary>Whether an area blast of the owner's leaves the target alone: the owner's own side and its friends.</summary>
        internal static bool SparedFromArea(Character owner, Character target)
        {
            // Not spared when factions are off, when either character is missing, when they are
            // the same character, or when either has no valid side. Otherwise it is spared on a
            // shared side, or when FriendTo(target's side, owner's side) holds.
            if (!On || owner == null || target == null || owner == target)
            {
                return false;
            }
            int mine = SideOf(owner);
            int theirs = SideOf(target);
            if (!FactionBook.Valid(mine) || !FactionBook.Valid(theirs))
            {
                return false;
            }
            return mine == theirs || FactionBook.FriendTo(theirs, mine);
        }

        /// <summary>Whether the Hearthguard hold this player a foe.</summary>
        internal static bool HearthguardFoe(Player player)
        {
            // Always false while fame is off or unset. The local player reads the reputation
            // FactionMarkers holds, and any other player reads the Fame store.
            if (player == null || FameEnabled == null || !FameEnabled.Value)
            {
                return false;
            }
            int reputation = player == Player.m_localPlayer ? FactionMarkers.HearthguardReputation : Fame.Reputation(player);
            // With FoeLine at -50, a reputation of -50 makes a foe and -49 does not.
            return reputation <= FoeLine;
        }

        /// <summary>A player's Hearthguard standing as the server last sent it.</summary>
        internal static bool StandingOf(ZDOID player, out int standing) => Standings.TryGetValue(player, out standing);

        // ---- what the world lets come ----

        /// <summary>What a side raises at a tier, as "A|B".</summary>
        private static string Rank(int side, int tier)
        {
            // Tier is held to 0–5 for the lookups below. The Hearthguard always answer with their
            // champion at any tier, and an unknown side yields an empty string.
            tier = Mathf.Clamp(tier, 0, 5);
            switch (side)
            {
                case FactionBook.Hearthguard: return FactionBook.Champions[FactionBook.Hearthguard];
                case FactionBook.Ashen: return FactionPowerMath.AshenOptions(tier);
                case FactionBook.Ulfhednar: return FactionBook.UlfhednarBodies[tier];
                case FactionBook.Saekonungar: return FactionBook.SaekonungarBodies[tier];
                case FactionBook.Jotnar: return FactionBook.JotnarBodies[tier];
                default: return "";
            }
        }

        /// <summary>Whether a side may come at all to a world with this many bosses down.</summary>
        internal static bool ReachableWith(int side, int bosses)
        {
            // An invalid side is never reachable. With the gate off, any valid side is. Otherwise
            // the side's tier-0 roster must fall within the reach that the boss count gives.
            if (!FactionBook.Valid(side))
            {
                return false;
            }
            return !ProgressGate || FactionPowerMath.Within(Rank(side, 0), FactionPowerMath.Reach(bosses));
        }

        /// <summary>The highest tier up to the one asked at which both sides field only what the world has reached.</summary>
        internal static int CappedWith(int tier, int sideA, int sideB, int bosses)
        {
            // Walks down from the asked tier and returns the first tier whose rosters pass for
            // both sides. Tier 0 is returned without a check. Example: asked 4, side B fails at 4
            // but both pass at 3, so the result is 3.
            tier = Mathf.Clamp(tier, 0, 5);
            if (!ProgressGate)
            {
                return tier;
            }
            int reach = FactionPowerMath.Reach(bosses);
            for (int t = tier; t > 0; t--)
            {
                if (FactionPowerMath.Within(Rank(sideA, t), reach) && FactionPowerMath.Within(Rank(sideB, t), reach))
                {
                    return t;
                }
            }
            return 0;
        }

        private static string BodyFor(int side, int tier)
        {
            // For the Ashen, UnityEngine.Random.Range(0, 2) on ints gives 0 or 1, which is passed
            // to FactionBook.First with the tier's "A|B" options. The Hearthguard always send
            // their champion.
            if (side == FactionBook.Ashen)
            {
                return FactionBook.First(FactionPowerMath.AshenOptions(tier), UnityEngine.Random.Range(0, 2));
            }
            if (side == FactionBook.Hearthguard)
            {
                return FactionBook.Champion(side);
            }
            return FactionBook.Body(side, tier);
        }

        // ---- raising fighters ----

        private static GameObject Raise(string prefabName, Vector3 at, int side, int tier, Vector3 home, float strength)
        {
            // Returns null without spawning when the name is empty or no prefab has that name, so
            // callers must accept a null object.
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(prefabName) ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                return null;
            }
            // Scatters each spawn up to 3 m on the ground plane, so a company raised at one point
            // does not stack.
            Vector2 scatter = UnityEngine.Random.insideUnitCircle * 3f;
            Vector3 spot = at + new Vector3(scatter.x, 0f, scatter.y);
            // Keeps the higher of the given height and 0.5 m above ground, so a spot below the
            // terrain is lifted but a raised one is not lowered.
            spot.y = Mathf.Max(spot.y, ServerFar.Ground(spot) + 0.5f);
            GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character character = go.GetComponent<Character>();
            ZDO zdo = ZdoOf(character);
            // The marks go into the ZDO, which every client sees. The group below is only a local
            // field that Dress reapplies elsewhere.
            if (zdo != null)
            {
                zdo.Set(SideKey, side);
                zdo.Set(FighterKey, true);
                zdo.Set(HomeKey, home);
            }
            if (character != null)
            {
                character.m_group = FactionBook.Groups[side];
                float chance = FactionPowerMath.StarChance(tier, strength);
                int stars = 0;
                // Each roll that beats the chance adds a star, and the first miss stops. For
                // example, chance 0.4 with rolls 0.1 then 0.7 gives one star, so level 2.
                while (stars < MostStars - 1 && UnityEngine.Random.value < chance)
                {
                    stars++;
                }
                character.SetLevel(stars + 1);
            }
            return go;
        }

        /// <summary>
        /// Clamped to 0–3, and 1 when unset. It feeds StarChance for Ashen fighters only.
        /// </summary>
        private static float AshenPower => AshenStrength != null ? Mathf.Clamp(AshenStrength.Value, 0f, 3f) : 1f;

        private static int AshenCount(int side, int count)
        {
            if (side != FactionBook.Ashen || AshenNumbers == null)
            {
                return count;
            }
            // Only Ashen counts are scaled. The multiplier is held to 0.1–5 and the result never
            // drops below 1. Example: 4 at 0.3 gives 1.2, rounded to 1. Even a count of 0 becomes
            // 1.
            return Mathf.Max(1, Mathf.RoundToInt(count * Mathf.Clamp(AshenNumbers.Value, 0.1f, 5f)));
        }

        /// <summary>
        /// Appends each raised fighter's ZDOID to made and returns that same list. A garrison first
        /// asks VillageTiers.Foe for a body, then the named body, then BodyFor. A failed raise adds
        /// nothing, so made may grow by less than count.
        /// </summary>
        private static List<ZDOID> Field(Vector3 at, int side, string body, int count, int tier, Vector3 home, List<ZDOID> made, bool garrison = false)
        {
            // Only Ashen fighters take the Ashen strength setting. Every other side rolls stars at
            // strength 1.
            float strength = side == FactionBook.Ashen ? AshenPower : 1f;
            for (int i = 0; i < count; i++)
            {
                GameObject go = Raise((garrison ? VillageTiers.Foe(at, false) : null) ?? (string.IsNullOrEmpty(body) ? BodyFor(side, tier) : body), at, side, tier, home, strength);
                VillageTiers.Raise(go, at, false, garrison);
                Character character = go != null ? go.GetComponent<Character>() : null;
                if (character != null)
                {
                    made.Add(character.GetZDOID());
                }
            }
            return made;
        }

        /// <summary>Sends fighters of a side to hold a spot: a company of the side's bodies (or the one named) and a champion.</summary>
        internal static void Garrison(Vector3 spot, int side, int count, int tier, bool champion, List<ZDOID> made, string body)
        {
            // Does nothing on a client, for an invalid side, or without a list to fill.
            if (!Server || !FactionBook.Valid(side) || made == null)
            {
                return;
            }
            // Made may already hold the caller's earlier ids. Remembering the starting index keeps
            // only this call's fighters for the garrison record.
            int first = made.Count;
            Field(spot, side, body, AshenCount(side, Mathf.Max(0, count)), tier, spot, made, true);
            if (champion)
            {
                // The champion prefers the village's own champion body and always rolls stars at
                // strength 1, even for the Ashen.
                GameObject go = Raise(VillageTiers.Foe(spot, true) ?? FactionBook.Champion(side), spot, side, tier, spot, 1f);
                VillageTiers.Raise(go, spot, true, true);
                Character character = go != null ? go.GetComponent<Character>() : null;
                if (character != null)
                {
                    made.Add(character.GetZDOID());
                }
            }
            // A second garrison within 1 m of an existing one adds its fighters to that entry
            // rather than making a new one.
            Garrisoned garrison = GarrisonAt(spot);
            if (garrison == null)
            {
                garrison = new Garrisoned { Spot = spot, Fighters = new List<ZDOID>() };
                Garrisons.Add(garrison);
            }
            for (int i = first; i < made.Count; i++)
            {
                garrison.Fighters.Add(made[i]);
            }
        }

        /// <summary>
        /// Returns the first garrison within 1 m on the ground plane, ignoring height.
        /// </summary>
        private static Garrisoned GarrisonAt(Vector3 spot)
        {
            foreach (Garrisoned garrison in Garrisons)
            {
                if (Utils.DistanceXZ(garrison.Spot, spot) < 1f)
                {
                    return garrison;
                }
            }
            return null;
        }

        /// <summary>The fighters holding a spot go home: at once, or once nobody is near.</summary>
        internal static void EndGarrison(Vector3 spot, bool now)
        {
            // An unknown spot is a no-op. The entry is dropped from Garrisons before its fighters
            // are sent home, so a later Clear will not touch them again.
            Garrisoned garrison = GarrisonAt(spot);
            if (garrison == null)
            {
                return;
            }
            Garrisons.Remove(garrison);
            SendHome(garrison.Fighters, now);
        }

        /// <summary>
        /// With now, each fighter is destroyed at once. Otherwise it is calmed and its leave time
        /// recorded. A fighter already leaving keeps its first time, so the Gone limit counts from
        /// when it was first sent.
        /// </summary>
        private static void SendHome(List<ZDOID> fighters, bool now)
        {
            foreach (ZDOID id in fighters)
            {
                if (now)
                {
                    Remove(id);
                }
                else if (!Leaving.ContainsKey(id))
                {
                    Leaving[id] = Time.time;
                    Calm(id);
                }
            }
        }

        /// <summary>
        /// A fighter counts as living when its ZDO is valid, its loaded instance is not dead, and
        /// its stored health is above 0. An unloaded fighter with no stored health reads 1 and so
        /// counts as alive.
        /// </summary>
        private static ZDO Living(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null || !zdo.IsValid())
            {
                return null;
            }
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            Character character = view != null ? view.GetComponent<Character>() : null;
            if (character != null && character.IsDead())
            {
                return null;
            }
            return zdo.GetFloat(ZDOVars.s_health, 1f) > 0f ? zdo : null;
        }

        /// <summary>How many of the fighters are still alive.</summary>
        internal static int StillStanding(List<ZDOID> fighters)
        {
            // A null list counts as 0; dead, missing and destroyed ids are not counted.
            int count = 0;
            if (fighters == null)
            {
                return 0;
            }
            foreach (ZDOID id in fighters)
            {
                if (Living(id) != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Drops the id from Leaving first, so a removed fighter is never checked again. A loaded
        /// fighter is destroyed through its scene object, and an unloaded one through its ZDO.
        /// </summary>
        private static void Remove(ZDOID id)
        {
            Leaving.Remove(id);
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null)
            {
                return;
            }
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>A fighter stands down: marked calm and its target dropped.</summary>
        private static void Calm(ZDOID id)
        {
            // Dead or missing fighters are skipped. An unloaded fighter gets only the calm flag,
            // because its AI is not there to clear.
            ZDO zdo = Living(id);
            if (zdo == null)
            {
                return;
            }
            zdo.Set(CalmKey, true);
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            MonsterAI ai = view != null ? view.GetComponent<MonsterAI>() : null;
            if (ai != null)
            {
                ai.m_targetCreature = null;
                ai.SetAlerted(false);
            }
        }

        // ---- staged and random conflicts ----

        /// <summary>Stages a fight between two sides at a spot (the pilot's arena); false when it cannot be made here.</summary>
        internal static bool Stage(Vector3 at, int sideA, int sideB, string bodyA, string bodyB, int countA, int countB, int tier,
            List<ZDOID> madeA, List<ZDOID> madeB)
        {
            // Fails without spawning anything when this is not the server, factions are off,
            // either side is invalid, or either named body has no prefab.
            if (!Server || !On || !FactionBook.Valid(sideA) || !FactionBook.Valid(sideB) || ZNetScene.instance == null ||
                ZNetScene.instance.GetPrefab(bodyA) == null || ZNetScene.instance.GetPrefab(bodyB) == null)
            {
                return false;
            }
            Conflict conflict = Begin(at, sideA, sideB, bodyA, bodyB, countA, countB, tier, madeA, madeB);
            // Marked staged only after Begin. From then on Watch never times it out or sends it
            // home, and only calms its winners when StandDown is set.
            conflict.Staged = true;
            return true;
        }

        /// <summary>Lets go of every staged fight; its bodies are the stager's to clear.</summary>
        internal static void Unstage()
        {
            // Only forgets the fights. Their fighters stay in the world, unlike Clear, which
            // destroys them.
            Conflicts.RemoveAll(c => c.Staged);
        }

        private static Conflict Begin(Vector3 at, int sideA, int sideB, string bodyA, string bodyB, int countA, int countB, int tier,
            List<ZDOID> madeA, List<ZDOID> madeB)
        {
            // An 8 m offset along a random heading: side A is raised on one side of the centre and
            // side B on the other, 16 m apart, with the centre as both sides' home.
            Vector3 across = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 8f;
            Field(at + across, sideA, bodyA, countA, tier, at, madeA);
            Field(at - across, sideB, bodyB, countB, tier, at, madeB);
            // Even reads the bodies just raised, so it must run after both Field calls; fighters
            // that failed to load are left unscaled.
            if (EvenFights)
            {
                Even(madeA, madeB, tier, sideA, sideB);
            }
            // A span of 5 minutes is used when EventMinutes is unset or not positive. Staged
            // fights get an Ends too, though Watch ignores it.
            int minutes = EventMinutes != null && EventMinutes.Value > 0 ? EventMinutes.Value : 5;
            Conflict conflict = new Conflict
            {
                Id = ++_lastId, Position = at, SideA = sideA, SideB = sideB, Tier = tier,
                Ends = Time.time + minutes * 60f, A = madeA, B = madeB,
            };
            Conflicts.Add(conflict);
            return conflict;
        }

        /// <summary>
        /// Only living fighters whose instance is loaded are returned, so the list can be shorter
        /// than the ids.
        /// </summary>
        private static List<Character> Bodies(List<ZDOID> ids)
        {
            List<Character> bodies = new List<Character>();
            foreach (ZDOID id in ids)
            {
                ZDO zdo = Living(id);
                ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
                Character character = view != null ? view.GetComponent<Character>() : null;
                if (character != null)
                {
                    bodies.Add(character);
                }
            }
            return bodies;
        }

        /// <summary>Scales both sides' health and blows towards each other's.</summary>
        private static void Even(List<ZDOID> madeA, List<ZDOID> madeB, int tier, int sideA, int sideB)
        {
            // Nothing is scaled if either side has no loaded living fighter.
            List<Character> a = Bodies(madeA);
            List<Character> b = Bodies(madeB);
            if (a.Count == 0 || b.Count == 0)
            {
                return;
            }
            // Each side's expected strength is its mean base health and its table weight, each
            // scaled by what its star odds add. FactionPowerMath.Even turns these into a health
            // factor and a damage factor per side.
            float chanceA = FactionPowerMath.StarChance(tier, sideA == FactionBook.Ashen ? AshenPower : 1f);
            float chanceB = FactionPowerMath.StarChance(tier, sideB == FactionBook.Ashen ? AshenPower : 1f);
            float healthA = MeanHealth(a) * FactionPowerMath.ExpectedHealth(chanceA, MostStars);
            float healthB = MeanHealth(b) * FactionPowerMath.ExpectedHealth(chanceB, MostStars);
            float damageA = FactionBook.Weight[sideA] * FactionPowerMath.ExpectedDamage(chanceA, MostStars);
            float damageB = FactionBook.Weight[sideB] * FactionPowerMath.ExpectedDamage(chanceB, MostStars);
            FactionPowerMath.Even(a.Count, healthA, damageA, b.Count, healthB, damageB, out float hpA, out float dmgA, out float hpB, out float dmgB);
            Scale(a, hpA, dmgA);
            Scale(b, hpB, dmgB);
        }

        /// <summary>
        /// Returns 0 for an empty side, which Even never passes.
        /// </summary>
        private static float MeanHealth(List<Character> side)
        {
            float sum = 0f;
            foreach (Character character in side)
            {
                sum += character.GetMaxHealth();
            }
            return side.Count > 0 ? sum / side.Count : 0f;
        }

        private static void Scale(List<Character> side, float health, float damage)
        {
            foreach (Character character in side)
            {
                // The factor multiplies each fighter's own max health, and current health is set
                // to the new maximum, so fighters start the fight full.
                float most = character.GetMaxHealth() * health;
                character.SetMaxHealth(most);
                character.SetHealth(most);
                ZdoOf(character)?.Set(DamageKey, damage);
            }
        }

        /// <summary>
        /// Players' blows are never scaled. A stored factor of 1, or one at or below 0, leaves the
        /// hit alone; 0.8 would cut it to 80%.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void EvenBlow(HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            ZDO zdo = attacker != null && !(attacker is Player) ? ZdoOf(attacker) : null;
            float factor = zdo != null ? zdo.GetFloat(DamageKey, 1f) : 1f;
            if (factor != 1f && factor > 0f)
            {
                hit.ApplyModifier(factor);
            }
        }

        /// <summary>A calm fighter is nobody's enemy unless it goes for a player or a tame.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        private static void CalmIsNoEnemy(Character a, Character b, ref bool __result)
        {
            // Only ever turns an enmity off. With StandDown cleared, calm fighters stay hostile to
            // everyone as before.
            if (!__result || !StandDown)
            {
                return;
            }
            // Either side being calm drops the enmity, unless that calm fighter's current target
            // is the other one, any player, or any tame.
            if ((IsCalm(a) && !Threatens(a, b)) || (IsCalm(b) && !Threatens(b, a)))
            {
                __result = false;
            }
        }

        /// <summary>
        /// A calm fighter still fighting a player or a tame counts as a threat to everyone, not
        /// only to that target.
        /// </summary>
        private static bool Threatens(Character calm, Character other)
        {
            MonsterAI ai = calm.GetComponent<MonsterAI>();
            Character target = ai != null ? ai.m_targetCreature : null;
            return target != null && (target == other || target is Player || target.IsTamed());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void ServerTick()
        {
            // The next check time is set before any work, so a tick that throws still waits five
            // seconds before trying again.
            if (!Server || Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckEvery;
            try
            {
                // While factions are off, whatever is still running is cleared once and the tick
                // ends.
                if (!On)
                {
                    if (Conflicts.Count > 0 || Garrisons.Count > 0)
                    {
                        Clear();
                    }
                    return;
                }
                // Watch runs before Homeward. Fighters it sends home this tick are checked at
                // once, and leave at once if no player is within 40 m.
                Watch();
                Homeward();
                if (EventMinutes != null && EventMinutes.Value > 0 && Time.time >= _nextEvent)
                {
                    // The timer is reset before StartEvent, so a round that starts nothing (cap
                    // reached, no pair, or a spot in the safe zone) waits a full period.
                    _nextEvent = Time.time + EventMinutes.Value * 60f;
                    StartEvent();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The NPC factions' check failed and is tried again in a few seconds: " + ex.Message);
            }
        }

        private static void Watch()
        {
            // Walking backwards lets RemoveAt drop finished conflicts without skipping the next
            // one.
            for (int i = Conflicts.Count - 1; i >= 0; i--)
            {
                Conflict conflict = Conflicts[i];
                if (conflict.Staged)
                {
                    if (StandDown)
                    {
                        StandDownIfWon(conflict);
                    }
                    continue;
                }
                StandDownIfWon(conflict);
                // Over at Ends, or Linger seconds after a win. Example: won at 200 s, the conflict
                // ends at 260 s unless Ends came first.
                bool over = Time.time >= conflict.Ends || (conflict.Won > 0f && Time.time >= conflict.Won + Linger);
                if (over)
                {
                    Conflicts.RemoveAt(i);
                    SendHome(conflict.A, false);
                    SendHome(conflict.B, false);
                }
            }
            // Fighters that wander into the start's safe zone are sent home.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 start))
            {
                // Checks every loaded creature with the fighter flag, garrisons and staged
                // fighters included, and destroys it outright rather than through Leaving.
                foreach (Character character in Character.GetAllCharacters())
                {
                    ZDO zdo = ZdoOf(character);
                    if (zdo != null && zdo.GetBool(FighterKey) && Utils.DistanceXZ(start, character.transform.position) < SafeZone)
                    {
                        Remove(zdo.m_uid);
                    }
                }
            }
        }

        private static void StandDownIfWon(Conflict conflict)
        {
            // Won is set once, as soon as either side has nobody left alive, and also when both
            // sides are empty. It is recorded even with StandDown off, so the linger time still
            // runs.
            int a = StillStanding(conflict.A);
            int b = StillStanding(conflict.B);
            if (conflict.Won > 0f || (a > 0 && b > 0))
            {
                return;
            }
            conflict.Won = Time.time;
            if (!StandDown)
            {
                return;
            }
            // The winners are whichever side still has fighters. When both sides are empty, side
            // B's ids are walked, and Calm skips them as dead.
            foreach (ZDOID id in a > 0 ? conflict.A : conflict.B)
            {
                Calm(id);
            }
        }

        private static void Homeward()
        {
            // The ids are gathered first and removed afterwards, because Remove changes Leaving,
            // which cannot change while it is being enumerated.
            if (Leaving.Count == 0)
            {
                return;
            }
            List<ZDOID> gone = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, float> entry in Leaving)
            {
                ZDO zdo = Living(entry.Key);
                // A fighter leaves when it is dead or gone, when Gone seconds have passed, or when
                // no player is within LeaveReach. With no players online at all, every leaving
                // fighter goes at once.
                if (zdo == null || Time.time - entry.Value > Gone || !PlayerNear(zdo.GetPosition(), LeaveReach))
                {
                    gone.Add(entry.Key);
                }
            }
            foreach (ZDOID id in gone)
            {
                Remove(id);
            }
        }

        private static bool PlayerNear(Vector3 at, float reach)
        {
            foreach (Vector3 spot in PlayerSpots())
            {
                if (Utils.DistanceXZ(spot, at) < reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gathers each peer with a character at its reference position, plus the host's own
        /// player; a dedicated server has no local player to add.
        /// </summary>
        private static List<Vector3> PlayerSpots()
        {
            List<Vector3> spots = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && !peer.m_characterID.IsNone())
                {
                    spots.Add(peer.m_refPos);
                }
            }
            if (Player.m_localPlayer != null)
            {
                spots.Add(Player.m_localPlayer.transform.position);
            }
            return spots;
        }

        /// <summary>Two sides at war meet somewhere near a player, away from the start.</summary>
        private static void StartEvent()
        {
            // No new conflict while the cap is reached or while one of the game's random events is
            // active.
            if (Conflicts.Count >= MostConflicts || RandEventSystem.HaveActiveEvent())
            {
                return;
            }
            List<Vector3> players = PlayerSpots();
            if (players.Count == 0)
            {
                return;
            }
            int beaten = Sieges.BossesBeaten();
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();
            // Side indices run from 1 to FactionBook.Count - 1, and each unordered pair is tried
            // once. A pair qualifies when both sides are active, at war and reachable for the
            // bosses beaten.
            for (int a = 1; a < FactionBook.Count; a++)
            {
                for (int b = a + 1; b < FactionBook.Count; b++)
                {
                    if (FactionBook.Active(a) && FactionBook.Active(b) && FactionBook.AtWar(a, b) &&
                        ReachableWith(a, beaten) && ReachableWith(b, beaten))
                    {
                        pairs.Add(new KeyValuePair<int, int>(a, b));
                    }
                }
            }
            if (pairs.Count == 0)
            {
                return;
            }
            KeyValuePair<int, int> pair = pairs[UnityEngine.Random.Range(0, pairs.Count)];
            Vector3 near = players[UnityEngine.Random.Range(0, players.Count)];
            // The spot is 60 to 100 m from a randomly chosen player in a random direction.
            Vector3 at = near + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(60f, 100f);
            // A spot inside the start's safe zone drops this round; no other spot is tried.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 start) &&
                Utils.DistanceXZ(start, at) < SafeZone)
            {
                return;
            }
            at.y = ServerFar.Ground(at) + 0.5f;
            // The boss count, held to 0–5, sets the wanted tier, which is then lowered to one both
            // sides can field.
            int tier = CappedWith(Mathf.Clamp(beaten, 0, 5), pair.Key, pair.Value, beaten);
            // The base company is 3 + tier / 2 in integer division, divided by the side's weight
            // and never below 1. At tier 4 that is 5 at weight 1, or 2 at weight 2, before the
            // Ashen multiplier.
            int countA = AshenCount(pair.Key, Mathf.Max(1, (3 + tier / 2) / FactionBook.Weight[pair.Key]));
            int countB = AshenCount(pair.Value, Mathf.Max(1, (3 + tier / 2) / FactionBook.Weight[pair.Value]));
            Conflict conflict = Begin(at, pair.Key, pair.Value, null, null, countA, countB, tier, new List<ZDOID>(), new List<ZDOID>());
            Plugin.Log.LogInfo("The " + FactionBook.Name(pair.Key) + " and the " + FactionBook.Name(pair.Value) + " meet at " +
                Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.z) + ": " + conflict.A.Count + " against " + conflict.B.Count +
                ", tier " + tier + ".");
            // Peers within 300 m get the notice by RPC. The host's own player is not among the
            // peers, so it is shown the message directly below.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && Utils.DistanceXZ(peer.m_refPos, at) < 300f)
                {
                    Notice(peer.m_uid, "factions_conflict_near", FactionBook.Name(pair.Key), FactionBook.Name(pair.Value));
                }
            }
            if (Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, at) < 300f)
            {
                Show("factions_conflict_near", FactionBook.Name(pair.Key), FactionBook.Name(pair.Value));
            }
        }

        /// <summary>Ends every conflict and garrison, sending their fighters home at once; returns how many went.</summary>
        private static int Clear()
        {
            // The count adds up listed ids, which may include fighters that already died. Fighters
            // sent home at once leave Leaving through Remove, so an id found both in a conflict
            // and in Leaving is counted only once.
            int count = 0;
            foreach (Conflict conflict in Conflicts)
            {
                count += conflict.A.Count + conflict.B.Count;
                SendHome(conflict.A, true);
                SendHome(conflict.B, true);
            }
            foreach (Garrisoned garrison in Garrisons)
            {
                count += garrison.Fighters.Count;
                SendHome(garrison.Fighters, true);
            }
            count += Leaving.Count;
            // A copy of the keys is walked, because Remove deletes entries from Leaving. Staged
            // conflicts are cleared and their fighters destroyed too.
            SendHome(new List<ZDOID>(Leaving.Keys), true);
            Conflicts.Clear();
            Garrisons.Clear();
            return count;
        }

        /// <summary>The running conflicts for the map: count, then id, position, tier and seconds left of each.</summary>
        internal static void WriteMarkers(ZPackage package)
        {
            // At most 20 conflicts are written, staged ones included, and the seconds left never
            // go below 0.
            int count = Mathf.Min(Conflicts.Count, 20);
            package.Write(count);
            for (int i = 0; i < count; i++)
            {
                Conflict conflict = Conflicts[i];
                package.Write(conflict.Id);
                package.Write(conflict.Position);
                package.Write(conflict.Tier);
                package.Write(Mathf.Max(0f, conflict.Ends - Time.time));
            }
        }

        // ---- what players are told ----

        /// <summary>Every loaded creature wears the group its side names (the group is not shared), and a bare Sea King gets dressed.</summary>
        internal static void Dress()
        {
            // Skips players and creatures without a valid side mark. A Sea King is dressed only
            // when it is humanoid, has no kit flag in its ZDO and has no FolkDress yet.
            foreach (Character character in Character.GetAllCharacters())
            {
                ZDO zdo = ZdoOf(character);
                if (zdo == null || character is Player)
                {
                    continue;
                }
                int side = zdo.GetInt(SideKey, None);
                if (!FactionBook.Valid(side))
                {
                    continue;
                }
                character.m_group = FactionBook.Groups[side];
                if (side == FactionBook.Saekonungar && !zdo.GetBool(FolkDress.KitKey) && character.GetComponent<FolkDress>() == null &&
                    character.GetComponent<Humanoid>() != null)
                {
                    character.gameObject.AddComponent<FolkDress>().Kind = FolkDress.SeaKing;
                }
            }
        }

        /// <summary>
        /// One row per gear pool, from the lowest to the highest, each with two kits. Each kit
        /// string lists the item prefab names separated by "|".
        /// </summary>
        private static readonly string[][] Kits =
        {
            new[] { "Club|ShieldWood", "AxeStone|ShieldWood|ArmorRagsChest" },
            new[] { "AxeBronze|ShieldBronzeBuckler|HelmetBronze", "SwordBronze|ShieldWood|ArmorBronzeChest" },
            new[] { "SwordIron|ShieldBanded|HelmetIron|ArmorIronChest", "AxeIron|ShieldIronSquare|HelmetIron" },
            new[] { "SwordSilver|ShieldSilver|HelmetDrake|ArmorWolfChest", "MaceSilver|ShieldSerpentscale|HelmetDrake" },
            new[] { "SwordBlackmetal|ShieldBlackmetal|HelmetPadded|ArmorPaddedCuirass", "AxeBlackMetal|ShieldBlackmetal|HelmetPadded" },
        };

        /// <summary>Gives a Sea King the gear of a pool: a new King draws a kit at random, a loaded one wears the kit it drew.</summary>
        internal static void KitOut(GameObject go, int pool, bool fresh)
        {
            // Returns without changes when the object has no inventory or the item database is not
            // loaded.
            Humanoid humanoid = go != null ? go.GetComponent<Humanoid>() : null;
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null || ObjectDB.instance == null)
            {
                return;
            }
            // Pools beyond the table are clamped to its first or last row.
            string[] kits = Kits[Mathf.Clamp(pool, 0, Kits.Length - 1)];
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A fresh King always draws a new kit. A loaded one reuses its stored pick when that
            // pick is in range, and draws a new one otherwise. The pick is written back either
            // way.
            int pick = zdo != null && !fresh ? zdo.GetInt(KitKey, -1) : -1;
            if (pick < 0 || pick >= kits.Length)
            {
                pick = UnityEngine.Random.Range(0, kits.Length);
            }
            zdo?.Set(KitKey, pick);
            foreach (string name in kits[pick].Split('|'))
            {
                // Unknown item names are skipped, so a kit can be worn in part.
                if (ObjectDB.instance.GetItemPrefab(name) == null)
                {
                    continue;
                }
                ItemDrop.ItemData item = inventory.AddItem(name, 1, 1, 0, 0L, "");
                if (item != null)
                {
                    humanoid.EquipItem(item, false);
                }
            }
        }

        /// <summary>
        /// Shows a centred message on this machine only, with the key passed through Loc.T and the
        /// given arguments.
        /// </summary>
        private static void Show(string key, params object[] args)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T(key, args));
            }
        }

        /// <summary>
        /// Null side names are written as empty strings, so the reader can always read three
        /// strings.
        /// </summary>
        private static void Notice(long peer, string key, string first, string second)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(key);
            package.Write(first ?? "");
            package.Write(second ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, package);
        }

        /// <summary>
        /// Clients ignore packages not sent by the server, and only keys starting "factions_" are
        /// shown. A malformed package is logged at debug level and dropped.
        /// </summary>
        internal static void OnNotice(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                string key = package.ReadString();
                string first = package.ReadString();
                string second = package.ReadString();
                if (key.StartsWith("factions_", StringComparison.Ordinal))
                {
                    Show(key, first, second);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("A faction notice could not be read: " + ex.Message);
            }
        }

        /// <summary>The server sends every online character's Hearthguard standing to everybody.</summary>
        private static void SendStandings()
        {
            // Covers every peer that has a character, plus the host's own player, with each
            // reputation read from the Fame store.
            if (!Server || ZRoutedRpc.instance == null)
            {
                return;
            }
            List<KeyValuePair<ZDOID, int>> all = new List<KeyValuePair<ZDOID, int>>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && !peer.m_characterID.IsNone())
                {
                    all.Add(new KeyValuePair<ZDOID, int>(peer.m_characterID, Fame.Reputation(Fame.KeyOf(peer.m_characterID))));
                }
            }
            if (Player.m_localPlayer != null)
            {
                all.Add(new KeyValuePair<ZDOID, int>(Player.m_localPlayer.GetZDOID(), Fame.Reputation(Player.m_localPlayer)));
            }
            ZPackage package = new ZPackage();
            package.Write(all.Count);
            foreach (KeyValuePair<ZDOID, int> entry in all)
            {
                package.Write(entry.Key);
                package.Write(entry.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StandingRpc, package);
        }

        internal static void OnStanding(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                Dictionary<ZDOID, int> heard = new Dictionary<ZDOID, int>();
                // The count is held to 0–1000 and each standing to -100 to 100. Entries are read
                // into a fresh dictionary first, so a read that throws leaves the previous
                // Standings untouched.
                int count = Mathf.Clamp(package.ReadInt(), 0, 1000);
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    heard[id] = Mathf.Clamp(package.ReadInt(), -100, 100);
                }
                Standings.Clear();
                foreach (KeyValuePair<ZDOID, int> entry in heard)
                {
                    Standings[entry.Key] = entry.Value;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("The faction standings from the server could not be read: " + ex.Message);
            }
        }

        /// <summary>A villager died at a player's hand: the killer is told, and the standings go out again.</summary>
        internal static void VillagerSlain(ZDOID attacker, string playerId)
        {
            if (!Server)
            {
                return;
            }
            // The routed peer comes from the attacker's ZDOID. The server's own id, or 0, means
            // the kill was the host's, which is told locally only when its player matches the
            // attacker.
            long peer = attacker.UserID;
            if (peer == ZNet.GetUID() || peer == 0L)
            {
                if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == attacker)
                {
                    Show("factions_villager_slain", FactionBook.Name(FactionBook.Hearthguard), "");
                }
            }
            else
            {
                Notice(peer, "factions_villager_slain", FactionBook.Name(FactionBook.Hearthguard), "");
            }
            SendStandings();
        }

        /// <summary>A player killed a faction's fighter: fame, and standing with the side and its foes.</summary>
        internal static void AwardFromDeath(Player killer, Character dead)
        {
            // Nothing is awarded with factions or fame off, or for a creature without a valid
            // side. The server awards at once, while a client sends the kill to the server as a
            // report.
            if (killer == null || dead == null || !On || FameEnabled == null || !FameEnabled.Value)
            {
                return;
            }
            int side = FactionOf(dead);
            if (!FactionBook.Valid(side))
            {
                return;
            }
            if (Server)
            {
                Award(killer.GetZDOID(), side);
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(killer.GetZDOID());
            package.Write(side);
            ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, package);
        }

        internal static void OnReport(long sender, ZPackage package)
        {
            // Reports are ignored unless this is the server and both factions and fame are on.
            if (!Server || package == null || !On || FameEnabled == null || !FameEnabled.Value)
            {
                return;
            }
            try
            {
                ZDOID killer = package.ReadZDOID();
                int side = package.ReadInt();
                // Only a player's own kills are taken from that player.
                if (killer.UserID == sender && FactionBook.Valid(side))
                {
                    Award(killer, side);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("A faction kill report from peer " + sender + " could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// The slain side loses ground: Hearthguard reputation for the Hearthguard, or standing for
        /// a side that grows. Each other active side at war with it gains 1 the same way. Every
        /// peer then receives the updated standings.
        /// </summary>
        private static void Award(ZDOID killer, int side)
        {
            string key = Fame.KeyOf(killer);
            Diplomacy.Attacked(key, side);
            FactionWar.Slain(killer, side);
            Fame.Award(key, 1);
            if (side == FactionBook.Hearthguard)
            {
                Fame.AwardReputation(key, -2, 3);
            }
            else if (FactionBook.Grows(side))
            {
                Fame.AwardStanding(key, side, -2, 3);
            }
            for (int other = 1; other < FactionBook.Count; other++)
            {
                if (other == side || !FactionBook.Active(other) || !FactionBook.AtWar(side, other))
                {
                    continue;
                }
                if (other == FactionBook.Hearthguard)
                {
                    Fame.AwardReputation(key, 1, 3);
                }
                else if (FactionBook.Grows(other))
                {
                    Fame.AwardStanding(key, other, 1, 3);
                }
            }
            SendStandings();
        }

        internal static void OnClearRequest(long sender, ZPackage package)
        {
            // A peer that is not an admin gets -1, and nothing is cleared. An admin's request runs
            // Clear and gets back how many fighters went.
            if (!Server || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage answer = new ZPackage();
            if (!CysaRa.Api.SettingsApi.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Refused to clear the faction conflicts for peer " + sender + ": not a server admin.");
                answer.Write(-1);
            }
            else
            {
                int count = Clear();
                Plugin.Log.LogInfo("Peer " + sender + " cleared the faction conflicts and garrisons: " + count + " fighter(s) sent home.");
                answer.Write(count);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearResultRpc, answer);
        }

        internal static void OnClearResult(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            // -1 means the server refused; any other number is shown as the count of fighters sent
            // home.
            int count = package.ReadInt();
            if (count < 0)
            {
                Show("factions_clear_refused");
            }
            else
            {
                Show("factions_cleared", count.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
