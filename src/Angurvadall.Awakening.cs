using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
	// The blade's runes: Runes seams that light with the blade's level. Kills and the heavy chop add
	// heat, which holds for Idle seconds and then cools; a throw spends it, and in hand the grown
	// level comes back over Rekindle seconds.
	internal sealed class Awakening
	{
		internal int Runes = 8;

		// Heat one kill adds; heat holds for Idle seconds, then bleeds off at Cool per second.
		internal float Kill = 0.08f;
		internal float Idle = 20f;
		internal float Cool = 0.02f;

		// Seconds after a throw for the grown level to come back in hand.
		internal float Rekindle = 24f;

		internal float Lift = 0.03f;

		// The runes' colour and its ramp.
		internal Color Halo = new Color(1f, 0.45f, 0.12f, 1f);
		/// <summary>
		/// Cloned so that editing one blade's ramp does not change the shared default.
		/// </summary>
		internal Color[] Ramp = (Color[])AngurvadallLooks.DefaultRamp.Clone();

		private float _heat;
		private float _fedAt;
		/// <summary>
		/// A value of -1 means nothing has been sent yet, so the first Publish always goes out.
		/// </summary>
		private float _sent = -1f;
		private float _sentAt;

		// Last throw of the blade.
		private float _quenchedAt = -1000f;

		internal float Heat {
			get { return _heat; }
		}

		// Starts cold: resets the heat and darkens the prefab's rune surfaces.
		internal string Forge(GameObject prefab, Legend legend)
		{
			_heat = 0f;
			_quenchedAt = -1000f;

			Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
			int made = LegendLit.Darken(attach != null ? attach.gameObject : prefab);

			return ", with " + Runes.ToString(CultureInfo.InvariantCulture)
				+ " runes that stay dark until blood and whetting light them ("
				+ made.ToString(CultureInfo.InvariantCulture) + " surfaces start cold)";
		}

		// Drops the heat and the last throw.
		internal void Forget()
		{
			_heat = 0f;
			_quenchedAt = -1000f;
		}

		private static bool Held(ItemDrop.ItemData item)
		{
			Player player = Player.m_localPlayer;
			return item != null && player != null && player.GetCurrentWeapon() == item;
		}

		// The grown level when not held; in hand it ramps back in over Rekindle seconds after the
		// last throw, plus the heat.
		internal float Level(ItemDrop.ItemData item)
		{
			float grown = LegendGrowth.Grown(item);
			if (!Held(item)) return grown;

			// Squared ramp, so the level comes back slowly at first. With a Rekindle of 24, 12 s
			// after a throw gives 0.5² = 0.25 of the grown level. Rekindle is held to at least 1 s
			// to avoid dividing by zero.
			float back = Mathf.Clamp01((Time.time - _quenchedAt) / Mathf.Max(1f, Rekindle));
			return Mathf.Clamp01(grown * back * back + _heat);
		}

		// Runes lit; the full count at full level only.
		internal int Lit(ItemDrop.ItemData item)
		{
			// The 0.001 absorbs float error, so a level of exactly 0.5 with 8 runes lights 4, not
			// 3.
			return Mathf.Clamp(Mathf.FloorToInt(Level(item) * Runes + 0.001f), 0, Runes);
		}

		internal void Warm(float by)
		{
			if (by <= 0f) return;
			_heat = Mathf.Clamp01(_heat + by);
			_fedAt = Time.time;
		}

		internal void Killed()
		{
			Warm(Kill);
		}

		// A throw spends the heat and restarts the rekindle.
		internal void Spend()
		{
			_heat = 0f;
			_quenchedAt = Time.time;
		}

		internal void Tick(Player player, ItemDrop.ItemData item)
		{
			// Heat only cools once Idle seconds have passed since the last warming. Warming again
			// restarts the hold.
			if (_heat > 0f && Time.time - _fedAt > Mathf.Max(1f, Idle))
				_heat = Mathf.Max(0f, _heat - Mathf.Max(0f, Cool) * Time.deltaTime);

			LegendLit.Publish(player, "MP_angurvadall_awake", Level(item), ref _sent, ref _sentAt);
		}

		// Runes lit against the count, and the element damage they give now against the full.
		internal string Describe(ItemDrop.ItemData item, Legend legend)
		{
			float might = legend != null ? legend.Tier.Element : 0f;

			return Loc.T("legend_power_angurvadall_awake",
				Lit(item).ToString(CultureInfo.InvariantCulture),
				Runes.ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(might * Level(item)).ToString(CultureInfo.InvariantCulture),
				Mathf.RoundToInt(might).ToString(CultureInfo.InvariantCulture));
		}
	}
}
