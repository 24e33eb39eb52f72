using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Open someone's wooden chest, reach in and take things out, put things in, and stack
    // what is yours straight into theirs, without robbing them.
    //
    // The owner hands over a copy of what you asked for and takes it off their chest. The owner
    // holds on to it until your side says it arrived, and puts it back in the chest if it did not.
    // Your side checks it has room before it asks.
    //
    // Putting things in moves them the other way. Your things are taken out of your inventory and
    // carried over. The owner answers with how much of each piece the chest actually kept, and
    // whatever was not kept is handed back to you. What was kept is recorded on the chest itself,
    // so a copy of a request that is sent twice is recognised instead of played out again. If no
    // answer ever comes, the items go back to you.
    //
    // The owner decides whether the caller is allowed, whether it is in range, and what the ward
    // over the chest says. On the server, the sender is re-checked from the connection the request
    // arrived on, and the server also checks access before passing a request on.
    internal static class SharedChests
    {
        internal const string OpenRpc = "MP_SharedOpen2";
        internal const string OldOpenRpc = "MP_SharedOpen";
        internal const string TakeRpc = "MP_SharedTake2";
        internal const string TakeAllRpc = "MP_SharedTakeAll2";
        internal const string GiveRpc = "MP_SharedGive2";
        internal const string AckRpc = "MP_SharedAck2";
        internal const string PutRpc = "MP_SharedPut2";
        internal const string BackRpc = "MP_SharedBack2";
        internal const string CancelRpc = "MP_SharedCancel2";
        internal const string TakeAllNowRpc = "MP_SharedTakeAllNow2";
        internal const string StackAllNowRpc = "MP_SharedStackAllNow2";
        internal const string SortRpc = "MP_SharedSort2";
        internal const string DeniedRpc = "MP_SharedDenied2";

        // On the chest itself: what each applied request kept, per item, so a request that
        // arrives twice is answered with the first outcome instead of being played again.
        private const string DoneKey = "MP_SharedDone3";

        // On the player: that this install can take part in shared chests at all.
        private const string CapableKey = "MP_SharedChests2";

        private const int Fine = 0;
        private const int Refused = 1;
        private const int TooFar = 2;
        private const int Warded = 3;
        private const int Busy = 4;
        private const int Vanished = 5;
        private const int Replayed = -1;

        private const float Reach = 8f;

        // Room for the owner finding the player, and someone walking the last of it.
        private const float ServerSlack = 4f;
        private const int MaxBytes = 256 * 1024;
        private const float Window = 10f;
        private const float HeldLimit = 30f;
        private const float GiveUp = 60f;

        private const float AskedFor = 5f;
        private const int MaxItems = 16;
        private const int MaxHeld = 8;
        private const int MaxPerWindow = 20;

        // How long, in network seconds, an entry stays on the chest. The record would otherwise
        // grow without end.
        private const double DoneAge = 45.0;
        private const int DoneCap = 96;

        private static int _saveVersion;

        internal static readonly AccessTools.FieldRef<Container, ZNetView> View =
            SafeAccess.FieldRef<Container, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Container, Inventory> Items =
            SafeAccess.FieldRef<Container, Inventory>("m_inventory");

        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Dragged =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        private static readonly AccessTools.FieldRef<ZRoutedRpc, List<ZNetPeer>> Peers =
            SafeAccess.FieldRef<ZRoutedRpc, List<ZNetPeer>>("m_peers");

        private static readonly AccessTools.FieldRef<List<PrivateArea>> Wards =
            SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");

        internal static readonly Func<Container, long, bool> Access =
            SafeAccess.Call<Func<Container, long, bool>>(typeof(Container), "CheckAccess");

        internal static readonly Func<Container, bool> RefreshFromWorld =
            SafeAccess.Call<Func<Container, bool>>(typeof(Container), "Load");

        // Which routed RPCs the server checks the sender of.
        private static readonly HashSet<int> Guarded = new HashSet<int>
        {
            StringExtensionMethods.GetStableHashCode(OpenRpc),
            StringExtensionMethods.GetStableHashCode(TakeRpc),
            StringExtensionMethods.GetStableHashCode(TakeAllRpc),
            StringExtensionMethods.GetStableHashCode(GiveRpc),
            StringExtensionMethods.GetStableHashCode(AckRpc),
            StringExtensionMethods.GetStableHashCode(PutRpc),
            StringExtensionMethods.GetStableHashCode(BackRpc),
            StringExtensionMethods.GetStableHashCode(CancelRpc),
            StringExtensionMethods.GetStableHashCode(TakeAllNowRpc),
            StringExtensionMethods.GetStableHashCode(StackAllNowRpc),
            StringExtensionMethods.GetStableHashCode(SortRpc),
            StringExtensionMethods.GetStableHashCode(DeniedRpc),
            StringExtensionMethods.GetStableHashCode("RPC_RequestOpen"),
            StringExtensionMethods.GetStableHashCode("RPC_RequestStack"),
            StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll"),
        };

        // Which of them the server also checks for access to the chest.
        private static readonly HashSet<int> Requests = new HashSet<int>
        {
            StringExtensionMethods.GetStableHashCode(TakeRpc),
            StringExtensionMethods.GetStableHashCode(TakeAllRpc),
            StringExtensionMethods.GetStableHashCode(PutRpc),
            StringExtensionMethods.GetStableHashCode(SortRpc),
        };

        private static readonly int SortHash =
            StringExtensionMethods.GetStableHashCode(SortRpc);

        // The game's own sector lookup, used to find the wards near a chest on the server.
        private static readonly Action<ZDOMan, Vector2s, List<ZDO>,
                HashSet<ZoneSystem.SectorIndex>> SectorObjects =
            SafeAccess.Call<Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>>(
                typeof(ZDOMan), "FindObjects", typeof(Vector2s), typeof(List<ZDO>),
                typeof(HashSet<ZoneSystem.SectorIndex>));

        private static readonly List<ZDO> Nearby = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly Dictionary<int, float> WardRadius = new Dictionary<int, float>();

        private static readonly SHA256 Hasher = SHA256.Create();

        private static readonly byte[] TagBytes = new byte[16];

        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
        private static readonly byte[] IdBytes = new byte[8];
        private static readonly Dictionary<long, Sent> Waiting = new Dictionary<long, Sent>();
        private static readonly Dictionary<long, Held> Holding = new Dictionary<long, Held>();
        private static readonly Dictionary<long, Caller> Callers = new Dictionary<long, Caller>();
        private static readonly Dictionary<string, float> WarnedAt = new Dictionary<string, float>();
        private static readonly Dictionary<ZDOID, float> Asked = new Dictionary<ZDOID, float>();
        private static readonly List<long> Stale = new List<long>();
        private static readonly List<ZDOID> StaleAsks = new List<ZDOID>();

        internal static Container Guest;                  // the client copy, while it is open
        private static float _refreshAt;
        private static float _pruneAt;
        private static float _flagAt;

        private static bool Ready =>
            View != null && Items != null && Current != null && Dragged != null &&
            Peers != null && RefreshFromWorld != null;

        private static ZNetView ViewOf(Container container) =>
            View == null || container == null ? null : View(container);

        private static Inventory ItemsOf(Container container) =>
            Items == null || container == null ? null : Items(container);

        internal static bool On =>
            Ready && Plugin.SharedChestsEnabled != null && Plugin.SharedChestsEnabled.Value;

        internal static bool IsGuest(Container container) =>
            container != null && Guest == container;

        // Wagons, tombstones, containers on creatures, loot chests and anything on a ship are not
        // shared.
        internal static bool Shareable(Container container)
        {
            if (container == null || container.m_wagon != null || container.GetInventory() == null)
            {
                return false;
            }

            if (container.GetComponent<TombStone>() != null || container.GetComponent<Character>() != null)
            {
                return false;
            }

            if (LootChests.Counts(container))
            {
                return false;
            }

            return container.GetComponentInParent<Ship>() == null;
        }

        // Open here, or marked as in use on the chest's own record.
        internal static bool InUseAnywhere(Container container)
        {
            if (container == null)
            {
                return false;
            }

            if (container.IsInUse())
            {
                return true;
            }

            // A chest another client has open, which this one never registered as in use.
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // s_inUse is 1 while another client has the chest open.
            return view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        internal static void Register(Container container)
        {
            if (!Ready)
            {
                return;
            }

            ZNetView view = ViewOf(container);
            if (view == null || view.GetZDO() == null)
            {
                return;
            }

            view.Register(OpenRpc, (long sender) => Guard(sender, "open", () => Opened(container, sender)));

            // The version built before this one asked in its own way. Nothing is handed over for a
            // request written in that.
            view.Register(OldOpenRpc, (long sender) =>
                Guard(sender, "old open", () => OldOwnerRefused(container, sender)));
            view.Register<ZPackage>(TakeRpc,
                (long sender, ZPackage pkg) => Guard(sender, "take", () => OwnerGivesOne(container, sender, pkg)));
            view.Register<ZPackage>(TakeAllRpc,
                (long sender, ZPackage pkg) => Guard(sender, "take all", () => OwnerGivesMany(container, sender, pkg)));
            view.Register<ZPackage>(PutRpc,
                (long sender, ZPackage pkg) => Guard(sender, "put", () => OwnerKeeps(container, sender, pkg)));
            view.Register<ZPackage>(CancelRpc,
                (long sender, ZPackage pkg) => Guard(sender, "cancel", () => OwnerCancels(container, sender, pkg)));
            view.Register<ZPackage>(AckRpc,
                (long sender, ZPackage pkg) => Guard(sender, "ack", () => OwnerHears(sender, pkg)));

            view.Register<ZPackage>(GiveRpc,
                (long sender, ZPackage pkg) => Guard(sender, "give", () => Received(sender, pkg)));
            view.Register<ZPackage>(BackRpc,
                (long sender, ZPackage pkg) => Guard(sender, "answer", () => CameBack(sender, pkg)));

            // Only the server sends this one.
            view.Register<ZPackage>(DeniedRpc,
                (long sender, ZPackage pkg) => Guard(sender, "denial", () => Denied(sender, pkg)));
            view.Register(TakeAllNowRpc,
                (long sender) => Guard(sender, "take all now", () =>
                {
                    if (Invited(container, sender, "take all now"))
                    {
                        AskForEverything(container);
                    }
                }));
            view.Register(StackAllNowRpc,
                (long sender) => Guard(sender, "stack all now", () =>
                {
                    if (Invited(container, sender, "stack all now"))
                    {
                        StackIntoIt(container);
                    }
                }));
            view.Register(SortRpc,
                (long sender) => Guard(sender, "sort", () => OwnerSorts(container, sender)));
        }

        private static void Guard(long sender, string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Warn(sender, "sent a " + what + " that could not be read (" + ex.GetType().Name + ")");
            }
        }

        internal static void NoteAsked(Container container)
        {
            ZNetView view = ViewOf(container);
            if (On && view != null && view.IsValid())
            {
                Asked[view.GetZDO().m_uid] = Time.time;
            }
        }

        // On the server: a guarded request must come from the connection of the peer it claims to
        // be from, a denial only from the server, and a request for a chest must pass the
        // server's own access check. A refused request is answered with a denial naming its id.
        internal static bool SenderIsReal(ZRoutedRpc router, ZRpc rpc, ZPackage pkg)
        {
            if (!On || router == null || rpc == null || pkg == null ||
                ZNet.instance == null || !ZNet.instance.IsServer())
            {
                // Only the server checks senders. Everywhere else the request passes.
                return true;
            }

            // Every exit restores this read position, so the router goes on reading the package
            // from where it was before this check peeked at the header.
            int end = pkg.GetPos();
            try
            {
                // The routed header is read in its fixed order: message id, claimed sender,
                // target, the object id and the RPC hash. The reads must stay in this order.
                pkg.ReadLong();                           // message id
                long claimed = pkg.ReadLong();            // sender, as it claims to be
                pkg.ReadLong();                           // target
                ZDOID chestId = pkg.ReadZDOID();
                int hash = pkg.ReadInt();

                if (!Guarded.Contains(hash))
                {
                    return true;
                }

                ZNetPeer sender = null;
                // Without the peer list the sender cannot be checked, so the request passes.
                if (Peers == null)
                {
                    return true;
                }

                foreach (ZNetPeer peer in Peers(router))
                {
                    if (peer != null && peer.m_rpc == rpc)
                    {
                        sender = peer;
                        break;
                    }
                }

                if (sender == null)
                {
                    Warn(claimed, "sent a chest request from a connection that is not a known peer");
                    return false;
                }

                if (sender.m_uid != claimed)
                {
                    Warn(sender.m_uid, "claimed to be peer " + claimed + " on a chest request");
                    return false;
                }

                if (hash == StringExtensionMethods.GetStableHashCode(DeniedRpc))
                {
                    Warn(claimed, "sent a chest denial only the server may send");
                    return false;
                }

                if (!Requests.Contains(hash))
                {
                    // Guarded calls that are not chest requests pass here once their sender is
                    // proven.
                    return true;
                }

                int reason = ServerCheck(sender, chestId);
                if (reason == Fine)
                {
                    return true;
                }

                Warn(claimed, "was refused by the server: " + Why(reason));
                // A sort carries no id, so no denial is sent for it.
                if (hash != SortHash)
                {
                    long id = RequestId(pkg);
                    if (id != 0)
                    {
                        ZPackage o = new ZPackage();
                        o.Write(id);
                        o.Write(reason);
                        router.InvokeRoutedRPC(claimed, chestId, DeniedRpc, o);
                    }
                }

                return false;
            }
            catch (Exception)
            {
                // Unreadable here: let the handler meet it, inside its own guard.
                return true;
            }
            finally
            {
                pkg.SetPos(end);
            }
        }

        // The request id is the first value of the request's own package, inside the routed
        // parameters.
        private static long RequestId(ZPackage pkg)
        {
            try
            {
                // The routed parameters are a package. The request's own package is the first
                // value inside it, and the request id is the first value inside that. A package in
                // any other shape gives 0, which means no denial is sent.
                return pkg.ReadPackage().ReadPackage().ReadLong();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // The server's own word on a request: the sender's character must be its own, in reach of
        // the chest, allowed by the chest's privacy setting and by the ward over it. Anything it
        // cannot read is refused.
        private static int ServerCheck(ZNetPeer peer, ZDOID chestId)
        {
            ZDOMan manager = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (manager == null || scene == null || chestId.IsNone())
            {
                return Refused;
            }

            ZDO chestZdo = manager.GetZDO(chestId);
            GameObject chestPrefab = chestZdo != null ? scene.GetPrefab(chestZdo.GetPrefab()) : null;
            Container chest = chestPrefab != null ? chestPrefab.GetComponent<Container>() : null;
            if (chest == null || chest.m_wagon != null)
            {
                return Refused;
            }

            if (chestPrefab.GetComponent<TombStone>() != null ||
                chestPrefab.GetComponent<Character>() != null ||
                chestPrefab.GetComponent<Ship>() != null)
            {
                return Refused;
            }

            // The requester's character record must be owned by the very peer that sent the
            // request.
            ZDO requester = peer.m_characterID.IsNone() ? null : manager.GetZDO(peer.m_characterID);
            if (requester == null || requester.GetOwner() != peer.m_uid)
            {
                return Refused;
            }

            long playerId = requester.GetLong(ZDOVars.s_playerID, 0L);
            if (playerId == 0)
            {
                return Refused;
            }

            // The server allows Reach plus ServerSlack, that is 8 + 4 = 12 metres.
            if (Vector3.Distance(requester.GetPosition(), chestZdo.GetPosition()) > Reach + ServerSlack)
            {
                return TooFar;
            }

            switch (chest.m_privacy)
            {
                case Container.PrivacySetting.Private:
                    // A private chest is open only to its creator.
                    if (chestZdo.GetLong(ZDOVars.s_creator, 0L) != playerId)
                    {
                        return Refused;
                    }

                    break;
                case Container.PrivacySetting.Public:
                    break;
                // Any other privacy setting refuses guests.
                default:
                    return Refused;
            }

            if (!PieceAccess.ServerAllows(chestZdo, peer))
            {
                return Refused;
            }

            return chest.m_checkGuardStone && !WardAllowsOnServer(chestZdo.GetPosition(), playerId)
                ? Warded
                : Fine;
        }

        // A prefab's ward radius, or -1 for a prefab that is not a ward. Cached per prefab.
        private static float RadiusOf(int prefab)
        {
            float cached;
            if (WardRadius.TryGetValue(prefab, out cached))
            {
                return cached;
            }

            GameObject gameObject = ZNetScene.instance.GetPrefab(prefab);
            PrivateArea area = gameObject != null ? gameObject.GetComponent<PrivateArea>() : null;
            cached = area != null ? area.m_radius : -1f;
            WardRadius[prefab] = cached;
            return cached;
        }

        private static bool WardAllowsOnServer(Vector3 point, long playerId)
        {
            // The server refuses a warded chest when it cannot read wards at all.
            if (SectorObjects == null)
            {
                Warn(0L, "could not read wards on the server, so warded chests stay closed to guests");
                return false;
            }

            Vector2s zone = ZoneSystem.GetZone(point);
            Nearby.Clear();
            Visited.Clear();
            // The 3 by 3 block of zones around the chest is searched, so a ward centred in a
            // neighbouring zone is still found.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    SectorObjects(ZDOMan.instance, new Vector2s(zone.x + dx, zone.y + dy),
                        Nearby, Visited);
                }
            }

            bool any = false;
            foreach (ZDO zdo in Nearby)
            {
                if (zdo == null)
                {
                    continue;
                }

                float radius = RadiusOf(zdo.GetPrefab());
                // RadiusOf gives -1 for anything that is not a ward. Wards that are disabled, and
                // wards whose radius does not reach the chest, are skipped.
                if (radius <= 0 || !zdo.GetBool(ZDOVars.s_enabled, false) ||
                    Utils.DistanceXZ(zdo.GetPosition(), point) >= radius)
                {
                    continue;
                }

                if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerId)
                {
                    Nearby.Clear();
                    return true;
                }

                int permitted = zdo.GetInt(ZDOVars.s_permitted, 0);
                for (int i = 0; i < permitted; i++)
                {
                    if (zdo.GetLong("pu_id" + i, 0L) == playerId)
                    {
                        Nearby.Clear();
                        return true;
                    }
                }

                any = true;
            }

            Nearby.Clear();
            // The chest is allowed when no enabled ward covers it. If any ward covers it, at least
            // one of them must name the player as its creator or as a permitted user.
            return !any;
        }

        // Sends the chest to a peer that may use it, then tells that peer to go ahead.
        internal static bool Invite(Container container, long uid, string rpc)
        {
            ZNetView view = ViewOf(container);
            Player player = PlayerOf(uid);
            if (view == null || !view.IsValid() || player == null || !Capable(player))
            {
                return false;
            }

            // Counted like every other request from this peer.
            if (Admit(uid) != Fine)
            {
                return false;
            }

            int reason = Check(container, uid, out player);
            if (reason != Fine)
            {
                Warn(uid, "was refused a shared chest: " + Why(reason));
                return false;
            }

            // The chest's record is pushed to the peer before the call, so the peer already has
            // the chest when the invitation lands.
            ZDOMan.instance.ForceSendZDO(uid, view.GetZDO().m_uid);
            view.InvokeRPC(uid, rpc);
            return true;
        }

        // The copy open here stops being wanted the moment the inventory screen shows something
        // else; while it is open it is refreshed from the world a few times a second.
        internal static void Tick()
        {
            if (Guest != null)
            {
                if (!On || Player.m_localPlayer == null || InventoryGui.instance == null ||
                    Current(InventoryGui.instance) != Guest)
                {
                    Guest = null;
                }
                else if (Time.time >= _refreshAt)
                {
                    // The open copy is reloaded from the world every 0.25 seconds.
                    _refreshAt = Time.time + 0.25f;
                    RefreshFromWorld(Guest);
                }
            }

            if (On && Time.time >= _flagAt)
            {
                // The capability flag is checked every 2 seconds. It is written only when this
                // client owns its player record and the flag is not set yet.
                _flagAt = Time.time + 2f;
                Flag();
            }

            if (Waiting.Count > 0)
            {
                TickWaiting();
            }

            if (Holding.Count > 0)
            {
                TickHolding();
            }

            if (Time.time >= _pruneAt)
            {
                _pruneAt = Time.time + Window;
                Prune();
            }
        }

        // Marks the local player's own record, so owners know this install can take part.
        private static void Flag()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZDOMan.instance == null)
            {
                return;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(player.GetZDOID());
            if (zdo != null && zdo.IsOwner() && !zdo.GetBool(CapableKey, false))
            {
                zdo.Set(CapableKey, true);
            }
        }

        private static void TickWaiting()
        {
            Stale.Clear();
            // The keys are copied first, because finishing a request removes it from Waiting while
            // the loop runs.
            Stale.AddRange(Waiting.Keys);

            foreach (long id in Stale)
            {
                if (!Waiting.TryGetValue(id, out Sent sent))
                {
                    continue;
                }

                if (sent.Take)
                {
                    TickTake(id, sent);
                }
                else
                {
                    TickPut(id, sent);
                }
            }
        }

        private static void TickTake(long id, Sent sent)
        {
            // A take whose items have arrived is finished once the chest records the hand-over;
            // one that is not settled in time is given up.
            ZDO zdo = ZDOMan.instance?.GetZDO(sent.Chest);
            // A take is finished only once the items have arrived and the chest's record of the
            // hand-over has reached this client, both within Window seconds.
            if (sent.Items != null && zdo != null && Player.m_localPlayer != null &&
                Time.time - sent.At <= Window && Done(zdo, Mine(id), out _))
            {
                FinishTake(id, sent);
                return;
            }

            // After Window seconds the taker says it did not receive the items, so the owner puts
            // them back. Items that had already arrived are dropped from this side and are not
            // added.
            if (Time.time - sent.At > Window)
            {
                Waiting.Remove(id);
                Route(sent.Owner, sent.Chest, AckRpc, id, false);
                if (sent.Items != null)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        Loc.T("rest_shared_not_handed"));
                }
            }
        }

        private static void TickPut(long id, Sent sent)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Once the chest records this put, what it kept is settled from that record.
            ZDO zdo = ZDOMan.instance?.GetZDO(sent.Chest);
            if (zdo != null && Done(zdo, Mine(id), out int[] counts))
            {
                FinishPut(id, sent, counts, false);
                return;
            }

            float waited = Time.time - sent.At;
            if (sent.Answered)
            {
                // When the chest is no longer known here, the counts from the owner's answer
                // decide what comes back.
                if (zdo == null)
                {
                    FinishPut(id, sent, sent.Kept, false);
                    return;
                }

                // When the chest has moved to another owner after the answer came, the put is
                // settled as if nothing was kept. This happens only after the change has lasted
                // longer than 1 second, so a brief change does not return items twice.
                if (zdo.GetOwner() != sent.Owner)
                {
                    if (sent.ChangedAt <= 0f)
                    {
                        sent.ChangedAt = Time.time;
                    }
                    else if (Time.time - sent.ChangedAt > 1f)
                    {
                        FinishPut(id, sent, null, true);
                    }

                    return;
                }

                if (waited > GiveUp)
                {
                    FinishPut(id, sent, sent.Kept, false);
                }

                return;
            }

            // An unanswered put waits Window seconds, then either the owner has left, or a single
            // cancel is sent, and after GiveUp seconds everything comes back.
            if (waited <= Window)
            {
                return;
            }

            // An owner that has left will never answer, so the items come back at once.
            if (Gone(sent.Owner))
            {
                FinishPut(id, sent, null, true);
                return;
            }

            if (!sent.Cancelled)
            {
                sent.Cancelled = true;
                ZPackage pkg = new ZPackage();
                pkg.Write(id);
                Route(sent.Owner, sent.Chest, CancelRpc, pkg);
                return;
            }

            if (waited > GiveUp)
            {
                FinishPut(id, sent, null, true);
            }
        }

        private static void TickHolding()
        {
            Stale.Clear();
            foreach (KeyValuePair<long, Held> pair in Holding)
            {
                // The owner holds handed-over items for up to HeldLimit seconds, or until their
                // taker leaves, and then puts them back.
                if (Time.time - pair.Value.At > HeldLimit || Gone(pair.Value.Sender))
                {
                    Stale.Add(pair.Key);
                }
            }

            foreach (long id in Stale)
            {
                if (!Holding.TryGetValue(id, out Held held))
                {
                    continue;
                }

                Holding.Remove(id);
                PutBack(held);
            }
        }

        private static void Prune()
        {
            float now = Time.time;

            Stale.Clear();
            foreach (KeyValuePair<long, Caller> pair in Callers)
            {
                List<long> old = null;
                foreach (KeyValuePair<long, float> seen in pair.Value.Seen)
                {
                    // An id is remembered for two minutes, so a late copy of a request is still
                    // recognised.
                    if (now - seen.Value > 120f)
                    {
                        (old ?? (old = new List<long>())).Add(seen.Key);
                    }
                }

                if (old != null)
                {
                    foreach (long id in old)
                    {
                        pair.Value.Seen.Remove(id);
                    }
                }

                // A caller is forgotten only when it has no remembered ids left and its last
                // window started more than 120 seconds ago.
                if (pair.Value.Seen.Count == 0 && now - pair.Value.WindowAt > 120f)
                {
                    Stale.Add(pair.Key);
                }
            }

            foreach (long uid in Stale)
            {
                Callers.Remove(uid);
            }

            // An invitation that never came has to expire on its own.
            StaleAsks.Clear();
            foreach (KeyValuePair<ZDOID, float> pair in Asked)
            {
                if (now - pair.Value > AskedFor)
                {
                    StaleAsks.Add(pair.Key);
                }
            }

            foreach (ZDOID key in StaleAsks)
            {
                Asked.Remove(key);
            }

            // The throttle table is emptied once it holds more than 256 keys. After that, repeated
            // warnings may be logged again.
            if (WarnedAt.Count > 256)
            {
                WarnedAt.Clear();
            }
        }

        // Whether a peer has left: on the server, it has no connection; on a client, it is
        // neither the server nor anyone in the player list.
        private static bool Gone(long uid)
        {
            if (ZNet.instance == null || uid == 0)
            {
                return true;
            }

            if (uid == ZNet.GetUID())
            {
                return false;
            }

            if (ZNet.instance.IsServer())
            {
                return ZNet.instance.GetPeer(uid) == null;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && server.m_uid == uid)
            {
                return false;
            }

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if ((long)info.m_characterID.UserID == uid)
                {
                    return false;
                }
            }

            return true;
        }

        // A random, non-zero request id.
        private static long NewId()
        {
            // Zero is skipped because 0 means "no id": Admit skips the repeat check for it, and
            // RequestId uses it for an unreadable request.
            long id = 0;
            while (id == 0)
            {
                Rng.GetBytes(IdBytes);
                id = BitConverter.ToInt64(IdBytes, 0);
            }

            return id;
        }

        // The spawned player that belongs to a peer, found through the player list.
        private static Player PlayerOf(long uid)
        {
            if (uid == 0 || ZNet.instance == null)
            {
                return null;
            }

            ZDOID zid = ZDOID.None;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if ((long)info.m_characterID.UserID == uid)
                {
                    zid = info.m_characterID;
                    break;
                }
            }

            if (zid.IsNone())
            {
                return null;
            }

            foreach (Player candidate in Player.GetAllPlayers())
            {
                // The character must also be owned by that peer, not merely carry its id.
                if (candidate != null && candidate.GetZDOID() == zid && candidate.GetOwner() == uid)
                {
                    return candidate;
                }
            }

            return null;
        }

        // Whether the player's install has marked itself as able to share chests.
        private static bool Capable(Player player)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(player.GetZDOID());
            return zdo != null && zdo.GetBool(CapableKey, false);
        }

        // The same ward test on a client, over the wards loaded here.
        private static bool WardAllows(Vector3 point, long playerId)
        {
            if (Wards == null)
            {
                // A client that cannot read its ward list lets the request through. The server
                // check is made separately.
                return true;
            }

            List<PrivateArea> areas = Wards();
            if (areas == null)
            {
                return true;
            }

            bool any = false;
            foreach (PrivateArea area in areas)
            {
                if (area == null)
                {
                    continue;
                }

                ZNetView view = area.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_enabled, false) ||
                    Utils.DistanceXZ(area.transform.position, point) >= area.m_radius)
                {
                    continue;
                }

                // A piece knows its builder without a second read.
                Piece piece = area.GetComponent<Piece>();
                if (piece != null && piece.GetCreator() == playerId)
                {
                    return true;
                }

                ZDO zdo = view.GetZDO();
                int permitted = zdo.GetInt(ZDOVars.s_permitted, 0);
                for (int i = 0; i < permitted; i++)
                {
                    if (zdo.GetLong("pu_id" + i, 0L) == playerId)
                    {
                        return true;
                    }
                }

                any = true;
            }

            return !any;
        }

        // The owner's test every request is held to: the chest is ours and shareable, the
        // sender's player is here and can take part, the chest is open here and its own access
        // check lets the sender in, the sender is in reach, and the ward agrees.
        private static int Check(Container container, long sender, out Player player)
        {
            player = null;
            ZNetView view = ViewOf(container);
            if (!On || view == null || !view.IsValid() || !view.IsOwner() ||
                ItemsOf(container) == null || !Shareable(container) ||
                sender == ZNet.GetUID())
            {
                return Refused;
            }

            player = PlayerOf(sender);
            if (player == null || !Capable(player))
            {
                return Refused;
            }

            // The chest must be open in the owner's own session, and the game's access check must
            // admit the sender's player id.
            if (!container.IsInUse() || Access == null || !Access(container, player.GetPlayerID()))
            {
                return Refused;
            }

            if (Vector3.Distance(player.transform.position, container.transform.position) > Reach)
            {
                return TooFar;
            }

            return container.m_checkGuardStone &&
                   !WardAllows(container.transform.position, player.GetPlayerID())
                ? Warded
                : Fine;
        }

        // Bounds how many requests one peer may make in a short window, and turns away a request
        // id already seen.
        private static int Admit(long sender, long id = 0)
        {
            if (!Callers.TryGetValue(sender, out Caller caller))
            {
                caller = new Caller();
                Callers[sender] = caller;
            }

            float now = Time.time;
            // The window is 2 seconds wide and allows MaxPerWindow (20) requests. The 21st request
            // in the same window is answered as busy.
            if (now - caller.WindowAt > 2f)
            {
                caller.WindowAt = now;
                caller.Count = 0;
            }

            caller.Count++;
            if (caller.Count > MaxPerWindow)
            {
                Warn(sender, "sent too many chest requests");
                return Busy;
            }

            if (id != 0)
            {
                // An id is also treated as a repeat while a hand-over under that id is still held,
                // even after it has left Seen.
                if (caller.Seen.ContainsKey(id) || Holding.ContainsKey(id))
                {
                    Warn(sender, "repeated a chest request");
                    return Replayed;
                }

                caller.Seen[id] = now;
            }

            return Fine;
        }

        private static string Why(int reason) =>
            reason == TooFar ? "too far from the chest" :
            reason == Warded ? "not permitted in the ward over the chest" :
            reason == Busy ? "the chest is busy" : "not allowed to use the chest";

        private static void Warn(long sender, string reason)
        {
            string key = sender + "|" + reason;
            float now = Time.time;
            if (WarnedAt.TryGetValue(key, out float next) && now < next)
            {
                return;
            }

            // The same text from the same peer is logged at most once every HeldLimit seconds
            // (30).
            WarnedAt[key] = now + HeldLimit;
            Plugin.Log.LogWarning("Shared chest: peer " + sender + " " + reason + ".");
        }

        private static void Tell(int reason)
        {
            Player player = Player.m_localPlayer;
            // A request that found nothing to hand over is not shown to the player.
            if (player == null || reason == Vanished)
            {
                return;
            }

            string text = reason == TooFar ? "rest_shared_too_far" :
                          reason == Warded ? "rest_shared_warded" :
                          reason == Busy ? "rest_shared_busy" : "rest_shared_refused";
            player.Message(MessageHud.MessageType.Center, Loc.T(text));
        }

        // Network time, the same on every machine.
        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

        // A short hash of a request id and the peer that sent it, as kept on the chest.
        private static string Tag(long id, long peer)
        {
            byte[] i = BitConverter.GetBytes(id);
            byte[] p = BitConverter.GetBytes(peer);
            Buffer.BlockCopy(i, 0, TagBytes, 0, 8);
            Buffer.BlockCopy(p, 0, TagBytes, 8, 8);
            // Only the first 8 bytes of the SHA-256 digest are kept, as 16 lowercase hex digits.
            // The tag depends on both the id and the peer, so the same id sent by two peers gives
            // two different tags.
            return BitConverter.ToInt64(Hasher.ComputeHash(TagBytes), 0)
                .ToString("x16", CultureInfo.InvariantCulture);
        }

        private static string Mine(long id) => Tag(id, ZNet.GetUID());

        // Whether the chest has recorded this request, and what it kept per item.
        private static bool Done(ZDO zdo, string tag, out int[] counts)
        {
            counts = null;
            string raw = zdo.GetString(DoneKey, "");
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // Entries are stored as ";tag:seconds:n,n,...". The leading ';' and the trailing ':'
            // make the match a whole tag, so one tag cannot be found inside another entry. For
            // example, ";0a1b...:1234:5,0" says the request kept 5 of its first piece and none of
            // its second.
            string marker = ';' + tag + ':';
            int at = raw.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0)
            {
                return false;
            }

            int end = raw.IndexOf(';', at + 1);
            // The text from the tag to the next ';' or the end is split into tag, seconds and
            // counts. A count that cannot be read becomes 0, so an unreadable count reads as
            // nothing kept.
            string[] fields = (end < 0 ? raw.Substring(at + 1) : raw.Substring(at + 1, end - at - 1))
                .Split(':');
            List<int> kept = new List<int>();
            if (fields.Length >= 3 && fields[2].Length > 0)
            {
                foreach (string n in fields[2].Split(','))
                {
                    kept.Add(int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int k) ? k : 0);
                }
            }

            counts = kept.ToArray();
            return true;
        }

        // The entries still worth keeping: readable, and not older than DoneAge.
        private static List<string> DoneEntries(ZDO zdo)
        {
            List<string> kept = new List<string>();
            string raw = zdo.GetString(DoneKey, "");
            if (string.IsNullOrEmpty(raw))
            {
                return kept;
            }

            double now = Now();
            foreach (string entry in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                if (parts.Length < 2 ||
                    !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out double at))
                {
                    continue;
                }

                if (now - at <= DoneAge)
                {
                    kept.Add(entry);
                }
            }

            return kept;
        }

        /// <summary>
        /// Only entries that are still within DoneAge count toward the cap, so the record frees up
        /// as its entries age.
        /// </summary>
        private static bool DoneRoom(ZDO zdo) => DoneEntries(zdo).Count < DoneCap;

        private static void WriteDone(ZDO zdo, string tag, int[] counts)
        {
            List<string> kept = DoneEntries(zdo);
            StringBuilder entry = new StringBuilder();
            // The old entries that are still young enough are copied ahead of the new one. Entries
            // that are stale or unreadable are dropped every time the record is written.
            foreach (string old in kept)
            {
                entry.Append(';').Append(old);
            }

            // Seconds are written as whole numbers. DoneEntries reads them back to age the entry
            // out.
            entry.Append(';').Append(tag).Append(':').Append(Math.Floor(Now())
                .ToString(CultureInfo.InvariantCulture)).Append(':');
            for (int i = 0; i < counts.Length; i++)
            {
                if (i > 0)
                {
                    entry.Append(',');
                }

                entry.Append(counts[i].ToString(CultureInfo.InvariantCulture));
            }

            zdo.Set(DoneKey, entry.ToString());
        }

        private static void Route(long target, ZDOID chest, string rpc, params object[] args)
        {
            if (target == 0 || ZRoutedRpc.instance == null || chest.IsNone())
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(target, chest, rpc, args);
        }

        private static void Route(long target, ZDOID chest, string rpc, long id, bool received)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(received);
            Route(target, chest, rpc, pkg);
        }

        // A call from the owner counts only if it comes from the chest's owner, this client asked
        // for it a moment ago, and the player is still in reach.
        private static bool Invited(Container container, long sender, string what)
        {
            ZNetView view = ViewOf(container);
            Player player = Player.m_localPlayer;
            if (!On || view == null || !view.IsValid() || player == null)
            {
                return false;
            }

            // Only the chest's current owner may invite, and never this client itself.
            if (view.GetZDO().GetOwner() != sender || sender == ZNet.GetUID())
            {
                Warn(sender, "sent a " + what + " for a chest it does not own");
                return false;
            }

            if (!Asked.TryGetValue(view.GetZDO().m_uid, out float at) ||
                Time.time - at > AskedFor)
            {
                Warn(sender, "sent a " + what + " nobody asked for");
                return false;
            }

            if (Vector3.Distance(player.transform.position, container.transform.position) > Reach)
            {
                // A call that arrives when the player has walked out of reach is dropped without a
                // warning.
                return false;
            }

            // One invitation, one chest.
            Asked.Remove(view.GetZDO().m_uid);
            return true;
        }

        private static void Opened(Container container, long sender)
        {
            Player player = Player.m_localPlayer;
            if (!Invited(container, sender, "open") || InventoryGui.instance == null)
            {
                return;
            }

            Guest = container;
            _refreshAt = 0f;
            // The inventory screen is opened on the chest's copy.
            InventoryGui.instance.Show(container, 1);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_shared_sharing"));
        }

        // An owner on the older version: the player is told it was refused.
        private static void OldOwnerRefused(Container container, long sender)
        {
            if (!Invited(container, sender, "old open"))
            {
                return;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("rest_shared_refused"));
        }

        private static bool BeingDragged(ItemDrop.ItemData item)
        {
            if (InventoryGui.instance == null)
            {
                return false;
            }

            ItemDrop.ItemData dragging = Dragged?.Invoke(InventoryGui.instance);
            return dragging != null && ReferenceEquals(dragging, item);
        }

        // Items travel as a saved inventory, the game's own format, so both ends read them the
        // same way.
        private static byte[] Pack(List<ItemDrop.ItemData> items)
        {
            int count = items?.Count ?? 0;
            // The bag is 8 wide and has at least 4 rows. For example, 17 items need (17+7)/8 = 3
            // rows and get 4; 40 items get 5 rows.
            Inventory bag = new Inventory("MP_Shared", null, 8, Mathf.Max(4, (count + 7) / 8));
            for (int i = 0; i < count; i++)
            {
                ItemDrop.ItemData item = items[i].Clone();
                // Item i is placed at column i%8, row i/8, so the ninth item (i = 8) lands at
                // (0,1). This keeps the items in the order they were sent, so the per-piece counts
                // line up with them.
                item.m_gridPos = new Vector2i(i % 8, i / 8);
                bag.GetAllItems().Add(item);
            }

            ZPackage pkg = new ZPackage();
            bag.Save(pkg);
            return pkg.GetArray();
        }

        private static int SaveVersion()
        {
            if (_saveVersion == 0)
            {
                ZPackage pkg = new ZPackage();
                // The version is taken from the game's own save of an empty inventory, so it
                // follows whatever version the game writes. Zero means it has not been read yet.
                new Inventory("MP_Shared", null, 1, 1).Save(pkg);
                pkg.SetPos(0);
                _saveVersion = pkg.ReadInt();
            }

            return _saveVersion;
        }

        private static List<ItemDrop.ItemData> Unpack(ZPackage pkg)
        {
            // An empty array means no items and gives an empty list. The null returns below mean
            // the package was refused, and callers treat the two cases differently.
            byte[] raw = pkg.ReadByteArray();
            if (raw == null || raw.Length == 0)
            {
                return new List<ItemDrop.ItemData>();
            }

            if (raw.Length > MaxBytes)
            {
                // A package larger than MaxBytes (256 KiB) is refused outright.
                return null;
            }

            // The version and the item count are checked before the item loader is handed the
            // package at all.
            ZPackage head = new ZPackage(raw);
            // An 8 by 4 bag has 32 slots, which is more than MaxItems, so every item admitted by
            // the check below has a place.
            Inventory bag = new Inventory("MP_Shared", null, 8, 4);
            // The save starts with the format version as an int and then the item count as a
            // ushort. A package from another format, or one with more than MaxItems items, is
            // refused before the game's loader parses it.
            if (head.ReadInt() != SaveVersion() || head.ReadUShort() > MaxItems)
            {
                return null;
            }

            bag.Load(new ZPackage(raw));

            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(bag.GetAllItems());
            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null)
                {
                    // Items that arrive are never equipped.
                    item.m_equipped = false;
                }
            }

            return items;
        }

        private static void Keep(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_stack <= 0)
            {
                return;
            }

            if (!player.GetInventory().AddItem(item))
            {
                Spill(player, item);
            }
        }

        private static void Spill(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_stack <= 0)
            {
                return;
            }

            // Items are dropped 0.8 metres ahead of the player and 1 metre up.
            Vector3 at = player.transform.position + player.transform.forward * 0.8f + Vector3.up;
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center,
                Loc.T("rest_shared_spilled", item.m_shared.m_name));
        }

        private static void Effect()
        {
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.m_moveItemEffects.Create(
                    InventoryGui.instance.transform.position, Quaternion.identity);
            }
        }

        private static int Room(Inventory bag, ItemDrop.ItemData item)
        {
            int each = item.m_shared.m_maxStackSize;
            if (each <= 1)
            {
                return bag.GetEmptySlots();
            }

            // Room counts each empty slot as a full stack, plus the space left on matching stacks
            // of the same name, quality and world level. For example, with a max stack of 50, 2
            // empty slots and one stack of 30, the room is 100 + 20 = 120.
            int room = bag.GetEmptySlots() * each;
            foreach (ItemDrop.ItemData have in bag.GetAllItems())
            {
                if (have?.m_shared != null && have.m_shared.m_name == item.m_shared.m_name &&
                    have.m_quality == item.m_quality && have.m_worldLevel == item.m_worldLevel)
                {
                    room += Mathf.Max(0, each - have.m_stack);
                }
            }

            return room;
        }

        private static bool Target(Container container, out long owner, out ZDOID chest)
        {
            owner = 0;
            chest = ZDOID.None;
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return false;
            }

            owner = view.GetZDO().GetOwner();
            chest = view.GetZDO().m_uid;
            return owner != 0 && owner != ZNet.GetUID();
        }

        // Asks for up to amount of one stack, and no more than fits in the player's inventory.
        internal static void AskForOne(Container container, ItemDrop.ItemData item, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item?.m_shared == null || !Target(container, out long owner, out ZDOID chest))
            {
                return;
            }

            amount = Mathf.Min(Mathf.Min(amount, item.m_stack), Room(player.GetInventory(), item));
            if (amount <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            long id = NewId();
            Waiting[id] = new Sent
            {
                Take = true,
                At = Time.time,
                Owner = owner,
                Chest = chest,
                Box = container,
            };

            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_quality);
            pkg.Write(amount);
            Route(owner, chest, TakeRpc, pkg);
        }

        // One request for everything, however many stacks the chest holds.
        internal static void AskForEverything(Container container)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Target(container, out long owner, out ZDOID chest))
            {
                return;
            }

            long id = NewId();
            Waiting[id] = new Sent
            {
                Take = true,
                At = Time.time,
                Owner = owner,
                Chest = chest,
                Box = container,
            };

            ZPackage pkg = new ZPackage();
            pkg.Write(id);

            // No more stacks than there are free slots here.
            pkg.Write(Mathf.Clamp(player.GetInventory().GetEmptySlots(), 1, MaxItems));
            Route(owner, chest, TakeAllRpc, pkg);
        }

        // Moves part or all of one stack from the player's inventory into the chest.
        internal static void GiveOne(Container container, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item?.m_shared == null || item.m_shared.m_questItem)
            {
                return;
            }

            Inventory bag = player.GetInventory();
            if (!bag.ContainsItem(item) || !Target(container, out long owner, out ZDOID chest))
            {
                return;
            }

            amount = Mathf.Clamp(amount, 1, item.m_stack);
            // The item is unequipped before it is removed, so the player is never left wearing an
            // item that has gone.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);

            ItemDrop.ItemData moving = item.Clone();
            moving.m_stack = amount;
            moving.m_equipped = false;

            // A whole stack is removed as that item. Part of a stack is removed by amount.
            if (amount >= item.m_stack)
            {
                bag.RemoveItem(item);
            }
            else
            {
                bag.RemoveItem(item, amount);
            }

            Send(container, new List<ItemDrop.ItemData> { moving }, pos);
        }

        // Only what the chest already holds something of, so nothing new lands in it by surprise,
        // and nothing equipped, quest or favourite. The inventory is copied first, because
        // removing from it mid-loop would change what is being walked.
        internal static void StackIntoIt(Container container)
        {
            Player player = Player.m_localPlayer;
            Inventory box = container?.GetInventory();
            if (player == null || box == null || !Target(container, out long owner, out ZDOID chest))
            {
                return;
            }

            Inventory bag = player.GetInventory();
            List<ItemDrop.ItemData> moving = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bag.GetAllItems()))
            {
                if (item?.m_shared == null || item.m_equipped || item.m_shared.m_questItem ||
                    Favourites.Is(item) || !box.ContainsItemByName(item.m_shared.m_name))
                {
                    continue;
                }

                ItemDrop.ItemData copy = item.Clone();
                copy.m_equipped = false;
                bag.RemoveItem(item);
                moving.Add(copy);
            }

            if (moving.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_shared_nothing"));
                return;
            }

            // The items are sent in batches of MaxItems. For example, 40 stacks go as 16, 16 and
            // 8, each with its own id.
            for (int i = 0; i < moving.Count; i += MaxItems)
            {
                Send(container, moving.GetRange(i, Mathf.Min(MaxItems, moving.Count - i)),
                    new Vector2i(-1, -1));
            }
        }

        // Asks the owner to sort their chest.
        internal static void AskForSort(Container container)
        {
            if (Target(container, out long owner, out ZDOID chest))
            {
                Route(owner, chest, SortRpc);
            }
        }

        // The items are remembered here until the owner answers, so whatever the chest did not
        // keep comes back. A chest that has no other owner to send to gives them straight back.
        private static void Send(Container container, List<ItemDrop.ItemData> items, Vector2i pos)
        {
            Player player = Player.m_localPlayer;

            if (!Target(container, out long owner, out ZDOID chest))
            {
                if (player != null)
                {
                    foreach (ItemDrop.ItemData item in items)
                    {
                        Keep(player, item);
                    }
                }
                return;
            }

            long id = NewId();
            Waiting[id] = new Sent
            {
                Take = false,
                Items = items,
                At = Time.time,
                Owner = owner,
                Chest = chest,
                Box = container,
            };

            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(pos.x);
            pkg.Write(pos.y);
            pkg.Write(Pack(items));
            Route(owner, chest, PutRpc, pkg);
            Effect();
        }

        private static int HeldBy(long sender)
        {
            int count = 0;
            foreach (Held held in Holding.Values)
            {
                if (held.Sender == sender)
                {
                    count++;
                }
            }

            return count;
        }

        // The one place the incoming requests are vetted before they do anything: bounded and
        // checked for repeats, then held to Check, and turned away as busy when the sender
        // already has too many hand-overs held or the chest's record is full.
        private static int Screen(Container container, long sender, long id, bool holds)
        {
            int reason = Admit(sender, id);
            if (reason != Fine)
            {
                return reason;
            }

            ZNetView view = ViewOf(container);
            reason = Check(container, sender, out _);
            // && binds tighter than ||, so the chest is busy when a holding request finds this
            // sender already at MaxHeld, or when there is no view, or when the record already
            // holds DoneCap live entries.
            if (reason == Fine && (holds && HeldBy(sender) >= MaxHeld ||
                view == null || !DoneRoom(view.GetZDO())))
            {
                reason = Busy;
            }

            if (reason != Fine)
            {
                Warn(sender, "was refused: " + Why(reason));
            }

            return reason;
        }

        private static void OwnerGivesOne(Container container, long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            string name = pkg.ReadString();
            int quality = pkg.ReadInt();
            int amount = pkg.ReadInt();

            int reason = Screen(container, sender, id, true);
            if (reason == Replayed)
            {
                // A second copy of a hand-over already made: the first answer stands.
                return;
            }

            if (reason != Fine || amount <= 0)
            {
                // An amount of zero or less is refused even after the sender was admitted.
                Answer(container, sender, id, reason == Fine ? Refused : reason, null);
                return;
            }

            Inventory bag = ItemsOf(container);
            ItemDrop.ItemData live = bag.GetItemAt(x, y);

            // The stack must still be the one asked for, and not the one the owner is dragging.
            if (live?.m_shared == null || live.m_shared.m_name != name ||
                live.m_quality != quality || BeingDragged(live))
            {
                Answer(container, sender, id, Vanished, null);
                return;
            }

            // The owner never gives more than the stack now holds.
            int taken = Mathf.Min(amount, live.m_stack);
            ItemDrop.ItemData copy = live.Clone();
            copy.m_stack = taken;
            copy.m_equipped = false;
            bag.RemoveItem(live, taken);

            Hold(container, sender, id, new List<ItemDrop.ItemData> { copy });
        }

        private static void OwnerGivesMany(Container container, long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            // The owner clamps the count again, to the range 1 to MaxItems.
            int cap = Mathf.Clamp(pkg.ReadInt(), 1, MaxItems);

            int reason = Screen(container, sender, id, true);
            if (reason == Replayed)
            {
                return;
            }

            if (reason != Fine)
            {
                Answer(container, sender, id, reason, null);
                return;
            }

            Inventory bag = ItemsOf(container);

            // Up to as many stacks as the sender has free slots, in the chest's grid order,
            // skipping one the owner is dragging.
            List<ItemDrop.ItemData> pieces = new List<ItemDrop.ItemData>();
            // Stacks are taken in the chest's grid order, up to cap.
            foreach (ItemDrop.ItemData item in bag.GetAllItemsInGridOrder())
            {
                if (pieces.Count >= cap)
                {
                    break;
                }

                if (item?.m_shared == null || BeingDragged(item))
                {
                    continue;
                }

                pieces.Add(item);
            }

            if (pieces.Count == 0)
            {
                Answer(container, sender, id, Vanished, null);
                return;
            }

            List<ItemDrop.ItemData> copies = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData piece in pieces)
            {
                ItemDrop.ItemData copy = piece.Clone();
                copy.m_equipped = false;
                bag.RemoveItem(piece);
                copies.Add(copy);
            }

            Hold(container, sender, id, copies);
        }

        private static void Hold(Container container, long sender, long id, List<ItemDrop.ItemData> items)
        {
            Holding[id] = new Held
            {
                Items = items,
                At = Time.time,
                Sender = sender,
                Box = container,
                Where = container.transform.position,
            };

            // A take records the full amounts handed over, so a repeat is recognised and the taker
            // knows the hand-over was recorded.
            int[] wanted = new int[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                wanted[i] = items[i].m_stack;
            }

            ZNetView view = ViewOf(container);
            if (view != null)
            {
                WriteDone(view.GetZDO(), Tag(id, sender), wanted);
            }

            Answer(container, sender, id, Fine, items);
        }

        private static void Answer(Container container, long sender, long id, int reason,
            List<ItemDrop.ItemData> items)
        {
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(reason);
            pkg.Write(Pack(items));
            view.InvokeRPC(sender, GiveRpc, pkg);
        }

        // The taker's answer: held items are let go once they arrived, and put back if they did
        // not.
        private static void OwnerHears(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            bool received = pkg.ReadBool();
            if (!Holding.TryGetValue(id, out Held held))
            {
                return;
            }

            if (held.Sender != sender)
            {
                Warn(sender, "answered a chest hand-over that was not for it");
                return;
            }

            Holding.Remove(id);
            if (!received)
            {
                PutBack(held);
            }
        }

        // Back into the chest while it is still ours; otherwise, or if it does not fit, dropped
        // beside it.
        private static void PutBack(Held held)
        {
            Container box = held.Box;
            ZNetView view = box != null ? ViewOf(box) : null;
            Inventory into = box != null ? ItemsOf(box) : null;
            // Items go back into the chest only while this client still owns it.
            bool open = view != null && view.IsValid() && view.IsOwner() && into != null;
            // When the chest object is gone, the position saved when the items were held is used.
            Vector3 at = (box != null ? box.transform.position : held.Where) + Vector3.up;

            foreach (ItemDrop.ItemData item in held.Items)
            {
                if (item == null || item.m_stack <= 0)
                {
                    continue;
                }

                if (!open || !into.AddItem(item))
                {
                    if (item.m_stack > 0)
                    {
                        ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
                    }
                }
            }
        }

        // Puts the sender's stacks into the chest and answers with how much of each was kept, in
        // the order received: the first at the slot the sender chose when that slot is free, the
        // rest wherever they fit. What was kept is recorded on the chest, so a repeat of the
        // request is answered the same way.
        private static void OwnerKeeps(Container container, long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            List<ItemDrop.ItemData> delivered = Unpack(pkg);
            ZNetView view = ViewOf(container);
            int reason = Screen(container, sender, id, false);
            if (reason == Replayed)
            {
                // Answered again with what the chest kept the first time, so the sender's copy of
                // the reply can say the same thing rather than only that something happened.
                if (view != null && view.IsValid() && Done(view.GetZDO(), Tag(id, sender), out int[] earlier))
                {
                    Back(container, sender, id, Fine, earlier);
                }

                return;
            }

            if (reason == Fine && delivered == null)
            {
                Warn(sender, "tried to put a malformed package into a chest");
                reason = Refused;
            }

            if (reason == Fine)
            {
                // No more stacks than one request may carry, each no bigger than its item allows.
                if (delivered.Count == 0 || delivered.Count > MaxItems)
                {
                    reason = Refused;
                }

                if (reason == Fine)
                {
                    foreach (ItemDrop.ItemData d in delivered)
                    {
                        if (d?.m_shared == null || d.m_stack <= 0 ||
                            d.m_stack > Mathf.Max(1, d.m_shared.m_maxStackSize))
                        {
                            Warn(sender, "tried to put a malformed stack into a chest");
                            reason = Refused;
                            break;
                        }
                    }
                }
            }

            if (reason != Fine)
            {
                Back(container, sender, id, reason, null);
                return;
            }

            // AddItem may keep part of a stack and leave the rest in it, so what was kept is read
            // from the stack's size before and after.
            Inventory into = ItemsOf(container);
            int[] kept = new int[delivered.Count];
            for (int i = 0; i < delivered.Count; i++)
            {
                ItemDrop.ItemData item = delivered[i];
                int before = item.m_stack;

                // Only the first piece may go to the chosen slot, and only when that slot is
                // inside the grid and empty. Clearing x and y afterwards sends every later piece
                // to wherever it fits.
                bool held = x >= 0 && y >= 0 && x < into.GetWidth() && y < into.GetHeight() &&
                            into.GetItemAt(x, y) == null
                    ? into.AddItem(item, new Vector2i(x, y))
                    : into.AddItem(item);
                x = -1;
                y = -1;
                // When AddItem succeeds, the whole stack was kept. Otherwise, what was kept is the
                // drop in the stack's size: 50 before and 20 left means 30 kept, clamped to the
                // range 0 to 50.
                kept[i] = held ? before : Mathf.Clamp(before - item.m_stack, 0, before);
            }

            ZNetView owned = ViewOf(container);
            WriteDone(owned.GetZDO(), Tag(id, sender), kept);
            Back(container, sender, id, Fine, kept);
        }

        private static void OwnerCancels(Container container, long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid() || Admit(sender) != Fine)
            {
                return;
            }

            // A put that was played is answered with what the chest kept; one that was not is
            // marked as seen, so a late copy of it is turned away, and refused.
            if (Callers.TryGetValue(sender, out Caller caller) && caller.Seen.ContainsKey(id) &&
                Done(view.GetZDO(), Tag(id, sender), out int[] counts))
            {
                Back(container, sender, id, Fine, counts);
                return;
            }

            // An id that was never played is marked as seen, so a late copy of it is turned away
            // as a repeat and gets no answer.
            if (Callers.TryGetValue(sender, out Caller c))
            {
                c.Seen[id] = Time.time;
            }

            Back(container, sender, id, Refused, null);
        }

        private static void Back(Container container, long sender, long id, int reason, int[] counts)
        {
            ZNetView view = ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(reason);
            int n = counts != null ? counts.Length : 0;
            pkg.Write(n);
            for (int i = 0; i < n; i++)
            {
                pkg.Write(counts[i]);
            }

            view.InvokeRPC(sender, BackRpc, pkg);
        }

        private static void OwnerSorts(Container container, long sender)
        {
            if (Screen(container, sender, 0, false) == Fine)
            {
                // The owner sorts its own chest in place.
                InventoryTools.SortInventory(ItemsOf(container), 0);
            }
        }

        // Items are taken only for a take this client made, from the owner it asked, and not
        // answered yet.
        private static void Received(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int reason = pkg.ReadInt();
            List<ItemDrop.ItemData> items = Unpack(pkg);

            // A take that already holds items is not filled a second time by a duplicate
            // hand-over.
            if (!Waiting.TryGetValue(id, out Sent sent) ||
                !sent.Take || sent.Owner != sender || sent.Items != null)
            {
                Warn(sender, "handed over chest items nobody asked it for");
                return;
            }

            if (reason != Fine)
            {
                Waiting.Remove(id);
                Tell(reason);
                return;
            }

            // A malformed hand-over is left waiting, so it times out and the owner is told the
            // items were not received.
            if (items == null)
            {
                Warn(sender, "handed over a malformed chest package");
                return;
            }

            if (items.Count == 0)
            {
                // Nothing came, so there is nothing to wait for.
                Waiting.Remove(id);
                Route(sender, sent.Chest, AckRpc, id, true);
                return;
            }

            // Taken only once the chest records the hand-over.
            sent.Items = items;
            ZDO local = ZDOMan.instance?.GetZDO(sent.Chest);
            // A take is completed only once the chest's replicated record shows this hand-over.
            // Until then the items wait in Sent.Items.
            if (local != null && Done(local, Mine(id), out int[] counts))
            {
                FinishTake(id, sent);
            }
        }

        private static void FinishTake(long id, Sent sent)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Waiting.Remove(id);
            Route(sent.Owner, sent.Chest, AckRpc, id, true);

            List<ItemDrop.ItemData> back = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in sent.Items)
            {
                if (item != null && item.m_stack > 0 && !player.GetInventory().AddItem(item) && item.m_stack > 0)
                {
                    back.Add(item);
                }
            }

            if (back.Count > 0)
            {
                if (sent.Box != null)
                {
                    // Whatever does not fit in the inventory is sent back into the same chest as a
                    // put, and is dropped on the ground only when the chest is gone.
                    Send(sent.Box, back, new Vector2i(-1, -1));
                }
                else
                {
                    foreach (ItemDrop.ItemData item in back)
                    {
                        Spill(player, item);
                    }
                }
            }

            Effect();
        }

        // Only from the server, and only for a request still waiting.
        private static void Denied(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int reason = pkg.ReadInt();

            if (ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_uid != sender)
            {
                Warn(sender, "sent a chest denial but is not the server");
                return;
            }

            if (Waiting.TryGetValue(id, out Sent waiting))
            {
                if (waiting.Take)
                {
                    Waiting.Remove(id);
                }
                else
                {
                    FinishPut(id, waiting, null, false);
                }

                // A denial that reads as Fine is shown as a refusal.
                Tell(reason == Fine ? Refused : reason);
            }
        }

        // An answer carries one number per piece sent, so the sender can be told how much of
        // each piece the chest kept.
        private static void CameBack(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int reason = pkg.ReadInt();
            // The count is clamped to MaxItems, which bounds the array a sender can make this
            // client allocate.
            int n = Mathf.Clamp(pkg.ReadInt(), 0, MaxItems);
            int[] counts = new int[n];
            for (int i = 0; i < n; i++)
            {
                counts[i] = pkg.ReadInt();
            }

            if (!Waiting.TryGetValue(id, out Sent sent) || sent.Take || sent.Owner != sender)
            {
                Warn(sender, "answered a chest request that was not sent to it");
                return;
            }

            if (reason != Fine)
            {
                FinishPut(id, sent, null, false);
                Tell(reason);
                return;
            }

            // Settled once the chest's record of this put has arrived here.
            sent.Answered = true;
            sent.Kept = counts;
            ZDO local = ZDOMan.instance?.GetZDO(sent.Chest);
            if (local != null && Done(local, Mine(id), out int[] done))
            {
                FinishPut(id, sent, done, false);
            }
        }

        // kept is what the chest put in, per piece - null when nothing was kept. Whatever was
        // not kept goes back to the player.
        private static void FinishPut(long id, Sent sent, int[] kept, bool late)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Waiting.Remove(id);
            bool put = false;
            // A put always carries its items. FinishPut uses them to return whatever was not kept.
            for (int i = 0; i < sent.Items.Count; i++)
            {
                ItemDrop.ItemData item = sent.Items[i];
                if (item?.m_shared == null)
                {
                    continue;
                }

                // The count is clamped to the piece's own size, so a bad answer can never return
                // less than nothing or more than was sent. For example, a stack of 20 with 15 kept
                // gives 5 back to the player.
                int placed = kept != null && i < kept.Length ? Mathf.Clamp(kept[i], 0, item.m_stack) : 0;
                int rest = item.m_stack - placed;
                if (rest > 0)
                {
                    ItemDrop.ItemData left = item.Clone();
                    left.m_stack = rest;
                    Keep(player, left);
                    put = true;
                }
            }

            // The late message is shown only when the player actually got something back.
            if (late && put)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rest_shared_no_answer"));
            }
        }

        private sealed class Sent
        {
            public bool Take;
            public List<ItemDrop.ItemData> Items;
            public float At;
            public long Owner;
            public ZDOID Chest;
            public Container Box;
            public bool Answered;
            public int[] Kept;
            public bool Cancelled;
            public float ChangedAt;
        }

        private sealed class Held
        {
            public List<ItemDrop.ItemData> Items;
            public float At;
            public long Sender;
            public Container Box;
            public Vector3 Where;
        }

        private sealed class Caller
        {
            public float WindowAt;
            public int Count;
            public readonly Dictionary<long, float> Seen = new Dictionary<long, float>();
        }
    }
}
