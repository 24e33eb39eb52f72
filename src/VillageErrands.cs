/*
 * Runs small village errands on the server: bring an item, hunt near a camp or the village, or
 * defend the village during a raid. A player's request arrives through OnAsk, which reads a
 * versioned package, throttles the peer, finds the village within reach and then takes, hands in
 * or drops an errand. Every path that gets past the version check and the read ends in Answer,
 * which replies with a code and, when the player and village are known, a snapshot of the village,
 * the player's errand, today's offer and nearby rumours. Killed and RaidHeld advance hunt and
 * defend errands as they happen. Active errands and the day each was handed in live in
 * dictionaries that EnsureLoaded fills from a per-world text file before use and Save rewrites
 * after every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What a tradesman asks of you, in something smaller than a bounty: small
    /// errands. Bring the village something it lacks, go and end a problem out in
    /// the wild, or stand with it. Take one and hand it in when you have it; walk
    /// away and nothing is lost. The reward is coin out of the trader's own purse,
    /// reputation with him, and a nudge to his village.
    ///
    /// Three kinds: "bring", "hunt" (kills near a camp or the village), "defend"
    /// (fight while a raid on the village is held). Counted live, like a bounty.
    /// Server only.
    /// </summary>
    internal static class VillageErrands
    {
        /// <summary>
        /// Names of the request and reply RPCs. Wire is written first in every package both ways,
        /// and OnAsk drops a request whose first int differs without answering.
        /// </summary>
        internal const string AskRpc = "CysaRa_VillageTalkAsk";
        internal const string AnswerRpc = "CysaRa_VillageTalkAnswer";
        internal const int Wire = 1;

        /// <summary>
        /// Verbs a client sends. Hello matches no case in OnAsk's switch, so it keeps code Ok and
        /// only fetches the snapshot that Answer writes.
        /// </summary>
        internal const int Hello = 0;
        internal const int Take = 1;
        internal const int HandIn = 2;
        internal const int Drop = 3;

        /// <summary>
        /// Result codes returned by Answer. FastCode means the peer asked again within 0.4 seconds,
        /// and DoneCode means the player already handed in an errand at this village today.
        /// </summary>
        internal const int Ok = 0;
        internal const int OffCode = 1;
        internal const int FarCode = 2;
        internal const int BusyCode = 3;
        internal const int ElsewhereCode = 4;
        internal const int ShortCode = 5;
        internal const int DoneCode = 6;
        internal const int HostileCode = 7;
        internal const int NoneCode = 8;
        internal const int FastCode = 9;

        /// <summary>
        /// Errand kinds. They also index RewardCoins, RewardCoinsPerLevel, RewardReputation and
        /// RewardGrowth, so the arrays must keep this order. Read and EnsureLoaded clamp any stored
        /// kind to 0..2.
        /// </summary>
        internal const int Bring = 0;
        internal const int Hunt = 1;
        internal const int Defend = 2;

        // What a rumour points at.
        internal const int RumourDungeon = 0;   // a place and its exact bearing
        internal const int RumourBoss = 1;      // an altar to go and stand at
        internal const int RumourOurs = 2;      // one of the mod's own altar sites
        internal const int RumourCamp = 3;      // a camp somewhere

        // How close counts: to the village to talk and hand in, and to the camp or
        // the village for a hunt kill.
        internal const float VillageReach = 40f;
        /// <summary>
        /// CampReach is measured from the camp's position and NearReach from the village centre.
        /// Killed picks one of the two by whether the errand's Target is "near".
        /// </summary>
        internal const float CampReach = 45f;
        internal const float NearReach = 120f;

        // How far afield a rumour reaches for each kind of place.
        private const float CampSearch = 700f;
        /// <summary>
        /// DungeonSearch limits which dungeons and camps enter the rumour list. CampSearch limits
        /// which camp can become a hunt target. BossSearch caps both the altar and the mod's own
        /// sites.
        /// </summary>
        private const float DungeonSearch = 1500f;
        private const float BossSearch = 4000f;

        // A trader keeps the same rumours for a while, chosen once, so asking again
        // is the same news rather than a different sample each time he answers.
        private const float KeepRumours = 600f;
        /// <summary>
        /// The cap is checked only while adding dungeons. At most one altar and the eight own sites
        /// come first, which is nine, so the list never grows past twelve.
        /// </summary>
        private const int MostSpots = 12;

        /// <summary>
        /// The record file currently loaded. Null means nothing is loaded: Save then writes
        /// nothing, and the next EnsureLoaded reads the file again.
        /// </summary>
        private static string _path;

        /// <summary>
        /// Killed and RaidHeld count progress only while this holds, so clients and a host with
        /// village talk turned off never record kills.
        /// </summary>
        internal static bool Tracking
        {
            get { return VillageTalk.On && ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Also clears the ask throttle and the rumour cache, and nulls _path so the next
        /// EnsureLoaded reloads from disk.
        /// </summary>
        internal static void Reset()
        {
            Active.Clear();
            Finished.Clear();
            Asked.Clear();
            Rumours.Clear();
            _path = null;
        }

        /// <summary>
        /// A village's identity is its centre rounded to whole units on x and z. For example, a
        /// centre of (102.6, 40, -7.4) gives "103,-7". Active, Finished and Rumours all key on this
        /// string.
        /// </summary>
        internal static string KeyOf(Vector3 centre)
        {
            return Mathf.RoundToInt(centre.x).ToString(CultureInfo.InvariantCulture) + "," +
                Mathf.RoundToInt(centre.z).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Base pay plus a per-level step, with the level capped at 5. For example, a hunt at level
        /// 3 pays 30 + 10*3 = 60, and a defend at level 7 pays 60 + 10*5 = 110. A kind outside 0..2
        /// is clamped to the nearest end.
        /// </summary>
        internal static int Coins(int kind, int level)
        {
            kind = Mathf.Clamp(kind, 0, RewardCoins.Length - 1);
            return RewardCoins[kind] + RewardCoinsPerLevel[kind] * Mathf.Clamp(level, 0, 5);
        }

        /// <summary>
        /// An empty or null key is always open. Otherwise the global key must be set, and with no
        /// ZoneSystem every keyed entry counts as locked.
        /// </summary>
        private static bool Unlocked(string key)
        {
            return string.IsNullOrEmpty(key) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
        }

        /// <summary>
        /// The thing it wants, today: one of the wants the village's level and the
        /// world's progress allow, picked from the top of that list.
        /// </summary>
        internal static Want WantFor(uint seed, int day, int level)
        {
            // Collects the allowed wants in table order. Because Wants rises by MinLevel, the end
            // of this list is the most advanced ask allowed.
            List<Want> ok = new List<Want>();
            foreach (Want w in Wants)
            {
                if (w.MinLevel <= level && Unlocked(w.Key))
                {
                    ok.Add(w);
                }
            }
            // Every level-0 entry has an empty key, so this fallback to the first want is reached
            // only for a level below 0.
            if (ok.Count == 0)
            {
                return Wants[0];
            }
            // The top of what you have reached, so the ask rises as you go on.
            // Same seed, same ask.
            int start = Mathf.Max(0, ok.Count - 4);
            // Draws from the last four allowed wants at most. For example, with nine allowed,
            // start is 5 and the draw covers indices 5 to 8. Seed and day fix the result, and the
            // 200 offset keeps this draw apart from the kind draw in Offer.
            return ok[start + VillageLore.Pick(seed, (uint)(200 + day), ok.Count - start)];
        }

        /// <summary>
        /// The kind is fixed by the village's rounded centre and the day, so Answer's preview and
        /// TakeErrand draw the same kind on the same day. A hunt's camp comes from the cached
        /// rumours, which refresh after KeepRumours seconds.
        /// </summary>
        private static Errand Offer(VillageLife.Place place, int day)
        {
            int level = VillageLife.LevelOf(place);
            int gx = Mathf.RoundToInt(place.Centre.x);
            int gz = Mathf.RoundToInt(place.Centre.z);
            uint seed = VillageLore.Seed(gx, gz);
            List<int> offered = new List<int> { Bring, Hunt };
            // The same condition Answer sends as the village's raid flag, so the two must stay in
            // step. A defend errand can only be closed by RaidHeld.
            if (!place.Start && ((SettlementSiege.RaidsOn && VillageLife.ClanOf(place) == 1) ||
                (FactionWar.LiveOn && FactionBook.Valid(place.ThreatBy))))
            {
                // A defend errand is only offered where a raid can come.
                offered.Add(Defend);
            }
            // Chooses among two kinds, or three when defend is allowed, using the day offset by
            // 100.
            int kind = offered[VillageLore.Pick(seed, (uint)(100 + day), offered.Count)];
            Errand errand = new Errand { Village = KeyOf(place.Centre), Kind = kind, Day = day, At = place.Centre };
            switch (kind)
            {
                case Bring:
                    // A want chosen for the village's land comes first. When that returns null,
                    // the general table is used.
                    Want what = VillageBiomes.WantFor(place, seed, day, level, Unlocked) ?? WantFor(seed, day, level);
                    errand.Target = what.Prefab;
                    errand.Need = what.Count;
                    break;
                case Hunt:
                    // Uses the cached rumour scan. Its Camp is the nearest camp within CampSearch,
                    // so a hunt may point at a camp that the rumour list, sorted by distance, does
                    // not show first.
                    Kept spots = SpotsFor(place);
                    Spot camp = spots.Camp;
                    if (camp != null)
                    {
                        // End the nearest camp; without one, hunt round the village.
                        errand.Target = camp.Arg;
                        errand.At = camp.At;
                        // Integer division: level 3 needs 5 + 1 = 6 kills at a camp, or 7 around
                        // the village in the branch below.
                        errand.Need = 5 + level / 2;
                    }
                    else
                    {
                        errand.Target = "near";
                        errand.Need = 6 + level / 2;
                    }
                    break;
                // Defend. One "kill" stands for the whole raid, and RaidHeld sets Done to Need at
                // once.
                default:
                    errand.Target = "raid";
                    errand.Need = 1;
                    break;
            }
            return errand;
        }

        internal static void OnAsk(long sender, ZPackage package)
        {
            // Only the server handles requests. A null package is ignored without an answer.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }
            int verb;
            int held;
            try
            {
                if (package.ReadInt() != VillageErrands.Wire)
                {
                    return;
                }
                verb = package.ReadInt();
                // held is the count of the bring item that the client reports. It is clamped to
                // 0..100000 and read only by HandInErrand for bring errands.
                held = Mathf.Clamp(package.ReadInt(), 0, 100000);
            }
            catch (Exception)
            {
                // A package that fails to read is logged and gets no answer at all.
                Warn(sender, "sent village talk that could not be read");
                return;
            }

            float last;
            // Per-peer throttle. A refused ask does not move the timestamp, so asks at 0, 0.3 and
            // 0.5 seconds are accepted, refused and accepted, because 0.5 is measured from 0.
            if (Asked.TryGetValue(sender, out last) && Time.time - last < 0.4f)
            {
                Answer(sender, verb, FastCode, null, null, 0);
                return;
            }
            Asked[sender] = Time.time;

            // With talk off the peer still gets an answer, with OffCode and no snapshot.
            if (!VillageTalk.On)
            {
                Answer(sender, verb, OffCode, null, null, 0);
                return;
            }
            // Must run before Active or Finished is read, so a world switch reloads that world's
            // record first.
            EnsureLoaded();

            // The player key from Fame is what every record is keyed by. A missing key or position
            // is answered as FarCode, the same as standing too far away.
            string key = Fame.KeyOf(sender);
            Vector3 position;
            if (string.IsNullOrEmpty(key) || !VillageLife.PositionOf(sender, out position))
            {
                Answer(sender, verb, FarCode, null, null, 0);
                return;
            }
            VillageLife.Place place = VillageLife.Near(position, VillageReach);
            if (place == null)
            {
                Answer(sender, verb, FarCode, null, null, 0);
                return;
            }

            // Hello and any unknown verb leave code at Ok and go straight to the snapshot.
            int code = Ok;
            int paid = 0;
            switch (verb)
            {
                case Take:
                    code = TakeErrand(key, place);
                    break;
                case HandIn:
                    code = HandInErrand(sender, key, place, held, out paid);
                    break;
                case Drop:
                    // Dropping does not check which village the errand came from. The player only
                    // has to stand near some village.
                    if (Active.Remove(key))
                    {
                        Save();
                        Plugin.Log.LogInfo("Peer " + sender + " gave up their village errand.");
                    }
                    else
                    {
                        code = NoneCode;
                    }
                    break;
            }
            // Unlike the early refusals, this call passes the key and place, so the reply carries
            // the full snapshot even when the code is a refusal.
            Answer(sender, verb, code, key, place, paid);
        }

        /// <summary>Whether this village turns the player away.</summary>
        private static bool Hostile(string key, VillageLife.Place place)
        {
            // A refusal from Realms wins before any clan check.
            if (Realms.Refuses(key, place))
            {
                return true;
            }
            int clan = VillageLife.ClanOf(place);
            int record = Oaths.RecordOf(key);
            // For a new faction's clan, the village is hostile unless the player's record is that
            // same clan.
            if (FactionBook.IsNew(clan))
            {
                return record != clan;
            }
            // Otherwise the village is hostile when its clan is not 1, when the player's record is
            // at war with clan 1, or when the player's standing is at the lowest tier while
            // standing prices are on.
            return clan != 1 ||
                FactionBook.AtWar(record, 1) ||
                (Village.StandingTier(Village.Standing(key)) == 0 &&
                Village.StandingPrices != null && Village.StandingPrices.Value);
        }

        private static int TakeErrand(string key, VillageLife.Place place)
        {
            string village = KeyOf(place.Centre);
            Errand already;
            // A player holds at most one errand. The reply tells whether it belongs to this
            // village or another one, and this check comes before hostility.
            if (Active.TryGetValue(key, out already))
            {
                return already.Village == village ? BusyCode : ElsewhereCode;
            }
            if (Hostile(key, place))
            {
                return HostileCode;
            }
            int today = VillageLife.Today();
            int doneDay;
            // One errand per player and village per day. The key joins the player key and village
            // key with '|', the same form Save splits and EnsureLoaded rebuilds.
            if (Finished.TryGetValue(key + "|" + village, out doneDay) && doneDay == today)
            {
                return DoneCode;
            }
            Errand errand = Offer(place, today);
            // Saved at once so the errand survives a restart.
            Active[key] = errand;
            Save();
            Plugin.Log.LogInfo("A player took a village errand at " + village + ": kind " + errand.Kind +
                ", " + errand.Need + " of " + errand.Target + ".");
            return Ok;
        }

        /// <summary>
        /// Hand it in. A bring errand is done when the player holds what was asked,
        /// the others when the count is reached. Pay is what the village has in the
        /// purse, with reputation and growth on top.
        /// </summary>
        private static int HandInErrand(long sender, string key, VillageLife.Place place, int held, out int paid)
        {
            paid = 0;
            Errand errand;
            if (!Active.TryGetValue(key, out errand))
            {
                return NoneCode;
            }
            string village = KeyOf(place.Centre);
            if (errand.Village != village)
            {
                return ElsewhereCode;
            }
            if (Hostile(key, place))
            {
                return HostileCode;
            }
            // Bring compares the reported count with Need, and the other kinds compare the counted
            // Done. Anything short returns ShortCode and leaves the errand open.
            if (!(errand.Kind == Bring ? held >= errand.Need : errand.Done >= errand.Need))
            {
                return ShortCode;
            }

            // The errand is closed and the day stamped before any reward, so a repeated hand-in
            // finds no errand and gets NoneCode.
            Active.Remove(key);
            Finished[key + "|" + village] = VillageLife.Today();
            Save();

            int level = VillageLife.LevelOf(place);
            int kind = Mathf.Clamp(errand.Kind, 0, RewardCoins.Length - 1);
            // For example, a bring errand at level 2 is worth 20 + 20 = 40 gross. Then it is
            // adjusted for the land and limited to the purse. Reputation, growth and the faction
            // hook apply even when nothing is paid.
            int gross = Coins(kind, level);
            // Pay is adjusted for the village's land, then taken up to what the
            // village has in the purse.
            paid = VillageTrade.TakeFromPurse(VillageBiomes.Coins(place, gross));
            Fame.AwardReputation(key, RewardReputation[kind], 1);
            VillageLife.AddPoints(place, RewardGrowth[kind]);
            FactionWar.Errand(place, sender, key);
            if (paid > 0)
            {
                VillageLife.TellPeer(sender, 2, "village_errand_paid", paid,
                    paid.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // When the purse gives nothing, the player gets a thanks message in place of the
                // payment message.
                VillageLife.TellPeer(sender, 1, "village_errand_thanks", 0);
            }
            Plugin.Log.LogInfo("Peer " + sender + " finished a village errand at " + village + " (kind " + kind + "): " +
                paid + " coin out of the trader's purse, reputation +" + RewardReputation[kind] +
                ", growth +" + RewardGrowth[kind].ToString("0.0", CultureInfo.InvariantCulture) + ".");
            return Ok;
        }

        /// <summary>
        /// A creature somewhere dies: if it was killed by someone keeping a hunt
        /// errand, and it was a living thing rather than a villager or a tame beast,
        /// close enough to where the errand points, that counts.
        /// </summary>
        internal static void Killed(ZDOID attacker, ZDO body, string prefab)
        {
            // Loads the record before the Active.Count test, so a world's errands are known on the
            // first kill after a load.
            EnsureLoaded();
            if (!Tracking || body == null || Active.Count == 0)
            {
                return;
            }
            string key = Fame.KeyOf(attacker);
            Errand errand;
            // Only an unfinished hunt errand counts, so Done stops at Need and never goes past it.
            if (string.IsNullOrEmpty(key) || !Active.TryGetValue(key, out errand) ||
                errand.Kind != Hunt || errand.Done >= errand.Need)
            {
                return;
            }
            // Not a villager, a fighter on the village's side, nor a tame beast.
            if (body.GetPrefab() == Village.VillagerHash || body.GetInt("MP_FactionSide", 0) == 1 ||
                body.GetBool(ZDOVars.s_tamed, false))
            {
                return;
            }
            // The prefab name is resolved to its Character component. Anything without one, any
            // player, and the Players or Dverger factions do not count.
            GameObject asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = asset != null ? asset.GetComponent<Character>() : null;
            if (null == c || c is Player || c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.Dverger)
            {
                return;
            }
            // Distance is measured on x and z only, so the height of At does not matter.
            // EnsureLoaded restores At with y set to 0.
            float reach = errand.Target == "near" ? NearReach : CampReach;
            if (Utils.DistanceXZ(body.GetPosition(), errand.At) > reach)
            {
                return;
            }

            // Saved on every counted kill, so progress survives a restart.
            errand.Done++;
            Save();
            long uid = Leaderboard.PeerOf(attacker);
            if (uid != 0L)
            {
                // Sent only when the attacker maps to a connected peer. The message key switches
                // to "ready" on the kill that reaches Need.
                VillageLife.TellPeer(uid, 0, errand.Done >= errand.Need ? "village_errand_ready" : "village_errand_progress",
                    0, errand.Done.ToString(CultureInfo.InvariantCulture), errand.Need.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// A raid at 'place' has been held by these fighters. Closes a defend errand
        /// for any fighter keeping one at this village.
        /// </summary>
        internal static void RaidHeld(VillageLife.Place place, IEnumerable<ZDOID> fighters)
        {
            EnsureLoaded();
            if (!Tracking || place == null || fighters == null || Active.Count == 0)
            {
                return;
            }
            string village = KeyOf(place.Centre);
            bool changed = false;
            // Each fighter with an open defend errand for this village is completed. A fighter
            // listed twice is skipped the second time because Done already equals Need, so no
            // second message is sent.
            foreach (ZDOID id in fighters)
            {
                string key = Fame.KeyOf(id);
                Errand errand;
                if (string.IsNullOrEmpty(key) || !Active.TryGetValue(key, out errand) ||
                    errand.Kind != Defend || errand.Village != village || errand.Done >= errand.Need)
                {
                    continue;
                }
                errand.Done = errand.Need;
                changed = true;
                long uid = Leaderboard.PeerOf(id);
                if (uid != 0L)
                {
                    // "1" of "1" matches the fixed Need of a defend errand.
                    VillageLife.TellPeer(uid, 0, "village_errand_ready", 0, "1", "1");
                }
            }
            if (changed)
            {
                // One save covers every fighter changed in this raid.
                Save();
            }
        }

        /// <summary>The nearest of each thing worth knowing about, from this village's centre.</summary>
        private static Kept SpotsFor(VillageLife.Place place)
        {
            // A trader keeps the same rumours for a while, chosen once rather than
            // re-drawn each time you ask.
            string village = KeyOf(place.Centre);
            Kept kept;
            // The cache is kept per village until Time.time passes Until, which is KeepRumours
            // seconds after the scan.
            if (Rumours.TryGetValue(village, out kept) && Time.time < kept.Until)
            {
                return kept;
            }

            // Stored before the scan, so the record is filled in place. When ZoneSystem is
            // missing, the empty record is kept until Until.
            kept = new Kept { Until = Time.time + KeepRumours };
            Rumours[village] = kept;

            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return kept;
            }

            // One pass over every placed location collects four things: the nearest camp, all
            // dungeons and camps within DungeonSearch, the nearest altar of the next unbeaten
            // boss, and the nearest unlocked site of each of the mod's own altars.
            List<KeyValuePair<float, Spot>> dungeons = new List<KeyValuePair<float, Spot>>();
            Spot boss = null;
            float bossAt = BossSearch;
            int nextBoss = NextBoss();
            Spot[] ours = new Spot[Ours.Length];
            float[] oursAt = new float[Ours.Length];
            for (int i = 0; i < oursAt.Length; i++)
            {
                oursAt[i] = BossSearch;
            }
            float campAt = CampSearch;
            foreach (ZoneSystem.LocationInstance location in zs.m_locationInstances.Values)
            {
                if (location.m_location == null)
                {
                    continue;
                }
                string prefab = location.m_location.m_prefabName ?? "";
                if (prefab.Length == 0)
                {
                    continue;
                }
                float distance = Utils.DistanceXZ(location.m_position, place.Centre);
                // On top of the village there is no bearing to give, and nothing to go to.
                if (distance < 30f)
                {
                    continue;
                }

                // The dungeon table is tested first, so a prefab that matches a dungeon prefix is
                // never taken as an altar or an own site.
                string kind = DungeonOf(prefab);
                if (kind != null)
                {
                    // A camp is known by its sent word starting with "camp_". A camp can be both
                    // the hunt target and an entry in the rumour list.
                    bool camp = kind.StartsWith("camp_", StringComparison.Ordinal);
                    if (camp && distance < campAt)
                    {
                        campAt = distance;
                        kept.Camp = new Spot { Kind = RumourCamp, Arg = kind, At = location.m_position };
                    }
                    if (distance <= DungeonSearch)
                    {
                        dungeons.Add(new KeyValuePair<float, Spot>(distance, new Spot
                        {
                            Kind = camp ? RumourCamp : RumourDungeon, Arg = kind, At = location.m_position
                        }));
                    }
                }
                else if (nextBoss >= 0 && prefab.StartsWith(Altars[nextBoss][0], StringComparison.Ordinal) && distance < bossAt)
                {
                    // nextBoss is -1 once every altar key is set, and then no altar is named.
                    bossAt = distance;
                    boss = new Spot { Kind = RumourBoss, Arg = Altars[nextBoss][1], At = location.m_position };
                }
                else
                {
                    // Each own site keeps its own nearest instance and appears only after its key
                    // is set.
                    for (int i = 0; i < Ours.Length; i++)
                    {
                        if (prefab == Ours[i][0] && distance < oursAt[i] && Unlocked(Ours[i][2]))
                        {
                            oursAt[i] = distance;
                            ours[i] = new Spot { Kind = RumourOurs, Arg = Ours[i][1], At = location.m_position };
                        }
                    }
                }
            }

            // Sorts by distance, nearest first. List.Sort is not stable, so dungeons at equal
            // distance may come out in either order.
            dungeons.Sort(delegate (KeyValuePair<float, Spot> a, KeyValuePair<float, Spot> b)
            {
                return a.Key.CompareTo(b.Key);
            });

            // The next altar not yet beaten, then the mod's own sites.
            if (boss != null)
            {
                // List order is fixed: the altar, then the own sites in table order, then dungeons
                // and camps by nearness.
                kept.Spots.Add(boss);
            }
            foreach (Spot s in ours)
            {
                if (s != null)
                {
                    kept.Spots.Add(s);
                }
            }
            // Dungeons and camps in order of nearness until the list is full.
            foreach (KeyValuePair<float, Spot> d in dungeons)
            {
                if (kept.Spots.Count >= MostSpots)
                {
                    break;
                }
                kept.Spots.Add(d.Value);
            }
            return kept;
        }

        /// <summary>
        /// Returns the word for the first prefix in table order that the name starts with, or null
        /// when none matches.
        /// </summary>
        internal static string DungeonOf(string name)
        {
            foreach (string[] t in Dungeons)
            {
                if (name.StartsWith(t[0], StringComparison.Ordinal))
                {
                    return t[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Walks Altars in progression order and returns the first whose key is unset. For example,
        /// with eikthyr and gdking beaten it returns 2, which is bonemass.
        /// </summary>
        private static int NextBoss()
        {
            for (int i = 0; i < Altars.Length; i++)
            {
                if (!Unlocked(Altars[i][2]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reply layout: Wire, verb, code, paid and a snapshot flag. When the flag is set, village
        /// facts follow, then the held errand, the done-today flag, the offer and the spots.
        /// VillageTalk.OnAnswer must read them in this exact order.
        /// </summary>
        private static void Answer(long uid, int verb, int code, string key, VillageLife.Place place, int paid)
        {
            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(verb);
            package.Write(code);
            package.Write(paid);
            // The snapshot goes out only when both a player key and a village are known. Every
            // early refusal in OnAsk passes null for both.
            bool carried = place != null && !string.IsNullOrEmpty(key);
            package.Write(carried);
            if (carried)
            {
                int level = VillageLife.LevelOf(place);
                int clan = VillageLife.ClanOf(place);
                package.Write(place.Centre);
                package.Write(place.Start);
                package.Write(Fame.Reputation(key));
                package.Write(Oaths.RecordOf(key));
                package.Write(clan);
                package.Write(level);
                package.Write(VillageLife.GrowthOn ? Mathf.Max(0f, (level + 1) * VillageLife.Days - place.Points) : -1f);
                package.Write(!place.Start &&
                    ((SettlementSiege.RaidsOn && clan == 1) || (FactionWar.LiveOn && FactionBook.Valid(place.ThreatBy))));

                string village = KeyOf(place.Centre);
                Errand held;
                bool held_ = Active.TryGetValue(key, out held);
                package.Write(held_);
                if (held_)
                {
                    Write(package, held);
                    package.Write(held.Village == village);
                }
                int today = VillageLife.Today();
                int doneDay;
                package.Write(Finished.TryGetValue(key + "|" + village, out doneDay) && doneDay == today);
                // An offer is previewed only when the player holds no errand and the village is
                // not hostile. The done-today flag is sent on its own and does not block the
                // preview.
                bool offerable = !held_ && !Hostile(key, place);
                package.Write(offerable);
                if (offerable)
                {
                    Errand offer = Offer(place, today);
                    Write(package, offer);
                    package.Write(Coins(offer.Kind, level));
                }
                // May rescan and refresh the cache when it has expired.
                List<Spot> spots = SpotsFor(place).Spots;
                package.Write(spots.Count);
                foreach (Spot spot in spots)
                {
                    package.Write(spot.Kind);
                    package.Write(spot.Arg ?? "");
                    package.Write(spot.At);
                }
            }

            // The host answers itself directly.
            bool hostLocal = uid == ZNet.GetUID();
            // The host answers itself without a round trip. The package is rebuilt from its bytes
            // so reading starts at the beginning.
            if (hostLocal)
            {
                VillageTalk.OnAnswer(uid, new ZPackage(package.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, AnswerRpc, package);
            }
        }

        /// <summary>
        /// Field order is Kind, Target, Need, Done, At, and Read must mirror it.
        /// </summary>
        private static void Write(ZPackage package, Errand errand)
        {
            package.Write(errand.Kind);
            package.Write(errand.Target ?? "");
            package.Write(errand.Need);
            package.Write(errand.Done);
            package.Write(errand.At);
        }

        /// <summary>
        /// Clamps whatever it receives: kind to 0..2, and Need and Done to 0..1000. A null target
        /// becomes empty.
        /// </summary>
        internal static Errand Read(ZPackage package)
        {
            Errand errand = new Errand();
            errand.Kind = Mathf.Clamp(package.ReadInt(), 0, 2);
            errand.Target = package.ReadString() ?? "";
            errand.Need = Mathf.Clamp(package.ReadInt(), 0, 1000);
            errand.Done = Mathf.Clamp(package.ReadInt(), 0, 1000);
            errand.At = package.ReadVector3();
            return errand;
        }

        private static void Warn(long uid, string what)
        {
            Plugin.Log.LogWarning("Village talk: peer " + uid + " " + what + ".");
        }

        // ------------------------------------------------------------------
        // Persistence - one line per active errand, and a line per player and
        // village for the day one was last handed in, so it cannot be repeated
        // the same day. Written only when something changes.
        // ------------------------------------------------------------------

        private static void EnsureLoaded()
        {
            // With no world loaded, nothing is read and _path stays as it was.
            World world = ZNet.World;
            if (world == null)
            {
                return;
            }
            // One record per world name, kept in the BepInEx config folder. A reload happens only
            // when this path changes, and it clears Active and Finished but not Rumours or Asked.
            string path = Path.Combine(Paths.ConfigPath, "cysara-errands-" + world.m_name + ".txt");
            if (path == _path)
            {
                return;
            }
            _path = path;
            Active.Clear();
            Finished.Clear();
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Two line forms. A finished line is d|player|village|day. An errand line is
                    // a|player|village|kind|target|need|done|day|x|z. Lines of any other shape are
                    // skipped.
                    string[] parts = raw.Split('|');
                    int day;
                    if (parts.Length >= 4 && parts[0] == "d" && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out day))
                    {
                        // Rebuilds the "player|village" key that TakeErrand and HandInErrand use.
                        Finished[parts[1] + "|" + parts[2]] = day;
                    }
                    else if (parts.Length >= 10 && parts[0] == "a")
                    {
                        Errand errand = new Errand { Village = parts[2], Target = parts[4] };
                        // A field that fails to parse is left at 0, because TryParse sets its out
                        // value to 0 on failure.
                        int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out errand.Kind);
                        int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out errand.Need);
                        int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out errand.Done);
                        int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out errand.Day);
                        float x;
                        float z;
                        float.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                        float.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                        errand.Kind = Mathf.Clamp(errand.Kind, 0, 2);
                        // Only x and z are stored, so y comes back as 0. Killed measures on x and
                        // z only.
                        errand.At = new Vector3(x, 0f, z);
                        Active[parts[1]] = errand;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure keeps whatever lines were already loaded and logs a warning.
                Plugin.Log.LogWarning("Village errands could not read their record: " + ex.Message);
            }
        }

        private static void Save()
        {
            // Nothing is written until EnsureLoaded has set a path.
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }
            try
            {
                List<string> lines = new List<string>();
                int today = VillageLife.Today();
                foreach (KeyValuePair<string, Errand> entry in Active)
                {
                    Errand e = entry.Value;
                    lines.Add("a|" + entry.Key + "|" + e.Village + "|" + e.Kind.ToString(CultureInfo.InvariantCulture) + "|" + e.Target + "|" +
                        e.Need.ToString(CultureInfo.InvariantCulture) + "|" + e.Done.ToString(CultureInfo.InvariantCulture) + "|" + e.Day.ToString(CultureInfo.InvariantCulture) + "|" +
                        e.At.x.ToString("0.#", CultureInfo.InvariantCulture) + "|" + e.At.z.ToString("0.#", CultureInfo.InvariantCulture));
                }
                foreach (KeyValuePair<string, int> entry in Finished)
                {
                    // Only today's and yesterday's hand-ins are written. For example, on day 12
                    // the entries for 11 and 12 are kept and 10 is dropped from the file, though
                    // it stays in memory until the next reload.
                    if (entry.Value < today - 1)
                    {
                        continue;
                    }
                    // Splits the Finished key at its last '|' back into player and village.
                    // Village keys from KeyOf contain no '|'.
                    int cut = entry.Key.LastIndexOf('|');
                    if (cut > 0)
                    {
                        lines.Add("d|" + entry.Key.Substring(0, cut) + "|" + entry.Key.Substring(cut + 1) + "|" + entry.Value.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // Rewrites the whole file each time, as UTF-8 without a byte order mark.
                // Coordinates are written with one decimal.
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Village errands could not save their record: " + ex.Message);
            }
        }

        /// <summary>
        /// The things a tradesman asks for. MinLevel is the village level that
        /// unlocks it; Key, where there is one, is the global key the world needs
        /// first, so a biome you have not reached yet is not asked for.
        /// </summary>
        internal sealed class Want
        {
            public int MinLevel;
            public string Prefab;
            public int Count;
            public string Key;

            public Want(int minLevel, string prefab, int count, string key)
            {
                MinLevel = minLevel;
                Prefab = prefab;
                Count = count;
                Key = key;
            }
        }

        /// <summary>
        /// Ordered by rising MinLevel, which WantFor relies on when it takes the last four allowed
        /// entries. The four level-0 entries have no key, so any level from 0 up has at least four
        /// choices.
        /// </summary>
        internal static readonly Want[] Wants = new[]
        {
            new Want(0, "Wood", 20, ""),
            new Want(0, "Stone", 20, ""),
            new Want(0, "Resin", 10, ""),
            new Want(0, "LeatherScraps", 10, ""),
            new Want(1, "Flint", 10, ""),
            new Want(1, "DeerHide", 6, ""),
            new Want(1, "Honey", 4, "defeated_eikthyr"),
            new Want(2, "FineWood", 10, "defeated_eikthyr"),
            new Want(2, "Bronze", 2, "defeated_gdking"),
            new Want(2, "TrollHide", 3, "defeated_gdking"),
            new Want(3, "RoundLog", 10, "defeated_gdking"),
            new Want(3, "Iron", 3, "defeated_bonemass"),
            new Want(3, "Guck", 4, "defeated_bonemass"),
            new Want(4, "WolfPelt", 3, "defeated_bonemass"),
            new Want(4, "Silver", 2, "defeated_dragon"),
            new Want(4, "Barley", 10, "defeated_dragon"),
            new Want(5, "Flax", 10, "defeated_dragon"),
            new Want(5, "BlackMetal", 3, "defeated_goblinking"),
        };

        /// <summary>
        /// Indexed by kind: Bring, Hunt, Defend. For example, a defend at level 5 is worth 60 + 50
        /// = 110 coins gross, 4 reputation and 1 growth point.
        /// </summary>
        internal static readonly int[] RewardCoins = { 20, 30, 60 };
        internal static readonly int[] RewardCoinsPerLevel = { 10, 10, 10 };
        internal static readonly int[] RewardReputation = { 2, 3, 4 };
        internal static readonly float[] RewardGrowth = { 0.5f, 0.5f, 1f };

        /// <summary>Location prefixes a rumour may name, with the word sent for
        /// them; the "camp_" ones are camps.</summary>
        private static readonly string[][] Dungeons =
        {
            new[] { "SunkenCrypt", "sunken" },
            new[] { "Crypt", "crypt" },
            new[] { "MountainCave", "frostcave" },
            new[] { "TrollCave", "trollcave" },
            new[] { "Mistlands_DvergrTownEntrance", "mine" },
            new[] { "CharredFortress", "fortress" },
            new[] { "Greydwarf_camp", "camp_greydwarf" },
            new[] { "GoblinCamp", "camp_fuling" },
        };

        /// <summary>
        /// Each entry holds a location prefix, the word sent, and the key set when the boss is
        /// beaten. NextBoss walks these in order, so the order is the progression.
        /// </summary>
        private static readonly string[][] Altars =
        {
            new[] { "Eikthyrnir", "eikthyr", "defeated_eikthyr" },
            new[] { "GDKing", "elder", "defeated_gdking" },
            new[] { "Bonemass", "bonemass", "defeated_bonemass" },
            new[] { "Dragonqueen", "moder", "defeated_dragon" },
            new[] { "GoblinKing", "yagluth", "defeated_goblinking" },
            new[] { "Mistlands_DvergrBossEntrance", "queen", "defeated_queen" },
            new[] { "FaderLocation", "fader", "defeated_fader" },
        };

        /// <summary>The mod's own altar sites, each with the key that must be set
        /// before a trader tells of it.</summary>
        private static readonly string[][] Ours =
        {
            new[] { "MP_MosskinAltar", "mosskin", "defeated_eikthyr" },
            new[] { "MP_VordrAltar", "vordr", "defeated_gdking" },
            new[] { "MP_GravejarlAltar", "gravejarl", "defeated_bonemass" },
            new[] { "MP_UlfarrAltar", "ulfarr", "defeated_dragon" },
            new[] { "MP_HraevengrAltar", "hraevengr", "defeated_dragon" },
            new[] { "MP_BokrAltar", "bokr", "defeated_goblinking" },
            new[] { "MP_ThognAltar", "thogn", "defeated_queen" },
            new[] { "MP_RedShrine", "redone", "defeated_fader" },
        };

        /// <summary>
        /// Active maps a player key to that player's single errand. Finished maps "player|village"
        /// to the day of the last hand-in. Asked maps a peer id to the Time.time of its last
        /// accepted ask.
        /// </summary>
        private static readonly Dictionary<string, Errand> Active = new Dictionary<string, Errand>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Finished = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();

        /// <summary>
        /// Gossip a trader has chosen and is repeating, keyed by village. Held for a
        /// while rather than re-drawn per answer, so a rumour repeated is the same
        /// news.
        /// </summary>
        private static readonly Dictionary<string, Kept> Rumours = new Dictionary<string, Kept>(StringComparer.Ordinal);

        /// <summary>
        /// Village is the KeyOf string of where it was taken. At is where hunt kills are measured
        /// from: the camp, or the village centre. Day is the day it was offered.
        /// </summary>
        internal sealed class Errand
        {
            public int Kind;
            public string Target = "";
            public int Need;
            public int Done;
            public int Day;
            public Vector3 At;
            public string Village = "";
        }

        /// <summary>
        /// Kind is one of the Rumour constants, Arg is the word sent for the place, and At is its
        /// world position.
        /// </summary>
        internal sealed class Spot
        {
            public int Kind;
            public string Arg;
            public Vector3 At;
        }

        /// <summary>
        /// Until is in Time.time seconds. Camp is the nearest camp within CampSearch, used for
        /// hunts. Spots is the list sent in Answer.
        /// </summary>
        private sealed class Kept
        {
            public float Until;
            public Spot Camp;
            public readonly List<Spot> Spots = new List<Spot>();
        }
    }
}
