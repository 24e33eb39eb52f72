using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Holds a distant portal arrival until the buildings around the destination have streamed in, and puts the player back on a floor that loaded under them just after they landed and fell through it.
    /// </summary>
    internal static class TeleportLanding
    {
        private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos = SafeAccess.FieldRef<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, float> Timer = SafeAccess.FieldRef<Player, float>("m_teleportTimer");
        private static readonly AccessTools.FieldRef<Player, bool> Distant = SafeAccess.FieldRef<Player, bool>("m_distantTeleport");
        private static readonly AccessTools.FieldRef<Character, float> MaxAir = SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        // The game's teleport timer runs up to the landing. While the buildings are still arriving it is held at CheckFrom, and on release it is moved on to Release.
        private const float CheckFrom = 7f;
        /// <summary>
        /// Releasing moves the timer past CheckFrom, so the next call returns early and the game
        /// lands right away.
        /// </summary>
        private const float Release = 8f;
        /// <summary>
        /// After this many seconds of holding, the hold stops and the game lands as usual.
        /// </summary>
        private const float MaxHold = 10f;

        // How long the count of buildings near the target has to stay unchanged before the hold is released.
        private const float Settle = 0.75f;
        private const float Reach = 8f;          // horizontal metres around the target in which buildings count

        // Height band around the target in which buildings count, and how far below the landing spot a floor is looked for.
        private const float Rise = 12f;
        private const float FloorBelow = 3.5f;
        private static readonly List<ZDO> Near = new List<ZDO>();

        // Whether each hash is a building, asked once per kind rather than once per object on the list.
        private static readonly Dictionary<int, bool> PieceKinds = new Dictionary<int, bool>();

        private static bool _holding;
        private static bool _wasTeleporting;
        private static float _holdSince = -1f;
        private static float _stableSince = -1f;
        private static int _lastCount = -1;
        private static Player _traveller;
        private static bool _toldTimeout;

        // How long after an arrival the player is watched for falling through a floor that loaded late.
        private const float WatchFor = 6f;

        // How far below the landing spot the player has to be before being put back.
        private const float FallLimit = 1.5f;

        // How far sideways from the landing spot still counts as the same place.
        private const float Drift = 1.5f;

        /// <summary>
        /// Not read by the code shown here.
        /// </summary>
        private const float Raised = 1.5f;
        private static Vector3 _landing;
        private static float _watchUntil = -1f;
        private static int _mask = -1;
        /// <summary>
        /// Computed once, as LayerMask.GetMask does a lookup by name.
        /// </summary>
        private static int _builtLayers = -1;
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private static int Mask
        {
            get
            {
                if (_mask == -1)
                {
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                }
                return _mask;
            }
        }

        internal static void Before(Player player)
        {
            // Without the fields the hold cannot work, so the game runs as usual.
            if (player == null || player != Player.m_localPlayer || Timer == null || TargetPos == null || Distant == null) return;
            if (!player.IsTeleporting())
            {
                Reset();
                return;
            }
            _wasTeleporting = true;
            _traveller = player;
            if (!Distant(player)) return;   // only distant teleports wait for the destination to load
            ref float timer = ref Timer(player);
            // Below CheckFrom the game is still in its fade, so nothing is held yet.
            if (timer < CheckFrom) return;  // not yet at the point where the game would land

            if (_holdSince < 0f) _holdSince = Time.time;
            if (Ready(TargetPos(player)))
            {
                if (_holding) { timer = Release; _holding = false; }
                return;
            }
            if (Time.time - _holdSince > MaxHold)
            {
                if (!_toldTimeout) { _toldTimeout = true; Plugin.Log.LogInfo("Portal landing: the buildings at the far side were still loading after " + MaxHold + " seconds, so the game takes over the landing."); }
                return;
            }
            _holding = true;
            // Clamps the timer each frame so it cannot reach the landing while the buildings are
            // still loading.
            if (timer > CheckFrom) timer = CheckFrom;
        }

        internal static void After(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            if (player.IsTeleporting()) return;
            if (_wasTeleporting)
            {
                _wasTeleporting = false;
                Reset();
                // Only an arrival by the same player object is watched for a fall through a
                // late-loaded floor.
                if (_traveller == player)
                {
                    _landing = player.transform.position;
                    _watchUntil = Time.time + WatchFor;
                }
                else
                {
                    _traveller = null;
                    _watchUntil = -1f;
                }
            }
            if (_watchUntil < 0f) return;
            if (Time.time > _watchUntil || _traveller != player) { _watchUntil = -1f; _traveller = null; return; }
            // Only a player who is alive, has dropped more than FallLimit below the landing and is
            // still within Drift sideways of it is put back.
            if (player.IsDead() || player.transform.position.y >= _landing.y - FallLimit || Utils.DistanceXZ(player.transform.position, _landing) > Drift) return;

            // A floor under the landing spot, above the player, that they fell through.
            if (!Physics.Raycast(_landing + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, FloorBelow, Mask, QueryTriggerInteraction.Collide)) return;
            // The hit must be clearly above the player, otherwise the floor is the one they stand
            // on.
            if (hit.point.y <= player.transform.position.y + 0.25f) return;

            _watchUntil = -1f;
            _traveller = null;
            Vector3 position = hit.point + Vector3.up * 0.05f;
            player.transform.position = position;
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The rigidbody is moved too, and its velocity cleared, so physics does not undo the
            // move or carry on the fall.
            if (body != null) { body.position = position; body.linearVelocity = Vector3.zero; }
            // And the fall-damage baseline, so the drop is not counted.
            if (MaxAir != null) MaxAir(player) = position.y;
            Plugin.Log.LogInfo("Portal landing: the floor under the far portal loaded late and the player fell through it, so they were put back on it.");
        }

        private static void Reset()
        {
            _holdSince = -1f;
            _stableSince = -1f;
            _lastCount = -1;
            _holding = false;
            _toldTimeout = false;
        }

        private static bool Ready(Vector3 target)
        {
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zones = ZoneSystem.instance;
            // Nothing to check against, so the game's own landing goes ahead.
            if (scene == null || zones == null || ZDOMan.instance == null) return true;

            // The zone and the area around the target have to be loaded first.
            if (!zones.IsZoneLoaded(ZoneSystem.GetZone(target)) || !scene.IsAreaReady(target)) { _stableSince = -1f; return false; }

            // Count the building pieces near the target, and whether any of them is not in the scene yet.
            Near.Clear();
            // Only the target's own zone sector is searched; SimulationDistance(1, 0) is passed as
            // is.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target), new SimulationDistance(1, 0, false), Near, null);
            int count = 0;
            bool incoming = false;
            foreach (ZDO zdo in Near)
            {
                if (zdo == null) continue;
                Vector3 at = zdo.GetPosition();
                if (Utils.DistanceXZ(at, target) > Reach || Mathf.Abs(at.y - target.y) > Rise) continue;
                if (!IsPiece(scene, zdo.GetPrefab())) continue;
                count++;
                // Still on the list but not yet streamed into the scene.
                if (scene.FindInstance(zdo) == null) incoming = true;
            }
            Near.Clear();

            // Incoming, or the count has only just changed: keep holding. Only after the count has stayed the same for Settle seconds does the landing proceed.
            if (incoming) { _stableSince = -1f; _lastCount = count; return false; }
            // Any change in the count restarts the Settle period.
            if (count != _lastCount || _stableSince < 0f) { _lastCount = count; _stableSince = Time.time; return false; }
            if (Time.time - _stableSince < Settle) return false;

            // With buildings around, there also has to be a floor under the landing spot.
            return count == 0 || Floor(target);
        }

        private static bool Floor(Vector3 target)
        {
            // Close to the ground any surface will do.
            bool measured = ZoneSystem.instance != null && target.y - ZoneSystem.instance.GetGroundHeight(target) > 1.5f;
            if (!measured)
                return Physics.Raycast(target + Vector3.up * 0.5f, Vector3.down, 4f, Mask, QueryTriggerInteraction.Collide);

            // Well above the ground only a built floor counts.
            int n = Physics.RaycastNonAlloc(target + Vector3.up * 0.5f, Vector3.down, Hits, 4f, Mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
                if (IsBuilt(Hits[i].collider)) return true;
            return false;
        }

        private static bool IsBuilt(Collider collider)
        {
            if (collider == null) return false;
            if (_builtLayers == -1) _builtLayers = LayerMask.GetMask("piece", "vehicle");
            // Anything on the piece or vehicle layers counts at once; other layers need a
            // building, portal or ship component above the collider.
            if ((_builtLayers & (1 << collider.gameObject.layer)) != 0) return true;
            // Any part of a building piece, a portal or a ship.
            return collider.GetComponentInParent<WearNTear>() != null || collider.GetComponentInParent<TeleportWorld>() != null || collider.GetComponentInParent<Ship>() != null;
        }

        private static bool IsPiece(ZNetScene scene, int hash)
        {
            // Results stay cached for the session, since a prefab hash keeps the same kind.
            Boolean cached;
            if (PieceKinds.TryGetValue(hash, out cached)) return cached;
            // Building pieces and portals.
            GameObject prefab = scene.GetPrefab(hash);
            bool piece = prefab != null && (prefab.GetComponent<WearNTear>() != null || prefab.GetComponent<TeleportWorld>() != null);
            PieceKinds[hash] = piece;
            return piece;
        }
    }
}
