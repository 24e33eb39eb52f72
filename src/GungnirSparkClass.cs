/*
 * Turns a gungnir_spark entry's parameters into a GungnirSpark, which Attach returns as state for
 * Forge and Describe to cast back and delegate to. Each number runs through the shared Clamp or
 * Count, with the fresh object's value as the fallback. The spear, flash, sound and spark strings
 * pass through with no range.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Reads a gungnir_spark entry into a GungnirSpark, each value held to its range.
    internal sealed class GungnirSparkClass : StormgrinderClass
    {
        internal const string Key = "gungnir_spark";

        internal override string Name
        {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            GungnirSpark spark = new GungnirSpark();
            spark.Spear = LegendDefinitions.Str(p, "spear", spark.Spear);
            spark.Share = Clamp(p, "share", spark.Share, 0f, 3f);
            spark.Speed = Clamp(p, "speed", spark.Speed, 5f, 120f);
            // Range runs from 2 to 80, so a range of 100 is cut to 80 and a range of 1 is raised
            // to 2.
            spark.Range = Clamp(p, "range", spark.Range, 2f, 80f);
            spark.Scale = Clamp(p, "scale", spark.Scale, 0.1f, 3f);
            spark.Push = Clamp(p, "push", spark.Push, 0f, 500f);
            spark.Cooldown = Clamp(p, "cooldown", spark.Cooldown, 0f, 30f);
            spark.Delay = Clamp(p, "delay", spark.Delay, 0f, 2f);
            spark.Flash = LegendDefinitions.Str(p, "flash", spark.Flash);
            spark.Sound = LegendDefinitions.Str(p, "sound", spark.Sound);
            // Forks is an integer count from 0 to 10, so 12 forks become 10; fork range and fork
            // share are clamped separately as floats.
            spark.Forks = Count(p, "forks", spark.Forks, 0, 10);
            spark.ForkRange = Clamp(p, "fork_range", spark.ForkRange, 1f, 30f);
            spark.ForkShare = Clamp(p, "fork_share", spark.ForkShare, 0f, 3f);
            spark.Spark = LegendDefinitions.Str(p, "spark", spark.Spark);
            return spark;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            GungnirSpark spark = state as GungnirSpark;
            // Any state that is not a GungnirSpark, including null, gives an empty string.
            if (spark == null) return "";
            return spark.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            GungnirSpark spark = state as GungnirSpark;
            if (spark == null) return "";
            return spark.Describe(item, legend);
        }
    }
}
