using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How a mod gives a companion a job to do. Job boards register as sources, are asked
    /// for work for a free body, and hear back when a job is finished or a companion goes idle.
    /// </summary>
    internal static class CompanionDuty
    {
        /// <summary>Raised when a companion's job ends, with how it ended.</summary>
        internal static event Action<CompanionBehaviour, ICompanionDuty, DutyStatus> Finished;

        /// <summary>Raised when a companion stops working, with a reason key and an argument.</summary>
        internal static event Action<CompanionBehaviour, string, string> WentIdle;

        /// <summary>Reason keys for an idle companion.</summary>
        internal const string WhyFight = "fight";
        internal const string WhyNight = "night";
        internal const string WhyOrder = "order";
        internal const string WhyStuck = "stuck";
        internal const string WhyGone = "gone";

        /// <summary>Asked this many seconds after the last answer — once, not once a frame.</summary>
        internal const float AskSeconds = 3f;

        /// <summary>A body that has not arrived after this long is taken for stuck.</summary>
        internal const float WalkGiveUpSeconds = 20f;

        /// <summary>Who is asking — one entry per mod that has jobs for companions.</summary>
        internal static int SourceCount { get { return Sources.Count; } }

        internal static void Add(ICompanionDutySource source)
        {
            // A null source or one already on the list is ignored, so each source is asked only
            // once per round.
            if (source != null && !Sources.Contains(source))
            {
                Sources.Add(source);
            }
        }

        internal static void Remove(ICompanionDutySource source)
        {
            Sources.Remove(source);
        }

        /// <summary>The first source that has work wanted for this body's role.</summary>
        internal static ICompanionDuty Ask(CompanionBehaviour worker)
        {
            if (worker == null || Sources.Count == 0) return null;
            // Sources are asked in the order they were added; the first matching offer wins, and
            // later sources are not asked.
            for (int i = 0; i < Sources.Count; i++)
            {
                ICompanionDuty duty;
                // A source that throws is logged and skipped, so one failing mod cannot stop the
                // others from being asked.
                try { duty = Sources[i].Offer(worker); }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("A job board could not hand out work and was skipped: " + error.Message);
                    continue;
                }
                // An offer no longer wanted, or meant for another role, is passed over and the
                // next source is asked.
                if (duty != null && duty.Wanted && duty.Role == worker.WorkRole)
                {
                    return duty;
                }
            }
            return null;
        }

        internal static void Report(CompanionBehaviour worker, ICompanionDuty duty, DutyStatus status)
        {
            // All handlers run inside one try, so the first one that throws stops the rest from
            // hearing the news.
            try { Finished?.Invoke(worker, duty, status); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("A job board did not take the news of a finished job well: " + error.Message);
            }
        }

        internal static void Idle(CompanionBehaviour worker, string key, string arg)
        {
            // Returns early when nobody listens; the try below otherwise behaves like the one in
            // Report.
            if (WentIdle == null) return;
            try { WentIdle.Invoke(worker, key, arg); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("A job board did not take the news of an idle companion well: " + error.Message);
            }
        }

        /// <summary>Free companions of a role, optionally of one owner and within a radius
        /// of a point, nearest home first.</summary>
        internal static System.Collections.Generic.List<CompanionBehaviour> Free(
            Role role, Vector3 at, float radius, long ownerId)
        {
            var out_ = new System.Collections.Generic.List<CompanionBehaviour>();
            foreach (var who in CompanionBehaviour.All)
            {
                if (who == null || !who.FreeForDuty || who.WorkRole != role)
                {
                    continue;
                }
                // An owner ID of zero means any owner; a radius of zero or less means no distance
                // limit.
                if (ownerId != 0 && who.OwnerId != ownerId) continue;
                // Distance is measured flat on the ground, from the companion's home spot rather
                // than its current position.
                if (radius > 0f && Utils.DistanceXZ(who.HomeSpot, at) > radius) continue;
                out_.Add(who);
            }
            // Sorted by the same flat distance from home, nearest first, so callers can take from
            // the front.
            out_.Sort(delegate (CompanionBehaviour a, CompanionBehaviour b)
            {
                return Utils.DistanceXZ(a.HomeSpot, at).CompareTo(
                    Utils.DistanceXZ(b.HomeSpot, at));
            });
            return out_;
        }

        /// <summary>
        /// Order of addition decides who is asked first in Ask.
        /// </summary>
        private static readonly System.Collections.Generic.List<ICompanionDutySource> Sources =
            new System.Collections.Generic.List<ICompanionDutySource>();
    }
}
