using System;
using UnityEngine;

namespace CysaRa.Content
{
    // One thing the ring can do, with its cost and the callbacks that carry it out.
    internal sealed class LanternPower
    {
        internal string Id;
        /// <summary>
        /// Cost, Rest, Charged and Lasting are only stored here; how they are used lies with the
        /// callers.
        /// </summary>
        internal float Cost;
        internal float Rest;
        internal Func<Player, bool> Cast;
        internal Func<Player, float, bool> Hold;
        internal Action<Player> Release;
        internal bool Charged;
        internal bool Lasting;

        /// <summary>
        /// The display name is looked up from Id each time it is read, so it follows the current
        /// language.
        /// </summary>
        internal string Name { get { return Loc.T("lantern_ring_power_" + Id); } }
    }
}
