// The plug-in's own ThreeEvils, written from its users: Tyrfing's three evil deeds, blows that follow a run of swings.
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The three evils: swings of the sword build toward Chain (a later step of a combo counts for more:
    /// the step's chain level plus one). When the chain is full, Blows more strikes follow, Gap seconds
    /// apart: each strikes every foe within Radius of a point Reach ahead for Share of the sword's might;
    /// when none stands there, it hunts the nearest foe within Hunt metres and strikes it alone, harder by
    /// HuntShare. The last blow is the mighty one.
    /// </summary>
    internal sealed class ThreeEvils
    {
        internal int Chain = 3;
        internal int Blows = 3;
        internal float Gap = 0.2f;
        internal float Share = 0.5f;
        internal float Radius = 2.5f;
        internal float Reach = 2.5f;
        internal float Hunt = 12f;
        internal float HuntShare = 1.5f;
        internal float Push = 40f;
        internal float Stagger = 2f;
        internal string Look = "";
        internal string Sound = "";
        internal string Mighty = "";

        private int _built;

        internal void Swung(Player player, ItemDrop.ItemData item, Legend legend, int chainLevel)
        {
            if (player == null || item == null) return;
            _built += Mathf.Max(0, chainLevel) + 1;
            if (_built < Chain) return;
            _built = 0;
            Supporters.Run(Loose(player, item));
        }

        private IEnumerator Loose(Player player, ItemDrop.ItemData item)
        {
            for (int blow = 0; blow < Blows; blow++)
            {
                yield return new WaitForSeconds(Gap);
                if (player == null || player.IsDead()) yield break;
                bool last = blow == Blows - 1;
                Vector3 facing = player.transform.forward;
                facing.y = 0f;
                facing = facing.sqrMagnitude < 0.0001f ? Vector3.forward : facing.normalized;
                Vector3 at = player.transform.position + facing * Reach;
                float might = LegendKit.Roll(player, item, Share);
                int struck = 0;
                foreach (Character who in Character.GetAllCharacters())
                {
                    if (!Foe(player, who) || Vector3.Distance(who.transform.position, at) > Radius) continue;
                    Blow(player, who, might, facing);
                    struck++;
                }
                if (struck == 0)
                {
                    Character prey = null;
                    float best = Hunt;
                    foreach (Character who in Character.GetAllCharacters())
                    {
                        if (!Foe(player, who)) continue;
                        float far = Vector3.Distance(who.transform.position, player.transform.position);
                        if (far > best) continue;
                        best = far;
                        prey = who;
                    }
                    if (prey != null)
                    {
                        at = prey.transform.position;
                        Vector3 to = prey.transform.position - player.transform.position;
                        to.y = 0f;
                        Blow(player, prey, might * HuntShare, to.sqrMagnitude < 0.01f ? facing : to.normalized);
                    }
                }
                string look = last && !string.IsNullOrEmpty(Mighty) ? Mighty : Look;
                if (!string.IsNullOrEmpty(look)) LegendFx.Show(look, at + Vector3.up, Quaternion.LookRotation(facing), last ? 1.4f : 1f, 2f, FxNear.Push);
                OdinsTwinBlades.Show(Sound, at);
            }
        }

        private static bool Foe(Player player, Character who)
        {
            if (who == null || who == player || who.IsDead()) return false;
            return who.IsPlayer() ? CysaRa.Api.PowerApi.CanHit(player, who, true) : LegendPowers.Foe(player, who);
        }

        private void Blow(Player player, Character who, float might, Vector3 dir)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = might;
            hit.m_pushForce = Push;
            hit.m_staggerMultiplier = Stagger;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = dir;
            hit.SetAttacker(player);
            who.Damage(hit);
        }

        internal string Forge(Legend legend)
        {
            _built = 0;
            return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) + " swings are followed by "
                + Blows.ToString(CultureInfo.InvariantCulture) + " evil blows";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_tyrfing_three_evils",
                Chain.ToString(CultureInfo.InvariantCulture),
                Blows.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Hunt).ToString(CultureInfo.InvariantCulture));
        }
    }
}
