// The plug-in's own UnicornStampede, written from its users: a herd of spirit unicorns that tramples a strip of ground.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A stampede: a herd of glowing unicorns runs from a point along a flat heading, Length metres long
    /// and Width wide, and every foe in that strip is trampled once for the damage and pushed along the
    /// heading (both scaled by the pvp share against players). The Sparkleguard's Laugh it off and the
    /// Sassbreaker's herd start it. While the trampling blows land, Trampling is up, so the damage hooks
    /// leave them alone.
    /// </summary>
    internal static class UnicornStampede
    {
        private const string Look = "vfx_HitSparks";
        private const float Speed = 20f;
        private const float Step = 0.1f;

        /// <summary>True while the herd's own blows land.</summary>
        internal static bool Trampling { get; private set; }

        /// <summary>How many stampedes ran this session.</summary>
        internal static int Herds { get; private set; }

        internal static void Run(Player player, ItemDrop.ItemData held, Vector3 from, Vector3 heading, int count,
            float width, float length, float damage, float push, Color tint, float pvp)
        {
            if (player == null || player.IsDead() || count <= 0 || length <= 0f) return;
            heading.y = 0f;
            heading = heading.sqrMagnitude < 0.0001f ? Vector3.forward : heading.normalized;
            Herds++;
            Supporters.Run(Charge(player, from, heading, count, Mathf.Max(0.5f, width), length, damage, push, tint, pvp));
        }

        private static IEnumerator Charge(Player player, Vector3 from, Vector3 heading, int count,
            float width, float length, float damage, float push, Color tint, float pvp)
        {
            var struck = new HashSet<Character>();
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            float run = 0f;
            while (run < length)
            {
                if (player == null) yield break;
                float next = Mathf.Min(length, run + Speed * Step);
                // The herd spreads across the strip, one unicorn to each lane.
                for (int i = 0; i < count; i++)
                {
                    float lane = count == 1 ? 0f : (i / (float)(count - 1) - 0.5f) * width;
                    Vector3 at = from + heading * next + side * lane + Vector3.up * 0.8f;
                    GameObject fx = LegendFx.Steady(Look, at, Quaternion.LookRotation(heading), 1.2f, 1f, FxNear.Ground);
                    if (fx != null) LegendKit.Drench(fx, tint, 2f, false);
                }
                Trample(player, from, heading, side, width, run, next, damage, push, pvp, struck);
                run = next;
                yield return new WaitForSeconds(Step);
            }
        }

        private static void Trample(Player player, Vector3 from, Vector3 heading, Vector3 side, float width,
            float start, float end, float damage, float push, float pvp, HashSet<Character> struck)
        {
            Trampling = true;
            try
            {
                foreach (Character who in Character.GetAllCharacters())
                {
                    if (who == null || who == player || who.IsDead() || struck.Contains(who)) continue;
                    Vector3 offset = who.transform.position - from;
                    offset.y = 0f;
                    float along = Vector3.Dot(offset, heading);
                    if (along < start - 1f || along > end || Mathf.Abs(Vector3.Dot(offset, side)) > width * 0.5f) continue;
                    bool pvpHit = who.IsPlayer();
                    if (pvpHit ? !CysaRa.Api.PowerApi.CanHit(player, who, true) : !LegendPowers.Foe(player, who)) continue;
                    struck.Add(who);
                    float share = pvpHit ? pvp : 1f;
                    var hit = new HitData();
                    hit.m_damage.m_blunt = damage * share;
                    hit.m_pushForce = push * share;
                    hit.m_staggerMultiplier = pvpHit || who.IsBoss() ? 1f : 10f;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    hit.m_dir = heading;
                    hit.SetAttacker(player);
                    who.Damage(hit);
                }
            }
            finally
            {
                Trampling = false;
            }
        }
    }
}
