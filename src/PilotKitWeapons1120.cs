/*
 * Runs in-game checks of four legendary weapons. Run gives each chosen weapon entry to the test
 * pilot as one check. Fire gives the item, wakes it, sets it to full growth, equips it and
 * confirms its legend id, then picks scenario coroutines by tag. Each scenario clears the area,
 * spawns foes with a million health, records their health, triggers the effect, takes a picture
 * through Snap, waits, and sums the loss with Hurt. Results go to the check through Put, and pass
 * or fail through Expect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	// The v1.12.0 relics, each given at full growth and fired in the world: Hringmaekir's kill
	// burst and fall, Hrimbitr's fan, ember bite, kill fall and full-bar throne, Solgeirr's howl
	// and kill burst, and the gauntlet's blood crescent and harvest. Every shot is pictured at
	// its peak and has to hurt the tough foes set around it.
	internal static class PilotKitWeapons1120
	{
		/// <summary>
		/// Suite name passed to every t.Run call.
		/// </summary>
		private const string S = "solvadex";
		/// <summary>
		/// Victim is the foe killed in Kill; Bystander is the foe made tough so that damage to it
		/// can be measured.
		/// </summary>
		private const string Victim = "Greydwarf";
		private const string Bystander = "Greydwarf_Elite";

		/// <summary>
		/// Tag and Kit are both matched against the filter; Tag also picks the scenarios in Fire
		/// and prefixes shot names. Prefab is what gets given, and Id is the legend id it must
		/// resolve to.
		/// </summary>
		private sealed class Weapon
		{
			internal string Tag; internal string Kit; internal string Prefab; internal string Id;
		}

		private static readonly Weapon[] Weapons = new Weapon[]
		{
			new Weapon{ Tag = "hringmaekir", Kit = "skjaldmey",    Prefab = "MP_Legend_Slot08", Id = "skjaldmey_hringmaekir" },
			new Weapon{ Tag = "hrimbitr",    Kit = "hrimkonungr",  Prefab = "MP_Legend_Slot09", Id = "hrimkonungr_hrimbitr" },
			new Weapon{ Tag = "solgeirr",    Kit = "meykonungr",   Prefab = "MP_Legend_Slot10", Id = "meykonungr_solgeirr" },
			new Weapon{ Tag = "gauntlet",    Kit = "exalted",      Prefab = "MP_Legend_Slot13", Id = "nightgod_exalted_night" }
		};

		/// <summary>
		/// An empty filter runs every weapon; otherwise a weapon runs when its tag or its kit is in
		/// the set.
		/// </summary>
		internal static IEnumerator Run(TestPilot t, HashSet<string> only)
		{
			foreach (Weapon w in Weapons)
			{
				if (only.Count > 0 && !only.Contains(w.Tag) && !only.Contains(w.Kit)) continue;
				Weapon one = w;
				yield return t.Run(S, one.Tag + " held at full growth: every strengthened slot fired, a picture at each peak",
					c => Fire(c, one), 240f);
			}
		}

		// Gives the relic fully grown, checks it is the legend expected, then fires its slots.
		private static IEnumerator Fire(TestPilot.Check c, Weapon weapon)
		{
			yield return PilotDev5.OnLand(c);
			Player p = PilotKit.Me;
			if (!c.Expect(p != null, "no player")) yield break;

			// God mode is switched on here and nothing in this method switches it off.
			p.SetGodMode(true);
			p.UnequipAllItems();
			PilotKit.ClearBag();
			// Clears everything within 40 m except the player, so only the spawned foes are in
			// range.
			PilotDev5.ClearAround(p.transform.position, 40f, p);
			ItemDrop.ItemData it = PilotKit.Give(weapon.Prefab, 1, 1);
			if (!c.Expect(it != null, weapon.Tag + ": could not give " + weapon.Prefab)) yield break;

			LegendWaking.Wake(p, it);
			// Growth 1 is full growth; the value read back by Grown is recorded below.
			LegendGrowth.Set(it, 1f);
			p.EquipItem(it, true);
			Legend legend = SupporterLegendaries.Of(it);
			string found = legend != null ? legend.Id : "no legend";
			// On a mismatch the item is unequipped and the bag cleared before leaving, so the next
			// weapon starts with an empty bag.
			if (!c.Expect(legend != null && legend.Id == weapon.Id,
				weapon.Tag + ": " + weapon.Prefab + " is " + found + ", not " + weapon.Id + " (run with the new pack in MP_VAULT_PACK)"))
			{
				p.UnequipItem(it, true);
				PilotKit.ClearBag();
				yield break;
			}

			c.Put(weapon.Tag + "_classes", string.Join(",", legend.Classes.Keys.ToArray()));
			c.Put(weapon.Tag + "_casts", legend.Casts.Count);
			c.Put(weapon.Tag + "_growth", PilotKit.F(LegendGrowth.Grown(it)));
			yield return new WaitForSeconds(1f);

			// A tag with no case fires nothing, but the cleanup below still runs.
			switch (weapon.Tag)
			{
				case "hringmaekir":
					yield return Kill(c, p, it, legend, "hringbrot", "hringfall", 0.35f, 1.1f, "starfall");
					break;
				case "hrimbitr":
					yield return Cast(c, p, it, legend, "rime_fan", "secondary", 8f, 0.5f);
					yield return Ember(c, p, it, legend, "hrimflis");
					// A null burst skips the kill-cast check, so only the ishrid fall is pictured
					// and judged, at 0.9 s.
					yield return Kill(c, p, it, legend, null, "ishrid", 0f, 0.9f, "starfall");
					yield return Cast(c, p, it, legend, "throne", "full_bar", 6f, 0.65f);
					break;
				case "solgeirr":
					yield return Howl(c, p, it, legend, "herop");
					// A null fall and key skip the state readiness check, so only the burst is
					// pictured and judged.
					yield return Kill(c, p, it, legend, "solbrestr", null, 0.35f, 0f, null);
					break;
				case "gauntlet":
					yield return Moon(c, p, it, legend, "blodmani");
					yield return Kill(c, p, it, legend, "harvest", null, 0.35f, 0f, null);
					break;
			}

			LegendCharge.Spend();
			p.UnequipItem(it, true);
			PilotKit.ClearBag();
			yield return new WaitForSeconds(0.5f);
		}

		// A picture from behind and above, turned off the player's heading onto the focus.
		private static IEnumerator Snap(TestPilot.Check c, Player p, string shot, Vector3 focus, float far, float up)
		{
			// The picture file is named "kw1120_<shot>_peak". The focus is raised 0.8 m, and the
			// yaw is the player's heading plus 155 degrees.
			yield return PilotSoak.Vista("kw1120_" + shot + "_peak", focus + Vector3.up * 0.8f,
				p.transform.eulerAngles.y + 155f, far, up, c, null, 1.25f);
		}

		// Enough health that the foes outlast every hit, so the hurt can be measured.
		private static Character Tough(Character who)
		{
			// Null passes straight through, so callers can drop failed spawns with RemoveAll.
			if (who != null) { who.SetMaxHealth(1e6f); who.SetHealth(1e6f); }
			return who;
		}

		private static void Clear(List<Character> foes)
		{
			foreach (Character f in foes) PilotKit.Remove(f != null ? f.gameObject : null);
			foes.Clear();
		}

		/// <summary>
		/// before is indexed in step with foes. Both lists come from the same list after nulls are
		/// removed, so their counts match. Each loss is clamped at zero so a foe that healed cannot
		/// cancel another's damage. Example: 1,000,000 before and 999,950 now adds 50.
		/// </summary>
		private static float Hurt(List<Character> foes, List<float> before)
		{
			float hurt = 0f;
			for (int i = 0; i < foes.Count; i++)
				hurt += Mathf.Max(0f, before[i] - Life(foes[i]));
			return hurt;
		}

		private static float Life(Character who)
		{
			// A missing or dead foe reads 0, so its whole earlier health counts as hurt.
			return who == null || who.IsDead() ? 0f : who.GetHealth();
		}

		private static LegendCast KillCast(Legend legend)
		{
			// Returns the first cast triggered by a kill, or null if there is none.
			return legend.Casts.FirstOrDefault(x => x.Trigger == "kill");
		}

		// Private readiness times pulled off the legend's state, since the starfall and the
		// ishrid are readied that way rather than through the cast book.
		private static float Ready(object state)
		{
			// NaN is returned when there is no state or no float _readyAt. Any comparison with NaN
			// is false, so the later "fired" test then reports false.
			if (state == null) return float.NaN;
			FieldInfo field = state.GetType().GetField("_readyAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			return field != null && field.GetValue(state) is float f ? f : float.NaN;
		}

		// One kill beside two foes: a picture of the burst straight off, of the fall when it
		// settles.
		private static IEnumerator Kill(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend,
			string burst, string fall, float burstAt, float fallAt, string key)
		{
			PilotDev5.ClearAround(p.transform.position, 40f, p);
			Character victim = PilotDev5.Foe(Victim, 5f, 0f);
			List<Character> near = new List<Character>
			{
				Tough(PilotDev5.Foe(Bystander, 8f, -6f)),
				Tough(PilotDev5.Foe(Bystander, 8f, 6f))
			};
			// Failed spawns are dropped here, before the health snapshot is taken, so indexes stay
			// aligned.
			near.RemoveAll(x => x == null);
			yield return new WaitForSeconds(0.8f);

			if (!c.Expect(victim != null && near.Count > 0, "no foes for the kill"))
			{
				// On failure the victim is removed as well, so nothing is left in the area.
				PilotKit.Remove(victim != null ? victim.gameObject : null);
				Clear(near);
				yield break;
			}

			PilotDev5.Face(p, victim.transform.position);
			// The position is taken before the kill, so both pictures centre on where the victim
			// stood.
			Vector3 at = victim.transform.position;
			List<float> before = near.Select(Life).ToList();
			LegendCast cast = burst != null ? KillCast(legend) : null;
			// Readiness is recorded before the kill; a shot counts as fired when this time moves
			// later afterwards. With no cast it stays 0 and is never compared.
			float castReady = cast != null ? cast.ReadyAt : 0f;
			// The state is looked up in Classes only when a key is given.
			object state = key != null && legend.Classes.TryGetValue(key, out object found) ? found : null;
			float stateReady = Ready(state);
			if (burst != null) c.Expect(cast != null, burst + ": no kill cast on " + legend.Id);
			if (key != null) c.Expect(state != null, fall + ": no " + key + " on " + legend.Id);

			PilotDev5.Kill(victim, p);

			// waited holds the burst delay already spent. The fall then waits fallAt minus that,
			// e.g. 1.1 − 0.35 = 0.75 s for hringfall, not counting the time spent taking the burst
			// picture.
			float waited = 0f;
			if (burst != null)
			{
				yield return new WaitForSeconds(burstAt);
				waited = burstAt;
				yield return Snap(c, p, burst, at, 15f, 7f);
			}

			if (fall != null)
			{
				yield return new WaitForSeconds(Mathf.Max(0f, fallAt - waited));
				yield return Snap(c, p, fall, at, 18f, 9f);
			}

			// Leaves 1.5 s for the hits to land before health is read.
			yield return new WaitForSeconds(1.5f);

			float hurt = Hurt(near, before);
			c.Put(legend.Id + "_kill_bystanders_hurt", PilotKit.F(hurt));
			if (cast != null)
			{
				bool fired = cast.ReadyAt > castReady;
				c.Put(burst + "_fired", fired);
				c.Expect(fired, burst + " did not fire on the kill");
			}

			if (state != null)
			{
				float now = Ready(state);
				bool fired = now > stateReady;
				c.Put(fall + "_fired", fired);
				c.Expect(fired, fall + " did not fire on the kill");
			}

			// Damage is checked even when neither the burst nor the fall registered as fired.
			c.Expect(hurt > 0f, legend.Id + ": the kill hurt none of the foes 6 m to each side");
			Clear(near);
		}

		private static IEnumerator Cast(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend,
			string shot, string trigger, float ahead, float peak)
		{
			PilotDev5.ClearAround(p.transform.position, 40f, p);
			List<Character> foes = new List<Character>
			{
				Tough(PilotDev5.Foe(Bystander, ahead, -1.5f)),
				Tough(PilotDev5.Foe(Bystander, ahead, 1.5f))
			};
			foes.RemoveAll(x => x == null);
			yield return new WaitForSeconds(0.8f);

			if (!c.Expect(foes.Count > 0, shot + ": no foes")) yield break;
			// A missing trigger is recorded as a failure, but the cast is still attempted.
			c.Expect(LegendCasts.Has(legend, trigger), shot + ": no " + trigger + " cast on " + legend.Id);

			// Body and look direction both turn toward the first foe's centre before firing.
			PilotDev5.Face(p, foes[0].transform.position);
			p.SetLookDir((foes[0].GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
			p.AddStamina(999f);

			List<float> before = foes.Select(Life).ToList();
			LegendCasts.Fire(p, it, legend, trigger, null, Vector3.zero);
			yield return new WaitForSeconds(peak);
			// The picture focuses halfway between the player and the foes.
			yield return Snap(c, p, shot, p.transform.position + p.transform.forward * (ahead * 0.5f), 13f, 5f);
			yield return new WaitForSeconds(1.5f);

			float hurt = Hurt(foes, before);
			c.Put(shot + "_hurt", PilotKit.F(hurt));
			// The distance is formatted with the invariant culture and no decimals, e.g. 8 becomes
			// "8".
			c.Expect(hurt > 0f, shot + " hurt none of the foes " + ahead.ToString("0", CultureInfo.InvariantCulture) + " m ahead");
			Clear(foes);
		}

		// The ember bite, landed as many times as its counter asks.
		private static IEnumerator Ember(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, string shot)
		{
			// The hearth_ember state is fetched before any foe is spawned, so a missing state
			// leaves nothing to clean up.
			HearthEmber ember = LegendLibrary.StateOf<HearthEmber>(legend, "hearth_ember");
			if (!c.Expect(ember != null, shot + ": no hearth_ember on " + legend.Id)) yield break;

			PilotDev5.ClearAround(p.transform.position, 40f, p);
			Character foe = Tough(PilotDev5.Foe(Bystander, 7f, 0f));
			yield return new WaitForSeconds(0.8f);

			if (!c.Expect(foe != null, shot + ": no foe")) yield break;
			PilotDev5.Face(p, foe.transform.position);
			p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
			float before = Life(foe);

			// Land is called Every times in one frame, e.g. three times if Every is 3.
			for (int i = 0; i < ember.Every; i++) ember.Land(p, it);

			yield return new WaitForSeconds(0.2f);
			yield return Snap(c, p, shot, foe.transform.position, 11f, 4f);
			yield return new WaitForSeconds(1.5f);

			// A dead foe reads 0, so all of its earlier health is recorded.
			c.Put(shot + "_hurt", PilotKit.F(before - Life(foe)));
			c.Expect(Life(foe) < before, shot + " did not hurt the foe 7 m ahead");
			PilotKit.Remove(foe.gameObject);
		}

		// Solgeirr's howl, swung as often as it asks and pictured once its delay has passed.
		private static IEnumerator Howl(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, string shot)
		{
			StormHowl howl = LegendLibrary.StateOf<StormHowl>(legend, "storm_howl");
			if (!c.Expect(howl != null, shot + ": no storm_howl on " + legend.Id)) yield break;

			PilotDev5.ClearAround(p.transform.position, 40f, p);
			// Two foes sit 12 m out, 7 m to either side, and one sits 20 m straight ahead,
			// covering the wedge named in the failure message.
			List<Character> foes = new List<Character>
			{
				Tough(PilotDev5.Foe(Bystander, 12f, -7f)),
				Tough(PilotDev5.Foe(Bystander, 20f, 0f)),
				Tough(PilotDev5.Foe(Bystander, 12f, 7f))
			};
			foes.RemoveAll(x => x == null);
			yield return new WaitForSeconds(0.8f);

			if (!c.Expect(foes.Count > 0, shot + ": no foes")) yield break;
			PilotDev5.Face(p, (Vector3)(p.transform.position + p.transform.forward * 10f));
			List<float> before = foes.Select(Life).ToList();

			for (int i = 0; i < howl.Every; i++) howl.Swing(p, it);

			// Waits out the howl's own Delay plus 0.15 s before taking the picture.
			yield return new WaitForSeconds(howl.Delay + 0.15f);
			yield return Snap(c, p, shot, p.transform.position + p.transform.forward * 10f, 18f, 8f);
			yield return new WaitForSeconds(1.5f);

			float hurt = Hurt(foes, before);
			c.Put(shot + "_hurt", PilotKit.F(hurt));
			// Counts foes that have dropped below the million health Tough gave them; a foe still
			// at exactly 1e6 counts as not struck.
			c.Put(shot + "_struck", foes.Count(x => Life(x) < 1e6f));
			c.Expect(hurt > 0f, shot + " hurt none of the foes in the wedge out to 20 m");
			Clear(foes);
		}

		// The blood crescent, landed as often as the full-moon chain asks, facing the last foe.
		private static IEnumerator Moon(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend, string shot)
		{
			FullMoon moon = LegendLibrary.StateOf<FullMoon>(legend, "full_moon");
			if (!c.Expect(moon != null, shot + ": no full_moon on " + legend.Id)) yield break;
			// The crescent must be built before any foe is spawned; its name, or "none", is
			// recorded either way.
			LegendSlash slash = LegendForms.Cutting(legend);
			c.Put(shot + "_crescent", slash != null && slash.Made != null ? slash.Made.name : "none");
			if (!c.Expect(slash != null && slash.Made != null, shot + ": the blood crescent was not built for " + legend.Prefab)) yield break;

			PilotDev5.ClearAround(p.transform.position, 40f, p);
			List<Character> foes = new List<Character>
			{
				Tough(PilotDev5.Foe(Bystander, 0.5f, -5f)),
				Tough(PilotDev5.Foe(Bystander, 5f, 0f)),
				Tough(PilotDev5.Foe(Bystander, 0.5f, 5f))
			};
			foes.RemoveAll(x => x == null);
			yield return new WaitForSeconds(0.8f);

			if (!c.Expect(foes.Count > 0, shot + ": no foes")) yield break;
			// Faces the last foe left after nulls are removed: the third foe when all three
			// spawned.
			PilotDev5.Face(p, (Vector3)foes[foes.Count - 1].transform.position);
			List<float> before = foes.Select(Life).ToList();

			// Land is called Chain times in a row.
			for (int i = 0; i < moon.Chain; i++) moon.Land(p, it, legend);

			yield return new WaitForSeconds(0.2f);
			yield return Snap(c, p, shot, p.transform.position, 12f, 6f);
			yield return new WaitForSeconds(1.5f);

			float hurt = Hurt(foes, before);
			c.Put(shot + "_hurt", PilotKit.F(hurt));
			c.Put(shot + "_struck", foes.Count(x => Life(x) < 1e6f));
			c.Expect(hurt > 0f, shot + ": no crescent hurt the foes around");
			Clear(foes);
		}
	}
}
