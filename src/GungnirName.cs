/*
 * Reads the name_in_lights block of a pack into a GungnirName, starting from its defaults, and
 * rejects the whole block if any character of Text or Second is one FireLetters cannot draw.
 * GungnirName holds those settings and formats the power's text around its cooldown.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads a pack's settings for the name written in lights, and turns away any letter the light
    /// cannot write.
    /// </summary>
    internal sealed class GungnirNameClass : PackClass
    {
        internal const string Key = "name_in_lights";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // When Shipped returns false, null is returned before any setting is read.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }

            GungnirName name = new GungnirName();
            name.Text = LegendDefinitions.Str(p, "text", name.Text);
            name.Second = LegendDefinitions.Str(p, "second", name.Second);
            // Each number goes through Num with the current default as fallback and a lower and
            // upper bound, e.g. scale 0.05 to 1 and cooldown 1 to 600.
            name.Scale = Num(p, "scale", name.Scale, 0.05f, 1f);
            name.Lasts = Num(p, "lasts", name.Lasts, 1f, 20f);
            name.Cooldown = Num(p, "cooldown", name.Cooldown, 1f, 600f);
            name.Hold = Num(p, "hold", name.Hold, 0.2f, 5f);
            name.Ahead = Num(p, "ahead", name.Ahead, 1f, 20f);
            name.Lift = Num(p, "lift", name.Lift, 0f, 10f);
            name.Radius = Num(p, "radius", name.Radius, 2f, 40f);
            name.Witness = Num(p, "witness", name.Witness, 1f, 300f);
            name.Speed = Num(p, "speed", name.Speed, 0f, 0.5f);
            name.Damage = Num(p, "damage", name.Damage, 0f, 0.5f);
            name.Push = Num(p, "push", name.Push, 0f, 300f);
            name.Look = LegendDefinitions.Str(p, "look", name.Look);
            name.Sound = LegendDefinitions.Str(p, "sound", name.Sound);
            name.Tint = Tone(p, "tint", name.Tint);
            name.Rim = Tone(p, "rim", name.Rim);
            name.Key = LegendDefinitions.Str(p, "key", name.Key);
            name.Bless = LegendDefinitions.Bool(p, "bless", name.Bless);
            name.Say = LegendDefinitions.Str(p, "say", name.Say);

            // Both lines are checked together; the first unknown character adds one problem naming
            // it and returns null, so a single bad letter drops the whole name.
            string letters = name.Text + name.Second;
            for (int i = 0; i < letters.Length; i++)
            {
                char letter = letters[i];
                if (!FireLetters.Knows(letter))
                {
                    problems.Add("legend " + legend.Id + " name_in_lights has a letter the light cannot write ("
                        + letter + ")");
                    return null;
                }
            }

            return name;
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Adds nothing to the item's description.
            return "";
        }
    }

    /// <summary>The settings of the name written in lights.</summary>
    internal sealed class GungnirName
    {
        /// <summary>
        /// Defaults kept for any setting the pack leaves unchanged; colours are RGBA from 0 to 1.
        /// </summary>
        internal string Text = "ODIN THE RED";
        internal string Second = "CYSARA";
        internal float Scale = 0.2f;
        internal float Lasts = 7f;
        internal float Cooldown = 25f;
        internal float Hold = 0.8f;
        internal float Ahead = 6f;
        internal float Lift = 3.2f;
        internal float Radius = 15f;
        internal float Witness = 30f;
        internal float Speed = 0.1f;
        internal float Damage = 0.1f;
        internal float Push = 90f;
        internal string Look = "fx_Lightning";
        internal string Sound = "sfx_lightning_hit";
        internal Color Tint = new Color(1f, 0.8f, 0.3f, 1f);
        internal Color Rim = new Color(1f, 0.12f, 0.06f, 1f);
        internal string Key = "gungnir";
        internal bool Bless = true;
        internal string Say = "legend_odins_gungnir_name";

        internal string Describe()
        {
            // The cooldown is rounded and written with invariant digits, e.g. 24.6 gives "25", and
            // passed as the only argument to the localized text.
            return Loc.T("legend_power_odins_gungnir_name",
                new object[] { Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture) });
        }
    }
}
