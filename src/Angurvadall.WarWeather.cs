using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
	// When a blow lands with enemies within Scan, the blade breaks out in a ring of fire around
	// the wielder: its radius, damage and burn time grow with the number of enemies counted.
	// Own cooldown.
	internal sealed class WarWeather
	{
		// Radius enemies are counted in, and the damage share at the base and per enemy.
		internal float Scan = 15f;
		internal float Share = 0.12f;
		internal float Per = 0.11f;
		internal int Most = 12;

		// The ring's base radius and its growth per enemy, in metres, capped at Scan.
		internal float Floor = 4f;
		internal float Grow = 0.8f;

		// Burn
		internal float Burn = 1.5f;
		internal float BurnPer = 0.5f;
		internal float Every = 1f;
		internal float Tick = 0.06f;

		// Knockback and stagger of the first hit
		internal float Push = 60f;
		internal float Stagger = 1.5f;

		// Seconds before the next break
		internal float Cooldown = 10f;

		// Effects of the break
		internal string Look = "fx_fireskeleton_nova";
		internal string Ring = "fx_lavasplash_large";

		internal string Sound = "sfx_imp_fireball_explode";
		internal string Hit = "fx_Cinder_hit";
		internal string Flame = "vfx_Burning";

		private float _readyAt;

		internal string Forge(Legend legend)
		{
			_readyAt = 0f;
			return ", and a blow reads the fight " + Mathf.RoundToInt(Scan).ToString(CultureInfo.InvariantCulture)
				+ " m round and breaks as big as the horde";
		}

		internal void Landed(Player player, ItemDrop.ItemData item, Legend legend, Color tone)
		{
			if (player == null || item == null || player.IsDead() || Time.time < _readyAt) return;

			List<Character> near = new List<Character>(32);
			Vector3 point = player.transform.position + Vector3.up * 0.8f;
			OdinsTwinBlades.Around(player, point, Scan * LegendGrowth.Reach(item), near);
			// The cooldown is only set when enemies are found, so a blow with no one near does not
			// use it up.
			if (near.Count == 0) return;

			_readyAt = Time.time + Mathf.Max(1f, Cooldown);
			Supporters.Run(Break(player, item, legend, near.Count, tone));
		}

		private IEnumerator Break(Player player, ItemDrop.ItemData item, Legend legend, int many, Color tone)
		{
			// Counts are capped by Most. For example, 5 enemies give a radius of min(15, 4 +
			// 0.8·5) = 8 m before growth, a share of 0.12 + 0.11·5 = 0.67, and a burn of 1.5 +
			// 0.5·5 = 4 s.
			int counted = Mathf.Clamp(many, 1, Mathf.Max(1, Most));
			float width = Mathf.Min(Scan, Floor + Grow * counted) * LegendGrowth.Reach(item);
			float crack = Share + Per * counted;
			float burnFor = Burn + BurnPer * counted;

			Vector3 crent = player.transform.position + Vector3.up * 0.4f;
			Angurvadall.Show(Look, crent, LegendFx.Big(0.7f, 1.1f) * width / 6f);
			Angurvadall.Show(Ring, crent, LegendFx.Big(0.7f, 1.1f) * width / 9f);
			Angurvadall.Show(Sound, crent);
			LegendKit.Say(player, "legend_angurvadall_weather", new object[] {counted, Mathf.RoundToInt(width)});

			// The first hit: everything in the ring, knocked away from its centre.
			List<Character> caught = new List<Character>(32);
			// The ring radius already includes growth, so unlike the scan, the Reach factor is not
			// applied again here.
			OdinsTwinBlades.Around(player, crent, width, caught);
			foreach (Character character in caught)
			{
				float power = LegendKit.Roll(player, item, crack);
				JarlPowers.Strike(player, item, character, Angurvadall.Cut(power, 0.6f),
					Push, Stagger, character.transform.position - crent);
				Angurvadall.Show(Hit, character.GetCenterPoint());
			}

			// The burning: everything caught keeps taking fire ticks while it lasts.
			float until = Time.time + Mathf.Clamp(burnFor, 0.5f, 20f);
			while (Time.time < until)
			{
				yield return new WaitForSeconds(Mathf.Clamp(Every, 0.25f, 3f));
				// The burn stops if the wielder dies. The list is captured once, so enemies that
				// walk in later are not burned.
				if (player == null || player.IsDead()) yield break;

				foreach (Character character in caught)
				{
					// A Unity object destroyed mid-burn compares equal to null, so it is skipped.
					if (character == null || character.IsDead()) continue;

					// Fire damage per tick.
					JarlPowers.Strike(player, item, character,
						JarlPowers.Of(HitData.DamageType.Fire, LegendKit.Roll(player, item, Tick)), 0f, 0f, Vector3.zero);
					Angurvadall.Show(Flame, character.GetCenterPoint(), 0.6f);
				}
			}
		}

		internal string Describe(ItemDrop.ItemData item)
		{
			return Loc.T("legend_power_angurvadall_weather",
				Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(Scan * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(Per * 100f).ToString(CultureInfo.InvariantCulture));
		}
	}
}
