using System.Collections.Generic;

namespace CysaRa.Content
{
    // The base of every legendary power. A subclass names itself, attaches its
    // state to a legend, and may describe, gate, forget and forge.
    internal abstract class LegendPowerClass
    {
        /// <summary>
        /// Used to tell the powers apart.
        /// </summary>
        internal abstract string Name { get; }

        // Builds the power's state from its parameters, adding to problems what is wrong.
        internal abstract object Attach(Legend legend, Dictionary<string, object> parameters, List<string> problems);

        // Tooltip text for the power.
        internal virtual string Describe(ItemDrop.ItemData item, Legend legend, object state) => "";

        /// <summary>
        /// True when the power gates its legend; off unless a subclass says so.
        /// </summary>
        internal virtual bool Gates(Legend legend, object state) => false;

        // Frees what the power holds once it is gone.
        internal virtual void Forget(Legend legend, object state) { }

        /// <summary>
        /// Changes the item prefab and shared data for the power; the empty default leaves them as
        /// they are.
        /// </summary>
        internal virtual string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) => "";

        /// <summary>
        /// Puts the power's looks on the item prefab once the legend is dressed (at once, or when first seen);
        /// the empty default adds nothing.
        /// </summary>
        internal virtual string Dress(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) => "";

        /// <summary>
        /// True when the power's looks may wait until the piece is first seen; a power whose looks must be on at once says false.
        /// </summary>
        internal virtual bool Waits(Legend legend, object state) => true;
    }
}
