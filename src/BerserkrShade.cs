using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Berserkr Sálir. A loosed shade slides out low along the aimed line and
    // glides through every living thing it crosses in a straight line. It
    // never breaks on the first body it meets; only terrain stops it.

    internal sealed class BerserkrShade
    {
        internal float Share = 0.3f;          // share of the sword's might the shade carries
        internal float Speed = 38f;
        internal float Range = 22f;          // flat drift; only terrain cuts it short
        internal float Cooldown = 0.3f;
        internal int Fan = 3;                    // blades sent off at once after dark
        internal float Spread = 14f;             // the outer ones leaning off the middle one
        internal float Push = 18f;
        internal float Scale = 1f;
        internal string Source = "bow_projectile_frost";
        internal string Cast = "vfx_ColdBall_launch";
        internal string Hit = "vfx_ghost_hit";
        internal string NightHit = "fx_lightningweapon_hit";
        internal string Sound = "sfx_ghost_attack";
        internal GameObject Made;
        private float _next;
        internal string Forge(Legend legend, GameObject prefab)
        {
            _next = 0f;
            var look = SkofnungLooks.Ghost(prefab, legend.HaloColour);
            Made = LegendKit.Clone(legend.Prefab + "_Shade", Source,
                legend.HaloColour, 2.4f, 3f);
            // An empty string back means the clone could not be made and this power adds nothing
            // to the sword's line; Loose also stays silent while Made is null.
            if (Made == null) return "";
            var pj = Made.GetComponent<Projectile>();
            pj.m_gravity = 0f; pj.m_drag = 0f; pj.m_aoe = 0f;
            pj.m_rayRadius = 0.45f;
            // The whole of the power: nothing stops it until terrain does.
            pj.m_onlyStopOnTerrain = true;
            // Neither kind of hit may pin the shot in place, so after a contact it keeps drifting
            // until its life runs out or terrain ends it.
            pj.m_stayAfterHitStatic = false;
            pj.m_stayAfterHitDynamic = false;
            pj.m_canHitWater = false;
            // When the ghost look is made, the clone's own meshes are hidden
            // so only the shade shows.
            if (look != null)
                foreach (var mr in Made.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
            Made.transform.localScale = Vector3.one * Scale;
            string make = Mathf.RoundToInt(Range)
                .ToString(CultureInfo.InvariantCulture);
            return ", a ghost blade off every swing that passes through everything for " + make + " m"
                + (look != null ? " wearing the sword's own shape" : "");
        }
        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead() || Time.time < _next)
                return; // not ready, or still cooling between draws
            // The 0.05 s floor keeps a zero or negative Cooldown from letting every call fire.
            _next = Time.time + Mathf.Max(0.05f, Cooldown);
            var from = player.GetCenterPoint() + Vector3.up * 0.2f;
            var dir = player.GetAimDir(from);
            // A near-zero aim falls back to the body's facing so Normalize never works on a zero
            // vector.
            if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
            dir.Normalize();
            // Growth lengthens the reach.
            float reach = Range * LegendGrowth.Reach(item);
            // By day exactly one blade flies; after dark Fan is held to 1..7 whatever it is set
            // to.
            int many = Skofnung.Dark ? Mathf.Clamp(Fan, 1, 7) : 1;
            for (int i = 0; i < many; i++)
            {
                // Blades spread evenly from -Spread to +Spread: with 3 and 14°, that is -14°, 0°
                // and +14°.
                float angle = many == 1 ? 0f : Mathf.Lerp(-Spread, Spread, i / (float)(many - 1));
                var aim = Quaternion.AngleAxis(angle, Vector3.up) * dir;
                float bite = LegendKit.Roll(player, item, Share);
                var pj = LegendKit.Shoot(Made, player, item, from + aim * 0.8f,
                    aim, Speed, Skofnung.Bite(bite), Push, reach / Speed + 0.05f);
                if (pj == null) continue;
                // Each shot carries the ghost look and keeps its own set of
                // creatures already passed through.
                SkofnungLooks.Carry(pj.transform, 1f);
                // Each blade gets its own set, so two blades of one fan can each touch the same
                // creature once.
                var met = new System.Collections.Generic.HashSet<Character>();
                pj.m_onHit = (collider, point, water) => Through(collider, point, met);
            }
            Skofnung.Hand(Cast, from);
            Skofnung.Show(Sound, from);
        }
        private void Through(Collider met, Vector3 point,
            System.Collections.Generic.HashSet<Character> through)
        {
            // A shade slides through; each creature shows one touch of it and
            // none of it stops the drift. Night swaps in a different hit.
            var hit = LegendKit.Struck(met);
            // A second contact with a creature already passed shows nothing; contacts with no
            // creature behind them always show.
            if (hit != null && !through.Add(hit)) return;
            string key = Skofnung.Dark ? NightHit : Hit;
            Skofnung.Show(key, point);
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            string bite = Mathf.RoundToInt(LegendKit.Might(item) * Share)
                .ToString(CultureInfo.InvariantCulture);
            string dist = Mathf.RoundToInt(Range * LegendGrowth.Reach(item))
                .ToString(CultureInfo.InvariantCulture);
            string many = Mathf.Clamp(Fan, 1, 7)
                .ToString(CultureInfo.InvariantCulture);
            return Loc.T("legend_power_skofnung_shade", new object[] { bite, dist, many });
        }
    }
}
