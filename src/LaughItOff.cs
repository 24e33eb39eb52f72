using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Sparkleguard set power LaughItOff: its tuning values, each blended toward its grown counterpart
    /// by the item's growth, and the text that describes it.
    /// </summary>
    internal sealed class LaughItOff : SparkleguardSetPower
    {
        // -------------------------------------------------------------------------------------- behaviour --

        /// <summary>Fraction of the wearer's maximum restored by a heal.</summary>
        internal float Heal = 0.02f;

        /// <summary>The same at full growth.</summary>
        internal float GrownHeal = 0.04f;

        /// <summary>
        /// The blends below give the grown values at growth 1 and the base values at growth 0.
        /// </summary>
        internal float Low = 0.3f;

        /// <summary>Fraction of the wearer's maximum restored by each kill.</summary>
        internal float Big = 0.12f;

        /// <summary>The same at full growth.</summary>
        internal float GrownBig = 0.25f;

        internal int Kills = 15;

        /// <summary>The same at full growth.</summary>
        internal int GrownKills = 8;

        internal int Unicorns = 3;

        /// <summary>The same at full growth.</summary>
        internal int GrownUnicorns = 6;

        internal float Damage = 40f;

        /// <summary>The same at full growth.</summary>
        internal float GrownDamage = 160f;

        internal float Width = 8f;

        /// <summary>The same at full growth.</summary>
        internal float GrownWidth = 14f;

        internal float Length = 16f;

        /// <summary>The same at full growth.</summary>
        internal float GrownLength = 24f;

        internal float Push = 80f;

        /// <summary>The same at full growth.</summary>
        internal float GrownPush = 140f;

        // ------------------------------------------------------------------------------------ appearance --

        internal string Mend = "vfx_HealthUpgrade";

        internal string Sound = "sfx_haldor_laugh";

        /// <summary>The shockwave's tint: hot pink.</summary>
        internal Color Tint = new Color(1.00f, 0.42f, 0.78f, 1f);

        internal LaughItOff()
        {
            // LaughItOff needs four pieces of the set worn.
            Pieces = 4;
        }

        internal float HealOf(float growth)
        {
            // Mathf.Lerp clamps growth to 0..1, so a growth past full never overshoots the grown
            // value. Growth 0.5 gives 0.03.
            return Mathf.Lerp(Heal, GrownHeal, growth);
        }

        internal float BigOf(float growth)
        {
            return Mathf.Lerp(Big, GrownBig, growth);
        }

        internal int KillsOf(float growth)
        {
            // Rounded after blending, then floored at 1 so the threshold never drops to zero.
            // Growth 0.5 blends 15 and 8 to 11.5, which rounds to 12.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth)));
        }

        internal int UnicornsOf(float growth)
        {
            // Rounded after blending, then floored at 1. Growth 0.5 blends 3 and 6 to 4.5, which
            // rounds to 4 because Unity rounds halves to even.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Unicorns, GrownUnicorns, growth)));
        }

        internal float DamageOf(float growth)
        {
            // Growth 0.25 gives 40 + 0.25 × 120 = 70.
            return Mathf.Lerp(Damage, GrownDamage, growth);
        }

        internal float WidthOf(float growth)
        {
            return Mathf.Lerp(Width, GrownWidth, growth);
        }

        internal float LengthOf(float growth)
        {
            return Mathf.Lerp(Length, GrownLength, growth);
        }

        internal float PushOf(float growth)
        {
            return Mathf.Lerp(Push, GrownPush, growth);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Every figure in the text is computed from this one growth value, so the tooltip
            // matches what the item does at its current level.
            var growth = AllarixUlfhednar.Growth(item);

            // Numbers are formatted with the invariant culture so the translated text shows the
            // same digits in every locale. Fractions are shown as whole percents, so a heal of
            // 0.025 appears as 2.
            return Loc.T("legend_power_melbelio_sparkleguard_laugh",
                MelbelioSparkleguard.WornOf("laugh_it_off", Set).ToString(CultureInfo.InvariantCulture),
                Pieces.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(HealOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(BigOf(growth) * 100f).ToString(CultureInfo.InvariantCulture),
                KillsOf(growth).ToString(CultureInfo.InvariantCulture));
        }
    }
}
