/*
 * Lets the local player launch upward off a rune shield on request and then slow the fall into a
 * steered glide, by postfixing the character's fixed update. Ask only raises a flag, and the next
 * physics step for the local player consumes it. That step runs the refusal checks, spends a
 * stored charge or a surtling core, and marks the flight as up. While up, each step either ends
 * the flight or, when falling with Block held and stamina left, caps the fall speed and steers
 * sideways. Any exception in a step cancels the flight and logs a warning only the first time.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The Rune of the Leap Shield: asked while blocking, the shield spends a
    // charge or a core and throws you up; hold Block on the way down and it
    // glides.
    //
    // Each frame in the air the highest altitude is reset to the current one,
    // so the landing reads as no drop at all and costs no fall damage.
    [HarmonyPatch]
    internal static class Leapshield
    {
        // The charges left on the shield, kept in its custom data.
        internal const string ChargeKey = "MP_rls_charge";

        // Holds the glide and the block without the keys.
        internal static bool PilotHold;

        /// <summary>
        /// Accessors into private character fields; if one is null, the step that needs it is
        /// skipped or the flight cannot start.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHeld =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// Layers the overhead raycast in Refusal counts as a roof.
        /// </summary>
        private static readonly int RoofMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        /// <summary>
        /// Set by Ask and cleared at the start of the next Run, so several asks between two steps
        /// make one launch attempt.
        /// </summary>
        private static bool _asked;
        /// <summary>
        /// True from a successful launch until landing, swimming, attaching, lantern flight, death,
        /// teleport or an exception.
        /// </summary>
        private static bool _up;
        /// <summary>
        /// Launch time; ground contact is ignored for 0.4 seconds after it, since the player is
        /// still on the ground as the jump starts.
        /// </summary>
        private static float _leftAt;
        /// <summary>
        /// End of the 6 second rest after each launch.
        /// </summary>
        private static float _restUntil;
        /// <summary>
        /// Set on the first exception so the warning is logged once.
        /// </summary>
        private static bool _failed;

        // A held glide.
        internal static bool Gliding { get; private set; }
        /// <summary>
        /// Empty when the last launch attempt passed every check.
        /// </summary>
        internal static string LastRefusal { get; private set; } = "";
        internal static float LastLaunchSpeed { get; private set; }
        // Launches made this session.
        internal static int Launches { get; private set; }

        internal static void Ask() => _asked = true;

        // The shield in hand when it is the rune's, else none.
        internal static ItemDrop.ItemData Shield(Player player)
        {
            ItemDrop.ItemData item = LeftHeld != null && player != null
                ? LeftHeld(player) : null;
            return RuneDevices.Is(item, "MP_RuneLeapShield") ? item : null;
        }

        // The charges left, 0 meaning the next launch spends a core.
        internal static int Charges(ItemDrop.ItemData shield)
        {
            // A missing key, unparsable text or negative number all read as 0, e.g. "3" gives 3
            // and "-2" gives 0.
            if (shield?.m_customData == null) return 0;
            string text;
            return shield.m_customData.TryGetValue(ChargeKey, out text)
                && int.TryParse(text, out int charges) ? Mathf.Max(0, charges) : 0;
        }

        // What holds a launch back, null when there is nothing.
        private static string Refusal(Player player, ItemDrop.ItemData shield)
        {
            // Checks run in order and the first failure names the message, so a missing shield or
            // no block reports "rune_leap_block" before anything else.
            if (shield == null || (!player.IsBlocking() && !PilotHold))
                return "rune_leap_block";
            if (player.IsSwimming() || player.IsEncumbered() || player.IsAttached()
                || player.InDodge() || player.IsStaggering() || LanternRing.Flying)
                return "rune_leap_not_now";
            if (player.InInterior()) return "rune_leap_inside";
            if (Time.time < _restUntil) return "rune_leap_rest";
            if (!player.HaveStamina(20f))
                return "rune_leap_stamina";
            // The ray starts 2 units above the feet and reaches RuneDevices.Height further up; any
            // solid hit refuses the launch.
            if (Physics.Raycast(player.transform.position + Vector3.up * 2f,
                    Vector3.up, RuneDevices.Height, RoofMask,
                    QueryTriggerInteraction.Ignore))
                return "rune_leap_roof";
            // A core is only needed when no charges are stored.
            if (Charges(shield) <= 0 && player.GetInventory()
                    .CountItems(CoreName(), -1, true) <= 0)
                return "rune_leap_core";
            return null;
        }

        private static string CoreName()
        {
            // Falls back to the localization token when the object database or prefab is not
            // loaded.
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("SurtlingCore") : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_name : "$item_surtlingcore";
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static void Step(Character __instance)
        {
            // Only the local player is driven; every other character passes straight through.
            if (__instance != Player.m_localPlayer) return;
            try { Run((Player)__instance); }
            catch (Exception e)
            {
                // Stop the launch and the glide, and say so once.
                _up = false;
                Gliding = false;
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("The Leapshield tripped up, so it does "
                        + "nothing for now. Said once. " + e);
                }
            }
        }

        private static void Run(Player player)
        {
            // The ask is taken and cleared before the early return, so a stale ask cannot fire
            // once the rune comes back on.
            bool asked = _asked;
            _asked = false;
            Rigidbody body = Body != null ? Body(player) : null;
            if (!RuneDevices.On || body == null || player.IsDead()
                || player.IsTeleporting())
            {
                _up = false;
                Gliding = false;
                return;
            }
            if (asked) Launch(player, body);
            if (!_up) { Gliding = false; return; }
            // Landing only ends the flight once 0.4 seconds have passed since launch.
            if ((player.IsOnGround() && Time.time - _leftAt > 0.4f)
                || player.IsSwimming() || player.IsAttached()
                || LanternRing.Flying)
            {
                _up = false;
                Gliding = false;
                return;
            }
            Vector3 velocity = body.linearVelocity;
            // PilotHold forces the hold; otherwise RuneDevices.Free decides whether the block keys
            // are read or the previous glide state is kept.
            bool held = PilotHold || (RuneDevices.Free(player)
                ? (Keys.Button("Block") || Keys.Button("JoyBlock")) : Gliding);
            // While rising there is no glide, only the altitude reset.
            if (velocity.y > 0f) { Soft(player); return; }
            if (!held || !player.HaveStamina(0.1f))
            {
                Gliding = false;
                Soft(player);
                return;
            }
            // Stamina is charged per step scaled by the fixed delta, 2 per second, e.g. 0.04 on a
            // 0.02 second step.
            float delta = Time.fixedDeltaTime;
            Gliding = true;
            player.UseStamina(2f * delta);
            Vector3 steer = MoveDir != null ? MoveDir(player) : Vector3.zero;
            steer.y = 0f;
            if (steer.sqrMagnitude > 1f) steer.Normalize();
            // With no steering input, the glide drifts forward at 0.6 of full steer.
            if (steer.sqrMagnitude < 0.01f)
            {
                steer = player.transform.forward * 0.6f;
                steer.y = 0f;
            }
            float floor = RuneDeckMath.Glide(velocity.y);
            // When falling faster than RuneDeckMath.Glide's floor, the speed is set to that floor
            // raised by one step of gravity, e.g. gravity -20 and delta 0.02 adds 0.4; slower
            // falls are left alone.
            velocity.y = floor > velocity.y
                ? floor - Physics.gravity.y * delta : velocity.y;
            // Each horizontal axis goes to RuneDeckMath.Toward with a target of steer times 6 and
            // a step of 14 times delta.
            velocity.x = RuneDeckMath.Toward(velocity.x,
                steer.x * 6f, 14f * delta);
            velocity.z = RuneDeckMath.Toward(velocity.z,
                steer.z * 6f, 14f * delta);
            body.linearVelocity = velocity;
            Soft(player);
        }

        // One push on the press: a charge or a core, the stamina, the jump.
        private static void Launch(Player player, Rigidbody body)
        {
            ItemDrop.ItemData shield = Shield(player);
            string refusal = Refusal(player, shield);
            LastRefusal = refusal ?? "";
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T(refusal), 0, null);
                return;
            }
            // A negative result means no launch; spentCore says whether a core must be taken from
            // the inventory.
            int charges = RuneDeckMath.ChargesAfterLaunch(Charges(shield),
                player.GetInventory().CountItems(CoreName(), -1, true),
                out bool spentCore);
            if (charges < 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("rune_leap_core"), 0, null);
                return;
            }
            if (spentCore) player.GetInventory().RemoveItem(
                CoreName(), 1, -1, true);
            // The new charge count is written back into the shield's custom data.
            shield.m_customData[ChargeKey] = charges.ToString();
            // Each launch wears the shield by RuneDeckMath.Wear of its maximum durability, clamped
            // at zero.
            shield.m_durability = Mathf.Max(0f, shield.m_durability
                - RuneDeckMath.Wear(shield.GetMaxDurability()));
            player.UseStamina(20f);
            Vector3 velocity = body.linearVelocity;
            float rise = RuneDeckMath.LaunchSpeed(
                Physics.gravity.y, RuneDevices.Height);
            // 30% of the horizontal velocity is kept, and the upward speed comes from gravity and
            // RuneDevices.Height.
            player.ForceJump(new Vector3(velocity.x * 0.3f, rise,
                velocity.z * 0.3f), false);
            LastLaunchSpeed = rise;
            Launches++;
            _up = true;
            _leftAt = Time.time;
            _restUntil = Time.time + 6f;
            // Resets the fall baseline at the launch point before the jump takes effect.
            Soft(player);
            RuneDevices.Fx(1, player.transform.position, player.transform.rotation);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("rune_leap_charges", charges), 0, null);
        }

        // No ground-contact damage while this rune is up.
        private static void Soft(Player player)
        {
            // Moving the recorded highest altitude to the current height each step keeps the
            // eventual drop measured as zero.
            if (AirFrom != null) AirFrom(player) = player.transform.position.y;
        }
    }
}
