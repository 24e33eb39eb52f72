/*
 * Lets a server admin see who is online and make a player an admin, remove an admin, kick, ban or
 * unban, by changing ZNet's own admin and ban lists through reflection. A client's Ask sends an
 * action and a target to the server as a routed RPC. OnRequest drops requests that arrive too
 * fast, then checks the format, admin status and AdminLock before Apply runs, and answers with
 * either a Refusal or a Build package holding the message and fresh lists. OnResult accepts only
 * the server's answer and hands it to Read, which fills Current before the panel is told. Build,
 * Refusal and Read must keep one field order, and Format guards that order.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using Jotunn;
using UnityEngine;

namespace CysaRa.Content
{
    // The admin panel's Players tab: who's on the server, and the way to make one of them an admin
    // or kick or ban them. Does it through the game's own admin lists, so there's nothing separate,
    // and answers only a Valheim admin who's also allowed by the admin panel's lock.
    internal static class AdminPlayers
    {
        /// <summary>
        /// Requests go from a client to the server under this name, and answers go back to the
        /// asker under ResultRpc.
        /// </summary>
        internal const string RequestRpc = "CysaRa_AdminPlayers";
        internal const string ResultRpc = "CysaRa_AdminPlayersResult";
        /// <summary>
        /// Every package starts with this number. If the number doesn't match, either side returns
        /// a message instead of reading on, so change it whenever the field order in Build, Refusal
        /// or Read changes.
        /// </summary>
        private const int Format = 1;
        /// <summary>
        /// The largest list length Count accepts. A larger or negative length throws instead of
        /// looping over bad data.
        /// </summary>
        private const int MaxCount = 2000;
        /// <summary>
        /// The number of seconds between accepted requests from one sender. With one accepted at
        /// 10.0, a request at 10.2 is dropped without an answer and one at 10.3 is accepted,
        /// because the time is measured from the last accepted request.
        /// </summary>
        private const float Cooldown = 0.25f;

        /// <summary>
        /// The code below treats a null here, or a null list it returns, as the lists being
        /// unavailable, rather than dereferencing it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNet, SyncedList> AdminListRef =
            SafeAccess.FieldRef<ZNet, SyncedList>("m_adminList");
        private static readonly AccessTools.FieldRef<ZNet, SyncedList> BannedListRef =
            SafeAccess.FieldRef<ZNet, SyncedList>("m_bannedList");
        /// <summary>
        /// Calls ZNet's own id matching for list membership. Every use checks for null first.
        /// </summary>
        private static readonly System.Func<ZNet, SyncedList, string, bool> ContainsId =
            SafeAccess.Call<System.Func<ZNet, SyncedList, string, bool>>(typeof(ZNet), "ListContainsId");
        private static readonly MethodInfo SendAdminList =
            AccessTools.Method(typeof(ZNet), "SendAdminList");
        /// <summary>
        /// Holds the time of each sender's last accepted request, keyed by peer uid.
        /// </summary>
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();

        // The latest list the server sent, for the panel to read back out.
        internal static Lists Current;

        // Sends an admin action to the server to apply, or applies it, when this app is the
        // server. The answer comes back as a message and a fresh list, so the head can see
        // whether what they named resolved to anyone.
        internal static void Ask(string action, string target)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return;
            }

            // On the server there is no round trip. Apply runs with the host's name and id, and
            // the result is packed by Build and read straight back by Read. Current is filled by
            // the same path a client uses, and the IsAdmin and AdminLock checks of OnRequest are
            // not part of this path.
            if (net.IsServer())
            {
                string local = Apply(LocalName(), AdminLock.LocalFullId(), action, target);
                string localMessage;
                Read(Build(local, AdminLock.LocalFullId()), out localMessage);
                AdminPanel.PlayersArrived(localMessage, true);
                return;
            }

            ZNetPeer server = net.GetServerPeer();
            // Without a server peer or routed RPC, the panel gets the no-server message and
            // nothing is sent.
            if (server == null || ZRoutedRpc.instance == null)
            {
                AdminPanel.PlayersArrived(Loc.T("tabs_no_server"), true);
                return;
            }

            // The fields are Format, action and target, in the order OnRequest reads them. A null
            // is sent as an empty string, which Apply treats as a plain list refresh.
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(action ?? "");
            package.Write(target ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc, package);
        }

        internal static void OnRequest(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || package == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            // Unknown senders, and peers without a socket, are ignored without an answer, because
            // the socket's host name is the id that everything below checks.
            ZNetPeer asker = net.GetPeer(sender);
            if (asker == null || asker.m_socket == null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (LastRequest.TryGetValue(sender, out float last) && now - last < Cooldown)
            {
                return;
            }

            // The time is recorded before the package is parsed, so a malformed or refused request
            // still starts the cooldown.
            LastRequest[sender] = now;

            int format;
            string action;
            string target;
            // A short or malformed package throws here. The error is logged and the request gets
            // no answer.
            try
            {
                format = package.ReadInt();
                action = package.ReadString();
                target = package.ReadString();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read a player list request from peer {sender}: {ex.Message}");
                return;
            }

            // This host name is the id checked against the lock, compared for self in Apply, and
            // used for the You flag in Build.
            string hostName = asker.m_socket.GetHostName();
            string message;
            bool applied = false;
            // The checks run in a fixed order: format, then Valheim admin, then the admin panel
            // lock. The first one that fails chooses the refusal message.
            if (format != Format)
            {
                message = Loc.T("tabs_format_talk");
            }
            else if (!AdminPanel.IsAdmin(sender))
            {
                message = Loc.T("tabs_only_admins");
                Plugin.Log.LogWarning($"Peer {sender} ({asker.m_playerName}) asked for the admin player list without being an admin.");
            }
            else if (!AdminLock.PeerAllowed(hostName))
            {
                message = AdminLock.Locked;
                Plugin.Log.LogWarning($"Peer {sender} ({asker.m_playerName}) is an admin but isn't on Admin panel Steam IDs, so their player list request was refused.");
            }
            else
            {
                applied = true;
                message = Apply(asker.m_playerName, hostName, action, target);
            }

            // An applied action rides back with the list it changed, so the head sees resolution
            // and result in one trip; anything refused goes back without a list.
            ZPackage result = applied ? Build(message, hostName) : Refusal(message);
            // The answer goes back only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, result);
        }

        internal static void OnResult(long sender, ZPackage package)
        {
            // The answer is only believed when it's the server's.
            if (package == null || (ZNet.instance != null && ZNet.instance.IsServer()) || !ConfigSync.FromServer(sender))
            {
                return;
            }

            // If Read throws, PlayersArrived is not called and Current keeps its previous value,
            // because Read assigns Current only at the end.
            try
            {
                Read(package, out string message);
                AdminPanel.PlayersArrived(message, false);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read the player list from the server: {ex.Message}");
            }
        }

        private static string LocalName()
        {
            // Falls back to a localized name when there is no local player.
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : Loc.T("tabs_the_host");
        }

        // Applies one action and says, in words, what happened or why it didn't. Keeps the
        // guards in one place: you can't take yourself off as the last admin, which would leave
        // a server nobody can administer, and you can't kick or ban yourself or the host.
        private static string Apply(string who, string whoId, string action, string target)
        {
            ZNet net = ZNet.instance;
            // Either list is null when ZNet is gone or the field reference could not be made.
            SyncedList admins = net != null && AdminListRef != null ? AdminListRef(net) : null;
            SyncedList banned = net != null && BannedListRef != null ? BannedListRef(net) : null;
            // The action is normalized, so " Kick " becomes "kick". Null and blank become the
            // empty refresh case.
            action = (action ?? "").Trim().ToLowerInvariant();

            // A refresh, which is how the panel opens: nothing to change, just the list out.
            if (action == "list" || action.Length == 0)
            {
                // The empty message still goes out through Build with the full lists. This is
                // checked before the list check below, so a refresh works even when the lists are
                // unavailable, and WriteList then sends them as empty.
                return "";
            }

            if (admins == null || banned == null || ContainsId == null)
            {
                return Loc.T("tabs_lists_not_loaded");
            }

            // Clean returns null for blank, overlong or badly formed input, so nothing below sees
            // such a target.
            target = Clean(target);
            if (target == null)
            {
                return Loc.T("tabs_bad_id");
            }

            ZNetPeer found = FindPeer(target);
            // Messages name an online player as "Name (id)" and an offline one by id alone.
            string name = found != null ? found.m_playerName + " (" + target + ")" : target;
            // For an online player, the string stored in a list is the peer's own host name, not
            // the form that was typed.
            string host = found != null ? found.m_socket.GetHostName() : target;
            // Both ids go through AdminLock.FullId and are compared ignoring case, so differently
            // typed forms of the asker's own id still count as self.
            bool self = SameId(target, whoId);

            switch (action)
            {
                case "admin":
                {
                    // Stops a duplicate entry when the id is already on the list in any form that
                    // ZNet matches.
                    if (ContainsId(net, admins, target))
                    {
                        return Loc.T("tabs_already_admin", name);
                    }

                    admins.Add(host);
                    Resend(net);
                    Plugin.Log.LogInfo($"Admin {who} made {name} an admin.");
                    return Loc.T("tabs_now_admin", name);
                }
                case "unadmin":
                {
                    // Collects every entry that names this id, whatever its form, so all of them
                    // are removed together.
                    List<string> kept = Matching(admins, target);
                    if (kept.Count == 0)
                    {
                        return Loc.T("tabs_not_on_admin_list", name);
                    }

                    // Taking yourself off the last one would leave a server no one can admin.
                    if (self && admins.Count() <= kept.Count)
                    {
                        return Loc.T("tabs_last_admin");
                    }

                    foreach (string id in kept)
                    {
                        admins.Remove(id);
                    }

                    Resend(net);
                    Plugin.Log.LogInfo($"Admin {who} took {name} off the admin list.");
                    return Loc.T("tabs_not_admin_anymore", name);
                }
                case "kick":
                {
                    // Self is checked before the host and online checks. IsHost then refuses the
                    // listen-server host's id even when someone else asks.
                    if (self)
                    {
                        return Loc.T("tabs_kick_self");
                    }

                    if (IsHost(target))
                    {
                        return Loc.T("tabs_kick_host");
                    }

                    if (found == null)
                    {
                        return Loc.T("tabs_not_online", name);
                    }

                    // Kicks by the peer's own host name, the same id that was matched.
                    net.Kick(found.m_socket.GetHostName());
                    Plugin.Log.LogInfo($"Admin {who} kicked {name}.");
                    return Loc.T("tabs_kicked", name);
                }
                case "ban":
                {
                    if (self)
                    {
                        return Loc.T("tabs_ban_self");
                    }

                    if (IsHost(target))
                    {
                        return Loc.T("tabs_ban_host");
                    }

                    if (ContainsId(net, banned, target))
                    {
                        return Loc.T("tabs_already_banned", name);
                    }

                    // An offline id can be banned. An online player is also kicked once the ban is
                    // recorded.
                    banned.Add(host);
                    if (found != null)
                    {
                        net.Kick(found.m_socket.GetHostName());
                    }

                    Plugin.Log.LogInfo($"Admin {who} banned {name}.");
                    return Loc.T("tabs_banned_done", name);
                }
                case "unban":
                {
                    // Unban removes every matching form, like unadmin. Only admin changes are
                    // pushed out through Resend.
                    List<string> kept = Matching(banned, target);
                    if (kept.Count == 0)
                    {
                        return Loc.T("tabs_not_banned", name);
                    }

                    foreach (string id in kept)
                    {
                        banned.Remove(id);
                    }

                    Plugin.Log.LogInfo($"Admin {who} unbanned {name}.");
                    return Loc.T("tabs_unbanned", name);
                }
                default:
                    // Any other action word gets a localized message, and nothing changes.
                    return Loc.T("tabs_unknown_action");
            }
        }

        // Sends the changed admin list out to the players right away, rather than whenever
        // Valheim next happens to.
        private static void Resend(ZNet net)
        {
            try
            {
                // If the method was not found, the null check skips the call. A failure is only
                // logged, and the list change already made stays.
                SendAdminList?.Invoke(net, null);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Changed the admin list but couldn't send it out to players right away: {ex.Message}");
            }
        }

        // What someone typed, neat: ids here are letters, digits, underscores and dashes, at
        // most 64 of them.
        private static string Clean(string text)
        {
            // Example: "  abc_1 " becomes "abc_1". "a b" and any string of 65 or more characters
            // return null. char.IsLetterOrDigit also accepts letters and digits outside ASCII.
            string value = (text ?? "").Trim();
            if (value.Length == 0 || value.Length > 64)
            {
                return null;
            }

            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                {
                    return null;
                }
            }

            return value;
        }

        private static bool SameId(string a, string b)
        {
            // An empty id never matches, so an empty host name never counts as self or as a match.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }

            return string.Equals(AdminLock.FullId(a), AdminLock.FullId(b),
                System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHost(string target)
        {
            ZNet net = ZNet.instance;
            // A dedicated server has no host player, so nothing counts as the host there.
            return net != null && !net.IsDedicated() && SameId(target, AdminLock.LocalFullId());
        }

        private static ZNetPeer FindPeer(string target)
        {
            // Only peers that are ready and have a socket count as online. Build applies the same
            // filter.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady() && peer.m_socket != null
                    && SameId(peer.m_socket.GetHostName(), target))
                {
                    return peer;
                }
            }

            return null;
        }

        // The entries in a list that name this id, whatever form they were typed in.
        private static List<string> Matching(SyncedList list, string target)
        {
            List<string> found = new List<string>();
            // Takes a copy of the list before iterating.
            foreach (string id in new List<string>(list.GetList()))
            {
                if (SameId(id, target))
                {
                    found.Add(id);
                }
            }

            return found;
        }

        /// <summary>
        /// A refusal carries Format, the message and false. Read stops at that false and clears
        /// Current.
        /// </summary>
        private static ZPackage Refusal(string message)
        {
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(message ?? "");
            package.Write(false);
            return package;
        }

        private static ZPackage Build(string message, string forId)
        {
            ZNet net = ZNet.instance;
            // Uses net without a null check. Both callers reach this point only after checking
            // ZNet.instance.
            SyncedList admins = AdminListRef != null ? AdminListRef(net) : null;
            SyncedList banned = BannedListRef != null ? BannedListRef(net) : null;
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(message ?? "");
            package.Write(true);
            package.Write(net.IsDedicated());
            List<ZNetPeer> online = new List<ZNetPeer>();
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peer != null && peer.IsReady() && peer.m_socket != null)
                {
                    online.Add(peer);
                }
            }

            package.Write(online.Count);
            // Each online peer writes five fields: name, id, admin, banned, and whether it is the
            // asker. Read consumes them in the same order.
            foreach (ZNetPeer peer in online)
            {
                string id = peer.m_socket.GetHostName();
                package.Write(peer.m_playerName ?? "");
                package.Write(id ?? "");
                package.Write(admins != null && ContainsId != null && ContainsId(net, admins, id));
                package.Write(banned != null && ContainsId != null && ContainsId(net, banned, id));
                package.Write(SameId(id, forId));
            }

            // The full admin list and ban list follow, each as a count and then the ids, so
            // offline entries show too.
            WriteList(package, admins);
            WriteList(package, banned);
            return package;
        }

        private static void WriteList(ZPackage package, SyncedList list)
        {
            // A missing list is written as a count of 0, so the reader's layout stays the same.
            List<string> ids = list != null ? new List<string>(list.GetList()) : new List<string>();
            package.Write(ids.Count);
            foreach (string id in ids)
            {
                package.Write(id ?? "");
            }
        }

        // Reads a list answer. A list that can't be read leaves the last one as it was, since
        // what's on screen is more use to someone mid-action than a blank panel.
        private static void Read(ZPackage package, out string message)
        {
            package.SetPos(0);
            // The position is reset just before this, so a package that was only written, as in
            // Ask on the server, can be read from the start.
            if (package.ReadInt() != Format)
            {
                message = Loc.T("tabs_format_read");
                return;
            }

            message = package.ReadString();
            // False marks a refusal. No lists follow, so Current is cleared.
            if (!package.ReadBool())
            {
                Current = null;
                return;
            }

            Lists lists = new Lists();
            lists.Dedicated = package.ReadBool();
            // Count throws on a bad length. Current is assigned only at the end, so the list on
            // screen stays as it was.
            int count = Count(package);
            for (int i = 0; i < count; i++)
            {
                // An object initializer evaluates its assignments in written order, which matches
                // Build's write order.
                lists.Online.Add(new Person
                {
                    Name = package.ReadString(),
                    Id = package.ReadString(),
                    Admin = package.ReadBool(),
                    Banned = package.ReadBool(),
                    You = package.ReadBool()
                });
            }

            int admins = Count(package);
            for (int i = 0; i < admins; i++)
            {
                lists.Admins.Add(package.ReadString());
            }

            int bans = Count(package);
            for (int i = 0; i < bans; i++)
            {
                lists.Banned.Add(package.ReadString());
            }

            Current = lists;
        }

        private static int Count(ZPackage package)
        {
            // Example: 0 through 2000 are accepted, while 2001 or -1 throws.
            int count = package.ReadInt();
            if (count < 0 || count > MaxCount)
            {
                throw new System.InvalidOperationException($"list size {count} is out of range");
            }

            return count;
        }

        /// <summary>
        /// The decoded snapshot of one list answer, which is what Current holds.
        /// </summary>
        internal sealed class Lists
        {
            // True when this server has no host playing on it.
            public bool Dedicated;
            public readonly List<Person> Online = new List<Person>();
            public readonly List<string> Admins = new List<string>();
            public readonly List<string> Banned = new List<string>();
        }

        /// <summary>
        /// One online player from Build. You is true when the player's id matches the asker's under
        /// SameId.
        /// </summary>
        internal sealed class Person
        {
            public string Name;
            public string Id;
            public bool Admin;
            public bool Banned;
            public bool You;
        }
    }
}
