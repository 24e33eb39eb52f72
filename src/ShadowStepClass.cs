/*
 * Reads the shadow step power from a legend's definition into a RavenStep, which OdinsRavens looks
 * up by the name shadow_step when a secondary attack starts and when the wielder's blows land.
 * Attach also checks the element name and clears the static step state held by OdinsRavens. Forget
 * clears that state too, and Forge and Describe hand off to the RavenStep.
 */
namespace CysaRa.Content
{
    // The shadow step power, read from a legend's definition.
    internal sealed class ShadowStepClass : LegendPowerClass
    {
        internal override string Name
        {
            get { return "shadow_step"; }
        }

        // Every number clamped; an element the definitions do not know is
        // reported as a problem.
        internal override object Attach(
            Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            RavenStep step = new RavenStep();

            step.Range = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "range", step.Range), 4f, 40f);
            step.Stamina = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "stamina", step.Stamina), 0f, 100f);
            step.Cooldown = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", step.Cooldown), 0f, 120f);
            step.Recall = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "recall", step.Recall), 0f, 30f);
            step.Settle = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "settle", step.Settle), 0.2f, 5f);
            step.Clear = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "clear", step.Clear), 0.1f, 1.5f);
            step.Rise = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "rise", step.Rise), 0.6f, 4f);
            step.Drop = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "drop", step.Drop), 0f, 40f);
            // Gap is at least 0.25, so the backward search for room in OdinsRavens.Where always
            // moves on; a 40 m search at a 0.25 m gap tries up to 160 spots.
            step.Gap = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "gap", step.Gap), 0.25f, 4f);
            step.Behind = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "behind", step.Behind), 0f, 6f);
            step.Cut = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "cut", step.Cut), 0f, 3f);
            step.CutRadius = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "cut_radius", step.CutRadius), 0f, 6f);
            step.Push = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "push", step.Push), 0f, 500f);
            step.Window = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "window", step.Window), 0f, 20f);
            // A backstab of 0 means the weapon's own backstab bonus is used. A value above 0 but
            // no more than 1 ends the window on the first qualifying blow without raising its
            // damage.
            step.Back = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "backstab", step.Back), 0f, 10f);
            // A full bar raises the cut and is spent only when full_cut is above 1, so at its
            // floor of 1 the charge is not spent. Full_range still multiplies the search reach
            // whenever the bar is full.
            step.FullCut = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "full_cut", step.FullCut), 1f, 5f);
            step.FullRange = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "full_range", step.FullRange), 1f, 3f);
            step.GrownCooldown = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "grown_cooldown", step.GrownCooldown), 0.2f, 1f);
            step.GrownStamina = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "grown_stamina", step.GrownStamina), 0.2f, 1f);
            step.GrownRecall = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "grown_recall", step.GrownRecall), 1f, 3f);
            step.PerLevel = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "per_level", step.PerLevel), 0f, 0.5f);
            step.OverWater = LegendDefinitions.Bool(p, "over_water", step.OverWater);
            step.Element = LegendDefinitions.Str(p, "element", step.Element);
            step.Leave = LegendDefinitions.Str(p, "leave", step.Leave);
            step.Arrive = LegendDefinitions.Str(p, "arrive", step.Arrive);
            step.Sound = LegendDefinitions.Str(p, "sound", step.Sound);
            step.Mark = LegendDefinitions.Str(p, "mark", step.Mark);
            step.Feathers = UnityEngine.Mathf.Clamp(LegendDefinitions.Int(p, "feathers", step.Feathers), 0, 24);
            step.Marks = UnityEngine.Mathf.Clamp(LegendDefinitions.Int(p, "marks", step.Marks), 0, 10);
            step.MarkRadius = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "mark_radius", step.MarkRadius), 0.5f, 15f);

            // Blunt is passed as the fallback type, so a Blunt result counts as unknown unless the
            // name is literally blunt. An empty element skips the check, and an unknown one is
            // reported but the step is still returned.
            if (step.Element.Length > 0
                && LegendDefinitions.Bite(step.Element, HitData.DamageType.Blunt)
                   == HitData.DamageType.Blunt && step.Element != "blunt")
            {
                problems.Add(
                    "legend " + legend.Id + " shadow_step does not know the element "
                    + step.Element);
            }

            // A fresh attach starts with no cooldown, mark or backstab window.
            OdinsRavens.Forget();
            return step;
        }

        internal override void Forget(Legend legend, object state)
        {
            // The cooldown, mark and backstab window are statics in OdinsRavens shared by every
            // weapon with this power, so attaching or forgetting any shadow step legend clears
            // them for all.
            OdinsRavens.Forget();
        }

        internal override string Forge(
            UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            RavenStep step = state as RavenStep;
            return step == null ? "" : step.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RavenStep step = state as RavenStep;
            return step == null ? "" : step.Describe(item, legend);
        }
    }
}
