using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the person who builds a container, a cart or ship with storage, or a door choose who
    /// may use it: themselves, their party, their guild, both, or everyone.
    ///
    /// The setting is kept on the piece's world data, so every peer reaches the same verdict
    /// whether the builder is online or not, and the server checks the requests it relays.
    /// Tombstones, which Valheim locks on their own, are left exactly as they are.
    /// </summary>
    internal static class PieceAccess
    {
        /// <summary>The world keys the shared setting is written to. "MP_" keeps clear of anything
        /// else; Valheim only ever reads the keys it knows about and ignores the rest.</summary>
        internal const string ModeKey = "MP_Access";
        internal const string NameKey = "MP_AccessBy";

        /// <summary>Asks the piece's owner to change the setting, because writes to a world are
        /// only saved by whoever owns it. Carries (mode, builder's name) and belongs to the view.</summary>
        internal const string SetRpc = "MP_AccessSet";

        /// <summary>Asks a door's owner to set or clear its lock. Carries one int, 1 to lock, 0 to open.</summary>
        internal const string LockRpc = "MP_DoorLockSet";

        /// <summary>Where that lock is kept, so every peer reaches the same verdict.</summary>
        internal const string LockKey = "MP_DoorHandOnly";

        internal static Synced<bool> Enabled;
        internal static Synced<string> DefaultMode;
        internal static Synced<bool> ApplyExisting;
        internal static Synced<bool> CartsAndShips;

        /// <summary>Cycles who may use the hovered piece; with Left Shift added it toggles a door's lock.</summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        internal static bool On => Enabled != null && Enabled.Value;
        private static bool Vehicles => CartsAndShips != null && CartsAndShips.Value;
        private static bool KeySet => Key != null && Key.Value.MainKey != KeyCode.None;

        private const int MaxName = 40;
        private const float WarnEvery = 10f;
        private static float _nextMessage;
        private static ZDO _hoverZdo;
        private static string _hoverIn;
        private static string _hoverOut;
        private static float _hoverUntil;

        /// <summary>Depth of container opens being done for another peer; access checks pass while
        /// one is running.</summary>
        [ThreadStatic] private static int _remoteAsk;
        internal static bool RemoteAsk => _remoteAsk > 0;

        internal static void BeginRemote(long uid) { if (uid != ZNet.GetUID()) _remoteAsk++; }
        internal static void EndRemote(long uid) { if (uid != ZNet.GetUID() && _remoteAsk > 0) _remoteAsk--; }

        /// <summary>What kind of piece a prefab is, read from the prefab alone and cached per hash,
        /// since prefabs never change while playing.</summary>
        internal const int KindNone = 0;
        internal const int KindChest = 1;
        internal const int KindVehicle = 2;
        internal const int KindDoor = 3;
        internal const int KindPlate = 4;
        internal const int KindPersonal = 5;

        private static readonly Dictionary<int, int> Kinds = new Dictionary<int, int>();

        internal static int KindOf(int prefabHash)
        {
            if (Kinds.TryGetValue(prefabHash, out int known)) return known;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab == null) return KindNone;
            int kind = Work(prefab);
            Kinds[prefabHash] = kind;
            return kind;
        }

        private static int Work(GameObject prefab)
        {
            if (prefab.GetComponent<PlatePiece>() != null) return KindPlate;
            if (prefab.GetComponent<Piece>() == null || prefab.GetComponent<Character>() != null
                || prefab.GetComponent<TombStone>() != null) return KindNone;

            if (prefab.GetComponent<Door>() != null) return KindDoor;
            if ((prefab.GetComponent<Vagon>() != null || prefab.GetComponent<Ship>() != null)
                && prefab.GetComponentInChildren<Container>(true) != null) return KindVehicle;

            Container chest = prefab.GetComponent<Container>();
            if (chest == null) return KindNone;
            if (chest.m_privacy == Container.PrivacySetting.Private) return KindPersonal;
            return chest.m_privacy == Container.PrivacySetting.Public ? KindChest : KindNone;
        }

        internal static bool Covers(int kind)
        {
            if (!On) return false;
            switch (kind)
            {
                case KindChest:
                case KindDoor:
                case KindPersonal: return true;
                case KindVehicle: return Vehicles;
                default: return false;
            }
        }

        internal static bool Covers(ZDO zdo) => zdo != null && Covers(KindOf(zdo.GetPrefab()));

        /// <summary>Whether a placed piece is a container Valheim itself marks as private.</summary>
        internal static bool Personal(ZDO zdo) => zdo != null && KindOf(zdo.GetPrefab()) == KindPersonal;

        /// <summary>Who may use a piece: its own setting, else the configured default when that
        /// applies to existing pieces.</summary>
        internal static int ModeOf(ZDO zdo)
        {
            if (Personal(zdo)) return PieceAccessMath.Private;
            int fallback = PieceAccessMath.ModeOf(DefaultMode != null ? DefaultMode.Value : null);
            return PieceAccessMath.Effective(zdo.GetInt(ModeKey, PieceAccessMath.Unset),
                ApplyExisting != null && ApplyExisting.Value, fallback);
        }

        internal static long LocalId() =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>Whether this client may use admin items right now: in admin, and past any PIN.</summary>
        internal static bool LocalAdmin()
        {
            try { return AdminPanel.LocalAdmin() && AdminLock.LocalAllowed(); }
            catch (Exception) { return false; }
        }

        private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Server: whether the two share the group. Clients can only tell when they are one
        /// of the two; anyone else is <see cref="PieceAccessMath.Unknown"/>.</summary>
        private static int Relation(long creator, long player, bool guild)
        {
            if (Server) return (guild ? Guilds.SameGuild(creator, player) : Parties.SameParty(creator, player)) != false
                ? PieceAccessMath.Yes : PieceAccessMath.No;

            long me = LocalId();
            return me != 0L && (creator == me || player == me)
                ? ((guild ? Guilds.SameGuild(creator, player) : Parties.SameParty(creator, player)) != false
                    ? PieceAccessMath.Yes : PieceAccessMath.No)
                : PieceAccessMath.Unknown;
        }

        /// <summary>Server verdict, always that of whoever asked; the builder is looked up here
        /// rather than trusted from the caller.</summary>
        internal static int Decide(ZDO zdo, long player, bool admin, bool remove)
        {
            if (zdo == null || !Covers(zdo)) return PieceAccessMath.Yes;
            return Decide(zdo, zdo.GetLong(ZDOVars.s_creator), player, admin, remove);
        }

        /// <summary>Client verdict from what this peer knows, with its own admin rights counted.</summary>
        private static int DecideLocal(ZDO zdo, long player, bool remove)
        {
            if (zdo == null || !Covers(zdo)) return PieceAccessMath.Yes;

            long creator = zdo.GetLong(ZDOVars.s_creator);
            bool admin = creator != 0L && player != creator && LocalAdmin();
            return Decide(zdo, creator, player, admin, remove);
        }

        /// <summary>Party and guild are only looked up when the mode needs them.</summary>
        private static int Decide(ZDO zdo, long creator, long player, bool admin, bool remove)
        {
            int mode = ModeOf(zdo);

            bool distant = creator != 0L && player != 0L && player != creator && !admin;
            int party = distant && PieceAccessMath.NeedsParty(mode) ? Relation(creator, player, false) : PieceAccessMath.Yes;
            int guild = distant && PieceAccessMath.NeedsGuild(mode) ? Relation(creator, player, true) : PieceAccessMath.Yes;

            return remove
                ? PieceAccessMath.Remove(mode, creator, player, admin, party, guild)
                : PieceAccessMath.Use(mode, creator, player, admin, party, guild);
        }

        /// <summary>The view a chest's access is judged on; a shared chest may hand out another one.</summary>
        internal static ZNetView ViewOf(Container chest)
        {
            if (chest == null) return null;
            ZNetView shared = SharedChests.View != null ? SharedChests.View(chest) : null;
            return shared != null ? shared : chest.GetComponentInParent<ZNetView>();
        }

        /// <summary>Doors are touched on their own view, which every player holds a copy of.</summary>
        internal static ZNetView ViewOf(Door door) => door != null ? door.GetComponent<ZNetView>() : null;

        /// <summary>Whether someone has locked this door. Stored on the door itself so every peer
        /// reaches its own verdict from it. Always false while the whole thing is off.</summary>
        internal static bool HandOnly(Door door)
        {
            if (!On || door == null) return false;
            ZDO zdo = Live(ViewOf(door));
            return zdo != null && zdo.GetInt(LockKey, 0) == 1;
        }

        private static ZDO Live(ZNetView view) => view != null && view.IsValid() ? view.GetZDO() : null;

        /// <summary>The client's own verdict; true anywhere a piece is not covered.</summary>
        internal static bool LocalMay(ZNetView view, bool remove = false)
        {
            if (!On) return true;
            ZDO zdo = Live(view);
            return zdo == null || DecideLocal(zdo, LocalId(), remove) == PieceAccessMath.Yes;
        }

        /// <summary>The verdict for one player: this peer's own when it is the local player, else
        /// the plain one.</summary>
        internal static int Verdict(ZNetView view, long player)
        {
            if (!On) return PieceAccessMath.Yes;

            ZDO zdo = Live(view);
            if (zdo == null) return PieceAccessMath.Yes;

            long me = LocalId();
            return player != 0L && player == me
                ? DecideLocal(zdo, player, false)
                : Decide(zdo, player, false, false);
        }

        internal static bool MayFor(ZNetView view, long player) => Verdict(view, player) == PieceAccessMath.Yes;

        internal static bool MayUse(Container chest, long player) => MayFor(ViewOf(chest), player);
        internal static bool MayUse(Door door, long player) => MayFor(ViewOf(door), player);
        internal static bool LocalMayUse(Door door) => LocalMay(ViewOf(door));

        /// <summary>Whether a chest may be opened, given Valheim's own answer.</summary>
        internal static bool CheckAccessResult(Container chest, long player, bool vanilla)
        {
            if (!On) return vanilla;

            if (vanilla) return RemoteAsk || MayUse(chest, player);

            // Past Valheim's own refusal, only a covered private container still opens, and only
            // for a remote open or a local admin.
            ZDO zdo = Live(ViewOf(chest));
            if (zdo == null || !Personal(zdo) || !Covers(zdo)) return false;
            return RemoteAsk || player != 0L && player == LocalId() && LocalAdmin();
        }

        internal static string ModeName(int mode)
        {
            switch (mode)
            {
                case PieceAccessMath.Private: return Loc.T("access_mode_private");
                case PieceAccessMath.Party: return Loc.T("access_mode_party");
                case PieceAccessMath.Guild: return Loc.T("access_mode_guild");
                case PieceAccessMath.PartyGuild: return Loc.T("access_mode_both");
                case PieceAccessMath.Public: return Loc.T("access_mode_public");
                default: return Loc.T("access_mode_unset");
            }
        }

        private static string BuilderName(ZDO zdo, long creator)
        {
            string named = zdo.GetString(NameKey, "");
            if (!string.IsNullOrEmpty(named)) return named;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == creator) return player.GetPlayerName();
            }
            return "";
        }

        /// <summary>Adds to a piece's hover text who may use it, and the shortcuts its builder or an
        /// admin may press there. Cached briefly per received text, since the game asks every frame.</summary>
        internal static string Hover(ZNetView view, string text)
        {
            if (!On || string.IsNullOrEmpty(text) || Player.m_localPlayer == null) return text;

            ZDO zdo = Live(view);
            if (zdo == null || !Covers(zdo)) return text;

            long creator = zdo.GetLong(ZDOVars.s_creator);
            if (creator == 0L) return text;

            float now = Time.time;
            if (zdo == _hoverZdo && now < _hoverUntil && string.Equals(text, _hoverIn)) return _hoverOut;

            string incoming = text;
            long me = LocalId();
            int mode = ModeOf(zdo);
            bool yours = creator == me;

            string who = yours ? "" : BuilderName(zdo, creator);
            string line = string.IsNullOrEmpty(who)
                ? Loc.T("access_hover", ModeName(mode))
                : Loc.T("access_hover_by", ModeName(mode), Clean(who));

            text = text + "\n" + line;

            bool door = KindOf(zdo.GetPrefab()) == KindDoor;
            bool handOnly = door && zdo.GetInt(LockKey, 0) == 1;

            if (handOnly) text = text + "\n" + Loc.T("access_door_hand_only");

            if (KeySet && !Personal(zdo))
            {
                bool admin = PieceAccessMath.MayChange(creator, me, false) || LocalAdmin();
                if (admin)
                {
                    text = text + "\n" + ChangeHint.For(Key);
                    if (door && LockShortcut(out KeyboardShortcut locker))
                        text = text + "\n" + Loc.T(handOnly ? "access_door_unlock_hint" : "access_door_lock_hint",
                            locker.ToString());
                }
            }

            _hoverZdo = zdo;
            _hoverIn = incoming;
            _hoverOut = text;
            _hoverUntil = now + 0.25f;
            return text;
        }

        private static string Clean(string name)
        {
            name = (name ?? "").Replace("<", "").Replace(">", "").Trim();
            return name.Length <= MaxName ? name : name.Substring(0, MaxName);
        }

        // --- telling the local player --------------------------------------------------------

        /// <summary>Tells the local player, at most once a second, that a chest or door is not
        /// theirs to use.</summary>
        internal static void Refused(Humanoid who, ZNetView view, bool door)
        {
            if (who == null || who != Player.m_localPlayer || Time.time < _nextMessage) return;
            _nextMessage = Time.time + 1f;

            ZDO zdo = Live(view);
            long creator = zdo != null ? zdo.GetLong(ZDOVars.s_creator) : 0L;
            string who1 = zdo != null ? BuilderName(zdo, creator) : "";

            string key = door ? "access_denied_door" : "access_denied_chest";
            string text = string.IsNullOrEmpty(who1) ? Loc.T(key) : Loc.T(key + "_by", Clean(who1));
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>Tells the local player that a piece is not theirs to take down.</summary>
        internal static void RefusedRemove(Player who, ZNetView view)
        {
            if (who == null || who != Player.m_localPlayer) return;

            ZDO zdo = Live(view);
            long creator = zdo != null ? zdo.GetLong(ZDOVars.s_creator) : 0L;
            string name = zdo != null ? BuilderName(zdo, creator) : "";
            who.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(name)
                ? Loc.T("access_denied_remove")
                : Loc.T("access_denied_remove_by", Clean(name)));
        }

        // --- remembering who made a piece ------------------------------------------------------

        internal static void Placed(Piece piece, long uid)
        {
            if (!On || piece == null || uid == 0L) return;

            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = Live(view);
            if (zdo == null || !view.IsOwner() || zdo.GetLong(ZDOVars.s_creator) != uid) return;
            if (!Covers(zdo) || Personal(zdo)) return;

            // The default is written only when the piece has no mode yet.
            if (!PieceAccessMath.Valid(zdo.GetInt(ModeKey, 0)))
                zdo.Set(ModeKey, PieceAccessMath.ModeOf(DefaultMode != null ? DefaultMode.Value : null));

            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == uid && string.IsNullOrEmpty(zdo.GetString(NameKey)))
                zdo.Set(NameKey, Clean(local.GetPlayerName()));
        }

        // --- asking the owner to change it -----------------------------------------------------

        internal static void Listen(ZNetView view)
        {
            if (view == null || view.GetZDO() == null) return;
            try
            {
                view.Register<int, string>(SetRpc, (sender, mode, name) =>
                {
                    try { OnSet(view, sender, mode, name); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Access modes could not change a piece: " + ex.Message); }
                });
            }
            catch (ArgumentException) { /* already registered on this view */ }
        }

        internal static void ListenLock(ZNetView view)
        {
            if (view == null || view.GetZDO() == null) return;
            try
            {
                view.Register<int>(LockRpc, (sender, value) =>
                {
                    try { OnLock(view, sender, value); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Access modes could not lock a door: " + ex.Message); }
                });
            }
            catch (ArgumentException) { /* already registered on this view */ }
        }

        private static void OnLock(ZNetView view, long sender, int value)
        {
            ZDO zdo = Live(view);
            if (!On || zdo == null || !view.IsOwner() || KindOf(zdo.GetPrefab()) != KindDoor) return;

            long builder = zdo.GetLong(ZDOVars.s_creator);
            if (sender == ZNet.GetUID())
            {
                if (!PieceAccessMath.MayChange(builder, LocalId(), false) && !LocalAdmin()) return;
            }
            else if (Server)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || !PieceAccessMath.MayChange(builder, PeerPlayer(peer), PeerAdmin(peer))) return;
            }

            zdo.Set(LockKey, value == 1 ? 1 : 0);
        }

        /// <summary>The door lock shortcut: the change key plus Left Shift. False when the change key
        /// is unset or already holds Shift, so the hint then says nothing.</summary>
        private static bool LockShortcut(out KeyboardShortcut shortcut)
        {
            shortcut = KeyboardShortcut.Empty;
            if (Key == null) return false;
            KeyboardShortcut keyObj = Key.Value;
            if (keyObj.MainKey == KeyCode.None) return false;

            List<KeyCode> modifiers = new List<KeyCode>(keyObj.Modifiers);
            if (modifiers.Contains(KeyCode.LeftShift) || modifiers.Contains(KeyCode.RightShift))
                return false;

            modifiers.Add(KeyCode.LeftShift);
            shortcut = new KeyboardShortcut(keyObj.MainKey, modifiers.ToArray());
            return true;
        }

        private static void OnSet(ZNetView view, long sender, int mode, string name)
        {
            ZDO zdo = Live(view);
            if (!On || zdo == null || !view.IsOwner() || !PieceAccessMath.Valid(mode) || !Covers(zdo) || Personal(zdo)) return;

            long creator = zdo.GetLong(ZDOVars.s_creator);
            if (sender == ZNet.GetUID())
            {
                // The owner's own change.
                if (!PieceAccessMath.MayChange(creator, LocalId(), false) && !LocalAdmin()) return;
            }
            else if (Server)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || !PieceAccessMath.MayChange(creator, PeerPlayer(peer), PeerAdmin(peer))) return;
            }

            Apply(zdo, mode, name);
        }

        private static void Apply(ZDO zdo, int mode, string name)
        {
            zdo.Set(ModeKey, mode);
            name = Clean(name);
            if (name.Length > 0 && string.IsNullOrEmpty(zdo.GetString(NameKey)))
                zdo.Set(NameKey, name);
        }

        // --- the shortcut --------------------------------------------------------------------

        internal static void KeyPressed(Player player)
        {
            if (!On || !KeySet || player == null || player != Player.m_localPlayer) return;

            bool locking = !Shortcuts.Down(Key.Value);
            if (locking && (!LockShortcut(out KeyboardShortcut locker) || !Shortcuts.Down(locker))) return;

            if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) return;

            GameObject hover = player.GetHoverObject();
            if (hover == null) return;

            Door door = hover.GetComponentInParent<Door>();
            ZNetView view = door != null ? ViewOf(door) : ViewOf(hover.GetComponentInParent<Container>());
            ZDO zdo = Live(view);
            if (zdo == null || !Covers(zdo) || Personal(zdo)) return;

            long creator = zdo.GetLong(ZDOVars.s_creator);
            if (creator == 0L) return;

            long me = player.GetPlayerID();
            if (!PieceAccessMath.MayChange(creator, me, false) && !LocalAdmin())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("access_not_yours"));
                return;
            }

            _hoverZdo = null;

            if (locking)
            {
                if (door == null) return;
                int value = zdo.GetInt(LockKey, 0) == 1 ? 0 : 1;
                if (view.IsOwner()) zdo.Set(LockKey, value);
                else view.InvokeRPC(LockRpc, value);
                player.Message(MessageHud.MessageType.Center,
                    Loc.T(value == 1 ? "access_door_locked_now" : "access_door_unlocked_now"));
                return;
            }

            int mode = PieceAccessMath.Next(ModeOf(zdo));
            string name = creator == me ? player.GetPlayerName() : "";
            if (view.IsOwner()) Apply(zdo, mode, name);
            else view.InvokeRPC(SetRpc, mode, name);
            player.Message(MessageHud.MessageType.Center, Loc.T("access_now", ModeName(mode)));
        }

        // --- the server's gate -----------------------------------------------------------------

        /// <summary>The RPCs the server gate watches.</summary>
        internal static readonly int OpenHash = "RPC_RequestOpen".GetStableHashCode();
        internal static readonly int StackHash = "RPC_RequestStack".GetStableHashCode();
        internal static readonly int TakeAllHash = "RPC_RequestTakeAll".GetStableHashCode();
        internal static readonly int DoorHash = "UseDoor".GetStableHashCode();
        internal static readonly int RemoveHash = "RPC_Remove".GetStableHashCode();
        internal static readonly int SetHash = SetRpc.GetStableHashCode();
        internal static readonly int LockHash = LockRpc.GetStableHashCode();

        private static readonly Dictionary<long, float> Warned = new Dictionary<long, float>();

        // Valheim's sector lookup, for finding pressure plates near a door.
        private static readonly Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>> SectorObjects =
            SafeAccess.Call<Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>>(typeof(ZDOMan), "FindObjects",
                typeof(Vector2s), typeof(List<ZDO>), typeof(HashSet<ZoneSystem.SectorIndex>));

        private static readonly List<ZDO> Around = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly KeyHint ChangeHint = new KeyHint("access_change_hint");

        internal static long PeerPlayer(ZNetPeer peer)
        {
            if (peer == null) return 0L;
            return Parties.Identify(peer.m_uid, out long id, out _, out _) ? id : 0L;
        }

        internal static bool PeerAdmin(ZNetPeer peer)
        {
            if (peer == null) return false;
            try { return AdminPanel.IsAdmin(peer.m_uid) && AdminLock.PeerAllowed(AdminPanel.PeerHost(peer.m_uid)); }
            catch (Exception) { return false; }
        }

        /// <summary>The server's verdict for a peer, from the data it holds itself.</summary>
        internal static bool ServerAllows(ZDO zdo, ZNetPeer peer)
        {
            if (!On || zdo == null || !Covers(zdo)) return true;
            return Decide(zdo, PeerPlayer(peer), PeerAdmin(peer), false) == PieceAccessMath.Yes;
        }

        private static bool Watched(int method) =>
            method == OpenHash || method == StackHash || method == TakeAllHash
            || method == DoorHash || method == RemoveHash || method == SetHash || method == LockHash;

        private static ZNetPeer PeerOf(ZRpc rpc)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_rpc == rpc) return peer;
            return null;
        }

        /// <summary>Reads the method and the piece out the front of the package and decides whether
        /// the sender may do it; the reads are undone afterwards so the package is passed on as it
        /// came. Only ever about a piece this mod covers, so that whatever else a server runs stays
        /// untouched.</summary>
        internal static bool Gate(ZRpc rpc, ZPackage pkg)
        {
            if (!On || rpc == null || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return true;

            int start = pkg.GetPos();
            try
            {
                pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadLong();
                ZDOID id = pkg.ReadZDOID();
                int method = pkg.ReadInt();

                if (id.IsNone() || !Watched(method)) return true;

                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null) return true;

                int kind = KindOf(zdo.GetPrefab());
                if (!Covers(kind)) return true;

                ZNetPeer peer = PeerOf(rpc);
                if (peer == null) return false;

                long player = PeerPlayer(peer);
                bool admin = PeerAdmin(peer);

                bool allowed;
                if (method == SetHash || method == LockHash)
                {
                    // Only the builder or an admin may change who may use a piece or lock a door.
                    allowed = PieceAccessMath.MayChange(zdo.GetLong(ZDOVars.s_creator), player, admin);
                }
                else if (method == RemoveHash)
                {
                    // Taking a piece down has its own rule.
                    allowed = Decide(zdo, player, admin, true) == PieceAccessMath.Yes;
                }
                else
                {
                    allowed = Decide(zdo, player, admin, false) == PieceAccessMath.Yes;

                    // A door that a nearby pressure plate may open is let through.
                    if (!allowed && method == DoorHash && kind == KindDoor) allowed = PlateLetsIn(zdo);
                }

                if (!allowed) Warn(peer, method);
                return allowed;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                pkg.SetPos(start);
            }
        }

        /// <summary>Whether a pressure plate within its door reach of this door was built by someone
        /// who may use the door.</summary>
        private static bool PlateLetsIn(ZDO door)
        {
            if (SectorObjects == null) return false;

            Vector3 at = door.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(at);

            Around.Clear();
            Visited.Clear();
            try
            {
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        SectorObjects(ZDOMan.instance, new Vector2s(zone.x + dx, zone.y + dz), Around, Visited);

                foreach (ZDO piece in Around)
                {
                    if (piece == null || KindOf(piece.GetPrefab()) != KindPlate) continue;

                    int step = Mathf.Clamp(piece.GetInt("MP_plate_d", 2), 0,
                        PlatePiece.DoorRadii.Length - 1);
                    if (Utils.DistanceXZ(piece.GetPosition(), at) > PlatePiece.DoorRadii[step] + 1.5f)
                        continue;

                    long creator = piece.GetLong(ZDOVars.s_creator);
                    if (creator != 0L && Decide(door, creator, false, false) == PieceAccessMath.Yes) return true;
                }
                return false;
            }
            finally
            {
                Around.Clear();
                Visited.Clear();
            }
        }

        private static void Warn(ZNetPeer peer, int method)
        {
            float now = Time.time;
            if (Warned.TryGetValue(peer.m_uid, out float last) && now - last < WarnEvery) return;
            Warned[peer.m_uid] = now;

            string what = method == DoorHash ? "a door"
                : method == RemoveHash ? "taking down a piece"
                : method == SetHash ? "changing who may use a piece"
                : method == LockHash ? "locking a door" : "a chest";
            Plugin.Log.LogWarning("Access modes: " +
                (peer.m_playerName != null ? peer.m_playerName : "a player") + " was refused " + what +
                " they may not use.");
        }

        /// <summary>Drops what was learned while in a world, so it cannot leak into the next one.</summary>
        internal static void Reset()
        {
            Kinds.Clear();
            Warned.Clear();
            _hoverZdo = null;
            _hoverIn = null;
            _hoverOut = null;
            _remoteAsk = 0;
        }
    }
}
