/*
 * Holds one companion's job bookkeeping: the bound job kind and place, the current step with its
 * target and timing, and a list of components to ignore until a given time. Begin starts a step
 * and EndStep clears it. Reset clears most of the state but keeps the job binding.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class JobState
    {
        internal JobKind Kind;
        internal Vector3 At;
        internal Component Anchor;
        internal float NextAnchorLook;
        internal int AnchorMisses;
        internal JobStep Step;
        internal Component Target;
        internal string TargetName = "";
        internal float StepStarted;
        /// <summary>
        /// float.MaxValue means no distance has been recorded in the current step, since Begin and
        /// EndStep both put it back.
        /// </summary>
        internal float Closest = float.MaxValue;
        internal float ProgressAt;
        internal string Need = "";
        internal string SavedNeed;
        internal float RestUntil;
        /// <summary>
        /// Keyed by Unity instance ID, valued by the Time.time until which that component is
        /// ignored.
        /// </summary>
        internal readonly Dictionary<int, float> Skip = new Dictionary<int, float>();
        internal readonly Dictionary<string, int> Tally = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly List<Component> Seen = new List<Component>();
        internal float NextScan;
        internal float NextFlush;
        internal ZDOID Cart = ZDOID.None;
        internal int Turn;
        internal int Mode;
        // The stop of its patrol a guard walks to or watches at; zero while it has none.
        internal Vector3 Stop;

        internal bool Bound { get { return Kind != JobKind.None; } }

        // Where a guard keeps watch: the stop of its patrol while patrols are on, else its post.
        internal Vector3 Post { get { return Kind == JobKind.Guard && CompanionPatrol.On && Stop != Vector3.zero ? Stop : At; } }

        /// <summary>
        /// Leaves Kind, At, Stop, Tally, Cart, Turn, Mode, Closest and NextFlush as they are, so
        /// the companion stays bound to its job.
        /// </summary>
        internal void Reset()
        {
            Anchor = null;
            NextAnchorLook = 0;
            AnchorMisses = 0;
            Step = JobStep.None;
            Target = null;
            TargetName = "";
            Need = "";
            SavedNeed = null;
            RestUntil = 0;
            NextScan = 0;
            Skip.Clear();
            Seen.Clear();
        }

        internal void EndStep()
        {
            Step = JobStep.None;
            Target = null;
            TargetName = "";
            Closest = float.MaxValue;
        }

        /// <summary>
        /// Stamps StepStarted and ProgressAt with the current time, and turns a null name into an
        /// empty string.
        /// </summary>
        internal void Begin(JobStep step, Component target, string name)
        {
            Step = step;
            Target = target;
            TargetName = name ?? "";
            StepStarted = Time.time;
            Closest = float.MaxValue;
            ProgressAt = Time.time;
        }

        /// <summary>
        /// A null component counts as skipped. An entry whose time has passed is removed when
        /// looked up, so expiry is lazy. For example, Rest(c, 30) at time 100 skips c until 130.
        /// </summary>
        internal bool Skipped(Component c)
        {
            if (c == null) return true;
            float until;
            if (Skip.TryGetValue(c.GetInstanceID(), out until))
            {
                if (Time.time < until) return true;
                Skip.Remove(c.GetInstanceID());
            }
            return false;
        }

        internal void Rest(Component c, float seconds)
        {
            if (c == null) return;
            // Once more than 256 entries build up, the map goes to CompanionBuild.DropExpired
            // before the new entry is written.
            if (Skip.Count > 256) CompanionBuild.DropExpired(Skip);
            Skip[c.GetInstanceID()] = Time.time + seconds;
        }
    }
}
