/*
 * Keeps long-lived player guilds on the server and mirrors each member's view of their own guild
 * on clients. Verbs come from the guild console command or from Send. A client forwards them over
 * CommandRpc. The server rate-limits them in Handle, works out who the caller is, checks rank and
 * dispatches to a Do method, which edits the in-memory guild list and saves it to a JSON file.
 * Replies go back as NoticeRpc keys and StateRpc packages, and OnState on the client swaps in the
 * whole cached roster, rank, chat and log at once. InGuild, SameGuild and ServerRank answer
 * membership questions for ward and damage checks, from the saved guilds on the server and from
 * the last received roster on a client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A long-term group of players that is remembered between sessions.
    ///
    /// A guild is the server remembering who belongs and which ward belongs
    /// to who, so that a community can come back.
    ///
    /// The rules here match the rest of the mod: it does nothing unless the
    /// server switched it on, rights to anything rest with one leader who can
    /// hand them over, and the only trust used is the one ZNet already has in
    /// the people.
    /// </summary>

    internal static class Guilds
    {
        /// <summary>
        /// Names of the three routed messages: commands travel from a client to the server, while
        /// state packages and short keyed notices travel from the server back to members.
        /// RegisterRpcs binds each name to its handler.
        /// </summary>
        internal const string CommandRpc = "CysaRa_GuildCommand";
        internal const string StateRpc = "CysaRa_GuildState";
        internal const string NoticeRpc = "CysaRa_GuildNotice";

        /// <summary>
        /// Ranks are ordered integers, so every permission check is a comparison such as
        /// RankOf(...) &lt; RankOfficer. They also index the three rank-name arrays, so RankLeader
        /// + 1 is the length of those arrays.
        /// </summary>
        internal const int RankMember = 0;
        internal const int RankOfficer = 1;
        internal const int RankLeader = 2;

        /// <summary>
        /// Offered as the console command's options. Run answers list and history locally and
        /// forwards the other verbs through Send.
        /// </summary>
        private static readonly string[] Verbs = {
            "create", "invite", "accept", "decline", "leave", "kick", "promote",
            "demote", "leader", "ask", "goal", "chat", "rename", "rankname", "history", "disband", "list" };

        /// <summary>
        /// Server-side state. All holds every loaded guild. Invites is keyed by the invited
        /// player's id, so a newer invite replaces an older one. WindowStart and WindowCount form
        /// the per-sender rate limit in Allow. OnlineNow maps a player id to the peer uid, name and
        /// host they are reachable at, and RefreshOnline rebuilds it before use.
        /// </summary>
        private static readonly List<Guild> All = new List<Guild>();
        private static readonly Dictionary<long, Invite> Invites = new Dictionary<long, Invite>();
        private static readonly Dictionary<long, float> WindowStart = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> WindowCount = new Dictionary<long, int>();
        private static readonly Dictionary<long, Here> OnlineNow = new Dictionary<long, Here>();

        /// <summary>
        /// Client-side copy of the last state received: roster, guild name and goal, rank names,
        /// chat and log. OnState replaces all of it together and ClearClient empties it. _stateKey
        /// is the text of the last state, so an unchanged resend does not bump _viewVersion.
        /// </summary>
        private static readonly List<Mate> Mates = new List<Mate>();
        private static string _name = "";
        private static string _goal = "";
        private static readonly string[] _rankNames = { "member", "officer", "leader" };
        private static readonly List<ChatLine> History = new List<ChatLine>();
        private static readonly List<LogLine> Story = new List<LogLine>();
        /// <summary>
        /// Keys of warnings Warn has already logged, so a peer repeating the same bad command is
        /// logged only once.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static string _stateKey = "";

        /// <summary>
        /// Settings read through Synced values. Each property below checks these for null and falls
        /// back to off, or to a size of 40, before they are assigned.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<int> SizeLimit;
        internal static Synced<bool> ShareWards;
        internal static Synced<bool> NoFriendlyFire;

        /// <summary>
        /// _path is the save file EnsureLoaded last loaded; a different path triggers a fresh load.
        /// _sendAt is the earliest time the server Tick may resend states. Gone is a reusable
        /// scratch list for Prune.
        /// </summary>
        private static string _path;
        private static float _sendAt;
        private static readonly List<long> Gone = new List<long>();
        private static bool _tickFailed;

        /// <summary>
        /// _guildId, _rank and _stateAt come from the last state received. _viewVersion counts
        /// visible changes, so a panel can redraw only when it moves. The _invite fields remember
        /// the last guilds_invited notice for ListText and HasInvite.
        /// </summary>
        private static long _guildId;
        private static int _rank;
        private static float _stateAt;
        private static int _viewVersion;
        private static string _inviteFrom;
        private static string _inviteGuild;
        private static float _inviteAt;

        /// <summary>
        /// Timing and size limits. An invite lives 120 seconds, states are resent every 2 seconds,
        /// and a client drops its roster after 10 seconds without one. A sender may issue 12
        /// commands per 10-second window. MaxGoal also caps chat lines, notice arguments and
        /// command arguments; MaxName caps names and stored hosts.
        /// </summary>
        private const float InviteSeconds = 120f;
        private const float SendEvery = 2f;
        private const float StateStale = 10f;
        private const float Window = 10f;
        private const int MaxPerWindow = 12;
        private const int MaxName = 40;
        private const int MinGuildName = 3;
        private const int MaxGuildName = 24;
        private const int MaxGoal = 120;
        private const int MaxHistory = 40;
        private const int MaxLog = 30;
        private const float AnswerSeconds = 6f;
        /// <summary>
        /// Time of a pending accept, or -1 when nothing is awaited. If no notice clears it within
        /// AnswerSeconds, Tick reports guilds_no_answer once.
        /// </summary>
        private static float _askedAt = -1f;
        private const int MaxMembers = 200;
        /// <summary>
        /// First value of every state package. OnState drops any package with a different version,
        /// so changing the layout in BuildState or SendEmpty needs this raised with it.
        /// </summary>
        private const int StateVersion = 3;

        /// <summary>
        /// Scratch cache used only inside SendStates, holding one built package per rank that has
        /// somebody online.
        /// </summary>
        private static readonly Dictionary<int, ZPackage> StateByRank = new Dictionary<int, ZPackage>();

        /// <summary>
        /// Deliver consults this before routing a state package to a remote peer: when its Skip
        /// returns true, the package is not sent. Reset clears it.
        /// </summary>
        private static readonly StateResend Resend = new StateResend();

        /// <summary>
        /// One saved membership. Id is the player id every lookup matches against. Host is the
        /// value Parties.Identify reported for the player, and HostOk compares against it, so the
        /// same player id arriving from a different host is refused or ignored.
        /// </summary>
        internal sealed class Member
        {
            public long Id;
            public string Name = "";
            public string Host = "";
            public int Rank;
        }

        internal sealed class Guild
        {
            /// <summary>
            /// What the guild is really called. Two guilds can share a name and
            /// somebody can change theirs, so the name is not what membership
            /// is checked against. Old saves load as 0, which means "not known
            /// yet" and is given a real one when the save is read.
            /// </summary>
            public long Id;
            /// <summary>
            /// Named compares case-insensitively, so create, rename and Parse all refuse a name
            /// another guild already holds in any casing. Leader is a player id; AfterRemoval and
            /// Parse repair it when no member with that id holds RankLeader.
            /// </summary>
            public string Name = "";
            public long Leader;
            public string Goal = "";
            /// <summary>What the members are called, in the order member, officer, leader.</summary>
            public readonly string[] RankNames = { "member", "officer", "leader" };
            /// <summary>
            /// History holds at most MaxHistory chat lines and Log at most MaxLog notes, oldest
            /// first. DoChat and Note drop entries from the front to keep these caps.
            /// </summary>
            public readonly List<ChatLine> History = new List<ChatLine>();
            public readonly List<LogLine> Log = new List<LogLine>();
            public readonly List<Member> Members = new List<Member>();
        }

        /// <summary>
        /// Name is clipped to MaxName and Text to MaxGoal wherever a line is created, received or
        /// loaded.
        /// </summary>
        internal sealed class ChatLine
        {
            public string Name = "";
            public string Text = "";
        }

        /// <summary>
        /// A log note stores a key such as joined, kicked or renamed plus the names involved, not
        /// finished text. LogText turns it into a sentence on the reading client and uses a
        /// different key when By is empty.
        /// </summary>
        internal sealed class LogLine
        {
            public string Key = "";
            public string Who = "";
            public string By = "";
        }

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Either the shared Groups setting or this class's own setting turns ward sharing on, but
        /// only while guilds themselves are enabled. FriendlyFireOff below follows the same rule.
        /// </summary>
        internal static bool WardsShared => On && (Groups.WardsSetting || (ShareWards != null && ShareWards.Value));

        internal static bool FriendlyFireOff => On && (Groups.FriendlyFireSetting || (NoFriendlyFire != null && NoFriendlyFire.Value));

        /// <summary>
        /// Guild size cap. It is 40 when the setting is absent and otherwise clamped to
        /// 2..MaxMembers, so a configured 500 still allows only 200 members and a configured 1
        /// allows 2.
        /// </summary>
        internal static int Limit => SizeLimit == null ? 40 : Mathf.Clamp(SizeLimit.Value, 2, MaxMembers);

        // What this client knows

        internal static bool HasInvite => _inviteFrom != null && Time.time - _inviteAt < InviteSeconds;
        /// <summary>
        /// These getters only read the client copy that OnState fills. HasInvite, just above,
        /// counts an invite as live for 120 seconds after it arrived. The list properties return
        /// fresh copies, so callers can keep or change them without touching the cache.
        /// </summary>
        internal static string InviteFrom => _inviteFrom ?? "";
        internal static string InviteGuild => _inviteGuild ?? "";
        internal static string MyGuild => _name ?? "";
        internal static string MyGoal => _goal ?? "";
        internal static int MyRank => _rank;
        internal static long MyGuildId => _guildId;
        internal static string MyRankName => RankLabel(_rank);
        internal static List<string> RankNames => new List<string>(_rankNames);
        internal static List<ChatLine> ChatHistory => new List<ChatLine>(History);
        internal static List<LogLine> MemberHistory => new List<LogLine>(Story);
        internal static List<Mate> Roster => new List<Mate>(Mates);
        internal static int ViewVersion => _viewVersion;

        // Starting up

        internal static void Init()
        {
            // A failure here is logged and swallowed, so the rest of the plugin keeps starting and
            // the verbs stay reachable through Send.
            try
            {
                CommandManager.Instance.AddConsoleCommand(new GuildCommand());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not add the guild console command, so guilds can only be " +
                                      "used from the radial menu this session: " + e.Message);
            }
        }

        internal static void RegisterRpcs()
        {
            // Does nothing until ZRoutedRpc.instance exists, so it has to run after the router has
            // been created.
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null) return;
            // One bad name should not leave every other guild message unanswered.
            Add(router, CommandRpc, OnCommand);
            Add(router, StateRpc, OnState);
            Add(router, NoticeRpc, OnNotice);
        }

        private static void Add(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try { router.Register<ZPackage>(name, handler); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so guilds will not answer " +
                                    "this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        internal static void Reset()
        {
            // Clears server and client state alike, including the save path. The next EnsureLoaded
            // therefore reads the file again instead of keeping guilds from a previous world.
            All.Clear();
            Resend.Clear();
            Invites.Clear();
            WindowStart.Clear();
            WindowCount.Clear();
            OnlineNow.Clear();
            _path = null;
            _sendAt = 0f;
            ClearClient();
            _inviteFrom = null;
            _inviteGuild = null;
        }

        private static void ClearClient()
        {
            // Returns the client copy to "not in a guild". Rank names go back to the plain English
            // words; OnState, not this method, substitutes the guilds_rank_* keys when a state
            // carries empty names. _viewVersion is bumped so any open panel redraws empty.
            Mates.Clear();
            _name = "";
            _goal = "";
            _guildId = 0;
            _rank = RankMember;
            _rankNames[RankMember] = "member";
            _rankNames[RankOfficer] = "officer";
            _rankNames[RankLeader] = "leader";
            History.Clear();
            Story.Clear();
            _stateAt = 0f;
            _stateKey = "";
            _viewVersion++;
        }

        internal static void TickFailed(Exception ex)
        {
            // Only the first failure is logged, so a fault that repeats every frame does not flood
            // the log.
            if (_tickFailed) return;
            _tickFailed = true;
            Plugin.Log.LogError("Guilds tripped up on its tick. The rest keep going. " + ex);
        }

        // The server keeps the truth; clients only hear it back

        internal static void Tick()
        {
            // Runs on every machine. The first part is client upkeep: a roster with no fresh state
            // for StateStale seconds is dropped, which also empties the view after disconnecting.
            // The server part below is throttled to once per SendEvery seconds.
            if (ZNet.instance == null) return;

            if (Mates.Count > 0 && Time.time - _stateAt > StateStale) ClearClient();

            // Nothing has answered since we asked, so there is no guild the
            // chat panel could react to. Say so once instead of staying silent.
            if (_askedAt >= 0f && Time.time - _askedAt > AnswerSeconds)
            {
                _askedAt = -1f;
                string balk = Loc.T("guilds_no_answer");
                Tell(balk);
                Answer(balk);
            }

            // Prune runs even while guilds are off, so expired invites and rate windows do not
            // pile up. Loading and resending happen only while On.
            if (!ZNet.instance.IsServer() || Time.time < _sendAt) return;
            _sendAt = Time.time + SendEvery;
            Prune();
            if (!On) return;
            EnsureLoaded();
            RefreshOnline();
            // RefreshOnline has to come first, because SendStates and BuildState read OnlineNow
            // both to pick recipients and to mark who is online.
            foreach (Guild guild in All) SendStates(guild);
        }

        private static void Prune()
        {
            // Removes expired entries in two passes through Gone, because a Dictionary cannot be
            // changed while it is being enumerated. Rate windows are kept for Window * 6 = 60
            // seconds after they opened, well past the 10 seconds Allow needs.
            Gone.Clear();
            foreach (KeyValuePair<long, Invite> item in Invites)
                if (Time.time - item.Value.At > InviteSeconds) Gone.Add(item.Key);
            foreach (long id in Gone) Invites.Remove(id);

            Gone.Clear();
            foreach (KeyValuePair<long, float> item in WindowStart)
                if (Time.time - item.Value > Window * 6f) Gone.Add(item.Key);
            foreach (long id in Gone)
            {
                WindowStart.Remove(id);
                WindowCount.Remove(id);
            }
        }

        // Typing

        internal static void Run(string[] args)
        {
            // The first word picks the verb, and every later word is joined back with single
            // spaces as the argument. For example, args {"rename", "Iron", "Wolves"} give sub
            // "rename" and text "Iron Wolves".
            string usage = Loc.T("guilds_usage", Loc.T("guilds_help"));
            if (args == null || args.Length == 0)
            {
                Print(usage);
                return;
            }

            string sub = (args[0] ?? "").Trim().ToLowerInvariant();
            string text = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1).Trim() : "";

            switch (sub)
            {
                // list and history answer from the client copy alone; nothing is sent to the
                // server.
                case "list":
                    Print(ListText());
                    return;
                case "history":
                    Print(HistoryText());
                    return;
                // These verbs take no argument, so any words after them are dropped before
                // sending.
                case "accept":
                case "decline":
                case "leave":
                case "disband":
                case "ask":
                    Send(sub, "");
                    return;
                case "goal":
                case "chat":
                case "rename":
                    // Keep the words as written, including spaces.
                    Send(sub, text);
                    return;
                case "rankname":
                    // "rankname 1 guard captain" names officers, so everybody
                    // still knows who is allowed to do what.
                    Send(sub, text);
                    return;
                // These verbs need a guild or player name. Without one, the usage text is printed
                // and nothing is sent.
                case "create":
                case "invite":
                case "kick":
                case "promote":
                case "demote":
                case "leader":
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
            // Each refusal goes both to the centre message and console through Tell and to the
            // chat panel through Answer.
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                Tell(Loc.T("guilds_not_connected"));
                Answer(Loc.T("guilds_not_connected"));
                return;
            }
            if (!On)
            {
                Tell(Loc.T("guilds_off"));
                Answer(Loc.T("guilds_off"));
                return;
            }

            // On a hosting player's machine the command is handled in place with this machine's
            // own uid, and the network is not used.
            if (ZNet.instance.IsServer())
            {
                Handle(ZNet.GetUID(), verb, arg);
                return;
            }

            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || ZRoutedRpc.instance == null)
            {
                Tell(Loc.T("guilds_not_connected"));
                Answer(Loc.T("guilds_not_connected"));
                return;
            }

            // Who you are is never sent up. The server reads it off the
            // connection and from your character itself.
            ZPackage pkg = new ZPackage();
            pkg.Write(verb);
            pkg.Write(arg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CommandRpc, pkg);
            // Only an accept starts the answer timer; any other verb clears a pending one.
            // OnNotice clears it on the first reply, and otherwise Tick reports guilds_no_answer
            // after AnswerSeconds.
            _askedAt = verb == "accept" ? Time.time : -1f;
        }

        /// <summary>
        /// Says something in the panel the player typed in, and only there.
        /// </summary>

        private static void Answer(string text)
        {
            // Any exception from the chat panel is swallowed, so showing an answer never breaks
            // the command path.
            try { Chat.instance?.AddString(text); }
            catch (Exception) { }
        }

        // Serverside

        private static void OnCommand(long sender, ZPackage pkg)
        {
            // Only the server acts on commands. An unreadable package is recorded once through
            // Warn and otherwise ignored. The verb is clipped to 16 characters and lowercased, and
            // the argument is clipped to MaxGoal, before Handle sees them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
            string verb;
            string arg;
            try
            {
                verb = pkg.ReadString();
                arg = pkg.ReadString();
            }
            catch (Exception) { Warn(sender, "sent a guild command that could not be read"); return; }
            Handle(sender, Clip(verb, 16).ToLowerInvariant(), Clip(arg, MaxGoal));
        }

        private static void Handle(long uid, string verb, string arg)
        {
            // Order matters here. The rate limit counts every command before any work, refused and
            // unknown verbs included, and the save is loaded before membership is looked up. The
            // caller's id, name and host come from Parties.Identify on the sender uid, because the
            // package carries only the verb and argument.
            if (!On) { Notice(uid, "guilds_off"); return; }
            if (!Allow(uid)) { Notice(uid, "guilds_slow_down"); return; }
            EnsureLoaded();

            long id;
            string name;
            string host;
            if (!Parties.Identify(uid, out id, out name, out host)) { Notice(uid, "guilds_no_character"); return; }

            Guild mine = GuildOf(id);
            // A player id that is already in a guild must arrive from a host that HostMatches
            // accepts. Otherwise the command is refused as if no character had been found, and the
            // mismatch is logged once.
            if (mine != null && !HostMatches(mine, id, host))
            {
                Warn(uid, "claimed player id " + id + ", which belongs to a guild member on another account");
                Notice(uid, "guilds_no_character");
                return;
            }

            // An unrecognised verb falls through silently, although it has already used one slot
            // of the rate window.
            switch (verb)
            {
                case "create": DoCreate(uid, id, name, host, mine, arg); return;
                case "invite": DoInvite(uid, id, name, mine, arg); return;
                case "accept": DoAccept(uid, id, name, host, mine); return;
                case "decline": DoDecline(uid, id, name); return;
                case "leader": DoHandover(uid, id, name, mine, arg); return;
                case "ask": DoAsk(uid, id, name, mine); return;
                case "leave": DoLeave(uid, id, name, mine); return;
                case "kick": DoKick(uid, id, name, mine, arg); return;
                case "promote": DoRank(uid, id, mine, arg, true); return;
                case "demote": DoRank(uid, id, mine, arg, false); return;
                case "goal": DoGoal(uid, id, name, mine, arg); return;
                case "chat": DoChat(uid, name, mine, arg); return;
                case "rename": DoRename(uid, id, mine, arg); return;
                case "rankname": DoRankName(uid, id, mine, arg); return;
                case "disband": DoDisband(uid, id, mine); return;
            }
        }

        /// <summary>
        /// Fixed-window limit per sender uid. The first command, or the first one more than Window
        /// seconds after the window opened, starts a window with count 1; later ones add 1 and pass
        /// while the count is at most 12. For example, with thirteen commands inside 3 seconds, the
        /// 13th gets count 13 and is refused.
        /// </summary>
        private static bool Allow(long uid)
        {
            float start;
            if (!WindowStart.TryGetValue(uid, out start) || Time.time - start > Window)
            {
                WindowStart[uid] = Time.time;
                WindowCount[uid] = 1;
                return true;
            }
            int had;
            int count = (WindowCount.TryGetValue(uid, out had) ? had : 0) + 1;
            WindowCount[uid] = count;
            return count <= MaxPerWindow;
        }

        /// <summary>
        /// Founding needs a caller with no guild and a cleaned name of at least 3 characters that
        /// no guild uses in any casing. The founder joins as leader with their current host, and
        /// the guild gets a fresh non-zero id. The file is saved and the founder's state is sent at
        /// once instead of waiting for Tick.
        /// </summary>
        private static void DoCreate(long uid, long id, string name, string host, Guild mine, string arg)
        {
            if (mine != null) { Notice(uid, "guilds_leave_first"); return; }
            string founding = CleanName(arg);
            if (founding.Length < MinGuildName)
            {
                Notice(uid, "guilds_name_short",
                    MinGuildName.ToString(CultureInfo.InvariantCulture), MaxGuildName.ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (Named(founding) != null) { Notice(uid, "guilds_name_taken", founding); return; }

            Guild guild = new Guild { Name = founding, Id = NewGuildId(), Leader = id };
            guild.Members.Add(new Member { Id = id, Name = name, Host = host, Rank = RankLeader });
            Note(guild, "founded", name, "");
            All.Add(guild);
            Save();
            RefreshOnline();
            Notice(uid, "guilds_created", founding);
            SendStates(guild);
        }

        /// <summary>
        /// Officers and the leader may invite. The target must be online and named exactly,
        /// ignoring case, as Parties.Identify reports them; two online players with that name make
        /// the request ambiguous. Invites are never written to the file, so they last only while
        /// the server runs.
        /// </summary>
        private static void DoInvite(long uid, long id, string name, Guild mine, string arg)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankOfficer) { Notice(uid, "guilds_only_officer"); return; }
            // The size is checked again in DoAccept, because members can join between the invite
            // and the answer.
            if (mine.Members.Count >= Limit) { Notice(uid, "guilds_full", Limit.ToString(CultureInfo.InvariantCulture)); return; }

            RefreshOnline();
            int matches;
            long target = OnlineNamed(arg, out matches);
            if (matches > 1) { Notice(uid, "guilds_ambiguous", arg); return; }
            if (target == 0) { Notice(uid, "guilds_not_found", arg); return; }
            if (target == id) { Notice(uid, "guilds_not_self"); return; }

            string their = OnlineNow[target].Name;
            Guild busy = GuildOf(target);
            if (busy == mine) { Notice(uid, "guilds_already_yours", their); return; }
            if (busy != null) { Notice(uid, "guilds_target_busy", their); return; }

            // Keyed by the invitee's player id, so a second invite to the same player replaces the
            // first. The guild is recorded by its current name.
            Invites[target] = new Invite { From = id, FromName = name, Guild = mine.Name, At = Time.time };
            Notice(uid, "guilds_invite_sent", their);
            Notice(OnlineNow[target].Uid, "guilds_invited", name, mine.Name);
        }

        /// <summary>
        /// An invite older than InviteSeconds counts as absent and is removed. The invite is used
        /// up before the guild is looked up, so a failed accept cannot be retried with the same
        /// invite.
        /// </summary>
        private static void DoAccept(long uid, long id, string name, string host, Guild mine)
        {
            if (mine != null) { Notice(uid, "guilds_leave_first"); return; }
            Invite invite;
            if (!Invites.TryGetValue(id, out invite) || Time.time - invite.At > InviteSeconds)
            {
                Invites.Remove(id);
                Notice(uid, "guilds_no_invite");
                return;
            }
            Invites.Remove(id);

            // The guild is found again by name. If it was disbanded or renamed in the meantime,
            // Named finds nothing and guilds_invite_gone is sent.
            Guild guild = Named(invite.Guild);
            if (guild == null) { Notice(uid, "guilds_invite_gone"); return; }
            if (guild.Members.Count >= Limit) { Notice(uid, "guilds_full", Limit.ToString(CultureInfo.InvariantCulture)); return; }

            guild.Members.Add(new Member { Id = id, Name = name, Host = host, Rank = RankMember });
            Note(guild, "joined", name, "");
            Save();
            RefreshOnline();
            Notice(uid, "guilds_you_joined", guild.Name);
            // The new member is skipped here because they already received guilds_you_joined.
            TellGuild(guild, id, "guilds_joined", name);
            SendStates(guild);
        }

        /// <summary>
        /// The note is written before removal, so it stays in the guild's log. The leaver is told
        /// and sent an empty state at once. AfterRemoval then deletes the guild if nobody is left,
        /// or passes the lead on, and saves and updates everyone who stayed.
        /// </summary>
        private static void DoLeave(long uid, long id, string name, Guild mine)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            string was = mine.Name;
            Note(mine, "left", name, "");
            Remove(mine, id);
            Notice(uid, "guilds_you_left", was);
            SendEmpty(uid);
            AfterRemoval(mine, name, "guilds_left");
        }

        /// <summary>
        /// An officer can remove members, and the leader can remove members and officers. A target
        /// at or above the caller's rank is refused: an officer (1) kicking a member (0) passes,
        /// but an officer kicking another officer (1 &gt;= 1) is refused.
        /// </summary>
        private static void DoKick(long uid, long id, string name, Guild mine, string arg)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            int mine_rank = RankOf(mine, id);
            if (mine_rank < RankOfficer) { Notice(uid, "guilds_only_officer"); return; }

            int matches;
            Member target = MemberNamed(mine, arg, out matches);
            if (matches > 1) { Notice(uid, "guilds_ambiguous", arg); return; }
            if (target == null) { Notice(uid, "guilds_not_member", arg); return; }
            if (target.Id == id) { Notice(uid, "guilds_not_self"); return; }
            if (target.Rank >= mine_rank) { Notice(uid, "guilds_rank_too_high", target.Name); return; }

            string who = target.Name;
            long who_id = target.Id;
            Note(mine, "kicked", who, name);
            Remove(mine, who_id);
            RefreshOnline();
            Here there;
            // The kicked player is told and emptied only if they are online from a host that
            // matches their membership record.
            if (OnlineNow.TryGetValue(who_id, out there) && HostOk(target, there.Host))
            {
                Notice(there.Uid, "guilds_kicked", name);
                SendEmpty(there.Uid);
            }
            AfterRemoval(mine, who, "guilds_kicked_other");
        }

        /// <summary>
        /// Only the leader changes ranks, and a promotion only lifts a member to officer. Handing
        /// over leadership is DoHandover's job, so promote never creates a leader.
        /// </summary>
        private static void DoRank(long uid, long id, Guild mine, string arg, bool up)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankLeader) { Notice(uid, "guilds_only_leader", NameIn(mine, mine.Leader)); return; }

            int matches;
            Member target = MemberNamed(mine, arg, out matches);
            if (matches > 1) { Notice(uid, "guilds_ambiguous", arg); return; }
            if (target == null) { Notice(uid, "guilds_not_member", arg); return; }
            if (target.Id == id) { Notice(uid, "guilds_not_self"); return; }

            if (up)
            {
                if (target.Rank >= RankOfficer) { Notice(uid, "guilds_already_officer", target.Name); return; }
                target.Rank = RankOfficer;
                Note(mine, "promoted", target.Name, NameIn(mine, id));
                Save();
                RefreshOnline();
                TellGuild(mine, 0, "guilds_promoted", target.Name);
            }
            else
            {
                if (target.Rank <= RankMember) { Notice(uid, "guilds_already_member", target.Name); return; }
                target.Rank = RankMember;
                Note(mine, "demoted", target.Name, NameIn(mine, id));
                Save();
                RefreshOnline();
                TellGuild(mine, 0, "guilds_demoted", target.Name);
            }
            SendStates(mine);
        }

        /// <summary>
        /// Officers and the leader set the goal, and Parties.Safe limits it to MaxGoal. A result
        /// that comes out empty clears the goal and sends guilds_goal_cleared instead of
        /// guilds_goal_set.
        /// </summary>
        private static void DoGoal(long uid, long id, string name, Guild mine, string arg)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankOfficer) { Notice(uid, "guilds_only_officer"); return; }
            string goal = Parties.Safe(arg, MaxGoal);
            mine.Goal = goal;
            Save();
            RefreshOnline();
            if (goal.Length == 0) TellGuild(mine, 0, "guilds_goal_cleared", name);
            else TellGuild(mine, 0, "guilds_goal_set", name, goal);
            SendStates(mine);
        }

        /// <summary>
        /// Any member may chat. The line goes into the guild's history, is saved, is sent as a
        /// notice to every online member including the speaker, and is pushed in a fresh state so
        /// open panels show it.
        /// </summary>
        private static void DoChat(long uid, string name, Guild mine, string arg)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            string line = Parties.Safe(arg, MaxGoal);
            if (line.Length == 0) { Notice(uid, "guilds_chat_empty"); return; }
            mine.History.Add(new ChatLine { Name = Parties.Safe(name, MaxName), Text = line });
            while (mine.History.Count > MaxHistory) mine.History.RemoveAt(0);
            Save();
            RefreshOnline();
            TellGuild(mine, 0, "guilds_chat", name, line);
            SendStates(mine);
        }

        /// <summary>
        /// Leader only. Renaming to the guild's own name in a different casing is allowed, because
        /// the taken check ignores a match on mine itself.
        /// </summary>
        private static void DoRename(long uid, long id, Guild mine, string arg)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankLeader) { Notice(uid, "guilds_only_leader", NameIn(mine, mine.Leader)); return; }

            string founding = CleanName(arg);
            if (founding.Length < MinGuildName)
            {
                Notice(uid, "guilds_name_short",
                    MinGuildName.ToString(CultureInfo.InvariantCulture), MaxGuildName.ToString(CultureInfo.InvariantCulture));
                return;
            }
            Guild taken = Named(founding);
            if (taken != null && taken != mine) { Notice(uid, "guilds_name_taken", founding); return; }

            mine.Name = founding;
            Note(mine, "renamed", founding, NameIn(mine, id));
            Save();
            RefreshOnline();
            TellGuild(mine, 0, "guilds_renamed", founding);
            SendStates(mine);
        }

        /// <summary>What the three ranks are called. The index is first, so the
        /// name can use spaces without the index ever being guessed at.</summary>

        private static void DoRankName(long uid, long id, Guild mine, string arg)
        {
            // Expects "index name": the text before the first space must parse as 0, 1 or 2. "1
            // guard captain" gives rank 1 and name "guard captain". "1" alone has no space and "3
            // x" is out of range, so both get guilds_rank_name_bad.
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankLeader) { Notice(uid, "guilds_only_leader", NameIn(mine, mine.Leader)); return; }

            string raw = arg ?? "";
            int split = raw.IndexOf(' ');
            int rank;
            if (split < 1 || !int.TryParse(raw.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out rank)
                || rank < RankMember || rank > RankLeader)
            {
                Notice(uid, "guilds_rank_name_bad");
                return;
            }
            // CleanRank keeps spaces between words. A name cleaned down to nothing is refused
            // rather than stored empty.
            string named = CleanRank(raw.Substring(split + 1));
            if (named.Length == 0) { Notice(uid, "guilds_rank_name_bad"); return; }

            mine.RankNames[rank] = named;
            Save();
            RefreshOnline();
            TellGuild(mine, 0, "guilds_rank_named", named);
            SendStates(mine);
        }

        /// <summary>
        /// Leader only. Every online member is told, and those whose host matches are also sent an
        /// empty state, before the guild is removed and the file saved. Members who are offline
        /// receive no further state for it.
        /// </summary>
        private static void DoDisband(long uid, long id, Guild mine)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankLeader) { Notice(uid, "guilds_only_leader", NameIn(mine, mine.Leader)); return; }

            RefreshOnline();
            TellGuild(mine, 0, "guilds_disbanded", mine.Name);
            foreach (Member member in mine.Members)
            {
                Here here;
                if (OnlineNow.TryGetValue(member.Id, out here) && HostOk(member, here.Host)) SendEmpty(here.Uid);
            }
            All.Remove(mine);
            Save();
        }

        /// <summary>A new note, newest last, trimmed from the front.</summary>

        private static void Note(Guild guild, string key, string who, string by)
        {
            // Names go through Parties.Safe at MaxName. The key is kept as given, so LogText can
            // look it up later.
            guild.Log.Add(new LogLine { Key = key, Who = Parties.Safe(who, MaxName), By = Parties.Safe(by, MaxName) });
            while (guild.Log.Count > MaxLog) guild.Log.RemoveAt(0);
        }

        /// <summary>
        /// Declining drops the invite and, if the inviter is online, tells them who declined.
        /// Nothing is saved, because invites are never written.
        /// </summary>
        private static void DoDecline(long uid, long id, string name)
        {
            Invite invite;
            if (!Invites.TryGetValue(id, out invite)) { Notice(uid, "guilds_no_invite"); return; }
            Invites.Remove(id);
            Notice(uid, "guilds_you_declined", invite.Guild);
            RefreshOnline();
            Here from;
            if (OnlineNow.TryGetValue(invite.From, out from)) Notice(from.Uid, "guilds_declined", name);
        }

        /// <summary>
        /// Leader only. The old leader steps down to officer, not member, and the target becomes
        /// leader whatever their rank was. Leader moves with them, so RankOf(guild, guild.Leader)
        /// stays RankLeader.
        /// </summary>
        private static void DoHandover(long uid, long id, string name, Guild mine, string arg)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) < RankLeader) { Notice(uid, "guilds_only_leader", NameIn(mine, mine.Leader)); return; }

            int matches;
            Member target = MemberNamed(mine, arg, out matches);
            if (matches > 1) { Notice(uid, "guilds_ambiguous", arg); return; }
            if (target == null) { Notice(uid, "guilds_not_member", arg); return; }
            if (target.Id == id) { Notice(uid, "guilds_not_self"); return; }

            Member mine_self = Find(mine, id);
            if (mine_self != null) mine_self.Rank = RankOfficer;
            target.Rank = RankLeader;
            mine.Leader = target.Id;
            Note(mine, "leader", target.Name, name);
            Save();
            RefreshOnline();
            TellGuild(mine, 0, "guilds_leader_now", target.Name);
            SendStates(mine);
        }

        /// <summary>
        /// Lets a non-leader ping the leader. It works only while the leader is online, and it
        /// changes nothing that is saved.
        /// </summary>
        private static void DoAsk(long uid, long id, string name, Guild mine)
        {
            if (mine == null) { Notice(uid, "guilds_not_in"); return; }
            if (RankOf(mine, id) >= RankLeader) { Notice(uid, "guilds_already_leader"); return; }
            RefreshOnline();
            Here leader;
            if (!OnlineNow.TryGetValue(mine.Leader, out leader))
            {
                Notice(uid, "guilds_leader_away", NameIn(mine, mine.Leader));
                return;
            }
            Notice(uid, "guilds_ask_sent", NameIn(mine, mine.Leader));
            Notice(leader.Uid, "guilds_ask_leader", name);
        }

        /// <summary>
        /// Shared tail of leave and kick. RankOf returns -1 for an id no longer in the guild, so a
        /// leader who left or was removed always triggers a hand-over to Heir.
        /// </summary>
        private static void AfterRemoval(Guild guild, string who, string key)
        {
            if (guild.Members.Count == 0)
            {
                All.Remove(guild);
                Save();
                return;
            }
            bool handed = false;
            if (RankOf(guild, guild.Leader) < RankLeader)
            {
                // The leader has gone, so the most senior person still there
                // carries it on rather than the guild sitting leaderless.
                Member heir = Heir(guild);
                if (heir != null)
                {
                    heir.Rank = RankLeader;
                    guild.Leader = heir.Id;
                    handed = true;
                    Note(guild, "leader", heir.Name, "");
                }
            }
            Save();
            RefreshOnline();
            TellGuild(guild, 0, key, who);
            if (handed) TellGuild(guild, 0, "guilds_leader_now", NameIn(guild, guild.Leader));
            SendStates(guild);
        }

        /// <summary>
        /// Picks the highest rank and, among equals, the one listed first, since only a strictly
        /// higher rank replaces best. For example, [member, officer X, officer Y] gives X. It
        /// returns null only for an empty guild.
        /// </summary>
        private static Member Heir(Guild guild)
        {
            Member best = null;
            foreach (Member member in guild.Members)
                if (best == null || member.Rank > best.Rank) best = member;
            return best;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the following entry. It removes every
        /// membership with that id if one appears twice.
        /// </summary>
        private static void Remove(Guild guild, long id)
        {
            for (int i = guild.Members.Count - 1; i >= 0; i--)
                if (guild.Members[i].Id == id) guild.Members.RemoveAt(i);
        }

        /// <summary>
        /// Keeps letters, digits, hyphens and apostrophes. A run of spaces or underscores becomes
        /// one space, never at the start, and anything else is dropped. Building stops at
        /// MaxGuildName characters before the final trim. For example, "__The  Iron_Wolves!!"
        /// becomes "The Iron Wolves".
        /// </summary>
        private static string CleanName(string text)
        {
            StringBuilder sb = new StringBuilder();
            bool space = false;
            string s = (text ?? "").Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (sb.Length >= MaxGuildName) break;
                if (char.IsLetterOrDigit(c) || c == '-' || c == '\'') { sb.Append(c); space = false; continue; }
                if ((c == ' ' || c == '_') && !space && sb.Length > 0) { sb.Append(' '); space = true; }
            }
            return sb.ToString().Trim();
        }

        /// <summary>Like CleanName, but names a rank, so it can carry words.</summary>

        private static string CleanRank(string text)
        {
            // Unlike CleanName, any whitespace becomes a single space and underscores are dropped.
            // OnState and Parse also run received rank names through it.
            StringBuilder sb = new StringBuilder();
            bool space = false;
            string s = (text ?? "").Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (sb.Length >= MaxGuildName) break;
                if (char.IsLetterOrDigit(c) || c == '-' || c == '\'') { sb.Append(c); space = false; continue; }
                if (char.IsWhiteSpace(c) && !space && sb.Length > 0) { sb.Append(' '); space = true; }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Case-insensitive ordinal match, and the first guild found wins. This is what keeps guild
        /// names unique regardless of casing.
        /// </summary>
        private static Guild Named(string name)
        {
            foreach (Guild guild in All)
                if (string.Equals(guild.Name, name, StringComparison.OrdinalIgnoreCase)) return guild;
            return null;
        }

        /// <summary>
        /// Returns the first case-insensitive exact match and counts all of them, so callers can
        /// refuse when two members share a name.
        /// </summary>
        private static Member MemberNamed(Guild guild, string name, out int count)
        {
            count = 0;
            Member first = null;
            string want = (name ?? "").Trim();
            foreach (Member member in guild.Members)
                if (string.Equals(member.Name, want, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                    if (first == null) first = member;
                }
            return first;
        }

        /// <summary>
        /// Applies the same rule to OnlineNow and returns 0 when nobody matches, so callers run
        /// RefreshOnline first.
        /// </summary>
        private static long OnlineNamed(string name, out int count)
        {
            count = 0;
            long found = 0;
            string want = (name ?? "").Trim();
            foreach (KeyValuePair<long, Here> item in OnlineNow)
                if (string.Equals(item.Value.Name, want, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                    if (found == 0) found = item.Key;
                }
            return found;
        }

        private static Guild GuildOf(long id)
        {
            // Id 0 never matches. Otherwise this is a linear scan over every guild and member, and
            // the first guild listing the id is returned.
            if (id == 0) return null;
            foreach (Guild guild in All)
                if (Find(guild, id) != null) return guild;
            return null;
        }

        private static Member Find(Guild guild, long id)
        {
            foreach (Member member in guild.Members)
                if (member.Id == id) return member;
            return null;
        }

        /// <summary>
        /// Returns -1 for a non-member. That is below every rank, so every permission check refuses
        /// them.
        /// </summary>
        private static int RankOf(Guild guild, long id)
        {
            Member member = Find(guild, id);
            return member == null ? -1 : member.Rank;
        }

        private static string NameIn(Guild guild, long id)
        {
            Member member = Find(guild, id);
            return member == null ? "" : member.Name;
        }

        /// <summary>
        /// A missing host on either side is accepted; two known hosts are compared with
        /// Parties.SameHost.
        /// </summary>
        private static bool HostOk(Member member, string host)
        {
            return string.IsNullOrEmpty(member.Host) || string.IsNullOrEmpty(host) || Parties.SameHost(member.Host, host);
        }

        /// <summary>
        /// Also records the host. A member with no stored host, or one stored as Unbound while the
        /// incoming one is not, takes the incoming host. The change is made in memory only, and the
        /// next Save writes it.
        /// </summary>
        private static bool HostMatches(Guild guild, long id, string host)
        {
            Member member = Find(guild, id);
            if (member == null) return true;
            if (string.IsNullOrEmpty(member.Host) || (Parties.Unbound(member.Host) && !Parties.Unbound(host)))
            {
                member.Host = host ?? "";
                return true;
            }
            return HostOk(member, host);
        }

        private static void RefreshOnline()
        {
            // Rebuilds the whole online map. A hosting player is added under this machine's uid
            // first, then every ready peer that Parties.Identify accepts. A player id already
            // present keeps its first entry.
            OnlineNow.Clear();
            if (ZNet.instance == null) return;
            long id;
            string name;
            string host;
            if (Player.m_localPlayer != null && Parties.Identify(ZNet.GetUID(), out id, out name, out host))
                OnlineNow[id] = new Here { Uid = ZNet.GetUID(), Name = name, Host = host };
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                long their_id;
                string their_name;
                string their_host;
                if (peer != null && peer.IsReady() && Parties.Identify(peer.m_uid, out their_id, out their_name, out their_host)
                    && !OnlineNow.ContainsKey(their_id))
                    OnlineNow[their_id] = new Here { Uid = peer.m_uid, Name = their_name, Host = their_host };
            }
        }

        /// <summary>
        /// Every member at the same rank is sent the same state, so a guild
        /// costs one build per rank it actually has somebody sitting at.
        /// </summary>
        private static void SendStates(Guild guild)
        {
            // The cache is static, so clearing it at both ends keeps packages from one guild or
            // rank from leaking into another call. Members who are offline or on a mismatching
            // host get nothing.
            StateByRank.Clear();
            foreach (Member member in guild.Members)
            {
                Here here;
                if (!OnlineNow.TryGetValue(member.Id, out here) || !HostOk(member, here.Host)) continue;
                ZPackage pkg;
                if (!StateByRank.TryGetValue(member.Rank, out pkg))
                {
                    pkg = BuildState(guild, member.Rank);
                    StateByRank[member.Rank] = pkg;
                }
                Deliver(here.Uid, StateRpc, pkg);
            }
            StateByRank.Clear();
        }

        private static ZPackage BuildState(Guild guild, int forRank)
        {
            // OnState reads this layout in the same order: version, the recipient's rank, name,
            // goal, three rank names, then a member count followed by id, name, rank and online
            // for each member. Next come a chat count with name and text, a log count with key,
            // who and by, and finally the guild id. forRank is the only field that differs between
            // members.
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(forRank);
            pkg.Write(guild.Name ?? "");
            pkg.Write(guild.Goal ?? "");
            for (int i = 0; i <= RankLeader; i++) pkg.Write(guild.RankNames[i] ?? "");
            pkg.Write(guild.Members.Count);
            foreach (Member member in guild.Members)
            {
                bool here;
                Here where;
                here = OnlineNow.TryGetValue(member.Id, out where) && HostOk(member, where.Host);
                pkg.Write(member.Id);
                pkg.Write(member.Name ?? "");
                pkg.Write(member.Rank);
                pkg.Write(here);
            }
            pkg.Write(guild.History.Count);
            foreach (ChatLine line in guild.History)
            {
                pkg.Write(line.Name ?? "");
                pkg.Write(line.Text ?? "");
            }
            pkg.Write(guild.Log.Count);
            foreach (LogLine note in guild.Log)
            {
                pkg.Write(note.Key ?? "");
                pkg.Write(note.Who ?? "");
                pkg.Write(note.By ?? "");
            }
            pkg.Write(guild.Id);
            return pkg;
        }

        private static void SendEmpty(long uid)
        {
            // Same layout as BuildState, with empty name, goal and rank names, zero members, lines
            // and notes, and no id. OnState therefore reads identity 0 and leaves the receiver
            // with no guild.
            ZPackage pkg = new ZPackage();
            pkg.Write(StateVersion);
            pkg.Write(0);
            pkg.Write("");
            pkg.Write("");
            pkg.Write("");
            pkg.Write("");
            pkg.Write("");
            pkg.Write(0);
            pkg.Write(0);
            pkg.Write(0);
            Deliver(uid, StateRpc, pkg);
        }

        private static void Notice(long uid, string key, params string[] args)
        {
            // Sends a text key and its arguments, with null arguments written as empty strings.
            // OnNotice drops any package with more than four arguments or a key it does not know.
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (string a in args) pkg.Write(a ?? "");
            Deliver(uid, NoticeRpc, pkg);
        }

        private static void TellGuild(Guild guild, long skip, string key, params string[] args)
        {
            // skip is a player id to leave out, and callers pass 0 to reach everyone. Offline
            // members and members on a mismatching host are skipped.
            foreach (Member member in guild.Members)
            {
                Here here;
                if (member.Id == skip || !OnlineNow.TryGetValue(member.Id, out here)) continue;
                if (!HostOk(member, here.Host)) continue;
                Notice(here.Uid, key, args);
            }
        }

        private static void Deliver(long uid, string rpc, ZPackage pkg)
        {
            if (ZNet.instance == null) return;
            // For this machine's own uid, the handler is called directly on a copy built from the
            // package bytes. Reading the copy leaves the original unread while SendStates may
            // still reuse it for other members. Remote state packages pass through Resend.Skip
            // first; notices are always sent.
            if (uid == ZNet.GetUID())
            {
                ZPackage copy = new ZPackage(pkg.GetArray());
                if (rpc == StateRpc) OnState(uid, copy);
                else if (rpc == NoticeRpc) OnNotice(uid, copy);
            }
            else if (ZRoutedRpc.instance != null)
            {
                if (rpc != StateRpc || !Resend.Skip(uid, pkg)) ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, pkg);
            }
        }

        // Clientside

        private static void OnState(long sender, ZPackage pkg)
        {
            // The sender must pass ConfigSync.FromServer. Every field is read and checked into
            // locals before anything is stored, so a short or malformed package returns or throws
            // with the previous view untouched.
            if (ZNet.instance == null || pkg == null) return;
            if (!ConfigSync.FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != StateVersion) return;
                int their_rank = pkg.ReadInt();
                string guild_name = Clip(pkg.ReadString(), MaxGuildName);
                string guild_goal = Clip(pkg.ReadString(), MaxGoal);
                string[] guild_ranks = new string[RankLeader + 1];
                for (int i = 0; i <= RankLeader; i++) guild_ranks[i] = CleanRank(pkg.ReadString());
                int n = pkg.ReadInt();
                // Counts above the server's own limits are refused outright, so a bad count cannot
                // ask for a huge list.
                if (n < 0 || n > MaxMembers) return;

                List<Mate> roster = new List<Mate>(n);
                for (int i = 0; i < n; i++)
                {
                    roster.Add(new Mate
                    {
                        Id = pkg.ReadLong(),
                        Name = Clip(pkg.ReadString(), MaxName),
                        Rank = Mathf.Clamp(pkg.ReadInt(), RankMember, RankLeader),
                        Online = pkg.ReadBool(),
                    });
                }

                int lines = pkg.ReadInt();
                if (lines < 0 || lines > MaxHistory) return;
                List<ChatLine> chat = new List<ChatLine>(lines);
                for (int i = 0; i < lines; i++)
                    chat.Add(new ChatLine { Name = Clip(pkg.ReadString(), MaxName), Text = Clip(pkg.ReadString(), MaxGoal) });

                int notes = pkg.ReadInt();
                if (notes < 0 || notes > MaxLog) return;
                List<LogLine> stories = new List<LogLine>(notes);
                for (int i = 0; i < notes; i++)
                    stories.Add(new LogLine { Key = Clip(pkg.ReadString(), 16), Who = Clip(pkg.ReadString(), MaxName), By = Clip(pkg.ReadString(), MaxName) });

                // The key joins every field into one string. Comparing it with _stateKey bumps
                // _viewVersion only when something visible changed, so receiving the same state
                // every two seconds causes no redraw.
                StringBuilder key = new StringBuilder();
                key.Append(their_rank).Append('|').Append(guild_name).Append('|').Append(guild_goal);
                for (int i = 0; i <= RankLeader; i++) key.Append('|').Append(guild_ranks[i]);
                foreach (Mate m in roster) key.Append('|').Append(m.Id).Append(',').Append(m.Name).Append(',').Append(m.Rank).Append(',').Append(m.Online ? 1 : 0);
                foreach (ChatLine line in chat) key.Append('|').Append(line.Name).Append(':').Append(line.Text);
                foreach (LogLine note in stories) key.Append('|').Append(note.Key).Append(':').Append(note.Who).Append(':').Append(note.By);

                // The identity comes last so a build that knows nothing about
                // it reads what it always did and simply ignores what it cannot.
                long identity = pkg.GetPos() + sizeof(long) <= pkg.Size() ? pkg.ReadLong() : 0;
                key.Append('|').Append(identity);
                string state_key = key.ToString();

                // From here on the cache is replaced. Empty rank names fall back to the
                // guilds_rank_* keys through Loc.T.
                Mates.Clear();
                Mates.AddRange(roster);
                for (int i = 0; i <= RankLeader; i++)
                    _rankNames[i] = string.IsNullOrEmpty(guild_ranks[i]) ? Loc.T(i == RankLeader ? "guilds_rank_leader" : i == RankOfficer ? "guilds_rank_officer" : "guilds_rank_member") : guild_ranks[i];
                History.Clear();
                History.AddRange(chat);
                Story.Clear();
                Story.AddRange(stories);
                _rank = Mathf.Clamp(their_rank, RankMember, RankLeader);
                _name = guild_name;
                _goal = guild_goal;
                // A state without members, such as the one SendEmpty builds, leaves _guildId at 0,
                // so InGuild reports no membership for any guild.
                _guildId = roster.Count > 0 ? identity : 0;
                _stateAt = Time.time;
                if (state_key != _stateKey)
                {
                    _stateKey = state_key;
                    _viewVersion++;
                }

                // The host has no invitations of its own - they live on the
                // server - so the local copy has to be dropped here once they
                // have joined or been answered elsewhere.
                if (roster.Count > 0)
                {
                    _inviteFrom = null;
                    _inviteGuild = null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not read a guild update from the server: " + e.Message);
            }
        }

        private static void OnNotice(long sender, ZPackage pkg)
        {
            // Accepts only packages from the server, with at most four clipped arguments and a key
            // that starts with guilds_ and that Loc.Has knows for English.
            if (ZNet.instance == null || pkg == null) return;
            if (!ConfigSync.FromServer(sender)) return;

            string key;
            string[] args;
            try
            {
                key = pkg.ReadString();
                int n = pkg.ReadInt();
                if (n < 0 || n > 4) return;
                args = new string[n];
                for (int i = 0; i < n; i++) args[i] = Clip(pkg.ReadString(), MaxGoal);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Could not read a guild message from the server: " + e.Message); return; }
            if (key == null || !key.StartsWith("guilds_", StringComparison.Ordinal) || !Loc.Has("English", key)) return;

            object[] fill = args;
            string text = Loc.T(key, fill);
            // Any reply except a chat line or an incoming invite counts as the answer to a pending
            // accept, and is also shown in the chat panel.
            if (_askedAt >= 0f && key != "guilds_chat" && key != "guilds_invited")
            {
                _askedAt = -1f;
                Answer(text);
            }
            // Chat lines go to the chat panel and the console but not to the centre of the screen.
            if (key == "guilds_chat")
            {
                try { Chat.instance?.AddString(text); }
                catch (Exception) { }
                Print(text);
                return;
            }
            // An invite is remembered for ListText and HasInvite and shown in chat, centre screen
            // and console. With fewer than two arguments it falls through to Tell like any other
            // notice.
            if (key == "guilds_invited" && args.Length > 1)
            {
                _inviteFrom = args[0];
                _inviteGuild = args[1];
                _inviteAt = Time.time;
                try { Chat.instance?.AddString(text); }
                catch (Exception) { }
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
                Print(text);
            }
            else Tell(text);
        }

        // Deciding whether two players share a guild
        //
        // On the server the saved guilds decide. A client only knows the
        // roster it was last sent, and never trusts a name another client
        // sends.

        private static long LocalId()
        {
            // Returns 0 without a local player, and the membership checks treat 0 as nobody.
            return Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();
        }

        private static bool HasMate(long id)
        {
            // Looks only at the roster from the last state received.
            foreach (Mate mate in Mates) if (mate.Id == id) return true;
            return false;
        }

        private static long NewGuildId()
        {
            long id;
            do
            {
                // A random number from 1 to int.MaxValue - 1 is shifted left by 31 bits and XORed
                // with the low 31 bits of the current UTC tick count. The draw repeats while the
                // result is 0 or already used by a loaded guild.
                id = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ (DateTime.UtcNow.Ticks & 0x7fffffff);
            } while (id == 0 || GuildWithId(id) != null);
            return id;
        }

        private static Guild GuildWithId(long id)
        {
            // Linear scan; only NewGuildId uses it, to avoid reusing an id.
            foreach (Guild guild in All) if (guild.Id == id) return guild;
            return null;
        }

        /// <summary>
        /// Worlds written before a guild had an identity load it as zero.
        /// Every such guild is given one here, so two of them cannot both read
        /// as unnamed and a member can never stand for the wrong one.
        /// </summary>

        private static bool GiveIds()
        {
            // Also gives a fresh id to the later of two guilds that loaded with the same id, while
            // the first keeps it. Returns true when anything changed, so EnsureLoaded saves at
            // once.
            bool changed = false;
            HashSet<long> used = new HashSet<long>();
            foreach (Guild guild in All)
            {
                if (guild.Id == 0 || !used.Add(guild.Id))
                {
                    guild.Id = NewGuildId();
                    used.Add(guild.Id);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Is this player a member of the given guild?</summary>

        internal static bool InGuild(long playerId, long guildId)
        {
            // On the server, membership comes from the saved guilds. On a client, only the local
            // player and the last roster count, and only when the last state carried this guild's
            // id.
            if (!On || playerId == 0 || guildId == 0) return false;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                EnsureLoaded();
                Guild guild = GuildOf(playerId);
                return guild != null && guild.Id == guildId;
            }
            return _guildId == guildId && (playerId == LocalId() || HasMate(playerId));
        }

        /// <summary>The server's rank for somebody in the given guild, or -1.</summary>
        internal static int ServerRank(long playerId, long guildId)
        {
            // Returns -1 off the server, while guilds are off, for a zero id, or when the player's
            // guild is not the one asked about.
            if (!On || ZNet.instance == null || !ZNet.instance.IsServer() || playerId == 0 || guildId == 0) return -1;
            EnsureLoaded();
            Guild guild = GuildOf(playerId);
            if (guild == null || guild.Id != guildId) return -1;
            return RankOf(guild, playerId);
        }

        /// <summary>Do these two share a guild?</summary>

        internal static bool SameGuild(long a, long b)
        {
            // Nobody shares a guild with themselves here. A client can only answer for players in
            // its own last roster, so two members of some other guild read as false there.
            if (!On || a == 0 || b == 0 || a == b) return false;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                EnsureLoaded();
                Guild guild = GuildOf(a);
                return guild != null && Find(guild, b) != null;
            }
            return HasMate(a) && HasMate(b);
        }

        /// <summary>
        /// Wanted by a member against a member.
        ///
        /// This runs where the blow lands, so it has to be certain before it
        /// says no. A duel between the two still lets the blow through.
        /// </summary>

        internal static bool BlocksHit(Character victim, HitData hit)
        {
            // Only the local player's own character is protected, and only against another
            // player's hit. The hit still lands during a duel with the attacker, or when
            // Parties.LetFriendlyEffectThrough accepts it.
            if (!FriendlyFireOff || hit == null || victim == null) return false;
            if (!(victim is Player who) || who != Player.m_localPlayer) return false;
            if (!(hit.GetAttacker() is Player attacker) || attacker == who) return false;

            long theirs = attacker.GetPlayerID();
            if (!SameGuild(who.GetPlayerID(), theirs)) return false;
            if (Parties.InDuelWith(theirs)) return false;
            return !Parties.LetFriendlyEffectThrough(hit);
        }

        /// <summary>
        /// Does somebody's ward reach a member of their own guild?
        ///
        /// Gated: a ward belongs to the player who laid it, never to a name
        /// nobody chose. With the option off this does nothing at all.
        /// </summary>

        internal static bool WardLetsIn(PrivateArea area, long playerId)
        {
            // False unless ward sharing is on and Parties.WardOwner yields an owner. After that,
            // owner and player must share a guild under SameGuild's server or client rules.
            if (!WardsShared || area == null) return false;
            long owner;
            if (!Parties.WardOwner(area, out owner)) return false;
            return SameGuild(owner, playerId);
        }

        /// <summary>Says when a ward you stand near belongs to somebody you are with.</summary>

        internal static string WardHover(PrivateArea area, string text)
        {
            // Adds the groups_ward_member line only for another member's ward, and only if the
            // hover text does not already contain it.
            if (!WardsShared || area == null || string.IsNullOrEmpty(text) || Player.m_localPlayer == null) return text;
            long mine = LocalId();
            long owner;
            if (!Parties.WardOwner(area, out owner) || owner == mine || !SameGuild(owner, mine)) return text;
            string added = Loc.T("groups_ward_member");
            return text.Contains(added) ? text : text + "\n" + added;
        }

        // What a player reads

        /// <summary>The radial menu's guide page on what has changed.</summary>
        internal static string GuideTitle() { return Loc.T("guilds_guide_title"); }

        /// <summary>
        /// The guide page's text, with the rules that are switched on.
        /// Empty while guilds are off.
        /// </summary>
        internal static string GuideText()
        {
            // Each enabled rule adds its own paragraph after the body, which states the current
            // size limit.
            if (!On) return "";
            StringBuilder sb = new StringBuilder();

            sb.Append(Loc.T("guilds_guide_body",
                Limit.ToString(CultureInfo.InvariantCulture)));

            if (WardsShared) sb.Append("\n\n").Append(Loc.T("guilds_guide_wards", Parties.KeyText()));
            if (FriendlyFireOff) sb.Append("\n\n").Append(Loc.T("guilds_guide_friendly"));

            return sb.ToString();
        }

        /// <summary>Everybody you can see, and how much they can do.</summary>

        private static string ListText()
        {
            // Without a roster, shows a pending invite or the no-guild text. The local player is
            // always listed as online, whatever the roster says.
            if (Mates.Count == 0) return HasInvite ? Loc.T("guilds_list_invite", InviteFrom, InviteGuild) : Loc.T("guilds_list_none");
            StringBuilder sb = new StringBuilder();
            sb.Append(Loc.T("guilds_list_head", _name, Mates.Count.ToString(CultureInfo.InvariantCulture),
                Limit.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrEmpty(_goal)) sb.Append('\n').Append(Loc.T("guilds_list_goal", _goal));
            long mine = LocalId();
            foreach (Mate mate in Mates)
            {
                sb.Append("\n  ").Append(mate.Name);
                sb.Append(" (").Append(RankName(mate.Rank));
                sb.Append(", ").Append(Loc.T(mate.Id == mine || mate.Online ? "guilds_list_online" : "guilds_list_offline"));
                sb.Append(')');
            }
            return sb.ToString();
        }

        /// <summary>
        /// What one remembered note says, in this client's own language.
        ///
        /// The note keeps keys, not text, so a player who plays in German or
        /// French reads what the guild actually did instead of whatever was
        /// translated on the day it happened. An unknown key reads as nothing.
        /// </summary>

        internal static string LogText(LogLine note)
        {
            // A note with no By uses the _alone key with one argument: a joined note reads
            // guilds_log_joined_alone. A kicked note with By set reads guilds_log_kicked with who
            // and by.
            if (note == null) return "";
            bool has_by = note.By.Length > 0;
            string key = "guilds_log_" + note.Key + (has_by ? "" : "_alone");
            if (!Loc.Has("English", key)) return "";
            return has_by ? Loc.T(key, note.Who, note.By) : Loc.T(key, note.Who);
        }

        private static string HistoryText()
        {
            // Notes whose key LogText cannot resolve come back empty and are left out of the list.
            if (Mates.Count == 0) return Loc.T("guilds_list_none");
            if (Story.Count == 0) return Loc.T("guilds_history_none");
            StringBuilder sb = new StringBuilder();
            sb.Append(Loc.T("guilds_history_head", _name));
            foreach (LogLine note in Story)
            {
                string line = LogText(note);
                if (line.Length > 0) sb.Append("\n  ").Append(line);
            }
            return sb.ToString();
        }

        private static string RankName(int rank)
        {
            return RankLabel(rank);
        }

        /// <summary>
        /// The leader's own name for a rank, or the stock one, so an unnamed
        /// guild still reads as it always did.
        /// </summary>

        internal static string RankLabelOf(int rank) { return RankLabel(rank); }

        private static string RankLabel(int rank)
        {
            // Clamps first, so any integer is a valid index: 7 reads as the leader's label and -1
            // as the member's.
            rank = Mathf.Clamp(rank, RankMember, RankLeader);
            string theirs = _rankNames[rank];
            if (!string.IsNullOrEmpty(theirs)) return theirs;
            return Loc.T(rank == RankLeader ? "guilds_rank_leader" : rank == RankOfficer ? "guilds_rank_officer" : "guilds_rank_member");
        }

        private static void Tell(string text)
        {
            // Shows the text in the centre of the screen when there is a local player, and always
            // prints it to the console.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
            Print(text);
        }

        private static void Print(string text)
        {
            // Any exception from the console is swallowed, like Answer does for chat.
            try { Console.instance?.Print(text); }
            catch (Exception) { }
        }

        private static void Warn(long uid, string what)
        {
            // Remembers up to 512 distinct peer-and-message pairs. After that, new warnings are no
            // longer logged, which bounds the set.
            string key = uid.ToString(CultureInfo.InvariantCulture) + " " + what;
            if (Warned.Count < 512 && Warned.Add(key))
                Plugin.Log.LogWarning("Guilds: peer " + key + ".");
        }

        private static string Clip(string text, int max)
        {
            // Null becomes an empty string, and longer text is cut to its first max characters.
            if (text == null) return "";
            return text.Length > max ? text.Substring(0, max) : text;
        }

        // Saving, next to the world

        private static string PathFor()
        {
            // A local world keeps the file beside its .db, so "Midgard.db" becomes
            // "Midgard.cysara-guilds.json". Otherwise, or if that throws, the config folder is
            // used with every character of the world name other than a letter, digit, hyphen or
            // underscore turned into "_", so "My World!" gives "cysara-guilds-My_World_.json".
            World world = ZNet.World;
            if (world == null) return null;
            try
            {
                if (world.m_fileSource == FileHelpers.FileSource.Local)
                {
                    string db = world.GetDBPath();
                    if (!string.IsNullOrEmpty(db) && db.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                        return db.Substring(0, db.Length - 3) + ".cysara-guilds.json";
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Guilds: no world save path, using the config folder: " + e.Message); }

            StringBuilder clean = new StringBuilder();
            string raw = world.m_name ?? "world";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                clean.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return Path.Combine(Paths.ConfigPath, "cysara-guilds-" + clean + ".json");
        }

        private static void EnsureLoaded()
        {
            // Server only. Loads once per save path, and a new path clears guilds and invites
            // first. A missing file simply starts with no guilds.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string path = PathFor();
            if (path == null || path == _path) return;

            _path = path;
            All.Clear();
            Invites.Clear();
            try
            {
                if (File.Exists(path))
                {
                    Parse(File.ReadAllText(path, Encoding.UTF8));
                    if (GiveIds()) Save();
                    Plugin.Log.LogInfo("Guilds: loaded " + All.Count + " guild(s) from " + path + ".");
                }
            }
            catch (Exception e)
            {
                // On a read or parse failure nothing partly loaded is kept. The bad file is copied
                // aside first, because the next Save writes over that path.
                All.Clear();
                try { File.Copy(path, path + ".unreadable", true); }
                catch (Exception) { }
                Plugin.Log.LogWarning("Guilds: could not read " + path +
                                      ", so the world starts with no guilds. A copy was kept beside it as .unreadable. " + e.Message);
            }
        }

        private static void Save()
        {
            // Nothing is written until EnsureLoaded has set a path. The JSON goes to a .tmp file
            // first and is then swapped in with File.Replace; if that throws, the old file is
            // deleted and the new one moved into place.
            if (_path == null) return;
            string tmp = _path + ".tmp";
            try
            {
                File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    try { File.Replace(tmp, _path, null); return; }
                    catch (Exception) { File.Delete(_path); }
                }
                File.Move(tmp, _path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guilds: could not save " + _path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Written without a JSON library, the same way Parties does it.
        /// </summary>

        private static string ToJson()
        {
            // Guilds are written in the order of All. Ids, leader and member ranks are written as
            // quoted strings, and Parse reads them back with Parties.JsonLong.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n  \"guilds\": [");
            for (int i = 0; i < All.Count; i++)
            {
                Guild guild = All[i];
                sb.Append(i > 0 ? "," : "").Append("\n    {\"name\": ");
                Quote(sb, guild.Name);
                sb.Append(", \"id\": \"").Append(guild.Id.ToString(CultureInfo.InvariantCulture)).Append("\"");
                sb.Append(", \"leader\": \"").Append(guild.Leader.ToString(CultureInfo.InvariantCulture)).Append("\", \"goal\": ");
                Quote(sb, guild.Goal);
                sb.Append(", \"ranks\": [");
                for (int k = 0; k <= RankLeader; k++)
                {
                    sb.Append(k > 0 ? ", " : "");
                    Quote(sb, guild.RankNames[k]);
                }
                sb.Append("], \"history\": [");
                for (int h = 0; h < guild.History.Count; h++)
                {
                    ChatLine line = guild.History[h];
                    sb.Append(h > 0 ? ", " : "").Append("{\"name\": ");
                    Quote(sb, line.Name);
                    sb.Append(", \"text\": ");
                    Quote(sb, line.Text);
                    sb.Append("}");
                }
                sb.Append("], \"log\": [");
                for (int h = 0; h < guild.Log.Count; h++)
                {
                    LogLine note = guild.Log[h];
                    sb.Append(h > 0 ? ", " : "").Append("{\"key\": ");
                    Quote(sb, note.Key);
                    sb.Append(", \"who\": ");
                    Quote(sb, note.Who);
                    sb.Append(", \"by\": ");
                    Quote(sb, note.By);
                    sb.Append("}");
                }
                sb.Append("], \"members\": [");
                for (int j = 0; j < guild.Members.Count; j++)
                {
                    Member member = guild.Members[j];
                    sb.Append(j > 0 ? ", " : "").Append("{\"id\": \"").Append(member.Id.ToString(CultureInfo.InvariantCulture)).Append("\", \"name\": ");
                    Quote(sb, member.Name);
                    sb.Append(", \"host\": ");
                    Quote(sb, member.Host);
                    sb.Append(", \"rank\": \"").Append(member.Rank.ToString(CultureInfo.InvariantCulture)).Append("\"}");
                }
                sb.Append("]}");
            }
            sb.Append("\n  ]\n}\n");
            return sb.ToString();
        }

        private static void Quote(StringBuilder sb, string text)
        {
            sb.Append('"');
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        private static void Parse(string json)
        {
            // Reads the object ToJson writes, using Parties.ReadJson. A guild is skipped when it
            // has no members list, when its cleaned name is under 3 characters or already taken
            // (the earlier guild wins), or when no valid member remains. Ids may load as 0 here,
            // and GiveIds fixes them afterwards.
            int i = 0;
            Dictionary<string, object> root = Parties.ReadJson(json, ref i) as Dictionary<string, object>;
            object data;
            if (root == null || !root.TryGetValue("guilds", out data)) return;
            List<object> list = data as List<object>;
            if (list == null) return;

            foreach (object entry in list)
            {
                Dictionary<string, object> map = entry as Dictionary<string, object>;
                object data2;
                if (map == null || !map.TryGetValue("members", out data2)) continue;
                List<object> theirs = data2 as List<object>;
                if (theirs == null) continue;

                string guild_name = CleanName(Parties.JsonString(map, "name"));
                if (guild_name.Length < MinGuildName || Named(guild_name) != null) continue;

                Guild guild = new Guild { Name = guild_name, Id = Parties.JsonLong(map, "id"), Leader = Parties.JsonLong(map, "leader"), Goal = Clip(Parties.JsonString(map, "goal"), MaxGoal) };

                object data_ranks;
                if (map.TryGetValue("ranks", out data_ranks))
                {
                    List<object> named = data_ranks as List<object>;
                    if (named != null)
                        for (int r = RankMember; r <= RankLeader && r < named.Count; r++)
                        {
                            // Only non-empty cleaned names replace the defaults, and entries past
                            // the third are ignored.
                            string one = CleanRank(named[r] as string);
                            if (one.Length > 0) guild.RankNames[r] = one;
                        }
                }

                // A world saved before the guild page had a chat has no history.
                object data3;
                if (map.TryGetValue("history", out data3))
                {
                    List<object> lines = data3 as List<object>;
                    if (lines != null)
                        foreach (object akey in lines)
                        {
                            // Stops at MaxHistory entries, keeping those listed first in the file.
                            // Lines with empty text are skipped.
                            if (guild.History.Count >= MaxHistory) break;
                            Dictionary<string, object> line = akey as Dictionary<string, object>;
                            if (line == null) continue;
                            string text = Clip(Parties.JsonString(line, "text"), MaxGoal);
                            if (text.Length > 0) guild.History.Add(new ChatLine { Name = Clip(Parties.JsonString(line, "name"), MaxName), Text = text });
                        }
                }

                object data4;
                if (map.TryGetValue("log", out data4))
                {
                    List<object> notes = data4 as List<object>;
                    if (notes != null)
                        foreach (object rkey in notes)
                        {
                            // Same rule for notes: stops at MaxLog, and notes whose clipped key is
                            // empty are skipped.
                            if (guild.Log.Count >= MaxLog) break;
                            Dictionary<string, object> note = rkey as Dictionary<string, object>;
                            if (note == null) continue;
                            string k = Clip(Parties.JsonString(note, "key"), 16);
                            if (k.Length > 0) guild.Log.Add(new LogLine { Key = k, Who = Clip(Parties.JsonString(note, "who"), MaxName), By = Clip(Parties.JsonString(note, "by"), MaxName) });
                        }
                }
                foreach (object mkey in theirs)
                {
                    Dictionary<string, object> one = mkey as Dictionary<string, object>;
                    if (one == null) continue;
                    long id = Parties.JsonLong(one, "id");
                    // Members with id 0 or a repeated id are skipped, at most MaxMembers are kept,
                    // and stored ranks are clamped to 0..2.
                    if (id == 0 || Find(guild, id) != null || guild.Members.Count >= MaxMembers) continue;
                    guild.Members.Add(new Member { Id = id, Name = Clip(Parties.JsonString(one, "name"), MaxName), Host = Clip(Parties.JsonString(one, "host"), MaxName), Rank = Mathf.Clamp((int)Parties.JsonLong(one, "rank"), RankMember, RankLeader) });
                }
                if (guild.Members.Count == 0) continue;
                // A missing or demoted leader is replaced the same way AfterRemoval does it, but
                // without a log note.
                if (RankOf(guild, guild.Leader) < RankLeader)
                {
                    Member heir = Heir(guild);
                    if (heir != null) { heir.Rank = RankLeader; guild.Leader = heir.Id; }
                }
                All.Add(guild);
            }
        }

        // The console command

        private sealed class GuildCommand : ConsoleCommand
        {
            /// <summary>
            /// Init registers this as the "guild" console command, and Run hands its words to
            /// Guilds.Run.
            /// </summary>
            public override string Name => "guild";
            public override string Help => Loc.T("guilds_help");

            public override void Run(string[] args)
            {
                Guilds.Run(args);
            }

            public override List<string> CommandOptionList()
            {
                return new List<string>(Verbs);
            }
        }

        /// <summary>
        /// Server-only record of an open invite: the sender's id and name, the guild's name at the
        /// time, and the Time.time when it was sent.
        /// </summary>
        private struct Invite
        {
            public long From;
            public string FromName;
            public string Guild;
            public float At;
        }

        /// <summary>
        /// Where an online player can be reached: the peer uid used for routing, plus the name and
        /// host Parties.Identify reported.
        /// </summary>
        private struct Here
        {
            public long Uid;
            public string Name;
            public string Host;
        }


        /// <summary>
        /// One roster entry as a client received it. Online is the server's view when the state was
        /// built.
        /// </summary>
        internal struct Mate
        {
            public long Id;
            public string Name;
            public int Rank;
            public bool Online;
        }
    }
}
