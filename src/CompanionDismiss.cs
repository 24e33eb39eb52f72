// Whose a companion is, and sending every companion of yours home (crouch and sound a horn, twice to be sure), near or far,
// or with "Dismiss one companion" the nearest one.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class CompanionDismiss
    {
        internal const string OwnerIdKey = "MP_OwnerId";
        internal const string OwnerNameKey = "MP_OwnerName";
        internal const string DismissedKey = "MP_Dismissed";

        private const string LostRpc = "CysaRa_DismissLost";
        private const string ResultRpc = "CysaRa_DismissResult";
        private const string OwnedRpc = "CysaRa_DismissOwned";

        // The second horn must come within this many seconds of the first.
        private const float SureFor = 8f;

        private static float _sureUntil = -1f;
        private static string[] _prefabs;

        // Every prefab a companion can be: each body in each role.
        internal static string[] Prefabs
        {
            get
            {
                if (_prefabs == null)
                {
                    List<string> names = new List<string>();
                    Role[] roles = { Role.Warrior, Role.Gatherer, Role.Builder, Role.Gardener, Role.Healer };
                    foreach (string body in CompanionRole.Bodies)
                    {
                        foreach (Role role in roles)
                        {
                            string prefab = CompanionRole.PrefabFor(role, body);
                            if (!names.Contains(prefab))
                            {
                                names.Add(prefab);
                            }
                        }
                    }
                    _prefabs = names.ToArray();
                }
                return _prefabs;
            }
        }

        // The owner's name as it was when the companion was called; empty when it was never written.
        internal static string OwnerOf(ZDO zdo)
        {
            return zdo != null ? zdo.GetString(OwnerNameKey, string.Empty) : string.Empty;
        }

        internal static bool BelongsTo(ZDO zdo, Player player)
        {
            return player != null && BelongsTo(zdo, player.GetPlayerID(), player.GetPlayerName());
        }

        // By the owner's id where one is kept; a companion with none kept goes by its owner's name.
        internal static bool BelongsTo(ZDO zdo, long id, string name)
        {
            if (zdo == null)
            {
                return false;
            }
            long owner = zdo.GetLong(OwnerIdKey, 0L);
            if (owner != 0L)
            {
                return owner == id;
            }
            string named = OwnerOf(zdo);
            return named.Length > 0 && named == name;
        }

        internal static bool WasDismissed(ZDO zdo)
        {
            return zdo != null && zdo.GetBool(DismissedKey, false);
        }

        // The first horn asks; the second within SureFor sends them all home: the ones this client holds at once,
        // the rest through the server.
        internal static void Confirm(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            // "Dismiss one companion": the nearest one this client holds goes home, not all of them.
            bool one = Plugin.DismissOneCompanion != null && Plugin.DismissOneCompanion.Value;
            if (Time.time > _sureUntil)
            {
                _sureUntil = Time.time + SureFor;
                player.Message(MessageHud.MessageType.Center, Loc.T(one ? "compd_sure_one" : "compd_sure"));
                return;
            }
            _sureUntil = -1f;

            long id = player.GetPlayerID();
            string name = player.GetPlayerName();
            // The companions this client holds.
            List<ZDO> held = new List<ZDO>();
            if (ZDOMan.instance != null)
            {
                List<ZDO> found = new List<ZDO>();
                foreach (string prefab in Prefabs)
                {
                    found.Clear();
                    ZDOMan.instance.GetAllZDOsWithPrefab(prefab, found);
                    foreach (ZDO zdo in found)
                    {
                        if (zdo != null && zdo.IsValid() && zdo.IsOwner() && !WasDismissed(zdo) && BelongsTo(zdo, id, name))
                        {
                            held.Add(zdo);
                        }
                    }
                }
            }
            if (one)
            {
                ZDO nearest = null;
                foreach (ZDO zdo in held)
                {
                    if (nearest == null || Vector3.Distance(zdo.GetPosition(), player.transform.position)
                        < Vector3.Distance(nearest.GetPosition(), player.transform.position))
                    {
                        nearest = zdo;
                    }
                }
                if (nearest != null)
                {
                    Dismiss(nearest);
                }
                player.Message(MessageHud.MessageType.Center, Loc.T(nearest != null ? "compd_sent_one" : "compd_none"));
                return;
            }
            List<ZDOID> done = new List<ZDOID>();
            foreach (ZDO zdo in held)
            {
                Dismiss(zdo);
                done.Add(zdo.m_uid);
            }

            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                // The server (or a game alone) does the rest itself.
                Said(player, done.Count + SendHome(id, name, new HashSet<ZDOID>(done)));
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(name ?? string.Empty);
            pkg.Write(done.Count);
            foreach (ZDOID uid in done)
            {
                pkg.Write(uid);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(LostRpc, pkg);
        }

        // On the server: every other companion of the asker. One nobody holds is sent home here, one another
        // client holds is sent home by that client.
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || pkg == null)
            {
                return;
            }
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            int count = pkg.ReadInt();
            HashSet<ZDOID> done = new HashSet<ZDOID>();
            for (int i = 0; i < count; i++)
            {
                done.Add(pkg.ReadZDOID());
            }
            // The asker's own id is checked against the sender's character, so nobody sends another's companions home.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null && !peer.m_characterID.IsNone())
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                long playerId = character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (playerId != 0L && playerId != id)
                {
                    return;
                }
            }

            int sent = SendHome(id, name, done);
            ZPackage answer = new ZPackage();
            answer.Write(count + sent);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, answer);
        }

        // Every companion of that player not in skip and not gone home yet; how many were sent.
        private static int SendHome(long id, string name, HashSet<ZDOID> skip)
        {
            if (ZDOMan.instance == null || ZNet.instance == null)
            {
                return 0;
            }
            int sent = 0;
            List<ZDO> found = new List<ZDO>();
            foreach (string prefab in Prefabs)
            {
                found.Clear();
                ZDOMan.instance.GetAllZDOsWithPrefab(prefab, found);
                foreach (ZDO zdo in found)
                {
                    if (zdo == null || !zdo.IsValid() || skip.Contains(zdo.m_uid) || WasDismissed(zdo)
                        || !BelongsTo(zdo, id, name))
                    {
                        continue;
                    }
                    long holder = zdo.GetOwner();
                    if (holder != 0L && holder != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(holder) != null)
                    {
                        ZPackage owned = new ZPackage();
                        owned.Write(zdo.m_uid);
                        ZRoutedRpc.instance?.InvokeRoutedRPC(holder, OwnedRpc, owned);
                    }
                    else
                    {
                        if (!zdo.IsOwner())
                        {
                            zdo.SetOwner(ZDOMan.GetSessionID());
                        }
                        Dismiss(zdo);
                    }
                    sent++;
                }
            }
            return sent;
        }

        internal static void OnResult(long sender, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            if (player == null || pkg == null)
            {
                return;
            }
            Said(player, pkg.ReadInt());
        }

        // On the client that holds the companion.
        internal static void OnOwned(long sender, ZPackage pkg)
        {
            if (pkg == null || ZDOMan.instance == null)
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !CompanionKeep.IsCompanion(zdo) || WasDismissed(zdo))
            {
                return;
            }
            Dismiss(zdo);
        }

        // As the barracks' own dismiss order does: its level is kept for its owner, then it is marked gone home.
        private static void Dismiss(ZDO zdo)
        {
            CompanionLevels.Tell(zdo, false);
            CompanionBarracks.ReportGone(zdo, null, false);
            zdo.Set(DismissedKey, true);
        }

        private static void Said(Player player, int count)
        {
            player.Message(MessageHud.MessageType.Center,
                count > 0 ? Loc.T("compd_sent", count) : Loc.T("compd_none"));
        }
    }
}
