/*
 * Blinks the wielder forward along their flat facing to the farthest spot with room, cutting
 * everyone around the travelled segment. After a delay it cuts the same area again at a reduced
 * share. Pass checks the state, then the cooldown, then stamina. It then searches for room, and
 * only after finding it spends stamina, arms the cooldown, moves the player and runs the first
 * Cleave. Echo runs as a coroutine and calls Cleave again. _readyAt is the only state held between
 * passes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The blink that cuts its way: the wielder slips forward along the facing,
	/// as far as there is room, and the foes along the path are cut at once and
	/// once more after the delay, as the shade catches up.
	/// </summary>
	internal sealed class GhostPass
	{
		/// <summary>
		/// Time.time at which the next pass is allowed; Forge resets it to 0.
		/// </summary>
		private float _readyAt;

		internal float Range = 7f;
		internal float Share = 0.55f;
		internal float Radius = 2.6f;
		internal float Push = 40f;
		internal float Stagger = 1.5f;
		internal float Stamina = 18f;
		internal float Cooldown = 2.2f;
		internal float Delay = 0.35f;
		internal float ShadeShare = 0.5f;
		internal int Steps = 1;
		internal string Shade = "vfx_aspect_summoned_prespawn";
		internal string Cut = "fx_seeker_melee_hit";
		internal string Sound = "sfx_wraith_attack";

		internal string Forge(Legend legend)
		{
			_readyAt = 0f;
			return ", a secondary that slips " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture)
				+ " m through the line and leaves a shade to cut again";
		}

		internal void Pass(Player player, ItemDrop.ItemData item, Legend legend)
		{
			if (player == null || item == null || player.IsDead())
				return;
			if (Time.time < _readyAt)
			{
				// Seconds left are rounded up, so 0.3 s remaining shows as 1.
				LegendKit.Say(player, "legend_odins_swiftblades_cooling", Mathf.CeilToInt(_readyAt - Time.time));
				return;
			}
			if (!player.HaveStamina(Stamina))
			{
				LegendKit.Say(player, "legend_odins_swiftblades_tired");
				return;
			}

			Vector3 from = player.transform.position;
			Vector3 flat = OdinsRavens.Flat(player.transform.forward);
			float reach = Range * LegendGrowth.Reach(item);
			// Starts at the departure point, so if no distance finds room, the distance check
			// below rejects the pass.
			Vector3 to = from;
			// Tries the full reach first, then 1 m less each time down to 1.5: a reach of 7 tries
			// 7, 6, 5, 4, 3, 2, and a reach of 7.5 tries 7.5 through 1.5.
			for (float d = reach; d >= 1.5f; d--)
			{
				Vector3 found;
				if (OdinsSwiftBlades.Room(from, from + flat * d, 0.42f, out found))
				{
					to = found;
					break;
				}
			}
			// A move shorter than 0.5 m counts as no room; nothing is spent.
			if ((to - from).sqrMagnitude < 0.25f)
			{
				LegendKit.Say(player, "legend_odins_swiftblades_no_room");
				return;
			}

			// Cooldown and stamina are spent only once a real destination is known.
			_readyAt = Time.time + Cooldown;
			player.UseStamina(Stamina);
			OdinsSwiftBlades.Show(Shade, from + Vector3.up * 0.9f);
			OdinsSwiftBlades.Show(Sound, from + Vector3.up * 0.9f);
			CreatureMover.Move(player, to, player.transform.rotation);
			OdinsSwiftBlades.Show(Shade, to + Vector3.up * 0.9f);
			// Only the first cut feeds the tally, and only when it strikes someone; a negative
			// Steps adds nothing.
			if (Cleave(player, item, legend, from, to, Share) > 0)
				OdinsSwiftBlades.TallyOf(legend)?.Add(player, Mathf.Max(0, Steps));
			// The echo gets the positions from this pass, so it cuts along the old path even if
			// the wielder has moved on.
			Supporters.Run(Echo(player, item, legend, from, to));
		}

		/// <summary>
		/// Once the shade catches up, at the departure point, along the cleared path.
		/// A death in between swallows the cut.
		/// </summary>
		private IEnumerator Echo(Player player, ItemDrop.ItemData item, Legend legend, Vector3 from, Vector3 to)
		{
			yield return new WaitForSeconds(Mathf.Clamp(Delay, 0.05f, 3f));
			if (player == null || player.IsDead())
				yield break;
			OdinsSwiftBlades.Show(Shade, from + Vector3.up * 0.9f);
			OdinsSwiftBlades.Show(Cut, from + Vector3.up * 0.9f);
			// The echo cuts at Share times ShadeShare, 0.55 × 0.5 = 0.275 by default, and never
			// adds to the tally.
			Cleave(player, item, legend, from, to, Share * ShadeShare);
		}

		private int Cleave(Player player, ItemDrop.ItemData item, Legend legend, Vector3 from, Vector3 to, float share)
		{
			float bite = LegendKit.Roll(player, item, share) * OdinsSwiftBlades.BonusOf(legend);
			// A zero roll strikes no one and returns 0, so no tally is added.
			if (bite <= 0f)
				return 0;
			HitData.DamageTypes d = OdinsSwiftBlades.Bite(legend, bite);
			Vector3 middle = (from + to) * 0.5f + Vector3.up * 0.9f;
			// The sphere spans the whole path: for a 7 m pass with Radius 2.6, it is 3.5 + 2.6 =
			// 6.1 m around the midpoint, at chest height.
			float radius = Vector3.Distance(from, to) * 0.5f + Radius;
			List<Character> into = new List<Character>(16);
			OdinsTwinBlades.Around(player, middle, radius, into);
			int struck = 0;
			foreach (Character victim in into)
			{
				JarlPowers.Strike(player, item, victim, d, Push, Stagger,
					victim.transform.position - from);
				OdinsSwiftBlades.Show(Cut, victim.GetCenterPoint());
				struck++;
			}
			return struck;
		}

		internal string Describe(ItemDrop.ItemData item)
		{
			return Loc.T("legend_power_swift_ghost_pass", Mathf.RoundToInt(Range * LegendGrowth.Reach(item))
				.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share)
				.ToString(CultureInfo.InvariantCulture));
		}
	}
}
