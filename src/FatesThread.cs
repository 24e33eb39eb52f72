using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Counts hits that follow one another within a window. Once enough of
    /// them come in a row, Count reports it and the streak starts over.
    /// </summary>
    internal sealed class FatesThread
    {
        /// <summary>
        /// Hits more than Window seconds apart break the streak.
        /// </summary>
        internal float Window = 2.5f;
        /// <summary>
        /// Need is floored at 2 in Count, so one hit on its own never completes a streak.
        /// </summary>
        internal int Need = 5;
        internal float Share = 0.8f;
        internal int Extend = 1;
        internal float Radius = 3f;
        internal string Look = "fx_frozenking_chain_sparks";
        internal string Sound = "sfx_perfectblock";

        private int _streak;
        private float _last;

        internal void Forget() { _streak = 0; _last = 0f; }

        internal bool Count()
        {
            // The gap is checked against the previous hit before _last is moved. A fresh start, or
            // a Forget, counts as the first hit once Window seconds have passed since the time
            // value starts.
            if (Time.time - _last > Window) _streak = 0;
            _last = Time.time;
            _streak++;
            if (_streak < Mathf.Max(2, Need)) return false;
            // A completed streak starts from zero, so the next payoff needs a full Need hits
            // again.
            _streak = 0;
            return true;
        }

        internal string Describe(ItemDrop.ItemData item)
            => Loc.T("legend_power_nornahjol_thread", Need.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
    }
}
