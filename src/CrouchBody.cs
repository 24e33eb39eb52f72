/*
 * Shrinks the local player's collider while crouching and brings it back to standing height only
 * when there is room. The original height and centre are cached each time the collider object
 * changes. When the feature is off or the player is dead, swimming, in bed, attached or
 * teleporting, the full shape is restored. When crouch is released under a low ceiling, crouch is
 * switched back on until there is room to stand.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // While crouching, the local player's collider can shrink to the crouched height. Leaving
    // crouch while there is no room to stand keeps the crouch on; stand height is restored once
    // there is room.
    [HarmonyPatch]
    internal static class CrouchBody
    {
        /// <summary>
        /// The crouch toggle is both read and written through this field reference.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, bool> CrouchToggled = SafeAccess.FieldRef<Player, bool>("m_crouchToggled");
        static CapsuleCollider _body;
        static float _height;
        static Vector3 _center;
        /// <summary>
        /// True while the collider holds the crouched shape.
        /// </summary>
        static bool _small;
        static int _mask;

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        static void Shape(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            var body = __instance.GetCollider();
            // Only capsules standing along the Y axis (direction 1) are handled, because the
            // height changes below move along Vector3.up.
            if (body == null || body.direction != 1) return;
            if (body != _body)
            {
                _body = body;
                _height = body.height;
                _center = body.center;
                _small = false;
            }
            if (CrouchToggled == null || Plugin.SmallerCrouchBody == null || !Plugin.SmallerCrouchBody.Value
                || __instance.IsDead() || __instance.IsSwimming() || __instance.InBed() || __instance.IsAttached() || __instance.IsTeleporting())
            {
                if (_small) Restore();
                return;
            }

            var crouch = CrouchToggled(__instance);
            if (crouch) Shrink();
            else if (_small)
            {
                // Leaving crouch under an obstacle sets the toggle back to true, as long as the
                // player could crouch at that moment.
                if (RoomToStand()) Restore();
                else if (__instance.HaveStamina(0f) && !__instance.InPlaceMode() && !__instance.IsFlying()
                         && !__instance.IsRunning() && !__instance.IsBlocking())
                    CrouchToggled(__instance) = true;
            }
        }

        static void Shrink()
        {
            // The fraction is clamped to 0.5–1 and is 0.7 without a setting. For example, a 1.8 m
            // body becomes 1.26 m tall.
            var fraction = Mathf.Clamp(Plugin.CrouchHeight != null ? Plugin.CrouchHeight.Value : 0.7f, 0.5f, 1f);
            // A capsule cannot be shorter than its own diameter.
            var height = Mathf.Max(_height * fraction, _body.radius * 2f);
            if (!_small || !Mathf.Approximately(_body.height, height))
            {
                _body.height = height;
                // The centre drops by half the lost height, so the feet stay in place. With 1.8 →
                // 1.26 m, the centre moves down by 0.27 m.
                _body.center = _center - Vector3.up * ((_height - height) * 0.5f);
                _small = true;
            }
        }

        static void Restore()
        {
            if (_body != null)
            {
                _body.height = _height;
                _body.center = _center;
            }
            _small = false;
        }

        static bool RoomToStand()
        {
            // The layer mask is built lazily on the first check and then reused.
            if (_mask == 0) _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");
            var transform = _body.transform;
            // Sphere centre at the top of the standing capsule.
            var top = transform.TransformPoint(_center + Vector3.up * (_height * 0.5f - _body.radius));
            // Sphere centre at the top of the current, crouched capsule, raised by half a radius.
            var bottom = transform.TransformPoint(_body.center + Vector3.up * (_body.height * 0.5f - _body.radius)) + Vector3.up * (_body.radius * 0.5f);
            if (bottom.y > top.y) bottom = top;
            // Tests a slightly thinner capsule between the two points, ignoring triggers; any
            // overlap means there is no room yet.
            return !Physics.CheckCapsule(bottom, top, _body.radius * 0.9f, _mask, QueryTriggerInteraction.Ignore);
        }
    }
}
