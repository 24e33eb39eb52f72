/*
 * Runs a timed power that spends every stored heart at once. Loose checks the cooldown, the heart
 * count and stamina, then empties the heart store and starts a run lasting Base plus Per for each
 * heart spent, with a separate cooldown. While Running, Tick refreshes RidillSight around the
 * player every 0.4 seconds. Once the time runs out, Tick closes the sight, clears the drinking
 * registration and tells the player. Weigh strengthens hits during the run, Heard marks a
 * character with a warning effect, and Hum pulses a hand effect at most every 0.3 seconds.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Fafnir's Blood drinks every heart in the bar: while it runs, beating
    // hearts within reach are heard and blows from behind land harder.
    internal sealed class FafnirsBlood
    {
        internal float Hold = 1.2f;
        /// <summary>
        /// Minimum hearts needed to loose; Loose treats any value below one as one.
        /// </summary>
        internal int Least = 1;
        internal float Base = 5f;
        /// <summary>
        /// Seconds of run added per heart spent: with Base 5 and Per 2.5, spending 4 hearts gives 5
        /// + 10 = 15 seconds, clamped to 1..60.
        /// </summary>
        internal float Per = 2.5f;
        internal float Radius = 45f;
        /// <summary>
        /// Multiplies a backstab bonus that is already above one; it is clamped to 1..6 when
        /// applied.
        /// </summary>
        internal float Stab = 2f;
        /// <summary>
        /// Damage modifier for blows that arrive from behind, clamped to 1..5 in Weigh.
        /// </summary>
        internal float Behind = 1.6f;
        internal float Stamina = 20f;
        internal float Cooldown = 40f;
        internal string Charge = "vfx_BloodHit";
        internal string Drink = "sfx_drink";
        internal string Roar = "sfx_dragon_scream";
        internal string Warn = "sfx_birdcall";
        internal string Flash = "fx_crit";

        /// <summary>
        /// _readyAt is the earliest time Loose may fire again, and _until is when the run ends;
        /// both are compared with Time.time.
        /// </summary>
        private float _readyAt;
        private float _until;
        /// <summary>
        /// _hummed and _looked hold the last times Hum and the sight refresh ran, so each can be
        /// throttled.
        /// </summary>
        private float _hummed;
        private float _looked;

        internal bool Running { get { return Time.time < _until; } }
        internal bool Ready { get { return Time.time >= _readyAt; } }

        internal string Forge(Legend legend)
        {
            // _looked is not reset here because Loose zeroes it when a run starts.
            _readyAt = 0f; _until = 0f; _hummed = 0f;
            return ", and a full bar drinks the hearts to hear every beating heart within " +
                Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m through stone and earth";
        }

        /// <summary>
        /// Zeroing _until ends the run at once, so the next Tick takes the finished branch and
        /// closes the sight.
        /// </summary>
        internal void Forget() { _until = 0f; }

        // The hand hums while the bar is full enough to spend, throttled so it
        // reads as a pulse.
        internal void Hum(Player player, float held)
        {
            // A held value below 0.2 produces no hum.
            if (player == null || held < 0.2f) return;
            if (Time.time - _hummed < 0.3f) return;
            _hummed = Time.time;
            Ridill.Hand(Charge, OdinsTwinBlades.HandOf(player, false), Ridill.Heart);
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead() || !Ready) return false;
            TakingTheHeart hearts = Ridill.HeartsOf(legend);
            // A missing heart store counts as zero hearts, so this check returns before
            // hearts.Spend could be reached with a null store.
            if ((hearts != null ? hearts.Held : 0) < Mathf.Max(1, Least))
            {
                LegendKit.Say(player, "legend_ridill_blood_none");
                return false;
            }
            // Stamina is checked only after the heart check passes, and nothing is spent when
            // either check fails.
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_ridill_blood_tired");
                return false;
            }
            player.UseStamina(Stamina);
            int held = hearts.Spend();
            float length = Mathf.Clamp(Base + Per * held, 1f, 60f);
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            _until = Time.time + length;
            // Zeroing _looked makes the first Tick of the run refresh the sight immediately.
            _looked = 0f;

            Vector3 middle = Ridill.Middle(player) + Vector3.up * 0.3f;
            Ridill.Show(Drink, middle);
            Ridill.Show(Roar, middle);
            Ridill.Show(Charge, middle, LegendFx.Big(0.8f, 1.2f), Ridill.Heart);
            LegendFlourish.Boom(player.transform.position, 8f, Ridill.Heart);
            LegendKit.Shout(player, "legend_ridill_blood", held, Mathf.RoundToInt(length));
            Ridill.Drinking(this);
            RidillSight.Open(player, Mathf.Clamp(Radius, 5f, 120f));
            // The echo grows with the hearts that were drunk.
            LegendEcho.Fire(player, item, legend, "fafnir", null, 1f + 0.12f * held);
            return true;
        }

        internal void Tick(Player player)
        {
            if (!Running)
            {
                RidillSight.Close();
                Ridill.Drinking(null);
                if (player != null && !player.IsDead())
                    LegendKit.Say(player, "legend_ridill_blood_done");
                return;
            }
            // A missing or dead player ends the run by zeroing _until, and the next Tick then does
            // the cleanup.
            if (player == null || player.IsDead()) { _until = 0f; return; }
            if (Time.time - _looked >= 0.4f)
            {
                _looked = Time.time;
                RidillSight.Look(player, Mathf.Clamp(Radius, 5f, 120f));
            }
        }

        internal void Heard(Character who)
        {
            if (who == null) return;
            Ridill.Show(Warn, who.GetCenterPoint());
            Ridill.Show(Flash, who.GetCenterPoint() + Vector3.up * 0.4f, 0.6f, Ridill.Warned);
        }

        // While the blood runs, a backstab bonus already above one is
        // multiplied, and a blow from behind is weighed up again.
        internal void Weigh(Character who, HitData hit)
        {
            if (!Running || who == null || hit == null) return;
            // Only a bonus already above one is scaled: a 3x backstab with Stab 2 becomes 6x.
            if (hit.m_backstabBonus > 1f) hit.m_backstabBonus *= Mathf.Clamp(Stab, 1f, 6f);
            Vector3 behind = OdinsRavens.Flat(who.transform.forward);
            Vector3 came = OdinsRavens.Flat(hit.m_dir);
            // When both vectors from OdinsRavens.Flat are longer than 0.1 and point within 60
            // degrees of each other (dot above 0.5), the blow travels the way the target faces, so
            // it came from behind.
            if (behind.sqrMagnitude > 0.01f && came.sqrMagnitude > 0.01f &&
                Vector3.Dot(behind.normalized, came.normalized) > 0.5f)
                hit.ApplyModifier(Mathf.Clamp(Behind, 1f, 5f));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Reports Radius and Per rounded to whole numbers, and Stab as a percentage, so a Stab
            // of 2 shows as 200.
            return Loc.T("legend_power_ridill_blood", Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Per).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stab * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
