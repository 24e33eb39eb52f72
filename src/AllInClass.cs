/*
 * Turns a pack's parameter dictionary into a configured AllIn and returns it as the state object
 * that later Forge and Describe calls receive. Attach starts each setting from the AllIn's own
 * field value, so a key the pack leaves out keeps that default. Forge and Describe only forward to
 * the state.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class AllInClass : PackClass
    {
        internal const string Key = "all_in";

        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            var s = new AllIn();
            s.Bonus = Num(p, "bonus", s.Bonus, 0f, 2f);
            // The lower bound passed here is Bonus as just read, so the grown bonus can't sit
            // under the base one. The same holds for the burst share and radius pairs below, and
            // it works only while the base value is read first.
            s.GrownBonus = Num(p, "grown_bonus", s.GrownBonus, s.Bonus, 3f);
            s.Risk = Num(p, "risk", s.Risk, 0f, 2f);
            s.Lasts = Num(p, "lasts", s.Lasts, 0.3f, 4f);
            s.Stamina = Num(p, "stamina", s.Stamina, 0f, 80f);
            s.Cooldown = Num(p, "cooldown", s.Cooldown, 0f, 30f);
            s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
            s.Look = LegendDefinitions.Str(p, "look", s.Look);
            s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
            s.Hit = LegendDefinitions.Str(p, "hit", s.Hit);
            s.HitSound = LegendDefinitions.Str(p, "hit_sound", s.HitSound);
            s.Tone = Tone(p, "tint", s.Tone);
            s.BurstShare = Num(p, "burst_share", s.BurstShare, 0f, 2f);
            s.GrownBurstShare = Num(p, "grown_burst_share", s.GrownBurstShare, s.BurstShare, 3f);
            s.BurstRadius = Num(p, "burst_radius", s.BurstRadius, 0f, 10f);
            s.GrownBurstRadius = Num(p, "grown_burst_radius", s.GrownBurstRadius, s.BurstRadius, 14f);
            s.BurstMost = Int(p, "burst_most", s.BurstMost, 0, 16);
            s.Burst = LegendDefinitions.Str(p, "burst", s.Burst);
            s.Crackle = LegendDefinitions.Str(p, "crackle", s.Crackle);
            return s;
        }

        internal override void Forget(Legend legend, object state) => WeltetiaWayfinder.Forget();

        /// <summary>
        /// Any state that isn't an AllIn, null included, yields an empty string instead of
        /// throwing.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
            => state is AllIn s ? s.Forge() : "";

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
            => state is AllIn s ? s.Describe(item) : "";
    }
}
