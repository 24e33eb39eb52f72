/*
 * Drives a dragon body's child Animator as if it were flying, writing only to parameters its
 * controller declares. Awake finds the animator, sets it to keep animating off-screen with no
 * events or root motion, records every parameter hash, and starts it flying. Fly and Play check
 * that record before each write, so a controller lacking a parameter or trigger is just skipped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads the body's parameter names out of its own animator and drives it from the C# component.
    /// </summary>
    internal sealed class DragonLookBody : MonoBehaviour
    {
        internal Animator Moves;
        internal float Length;

        /// <summary>
        /// Filled once in Awake; stays empty when no animator is found.
        /// </summary>
        private readonly HashSet<int> _has = new HashSet<int>();

        private static readonly int Flying = ZSyncAnimation.GetHash("flying");
        private static readonly int Ground = ZSyncAnimation.GetHash("onGround");
        private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int Turn = ZSyncAnimation.GetHash("turn_speed");

        private void Awake()
        {
            Moves = GetComponentInChildren<Animator>(true);
            if (Moves == null) return;
            Moves.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Moves.fireEvents = false;
            Moves.applyRootMotion = false;
            foreach (AnimatorControllerParameter one in Moves.parameters) _has.Add(one.nameHash);
            // Starts in flight at forward speed 1 with no turn.
            Fly(1f, 0f);
        }

        // Flying, with the given speed and turn; only parameters the animator declares are set.
        internal void Fly(float speed, float turn)
        {
            if (Moves == null || !Moves.isActiveAndEnabled) return;
            if (_has.Contains(Flying)) Moves.SetBool(Flying, true);
            if (_has.Contains(Ground)) Moves.SetBool(Ground, false);
            if (_has.Contains(Forward)) Moves.SetFloat(Forward, speed);
            if (_has.Contains(Turn)) Moves.SetFloat(Turn, turn);
        }

        internal void Play(string trigger)
        {
            if (Moves == null || string.IsNullOrEmpty(trigger) || !Moves.isActiveAndEnabled) return;
            // Hashed the same way as the fixed parameters above, so an undeclared trigger name is
            // ignored.
            int hash = ZSyncAnimation.GetHash(trigger);
            if (_has.Contains(hash)) Moves.SetTrigger(hash);
        }
    }
}
