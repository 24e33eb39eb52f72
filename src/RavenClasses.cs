/*
 * Power classes for the raven legendaries turn a legend's definition dictionary into a state
 * object, reading each value with the current one as the fallback and clamping it to a fixed
 * range. Attach runs first and may add messages to the problems list. The object it returns is
 * what Forge, Describe and Forget later receive as state, and Forge casts it back, yielding an
 * empty string when the cast fails. The raven pair power also writes straight onto the Legend and
 * onto OdinsRavenPair.HuginFirst, so its Forget puts those Legend fields back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Power classes of the raven legendaries.
    internal abstract class RavenClass : LegendPowerClass
    {
        /// <summary>
        /// Reads a colour from the first three numbers of a list under the key, as red, green and
        /// blue, with alpha left at Unity's default of 1. A missing key, a value that is not a
        /// list, or a list shorter than three gives the fallback, and entries after the third are
        /// ignored.
        /// </summary>
        protected static UnityEngine.Color Tone(
            Dictionary<string, object> p, string key, UnityEngine.Color fallback)
        {
            List<object> raw = LegendDefinitions.Obj(p, key) as List<object>;
            return raw != null && raw.Count >= 3
                ? new UnityEngine.Color(
                    LegendDefinitions.F(raw[0]), LegendDefinitions.F(raw[1]),
                    LegendDefinitions.F(raw[2]))
                : fallback;
        }
    }

    internal sealed class RavenPairClass : RavenClass
    {
        internal const string Key = "raven_pair";

        internal override string Name { get { return Key; } }

        /// <summary>
        /// Every key missing from the definition keeps the value already present, on the new
        /// RavenPair or on the legend, so the Legend fields set here carry over between attaches
        /// unless Forget has reset them.
        /// </summary>
        internal override object Attach(
            Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            RavenPair pair = new RavenPair();
            pair.Skin = LegendDefinitions.Str(p, "skin", pair.Skin);
            pair.HuginHalo = Tone(p, "hugin_halo", pair.HuginHalo);
            pair.MuninHalo = Tone(p, "munin_halo", pair.MuninHalo);

            // Per-raven halo colours.
            legend.HaloParts.Clear();
            legend.HaloParts.Add(
                new KeyValuePair<string, UnityEngine.Color>("Hugin", pair.HuginHalo));
            legend.HaloParts.Add(
                new KeyValuePair<string, UnityEngine.Color>("Munin", pair.MuninHalo));

            // Imbue is kept within 0 to 4 and the head and blade shares within 0 to 1, so a
            // definition value of 6 for imbue becomes 4 with no problem reported.
            legend.Imbue = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "imbue", legend.Imbue), 0f, 4f);

            legend.ImbueHead = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "imbue_head", legend.ImbueHead), 0f, 1f);
            legend.ImbueBlade = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "imbue_blade", legend.ImbueBlade), 0f, 1f);

            pair.Scale = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "scale", pair.Scale), 0.5f, 3f);
            pair.Grip = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "grip", pair.Grip), 0f, 1f);

            legend.EmberFirst = LegendDefinitions.Bool(p, "hugin_first", legend.EmberFirst);
            legend.Hush.Clear();
            legend.Hush.AddRange(LegendDefinitions.Strings(p, "hush"));

            legend.ImbueLife = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "imbue_life", legend.ImbueLife), 0f, 20f);
            legend.ImbueLocal = LegendDefinitions.Bool(p, "imbue_local", legend.ImbueLocal);

            legend.ImbueFlip = LegendDefinitions.Bool(p, "imbue_flip", legend.ImbueFlip);
            legend.ImbueToward = LegendDefinitions.Bool(p, "imbue_toward", legend.ImbueToward);
            // HuginFirst is static on OdinsRavenPair, so the raven pair attached last decides it
            // for every legend.
            OdinsRavenPair.HuginFirst = legend.EmberFirst;

            legend.ElementParts.Clear();
            // Both ravens get the same element and always opposite sides, so hugin_left false puts
            // Munin on the left.
            bool huginLeft = LegendDefinitions.Bool(p, "hugin_left", true);
            string element = LegendDefinitions.Str(p, "element", "spirit");
            Add(legend, "Hugin", element, huginLeft, problems);
            Add(legend, "Munin", element, !huginLeft, problems);

            return pair;
        }

        /// <summary>
        /// Resolves the element name with Blunt as the fallback type and turns it into a kind
        /// index. An empty name adds nothing and reports nothing, while an index below 3 adds a
        /// problem and no part.
        /// </summary>
        private static void Add(
            Legend legend, string part, string element, bool left, List<string> problems)
        {
            if (string.IsNullOrEmpty(element))
            {
                return;
            }

            int kind = LootRarity.KindIndex(LegendDefinitions.Bite(element, HitData.DamageType.Blunt));
            if (kind < 3)
            {
                problems.Add(
                    "legend " + legend.Id + " raven_pair does not know the element "
                    + element + " for its " + part + " side");
                return;
            }

            legend.ElementParts.Add(
                new LegendElementPart { Part = part, Kind = kind, Left = left });
        }

        /// <summary>
        /// These literals are the values the next Attach reads as fallbacks for any keys its
        /// definition leaves out.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            // Back to the defaults, so a later attach starts clean.
            legend.ElementParts.Clear();
            legend.HaloParts.Clear();
            legend.Imbue = 1f;
            legend.ImbueHead = 0.62f;
            legend.ImbueBlade = 0f;
            legend.EmberFirst = true;
            legend.Hush.Clear();
            legend.ImbueLife = 0f;
            legend.ImbueLocal = false;
            legend.ImbueFlip = false;
            legend.ImbueToward = true;
        }

        internal override string Forge(
            UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            RavenPair pair = state as RavenPair;
            return pair == null ? "" : pair.Forge(prefab, shared, legend);
        }

        /// <summary>
        /// Sums physical and elemental damage separately and rounds each, so slash 40, fire 10 and
        /// spirit 5.4 give 40 and 15. The state is not used.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HitData.DamageTypes damage = item.GetDamage();
            float steel = damage.m_slash + damage.m_blunt + damage.m_pierce;
            float rune = damage.m_fire + damage.m_frost + damage.m_lightning
                + damage.m_poison + damage.m_spirit;
            return Loc.T(
                "legend_power_raven_pair",
                Mathf.RoundToInt(steel), Mathf.RoundToInt(rune));
        }
    }

    // Refused on a vaulted legend, since it makes a new network prefab.
    internal sealed class RavenFeathersClass : RavenClass
    {
        internal const string Key = "raven_feathers";

        internal override string Name { get { return Key; } }

        internal override object Attach(
            Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // On a vaulted legend Attach returns null after reporting, so Forge and Describe get
            // no RavenFeathers and return an empty string.
            if (legend.Vaulted)
            {
                problems.Add(
                    "legend " + legend.Id + " raven_feathers makes a new network prefab, "
                    + "so it works only on a shipped legendary, not in a slot");
                return null;
            }

            RavenFeathers feather = new RavenFeathers();
            // Share may be 0, while speed, range and cooldown have floors of 5, 4 and 0 and
            // ceilings of 150, 80 and 30.
            feather.Share = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "share", feather.Share), 0f, 3f);
            feather.Speed = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "speed", feather.Speed), 5f, 150f);
            feather.Range = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "range", feather.Range), 4f, 80f);
            feather.Cooldown = UnityEngine.Mathf.Clamp(
                LegendDefinitions.Num(p, "cooldown", feather.Cooldown), 0f, 30f);
            feather.Source = LegendDefinitions.Str(p, "source", feather.Source);
            feather.Sound = LegendDefinitions.Str(p, "sound", feather.Sound);
            feather.Cast = LegendDefinitions.Str(p, "cast", feather.Cast);
            return feather;
        }

        internal override string Forge(
            UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            RavenFeathers feather = state as RavenFeathers;
            return feather == null ? "" : feather.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RavenFeathers feather = state as RavenFeathers;
            // The description stays empty until the feather's Hugin is set, which Attach does not
            // set.
            return feather == null || feather.Hugin == null ? "" : feather.Describe(item);
        }
    }

    internal sealed class BloodMarksClass : RavenClass
    {
        internal const string Key = "blood_marks";

        internal override string Name { get { return Key; } }

        internal override object Attach(
            Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            BloodMarks marks = new BloodMarks();
            // Most is an integer clamped to 1 to 20, and life, every, bleed and veins are clamped
            // to their own ranges, every having a floor of 0.25.
            marks.Most = UnityEngine.Mathf.Clamp(LegendDefinitions.Int(p, "most", marks.Most), 1, 20);
            marks.Life = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "life", marks.Life), 1f, 60f);
            marks.Every = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "every", marks.Every), 0.25f, 10f);
            marks.Bleed = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "bleed", marks.Bleed), 0f, 1f);
            marks.Veins = UnityEngine.Mathf.Clamp(LegendDefinitions.Num(p, "veins", marks.Veins), 0f, 2f);
            marks.Mark = LegendDefinitions.Str(p, "mark", marks.Mark);
            marks.Burst = LegendDefinitions.Str(p, "burst", marks.Burst);
            return marks;
        }

        /// <summary>
        /// Passes the reset on to the BloodMarks state; any other state, including null, is
        /// ignored.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as BloodMarks)?.Forget();
        }

        internal override string Forge(
            UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            BloodMarks marks = state as BloodMarks;
            return marks == null ? "" : marks.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BloodMarks marks = state as BloodMarks;
            return marks == null ? "" : marks.Describe(item);
        }
    }
}
