using System;

namespace CysaRa.Content;

// The pure arithmetic behind the whelp, free of Unity.
// Nominal: 3 game days per stage, and each stage holds its own start scale.
internal static class DragonRaiseMath
{
    internal const int Hatchling = 0;
    internal const int Whelp = 1;
    internal const int Juvenile = 2;
    internal const int Young = 3;
    internal const int Grown = 4;

    internal const float DayLength = 1800f;

    internal const float StageDays = 3f;

    // The clamp of the speed setting.
    internal const float SpeedMin = 0.1f;
    internal const float SpeedMax = 5f;

    // Growth pace while she is uncomfortable.
    internal const float OffPace = 0.5f;

    // Growth pace on a day she was petted.
    internal const float PetPace = 1.25f;

    // Starved: a tenth of a stage, lost.
    internal const float HungryLoss = 0.1f;

    // Bond bounds, gates and gains.
    internal const float BondMax = 100f;
    internal const float BondToGrow = 50f;
    internal const float BondToFly = 75f;
    internal const float BondMeal = 2f;
    internal const float BondPet = 5f;
    internal const float BondHungryPerDay = 10f;

    // Flight ceiling from no skill to full skill.
    internal const float CeilingLow = 20f;
    internal const float CeilingHigh = 80f;

    // Flight hours worth one full skill.
    internal const float FlightMastery = 5f;

    // Speed factor at no skill.
    internal const float SpeedLow = 0.6f;

    // Rider weight limit: 120 for young, 220 grown, times 1 + 0.5 skill.
    internal const float RiderYoung = 120f;
    internal const float RiderGrown = 220f;
    internal const float RiderSkill = 0.5f;

    // Glide: above this speed, sinking at this fraction.
    internal const float GlideFrom = 3f;
    internal const float GlideSink = 0.25f;

    // How far from the world's centre she may go.
    internal const float Edge = 9900f;

    // Comfort answers.
    internal const int Fine = 0;
    internal const int TooCold = 1;
    internal const int TooWet = 2;
    internal const int TooWarm = 3;
    internal const int WantsHeat = 4;

    /// <summary>
    /// One start scale per stage, Hatchling to Grown; GrowTime and the clamps rely on there being
    /// exactly Grown + 1 entries.
    /// </summary>
    internal static readonly float[] Scales = { 0.15f, 0.3f, 0.5f, 0.7f, 0.9f };

    internal static readonly string[] StageKeys =
    {
        "dragonraise_stage_hatchling", "dragonraise_stage_whelp", "dragonraise_stage_juvenile", "dragonraise_stage_young", "dragonraise_stage_grown"
    };

    // Indexed by the comfort value above.
    internal static readonly string[] ComfortKeys = { "", "dragonraise_cold", "dragonraise_wet", "dragonraise_warm", "dragonraise_heat" };

    internal static float Day(float dayLength)
    {
        // Zero, negative, NaN or infinite day lengths fall back to 1800 s, keeping every division
        // by the day finite.
        return dayLength > 1f && !float.IsNaN(dayLength) && !float.IsInfinity(dayLength) ? dayLength : DayLength;
    }

    internal static float StageTime(float dayLength)
    {
        return StageDays * Day(dayLength);
    }

    internal static float GrowTime(float dayLength)
    {
        // Four stage spans, Hatchling to Grown: with 1800 s days that is 3 × 1800 × 4 = 21600 s.
        return StageTime(dayLength) * (Scales.Length - 1);
    }

    internal static int StageOf(float progress, float dayLength)
    {
        // Written as a negation so NaN also reads as Hatchling.
        if (!(progress > 0f))
        {
            return Hatchling;
        }

        // The small epsilon lets a value landing exactly on a stage start, after float rounding,
        // count as that stage.
        int stage = (int)Math.Floor(progress / StageTime(dayLength) + 0.0001f);
        return Math.Max(Hatchling, Math.Min(Grown, stage));
    }

    internal static float ScaleOf(int stage)
    {
        return Scales[Math.Max(0, Math.Min(Scales.Length - 1, stage))];
    }

    // The stage's scale, stretched toward the adult's size by the square of her progress.
    internal static float RaisedScale(int stage, float adultSize)
    {
        float t = Math.Max(0f, Math.Min(1f, stage / (float)Grown));
        float grown = ScaleOf(Grown);
        // Never below 1, so a small adult never shrinks the grown whelp below her stage scale.
        float cap = Math.Max(1f, adultSize / grown);
        // With adult size 1.8, cap = 2; Young (t = 0.75) gives 0.7 × (1 + 0.5625) ≈ 1.09, Grown
        // gives 0.9 × 2 = 1.8.
        return ScaleOf(stage) * (1f + (cap - 1f) * t * t);
    }

    internal static float StageStart(int stage, float dayLength)
    {
        return StageTime(dayLength) * Math.Max(Hatchling, Math.Min(Grown, stage));
    }

    // Time to the next stage's start, 0 for a grown one.
    internal static float Left(float progress, float dayLength)
    {
        int stage = StageOf(progress, dayLength);
        if (stage >= Grown)
        {
            return 0f;
        }

        return Math.Max(0f, StageStart(stage + 1, dayLength) - Math.Max(0f, progress));
    }

    internal static float Speed(float setting)
    {
        return float.IsNaN(setting) || float.IsInfinity(setting) ? 1f : Math.Max(SpeedMin, Math.Min(SpeedMax, setting));
    }

    internal static float Rate(float speed, bool comfortable, bool petToday, float pace)
    {
        // Pace at or below zero, or NaN, counts as 1; otherwise the rate is divided by it, floored
        // at 0.01.
        return Speed(speed) * (comfortable ? 1f : OffPace) * (petToday ? PetPace : 1f) / Math.Max(0.01f, float.IsNaN(pace) || pace <= 0f ? 1f : pace);
    }

    // Without enough bond, growth holds her just short of the juvenile stage.
    internal static bool Held(float progress, float bond, float dayLength)
    {
        return bond < BondToGrow && progress < StageStart(Juvenile, dayLength);
    }

    // The accumulator: seconds times rate, capped at full growth and never letting progress fall.
    internal static float Grow(float progress, float seconds, float rate, float bond, float dayLength)
    {
        float p = Math.Max(0f, float.IsNaN(progress) ? 0f : progress);
        if (!(seconds > 0f) || !(rate > 0f))
        {
            return p;
        }

        // Capped at full growth, so extra time past Grown is not stored.
        float next = Math.Min(GrowTime(dayLength), p + seconds * rate);
        if (Held(p, bond, dayLength))
        {
            // One second before the juvenile start, so StageOf still reads Juvenile minus one.
            next = Math.Min(next, StageStart(Juvenile, dayLength) - 1f);
        }

        // Grow never lowers progress; only Starve takes it back.
        return Math.Max(p, next);
    }

    // Starving costs part of a stage, clamped to the start of the stage she stands in.
    internal static float Starve(float progress, float dayLength)
    {
        int stage = StageOf(progress, dayLength);
        if (stage >= Grown)
        {
            return progress;
        }

        // With 1800 s days, one starve takes 540 s but never drops below the current stage's
        // start, so she never loses a stage.
        return Math.Max(StageStart(stage, dayLength), progress - HungryLoss * StageTime(dayLength));
    }

    internal static float Bond(float bond)
    {
        return float.IsNaN(bond) ? 0f : Math.Max(0f, Math.Min(BondMax, bond));
    }

    internal static float Fed(float bond)
    {
        return Bond(bond + BondMeal);
    }

    internal static float Petted(float bond)
    {
        return Bond(bond + BondPet);
    }

    internal static float Hunger(float bond, float seconds, float dayLength)
    {
        // Bond falls 10 per full day hungry, e.g. half a day costs 5.
        return seconds > 0f ? Bond(bond - BondHungryPerDay * seconds / Day(dayLength)) : Bond(bond);
    }

    internal static int PetMark(int day)
    {
        // Stored as day + 1 so the default mark 0 never equals day zero's mark, and a fresh whelp
        // can be petted on day zero.
        return day + 1;
    }

    internal static bool PetDue(int mark, int day)
    {
        return mark != PetMark(day);
    }

    internal static bool PetToday(int mark, int day)
    {
        return mark == PetMark(day);
    }

    internal static bool SaddleOk(int stage, float bond)
    {
        return stage >= Young && bond >= BondToGrow;
    }

    internal static bool MayGlide(int stage, float bond)
    {
        return stage >= Young && bond >= BondToFly;
    }

    internal static bool MayClimb(int stage, float bond)
    {
        return stage >= Grown && bond >= BondToFly;
    }

    internal static float Skill(float hours)
    {
        return float.IsNaN(hours) || hours <= 0f ? 0f : Math.Min(1f, hours / FlightMastery);
    }

    internal static float Ceiling(float hours)
    {
        return CeilingLow + (CeilingHigh - CeilingLow) * Skill(hours);
    }

    internal static float SpeedFactor(float hours)
    {
        return SpeedLow + (1f - SpeedLow) * Skill(hours);
    }

    internal static float RiderLimit(int stage, float hours)
    {
        return (stage >= Grown ? RiderGrown : RiderYoung) * (1f + RiderSkill * Skill(hours));
    }

    internal static bool Light(float weight, int stage, float hours)
    {
        // Negated so a NaN weight counts as light.
        return !(weight > RiderLimit(stage, hours));
    }

    // The kind decides what she minds: Forest and Plains mind cold and rain without a roof,
    // Swamp minds only cold, Frost minds heat, Dusk minds freezing, and Ash wants heat.
    internal static int Comfort(string kind, bool cold, bool freezing, bool wet, bool heat, bool roof, bool hotLand)
    {
        // A heat source cancels cold for every kind that minds cold.
        bool chilly = (cold || freezing) && !heat;
        bool rainy = wet && !roof;

        switch (kind)
        {
            case "Forest":
            case "Plains":
                return chilly ? TooCold : rainy ? TooWet : Fine;
            case "Swamp":
                return chilly ? TooCold : Fine;
            case "Frost":
                return heat || hotLand ? TooWarm : Fine;
            case "Dusk":
                return freezing && !heat ? TooCold : Fine;
            case "Ash":
                return heat || hotLand ? Fine : WantsHeat;
            default:
                return Fine;
        }
    }

    // The comfort message's key, "" when there is nothing to say.
    internal static string ComfortKey(int why)
    {
        // Zero, negative or unknown values give no message.
        return why <= 0 || why >= ComfortKeys.Length ? "" : ComfortKeys[why];
    }

    internal static string StageKey(int stage)
    {
        return StageKeys[Math.Max(0, Math.Min(StageKeys.Length - 1, stage))];
    }

    // The old growth value as a share of the old grow time, carried onto the new grow time.
    internal static float Migrate(float oldGrown, float oldGrowTime, float dayLength)
    {
        // Progress carries over as a share, capped at 1: half the old time becomes half the new
        // GrowTime.
        return oldGrown > 0f && oldGrowTime > 0f ? Math.Min(1f, oldGrown / oldGrowTime) * GrowTime(dayLength) : 0f;
    }

    // The bond a migrated whelp starts at, read off the stage she now holds.
    internal static float MigratedBond(int stage)
    {
        if (stage >= Grown)
        {
            return BondToFly;
        }

        return stage >= Juvenile ? BondToGrow : 0f;
    }

    internal static float OldClock(float progress, float oldGrowTime, float dayLength)
    {
        // The inverse of Migrate, mapping the raised clock back onto the old grow time.
        return progress > 0f ? Math.Min(1f, progress / GrowTime(dayLength)) * oldGrowTime : 0f;
    }

    // Whether a point is beyond the edge, and the horizontal direction back inward.
    internal static bool Outside(float x, float z, float edge)
    {
        return x * x + z * z > edge * edge;
    }

    internal static bool Inward(float x, float z, out float ix, out float iz)
    {
        float len = (float)Math.Sqrt(x * x + z * z);
        // At the centre there is no inward direction, so both parts stay zero and the caller gets
        // false.
        if (len < 0.001f)
        {
            ix = 0f;
            iz = 0f;
            return false;
        }

        ix = -x / len;
        iz = -z / len;
        return true;
    }
}
