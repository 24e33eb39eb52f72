using System;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
	// One projectile per lit rune on each swing, fanned across a cone ahead of the wielder, each
	// with its own damage roll.
	internal sealed class RuneSpark
	{
		internal float Share = 0.09f;
		internal float Speed = 30f;

		// Metres a spark flies before it expires, scaled by the blade's growth.
		internal float Range = 16f;
		internal float Cooldown = 0.3f;
		internal float Blast = 1.6f;

		// Total degrees the volley fans across, centred on the aim line.
		internal float Spread = 28f;

		// Size of the rune glyph each spark carries.
		internal float Scale = 0.22f;

		internal float Fire = 0.5f;
		internal float Push = 15f;

		internal string Source = "Imp_fireball_projectile";

		internal string Cast = "vfx_FlameBall_launch";
		internal string Hit = "fx_Cinder_hit";
		internal string Sound = "sfx_imp_fireball_launch";

		internal GameObject Made;
		private float _next;

		// Clones the spark projectile from Source.
		internal string Forge(Legend legend)
		{
			_next = 0f;

			Made = LegendKit.Clone(legend.Prefab + "_Spark", Source, legend.HaloColour, 2.6f, 0f);

			if (Made == null) return "";

			Projectile made = Made.GetComponent<Projectile>();
			// No gravity or drag, so the spark flies straight at Speed until its lifetime runs
			// out.
			made.m_gravity = 0f;
			made.m_drag = 0f;
			made.m_aoe = Blast;
			made.m_rayRadius = 0.25f;

			// Nothing stays where it hit, and it does not hit water.
			made.m_stayAfterHitStatic = false;
			made.m_stayAfterHitDynamic = false;
			made.m_canHitWater = false;

			return ", every lit rune thrown off each swing out to "
				+ Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m";
		}

		// One spark per lit rune, no more often than Cooldown.
		internal void Loose(Player player, ItemDrop.ItemData item, Legend legend, int lit, Color tone)
		{
			if (Made == null || player == null || item == null || player.IsDead() || lit <= 0
				|| Time.time < _next) return;

			// The cooldown is floored at 0.05 s so that a zero or negative setting cannot fire
			// every frame.
			_next = Time.time + Mathf.Max(0.05f, Cooldown);

			Vector3 muzzle = player.GetCenterPoint() + Vector3.up * 0.3f;
			Vector3 aim = player.GetAimDir(muzzle);
			// A near-zero aim falls back to the body's facing, so Normalize never gets a zero
			// vector.
			if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
			aim.Normalize();

			float reach = Range * LegendGrowth.Reach(item);
			float cone = Mathf.Clamp(Spread, 0f, 120f);

			// Rune meshes, handed out to the sparks in turn.
			Mesh[] marks = AngurvadallLooks.RunesOf(legend);

			for (int i = 0; i < lit; i++)
			{
				// Even fan across the cone, with a slight vertical wobble per spark.
				float fraction = lit == 1 ? 0f : i / (float)(lit - 1) - 0.5f;
				Vector3 dir = Quaternion.AngleAxis(cone * fraction, Vector3.up) * aim;
				dir.y += 0.04f * Mathf.Sin(i * 2.1f);

				// Each spark rolls its own damage.
				float power = LegendKit.Roll(player, item, Share);

				Projectile shot = LegendKit.Shoot(Made, player, item, muzzle + dir * 0.9f, dir,
					Speed * (0.92f + 0.04f * (i % 3)), Angurvadall.Cut(power, Fire), Push, reach / Speed + 0.05f);
				if (shot == null) continue;

				AngurvadallLooks.Glyph(shot.gameObject, marks != null ? marks[i % marks.Length] : null,
					tone, Scale, 480f + 60f * i);
				shot.m_onHit = (col, point, water) => Angurvadall.Show(Hit, point);
			}

			Angurvadall.Hand(Cast, muzzle);
			Angurvadall.Show(Sound, muzzle);
		}

		// Sparks per swing, damage each, and range.
		internal string Describe(ItemDrop.ItemData item, Legend legend, int lit)
		{
			return Loc.T("legend_power_angurvadall_spark",
				lit.ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
		}
	}
}
