using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Calling the Hallow King: laying the Lost Head on a shrine at night.
    ///
    /// The ritual and its admin door share one request that reaches the host,
    /// which checks the shrine, the caller's distance, night and that he is
    /// not already up, and answers the caller either way.
    ///
    /// The server remembers which shrines raised him, and the shrine keeps the
    /// time it last did, so a shrine cannot call him again too soon.
    /// </summary>
    [HarmonyPatch]
    internal static class HallowKingSummon
    {
        /// <summary>
        /// Distances in metres. StandingReach blocks a second King near one already standing,
        /// ClearReach bounds the admin clear, and AskReach is how far a caller may stand from the
        /// shrine they ask from.
        /// </summary>
        internal const float StandingReach = 120f;
        internal const float ClearReach = 200f;
        internal const float AskReach = 100f;
        /// <summary>
        /// In seconds of network time. A shrine that raised him less than this long ago answers as
        /// if he were already up.
        /// </summary>
        internal const double ShrineRest = 10d;
        internal const float ArriveFrom = 20f;

        /// <summary>
        /// Keyed by shrine, holding the network time in seconds when that shrine last raised him.
        /// This lives only on the server and is emptied at each game start.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> Raised = new Dictionary<ZDOID, double>();
        /// <summary>
        /// A reused scratch list, filled by ServerFar.Around and emptied again in Clear.
        /// </summary>
        private static readonly List<ZDO> Seen = new List<ZDO>();
        /// <summary>The most recent answer word, for the admin text test to read
        /// without a second copy of the message: set and read on the one side
        /// that runs it.</summary>
        internal static string LastSaid = "";

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void Listen()
        {
            // Cleared on each game start so stamps from an earlier world never block shrines in
            // the next one.
            Raised.Clear();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            Hear(rpc, "MP_HallowKingSummon", OnSummon);
            Hear(rpc, "MP_HallowKingClear", OnClear);
            Hear(rpc, "MP_HallowKingSay", OnSay);
        }

        private static void Hear(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try
            {
                // Each message is registered separately, so a failure to register one still lets
                // the other two register.
                router.Register(name, handler);
            }
            catch (System.Exception err)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so that part of calling the Hallow King will not answer this session. The rest of CysaRa is set up. " + err.Message);
            }
        }

        /// <summary>
        /// The admin door (/mp_hallowking). On the host it acts itself; on a
        /// client it asks the server to act, and says so plainly where there is
        /// no server to ask.
        /// </summary>
        internal static void Command(string[] args, Action<string> print)
        {
            // args[2] is read as the sub-word, so "clear" must be the third argument for a clear
            // to happen.
            bool clear = args != null && args.Length > 2 && string.Equals(args[2], "clear", StringComparison.OrdinalIgnoreCase);
            Player player = Player.m_localPlayer;
            Vector3 point = player != null ? player.transform.position : Vector3.zero;
            if (clear)
            {
                if (!Send("MP_HallowKingClear", Clearing(point))) print(Loc.T("hallow_king_cmd_noserver"));
                return;
            }
            if (!HallowHunt.On)
            {
                print(Loc.T("hallow_king_cmd_off"));
                return;
            }
            // An admin request carries no shrine. From code 3 routes it to Admin on the host.
            if (!Ask(ZDOID.None, point, 3)) print(Loc.T("hallow_king_cmd_noserver"));
        }

        internal static ZPackage Asking(ZDOID shrine, Vector3 point, int from)
        {
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(shrine);
            package.Write(point);
            package.Write(from);
            return package;
        }

        private static ZPackage Clearing(Vector3 point)
        {
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(point);
            return package;
        }

        internal static bool Ask(ZDOID shrine, Vector3 point, int from)
        {
            return Send("MP_HallowKingSummon", Asking(shrine, point, from));
        }

        private static bool Send(string rpc, ZPackage package)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            if (ZNet.instance.IsServer())
            {
                // On the host, the RPC is routed to its own UID, so the host goes through the same
                // handler and checks as a client.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), rpc, package);
                return true;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Returns false when no server peer is known, so the caller can print the no-server
            // message.
            if (server == null) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, rpc, package);
            return true;
        }

        // Host side.
        /// <summary>
        /// A request to raise him: from the admin door (3), from the night
        /// admin (4), or from a shrine (1), which is decided and answered.
        /// </summary>
        internal static void OnSummon(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            ZDOID shrine;
            Vector3 point;
            int from;
            try
            {
                // A short or malformed package throws while reading and is ignored, as is any
                // other format number.
                if (package.ReadInt() != 1) return;
                shrine = package.ReadZDOID();
                point = package.ReadVector3();
                from = package.ReadInt();
            }
            catch (Exception) { return; }
            if (from == 3)
            {
                Admin(sender, point);
                return;
            }
            if (from == 4)
            {
                HallowNight.Admin(sender, point);
                return;
            }
            // Any from code other than 1, 3 or 4 is dropped without an answer.
            if (from != 1) return;
            int answer = Decide(sender, shrine, point);
            HallowShrine.Answer(sender, answer, shrine);
        }

        /// <summary>
        /// The decision for a request from a shrine: whether the hunt is on and
        /// unlocked, whether the server knows the shrine and the caller stands
        /// near it, the night, whether he is already there, and whether the
        /// shrine is still resting.
        /// </summary>
        internal static int Decide(long sender, ZDOID shrine, Vector3 point)
        {
            // Answer codes: 0 risen, 1 hunt off, 2 locked, 3 not night, 4 already up or shrine
            // resting, 5 refused or failed. Checks run in this order, so the first failing one
            // decides the answer.
            if (!HallowHunt.On) return 1;
            if (!BossProgress.On && !HallowHunt.Unlocked) return 2;
            ZDO card = !shrine.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(shrine) : null;
            // The shrine must exist on the server as an MP_HallowShrine. The point the client sent
            // is then replaced by the shrine's own position.
            if (card == null || !card.IsValid() || card.GetPrefab() != "MP_HallowShrine".GetStableHashCode())
            {
                Plugin.Log.LogInfo("Hallow King: peer " + sender + " asked from a shrine the server does not know, so nothing rose.");
                return 5;
            }
            point = card.GetPosition();
            // The distance check runs only when the sender is a known peer; otherwise the check is
            // skipped. It uses the horizontal distance from the peer's reference position.
            if (ZNet.instance.GetPeer(sender) is ZNetPeer caller && Utils.DistanceXZ(caller.m_refPos, point) > AskReach)
            {
                Plugin.Log.LogInfo("Hallow King: peer " + sender + " asked from a shrine far from where they stand, so nothing rose.");
                return 5;
            }
            if (!EnvMan.IsNight()) return 3;
            if (Standing(point)) return 4;
            double now = ZNet.instance.GetTimeSeconds();
            long last = card.GetLong("MP_HallowShrineLast", 0L);
            // The shrine stores DateTime ticks of 100 ns each, so dividing by 1e7 gives seconds.
            // For example, 50,000,000 ticks is 5 s. A zero means it has never raised him and
            // becomes -1.
            double lastSeen = last > 0 ? last / 1e7 : -1;
            // The shrine rests if either the server's memory or the stamp on the shrine is under
            // ShrineRest. The stamp counts only when it is not in the future.
            if (Raised.TryGetValue(shrine, out double stamped) && now - stamped < ShrineRest || lastSeen > 0 && now - lastSeen >= 0 && now - lastSeen < ShrineRest)
                return 4;
            if (!HallowKing.Raise(point, 1))
            {
                Plugin.Log.LogWarning("Hallow King: the shrine at " + point.ToString("F0") + " was answered but he could not be raised. The log from startup says why.");
                return 5;
            }
            // Both stamps are written only after a successful raise, so a failed raise does not
            // put the shrine to rest.
            Raised[shrine] = now;
            card.Set("MP_HallowShrineLast", ZNet.instance.GetTime().Ticks);
            Plugin.Log.LogInfo("Hallow King: a Lost Head was laid on the shrine at " + point.ToString("F0") + " by peer " + sender + ", and he rises.");
            return 0;
        }

        internal static bool Standing(Vector3 point)
        {
            // Any of the three sources counts as standing: the King's own tracking, far server
            // objects, or loaded living characters.
            return HallowKing.Standing(point, StandingReach) || ServerFar.Standing("MP_HallowKing", point, StandingReach) || Near(point, StandingReach);
        }

        internal static bool Near(Vector3 point, float within)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !HallowKing.Is(character)) continue;
                if (Utils.DistanceXZ(character.transform.position, point) <= within) return true;
            }
            return false;
        }

        /// <summary>
        /// The admin door: an admin raises the King at a set point with no
        /// shrine, where he is not already standing and there is solid ground
        /// out of the water, and is told what it did.
        /// </summary>
        private static void Admin(long sender, Vector3 point)
        {
            if (!AdminPanel.IsAdmin(sender))
            {
                Say(sender, "admin_not_admin", "");
                return;
            }
            if (!HallowHunt.On)
            {
                Say(sender, "hallow_king_cmd_off", "");
                return;
            }
            if (Standing(point))
            {
                Say(sender, "hallow_shrine_already", "");
                return;
            }
            if (!HallowKing.Ready)
            {
                Say(sender, "hallow_king_cmd_nomodel", "");
                return;
            }
            // Water is ruled out first, then a landing spot must be found. The spot found here is
            // not used; the raise is given the admin's point.
            if (HallowKing.Afloat(point) || !HallowKing.Landing(point, out Vector3 spot))
            {
                Plugin.Log.LogInfo("Hallow King: an admin, peer " + sender + ", called him at " + point.ToString("F0") + ", which is " + (HallowKing.Afloat(point) ? "in the water" : "without solid ground within " + Mathf.RoundToInt(60f) + " m") + ", so nothing rose.");
                Say(sender, "hallow_king_cmd_noground", "");
                return;
            }
            if (!HallowKing.Raise(point, 3))
            {
                Say(sender, "hallow_king_cmd_failed", "");
                return;
            }
            Plugin.Log.LogInfo("Hallow King: an admin, peer " + sender + ", called him at " + point.ToString("F0") + ".");
            Say(sender, "hallow_king_cmd_up", Mathf.RoundToInt(ArriveFrom).ToString());
        }

        /// <summary>
        /// Sends the King away from where he stands, and every minion with him,
        /// up to <see cref="ClearReach"/>, server-side so a crowd elsewhere in
        /// the world is never the collateral.
        /// </summary>
        internal static void OnClear(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            Vector3 point;
            try
            {
                if (package.ReadInt() != 1) return;
                point = package.ReadVector3();
            }
            catch (Exception) { return; }
            if (!AdminPanel.IsAdmin(sender))
            {
                Say(sender, "admin_not_admin", "");
                return;
            }
            int cleared = Clear(point);
            Say(sender, "hallow_king_cmd_clear", cleared.ToString());
        }

        /// <summary>
        /// Removes the Kings within <see cref="ClearReach"/> of the point and
        /// the summoned minions there, telling the night that each King left.
        /// Returns how many Kings were removed.
        /// </summary>
        internal static int Clear(Vector3 point)
        {
            int kind = "MP_HallowKing".GetStableHashCode();
            int count = 0;
            // Any match of a King's prefab is counted, and also any object that carries a
            // MP_HallowSummon link. The horizontal distance is checked again here.
            ServerFar.Around(point, ClearReach, Seen);
            List<ZDO> observe = new List<ZDO>();
            foreach (ZDO zdo in Seen)
            {
                if (zdo == null || !zdo.IsValid() || Utils.DistanceXZ(zdo.GetPosition(), point) > ClearReach) continue;
                if (zdo.GetPrefab() == kind)
                {
                    count++;
                    HallowNight.Left(zdo.m_uid);
                    observe.Add(zdo);
                }
                else if (!zdo.GetZDOID("MP_HallowSummon").IsNone()) observe.Add(zdo);
            }
            // Seen is emptied before anything is destroyed, so the shared list never holds ZDOs
            // that have been removed.
            Seen.Clear();
            foreach (ZDO zdo in observe) ServerFar.Destroy(zdo);
            // The minion count is everything marked for destruction minus the Kings.
            Plugin.Log.LogInfo("Hallow King: an admin sent off " + count + " King(s) and " + (observe.Count - count) + " of their minions near " + point.ToString("F0") + ".");
            return count;
        }

        internal static void Say(long target, string key, string arg = "")
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(key);
            package.Write(arg ?? "");
            // This is sent to the target peer only. On the host, a target equal to its own UID
            // reaches its own OnSay.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "MP_HallowKingSay", package);
        }

        /// <summary>
        /// Only the server may speak for it: a message is the one place a
        /// client could put words in another's screen.
        /// </summary>
        internal static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // On the host, only its own UID counts as the server. On a client, only the known
            // server peer counts.
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        internal static void OnSay(long sender, ZPackage package)
        {
            if (package == null || !FromServer(sender)) return;
            string key;
            string arg;
            try
            {
                int version = package.ReadInt();
                // Format 1001 shares this channel but carries a different payload, which is handed
                // off to HallowKingWhere before any key is read.
                if (version == 1001)
                {
                    HallowKingWhere.Heard(package);
                    return;
                }
                if (version != 1) return;
                key = package.ReadString();
                arg = package.ReadString();
            }
            catch (Exception) { return; }
            // Only hallow_ keys and the one admin key are shown, so a package cannot make the
            // client print an arbitrary localisation key.
            if (!key.StartsWith("hallow_", StringComparison.Ordinal) && key != "admin_not_admin") return;
            LastSaid = key;
            string text = string.IsNullOrEmpty(arg) ? Loc.T(key) : Loc.T(key, arg);
            if (Console.instance != null) Console.instance.Print(text);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
    }
}
