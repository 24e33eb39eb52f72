/*
 * Sizes near-base random raids on the server by what the targeted base is worth, and shares that
 * size with clients, which enlarge the raid's spawn lists to match. A slow tick on
 * RandEventSystem.FixedUpdate scans building pieces around players a few hundred objects at a time
 * into BaseRecord entries and rates each into a score and tier. The same tick runs a once-a-day
 * envy pass that lowers faction standing for players whose hoard passes a faction's line. When a
 * raid begins, Began builds a Plan from the nearest record, scanning first if there is none,
 * broadcasts it over ScaleRpc and re-sends it every ten seconds; Spawners then swaps in cloned,
 * enlarged spawn lists with escorts and a leader. Peers report carried wealth over CarryRpc, ask
 * and pay tribute over AskRpc, and hear localized replies over NewsRpc, while envy and held-raid
 * counts persist in a per-world text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Class-level HarmonyPatch so the patch attributes on the methods below are applied; every
    /// field is static, so one session holds a single copy of this state.
    /// </summary>
    [HarmonyPatch]
    internal static class SiegeScale
    {
        /// <summary>
        /// Results of PayTributeTo: standing was raised, standing already sits at what tribute can
        /// reach, or there was no valid faction or this is not the server.
        /// </summary>
        internal const int TributePaid = 0;
        internal const int TributeEnough = 1;
        internal const int TributeNowhere = 2;

        /// <summary>
        /// Synced settings stay null until bound; while null, On is false, StrengthValue falls back
        /// to 1 and CapValue to 2.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Strength;
        internal static Synced<float> Cap;
        internal static Synced<bool> EnvyEnabled;

        /// <summary>
        /// Each machine registers all four names in RegisterRpcs, so a renamed constant must match
        /// on the server and on every client.
        /// </summary>
        internal const string ScaleRpc = "CysaRa_SiegeScale";
        internal const string AskRpc = "CysaRa_SiegeScaleAsk";
        internal const string CarryRpc = "CysaRa_SiegeScaleCarry";
        internal const string NewsRpc = "CysaRa_SiegeScaleNews";

        /// <summary>
        /// Radius is the XZ distance counted around a scan centre; SameBase is how close a point
        /// must be to a record to belong to it, and is also the cell size used by SpotKey.
        /// </summary>
        private const float Radius = 50f;
        private const float SameBase = 64f;
        /// <summary>
        /// A scan step ends after 300 objects or after 4 chests, whichever comes first, and steps
        /// run every 0.1 seconds, so chest-heavy bases take longer to finish.
        /// </summary>
        private const int PerStep = 300;
        private const int ChestsPerStep = 4;
        private const float StepEvery = 0.1f;
        /// <summary>
        /// Intervals for the tick jobs: looking for bases plus the dawn check every 30 s, reporting
        /// carried wealth every 120 s, re-broadcasting the plan every 10 s.
        /// </summary>
        private const float LookEvery = 30f;
        private const float CarryEvery = 120f;
        private const float ResendEvery = 10f;
        /// <summary>
        /// Cap on remembered base records (Finish evicts the oldest when full); the same value also
        /// sizes the inventory grid used to decode chests.
        /// </summary>
        private const int MostBases = 64;
        /// <summary>
        /// Version written first in every package; readers drop any package whose first int
        /// differs.
        /// </summary>
        private const int Wire = 1;
        private const string KeyPrefix = "character:";
        /// <summary>
        /// LeaderMark ends the spawn tag of the leader entry; Side spots it and sets LeaderKey on
        /// the spawned creature, which LeaderStanding then searches for.
        /// </summary>
        private const string LeaderMark = "|warlord|scaled";
        private const string LeaderKey = "MP_SiegeScaledLeader";

        /// <summary>
        /// RequestGap is seconds between answered requests per sender; TerritoryNear is how close a
        /// faction village must be to count as near a base or to lose influence in Push.
        /// </summary>
        private const int TributeCoins = 100;
        private const float RequestGap = 2f;
        private const float TerritoryNear = 1500f;
        /// <summary>
        /// Faction ids 1 to 5 are looped over with FactionSlots as the bound; 0 stands for an
        /// unaligned raid.
        /// </summary>
        private const int FactionSlots = 6;
        private const int Hearthguard = 1;
        private const int Ashen = 2;
        private const int Ulfhednar = 3;
        private const int Saekonungar = 4;
        private const int Jotnar = 5;

        /// <summary>
        /// Bases holds scanned records; Infos caches what each prefab hash is; Found holds the
        /// objects of the scan in progress; Builders counts pieces per creator during that scan.
        /// </summary>
        private static readonly List<BaseRecord> Bases = new List<BaseRecord>();
        private static readonly Dictionary<int, Info> Infos = new Dictionary<int, Info>();
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly Dictionary<long, int> Builders = new Dictionary<long, int>();
        /// <summary>
        /// Last reported carried worth and boss count per player id; a boss count is only stored
        /// when the report was not -1.
        /// </summary>
        private static readonly Dictionary<long, float> CarriedWealth = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> CarriedBosses = new Dictionary<long, int>();
        /// <summary>
        /// Envies is keyed by "character:&lt;id&gt;#&lt;faction&gt;" and HeldAgainst by SpotKey;
        /// both are written by Save and read back by EnsureLoaded.
        /// </summary>
        private static readonly Dictionary<string, Envy> Envies = new Dictionary<string, Envy>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> HeldAgainst = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last answered request per sender uid, used for the RequestGap limit.
        /// </summary>
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();
        /// <summary>
        /// Maps each spawner list the game hands out to its enlarged copy, so a list is built once
        /// per plan; ForgetScaled clears it whenever the plan changes. Lists compare by reference
        /// here.
        /// </summary>
        private static readonly Dictionary<List<SpawnSystem.SpawnData>, List<SpawnSystem.SpawnData>> Scaled = new Dictionary<List<SpawnSystem.SpawnData>, List<SpawnSystem.SpawnData>>();
        /// <summary>
        /// Leader entries in the built lists; Spawners flips their m_enabled each call so a new
        /// leader spawns only after the standing one falls.
        /// </summary>
        private static readonly HashSet<SpawnSystem.SpawnData> LeaderSpawns = new HashSet<SpawnSystem.SpawnData>();
        /// <summary>
        /// Scratch list for LeaderStanding's search.
        /// </summary>
        private static readonly List<ZDO> LeaderNear = new List<ZDO>();
        /// <summary>
        /// Filled by Factions.Garrison with the defenders spawned in RaidersCame.
        /// </summary>
        private static readonly List<ZDOID> Defenders = new List<ZDOID>();
        /// <summary>
        /// Scratch list of owner candidates in Finish.
        /// </summary>
        private static readonly List<long> TopBuilders = new List<long>();

        /// <summary>
        /// Cached answer of LeaderStanding and when it was last searched; -100 makes the first call
        /// search at once.
        /// </summary>
        private static bool _leaderStanding;
        private static float _leaderLooked = -100f;
        /// <summary>
        /// One inventory reused to decode every chest's item bytes.
        /// </summary>
        private static Inventory _reader;
        /// <summary>
        /// State of the scan in progress: its centre, the cursor into Found, and running totals
        /// that Finish copies into a record.
        /// </summary>
        private static bool _scanning;
        private static Vector3 _scanAt;
        private static int _index;
        private static float _stored;
        private static float _pieces;
        private static int _count;
        private static int _trophies;
        private static int _bossTrophies;
        /// <summary>
        /// Next due times for the tick jobs; Reset sets them to zero so every job runs on the first
        /// tick.
        /// </summary>
        private static float _nextStep;
        private static float _nextLook;
        private static float _nextCarry;
        private static float _nextResend;
        /// <summary>
        /// On the server _plan is the raid being sized; on clients it is the last plan received.
        /// _waiting holds a raid whose base had no record yet, until the scan Finish completes.
        /// </summary>
        private static Plan _plan;
        private static Plan _waiting;
        /// <summary>
        /// Tag of the spawn entry currently being spawned, read by Side.
        /// </summary>
        private static string _tag;
        /// <summary>
        /// Record file and the world it was loaded for; EnsureLoaded reloads when the world
        /// changes.
        /// </summary>
        private static string _path;
        private static World _loadedFor;
        /// <summary>
        /// Last day seen by Dawn; -1 means none seen yet.
        /// </summary>
        private static int _day = -1;
        /// <summary>
        /// Plan ids let clients skip the repeats sent by Resend; Reset does not touch it, so ids
        /// keep rising across sessions.
        /// </summary>
        private static int _nextId = 1;
        /// <summary>
        /// Set by ForceRaid and consumed by the next Start; -1 means nothing forced.
        /// </summary>
        private static int _forcedTier = -1;
        private static int _forcedFaction = -1;

        /// <summary>
        /// Raised on the receiving machine when a status line lands in PanelLine.
        /// </summary>
        internal static event Action Heard;

        /// <summary>
        /// Latest threat or status line, for display outside this class.
        /// </summary>
        internal static string PanelLine = "";

        internal static bool On
        {
            // The feature needs both its own setting and the Sieges system.
            get { return Enabled != null && Enabled.Value && Sieges.On; }
        }

        internal static bool EnvyOn
        {
            // Envy further needs the faction system and its fame setting.
            get { return On && EnvyEnabled != null && EnvyEnabled.Value && Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value; }
        }

        private static bool Server
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        private static float StrengthValue
        {
            // Clamped to 0.25–2 so a bad setting cannot shrink raids to nothing or grow them
            // without bound.
            get { return Strength == null ? 1f : Mathf.Clamp(Strength.Value, 0.25f, 2f); }
        }

        private static float CapValue
        {
            // Clamped to 1–3; SiegeScaleMath uses it to limit numbers and escort.
            get { return Cap == null ? 2f : Mathf.Clamp(Cap.Value, 1f, 3f); }
        }

        /// <summary>
        /// Clears session state; the prefab cache in Infos, the chest reader and _nextId survive,
        /// since they do not depend on the world.
        /// </summary>
        internal static void Reset()
        {
            Bases.Clear();
            Found.Clear();
            Builders.Clear();
            CarriedWealth.Clear();
            CarriedBosses.Clear();
            Envies.Clear();
            HeldAgainst.Clear();
            Asked.Clear();
            ForgetScaled();
            Defenders.Clear();
            _scanning = false;
            _plan = null;
            _waiting = null;
            _day = -1;
            _nextStep = 0f;
            _nextLook = 0f;
            _nextCarry = 0f;
            _nextResend = 0f;
            _forcedTier = -1;
            _forcedFaction = -1;
            _tag = null;
            _path = null;
            _loadedFor = null;
            PanelLine = "";
        }

        // ------------------------------------------------------------------
        // Telling the player where their base stands, and asking.
        // ------------------------------------------------------------------
        private static void Heard_(string key, string text)
        {
            // Only status lines replace the panel line and raise Heard; other keys are shown
            // elsewhere by OnNews.
            if (key == "siegescale_threat_head" || key == "siegescale_off" || key == "siegescale_no_base" || key == "siegescale_scanning")
            {
                PanelLine = text;
                if (Heard != null)
                {
                    Heard();
                }
            }
            // The server has already raised standing when this key arrives, so coins are taken
            // from the local player on the machine that hears it.
            if (key == "siegescale_tribute_paid")
            {
                TakeCoins(TributeCoins);
            }
        }

        internal static void Command(string[] args, Action<string> print)
        {
            // args[0] is the command word itself, so the verb is args[1], defaulting to "threat"
            // when absent.
            string verb = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "threat";
            string a = args != null && args.Length > 2 ? args[2] : "";
            string b = args != null && args.Length > 3 ? args[3] : "";
            // Unknown verbs print usage locally without a round trip to the server.
            if (verb != "threat" && verb != "tribute" && verb != "raid" && verb != "rescan" && verb != "dawn")
            {
                print(Loc.T("siegescale_usage"));
                return;
            }
            // Coins are checked on the asking machine before the request is sent.
            if (verb == "tribute" && Player.m_localPlayer != null && Coins(Player.m_localPlayer) < TributeCoins)
            {
                print(Loc.T("siegescale_tribute_short", TributeCoins));
                return;
            }
            Ask(verb, a, b);
        }

        internal static void Ask(string verb, string first = "", string second = "")
        {
            if (ZNet.instance == null)
            {
                return;
            }
            // Package layout Wire, verb, first, second; OnAsk reads in the same order.
            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(verb ?? "");
            package.Write(first ?? "");
            package.Write(second ?? "");
            // A host answers itself; the package is rebuilt from its bytes so reading starts from
            // the beginning.
            if (Server)
            {
                OnAsk(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskRpc, new object[] { package });
            }
        }

        private static void OnAsk(long sender, ZPackage package)
        {
            // Only the server answers; clients ignore requests routed to them.
            if (!Server || package == null)
            {
                return;
            }
            string verb;
            string first;
            string second;
            try
            {
                // A malformed or foreign package is dropped without a reply.
                if (package.ReadInt() != Wire)
                {
                    return;
                }
                verb = package.ReadString() ?? "";
                first = package.ReadString() ?? "";
                second = package.ReadString() ?? "";
            }
            catch (Exception) { return; }
            float last;
            // A second request from the same sender within 2 seconds is dropped with no reply; the
            // time is stored before any other check, so refused requests count too.
            if (Asked.TryGetValue(sender, out last) && Time.time - last < RequestGap)
            {
                return;
            }
            Asked[sender] = Time.time;
            try
            {
                if (!On)
                {
                    TellPeer(sender, 3, "siegescale_off");
                    return;
                }
                // Admin rights are checked per request; threat and tribute are open to everyone.
                bool admin = AdminPanel.IsAdmin(sender);
                switch (verb)
                {
                    case "threat":
                        Threat(sender);
                        break;
                    case "tribute":
                        PayTribute(sender);
                        break;
                    case "raid":
                        if (admin) { ForceRaid(sender, first, second); }
                        else { TellPeer(sender, 3, "siegescale_admin_only"); }
                        break;
                    case "rescan":
                        if (admin)
                        {
                            // Forgets every record and stops a scan in progress; the next Look or
                            // threat request starts fresh.
                            Bases.Clear();
                            _scanning = false;
                            Found.Clear();
                            TellPeer(sender, 3, "siegescale_rescan");
                        }
                        else { TellPeer(sender, 3, "siegescale_admin_only"); }
                        break;
                    case "dawn":
                        if (admin)
                        {
                            // Runs today's envy pass at once; _day is left alone, so Dawn still
                            // runs its own pass at the next day change.
                            RunEnvy(VillageLife.Today(), true);
                            TellPeer(sender, 3, EnvyOn ? "siegescale_dawn" : "siegescale_envy_off");
                        }
                        else { TellPeer(sender, 3, "siegescale_admin_only"); }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the sender gets no answer.
                Plugin.Log.LogWarning("Sieges that grow with your wealth could not answer " + verb + ": " + ex.Message);
            }
        }

        private static string Whole(float value)
        {
            // Rounds for display with invariant digits, e.g. 1234.6 gives "1235".
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        private static void Threat(long sender)
        {
            // Without a known position for the sender there is no base to rate.
            Vector3 pos;
            if (!VillageLife.PositionOf(sender, out pos))
            {
                TellPeer(sender, 3, "siegescale_no_base");
                return;
            }
            BaseRecord record = Near(pos);
            // With no record near the sender a scan starts and the reply is "scanning"; the sender
            // has to ask again once Finish has run.
            if (record == null)
            {
                if (!_scanning)
                {
                    Begin(pos);
                }
                TellPeer(sender, 3, "siegescale_scanning");
                return;
            }
            // Re-rates so carried wealth, fame and standing reported since the scan are counted.
            Rate(record);
            // Arguments starting with "#" are localized on the receiver and those starting with
            // "%" become faction names, see Resolve.
            TellPeer(sender, 3, "siegescale_threat_head", "#siegescale_tier_" + SiegeScaleMath.TierKeys[record.Tier], record.Score.ToString(CultureInfo.InvariantCulture));
            TellPeer(sender, 3, "siegescale_threat_wealth", Whole(record.Wealth), Whole(SiegeScaleMath.WealthPart(record.Wealth)));
            TellPeer(sender, 3, "siegescale_threat_size", record.Count.ToString(CultureInfo.InvariantCulture), Whole(SiegeScaleMath.SizePart(record.Pieces)));
            TellPeer(sender, 3, "siegescale_threat_progress", record.Bosses.ToString(CultureInfo.InvariantCulture), record.BossTrophies.ToString(CultureInfo.InvariantCulture), record.Trophies.ToString(CultureInfo.InvariantCulture), Whole(SiegeScaleMath.ProgressPart(record.Bosses, record.BossTrophies, record.Trophies)));
            TellPeer(sender, 3, "siegescale_threat_fame", record.Fame.ToString(CultureInfo.InvariantCulture), record.Hostile.ToString(CultureInfo.InvariantCulture), Whole(SiegeScaleMath.FamePart(record.Fame, record.Hostile)));
            TellPeer(sender, 3, "siegescale_threat_users", record.Users.ToString(CultureInfo.InvariantCulture), Whole(SiegeScaleMath.UsersPart(record.Users)));
            float strength = StrengthValue;
            float cap = CapValue;
            // Tier 0 raids get no plan in Start, so only tiers above it report numbers, stars and
            // escort.
            if (record.Tier > 0)
            {
                TellPeer(sender, 3, "siegescale_threat_next",
                    Whole(SiegeScaleMath.NumbersFor(record.Tier, strength, cap) * 100f),
                    SiegeScaleMath.StarsFor(record.Tier, strength).ToString(CultureInfo.InvariantCulture),
                    SiegeScaleMath.EscortFor(record.Tier, strength, cap).ToString(CultureInfo.InvariantCulture));
                if (SiegeScaleMath.LeaderFor(record.Tier))
                {
                    TellPeer(sender, 3, "siegescale_threat_leader");
                }
            }
            else
            {
                TellPeer(sender, 3, "siegescale_threat_plain");
            }
            // Each faction's share is its weight over the sum of all slots; e.g. weights
            // 0,0,2,1,1,0 give the second faction 50 percent.
            float[] weights = Weights(record);
            float total = 0f;
            foreach (float weight in weights)
            {
                total += weight;
            }
            float worth = WealthOf(record);
            // Slot 0 is unaligned and is skipped; factions that are off or inactive are not
            // listed.
            for (int faction = 1; faction < FactionSlots; faction++)
            {
                if (!(Factions.On && FactionBook.Active(faction)))
                {
                    continue;
                }
                int standing = Standing(record, faction);
                string why;
                // The reason is the first match in this order, so Hearthguard always reads as folk
                // and a zero weight reads as allied before envy or hostility are checked.
                if (faction == Hearthguard)
                {
                    why = "#siegescale_why_folk";
                }
                else if (weights[faction] <= 0f)
                {
                    why = "#siegescale_why_allied";
                }
                else if (Envious(record, faction))
                {
                    why = "#siegescale_why_envious";
                }
                else if (Renown.Attacks(standing))
                {
                    why = "#siegescale_why_hostile";
                }
                else if (TerritoryDistance(faction, record.Centre) <= TerritoryNear)
                {
                    why = "#siegescale_why_near";
                }
                else
                {
                    why = "#siegescale_why_neutral";
                }
                // With every weight zero each share reads 0 rather than dividing by zero.
                int share = total > 0f ? Mathf.RoundToInt(100f * weights[faction] / total) : 0;
                TellPeer(sender, 3, "siegescale_threat_faction", "%" + faction.ToString(CultureInfo.InvariantCulture), standing.ToString(CultureInfo.InvariantCulture), why, share.ToString(CultureInfo.InvariantCulture));
                // The envy line is not shown for the Ashen, matching RunEnvy, which never envies
                // for them.
                if (EnvyOn && faction != Ashen)
                {
                    float line = SiegeScaleMath.EnvyThreshold(FactionWarMath.MightOf(faction), Villages(faction), standing, faction == Hearthguard);
                    TellPeer(sender, 3, "siegescale_threat_envy", "%" + faction.ToString(CultureInfo.InvariantCulture), Whole(line), Whole(worth));
                }
                // HeldAgainst must be loaded before the lookup; after the first call per world
                // EnsureLoaded returns at once.
                EnsureLoaded();
                int held;
                // Held counts are per 64-unit cell and faction, so a record whose centre sits in
                // another cell reports a different count.
                if (HeldAgainst.TryGetValue(SpotKey(record.Centre, faction), out held) && held > 0)
                {
                    TellPeer(sender, 3, "siegescale_threat_held", "%" + faction.ToString(CultureInfo.InvariantCulture), held.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        // ------------------------------------------------------------------
        // What a record is worth.
        // ------------------------------------------------------------------
        private static float WealthOf(BaseRecord record)
        {
            // The richest single owner sets the figure; owners' wealth is not summed.
            float most = 0f;
            foreach (long owner in record.Owners)
            {
                most = Mathf.Max(most, PlayerWealth(owner));
            }
            return most;
        }

        // What one player's stake is worth right now: the best estimate held for any recent
        // base of theirs, plus what they last carried.
        private static float PlayerWealth(long owner)
        {
            // Records older than twelve refresh periods are ignored; with the default 1800 s day
            // that is 12 × 300 = 3600 s.
            float best = 0f;
            float refreshed = RefreshSeconds() * 12f;
            foreach (BaseRecord record in Bases)
            {
                if (record.Owners.Count == 0 || !record.Owners.Contains(owner) || Time.time - record.At > refreshed)
                {
                    continue;
                }
                // Stored value is split evenly among a record's owners, e.g. 3000 with 3 owners
                // counts 1000 each; the best such share across their bases is kept.
                best = Mathf.Max(best, record.Stored / record.Owners.Count);
            }
            float carried;
            CarriedWealth.TryGetValue(owner, out carried);
            return best + carried;
        }

        private static int Villages(int faction)
        {
            int count = 0;
            // Without villages every faction has zero.
            if (!Village.On)
            {
                return 0;
            }
            foreach (VillageLife.Place place in VillageLife.List)
            {
                // Start villages belong to no faction and are not counted.
                if (place.Start)
                {
                    continue;
                }
                if (VillageLife.ClanOf(place) == faction)
                {
                    count++;
                }
            }
            return count;
        }

        // ------------------------------------------------------------------
        // The daily pass.
        // ------------------------------------------------------------------
        private static void Dawn()
        {
            // Checked every 30 s from Tick; returns early until the day number changes.
            if (!EnvyOn || EnvMan.instance == null)
            {
                return;
            }
            int day = VillageLife.Today();
            if (_day == day)
            {
                return;
            }
            // The first day seen after loading is only recorded, so joining or starting a world
            // never runs a pass by itself.
            bool first = _day < 0;
            _day = day;
            if (first)
            {
                return;
            }
            RunEnvy(day, false);
        }

        private static void RunEnvy(int today, bool force)
        {
            // Players considered are the owners of every record still within the freshness window,
            // so players with no recent scan are left alone.
            if (!EnvyOn)
            {
                return;
            }
            EnsureLoaded();
            HashSet<long> careful = new HashSet<long>();
            float refreshed = RefreshSeconds() * 12f;
            foreach (BaseRecord record in Bases)
            {
                if (Time.time - record.At > refreshed)
                {
                    continue;
                }
                foreach (long owner in record.Owners)
                {
                    careful.Add(owner);
                }
            }
            bool changed = false;
            foreach (long id in careful)
            {
                string key = KeyOf(id);
                float worth = PlayerWealth(id);
                // The uid is 0 when the player is not online; TellPeer drops those, so standing
                // changes for offline players but they hear nothing.
                long uid = UidOf(id);
                for (int faction = 1; faction < FactionSlots; faction++)
                {
                    // The Ashen never take part in envy.
                    if (faction == Ashen || !FactionBook.Active(faction))
                    {
                        continue;
                    }
                    int standing = Fame.Standing(key, faction);
                    float line = SiegeScaleMath.EnvyThreshold(FactionWarMath.MightOf(faction), Villages(faction), standing, faction == Hearthguard);
                    // Drift above zero means the hoard is past the line; at zero or below, a
                    // warning is withdrawn once standing is above -30.
                    int drift = SiegeScaleMath.EnvyDrift(worth, line);
                    Envy envy = EnvyOf(key, faction);
                    if (drift <= 0)
                    {
                        if (envy.Warned && standing > -30)
                        {
                            envy.Warned = false;
                            changed = true;
                        }
                        continue;
                    }
                    bool warn;
                    bool hostile;
                    // Envied returns the new standing and whether this pass should warn or declare
                    // hostility.
                    int after = SiegeScaleMath.Envied(standing, drift, envy.Warned, out warn, out hostile);
                    if (after != standing)
                    {
                        Fame.AwardStanding(key, faction, after - standing, 7);
                    }
                    // Last marks the day envy acted; Envious counts that for three days, which
                    // raises raid weight and shows as envious in the threat report.
                    envy.Last = today;
                    changed = true;
                    string word = "%" + faction.ToString(CultureInfo.InvariantCulture);
                    if (warn)
                    {
                        envy.Warned = true;
                        envy.Told = today;
                        TellPeer(uid, 1, "siegescale_envy_warn", word);
                    }
                    else if (hostile)
                    {
                        envy.Told = today;
                        TellPeer(uid, 1, "siegescale_envy_hostile", word);
                    }
                    else if (after != standing && today - envy.Told >= 3)
                    {
                        envy.Told = today;
                        TellPeer(uid, 0, "siegescale_envy_grow", word);
                    }
                    Plugin.Log.LogInfo("Siege envy: the " + FactionBook.Name(faction) + " eye a hoard worth " + Mathf.RoundToInt(worth) + " against their line of " + Mathf.RoundToInt(line) + "; standing of character " + id + " goes from " + standing + " to " + after + ".");
                }
            }
            // The file is written only when a flag or standing changed.
            if (changed)
            {
                Save();
            }
        }

        private static void PayTribute(long sender)
        {
            if (!EnvyOn)
            {
                TellPeer(sender, 1, "siegescale_tribute_off");
                return;
            }
            // Tribute needs a character key and a position for the sender.
            string key = Fame.KeyOf(sender);
            Vector3 pos;
            if (string.IsNullOrEmpty(key) || !VillageLife.PositionOf(sender, out pos))
            {
                TellPeer(sender, 1, "siegescale_tribute_where");
                return;
            }
            // The faction is the clan of a village within 40 of the player; none, or a start
            // village, gives 0, which PayTributeTo answers with TributeNowhere.
            VillageLife.Place place = Village.On ? VillageLife.Near(pos, 40f) : null;
            int faction = place == null || place.Start ? 0 : VillageLife.ClanOf(place);
            int standing;
            int next;
            int paid = PayTributeTo(key, faction, out standing, out next);
            string word = "%" + faction.ToString(CultureInfo.InvariantCulture);
            if (paid == TributeNowhere)
            {
                TellPeer(sender, 1, "siegescale_tribute_where");
                return;
            }
            // Standing already at what tribute can reach: nothing is charged or counted.
            if (paid == TributeEnough)
            {
                TellPeer(sender, 1, "siegescale_tribute_enough", word);
                return;
            }
            Plugin.Log.LogInfo("Siege envy: peer " + sender + " paid tribute to the " + FactionBook.Name(faction) + ", standing " + standing + " to " + next + ".");
            TellPeer(sender, 1, "siegescale_tribute_paid", TributeCoins.ToString(CultureInfo.InvariantCulture), word, next.ToString(CultureInfo.InvariantCulture));
        }

        internal static int PayTributeTo(string key, int faction, out int standing, out int next)
        {
            standing = 0;
            next = 0;
            // Refuses invalid, inactive or Ashen factions, and anything off the server, before
            // touching the record.
            if (string.IsNullOrEmpty(key) || !FactionBook.Valid(faction) || faction == Ashen || !FactionBook.Active(faction) || !Server)
            {
                return TributeNowhere;
            }
            EnsureLoaded();
            int today = VillageLife.Today();
            Envy envy = EnvyOf(key, faction);
            // The day's paid count resets on the first tribute of a new day.
            if (envy.TributeDay != today)
            {
                envy.TributeDay = today;
                envy.Paid = 0;
            }
            standing = Fame.Standing(key, faction);
            // Tribute gives the standing this payment would reach; if that is no higher, the
            // payment is refused without being counted.
            next = SiegeScaleMath.Tribute(standing, envy.Paid);
            if (next <= standing)
            {
                return TributeEnough;
            }
            Fame.AwardStanding(key, faction, next - standing, 5);
            envy.Paid++;
            // A standing lifted above -30 clears the envy warning, the same bound RunEnvy uses.
            if (next > -30)
            {
                envy.Warned = false;
            }
            // Saved at once so the daily count survives a restart.
            Save();
            return TributePaid;
        }

        internal static int TributesLeft(string key, int faction)
        {
            // An empty key or invalid faction gives no tributes left.
            if (string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return 0;
            }
            EnsureLoaded();
            Envy envy = EnvyOf(key, faction);
            // Two tributes per faction per day; e.g. one paid today leaves 1, and a count from an
            // earlier day leaves 2.
            int paid = envy.TributeDay == VillageLife.Today() ? envy.Paid : 0;
            return Math.Max(0, 2 - paid);
        }

        internal static bool EnvyView(string key, int faction, out int hoard, out int line)
        {
            hoard = 0;
            line = 0;
            long owner;
            // The key must be "character:<id>" so it maps to a player id, and the Ashen have no
            // envy line.
            if (!EnvyOn || !OwnerOf(key, out owner) || !FactionBook.Valid(faction) || faction == Ashen)
            {
                return false;
            }
            EnsureLoaded();
            int standing = Fame.Standing(key, faction);
            // The hoard is the same PlayerWealth that RunEnvy compares with the line.
            hoard = Mathf.RoundToInt(PlayerWealth(owner));
            line = Mathf.RoundToInt(SiegeScaleMath.EnvyThreshold(FactionWarMath.MightOf(faction), Villages(faction), standing, faction == Hearthguard));
            return true;
        }

        // ------------------------------------------------------------------
        // What the raid's quarrel aims at.
        // ------------------------------------------------------------------
        internal static int RaidShare(string key, int faction)
        {
            // Returns -1 when the feature or factions are off, the key is not a character key, or
            // the faction is invalid.
            long owner;
            if (!On || !Factions.On || !OwnerOf(key, out owner) || !FactionBook.Valid(faction))
            {
                return -1;
            }
            BaseRecord best = null;
            foreach (BaseRecord record in Bases)
            {
                // The newest record that lists the player as an owner is used.
                if (!record.Owners.Contains(owner))
                {
                    continue;
                }
                if (best == null || record.At > best.At)
                {
                    best = record;
                }
            }
            if (best == null)
            {
                return -1;
            }
            float[] weights = Weights(best);
            float total = 0f;
            // Sums from the Ashen up; slots 0 and Hearthguard never carry weight in Weights
            // anyway.
            for (int i = Ashen; i < weights.Length; i++)
            {
                total += weights[i];
            }
            // Hearthguard and slot 0 report 0; e.g. weights 2, 1, 1 for slots 2 to 4 give slot 3 a
            // share of 25.
            return total <= 0f || faction <= Hearthguard ? 0 : Mathf.RoundToInt(100f * weights[faction] / total);
        }

        private static bool OwnerOf(string key, out long owner)
        {
            owner = 0L;
            // E.g. "character:123" yields 123; any other shape returns false with owner 0.
            return !string.IsNullOrEmpty(key) && key.StartsWith(KeyPrefix, StringComparison.Ordinal) && long.TryParse(key.Substring(KeyPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out owner);
        }

        private static int Coins(Player player)
        {
            // Counts by the shared item name of the Coins prefab; before the item database exists
            // this reports 0.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return 0;
            }
            return player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name);
        }

        private static void TakeCoins(int coins)
        {
            // Removes from the local player, who is the one told the tribute was paid.
            Player player = Player.m_localPlayer;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (player != null && drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                player.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, coins);
            }
        }

        private static void ForceRaid(long sender, string tierText, string factionText)
        {
            RandEventSystem system = RandEventSystem.instance;
            Vector3 pos;
            int tier;
            // The tier must parse as an integer and the admin must have a known position.
            if (system == null || !VillageLife.PositionOf(sender, out pos) || !int.TryParse(tierText, NumberStyles.Integer, CultureInfo.InvariantCulture, out tier))
            {
                TellPeer(sender, 3, "siegescale_usage");
                return;
            }
            List<string> choices = new List<string>();
            foreach (RandomEvent ev in system.m_events)
            {
                // Candidates are enabled random events that Eligible accepts and that the event
                // system reports it can run.
                if (ev != null && ev.m_enabled && ev.m_random && Eligible(ev) && system.HaveEvent(ev.m_name))
                {
                    choices.Add(ev.m_name);
                }
            }
            if (choices.Count == 0)
            {
                TellPeer(sender, 3, "siegescale_raid_none");
                return;
            }
            // Stored for the next Start, which uses and clears them; a faction that fails to parse
            // falls back to the weighted pick there.
            _forcedTier = Mathf.Clamp(tier, 0, 4);
            _forcedFaction = string.IsNullOrEmpty(factionText) ? -1 : FactionBook.Parse(factionText);
            string name = choices[UnityEngine.Random.Range(0, choices.Count)];
            system.SetRandomEventByName(name, pos);
            TellPeer(sender, 3, "siegescale_raid_started", "#siegescale_tier_" + SiegeScaleMath.TierKeys[_forcedTier], name);
            Plugin.Log.LogInfo("Siege threat: an admin sent " + name + " at tier " + _forcedTier + (string.IsNullOrEmpty(factionText) ? "" : " for " + factionText) + ".");
        }

        // ------------------------------------------------------------------
        // Session wiring and the slow tick.
        // ------------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpcs()
        {
            // Each session starts from a clean state before its handlers are registered.
            Reset();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            try
            {
                // Every machine registers all four names; the handlers themselves check whether
                // they run on the server or a client.
                rpc.Register<ZPackage>(ScaleRpc, OnScale);
                rpc.Register<ZPackage>(AskRpc, OnAsk);
                rpc.Register<ZPackage>(CarryRpc, OnCarry);
                rpc.Register<ZPackage>(NewsRpc, OnNews);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges that grow with your wealth could not set up their messages this session, so raids stay at their plain strength for players who join: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears all session state when networking shuts down, so nothing leaks into the next
        /// world.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Forget()
        {
            Reset();
        }

        /// <summary>
        /// Postfix on the event system's FixedUpdate serves as a slow timer; each job below keeps
        /// its own due time.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
        private static void Tick(RandEventSystem __instance)
        {
            if (ZNet.instance == null || Sieges.SteppedAside)
            {
                return;
            }
            float now = Time.time;
            // Returns at once unless some job is due; a scan step counts only while a scan is
            // running.
            if ((!_scanning || now < _nextStep) && now < _nextLook && now < _nextCarry && now < _nextResend)
            {
                return;
            }
            try
            {
                // Carried wealth is reported from every machine, clients included, so it runs
                // before the server check.
                if (now >= _nextCarry)
                {
                    _nextCarry = now + CarryEvery;
                    Carry();
                }
                if (!Server || !On)
                {
                    return;
                }
                // The order matters: a step may Finish a scan and start a waiting raid before Look
                // checks for new bases.
                if (_scanning && now >= _nextStep)
                {
                    _nextStep = now + StepEvery;
                    Step();
                }
                if (now >= _nextLook)
                {
                    _nextLook = now + LookEvery;
                    Look();
                    Dawn();
                }
                if (now >= _nextResend)
                {
                    _nextResend = now + ResendEvery;
                    Resend(__instance);
                }
            }
            catch (Exception ex)
            {
                // A failure stops any scan in progress; the next Look starts over.
                _scanning = false;
                Plugin.Log.LogWarning("Sieges that grow with your wealth hit a problem on their slow tick and skip it this time: " + ex.Message);
            }
        }

        private static float RefreshSeconds()
        {
            // A sixth of a day, clamped to 60–1800 s; e.g. a 1800 s day gives 300 s and a 240 s
            // day gives 60 s.
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            return Mathf.Clamp(day / 6f, 60f, 1800f);
        }

        // ------------------------------------------------------------------
        // Scanning bases.
        // ------------------------------------------------------------------
        private static BaseRecord Near(Vector3 at)
        {
            // Nearest record within 64 XZ units, or null; on equal distance the later record in
            // the list wins.
            BaseRecord nearest = null;
            float best = SameBase;
            foreach (BaseRecord record in Bases)
            {
                float distance = Utils.DistanceXZ(record.Centre, at);
                if (distance <= best)
                {
                    best = distance;
                    nearest = record;
                }
            }
            return nearest;
        }

        private static void Look()
        {
            // Only one scan at a time; Look waits until the current one finishes.
            if (_scanning || ZNet.instance == null)
            {
                return;
            }
            float refresh = RefreshSeconds();
            foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
            {
                // Characters whose base value is below 3 are skipped.
                if (character == null || character.GetInt(ZDOVars.s_baseValue, 0) < 3)
                {
                    continue;
                }
                Vector3 pos = character.GetPosition();
                // Positions higher than 3000 are skipped.
                if (pos.y > 3000f)
                {
                    continue;
                }
                BaseRecord record = Near(pos);
                // At most one scan starts per look: for the first character with no record, or
                // with one older than the refresh time; a stale record is rescanned at its own
                // centre so it keeps its place.
                if (record == null || Time.time - record.At >= refresh)
                {
                    Begin(record != null ? record.Centre : pos);
                    return;
                }
            }
        }

        private static void Begin(Vector3 centre)
        {
            // Gathers the objects of the sectors around the centre's zone; Step then keeps only
            // those within Radius.
            if (ZDOMan.instance == null)
            {
                return;
            }
            Found.Clear();
            Builders.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, false), Found, null);
            _scanAt = centre;
            _index = 0;
            _stored = 0f;
            _pieces = 0f;
            _count = 0;
            _trophies = 0;
            _bossTrophies = 0;
            _scanning = true;
            // Due at once, so the first step runs on the next tick.
            _nextStep = Time.time;
        }

        private static Info InfoOf(int prefab)
        {
            Info info;
            // Looked up once per prefab hash; unknown prefabs are cached as all-false and are
            // never counted.
            if (Infos.TryGetValue(prefab, out info))
            {
                return info;
            }
            info = new Info();
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go != null)
            {
                WearNTear wear = go.GetComponent<WearNTear>();
                info.Piece = go.GetComponent<Piece>() != null;
                // Pieces without WearNTear weigh 1; otherwise SiegeScaleMath decides by material.
                info.Weight = wear != null ? SiegeScaleMath.MaterialWeight((int)wear.m_materialType) : 1f;
                info.Chest = go.GetComponent<Container>() != null;
                info.Stand = go.GetComponent<ItemStand>() != null;
            }
            Infos[prefab] = info;
            return info;
        }

        private static void Step()
        {
            int chests = 0;
            // Handles at most PerStep objects from the cursor; Found stays fixed while a scan
            // runs.
            int end = Mathf.Min(Found.Count, _index + PerStep);
            while (_index < end)
            {
                ZDO zdo = Found[_index];
                if (zdo != null && zdo.IsValid() && Utils.DistanceXZ(zdo.GetPosition(), _scanAt) <= Radius)
                {
                    // Objects with no creator are not player-built and are skipped.
                    long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                    if (creator != 0L)
                    {
                        Info info = InfoOf(zdo.GetPrefab());
                        if (info.Piece)
                        {
                            _pieces += info.Weight;
                            _count++;
                            int built;
                            Builders.TryGetValue(creator, out built);
                            // Pieces per creator decide who owns the base in Finish.
                            Builders[creator] = built + 1;
                            if (info.Chest)
                            {
                                _stored += ChestValue(zdo);
                                chests++;
                            }
                            else if (info.Stand)
                            {
                                Trophy(zdo);
                            }
                            // After the fourth chest the step ends; the cursor moves past this
                            // chest first so it is not valued twice.
                            if (chests >= ChestsPerStep)
                            {
                                _index++;
                                return;
                            }
                        }
                    }
                }
                _index++;
            }
            // The whole list has been walked only when the cursor reaches its end.
            if (_index >= Found.Count)
            {
                Finish();
            }
        }

        private static float ChestValue(ZDO zdo)
        {
            // Chests with no stored items, or before the item database exists, are worth 0.
            byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
            if (items == null || items.Length == 0 || ObjectDB.instance == null)
            {
                return 0f;
            }
            try
            {
                if (_reader == null)
                {
                    _reader = new Inventory("", null, MostBases, MostBases);
                }
                // Reuses one inventory so each chest does not allocate a new one; a failed decode
                // counts as 0.
                _reader.Load(new ZPackage(items));
                return Worth(_reader);
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        private static float Worth(Inventory inventory)
        {
            // Sum of per-prefab value times stack, e.g. value 2 with a stack of 50 adds 100.
            float worth = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null)
                {
                    worth += SiegeScaleMath.ValueOf(item.m_dropPrefab.name) * item.m_stack;
                }
            }
            return worth;
        }

        private static void Trophy(ZDO zdo)
        {
            // An item stand stores its item's hash; 0 means empty.
            int hash = zdo.GetInt(ZDOVars.s_item, 0);
            if (hash == 0 || ObjectDB.instance == null)
            {
                return;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Only trophy items count; any other displayed item is ignored.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
            {
                return;
            }
            // Boss trophies are counted apart from ordinary ones.
            if (SiegeScaleMath.IsBossTrophy(prefab.name))
            {
                _bossTrophies++;
                return;
            }
            _trophies++;
        }

        private static void Finish()
        {
            // Ends the scan and frees the object list before updating the record.
            _scanning = false;
            Found.Clear();
            BaseRecord record = Near(_scanAt);
            if (record == null)
            {
                // A new record needs room; when 64 are held the one scanned longest ago is
                // dropped.
                if (Bases.Count >= MostBases)
                {
                    int oldest = 0;
                    for (int i = 1; i < Bases.Count; i++)
                    {
                        if (Bases[i].At < Bases[oldest].At)
                        {
                            oldest = i;
                        }
                    }
                    Bases.RemoveAt(oldest);
                }
                record = new BaseRecord { Centre = _scanAt };
                Bases.Add(record);
            }
            record.Stored = _stored;
            record.Pieces = _pieces;
            record.Count = _count;
            record.Trophies = _trophies;
            record.BossTrophies = _bossTrophies;
            record.At = Time.time;
            // Owners are rebuilt on every scan from this scan's builder counts.
            record.Owners.Clear();
            int most = 0;
            foreach (KeyValuePair<long, int> pair in Builders)
            {
                most = Mathf.Max(most, pair.Value);
            }
            TopBuilders.Clear();
            foreach (KeyValuePair<long, int> pair in Builders)
            {
                // A builder qualifies with at least 10 pieces or at least a tenth of the top
                // count; e.g. counts 200, 25 and 8 keep the first two, since 8 is under 10 and 80
                // is under 200.
                if (pair.Value >= 10 || pair.Value * 10 >= most)
                {
                    TopBuilders.Add(pair.Key);
                }
            }
            // Most pieces first, so the cap of four keeps the biggest builders.
            TopBuilders.Sort((x, y) => Builders[y].CompareTo(Builders[x]));
            for (int i = 0; i < TopBuilders.Count && i < 4; i++)
            {
                record.Owners.Add(TopBuilders[i]);
            }
            Builders.Clear();
            Rate(record);
            Plugin.Log.LogInfo("Siege threat: the base at " + Mathf.RoundToInt(record.Centre.x) + ", " + Mathf.RoundToInt(record.Centre.z) + " is " + SiegeScaleMath.TierKeys[record.Tier] + " at " + record.Score + " of 100: " + record.Count + " pieces, worth " + Mathf.RoundToInt(record.Wealth) + ", " + (record.Trophies + record.BossTrophies) + " trophies, " + record.Owners.Count + " builder(s).");
            // A raid that began before its base had a record starts now, but only if it is still
            // the current event.
            if (_waiting != null && Utils.DistanceXZ(_waiting.Pos, record.Centre) <= SameBase)
            {
                Plan waiting = _waiting;
                _waiting = null;
                RandomEvent current = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
                if (current != null && current.m_name == waiting.Event)
                {
                    Start(current, record);
                }
            }
        }

        private static void Rate(BaseRecord record)
        {
            float carried = 0f;
            // -1 means no owner has reported a boss count.
            int bosses = -1;
            int fame = 0;
            foreach (long owner in record.Owners)
            {
                float worth;
                if (CarriedWealth.TryGetValue(owner, out worth))
                {
                    carried += worth;
                }
                int beaten;
                if (CarriedBosses.TryGetValue(owner, out beaten))
                {
                    bosses = Mathf.Max(bosses, beaten);
                }
                // Fame is the highest owner's points, not a sum.
                fame = Mathf.Max(fame, Fame.Points(KeyOf(owner)));
            }
            record.Wealth = record.Stored + carried;
            int world = Sieges.BossesBeaten();
            // Reported boss counts are capped by the world's count, and the world's count is used
            // when none was reported; e.g. reports 2 and 4 in a world with 3 give 3.
            record.Bosses = bosses >= 0 ? Mathf.Min(bosses, world) : world;
            record.Fame = fame;
            // At least 1, so a record with no owners still rates as one user.
            record.Users = Mathf.Max(1, record.Owners.Count);
            int hostile = 0;
            for (int faction = 1; faction < FactionSlots; faction++)
            {
                // Hostile counts active factions other than the Ashen whose average standing with
                // the owners leads them to attack.
                if (FactionBook.Active(faction) && faction != Ashen && record.Owners.Count > 0 && Renown.Attacks(Standing(record, faction)))
                {
                    hostile++;
                }
            }
            record.Hostile = hostile;
            record.Score = SiegeScaleMath.Score(record.Wealth, record.Pieces, record.Bosses, record.BossTrophies, record.Trophies, record.Fame, record.Hostile, record.Users);
            // The tier from the score is held down by how many bosses the world has beaten.
            record.Tier = SiegeScaleMath.CappedTier(SiegeScaleMath.TierOf(record.Score), world);
        }

        private static string KeyOf(long playerId)
        {
            // E.g. player id 42 becomes "character:42", the same form OwnerOf parses.
            return KeyPrefix + playerId.ToString(CultureInfo.InvariantCulture);
        }

        private static int Standing(BaseRecord record, int faction)
        {
            // A record with no owners reads as neutral, 0.
            if (record.Owners.Count == 0)
            {
                return 0;
            }
            int sum = 0;
            foreach (long owner in record.Owners)
            {
                sum += Fame.Standing(KeyOf(owner), faction);
            }
            // Rounded average, e.g. standings 10 and -25 give -7.5, which rounds to -8.
            return Mathf.RoundToInt((float)sum / record.Owners.Count);
        }

        private static bool Allied(BaseRecord record, int faction)
        {
            // One owner sworn to a friendly faction, or at peace with this one, marks the whole
            // base as allied.
            foreach (long owner in record.Owners)
            {
                int sworn = Oaths.RecordOf(KeyOf(owner));
                if ((FactionBook.Valid(sworn) && FactionBook.FriendTo(faction, sworn)) || Diplomacy.PeaceFor(KeyOf(owner), faction))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Envious(BaseRecord record, int faction)
        {
            // Any owner envied by this faction within the last three days makes the base envied.
            foreach (long owner in record.Owners)
            {
                Envy envy;
                if (Envies.TryGetValue(EnvyKey(KeyOf(owner), faction), out envy) && envy.Last >= VillageLife.Today() - 3)
                {
                    return true;
                }
            }
            return false;
        }

        private static float TerritoryDistance(int faction, Vector3 at)
        {
            // With villages off or no village of this faction, the distance is float.MaxValue.
            float nearest = float.MaxValue;
            if (!Village.On)
            {
                return nearest;
            }
            foreach (VillageLife.Place place in VillageLife.List)
            {
                // Start villages are not faction territory.
                if (!place.Start && VillageLife.ClanOf(place) == faction)
                {
                    nearest = Mathf.Min(nearest, Utils.DistanceXZ(place.Centre, at));
                }
            }
            return nearest;
        }

        private static float[] Weights(BaseRecord record)
        {
            // Slots 0 and Hearthguard stay 0, so neither is ever picked by weight; with factions
            // off every weight is 0.
            float[] weights = new float[FactionSlots];
            if (!Factions.On)
            {
                return weights;
            }
            for (int faction = Ashen; faction < FactionSlots; faction++)
            {
                if (FactionBook.Active(faction))
                {
                    weights[faction] = SiegeScaleMath.RaidWeight(Standing(record, faction), Allied(record, faction), TerritoryDistance(faction, record.Centre), Envious(record, faction));
                }
            }
            return weights;
        }

        private static bool Eligible(RandomEvent ev)
        {
            // Only near-base events are scaled, and events run as challenges or settlement sieges
            // are left alone.
            return ev != null && ev.m_nearBaseOnly && !SiegeRoster.IsChallenge(ev.m_name) && !SettlementSiege.IsOurs(ev.m_name);
        }

        // ------------------------------------------------------------------
        // Sizing a raid as it begins.
        // ------------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        private static void Began(RandEventSystem __instance)
        {
            // Postfix on SetRandomEvent; plans are made on the server only.
            if (!Server)
            {
                return;
            }
            try
            {
                RandomEvent current = __instance.GetCurrentRandomEvent();
                if (current == null)
                {
                    // A cleared event ends any plan or wait that was pending.
                    if (_plan != null || _waiting != null)
                    {
                        Stop();
                    }
                    return;
                }
                // The same event at the same spot is a repeat call and keeps its plan.
                if (_plan != null && _plan.Event == current.m_name && Utils.DistanceXZ(_plan.Pos, current.m_pos) < 1f)
                {
                    return;
                }
                if (_plan != null)
                {
                    Stop();
                }
                // A new event replaces any raid still waiting for a scan.
                _waiting = null;
                if (!On || !Eligible(current))
                {
                    // Forced values apply only to the raid they were meant for, so they are
                    // dropped when that raid is not scaled.
                    _forcedTier = -1;
                    _forcedFaction = -1;
                    return;
                }
                BaseRecord record = Near(current.m_pos);
                if (record == null)
                {
                    // No record yet: the raid waits and Finish starts it once its base has been
                    // scanned.
                    _waiting = new Plan { Event = current.m_name, Pos = current.m_pos };
                    if (!_scanning)
                    {
                        Begin(current.m_pos);
                    }
                    return;
                }
                Start(current, record);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges that grow with your wealth could not size this raid, so it comes at its plain strength: " + ex.Message);
            }
        }

        private static void Start(RandomEvent current, BaseRecord record)
        {
            // Standing, envy and held counts must be loaded before the record is rated.
            EnsureLoaded();
            Rate(record);
            int tier = _forcedTier >= 0 ? _forcedTier : record.Tier;
            // When the world's boss count holds the tier down, the log shows the score and the
            // capped tier.
            if (_forcedTier < 0 && SiegeScaleMath.TierOf(record.Score) > tier)
            {
                Plugin.Log.LogInfo("Siege threat: the base at " + Mathf.RoundToInt(record.Centre.x) + ", " + Mathf.RoundToInt(record.Centre.z) + " scores " + record.Score + ", but with " + Sieges.BossesBeaten() + " boss(es) down in this world it is held at " + SiegeScaleMath.TierKeys[tier] + ".");
            }
            int forced = _forcedFaction;
            // Forced values are used once and cleared whatever happens next.
            _forcedTier = -1;
            _forcedFaction = -1;
            // Tier 0 makes no plan and the raid keeps its own strength.
            if (tier <= 0)
            {
                Plugin.Log.LogInfo("Siege threat: " + current.m_name + " at a quiet base comes at its plain strength.");
                return;
            }
            float strength = StrengthValue;
            float cap = CapValue;
            Plan plan = new Plan
            {
                Id = _nextId++,
                Event = current.m_name,
                Pos = current.m_pos,
                Centre = record.Centre,
                Tier = tier,
                Numbers = SiegeScaleMath.NumbersFor(tier, strength, cap),
                Stars = SiegeScaleMath.StarsFor(tier, strength),
                Escort = SiegeScaleMath.EscortFor(tier, strength, cap),
                Leader = SiegeScaleMath.LeaderFor(tier),
                MinLevel = tier >= 4 ? 2 : 1
            };
            int faction = 0;
            // A valid, active forced faction other than Hearthguard wins; a forced 0 means
            // unaligned; otherwise the faction is drawn by weight, and a draw of 0 or Hearthguard
            // also means unaligned.
            if (FactionBook.Valid(forced) && forced != Hearthguard && FactionBook.Active(forced) && Factions.On)
            {
                faction = forced;
            }
            else if (forced != 0)
            {
                int picked = SiegeScaleMath.Pick(Weights(record), UnityEngine.Random.value);
                faction = picked > Hearthguard ? picked : 0;
            }
            plan.Faction = faction;
            if (FactionBook.Valid(faction))
            {
                // Escort bodies follow the world's bosses, clamped to 0–5: one from the latest
                // reached tier and one from the tier before it.
                int reached = Mathf.Clamp(Sieges.BossesBeaten(), 0, 5);
                plan.Body1 = BodyFor(faction, reached);
                plan.Body2 = BodyFor(faction, Mathf.Max(0, reached - 1));
                plan.Chief = plan.Leader ? ChiefFor(faction) : "";
                // With no usable bodies there is no escort; if there is no raid leader either, the
                // raid goes unaligned.
                if (plan.Body1.Length == 0 && plan.Body2.Length == 0)
                {
                    string chief = ChiefFor(faction);
                    Plugin.Log.LogInfo("Siege threat: the " + FactionBook.Name(faction) + " have no fighter from a land whose boss has fallen in this world" + (chief.Length > 0 ? ", so only their raid leader comes with " + current.m_name + "." : ", so " + current.m_name + " comes unaligned."));
                    plan.Escort = 0;
                    if (chief.Length == 0)
                    {
                        faction = 0;
                        plan.Faction = faction;
                        plan.Chief = "";
                    }
                }
            }
            // Unaligned raids never get an escort.
            if (!FactionBook.Valid(faction))
            {
                plan.Escort = 0;
            }
            // Set before Broadcast and Defend so both see the finished plan; ForgetScaled drops
            // lists built for an earlier plan.
            _plan = plan;
            ForgetScaled();
            Broadcast(plan);
            Warn(plan, current);
            Defend(plan, record);
            Plugin.Log.LogInfo("Siege threat: " + current.m_name + " comes at a " + SiegeScaleMath.TierKeys[tier] + " base, score " + record.Score + ": " + Mathf.RoundToInt(plan.Numbers * 100f) + " percent of its numbers, " + plan.Stars + " extra star(s), " + plan.Escort + " " + (FactionBook.Valid(faction) ? FactionBook.Name(faction) : "unaligned") + " raider(s)" + (plan.Leader ? " and a raid leader" : "") + ".");
        }

        private static string BodyFor(int faction, int tier)
        {
            string options;
            if (faction == Ashen)
            {
                // The Ashen use fixed options that grow with the tier; other factions take the
                // entry for the tier, clamped to their array.
                options = tier >= 3 ? "Draugr_Elite|Draugr" : tier >= 1 ? "Draugr|Skeleton" : "Skeleton";
            }
            else
            {
                string[] bodies;
                switch (faction)
                {
                    case Ulfhednar:
                        bodies = FactionBook.UlfhednarBodies;
                        break;
                    case Saekonungar:
                        bodies = FactionBook.SaekonungarBodies;
                        break;
                    case Jotnar:
                        bodies = FactionBook.JotnarBodies;
                        break;
                    default:
                        bodies = null;
                        break;
                }
                // Factions with no body list, Hearthguard among them, give no escort.
                if (bodies == null)
                {
                    return "";
                }
                options = bodies[Mathf.Clamp(tier, 0, bodies.Length - 1)];
            }
            return Usable(options);
        }

        private static string ChiefFor(int faction)
        {
            if (!FactionBook.Valid(faction))
            {
                return "";
            }
            // Raid leader candidates for the faction, filtered like bodies.
            return Usable(FactionBook.Champions[faction]);
        }

        private static string Usable(string options)
        {
            if (string.IsNullOrEmpty(options) || ZNetScene.instance == null)
            {
                return "";
            }
            // Options are "|"-separated; the first allowed name with a Character prefab is used,
            // and MP_Viking is never picked.
            foreach (string name in options.Split('|'))
            {
                if (name == "MP_Viking" || !SiegeGate.Allowed(name))
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null && prefab.GetComponent<Character>() != null)
                {
                    return name;
                }
            }
            return "";
        }

        private static void Defend(Plan plan, BaseRecord record)
        {
            // Defenders come only for faction raids of tier 2 or more at a base with owners.
            if (!Factions.On || !FactionBook.Valid(plan.Faction) || plan.Tier < 2 || record.Owners.Count == 0)
            {
                return;
            }
            bool friends = false;
            foreach (long owner in record.Owners)
            {
                string key = KeyOf(owner);
                // One owner sworn to Hearthguard, with reputation of 40 or more, or allied with
                // them is enough.
                if (Oaths.RecordOf(key) == Hearthguard || Fame.Reputation(key) >= 40 || Diplomacy.AlliedFor(key, Hearthguard))
                {
                    friends = true;
                    break;
                }
            }
            if (!friends)
            {
                return;
            }
            // Tiers 2 and 3 bring 2 defenders, tier 4 brings 3.
            plan.DefendCount = 1 + plan.Tier / 2;
        }

        internal static void RaidersCame(string name, Vector3 pos)
        {
            Plan plan = _plan;
            // Runs once per plan, for the matching raid at the same spot, and only if Defend set a
            // count.
            if (!Server || plan == null || plan.Defended || plan.DefendCount <= 0 || plan.Event != name || Utils.DistanceXZ(plan.Pos, pos) > 1f)
            {
                return;
            }
            plan.Defended = true;
            Defenders.Clear();
            // Defenders gather at the base centre, with the world's boss count clamped to 0–5.
            Factions.Garrison(plan.Centre, Hearthguard, plan.DefendCount, Mathf.Clamp(Sieges.BossesBeaten(), 0, 5), false, Defenders, null);
            Tell(plan.Pos, 150f, 0, "siegescale_defenders", "%" + Hearthguard.ToString(CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo("Siege threat: the first raiders of " + name + " reached the ground, so " + plan.DefendCount + " allied Hearthguard come to help.");
        }

        private static void Warn(Plan plan, RandomEvent current)
        {
            // Everyone within the event range plus 100 hears the warning, naming the faction when
            // there is one.
            string tier = "#siegescale_tier_" + SiegeScaleMath.TierKeys[plan.Tier];
            if (FactionBook.Valid(plan.Faction))
            {
                Tell(plan.Pos, current.m_eventRange + 100f, 1, "siegescale_warn_faction", "%" + plan.Faction.ToString(CultureInfo.InvariantCulture), tier);
                return;
            }
            Tell(plan.Pos, current.m_eventRange + 100f, 1, "siegescale_warn", tier);
        }

        private static void Stop()
        {
            // Cleared before anything else so nothing that runs below sees the old plan.
            Plan plan = _plan;
            _plan = null;
            _waiting = null;
            ForgetScaled();
            if (plan == null)
            {
                return;
            }
            // The garrison is ended only if defenders were actually called.
            if (plan.Defended)
            {
                Factions.EndGarrison(plan.Centre, false);
            }
            // An empty plan tells clients to drop theirs.
            Broadcast(null);
        }

        internal static void Ended(string name, Vector3 pos, bool held, bool natural)
        {
            Plan plan = _plan;
            // Only the raid the plan belongs to, at the same spot, ends it.
            if (!Server || plan == null || plan.Event != name || Utils.DistanceXZ(plan.Pos, pos) > 1f)
            {
                return;
            }
            try
            {
                // Only a faction raid that ran its course and was held pushes the border.
                if (natural && held && FactionBook.Valid(plan.Faction))
                {
                    Push(plan);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges that grow with your wealth could not move the border after a held raid: " + ex.Message);
            }
            // The plan is stopped even if pushing the border failed.
            Stop();
        }

        private static void Push(Plan plan)
        {
            EnsureLoaded();
            // Counts held raids per cell and faction, shown in the threat report.
            string spot = SpotKey(plan.Centre, plan.Faction);
            int held;
            HeldAgainst.TryGetValue(spot, out held);
            HeldAgainst[spot] = held + 1;
            Save();
            int pushed = 0;
            // Each village of the faction within 1500 loses 3 influence, floored at 0, e.g. 2
            // becomes 0.
            if (FactionWar.On)
            {
                foreach (VillageLife.Place place in VillageLife.List)
                {
                    if (place.Start || VillageLife.ClanOf(place) != plan.Faction || Utils.DistanceXZ(place.Centre, plan.Centre) > TerritoryNear)
                    {
                        continue;
                    }
                    place.Influence[plan.Faction] = Mathf.Max(0f, place.Influence[plan.Faction] - 3f);
                    pushed++;
                }
                if (pushed > 0)
                {
                    VillageLife.Save();
                }
            }
            Tell(plan.Pos, 250f, 0, pushed > 0 ? "siegescale_held_pushed" : "siegescale_held", "%" + plan.Faction.ToString(CultureInfo.InvariantCulture), pushed.ToString(CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo("Siege threat: a raid by the " + FactionBook.Name(plan.Faction) + " was held at " + Mathf.RoundToInt(plan.Centre.x) + ", " + Mathf.RoundToInt(plan.Centre.z) + "; " + pushed + " of their villages nearby lose influence.");
        }

        private static string SpotKey(Vector3 at, int faction)
        {
            // E.g. (130, -70) for faction 3 gives "2,-1,3", since 130/64 rounds to 2 and -70/64 to
            // -1.
            return Mathf.RoundToInt(at.x / SameBase).ToString(CultureInfo.InvariantCulture) + "," + Mathf.RoundToInt(at.z / SameBase).ToString(CultureInfo.InvariantCulture) + "," + faction.ToString(CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------
        // Sharing the plan with clients.
        // ------------------------------------------------------------------
        private static void Resend(RandEventSystem system)
        {
            // Only the server calls this, from Tick.
            if (_plan == null)
            {
                return;
            }
            RandomEvent current = system.GetCurrentRandomEvent();
            // An event that has ended or changed drops the plan without a natural end.
            if (current == null || current.m_name != _plan.Event)
            {
                Stop();
                return;
            }
            // Resent so clients that joined after the raid began receive the plan; clients ignore
            // repeats by id.
            Broadcast(_plan);
        }

        private static void Broadcast(Plan plan)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            Write(package, plan);
            // Target 0 sends the plan to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ScaleRpc, new object[] { package });
        }

        private static void Write(ZPackage package, Plan plan)
        {
            package.Write(Wire);
            package.Write(plan != null);
            if (plan == null)
            {
                return;
            }
            package.Write(plan.Id);
            package.Write(plan.Event);
            package.Write(plan.Pos);
            package.Write(plan.Tier);
            package.Write(plan.Faction);
            package.Write(plan.Numbers);
            package.Write(plan.Stars);
            package.Write(plan.Escort);
            package.Write(plan.Leader);
            package.Write(plan.MinLevel);
            package.Write(plan.Body1 ?? "");
            package.Write(plan.Body2 ?? "");
            package.Write(plan.Chief ?? "");
        }

        private static void OnScale(long sender, ZPackage package)
        {
            // Only clients accept plans, and only from what ConfigSync.FromServer accepts.
            if (package == null || Server || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                if (package.ReadInt() != Wire)
                {
                    return;
                }
                if (!package.ReadBool())
                {
                    _plan = null;
                    ForgetScaled();
                    return;
                }
                // Values are clamped to the ranges the server can produce before use.
                Plan plan = new Plan
                {
                    Id = package.ReadInt(),
                    Event = package.ReadString() ?? "",
                    Pos = package.ReadVector3(),
                    Tier = Mathf.Clamp(package.ReadInt(), 0, 4),
                    Faction = package.ReadInt(),
                    Numbers = Mathf.Clamp(package.ReadSingle(), 1f, 3f),
                    Stars = Mathf.Clamp(package.ReadInt(), 0, 2),
                    Escort = Mathf.Clamp(package.ReadInt(), 0, 12),
                    Leader = package.ReadBool(),
                    MinLevel = Mathf.Clamp(package.ReadInt(), 1, 3),
                    Body1 = package.ReadString() ?? "",
                    Body2 = package.ReadString() ?? "",
                    Chief = package.ReadString() ?? ""
                };
                // A resent plan with the same id keeps the lists already built.
                if (_plan != null && _plan.Id == plan.Id)
                {
                    return;
                }
                _plan = plan;
                ForgetScaled();
            }
            catch (Exception)
            {
            }
        }

        // ------------------------------------------------------------------
        // Growing the waves.
        // ------------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(RandEventSystem), "GetCurrentSpawners")]
        private static void Spawners(RandEventSystem __instance, ref List<SpawnSystem.SpawnData> __result)
        {
            // Runs wherever spawning happens; a low priority lets other postfixes shape the list
            // before it is copied.
            Plan plan = _plan;
            if (plan == null || __result == null || __result.Count == 0 || !On)
            {
                return;
            }
            RandomEvent active = __instance.GetActiveEvent();
            // Only the planned event, within 5 units of the planned spot, is enlarged.
            if (active == null || active.m_name != plan.Event || Utils.DistanceXZ(active.m_pos, plan.Pos) > 5f)
            {
                return;
            }
            List<SpawnSystem.SpawnData> scaled;
            // Each source list is built once; if building fails the original list is cached so it
            // is not retried.
            if (!Scaled.TryGetValue(__result, out scaled))
            {
                try
                {
                    scaled = Build(__result, plan);
                }
                catch (Exception ex)
                {
                    scaled = __result;
                    Plugin.Log.LogWarning("Sieges that grow with your wealth could not grow this wave, so it comes as it is: " + ex.Message);
                }
                Scaled[__result] = scaled;
            }
            if (LeaderSpawns.Count > 0)
            {
                // The standing check is cached for 3 seconds, so this loop stays cheap.
                bool open = !LeaderStanding();
                foreach (SpawnSystem.SpawnData data in scaled)
                {
                    if (data != null && LeaderSpawns.Contains(data))
                    {
                        data.m_enabled = open;
                    }
                }
            }
            __result = scaled;
        }

        private static void ForgetScaled()
        {
            // Clearing leader state with the lists lets a new plan spawn its own leader.
            Scaled.Clear();
            LeaderSpawns.Clear();
            _leaderStanding = false;
            _leaderLooked = -100f;
        }

        private static bool LeaderStanding()
        {
            Plan plan = _plan;
            if (plan == null || ZDOMan.instance == null)
            {
                return false;
            }
            // Searches at most every 3 seconds and returns the cached answer in between.
            if (Time.time - _leaderLooked < 3f)
            {
                return _leaderStanding;
            }
            _leaderLooked = Time.time;
            _leaderStanding = false;
            LeaderNear.Clear();
            // Searches a wider area around the raid spot than a base scan does, for any marked
            // leader with health above 0.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(plan.Pos), new SimulationDistance(2, 0, false), LeaderNear, null);
            foreach (ZDO zdo in LeaderNear)
            {
                if (zdo != null && zdo.GetBool(LeaderKey, false) && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
                {
                    _leaderStanding = true;
                    break;
                }
            }
            LeaderNear.Clear();
            return _leaderStanding;
        }

        private static List<SpawnSystem.SpawnData> Build(List<SpawnSystem.SpawnData> source, Plan plan)
        {
            List<SpawnSystem.SpawnData> made = new List<SpawnSystem.SpawnData>(source.Count + 3);
            SpawnSystem.SpawnData toughest = null;
            float toughestHealth = -1f;
            foreach (SpawnSystem.SpawnData data in source)
            {
                if (data == null)
                {
                    continue;
                }
                // Each entry is cloned so the game's own spawn list is left as it was.
                SpawnSystem.SpawnData copy = data.Clone();
                copy.m_maxSpawned = SiegeScaleMath.Spawned(data.m_maxSpawned, plan.Numbers);
                copy.m_maxLevel = SiegeScaleMath.RaisedStars(data.m_maxLevel, plan.Stars);
                // Minimum level is raised to the plan's but never above the new maximum.
                copy.m_minLevel = Mathf.Min(copy.m_maxLevel, Mathf.Max(data.m_minLevel, plan.MinLevel));
                made.Add(copy);
                Character character = data.m_prefab != null ? data.m_prefab.GetComponent<Character>() : null;
                // The entry with the highest base health is kept as a fallback leader.
                if (character != null && character.m_health > toughestHealth)
                {
                    toughestHealth = character.m_health;
                    toughest = data;
                }
            }
            string tag = TagFor(plan.Faction);
            // One extra escort star once three or more bosses have fallen.
            int topLevel = SiegeScaleMath.RaisedStars(1, plan.Stars + (Sieges.BossesBeaten() >= 3 ? 1 : 0));
            if (plan.Escort > 0)
            {
                string second = string.IsNullOrEmpty(plan.Body2) ? plan.Body1 : plan.Body2;
                if (string.IsNullOrEmpty(plan.Body1) || plan.Body1 == second)
                {
                    Escort(made, string.IsNullOrEmpty(plan.Body1) ? second : plan.Body1, plan.Escort, plan.MinLevel, topLevel, tag);
                }
                else
                {
                    // Two bodies split the escort with the extra on the first, e.g. 5 gives 3 and
                    // 2.
                    int half = (plan.Escort + 1) / 2;
                    Escort(made, plan.Body1, half, plan.MinLevel, topLevel, tag);
                    Escort(made, second, plan.Escort - half, plan.MinLevel, topLevel, tag);
                }
            }
            if (plan.Leader)
            {
                string chief = plan.Chief;
                // If the chief cannot spawn, the toughest creature of the wave leads instead.
                if (string.IsNullOrEmpty(chief) || Prefab(chief) == null)
                {
                    chief = toughest != null && toughest.m_prefab != null ? toughest.m_prefab.name : "";
                }
                SpawnSystem.SpawnData leader = Add(made, chief, 1, 3, 3, tag + LeaderMark);
                if (leader != null)
                {
                    // The leader entry is moved to the front, spawns once every 60 s in groups of
                    // one, and its cap adds the caps of other entries of the same creature.
                    made.Remove(leader);
                    made.Insert(0, leader);
                    leader.m_spawnInterval = 60f;
                    leader.m_groupSizeMax = 1;
                    leader.m_maxSpawned = 1 + Sharing(made, leader);
                    leader.m_enabled = !LeaderStanding();
                    LeaderSpawns.Add(leader);
                }
            }
            return made;
        }

        private static void Escort(List<SpawnSystem.SpawnData> made, string name, int count, int minLevel, int maxLevel, string tag)
        {
            SpawnSystem.SpawnData data = Add(made, name, count, minLevel, maxLevel, tag);
            if (data != null)
            {
                // The escort's cap adds those of other entries of the same creature.
                data.m_maxSpawned += Sharing(made, data);
            }
        }

        private static int Sharing(List<SpawnSystem.SpawnData> made, SpawnSystem.SpawnData one)
        {
            int shared = 0;
            foreach (SpawnSystem.SpawnData data in made)
            {
                // Leader entries are left out of the sum.
                if (data != null && data != one && data.m_prefab == one.m_prefab && !LeaderSpawns.Contains(data))
                {
                    shared += Mathf.Max(0, data.m_maxSpawned);
                }
            }
            return shared;
        }

        private static string TagFor(int faction)
        {
            // Ashen and older factions get fixed tags; new factions get "MPSiege|f" and their id,
            // which Side reads back.
            if (faction == Ashen)
            {
                return "MPSiege|ashen";
            }
            if (!FactionBook.IsNew(faction))
            {
                return "MPSiege|";
            }
            return "MPSiege|f" + faction.ToString(CultureInfo.InvariantCulture);
        }

        private static GameObject Prefab(string name)
        {
            // Null for empty names or prefabs without a Character component.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                return null;
            }
            return prefab;
        }

        private static SpawnSystem.SpawnData Add(List<SpawnSystem.SpawnData> made, string name, int count, int minLevel, int maxLevel, string tag)
        {
            GameObject prefab = Prefab(name);
            // Nothing is added for an unknown creature or a count of zero or less.
            if (prefab == null || count <= 0)
            {
                return null;
            }
            // The entry's name carries the tag; caps are clamped to 1–12 creatures, groups to 2
            // and levels to 1–3.
            SpawnSystem.SpawnData data = new SpawnSystem.SpawnData
            {
                m_name = tag,
                m_enabled = true,
                m_prefab = prefab,
                m_biome = Heightmap.Biome.All,
                m_biomeArea = Heightmap.BiomeArea.Everything,
                m_maxSpawned = Mathf.Clamp(count, 1, 12),
                m_spawnInterval = 20f,
                m_spawnChance = 100f,
                m_spawnDistance = 0f,
                m_groupSizeMin = 1,
                m_groupSizeMax = Mathf.Min(2, count),
                m_groupRadius = 3f,
                m_spawnAtDay = true,
                m_spawnAtNight = true,
                m_huntPlayer = true,
                m_minLevel = Mathf.Clamp(minLevel, 1, 3),
                m_maxLevel = Mathf.Clamp(Mathf.Max(minLevel, maxLevel), 1, 3),
                m_groundOffset = 0.5f
            };
            made.Add(data);
            return data;
        }

        internal static void Tagging(string tag)
        {
            // Lets other code set the tag that Side reads.
            _tag = tag;
        }

        /// <summary>
        /// Keeps the spawning entry's name until the postfix below clears it; Side reads whatever
        /// tag is held when a creature is made an event creature.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static void Spawning(SpawnSystem.SpawnData critter)
        {
            _tag = critter != null ? critter.m_name : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static void Spawned()
        {
            _tag = null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "SetEventCreature")]
        private static void Side(MonsterAI __instance)
        {
            // Marks a leader's ZDO and its standing state at once, so LeaderStanding needs no
            // search right after.
            string tag = _tag;
            if (tag != null && __instance != null && tag.StartsWith("MPSiege", StringComparison.Ordinal) && tag.EndsWith(LeaderMark, StringComparison.Ordinal))
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.GetZDO().Set(LeaderKey, true);
                    _leaderStanding = true;
                    _leaderLooked = Time.time;
                }
            }
            if (tag == null || __instance == null || !Factions.On || !tag.StartsWith("MPSiege|f", StringComparison.Ordinal))
            {
                return;
            }
            // Skips "MPSiege|f" and reads the one digit after it, so only ids 0 to 9 are read.
            int at = "MPSiege".Length + 2;
            int faction;
            if (tag.Length <= at || !int.TryParse(tag.Substring(at, 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out faction) || !FactionBook.IsNew(faction) || !FactionBook.Active(faction))
            {
                return;
            }
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.GetZDO().Set("MP_FactionSide", faction);
                }
            }
            catch (Exception)
            {
            }
        }

        // ------------------------------------------------------------------
        // What players carry.
        // ------------------------------------------------------------------
        private static void Carry()
        {
            // Reports the local player's carried worth and boss count, -1 when boss progress is
            // off.
            Player player = Player.m_localPlayer;
            if (player == null || !On || ObjectDB.instance == null)
            {
                return;
            }
            float worth = Worth(player.GetInventory());
            int bosses = BossProgress.On ? BossProgress.Carried() : -1;
            // A host stores its own report directly instead of sending it to itself.
            if (Server)
            {
                Remember(player.GetPlayerID(), worth, bosses);
                return;
            }
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (peer == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(worth);
            package.Write(bosses);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CarryRpc, new object[] { package });
        }

        private static void OnCarry(long sender, ZPackage package)
        {
            // Server only; failures are dropped silently.
            if (!Server || package == null)
            {
                return;
            }
            try
            {
                if (package.ReadInt() != Wire)
                {
                    return;
                }
                // Reports are clamped, worth to 0–1000000 and bosses to -1–7, before being stored.
                float worth = Mathf.Clamp(package.ReadSingle(), 0f, 1000000f);
                int bosses = Mathf.Clamp(package.ReadInt(), -1, 7);
                // The sender's uid is mapped to its player id through its character; unknown
                // senders are ignored.
                long id = PlayerIdOf(sender);
                if (id != 0L)
                {
                    Remember(id, worth, bosses);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Remember(long id, float worth, int bosses)
        {
            if (id == 0L)
            {
                return;
            }
            CarriedWealth[id] = worth;
            // A report of -1 keeps the boss count already held.
            if (bosses >= 0)
            {
                CarriedBosses[id] = bosses;
            }
        }

        private static long PlayerIdOf(long uid)
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return 0L;
            }
            ZDOID character = ZDOID.None;
            // A host's own uid maps to its local character; others go through their peer.
            if (uid == ZNet.GetUID())
            {
                character = ZNet.instance.LocalPlayerCharacterID;
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(uid);
                if (peer != null)
                {
                    character = peer.m_characterID;
                }
            }
            ZDO zdo = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            if (zdo == null)
            {
                return 0L;
            }
            return zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        private static long UidOf(long playerId)
        {
            if (ZNet.instance == null || playerId == 0L)
            {
                return 0L;
            }
            // On a non-dedicated host the local player is checked first; then each ready peer is
            // searched, giving 0 when none matches.
            if (!ZNet.instance.IsDedicated() && PlayerIdOf(ZNet.GetUID()) == playerId)
            {
                return ZNet.GetUID();
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && PlayerIdOf(peer.m_uid) == playerId)
                {
                    return peer.m_uid;
                }
            }
            return 0L;
        }

        // ------------------------------------------------------------------
        // Messages.
        // ------------------------------------------------------------------
        private static void Tell(Vector3 at, float range, int kind, string key, params string[] args)
        {
            // A non-dedicated host hears it when its own player is in range; peers are chosen by
            // their reference position.
            if (ZNet.instance == null)
            {
                return;
            }
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, at) <= range)
            {
                TellPeer(ZNet.GetUID(), kind, key, args);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && Utils.DistanceXZ(peer.m_refPos, at) <= range)
                {
                    TellPeer(peer.m_uid, kind, key, args);
                }
            }
        }

        private static void TellPeer(long uid, int kind, string key, params string[] args)
        {
            // Uid 0 means nobody, e.g. an offline player.
            if (uid == 0L)
            {
                return;
            }
            // Kind 0 shows top-left, 1 in the centre and 3 in the console; the key and arguments
            // are localized by the receiver.
            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(kind);
            package.Write(key ?? "");
            package.Write(args != null ? args.Length : 0);
            if (args != null)
            {
                foreach (string arg in args)
                {
                    package.Write(arg ?? "");
                }
            }
            // Messages to oneself skip the network and are read from a fresh copy.
            if (uid == ZNet.GetUID())
            {
                OnNews(uid, new ZPackage(package.GetArray()));
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, NewsRpc, new object[] { package });
            }
        }

        private static string Resolve(string arg)
        {
            // "#key" becomes localized text and "%id" a faction name; anything else is shown as it
            // is.
            if (arg.StartsWith("#", StringComparison.Ordinal))
            {
                return Loc.T(arg.Substring(1));
            }
            int faction;
            if (arg.StartsWith("%", StringComparison.Ordinal) && int.TryParse(arg.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out faction))
            {
                return FactionBook.Name(faction);
            }
            return arg;
        }

        private static bool Read(ZPackage package, out int kind, out string key, out string text)
        {
            kind = 0;
            key = null;
            text = null;
            if (package.ReadInt() != Wire)
            {
                return false;
            }
            kind = package.ReadInt();
            key = package.ReadString() ?? "";
            // At most 12 arguments are read, matching what TellPeer sends.
            int count = Mathf.Clamp(package.ReadInt(), 0, 12);
            object[] args = new object[count];
            for (int i = 0; i < count; i++)
            {
                args[i] = Resolve(package.ReadString() ?? "");
            }
            // Only keys in this feature's namespace are shown.
            if (!key.StartsWith("siegescale_", StringComparison.Ordinal))
            {
                return false;
            }
            text = Loc.T(key, args);
            return true;
        }

        private static void OnNews(long sender, ZPackage package)
        {
            // Drops anything ConfigSync.FromServer does not accept.
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                int kind;
                string key;
                string text;
                if (!Read(package, out kind, out key, out text))
                {
                    return;
                }
                Heard_(key, text);
                // Kind 3 goes to the console only.
                if (kind == 3)
                {
                    Say(text);
                    return;
                }
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(kind == 0 ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, text, 0, null, false);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Say(string text)
        {
            try
            {
                // Console output is skipped when no console exists.
                if (Console.instance != null)
                {
                    Console.instance.Print(text);
                }
            }
            catch (Exception)
            {
            }
        }

        // ------------------------------------------------------------------
        // The envy and held-raid record.
        // ------------------------------------------------------------------
        private static string EnvyKey(string id, int faction)
        {
            // E.g. "character:42" and faction 3 give "character:42#3"; no key holds "|", so the
            // record file splits cleanly.
            return id + "#" + faction.ToString(CultureInfo.InvariantCulture);
        }

        private static Envy EnvyOf(string id, int faction)
        {
            // Creates the entry on first use, so callers never see null.
            string key = EnvyKey(id, faction);
            Envy envy;
            if (!Envies.TryGetValue(key, out envy))
            {
                envy = new Envy();
                Envies[key] = envy;
            }
            return envy;
        }

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            // Loads once per world; a null world leaves the record empty.
            if (world == null || (world == _loadedFor && _path != null))
            {
                return;
            }
            _loadedFor = world;
            // The record file is named after the world and lives in the config folder.
            _path = Path.Combine(BepInEx.Paths.ConfigPath, "cysara-siegescale-" + world.m_name + ".txt");
            // Cleared before reading, so a missing or unreadable file leaves an empty record.
            Envies.Clear();
            HeldAgainst.Clear();
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    // Lines are "held|spot|count" or "envy|key|warned|told|last|tributeDay|paid";
                    // fields that do not parse are left at 0.
                    string[] parts = line.Split('|');
                    int held;
                    if (parts.Length >= 3 && parts[0] == "held" && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out held))
                    {
                        HeldAgainst[parts[1]] = held;
                    }
                    else if (parts.Length >= 7 && parts[0] == "envy")
                    {
                        Envy envy = new Envy { Warned = parts[2] == "1" };
                        int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out envy.Told);
                        int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out envy.Last);
                        int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out envy.TributeDay);
                        int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out envy.Paid);
                        Envies[parts[1]] = envy;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges that grow with your wealth could not read their record: " + ex.Message);
            }
        }

        private static void Save()
        {
            // Nothing is written before EnsureLoaded has set the path.
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }
            try
            {
                // The whole record is rewritten each time, held counts first and then envy.
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, int> pair in HeldAgainst)
                {
                    lines.Add("held|" + pair.Key + "|" + pair.Value.ToString(CultureInfo.InvariantCulture));
                }
                foreach (KeyValuePair<string, Envy> pair in Envies)
                {
                    lines.Add("envy|" + pair.Key + "|" + (pair.Value.Warned ? "1" : "0") + "|" + pair.Value.Told.ToString(CultureInfo.InvariantCulture) + "|" + pair.Value.Last.ToString(CultureInfo.InvariantCulture) + "|" + pair.Value.TributeDay.ToString(CultureInfo.InvariantCulture) + "|" + pair.Value.Paid.ToString(CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sieges that grow with your wealth could not save their record: " + ex.Message);
            }
        }

        /// <summary>
        /// One scanned base: Stored is the value in its chests, Wealth adds owners' carried value,
        /// Pieces is the material-weighted count and Count the raw one, At is when it was last
        /// scanned, Owners holds up to four builders.
        /// </summary>
        private sealed class BaseRecord
        {
            public Vector3 Centre;
            public float Stored;
            public float Wealth;
            public float Pieces;
            public int Count;
            public int Trophies;
            public int BossTrophies;
            public int Bosses;
            public int Fame;
            public int Hostile;
            public int Users;
            public int Score;
            public int Tier;
            public float At;
            public readonly List<long> Owners = new List<long>();
        }

        /// <summary>
        /// The sizing of one raid; Centre, Defended and DefendCount stay on the server, and the
        /// rest is what Write sends to clients.
        /// </summary>
        private sealed class Plan
        {
            public int Id;
            public Vector3 Pos;
            public Vector3 Centre;
            public int Tier;
            public int Faction;
            public int Stars;
            public int Escort;
            public bool Leader;
            public bool Defended;
            public int DefendCount;
            public string Event = "";
            public float Numbers = 1f;
            public int MinLevel = 1;
            public string Body1 = "";
            public string Body2 = "";
            public string Chief = "";
        }

        /// <summary>
        /// What a prefab is, as far as a base scan cares: a building piece, its material weight,
        /// and whether it is a chest or an item stand.
        /// </summary>
        private sealed class Info
        {
            public bool Piece;
            public float Weight;
            public bool Chest;
            public bool Stand;
        }

        /// <summary>
        /// Envy state per player and faction: Told and Last start at -100 so any gap counts as long
        /// ago, and TributeDay starts at -1 so the first tribute resets Paid.
        /// </summary>
        private sealed class Envy
        {
            public bool Warned;
            public int Paid;
            public int Told = -100;
            public int Last = -100;
            public int TributeDay = -1;
        }
    }
}
