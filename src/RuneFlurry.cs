using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The rune flurry: every fifth landed punch in an unbroken chain strikes
    /// the target with a quick run of blows, then bursts at its place,
    /// striking every character in the radius.
    /// </summary>
    internal sealed class RuneFlurry
    {
        /// <summary>The chain that counts, the window it holds through, the blows and their gap.</summary>
        internal int Chain = 5;
        internal float Window = 2.5f, Gap = 0.09f;
        internal int Blows = 6;

        /// <summary>Each blow's share of might, and the burst's share, radius, push and stagger.</summary>
        internal float Share = 0.12f, Burst = 0.5f, Radius = 3.5f, Push = 120f, Stagger = 2.5f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;

        /// <summary>The blows' effect, the burst's effect and the burst's sound.</summary>
        internal string Tap = "vfx_HitSparks";
        internal string Look = "fx_JotunWitch_MagicBlast", Sound = "sfx_jotunwitch_attackblast";

        /// <summary>Recent punch counter, its last stamp, and the busy guard.</summary>
        private int _count;
        private float _last;
        private bool _busy;

        /// <summary>The punch's chain, for the report line.</summary>
        internal string Forge()
        {
            _count = 0;
            _busy = false;
            return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) +
                   "th punch in a chain looses the rune flurry";
        }

        /// <summary>Counts landed punches; a chain broken past the window starts over, and a full chain begins the flurry on the target.</summary>
        internal void Land(Player player, ItemDrop.ItemData item, Character target)
        {
            // Punches landed while a flurry runs are not counted toward the next chain.
            if (player == null || item == null || target == null || _busy) return;
            // A gap longer than the window restarts the count, so the punch after a long pause is
            // counted as the first.
            if (Time.time - _last > Window)
                _count = 0;
            _last = Time.time;
            _count++;
            if (_count < Chain) return;
            // The count resets as the flurry starts, so the next flurry needs another full chain.
            _count = 0;
            _busy = true;
            Supporters.Run(Flurry(player, item, target));
        }

        /// <summary>The blows on the target, each a gap apart while both live, then the burst at its place.</summary>
        private IEnumerator Flurry(Player player, ItemDrop.ItemData item, Character target)
        {
            var at = target.GetCenterPoint();
            for (var i = 0; i < Blows; i++)
            {
                if (player == null || player.IsDead() || item == null || target == null || target.IsDead())
                    break;
                // Follows the target each blow, so the burst falls where it was last seen alive.
                at = target.GetCenterPoint();
                var huck = new HitData.DamageTypes();
                huck.m_blunt = OdinsTwinBlades.Roll(player, item, Share);
                MagicGloves.Strike(player, item, target, huck, 8f, 0.4f,
                    target.transform.position - player.transform.position);
                var rnd = UnityEngine.Random.insideUnitCircle * 0.35f;
                OdinsTwinBlades.Show(Tap, at + new Vector3(rnd.x, rnd.y * 0.6f, 0f));
                yield return new WaitForSeconds(Gap);
            }
            // The guard lifts before the burst, so counting resumes even when the burst is
            // skipped.
            _busy = false;
            // Only the local wielder looses the burst.
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer)
                yield break;
            // If the target is gone, the burst falls at the last place it was seen.
            if (target != null)
                at = target.GetCenterPoint();
            MagicGloves.Look(Look, at, Quaternion.identity, LegendFx.Big(0.55f, 1f), 4f);
            OdinsTwinBlades.Show(Sound, at);
            var bystanders = new List<Character>(16);
            OdinsTwinBlades.Around(player, at, Radius * LegendGrowth.Reach(item), bystanders);
            var kill = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Burst));
            foreach (Character t in bystanders)
                MagicGloves.Strike(player, item, t, kill, Push, Stagger,
                    t.transform.position - at);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_rune_flurry"));
            Plugin.Detail("Supporter legendaries: the rune flurry burst over " + bystanders.Count + ".");
        }

        /// <summary>The flurry and its numbers, for the per-level text.</summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float s = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_rune_flurry",
                Chain.ToString(CultureInfo.InvariantCulture), Blows.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(s * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(s * Burst).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }
}
