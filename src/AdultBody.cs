namespace CysaRa.Content
{
    using Jotunn.Entities;
    using UnityEngine;

    // One of the adult bodies: its name, its model, the dragon type it is, and whether it is a mother.
    internal sealed class AdultBody
    {
        internal string Name;
        internal GameObject Model;

        internal PackDragonType Type;
        /// <summary>
        /// Whether it is a mother.
        /// </summary>
        internal bool Moder;
    }
}
