/*
 * Holds the Ravens' step tunables and derives each use's values from the item. Forge resolves the
 * effect prefabs by name and returns a summary that marks any missing one. The *Of methods scale
 * base values by growth and by quality rank, and Describe feeds them into the localized tooltip.
 */
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Settings of the Ravens' step: a short blink that costs stamina, waits a
    /// cooldown and cuts what it passes through, scaled by growth and quality.
    /// </summary>
    internal sealed class RavenStep
    {
        internal float Range = 14f;
        internal float Stamina = 24f;
        internal float Cooldown = 7f;
        internal float Recall = 5f;
        internal float Settle = 0.6f;
        internal float Clear = 0.42f;
        internal float Rise = 1.9f;
        internal float Drop = 5f;
        internal float Gap = 1f;
        internal float Behind = 1.6f;
        // Share of the weapon's might dealt to what the step passes through.
        internal float Cut = 0.5f;
        internal float CutRadius = 1.4f;
        internal float Push = 35f;
        internal string Element = "";
        internal float Window = 3f;
        internal float FullCut = 2f;
        internal float FullRange = 1.5f;
        // What full growth makes of the wait, the stamina and the recall.
        internal float GrownCooldown = 0.55f;
        internal float GrownStamina = 0.7f;
        internal float GrownRecall = 1.6f;
        internal float PerLevel = 0.1f;
        // Effects, each by prefab name.
        internal string Leave = "smokebomb_explosion";
        internal string Arrive = "fx_JotunWitch_Dodge";
        internal string Sound = "sfx_jotunwitch_dodge";
        internal string Mark = "";
        internal int Feathers = 6;
        internal int Marks = 2;
        internal float MarkRadius = 3.5f;

        internal float Back;
        internal bool OverWater;

        // Looked up when the rule is forged, so a prefab that never loaded is
        // named on the forge line.
        internal GameObject LeaveMade;
        internal GameObject ArriveMade;
        internal GameObject SoundMade;
        internal GameObject MarkMade;

        internal string Forge(Legend legend)
        {
            LeaveMade = Look(Leave);
            ArriveMade = Look(Arrive);
            SoundMade = Look(Sound);
            MarkMade = Look(Mark);
            return legend.Prefab + " steps " + Range.ToString("0.#") + " m for "
                + Stamina.ToString("0") + " stamina every " + Cooldown.ToString("0.#")
                + " s, grown to " + Mathf.RoundToInt(GrownCooldown * 100f) + "% wait, "
                + Mathf.RoundToInt(GrownStamina * 100f) + "% stamina and "
                + Mathf.RoundToInt(GrownRecall * 100f) + "% recall, leave "
                + Told(Leave, LeaveMade) + ", arrive " + Told(Arrive, ArriveMade)
                + ", sound " + Told(Sound, SoundMade) + ", mark " + Told(Mark, MarkMade) + ". ";
        }

        private static GameObject Look(string name)
        {
            return string.IsNullOrEmpty(name) ? null : Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        }

        private static string Told(string name, GameObject made)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "none";
            }
            return made != null ? name : name + " MISSING";
        }

        // Each quality level past the first adds PerLevel.
        private float Rank(ItemDrop.ItemData item)
        {
            // Quality 1 or a null item gives rank 1; quality 3 with PerLevel 0.1 gives 1.2. A
            // negative PerLevel counts as 0.
            int quality = item == null ? 0 : Mathf.Max(0, item.m_quality - 1);
            return 1f + Mathf.Max(0f, PerLevel) * quality;
        }

        private static float Grown(ItemDrop.ItemData item, float top)
        {
            // Mathf.Lerp clamps the growth to 0..1, so the factor runs from 1 ungrown to top when
            // fully grown; at growth 0.5 and top 0.55 it is 0.775.
            return Mathf.Lerp(1f, top, LegendGrowth.Grown(item));
        }

        internal float RangeOf(ItemDrop.ItemData item)
        {
            return Range * LegendGrowth.Reach(item) * Rank(item);
        }

        internal float StaminaOf(ItemDrop.ItemData item)
        {
            return Stamina * Grown(item, GrownStamina) / Rank(item);
        }

        internal float CooldownOf(ItemDrop.ItemData item)
        {
            // Rank divides the wait: 7 s × 0.775 / 1.2 ≈ 4.5 s.
            return Cooldown * Grown(item, GrownCooldown) / Rank(item);
        }

        internal float RecallOf(ItemDrop.ItemData item)
        {
            // A Recall of zero or less turns recall off whatever the growth; otherwise rank and
            // growth both lengthen it.
            return Recall <= 0f ? 0f : Recall * Grown(item, GrownRecall) * Rank(item);
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Damage shown is the weapon's might times Cut, rounded; at Cut 0.5, might 85 shows 43
            // (42.5 rounds to even as 42 under Mathf.Round).
            float get = Mathf.Round(OdinsRavens.Might(item) * Cut);
            return Loc.T("legend_power_shadow_step",
                Mathf.RoundToInt(RangeOf(item)),
                Mathf.RoundToInt(get),
                Mathf.RoundToInt(StaminaOf(item)),
                CooldownOf(item).ToString("0.#"),
                Feathers,
                Marks);
        }
    }
}
