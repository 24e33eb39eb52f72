/*
 * Throws a fan of crescent projectiles on a swing, one side at a time. Forge resets the cooldown,
 * clones one projectile prefab per side tinted with that side's halo, and turns off gravity and
 * area effect on both. Loose uses whichever clone matches the side; if Forge has not yet produced
 * that clone, Loose does nothing. Untouched's tally fill sets how many crescents fly, and its
 * bonus scales their damage. Describe builds the tooltip from the same fields.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The pair's ranged power: a swing throws a crescent down the aim, an iceshard
	/// carrying the frost side's bite or a nature shard carrying spirit. Untouched's
	/// tally adds a fan of further crescents and steps up their damage.
	/// </summary>
	internal sealed class AuroraCrescent
	{
		internal GameObject RimeMade;
		internal GameObject AuroraMade;
		/// <summary>
		/// Both sides share this one time gate, so a rime throw also holds back the next aurora
		/// throw.
		/// </summary>
		private float _next;

		internal string Rime = "staff_iceshard_projectile";
		internal string Aurora = "projectile_splitner_nature";
		internal float Share = 0.14f;
		internal float Speed = 46f;
		internal float Range = 30f;
		internal float Cooldown = 0.18f;
		internal int Extra = 2;
		internal float Fan = 9f;
		internal string Cast = "fx_iceshard_launch";
		internal string Hit = "fx_natureweapon_hit";

		internal string Forge(Legend legend)
		{
			// Clears the gate so a freshly forged item can throw at once.
			_next = 0f;
			SwiftBlades blades = LegendLibrary.StateOf<SwiftBlades>(legend, SwiftBladesClass.Key);
			// With no swift_blades state, both clones take the legend's single halo colour.
			Color rimeHalo = blades != null ? blades.RimeHalo : legend.HaloColour;
			Color auroraHalo = blades != null ? blades.AuroraHalo : legend.HaloColour;

			RimeMade = LegendKit.Clone(legend.Prefab + "_CrescentRime", Rime, rimeHalo, 2.5f, 2.5f);
			AuroraMade = LegendKit.Clone(legend.Prefab + "_CrescentAurora", Aurora, auroraHalo, 2.5f, 2.5f);

			foreach (GameObject made in new[] { RimeMade, AuroraMade })
			{
				Projectile mover = made != null ? made.GetComponent<Projectile>() : null;
				if (mover != null)
				{
					// No gravity keeps the crescent on the aim line, and zero area effect makes it
					// strike only what it touches.
					mover.m_gravity = 0f;
					mover.m_aoe = 0f;
				}
			}
			// With the defaults this reads "out to 30 m, up to 3 of them".
			return ", a crescent off every swing out to " + Mathf.RoundToInt(Range)
				.ToString(CultureInfo.InvariantCulture) + " m, up to " + (Extra + 1)
				.ToString(CultureInfo.InvariantCulture) + " of them at a full dance";
		}

		/// <summary>
		/// Throws one side's crescents from its blade hand, at most once per cooldown.
		/// </summary>
		internal void Loose(Player player, ItemDrop.ItemData item, Legend legend, bool rime)
		{
			GameObject prefab = rime ? RimeMade : AuroraMade;
			if (prefab == null || player == null || item == null || Time.time < _next || player.IsDead())
				return;
			// The gate is armed before anything is spawned, so a volley that fails further down
			// still spends the cooldown.
			_next = Time.time + Cooldown;

			Untouched untouched = OdinsSwiftBlades.TallyOf(legend);
			float full = untouched != null ? untouched.Full : 0f;
			// With Extra 2 and Full 0.75, 1.5 rounds to 2, giving 3 crescents; an empty tally
			// gives 1.
			int many = 1 + Mathf.RoundToInt(Extra * full);
			Vector3 hand = OdinsSwiftBlades.BladeHand(player, rime);
			Vector3 aim = player.GetAimDir(hand);
			// A near-zero aim falls back to the body's facing, so Normalize never works on a zero
			// vector.
			if (aim.sqrMagnitude < 0.01f)
				aim = player.transform.forward;
			aim.Normalize();

			float reach = Range * LegendGrowth.Reach(item);
			// Without a tally the roll is multiplied by 1, so damage is left unchanged.
			float bite = LegendKit.Roll(player, item, Share) * (untouched != null ? untouched.Bonus : 1f);
			HitData.DamageTypes damage = rime ? OdinsSwiftBlades.Bite(legend, bite)
				: new HitData.DamageTypes { m_spirit = bite };

			for (int i = 0; i < many; i++)
			{
				// Spreads the crescents evenly about the aim: with 3 crescents and Fan 9, the
				// angles are -9, 0 and +9 degrees.
				Vector3 dir = Quaternion.AngleAxis(many == 1 ? 0f : Fan * (i - (many - 1) * 0.5f), Vector3.up) * aim;
				// Spawned 0.5 m ahead of the hand. Its lifetime is reach over speed: with a range
				// of 30 at a growth factor of 1 and speed 46, that is about 0.65 s plus 0.05, so
				// the shard fades at about its reach.
				Projectile shard = LegendKit.Shoot(prefab, player, item, hand + dir * 0.5f, dir, Speed,
					damage, 12f, reach / Speed + 0.05f);
				if (shard != null && !string.IsNullOrEmpty(Hit))
					shard.m_onHit = delegate(Collider hit, Vector3 point, bool water)
					{
						OdinsSwiftBlades.Show(Hit, point);
					};
			}

			// One cast effect per volley, however many crescents fly.
			OdinsSwiftBlades.Hand(Cast, hand);
		}

		internal string Describe(ItemDrop.ItemData item)
		{
			return Loc.T("legend_power_swift_crescent", Mathf.RoundToInt(LegendKit.Might(item) * Share)
				.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range * LegendGrowth.Reach(item))
				.ToString(CultureInfo.InvariantCulture), (Extra + 1).ToString(CultureInfo.InvariantCulture));
		}
	}
}
