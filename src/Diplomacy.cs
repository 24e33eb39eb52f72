using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Standing with each faction beyond fame: trade, pacts, alliances, tribute
    // and war. The server keeps the record for each character and tells every
    // player where they stand with each faction; a player's peace and war masks
    // are also written into their own ZDO, so any machine can read them.
    internal static class Diplomacy
    {
        internal const string AskRpc = "CysaRa_DiploAsk";
        internal const string StateRpc = "CysaRa_DiploState";
        internal const string ActRpc = "CysaRa_DiploAct";
        internal const string ResultRpc = "CysaRa_DiploResult";

        // The two ZDO keys a player's own peace and war with each faction are
        // written under, so any machine can read them off the player.
        internal const string PeaceKey = "MP_DiploPeace";
        internal const string WarKey = "MP_DiploWar";

        // What kind of answer a reply is.
        internal const int KindInfo = 0;
        internal const int KindAccepted = 1;
        internal const int KindRefused = 2;
        internal const int KindBroken = 3;
        internal const int KindWar = 4;
        internal const int KindEnded = 5;

        // The version of every message sent here.
        private const int Wire = 1;

        internal static Synced<bool> Enabled;
        private static string _path;
        private static World _loadedFor;
        private static bool _dirty;
        private static float _nextSave;
        private static float _nextSync;
        private static float _nextRefresh;
        private static float _nextRest;
        private static float _firstAsk;
        private static int _lastDay = -1;

        private const float SyncEvery = 10f;
        private const float SaveEvery = 30f;
        private const float RefreshEvery = 2f;
        private const float RestEvery = 5f;

        // How near the seat of an allied faction a player has to be for its
        // protection to rest them.
        private const float RestReach = 45f;

        // How long after arriving the mod asks what it may do, so the server has
        // long enough to have read the record out of its save.
        private const float FirstAskDelay = 8f;

        // Each character's bonds with every faction, indexed by faction.
        private static readonly Dictionary<string, DiplomacyMath.Bond[]> Bonds =
            new Dictionary<string, DiplomacyMath.Bond[]>(StringComparer.Ordinal);

        // When each peer last asked and acted, to keep a flood of messages off
        // the server.
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> Acted = new Dictionary<long, float>();

        // Every player's masks, keyed by the player's instance id. Re-read from
        // their ZDO on the refresh cadence rather than when the record changes,
        // because a treaty can lapse of its own accord at midnight, with no
        // message sent.
        private static readonly Dictionary<int, int> PeaceSeen = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> WarSeen = new Dictionary<int, int>();

        private static readonly List<Seen> Known = new List<Seen>();

        private static readonly List<int> ScratchCodes = new List<int>();
        private static readonly List<int> ScratchValues = new List<int>();

        // Whether diplomacy runs: its own switch, NPC factions and faction fame
        // all have to be on.
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value; }
        }

        // Why diplomacy is off, in words a player will understand, or empty when
        // it is on. Three different things are off here under one name, so saying
        // all three is the difference between a setting somebody set somewhere
        // and a mod that will never work on their server.
        internal static string OffText()
        {
            bool remote = ConfigSync.RemoteSession;
            if (Enabled == null || !Enabled.Value)
            {
                if (!remote)
                {
                    return Loc.T("diplo_off_own");
                }
                if (Enabled == null || Enabled.IsServerControlled)
                {
                    return Loc.T("diplo_off_server");
                }
                return Loc.T("diplo_off_unheard");
            }

            bool a = Factions.On;
            bool f = Factions.FameEnabled != null && Factions.FameEnabled.Value;
            if (!a && !f)
            {
                return Loc.T(remote ? "diplo_off_needs_two" : "diplo_off_own_needs_two",
                    "NPC factions", "Faction fame");
            }
            return Loc.T(remote ? "diplo_off_needs_one" : "diplo_off_own_needs_one",
                a ? "Faction fame" : "NPC factions");
        }

        // Bumped when what is known about diplomacy changes, so an open window
        // redraws rather than has to poll.
        internal static int Version { get; private set; }

        // Whether the mod has heard from its server at all this session. Without
        // that, the window has nothing to show and must say so, because every
        // number in it is a guess.
        internal static bool Heard { get; private set; }
        internal static int Today { get; private set; }
        internal static int MyFame { get; private set; }
        internal static int MyOath { get; private set; }

        // Which factions this player is allied with, as the server last said,
        // for the rest near their seats.
        internal static int AllyMask { get; private set; }

        internal static List<Seen> Sides
        {
            get { return Known; }
        }

        internal static void Reset()
        {
            Flush();
            Bonds.Clear();
            Asked.Clear();
            Acted.Clear();
            PeaceSeen.Clear();
            WarSeen.Clear();
            Known.Clear();
            _path = null;
            _loadedFor = null;
            _dirty = false;
            _nextSave = 0f;
            _nextSync = 0f;
            _nextRefresh = 0f;
            _nextRest = 0f;
            _firstAsk = 0f;
            _lastDay = -1;
            Heard = false;
            AllyMask = 0;
            Version++;
        }

        internal static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            try
            {
                rpc.Register<ZPackage>(AskRpc, OnAsk);
                rpc.Register<ZPackage>(StateRpc, OnState);
                rpc.Register<ZPackage>(ActRpc, OnAct);
                rpc.Register<ZPackage>(ResultRpc, OnResult);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Faction diplomacy could not set up its messages this session, so the window stays empty: " + e.Message);
            }
        }

        private static bool Server
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        // Whether bargaining with this faction is sound at all.
        internal static bool Talks(int faction)
        {
            return FactionBook.Valid(faction) && FactionBook.Active(faction) && faction != 2;
        }

        private static DiplomacyMath.Bond BondOf(string key, int faction, bool make)
        {
            if (string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return null;
            }
            EnsureLoaded();
            DiplomacyMath.Bond[] pair;
            if (!Bonds.TryGetValue(key, out pair))
            {
                if (!make)
                {
                    return null;
                }
                pair = new DiplomacyMath.Bond[6];
                Bonds[key] = pair;
            }
            DiplomacyMath.Bond bond = pair[faction];
            if (bond == null && make)
            {
                bond = new DiplomacyMath.Bond();
                pair[faction] = bond;
            }
            return bond;
        }

        internal static bool PeaceFor(string key, int faction)
        {
            if (!On || string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return false;
            }
            EnsureLoaded();
            DiplomacyMath.Bond[] pair;
            return Bonds.TryGetValue(key, out pair) && DiplomacyMath.Peace(pair[faction], VillageLife.Today());
        }

        internal static bool AlliedFor(string key, int faction)
        {
            if (!On || string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return false;
            }
            EnsureLoaded();
            DiplomacyMath.Bond[] pair;
            return Bonds.TryGetValue(key, out pair) && DiplomacyMath.Allied(pair[faction], VillageLife.Today());
        }

        // What trading with a clan costs and brings, as fractions shifted by any
        // standing with it. Called from the judge, which must only ask once the
        // amount it quotes has been fixed, or the price quoted and the price
        // charged will not be the same.
        internal static void TradeTerms(long uid, int clan, ref float buy, ref float sell)
        {
            if (!On || !FactionBook.Valid(clan))
            {
                return;
            }
            string key = Fame.KeyOf(uid);
            EnsureLoaded();
            DiplomacyMath.Bond[] pair;
            if (string.IsNullOrEmpty(key) || !Bonds.TryGetValue(key, out pair))
            {
                return;
            }
            int today = VillageLife.Today();
            buy -= DiplomacyMath.BuyScale(pair[clan], today);
            sell += DiplomacyMath.SellScale(pair[clan], today);
        }

        // Whether a faction welcomes a player into its halls right now, which
        // serves both the fellows' greeting and the doors holding shut.
        internal static bool Welcomes(long uid, int clan)
        {
            return AlliedFor(Fame.KeyOf(uid), clan);
        }

        // Notes something a player said or did, for how a faction will deal with
        // them later, one reason a time.
        internal static void Ledger(string key, int faction, int reason, int delta)
        {
            if (!On || delta == 0 || reason <= 0 || reason >= 8
                || !FactionBook.Valid(faction) || !Server)
            {
                return;
            }
            DiplomacyMath.Bond bond = BondOf(key, faction, true);
            if (bond == null)
            {
                return;
            }
            bond.Ledger[reason] = Mathf.Clamp(bond.Ledger[reason] + delta, -999, 999);
            _dirty = true;
        }

        // ---------------------------------------------------------------- war

        // A player with a treaty or trade with a faction killed one of its
        // people: every treaty with it ends, it counts as broken, the faction
        // is at war with them for a few days and their standing drops.
        internal static void Attacked(string key, int faction)
        {
            if (!On || !Server || string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return;
            }
            EnsureLoaded();
            DiplomacyMath.Bond[] pair;
            DiplomacyMath.Bond bond;
            if (!Bonds.TryGetValue(key, out pair) || (bond = pair[faction]) == null)
            {
                return;
            }
            int today = VillageLife.Today();
            if (!DiplomacyMath.Peace(bond, today) && !DiplomacyMath.Trading(bond, today))
            {
                return;
            }

            EndTreaties(bond, today);
            bond.Broken++;
            bond.WarUntil = today + 3 - 1;
            Award(key, faction, -25);
            _dirty = true;

            long peer = PeerOfKey(key);
            Plugin.Log.LogInfo("A player with a treaty killed one of the " + FactionBook.Name(faction)
                + ", so the treaty is broken and they are at war with that player until day " + bond.WarUntil + ".");
            if (peer != 0)
            {
                Answer(peer, faction, KindWar, "diplo_betrayed", 0, 0,
                    "%" + faction.ToString(CultureInfo.InvariantCulture),
                    (-25).ToString(CultureInfo.InvariantCulture));
                SendState(peer);
            }
        }

        // A player swore an oath to a faction, which ends any war it had with
        // them.
        internal static void Sworn(string key, int faction, long peer)
        {
            if (!On || !Server || string.IsNullOrEmpty(key) || !FactionBook.Valid(faction))
            {
                return;
            }
            EnsureLoaded();
            DiplomacyMath.Bond[] pair;
            DiplomacyMath.Bond bond;
            if (!Bonds.TryGetValue(key, out pair) || (bond = pair[faction]) == null)
            {
                return;
            }
            int today = VillageLife.Today();
            if (!DiplomacyMath.AtWar(bond, today))
            {
                return;
            }
            bond.WarUntil = today - 1;
            _dirty = true;

            Plugin.Log.LogInfo("A player swore an oath to the " + FactionBook.Name(faction)
                + " while at war with them, so that war is over.");
            if (peer != 0)
            {
                SendState(peer);
            }
        }

        // A breach ends every treaty at once, and undoes nothing already done.
        private static void EndTreaties(DiplomacyMath.Bond bond, int today)
        {
            if (DiplomacyMath.Active(bond.TradeUntil, today))
            {
                bond.TradeUntil = today - 1;
            }
            if (DiplomacyMath.Active(bond.PactUntil, today))
            {
                bond.PactUntil = today - 1;
            }
            if (DiplomacyMath.Active(bond.AllyUntil, today))
            {
                bond.AllyUntil = today - 1;
            }
        }

        private static void Award(string key, int faction, int points)
        {
            Fame.AwardStanding(key, faction, points, 6);
        }

        // The peer a character is on right now, or 0 when it is nobody here.
        private static long PeerOfKey(string key)
        {
            if (ZNet.instance == null || string.IsNullOrEmpty(key))
            {
                return 0L;
            }
            if (!ZNet.instance.IsDedicated() && Fame.KeyOf(ZNet.instance.LocalPlayerCharacterID) == key)
            {
                return ZNet.GetUID();
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && !peer.m_characterID.IsNone()
                    && Fame.KeyOf(peer.m_characterID) == key)
                {
                    return peer.m_uid;
                }
            }
            return 0L;
        }

        private static void Masks(string key, int today, out int peace, out int war)
        {
            peace = 0;
            war = 0;
            DiplomacyMath.Bond[] pair;
            if (!On || string.IsNullOrEmpty(key) || !Bonds.TryGetValue(key, out pair))
            {
                return;
            }
            for (int f = 1; f < 6; f++)
            {
                if (DiplomacyMath.Peace(pair[f], today))
                {
                    peace |= 1 << f;
                }
                if (DiplomacyMath.AtWar(pair[f], today))
                {
                    war |= 1 << f;
                }
            }
        }

        // ------------------------------------------------------------ raiders

        // The network view of a character, for reading its ZDO.
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");

        // Whether a character is one a band raised, rather than a wolf or a
        // deer. Players are not, whatever their zone may say.
        internal static bool IsRaider(Character character)
        {
            if (character == null || character is Player || ViewOf == null)
            {
                return false;
            }
            ZNetView view = ViewOf(character);
            return view != null && view.IsValid() && SiegeWatch.IsRaider(view.GetZDO());
        }

        // Whether a player is at peace with a faction, as of the last refresh.
        internal static bool PeaceWith(Player player, int faction)
        {
            int have;
            return player != null && FactionBook.Valid(faction)
                && PeaceSeen.TryGetValue(player.GetInstanceID(), out have)
                && (have & (1 << faction)) != 0;
        }

        // Whether a player is at open war with a faction, as of the last refresh.
        internal static bool WarWith(Player player, int faction)
        {
            int have;
            return player != null && FactionBook.Valid(faction)
                && WarSeen.TryGetValue(player.GetInstanceID(), out have)
                && (have & (1 << faction)) != 0;
        }

        // ------------------------------------------------------------------ wire

        internal static void ServerTick()
        {
            if (!Server)
            {
                return;
            }
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + SaveEvery;
                Flush();
            }
            // A dedicated server has no local player to re-read the masks for
            // it, so it does so on its own clock.
            if (ZNet.instance.IsDedicated() && On && Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + RefreshEvery;
                Refresh();
            }
            if (Time.time < _nextSync)
            {
                return;
            }
            _nextSync = Time.time + SyncEvery;

            if (!On || ZDOMan.instance == null)
            {
                return;
            }
            EnsureLoaded();
            int today = VillageLife.Today();
            if (_lastDay != today)
            {
                if (_lastDay >= 0)
                {
                    Dawn(_lastDay, today);
                }
                _lastDay = today;
            }
            if (!ZNet.instance.IsDedicated())
            {
                Check(ZNet.GetUID(), ZNet.instance.LocalPlayerCharacterID, today);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    Check(peer.m_uid, peer.m_characterID, today);
                }
            }
        }

        // Pushes one player's masks only when they changed, which is what keeps
        // this from becoming a stream of identical messages.
        private static void Check(long uid, ZDOID character, int today)
        {
            if (character.IsNone())
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(character);
            string key = Fame.KeyOf(character);
            if (zdo == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            int peace, war;
            Masks(key, today, out peace, out war);
            if (zdo.GetInt(PeaceKey, 0) != peace || zdo.GetInt(WarKey, 0) != war)
            {
                Answer(uid, 0, KindInfo, "", 0, 0);
            }
        }

        // A new day: drops bonds with nothing left in them and tells each player
        // online which of their treaties ran out.
        private static void Dawn(int was, int today)
        {
            List<string> finished = new List<string>();
            foreach (KeyValuePair<string, DiplomacyMath.Bond[]> pair in Bonds)
            {
                bool any = false;
                long peer = -1;
                for (int f = 1; f < 6; f++)
                {
                    DiplomacyMath.Bond bond = pair.Value[f];
                    if (bond == null)
                    {
                        continue;
                    }
                    if (!DiplomacyMath.Worth(bond, today))
                    {
                        pair.Value[f] = null;
                        _dirty = true;
                        continue;
                    }
                    any = true;

                    string ended = Ended(bond, was, today);
                    if (ended != null)
                    {
                        if (peer < 0)
                        {
                            peer = PeerOfKey(pair.Key);
                        }
                        if (peer != 0)
                        {
                            Answer(peer, f, KindEnded, ended, 0, 0,
                                "%" + f.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
                if (!any)
                {
                    finished.Add(pair.Key);
                }
            }
            foreach (string key in finished)
            {
                Bonds.Remove(key);
                _dirty = true;
            }
        }

        private static string Ended(DiplomacyMath.Bond bond, int was, int today)
        {
            bool Over(int until)
            {
                return until >= was && until < today;
            }
            if (Over(bond.WarUntil)) return "diplo_ended_war";
            if (Over(bond.AllyUntil)) return "diplo_ended_alliance";
            if (Over(bond.PactUntil)) return "diplo_ended_pact";
            if (Over(bond.TradeUntil)) return "diplo_ended_trade";
            return null;
        }

        // -------------------------------------------------------------- stocktake

        private sealed class Land
        {
            public int Villages;
            public int Levels;
            public int Pressed;
            public bool Seat;
            public Vector3 SeatAt;
            public float Power;
        }

        private static Land[] Survey(out float strongest)
        {
            Land[] lands = new Land[6];
            for (int f = 0; f < lands.Length; f++)
            {
                lands[f] = new Land();
            }
            foreach (VillageLife.Place place in VillageLife.List)
            {
                if (place.Start || VillageSite.Sunk(place.Centre))
                {
                    continue;
                }
                int clan = VillageLife.ClanOf(place);
                if (!FactionBook.Valid(clan))
                {
                    continue;
                }
                Land land = lands[clan];
                land.Villages++;
                land.Levels += VillageLife.LevelOf(place);
                if (FactionWar.On && FactionBook.Valid(place.ThreatBy) && FactionBook.Active(place.ThreatBy))
                {
                    land.Pressed++;
                }
            }

            strongest = 0f;
            for (int f = 1; f < 6; f++)
            {
                Land land = lands[f];
                VillageLife.Place seat = FactionWar.On ? VillageLife.ByKeyOf(VillageLife.Capitals[f]) : null;
                if (seat != null && VillageLife.ClanOf(seat) == f)
                {
                    land.Seat = true;
                    land.SeatAt = seat.Centre;
                }
                land.Power = DiplomacyMath.Power(land.Villages, land.Levels, land.Seat);
                if (FactionBook.Active(f))
                {
                    strongest = Mathf.Max(strongest, land.Power);
                }
            }
            return lands;
        }

        private static DiplomacyMath.Situation Situation(string key, int faction, Land[] lands, float strongest, int today)
        {
            DiplomacyMath.Bond bond = BondOf(key, faction, false);
            int rivals = Oaths.RecordOf(key);
            DiplomacyMath.Situation situation = new DiplomacyMath.Situation
            {
                Standing = Fame.Standing(key, faction),
                Fame = Fame.Points(key),
                Pressed = lands[faction].Pressed,
                Share = DiplomacyMath.Share(lands[faction].Power, strongest),
                Sworn = rivals == faction,
                SwornFoe = FactionBook.Valid(rivals) && rivals != faction && FactionBook.AtWar(rivals, faction),
                Broken = bond != null ? bond.Broken : 0
            };
            // The faction's envy of what the player holds, when it can be seen.
            int grow, hoard;
            if (SiegeScale.EnvyView(key, faction, out grow, out hoard))
            {
                situation.Envy = DiplomacyMath.EnvyPart(grow, hoard);
            }
            // The share of the raids on the player this faction made, as a
            // fraction.
            int raids = SiegeScale.RaidShare(key, faction);
            if (raids > 0)
            {
                situation.Raids = raids / 100f;
            }
            DiplomacyMath.Bond[] pair;
            if (Bonds.TryGetValue(key, out pair))
            {
                for (int f = 1; f < 6; f++)
                {
                    if (f == faction || !FactionBook.Active(f) || !FactionBook.AtWar(f, faction))
                    {
                        continue;
                    }
                    if (DiplomacyMath.Allied(pair[f], today))
                    {
                        situation.FoeAlliances++;
                    }
                    else if (DiplomacyMath.Peace(pair[f], today))
                    {
                        situation.FoePacts++;
                    }
                }
            }
            return situation;
        }

        // -------------------------------------------------------------- messages

        internal static void Ask()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                OnAsk(ZNet.GetUID(), new ZPackage());
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, new ZPackage());
            }
        }

        private static void OnAsk(long sender, ZPackage package)
        {
            if (!Server)
            {
                return;
            }
            float last;
            if (sender != ZNet.GetUID() && Asked.TryGetValue(sender, out last) && Time.time - last < 1f)
            {
                return;
            }
            Asked[sender] = Time.time;
            SendState(sender);
        }

        private static void SendState(long uid)
        {
            ZPackage package = new ZPackage();
            package.Write(Wire);
            string key = Fame.KeyOf(uid);
            bool any = On && !string.IsNullOrEmpty(key);
            package.Write(any);
            if (any)
            {
                EnsureLoaded();
                WriteState(package, key);
            }

            if (uid == ZNet.GetUID())
            {
                OnState(uid, new ZPackage(package.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, StateRpc, package);
            }
        }

        private static void WriteState(ZPackage answer, string key)
        {
            int today = VillageLife.Today();
            float strongest;
            Land[] lands = Survey(out strongest);

            answer.Write(today);
            answer.Write(Fame.Points(key));
            answer.Write(Oaths.RecordOf(key));
            int peace, war;
            Masks(key, today, out peace, out war);
            answer.Write(peace);
            answer.Write(war);

            // Only the active factions are sent; the allied mask covers them all.
            int allied = 0;
            List<int> tribes = new List<int>();
            for (int f = 1; f < 6; f++)
            {
                if (FactionBook.Active(f))
                {
                    tribes.Add(f);
                }
                if (AlliedFor(key, f))
                {
                    allied |= 1 << f;
                }
            }
            answer.Write(allied);
            answer.Write(tribes.Count);
            foreach (int f in tribes)
            {
                Land land = lands[f];
                DiplomacyMath.Bond bond = BondOf(key, f, false) ?? new DiplomacyMath.Bond();
                answer.Write(f);
                answer.Write(Talks(f));
                answer.Write(Fame.Standing(key, f));
                for (int r = 0; r < 8; r++)
                {
                    answer.Write(bond.Ledger[r]);
                }
                bool envy;
                int gone, hoard;
                envy = SiegeScale.EnvyView(key, f, out gone, out hoard);
                answer.Write(envy ? hoard : -1);
                answer.Write(gone);
                answer.Write(SiegeScale.RaidShare(key, f));
                answer.Write(land.Villages);
                answer.Write(land.Levels);
                answer.Write(land.Pressed);
                answer.Write(land.Seat);
                answer.Write(land.Seat ? FactionWarMath.Seats[f] : "");
                answer.Write(land.SeatAt);
                answer.Write(bond.TradeUntil);
                answer.Write(bond.PactUntil);
                answer.Write(bond.AllyUntil);
                answer.Write(bond.WarUntil);
                answer.Write(Talks(f) ? SiegeScale.TributesLeft(key, f) : 0);
                answer.Write(bond.Broken);
                for (int a = 0; a < 8; a++)
                {
                    answer.Write(bond.Ready[a]);
                }

                // What they would accept is computed here, where the record and
                // the factions' own strength both live, so the window and the
                // server can never read the same action two different ways.
                DiplomacyMath.Situation situation = Situation(key, f, lands, strongest, today);
                for (int a = 0; a < 8; a++)
                {
                    if (!DiplomacyMath.Proposal(a))
                    {
                        continue;
                    }
                    // What speaks for and against the ask goes with it, so the
                    // window can say why.
                    int will = DiplomacyMath.Willingness(a, situation, ScratchCodes, ScratchValues);
                    answer.Write(will);
                    answer.Write(ScratchCodes.Count);
                    for (int i = 0; i < ScratchCodes.Count; i++)
                    {
                        answer.Write(ScratchCodes[i]);
                        answer.Write(ScratchValues[i]);
                    }
                }
            }
        }

        private static void OnState(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }

            List<Seen> from = new List<Seen>();
            int today, fame, rival, peace, war, allied;
            try
            {
                if (package.ReadInt() != Wire)
                {
                    return;
                }
                if (!package.ReadBool())
                {
                    Known.Clear();
                    Heard = true;
                    AllyMask = 0;
                    Version++;
                    return;
                }

                today = package.ReadInt();
                fame = package.ReadInt();
                rival = package.ReadInt();
                peace = package.ReadInt();
                war = package.ReadInt();
                allied = package.ReadInt();

                int n = Mathf.Clamp(package.ReadInt(), 0, 6);
                for (int i = 0; i < n; i++)
                {
                    Seen seen = new Seen
                    {
                        Id = package.ReadInt(),
                        Talks = package.ReadBool(),
                        Standing = package.ReadInt()
                    };
                    for (int r = 0; r < 8; r++)
                    {
                        seen.Ledger[r] = package.ReadInt();
                    }
                    seen.EnvyLine = package.ReadInt();
                    seen.Hoard = package.ReadInt();
                    seen.Raids = package.ReadInt();
                    seen.Villages = package.ReadInt();
                    seen.Levels = package.ReadInt();
                    seen.Pressed = package.ReadInt();
                    seen.Seat = package.ReadBool();
                    seen.SeatName = package.ReadString() ?? "";
                    seen.SeatAt = package.ReadVector3();
                    seen.TradeUntil = package.ReadInt();
                    seen.PactUntil = package.ReadInt();
                    seen.AllyUntil = package.ReadInt();
                    seen.WarUntil = package.ReadInt();
                    seen.GiftsLeft = package.ReadInt();
                    seen.Broken = package.ReadInt();
                    for (int a = 0; a < 8; a++)
                    {
                        seen.Ready[a] = package.ReadInt();
                    }
                    for (int a = 0; a < 8; a++)
                    {
                        if (!DiplomacyMath.Proposal(a))
                        {
                            seen.Will[a] = 100;
                            continue;
                        }
                        seen.Will[a] = Mathf.Clamp(package.ReadInt(), -100, 100);
                        int want = Mathf.Clamp(package.ReadInt(), 0, 16);
                        for (int w = 0; w < want; w++)
                        {
                            seen.Codes[a].Add(package.ReadInt());
                            seen.Values[a].Add(package.ReadInt());
                        }
                    }

                    if (FactionBook.Valid(seen.Id))
                    {
                        from.Add(seen);
                    }
                }
            }
            catch (Exception)
            {
                // A payload this version cannot read leaves what is known as it was.
                return;
            }

            Known.Clear();
            Known.AddRange(from);
            Today = today;
            MyFame = fame;
            MyOath = FactionBook.Valid(rival) ? rival : 0;
            AllyMask = allied;
            Heard = true;
            Version++;

            // Written into the player's own ZDO, so other machines can read them
            // off the player. Only from the player's own machine, because only
            // that copy is this player's.
            WriteMasks(peace, war);
        }

        private static void WriteMasks(int peace, int war)
        {
            Player local = Player.m_localPlayer;
            ZNetView nview = local != null ? local.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo.GetInt(PeaceKey, 0) != peace)
            {
                zdo.Set(PeaceKey, peace);
            }
            if (zdo.GetInt(WarKey, 0) != war)
            {
                zdo.Set(WarKey, war);
            }
            _nextRefresh = 0f;
        }

        // What the server last said about one faction, for the window.
        internal sealed class Seen
        {
            public int Id;
            public bool Talks;
            public int Standing;
            public int Hoard;
            public int Villages;
            public int Levels;
            public int Pressed;
            public bool Seat;
            public Vector3 SeatAt;
            public int GiftsLeft;
            public int Broken;
            public readonly int[] Ledger = new int[8];
            public int EnvyLine = -1;
            public int Raids = -1;
            public string SeatName = "";
            public int TradeUntil = -1;
            public int PactUntil = -1;
            public int AllyUntil = -1;
            public int WarUntil = -1;
            public readonly int[] Ready = new int[8];
            public readonly int[] Will = new int[8];
            public readonly List<int>[] Codes = new List<int>[8];
            public readonly List<int>[] Values = new List<int>[8];

            public Seen()
            {
                for (int a = 0; a < 8; a++)
                {
                    Codes[a] = new List<int>();
                    Values[a] = new List<int>();
                }
            }
        }

        internal static Seen Of(int faction)
        {
            foreach (Seen seen in Known)
            {
                if (seen.Id == faction)
                {
                    return seen;
                }
            }
            return null;
        }

        internal static int Coins(Player player)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (player == null || drop?.m_itemData?.m_shared == null)
            {
                return 0;
            }
            return player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, -1, true);
        }

        // Asks the server for an action on the (faction, action, target) triple.
        // What it will accept is the server's to say, not this file's.
        //
        //	action: 0 trade, 1 pact, 2 alliance, 3 give coin, 4 demand tribute,
        //	        5 ask help, 6 declare war, 7 break what you have.
        //	target: the faction fighting him, for asking help, which is the one
        //	        action here that concerns a third people.
        internal static void Act(int faction, int action, int target = 0)
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZNet.instance == null)
            {
                return;
            }
            int cost = DiplomacyMath.Cost(action);
            int coins = Coins(local);
            if (cost > 0 && coins < cost)
            {
                // Refused here rather than sent, since the server would refuse it
                // just the same.
                local.Message(MessageHud.MessageType.Center,
                    Loc.T("diplo_short_coins", cost), 0, null);
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(faction);
            package.Write(action);
            package.Write(target);
            package.Write(coins);
            if (ZNet.instance.IsServer())
            {
                OnAct(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ActRpc, package);
            }
        }

        private static void OnAct(long sender, ZPackage package)
        {
            if (!Server || package == null)
            {
                return;
            }
            float last;
            if (Acted.TryGetValue(sender, out last) && Time.time - last < 0.5f)
            {
                return;
            }
            Acted[sender] = Time.time;

            int faction, action, target, coins;
            try
            {
                faction = package.ReadInt();
                action = package.ReadInt();
                target = package.ReadInt();
                coins = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            string key = Fame.KeyOf(sender);
            if (!On || string.IsNullOrEmpty(key))
            {
                // Say which switch is off, for the same reason the window does.
                if (Enabled != null && Enabled.Value && !string.IsNullOrEmpty(key))
                {
                    bool a = Factions.On;
                    bool f = Factions.FameEnabled != null && Factions.FameEnabled.Value;
                    if (!a && !f)
                    {
                        Answer(sender, faction, KindInfo, "diplo_off_needs_two",
                            0, 0, "NPC factions", "Faction fame");
                    }
                    else
                    {
                        Answer(sender, faction, KindInfo, "diplo_off_needs_one",
                            0, 0, a ? "Faction fame" : "NPC factions");
                    }
                }
                else
                {
                    Answer(sender, faction, KindInfo, "diplo_off", 0, 0);
                }
                return;
            }
            if (!FactionBook.Valid(faction) || !FactionBook.Active(faction)
                || action < 0 || action >= 8)
            {
                return;
            }
            // A faction that does not bargain says so rather than leaving the ask
            // unanswered.
            if (!Talks(faction))
            {
                Answer(sender, faction, KindInfo, "diplo_dead_do_not_bargain", 0, 0);
                return;
            }

            EnsureLoaded();
            int cost = DiplomacyMath.Cost(action);
            if (cost > 0 && coins < cost)
            {
                Answer(sender, faction, KindInfo, "diplo_short_coins", 0, 0,
                    cost.ToString(CultureInfo.InvariantCulture));
                return;
            }

            Decide(sender, key, faction, action, target);
            _dirty = true;
            SendState(sender);
        }

        // The whole of one ask, judged on the server against the same record the
        // factions act on.
        private static void Decide(long sender, string key, int faction, int action, int target)
        {
            int today = VillageLife.Today();
            DiplomacyMath.Bond bond = BondOf(key, faction, true);
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            int standing = Fame.Standing(key, faction);
            int rivals = Oaths.RecordOf(key);
            bool sworn = rivals == faction;

            // An ask waits out the cool-off the last one on the same road set.
            if (bond.Ready[action] > today)
            {
                Answer(sender, faction, KindInfo, "diplo_wait", 0, 0, given,
                    bond.Ready[action].ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Nobody to bargain with while they are at war with you.
            if ((action == 0 || action == 1 || action == 2 || action == 5)
                && DiplomacyMath.AtWar(bond, today))
            {
                Answer(sender, faction, KindInfo, "diplo_no_talk_war", 0, 0, given,
                    bond.WarUntil.ToString(CultureInfo.InvariantCulture));
                return;
            }

            switch (action)
            {
                case 0:
                    if (DiplomacyMath.DaysLeft(bond.TradeUntil, today) > 2)
                    {
                        Answer(sender, faction, KindInfo, "diplo_already_trade", 0, 0, given);
                        break;
                    }
                    if (standing < -40)
                    {
                        Answer(sender, faction, KindInfo, "diplo_need_standing", 0, 0, given, "#" + RankKey(-40));
                        break;
                    }
                    Propose(sender, key, faction, action, bond, today, delegate
                    {
                        bond.TradeUntil = Extend(bond.TradeUntil, today, 10);
                        Award(key, faction, 2);
                        return bond.TradeUntil;
                    });
                    break;

                case 1:
                    if (sworn)
                    {
                        Answer(sender, faction, KindInfo, "diplo_sworn_already", 0, 0, given);
                        break;
                    }
                    if (DiplomacyMath.Allied(bond, today))
                    {
                        Answer(sender, faction, KindInfo, "diplo_already_allied", 0, 0, given);
                        break;
                    }
                    if (DiplomacyMath.DaysLeft(bond.PactUntil, today) > 3)
                    {
                        Answer(sender, faction, KindInfo, "diplo_already_pact", 0, 0, given);
                        break;
                    }
                    if (standing < -70)
                    {
                        Answer(sender, faction, KindInfo, "diplo_need_standing", 0, 0, given, "#" + RankKey(-70));
                        break;
                    }
                    Propose(sender, key, faction, action, bond, today, delegate
                    {
                        bond.PactUntil = Extend(bond.PactUntil, today, 20);
                        Award(key, faction, 3);
                        return bond.PactUntil;
                    });
                    break;

                case 2:
                    if (sworn)
                    {
                        Answer(sender, faction, KindInfo, "diplo_sworn_already", 0, 0, given);
                        break;
                    }
                    if (DiplomacyMath.DaysLeft(bond.AllyUntil, today) > 3)
                    {
                        Answer(sender, faction, KindInfo, "diplo_already_allied", 0, 0, given);
                        break;
                    }
                    if (standing < 40)
                    {
                        Answer(sender, faction, KindInfo, "diplo_need_standing", 0, 0, given, "#" + RankKey(40));
                        break;
                    }
                    Propose(sender, key, faction, action, bond, today, delegate
                    {
                        bond.AllyUntil = Extend(bond.AllyUntil, today, 30);
                        // An alliance is a pact as well, for as long as it lasts.
                        bond.PactUntil = Mathf.Max(bond.PactUntil, bond.AllyUntil);
                        Award(key, faction, 5);
                        return bond.AllyUntil;
                    });
                    break;

                case 3:
                    Give(sender, key, faction);
                    break;

                case 4:
                    DemandTribute(sender, key, faction, bond, today, standing, sworn);
                    break;

                case 5:
                    AskHelp(sender, key, faction, target, bond, today, sworn);
                    break;

                case 6:
                    DeclareWar(sender, key, faction, bond, today, sworn);
                    break;

                case 7:
                    BreakTreaty(sender, key, faction, bond, today);
                    break;
            }
        }

        // The rank a standing sits at, as the text a player would recognise it
        // by, rather than a number they cannot do anything about.
        internal static string RankKey(int standing)
        {
            return "standing_" + Renown.Of(standing).ToString().ToLowerInvariant();
        }

        private static int Extend(int until, int today, int days)
        {
            return (DiplomacyMath.Active(until, today) ? until : today - 1) + days;
        }

        // How willing a faction is to grant an ask right now, on the same
        // reading the window is sent.
        private static int WillOf(string key, int faction, int action, int today)
        {
            float strongest;
            Land[] lands = Survey(out strongest);
            return DiplomacyMath.Willingness(action, Situation(key, faction, lands, strongest, today), null, null);
        }

        // Answers an ask the faction may take or leave: they will or they will
        // not, and a refusal leaves the road open again after a day.
        private static void Propose(long sender, string key, int faction, int action, DiplomacyMath.Bond bond, int today, Func<int> accept)
        {
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            string name = ActionName(action);
            int will = WillOf(key, faction, action, today);
            if (!DiplomacyMath.Accepts(will))
            {
                // A short cool-off rather than none at all, so the same ask cannot
                // simply be repeated until it goes through.
                bond.Ready[action] = today + 1;
                Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " refused a " + name
                    + " from peer " + sender + " at willingness " + will + ".");
                Answer(sender, faction, KindRefused, "diplo_refused_" + name, 0, 0, given,
                    will.ToString(CultureInfo.InvariantCulture));
                return;
            }
            int until = accept.Invoke();
            Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " accepted a " + name
                + " from peer " + sender + " at willingness " + will + ", until day " + until + ".");
            Answer(sender, faction, KindAccepted, "diplo_accepted_" + name,
                DiplomacyMath.Cost(action), 0, given,
                until.ToString(CultureInfo.InvariantCulture));
        }

        private static string ActionName(int action)
        {
            switch (action)
            {
                case 0: return "trade";
                case 1: return "pact";
                case 2: return "alliance";
                case 4: return "demand";
                case 5: return "help";
                default: return "talk";
            }
        }

        // Coin handed to the faction, which is what evens a standing that has
        // gone bad. Sent as tribute, so the scaling lives in one place.
        private static void Give(long sender, string key, int faction)
        {
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            int before, after;
            if (SiegeScale.PayTributeTo(key, faction, out before, out after) != 0)
            {
                // The gift goes untaken, and no coin with it.
                Answer(sender, faction, KindInfo, "diplo_gift_enough", 0, 0, given,
                    10.ToString(CultureInfo.InvariantCulture));
                return;
            }
            Plugin.Log.LogInfo("Peer " + sender + " sent tribute to the " + FactionBook.Name(faction)
                + " from the diplomacy window, standing " + before + " to " + after + ".");
            Answer(sender, faction, KindInfo, "diplo_gift_taken",
                100, 0, given,
                (after - before).ToString(CultureInfo.InvariantCulture),
                SiegeScale.TributesLeft(key, faction).ToString(CultureInfo.InvariantCulture));
        }

        // Coin demanded of a faction by a player famous enough, from a faction
        // too weak to refuse lightly. A refusal means war.
        private static void DemandTribute(long sender, string key, int faction, DiplomacyMath.Bond bond, int today, int standing, bool sworn)
        {
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            if (sworn)
            {
                Answer(sender, faction, KindInfo, "diplo_sworn_demand", 0, 0, given);
                return;
            }
            int fame = Fame.Points(key);
            if (fame < 60)
            {
                Answer(sender, faction, KindInfo, "diplo_need_fame", 0, 0, given,
                    60.ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (standing >= 10)
            {
                Answer(sender, faction, KindInfo, "diplo_demand_friends", 0, 0, given);
                return;
            }
            float strongest;
            Land[] lands = Survey(out strongest);
            if (DiplomacyMath.Share(lands[faction].Power, strongest) >= 0.6f)
            {
                // A strong faction does not pay.
                Answer(sender, faction, KindInfo, "diplo_demand_strong", 0, 0, given);
                return;
            }
            // A demand, paid or refused, waits a while before the next one.
            int will = DiplomacyMath.Willingness(4, Situation(key, faction, lands, strongest, today), null, null);
            bond.Ready[4] = today + 5;
            if (DiplomacyMath.Accepts(will))
            {
                int coins = DiplomacyMath.DemandCoins(fame);
                Award(key, faction, -10);
                Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " paid peer " + sender
                    + " " + coins + " coin in tribute at willingness " + will + ".");
                Answer(sender, faction, KindAccepted, "diplo_accepted_demand",
                    0, coins, given, coins.ToString(CultureInfo.InvariantCulture));
                return;
            }

            EndTreaties(bond, today);
            bond.WarUntil = today + 5 - 1;
            Award(key, faction, -15);
            Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " refused peer " + sender + "'s demand for tribute at willingness " + will + " and are at war with them until day " + bond.WarUntil + ".");
            Answer(sender, faction, KindWar, "diplo_refused_demand", 0, 0, given, bond.WarUntil.ToString(CultureInfo.InvariantCulture));
        }

        // Asked by a player sworn or allied to a faction, against a faction it
        // is at war with, so that one of its war bands marches to them.
        private static void AskHelp(long sender, string key, int faction, int target, DiplomacyMath.Bond bond, int today, bool sworn)
        {
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            if (!sworn && !DiplomacyMath.Allied(bond, today))
            {
                Answer(sender, faction, KindInfo, "diplo_need_alliance", 0, 0, given);
                return;
            }
            if (!FactionBook.Valid(target) || !FactionBook.Active(target) || !FactionBook.AtWar(faction, target))
            {
                Answer(sender, faction, KindInfo, "diplo_help_target", 0, 0, given);
                return;
            }
            Vector3 where;
            if (!VillageLife.PositionOf(sender, out where))
            {
                Answer(sender, faction, KindInfo, "diplo_try_again", 0, 0);
                return;
            }

            int will = WillOf(key, faction, 5, today);
            if (!DiplomacyMath.Accepts(will))
            {
                bond.Ready[5] = today + 1;
                Answer(sender, faction, KindRefused, "diplo_refused_help", 0, 0, given,
                    will.ToString(CultureInfo.InvariantCulture));
                return;
            }

            bond.Ready[5] = today + 2;
            Factions.Garrison(where + new Vector3(7f, 0f, 7f), faction, 4,
                Mathf.Clamp(Sieges.BossesBeaten(), 0, 5), false,
                new List<ZDOID>(), null);
            Plugin.Log.LogInfo("The " + FactionBook.Name(faction) + " sent a war band to peer " + sender
                + " against the " + FactionBook.Name(target) + ".");
            Answer(sender, faction, KindAccepted, "diplo_accepted_help",
                100, 0, given, "%" + target.ToString(CultureInfo.InvariantCulture));
        }

        // War declared by the player, which costs standing with that faction and
        // wins some with its enemies.
        private static void DeclareWar(long sender, string key, int faction, DiplomacyMath.Bond bond, int today, bool sworn)
        {
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            if (sworn)
            {
                Answer(sender, faction, KindInfo, "diplo_renounce_first", 0, 0, given);
                return;
            }
            if (DiplomacyMath.AtWar(bond, today))
            {
                Answer(sender, faction, KindInfo, "diplo_already_war", 0, 0, given);
                return;
            }
            EndTreaties(bond, today);
            bond.WarUntil = today + 5 - 1;
            Award(key, faction, -20);

            // Its enemies think the better of the player for it.
            for (int f = 1; f < 6; f++)
            {
                if (f != faction && Talks(f) && FactionBook.AtWar(f, faction))
                {
                    Award(key, f, 3);
                }
            }
            Plugin.Log.LogInfo("Peer " + sender + " declared war on the " + FactionBook.Name(faction)
                + " until day " + bond.WarUntil + ".");
            Answer(sender, faction, KindWar, "diplo_war_declared", 0, 0, given, bond.WarUntil.ToString(CultureInfo.InvariantCulture));
        }

        private static void BreakTreaty(long sender, string key, int faction, DiplomacyMath.Bond bond, int today)
        {
            string given = "%" + faction.ToString(CultureInfo.InvariantCulture);
            if (!DiplomacyMath.Peace(bond, today) && !DiplomacyMath.Trading(bond, today))
            {
                Answer(sender, faction, KindInfo, "diplo_nothing_to_break", 0, 0, given);
                return;
            }
            EndTreaties(bond, today);
            bond.Broken++;
            // A treaty broken is not promptly remade.
            bond.Ready[1] = today + 3;
            bond.Ready[2] = today + 3;
            bond.Ready[0] = today + 3;
            Award(key, faction, -10);
            Plugin.Log.LogInfo("Peer " + sender + " broke their treaties with the " + FactionBook.Name(faction) + ".");
            Answer(sender, faction, KindBroken, "diplo_broken", 0, 0, given);
        }

        private static void Answer(long uid, int faction, int kind, string text, int take, int give, params string[] args)
        {
            if (uid == 0 || ZNet.instance == null)
            {
                return;
            }
            int peace, war;
            Masks(Fame.KeyOf(uid), VillageLife.Today(), out peace, out war);

            ZPackage package = new ZPackage();
            package.Write(Wire);
            package.Write(faction);
            package.Write(kind);
            package.Write(text ?? "");
            package.Write(take);
            package.Write(give);
            package.Write(peace);
            package.Write(war);
            package.Write(args != null ? args.Length : 0);
            if (args != null)
            {
                foreach (string arg in args)
                {
                    package.Write(arg ?? "");
                }
            }

            if (uid == ZNet.GetUID())
            {
                OnResult(uid, new ZPackage(package.GetArray()));
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, ResultRpc, package);
            }
        }

        // An argument given as "%n" is the name of faction n, and one given as
        // "#key" is that text, both put into words on the receiving machine.
        private static string Resolve(string arg)
        {
            int id;
            if (arg.StartsWith("%", StringComparison.Ordinal)
                && int.TryParse(arg.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return FactionBook.Name(id);
            }
            if (arg.StartsWith("#", StringComparison.Ordinal))
            {
                return Loc.T(arg.Substring(1));
            }
            return arg;
        }

        private static void OnResult(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }

            int faction, kind, coins, coin, peace, war;
            string text;
            object[] args;
            try
            {
                if (package.ReadInt() != Wire)
                {
                    return;
                }
                faction = package.ReadInt();
                kind = package.ReadInt();
                text = package.ReadString() ?? "";
                coins = Mathf.Clamp(package.ReadInt(), 0, 10000);
                coin = Mathf.Clamp(package.ReadInt(), 0, 10000);
                peace = package.ReadInt();
                war = package.ReadInt();
                int n = Mathf.Clamp(package.ReadInt(), 0, 8);
                args = new object[n];
                for (int i = 0; i < n; i++)
                {
                    args[i] = Resolve(package.ReadString() ?? "");
                }
            }
            catch (Exception)
            {
                return;
            }

            WriteMasks(peace, war);

            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            if (coins > 0)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared != null)
                {
                    local.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, coins, -1, true);
                }
            }
            if (coin > 0)
            {
                GiveCoins(local, coin);
            }

            // The window redraws anyway; this is what says it plainly, because a
            // refusal with no words to it is the standing not moving.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("diplo_", StringComparison.Ordinal))
            {
                return;
            }
            string message = Loc.T(text, args);
            local.Message(MessageHud.MessageType.Center, message, 0, null);
            if (kind == KindAccepted || kind == KindRefused
                || kind == KindBroken || kind == KindWar
                || kind == KindEnded)
            {
                Raven(local, faction, message);
            }
            Version++;
        }

        // Gives coin to a player, dropping it at their feet when it will not fit
        // in their inventory.
        private static void GiveCoins(Player player, int coins)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                return;
            }
            if (player.GetInventory().AddItem(prefab.name, coins, 1, 0, 0L, "", false, false) != null)
            {
                return;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = coins;
            ItemDrop.DropItem(item, coins, player.transform.position + Vector3.up, Quaternion.identity);
        }

        // Leaves the message in Hugin's journal as well, so it can be read again
        // after it has left the screen.
        private static void Raven(Player player, int faction, string body)
        {
            if (Tutorial.instance == null)
            {
                return;
            }
            try
            {
                // One entry per faction, replaced each time.
                string name = "mp_diplo_" + (FactionBook.Valid(faction) ? faction : 0).ToString(CultureInfo.InvariantCulture);
                Tutorial.TutorialText text = Tutorial.instance.m_texts.Find(x => x.m_name == name);
                if (text == null)
                {
                    text = new Tutorial.TutorialText { m_name = name };
                    Tutorial.instance.m_texts.Add(text);
                }
                text.m_topic = FactionBook.Valid(faction) ? FactionBook.Name(faction) : Loc.T("diplo_title");
                text.m_label = Loc.T("diplo_hugin_label");
                text.m_text = body;

                if (ShownTutorials != null)
                {
                    ShownTutorials(player)?.Remove(name);
                }
                Tutorial.instance.ShowText(name, true);
            }
            catch (Exception e)
            {
                if (!_ravenWarned)
                {
                    _ravenWarned = true;
                    Plugin.Log.LogWarning("Hugin could not carry a diplomacy note, so only the message in the middle of the screen shows: " + e.Message);
                }
            }
        }

        private static bool _ravenWarned;

        private static readonly AccessTools.FieldRef<Player, HashSet<string>> ShownTutorials =
            SafeAccess.FieldRef<Player, HashSet<string>>("m_shownTutorials");

        // ------------------------------------------------------------------ rest

        internal static void ClientTick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (!On)
            {
                // Nothing is in force while diplomacy is off.
                if (PeaceSeen.Count > 0 || WarSeen.Count > 0 || AllyMask != 0)
                {
                    PeaceSeen.Clear();
                    WarSeen.Clear();
                    AllyMask = 0;
                }
                return;
            }

            if (_firstAsk == 0f)
            {
                _firstAsk = Time.time + FirstAskDelay;
            }
            else if (_firstAsk > 0f && Time.time >= _firstAsk)
            {
                _firstAsk = -1f;
                Ask();
            }

            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + RefreshEvery;
                Refresh();
            }

            if (AllyMask != 0 && Time.time >= _nextRest)
            {
                _nextRest = Time.time + RestEvery;
                Rest(player);
            }
        }

        // Re-reads every player's masks off their own ZDO, on a cadence, because
        // a treaty can end on its own at midnight and there is no message for
        // that, only the record running out.
        private static void Refresh()
        {
            PeaceSeen.Clear();
            WarSeen.Clear();
            List<Player> all = Player.GetAllPlayers();
            if (all == null)
            {
                return;
            }
            foreach (Player player in all)
            {
                ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null)
                {
                    continue;
                }
                int peace = zdo.GetInt(PeaceKey, 0);
                int war = zdo.GetInt(WarKey, 0);
                if (peace != 0)
                {
                    PeaceSeen[player.GetInstanceID()] = peace;
                }
                if (war != 0)
                {
                    WarSeen[player.GetInstanceID()] = war;
                }
            }
        }

        // Gives a player the Rested effect when they stand near the seat of a
        // faction they are allied with.
        private static void Rest(Player player)
        {
            string id = "Rested";
            foreach (Seen side in Known)
            {
                if (!side.Seat || (AllyMask & (1 << side.Id)) == 0
                    || Utils.DistanceXZ(player.transform.position, side.SeatAt) > RestReach)
                {
                    continue;
                }
                SEMan seMan = player.GetSEMan();
                if (seMan != null && !seMan.HaveStatusEffect(id.GetStableHashCode()))
                {
                    seMan.AddStatusEffect(id.GetStableHashCode(), true, 0, 0f, -1);
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("diplo_rested", side.SeatName), 0, null);
                }
                return;
            }
        }

        // ------------------------------------------------------------------ raids

        // The faction a raid event belongs to, or 0 when it is nobody's.
        internal static int SidesOfEvent(string name)
        {
            switch (name)
            {
                case "mp_siege_ashen_host":
                case "mp_siege_equinox_host":
                    return 2;
                case "mp_siege_winter_wolves":
                case "mp_siege_yule_hunt":
                    return FactionBook.MoreOn ? 3 : 0;
                default:
                    return 0;
            }
        }

        // A faction's raid passes over any player at peace with it.
        internal static void SpareFromRaid(RandomEvent ev, List<Vector3> points)
        {
            if (!On || ev == null || points == null || points.Count == 0 || ZNet.instance == null)
            {
                return;
            }
            int faction = SidesOfEvent(ev.m_name);
            if (!FactionBook.Valid(faction))
            {
                return;
            }
            for (int i = points.Count - 1; i >= 0; i--)
            {
                string key = KeyAt(points[i]);
                if (!string.IsNullOrEmpty(key) && PeaceFor(key, faction))
                {
                    points.RemoveAt(i);
                    Plugin.Log.LogInfo("A " + ev.m_name + " raid passed over a player with a pact with the "
                        + FactionBook.Name(faction) + ".");
                }
            }
        }

        // The character whose player stands at a raid point, or null when it is
        // nobody's.
        private static string KeyAt(Vector3 point)
        {
            if (!ZNet.instance.IsDedicated())
            {
                if ((ZNet.instance.GetReferencePosition() - point).sqrMagnitude < 0.01f)
                {
                    return Fame.KeyOf(ZNet.instance.LocalPlayerCharacterID);
                }
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady())
                {
                    continue;
                }
                if ((peer.m_refPos - point).sqrMagnitude < 0.01f)
                {
                    return Fame.KeyOf(peer.m_characterID);
                }
            }
            return null;
        }

        // A raid near a base brings a small band from each faction allied with a
        // player in its range, one band per faction.
        internal static void RaidStarted(RandomEvent ev, Vector3 pos)
        {
            if (!On || ev == null || !ev.m_nearBaseOnly || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            int skipped = SidesOfEvent(ev.m_name);
            int beaten = Mathf.Clamp(Sieges.BossesBeaten(), 0, 5);

            HashSet<int> sent = new HashSet<int>();
            List<KeyValuePair<long, Vector3>> players = new List<KeyValuePair<long, Vector3>>();
            if (!ZNet.instance.IsDedicated())
            {
                players.Add(new KeyValuePair<long, Vector3>(ZNet.GetUID(), ZNet.instance.GetReferencePosition()));
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady())
                {
                    players.Add(new KeyValuePair<long, Vector3>(peer.m_uid, peer.m_refPos));
                }
            }

            foreach (KeyValuePair<long, Vector3> who in players)
            {
                if (Utils.DistanceXZ(who.Value, pos) > ev.m_eventRange)
                {
                    continue;
                }
                string key = Fame.KeyOf(who.Key);
                for (int f = 1; f < 6; f++)
                {
                    if (f == skipped || !Talks(f) || (f == 1 && SiegeScale.On))
                    {
                        continue;
                    }
                    if (sent.Contains(f) || !AlliedFor(key, f))
                    {
                        continue;
                    }
                    // Each band arrives a little way off, at its own angle.
                    sent.Add(f);
                    float turn = sent.Count * 72f * Mathf.Deg2Rad;
                    Vector3 away = pos + new Vector3(Mathf.Sin(turn), 0f, Mathf.Cos(turn)) * 12f;
                    Factions.Garrison(away, f, 3, beaten, false, new List<ZDOID>(), null);
                    Plugin.Log.LogInfo("The " + FactionBook.Name(f) + " sent " + 3 + " fighters to help an ally hold off " + ev.m_name + ".");
                    Answer(who.Key, f, KindInfo, "diplo_allies_come", 0, 0,
                        "%" + f.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        // ---------------------------------------------------------------- state

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            if (world == null)
            {
                return;
            }
            if (world == _loadedFor && _path != null)
            {
                return;
            }
            string path = Path.Combine(Paths.ConfigPath, "cysara-diplomacy-" + world.m_name + ".txt");
            _loadedFor = world;
            if (path == _path)
            {
                return;
            }
            _path = path;

            Bonds.Clear();
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                int n = 0;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string key;
                    int faction;
                    DiplomacyMath.Bond bond;
                    if (!DiplomacyMath.Read(line, out key, out faction, out bond) || !FactionBook.Valid(faction))
                    {
                        continue;
                    }
                    DiplomacyMath.Bond[] pair;
                    if (!Bonds.TryGetValue(key, out pair))
                    {
                        pair = new DiplomacyMath.Bond[6];
                        Bonds[key] = pair;
                    }
                    pair[faction] = bond;
                    n++;
                }
                Plugin.Log.LogInfo("Faction diplomacy read " + n + " treaty record(s) for "
                    + Bonds.Count + " character(s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Faction diplomacy could not read its record: " + e.Message);
            }
        }

        private static void Flush()
        {
            if (!_dirty || string.IsNullOrEmpty(_path))
            {
                return;
            }
            _dirty = false;
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, DiplomacyMath.Bond[]> pair in Bonds)
                {
                    for (int f = 0; f < pair.Value.Length; f++)
                    {
                        if (pair.Value[f] != null)
                        {
                            lines.Add(DiplomacyMath.Write(pair.Key, f, pair.Value[f]));
                        }
                    }
                }
                File.WriteAllLines(_path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Faction diplomacy could not save its record: " + e.Message);
            }
        }
    }
}
