using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One lot of the spears — what it shows while held, how it bites by
    /// the charge, and what it looses.
    /// </summary>
    internal abstract class HlautLot
    {
        protected GameObject Held;

        internal abstract int Index { get; }
        internal abstract string Word { get; }

        internal abstract void Begin(Player player);
        internal abstract void Hold(Player player, float t);
        internal abstract void Loose(Player player, ItemDrop.ItemData item, Legend legend, float t, float gain);

        internal bool Shown => Held != null;

        /// <summary>
        /// Charge position is clamped to 0..1 and maps Floor to Share. With the defaults, t 0.5
        /// gives 0.9.
        /// </summary>
        internal float Bite(float t) => Mathf.Lerp(Floor, Share, Mathf.Clamp01(t));

        internal virtual void End()
        {
            // Also clears the reference, so Shown turns false and End can run again harmlessly.
            if (Held != null) Object.Destroy(Held);
            Held = null;
        }

        internal float Charge = 1.2f;
        internal float Floor = 0.4f;
        internal float Share = 1.4f;
        internal float Push = 60f;
        internal float Stagger = 2f;
        internal float Stamina = 14f;
        internal float Drain = 4f;
        internal Color Tone = Color.white;
    }
}
