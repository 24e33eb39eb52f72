/*
 * Holds one tunable echo effect whose settings come in base and grown pairs, blended by the *Of
 * methods with a growth value that Mathf.Lerp clamps to 0..1. Forge prepares the rule: it clears
 * the trigger counters, chooses the tint, clones the thrown object when Source is set, and returns
 * a summary fragment. Describe feeds the same blended values into a localized tooltip line.
 */
using System.Globalization;
using UnityEngine;
namespace CysaRa.Content
{
    internal sealed class EchoRule
    {
        internal string Key = "", Line = "", Kind = "fan",
            Trigger = "nth_hit", Element = "", Body = "";
        internal int Every = 4;
        internal float Gap = 3f;
        internal float Share = 0.3f, GrownShare = 0.5f;
        internal int Count = 1, GrownCount = 1;
        internal float Radius = 3f, GrownRadius = 5f, Range = 20f;
        internal float Speed = 36f, Angle = 60f, Push = 30f, Stagger = 2f;
        internal float Cooldown = 1f, GrownCooldown = 0.5f;
        internal float Scale = 1f, Glow = 1.4f;
        internal float MarkShare = 0.3f, MarkRadius = 3f, Fall = 0.55f;
        internal Color Hue = Color.clear;
        internal float Leap = 6.5f, Lunge = 7f;
        internal string Source = "", Look = "", Ring = "", Hit = "", Sound = "";
        internal float Delay, Rider, Mark;
        internal bool Whole, AlsoSecondary, NeedsFoe, Mightiest;
        internal float Hold;
        internal Color Tint = Color.clear;
        internal GameObject Made;
        /// <summary>
        /// Trigger counters and ready time, zeroed by each Forge call.
        /// </summary>
        internal int Counted;
        internal float CountedAt, ReadyAt;
        internal int Fired, LastShots, LastHits;
        internal float ShareOf(float growth)
        { return Mathf.Lerp(Share, GrownShare, growth); }
        internal int CountOf(float growth)
        { return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Count, GrownCount, growth))); }
        internal float RadiusOf(float growth)
        { return Mathf.Lerp(Radius, GrownRadius, growth); }
        internal float CooldownOf(float growth)
        { return Mathf.Max(0f, Mathf.Lerp(Cooldown, GrownCooldown, growth)); }
        internal float ReachOf(float growth)
        {
            // Ranged kinds stretch Range up to 1.4 times, so Range 20 at full growth reaches 28;
            // other kinds use the blended radius.
            return Kind == "cone" || Kind == "fissure" || Kind == "sky"
                ? Range * Mathf.Lerp(1f, 1.4f, growth) : RadiusOf(growth);
        }
        internal string Forge(Legend legend)
        {
            Counted = 0; CountedAt = 0f; ReadyAt = 0f;
            // A Hue with zero alpha, including the default clear, falls back to the legend's tone.
            Tint = Hue.a > 0f ? Hue : LegendEcho.Tone(legend);
            if (!string.IsNullOrEmpty(Source))
            {
                Made = LegendKit.Clone(legend.Prefab + "_" + Key, Source,
                    Tint, Glow, 0f);
                // Made stays null and the returned fragment reports the missing source instead of
                // the rule summary.
                if (Made == null)
                    return ", but " + Key + " found no " + Source + " to throw";
            }
            return ", " + Key + " (" + Kind + " on " + Trigger.Replace('_', ' ')
                + (Trigger == "nth_hit" || Trigger == "nth_block" || Trigger == "stack"
                    ? " every " + Every.ToString(CultureInfo.InvariantCulture) : "") + ")";
        }
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            if (string.IsNullOrEmpty(Line)) return "";
            float growth = AllarixUlfhednar.Growth(item);
            float might = LegendEcho.Might(item);
            // Arguments go by position: Every, shot count, rounded damage from might, reach,
            // cooldown to one decimal, mark damage.
            return Loc.T(Line,
                Every.ToString(CultureInfo.InvariantCulture),
                CountOf(growth).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(growth)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ReachOf(growth)).ToString(CultureInfo.InvariantCulture),
                CooldownOf(growth).ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * MarkShare).ToString(CultureInfo.InvariantCulture));
        }
    }
}
