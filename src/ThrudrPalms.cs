/*
 * Adds lightning to each punch: Rider supplies extra damage from the item's rolled share, and
 * Landed shows a spark, may stagger the target, and counts blows into a run. A run continues while
 * blows land no more than Window seconds apart. The Chain-th blow resets the count and starts a
 * Clapping coroutine that strikes every character found in a ring around the target. With Chain 5
 * and Window 1.6, five blows 1 s apart clap on the fifth, while a 2 s pause restarts the count at
 * one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;
namespace CysaRa.Content
{
    // THRUDR'S PALMS
    //
    // Lightning rides every blow with a chance to stun, and every run of Chain of them
    // claps thunder out from the blow.
    internal sealed class ThrudrPalms
    {
        internal float Share = 0.16f;
        internal float Stun = 0.12f;
        internal int Chain = 5;
        internal float Window = 1.6f;

        internal float Clap = 0.6f;
        internal float Radius = 4.5f;
        internal float Push = 60f;
        internal float Stagger = 3f;
        internal string Look = "fx_lightningweapon_hit";
        internal string Sound = "sfx_weapons_lightning_impact";
        internal string ClapLook = "fx_chainlightning_spread";
        internal string ClapSound = "sfx_thunder";

        private int _count;
        private float _last;

        internal string Forge(Legend legend)
        {
            _count = 0;
            _last = 0f;
            return ", every punch a lightning palm with a chance to stun, and every " +
                Mathf.Clamp(Chain, 2, 12) + "th blow in a run claps thunder out to " +
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m";
        }

        internal void Forget()
        {
            _count = 0;
        }

        /// <summary>
        /// Uses the same Roll as the clap, with Share in place of Clap.
        /// </summary>
        internal float Rider(Player player, ItemDrop.ItemData item)
        {
            return LegendKit.Roll(player, item, Share);
        }

        internal void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character who, Vector3 point)
        {
            if (player == null || item == null || who == null)
            {
                return;
            }

            ThrudhendrLooks.Show(Look, point, 0.8f);

            // Bosses and dead targets are never staggered; otherwise the chance is Stun clamped to
            // 0..1, 12% by default.
            if (!who.IsDead() && !who.IsBoss() && Random.value < Mathf.Clamp01(Stun))
            {
                // Flattened so the stagger is horizontal; when the two stand within 0.1 m, the
                // player's facing is used instead of a near-zero direction.
                Vector3 push = who.transform.position - player.transform.position;
                push.y = 0f;
                who.Stagger(push.sqrMagnitude > 0.01f ? push.normalized : player.transform.forward);
                ThrudhendrArc.Strike(point + Vector3.up * 0.6f, point - Vector3.up * 0.4f,
                    0.25f, 0.05f, 0.25f, 1.5f);
                Thrudhendr.Show(Sound, point);
            }

            // The gap is floored at 0.2 s, and the count resets before this blow is added, so a
            // late blow starts a new run at one.
            if (Time.time - _last > Mathf.Max(0.2f, Window))
            {
                _count = 0;
            }
            _last = Time.time;
            _count++;
            // Chain is kept within 2..12, the same clamp that Forge and Describe print.
            if (_count < Mathf.Clamp(Chain, 2, 12))
            {
                return;
            }
            _count = 0;

            // The target's position is taken now, so the clap centres where the target stood even
            // if it moves or dies during the coroutine.
            Supporters.Run(Clapping(player, item, legend, who.transform.position));
        }

        // A clap: every enemy within the ring is struck as though the belt had been swung
        // at them.
        private IEnumerator Clapping(Player player, ItemDrop.ItemData item, Legend legend, Vector3 at)
        {
            // The ring widens with the item's Reach, as does the radius Describe prints.
            float wide = Radius * LegendGrowth.Reach(item);
            Vector3 ground = LegendKit.Ground(at);
            ThrudhendrLooks.Show(ClapLook, ground + Vector3.up * 0.4f, LegendFx.Big(0.8f, 1.2f));
            Thrudhendr.Show(ClapSound, ground);
            ThrudhendrRing.Burst(ground, 0.4f, wide, 0.35f, ThrudhendrLooks.Hot, 0.14f);
            ThrudhendrRing.Burst(ground, 0.3f, wide * 0.8f, 0.5f, ThrudhendrLooks.Deep, 0.28f);

            yield return new WaitForSeconds(0.05f);
            // Re-checked after the 0.05 s wait, since the player or item may be gone by then.
            if (player == null || item == null || player.IsDead())
            {
                yield break;
            }

            List<Character> among = new List<Character>(12);
            OdinsTwinBlades.Around(player, ground + Vector3.up * 0.9f, wide, among);
            int arcs = 0;
            foreach (Character c in among)
            {
                // Each target rolls its own damage.
                float per = LegendKit.Roll(player, item, Clap);
                Vector3 heading = c.transform.position - ground;
                Thrudhendr.Strike(player, item, c, Thrudhendr.Bolt(per), Push, Stagger, heading);
                // The post-increment lets the first six targets get a drawn arc; later ones are
                // struck without one.
                if (arcs++ < 6)
                {
                    ThrudhendrArc.Strike(ground + Vector3.up * 1.2f,
                        c.GetCenterPoint(), 0.25f, 0.05f, 0.35f, 0f);
                }
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_thrudhendr_palms",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stun * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.Clamp(Chain, 2, 12).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
