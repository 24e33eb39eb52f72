// The plug-in's own Parties, written from its users: a few players who play together for a session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A party: a few players who see each other on the map, whom a ward lets in, and who may not
    /// hurt each other unless they duel.
    ///
    /// Unlike a guild, a party lasts one session and is never saved. The server keeps the truth and
    /// sends each member the roster (with where each mate stands, so the map and the compass can
    /// show them); a client only knows what it was last sent. It does nothing unless the server
    /// switched it on. The shared helpers that the groups use (who a connection is, which host a
    /// player plays from, clean text and the small JSON reader) live here too.
    /// </summary>
    internal static class Parties
    {
        /// <summary>
        /// CommandRpc carries requests from a client to the server, while StateRpc and NoticeRpc
        /// carry replies from the server to each client. WardRpc is not on the router; RegisterWard
        /// registers it on each ward's own ZNetView.
        /// </summary>
        internal const string CommandRpc = "CysaRa_PartyCommand";
        internal const string StateRpc = "CysaRa_PartyState";
        internal const string NoticeRpc = "CysaRa_PartyNotice";
        private const string WardRpc = "CysaRa_PartyWard";

        /// <summary>A ward whose builder keeps it to himself, though his party shares wards.</summary>
        internal const string ExcludedKey = "MP_PartyExcluded";

        /// <summary>
        /// These server-synced settings stay null until they are assigned, and every reader treats
        /// null as off (Limit falls back to 5).
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> SizeLimit;
        internal static Synced<bool> ShareWards;
        internal static Synced<bool> NoFriendlyFire;
        internal static Synced<bool> ForceMapVisibility;

        /// <summary>
        /// InviteSeconds is used three ways: Prune drops old invites, DoAccept refuses them, and a
        /// client's HasInvite stops showing one once it is older than this.
        /// </summary>
        private const float InviteSeconds = 120f;
        private const float ChallengeSeconds = 60f;
        private const float DuelSeconds = 300f;
        /// <summary>
        /// The server sends rosters every SendEvery seconds. A client that hears nothing for
        /// StateStale seconds, which is about five missed sends, treats itself as out of any party.
        /// </summary>
        private const float SendEvery = 2f;
        private const float StateStale = 10f;
        /// <summary>
        /// After sending accept or join, a client waits this long for a notice before telling the
        /// player that no answer came.
        /// </summary>
        private const float AnswerSeconds = 6f;
        /// <summary>
        /// Allows at most MaxPerWindow commands per sender in each Window seconds, which is 12
        /// commands in any 10 s window that Allow opens.
        /// </summary>
        private const float Window = 10f;
        private const int MaxPerWindow = 12;
        private const int MaxName = 40;
        private const int MaxText = 120;
        /// <summary>
        /// Caps both Limit and the member count that OnState accepts, so a state listing more than
        /// ten members is dropped whole.
        /// </summary>
        private const int MaxMembers = 10;
        /// <summary>
        /// Written first in every state package; OnState ignores a package that starts with any
        /// other number.
        /// </summary>
        private const int StateVersion = 1;

        /// <summary>
        /// Leader holds a player id, not a connection uid. Members are kept in join order, and
        /// AfterRemoval relies on this when it hands leadership to Members[0].
        /// </summary>
        private sealed class Party
        {
            public long Leader;
            public readonly List<Member> Members = new List<Member>();
        }

        /// <summary>
        /// Id is the character's player id taken from Identify, so a member keeps the same id
        /// across reconnects even though the connection uid changes.
        /// </summary>
        private sealed class Member
        {
            public long Id;
            public string Name = "";
        }

        /// <summary>
        /// This type is reused for duel challenges. At is the Time.time when it was made, and
        /// expiry is measured from it.
        /// </summary>
        private struct Invite
        {
            public long From;
            public string FromName;
            public float At;
        }

        /// <summary>
        /// One online player as the server sees them. Uid is the connection used to route RPCs,
        /// while the OnlineNow key is the player id.
        /// </summary>
        private struct Here
        {
            public long Uid;
            public string Name;
            public ZDOID Character;
            public Vector3 Position;
        }

        /// <summary>One member as a client hears of them.</summary>
        internal struct Mate
        {
            public long Id;
            public string Name;
            public bool Online;
            public ZDOID Character;
            public Vector3 Position;
        }

        // The server's side.
        private static readonly List<Party> All = new List<Party>();
        /// <summary>
        /// Keyed by the invited player's id, so a player holds at most one pending invite, and a
        /// newer one replaces the older.
        /// </summary>
        private static readonly Dictionary<long, Invite> Invites = new Dictionary<long, Invite>();
        // A challenge to a duel, by who was challenged, and a duel running, both ways.
        private static readonly Dictionary<long, Invite> Challenges = new Dictionary<long, Invite>();
        /// <summary>
        /// Duels stores each running duel under both ids, so either side can look it up. DuelsSince
        /// holds both start times, and Prune ends a duel from them.
        /// </summary>
        private static readonly Dictionary<long, long> Duels = new Dictionary<long, long>();
        private static readonly Dictionary<long, float> DuelsSince = new Dictionary<long, float>();
        /// <summary>
        /// The per-sender rate window used by Allow, keyed by connection uid; Prune forgets a
        /// window after six idle windows.
        /// </summary>
        private static readonly Dictionary<long, float> WindowStart = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> WindowCount = new Dictionary<long, int>();
        /// <summary>
        /// Rebuilt from scratch by RefreshOnline before each command and each broadcast; every name
        /// and position lookup on the server reads from it.
        /// </summary>
        private static readonly Dictionary<long, Here> OnlineNow = new Dictionary<long, Here>();
        /// <summary>
        /// Deliver asks it whether a state package for a given uid can be skipped; notices bypass
        /// it.
        /// </summary>
        private static readonly StateResend Resend = new StateResend();
        /// <summary>
        /// A scratch list, so Prune never removes entries from a dictionary while enumerating it,
        /// which would throw.
        /// </summary>
        private static readonly List<long> Gone = new List<long>();
        /// <summary>
        /// Holds the warning keys already logged; Warn stops adding keys after 512.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static float _sendAt;
        /// <summary>
        /// Makes TickFailed log only the first failure. Reset does not clear it, so it covers the
        /// whole run.
        /// </summary>
        private static bool _tickFailed;

        // The client's side.
        private static readonly List<Mate> Mates = new List<Mate>();
        /// <summary>
        /// _leader and _duelWith come from the last state; both are 0 when the roster is empty.
        /// </summary>
        private static long _leader;
        private static long _duelWith;
        /// <summary>
        /// _stateAt drives the staleness check in Tick. _stateKey summarises the last roster, and
        /// _viewVersion rises whenever what a view would show changes.
        /// </summary>
        private static float _stateAt;
        private static string _stateKey = "";
        private static int _viewVersion;
        private static string _inviteFrom;
        private static float _inviteAt;
        /// <summary>
        /// -1 means no accept or join is waiting for an answer; otherwise it holds the time the
        /// request was sent.
        /// </summary>
        private static float _askedAt = -1f;

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Wards are shared when either the group-wide setting or the party's own setting is on,
        /// and only while parties are on.
        /// </summary>
        internal static bool WardsShared => On && (Groups.WardsSetting || (ShareWards != null && ShareWards.Value));

        internal static bool FriendlyFireOff => On && (Groups.FriendlyFireSetting || (NoFriendlyFire != null && NoFriendlyFire.Value));

        /// <summary>While the server forces it, a party member's place on the map is always shown to the party.</summary>
        internal static bool ForceMap => On && InParty && ForceMapVisibility != null && ForceMapVisibility.Value;

        /// <summary>Whether a ward's builder can choose to share it with his party.</summary>
        internal static bool WardToggleShown => WardsShared && InParty;

        /// <summary>
        /// Clamped to 2 through MaxMembers. For example, a setting of 1 gives 2, 20 gives 10, and
        /// an unset value gives 5.
        /// </summary>
        internal static int Limit => SizeLimit == null ? 5 : Mathf.Clamp(SizeLimit.Value, 2, MaxMembers);

        /// <summary>
        /// Based on the client roster. On a host this is also set by its own state, which Deliver
        /// hands to OnState directly.
        /// </summary>
        internal static bool InParty => Mates.Count > 0;

        internal static long LeaderId => _leader;

        /// <summary>
        /// With no party, _leader is 0, so this is false even when LocalId is also 0.
        /// </summary>
        internal static bool AmLeader => InParty && _leader != 0 && _leader == LocalId();

        /// <summary>
        /// The invite expires on the client after InviteSeconds, even though no notice says so.
        /// </summary>
        internal static bool HasInvite => _inviteFrom != null && Time.time - _inviteAt < InviteSeconds;

        internal static string InviteFrom => _inviteFrom ?? "";

        /// <summary>
        /// Returns a copy, so callers cannot change Mates.
        /// </summary>
        internal static List<Mate> Roster => new List<Mate>(Mates);

        /// <summary>
        /// A view can compare this with the number it last drew from and redraw only when the two
        /// differ.
        /// </summary>
        internal static int ViewVersion => _viewVersion;

        // ---------------------------------------------------------------------
        // starting up
        // ---------------------------------------------------------------------

        internal static void RegisterRpcs()
        {
            // If the router does not exist yet, nothing is registered. The host's own states and
            // notices still arrive, because Deliver calls the handlers directly.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null) return;
            Add(router, CommandRpc, OnCommand);
            Add(router, StateRpc, OnState);
            Add(router, NoticeRpc, OnNotice);
        }

        /// <summary>
        /// A failed registration is logged and the other messages are still registered.
        /// </summary>
        private static void Add(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try { router.Register<ZPackage>(name, handler); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so parties will not answer " +
                                    "this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        /// <summary>
        /// Clears both the server and client state for a new session; Warned and _tickFailed are
        /// kept.
        /// </summary>
        internal static void Reset()
        {
            All.Clear();
            Invites.Clear();
            Challenges.Clear();
            Duels.Clear();
            DuelsSince.Clear();
            WindowStart.Clear();
            WindowCount.Clear();
            OnlineNow.Clear();
            _sendAt = 0f;
            ClearClient();
            _inviteFrom = null;
            _askedAt = -1f;
        }

        /// <summary>
        /// Raising _viewVersion makes open views redraw as not in a party.
        /// </summary>
        private static void ClearClient()
        {
            Mates.Clear();
            _leader = 0;
            _duelWith = 0;
            _stateAt = 0f;
            _stateKey = "";
            _viewVersion++;
        }

        internal static void TickFailed(Exception ex)
        {
            if (_tickFailed) return;
            _tickFailed = true;
            Plugin.Log.LogError("Parties tripped up on their tick. The rest keep going. " + ex);
        }

        internal static void Tick()
        {
            if (ZNet.instance == null) return;
            // A roster with no state for StateStale seconds is dropped, which covers a client
            // whose server went quiet or stopped sending.
            if (Mates.Count > 0 && Time.time - _stateAt > StateStale) ClearClient();
            // An accept or join that got no notice back within AnswerSeconds is reported once, and
            // then the wait is cleared.
            if (_askedAt >= 0f && Time.time - _askedAt > AnswerSeconds)
            {
                _askedAt = -1f;
                Tell(Loc.T("parties_no_answer"));
            }

            // From here on this runs only on the server, at most once per SendEvery seconds.
            if (!ZNet.instance.IsServer() || Time.time < _sendAt) return;
            _sendAt = Time.time + SendEvery;
            // Prune runs before the On check, so invites, challenges, duels and rate windows still
            // expire while parties are switched off.
            Prune();
            if (!On) return;
            // Refreshed first, so SendStates sends current online flags and positions.
            RefreshOnline();
            foreach (Party party in All) SendStates(party);
        }

        private static void Prune()
        {
            Gone.Clear();
            foreach (KeyValuePair<long, Invite> item in Invites)
                if (Time.time - item.Value.At > InviteSeconds) Gone.Add(item.Key);
            foreach (long id in Gone) Invites.Remove(id);

            Gone.Clear();
            foreach (KeyValuePair<long, Invite> item in Challenges)
                if (Time.time - item.Value.At > ChallengeSeconds) Gone.Add(item.Key);
            foreach (long id in Gone) Challenges.Remove(id);

            Gone.Clear();
            foreach (KeyValuePair<long, float> item in DuelsSince)
                if (Time.time - item.Value > DuelSeconds) Gone.Add(item.Key);
            // EndDuel removes both sides of a pair. When the second id of a pair comes up in Gone,
            // its entry is already gone and EndDuel returns at once; both players get the notice
            // that time ran out.
            foreach (long id in Gone) EndDuel(id, "parties_duel_over");

            Gone.Clear();
            // Rate windows idle for six windows, which is 60 s, are forgotten, so the two
            // dictionaries stay bounded by recent senders.
            foreach (KeyValuePair<long, float> item in WindowStart)
                if (Time.time - item.Value > Window * 6f) Gone.Add(item.Key);
            foreach (long id in Gone)
            {
                WindowStart.Remove(id);
                WindowCount.Remove(id);
            }
        }

        // ---------------------------------------------------------------------
        // typing
        // ---------------------------------------------------------------------

        /// <summary>"/party verb words" from the chat.</summary>
        internal static void Run(string[] args)
        {
            string usage = Loc.T("parties_usage");
            if (args == null || args.Length == 0)
            {
                Print(usage);
                return;
            }
            // For example, "/party invite Ann Lee" gives sub "invite" and text "Ann Lee". The verb
            // is lowercased, but the name keeps its case because the server matches names without
            // case.
            string sub = (args[0] ?? "").Trim().ToLowerInvariant();
            string text = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1).Trim() : "";
            switch (sub)
            {
                case "list":
                    // Answered from the local roster without asking the server.
                    Print(ListText());
                    return;
                case "accept":
                case "decline":
                case "leave":
                case "disband":
                // These verbs take no argument, so anything typed after them is dropped. "duelend"
                // is not offered here; LocalDied sends it.
                case "ask":
                    Send(sub, "");
                    return;
                case "chat":
                    Send(sub, text);
                    return;
                case "invite":
                case "join":
                case "kick":
                case "promote":
                case "duel":
                    // Verbs that name a player print the usage instead of sending an empty name.
                    if (text.Length == 0)
                    {
                        Print(usage);
                        return;
                    }
                    Send(sub, text);
                    return;
                default:
                    Print(usage);
                    return;
            }
        }

        internal static void Send(string verb, string arg)
        {
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                Tell(Loc.T("parties_not_connected"));
                return;
            }
            if (!On)
            {
                Tell(Loc.T("parties_off"));
                return;
            }
            // On the host, the command is handled in-process under its own uid, with no RPC.
            if (ZNet.instance.IsServer())
            {
                Handle(ZNet.GetUID(), verb, arg);
                return;
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || ZRoutedRpc.instance == null)
            {
                Tell(Loc.T("parties_not_connected"));
                return;
            }
            // Who you are is never sent: the server reads it off the connection.
            ZPackage pkg = new ZPackage();
            pkg.Write(verb ?? "");
            pkg.Write(arg ?? "");
            // Only the verb and the argument are sent, so the server identifies the sender from
            // the RPC's sender uid.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CommandRpc, pkg);
            // Only accept and join start a wait for an answer; any other verb cancels a wait
            // already running.
            _askedAt = verb == "accept" || verb == "join" ? Time.time : -1f;
        }

        // ---------------------------------------------------------------------
        // the server
        // ---------------------------------------------------------------------

        private static void OnCommand(long sender, ZPackage pkg)
        {
            // Clients ignore commands, and only the server acts on them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
            string verb;
            string arg;
            try
            {
                verb = pkg.ReadString();
                arg = pkg.ReadString();
            }
            catch (Exception) { Warn(sender, "sent a party command that could not be read"); return; }
            // The verb is cut to 16 characters and lowercased, and the argument to MaxText
            // characters. An unknown verb matches no case in Handle and gets no reply.
            Handle(sender, Clip(verb, 16).ToLowerInvariant(), Clip(arg, MaxText));
        }

        private static void Handle(long uid, string verb, string arg)
        {
            if (!On) { Notice(uid, "parties_off"); return; }
            // The rate check comes before Identify, so commands from a sender with no character
            // still count against its window.
            if (!Allow(uid)) { Notice(uid, "parties_slow_down"); return; }
            if (!Identify(uid, out long id, out string name, out _)) { Notice(uid, "parties_no_character"); return; }
            // Refreshed before any name or position lookup, so a player who just connected can be
            // found by name.
            RefreshOnline();
            Party mine = PartyOf(id);
            switch (verb)
            {
                case "invite": DoInvite(uid, id, name, mine, arg); return;
                case "accept": DoAccept(uid, id, name, mine); return;
                case "decline": DoDecline(uid, id, name); return;
                case "join": DoJoin(uid, id, name, mine, arg); return;
                case "leave": DoLeave(uid, id, name, mine); return;
                case "kick": DoKick(uid, id, name, mine, arg); return;
                case "promote": DoPromote(uid, id, mine, arg); return;
                case "ask": DoAsk(uid, id, name, mine); return;
                case "duel": DoDuel(uid, id, name, mine, arg); return;
                case "duelend": EndDuel(id, "parties_duel_won"); return;
                case "chat": DoChat(uid, name, mine, arg); return;
                case "disband": DoDisband(uid, id, mine); return;
            }
        }

        /// <summary>
        /// For example, a first command at t=0 opens a window with count 1, commands 2 through 12
        /// pass, and the 13th before t=10 is refused. Refused commands keep raising the count until
        /// a command after t=10 opens a new window.
        /// </summary>
        private static bool Allow(long uid)
        {
            if (!WindowStart.TryGetValue(uid, out float start) || Time.time - start > Window)
            {
                WindowStart[uid] = Time.time;
                WindowCount[uid] = 1;
                return true;
            }
            int count = (WindowCount.TryGetValue(uid, out int had) ? had : 0) + 1;
            WindowCount[uid] = count;
            return count <= MaxPerWindow;
        }

        private static void DoInvite(long uid, long id, string name, Party mine, string arg)
        {
            // Anyone may start a party by inviting; inside one, only the leader invites.
            if (mine != null && mine.Leader != id) { Notice(uid, "parties_only_leader"); return; }
            // Fullness is checked here and again in DoAccept, because the party can fill while the
            // invite waits.
            if (mine != null && mine.Members.Count >= Limit) { Notice(uid, "parties_full", Limit.ToString(CultureInfo.InvariantCulture)); return; }
            long target = OnlineNamed(arg, out int matches);
            // Names are matched among online players without case, so two players with the same
            // name make the invite ambiguous and it is refused.
            if (matches > 1) { Notice(uid, "parties_ambiguous", arg); return; }
            if (target == 0) { Notice(uid, "parties_not_found", arg); return; }
            if (target == id) { Notice(uid, "parties_not_self"); return; }
            // Indexing is safe here because OnlineNamed returns only keys of OnlineNow, and 0 was
            // ruled out above.
            string their = OnlineNow[target].Name;
            Party busy = PartyOf(target);
            if (busy != null && busy == mine) { Notice(uid, "parties_already_yours", their); return; }
            if (busy != null) { Notice(uid, "parties_target_busy", their); return; }
            // Replaces any earlier invite to the same player.
            Invites[target] = new Invite { From = id, FromName = name, At = Time.time };
            Notice(uid, "parties_invite_sent", their);
            Notice(OnlineNow[target].Uid, "parties_invited", name);
        }

        private static void DoAccept(long uid, long id, string name, Party mine)
        {
            if (mine != null) { Notice(uid, "parties_leave_first"); return; }
            // An invite older than InviteSeconds is removed here even if Prune has not reached it
            // yet.
            if (!Invites.TryGetValue(id, out Invite invite) || Time.time - invite.At > InviteSeconds)
            {
                Invites.Remove(id);
                Notice(uid, "parties_no_invite");
                return;
            }
            Invites.Remove(id);
            Party party = PartyOf(invite.From);
            if (party == null)
            {
                // The one who invited had no party yet: it starts now, with him leading.
                if (!OnlineNow.ContainsKey(invite.From)) { Notice(uid, "parties_invite_gone"); return; }
                party = new Party { Leader = invite.From };
                party.Members.Add(new Member { Id = invite.From, Name = invite.FromName });
                All.Add(party);
            }
            else if (party.Leader != invite.From)
            {
                Notice(uid, "parties_invite_gone");
                return;
            }
            if (party.Members.Count >= Limit) { Notice(uid, "parties_full", Limit.ToString(CultureInfo.InvariantCulture)); return; }
            party.Members.Add(new Member { Id = id, Name = name });
            Notice(uid, "parties_you_joined", NameIn(party, party.Leader));
            // The joiner is skipped here because they already got their own notice above.
            TellParty(party, id, "parties_joined", name);
            SendStates(party);
        }

        private static void DoDecline(long uid, long id, string name)
        {
            // There is no expiry check here, so an invite that has expired but not yet been pruned
            // can still be declined.
            if (!Invites.TryGetValue(id, out Invite invite)) { Notice(uid, "parties_no_invite"); return; }
            Invites.Remove(id);
            Notice(uid, "parties_you_declined", invite.FromName);
            if (OnlineNow.TryGetValue(invite.From, out Here from)) Notice(from.Uid, "parties_declined", name);
        }

        /// <summary>A guild member joins the party of a guild mate by the mate's name.</summary>
        private static void DoJoin(long uid, long id, string name, Party mine, string arg)
        {
            // A join needs no invite, only that Guilds.SameGuild holds for the two ids and that
            // the target is in a party.
            if (mine != null) { Notice(uid, "parties_leave_first"); return; }
            long target = OnlineNamed(arg, out int matches);
            if (matches > 1) { Notice(uid, "parties_ambiguous", arg); return; }
            if (target == 0) { Notice(uid, "parties_not_found", arg); return; }
            if (target == id) { Notice(uid, "parties_not_self"); return; }
            if (!Guilds.SameGuild(id, target)) { Notice(uid, "parties_join_guild_only", OnlineNow[target].Name); return; }
            Party party = PartyOf(target);
            if (party == null) { Notice(uid, "parties_target_none", OnlineNow[target].Name); return; }
            if (party.Members.Count >= Limit) { Notice(uid, "parties_full", Limit.ToString(CultureInfo.InvariantCulture)); return; }
            party.Members.Add(new Member { Id = id, Name = name });
            Notice(uid, "parties_you_joined", NameIn(party, party.Leader));
            TellParty(party, id, "parties_joined", name);
            SendStates(party);
        }

        private static void DoLeave(long uid, long id, string name, Party mine)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            Remove(mine, id);
            Notice(uid, "parties_you_left");
            // The empty state clears the leaver's roster at once, instead of waiting StateStale
            // seconds. It is sent before AfterRemoval, which may disband the party.
            SendEmpty(uid);
            AfterRemoval(mine, name, "parties_left");
        }

        private static void DoKick(long uid, long id, string name, Party mine, string arg)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            if (mine.Leader != id) { Notice(uid, "parties_only_leader"); return; }
            Member target = MemberNamed(mine, arg, out int matches);
            if (matches > 1) { Notice(uid, "parties_ambiguous", arg); return; }
            if (target == null) { Notice(uid, "parties_not_member", arg); return; }
            if (target.Id == id) { Notice(uid, "parties_not_self"); return; }
            // Remove also ends any duel the kicked member was in. A kicked member who is offline
            // gets no notice.
            Remove(mine, target.Id);
            if (OnlineNow.TryGetValue(target.Id, out Here there))
            {
                Notice(there.Uid, "parties_kicked", name);
                SendEmpty(there.Uid);
            }
            AfterRemoval(mine, target.Name, "parties_kicked_other");
        }

        private static void DoPromote(long uid, long id, Party mine, string arg)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            if (mine.Leader != id) { Notice(uid, "parties_only_leader"); return; }
            Member target = MemberNamed(mine, arg, out int matches);
            if (matches > 1) { Notice(uid, "parties_ambiguous", arg); return; }
            if (target == null) { Notice(uid, "parties_not_member", arg); return; }
            if (target.Id == id) { Notice(uid, "parties_not_self"); return; }
            // Only the leader changes, and member order stays as it was.
            mine.Leader = target.Id;
            TellParty(mine, 0, "parties_leader_now", target.Name);
            SendStates(mine);
        }

        /// <summary>A member who is not the leader asks the leader to invite somebody.</summary>
        private static void DoAsk(long uid, long id, string name, Party mine)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            if (mine.Leader == id) { Notice(uid, "parties_already_leader"); return; }
            // The request is only relayed as a notice; no invite is created.
            if (!OnlineNow.TryGetValue(mine.Leader, out Here leader))
            {
                Notice(uid, "parties_leader_away", NameIn(mine, mine.Leader));
                return;
            }
            Notice(uid, "parties_ask_sent", NameIn(mine, mine.Leader));
            Notice(leader.Uid, "parties_ask_leader", name);
        }

        /// <summary>
        /// A duel between two members: the first asks, and it starts when the other asks back. While it
        /// runs the two may hurt each other; it ends when one of them dies, leaves, or after DuelSeconds.
        /// </summary>
        private static void DoDuel(long uid, long id, string name, Party mine, string arg)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            // While friendly fire is allowed, members can already hurt each other, so a duel is
            // refused as needless.
            if (!FriendlyFireOff) { Notice(uid, "parties_duel_needless"); return; }
            Member target = MemberNamed(mine, arg, out int matches);
            if (matches > 1) { Notice(uid, "parties_ambiguous", arg); return; }
            if (target == null) { Notice(uid, "parties_not_member", arg); return; }
            if (target.Id == id) { Notice(uid, "parties_not_self"); return; }
            if (!OnlineNow.TryGetValue(target.Id, out Here there)) { Notice(uid, "parties_not_found", target.Name); return; }
            if (Duels.ContainsKey(id) || Duels.ContainsKey(target.Id)) { Notice(uid, "parties_duel_busy"); return; }
            // If A asks to duel B, Challenges[B] holds From A. When B then asks to duel A within
            // ChallengeSeconds, the entry is found and the duel starts; otherwise B's request
            // becomes a challenge to A.
            if (Challenges.TryGetValue(id, out Invite challenge) && challenge.From == target.Id && Time.time - challenge.At <= ChallengeSeconds)
            {
                Challenges.Remove(id);
                Duels[id] = target.Id;
                Duels[target.Id] = id;
                DuelsSince[id] = Time.time;
                DuelsSince[target.Id] = Time.time;
                Notice(uid, "parties_duel_on", target.Name);
                Notice(there.Uid, "parties_duel_on", name);
                // The states are resent so both clients learn their _duelWith, which InDuelWith
                // and BlocksHit read.
                SendStates(mine);
                return;
            }
            // Keyed by the challenged player, so a newer challenge to that player replaces the
            // older one.
            Challenges[target.Id] = new Invite { From = id, FromName = name, At = Time.time };
            Notice(uid, "parties_duel_asked", target.Name);
            Notice(there.Uid, "parties_duel_challenged", name);
        }

        private static void EndDuel(long id, string key)
        {
            if (!Duels.TryGetValue(id, out long other)) return;
            Duels.Remove(id);
            Duels.Remove(other);
            DuelsSince.Remove(id);
            DuelsSince.Remove(other);
            // The one who ends it by dying is the loser; after the time, neither.
            string loser = OnlineNow.TryGetValue(id, out Here gone) ? gone.Name : "";
            if (OnlineNow.TryGetValue(other, out Here winner)) Notice(winner.Uid, key, loser);
            // If the other player is offline, winner is the default struct, its Name is null, and
            // the notice gets "".
            if (OnlineNow.TryGetValue(id, out Here self)) Notice(self.Uid, key == "parties_duel_won" ? "parties_duel_lost" : key, winner.Name ?? "");
            // The states are resent so both clients clear _duelWith.
            Party party = PartyOf(id) ?? PartyOf(other);
            if (party != null) SendStates(party);
        }

        private static void DoChat(long uid, string name, Party mine, string arg)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            // Safe removes control characters and angle brackets, so a line shows as typed on one
            // line without rich text. A line that is empty after cleaning is dropped, and the
            // sender sees their own line because skip is 0.
            string line = Safe(arg, MaxText);
            if (line.Length == 0) return;
            TellParty(mine, 0, "parties_chat", name, line);
        }

        private static void DoDisband(long uid, long id, Party mine)
        {
            if (mine == null) { Notice(uid, "parties_not_in"); return; }
            if (mine.Leader != id) { Notice(uid, "parties_only_leader"); return; }
            TellParty(mine, 0, "parties_disbanded");
            // Duels are ended before the party is removed, and each online member gets an empty
            // state; offline members simply find no party later.
            foreach (Member member in mine.Members)
            {
                if (Duels.ContainsKey(member.Id)) EndDuel(member.Id, "parties_duel_over");
                if (OnlineNow.TryGetValue(member.Id, out Here here)) SendEmpty(here.Uid);
            }
            All.Remove(mine);
        }

        private static void AfterRemoval(Party party, string who, string key)
        {
            // With one or no members left, the party ends. The last member is told who left and
            // that the party is disbanded.
            if (party.Members.Count <= 1)
            {
                // A party of one is no party: the last member is told and it ends.
                foreach (Member member in party.Members)
                {
                    if (OnlineNow.TryGetValue(member.Id, out Here here))
                    {
                        Notice(here.Uid, key, who);
                        Notice(here.Uid, "parties_disbanded");
                        SendEmpty(here.Uid);
                    }
                }
                All.Remove(party);
                return;
            }
            bool handed = false;
            // If the leader is the one removed, the earliest remaining joiner leads. For example,
            // if A leads with B and C and A leaves, B leads.
            if (Find(party, party.Leader) == null)
            {
                party.Leader = party.Members[0].Id;
                handed = true;
            }
            TellParty(party, 0, key, who);
            if (handed) TellParty(party, 0, "parties_leader_now", NameIn(party, party.Leader));
            SendStates(party);
        }

        private static void Remove(Party party, long id)
        {
            // The duel ends while the player is still a member, so EndDuel can find the party to
            // resend states.
            if (Duels.ContainsKey(id)) EndDuel(id, "parties_duel_over");
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = party.Members.Count - 1; i >= 0; i--)
                if (party.Members[i].Id == id) party.Members.RemoveAt(i);
        }

        private static Party PartyOf(long id)
        {
            // 0 is never a member id, so this returns null without scanning.
            if (id == 0) return null;
            foreach (Party party in All)
                if (Find(party, id) != null) return party;
            return null;
        }

        private static Member Find(Party party, long id)
        {
            foreach (Member member in party.Members)
                if (member.Id == id) return member;
            return null;
        }

        private static string NameIn(Party party, long id)
        {
            Member member = Find(party, id);
            return member == null ? "" : member.Name;
        }

        /// <summary>
        /// Returns the first match and, through count, how many members matched, so callers can
        /// refuse an ambiguous name.
        /// </summary>
        private static Member MemberNamed(Party party, string name, out int count)
        {
            count = 0;
            Member first = null;
            string want = (name ?? "").Trim();
            foreach (Member member in party.Members)
            {
                if (!string.Equals(member.Name, want, StringComparison.OrdinalIgnoreCase)) continue;
                count++;
                if (first == null) first = member;
            }
            return first;
        }

        /// <summary>
        /// Returns 0 when nobody matches. This works because Identify never lists a player whose id
        /// is 0.
        /// </summary>
        private static long OnlineNamed(string name, out int count)
        {
            count = 0;
            long found = 0;
            string want = (name ?? "").Trim();
            foreach (KeyValuePair<long, Here> item in OnlineNow)
            {
                if (!string.Equals(item.Value.Name, want, StringComparison.OrdinalIgnoreCase)) continue;
                count++;
                if (found == 0) found = item.Key;
            }
            return found;
        }

        private static void RefreshOnline()
        {
            OnlineNow.Clear();
            if (ZNet.instance == null) return;
            Player local = Player.m_localPlayer;
            // The host's own player is added first, with its live position and the id of its own
            // ZDO.
            if (local != null && Identify(ZNet.GetUID(), out long id, out string name, out _))
            {
                ZNetView view = local.GetComponent<ZNetView>();
                OnlineNow[id] = new Here
                {
                    Uid = ZNet.GetUID(), Name = name, Position = local.transform.position,
                    Character = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None
                };
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready, or whose character ZDO cannot be resolved yet, are
                // left out and count as offline.
                if (peer == null || !peer.IsReady() || !Identify(peer.m_uid, out long their, out string theirName, out _)) continue;
                // A peer reporting the same player id as an entry already present does not replace
                // it.
                if (OnlineNow.ContainsKey(their)) continue;
                OnlineNow[their] = new Here { Uid = peer.m_uid, Name = theirName, Character = peer.m_characterID, Position = peer.m_refPos };
            }
        }

        private static void SendStates(Party party)
        {
            // Each online member gets a package of its own, because the duel field differs per
            // member.
            foreach (Member member in party.Members)
            {
                if (OnlineNow.TryGetValue(member.Id, out Here here)) Deliver(here.Uid, StateRpc, BuildState(party, member.Id));
            }
        }

        /// <summary>
        /// Layout: version, leader, this member's duel partner or 0, count, and then for each
        /// member its id, name, online flag, character and position. OnState reads in the same
        /// order, and offline members carry ZDOID.None and a zero position.
        /// </summary>
        private static ZPackage BuildState(Party party, long forId)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(party.Leader);
            pkg.Write(Duels.TryGetValue(forId, out long duel) ? duel : 0L);
            pkg.Write(party.Members.Count);
            foreach (Member member in party.Members)
            {
                bool online = OnlineNow.TryGetValue(member.Id, out Here here);
                pkg.Write(member.Id);
                pkg.Write(member.Name ?? "");
                pkg.Write(online);
                pkg.Write(online ? here.Character : ZDOID.None);
                pkg.Write(online ? here.Position : Vector3.zero);
            }
            return pkg;
        }

        /// <summary>The layout of BuildState with nobody in it: not in a party.</summary>
        private static void SendEmpty(long uid)
        {
            // A count of 0 makes OnState clear Mates and zero the leader and duel.
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(0L);
            pkg.Write(0L);
            pkg.Write(0);
            Deliver(uid, StateRpc, pkg);
        }

        private static void Notice(long uid, string key, params string[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            // The argument count is written before the arguments; OnNotice drops a notice with
            // more than four.
            pkg.Write(args.Length);
            foreach (string a in args) pkg.Write(a ?? "");
            Deliver(uid, NoticeRpc, pkg);
        }

        private static void TellParty(Party party, long skip, string key, params string[] args)
        {
            foreach (Member member in party.Members)
            {
                // A skip of 0 tells every member, because no member id is 0.
                if (member.Id == skip || !OnlineNow.TryGetValue(member.Id, out Here here)) continue;
                Notice(here.Uid, key, args);
            }
        }

        private static void Deliver(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null) return;
            // To the host's own uid, the package is handled in-process. It is read from a new
            // package built from its bytes, so the handler starts reading from the beginning.
            if (uid == ZNet.GetUID())
            {
                ZPackage copy = new ZPackage(pkg.GetArray());
                if (rpc == StateRpc) OnState(uid, copy);
                else if (rpc == NoticeRpc) OnNotice(uid, copy);
            }
            else if (ZRoutedRpc.instance != null)
            {
                // Only state packages pass through Resend; notices are sent every time.
                if (rpc != StateRpc || !Resend.Skip(uid, pkg)) ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, pkg);
            }
        }

        // ---------------------------------------------------------------------
        // the client
        // ---------------------------------------------------------------------

        private static void OnState(long sender, ZPackage pkg)
        {
            // Only packages the server sent are accepted.
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != StateVersion) return;
                long leader = pkg.ReadLong();
                long duel = pkg.ReadLong();
                int n = pkg.ReadInt();
                // A count outside 0 to MaxMembers drops the whole package. A read error part way
                // is caught below, and the previous roster stays.
                if (n < 0 || n > MaxMembers) return;
                var roster = new List<Mate>(n);
                for (int i = 0; i < n; i++)
                {
                    roster.Add(new Mate
                    {
                        Id = pkg.ReadLong(),
                        Name = Clip(pkg.ReadString(), MaxName),
                        Online = pkg.ReadBool(),
                        Character = pkg.ReadZDOID(),
                        Position = pkg.ReadVector3(),
                    });
                }
                // Where mates stand changes all the time; only who is in, online, leading or duelling
                // moves the view on.
                var key = new StringBuilder();
                // For example, leader 5, no duel and one online mate 7 named Ann give
                // "5|0|7,Ann,1". Positions are left out, so movement alone does not raise
                // _viewVersion.
                key.Append(leader).Append('|').Append(duel);
                foreach (Mate m in roster) key.Append('|').Append(m.Id).Append(',').Append(m.Name).Append(',').Append(m.Online ? 1 : 0);
                Mates.Clear();
                Mates.AddRange(roster);
                // An empty roster leaves leader and duel at 0, even if the package held other
                // values.
                _leader = roster.Count > 0 ? leader : 0;
                _duelWith = roster.Count > 0 ? duel : 0;
                // Refreshed on every state, even an unchanged one, which is what keeps Tick's
                // staleness check from clearing the roster.
                _stateAt = Time.time;
                if (key.ToString() != _stateKey)
                {
                    _stateKey = key.ToString();
                    _viewVersion++;
                }
                // Being in a party clears any pending invite the client was showing.
                if (roster.Count > 0) _inviteFrom = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not read a party update from the server: " + e.Message);
            }
        }

        private static void OnNotice(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || pkg == null || !ConfigSync.FromServer(sender)) return;
            string key;
            string[] args;
            try
            {
                key = pkg.ReadString();
                int n = pkg.ReadInt();
                // More than four arguments, or a negative count, drops the notice; each argument
                // is cut to MaxText characters.
                if (n < 0 || n > 4) return;
                args = new string[n];
                for (int i = 0; i < n; i++) args[i] = Clip(pkg.ReadString(), MaxText);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Could not read a party message from the server: " + e.Message); return; }
            // Only party words are shown, so a notice can never print any other key.
            if (key == null || !key.StartsWith("parties_", StringComparison.Ordinal)) return;
            string text = Loc.T(key, (object[])args);
            // Any notice other than chat or a fresh invite counts as the answer to a waiting
            // accept or join.
            if (_askedAt >= 0f && key != "parties_chat" && key != "parties_invited") _askedAt = -1f;
            if (key == "parties_chat")
            {
                // Chat goes to the in-game chat and to the console, not to a center message; a
                // failure in the chat window is ignored.
                try { Chat.instance?.AddString(text); }
                catch (Exception) { }
                Print(text);
                return;
            }
            if (key == "parties_invited" && args.Length > 0)
            {
                // Remembered so HasInvite and ListText can show it until it expires or a roster
                // arrives.
                _inviteFrom = args[0];
                _inviteAt = Time.time;
                _viewVersion++;
            }
            Tell(text);
        }

        private static long LocalId() => Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();

        internal static bool HasMate(long id)
        {
            foreach (Mate mate in Mates) if (mate.Id == id) return true;
            return false;
        }

        /// <summary>Whether two players are in one party: on the server as it keeps them, on a client by its own roster.</summary>
        internal static bool SameParty(long a, long b)
        {
            // A player is not counted as in a party with themselves, and an id of 0 matches no
            // one.
            if (!On || a == 0 || b == 0 || a == b) return false;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Party party = PartyOf(a);
                return party != null && Find(party, b) != null;
            }
            // On a client, both ids must be in the roster the server last sent, which lists every
            // member including the local player.
            return HasMate(a) && HasMate(b);
        }

        /// <summary>Whether the local player duels this party mate now.</summary>
        internal static bool InDuelWith(long id) => On && id != 0 && _duelWith == id && HasMate(id);

        /// <summary>The local player died: a duel he was in is over, and he lost it.</summary>
        internal static void LocalDied(Player player)
        {
            // _duelWith is cleared at once so hits stop passing through before the server replies.
            // The server then treats the sender of "duelend" as the loser.
            if (player == null || player != Player.m_localPlayer || _duelWith == 0) return;
            _duelWith = 0;
            Send("duelend", "");
        }

        // ---------------------------------------------------------------------
        // hits between friends
        // ---------------------------------------------------------------------

        /// <summary>A blow by a party mate on the local player is dropped while friendly fire is off, unless they duel.</summary>
        internal static bool BlocksHit(Character victim, HitData hit)
        {
            // Only the victim's own client drops the hit, so each player decides for hits on
            // themselves.
            if (!FriendlyFireOff || hit == null || victim == null) return false;
            if (!(victim is Player who) || who != Player.m_localPlayer) return false;
            if (!(hit.GetAttacker() is Player attacker) || attacker == who) return false;
            long theirs = attacker.GetPlayerID();
            if (!SameParty(who.GetPlayerID(), theirs)) return false;
            if (InDuelWith(theirs)) return false;
            // A hit that passes every check is dropped unless it carries only an effect; in that
            // case it goes through, without its push.
            return !LetFriendlyEffectThrough(hit);
        }

        /// <summary>
        /// A hit that only carries an effect (a shield, a heal) and no damage still reaches a friend;
        /// it loses its push on the way. A hit with damage is not let through.
        /// </summary>
        internal static bool LetFriendlyEffectThrough(HitData hit)
        {
            if (hit == null || !OnlyCarriesEffect(hit.GetTotalDamage(), hit.m_statusEffectHash)) return false;
            // The push force is cleared on the hit object itself, so the hit goes on without
            // knockback.
            hit.m_pushForce = 0f;
            return true;
        }

        /// <summary>No damage, but an effect to give.</summary>
        internal static bool OnlyCarriesEffect(float damage, int effect) => damage <= 0f && effect != 0;

        // ---------------------------------------------------------------------
        // the map
        // ---------------------------------------------------------------------

        /// <summary>While the server forces it, the local player's place is public.</summary>
        internal static void ForceVisible(ZNet net)
        {
            // This only ever turns the public position on; it never turns it off when the setting
            // ends.
            if (net == null || !ForceMap || net.IsReferencePositionPublic()) return;
            net.SetPublicReferencePosition(true);
        }

        /// <summary>Party mates are drawn on the map where the server last saw them, though their place is not public.</summary>
        internal static void AddToMap(List<ZNet.PlayerInfo> playerList)
        {
            if (playerList == null || !On || !InParty) return;
            long mine = LocalId();
            foreach (Mate mate in Mates)
            {
                // Mates are skipped when they are the local player, offline, without a character,
                // or within one unit of the origin, which is where BuildState puts offline
                // members.
                if (mate.Id == mine || !mate.Online || mate.Character.IsNone() || mate.Position.sqrMagnitude < 1f) continue;
                bool listed = false;
                foreach (ZNet.PlayerInfo info in playerList)
                {
                    // A mate already listed under the same character id is not added a second
                    // time.
                    if (info.m_characterID == mate.Character) { listed = true; break; }
                }
                if (listed) continue;
                playerList.Add(new ZNet.PlayerInfo
                {
                    m_name = mate.Name, m_characterID = mate.Character, m_position = mate.Position, m_publicPosition = true,
                    m_userID = mate.Character.UserID
                });
            }
        }

        // ---------------------------------------------------------------------
        // wards
        // ---------------------------------------------------------------------

        /// <summary>The player who built a ward.</summary>
        internal static bool WardOwner(PrivateArea area, out long owner)
        {
            owner = 0L;
            Piece piece = area != null ? area.GetComponent<Piece>() : null;
            // A ward without a Piece, or whose creator is 0, has no owner.
            if (piece == null) return false;
            owner = piece.GetCreator();
            return owner != 0L;
        }

        private static bool Excluded(PrivateArea area)
        {
            ZNetView view = area != null ? area.GetComponent<ZNetView>() : null;
            // Read from the ward's ZDO, with false as the default, so a ward that was never
            // toggled is shared.
            return view != null && view.IsValid() && view.GetZDO().GetBool(ExcludedKey, false);
        }

        /// <summary>A ward lets in its builder's party, unless he keeps it to himself.</summary>
        internal static bool WardLetsIn(PrivateArea area, long playerId)
        {
            if (!WardsShared || area == null) return false;
            if (!WardOwner(area, out long owner) || Excluded(area)) return false;
            return SameParty(owner, playerId);
        }

        /// <summary>Every player ward listens for its builder's choice, which the ward's owner stores.</summary>
        internal static void RegisterWard(PrivateArea area)
        {
            ZNetView view = area != null ? area.GetComponent<ZNetView>() : null;
            // Only player-faction wards with a ZDO listen for the toggle.
            if (view == null || view.GetZDO() == null || area.m_ownerFaction != Character.Faction.Players) return;
            view.Register<bool>(WardRpc, delegate(long sender, bool excluded)
            {
                try
                {
                    // Only the ZDO owner writes, and only when the sender's player id equals the
                    // ward's creator, so no other player's RPC changes the stored choice.
                    if (!view.IsOwner() || !WardOwner(area, out long owner) || WhoSent(sender) != owner) return;
                    view.GetZDO().Set(ExcludedKey, excluded);
                }
                catch (Exception e) { Plugin.Log.LogDebug("Parties could not store a ward's choice: " + e.Message); }
            });
        }

        /// <summary>The builder's alternate use switches the ward between his party and himself.</summary>
        internal static bool WardInteract(PrivateArea area, Humanoid human, bool hold, bool alt)
        {
            // Only a plain alternate press counts, not a hold, and only while the toggle is
            // offered.
            if (hold || !alt || !WardToggleShown) return false;
            if (!(human is Player player) || player != Player.m_localPlayer) return false;
            if (!WardOwner(area, out long owner) || owner != player.GetPlayerID()) return false;
            // In a guild, the guild's ward choice takes the press and counts the party among its ways.
            if (GuildWards.On && Guilds.MyGuildId != 0L) return false;
            ZNetView view = area.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // keep is true while the ward is currently shared, so sending it excludes the party,
            // and the message names the new state.
            bool keep = !Excluded(area);
            view.InvokeRPC(WardRpc, keep);
            player.Message(MessageHud.MessageType.Center, Loc.T(keep ? "groups_ward_off_now" : "groups_ward_on_now"));
            return true;
        }

        internal static string WardHover(PrivateArea area, string text)
        {
            if (!WardsShared || area == null || string.IsNullOrEmpty(text) || Player.m_localPlayer == null) return text;
            long mine = LocalId();
            if (!WardOwner(area, out long owner)) return text;
            bool excluded = Excluded(area);
            if (owner == mine)
            {
                // The builder sees the key hint and the ward's current access, unless the guild
                // ward code handles the toggle.
                if (!WardToggleShown || (GuildWards.On && Guilds.MyGuildId != 0L)) return text;
                return text + "\n[<color=yellow><b>" + KeyText() + "</b></color>] " +
                       Loc.T(excluded ? "wards_access_mine" : "wards_access_group");
            }
            if (excluded || !SameParty(owner, mine)) return text;
            string added = Loc.T("groups_ward_member");
            // The member line is added only once, even if the hover text is built again from text
            // that already has it.
            return text.Contains(added) ? text : text + "\n" + added;
        }

        /// <summary>The keys of the alternate use, as the game shows them.</summary>
        internal static string KeyText()
        {
            try
            {
                // Falls back to fixed key names when localization is missing or throws.
                if (Localization.instance != null) return Localization.instance.Localize("$KEY_AltPlace + $KEY_Use");
            }
            catch (Exception) { }
            return "Shift + E";
        }

        // ---------------------------------------------------------------------
        // what a player reads
        // ---------------------------------------------------------------------

        internal static string GuideTitle() => Loc.T("parties_guide_title");

        internal static string GuideText()
        {
            // Empty when parties are off, so no guide is shown.
            if (!On) return "";
            var sb = new StringBuilder();
            sb.Append(Loc.T("parties_guide_body", Limit.ToString(CultureInfo.InvariantCulture)));
            if (WardsShared) sb.Append("\n\n").Append(Loc.T("parties_guide_wards", KeyText()));
            if (FriendlyFireOff) sb.Append("\n\n").Append(Loc.T("parties_guide_friendly"));
            if (ForceMapVisibility != null && ForceMapVisibility.Value) sb.Append("\n\n").Append(Loc.T("parties_guide_map"));
            return sb.ToString();
        }

        private static string ListText()
        {
            if (Mates.Count == 0) return HasInvite ? Loc.T("parties_list_invite", InviteFrom) : Loc.T("parties_list_none");
            var sb = new StringBuilder();
            sb.Append(Loc.T("parties_list_head", Mates.Count.ToString(CultureInfo.InvariantCulture), Limit.ToString(CultureInfo.InvariantCulture)));
            long mine = LocalId();
            foreach (Mate mate in Mates)
            {
                sb.Append("\n  ").Append(mate.Name);
                if (mate.Id == _leader) sb.Append("   ").Append(Loc.T("parties_list_leader"));
                // The local player is always shown as online, whatever the server's flag says.
                sb.Append("   ").Append(Loc.T(mate.Id == mine || mate.Online ? "guilds_list_online" : "guilds_list_offline"));
                if (mate.Id == _duelWith) sb.Append("   ").Append(Loc.T("parties_list_duel"));
            }
            return sb.ToString();
        }

        private static void Tell(string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
            Print(text);
        }

        private static void Print(string text)
        {
            // Console output is best effort, and errors from it are ignored.
            try { Console.instance?.Print(text); }
            catch (Exception) { }
        }

        private static void Warn(long uid, string what)
        {
            string key = uid.ToString(CultureInfo.InvariantCulture) + " " + what;
            // Each uid and message pair is logged once; after 512 keys, new warnings are not
            // logged.
            if (Warned.Count < 512 && Warned.Add(key)) Plugin.Log.LogWarning("Parties: peer " + key + ".");
        }

        private static string Clip(string text, int max)
        {
            if (text == null) return "";
            return text.Length > max ? text.Substring(0, max) : text;
        }

        // ---------------------------------------------------------------------
        // helpers the groups share
        // ---------------------------------------------------------------------

        /// <summary>
        /// Who a connection is: the character's player id, its name and the host (account) it plays
        /// from, read off the connection and the character itself, never from what a client says.
        /// The host's own player plays from "local". False when the connection has no character.
        /// </summary>
        internal static bool Identify(long uid, out long id, out string name, out string host)
        {
            id = 0L;
            name = "";
            host = "";
            if (ZNet.instance == null) return false;
            // The host's own player is recognised either by its ZNet uid or by its session id.
            if (uid == ZNet.GetUID() || uid == ZDOMan.GetSessionID())
            {
                Player local = Player.m_localPlayer;
                if (local == null) return false;
                id = local.GetPlayerID();
                name = local.GetPlayerName() ?? "";
                host = "local";
                return id != 0L;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer != null)
            {
                // The player id comes from the character's ZDO field, not from anything the peer
                // sends, and no resolvable character means no identity.
                ZDO character = peer.m_characterID.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character == null) return false;
                id = character.GetLong(ZDOVars.s_playerID, 0L);
                name = peer.m_playerName ?? "";
                // If the socket throws while naming the host, the host is treated as "".
                try { host = peer.m_socket != null ? peer.m_socket.GetHostName() ?? "" : ""; }
                catch (Exception) { host = ""; }
                return id != 0L;
            }
            // A client knows the others only from the player list and the characters near it.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // A player-list entry is matched when its character's user id equals the sender
                // uid.
                if (info.m_characterID.IsNone() || info.m_characterID.UserID != uid) continue;
                ZDO character = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(info.m_characterID) : null;
                if (character == null) return false;
                id = character.GetLong(ZDOVars.s_playerID, 0L);
                name = info.m_name ?? "";
                host = info.m_host ?? "";
                return id != 0L;
            }
            return false;
        }

        /// <summary>The player id of whoever sent a message, or 0.</summary>
        internal static long WhoSent(long sender) => Identify(sender, out long id, out _, out _) ? id : 0L;

        /// <summary>Whether two hosts are one account: compared without case and without a platform's prefix.</summary>
        internal static bool SameHost(string a, string b) =>
            string.Equals(HostKey(a), HostKey(b), StringComparison.Ordinal);

        private static string HostKey(string host)
        {
            string key = (host ?? "").Trim().ToLowerInvariant();
            int cut = key.IndexOf('_');
            // "Steam_7656..." and "7656..." are the same account.
            return cut > 0 && cut < key.Length - 1 && !key.Contains(".") ? key.Substring(cut + 1) : key;
        }

        /// <summary>
        /// A host that is no account: none, the server's own "local" player, or a network address that
        /// changes from one session to the next. A record kept for one moves onto the first real host.
        /// </summary>
        internal static bool Unbound(string host)
        {
            string key = (host ?? "").Trim();
            if (key.Length == 0 || string.Equals(key, "local", StringComparison.OrdinalIgnoreCase)) return true;
            string address = key;
            int colon = key.LastIndexOf(':');
            // When exactly one colon appears, what follows it is taken as a port and cut off
            // before the address is parsed; brackets at either end are trimmed.
            if (colon > 0 && key.IndexOf(':') == colon) address = key.Substring(0, colon);
            return System.Net.IPAddress.TryParse(address.Trim('[', ']'), out _);
        }

        /// <summary>Text a player typed, as it may be shown to others: one line, no markup, trimmed, at most max characters.</summary>
        internal static string Safe(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // For example, "<b>Hi</b>" followed by a newline becomes "bHi/b": the angle
                // brackets and the control character are dropped.
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                sb.Append(c);
            }
            string clean = sb.ToString().Trim();
            // The text is trimmed before being cut, and cut before a final trim of the end.
            return clean.Length > max ? clean.Substring(0, max).TrimEnd() : clean;
        }

        // ---------------------------------------------------------------------
        // a small JSON reader, for the files the groups keep
        // ---------------------------------------------------------------------

        /// <summary>
        /// Read one JSON value at pos and move pos past it: an object as Dictionary&lt;string, object&gt;,
        /// an array as List&lt;object&gt;, a string, a long or a double, a bool, or null. Null too when the
        /// text is not JSON there.
        /// </summary>
        internal static object ReadJson(string json, ref int pos)
        {
            if (json == null) return null;
            // Only format and range errors become null, and pos may have moved part way by then. A
            // literal JSON null also returns null.
            try { return Value(json, ref pos); }
            catch (FormatException) { return null; }
            catch (ArgumentOutOfRangeException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
        }

        /// <summary>A text field of a JSON object, "" when missing.</summary>
        internal static string JsonString(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.TryGetValue(key, out object value) || value == null) return "";
            if (value is string text) return text;
            // Doubles are written in round-trip form in the invariant culture, and bools in lower
            // case as JSON writes them.
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>A whole number of a JSON object, written as a number or as a string; 0 when missing or not a number.</summary>
        internal static long JsonLong(Dictionary<string, object> obj, string key)
        {
            if (obj == null || !obj.TryGetValue(key, out object value) || value == null) return 0L;
            if (value is long l) return l;
            // Doubles are truncated toward zero, so 3.9 gives 3, and values outside the range of
            // long give 0.
            if (value is double d) return d >= long.MinValue && d <= long.MaxValue ? (long)d : 0L;
            if (value is string text && long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)) return parsed;
            return 0L;
        }

        private static void Space(string json, ref int pos)
        {
            while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
        }

        private static object Value(string json, ref int pos)
        {
            Space(json, ref pos);
            if (pos >= json.Length) throw new FormatException("the text ends where a value was wanted");
            char c = json[pos];
            if (c == '{') return Object(json, ref pos);
            if (c == '[') return Array(json, ref pos);
            if (c == '"') return Text(json, ref pos);
            // The words true, false and null must match in full. Anything else, including a
            // cut-off word such as "nul", is tried as a number and fails there.
            if (c == 't' && string.CompareOrdinal(json, pos, "true", 0, 4) == 0) { pos += 4; return true; }
            if (c == 'f' && string.CompareOrdinal(json, pos, "false", 0, 5) == 0) { pos += 5; return false; }
            if (c == 'n' && string.CompareOrdinal(json, pos, "null", 0, 4) == 0) { pos += 4; return null; }
            return Number(json, ref pos);
        }

        private static Dictionary<string, object> Object(string json, ref int pos)
        {
            // Keys are compared by ordinal, so they are case-sensitive, and a repeated key keeps
            // its last value.
            var obj = new Dictionary<string, object>(StringComparer.Ordinal);
            pos++;
            Space(json, ref pos);
            if (pos < json.Length && json[pos] == '}') { pos++; return obj; }
            while (true)
            {
                Space(json, ref pos);
                if (pos >= json.Length || json[pos] != '"') throw new FormatException("a name was wanted");
                string key = Text(json, ref pos);
                Space(json, ref pos);
                if (pos >= json.Length || json[pos] != ':') throw new FormatException("':' was wanted");
                pos++;
                obj[key] = Value(json, ref pos);
                Space(json, ref pos);
                if (pos >= json.Length) throw new FormatException("the object does not end");
                if (json[pos] == ',') { pos++; continue; }
                if (json[pos] == '}') { pos++; return obj; }
                throw new FormatException("',' or '}' was wanted");
            }
        }

        private static List<object> Array(string json, ref int pos)
        {
            var list = new List<object>();
            pos++;
            Space(json, ref pos);
            if (pos < json.Length && json[pos] == ']') { pos++; return list; }
            while (true)
            {
                // A trailing comma makes Value try to read ']' as a number, which fails the whole
                // read.
                list.Add(Value(json, ref pos));
                Space(json, ref pos);
                if (pos >= json.Length) throw new FormatException("the array does not end");
                if (json[pos] == ',') { pos++; continue; }
                if (json[pos] == ']') { pos++; return list; }
                throw new FormatException("',' or ']' was wanted");
            }
        }

        private static string Text(string json, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;
            while (pos < json.Length)
            {
                // The escapes \" \\ and \/ keep their second character through the default case. A
                // backslash at the end of the text stops the loop, and the text then counts as
                // unterminated.
                char c = json[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= json.Length) break;
                char e = json[pos++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > json.Length) throw new FormatException("a short \\u escape");
                        sb.Append((char)int.Parse(json.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("the text does not end");
        }

        private static object Number(string json, ref int pos)
        {
            int start = pos;
            while (pos < json.Length && "+-0123456789.eE".IndexOf(json[pos]) >= 0) pos++;
            if (pos == start) throw new FormatException("a value was wanted");
            string text = json.Substring(start, pos - start);
            // Integers are tried as long first, so "12" is read as a long and "1.5" or "1e3" as a
            // double. A run like "1-2" passes the scan but fails both parses and throws.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)) return whole;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            throw new FormatException("not a number: " + text);
        }
    }
}
