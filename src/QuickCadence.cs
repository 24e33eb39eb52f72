using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// Opening cadences: every <c>chain</c>th swing opens a run of quick cuts ahead
	/// of the wielder, alternating between the frost and the spirit side. Untouched's
	/// tally adds cuts to the run.
	/// </summary>
	internal sealed class QuickCadence
	{
		internal int Chain = 3;
		internal int Cuts = 3;
		internal int Extra = 3;
		internal float Gap = 0.07f;
		internal float Share = 0.16f;
		internal float Radius = 3.4f;
		internal float Reach = 3.2f;
		internal float Push = 25f;
		internal float Stagger = 1f;
		internal string Look = "fx_iceshard_hit";
		internal string Sound = "sfx_knife_swing";

		internal string Forge(Legend legend)
		{
			return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) + " swings in a chain open a cadence of up to "
				+ (Cuts + Extra).ToString(CultureInfo.InvariantCulture) + " cuts";
		}

		/// <summary>
		/// Called once per swing with its place in the chain; <c>rime</c> is the
		/// side the cadence's first cut takes, the cuts then alternating.
		/// </summary>
		internal void Swung(Player player, ItemDrop.ItemData item, Legend legend, int chain, bool rime)
		{
			// chain is zero-based; with Chain 3, swings 2, 5, 8 open a cadence.
			if (player == null || item == null || Chain <= 0 || (chain + 1) % Chain != 0)
				return;
			Untouched untouched = OdinsSwiftBlades.TallyOf(legend);
			// Cuts plus the filled share of Extra, never below 1; 3 and 3 at a half tally give 5.
			int many = Mathf.Max(1, Cuts + Mathf.RoundToInt(Extra * (untouched != null ? untouched.Full : 0f)));
			Supporters.Run(Cadence(player, item, legend, many, rime));
		}

		private IEnumerator Cadence(Player player, ItemDrop.ItemData item, Legend legend, int many, bool rime)
		{
			// Clamped again so a gap set after Attach still stays in range.
			float wait = Mathf.Clamp(Gap, 0.02f, 1f);
			for (int i = 0; i < many; i++)
			{
				// Stops at the first check after the wielder dies; cuts already dealt stand.
				if (player == null || player.IsDead())
					yield break;
				Cut(player, item, legend, rime);
				// Sides alternate after each cut, from the side given.
				rime = !rime;
				yield return new WaitForSeconds(wait);
			}
		}

		/// <summary>
		/// One cut of the cadence: a circle ahead of the wielder, frost from the
		/// rime side and spirit from the aurora side.
		/// </summary>
		private void Cut(Player player, ItemDrop.ItemData item, Legend legend, bool rime)
		{
			// A zero roll skips the cut entirely, including its sound.
			float bite = LegendKit.Roll(player, item, Share) * OdinsSwiftBlades.BonusOf(legend);
			if (bite <= 0f)
				return;
			HitData.DamageTypes d = rime ? OdinsSwiftBlades.Bite(legend, bite)
				: new HitData.DamageTypes { m_spirit = bite };
			Vector3 flat = OdinsRavens.Flat(player.transform.forward);
			// Centred Reach metres ahead along the flat facing, at chest height; the radius grows
			// with the item's reach.
			Vector3 middle = player.transform.position + flat * Reach + Vector3.up * 0.9f;
			List<Character> into = new List<Character>(16);
			OdinsTwinBlades.Around(player, middle, Radius * LegendGrowth.Reach(item), into);
			OdinsSwiftBlades.Show(Sound, middle);
			foreach (Character victim in into)
			{
				JarlPowers.Strike(player, item, victim, d, Push, Stagger,
					victim.transform.position - player.transform.position);
				OdinsSwiftBlades.Show(Look, victim.GetCenterPoint());
			}
		}

		internal string Describe(ItemDrop.ItemData item)
		{
			return Loc.T("legend_power_swift_cadence", Chain.ToString(CultureInfo.InvariantCulture),
				(Cuts + Extra).ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
		}
	}
}
