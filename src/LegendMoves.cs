using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One moveset a legendary can switch to: the grip it borrows its attacks
    /// from, what its heavy attack is, and how its costs, shots, damage, force,
    /// block and look differ from the legendary's own.
    /// </summary>
    internal sealed class LegendMoves
    {
        // The heavy attack is the grip's own secondary.
        internal const string FromGrip = "grip";

        // The heavy attack is a copy of the swing.
        internal const string FromSwing = "swing";

        // There is no heavy attack.
        internal const string NoHeavy = "none";

        /// <summary>
        /// A stamina of 0 or less keeps the borrowed attack's own cost; the same for HeavyStamina.
        /// </summary>
        internal float Stamina;
        internal float HeavyStamina;
        internal GameObject Shot;
        internal GameObject HeavyShot;
        internal bool Free;
        internal HitData.DamageType Element;
        internal string Grip = "";
        /// <summary>
        /// Multipliers on the legendary's own damage, force and block; damage is held within 0.05
        /// to 10, force and block within 0 to 10.
        /// </summary>
        internal float Bite = 1f;
        internal float Force = 1f;
        internal float Block = 1f;
        internal string Heavy = FromGrip;
        internal string Model = "";
    }
}
