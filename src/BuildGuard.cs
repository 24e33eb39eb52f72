using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps what players built whole against hits, through these switches:
    ///
    ///   pieces      built structures, by the attackers chosen below
    ///   boats       unhurt, or only spared the sea slamming into them
    ///   carts       unhurt, or only spared attacker-less hits at the waterline
    ///   fires       fires may sit on wood
    ///
    /// Which attackers stop with the pieces:
    ///
    ///   Off                     nobody
    ///   Creatures               creatures only
    ///   Players                 players only
    ///   Creatures and players   any attacker
    ///   Everything              any hit, with or without an attacker
    ///
    /// Tames and companions never damage player-built pieces.
    /// </summary>
    [HarmonyPatch]
    internal static class BuildGuard
    {
        /// <summary>
        /// Matched exactly against the setting. A value matching none of these shields nothing.
        /// </summary>
        internal const string Off = "Off";
        internal const string Creatures = "Creatures";
        internal const string Players = "Players";
        internal const string CreaturesAndPlayers = "Creatures and players";
        internal const string Everything = "Everything";

        internal static Synced<string> Pieces;
        internal static Synced<bool> BoatsUnhurt;
        internal static Synced<bool> BoatsWaterproof;
        internal static Synced<bool> CartsUnhurt;
        internal static Synced<bool> CartsWaterproof;
        internal static Synced<bool> FiresOnWood;

        /// <summary>
        /// Per thread, so only Damage calls made inside UpdateWaterForce on the same thread see the
        /// wave.
        /// </summary>
        [System.ThreadStatic]
        private static bool _wave;
        /// <summary>
        /// The last ghost seen, so the fire probe reruns only when the ghost changes.
        /// </summary>
        private static GameObject _lastGhost;
        private static bool _ghostIsFire;
        /// <summary>
        /// Each of these messages is logged once per run.
        /// </summary>
        private static bool _toldPiece;
        private static bool _toldBoat;
        private static bool _toldCart;
        private static bool _failed;
        private static bool _toldFriendly;
        private static bool Is(Synced<bool> setting)
        {
            return setting != null && setting.Value;
        }

        /// <summary>
        /// The attacker groups, against whether there is an attacker and whether the attacker is
        /// a player.
        /// </summary>
        internal static bool Shields(string mode, bool haveAttacker, bool attackerIsPlayer)
        {
            // With no attacker, only Everything shields. Creatures with a player attacker gives
            // false.
            switch (mode) {
                case Creatures:
                    return haveAttacker && !attackerIsPlayer;
                case Players:
                    return haveAttacker && attackerIsPlayer;
                case CreaturesAndPlayers:
                    return haveAttacker;
                case Everything:
                    return true;
                default:
                    return false;
            }
        }

        private static bool AnyOn()
        {
            return (Pieces != null && Pieces.Value != BuildGuard.Off)
                || Is(BoatsUnhurt) || Is(BoatsWaterproof) || Is(CartsUnhurt)
                || Is(CartsWaterproof);
        }

        /// <summary>
        /// Whether the hit should go no further: the one test every hit path meets.
        /// </summary>
        internal static bool Spares(WearNTear wear, HitData hit, bool wave)
        {
            // Runs before the switches, so tames and companions do no harm even with every
            // protection off.
            if (FriendlyHit(wear, hit)) {
                return true;
            }
            if (wear == null || hit == null || !AnyOn()) {
                return false;
            }
            Piece piece = wear.GetComponent<Piece>();
            // Pieces not placed by a player always take the hit.
            if (piece == null || !piece.IsPlacedByPlayer()) {
                return false;
            }
            // Boats and carts follow only their own switches. The pieces mode does not reach them.
            if (wear.GetComponent<Ship>() != null) {
                return BoatSpared(wear, wave);
            }
            if (wear.GetComponent<Vagon>() != null) {
                return CartSpared(wear, hit);
            }
            return PieceSpared(wear, hit);
        }

        /// <summary>
        /// A hit from a tame or a companion on a player-placed piece does nothing.
        /// </summary>
        private static bool FriendlyHit(WearNTear wear, HitData hit)
        {
            if (wear == null || hit == null) {
                return false;
            }
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer()
                || (!attacker.IsTamed() && attacker.m_group != "CysaRaCompanion")) {
                return false;
            }
            Piece piece = wear.GetComponent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) {
                return false;
            }
            if (!_toldFriendly) {
                _toldFriendly = true;
                Plugin.Detail("A hit on '" + Utils.GetPrefabName(wear.gameObject)
                    + "' from the tame or companion '" + Utils.GetPrefabName(attacker.gameObject)
                    + "' did nothing, so they cannot wreck builds, ships or chests while they fight.");
            }
            return true;
        }

        private static bool PieceSpared(WearNTear wear, HitData hit)
        {
            string mode = Pieces?.Value ?? Off;
            if (mode == Off) {
                return false;
            }
            Character attacker = hit.GetAttacker();
            // True means the hit is stopped.
            bool wrecked = Shields(mode, attacker != null, attacker != null && attacker.IsPlayer());
            if (wrecked && !_toldPiece) {
                _toldPiece = true;
                Plugin.Detail("Protect built pieces from is " + mode + ", so a hit on '" + Utils.GetPrefabName(wear.gameObject)
                    + "' from " + (attacker == null ? "nobody" : (attacker.IsPlayer() ? "a player" : Utils.GetPrefabName(attacker.gameObject))) + " did nothing.");
            }
            return wrecked;
        }

        private static bool BoatSpared(WearNTear wear, bool wave)
        {
            // Unhurt stops every hit. Waterproof stops only hits that come while the ship's water
            // force is being worked out.
            bool spared = Is(BoatsUnhurt) || (wave && Is(BoatsWaterproof));
            if (spared && !_toldBoat) {
                _toldBoat = true;
                Plugin.Detail("A hit on the boat '" + Utils.GetPrefabName(wear.gameObject)
                    + "' did nothing" + (wave ? ", it was the sea slamming into it." : "."));
            }
            return spared;
        }

        private static bool CartSpared(WearNTear wear, HitData hit)
        {
            // Waterproof spares only hits with no attacker while the cart is at the waterline.
            bool spared = Is(CartsUnhurt)
                || (Is(CartsWaterproof) && hit.GetAttacker() == null && InWater(wear));
            if (spared && !_toldCart) {
                _toldCart = true;
                Plugin.Detail("A hit on the cart '" + Utils.GetPrefabName(wear.gameObject) + "' did nothing.");
            }
            return spared;
        }

        /// <summary>
        /// The cart at the waterline: its lowest collider against the water surface.
        /// </summary>
        private static bool InWater(WearNTear wear)
        {
            Vector3 position = wear.transform.position;
            // Starts at the pivot height and drops to the lowest enabled, solid collider.
            float bottom = position.y;
            foreach (Collider c in wear.GetComponentsInChildren<Collider>()) {
                if (c != null && c.enabled && !c.isTrigger) {
                    bottom = Mathf.Min(bottom, c.bounds.min.y);
                }
            }
            Vector3 probe = new Vector3(position.x, bottom, position.z);
            float surface = Floating.GetLiquidLevel(probe, 1f, LiquidType.Water);
            return Waterproofing.AtTheWaterline(bottom, surface);
        }

        /// <summary>
        /// Whether the wear is a boat or a cart that any of its protections covers.
        /// </summary>
        internal static bool SparesWetWear(WearNTear wear)
        {
            // Answers whether any boat or cart protection is on for this wear, whatever the hit.
            if (wear == null) {
                return false;
            }
            if ((Is(BoatsUnhurt) || Is(BoatsWaterproof))
                && wear.GetComponent<Ship>() != null) {
                return true;
            }
            if ((Is(CartsUnhurt) || Is(CartsWaterproof))
                && wear.GetComponent<Vagon>() != null) {
                return true;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static bool GuardHit(WearNTear __instance, HitData hit)
        {
            try {
                // If the guard throws, the hit goes ahead as the game would run it.
                return !Spares(__instance, hit, _wave);
            } catch (System.Exception ex) {
                Fail(ex);
                return true;
            }
        }

        /// <summary>
        /// A hit sent to the piece's owner meets the same guard.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static bool GuardRemoteHit(WearNTear __instance, HitData hit)
        {
            try {
                // Hits arriving by RPC never count as waves. For boats, only the unhurt switch
                // applies to them.
                return !Spares(__instance, hit, false);
            } catch (System.Exception ex) {
                Fail(ex);
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
        private static void WaveStarts()
        {
            _wave = true;
        }

        /// <summary>
        /// A finalizer runs even if UpdateWaterForce throws, so the wave flag cannot stay set.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
        private static void WaveEnds()
        {
            _wave = false;
        }

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// When the placement ghost is a fire, it may go down on wood if the setting is on;
        /// otherwise it keeps the selected piece's own rule.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void FireOnWood(Player __instance)
        {
            try {
                if (Ghost == null || __instance != Player.m_localPlayer) {
                    return;
                }
                // The ghost children are built per selected piece and destroyed with it, so a
                // typed probe per frame would be the whole cost here: re-probe only when the
                // ghost flips, then plain Piece reads every frame.
                GameObject go = Ghost(__instance);
                if (go == null) {
                    return;
                }
                if (go != _lastGhost) {
                    _lastGhost = go;
                    // Inactive children are included in the search.
                    _ghostIsFire = go.GetComponentInChildren<Fireplace>(true) != null;
                }
                Piece ghost = go.GetComponent<Piece>();
                if (ghost == null || !_ghostIsFire) {
                    return;
                }
                Piece selected = __instance.GetSelectedPiece();
                // The ghost's own flag was changed by earlier frames. The selected piece still
                // holds the original rule, so turning the setting off can bring it back.
                bool og = selected != null && selected.m_name == ghost.m_name
                    ? selected.m_notOnWood : ghost.m_notOnWood;
                ghost.m_notOnWood = og && !Is(FiresOnWood);
            } catch (System.Exception ex) {
                Fail(ex);
            }
        }

        private static void Fail(System.Exception ex)
        {
            // Only the first error is logged.
            if (!_failed) {
                _failed = true;
                Plugin.Log.LogError("Building protection hit an error, so that hit or placement went the game's way: " + ex);
            }
        }
    }
}
