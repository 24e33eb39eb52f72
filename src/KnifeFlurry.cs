/*
 * Turns a run of quick landed hits into a burst of thrown knives. KnifeFlurryClass reads and
 * clamps the settings into a KnifeFlurry when the legend is attached, and refuses vaulted legends.
 * Forge then clones the knife projectile and resets the chain. Each landed hit goes through Land,
 * which counts hits that come no more than Gap seconds apart; on reaching Chain it resets the
 * count and passes the Throw coroutine to Supporters.Run. Throw fires the knives one per Spacing
 * seconds from alternating hands across a horizontal fan, and each knife lays one blood mark on
 * whatever it strikes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// knife_flurry - reads the flurry's settings. It makes a new network prefab,
    /// so a vaulted legend cannot carry it.
    /// </summary>
    internal sealed class KnifeFlurryClass : RavenClass
    {
        internal const string Key = "knife_flurry";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Attach returns null state here, so Forge and Describe below fall back to an empty
            // string for this legend.
            if (legend.Vaulted)
            {
                problems.Add("legend " + legend.Id
                             + " knife_flurry makes a new network prefab, so it works only on a shipped legendary, not in a slot");
                return null;
            }

            KnifeFlurry made = new KnifeFlurry();
            // Each setting falls back to the field's default and is clamped. For example, a chain
            // of 1 becomes 2, so a flurry can never answer every single hit.
            made.Chain = Mathf.Clamp(LegendDefinitions.Int(p, "chain", made.Chain), 2, 20);
            made.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", made.Gap), 0.5f, 10f);
            made.Knives = Mathf.Clamp(LegendDefinitions.Int(p, "knives", made.Knives), 1, 24);
            made.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", made.Share), 0f, 3f);
            made.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", made.Speed), 5f, 150f);
            made.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", made.Range), 4f, 80f);
            made.Fan = Mathf.Clamp(LegendDefinitions.Num(p, "fan", made.Fan), 0f, 180f);
            made.Spacing = Mathf.Clamp(LegendDefinitions.Num(p, "spacing", made.Spacing), 0.01f, 1f);
            made.Scale = Mathf.Clamp(LegendDefinitions.Num(p, "scale", made.Scale), 0.2f, 3f);
            // Source names the projectile prefab that Forge clones; it is not checked here.
            made.Source = LegendDefinitions.Str(p, "source", made.Source);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            KnifeFlurry made = state as KnifeFlurry;
            // Null state, as from a rejected vaulted legend, adds nothing to the forged text.
            return made == null ? "" : made.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            KnifeFlurry made = state as KnifeFlurry;
            // The tooltip also stays empty when Forge could not clone the knife.
            return made == null || made.Made == null ? "" : made.Describe(item);
        }
    }

    /// <summary>
    /// On every Chain-th hit in a row, with no more than Gap seconds between
    /// hits, a flurry of Knives thrown knives answers, fanning over Fan degrees
    /// toward the struck foe or along the player's aim. Each knife carries a
    /// Share of the weapon as pierce damage and lays one blood mark on a hit.
    /// </summary>
    internal sealed class KnifeFlurry
    {
        /// <summary>
        /// The cloned knife prefab. It stays null until Forge succeeds, and Land ignores hits while
        /// it is null.
        /// </summary>
        internal GameObject Made;
        internal int Chain = 4;
        internal float Gap = 2.5f;
        internal int Knives = 8;
        internal float Share = 0.18f;
        internal float Speed = 40f;
        internal float Range = 30f;
        internal float Fan = 40f;
        internal float Spacing = 0.04f;
        internal float Scale = 0.5f;
        internal string Source = "projectile_splitner_blood";
        internal string Sound = "sfx_crow_death";
        /// <summary>
        /// Hits counted in the current chain, and the Time.time of the latest one; Land uses both
        /// to decide whether the chain has broken.
        /// </summary>
        private int _chained;
        private float _lastAt;

        internal string Forge(Legend legend)
        {
            // A newly forged weapon starts with an empty chain.
            _chained = 0;
            _lastAt = 0f;
            RavenPair pair = LegendLibrary.StateOf<RavenPair>(legend, "raven_pair");
            // When the legend also has raven_pair state, the knives take its Munin halo; otherwise
            // they take the legend's own halo.
            Color tone = pair != null ? pair.MuninHalo : legend.HaloColour;
            Made = LegendKit.Clone(legend.Prefab + "_RavenKnife", Source, tone, 2.6f, 2f);
            if (Made == null)
            {
                return "";
            }

            Projectile projectile = Made.GetComponent<Projectile>();
            // Light gravity and no area damage; the knife does not stay after hitting anything.
            projectile.m_gravity = 0.3f;
            projectile.m_aoe = 0f;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            Made.transform.localScale = Vector3.one * Scale;
            // The ordinal suffix is always "th", e.g. "every 4th blow ... 8 knives" with the
            // defaults.
            return ", and every " + Chain.ToString(System.Globalization.CultureInfo.InvariantCulture)
                   + "th blow in a chain throws a flurry of "
                   + Knives.ToString(System.Globalization.CultureInfo.InvariantCulture) + " knives";
        }

        /// <summary>Every landed hit counts toward the flurry; a break longer than Gap starts the chain over.</summary>
        internal void Land(Player player, ItemDrop.ItemData item, Character struck, BloodMarks marks)
        {
            if (Made == null || player == null || item == null || struck == null)
            {
                return;
            }

            // The gap is measured from the previous counted hit. With Gap 2.5, hits at 0 s, 1 s
            // and 2 s build a chain; a hit at 5 s is 3 s late, so the count drops to 0 and that
            // hit becomes the new first.
            if (_chained > 0 && Time.time - _lastAt > Gap)
            {
                _chained = 0;
            }

            _chained++;
            _lastAt = Time.time;
            // With Chain 4, the fourth hit in a chain passes this check.
            if (_chained < Mathf.Max(2, Chain))
            {
                return;
            }

            // The triggering hit does not carry into the next chain.
            _chained = 0;
            Supporters.Run(Throw(player, item, struck, marks));
        }

        /// <summary>
        /// Throws the knives one after another, Spacing seconds apart, alternating
        /// hands and spread evenly across the fan.
        /// </summary>
        internal IEnumerator Throw(Player player, ItemDrop.ItemData item, Character struck, BloodMarks marks)
        {
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            HitData.DamageTypes bite = new HitData.DamageTypes();
            // Damage is rolled once for the whole flurry, so every knife carries the same pierce.
            bite.m_pierce = LegendKit.Roll(player, item, Share);
            // Flight time in seconds. Range 30 at reach 1 and Speed 40 gives 0.75 s.
            float life = Range * LegendGrowth.Reach(item) / Speed;
            int many = Mathf.Max(1, Knives);
            for (int i = 0; i < many; i++)
            {
                // The coroutine spans several frames, so the player and item are checked again
                // before every knife.
                if (player == null || player.IsDead() || item == null)
                {
                    yield break;
                }

                Vector3 from = OdinsTwinBlades.HandOf(player, i % 2 == 0);
                // Each knife re-aims at the struck foe's centre while it lives, and falls back to
                // the player's aim once it is gone.
                Vector3 toward = struck != null && !struck.IsDead()
                    ? struck.GetCenterPoint() - from
                    : player.GetAimDir(from);
                // A near-zero vector cannot be normalised into a direction, so the player's facing
                // is used instead.
                if (toward.sqrMagnitude < 0.01f)
                {
                    toward = player.transform.forward;
                }

                toward.Normalize();
                // Spreads the knives evenly from one edge of the fan to the other. With 8 knives
                // and Fan 40, knife 0 turns -20°, knife 7 turns +20°, and each step is about 5.7°.
                // A lone knife flies at the centre.
                float across = many == 1 ? 0.5f : (float)i / (many - 1);
                // The rotation is about world up, so the fan is horizontal.
                Vector3 way = Quaternion.AngleAxis(Mathf.Lerp(-Fan * 0.5f, Fan * 0.5f, across), Vector3.up)
                              * toward;
                // The knife spawns 0.5 m out along its path, ahead of the hand.
                Projectile knife = LegendKit.Shoot(Made, player, item, from + way * 0.5f, way,
                    Speed, bite, 10f, life);
                if (knife != null && marks != null)
                {
                    // Each knife that strikes a character lays exactly one blood mark on it.
                    knife.m_onHit = (hit, point, water) =>
                    {
                        Character hurt = LegendKit.Struck(hit);
                        if (hurt != null)
                        {
                            marks.Lay(player, item, hurt, 1);
                        }
                    };
                }

                yield return new WaitForSeconds(Spacing);
            }
        }

        /// <summary>
        /// The shown damage per knife is Might times Share, rounded. A Might of 100 at Share 0.18
        /// shows 18.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item) =>
            Loc.T("legend_power_ravens_flurry",
                Chain.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Gap.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                Knives.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
