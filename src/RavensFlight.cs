/*
 * Turns a block held and then released into a timed raven hunt. Tick runs each frame from the
 * pair's per-frame hook and counts block-hold time while the legend bar is ready. Letting go after
 * Hold seconds spends the charge and starts the Hunt coroutine. The static Flying window is set by
 * Tick and cleared when Hunt ends, and it shuts Tick out while the ravens are up. Hunt sends Hugin
 * and Munin in turn at the nearest foe each beat, then brings them home and opens nearby blood
 * marks. When FinalShare is positive, it also strikes every foe around with spirit damage.
 */
using System.Collections;
using System.Globalization;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // The raven pair's block-hold: on a full bar, holding block sends Hugin and Munin to circle the player. Every beat one of them flies
    // at the nearest foe in range; when the time runs out they come home, the marks on the foes around are opened, and with a dive share
    // a spirit blow lands on everything around the player.
    internal sealed class RavensFlight
    {
        /// <summary>
        /// Hold, Lasts and Every are seconds. Range is multiplied by the item's reach growth
        /// wherever it is used. Share is the damage share each raven shot carries.
        /// </summary>
        internal float Hold = 1f, Lasts = 6f, Every = 0.3f, Range = 22f, Height = 4f, Orbit = 3f, Share = 0.30f;
        /// <summary>
        /// At zero, the closing spirit blow is left out and Describe picks the plain text.
        /// </summary>
        internal float FinalShare;
        internal string Look = "vfx_crow_death", Sound = "sfx_crow_death";
        internal float FinalRadius = 10f;
        internal string Dive = "fx_Fader_Roar_Projectile_Hit";

        // The legendary's ravens in the air, for the short stretches while the swoops run - the player sees Hugin and Munin take wing.
        internal static bool Flying { get { return Time.time < _flyingUntil; } }
        /// <summary>
        /// Static, so one flight window covers every instance. Tick sets it half a second past
        /// Lasts, which keeps Flying true until Hunt clears it when it finishes.
        /// </summary>
        private static float _flyingUntil;

        /// <summary>
        /// _seen holds the time of the last Tick. A gap over 0.3 s means Tick stopped being called,
        /// for example because the pair left the hands, and the hold starts over. _told limits the
        /// ready shout to once per hold.
        /// </summary>
        private float _held, _seen;
        private bool _told;

        internal string Forge(Legend legend)
        {
            // Re-forging drops any half-done hold and closes the flight window.
            Forget();
            return ", and on a full bar holding block " + Hold.ToString("0.#", CultureInfo.InvariantCulture) + " s sends Hugin and Munin to hunt for "
                + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s";
        }

        internal void Forget()
        {
            _held = _seen = 0f;
            _told = false;
            _flyingUntil = 0f;
        }

        internal void Tick(Player player, ItemDrop.ItemData item, RavenFeathers feathers, KnifeFlurry knives, BloodMarks marks)
        {
            // No new hold can begin while the ravens are out.
            if (player == null || item == null || Flying) return;
            bool fresh = Time.time - _seen > 0.3f;
            _seen = Time.time;
            // A stale tick, an empty bar or a busy player throws away the hold, so the hold must
            // be one unbroken press.
            if (fresh || !LegendCharge.Ready || LegendKit.Busy(player)) { _held = 0f; _told = false; return; }
            // Holding the button only builds time; the flight fires on release.
            if (Keys.Button("Block") || Keys.Button("JoyBlock"))
            {
                _held += Time.deltaTime;
                if (!_told && _held >= Hold) { _told = true; LegendKit.Shout(player, "legend_odins_ravens_flight_ready"); }
                return;
            }
            // Read before the reset. With Hold at 1 s, a release at 1.2 s gives ready; a release
            // at 0.8 s just drops the hold and spends nothing.
            bool ready = _held >= Hold;
            _held = 0f;
            _told = false;
            if (!ready || feathers == null) return;
            LegendCharge.Spend();
            _flyingUntil = Time.time + Lasts + 0.5f;
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            OdinsTwinBlades.Show(Look, player.GetCenterPoint());
            LegendKit.Shout(player, "legend_odins_ravens_flight");
            LegendHold.Loosed("OdinsRavens", true);
            Supporters.Run(Hunt(player, item, feathers, knives, marks));
        }

        private IEnumerator Hunt(Player player, ItemDrop.ItemData item, RavenFeathers feathers, KnifeFlurry knives, BloodMarks marks)
        {
            float until = Time.time + Lasts;
            int beat = 0;
            var cut = new System.Collections.Generic.HashSet<Character>();
            RavenWings huginBird = RavenWings.Orbit("MP_RavenWings_Hugin", player.transform, Orbit, Height, Lasts, 0f, 0.9f);
            RavenWings muninBird = RavenWings.Orbit("MP_RavenWings_Munin", player.transform, Orbit, Height, Lasts, Mathf.PI, 0.9f);
            while (Time.time < until)
            {
                // If the player is gone or dead, the birds leave and no marks are opened.
                if (player == null || player.IsDead() || item == null) { _flyingUntil = 0f; Home(huginBird, muninBird); yield break; }
                // Even beats belong to Hugin, odd beats to Munin.
                bool hugin = beat % 2 == 0;
                // Used only for the launch point when a bird failed to appear. Beat 0 sits at 0°
                // and beat 1 at 47 + 180 = 227°, so successive shots fan out around the player.
                float spread = (beat * 47f + (hugin ? 0f : 180f)) * Mathf.Deg2Rad;
                RavenWings bird = hugin ? huginBird : muninBird;
                Vector3 launch = bird != null ? bird.transform.position : player.transform.position + new Vector3(Mathf.Cos(spread), 0f, Mathf.Sin(spread)) * Orbit + Vector3.up * Height;
                float reach = Range * LegendGrowth.Reach(item);
                Character target = LegendKit.Nearest(player, player.transform.position, reach, cut);
                if (target != null)
                {
                    Vector3 dir = target.GetCenterPoint() - launch;
                    // Munin carries the knife flurry's made object when there is one; Hugin always
                    // carries its own feather.
                    GameObject bearer = !hugin && knives != null && knives.Made != null ? knives.Made : feathers.Of(hugin);
                    // The launch effect shows on every Hugin beat, but on Munin beats only when
                    // LegendFx.Loud is set.
                    if (hugin || LegendFx.Loud)
                        OdinsTwinBlades.Show(Look, launch, LegendFx.Big(0.7f, 1.0f));
                    feathers.Fly(player, item, bearer, launch, dir, marks, Share);
                }
                beat++;
                // The clamp keeps a zero or negative Every from running the loop every frame.
                yield return new WaitForSeconds(Mathf.Max(0.05f, Every));
            }
            // Clearing the window here, instead of waiting out the half-second margin, lets Tick
            // resume at once.
            _flyingUntil = 0f;
            Home(huginBird, muninBird);
            if (player == null || player.IsDead() || marks == null) yield break;
            int opened = 0;
            // Only foes whose Open returned more than zero are counted as opened.
            foreach (Character target in marks.Near(player, player.transform.position, Range * LegendGrowth.Reach(item)))
                if (marks.Open(player, item, target) > 0) opened++;
            OdinsTwinBlades.Show(Look, player.GetCenterPoint());
            // With a dive share, a spirit blow lands on every foe around the player.
            if (FinalShare > 0f)
            {
                float radius = FinalRadius * LegendGrowth.Reach(item);
                OdinsTwinBlades.Show(Dive, player.transform.position + player.transform.forward * 2.5f, LegendFx.Big(0.8f, 1.3f));
                LegendFlourish.Land(player.transform.position, radius, new Color(1f, 0.55f, 0.25f), 1.3f);
                var raw = new HitData.DamageTypes { m_spirit = LegendKit.Roll(player, item, FinalShare) };
                var near = new System.Collections.Generic.List<Character>(16);
                OdinsTwinBlades.Around(player, player.transform.position, radius, near);
                // Each foe is pushed along the line from the player out to that foe.
                foreach (Character target in near)
                    JarlPowers.Strike(player, item, target, raw, 90f, 2f, target.transform.position - player.transform.position);
            }
            Plugin.Detail("Supporter legendaries: the ravens came home and opened " + opened + " marked foe(s).");
        }

        private static void Home(RavenWings hugin, RavenWings munin)
        {
            if (hugin != null) hugin.Leave();
            if (munin != null) munin.Leave();
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Without a bar, the text assumes a full bar of 12.
            int full = legend.Bar != null ? legend.Bar.Full : 12;
            // The dive text takes two extra values: the final blow's damage and its radius.
            return FinalShare <= 0f
                ? Loc.T("legend_power_ravens_flight", full.ToString(CultureInfo.InvariantCulture), Hold.ToString("0.#", CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture))
                : Loc.T("legend_power_ravens_flight_dive", full.ToString(CultureInfo.InvariantCulture), Hold.ToString("0.#", CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * FinalShare).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(FinalRadius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
