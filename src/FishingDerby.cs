/*
 * Runs a fishing contest on every Nth in-game day during daylight, or on any day an admin forces
 * one. Each client scores its own catches with Score and sends them over CatchCall. The server
 * alone keeps each player's best entry in Kept and broadcasts the top of the table over BoardCall
 * after every improvement. ServerTick notices when the day or daylight ends, and Close then sends
 * a final table. Each peer pays its own prize when that final table arrives. RegisterCalls must
 * run at Game.Start, before any of these calls can be sent or heard, and it also resets the shared
 * static state for the new session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The fishing derby. Every set number of days, during daylight, the day turns competitive.
    /// Every catch is scored and each player's best one counts. The table is settled by the
    /// server alone, and an admin can also start or end a derby on any day.
    /// </summary>
    [HarmonyPatch]
    internal static class FishingDerby
    {
        /// <summary>
        /// RPC names registered in RegisterCalls; every peer must use the same strings or the calls
        /// go unheard.
        /// </summary>
        internal const string CatchCall = "MP_FishDerby";
        internal const string BoardCall = "MP_FishDerbyBoard";
        internal const string ForceCall = "MP_FishDerbyForce";
        internal const string AskCall = "MP_FishDerbyAsk";
        /// <summary>
        /// Codes carried by AskCall: a state query from a joiner, or an admin's request to start or
        /// end today's derby.
        /// </summary>
        private const int AskState = 0;
        private const int AskStart = 1;
        private const int AskEnd = 2;

        /// <summary>How many derbies this character has won. Optional achievements watch it.</summary>
        internal const string WinsKey = "MP_fish_derby";
        /// <summary>
        /// Most table rows the server sends and the most a client will read back.
        /// </summary>
        private const int Shown = 10;

        /// <summary>What it costs to name yourself in the table. Topping it is worth it.</summary>
        private const int Joined = 15;

        /// <summary>
        /// Coins for first, second and third place, indexed by board position.
        /// </summary>
        private static readonly int[] BasePrizes = { 150, 75, 40 };
        private static readonly int[] MorePrizes = { 200, 100, 50 };
        /// <summary>
        /// Prizes.Length (3) also marks where the small participation payment starts in BoardHeard.
        /// </summary>
        private static int[] Prizes => Fishing.RewardsOn ? MorePrizes : BasePrizes;

        /// <summary>
        /// A missing setting gives 0, which turns off scheduled derbies; values are held to 0–30
        /// days.
        /// </summary>
        internal static int Every
            => Fishing.DerbyEvery == null ? 0 : Mathf.Clamp(Fishing.DerbyEvery.Value, 0, 30);

        /// <summary>
        /// Falls back to day 0, which IsDerbyDay never accepts.
        /// </summary>
        private static int Day => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        /// <summary>True from the morning through most of the evening, before dusk.</summary>
        private static bool Daylight
        {
            get
            {
                // Without an environment there is no clock, so a derby never counts as running.
                if (EnvMan.instance == null)
                {
                    return false;
                }
                float fraction = EnvMan.instance.GetDayFraction();
                // Day fraction runs 0–1, so this window is the middle half of the day; 0.75 is
                // also the cutoff NextDay uses.
                return fraction >= 0.25f && fraction < 0.75f;
            }
        }

        /// <summary>
        /// With Every = 5, days 5, 10, 15… qualify; day 0 never does.
        /// </summary>
        private static bool IsDerbyDay(int day)
            => Every > 0 && day > 0 && day % Every == 0;

        internal static bool Running
        {
            get
            {
                // Fishing switched off stops even a forced derby.
                if (!Fishing.On || EnvMan.instance == null)
                {
                    return false;
                }
                int day = Day;
                // A forced day runs regardless of the clock; a scheduled day runs only in daylight
                // and not after an admin ended it today.
                return day == _forcedDay || (IsDerbyDay(day) && Daylight && day != _endedDay);
            }
        }

        /// <summary>
        /// The next day a derby runs on, later today until dusk.
        /// </summary>
        internal static int NextDay()
        {
            // -1 means no scheduled derby is coming.
            if (Every <= 0 || EnvMan.instance == null)
            {
                return -1;
            }
            int day = Day;
            // Today still counts while it is before dusk, even if it is still before the morning
            // start.
            if (IsDerbyDay(day) && EnvMan.instance.GetDayFraction() < 0.75f)
            {
                return day;
            }
            // Rounds up to the next multiple: with Every = 5 and day 7, 7/5 = 1, so (1+1)*5 = 10;
            // day 10 after dusk gives 15.
            return (day / Every + 1) * Every;
        }

        // Settled by the server only. Clients send their catches over the derby RPC and read the
        // ranking the server sends back, so all of them show the same table. The server clamps
        // the score before it is counted.
        private static readonly List<Entry> Board = new List<Entry>();
        /// <summary>
        /// Server side: the best entry per player ID for _keptDay, the source of every broadcast
        /// table.
        /// </summary>
        private static readonly Dictionary<long, Entry> Kept = new Dictionary<long, Entry>();
        /// <summary>
        /// Day and final flag of the last table a peer received, shown by Write.
        /// </summary>
        private static int _boardDay = -1;
        /// <summary>
        /// Day the server is settling; -1 before any catch of the session.
        /// </summary>
        private static int _keptDay = -1;
        private static bool _boardFinal;
        /// <summary>
        /// True when nothing is being settled, which lets ServerTick return at once; the first
        /// catch of a new day clears it.
        /// </summary>
        private static bool _closed = true;
        /// <summary>
        /// -1 means no forced derby; otherwise the day an admin forced on.
        /// </summary>
        private static int _forcedDay = -1;
        /// <summary>
        /// Scheduled day shut early by an admin, so Running stays false for the rest of it.
        /// </summary>
        private static int _endedDay = -1;
        /// <summary>
        /// Player ID last announced as leader, so the lead message only repeats on a change; 0
        /// means none.
        /// </summary>
        private static long _leader;
        /// <summary>
        /// Day whose final table has already paid prizes here, so a repeated final table pays
        /// nothing twice.
        /// </summary>
        private static int _prizedDay = -1;
        /// <summary>
        /// Time.time before which ServerTick does not check again.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Running as seen at the previous Tick, used to fire the start notice only on the
        /// false-to-true change.
        /// </summary>
        private static bool _was;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterCalls()
        {
            // Clears the previous session's tables, force and end markers, so nothing carries into
            // a new game.
            Board.Clear();
            Kept.Clear();
            _boardDay = -1;
            _keptDay = -1;
            _closed = true;
            _forcedDay = -1;
            _endedDay = -1;
            _leader = 0L;
            _was = false;
            // Without the routed RPC system the derby still runs locally but no catches or tables
            // travel.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(CatchCall, Heard);
                ZRoutedRpc.instance.Register<ZPackage>(BoardCall, BoardHeard);
                ZRoutedRpc.instance.Register<int>(ForceCall, ForceHeard);
                ZRoutedRpc.instance.Register<int>(AskCall, AskHeard);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The fishing derby could not talk to the server this session: "
                    + error.Message);
            }
        }

        /// <summary>
        /// Joining a live game, the client asks the server whether a derby is on today.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void AskOnJoin(ZNet __instance)
        {
            // Only a client asks; the server already holds the state.
            if (__instance == null || __instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                // Sent without a target peer, so it goes to the server; AskHeard answers only if a
                // derby is forced.
                ZRoutedRpc.instance.InvokeRoutedRPC(AskCall, AskState);
            }
            catch (Exception error)
            {
                Plugin.Detail("Fishing derby: could not ask the server about today's derby ("
                    + error.Message + ").");
            }
        }

        /// <summary>Sets today's derby on or off for everyone on the server.</summary>
        private static void Force(int day)
        {
            // Set locally first, since the broadcast may not reach the sender itself; -1 clears
            // the force.
            _forcedDay = day;
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, ForceCall, day);
            }
        }

        private static void ForceHeard(long sender, int day)
        {
            // Ignored unless ConfigSync.FromServer accepts the sender, so only the server's
            // forcing is copied.
            if (!ConfigSync.FromServer(sender))
            {
                return;
            }
            _forcedDay = day;
        }

        private static void AskHeard(long sender, int what)
        {
            // Only the server answers questions or acts on start and end requests.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (what == AskState)
            {
                // A joiner: tell it about a derby forced today.
                if (_forcedDay >= 0 && ZRoutedRpc.instance != null)
                {
                    // Reply goes to the asking peer only, not to everyone.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ForceCall, _forcedDay);
                }
                return;
            }
            // Only an admin panel peer that is itself allowed can open or shut the derby.
            if (!AdminPanel.IsAdmin(sender) || !AdminLock.PeerAllowed(AdminPanel.PeerHost(sender)))
            {
                Plugin.Detail("Fishing derby: refused a derby " + (what == AskStart ? "start" : "end")
                    + " from " + AdminPanel.PeerName(sender) + ", not a server admin.");
                return;
            }
            // A code other than start or end from an admin does nothing.
            if (what == AskStart)
            {
                StartToday();
            }
            else if (what == AskEnd)
            {
                EndToday();
            }
        }

        /// <summary>Starts the derby whatever day it is.</summary>
        private static void StartToday()
        {
            // Forcing today's number makes Running true whatever the clock or schedule says.
            Force(Day);
        }

        /// <summary>Shuts the derby today and clears the settling.</summary>
        private static void EndToday()
        {
            // Settling may already be closed, for example when no catch came in; then no final
            // table is sent.
            if (!_closed)
            {
                Close();
            }
            // Marks today ended so a scheduled derby does not restart after the force is cleared.
            _endedDay = Day;
            Force(-1);
        }

        /// <summary>
        /// The score a fish is worth. Size is what decides it, and most of it at that: a big common
        /// fish has to be able to beat a small valuable one. Rarity still counts, as a top-up.
        /// </summary>
        internal static int Score(FishCatch made)
        {
            // No fish or no kind scores 0, which Caught and Heard never reach because they check
            // Kind first.
            if (made?.Kind == null)
            {
                return 0;
            }
            // The size a fish of this kind and star level is measured against: each star past the
            // first adds 15%, and the 0.05 floor keeps the division below from blowing up.
            float best = Mathf.Max(0.05f, made.Kind.MaxKg * (1f + 0.15f * (made.Stars - 1)));
            int rarity = 0;
            switch (made.Kind.Rarity)
            {
                case FishRarity.Uncommon: rarity = 10; break;
                case FishRarity.Rare: rarity = 25; break;
                case FishRarity.Legendary: rarity = 50; break;
            }
            // Percent of that size plus the rarity bonus, held to 1–150; for MaxKg 10, 3 stars
            // (best 13) and a Rare 8 kg fish, 100*8/13 ≈ 61.5 rounds to 62, plus 25 gives 87.
            return Mathf.Clamp(Mathf.RoundToInt(100f * made.Kg / best) + rarity, 1, 150);
        }

        internal static void Caught(Player owner, FishCatch made)
        {
            // Catches outside a running derby are not sent at all.
            if (owner == null || made?.Kind == null || !Running || ZRoutedRpc.instance == null)
            {
                return;
            }
            int score = Score(made);
            ZPackage pkg = new ZPackage();
            // Write order is the wire format Heard reads back field by field; the two must change
            // together.
            pkg.Write(Day);
            pkg.Write(owner.GetPlayerID());
            pkg.Write(owner.GetPlayerName() ?? "");
            pkg.Write(made.Kind.Prefab);
            pkg.Write(made.Kg);
            pkg.Write(score);
            // The player sees their own score at once, before the server has ranked it.
            owner.Message(MessageHud.MessageType.TopLeft,
                Loc.T("fish_derby_points", score), 0, null);
            ZRoutedRpc.instance.InvokeRoutedRPC(CatchCall, pkg);
        }

        private static void Heard(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
            {
                return;
            }
            try
            {
                // Reads in the order Caught wrote; a short or malformed package throws and is
                // logged below.
                int day = pkg.ReadInt();
                Entry entry = new Entry
                {
                    Id = pkg.ReadLong(),
                    Name = pkg.ReadString(),
                    Prefab = pkg.ReadString(),
                    Kg = pkg.ReadSingle(),
                    Score = Mathf.Clamp(pkg.ReadInt(), 0, 150)
                };
                // Drops catches from another day, after the derby stopped, or naming a fish kind
                // FishingKinds does not know.
                if (!Running || day != Day || FishingKinds.Of(entry.Prefab) == null)
                {
                    return;
                }
                // The first catch of a new day starts a fresh table and reopens settling for
                // ServerTick.
                if (_keptDay != day)
                {
                    Kept.Clear();
                    _keptDay = day;
                    _closed = false;
                }
                // Keeps the held entry when it scores higher, or scores the same and weighs at
                // least as much, so a tie goes to the earlier catch.
                if (Kept.TryGetValue(entry.Id, out Entry held)
                    && (held.Score > entry.Score || (held.Score == entry.Score && held.Kg >= entry.Kg)))
                {
                    return;
                }
                Kept[entry.Id] = entry;
                // Every improvement is broadcast as a running, not final, table.
                Send(false);
            }
            catch (Exception error)
            {
                Plugin.Detail("Fishing derby: a catch could not be read (" + error.Message + ").");
            }
        }

        private static List<Entry> Sorted()
        {
            List<Entry> sorted = new List<Entry>(Kept.Values);
            // Highest score first; equal scores are ordered by weight, heaviest first.
            sorted.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : b.Kg.CompareTo(a.Kg));
            return sorted;
        }

        private static void Send(bool final)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            List<Entry> sorted = Sorted();
            // Only the top ten travel, so places below ten are never shown or paid.
            int count = Mathf.Min(Shown, sorted.Count);
            ZPackage board = new ZPackage();
            // Header is day, final flag, count, then count rows; BoardHeard reads the same order.
            board.Write(_keptDay);
            board.Write(final);
            board.Write(count);
            for (int index = 0; index < count; index++)
            {
                board.Write(sorted[index].Id);
                board.Write(sorted[index].Name ?? "");
                board.Write(sorted[index].Prefab ?? "");
                board.Write(sorted[index].Kg);
                board.Write(sorted[index].Score);
            }
            // Target 0 is the broadcast address also used by Force, so every peer gets the table.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BoardCall, board);
        }

        private static void BoardHeard(long sender, ZPackage pkg)
        {
            if (pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            try
            {
                int day = pkg.ReadInt();
                bool final = pkg.ReadBool();
                // The count is held to 0–Shown, so a bad value cannot make the loop read dozens of
                // rows.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, Shown);
                // The local table is replaced whole, never merged.
                Board.Clear();
                for (int index = 0; index < count; index++)
                {
                    Board.Add(new Entry
                    {
                        Id = pkg.ReadLong(),
                        Name = pkg.ReadString(),
                        Prefab = pkg.ReadString(),
                        Kg = pkg.ReadSingle(),
                        Score = pkg.ReadInt()
                    });
                }
                _boardDay = day;
                _boardFinal = final;
                FishingRecords.Version++;

                Player me = Player.m_localPlayer;
                // The table is stored even when no local player is present; only the messages and
                // prizes need one.
                if (me == null || !Fishing.On || Board.Count == 0)
                {
                    return;
                }
                Entry first = Board[0];
                if (!final)
                {
                    // A running table announces only a change of leader, not every improvement.
                    if (first.Id != _leader)
                    {
                        _leader = first.Id;
                        me.Message(MessageHud.MessageType.TopLeft,
                            Loc.T("fish_derby_lead", first.Name, FishName(first.Prefab), Kg(first.Kg), first.Score));
                    }
                    return;
                }
                // Prizes for a day are paid only once, even if a final table for it arrives again.
                if (_prizedDay == day)
                {
                    return;
                }
                _prizedDay = day;
                // Clears the leader so the next derby's first table announces its leader again.
                _leader = 0L;
                me.Message(MessageHud.MessageType.Center,
                    Loc.T("fish_derby_over", first.Name, FishName(first.Prefab), Kg(first.Kg)));

                // Named once the day is over, never handed out piece by piece while it runs.
                long mine = me.GetPlayerID();
                // Rows past the prize places (fourth to tenth) get the small participation
                // payment, and only with rewards on.
                if (Fishing.RewardsOn)
                {
                    for (int index = Prizes.Length; index < Board.Count; index++)
                    {
                        if (Board[index].Id != mine)
                        {
                            continue;
                        }
                        FishingItems.Give(me, "Coins", Joined);
                        me.Message(MessageHud.MessageType.TopLeft,
                            Loc.T("fish_derby_joined", Joined));
                        break;
                    }
                }
                // Each peer pays only its own player, found by matching its player ID against the
                // top rows.
                for (int index = 0; index < Mathf.Min(Prizes.Length, Board.Count); index++)
                {
                    if (Board[index].Id != mine)
                    {
                        continue;
                    }
                    FishingItems.Give(me, "Coins", Prizes[index]);
                    me.Message(MessageHud.MessageType.TopLeft,
                        Loc.T("fish_derby_prize", index + 1, Prizes[index]));
                    // Only first place counts as a win, stored as invariant text in the
                    // character's custom data.
                    if (index == 0 && me.m_customData != null)
                    {
                        me.m_customData[WinsKey] = (Wins(me) + 1)
                            .ToString(CultureInfo.InvariantCulture);
                    }
                    Fishing.Sound("sfx_achievement_unlocked", me.transform.position, 0.7f);
                    break;
                }
            }
            catch (Exception error)
            {
                Plugin.Detail("Fishing derby: the board could not be read (" + error.Message + ").");
            }
        }

        /// <summary>Derbies won on this character.</summary>
        internal static int Wins(Player player)
        {
            // No player, no custom data or no stored value means zero wins; an unparsable value
            // also gives zero.
            if (player?.m_customData == null
                || !player.m_customData.TryGetValue(WinsKey, out string value))
            {
                return 0;
            }
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wins)
                ? wins : 0;
        }

        private static string FishName(string prefab)
            => FishingKinds.Name(FishingKinds.Of(prefab));

        /// <summary>
        /// Two decimals under 10 kg, one from there up: 3.456 gives "3.46", 12.34 gives "12.3".
        /// </summary>
        private static string Kg(float kg)
            => kg.ToString(kg < 10f ? "0.00" : "0.0", CultureInfo.InvariantCulture);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void ServerTick(ZNet __instance)
        {
            // Returns at once while nothing is being settled, and otherwise checks only every two
            // seconds.
            if (__instance == null || _closed || Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + 2f;
            try
            {
                // Clients never close a derby; _keptDay below 0 means no catch has opened one this
                // session.
                if (!__instance.IsServer() || _keptDay < 0 || EnvMan.instance == null)
                {
                    return;
                }
                // A forced derby ignores the clock.
                bool forced = _keptDay == _forcedDay;
                // Closes when the game day has moved on, when a scheduled derby has left daylight,
                // or when fishing was switched off.
                if (Day != _keptDay || (!forced && !Daylight) || !Fishing.On)
                {
                    Close();
                }
            }
            catch (Exception error)
            {
                // A failure marks settling closed so the check does not repeat every two seconds,
                // though no final table goes out.
                _closed = true;
                Plugin.Detail("Fishing derby: the day could not be closed (" + error.Message + ").");
            }
        }

        private static void Close()
        {
            _closed = true;
            // A force that belonged to the day being settled is lifted for everyone.
            if (_forcedDay == _keptDay)
            {
                Force(-1);
            }
            // With no catches there is no final table, so nobody is paid.
            if (Kept.Count > 0)
            {
                Send(true);
            }
        }

        /// <summary>Runs once a second on the local player, for the start notice.</summary>
        internal static void Tick(Player player)
        {
            bool running = Running;
            // Fires only when Running turns true; _was is reset at Game.Start, so a derby already
            // on when the session starts still shows the notice.
            if (running && !_was)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("fish_derby_start"));
            }
            _was = running;
        }

        /// <summary>
        /// "start" starts the derby today, "end" shuts it and names the winners; anything else
        /// writes the status. A client asks the server, which is the only place the table is
        /// settled. Startable even while Every is 0, so a server can run without scheduled derbies.
        /// </summary>
        internal static void Command(string word, Action<string> print)
        {
            if (word != "start" && word != "end")
            {
                Write(print);
                return;
            }
            bool start = word == "start";
            // On the server, or with no ZNet at all, the change is made directly.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                if (start)
                {
                    StartToday();
                }
                else
                {
                    EndToday();
                }
            }
            else if (ZRoutedRpc.instance != null && AdminPanel.LocalAdmin()
                && AdminLock.LocalAllowed())
            {
                // A client admin only sends the request; the confirmation printed below means it
                // was sent, not that the server accepted it.
                ZRoutedRpc.instance.InvokeRoutedRPC(AskCall, start ? AskStart : AskEnd);
            }
            else
            {
                // Without the rights to ask, nothing is sent and no confirmation is printed.
                print(Loc.T("fish_cmd_derby_host"));
                return;
            }
            print(Loc.T(start ? "fish_cmd_derby_start" : "fish_cmd_derby_end"));
        }

        /// <summary>Writes the derby status and, if there is one, the table, line by line.</summary>
        internal static void Write(Action<string> line)
        {
            // A derby can be set off any time the day allows one, so the message covers both the
            // every-N-days setting and a derby set on by force.
            if (Every <= 0 && _forcedDay < 0)
            {
                // No schedule and no force: only the off message is written.
                line(Loc.T("fish_derby_off"));
                return;
            }
            // NextDay can be -1 here when only a force is set and it is not for today.
            line(Running ? Loc.T("fish_derby_today")
                         : Loc.T("fish_derby_next", NextDay()));
            if (Board.Count > 0)
            {
                // The table shown is the last one received, marked as final or still running, with
                // its day.
                line(Loc.T(_boardFinal ? "fish_derby_board_last" : "fish_derby_board", _boardDay));
                // Prints at most five of the up to ten rows received.
                for (int index = 0; index < Mathf.Min(5, Board.Count); index++)
                {
                    Entry entry = Board[index];
                    line(Loc.T("fish_derby_row", index + 1, entry.Name, FishName(entry.Prefab),
                        Kg(entry.Kg), entry.Score));
                }
            }
            // Wins handles a missing local player by returning 0, so nothing is printed then.
            int wins = Wins(Player.m_localPlayer);
            if (wins > 0)
            {
                line(Loc.T("fish_derby_wins", wins));
            }
        }

        /// <summary>
        /// One table row; the fields mirror the wire order of Caught and Send.
        /// </summary>
        private sealed class Entry
        {
            internal long Id;
            internal string Name;
            internal string Prefab;
            internal float Kg;
            internal int Score;
        }
    }
}
