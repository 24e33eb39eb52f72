using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// Settlement siege - the village fights back.
//
// A player sworn to one side can sound a horn at a village held by another side to start an
// assault, and the server spawns the defenders. Village raids are rolled by the server at most
// once a day per village, and only while a defender is close by; a running war sends its own
// raids. Every siege runs three waves, spaced out, the last one with a champion.
internal static class SettlementSiege {
    internal const string AssaultName = "mp_siege_assault";
    internal const string RaidName = "mp_siege_village_raid";
    internal const string CallRpc = "CysaRa_SettlementCall";
    internal const float WarningSeconds = 15f;
    internal const float Length = 300f;
    internal const float Range = 60f;
    const float WaveGap = 60f;      // next batch of defenders this long after the last
    const float AbandonAfter = 120f; // nobody close by at all for this long -> call it off
    const float CallReach = 30f;    // how close to the village the horn must be sounded
    const float RaidReach = 30f;     // a defender must be this close to start a raid
    const float RollEvery = 30f;     // how often a raid is rolled, real time
    const float QuietGrace = 6f;     // how long the ground must stay empty before a siege with no kills is called off

    // Admin switches.
    internal static Synced<bool> Assaults;
    internal static Synced<int> CooldownMinutes;
    // Percent of villages that start ashen (see StartsAshen).
    internal static Synced<int> AshenShare;
    internal static Synced<bool> Raids;
    internal static Synced<int> RaidChance; // percent, once a day per village, next to a defender

    internal static bool AssaultsOn => Assaults != null && Assaults.Value && Oaths.On && Sieges.On;
    internal static bool RaidsOn => Raids != null && Raids.Value && Village.On && Factions.On && Sieges.On;
    internal static bool AnyRaidsOn => RaidsOn || FactionWar.LiveOn;

    class Run {
        public VillageLife.Place Place;
        public bool Assault;      // started by a horn, else a raid
        public int Attackers;
        public int Defenders;
        public int Level;
        public int Tier;          // 0..5, see Tier
        public int Wave;          // how many batches have been released so far (0..3)
        public float LastSeen;    // real-time a fighter was last seen close by
        public bool Won;
        public bool Abandoned;    // nobody came close enough to fight at all - nothing scored
        public bool Empty;        // all three waves went out but nothing was slain
        public bool War;          // a faction siege
        public int Kills;         // foes slain so far
        public float QuietSince;  // real-time the ground was first seen empty of living foes, once Wave is 3
        public bool Off;          // someone turned raids off with this siege still standing - end without a result
        public bool Live;         // started by the running war
        public readonly List<ZDOID> Foes = new();
        // Where each batch was sent.
        public readonly List<Vector3> Spots = new();
        // Who fought for which side, counted while the siege runs.
        public readonly HashSet<ZDOID> Fighters = new();
        public readonly HashSet<ZDOID> Raiders = new();
        // The foes already counted as slain.
        public readonly HashSet<ZDOID> Fallen = new();
    }

    static Run _run;
    static Run _pending; // set by the caller immediately before SetRandomEventByName
    const float RaidClear = 5f;
    static readonly List<Run> Done = new(); // finished sieges kept for their ground - see Ended
    static readonly Dictionary<long, float> Called = new(); // last horn call per player

    static float _nextRoll;

    // Whether a siege may keep running - each kind needs its own switch and every switch it
    // rests on.
    static bool Allowed(Run run) {
        if (run.Assault) return AssaultsOn;
        if (run.War) return run.Live ? FactionWar.LiveOn : AnyRaidsOn; // Live is the running war's own
        return RaidsOn;
    }

    // Sends home the fighters of any siege whose switch was turned off, finished ones included.
    static void CallOffWhenOff() {
        // Walks backwards so RemoveAt(i) never skips the entry that slides into the freed slot.
        for (int i = Done.Count - 1; i >= 0; i--) {
            Run done = Done[i];
            if (Allowed(done)) continue;
            Plugin.Log.LogInfo("Raids are off now, so any fighters still left from the " + (done.Assault ? "assault" : "raid")
                               + " at the village at " + Mathf.RoundToInt(done.Place.Centre.x) + ", "
                               + Mathf.RoundToInt(done.Place.Centre.z)
                               + " go home even with a player close by.");
            foreach (Vector3 spot in done.Spots) Factions.EndGarrison(spot, true);
            Done.RemoveAt(i);
        }
        // A siege still standing goes with it, posts included.
        Run standing = _run ?? _pending;
        if (standing == null || Allowed(standing)) return;
        Plugin.Log.LogInfo("The " + (standing.Assault ? "assault" : "raid") + " at the village at "
                           + Mathf.RoundToInt(standing.Place.Centre.x) + ", " + Mathf.RoundToInt(standing.Place.Centre.z) + " is called off because "
                           + (standing.Assault ? "Settlement assaults is" : standing.Live ? "Factions raid each other is" : "Village raids is")
                           + " off now or something it needs is, so its fighters go home even with a player close by.");
        // The pending Run is dropped first so that Began, if the event still starts, finds nothing
        // and does not bring the siege back.
        _pending = null;
        if (_run != null) _run.Off = true; // ends without a result
        RandEventSystem res = RandEventSystem.instance;
        RandomEvent current = res != null ? res.GetCurrentRandomEvent() : null;
        // The event is reset only when it is one of ours, so another random event in progress is
        // left alone.
        if (current != null && IsOurs(current.m_name)) res.ResetRandomEvent();
        // Ended(false) with Off set sends the fighters home and is not scored; it also keeps the
        // run out of Done.
        if (_run != null) Ended(false);
    }

    // Whether a village starts ashen - decided by a hash of its coordinates alone, so about
    // AshenShare percent of villages do.
    internal static bool StartsAshen(VillageLife.Place place) {
        if (place == null || place.Start || !AssaultsOn) return false;
        int share = AshenShare != null ? Mathf.Clamp(AshenShare.Value, 0, 100) : 0;
        if (share <= 0) return false;
        int x = Mathf.RoundToInt(place.Centre.x);
        int z = Mathf.RoundToInt(place.Centre.z);
        // The two multipliers spread neighbouring coordinates apart; unchecked lets the products
        // wrap instead of throwing, and the cast to uint keeps the remainder in 0..99. The same
        // village always gets the same answer, so it survives a restart without being stored.
        return (unchecked((uint)(x * 73856093 ^ z * 19349663)) % 100u) < (uint)share;
    }

    static int Tier(int level) => Mathf.Clamp(Sieges.BossesBeaten() + level / 2, 0, 5);

    // ---- the horn ---------------------------------------------------------------------------------
    // Routed to the server for a client; the local branch lets a host or single-player world work
    // without a network round trip. The server looks up the caller's position itself.

    internal static void Call() {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer()) { OnCall(ZNet.GetUID(), new ZPackage()); return; }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, CallRpc, new ZPackage());
    }

    internal static void OnCall(long sender, ZPackage package) {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // Calls from the same sender less than 2 seconds apart are dropped, so a repeated horn
        // cannot start two assaults.
        if (Called.TryGetValue(sender, out float last) && Time.time - last < 2f) return;
        Called[sender] = Time.time;

        string err = Assault(sender);
        if (!string.IsNullOrEmpty(err)) VillageLife.TellPeer(sender, 1, err, 0, new[] { "@v" });
    }

    // The server side of the horn: checks the caller's side, the village and its rest period,
    // then starts the assault.
    static string Assault(long sender) {
        if (!AssaultsOn) return "settlement_off";
        if (!VillageLife.PositionOf(sender, out Vector3 at)) return "settlement_far";
        VillageLife.Place place = VillageLife.Near(at, CallReach);
        if (place == null) return "settlement_far";
        if (place.Start) return "settlement_safe"; // a starting village is never stormed

        int attacker = Oaths.RecordOf(sender);
        int defender = VillageLife.ClanOf(place);
        if (attacker == 0) return "settlement_unsworn"; // no side to speak for
        if (attacker == defender) return "settlement_own";

        RandEventSystem res = RandEventSystem.instance;
        if (res == null || !res.HaveEvent(AssaultName)) return "settlement_off";
        if (res.GetCurrentRandomEvent() != null) return "settlement_busy";

        double now = ZNet.instance.GetTimeSeconds();
        if (place.RestUntil > now) {
            VillageLife.TellPeer(sender, 1, "settlement_resting", 0,
                                 new[] { "@v", SiegeWatch.Clock((float)(place.RestUntil - now)) });
            // The empty string keeps OnCall from sending a second message on top of the resting
            // time just told.
            return ""; // already told to the player
        }

        int level = VillageLife.LevelOf(place);
        _pending = new Run {
            Place = place,
            Assault = true,
            Attackers = attacker,
            Defenders = defender,
            Level = level,
            Tier = Tier(level)
        };
        int cooldown = CooldownMinutes != null ? Mathf.Clamp(CooldownMinutes.Value, 5, 1440) : 60;
        // Example: with a cooldown of 60 minutes, the village rests for 3600 seconds of world
        // time. The setting is clamped to 5..1440 minutes, and 60 is used when it is unset.
        place.RestUntil = now + cooldown * 60.0; // per village, so a quiet one never blocks a busy one
        VillageLife.Save(); // the rest period has to survive a restart, not just the running instance
        // _pending is set just before this call because the event start reaches Began, which picks
        // the Run up from there.
        res.SetRandomEventByName(AssaultName, place.Centre);
        Plugin.Log.LogInfo("Peer " + sender + ", sworn to " + Oaths.Name(attacker) + ", sounded the war horn against the village at "
                           + Mathf.RoundToInt(place.Centre.x) + ", " + Mathf.RoundToInt(place.Centre.z)
                           + " (level " + level + ", held by " + Oaths.Name(defender) + ").");
        return "";
    }

    // The Ashen Host sets out against a village; unless forced, only one held by the good side.
    internal static string StartRaid(VillageLife.Place place, bool force) {
        if (!RaidsOn) return "settlement_raids_off";
        RandEventSystem res = RandEventSystem.instance;
        if (res == null || !res.HaveEvent(RaidName)) return "settlement_raids_off";
        if (res.GetCurrentRandomEvent() != null) return "settlement_busy";
        if (place.Start) return "settlement_safe";
        if (Realms.Busy(place)) return "settlement_busy"; // one siege per village at a time
        int defender = VillageLife.ClanOf(place);
        // Without force, only a village held by the good side is raided; the rejection reuses the
        // busy message.
        if (!force && defender != VillageLife.GOOD) return "settlement_busy";
        if (defender == VillageLife.RAIDERS) return "settlement_war_own";

        _pending = new Run { Place = place, Assault = false, Attackers = VillageLife.RAIDERS, Defenders = defender,
                             Level = VillageLife.LevelOf(place), Tier = Tier(0) };
        res.SetRandomEventByName(RaidName, place.Centre);
        Plugin.Log.LogInfo("Raiders of the Ashen Host set out for the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                           + Mathf.RoundToInt(place.Centre.z) + ".");
        return "";
    }

    // A faction sets out against a village held by another; unless forced, only against a side it
    // is at war with.
    internal static string StartWar(VillageLife.Place place, int faction, bool force = true) {
        if (!AnyRaidsOn) return "settlement_raids_off";
        RandEventSystem res = RandEventSystem.instance;
        if (res == null || !res.HaveEvent(RaidName)) return "settlement_raids_off";
        if (res.GetCurrentRandomEvent() != null) return "settlement_busy";
        if (place == null || place.Start) return "settlement_safe";
        if (Realms.Busy(place)) return "settlement_busy"; // one siege per village at a time
        int defender = VillageLife.ClanOf(place);
        if (!FactionBook.Valid(faction) || !FactionBook.Active(faction) || faction == defender
            || (!force && !FactionBook.AtWar(faction, defender))) return "settlement_war_own";

        int level = VillageLife.LevelOf(place);
        // Live is the reverse of force, so only a siege started by the war's own roll (force
        // false) ends when the live war is switched off.
        _pending = new Run { Place = place, Assault = false, War = true, Live = !force,
            Attackers = faction, Defenders = defender,
                             Level = level, Tier = Tier(level) };
        res.SetRandomEventByName(RaidName, place.Centre);
        Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " set out against the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                           + Mathf.RoundToInt(place.Centre.z) + ", held by " + FactionBook.Name(defender)
                           + " at level " + level + ".");
        return "";
    }

    // -- the server's roll ------------------------------------------------------------------------

    internal static void ServerTick() {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        // CallOffWhenOff runs on every tick; the roll timer below must not hold it back.
        CallOffWhenOff(); // before anything else - this must run whether or not raids is rolling again

        if (Time.time < _nextRoll) return;
        // The next roll is set before the checks below, so a roll that finds nothing still waits
        // RollEvery seconds.
        _nextRoll = Time.time + RollEvery;
        if (!AnyRaidsOn || RandEventSystem.instance == null || RandEventSystem.instance.GetCurrentRandomEvent() != null) return;

        List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
        if (players == null || players.Count == 0) return;
        int today = VillageLife.Today();

        // Wars first; with village raids off only the war's own raids run.
        if (FactionWar.LiveOn && WarRaid(players, today)) return;
        if (!RaidsOn) return;

        // Each village is rolled at most once a day, and one raid per roll is enough.
        int chance = RaidChance != null ? Mathf.Clamp(RaidChance.Value, 0, 100) : 0;
        foreach (VillageLife.Place place in VillageLife.All) {
            if (place.Start || place.RaidDay == today || VillageLife.ClanOf(place) != VillageLife.GOOD
                || VillageSite.Sunk(place.Centre)
                || !DefenderNear(players, place.Centre)) continue;
            // The day is marked and saved before the chance roll, so a village that loses the roll
            // is not rolled again the same day, even after a restart.
            place.RaidDay = today;
            VillageLife.Save();
            if (UnityEngine.Random.Range(0, 100) < chance) {
                StartRaid(place, false);
                return; // one raid per roll is enough
            }
        }
    }

    // The running war's raids: a village threatened by an active faction, with an opposing player
    // close by, is rolled once a day at least at even odds. One faction marches only at night.
    static bool WarRaid(List<ZDO> players, int today) {
        bool night = EnvMan.instance != null && EnvMan.IsNight();
        foreach (VillageLife.Place v in VillageLife.All) {
            int attacker = v.ThreatBy;
            if (v.Start || v.RaidDay == today || !FactionBook.Valid(attacker) || !FactionBook.Active(attacker)
                || VillageSite.Sunk(v.Centre) || !Opposed(players, v.Centre, attacker)) continue;
            // Faction 3 marches only at night; a village it threatens by day is skipped without
            // using up its daily roll.
            if (attacker == 3 && !night) continue;
            v.RaidDay = today;
            VillageLife.Save();
            // War raids succeed at least half the time; a higher RaidChance raises that. A
            // StartWar that fails does not end the loop, and later villages may still start one.
            int chance = System.Math.Max(50, RaidChance != null ? Mathf.Clamp(RaidChance.Value, 0, 100) : 0);
            if (UnityEngine.Random.Range(0, 100) < chance && string.IsNullOrEmpty(StartWar(v, attacker, false))) return true;
        }
        return false;
    }

    // Whether a player close by opposes the attacker - against the good side only a player sworn to
    // a side at war with it counts.
    static bool Opposed(List<ZDO> players, Vector3 at, int attacker) {
        foreach (ZDO p in players) {
            if (p != null && Utils.DistanceXZ(p.GetPosition(), at) <= RaidReach) {
                // Against any side but the good one, any player close by counts.
                if (attacker != VillageLife.GOOD) return true;
                int pRec = Oaths.RecordOf(p.m_uid);
                if (FactionBook.Valid(pRec) && pRec != VillageLife.GOOD && FactionBook.AtWar(pRec, VillageLife.GOOD)) return true;
            }
        }
        return false;
    }

    static bool DefenderNear(List<ZDO> players, Vector3 at) {
        foreach (ZDO p in players) {
            if (p != null && Utils.DistanceXZ(p.GetPosition(), at) <= RaidReach
                && Oaths.RecordOf(p.m_uid) != VillageLife.RAIDERS) return true;
        }
        return false;
    }

    // -- what the server does while a siege it started is running ---------------------------------

    // Server only - the siege's event has started. The village comes from the pending Run, or, for
    // an event started any other way, from the nearest village.
    internal static void Began(RandomEvent current) {
        Run pending = _pending;
        _pending = null;
        if (current == null) { _run = null; return; }

        // A pending Run belongs to this event only if the event stands within 5 metres of its
        // village; otherwise the event was started some other way and is rebuilt from the nearest
        // village.
        if (pending == null || Utils.DistanceXZ(pending.Place.Centre, current.m_pos) > 5f) {
            VillageLife.Place near = VillageLife.Near(current.m_pos, Range);
            if (near == null) {
                _run = null;
                Plugin.Log.LogWarning("The settlement siege " + current.m_name
                                      + " was started with no village within " + Mathf.RoundToInt(Range)
                                      + " metres, so nothing comes to it. Stand in a village before starting one by hand.");
                return;
            }
            bool assault = current.m_name == AssaultName;
            int holder = VillageLife.ClanOf(near);
            int level = VillageLife.LevelOf(near);
            // An event started by hand has no horn caller, so an assault is credited to the good
            // side against a village the Ashen Host holds, and to the Ashen Host against any
            // other.
            int attacker = assault ? (holder == VillageLife.RAIDERS ? VillageLife.GOOD : VillageLife.RAIDERS)
                                   : RaidersFor(near, holder);
            // Only the Ashen Host holding the village gives 0 from RaidersFor, and 0 is not a
            // valid faction, so here the event is reset rather than run with no attacker.
            if (!FactionBook.Valid(attacker)) { // nobody set to raid this village - the Ashen Host already holds it
                _run = null;
                Plugin.Log.LogWarning("The settlement raid " + current.m_name + " began at the village at "
                                      + Mathf.RoundToInt(near.Centre.x) + ", " + Mathf.RoundToInt(near.Centre.z)
                                      + " with nobody set to raid it, and the Ashen Host already holds it, so it is called off instead of sending the Hearthguard against their own friends.");
                RandEventSystem.instance?.ResetRandomEvent();
                return;
            }
            pending = new Run {
                Place = near, Assault = assault, Defenders = holder, Attackers = attacker,
                Level = level, Tier = Tier(assault ? level : 0),
                War = !assault && attacker != VillageLife.RAIDERS
            };
        }
        pending.LastSeen = Time.time;
        _run = pending;
        if (pending.Assault) VillageLooks.Gate(pending.Place, false);
        VillageLife.Tell(pending.Place.Centre, 200f, 0,
                         pending.Assault ? "settlement_assault_sides" : "settlement_raid_sides", 0,
                         new[] { "%" + pending.Attackers.ToString(CultureInfo.InvariantCulture),
                                 "%" + pending.Defenders.ToString(CultureInfo.InvariantCulture) });
    }

    // Server only - checked while the siege's event runs: abandons an empty siege, sends the waves
    // and ends the siege early once every foe is down.
    internal static void Watch(RandomEvent current) {
        Run run = _run;
        if (run == null || current == null || RandEventSystem.instance == null) return;

        int fighters = Count(run);
        if (fighters > 0) run.LastSeen = Time.time;
        else if (Time.time - run.LastSeen > AbandonAfter) {
            // Nobody has been close at all for two minutes.
            run.Abandoned = true;
            Plugin.Log.LogInfo("Nobody has fought at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", "
                               + Mathf.RoundToInt(run.Place.Centre.z) + " for " + Mathf.RoundToInt(AbandonAfter)
                               + " seconds, so the " + (run.Assault ? "assault" : "raid") + " is called off as abandoned.");
            RandEventSystem.instance.ResetRandomEvent();
            return;
        }

        // m_time counts from the start of the event, including the warning delay; elapsed stays
        // below zero until the spawner delay is over, and no wave is sent before then.
        float elapsed = current.m_time - current.m_spawnerDelay;
        if (elapsed < 0f || run.Won) return;

        // Example: an assault on a level 2 village with 3 fighters sends 2+2+3 = 7 per batch. At
        // most 4 fighters count, and the result is clamped to 2..12; raids are clamped to 2..10
        // and grow with tier.
        int batch = run.Assault ? Mathf.Clamp(2 + run.Level + Mathf.Min(fighters, 4), 2, 12)
                                : Mathf.Clamp(2 + Mathf.Min(fighters, 4) + run.Tier / 3, 2, 10);
        if (run.Assault && FactionWar.IsCapital(run.Place)) batch += 3;

        // At night the night raiders come in greater numbers.
        if (!run.Assault && run.Attackers == 3
            && EnvMan.instance != null && EnvMan.IsNight()) {
            // Example: a batch of 7 becomes ceil(10.5) = 11, never above 14.
            batch = Mathf.Min(14, Mathf.CeilToInt(batch * 1.5f));
        }

        if (run.Wave == 0) { Send(run, batch, false); return; }
        if (run.Wave == 1 && elapsed >= WaveGap) { Send(run, batch, false); return; }
        // The third wave waits for AbandonAfter seconds of elapsed time, not for WaveGap after the
        // second, so the waves land at about 0, 60 and 120 seconds. It is half the batch, never
        // less than one, plus a champion.
        if (run.Wave == 2 && elapsed >= AbandonAfter) { Send(run, Mathf.Max(1, batch / 2), true); return; } // a champion, not just more of the same

        // This check runs before the win check below it, so a siege whose ground is empty with
        // nothing slain is called off here and never counted as won.
        if (run.Wave >= 3 && Factions.StillStanding(run.Foes) == 0) {
            // No foe is left standing but none was slain - wait a little before calling it off, in
            // case the ground only looks empty for one check.
            if (run.Foes.Count == 0 || run.Kills == 0) {
                // The first empty check only starts the clock; QuietSince is never cleared, so a
                // later empty check still counts from that first moment.
                if (run.QuietSince <= 0f) { run.QuietSince = Time.time; return; }
                if (Time.time - run.QuietSince < QuietGrace) return;
                run.Empty = true;
                Plugin.Log.LogWarning((run.Foes.Count == 0
                    ? "Not one " + (run.Assault ? "defender" : "raider") + " could be put on the ground"
                    : run.Foes.Count + " " + (run.Assault ? "defender(s)" : "raider(s)")
                      + " were put on the ground but went without one of them being slain")
                    + " at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z)
                    + " across three waves, so the " + (run.Assault ? "assault" : "raid") + " is called off without a result or a reward.");
                VillageLife.Tell(run.Place.Centre, 200f, 0, "settlement_nobody_came", 0, Array.Empty<string>());
                RandEventSystem.instance.ResetRandomEvent();
                return;
            }
        }

        // All three waves are out and every foe is down.
        if (run.Wave >= 3 && Factions.StillStanding(run.Foes) == 0) {
            run.Won = true;
            // Pushing the event's time past its duration lets the event system end it on its own,
            // so Ended runs with natural set and the win is scored.
            current.m_time = current.m_duration + 0.5f; // the event ends itself on its next update
            Plugin.Log.LogInfo("Every " + (run.Assault ? "defender" : "raider") + " at the village at " + Mathf.RoundToInt(run.Place.Centre.x) + ", "
                               + Mathf.RoundToInt(run.Place.Centre.z) + " is down, " + run.Kills + " of " + run.Foes.Count
                               + " slain, so the " + (run.Assault ? "assault" : "raid") + " ends early.");
        }
    }

    // Releases one more batch - raiders come in on open ground outside the village, defenders of
    // an assault at the village's centre, at the height of its frame if it has one.
    static void Send(Run run, int count, bool champion) {
        Vector3 spot = run.Place.Centre;
        // Raiders come in at least 14 metres out; RaidSpot also keeps them past the village's
        // outer edge.
        if (!run.Assault) spot = RaidSpot(run.Place, VillageTiers.RaidDistance(run.Place, 14f));
        else if (VillageLife.Frame(run.Place, out Vector3 frame, out float _)) spot.y = frame.y;
        run.Spots.Add(spot);
        Factions.Garrison(spot, run.Assault ? run.Defenders : run.Attackers, VillageTiers.Count(run.Place, count),
                          VillageTiers.Strength(run.Place, run.Tier), champion, run.Foes, null);
        run.Wave++;
        Plugin.Log.LogInfo((run.Assault ? "Defenders" : "Raiders") + " wave " + run.Wave + " at the village at "
                           + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z) + ": "
                           + count + (champion ? " and a champion" : "") + ", tier " + run.Tier + ", side "
                           + FactionBook.Name(run.Assault ? run.Defenders : run.Attackers)
                           + ". " + run.Foes.Count + " fighter(s) reached the ground from the waves before it.");
    }

    // Dry open ground outside the village: 16 directions from a random start, each pushed out past
    // any built piece in its way. If none is usable, the spot that went least far out is taken.
    static readonly List<Piece> RaidPieces = new();
    internal static Vector3 RaidSpot(VillageLife.Place place, float least) {
        Vector3 center = place.Centre;
        float inner = Mathf.Max(least, VillageTiers.RaidOutside(place));
        RaidPieces.Clear();
        // Pieces up to 60 metres past the inner ring are gathered, so a spot pushed out to
        // inner+40 is still checked against every piece close to it.
        Piece.GetAllPiecesInRadius(center, inner + 60f, RaidPieces);
        float start = UnityEngine.Random.Range(0f, 360f);
        Vector3 best = center;
        float bestManner = float.MaxValue; // how far out the closest spot found so far lies
        for (int sweep = 0; sweep < 16; sweep++) {
            // 16 directions at 22.5 degrees cover the full circle, beginning at a random bearing
            // so raids do not always come from the same side.
            Vector3 dir = Quaternion.Euler(0f, start + sweep * 22.5f, 0f) * Vector3.forward;
            float outer = inner;
            foreach (Piece piece in RaidPieces) { // a piece close to the ray pushes the spot past it
                if (piece == null) continue;
                Vector3 rel = piece.transform.position - center;
                // ahead is the distance of the piece along the ray and across its side distance
                // from it; a piece in front within 8 metres of the ray moves the spot 5 metres
                // past it.
                float ahead = rel.x * dir.x + rel.z * dir.z;
                float across = Mathf.Abs(rel.x * dir.z - rel.z * dir.x);
                if (ahead > 0f && across < 8f) outer = Mathf.Max(outer, ahead + 5f);
            }
            Vector3 spot = center + dir * outer;
            spot.y = ServerFar.Ground(spot);
            if (outer < bestManner) { bestManner = outer; best = spot; }
            // A spot pushed more than 40 metres past the inner ring is never used as a first
            // choice, only as the fallback through best.
            if (outer <= inner + 40f && Open(spot)) return spot;
        }
        Plugin.Log.LogInfo("No clear dry ground was found outside the village at " + Mathf.RoundToInt(center.x)
                           + ", " + Mathf.RoundToInt(center.z) + ", so raiders come in at the nearest spot past its walls, " + Mathf.RoundToInt(bestManner) + " metres out.");
        return best;
    }

    // Above the water line, clear of built pieces, and ground within a step of the spot on every side.
    static bool Open(Vector3 spot) {
        // The ground must be at least 0.3 metres above the water line.
        if (ZoneSystem.instance != null && spot.y < ZoneSystem.instance.m_waterLevel + 0.3f) return false;
        foreach (Piece piece in RaidPieces) {
            if (piece != null && Utils.DistanceXZ(piece.transform.position, spot) < 5f) return false;
        }
        for (int i = 0; i < 4; i++) {
            // Probes 3 metres out in four directions; a height gap of more than 2.5 metres at any
            // of them rejects the spot.
            Vector3 probe = spot + Quaternion.Euler(0f, i * 90f, 0f) * new Vector3(0f, 0f, 3f);
            if (Mathf.Abs(ServerFar.Ground(probe) - spot.y) > 2.5f) return false;
        }
        return true;
    }

    // The living fighters of the attacking side close by - counted for the abandon timer and the
    // batch size; the raiding side's players are noted too.
    static int Count(Run run) {
        int n = 0;
        List<ZDO> all = ZNet.instance != null ? ZNet.instance.GetAllCharacterZDOS() : null;
        if (all == null) return 0;
        foreach (ZDO z in all) {
            if (z == null || Utils.DistanceXZ(z.GetPosition(), run.Place.Centre) > Range) continue;
            // A missing health value reads as 1, so only a character known to be at zero or less
            // is left out.
            if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue; // lying dead
            int rec = Oaths.RecordOf(z.m_uid);
            // For an assault only players sworn to the attacking side count. For a raid anyone not
            // friendly to the raiders counts as a fighter; everyone else close by is noted as a
            // raider.
            if (run.Assault ? rec == run.Attackers : !FactionBook.FriendTo(run.Attackers, rec)) { n++; run.Fighters.Add(z.m_uid); }
            else if (!run.Assault) run.Raiders.Add(z.m_uid);
        }
        return n;
    }

    // Who raids a village: the faction threatening it if that one is active and not the holder,
    // else the Ashen Host, or nobody when the Ashen Host holds it.
    static int RaidersFor(VillageLife.Place place, int clan) {
        int rec = place.ThreatBy;
        if (FactionBook.Valid(rec) && rec != clan && FactionBook.Active(rec)) return rec;
        return clan != VillageLife.RAIDERS ? VillageLife.RAIDERS : 0;
    }

    // -- how a siege ends -------------------------------------------------------------------------

    // Natural means the event ran its own course - only then, or when abandoned, is a siege scored.
    internal static void Ended(bool natural) {
        Run run = _run;
        _run = null;
        if (run == null) return;

        // The Off flag tells EndGarrison to send the fighters home at once, as CallOffWhenOff does
        // for finished sieges.
        foreach (Vector3 spot in run.Spots) Factions.EndGarrison(spot, run.Off);

        if (!run.Off && run.Spots.Count > 0) {
            Done.Add(run);
            // At most the 8 most recent finished sieges are kept; the oldest is dropped first.
            if (Done.Count > 8) Done.RemoveAt(0);
        }
        if (run.Assault) VillageLooks.Gate(run.Place, true);

        // A siege that ran its full time only counts as cleared when all three waves went out and
        // none is standing.
        bool cleared = natural && run.Wave >= 3 && Factions.StillStanding(run.Foes) == 0;
        bool won = run.Won || (cleared && run.Kills > 0); // ended early, or reached the end with foes actually slain
        // Empty was logged and told to players in Watch, so nothing more is said or paid.
        if (run.Empty) return; // already reported

        if (cleared && run.Kills == 0) {
            Plugin.Log.LogWarning("The " + (run.Assault ? "assault" : "raid") + " at the village at "
                                  + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z)
                                  + " ran out with no foe standing and none slain, so it is not scored and pays nothing.");
            VillageLife.Tell(run.Place.Centre, 200f, 0, "settlement_nobody_came", 0, Array.Empty<string>());
            return;
        }
        // An abandoned siege is still scored, as a loss, since Won is never set for it.
        if (!natural && !run.Abandoned) {
            Plugin.Log.LogInfo("The " + (run.Assault ? "assault" : "raid") + " at the village at "
                               + Mathf.RoundToInt(run.Place.Centre.x) + ", " + Mathf.RoundToInt(run.Place.Centre.z)
                               + " was called off before its end, so it is not scored.");
            return;
        }

        try {
            if (run.Assault) AssaultEnded(run, won);
            else RaidEnded(run, won);
        } catch (Exception e) {
            Plugin.Log.LogWarning("The end of a settlement siege could not be paid out in full: " + e.Message);
        }
    }

    // Where the chest stands - in front of the village's frame if it has one, else beside its centre.
    static Vector3 ChestSpot(Run run) {
        Vector3 spot = run.Place.Centre + new Vector3(2.5f, 0.3f, 2.5f);
        if (VillageLife.Frame(run.Place, out Vector3 c, out float f)) spot = c + Quaternion.Euler(0f, f, 0f) * new Vector3(0f, 0.3f, 3f);
        return spot;
    }

    static bool FameOn => Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value;

    static void AssaultEnded(Run run, bool won) {
        VillageLife.Place place = run.Place;
        FactionWar.Fought(place, run.Attackers, run.Fighters, 2f);
        if (!won) {
            Plugin.Log.LogInfo("The assault on the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                               + Mathf.RoundToInt(place.Centre.z) + " failed" + (run.Abandoned ? ", abandoned." : ", the defenders held."));
            VillageLife.Tell(place.Centre, 200f, 1, "settlement_assault_failed", 0,
                             new[] { "@v", "%" + run.Defenders.ToString(CultureInfo.InvariantCulture) });
            return;
        }

        int level = run.Level;
        int tier = VillageTiers.LootTier(place, Mathf.Clamp(Sieges.BossesBeaten(), 0, 6));
        Vector3 spot = ChestSpot(run);
        // Example: level 2, tier 4, 3 fighters gives 3+2+2+1 = 8 before VillageTiers adjusts it;
        // at most 4 fighters count.
        bool loot = SiegeLoot.Chest(spot, tier, VillageTiers.Loot(place, 3 + level + tier / 2 + Mathf.Min(run.Fighters.Count, 4) / 2));
        bool rarity = LootRarity.Awards && SiegeLoot.Rare(spot, tier, 1 + level / 2, Mathf.Clamp(1 + level / 2, 1, 4));
        FactionWar.Taken(place, run.Defenders, run.Attackers, true);

        // Fame for every fighter; standing for the side they fought for, and a loss of reputation
        // for storming a village of the good side.
        HashSet<long> paid = new HashSet<long>();
        foreach (ZDOID z in run.Fighters) {
            string key = Fame.KeyOf(z);
            long peer = Leaderboard.PeerOf(z);
            // Every fighter's peer is marked paid before the fame check, so a fighter never also
            // gets the share below, even with fame off.
            if (peer != 0L) paid.Add(peer);
            if (string.IsNullOrEmpty(key) || !FameOn) continue;
            Fame.Award(key, 3 + level);
            if (run.Attackers == VillageLife.GOOD) Fame.AwardReputation(key, 5, 4);
            else {
                Fame.AwardStanding(key, run.Attackers, 5, 4);
                if (run.Defenders == VillageLife.GOOD) Fame.AwardReputation(key, -10, 4);
            }
        }
        // Example: level 2 and tier 4 give 20+30+20 = 70 coins each before VillageTiers adjusts
        // it.
        int each = VillageTiers.Coins(place, 20 + 15 * level + 5 * tier);
        int shared = 0;
        foreach (KeyValuePair<long, ZDOID> p in Online()) {
            // Only online players sworn to the attacking side who did not fight get a share.
            if (paid.Contains(p.Key) || Oaths.RecordOf(p.Value) != run.Attackers) continue;
            VillageLife.TellPeer(p.Key, 2, "settlement_share", each,
                                 new[] { "@v", each.ToString(CultureInfo.InvariantCulture) }); // a sworn ally who did not fight gets a share
            shared++;
        }

        if (!FactionWar.On // the war announces the hand-over itself
            && (run.Attackers == VillageLife.RAIDERS || run.Attackers == VillageLife.GOOD))
            VillageLife.Tell(place.Centre, 200f, 1,
                             run.Attackers == VillageLife.RAIDERS ? "village_fell" : "village_freed", 0, new[] { "@v" });

        VillageLife.Tell(place.Centre, 200f, 0, loot || rarity ? "settlement_assault_chest" : "settlement_assault_won", 0, new[] { "@v" });
        Plugin.Log.LogInfo("The assault on the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                           + Mathf.RoundToInt(place.Centre.z) + " was won by " + Oaths.Name(run.Attackers) + ": " + run.Fighters.Count
                           + " fighter(s), chest " + (loot ? "left" : "not left") + ", rarity drops " + (rarity ? "left" : "not left")
                           + ", and " + shared + " sworn ally(ies) elsewhere sent " + each + " coin each.");
    }

    static void RaidEnded(Run run, bool won) {
        VillageLife.Place place = run.Place;

        if (won) {
            // The raid was held - a chest, points for the village, and standing for the defenders.
            int tier = VillageTiers.LootTier(place, Mathf.Clamp(Sieges.BossesBeaten(), 0, 6));
            bool loot = SiegeLoot.Chest(ChestSpot(run), tier, VillageTiers.Loot(place, 3 + tier / 2));
            VillageLife.AddPoints(place, 2f);
            VillageErrands.RaidHeld(place, run.Fighters);
            FactionWar.Fought(place, run.Defenders, run.Fighters, 3f);
            FactionWar.Held(place, run.Attackers);
            foreach (ZDOID z in run.Fighters) {
                string key = Fame.KeyOf(z);
                if (string.IsNullOrEmpty(key) || !FameOn) continue;
                // Defending the good side pays reputation, twice as much for one sworn to it.
                if (run.Defenders == VillageLife.GOOD) Fame.AwardReputation(key, Oaths.RecordOf(key) == VillageLife.GOOD ? 6 : 3, 4);
                else Fame.AwardStanding(key, run.Defenders, 3, 4);
            }
            VillageLife.Tell(place.Centre, 200f, 1,
                             loot ? "village_raid_held_chest" : "village_raid_held", 0, new[] { "@v" });
            Plugin.Log.LogInfo("The raid on the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                               + Mathf.RoundToInt(place.Centre.z) + " was held by " + run.Fighters.Count + " defender(s).");
            return;
        }

        FactionWar.Fought(place, run.Attackers, run.Raiders, 3f);
        int level = VillageLife.LevelOf(place);
        bool realm = AssaultsOn || FactionWar.On;
        // This only logs the case; the decision itself is made by HandOver below.
        if (!place.Start && (Oaths.On || run.War) && level == 0 && !realm)
            Plugin.Log.LogInfo("The raid on the village at " + Mathf.RoundToInt(place.Centre.x) + ", "
                               + Mathf.RoundToInt(place.Centre.z) + " was lost with no level left, but with Settlement assaults and Factions raid each other both off nobody could ever free it again, so it stays with the "
                               + FactionBook.Name(run.Defenders) + " and its trader keeps trading.");
        if (VillageCareMath.HandOver(place.Start, Oaths.On || run.War, level, realm)) {
            FactionWar.Taken(place, run.Defenders, run.Attackers, true);
            if (run.Attackers == VillageLife.RAIDERS && !FactionWar.On) // the war announces the hand-over itself
                VillageLife.Tell(place.Centre, 200f, 1, "village_fell", 0, new[] { "@v" });
            return;
        }
        // The village stays with its holder here, and the threat on it is cleared.
        FactionWar.Held(place, 0);
        if (VillageLife.GrowthOn)
        {
            // The village keeps its holder but loses ground.
            int reported = VillageLife.Setback(place);
            VillageLife.Tell(place.Centre, 200f, 1, "village_raid_lost", 0,
                             new[] { "@v", reported.ToString(CultureInfo.InvariantCulture) });
        }
        else
        {
            VillageLife.Tell(place.Centre, 200f, 1, "village_raid_lost_plain", 0, new[] { "@v" });
        }
    }

    // Every player in the world with a character, the host included.
    static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, ZDOID>> Online() {
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, ZDOID>> list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, ZDOID>>();
        if (ZNet.instance == null) return list;
        // A dedicated server has no local character, so the host is added only when it plays.
        if (!ZNet.instance.IsDedicated() && !ZNet.instance.LocalPlayerCharacterID.IsNone())
            list.Add(new System.Collections.Generic.KeyValuePair<long, ZDOID>(ZNet.GetUID(), ZNet.instance.LocalPlayerCharacterID));
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
            if (peer != null && peer.IsReady() && !peer.m_characterID.IsNone())
                list.Add(new System.Collections.Generic.KeyValuePair<long, ZDOID>(peer.m_uid, peer.m_characterID));
        }
        return list;
    }
    // Zeroed alongside every other per-world thing when a world is loaded.
    internal static void Reset() {
        _run = null;
        _pending = null;
        Done.Clear();
        _nextRoll = 0f;
        Called.Clear();
    }

    internal static bool IsOurs(string name) => name == AssaultName || name == RaidName;

    // Whether a siege is running or about to start at this village.
    internal static bool Busy(VillageLife.Place place) =>
        place != null && ((_run != null && ReferenceEquals(_run.Place, place)) || (_pending != null && ReferenceEquals(_pending.Place, place)));

    // Whether the character was spawned by the running siege.
    internal static bool IsFoe(ZDOID id) => _run != null && !id.IsNone() && _run.Foes.Contains(id);
    // Kill credit, counted once per fighter.
    internal static void Slain(ZDOID id) {
        Run run = _run;
        // Fallen.Add returns false for an id already counted, so each foe adds one kill at most.
        if (run == null || id.IsNone() || !run.Foes.Contains(id) || !run.Fallen.Add(id)) return;
        run.Kills++;
    }
}
