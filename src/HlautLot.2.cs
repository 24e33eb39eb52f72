using UnityEngine;

namespace CysaRa.Content
{
    // One lot: a draught that is begun, held and let go, with the numbers every lot starts from.
    internal abstract class HlautLot
    {
        /// <summary>
        /// The object shown while the draught is held; End destroys it.
        /// </summary>
        protected GameObject Held;

        internal abstract int Index { get; }

        // The draught's name, as it shows on the bar.
        internal abstract string Word { get; }

        internal abstract void Begin(Player player);

        internal abstract void Hold(Player player, float t);

        internal abstract void Loose(Player player, ItemDrop.ItemData item, Legend legend, float t, float gain);

        internal bool Shown => Held != null;

        /// <summary>
        /// The bite grows from Floor to Share as t goes from 0 to 1; t 0.5 gives 0.9 with the
        /// defaults.
        /// </summary>
        internal float Bite(float t) => Mathf.Lerp(Floor, Share, Mathf.Clamp01(t));

        /// <summary>
        /// Safe to call more than once; the second call finds nothing to destroy.
        /// </summary>
        internal virtual void End()
        {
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
