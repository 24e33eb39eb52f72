using System;
using System.Collections.Generic;
using UnityEngine;
using CysaRa.Content;
using static CysaRa.Content.Nornahjol;

namespace CysaRa.Content
{
    /// <summary>
    /// The first norn. A swing fires a fan of gold arcs; a heavy strike is the
    /// Verdict — a ground ring with shockwave and lightning that strikes
    /// everything around, followed by a wider fan of arcs. Rest starts a
    /// cooldown that Ready reports on.
    /// </summary>
    internal sealed class NornOrlog : NornForm
    {
        /// <summary>
        /// The clone made by Forge for the arcs. While it is null, Fan fires nothing, and the
        /// Verdict still rings and strikes but sends no arcs after it.
        /// </summary>
        internal GameObject Made;
        private float _readyAt;

        internal override string Key => "orlog";
        internal override string Word => "orlog";

        /// <summary>
        /// Ready is true from the start and after Forge or Forget, because both set _readyAt back
        /// to zero.
        /// </summary>
        internal bool Ready => Time.time >= _readyAt;

        /// <summary>Arcs in one fan, each a share of the strength.</summary>
        internal int Arcs = 3;
        /// <summary>One arc's share of the whole strength.</summary>
        internal float ArcShare = 0.7f;
        /// <summary>Metres per second an arc flies.</summary>
        internal float Speed = 34f;
        /// <summary>Metres an arc flies at the base reach.</summary>
        internal float Range = 20f;
        /// <summary>
        /// Hold is not read anywhere in this class.
        /// </summary>
        internal float Hold = 1.1f;
        /// <summary>A target's share of the whole strength inside the inner ring of a Verdict.</summary>
        internal float Share = 5f;
        /// <summary>Metres the Verdict ring reaches at full scale and the base reach. It extends with the Reach rank.</summary>
        internal float Radius = 14f;
        /// <summary>The ring at the middle. A target here is struck in full.</summary>
        internal float Inner = 5f;
        /// <summary>Part of Share a target beyond the inner ring takes.</summary>
        internal float Outer = 0.5f;
        /// <summary>
        /// The scale a heavy strike passes to Verdict. Verdict clamps it to 0.1 through 2, so at
        /// 0.45 the ring reaches Lerp(0.55, 1, 0.45) ≈ 0.75 of Radius.
        /// </summary>
        internal float Judgement = 0.45f;
        /// <summary>
        /// Push and StaggerBy are multiplied by the Verdict's scale before each target is struck.
        /// </summary>
        internal float Push = 260f;
        internal float StaggerBy = 12f;
        internal float VerdictStamina = 30f;
        /// <summary>Seconds after a rest before the form is ready again.</summary>
        internal float Cooldown = 25f;

        // The prefab cloned for the arcs.
        internal string Source = "projectile_beam";
        // The Verdict's effects.
        internal string Gate = "fx_GP_Activation";
        internal string Vanish = "vfx_odin_despawn";
        internal string Ring = "fx_DvergerMage_Nova_ring";
        internal string Charge = "fx_DvergerMage_Support_start";
        internal string Sound = "sfx_frozenking_doubleslam_explosion";
        /// <summary>Played with the Verdict alongside Sound.</summary>
        internal string Thunder = "sfx_thunder";

        internal NornOrlog()
        {
            Grip = "THSwordSlayer";
            Element = HitData.DamageType.Fire;
            Cut = HitData.DamageType.Slash;
            Uses = 6;
            Lasts = 30f;
            Weight = 4f;
            Bite = 2.2f;
            Stamina = 18f;
            HeavyStamina = 28f;
        }

        internal override string Forge(Legend legend)
        {
            _readyAt = 0f;
            // The arcs are cloned under the legend's own prefab name with a "_Verdict" suffix. An
            // empty return means the clone failed.
            Made = LegendKit.Clone(legend.Prefab + "_Verdict", Source, Gold, 3.2f, 3.2f);
            return Made != null ? ", and the Norns' own blade for the best face and the Verdict" : "";
        }

        internal override void Forget() => _readyAt = 0f;
        /// <summary>
        /// The cooldown is never shorter than a second, even when Cooldown is zero or negative.
        /// </summary>
        internal void Rest() => _readyAt = Time.time + Mathf.Max(1f, Cooldown);

        // A swing fires the fan of arcs.
        internal override void Swung(Player player, ItemDrop.ItemData item, Legend legend)
            => Fan(player, item, legend, Arcs, ArcShare, 10f);

        internal override void Struck(Player player, ItemDrop.ItemData item, Legend legend)
            => Verdict(player, item, legend, Judgement);

        /// <summary>
        /// The strength out over a wedge in the direction the player is looking,
        /// every piece arcing its own way: in a spread, not all along one line.
        /// </summary>
        void Fan(Player player, ItemDrop.ItemData item, Legend legend, int many, float share, float spread)
        {
            if (Made == null) return;

            Vector3 forward = Aim(player);
            Vector3 from = Clear(player, forward, 1.7f);
            float reach = Range * LegendGrowth.Reach(item);
            // Between one and nine arcs. A count of one flies straight ahead, because the Lerp
            // below would divide by zero.
            many = Mathf.Clamp(many, 1, 9);
            for (int i = 0; i < many; i++)
            {
                // Arcs are spread evenly from -spread to +spread degrees around the vertical axis.
                // With three arcs at 10 degrees they fly at -10, 0 and +10.
                float angle = many == 1 ? 0f : Mathf.Lerp(-spread, spread, i / (float)(many - 1));
                Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * forward;
                float roll = LegendKit.Roll(player, item, share);
                Projectile coin = LegendKit.Shoot(Made, player, item, from, direction, Speed,
                    Blow(roll, legend), 40f, reach / Mathf.Max(1f, Speed) + 0.1f);
                Hook(coin, player, item, legend);
            }
        }

        /// <summary>
        /// The payoff: the ring goes out at the given scale, and everything in
        /// it is struck — in full within the inner ring, less beyond it — and a
        /// wider fan of arcs follows.
        /// </summary>
        internal void Verdict(Player player, ItemDrop.ItemData item, Legend legend, float scale)
        {
            if (player == null || item == null || player.IsDead()) return;
            scale = Mathf.Clamp(scale, 0.1f, 2f);

            Vector3 ahead = OdinsRavens.Flat(player.transform.forward);
            // The ring is centred on the ground two metres ahead of the player, along the
            // flattened facing.
            Vector3 center = LegendKit.Ground(player.transform.position + ahead * 2f);
            float radius = Radius * LegendGrowth.Reach(item) * Mathf.Lerp(0.55f, 1f, scale);
            // The inner ring grows with Reach but not with scale, while the outer radius shrinks
            // with scale. With a small enough scale, every target can fall inside the inner ring.
            float inner = Inner * LegendGrowth.Reach(item);
            Color gold = Gold;

            NaeglingLook.Show(Gate, center + Vector3.up * 0.4f, LegendFx.Big(1f, 1.5f) * radius / 7f, gold);
            NaeglingLook.Show(Ring, center + Vector3.up * 0.2f, LegendFx.Big(1f, 1.4f) * radius / 3f, gold);
            // A vanish at the player goes with it.
            NaeglingLook.Plain(Vanish, player.transform.position, LegendFx.Big(1f, 1.3f));
            NaeglingLook.Plain("fx_eikthyr_forwardshockwave", center, LegendFx.Big(0.9f, 1.3f) * radius / 8f);
            // Between three and six lightning bolts are spaced evenly around the circle at 60% of
            // the radius.
            for (int i = 0, sparks = LegendFx.Many(3, 6); i < sparks; i++)
            {
                Vector3 bolt = LegendKit.Ground(center + Quaternion.Euler(0f, 360f * i / sparks, 0f)
                    * Vector3.forward * radius * 0.6f);
                NaeglingLook.Show("fx_Lightning", bolt, 1f, gold);
            }
            NaeglingLook.Sound(Sound, center);
            NaeglingLook.Sound(Thunder, center);

            List<Character> struck = new List<Character>(32);
            OdinsTwinBlades.Around(player, center + Vector3.up * 0.8f, radius, struck);
            foreach (Character target in struck)
            {
                Vector3 back = OdinsRavens.Flat(target.transform.position - center);
                // The gap is measured in 3D, so height counts toward it, while the push direction
                // is flattened.
                float gap = (target.transform.position - center).magnitude;
                float share = (gap <= inner ? Share : (Share * Outer)) * scale;
                float roll = LegendKit.Roll(player, item, share);
                Strike(player, item, target, Blow(roll, legend), Push * scale, StaggerBy * scale, back);
                // A stagger is applied again after Strike, but only to targets that survived.
                if (!target.IsDead()) target.Stagger(back);
            }

            // The follow-up fan is larger than a swing's. At scale 0.45 it has round(3 + 0.9) = 4
            // arcs, each at 0.7 × 1.45 ≈ 1.02 of strength, spread over ±24 degrees.
            Fan(player, item, legend, Mathf.RoundToInt(Arcs + 2f * scale), ArcShare * (1f + scale), 24f);
        }

        /// <summary>Gold rising at the player's head; returns the effect's name.</summary>
        internal string Hum(Player player)
        {
            NaeglingLook.Hand(Charge, HeadAt(player), Gold);
            return Charge;
        }

        internal override string Describe(ItemDrop.ItemData item)
            => Loc.T("legend_power_nornahjol_orlog", N(LegendKit.Might(item) * Share));
    }
}
