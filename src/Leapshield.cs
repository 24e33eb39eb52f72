/*
 * On the local player's machine, lets a specific left-hand shield throw the player upward and then
 * glide. Ask only sets a flag. A postfix on the character's fixed update hands the local player to
 * Run, which reads and clears that flag, attempts a launch, and then steers the descent until
 * landing. A launch spends a stored charge or a Surtling core, wears the shield, costs stamina and
 * starts a 6 s rest; Refusal names the first reason it cannot happen. Soft resets the peak-air
 * mark so neither the launch nor the glide counts as a fall. An exception resets the flight state,
 * and only the first one is logged.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The shield's launch runs on the local player's machine, so the ask is read once per
    /// physics step and only for that player.</summary>
    [HarmonyPatch]
    internal static class Leapshield
    {
        /// <summary>
        /// Key in the shield's custom data under which the charge count is stored as a decimal
        /// string.
        /// </summary>
        internal const string ChargeKey = "MP_rls_charge";

        /// <summary>
        /// Set by Ask and consumed in Run on the next step, whatever the outcome.
        /// </summary>
        private static bool _asked;

        /// <summary>
        /// Counts as holding block, both for Refusal and for keeping the glide going.
        /// </summary>
        internal static bool PilotHold;
        /// <summary>
        /// True from a launch until landing, swimming, attaching, ring flight, death or teleporting
        /// ends it.
        /// </summary>
        private static bool _up;
        /// <summary>
        /// Launch time, used for the 0.4 s grace before touching the ground ends the flight.
        /// </summary>
        private static float _leftAt;
        private static float _restUntil;
        private static bool _failed;

        /// <summary>
        /// True only on steps where the descent is actually being capped.
        /// </summary>
        internal static bool Gliding { get; private set; }

        /// <summary>How hard the last launch pushed.</summary>
        internal static float LastLaunchSpeed { get; private set; }

        /// <summary>Every launch this session. An ask that moves nothing is the same as one never made.</summary>
        internal static int Launches { get; private set; }

        /// <summary>Asks for a launch on the next physics step.</summary>
        internal static void Ask() => _asked = true;

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHeld =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>A shield lends its own hand, so it is only ever the left one.</summary>
        internal static ItemDrop.ItemData Shield(Player player)
        {
            // Only the left-hand item can qualify; anything else, or no player, gives null.
            ItemDrop.ItemData left = player != null && LeftHeld != null ? LeftHeld(player) : null;
            return RuneDevices.Is(left, "MP_RuneLeapShield") ? left : null;
        }

        /// <summary>
        /// A missing, unparsable or negative value counts as zero charges: "3" gives 3, "-2" and
        /// "x" both give 0.
        /// </summary>
        internal static int Charges(ItemDrop.ItemData shield) =>
            shield == null || shield.m_customData == null
            || !shield.m_customData.TryGetValue(ChargeKey, out string raw)
            || !int.TryParse(raw, out int left) ? 0 : Mathf.Max(0, left);

        /// <summary>Why the launch will not happen, or null when it will. Cheap to read either way.</summary>
        private static string Refusal(Player player, ItemDrop.ItemData shield)
        {
            // The checks run in order and the first failure wins, so a missing shield or block is
            // reported before stamina, and the core check comes last.
            if (shield == null || (!player.IsBlocking() && !PilotHold))
            {
                return "rune_leap_block";
            }
            if (player.IsSwimming() || player.IsEncumbered() || player.IsAttached() || player.InDodge()
                || player.IsStaggering() || LanternRing.Flying)
            {
                return "rune_leap_not_now";
            }
            if (player.InInterior())
            {
                return "rune_leap_inside";
            }
            if (Time.time < _restUntil)
            {
                return "rune_leap_rest";
            }
            if (!player.HaveStamina(20f))
            {
                return "rune_leap_stamina";
            }
            // Casts up from 2 m above the feet for the full launch height, ignoring triggers,
            // against the layers in RoofMask.
            if (UnityEngine.Physics.Raycast(player.transform.position + Vector3.up * 2f, Vector3.up,
                    RuneDevices.Height, RoofMask, QueryTriggerInteraction.Ignore))
            {
                return "rune_leap_roof";
            }
            // Either a stored charge or at least one core in the inventory is enough to pass.
            if (Charges(shield) <= 0 && player.GetInventory().CountItems(CoreName(), -1, true) <= 0)
            {
                return "rune_leap_core";
            }
            return null;
        }

        /// <summary>
        /// The core's shared name token, read from ObjectDB; the literal token is used while
        /// ObjectDB is not ready.
        /// </summary>
        private static string CoreName()
        {
            GameObject core = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SurtlingCore") : null;
            return core != null ? core.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_surtlingcore";
        }

        private static readonly AccessTools.FieldRef<Character, UnityEngine.Rigidbody> Body =
            SafeAccess.FieldRef<Character, UnityEngine.Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly int RoofMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "terrain", "vehicle");

        /// <summary>Character.CustomFixedUpdate, after everyone else has moved the character, so what
        /// the rune lends it stays. The ask is read and cleared once per step, here.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        private static void Step(Character __instance)
        {
            // Remote characters are skipped, so all of this state belongs to the local player
            // alone.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                Run((Player)__instance);
            }
            catch (Exception exception)
            {
                _up = false;
                Gliding = false;
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("The Leapshield tripped up, so it does nothing for now. Said once. "
                        + exception);
                }
            }
        }

        private static void Run(Player player)
        {
            // The ask is cleared before any early return, so one made while off, dead or
            // teleporting is dropped rather than kept.
            bool wanted = _asked;
            _asked = false;
            Rigidbody body = Body != null ? Body(player) : null;
            if (!RuneDevices.On || body == null || player.IsDead() || player.IsTeleporting())
            {
                _up = false;
                Gliding = false;
                return;
            }
            if (wanted)
            {
                Launch(player, body);
            }
            if (!_up)
            {
                Gliding = false;
                return;
            }
            // Ground contact ends the flight only after the 0.4 s grace; otherwise the take-off
            // frame itself would end it.
            if ((player.IsOnGround() && Time.time - _leftAt > 0.4f)
                || player.IsSwimming() || player.IsAttached() || LanternRing.Flying)
            {
                _up = false;
                Gliding = false;
                return;
            }
            Vector3 velocity = body.linearVelocity;
            // When RuneDevices.Free is false for the player, the previous Gliding value stands in
            // for the button.
            bool holding = PilotHold || (RuneDevices.Free(player)
                ? Keys.Button("Block") || Keys.Button("JoyBlock") : Gliding);
            // While rising there is no glide; only the fall mark is reset.
            if (velocity.y > 0f)
            {
                Soft(player);
                return;
            }
            // Letting go, or running out of stamina, ends the glide with one last fall reset.
            if (!holding || !player.HaveStamina(0.1f))
            {
                if (Gliding)
                {
                    Gliding = false;
                    Soft(player);
                }
                return;
            }
            float dt = Time.fixedDeltaTime;
            Gliding = true;
            // Costs 2 stamina per second of gliding.
            player.UseStamina(2f * dt);
            Vector3 intent = MoveDir != null ? MoveDir(player) : Vector3.zero;
            intent.y = 0f;
            if (intent.sqrMagnitude > 1f)
            {
                intent.Normalize();
            }
            // With no movement input, the glide drifts along the facing at 0.6 of full intent.
            if (intent.sqrMagnitude < 0.01f)
            {
                intent = player.transform.forward * 0.6f;
                intent.y = 0f;
            }
            // Gliding never adds to the climb, only stops the fall from going faster than this.
            float cap = RuneDeckMath.Glide(velocity.y);
            // When the fall is faster than the cap, the speed is set to the cap plus one step of
            // gravity (cap + 0.196 with -9.81 and 0.02 s), which the engine's own gravity then
            // takes back.
            velocity.y = cap > velocity.y ? cap - Physics.gravity.y * dt : velocity.y;
            // Horizontal speed eases toward six times the intent, with a step of 14·dt passed to
            // Toward.
            velocity.x = RuneDeckMath.Toward(velocity.x, intent.x * 6f, 14f * dt);
            velocity.z = RuneDeckMath.Toward(velocity.z, intent.z * 6f, 14f * dt);
            body.linearVelocity = velocity;
            Soft(player);
        }

        private static void Launch(Player player, UnityEngine.Rigidbody body)
        {
            ItemDrop.ItemData shield = Shield(player);
            string refusal = Refusal(player, shield);
            // Empty on success, so readers can tell a launch from a refusal.
            LastRefusal = refusal ?? "";
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(refusal));
                return;
            }
            // A negative result means there is nothing to spend; eats says whether a core is taken
            // from the inventory.
            int fromPockets = RuneDeckMath.ChargesAfterLaunch(Charges(shield),
                player.GetInventory().CountItems(CoreName(), -1, true), out bool eats);
            if (fromPockets < 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_leap_core"));
                return;
            }
            if (eats)
            {
                player.GetInventory().RemoveItem(CoreName(), 1, -1, true);
            }
            shield.m_customData[ChargeKey] = fromPockets.ToString();
            // Wear is clamped so durability never drops below zero.
            shield.m_durability = Mathf.Max(0f, shield.m_durability - RuneDeckMath.Wear(shield.GetMaxDurability()));
            player.UseStamina(20f);
            Vector3 now = body.linearVelocity;
            float up = RuneDeckMath.LaunchSpeed(Physics.gravity.y, RuneDevices.Height);
            // Keeps 30% of the current horizontal speed and takes the vertical speed from the
            // launch height under gravity.
            player.ForceJump(new Vector3(now.x * 0.3f, up, now.z * 0.3f),
                false);
            LastLaunchSpeed = up;
            Launches++;
            _up = true;
            _leftAt = Time.time;
            // Sets the 6 s rest that Refusal checks.
            _restUntil = Time.time + 6f;
            // Resets the fall mark at take-off so the launch itself never counts as a fall.
            Soft(player);
            RuneDevices.Fx(1, player.transform.position, player.transform.rotation);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("rune_leap_charges", fromPockets));
        }
        /// <summary>Gliding is not falling, so the fall it would be measured against never starts.</summary>
        private static void Soft(Player player)
        {
            if (AirFrom != null)
            {
                AirFrom(player) = player.transform.position.y;
            }
        }

        /// <summary>Why the last launch was refused, or empty when it went.</summary>
        internal static string LastRefusal { get; private set; } = "";
    }
}
