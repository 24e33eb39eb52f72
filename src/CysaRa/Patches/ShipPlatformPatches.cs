using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Lets the hammer place deck pieces on a ship: the aim is redirected onto
    // the hull, and the placed piece is then fixed to the ship it was aimed at.
    [HarmonyPatch]
    internal static class ShipPlatformPatches
    {
        // The ship the placement ray hit on the frame recorded in _aimedFrame.
        private static Ship _aimedAt;
        /// <summary>
        /// Earliest Time.time at which Grumble may show the deck-full message again; starting at
        /// zero lets the first message through.
        /// </summary>
        private static float _nextGrumble;

        // Looked up through SafeAccess; a missing field leaves the feature off.
        private static readonly AccessTools.FieldRef<Player, int> PlaceMask =
            SafeAccess.FieldRef<Player, int>("m_placeRayMask");
        private static readonly AccessTools.FieldRef<Player, int> PlaceWaterMask =
            SafeAccess.FieldRef<Player, int>("m_placeWaterRayMask");
        private static readonly AccessTools.FieldRef<Player, int> InteractMask =
            SafeAccess.FieldRef<Player, int>("m_interactMask");
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        // The frame on which _aimedAt was set; OnPlaced runs on that same frame.
        private static int _aimedFrame = -1;

        /// <summary>
        /// Every WearNTear is handed to ShipPlatform as it wakes, so pieces that load with the
        /// world are known as well as freshly placed ones.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static void RememberDeckPiece(WearNTear __instance)
        {
            ShipPlatform.Remember(__instance);
        }

        /// <summary>
        /// OnPlaced runs after the piece is built. The piece is only fixed to a ship when AimAtDeck
        /// chose that ship on this same frame.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "OnPlaced")]
        private static void FixToDeck(WearNTear __instance)
        {
            // A ship recorded on an earlier frame is stale: the player may have looked away, so
            // building on the ground must not stick the piece to an old target.
            if (_aimedFrame != Time.frameCount || _aimedAt == null)
            {
                return;
            }

            ShipPlatform.Place(__instance, _aimedAt);
        }

        /// <summary>
        /// Prefix, so ShipPlatform sees the view before ResetZDO clears its ZDO.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
        private static void HullLetGo(ZNetView __instance)
        {
            ShipPlatform.LettingGo(__instance);
        }

        #region What may be placed and where

        // When the game finds nothing to build on, a ray from the camera that
        // hits a ship able to carry a deck is taken as the placement point.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static void AimAtDeck(Player __instance, ref bool __result, ref Vector3 point,
            ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface,
            bool water)
        {
            // Drops the previous frame's target first, so every early return below leaves _aimedAt
            // empty instead of pointing at an old ship.
            if (_aimedFrame != Time.frameCount)
            {
                _aimedAt = null;
            }

            // Only steps in when the game found no build spot itself, and only for the local
            // player's own aim.
            if (__result || !ShipPlatform.On || __instance == null
                || __instance != Player.m_localPlayer)
            {
                return;
            }

            // A missing field or camera turns the redirect off for this call instead of throwing
            // every frame.
            if (PlaceMask == null || PlaceWaterMask == null || GameCamera.instance == null
                || __instance.m_eye == null)
            {
                return;
            }

            PieceTable tool = __instance.GetBuildTool();
            GameObject selected = tool != null ? tool.GetSelectedPrefab() : null;
            GameObject ghost = Ghost != null ? Ghost(__instance) : null;
            // The ghost is checked too, since without one nothing is being placed.
            if (selected == null || ghost == null)
            {
                return;
            }

            Piece selectedPiece = selected.GetComponent<Piece>();
            if (!ShipPlatform.Suits(selectedPiece))
            {
                return;
            }

            // Uses the game's own mask for the mode it is testing, so water placement sees what
            // the game would see.
            int mask = water ? PlaceWaterMask(__instance) : PlaceMask(__instance);
            Transform camera = GameCamera.instance.transform;
            RaycastHit hit;
            // 50 units only bounds the ray; the real reach limit is checked below.
            if (!Physics.Raycast(camera.position, camera.forward, out hit, 50f, mask))
            {
                return;
            }

            if (hit.collider == null || hit.collider.attachedRigidbody == null)
            {
                return;
            }

            Ship ship = hit.collider.attachedRigidbody.GetComponent<Ship>();
            if (!ShipPlatform.CanCarry(ship))
            {
                return;
            }

            // The same reach as normal building, for example 8 + 2 = 10 units for a piece with
            // extra distance 2.
            float reach = __instance.m_maxPlaceDistance + selectedPiece.m_extraPlacementDistance;
            if (Vector3.Distance(__instance.m_eye.position, hit.point) >= reach)
            {
                return;
            }

            if (!ShipPlatform.Inside(ship, hit.point))
            {
                return;
            }

            // A ship that has hit its piece limit refuses placement and tells the player, but
            // never more often than Grumble allows.
            if (ShipPlatform.Full(ship))
            {
                Grumble(__instance);
                return;
            }

            // The ship itself is not a piece to snap to.
            Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
            // Snapping onto the hull's own Piece would treat the whole ship as a build part, so
            // only real deck pieces are passed on as snap targets.
            if (hitPiece != null && hitPiece.gameObject == ship.gameObject)
            {
                hitPiece = null;
            }

            // Heightmap and water surface are cleared so the game treats the point as built on the
            // ship, not on terrain or the sea.
            point = hit.point;
            normal = hit.normal;
            piece = hitPiece;
            heightmap = null;
            waterSurface = null;
            __result = true;
            // Target and frame are set together. FixToDeck needs both to match.
            _aimedAt = ship;
            _aimedFrame = Time.frameCount;
        }

        // When hovering a ship that carries deck pieces, the hoverable piece
        // under the crosshair is offered instead of the ship.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        private static void HoverOnDeck(Player __instance, ref GameObject hover)
        {
            // Only a ship already carrying deck pieces can hide something hoverable behind its own
            // collider.
            if (hover == null || !ShipPlatform.On || InteractMask == null
                || GameCamera.instance == null || __instance == null || __instance.m_eye == null)
            {
                return;
            }

            Ship ship = hover.GetComponent<Ship>();
            if (ship == null || !ShipPlatform.Carrying(ship))
            {
                return;
            }

            Transform camera = GameCamera.instance.transform;
            RaycastHit hit;
            if (!Physics.Raycast(camera.position, camera.forward, out hit, 50f, InteractMask(__instance)))
            {
                return;
            }

            if (hit.collider == null
                || Vector3.Distance(__instance.m_eye.position, hit.point) >= __instance.m_maxInteractDistance)
            {
                return;
            }

            // A hit on the ship itself gives back the ship, which is left as it is.
            MonoBehaviour hoverable = hit.collider.GetComponentInParent<Hoverable>() as MonoBehaviour;
            if (hoverable == null || hoverable.gameObject == hover)
            {
                return;
            }

            // Only pieces fixed to this mod's decks are swapped in, so other objects behind the
            // hull keep their normal hover.
            if (!ShipPlatform.Carried(hoverable.gameObject))
            {
                return;
            }

            hover = hoverable.gameObject;
        }

        // Tells the player the deck is full, at most once every three seconds.
        private static void Grumble(Player who)
        {
            // Three-second cooldown: holding the build key on a full deck shows one message rather
            // than one per frame.
            if (Time.time < _nextGrumble)
            {
                return;
            }

            _nextGrumble = Time.time + 3f;
            who.Message(MessageHud.MessageType.Center, Loc.T("deck_full"));
        }
        #endregion
    }
}
