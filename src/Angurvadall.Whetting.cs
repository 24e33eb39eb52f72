using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
	// The heavy chop whets the runes: it strikes everything in a cone ahead of where the wielder
	// faces, warms the runes, and warms them again when it hits something.
	internal sealed class Whetting
	{
		internal string Look = "fx_forge_hammer";
		internal string Spark = "vfx_HitSparks";
		internal string Sound = "sfx_axe_hit";

		// Heat every chop adds to the runes.
		internal float Heat = 0.12f;

		// Extra heat when the chop hits something, and the damage share of each hit.
		internal float Bonus = 0.06f;
		internal float Share = 0.5f;

		// How far ahead it reaches and the half-angle of its cone.
		internal float Reach = 2.6f;
		internal float Angle = 40f;

		// Stamina the heavy chop costs.
		internal float Stamina = 8f;

		internal float Push = 20f;
		internal float Stagger = 1f;

		// Sets the secondary attack's stamina cost.
		internal string Forge(ItemDrop.ItemData.SharedData shared)
		{
			if (shared != null && shared.m_secondaryAttack != null)
				shared.m_secondaryAttack.m_attackStamina = Stamina;

			return ", and the heavy chop whets the runes "
				+ Mathf.RoundToInt(Heat * 100f).ToString(CultureInfo.InvariantCulture) + " per cent hotter";
		}

		// Strikes only what lies within Angle of where the wielder is facing.
		internal void Chop(Player player, ItemDrop.ItemData item, Awakening awake)
		{
			if (player == null || item == null || player.IsDead()) return;

			Vector3 facing = OdinsRavens.Flat(player.transform.forward);
			Vector3 point = player.transform.position + facing * Reach * 0.6f + Vector3.up * 1f;

			Angurvadall.Show(Look, point);
			Angurvadall.Show(Spark, point);
			Angurvadall.Show(Sound, point);

			// The chop warms the runes even when it hits nothing. A hit then adds Bonus on top.
			if (awake != null) awake.Warm(Heat);

			List<Character> hit = new List<Character>(8);
			// The gather sphere sits 0.6·Reach ahead with radius 0.7·Reach. The angle check below
			// then trims it to the cone.
			OdinsTwinBlades.Around(player, point, Reach * 0.7f, hit);

			bool chopped = false;
			foreach (Character character in hit)
			{
				Vector3 direction = OdinsRavens.Flat(character.transform.position - player.transform.position);

				// Only what lies ahead of the wielder's facing.
				if (Vector3.Angle(facing, direction) > Mathf.Clamp(Angle, 5f, 180f)) continue;

				chopped = true;
				JarlPowers.Strike(player, item, character,
					Angurvadall.Cut(LegendKit.Roll(player, item, Share), 0f), Push, Stagger, direction);
				Angurvadall.Show(Spark, character.GetCenterPoint());
			}

			if (chopped && awake != null) awake.Warm(Bonus);

			if (awake != null)
				LegendKit.Say(player, "legend_angurvadall_whet", new object[] {awake.Lit(item), awake.Runes});
		}

		// Heat per chop and the chop's stamina cost.
		internal string Describe(ItemDrop.ItemData item)
		{
			return Loc.T("legend_power_angurvadall_whet",
				Mathf.RoundToInt(Heat * 100f).ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
		}
	}
}
