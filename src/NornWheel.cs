using UnityEngine;
using CysaRa.Content;
using static CysaRa.Content.Nornahjol;

namespace CysaRa.Content
{
    /// <summary>
    /// Settings for the norn wheel: how long a spin takes, its stamina cost,
    /// the rest after it, and the effects and sounds of the spin, its landing
    /// and a boon.
    /// </summary>
    internal sealed class NornWheel
    {
        internal string Describe() => Loc.T("legend_power_nornahjol_wheel");

        /// <summary>
        /// Spin is the length of a spin in seconds, Stamina is its cost, and Rest is the pause
        /// after it.
        /// </summary>
        internal float Spin = 1.6f;
        internal float Stamina = 16f;
        internal float Rest = 1.2f;

        // Effects of the spin and its landing.
        internal string Charge = "fx_DvergerMage_Support_start";
        /// <summary>
        /// Land, Boon and the three sounds are played on landing, on a boon, and during the spin
        /// itself.
        /// </summary>
        internal string Land = "fx_GP_Activation";
        /// <summary>The effect of a boon.</summary>
        internal string Boon = "vfx_coin_pile_destroyed";
        internal string SpinSound = "sfx_dverger_ball_start";
        internal string LandSound = "sfx_perfectblock";
        internal string BoonSound = "sfx_coins_pile_placed";
    }
}
