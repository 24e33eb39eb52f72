/*
 * Keeps the local player's underwater diving in step: breath, movement, melee swings, camera fog,
 * sound and the HUD. BeforeSwim captures the body's vertical speed, and AfterSwim then rewrites
 * vertical velocity, lean and stamina from the dive, surface and sprint inputs or from a running
 * trident thrust. Tick runs once a frame and works out whether the head is under water. It drains
 * or refills breath, deals drowning damage, fires any pending delayed strike and then updates the
 * bar, readout, overlay, light, bubbles and low-pass filter. ApplyFog reads the CameraUnder,
 * Depth01, HeadDepth and Sight values that Tick last stored. All state lives in static fields, so
 * there is one diver per client.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>Player-only, client-local helpers for swimming under the surface.</summary>
    internal static class Diving
    {
        /// <summary>
        /// Water levels below this value count as no water at all, both in AfterSwim and Tick and
        /// in KeepCameraUnder.
        /// </summary>
        private const float NoWater = -9000f;
        /// <summary>
        /// An empty breath bar refills in three seconds once the head is out: Tick adds dt / 3 each
        /// frame.
        /// </summary>
        private const float RefillSeconds = 3f;
        /// <summary>
        /// Largest change in vertical speed per second; AfterSwim moves toward the wanted speed by
        /// this times dt.
        /// </summary>
        private const float VerticalAcceleration = 10f;
        /// <summary>
        /// Upward drift while submerged with no vertical input. The same number also feeds the
        /// bubble glow and the bubble noise frequency.
        /// </summary>
        private const float Buoyancy = 0.6f;
        /// <summary>
        /// Sprinting scales both the dive speed and the horizontal velocity by 1.6. SprintDrain
        /// (1.5) is reused as the tide potion's speed factor and as the deepest light boost.
        /// </summary>
        internal const float SprintSpeed = 1.6f;
        internal const float SprintDrain = 1.5f;
        /// <summary>
        /// A trident thrust starts at 9 m/s and fades over 0.45 s.
        /// </summary>
        internal const float ThrustSpeed = 9f;
        internal const float ThrustSeconds = 0.45f;
        /// <summary>
        /// Breath fraction under which the low-air warning fires and the bar pulses.
        /// </summary>
        internal const float LowAir = 0.25f;
        /// <summary>
        /// Head depth at which Depth01 reaches 1. For example, 15 m gives 0.5.
        /// </summary>
        internal const float DarkDepth = 30f;
        internal const float LightReach = 18f;
        /// <summary>
        /// Low-pass cutoffs: 700 Hz when muffled, and 22000 Hz counts as fully clear.
        /// </summary>
        internal const float MuffledHz = 700f;
        internal const float ClearHz = 22000f;
        /// <summary>
        /// The body lean is clamped to ±60° and turns at up to 120° per second.
        /// </summary>
        internal const float TiltMost = 60f;
        internal const float TiltSpeed = 120f;
        /// <summary>
        /// A delayed strike fires 0.35 s after an attack starts, and a new one can be scheduled no
        /// sooner than 0.9 s after the last.
        /// </summary>
        internal const float StrikeDelay = 0.35f;
        internal const float StrikeGap = 0.9f;
        /// <summary>
        /// Upper bound on fog density while the sight potion is active.
        /// </summary>
        internal const float SightFog = 0.04f;
        /// <summary>
        /// Fraction of normal stamina regen granted while hovering still under water.
        /// </summary>
        internal const float RestRegen = 0.35f;
        /// <summary>
        /// The readout text is rebuilt at most every 0.25 s, and the nearest site and chest lookups
        /// run at most once a second.
        /// </summary>
        internal const float ReadoutEvery = 0.25f;
        internal const float NearEvery = 1f;
        /// <summary>
        /// Radius in metres searched for a sea chest on the readout.
        /// </summary>
        internal const float ChestSeen = 60f;

        /// <summary>
        /// Accessors into private game fields and methods. Ready needs the first five to be
        /// non-null, and the code null-checks the rest where it uses them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> WaterLevel = SafeAccess.FieldRef<Character, float>("m_waterLevel");
        private static readonly AccessTools.FieldRef<Character, float> TarLevel = SafeAccess.FieldRef<Character, float>("m_tarLevel");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir = SafeAccess.FieldRef<Character, Vector3>("m_lookDir");
        private static readonly AccessTools.FieldRef<Character, GameObject> Visual = SafeAccess.FieldRef<Character, GameObject>("m_visual");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// Reports whether the player is taking input. Dive, surface and sprint keys only count
        /// when it is true.
        /// </summary>
        private static readonly Func<Player, bool> TakeInput = SafeAccess.Call<Func<Player, bool>>(typeof(Player), "TakeInput");
        /// <summary>
        /// Calls the game's hand-item display with (false, true); ShowHandsAgain uses it to redraw
        /// empty hands.
        /// </summary>
        private static readonly Action<Humanoid, bool, bool> ShowHands = SafeAccess.Call<Action<Humanoid, bool, bool>>(typeof(Humanoid), "ShowHandItems");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly Func<Attack, float> AttackStamina = SafeAccess.Call<Func<Attack, float>>(typeof(Attack), "GetAttackStamina");
        private static readonly AccessTools.FieldRef<Attack, bool> WasInAttack = SafeAccess.FieldRef<Attack, bool>("m_wasInAttack");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

        private static readonly Color TintColor = new Color(0.1f, 0.45f, 0.5f, 0.3f);
        private static readonly Color FogColor = new Color(0.12f, 0.38f, 0.42f, 1f);
        private static readonly Color DeepColor = new Color(0.02f, 0.09f, 0.12f, 1f);
        private static readonly Color BarColor = new Color(0.45f, 0.8f, 1f, 0.95f);
        private static readonly Color LowColor = new Color(1f, 0.3f, 0.2f, 0.95f);
        private static readonly Color HelmLight = new Color(0.75f, 0.95f, 1f, 1f);
        private static readonly Color LanternLight = new Color(1f, 0.82f, 0.55f, 1f);
        /// <summary>
        /// Shader id of the global ambient colour that ApplyFog pushes after darkening.
        /// </summary>
        private static readonly int AmbientColour = Shader.PropertyToID("_AmbientColor");

        /// <summary>
        /// Per-frame results published by Tick: whether the camera and head are under the surface,
        /// the head depth, and a smoothed 0..1 darkness.
        /// </summary>
        internal static bool CameraUnder;
        internal static bool HeadUnder;
        internal static float HeadDepth;
        /// <summary>
        /// Eases toward HeadDepth / DarkDepth at 0.5 per second, so going from 0 to full darkness
        /// takes two seconds.
        /// </summary>
        internal static float Depth01;
        internal static bool Sight;
        /// <summary>
        /// Counters that only increase: triggers let through for the local player, triggers skipped
        /// as duplicate strikes, and frames spent draining stamina on the floor.
        /// </summary>
        internal static int Landed;
        internal static int SkippedTriggers;
        internal static int FloorDrainFrames;
        internal static int TestVertical;
        internal static bool TestSprint;
        /// <summary>
        /// Counts how many times the readout text was actually rebuilt.
        /// </summary>
        internal static int ReadoutBuilds;
        /// <summary>
        /// Times of the last thrust, the last trigger seen for the local player and the last
        /// delayed strike. They start at -100 so the first comparison against "now" passes.
        /// </summary>
        internal static float LastThrust = -100f;
        internal static float LastTrigger = -100f;
        internal static float LastStrike = -100f;

        /// <summary>
        /// The attack waiting for its delayed strike. _strikeLanded is set once any trigger for it
        /// has run, and _strikePaid once its stamina is known to be charged. _striking is true only
        /// during Strike's own trigger call.
        /// </summary>
        private static Attack _strike;
        private static bool _strikeLanded;
        private static bool _strikePaid;
        private static bool _striking;
        private static float _strikeStarted;
        private static float _strikeAt;
        private static float _nextStrike;
        /// <summary>
        /// Accumulates seconds at zero breath; each full second deals one drowning hit.
        /// </summary>
        private static float _drownTimer;
        private static float _breathSkillTimer;
        /// <summary>
        /// Set when the low-air warning is shown and cleared only once breath climbs back above
        /// 0.5, so the message does not repeat while breath hovers around 0.25.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Makes the empty-hand redraw happen once per submersion.
        /// </summary>
        private static bool _handsShown;
        /// <summary>
        /// Current lean in degrees. Positive leans up and negative leans down.
        /// </summary>
        private static float _tilt;
        private static GameObject _bar;
        private static RectTransform _barRect;
        private static RectTransform _fill;
        private static Image _fillImage;
        private static GameObject _readoutRoot;
        private static Text _readout;
        private static float _nextReadout;
        private static float _nextNear;
        private static bool _haveNear;
        private static Vector3 _nearAt;
        private static string _nearName;
        private static string _lastName;
        private static GameObject _overlay;
        private static Light _light;
        private static ParticleSystem _bubbles;
        private static AudioLowPassFilter _lowPass;
        /// <summary>
        /// Earliest time the next audio-listener search may run.
        /// </summary>
        private static float _nextListener;
        /// <summary>
        /// Latches off the sound or the light and bubble effects for the rest of the session after
        /// the first exception.
        /// </summary>
        private static bool _soundBroken;
        private static bool _fxBroken;
        /// <summary>
        /// Last time AfterSwim was steering a dive. DivingRecently treats the 0.3 s after it as
        /// still diving.
        /// </summary>
        private static float _lastDiveTime = -100f;
        /// <summary>
        /// Breath as a fraction from 0 to 1.
        /// </summary>
        private static float _breath = 1f;
        private static float _heavyMessageTime = -100f;
        private static float _bowMessageTime = -100f;
        /// <summary>
        /// While Time.time is before this value, AfterSwim replaces the swim with the thrust along
        /// _thrustDir.
        /// </summary>
        private static float _thrustUntil = -100f;
        private static Vector3 _thrustDir = Vector3.forward;
        /// <summary>
        /// The last values written to the readout. -1 means none, so any new value forces a
        /// rebuild.
        /// </summary>
        private static int _lastDepth = -1;
        private static int _lastAir = -1;
        private static int _lastDistance = -1;
        private static int _lastQuarter = -1;
        /// <summary>
        /// Rounded distance to the nearest sea chest, or -1 when none was found or guardians are
        /// off.
        /// </summary>
        private static int _chestMetres = -1;
        private static int _lastChest = -1;
        /// <summary>
        /// Seconds a full breath lasts, cached from the last head-under frame so the readout can
        /// show the air left in seconds.
        /// </summary>
        private static float _fullSeconds = 45f;

        // ---------------------------------------------------------------------
        // Test surface
        // ---------------------------------------------------------------------
        private static bool Ready =>
            WaterLevel != null && TarLevel != null && Body != null && MoveDir != null && LookDir != null;

        /// <summary>
        /// Diving works only when all the required accessors resolved and the config toggle exists
        /// and is on.
        /// </summary>
        private static bool Enabled =>
            Ready && Plugin.UnderwaterDiving != null && Plugin.UnderwaterDiving.Value;

        internal static bool On => Enabled;

        /// <summary>
        /// True for 0.3 s after the last dive step, so the camera and hand checks do not flicker at
        /// the moment the dive ends.
        /// </summary>
        private static bool DivingRecently =>
            Time.time - _lastDiveTime < 0.3f;

        /// <summary>
        /// True while the head is under or a dive is still within that 0.3 s window.
        /// </summary>
        internal static bool KeepHands => Enabled && (HeadUnder || DivingRecently);

        internal static float Breath => _breath;

        internal static bool LightOn => _light != null && _light.enabled;

        internal static bool BubblesOn => _bubbles != null && _bubbles.isEmitting;

        /// <summary>
        /// Reports 22000 Hz whenever the filter is missing or off, so callers see "clear" rather
        /// than a stale cutoff.
        /// </summary>
        internal static float Cutoff =>
            _lowPass != null && _lowPass.enabled ? _lowPass.cutoffFrequency : ClearHz;

        internal static float Lean => _tilt;

        internal static bool ReadoutShown => _readoutRoot != null && _readoutRoot.activeSelf;

        internal static string ReadoutText => _readout != null ? _readout.text : "";

        // ------------------------------------------------------------------ release
        internal static float BeforeSwim(Character character)
        {
            // Returns 0 when the body is missing, which AfterSwim then treats as the starting
            // vertical speed.
            Rigidbody body = Body != null ? Body(character) : null;
            return body != null ? body.linearVelocity.y : 0f;
        }

        internal static void AfterSwim(Character character, float verticalBefore, float dt)
        {
            // Only the local, live, free-moving player in real water is steered. Water counts only
            // when its level is above NoWater and not below the tar level.
            Player player = Player.m_localPlayer;
            if (player == null || character != player || !Enabled)
            {
                return;
            }
            if (player.IsDead() || player.IsTeleporting() || player.IsAttached())
            {
                return;
            }
            float level = WaterLevel(player);
            if (level < NoWater || level < TarLevel(player))
            {
                return;
            }
            Rigidbody body = Body(player);
            if (body == null)
            {
                return;
            }
            // The swim surface for the body's origin: the water level lowered by the player's swim
            // depth.
            float surface = level - player.m_swimDepth;
            float y = player.transform.position.y;
            bool keys = TakeInput(player);
            // Dive input needs input focus plus either the configured dive shortcut or a negative
            // TestVertical.
            bool diveHeld = keys && (DiveHeld() || TestVertical < 0);
            // Heavy gear keeps a diver on the surface.
            if (diveHeld && player.IsEncumbered())
            {
                // The encumbered message shows at most once every two seconds. The dive is still
                // cancelled every frame.
                if (Time.time - _heavyMessageTime > 2f && MessageHud.instance != null)
                {
                    _heavyMessageTime = Time.time;
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        Loc.T("featb_dive_too_heavy"), 0, null, false);
                }
                diveHeld = false;
            }
            // With no stamina the player cannot dive or sprint, and further down the body is
            // forced to rise.
            bool enough = player.HaveStamina(0f);
            if (!enough)
            {
                diveHeld = false;
            }
            // The body counts as submerged once it sits more than 0.3 m under the swim surface.
            bool submerged = y < surface - 0.3f;
            Vector3 look = LookDir(player).normalized;

            // A mid-swim trident strike gives the dive more impulse for a moment.
            if (Time.time < _thrustUntil)
            {
                // The fade goes from 1 at the start of the thrust to 0 at its end, so the speed
                // falls from 9 to 2.7 m/s. With 0.225 s left it is 9 × 0.65 = 5.85 m/s.
                float fade = Mathf.Clamp01((_thrustUntil - Time.time) / ThrustSeconds);
                Vector3 push = _thrustDir * (ThrustSpeed * Mathf.Lerp(0.3f, 1f, fade));
                // At the surface the thrust cannot carry the body upward, so only its level or
                // downward part applies.
                if (!submerged && push.y > 0f)
                {
                    push.y = 0f;
                }
                // The thrust replaces the whole velocity and turns gravity off, and the normal
                // dive steering below is skipped for this step.
                body.linearVelocity = push;
                body.useGravity = false;
                _lastDiveTime = Time.time;
                // The lean follows the thrust's pitch. For example, a direction with y = 0.5 gives
                // asin(0.5) = 30° up.
                Tilt(player, Mathf.Clamp(Mathf.Asin(Mathf.Clamp(_thrustDir.y, -1f, 1f)) * Mathf.Rad2Deg,
                    -TiltMost, TiltMost), dt);
                return;
            }

            // At the surface without dive input the game's own swimming is left alone, and only
            // the lean is reset.
            if (!diveHeld && !submerged)
            {
                Straighten(player);
                return;
            }
            _lastDiveTime = Time.time;

            // Surfacing uses the jump buttons or a positive TestVertical.
            bool surfacing = keys && (Keys.Button("Jump") || Keys.Button("JoyJump") || TestVertical > 0);
            Vector3 move = MoveDir(player);
            bool steering = move.magnitude > 0.1f;
            // Sprinting needs the body submerged, stamina, input focus, a move direction and a run
            // button or TestSprint.
            bool sprinting = submerged && enough && keys && steering &&
                             (Keys.Button("Run") || Keys.Button("JoyRun") || TestSprint);
            // The base speed is the player's swim speed times the gear's dive multiplier, raised
            // 1.5× by the tide potion and 1.6× more when sprinting.
            float speed = player.m_swimSpeed * UnderwaterGear.DiveMultiplier(player);
            if (UnderwaterPotions.TideActive(player))
            {
                speed *= SprintDrain;
            }
            if (sprinting)
            {
                speed *= SprintSpeed;
            }

            // The horizontal look direction, used to tell whether the move input points along or
            // against where the player looks.
            Vector3 flat = look;
            flat.y = 0f;
            flat.Normalize();
            float forward = Vector3.Dot(move, flat);

            bool tilting = false;
            float tilt = 0f;
            float vertical;
            // Dive and surface cancel each other out when both are held, which falls through to
            // the pitch or buoyancy cases.
            if (diveHeld && !surfacing)
            {
                vertical = -speed;
                tilting = true;
                tilt = -45f;
            }
            else if (surfacing && !diveHeld)
            {
                vertical = speed;
                tilting = true;
                tilt = 30f;
            }
            else if (submerged && Mathf.Abs(forward) > 0.1f)
            {
                // Swimming forward follows the look pitch, and backward reverses it. Looking up
                // with look.y = 0.5 at speed 2 gives 1 m/s up and a 30° lean; moving backward
                // gives -1 m/s and -30°.
                vertical = look.y * forward * speed;
                tilt = Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg * Mathf.Sign(forward);
            }
            else
            {
                // Idle under water drifts up at 0.6 m/s; at the surface the vertical speed is held
                // at zero.
                vertical = submerged ? Buoyancy : 0f;
            }

            if (!enough)
            {
                // Max keeps any faster rise. Dive or idle values are replaced by a climb at half
                // speed.
                vertical = Mathf.Max(vertical, speed * 0.5f);  // gentle rise only
            }

            Vector3 velocity = body.linearVelocity;
            // Starts from the speed BeforeSwim captured and changes it by at most 10 × dt. At dt =
            // 0.02 that is 0.2 m/s per step, so reaching -2 m/s from rest takes 10 steps.
            velocity.y = Mathf.MoveTowards(verticalBefore, vertical, VerticalAcceleration * dt);
            if (sprinting)
            {
                // Sprinting also scales the current horizontal velocity on top of the raised
                // vertical speed.
                velocity.x *= SprintSpeed;
                velocity.z *= SprintSpeed;
            }
            body.linearVelocity = velocity;
            // Gravity stays off while diving so that only the computed vertical speed moves the
            // body.
            body.useGravity = false;
            Tilt(player, Mathf.Clamp(tilt, -TiltMost, TiltMost), dt);

            // Hovering still under water, and not attacking, slowly regains stamina.
            if (submerged && !tilting && !steering && !sprinting && !player.InAttack())
            {
                player.AddStamina(dt * player.m_staminaRegen * RestRegen * Game.m_staminaRegenRate);
            }
            bool walking = player.IsOnGround();
            bool trudging = submerged && steering && walking;
            // Stamina is charged for diving or surfacing in place away from the floor, for
            // sprinting, and for walking on the floor while submerged.
            if ((tilting && !steering && !walking) || sprinting || trudging)
            {
                // The weights add up: sprinting costs 0.5, while trudging or hovering-while-diving
                // costs 1. Both together give 1.5 times the swim drain.
                float drain = (sprinting ? 0.5f : 0f) + (trudging || (tilting && !steering && !walking) ? 1f : 0f);
                if (trudging)
                {
                    FloorDrainFrames++;
                }
                player.UseStamina(dt * SwimDrain(player) * drain * Game.m_moveStaminaRate);
            }
        }

        internal static float SwimDrain(Player player)
        {
            // The swim skill factor picks a drain between the min-skill and max-skill rates.
            float factor = player.GetSkills().GetSkillFactor(Skills.SkillType.Swim);
            float drain = Mathf.Lerp(player.m_swimStaminaDrainMinSkill, player.m_swimStaminaDrainMaxSkill, factor);
            // The equipment modifier is added as a fraction of the base drain; for example, -0.2
            // turns 10 into 8.
            drain += drain * player.GetEquipmentSwimStaminaModifier();
            // Status effects then adjust the drain in place through the ref argument.
            player.GetSEMan().ModifySwimStaminaUsage(drain, ref drain, true);
            return drain;
        }

        private static void Tilt(Player player, float want, float dt)
        {
            // Nothing leans without the player's visual object.
            GameObject visual = Visual != null ? Visual(player) : null;
            if (visual == null)
            {
                return;
            }
            // The stored lean and the visual's rotation both turn at up to 120° per second. The
            // sign is flipped in Euler so that a positive lean pitches the model up.
            _tilt = Mathf.MoveTowards(_tilt, want, TiltSpeed * dt);
            visual.transform.localRotation = Quaternion.RotateTowards(visual.transform.localRotation,
                Quaternion.Euler(-_tilt, 0f, 0f), TiltSpeed * dt);
        }

        private static void Straighten(Player player)
        {
            // Returns early when there is no lean, so straightening costs nothing on most frames.
            // Otherwise it snaps the visual upright at once instead of easing it.
            if (_tilt == 0f)
            {
                return;
            }
            _tilt = 0f;
            GameObject visual = Visual != null && player != null ? Visual(player) : null;
            if (visual != null)
            {
                visual.transform.localRotation = Quaternion.identity;
            }
        }

        // ------------------------------------------------------------------ bows
        internal static bool BowBlocked(Humanoid who)
        {
            // Blocks bow use only for the local player with the head under water while diving is
            // on. The message shows at most every two seconds.
            Player player = Player.m_localPlayer;
            if (player == null || who != player || !Enabled || !HeadUnder)
            {
                return false;
            }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
            {
                return false;
            }
            if (Time.time - _bowMessageTime > 2f && MessageHud.instance != null)
            {
                _bowMessageTime = Time.time;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Loc.T("featb_dive_no_bow"), 0, null, false);
            }
            return true;
        }

        // ------------------------------------------------------------------ tridents
        internal static bool IsTrident(ItemDrop.ItemData item)
        {
            // A trident is recognised only by the exact name of its drop prefab.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "MP_UW_Trident";
        }

        internal static void AfterAttackStart(Humanoid who)
        {
            Player player = Player.m_localPlayer;
            if (player == null || who != player || !Enabled || !player.IsSwimming() || LookDir == null)
            {
                return;
            }
            // A trident swing that starts while swimming clear of the floor launches a thrust. Its
            // direction is fixed when the swing begins.
            if (!player.IsOnGround() && IsTrident(player.GetCurrentWeapon()))
            {
                // The thrust goes where the player looks.
                Vector3 look = LookDir(player).normalized;
                // A near-zero look vector falls back to the player's facing so the thrust always
                // has a direction.
                if (look.sqrMagnitude < 0.01f)
                {
                    look = player.transform.forward;
                }
                _thrustDir = look;
                _thrustUntil = Time.time + ThrustSeconds;
                LastThrust = Time.time;
            }
            Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
            // Any non-projectile attack schedules one delayed strike, rate-limited by StrikeGap.
            // Its landed and paid flags are reset for the new attack.
            if (attack != null && attack.m_attackType != Attack.AttackType.Projectile && Time.time >= _nextStrike)
            {
                _nextStrike = Time.time + StrikeGap;
                _strike = attack;
                _strikeLanded = false;
                _strikePaid = false;
                _strikeStarted = Time.time;
                _strikeAt = Time.time + StrikeDelay;
            }
        }

        internal static void Triggered(Attack attack)
        {
            // Records only triggers from attacks owned by the local player.
            if (attack != null && AttackOwner != null && Player.m_localPlayer != null && AttackOwner(attack) == Player.m_localPlayer)
            {
                LastTrigger = Time.time;
            }
        }

        internal static bool LetTrigger(Attack attack)
        {
            // Lets every trigger through except a repeat for the pending strike. After the first
            // trigger for _strike, later ones are refused unless they come from Strike itself, so
            // a swing lands once whether the game or Strike fires first.
            if (attack == null)
            {
                return true;
            }
            if (attack == _strike)
            {
                if (_strikeLanded && !_striking)
                {
                    SkippedTriggers++;
                    return false;
                }
                _strikeLanded = true;
            }
            // Landed counts every trigger let through for the local player, including Strike's
            // own.
            if (AttackOwner != null && Player.m_localPlayer != null && AttackOwner(attack) == Player.m_localPlayer)
            {
                Landed++;
            }
            return true;
        }

        internal static void SwingStopping(Attack attack)
        {
            // Marks the pending strike as paid when the attack reports it was in its attack phase
            // as it stops, so Strike will not charge stamina again.
            if (attack != null && attack == _strike && WasInAttack != null && WasInAttack(attack))
            {
                _strikePaid = true;
            }
        }

        private static void Strike(Player player)
        {
            // Waits until the delay has passed, and does nothing once a trigger has already landed
            // for this attack.
            if (_strike == null || _strikeLanded || Time.time < _strikeAt)
            {
                return;
            }
            Attack attack = _strike;
            ItemDrop.ItemData weapon = AttackWeapon != null ? AttackWeapon(attack) : null;
            // The strike is dropped if the player died, left the water or switched away from the
            // weapon the attack was made with.
            if (player.IsDead() || !player.IsSwimming() || weapon == null || player.GetCurrentWeapon() != weapon)
            {
                _strike = null;
                return;
            }
            // Stamina counts as paid if SwingStopping saw it or if the attack reports being in its
            // attack phase now.
            bool paid = _strikePaid || (WasInAttack != null && WasInAttack(attack));
            try
            {
                // _striking lets this trigger pass LetTrigger even if a game trigger has already
                // marked the strike as landed.
                _striking = true;
                attack.OnAttackTrigger();
                _strikeLanded = true;
                LastStrike = Time.time;
                if (AttackStamina != null && !paid)
                {
                    player.UseStamina(AttackStamina(attack));
                }
            }
            catch (Exception ex)
            {
                // A failing trigger still counts as landed, so it is not retried every frame.
                _strikeLanded = true;
                Plugin.Log.LogDebug("The swim strike did not land: " + ex.Message);
            }
            finally
            {
                _striking = false;
            }
        }

        // ------------------------------------------------------------------ camera and fog
        internal static bool KeepCameraUnder()
        {
            Player player = Player.m_localPlayer;
            // Holds the camera under only during a dive or the 0.3 s after it, and only while the
            // eye is below the water level.
            if (player == null || !Enabled || player.IsDead() || player.IsTeleporting() || !DivingRecently)
            {
                return false;
            }
            float level = WaterLevel(player);
            return level > NoWater && player.m_eye != null && player.m_eye.position.y < level;
        }

        internal static void ApplyFog()
        {
            if (!CameraUnder || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                return;
            }
            // The sight potion cuts the depth blend to 30%. For example, Depth01 = 0.5 gives a
            // blend of 0.15 instead of 0.5.
            float blend = Depth01 * (Sight ? 0.3f : 1f);
            bool underLand = Underwater.On;
            // Under land-water mode the colour and density come from UnderwaterSight. Otherwise
            // they blend from shallow to deep colours, with density from 0.08 to 0.17 (0.125 at a
            // blend of 0.5).
            RenderSettings.fogColor = underLand ? UnderwaterSight.Colour(HeadDepth, Sight) : Color.Lerp(FogColor, DeepColor, blend);
            // Max only ever thickens the fog that is already set.
            RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity, underLand
                ? UnderwaterSight.Density(HeadDepth)
                : Mathf.Lerp(0.08f, 0.17f, blend));
            // The sight potion then caps the fog at SightFog.
            if (Sight)
            {
                RenderSettings.fogDensity = Mathf.Min(RenderSettings.fogDensity, SightFog);
            }
            // Darkening goes from 1 at the surface to 0.35, or 0.5 in land-water mode, and sight
            // multiplies it by 1.3. At a blend of 0.5 without sight that is 0.675.
            float darken = Mathf.Lerp(1f, underLand ? 0.5f : 0.35f, blend) * (Sight ? 1.3f : 1f);
            // A factor of about 1 would change nothing, so the lighting is left alone.
            if (Mathf.Abs(darken - 1f) < 0.001f)
            {
                return;
            }
            RenderSettings.ambientLight *= darken;
            RenderSettings.ambientSkyColor *= darken;
            RenderSettings.ambientEquatorColor *= darken;
            RenderSettings.ambientGroundColor *= darken;
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun != null)
            {
                // The sun dims to 30% of its intensity at full blend.
                sun.intensity *= Mathf.Lerp(1f, 0.3f, blend);
            }
            // Shaders read the global ambient colour, so the darkened value is pushed to them as
            // well.
            Shader.SetGlobalColor(AmbientColour, RenderSettings.ambientLight);
        }

        // ------------------------------------------------------------------ HUD
        internal static void Tick()
        {
            // CameraUnder is cleared first so it is true only when this frame confirms it.
            CameraUnder = false;
            Player player = Player.m_localPlayer;
            // Without a usable local player or HUD, everything resets: full breath, no strike, no
            // lean, and every effect hidden. Straighten accepts a null player.
            if (player == null || !Enabled || player.IsDead() || player.IsTeleporting() ||
                Hud.instance == null || GUIManager.IsHeadless())
            {
                _breath = 1f;
                _drownTimer = 0f;
                HeadUnder = false;
                HeadDepth = 0f;
                Depth01 = 0f;
                Sight = false;
                _strike = null;
                _handsShown = false;
                Straighten(player);
                Hide();
                return;
            }

            float dt = Time.deltaTime;
            Sight = UnderwaterPotions.SightActive(player);
            // A pending delayed strike is checked before the water state is worked out.
            Strike(player);
            float level = WaterLevel(player);
            // Liquid is real water above the NoWater level and not below the tar level.
            bool liquid = level > NoWater && level >= TarLevel(player);
            float eyes = player.GetHeadPoint().y;
            // The head is under only when swimming, with the eyes more than 0.1 m down and the
            // body more than 0.3 m below the swim surface.
            bool head = liquid && player.IsSwimming() && eyes < level - 0.1f &&
                        player.transform.position.y < level - player.m_swimDepth - 0.3f;
            HeadUnder = head;
            HeadDepth = head ? Mathf.Max(0f, level - eyes) : 0f;

            if (head)
            {
                // The seconds for a full breath: the configured value (at least 1, or 45 if it is
                // missing) times the skill, gear and potion multipliers. With 45 s, each 0.02 s
                // frame takes about 0.00044.
                float full = Mathf.Max(1f, Plugin.DivingBreathSeconds != null ? Plugin.DivingBreathSeconds.Value : 45f)
                    * MidgardSkills.BreathMultiplier() * UnderwaterGear.BreathMultiplier(player) * UnderwaterPotions.BreathMultiplier(player);
                _fullSeconds = full;
                // The deep potion stops breath from dropping at all.
                if (!UnderwaterPotions.DeepActive(player))
                {
                    _breath = Mathf.Max(0f, _breath - dt / full);
                }
                // Every full second under water tries to raise the breathing skill by 0.5.
                _breathSkillTimer += dt;
                if (_breathSkillTimer >= 1f)
                {
                    _breathSkillTimer = 0f;
                    if (MidgardSkills.Uses(MidgardSkills.Breathing) && Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.RaiseSkill(MidgardSkills.Breathing, 0.5f);
                    }
                }
                // The low-air warning shows once per dip below 25%.
                if (_breath < LowAir && !_warned)
                {
                    _warned = true;
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("featb_dive_low_air"), 0, null, false);
                    }
                }
                // After breath runs out, one drowning hit lands per second.
                if (_breath <= 0f)
                {
                    _drownTimer += dt;
                    if (_drownTimer >= 1f)
                    {
                        _drownTimer = 0f;
                        Drown(player);
                    }
                }
                // Empty hands are redrawn once on each dip under water.
                if (!_handsShown)
                {
                    _handsShown = true;
                    ShowHandsAgain(player);
                }
            }
            else
            {
                _drownTimer = 0f;
                // Out of the water, breath refills linearly: from empty to full in three seconds.
                _breath = Mathf.Min(1f, _breath + dt / RefillSeconds);
                _handsShown = false;
                if (!player.IsSwimming())
                {
                    Straighten(player);
                }
            }
            // Breath must pass 0.5 before the low-air warning can fire again.
            if (_breath > 0.5f)
            {
                _warned = false;
            }

            Camera camera = Utils.GetMainCamera();
            // The camera test samples the liquid height at the camera itself, needing it to be
            // 0.05 m under the surface.
            if (camera != null && liquid && DivingRecently)
            {
                Vector3 at = camera.transform.position;
                CameraUnder = at.y < Floating.GetLiquidLevel(at) - 0.05f;
            }

            // Darkness targets the head depth only while the camera is under; otherwise it eases
            // back to 0.
            float depth = CameraUnder ? Mathf.Clamp01(HeadDepth / DarkDepth) : 0f;
            Depth01 = Mathf.MoveTowards(Depth01, depth, dt * 0.5f);

            // The bar stays up while breath is refilling, even after the head is out.
            UpdateBar(head || _breath < 1f);
            // The readout needs the bar active, so UpdateBar must run first.
            UpdateReadout(player, head);
            UpdateOverlay(CameraUnder);
            UpdateLight(player, head);
            UpdateBubbles(player, head);
            UpdateMuffle(CameraUnder, dt);
        }

        private static void ShowHandsAgain(Player player)
        {
            // Redraws only when neither hand holds an item.
            if (ShowHands == null || LeftItem == null || player.GetCurrentWeapon() != null ||
                LeftItem(player) != null)
            {
                return;
            }
            // A failure here is ignored, so an error does not break the frame.
            try
            {
                ShowHands(player, false, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Whether the player is carrying - or has equipped - a lantern.</summary>
        internal static bool LanternEquipped(Player player)
        {
            if (player == null)
            {
                return false;
            }
            // A left-hand torch whose prefab name contains "Lantern" in any case counts, and so
            // does an equipped hip lantern anywhere in the inventory.
            ItemDrop.ItemData held = LeftItem != null ? LeftItem(player) : null;
            if (held != null && held.m_shared != null && held.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch &&
                held.m_dropPrefab != null && held.m_dropPrefab.name.IndexOf("Lantern", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }
            List<ItemDrop.ItemData> worn = inventory.GetEquippedItems();
            for (int i = 0; i < worn.Count; i++)
            {
                ItemDrop.ItemData item = worn[i];
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "MP_HipLantern")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the dive light should be lit at all, and whether by a lantern.</summary>
        internal static bool WantsLight(Player player, out bool lantern)
        {
            // A lantern wins over the worn helm. Otherwise the light depends only on whether
            // UnderwaterGear reports the gear worn.
            lantern = LanternEquipped(player);
            if (lantern)
            {
                return true;
            }
            bool worn;
            UnderwaterGear.Worn(player, out worn);
            return worn;
        }

        private static void UpdateLight(Player player, bool headUnder)
        {
            // The light is created lazily and rebuilt when it is missing or not parented to the
            // current player's transform.
            if (_fxBroken)
            {
                return;
            }
            try
            {
                bool lantern;
                if (!headUnder || !WantsLight(player, out lantern))
                {
                    if (_light != null && _light.enabled)
                    {
                        _light.enabled = false;
                    }
                    return;
                }
                // The old light object is destroyed before a new one is made, so only one exists.
                if (_light == null || _light.transform.parent != player.transform)
                {
                    if (_light != null)
                    {
                        UnityEngine.Object.Destroy(_light.gameObject);
                    }
                    GameObject lamp = new GameObject("CysaRaDiveLight");
                    lamp.transform.SetParent(player.transform, false);
                    lamp.transform.localPosition = new Vector3(0f, 1.5f, 0.4f);
                    _light = lamp.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.shadows = LightShadows.None;
                    _light.range = LightReach;
                }
                _light.color = lantern ? LanternLight : HelmLight;
                // The base intensity (1.6 for a lantern, 1.25 for the helm) grows up to 1.5× with
                // depth and 1.3× with sight. A lantern at full depth with sight gives 1.6 × 1.5 ×
                // 1.3 = 3.12.
                _light.intensity = (lantern ? 1.6f : 1.25f)
                    * Mathf.Lerp(1f, SprintDrain, Depth01)
                    * (Sight ? 1.3f : 1f);
                if (!_light.enabled)
                {
                    _light.enabled = true;
                }
            }
            catch (Exception ex)
            {
                _fxBroken = true;
                Plugin.Log.LogWarning("The dive light and bubbles are off for this session: " + ex.Message);
            }
        }

        private static void UpdateBubbles(Player player, bool headUnder)
        {
            // Bubbles are skipped in headless mode and after any earlier effect failure.
            if (_fxBroken || UnderwaterAmbience.Headless)
            {
                return;
            }
            try
            {
                if (!headUnder)
                {
                    if (_bubbles != null && _bubbles.isEmitting)
                    {
                        _bubbles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                    return;
                }
                if (_bubbles == null || _bubbles.transform.parent != player.transform)
                {
                    if (_bubbles != null)
                    {
                        UnityEngine.Object.Destroy(_bubbles.gameObject);
                    }
                    // Without the soft texture no bubbles are made, and the next frame tries
                    // again.
                    if (UnderwaterAmbience.Soft == null)
                    {
                        return;
                    }
                    _bubbles = UnderwaterAmbience.Glow(player.transform, new Vector3(0f, 1.55f, 0.25f),
                        new Color(0.85f, 0.97f, 1f, 0.5f), 0.07f, 24, 3f, Buoyancy,
                        new Vector3(0.25f, 0.1f, 0.25f), "CysaRaBubbles");
                    // The bubbles are emitted upwards and rise.
                    _bubbles.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    UnityEngine.ParticleSystem.MainModule main = _bubbles.main;
                    // Negative gravity makes the bubbles float up, and the noise adds wobble.
                    main.gravityModifier = -0.12f;
                    main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.04f, 0.11f);
                    UnityEngine.ParticleSystem.NoiseModule noise = _bubbles.noise;
                    noise.enabled = true;
                    noise.strength = 0.25f;
                    noise.frequency = Buoyancy;
                }
                if (!_bubbles.isEmitting)
                {
                    _bubbles.Play(true);
                }
            }
            catch (Exception ex)
            {
                _fxBroken = true;
                Plugin.Log.LogWarning("The dive light and bubbles are off for this session: " + ex.Message);
            }
        }

        private static void UpdateMuffle(bool under, float dt)
        {
            if (_soundBroken)
            {
                return;
            }
            try
            {
                // The low-pass filter is taken from the camera's audio listener, or from any
                // listener if the camera has none, and added if missing. It starts disabled at the
                // clear cutoff.
                if (_lowPass == null)
                {
                    // Look for the listener at most every two seconds.
                    if (Time.time < _nextListener)
                    {
                        return;
                    }
                    _nextListener = Time.time + 2f;
                    Camera camera = Utils.GetMainCamera();
                    AudioListener listener = camera != null ? camera.GetComponent<AudioListener>() : null;
                    if (listener == null)
                    {
                        listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
                    }
                    if (listener == null)
                    {
                        return;
                    }
                    _lowPass = listener.GetComponent<AudioLowPassFilter>();
                    if (_lowPass == null)
                    {
                        _lowPass = listener.gameObject.AddComponent<AudioLowPassFilter>();
                    }
                    _lowPass.cutoffFrequency = ClearHz;
                    _lowPass.enabled = false;
                }

                float wanted = under ? MuffledHz : ClearHz;
                float current = _lowPass.enabled ? _lowPass.cutoffFrequency : ClearHz;
                // The cutoff moves at 60000 Hz per second. Going from 22000 to 700 Hz takes about
                // 0.36 s.
                current = Mathf.MoveTowards(current, wanted, dt * 60000f);
                // Within 1 Hz of clear, the filter is switched off rather than left running with
                // no effect.
                if (current >= ClearHz - 1f)
                {
                    if (_lowPass.enabled)
                    {
                        _lowPass.cutoffFrequency = ClearHz;
                        _lowPass.enabled = false;
                    }
                    return;
                }
                _lowPass.cutoffFrequency = current;
                if (!_lowPass.enabled)
                {
                    _lowPass.enabled = true;
                }
            }
            catch (Exception ex)
            {
                _soundBroken = true;
                Plugin.Log.LogWarning("Muffled sound under water is off for this session: " + ex.Message);
            }
        }

        private static bool DiveHeld()
        {
            // The shortcut counts only when its main key is set and held together with every one
            // of its modifiers.
            if (Plugin.DiveKey == null)
            {
                return false;
            }
            KeyboardShortcut shortcut = Plugin.DiveKey.Value;
            if (shortcut.MainKey == KeyCode.None || !Keys.Held(shortcut.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Keys.Held(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        private static void Drown(Player player)
        {
            HitData hit = new HitData();
            // Each hit is a twentieth of max health, rounded up: 100 gives 5 and 110 gives 6.
            hit.m_damage.m_damage = Mathf.Ceil(player.GetMaxHealth() / 20f);
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 0f;
            hit.m_hitType = HitData.HitType.Drowning;
            player.Damage(hit);
        }

        private static void Hide()
        {
            // Turns off every dive effect that exists and is active. Objects are kept for reuse,
            // not destroyed.
            if (_bar != null && _bar.activeSelf)
            {
                _bar.SetActive(false);
            }
            if (_overlay != null && _overlay.activeSelf)
            {
                _overlay.SetActive(false);
            }
            if (_readoutRoot != null && _readoutRoot.activeSelf)
            {
                _readoutRoot.SetActive(false);
            }
            if (_light != null && _light.enabled)
            {
                _light.enabled = false;
            }
            if (_bubbles != null && _bubbles.isEmitting)
            {
                _bubbles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (_lowPass != null && _lowPass.enabled)
            {
                _lowPass.cutoffFrequency = ClearHz;
                _lowPass.enabled = false;
            }
        }

        private static void UpdateBar(bool show)
        {
            // The bar is created on first use and then only shown or hidden.
            if (!show)
            {
                if (_bar != null && _bar.activeSelf)
                {
                    _bar.SetActive(false);
                }
                return;
            }
            if (_bar == null)
            {
                CreateBar();
                if (_bar == null)
                {
                    return;
                }
            }
            if (!_bar.activeSelf)
            {
                _bar.SetActive(true);
            }
            RectTransform stamina = Hud.instance.m_staminaBar2Root;
            if (stamina != null)
            {
                // The bar is kept 34 units above the stamina bar, scaled by that bar's scale, so
                // it follows the HUD layout.
                _barRect.position = stamina.position + stamina.up * (34f * stamina.lossyScale.y);
            }
            // The fill's right anchor equals the breath fraction; at 0.5 breath it covers the left
            // half.
            _fill.anchorMax = new Vector2(_breath, 1f);
            if (_fillImage != null)
            {
                // Below 25% the colour pulses between red and blue, at 8 radians of sine phase per
                // second.
                _fillImage.color = _breath < LowAir
                    ? Color.Lerp(LowColor, BarColor, 0.5f + 0.5f * Mathf.Sin(Time.time * 8f))
                    : BarColor;
            }
        }

        private static void CreateBar()
        {
            // The bar needs the HUD root to hang from; without it, creation is retried on later
            // frames.
            if (Hud.instance.m_rootObject == null)
            {
                return;
            }
            _bar = new GameObject("CysaRaBreath", typeof(RectTransform));
            _barRect = (RectTransform)_bar.transform;
            _barRect.SetParent(Hud.instance.m_rootObject.transform, false);
            _barRect.anchorMin = new Vector2(0.5f, 0f);
            _barRect.anchorMax = new Vector2(0.5f, 0f);
            _barRect.pivot = new Vector2(0.5f, 0.5f);
            _barRect.sizeDelta = new Vector2(180f, 12f);
            _barRect.anchoredPosition = new Vector2(0f, 170f);
            PanelScale.Attach(_barRect, Vector2.zero, 1f);

            Image frame = _bar.AddComponent<Image>();
            frame.color = new Color(0f, 0f, 0f, 0.6f);
            frame.raycastTarget = false;

            GameObject fill = new GameObject("Fill", typeof(RectTransform));
            _fill = (RectTransform)fill.transform;
            _fill.SetParent(_barRect, false);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = Vector2.one;
            // The 2-unit inset leaves a dark frame visible around the fill.
            _fill.offsetMin = new Vector2(2f, 2f);
            _fill.offsetMax = new Vector2(-2f, -2f);
            _fillImage = fill.AddComponent<Image>();
            _fillImage.color = BarColor;
            _fillImage.raycastTarget = false;

            GUIManager gui = GUIManager.Instance;
            if (gui != null)
            {
                // The "breath" label sits to the left of the bar and is right-aligned against it.
                GameObject label = gui.CreateText(Loc.T("featb_dive_breath"), _barRect,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(-34f, 0f),
                    gui.AveriaSerif, 14, gui.ValheimBeige, true, Color.black, 60f, 20f, false);
                Text text = label != null ? label.GetComponent<Text>() : null;
                if (text != null)
                {
                    text.alignment = TextAnchor.MiddleRight;
                    text.raycastTarget = false;
                }
            }
        }

        /// <summary>The line above the breath bar - depth and air left, the nearest known site and sea chest.</summary>
        private static void UpdateReadout(Player player, bool headUnder)
        {
            // The readout shows only with the head under, the sonar readout on and the breath bar
            // visible. Resetting _lastDepth forces a rebuild when it shows again.
            if (!headUnder || !UnderwaterSonar.ReadoutOn || _bar == null || !_bar.activeSelf)
            {
                if (_readoutRoot != null && _readoutRoot.activeSelf)
                {
                    _readoutRoot.SetActive(false);
                }
                _lastDepth = -1;
                return;
            }
            if (_readout == null)
            {
                CreateReadout();
                if (_readout == null)
                {
                    return;
                }
            }
            // On each reappearance both timers are cleared, so the text and lookups refresh at
            // once.
            if (!_readoutRoot.activeSelf)
            {
                _readoutRoot.SetActive(true);
                _nextReadout = 0f;
                _nextNear = 0f;
            }
            float now = Time.time;
            if (now < _nextReadout)
            {
                return;
            }
            _nextReadout = now + ReadoutEvery;

            Vector3 at = player.transform.position;
            // The site and chest searches run on the slower one-second timer, while depth and air
            // refresh every quarter second.
            if (now >= _nextNear)
            {
                _nextNear = now + NearEvery;
                _haveNear = UnderwaterSonar.NearestKnown(at, out _nearAt, out _nearName);
                _chestMetres = -1;
                if (UnderwaterGuardians.On)
                {
                    float chestMetres;
                    if (UnderwaterSeaChest.Nearest(at, ChestSeen, out chestMetres) != null)
                    {
                        _chestMetres = Mathf.RoundToInt(chestMetres);
                    }
                }
            }

            int depth = Mathf.RoundToInt(HeadDepth);
            // The air is rounded up to whole seconds: breath 0.5 of 45 s shows 23.
            int air = Mathf.CeilToInt(_breath * _fullSeconds);
            int metres = -1;
            int quarter = -1;
            string site = null;
            if (_haveNear)
            {
                float dx = _nearAt.x - at.x;
                float dz = _nearAt.z - at.z;
                float across = Mathf.Sqrt(dx * dx + dz * dz);
                // Past a hundred metres the distance is rounded to tens.
                metres = across < 100f
                    ? Mathf.RoundToInt(across)
                    : Mathf.RoundToInt(across / 10f) * 10;
                // The quarter index is only used to pick a direction word when a site exists.
                quarter = UnderwaterGearMath.Quarter(dx, dz);
                site = _nearName;
            }
            // Unchanged values skip the string rebuild. The site is compared by reference, so a
            // new string with the same text still rebuilds.
            if (depth == _lastDepth && air == _lastAir && metres == _lastDistance && quarter == _lastQuarter &&
                ReferenceEquals(site, _lastName) && _chestMetres == _lastChest)
            {
                return;
            }
            _lastDepth = depth;
            _lastAir = air;
            _lastDistance = metres;
            _lastQuarter = quarter;
            _lastName = site;
            _lastChest = _chestMetres;
            ReadoutBuilds++;
            // Without a site the line shows only depth and air. The chest distance is appended
            // whenever one is known.
            string line = site == null
                ? Loc.T("uw_hud_line", depth, air)
                : Loc.T("uw_hud_line_site", depth, air, site, metres, Loc.T("rumour_dir_" + UnderwaterGearMath.Quarters[quarter]));
            _readout.text = _chestMetres < 0 ? line : line + ", " + Loc.T("uw_hud_chest", _chestMetres);
        }

        private static void CreateReadout()
        {
            // The readout hangs from the breath bar, so it needs the bar's rect and Jotunn's GUI
            // manager.
            GUIManager gui = GUIManager.Instance;
            if (gui == null || _barRect == null)
            {
                return;
            }
            // Above the bar.
            _readoutRoot = gui.CreateText("", _barRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, 14f), gui.AveriaSerif, 14, gui.ValheimBeige, true, Color.black,
                520f, 20f, false);
            _readout = _readoutRoot != null ? _readoutRoot.GetComponent<Text>() : null;
            if (_readout == null)
            {
                // If no Text component came back, the root is cleared so that creation is tried
                // again.
                _readoutRoot = null;
                return;
            }
            _readoutRoot.name = "CysaRaDiveReadout";
            _readout.alignment = TextAnchor.MiddleCenter;
            _readout.raycastTarget = false;
            _readout.horizontalOverflow = HorizontalWrapMode.Overflow;
        }

        private static void UpdateOverlay(bool show)
        {
            // The tint overlay is built once and then only toggled.
            if (!show)
            {
                if (_overlay != null && _overlay.activeSelf)
                {
                    _overlay.SetActive(false);
                }
                return;
            }
            if (_overlay == null)
            {
                _overlay = new GameObject("CysaRaUnderwater", typeof(RectTransform));
                Canvas canvas = _overlay.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A screen-space overlay canvas with a low sorting order, so the full-screen tint
                // draws beneath canvases with a higher order.
                canvas.sortingOrder = -50;

                GameObject tint = new GameObject("Tint", typeof(RectTransform));
                RectTransform rect = (RectTransform)tint.transform;
                rect.SetParent(_overlay.transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                Image image = tint.AddComponent<Image>();
                image.color = TintColor;
                image.raycastTarget = false;
            }
            if (!_overlay.activeSelf)
            {
                _overlay.SetActive(true);
            }
        }
    }
}
