/*
 * Turns the death of a foe into an area burst around the body. MurderOfCrowsClass clamps the
 * legend's parameters into a MurderOfCrows, and Forge resets its cooldown and returns the tooltip
 * fragment. Slain takes the point where a foe fell and is gated by Cooldown. It strikes each
 * character found around that point with spirit damage and lays blood marks on them. It then sends
 * a ring of feathers outward through RavenFeathers.Fly, each carrying FeatherShare. The burst
 * radius and the shown radius both scale with the weapon's reach from LegendGrowth.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// murder_of_crows - reads the crow burst's settings from the legend's parameters.
    /// </summary>
    internal sealed class MurderOfCrowsClass : RavenClass
    {
        internal const string Key = "murder_of_crows";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            MurderOfCrows made = new MurderOfCrows();
            // Zero feathers turns the ring off. Zero marks lays none, because Lay ignores a count
            // of zero. A cooldown of 0 lets every death burst.
            made.Feathers = Mathf.Clamp(LegendDefinitions.Int(p, "feathers", made.Feathers), 0, 36);
            made.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", made.Radius), 1f, 30f);
            made.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", made.Share), 0f, 3f);
            made.FeatherShare = Mathf.Clamp(LegendDefinitions.Num(p, "feather_share", made.FeatherShare), 0f, 3f);
            made.Marks = Mathf.Clamp(LegendDefinitions.Int(p, "marks", made.Marks), 0, 10);
            made.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", made.Cooldown), 0f, 60f);
            // Look, Sound and Blast are effect names passed to OdinsTwinBlades.Show.
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            made.Blast = LegendDefinitions.Str(p, "blast", made.Blast);
            return made;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            MurderOfCrows made = state as MurderOfCrows;
            // Null state forges no text.
            return made == null ? "" : made.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            MurderOfCrows made = state as MurderOfCrows;
            return made == null ? "" : made.Describe(item);
        }
    }

    /// <summary>
    /// A crow burst where a foe died. Everything within Radius takes a Share of
    /// the weapon as spirit damage and wears Marks blood marks, and a ring of
    /// Feathers raven feathers flies out from the body, each laying its own mark.
    /// The burst can answer at most once per Cooldown.
    /// </summary>
    internal sealed class MurderOfCrows
    {
        internal int Feathers = 10;
        internal float Radius = 8f;
        internal float Share = 0.4f;
        internal float FeatherShare = 0.2f;
        internal int Marks = 2;
        internal float Cooldown = 3f;
        internal string Look = "vfx_crow_death";
        internal string Sound = "sfx_crow_death";
        internal string Blast = "fx_Fader_Roar_Projectile_Hit";
        /// <summary>
        /// Time.time from which the next burst may answer.
        /// </summary>
        private float _readyAt;

        internal string Forge(Legend legend)
        {
            // Resetting to 0 lets the first death after forging burst at once.
            _readyAt = 0f;
            // This fragment shows the unscaled Radius, while Describe shows Radius times reach.
            return ", and a marked foe that dies bursts into a murder of crows "
                   + Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture)
                   + " m around";
        }

        /// <summary>
        /// The crow burst at the point a foe fell: strikes and marks every foe
        /// around it, then throws the ring of feathers.
        /// </summary>
        internal void Slain(Player player, ItemDrop.ItemData item, Vector3 at, RavenFeathers feathers, BloodMarks marks)
        {
            if (player == null || item == null || Time.time < _readyAt)
            {
                return;
            }

            // The cooldown starts before anything is struck. With Cooldown 3, a burst at 10 s
            // ignores deaths until 13 s.
            _readyAt = Time.time + Cooldown;
            // The search and effects sit 1 m above the death point; the blast effect sits on the
            // point itself.
            Vector3 top = at + Vector3.up;
            float reach = LegendGrowth.Reach(item);
            OdinsTwinBlades.Show(Look, top);
            OdinsTwinBlades.Show(Sound, top);
            OdinsTwinBlades.Show(Blast, at, LegendFx.Big(0.55f, 1f));
            HitData.DamageTypes burst = new HitData.DamageTypes();
            // Rolled once, so every foe in the burst takes the same spirit damage.
            burst.m_spirit = LegendKit.Roll(player, item, Share);
            List<Character> around = new List<Character>(16);
            // The radius scales with reach. Radius 8 at reach 1.5 searches 12 m.
            OdinsTwinBlades.Around(player, top, Radius * reach, around);
            foreach (Character foe in around)
            {
                // Each foe is pushed along the line from the death point to its own position.
                JarlPowers.Strike(player, item, foe, burst, 30f, 1f, foe.transform.position - at);
                // Marks are optional; without them the burst still strikes.
                marks?.Lay(player, item, foe, Marks);
            }

            if (feathers != null && Feathers > 0)
            {
                int many = Mathf.Max(1, Feathers);
                // A random starting angle turns the ring differently each time. The feathers sit
                // 360/many degrees apart, 36° for 10.
                float turn = Random.Range(0f, 360f);
                for (int i = 0; i < many; i++)
                {
                    Vector3 way = Quaternion.Euler(0f, turn + 360f * i / many, 0f) * Vector3.forward;
                    // A small upward lift is added before the direction is normalised for the
                    // spawn point.
                    way.y = 0.08f;
                    // Feathers alternate between the two hands' prefabs and spawn 0.6 m out from
                    // the raised centre.
                    feathers.Fly(player, item, feathers.Of(i % 2 == 0), top + way.normalized * 0.6f,
                        way, marks, FeatherShare);
                }
            }

            // Reports how many characters the burst found.
            LegendKit.Say(player, "legend_odins_ravens_murder", around.Count);
        }

        /// <summary>
        /// Unlike the forged fragment, the tooltip radius here is scaled by reach.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item) =>
            Loc.T("legend_power_ravens_murder",
                Feathers.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
                Marks.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
