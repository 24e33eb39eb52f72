using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Legend power that puts a twin-knife skin on the Skoll and Hati grips.</summary>
    internal sealed class MoonPairClass : LegendPowerClass
    {
        internal const string Key = "moon_pair";

        internal override string Name => Key;

        /// <summary>
        /// The returned object is the state that Forge later receives, and a null return together
        /// with the added problem keeps the power off.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A power for twin knives does nothing on armour, so it is rejected there.
            if (legend.Worn)
            {
                problems.Add("legend " + legend.Id + " moon_pair is a power for twin knives, so it is left off armour");
                return null;
            }
            // A missing "skin" entry gives an empty name, and Wear then puts nothing on the grips.
            return new MoonPair { Skin = LegendDefinitions.Str(p, "skin", "") };
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            MoonPair pair = state as MoonPair;
            if (pair == null || (UnityEngine.Object)prefab == null)
            {
                return "";
            }
            int worn = MoonPair.Wear(prefab, legend, pair.Skin);
            // An empty string comes back when nothing was worn, and otherwise a clause starting
            // with a comma is returned.
            return worn > 0 ? ", " + worn + " dagger(s) of " + pair.Skin + " on the Skoll and Hati grips" : "";
        }
    }
}
