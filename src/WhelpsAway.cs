using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The part of whelp growing that catches up on time the whelp spent far away.
    /// An area and its zdos go to sleep when nobody is near them, so without
    /// this a whelp left behind stays whatever age it was when you come back to it.
    /// <para>
    /// It does not simulate the days. It works out how long the whelp had been
    /// fed, and grows it for that stretch once the area wakes, with the same
    /// comfort, bond and pace, capped so no whelp skips a stage.
    /// </para>
    /// </summary>
    internal static class WhelpsAway
    {
        internal const string SeenKey = "MP_WhelpSeen";
        /// <summary>when this whelp was last somewhere we were watching it.</summary>
        internal static readonly int SeenHash = "MP_WhelpSeen".GetStableHashCode();
        /// <summary>Whether whelps grow while their area is not loaded.</summary>
        internal static Synced<bool> Enabled;
        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        internal static double LastFed;
        /// <summary>What the most recent catch up started and ended at,
        /// for telling a growth from a stall apart.</summary>
        internal static float LastBefore, LastAfter;
        static bool _failed;

        /// <summary>
        /// The stamp goes in whether or not catching up is on, so turning it on
        /// later does not hand every whelp days of "away" it was never away.
        /// </summary>
        internal static void Tick(WhelpGrowth growth, ZDO zdo, Character body, Tameable tame)
        {
            // A missing part, or wild dragon babies being off, leaves the stamp unwritten, so
            // nothing is counted for that stretch.
            if (!WildDragonBabies.On || growth == null || zdo == null || ZNet.instance == null || body == null || tame == null) return;
            // Only a living tame whelp is stamped or caught up.
            if (!body.IsTamed() || body.IsDead()) return;

            long now = ZNet.instance.GetTime().Ticks;
            long seen = zdo.GetLong(SeenHash, 0L);

            // A gap of less than 60 seconds is ordinary time between ticks, not time away.
            if (On && WhelpsAwayMath.Away(seen, now))
            {
                try { CatchUp(growth, zdo, tame, seen, now); }
                catch (Exception e)
                {
                    // Each later failure is left out of the log, and the whelp is still stamped.
                    if (!_failed)
                    {
                        _failed = true;
                        Plugin.Log.LogWarning("Whelps grow while you are away tripped up. The game carries on, and this is only logged once. " + e.Message);
                    }
                }
            }

            // Whatever was or was not caught up, the whelp is being watched now.
            if (WhelpsAwayMath.Stamp(seen, now)) zdo.Set(SeenHash, now);
        }

        static void CatchUp(WhelpGrowth growth, ZDO zdo, Tameable tame, long seen, long now)
        {
            // How much of the stretch since the last check was spent with a fed full stomach.
            double fed = WhelpsAwayMath.Fed(seen, now, zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L), tame.m_fedDuration);
            LastFed = fed;
            if (fed <= 0d) return;

            // The same pace a nearby whelp gets.
            float pace = growth.Pace();
            if (DragonRaise.On)
            {
                // The stored data is migrated before progress is read.
                DragonRaise.Migrate(zdo);
                float day = DragonRaise.DayLength;
                float progress = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
                int stage = DragonRaiseMath.StageOf(progress, day);
                float rate = DragonRaiseMath.Rate(DragonRaise.SpeedSetting, growth.ComfortNow() == 0, false, pace);
                float next = DragonRaiseMath.Grow(progress, (float)fed, rate, zdo.GetFloat(DragonRaise.BondHash, 0f), day);
                float capped = WhelpsAwayMath.OneStage(progress, next, WhelpsAwayMath.Cap(stage, DragonRaiseMath.StageTime(day), DragonRaiseMath.GrowTime(day)));
                LastBefore = progress;
                LastAfter = capped;
                // The !(>) test also stops a NaN from being written.
                if (!(capped > progress)) return;
                zdo.Set(DragonRaise.RaiseHash, capped);
                // Keep the old stored value live so an Off flip doesn't lose the days it added.
                float clock = DragonRaiseMath.OldClock(capped, WildDragonBabies.GrowTime, day);
                // The old clock value is only ever raised, never lowered.
                if (clock > zdo.GetFloat(WildDragonBabies.GrownHash, 0f)) zdo.Set(WildDragonBabies.GrownHash, clock);
            }
            else
            {
                float grown = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
                // Without the raise settings, each stage is 1800 seconds long.
                float next = WhelpsAwayMath.Quick(grown, fed, pace, 1800f, WildDragonBabies.StageOf(grown), WildDragonBabies.GrowTime);
                LastBefore = grown;
                LastAfter = next;
                if (!(next > grown)) return;
                zdo.Set(WildDragonBabies.GrownHash, next);
            }
            Plugin.Log.LogInfo("A whelp caught up on " + Mathf.RoundToInt((float)fed) + " s of growth from while its area was not loaded.");
        }
    }

    /// <summary>
    /// Just the numbers, so they can be run without a game loaded.
    /// </summary>
    internal static class WhelpsAwayMath
    {
        /// <summary>How often, in seconds, a live whelp writes the time down.</summary>
        internal const double StampEvery = 30d;
        /// <summary>How long, in seconds, the gap must be before it counts.</summary>
        internal const double AwayAfter = 60d;
        /// <summary>Never reward a whelp for more than a day at once,
        /// however long the zdo really has been asleep.</summary>
        internal const double MaxAway = 86400d;
        internal const long TicksPerSecond = TimeSpan.TicksPerSecond;

        /// Has the whelp been away long enough to count.
        internal static bool Away(long seen, long now)
        {
            // A whelp with no stamp yet, or with a clock that has gone backwards, is not away.
            return seen != 0 && now > seen && (now - seen) / (double)TicksPerSecond >= AwayAfter;
        }
        /// Should the stamp be written at this point.
        internal static bool Stamp(long seen, long now)
        {
            // A clock that goes backwards writes the stamp again, so it starts counting from the
            // new time.
            return seen == 0 || now < seen || (now - seen) / (double)TicksPerSecond >= StampEvery;
        }

        /// <summary>
        /// The seconds of a stretch, between two points on the same clock, that the
        /// whelp had a full stomach for, worked out from its last meal.
        /// </summary>
        internal static double Fed(long seen, long now, long lastMeal, float fedDuration)
        {
            if (seen == 0 || now <= seen || lastMeal == 0 || !(fedDuration > 0f)) return 0d;
            // A very long gap counts as no more than the most a whelp may be away.
            long from = Math.Max(seen, now - (long)(MaxAway * TicksPerSecond));
            long until = lastMeal + (long)(fedDuration * (double)TicksPerSecond);
            if (until <= from) return 0d;
            // Example: the whelp was last seen 600 seconds ago and was fed until 200 seconds ago,
            // so it counts 400 seconds fed.
            return (Math.Min(now, until) - from) / (double)TicksPerSecond;
        }

        /// <summary>Never through more than one stage in a catch up.</summary>
        internal static float Cap(int stage, float stageTime, float growTime)
        {
            // Without the stage length there is no cap to put on it.
            if (!(stageTime > 0f)) return growTime;
            // Stops one second before the end of the next stage, so a catch-up never goes further
            // than one stage on. Example: at stage 0 with 1800 second stages, the cap is 3599.
            return Math.Min(growTime, stageTime * (Math.Max(0, stage) + 2) - 1f);
        }

        /// Caught up but never FARTHER than the cap, and never backwards.
        internal static float OneStage(float progress, float next, float cap)
        {
            float have = float.IsNaN(progress) ? 0f : Math.Max(0f, progress);
            if (float.IsNaN(next) || next <= have) return have;
            // The cap never lowers progress that has already passed it.
            return Math.Max(have, Math.Min(next, cap));
        }

        /// <summary>
        /// The grown figure after a stretch of fed time at the given pace,
        /// capped at one stage and at the full grow time.
        /// </summary>
        internal static float Quick(float grown, double fed, float pace, float stageTime, int stage, float growTime)
        {
            if (!(fed > 0d)) return grown;
            // A pace that is not a positive number counts as 1.
            float days = (float)(fed / Math.Max(0.01, float.IsNaN(pace) || pace <= 0f ? 1d : pace));
            return OneStage(grown, Math.Min(growTime, grown + days), Cap(stage, stageTime, growTime));
        }
    }
}
