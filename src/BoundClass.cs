/*
 * Reads a bound-pair legendary power from a definition dictionary and applies it. Attach builds a
 * BoundBlades state holding the skin, halo colours and size, writes halo, imbue and element
 * settings onto the legend, and adds a line to problems for each element it cannot use. Each
 * Attach also sets the static OdinsTwinBlades.FetterFirst and FetterOnLeft, so the latest attached
 * definition decides them for every blade. Forget puts the legend fields back to fixed values,
 * Forge passes the prefab to the state, and Describe builds a localized damage line.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // the base of the bound-blade powers: reads a colour from a definition and refuses a
    // new network prefab on a legendary in a slot
    internal abstract class BoundClass : LegendPowerClass
    {
        // a power that makes a new network prefab works only on a shipped legendary
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // a slot above zero counts as a slot legendary, while zero or below counts as shipped
            // and passes
            if (legend.Slot > 0)
            {
                problems.Add($"legend {legend.Id} {name} makes a new network prefab, so it works only on a shipped legendary, not in a slot");
                return false;
            }
            return true;
        }

        protected static Color Tone(Dictionary<string, object> p, string key, Color fallback)
        {
            // the entry must be a list of at least three numbers, and any beyond the third are
            // ignored, so [1, 0.5, 0, 0.2] gives Color(1, 0.5, 0) with the alpha the three-value
            // constructor sets
            List<object> nums = LegendDefinitions.Obj(p, key) as List<object>;
            // a missing key, a non-list value or only two numbers all fall back to the given
            // colour
            if (nums == null || nums.Count < 3)
            {
                return fallback;
            }
            return new Color(LegendDefinitions.F(nums[0]), LegendDefinitions.F(nums[1]), LegendDefinitions.F(nums[2]));
        }
    }

    // the definition of the bound pair: its look, its halos, its imbue and the element
    // each side carries
    internal sealed class BoundBladesClass : BoundClass
    {
        internal const string Key = "bound_blades";

        internal override string Name
        {
            get { return Key; }
        }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            BoundBlades state = new BoundBlades();
            state.Skin = LegendDefinitions.Str(p, "skin", state.Skin);
            state.FetterHalo = Tone(p, "fetter_halo", state.FetterHalo);
            state.WingHalo = Tone(p, "wing_halo", state.WingHalo);
            // out-of-range sizes are pulled back, so 5 becomes 3 and 0.2 becomes 0.5
            state.Size = Mathf.Clamp(LegendDefinitions.Num(p, "size", state.Size), 0.5f, 3f);
            // the halos and the imbue are kept on the legendary
            legend.HaloParts.Clear();
            // the fetter halo is added before the wing halo, after the list is cleared so a repeat
            // Attach does not stack halos
            legend.HaloParts.Add(new KeyValuePair<string, Color>(OdinsTwinBlades.FetterPart, state.FetterHalo));
            legend.HaloParts.Add(new KeyValuePair<string, Color>(OdinsTwinBlades.WingPart, state.WingHalo));
            legend.Imbue = Mathf.Clamp(LegendDefinitions.Num(p, "imbue", legend.Imbue), 0f, 4f);
            legend.ImbueHead = Mathf.Clamp(LegendDefinitions.Num(p, "imbue_head", legend.ImbueHead), 0f, 1f);
            // the definition key is fetter_first, but it fills EmberFirst, and an absent key keeps
            // the current value
            legend.EmberFirst = LegendDefinitions.Bool(p, "fetter_first", legend.EmberFirst);
            // cleared first so the hush list is replaced rather than appended to
            legend.Hush.Clear();
            legend.Hush.AddRange(LegendDefinitions.Strings(p, "hush"));
            legend.ImbueLife = Mathf.Clamp(LegendDefinitions.Num(p, "imbue_life", legend.ImbueLife), 0f, 20f);
            legend.ImbueLocal = LegendDefinitions.Bool(p, "imbue_local", legend.ImbueLocal);
            legend.ImbueFlip = LegendDefinitions.Bool(p, "imbue_flip", legend.ImbueFlip);
            legend.ImbueToward = LegendDefinitions.Bool(p, "imbue_toward", legend.ImbueToward);
            // the blade that opens a combo
            OdinsTwinBlades.FetterFirst = legend.EmberFirst;
            // the hand each blade is carried in and the element each side carries
            legend.ElementParts.Clear();
            // with no fetter_left key the fetter goes to the left hand and the wing to the right,
            // and false swaps them
            bool fetterLeft = LegendDefinitions.Bool(p, "fetter_left", true);
            OdinsTwinBlades.FetterOnLeft = fetterLeft;
            // both sides get the same element, lightning when the key is absent
            string element = LegendDefinitions.Str(p, "element", "lightning");
            Add(legend, OdinsTwinBlades.FetterPart, element, fetterLeft, problems);
            Add(legend, OdinsTwinBlades.WingPart, element, !fetterLeft, problems);
            return state;
        }

        private static void Add(Legend legend, string part, string element, bool left, List<string> problems)
        {
            // an empty element adds no part for that side and reports nothing
            if (string.IsNullOrEmpty(element))
            {
                return;
            }
            // the name is parsed with blunt as the fallback, and any kind index below 3 is refused
            // and reported
            int kind = LootRarity.KindIndex(LegendDefinitions.Bite(element, HitData.DamageType.Blunt));
            if (kind < 3)
            {
                problems.Add($"legend {legend.Id} {Key} does not know the element {element} for its {part} side");
                return;
            }
            legend.ElementParts.Add(new LegendElementPart { Part = part, Kind = kind, Left = left });
        }

        internal override void Forget(Legend legend, object state)
        {
            legend.ElementParts.Clear();
            legend.HaloParts.Clear();
            // restores fixed values rather than those read in Attach
            legend.Imbue = 1f;
            legend.ImbueHead = 0.62f;
            legend.EmberFirst = true;
            legend.Hush.Clear();
            legend.ImbueLife = 0f;
            legend.ImbueLocal = false;
            legend.ImbueFlip = false;
            legend.ImbueToward = true;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BoundBlades blades = state as BoundBlades;
            // a state that is not BoundBlades forges nothing and yields an empty string
            return blades == null ? "" : blades.Forge(prefab, shared, legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // slash 40.4 plus pierce 10.3 shows as 51, and the elemental kinds are summed and
            // rounded the same way for the second number
            HitData.DamageTypes d = item.GetDamage();
            return Loc.T("legend_power_odins_blades",
                Mathf.RoundToInt(d.m_slash + d.m_blunt + d.m_pierce),
                Mathf.RoundToInt(d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit));
        }
    }
}
