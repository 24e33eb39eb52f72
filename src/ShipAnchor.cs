/*
 * Lets the local player drop or raise an anchor on their ship, keeping the flag and the drop point
 * in the ship's networked ZDO so every client reads the same state. A Player.Update postfix
 * catches the shortcut, takes ownership and flips the flag. A Ship.CustomFixedUpdate postfix then
 * stops the sail on every client, but only the owner pulls the rigidbody back toward the stored
 * point and damps its yaw. Mooring shares that hook and wins over the anchor. Rudder hover text
 * gains mooring and anchor lines and a key hint.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class ShipAnchor
    {
        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// ZDO keys read by every client; the second holds a Vector3 drop point.
        /// </summary>
        internal const string AnchoredKey = "MP_ShipAnchored";
        internal const string AnchorAtKey = "MP_ShipAnchorAt";
        /// <summary>
        /// Pull turns metres of offset into target speed, MostPull caps that speed, Grip is the
        /// fraction blended per fixed step, and Slip is the drift distance that resets the anchor.
        /// </summary>
        private const float Pull = 0.8f;
        private const float MostPull = 3f;
        private const float Grip = 0.25f;
        private const float Slip = 30f;

        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> SpeedOf =
            SafeAccess.FieldRef<Ship, Ship.Speed>("m_speed");

        private static readonly AccessTools.FieldRef<Ship, Rigidbody> BodyOf =
            SafeAccess.FieldRef<Ship, Rigidbody>("m_body");

        /// <summary>
        /// Set on the first exception in Hold so the error is logged once.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Requires the body field ref because Hold reads the rigidbody through it.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && BodyOf != null;

        internal static bool CanHold => BodyOf != null;

        private static bool KeySet => Key != null && Key.Value.MainKey != KeyCode.None;


        internal static Rigidbody Body(Ship ship) => ship != null && BodyOf != null ? BodyOf(ship) : null;

        internal static void StopSail(Ship ship)
        {
            // Run every fixed step while held, so the sail cannot drive the ship.
            if (SpeedOf != null && ship != null) SpeedOf(ship) = Ship.Speed.Stop;
        }

        internal static void Drag(Rigidbody body, Vector3 offset, float pull, float most, float grip)
        {
            // With a 10 m offset, 10 × 0.8 = 8 m/s is clamped to 3; from a standstill, Lerp with
            // grip 0.25 gives 0.75 m/s on that axis. The y velocity is left as it is.
            Vector3 toward = Vector3.ClampMagnitude(offset * pull, most);
            Vector3 v = body.linearVelocity;
            v.x = Mathf.Lerp(v.x, toward.x, grip);
            v.z = Mathf.Lerp(v.z, toward.z, grip);
            body.linearVelocity = v;
        }

        internal static bool Anchored(Ship ship)
        {
            if (!On || ship == null) return false;
            ZNetView view = ship.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(AnchoredKey);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void AnchorKey(Player __instance)
        {
            if (!On || !KeySet || __instance != Player.m_localPlayer) return;
            if (!Shortcuts.Down(Key.Value)) return;
            if (Ui.Busy()) return;
            if (TextInput.instance != null && TextInput.IsVisible()) return; // chat – a letter key must not fire the shortcut
            if (__instance.IsDead()) return;

            Ship ship = __instance.GetControlledShip() ?? Ship.GetLocalShip();
            if (ship == null) return;

            ZNetView view = ship.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Writes must come from the owner; if claiming fails, the key press does nothing.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return;

            ZDO zdo = view.GetZDO();
            bool down = !zdo.GetBool(AnchoredKey);
            zdo.Set(AnchoredKey, down);
            if (down)
            {
                // The point is recorded only when lowering. Raising leaves the old value, which
                // Hold ignores while the flag is false.
                zdo.Set(AnchorAtKey, ship.transform.position);
                ship.Stop();
            }

            __instance.Message(MessageHud.MessageType.Center, Loc.T(down ? "anchor_down" : "anchor_up"));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void Hold(Ship __instance)
        {
            bool anchor = On;
            bool moor = MooringPost.On;
            if (!anchor && !moor) { MooringPost.Hide(__instance); return; }

            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDO zdo = view.GetZDO();

                bool moored = moor && MooringPost.Moored(zdo);
                // Called before the anchor check so every client updates the rope, even when the
                // ship is neither moored nor anchored.
                MooringPost.Rope(__instance, zdo, moored);
                if (!moored && (!anchor || !zdo.GetBool(AnchoredKey))) return;

                StopSail(__instance);
                if (!view.IsOwner()) return; // the owner does the pushing – the ZDO spreads it

                Rigidbody body = BodyOf(__instance);
                if (body == null) return;

                // A moored ship is held by the post alone, and the anchor pull is skipped.
                if (moored) { MooringPost.Hold(__instance, zdo, body); return; }

                Vector3 where = __instance.transform.position;
                // Falls back to the current position, which gives a zero offset if no point was
                // stored.
                Vector3 offset = zdo.GetVec3(AnchorAtKey, where) - where;
                offset.y = 0f;                                  // leave the bob alone

                // A ship that slides past the slip distance has parted its rope; the anchor is reset where it lies.
                if (offset.magnitude > Slip) { zdo.Set(AnchorAtKey, where); offset = Vector3.zero; }

                Drag(body, offset, Pull, MostPull, Grip);

                // Damp the yaw so a held ship does not keep turning.
                Vector3 spin = body.angularVelocity;
                // Cuts the turn rate by a quarter each step, so 1.0 becomes 0.75 and then about
                // 0.56.
                spin.y *= 0.75f;
                body.angularVelocity = spin;
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The ship anchor tripped up. The game carries on, and this is only logged once. " + ex);
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        private static void Hover(ShipControlls __instance, ref string __result)
        {
            if (__instance == null || __instance.m_ship == null) return;
            // Empty text means the rudder shows nothing, so no lines are added.
            if (string.IsNullOrEmpty(__result)) return;

            if (MooringPost.Tied(__instance.m_ship)) __result += "\n" + Loc.T("moor_hover_rudder");

            if (!On) return; // one switch for both lines – no second config
            bool down = Anchored(__instance.m_ship);
            if (down) __result += "\n" + Loc.T("anchor_hover_down");

            // The hint names the opposite action of the current state and shows the bound key.
            if (KeySet) __result += "\n" + Loc.T(down ? "anchor_hint_up" : "anchor_hint_down", Key.Value.ToString());
        }
    }
}
