// The numbers behind Tame Skills: skill points, what a skill does, gains, health scaling, breeding and the packed sheet.
using System;
using System.Globalization;

namespace CysaRa.Content
{
    internal static class TameSkillsMath
    {
        internal const float Most = 100f;

        /// <summary>A skill at this value changes nothing; below it the effect is weaker, above it stronger.</summary>
        internal const float Plain = 20f;

        /// <summary>A fresh roll lands between 10 and 30, around the plain value.</summary>
        internal const float StartLeast = 10f;
        internal const float StartSpread = 20f;

        /// <summary>What a trait adds to the skill it belongs to.</summary>
        internal const float TraitBonus = 15f;

        /// <summary>How far a young one's skill may land from its parents' blend, either way.</summary>
        internal const float Spread = 5f;

        internal const float MutationChance = 0.05f;

        /// <summary>
        /// One bit per trait, in TameSkills' TraitWords order: swift, tough, tireless, mighty.
        /// </summary>
        internal static readonly int[] TraitList = { 1, 2, 4, 8 };

        /// <summary>The skill each trait raises, by trait index: swiftness, toughness, endurance, strength.</summary>
        private static readonly int[] TraitSkill = { 2, 4, 3, 1 };

        /// <summary>
        /// How much each skill moves its effect at 100, at full strength: hit points, damage dealt and carried,
        /// speed, saddle regeneration, and damage taken (which goes down).
        /// </summary>
        private static readonly float[] At100 = { 1f, 0.5f, 0.3f, 1f, 0.4f };

        private const float LeastFactor = 0.1f;

        // NaN counts as the low end.
        internal static float Clamp(float value, float min, float max)
        {
            if (float.IsNaN(value)) return min;
            return value < min ? min : value > max ? max : value;
        }

        // The whole points of a skill: 37.6 is 37.
        internal static int Points(float value)
        {
            return (int)Math.Floor(Clamp(value, 0f, Most));
        }

        internal static float Start(float roll)
        {
            return StartLeast + StartSpread * Clamp(roll, 0f, 1f);
        }

        // The skill as it counts, with the bonus of a trait that belongs to it; a trait may carry it past 100.
        internal static float Effective(float skill, int traits, int index)
        {
            float value = Clamp(skill, 0f, Most);
            for (int i = 0; i < TraitList.Length; i++)
            {
                if (TraitSkill[i] == index && (traits & TraitList[i]) != 0) value += TraitBonus;
            }
            return value;
        }

        // The multiplier a skill puts on its effect; power is the server's strength, 0 to 2, and 0 gives 1.
        internal static float Factor(int index, float effective, float power)
        {
            if (index < 0 || index >= At100.Length) return 1f;
            float step = (Clamp(effective, 0f, Most + TraitBonus) - Plain) / (Most - Plain);
            float change = At100[index] * Clamp(power, 0f, 2f) * step;
            // Toughness lowers the damage taken, so its factor falls as the skill rises.
            float factor = index == 4 ? 1f - change : 1f + change;
            return Math.Max(LeastFactor, factor);
        }

        // A factor as the change it makes: 1.12 is "+12%", 0.9 is "-10%".
        internal static string Percent(float factor)
        {
            int change = (int)Math.Round((factor - 1f) * 100f, MidpointRounding.AwayFromZero);
            return (change >= 0 ? "+" : "") + change.ToString(CultureInfo.InvariantCulture) + "%";
        }

        // A rancher nearby (0 to 1, or more when tuned up) makes every gain bigger; never past 100.
        internal static float Gain(float skill, float amount, float ranch)
        {
            float now = Clamp(skill, 0f, Most);
            if (amount <= 0f || float.IsNaN(amount)) return now;
            return Clamp(now + amount * (1f + Math.Max(0f, ranch)), 0f, Most);
        }

        // The new maximum: the base under the factor applied last, times the wanted factor, held under the ceiling when there is one.
        internal static float ScaledMax(float max, float had, float wanted, float ceiling)
        {
            if (had <= 0.01f || float.IsNaN(had)) had = 1f;
            float top = max / had * wanted;
            if (ceiling > 0f && top > ceiling) top = ceiling;
            return Math.Max(1f, top);
        }

        // The health kept across a change of maximum: the same share of it.
        internal static float KeptHealth(float health, float max, float top)
        {
            if (float.IsNaN(health) || max <= 0f || float.IsNaN(max)) return top;
            float share = Clamp(health / max, 0f, 1f);
            return Math.Max(health > 0f ? 1f : 0f, share * top);
        }

        // A sheet as text: the five skills, the traits and the generation, ';' between them.
        internal static string Pack(float[] skills, int traits, int generation)
        {
            string[] parts = new string[7];
            for (int i = 0; i < 5; i++)
            {
                float value = skills != null && i < skills.Length ? skills[i] : 0f;
                parts[i] = Clamp(value, 0f, Most).ToString("0.###", CultureInfo.InvariantCulture);
            }
            parts[5] = (traits & 15).ToString(CultureInfo.InvariantCulture);
            parts[6] = Math.Max(0, generation).ToString(CultureInfo.InvariantCulture);
            return string.Join(";", parts);
        }

        // Reads back what Pack wrote; false (and nothing trusted) for an empty or broken text or an unrolled sheet.
        internal static bool Unpack(string text, float[] skills, out int traits, out int generation)
        {
            traits = 0;
            generation = 0;
            if (string.IsNullOrEmpty(text) || skills == null || skills.Length < 5) return false;
            string[] parts = text.Split(';');
            if (parts.Length != 7) return false;
            float[] read = new float[5];
            for (int i = 0; i < 5; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out read[i])) return false;
                read[i] = Clamp(read[i], 0f, Most);
            }
            int readTraits, readGeneration;
            if (!int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out readTraits)
                || !int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out readGeneration)
                || read[0] <= 0f) return false;
            Array.Copy(read, skills, 5);
            traits = readTraits & 15;
            generation = Math.Max(0, readGeneration);
            return true;
        }

        // The mother's skill weighs share, the partner's the rest; two rolls give a nudge of up to Spread either way,
        // most often small.
        internal static float Inherit(float mine, float theirs, float share, float roll, float otherRoll)
        {
            float weight = Clamp(share, 0f, 1f);
            float blend = Clamp(mine, 0f, Most) * weight + Clamp(theirs, 0f, Most) * (1f - weight);
            float nudge = (Clamp(roll, 0f, 1f) + Clamp(otherRoll, 0f, 1f) - 1f) * Spread;
            return Clamp(blend + nudge, 1f, Most);
        }

        // A trait both parents have passes on three times in four, one that one parent has every other time;
        // with mutations on, one young in twenty gains a trait picked by the last roll.
        internal static int InheritTraits(int mine, int theirs, float[] rolls, float mutationRoll, float pickRoll, bool mutations)
        {
            int traits = 0;
            for (int i = 0; i < TraitList.Length; i++)
            {
                int bit = TraitList[i];
                int parents = ((mine & bit) != 0 ? 1 : 0) + ((theirs & bit) != 0 ? 1 : 0);
                float chance = parents == 2 ? 0.75f : parents == 1 ? 0.5f : 0f;
                float roll = rolls != null && i < rolls.Length ? rolls[i] : 1f;
                if (roll < chance) traits |= bit;
            }
            if (mutations && mutationRoll < MutationChance)
            {
                int pick = Math.Min(TraitList.Length - 1, (int)(Clamp(pickRoll, 0f, 1f) * TraitList.Length));
                traits |= TraitList[pick];
            }
            return traits & 15;
        }

        // One more than the older line.
        internal static int Generation(int mine, int theirs)
        {
            return Math.Max(0, Math.Max(mine, theirs)) + 1;
        }
    }
}
