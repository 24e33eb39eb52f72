using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// raven_feathers - a feather thrown from either hand, Huginn's or Munin's,
    /// tinted with the raven pair's halo. Each feather carries a share of the
    /// weapon as spirit damage and lays one blood mark on the foe it reaches.
    /// </summary>
    internal sealed class RavenFeathers
    {
        /// <summary>
        /// Fraction of the weapon's rolled damage carried by each swing feather as spirit damage.
        /// </summary>
        internal float Share = 0.25f;
        internal float Speed = 36f;
        internal float Range = 34f;
        internal float Cooldown = 0.45f;
        internal string Source = "fallenvalkyrie_feather_projectile";
        internal string Sound = "sfx_crow_death";
        internal string Cast = "vfx_crow_death";

        internal GameObject Hugin;
        internal GameObject Munin;
        private float _next;

        /// <summary>Resets the cooldown and forges both feathers.</summary>
        internal string Forge(Legend legend)
        {
            _next = 0f;
            RavenPair pair = LegendLibrary.StateOf<RavenPair>(legend, "raven_pair");
            // Without a raven pair both feathers fall back to the legend's own halo and look
            // alike.
            Color hugin = pair != null ? pair.HuginHalo : legend.HaloColour;
            Color munin = pair != null ? pair.MuninHalo : legend.HaloColour;
            Hugin = Feather(legend.Prefab + "_HuginFeather", hugin);
            Munin = Feather(legend.Prefab + "_MuninFeather", munin);
            // Only Huginn's feather decides the tooltip text; Munin failing alone still leaves it
            // described.
            return Hugin == null
                ? ""
                : ", a raven feather on every swing out to "
                  + Mathf.RoundToInt(Range).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        private GameObject Feather(string name, Color tone)
        {
            // A failed clone yields null, and every later use of that feather is skipped.
            GameObject made = LegendKit.Clone(name, Source, tone, 2.2f, 2.5f);
            if (made == null)
            {
                return null;
            }

            Projectile projectile = made.GetComponent<Projectile>();
            projectile.m_gravity = 0.5f;
            projectile.m_drag = 0f;
            projectile.m_aoe = 0f;
            projectile.m_rayRadius = 0.2f;
            // Both stay flags are off so a feather is removed on any hit instead of lingering in
            // the world.
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_doOwnerRaytest = false;
            return made;
        }

        /// <summary>Huginn's feather, or Munin's for the other hand when there is one.</summary>
        internal GameObject Of(bool hugin) => hugin || Munin == null ? Hugin : Munin;

        /// <summary>
        /// Throws one feather from a hand along the player's aim, at most once
        /// per Cooldown.
        /// </summary>
        internal void Loose(Player player, ItemDrop.ItemData item, bool hugin, BloodMarks marks)
        {
            GameObject made = Of(hugin);
            if (made == null || player == null || item == null || Time.time < _next)
            {
                return;
            }

            // The cooldown is shared by both hands; a Munin throw inside the window of a Hugin
            // throw is dropped.
            _next = Time.time + Cooldown;
            Vector3 from = OdinsTwinBlades.HandOf(player, hugin);
            Vector3 way = player.GetAimDir(from);
            // A near-zero aim would normalize to nothing, so the player's facing is used instead.
            if (way.sqrMagnitude < 0.01f)
            {
                way = player.transform.forward;
            }

            way.Normalize();
            // Starts half a metre out along the aim so the feather does not spawn inside the hand.
            Fly(player, item, made, from + way * 0.5f, way, marks, Share);
            OdinsTwinBlades.Hand(Cast, from);
        }

        /// <summary>
        /// One feather from a given point and direction, carrying
        /// <paramref name="share"/> of the weapon as spirit damage and flying as far
        /// as the weapon's reach allows. A feather that reaches a foe lays one mark.
        /// </summary>
        internal Projectile Fly(Player player, ItemDrop.ItemData item, GameObject made,
            Vector3 from, Vector3 way, BloodMarks marks, float share)
        {
            HitData.DamageTypes burst = new HitData.DamageTypes();
            burst.m_spirit = LegendKit.Roll(player, item, share);
            // Range grows with the weapon's reach. Lifetime is distance over speed plus 0.1 s:
            // with Range 34, reach 1 and Speed 36, about 1.04 s.
            float reach = Range * LegendGrowth.Reach(item);
            Projectile projectile = LegendKit.Shoot(made, player, item, from, way, Speed, burst, 15f, reach / Speed + 0.1f);
            if (projectile != null && marks != null)
            {
                // Anything the feather hits that resolves to a character takes one mark; Lay
                // itself rejects non-foes and the dead.
                projectile.m_onHit = (hit, point, water) =>
                {
                    Character struck = LegendKit.Struck(hit);
                    if (struck != null)
                    {
                        marks.Lay(player, item, struck, 1);
                    }
                };
            }

            return projectile;
        }

        internal string Describe(ItemDrop.ItemData item) =>
            Loc.T("legend_power_ravens_feathers",
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
