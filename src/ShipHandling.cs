using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps a ship going the way it was pointed. Skill helps, oars help, and
    /// the kind of boat counts.
    /// </summary>
    [HarmonyPatch]
    internal static class ShipHandling
    {
        // What the settings live in. A ship's tuning is not one player's.
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Turn multiplier on the rudder, read through RudderFactor and held between 1 and 3.
        /// </summary>
        internal static Synced<float> Rudder;
        internal static Synced<float> SteeringSpeed;
        internal static Synced<float> SailQuickness;
        internal static Synced<float> KeelGrip;
        internal static Synced<bool> BattleOars;
        internal static Synced<float> OarStrength;

        /// <summary>
        /// False while Enabled is still unset, so every factor below falls back to its neutral
        /// value until the settings exist.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// Oars mode counts only while the whole of Ship handling is on.
        /// </summary>
        internal static bool OarsOn
        {
            get { return On && BattleOars != null && BattleOars.Value; }
        }

        /// <summary>A rudder at 1.5 turns the boat about 50% quicker.</summary>
        internal static float RudderFactor
        {
            get { return On ? Read(Rudder, 1.5f, 1f, 3f) : 1f; }
        }

        /// <summary>
        /// How far under FullBite speed the keel still takes a full bite; held between 1 and 4, and
        /// 1 when off.
        /// </summary>
        internal static float Grip
        {
            get { return On ? Read(KeelGrip, 2f, 1f, 4f) : 1f; }
        }

        /// <summary>At more than 1 the sails fill and drop faster.</summary>
        internal static float SailQuick
        {
            get { return On ? Read(SailQuickness, 2f, 1f, 4f) : 1f; }
        }

        /// <summary>Speed she counts as having for steering whenever a speed is set.</summary>
        internal static float LeastSteering
        {
            // With handling off no least speed applies, so Bite goes by the true speed alone.
            get { return On ? Read(SteeringSpeed, 1.5f, 0f, 4f) : 0f; }
        }

        /// <summary>Rowing force in Oars mode. 0 adds no rowing push.</summary>
        internal static float Oars
        {
            get { return OarsOn ? Read(OarStrength, 1f, 0f, 3f) : 0f; }
        }

        /// <summary>
        /// An unset setting gives the fallback as it is, without the clamp; a set one is held to
        /// least..most.
        /// </summary>
        private static float Read(Synced<float> setting, float fallback, float least, float most)
        {
            return setting == null ? fallback : Mathf.Clamp(setting.Value, least, most);
        }

        // Turn rates in degrees a second at full bite, and the factors around them.
        internal const float FullBite = 4f;
        /// <summary>
        /// At full skill, turning is up to 20% quicker.
        /// </summary>
        internal const float SkillTurn = 0.2f;
        /// <summary>
        /// At full skill, the rowing push is up to 20% stronger.
        /// </summary>
        internal const float SkillRow = 0.2f;
        internal const float RowPerBench = 0.12f;
        /// <summary>
        /// At full rudder only half the rowing push is kept: the factor is 1 - 0.5 * |rudder|.
        /// </summary>
        internal const float SteerKeepsRowing = 0.5f;
        /// <summary>
        /// The assist may change by at most three times the turn rate each second.
        /// </summary>
        internal const float AssistRamp = 3f;
        internal const float RaftTurn = 14f;
        internal const float SkiffTurn = 23f;
        internal const float KarveTurn = 20f;
        internal const float LongshipTurn = 14f;
        internal const float DrakkarTurn = 11.5f;

        /// <summary>
        /// Any prefab not named here, the longship included, turns at LongshipTurn.
        /// </summary>
        internal static float TurnFor(string prefab)
        {
            switch (prefab)
            {
                case "Raft":
                    return RaftTurn;
                case "Karve":
                    return KarveTurn;
                case "VikingShip_Ashlands":
                    return DrakkarTurn;
                case "MP_Skiff":
                    return SkiffTurn;
                default:
                    return LongshipTurn;
            }
        }

        /// <summary>The helmsman's sailing skill, 0 to 1, times its tuning. 0 is no boost.</summary>
        internal static float SkillShare(Ship ship)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ship == null || !MidgardSkills.SailingActive) return 0f;
            // The skill only helps the ship this player is steering; for a passenger it adds
            // nothing.
            if (player.GetControlledShip() != ship) return 0f;

            Skills.SkillType skill = MidgardSkills.Sailing;
            if (skill == Skills.SkillType.None) return 0f;
            if (StepAside.SkillAside(skill)) return 0f;

            // Level 50 with a tuning of 1 gives 0.5. Levels above 100 still count as 1.
            return Mathf.Clamp01(player.GetSkillLevel(skill) / 100f) * SkillTuning.Of(SkillTuning.Sailing);
        }

        /// <summary>
        /// The rowing push added on top of the game's, as a multiple of the
        /// ship's backward force, for the crew on her.
        /// </summary>
        internal static float RowExtra(Ship ship)
        {
            float force = Oars;
            if (force <= 0f || ship == null) return 0f;
            // Force 1 with rowing 1 at full skill gives 1 * 1 * 1.2 = 1.2.
            return force * ShipyardShip.Rowing(ship) * (1f + SkillRow * SkillShare(ship));
        }

        /// <summary>
        /// Degrees a second she comes round at full rudder.
        /// </summary>
        internal static float TurnRate(Ship ship, float baseTurn, float skill)
        {
            // A skiff at rudder 1.5 with full skill and a Turning of 1: 23 * 1.5 * 1.2 = 41.4
            // degrees a second.
            return baseTurn * RudderFactor * Sailing.Turning(ship) * (1f + SkillTurn * skill);
        }

        /// <summary>
        /// How hard the water bites on the keel, 0 to 1. Full from FullBite
        /// upwards.
        /// </summary>
        internal static float Bite(float along, bool working)
        {
            float f = Mathf.Abs(along);
            // With a speed set, she steers as if moving at least LeastSteering.
            if (working) f = Mathf.Max(f, LeastSteering);
            // At 2 m/s the bite is 2 / 4 = 0.5; at 4 m/s or more it is 1.
            return Mathf.Clamp01(f / FullBite);
        }

        /// <summary>
        /// Which way is ahead for the rudder, +1 or -1: the way she moves, or,
        /// when she barely moves, the way the speed setting points.
        /// </summary>
        internal static float Heading(float along, Ship.Speed speed)
        {
            // Under 1 m/s the sign of the speed is too unsure to go by, so the speed setting
            // decides which way the rudder works.
            if (Mathf.Abs(along) > 1f) return Mathf.Sign(along);
            return speed == Ship.Speed.Back ? -1f : 1f;
        }

        /// <summary>
        /// The sail force's smoothing time, shortened by SailQuick.
        /// </summary>
        internal static float SailSmooth(float seconds, Ship ship)
        {
            // At SailQuick 2, a smoothing time of 1 second becomes 0.5. The ship argument is there
            // only because the patched call site puts it on the stack.
            return seconds / SailQuick;
        }

        // The sail cloth's step, lengthened by SailQuick.
        internal static float SailStep(float dt, Ship ship)
        {
            // At SailQuick 2, a step of 0.02 becomes 0.04.
            return dt * SailQuick;
        }

        // ------------------------------------------------------------ state --

        private sealed class State
        {
            public Rigidbody Body;
            public ZNetView View;
            public WaterVolume Water;
            public float BaseTurn;
            // The turn assist put in last step, eased towards its target.
            public float Assist;
        }

        /// <summary>
        /// Keyed weakly, so a destroyed ship's state goes with it and never keeps the ship alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, State> States =
            new ConditionalWeakTable<Ship, State>();

        private static State StateOf(Ship ship)
        {
            State state;
            if (States.TryGetValue(ship, out state)) return state;
            state = new State
            {
                Body = ship.GetComponent<Rigidbody>(),
                View = ship.GetComponent<ZNetView>(),
                BaseTurn = TurnFor(Utils.GetPrefabName(ship.gameObject))
            };
            States.Add(ship, state);
            return state;
        }

        private static bool Afloat(Ship ship, State state)
        {
            Vector3 at = state.Body.worldCenterOfMass;
            float surface = Floating.GetWaterLevel(at, ref state.Water);
            // Afloat while the centre of mass stands no higher above the water than the ship's own
            // disable level.
            return at.y - surface - ship.m_waterLevelOffset <= ship.m_disableLevel;
        }

        /// <summary>A ship being held by a grip is steered by that.</summary>
        private static bool Gripped(Ship ship)
        {
            ShipGrip grip;
            return ship.TryGetComponent<ShipGrip>(out grip) && grip.Holding;
        }

        // -------------------------------------------------------- steering --

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static void Steer(Ship __instance, float fixedDeltaTime)
        {
            if (!On || __instance == null) return;
            State state = StateOf(__instance);
            // Without a body or a valid view there is nothing to steer, and the state is left as
            // it is.
            if (state.Body == null || state.View == null || !state.View.IsValid()) return;
            // Run only where the boat's own steering runs, or two clients differ.
            if (!state.View.IsOwner()) return;

            // No one at the helm, capsized, anchored, held or not afloat: leave everything the game did.
            if (!__instance.HasPlayerOnboard() || __instance.m_shipControlls == null ||
                !__instance.m_shipControlls.HaveValidUser() || __instance.transform.up.y < 0.5f ||
                ShipAnchor.Anchored(__instance) || Gripped(__instance) ||
                !Afloat(__instance, state))
            {
                // Dropped to zero so the assist eases up from nothing when steering comes back,
                // instead of jumping to an old rate.
                state.Assist = 0f;
                return;
            }

            Rigidbody body = state.Body;
            Transform t = __instance.transform;
            Vector3 forward = t.forward;
            Vector3 up = t.up;
            Ship.Speed speed = __instance.GetSpeedSetting();

            // Forward speed, signed: below zero when she goes astern.
            float along = Vector3.Dot(body.linearVelocity, forward);
            float wished = __instance.GetRudderValue();
            float skill = SkillShare(__instance);

            // Rigidbody angular velocity is in radians a second, so the rate in degrees is turned
            // into radians.
            float turn = TurnRate(__instance, state.BaseTurn, skill) * Mathf.Deg2Rad;
            float heading = Heading(along, speed);
            // Stop gives no least steering speed, so a ship lying still with no speed set gets no
            // turn.
            float wantTurn = wished * heading * turn * Bite(along, speed != Ship.Speed.Stop);

            // Eased towards its target, not copied, so the turn never jumps.
            state.Assist = Mathf.MoveTowards(state.Assist, wantTurn, turn * AssistRamp * fixedDeltaTime);

            // Spin her up to the assist's rate, never slowing a turn already
            // faster than it.
            Vector3 angular = body.angularVelocity;
            float have = Vector3.Dot(angular, up);
            float turning = state.Assist;
            // Only ever adds turn in the assist's own direction; a turn already past the assist,
            // or turning the other way, is left alone.
            if ((turning > 0f && have < turning) || (turning < 0f && have > turning))
            {
                // Only the part about the ship's up axis is changed; roll and pitch keep what the
                // physics gave them.
                body.angularVelocity = angular + up * (turning - have);
            }

            // Way on while steering at slow or astern, and the rowing push at
            // half speed, less the more the rudder is over.
            Vector3 drive = Vector3.zero;
            switch (speed)
            {
                case Ship.Speed.Slow:
                    // The push grows with how far the rudder is over; with the rudder centred it
                    // is nothing.
                    drive = forward * (__instance.m_backwardForce * 0.5f * Mathf.Abs(wished));
                    break;
                case Ship.Speed.Back:
                    drive = -forward * (__instance.m_backwardForce * 0.5f * Mathf.Abs(wished));
                    break;
                case Ship.Speed.Half:
                    float rowed = RowExtra(__instance);
                    if (rowed > 0f)
                    {
                        // rowed / (1 + rowed) keeps the push below one backward force: rowed 1.2
                        // gives 0.545, and at full rudder half of that, 0.27.
                        drive = forward * (__instance.m_backwardForce * (rowed / (1f + rowed)) * (1f - SteerKeepsRowing * Mathf.Abs(wished)));
                    }
                    break;
            }
            // VelocityChange with force times dt adds a change in velocity each step, whatever the
            // ship's mass.
            if (drive.sqrMagnitude > 0f) body.AddForce(drive * fixedDeltaTime, ForceMode.VelocityChange);
        }

        // ------------------------------------------------------ sail timing --
        // Sails fill and drop SailQuick times faster, in both the sail force
        // and the cloth.

        private static bool _toldSail;

        internal static void ToldSail(string where)
        {
            // Warned only once per run, whichever of the two patches misses first.
            if (_toldSail) return;
            _toldSail = true;
            Plugin.Log.LogWarning("Ship handling could not find the game's sail timing in " + where +
                                  ", so sails there change at the game's own speed. The rest of Ship handling works.");
        }

        [HarmonyPatch]
        private static class QuickSailForce
        {
            private static MethodInfo TargetMethod()
            {
                return AccessTools.Method(typeof(Ship), "GetSailForce");
            }

            private static readonly MethodInfo Smooth =
                AccessTools.Method(typeof(ShipHandling), nameof(SailSmooth));

            /// <summary>Divides the smoothing time of the sail force's SmoothDamp by SailQuick.</summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                // Looks for the pattern 1f, another float constant, then a Vector3.SmoothDamp
                // call, and sets SailSmooth between the second constant and the call.
                for (int i = 0; i + 2 < code.Count; i++)
                {
                    if (code[i].opcode != OpCodes.Ldc_R4) continue;
                    object raw = code[i].operand;
                    if (!(raw is float) || (float)raw != 1f) continue;
                    if (code[i + 1].opcode != OpCodes.Ldc_R4) continue;
                    MethodInfo call = code[i + 2].operand as MethodInfo;
                    if (call == null || call.Name != "SmoothDamp" || call.DeclaringType != typeof(Vector3)) continue;

                    // Loads the ship and calls SailSmooth(time, ship), which leaves the shortened
                    // time where the original constant was. Only the first match is changed.
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(i + 2, new CodeInstruction(OpCodes.Call, Smooth));
                    return code;
                }
                // If the pattern is not found the method is handed back unchanged, so the sails
                // keep the game's own speed.
                ToldSail("Ship.GetSailForce");
                return code;
            }
        }

        [HarmonyPatch]
        private static class QuickSailCloth
        {
            private static MethodInfo TargetMethod()
            {
                return AccessTools.Method(typeof(Ship), "UpdateSailSize");
            }

            private static readonly MethodInfo Step =
                AccessTools.Method(typeof(ShipHandling), nameof(SailStep));

            /// <summary>
            /// Multiplies the step of the cloth's MoveTowards by SailQuick.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                for (int i = 0; i < code.Count; i++)
                {
                    MethodInfo call = code[i].operand as MethodInfo;
                    if (call == null || call.Name != "MoveTowards" || call.DeclaringType != typeof(Mathf)) continue;

                    // Loaded right before the call, so SailStep takes the MoveTowards step and the
                    // ship and leaves the longer step on the stack.
                    CodeInstruction ship = new CodeInstruction(OpCodes.Ldarg_0);
                    // Jumps to the call must land on the new first instruction.
                    ship.labels.AddRange(code[i].labels);
                    code[i].labels.Clear();
                    // Both go in before the call, and only the first Mathf.MoveTowards is changed.
                    code.Insert(i, ship);
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, Step));
                    return code;
                }
                ToldSail("Ship.UpdateSailSize");
                return code;
            }
        }
    }
}
