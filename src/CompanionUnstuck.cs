using UnityEngine;

namespace CysaRa.Content
{
    // A companion that just stops is worse than one that is beaten: the owner shouts at it and
    // it stares back. So when one has not moved for a while, it gives a short sidestep first,
    // and failing that is brought to a safe spot beside the owner.
    internal sealed class CompanionUnstuck
    {
        /// <summary>
        /// Seconds without moving more than MovedEnough before a sidestep is tried.
        /// </summary>
        private const float StillSeconds = 2.5f;
        private const float StepSeconds = 1.2f;
        /// <summary>
        /// Metres the companion must get from its anchor to count as having moved.
        /// </summary>
        private const float MovedEnough = 0.6f;
        /// <summary>
        /// Two sidesteps in a row come before the companion may be moved beside its owner.
        /// </summary>
        private const int StepsBeforeLift = 2;
        /// <summary>
        /// A companion closer than this to its owner is never lifted, only sidestepped.
        /// </summary>
        private const float OwnerFar = 6f;

        // Standing anchor: moving more than a step away counts as progress.
        private Vector3 _anchor;
        private float _anchorAt;
        private int _steps;

        // An in-progress sidestep.
        private float _stepUntil;
        /// <summary>
        /// Far in the past, so the first movement check always clears the step count.
        /// </summary>
        private float _stepStarted = -1000f;
        private Vector3 _stepDir = Vector3.forward;
        private bool _jumped;
        private bool _left;

        internal static bool On => Plugin.CompanionUnstuck != null && Plugin.CompanionUnstuck.Value;
        internal bool Stepping => Time.time < _stepUntil;

        private void Settle(Vector3 at)
        {
            _anchor = at;
            _anchorAt = Time.time;
        }

        // Returns true only when the companion was moved beside its owner.
        // When mayLift is false, it only ever sidesteps.
        internal bool Tick(Character self, Vector3 goal, bool shouldMove, Player owner, bool mayLift)
        {
            if (self == null) return false;
            Vector3 at = self.transform.position;

            // Quiet reasons: feature off, dead, asked to stay put, swinging, staggering.
            if (!On || self.IsDead() || !shouldMove || self.InAttack() || self.IsStaggering())
            {
                _steps = 0;
                _stepUntil = 0;
                Settle(at);
                return false;
            }
            // While a sidestep runs, the anchor is left alone so the step's own movement is judged
            // only after it ends.
            if (Stepping) return false;

            // Moving counts as progress; the step count clears once the last sidestep is a
            // while behind.
            if (Vector3.Distance(at, _anchor) > MovedEnough)
            {
                Settle(at);
                // 6.2 s is StepSeconds plus the still time of two tries, so movement right after a
                // sidestep keeps the count and a second failure still leads to a lift.
                if (Time.time - _stepStarted > 6.2f) _steps = 0;
                return false;
            }
            if (Time.time - _anchorAt < StillSeconds) return false;

            // Stuck: try getting off whatever it is, around the other way each time, so it will
            // not simply settle for the spot behind the beam it first chose.
            if (_steps < StepsBeforeLift)
            {
                _steps++;
                // Settle after starting the step, so the still clock restarts and the next try
                // waits another StillSeconds.
                StartStep(self, at, goal);
                Settle(at);
                return false;
            }
            // The count resets whether or not the lift happens, so a near or unliftable companion
            // goes back to sidestepping.
            _steps = 0;
            Settle(at);

            if (!mayLift || owner == null || Vector3.Distance(at, owner.transform.position) < OwnerFar)
                return false;

            if (!Companion.SafeSpotBeside(owner.transform, out Vector3 spot))
            {
                CompanionFight.Log($"{self.m_name} is stuck, but there is no safe dry spot beside {owner.GetPlayerName()} to bring it to.");
                return false;
            }
            if (!CreatureMover.Move(self, spot, Companion.FacingFrom(spot, owner.transform))) return false;
            // Anchor at the new spot so the jump itself is not read as walking away.
            Settle(spot);
            Plugin.Log.LogInfo($"{self.m_name} was stuck {Mathf.RoundToInt(Vector3.Distance(at, spot))} m away and was brought to a safe spot beside {owner.GetPlayerName()}.");
            return true;
        }

        // The control the vanilla AI would otherwise overwrite on every frame it is in charge.
        internal void Steer(Character self, BaseAI ai)
        {
            if (self == null || ai == null) return;
            // Called each frame during a sidestep; the jump fires once, 0.35 s into the step,
            // after some run-up.
            ai.MoveTowards(_stepDir, true);

            // Clearing a rail or the boat's edge from a standstill rather than over it.
            if (!_jumped && Time.time - _stepStarted > 0.35f)
            {
                _jumped = true;
                self.Jump(false);
            }
        }

        // Back and to either side, straight back, or sideways. Alternating which side comes
        // first is what keeps it from choosing the same wrong spot again.
        private void StartStep(Character self, Vector3 position, Vector3 goal)
        {
            Vector3 forwardDir = goal - position; forwardDir.y = 0f;
            // Falls back to the body's facing when the goal is on top of it, then to world forward
            // if that is vertical too.
            if (forwardDir.sqrMagnitude < 0.01f) forwardDir = self.transform.forward; forwardDir.y = 0f;
            if (forwardDir.sqrMagnitude < 0.01f) forwardDir = Vector3.forward;
            forwardDir.Normalize();

            Vector3 right = Vector3.Cross(Vector3.up, forwardDir);
            // Flipped on every step, so consecutive steps try opposite sides first.
            _left = !_left;
            Vector3 side = _left ? -right : right;

            // Order is preference: back-diagonal on this side, back-diagonal on the other side,
            // straight back, then plain sideways.
            _stepDir = Pick(position, side * 0.85f - forwardDir * 0.5f, -side * 0.85f - forwardDir * 0.5f, -forwardDir, side);
            _stepStarted = Time.time;
            _stepUntil = Time.time + StepSeconds;
            _jumped = false;
            CompanionFight.Log($"{self.m_name} has not moved for a while and steps aside to get free.");
        }

        private static Vector3 Pick(Vector3 position, params Vector3[] options)
        {
            Vector3 eye = position + Vector3.up * 0.8f;
            foreach (Vector3 raw in options)
            {
                Vector3 d = raw; d.y = 0f;
                if (d.sqrMagnitude < 0.01f) continue;
                d.Normalize();
                // A direction is rejected if something blocks within 1.5 m at chest height, or if
                // the landing point 1.5 m out is a hazard.
                if (Physics.Raycast(eye, d, 1.5f, Companion.BlockMask)) continue;
                if (CompanionSense.Hazard(position + d * 1.5f)) continue;
                return d;
            }
            // When every option is blocked, the first one is used anyway, so a step always
            // happens.
            Vector3 first = options[0]; first.y = 0f;
            return first.sqrMagnitude < 0.01f ? Vector3.forward : first.normalized;
        }
    }
}
