using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa
{
    // What the world's records know of the things around a place, wherever
    // no player's body is near enough for them to be loaded: wards, pieces,
    // players and locations, read from the same ZDOs the game keeps up to
    // date whoever is standing where.
    internal static class ServerFar
    {
        /// <summary>
        /// This is how many seconds a Players() result is reused before it is read again.
        /// </summary>
        private const float PlayersFor = 2f;
        /// <summary>
        /// This caps the zone rings Around reads. 4 means a 9 by 9 block of zones.
        /// </summary>
        private const int MostSpan = 4;

        private static ZNet _playersFor;

        // One warning per kind of failure, so a loop over many things keeps
        // going and the log isn't flooded.
        internal static void Warn(string what, Exception ex)
        {
            // The cap of 64 keeps Told from growing without end. Past it, new kinds of failure are
            // not logged at all.
            if (Told.Count < 64 && Told.Add(what))
            {
                Plugin.Log.LogWarning(what + ": " + ex.Message);
            }
        }

        internal static bool Loaded(Vector3 point)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);
        }

        // The ground height where it is known, otherwise the world generator's
        // height, otherwise the point's own.
        internal static float Ground(Vector3 point)
        {
            try
            {
                // A height the zone system knows is preferred. For unloaded zones the generator's
                // height takes its place.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height))
                {
                    return height;
                }
                if (WorldGenerator.instance != null)
                {
                    return WorldGenerator.instance.GetHeight(point.x, point.z);
                }
            }
            catch (Exception ex)
            {
                Warn("The ground height away from the loaded area could not be read", ex);
            }
            return point.y;
        }

        // Everyone's place, refreshed every couple of seconds: the local
        // player where there is one, and every connected peer's character
        // as its record has it.
        internal static List<Seen> Players()
        {
            ZNet net = ZNet.instance;
            // The cached list is reused only for the same ZNet and for less than PlayersFor
            // seconds. A clock that reads earlier than the stamp counts as stale.
            if (net == _playersFor && Time.time - _playersAt < PlayersFor && Time.time >= _playersAt)
            {
                // The same list instance is handed out every time and cleared on the next refresh,
                // so callers must not keep it.
                return PlayerList;
            }
            _playersFor = net;
            // The stamp is set before the null checks, so an empty result is cached for the full
            // interval too.
            _playersAt = Time.time;

            PlayerList.Clear();
            ZDOMan zdos = ZDOMan.instance;
            if (net == null || zdos == null) { return PlayerList; }
            try
            {
                // A dedicated server has no local body, so only peers are read there.
                if (!net.IsDedicated())
                {
                    Player mine = Player.m_localPlayer;
                    if (mine != null)
                    {
                        ZDOID id = mine.GetZDOID();
                        if (!id.IsNone())
                        {
                            PlayerList.Add(new Seen
                            {
                                Id = mine.GetZDOID(), Peer = ZNet.GetUID(), Position = mine.transform.position,
                                Dead = mine.IsDead(), MaxHealth = mine.GetMaxHealth()
                            });
                        }
                    }
                }
                // Peers that aren't ready yet or have no character are skipped.
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) { continue; }
                    ZDO zdo = zdos.GetZDO(peer.m_characterID);
                    if (zdo == null || !zdo.IsValid()) { continue; }
                    PlayerList.Add(new Seen
                    {
                        Id = peer.m_characterID, Peer = peer.m_uid, Position = zdo.GetPosition(),
                        Dead = zdo.GetBool(ZDOVars.s_dead, false),
                        MaxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, 25f)
                    });
                }
            }
            catch (Exception ex)
            {
                Warn("The players' places could not be read from the world's records", ex);
            }
            return PlayerList;
        }

        // The player who owns a peer's body, for wherever the player is out
        // of the loaded area and so can't be asked directly. On a dedicated
        // server the host is nobody: there is no character to be.
        internal static bool PlayerIdOf(long peer, out long playerId, out Vector3 at)
        {
            playerId = 0L;
            at = Vector3.zero;
            ZNet net = ZNet.instance;
            if (net == null) { return false; }

            // The host's own UID means the local player, except on a dedicated server, where it
            // falls through to the peer lookup.
            if (peer == ZNet.GetUID() && !net.IsDedicated())
            {
                Player mine = Player.m_localPlayer;
                if (mine == null) { return false; }
                playerId = mine.GetPlayerID();
                at = mine.transform.position;
                // A player ID of 0 means it is not known yet, and is treated as a failure.
                return playerId != 0L;
            }

            ZNetPeer found = net.GetPeer(peer);
            if (found == null || found.m_characterID.IsNone() || ZDOMan.instance == null) { return false; }
            ZDO zdo = ZDOMan.instance.GetZDO(found.m_characterID);
            if (zdo == null || !zdo.IsValid()) { return false; }
            playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
            at = zdo.GetPosition();
            return playerId != 0L;
        }

        // Somebody standing within reach of a point, across the ground.
        internal static bool PlayerNear(Vector3 point, float reach)
        {
            foreach (Seen seen in Players())
            {
                if (Utils.DistanceXZ(seen.Position, point) < reach) { return true; }
            }
            return false;
        }

        // The world's records for the zones around a place, as many zones
        // out as the reach needs, up to a few.
        internal static void Around(Vector3 centre, float reach, List<ZDO> into)
        {
            into.Clear();
            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null) { return; }
            // Zones are 64 units wide. A reach of 100 reads 2 rings, a reach of 300 is clamped to
            // 4, and a reach of 0 reads the centre zone alone.
            int span = Mathf.Clamp(Mathf.CeilToInt(reach / 64f), 0, MostSpan);
            try
            {
                ZdoSweep.Near(zdos, ZoneSystem.GetZone(centre), span, into);
            }
            catch (Exception ex)
            {
                // A partly filled list is thrown away so callers never see half a sweep.
                into.Clear();
                Warn("The world's records near a place could not be read", ex);
            }
        }

        // A thing being there, by the prefab it was made as, near somewhere.
        internal static bool Standing(string prefab, Vector3 near, float within)
        {
            if (string.IsNullOrEmpty(prefab)) { return false; }
            int hash = prefab.GetStableHashCode();
            // Scratch is shared by every query here, so these calls must not overlap or nest, and
            // it is cleared after use.
            Around(near, within, Scratch);
            bool there = false;
            foreach (ZDO zdo in Scratch)
            {
                // The prefab by hash, and only while it still has health.
                if (zdo.GetPrefab() == hash && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f
                    && Utils.DistanceXZ(zdo.GetPosition(), near) <= within)
                {
                    there = true;
                    break;
                }
            }
            Scratch.Clear();
            return there;
        }

        // A ward whose area comes within the clearance of a spot.
        internal static bool WardNear(Vector3 spot, float clearance)
        {
            // The sweep reaches 64 beyond the clearance, so wards whose centre lies outside the
            // reach but whose area reaches in are still found.
            Around(spot, 64f + clearance, Scratch);
            bool near = false;
            foreach (ZDO zdo in Scratch)
            {
                float radius = WardRadius(zdo.GetPrefab());
                if (radius > 0f && Utils.DistanceXZ(zdo.GetPosition(), spot) < radius + clearance)
                {
                    near = true;
                    break;
                }
            }
            Scratch.Clear();
            return near;
        }

        // Whether a player may act at a spot by the records of the enabled
        // wards covering it: allowed where none covers it, or where one of
        // them was made by the player, lists the player as permitted, or is
        // let in by the extra check.
        internal static bool WardAllows(Vector3 spot, long playerId, Func<ZDO, long, bool> alsoLetsIn = null)
        {
            Around(spot, 64f, Scratch);
            bool covered = false;
            bool permitted = false;
            foreach (ZDO zdo in Scratch)
            {
                float radius = WardRadius(zdo.GetPrefab());
                // The ward boundary itself counts as outside.
                if (radius <= 0f || Utils.DistanceXZ(zdo.GetPosition(), spot) >= radius) { continue; }
                // A disabled ward neither covers the spot nor grants anything.
                if (!zdo.GetBool(ZDOVars.s_enabled, false)) { continue; }
                covered = true;
                // Player ID 0 can never be permitted, so a covered spot is refused for it.
                if (playerId == 0L) { continue; }
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerId || Permitted(zdo, playerId) || (alsoLetsIn != null && alsoLetsIn.Invoke(zdo, playerId)))
                {
                    permitted = true;
                    break;
                }
            }
            Scratch.Clear();
            // This is true when no enabled ward covers the spot, or when one covering ward lets
            // the player in.
            return permitted || !covered;
        }

        // Whether a ward's record lists the player among those permitted.
        internal static bool Permitted(ZDO ward, long playerId)
        {
            // The count is clamped to between 0 and 256, so a damaged record can't drive a long or
            // negative loop.
            int count = Mathf.Clamp(ward.GetInt(ZDOVars.s_permitted, 0), 0, 256);
            for (int i = 0; i < count; i++)
            {
                // Permitted players are stored under keys numbered from pu_id0 upward.
                if (ward.GetLong("pu_id" + i, 0L) == playerId) { return true; }
            }
            return false;
        }

        // A piece somebody built, near a spot.
        internal static bool BuiltNear(Vector3 spot, float reach)
        {
            Around(spot, reach, Scratch);
            bool near = false;
            foreach (ZDO zdo in Scratch)
            {
                if (IsPiece(zdo.GetPrefab()) && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L
                    && Utils.DistanceXZ(zdo.GetPosition(), spot) < reach)
                {
                    near = true;
                    break;
                }
            }
            Scratch.Clear();
            return near;
        }

        // Inside one of the world's locations in the zones around a spot, by
        // its centre and the larger of its exterior and interior radii.
        internal static bool InLocation(Vector3 spot)
        {
            ZoneSystem system = ZoneSystem.instance;
            if (system == null || system.m_locationInstances == null) { return false; }
            try
            {
                Vector2s zone = ZoneSystem.GetZone(spot);
                // This checks the spot's zone and its eight neighbours, one location instance per
                // zone.
                for (int ix = -1; ix <= 1; ix++)
                {
                    for (int iy = -1; iy <= 1; iy++)
                    {
                        if (!system.m_locationInstances.TryGetValue(new Vector2s(zone.x + ix, zone.y + iy), out ZoneSystem.LocationInstance found)
                            || found.m_location == null) { continue; }
                        float radius = Mathf.Max(found.m_location.m_exteriorRadius, found.m_location.m_interiorRadius);
                        if (radius > 0f && Utils.DistanceXZ(found.m_position, spot) < radius) { return true; }
                    }
                }
            }
            catch (Exception ex)
            {
                Warn("The world's places near a spot could not be read", ex);
            }
            return false;
        }

        // Whether a piece prefab is one, remembered by hash instead of asked
        // for on the game's own object every time.
        internal static bool IsPiece(int hash)
        {
            if (PieceKinds.TryGetValue(hash, out bool known)) { return known; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            known = prefab != null && prefab.GetComponent<Piece>() != null;
            // The answer is cached only when the prefab was found, so a hash that can't be
            // resolved before ZNetScene is ready is asked again later.
            if (prefab != null) { PieceKinds[hash] = known; }
            return known;
        }

        // The radius one ward's reach is bound by, 0 where the prefab isn't
        // one. Remembered once like the rest.
        private static float WardRadius(int hash)
        {
            if (WardKinds.TryGetValue(hash, out float known)) { return known; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            PrivateArea area = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
            // Every ward gets a radius of at least 1, so a ward prefab never reads as 0, which
            // means "not a ward".
            known = area != null ? Mathf.Max(1f, area.m_radius) : 0f;
            if (prefab != null) { WardKinds[hash] = known; }
            return known;
        }

        // Destroyed where it stands: through its instance where it is still
        // loaded, otherwise by taking over its record and destroying that.
        internal static void Destroy(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null) { return; }
            try
            {
                ZNetView instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (instance != null && instance.IsValid())
                {
                    // Ownership is claimed first, because the instance is destroyed only by its
                    // owner.
                    instance.ClaimOwnership();
                    instance.Destroy();
                    return;
                }
                if (!zdo.IsOwner())
                {
                    // An unloaded record is taken over by this session before it is destroyed, so
                    // the destruction belongs to us.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }
                ZDOMan.instance.DestroyZDO(zdo);
            }
            catch (Exception ex)
            {
                Warn("Something far from the loaded area could not be taken out of the world", ex);
            }
        }

        // Drops the recoverable materials of a piece at its place: the full
        // amount where a player built it, a third otherwise. Nothing is
        // dropped where the world builds for free.
        internal static bool Refund(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || ZNetScene.instance == null || ObjectDB.instance == null) { return false; }
            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null || piece.m_resources == null) { return false; }
                // In a free-build world nothing is dropped, yet this still counts as success.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) { return true; }
                bool creators = zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
                bool cheated = GameAccess.Cheated(zdo);
                Vector3 at = zdo.GetPosition() + Vector3.up * piece.m_returnResourceHeightOffset;
                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null || !requirement.m_recover) { continue; }
                    GameObject drop = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(requirement.m_resItem.name));
                    // A piece built by a player gives back the whole amount. Any other piece gives
                    // a third, rounded down, and at least 1: 10 gives 3, 2 gives 1, and even 0
                    // gives 1.
                    int amount = creators ? requirement.m_amount : Mathf.Max(1, requirement.m_amount / 3);
                    if (drop == null || amount <= 0) { continue; }
                    // A stack no bigger than the drop's own, until the whole amount is out.
                    for (int guard = 0; amount > 0 && guard < 100; guard++)
                    {
                        ItemDrop spat = UnityEngine.Object.Instantiate(drop, at, Quaternion.identity)
                            .GetComponent<ItemDrop>();
                        if (spat == null) { break; }
                        // The stack size is capped at the item's own maximum, and is never below
                        // 1.
                        spat.SetStack(Mathf.Min(amount, Mathf.Max(1, spat.m_itemData.m_shared.m_maxStackSize)));
                        ItemDrop.OnCreateNew(spat);
                        if (cheated) { spat.m_itemData.m_cheated = true; }
                        // The stack actually set is subtracted, not the amount asked for.
                        amount -= spat.m_itemData.m_stack;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Warn("A piece far from the loaded area could not give its materials back", ex);
                return false;
            }
        }

        private static readonly List<Seen> PlayerList = new List<Seen>();
        private static float _playersAt = -1000f;
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        private static readonly Dictionary<int, bool> PieceKinds = new Dictionary<int, bool>();
        private static readonly Dictionary<int, float> WardKinds = new Dictionary<int, float>();
        private static readonly HashSet<string> Told = new HashSet<string>();

        internal struct Seen
        {
            public ZDOID Id;
            public long Peer;
            public Vector3 Position;
            public bool Dead;
            public float MaxHealth;
        }
    }
}
