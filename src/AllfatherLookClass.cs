/*
 * Reads colours, counts and effect names for the spear's look from a legend's parameters, and
 * hands them to OdinsGungnirLook.Forge when the item prefab is forged. The object Attach returns
 * is the state Forge expects; any other state, or none, makes Forge return an empty string without
 * touching the prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class AllfatherLookClass : PackClass
    {
        internal const string Key = "allfather_look";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            AllfatherLook d = new AllfatherLook();
            d.Gold = Tone(p, "gold", d.Gold);
            d.Eye = Tone(p, "eye", d.Eye);
            // Runes is read with bounds 1 and 8, Motes with bounds 0 and 60.
            d.Runes = Int(p, "runes", d.Runes, 1, 8);
            d.Motes = Int(p, "motes", d.Motes, 0, 60);
            // Effect and sound names are kept as given; nothing here checks that they exist.
            d.Spark = LegendDefinitions.Str(p, "spark", d.Spark);
            d.Hit = LegendDefinitions.Str(p, "hit", d.Hit);
            d.Feather = LegendDefinitions.Str(p, "feather", d.Feather);
            d.Halo = LegendDefinitions.Str(p, "halo", d.Halo);
            d.Cry = LegendDefinitions.Str(p, "cry", d.Cry);
            return d;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            AllfatherLook d = state as AllfatherLook;
            return d == null ? "" : OdinsGungnirLook.Forge(prefab, legend, d);
        }
    }

    internal sealed class AllfatherLook
    {
        internal Color Gold = new Color(1f, 0.78f, 0.32f, 1f);
        internal Color Eye = new Color(1f, 0.1f, 0.06f, 1f);
        internal int Runes = 5;
        internal int Motes = 24;
        internal string Spark = "vfx_HitSparks";
        internal string Hit = "fx_lightningweapon_hit";
        internal string Feather = "vfx_crow_death";
        internal string Halo = "fx_summon_spirit_spawn";
        internal string Cry = "sfx_crow_death";
    }
}
