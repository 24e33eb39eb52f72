using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Boat handling: each kind of boat gets its own speed and turning multipliers on top of the flat one
    /// every boat has, and an optional tailwind setting bends the wind a boat's sail sees.
    /// </summary>
    internal static class Sailing
    {
        // TailwindWhenSailing's choices, as the cfg file stores them. Any other string reads as off.
        private const int TailwindOff = 0;
        /// <summary>
        /// These numbers are only used inside this class; the cfg stores the text that ReadMode
        /// maps.
        /// </summary>
        private const int TailwindBehind = 1;
        private const int TailwindHelpful = 2;

        /// <summary>
        /// Keyed weakly, so a destroyed boat's record goes with it and nothing holds the Ship
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, Handling> Handlings = new ConditionalWeakTable<Ship, Handling>();

        // Parsed from the cfg string once per VALUE rather than once per fixed update per boat.
        private static string _modeRead;
        private static int _modeFound;
        private static bool _modeKnown;

        internal static int TailwindMode()
        {
            string mode = Plugin.TailwindWhenSailing != null ? Plugin.TailwindWhenSailing.Value : null;
            // Compared by reference: a new string from the config triggers a re-parse, and the
            // same instance reuses the cached result.
            if (_modeKnown && ReferenceEquals(mode, _modeRead)) return _modeFound;
            _modeFound = ReadMode(mode);
            _modeRead = mode;
            _modeKnown = true;
            return _modeFound;
        }

        private static int ReadMode(string mode)
        {
            if (string.Equals(mode, "Always behind", StringComparison.OrdinalIgnoreCase)) return TailwindBehind;
            return string.Equals(mode, "Helpful", StringComparison.OrdinalIgnoreCase) ? TailwindHelpful : TailwindOff;
        }

        // The boat most recently looked up, and its record, so the table seldom needs asking about the same
        // boat several times a frame.
        private static Ship _lastShip;
        private static Handling _lastHandling;

        /// <summary>The wind a ship's sail sees: unchanged while the tailwind setting is off or the sail is
        /// down; along the heading for "Always behind"; for "Helpful", a headwind loses its part against the
        /// heading and blows from the side at worst.</summary>
        internal static Vector3 WindFor(EnvMan env, Ship ship)
        {
            Vector3 wind = env.GetWindDir();
            int mode = TailwindMode();
            if (mode == TailwindOff || ship == null || !ship.IsSailUp()) return wind;

            Vector3 heading = ship.transform.forward;
            heading.y = 0f;
            // A heading near vertical has no usable flat direction, so the game's wind is kept.
            if (heading.sqrMagnitude < 0.0001f) return wind;
            heading.Normalize();

            if (mode == TailwindBehind) return heading;

            Vector3 flat = new Vector3(wind.x, 0f, wind.z);
            float along = Vector3.Dot(flat, heading);
            // Zero or positive means the wind has no part against the heading.
            if (along >= 0f) return wind;   // already blowing the boat along – the sail needs nothing done
            // The headwind part is removed, leaving only the crosswind; a wind straight from ahead
            // leaves almost nothing, so the boat's right side is used instead.
            Vector3 side = flat - heading * along;
            if (side.sqrMagnitude < 0.0001f)
            {
                side = ship.transform.right;
                side.y = 0f;
            }
            return side.normalized;
        }

        /// <summary>Remembers a boat's own handling figures the first time it is seen, with the multipliers
        /// that kind of boat has been given.</summary>
        internal static void Remember(Ship ship)
        {
            // Only the first sighting is stored, so the recorded figures are the boat's own and
            // not ones already multiplied.
            if (ship == null || Handlings.TryGetValue(ship, out _)) return;

            Handling handling = new Handling
            {
                BackwardForce = ship.m_backwardForce,
                RudderSpeed = ship.m_rudderSpeed,
                StearForce = ship.m_stearForce,
                StearVelForceFactor = ship.m_stearVelForceFactor,
                DampingSideway = ship.m_dampingSideway,
            };

            // A boat not listed here keeps null multipliers, which Multiplier reads as 1.
            switch (Utils.GetPrefabName(ship.gameObject))
            {
                case "Raft":        handling.Speed = Plugin.RaftSpeedMultiplier;      handling.Turning = Plugin.RaftTurningMultiplier;      break;
                case "Karve":       handling.Speed = Plugin.KarveSpeedMultiplier;     handling.Turning = Plugin.KarveTurningMultiplier;     break;
                case "VikingShip":          handling.Speed = Plugin.LongshipSpeedMultiplier;  handling.Turning = Plugin.LongshipTurningMultiplier;  break;
                case "VikingShip_Ashlands": handling.Speed = Plugin.DrakkarSpeedMultiplier;   handling.Turning = Plugin.DrakkarTurningMultiplier;   break;
                case "MP_Skiff":    handling.Speed = Plugin.SkiffSpeedMultiplier;     handling.Turning = Plugin.SkiffTurningMultiplier;     break;
            }

            Handlings.Add(ship, handling);
        }

        private static bool Find(Ship ship, out Handling handling)
        {
            // A cached hit skips the weak table; a different ship replaces the cache on lookup.
            if (ReferenceEquals(ship, _lastShip) && _lastHandling != null)
            {
                handling = _lastHandling;
                return true;
            }
            if (!Handlings.TryGetValue(ship, out handling)) return false;
            _lastShip = ship;
            _lastHandling = handling;
            return true;
        }

        /// <summary>Sets a boat's handling from its remembered figures, so calling it again never compounds
        /// the multipliers.</summary>
        internal static void ApplyHandling(Ship ship)
        {
            if (ship == null || !Find(ship, out Handling handling)) return;
            // Every figure starts from the stored originals, so calling this again sets the same
            // values rather than stacking them.
            float push = Push(handling) * ShipyardShip.Push(ship);
            float turn = Multiplier(handling.Turning) * ShipyardShip.Turn(ship) * ShipHandling.RudderFactor;
            ship.m_backwardForce = handling.BackwardForce * push * (1f + ShipHandling.RowExtra(ship));
            ship.m_rudderSpeed = handling.RudderSpeed * turn;
            ship.m_stearForce = handling.StearForce * turn;
            ship.m_stearVelForceFactor = handling.StearVelForceFactor * turn;
            // Sideways damping uses only the grip factor and none of the speed or turn
            // multipliers.
            ship.m_dampingSideway = handling.DampingSideway * ShipHandling.Grip;
        }

        /// <summary>The turning multiplier for this boat: its kind's and the shipyard's.</summary>
        internal static float Turning(Ship ship)
        {
            return ship != null && Find(ship, out Handling handling) ? Multiplier(handling.Turning) * ShipyardShip.Turn(ship) : ShipyardShip.Turn(ship);
        }

        /// <summary>Every multiplier that speeds the boat under sail, this mod's and the rest alike; 1 for a
        /// boat not remembered.</summary>
        internal static float SailPush(Ship ship)
        {
            return ship != null && Find(ship, out Handling handling)
                ? Push(handling) * ShipyardShip.Push(ship) * ShipBook.WindPush(ship) * ShipPlanks.Drag(ship)
                : 1f;
        }

        private static float Push(Handling handling)
        {
            float push = Multiplier(Plugin.ShipSpeedMultiplier) * Multiplier(handling.Speed);
            // Squared because force grows with speed squared; a 1.5 setting gives 2.25 times the
            // force.
            return push * push;
        }

        private static float Multiplier(Synced<float> setting)
        {
            // A missing setting reads as 1; others are kept within 0.5 to 3.
            return setting == null ? 1f : Mathf.Clamp(setting.Value, 0.5f, 3f);
        }

        /// <summary>The guide's words on sailing – only what this world's settings change.</summary>
        internal static string GuideText()
        {
            List<string> lines = new List<string>();
            switch (TailwindMode())
            {
                case TailwindBehind:  lines.Add(Loc.T("newest_sail_tailwind_behind"));  break;
                case TailwindHelpful: lines.Add(Loc.T("newest_sail_tailwind_helpful")); break;
            }

            List<string> changed = new List<string>();
            float all = Multiplier(Plugin.ShipSpeedMultiplier);
            if (!Mathf.Approximately(all, 1f)) changed.Add(Loc.T("newest_sail_speed_all", Times(all)));
            AddShip(changed, "$ship_raft", Plugin.RaftSpeedMultiplier, Plugin.RaftTurningMultiplier);
            AddShip(changed, "$ship_karve", Plugin.KarveSpeedMultiplier, Plugin.KarveTurningMultiplier);
            AddShip(changed, "$ship_longship", Plugin.LongshipSpeedMultiplier, Plugin.LongshipTurningMultiplier);
            AddShip(changed, "$ship_longship_ashlands", Plugin.DrakkarSpeedMultiplier, Plugin.DrakkarTurningMultiplier);
            if (Vehicles.On) AddShip(changed, Loc.Token("vehic_skiff_name"), Plugin.SkiffSpeedMultiplier, Plugin.SkiffTurningMultiplier);
            // Only boats whose speed or turning differs from 1 are listed, so default settings add
            // no line.
            if (changed.Count > 0) lines.Add(Loc.T("newest_sail_handling", string.Join(", ", changed.ToArray())));

            if (ShipHandling.On)
            {
                lines.Add(Loc.T("newest_sail_ship_handling"));
                if (ShipHandling.OarsOn) lines.Add(Loc.T("newest_sail_battle_oars"));
            }

            if (Plugin.SeaSerpentAlertAllowed != null && Plugin.SeaSerpentAlertAllowed.Value)
            {
                int range = Mathf.RoundToInt(Plugin.SeaSerpentAlertRange != null ? Plugin.SeaSerpentAlertRange.Value : 80f);
                lines.Add(Loc.T("newest_sail_alert", Loc.Plural("guide_metres", range)));
            }
            return string.Join(" ", lines.ToArray());
        }

        private static void AddShip(List<string> changed, string token, Synced<float> speed, Synced<float> turning)
        {
            float go = Multiplier(speed);
            float turn = Multiplier(turning);
            if (Mathf.Approximately(go, 1f) && Mathf.Approximately(turn, 1f)) return;
            string name = Localization.instance != null ? Localization.instance.Localize(token) : token;
            changed.Add(Loc.T("newest_sail_handling_entry", name, Times(go), Times(turn)));
        }

        private static string Times(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>A boat's own figures as first seen, and the multipliers its kind is given.</summary>
        private sealed class Handling
        {
            public Synced<float> Speed;
            public Synced<float> Turning;
            public float BackwardForce;
            public float RudderSpeed;
            public float StearForce;
            public float StearVelForceFactor;
            public float DampingSideway;
        }
    }

    /// <summary>
    /// The sailing skill's hold on the wind: the sail's pull at an awkward angle is raised toward its best
    /// as the captain's level grows, and the top speed rises with the level.
    /// </summary>
    [HarmonyPatch]
    internal static class SailingWind
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> AngleShare;
        internal static Synced<float> TopSpeedPerLevel;

        // The share of the sail's pull kept with the wind square along the hull, before the skill's lift.
        private const float WorstAngle = 0.7f;

        // When the helm may next be claimed, and the ship last held.
        private static float _claimAt;
        private static Ship _held;

        /// <summary>
        /// Off unless the setting is on and the sailing skill itself is active.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && MidgardSkills.SailingActive;

        /// <summary>The captain's account out of a hundred, 0 off.</summary>
        internal static float Level(Player player)
        {
            if (!On || player == null) return 0f;
            var skill = MidgardSkills.Sailing;
            if (skill == Skills.SkillType.None || StepAside.SkillAside(skill)) return 0f;
            return Mathf.Clamp(player.GetSkillLevel(skill), 0f, 100f);
        }

        /// <summary>How far taking the wind's own angle is worth, 0–1 – the admin's share of it, scaled by
        /// the skill's tuning and reached gradually with the level.</summary>
        internal static float Lift(float level)
        {
            // A missing share reads as 0.5. Level 50 with share 0.5 and tuning 1 gives a lift of
            // 0.25.
            return Mathf.Clamp01((AngleShare == null ? 0.5f : Mathf.Clamp01(AngleShare.Value)) * Mathf.Clamp01(level / 100f) * SkillTuning.Of(SkillTuning.Sailing));
        }

        /// <summary>The top-speed factor of a captain: 1 plus the configured share, reached gradually with
        /// the level and scaled by the skill's tuning.</summary>
        internal static float TopSpeed(float level)
        {
            float share = TopSpeedPerLevel == null ? 0.1f : Mathf.Clamp(TopSpeedPerLevel.Value, 0f, 0.5f);
            // With share 0.1 at level 100 and tuning 1, the factor is 1.1.
            return 1f + share / 100f * Mathf.Clamp(level, 0f, 100f) * SkillTuning.Of(SkillTuning.Sailing);
        }

        /// <summary>Claims ownership of the ship the local player is at the helm of, at most every two
        /// seconds.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void TakeTheHelm(Ship __instance)
        {
            if ((!On && !ShipHandling.On) || __instance == null || Time.time < _claimAt) return;
            Player local = Player.m_localPlayer;
            if (local == null || local.GetControlledShip() != __instance) return;
            // Set before the ownership checks, so even failed attempts wait two seconds.
            _claimAt = Time.time + 2f;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            if (nview.IsOwner())
            {
                _held = __instance;
                return;
            }
            // Held before and taken since: let it go a while before claiming it back.
            if (ReferenceEquals(_held, __instance))
            {
                _held = null;
                _claimAt = Time.time + 3f;
                return;
            }
            // A ship marked in use is left alone rather than taken from whoever holds it.
            if (HoldOpen(nview)) return;
            nview.ClaimOwnership();
        }

        /// <summary>True while the game marks the ship's zdo as in use.</summary>
        internal static bool HoldOpen(ZNetView view)
        {
            return view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>The gain on the sail's pull at this angle: the angle factor runs from
        /// <see cref="WorstAngle"/> with the wind along the hull to 1 across it, and the skill's lift closes
        /// the gap. 1 when there is no lift.</summary>
        internal static float AngleGain(float dot, float lift)
        {
            // The angle factor is 0.7 when the wind is along the hull (|dot| 1) and 1 when it is
            // square across it (dot 0).
            float factorAt = Mathf.Lerp(WorstAngle, 1f, 1f - Mathf.Abs(Mathf.Clamp(dot, -1f, 1f)));
            // Example: wind along the hull with lift 0.5 gives (0.7 + 0.3*0.5)/0.7 ≈ 1.21. With
            // lift 1 the gain is 1/factor, the full pull restored.
            return (factorAt + (1f - factorAt) * Mathf.Clamp01(lift)) / factorAt;
        }

        /// <summary>Scales the sail's pull for the local captain by the angle gain and the top-speed
        /// factor.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void HandlesTheWind(Ship __instance, ref Vector3 __result)
        {
            if (!On || __instance == null || EnvMan.instance == null) return;
            Player local = Player.m_localPlayer;
            if (local == null || local.GetControlledShip() != __instance) return;
            float level = Level(local);
            if (level <= 0f) return;

            // Uses the same wind the tailwind setting gives the sail, so both changes agree.
            float dot = Vector3.Dot(Sailing.WindFor(EnvMan.instance, __instance), -__instance.transform.forward);
            __result *= AngleGain(dot, Lift(level)) * TopSpeed(level);
        }

    }
}
