using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
	// The engine only advances taming and breeding while a tame is loaded. When the owner of
	// a tame's data loads it again after an absence, the part of the absence during which the
	// tame was still fed is caught up: an untamed creature's taming progresses, and a tame
	// gathers love points toward breeding under the same limits the engine applies while
	// loaded. An absence counts for at most a day.
	[HarmonyPatch]
	internal static class TamesAway
	{
		// Holds when the tame was last seen loaded.
		internal const string SeenKey = "MP_TameSeen";
		// Refreshed at most every this many seconds while the tame is around.
		internal const double StampEvery = 30;
		// A gap shorter than this counts as the tame having been around; past it the tame
		// has been away, and the first load back catches it up.
		internal const double AwayAfter = 2 * StampEvery;
		// Gone away for longer counts as away for a day.
		internal const double MaxAway = 86400;
		// The most breeding updates one absence can count.
		internal const int MaxLoveTicks = 2000;
		internal static Synced<bool> Enabled;
		private static bool On => Enabled != null && Enabled.Value;
		private static readonly int Seen = SeenKey.GetStableHashCode();

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Tameable), "TamingUpdate")]
		private static void Tick(Tameable __instance)
		{
			if (!On || __instance == null || ZNet.instance == null) return;
			var view = __instance.GetComponent<ZNetView>();
			if (view == null || !view.IsValid() || !view.IsOwner()) return;
			ZDO zdo = view.GetZDO();
			long now = ZNet.instance.GetTime().Ticks;
			long seen = zdo.GetLong(Seen, 0L);
			// A zero stamp is a tame never seen before and a stamp ahead of now comes from a clock
			// change; both just take a fresh stamp.
			if (seen != 0 && seen < now)
			{
				double away = (now - seen) / 1e7;
				// With 30 and 60 seconds, a gap of 45 s only refreshes the stamp, a gap of 10 s
				// writes nothing, and a gap of 90 s is caught up.
				if (away >= StampEvery && away < AwayAfter) { zdo.Set(Seen, now); return; }
				if (away < StampEvery) return;
				// The start is clamped to one day back, so an absence of three days counts as
				// 86400 s.
				try { CatchUp(__instance, view, zdo, Math.Max(seen, now - (long)(MaxAway * 1e7)), now); }
				catch (Exception ex) { Plugin.Log.LogWarning("Tames live on while you are away: " + ex.Message); }
			}
			zdo.Set(Seen, now);
		}

		private static readonly MethodInfo DecreaseRemainingTime = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime");
		private static readonly MethodInfo GetRemainingTime = AccessTools.Method(typeof(Tameable), "GetRemainingTime");
		private static readonly MethodInfo TameNow = AccessTools.Method(typeof(Tameable), "Tame");

		private static void CatchUp(Tameable tameable, ZNetView view, ZDO zdo, long seen, long now)
		{
			// When the tame's last feeding runs out.
			long fedUntil = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) + (long)(tameable.m_fedDuration * 1e7);
			// Game time ticks are 100 ns, hence the 1e7 factor; a feeding that ran out before the
			// absence began leaves nothing to catch up.
			if (fedUntil <= seen) return;
			// Only the part of the absence during which it was fed counts.
			double fed = (Math.Min(now, fedUntil) - seen) / 1e7;
			var character = tameable.GetComponent<Character>();
			if (character == null) return;
			// An untamed creature only progresses toward taming; breeding is caught up for tames
			// alone.
			if (!character.IsTamed()) { Taming(tameable, fed); return; }
			var procreation = tameable.GetComponent<Procreation>();
			if (procreation != null) Breeding(procreation, character, zdo, seen, fed);
		}

		// Taming progresses by the time the creature was fed, and finishes if that is enough.
		private static void Taming(Tameable tameable, double fed)
		{
			if (tameable.GetComponent<MonsterAI>() == null) return;
			if (DecreaseRemainingTime == null || GetRemainingTime == null || TameNow == null) return;
			DecreaseRemainingTime.Invoke(tameable, new object[] { (float)fed });
			if ((float)GetRemainingTime.Invoke(tameable, null) <= 0f) TameNow.Invoke(tameable, null);
		}

		// Love accrues at most one point per update period, as the engine's own rule while it
		// watches, over the time the tame was fed. A crowded area or missing partners stop it
		// the way they would while the tame is loaded.
		private static void Breeding(Procreation procreation, Character character, ZDO zdo, long seen, double fed)
		{
			if (zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0) return;
			if (procreation.m_offspring == null || procreation.m_updateInterval <= 0f) return;
			if (ZNetScene.instance == null) return;

			// With an update interval of 10 s and 3600 fed seconds, 360 updates are replayed,
			// capped at 2000.
			int ticks = Mathf.Min(MaxLoveTicks, (int)(fed / procreation.m_updateInterval));
			if (ticks <= 0) return;

			GameObject own = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
			GameObject grown = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(procreation.m_offspring));
			if (own == null) return;
			Vector3 position = procreation.transform.position;
			int creatures = SpawnSystem.GetNrOfInstances(own, position, procreation.m_totalCheckRange);
			if (grown != null) creatures += SpawnSystem.GetNrOfInstances(grown, position, procreation.m_totalCheckRange);
			creatures += Expecting(own, position, procreation.m_totalCheckRange);
			if (creatures >= AnimalLabels.BreedingLimit(procreation)) return;

			int partners = Partners(procreation.m_seperatePartner != null
				? procreation.m_seperatePartner.name : own.name, position, procreation.m_partnerCheckRange);
			// A creature with a no-partner offspring needs no partner; a separate partner prefab
			// needs one, and a same-kind partner needs two because the tame counts itself.
			bool between = procreation.m_noPartnerOffspring != null || (procreation.m_seperatePartner != null ? partners >= 1 : partners >= 2);
			if (!between) return;

			int points = zdo.GetInt(ZDOVars.s_lovePoints, 0);
			for (int i = 1; i <= ticks; i++)
			{
				// The engine gains a point only when the roll is above the pregnancy chance, so
				// this skip matches it.
				if (UnityEngine.Random.value <= procreation.m_pregnancyChance) continue;
				if (++points < procreation.m_requiredLovePoints) continue;
				// The tame became pregnant at this update during the absence.
				zdo.Set(ZDOVars.s_lovePoints, 0);
				// The pregnancy start is dated to the update when it happened, so time left in the
				// absence counts toward the birth.
				zdo.Set(ZDOVars.s_pregnant, seen + (long)(i * (double)procreation.m_updateInterval * 1e7));
				return;
			}

			// Points gathered without reaching the required count are kept for the next updates.
			zdo.Set(ZDOVars.s_lovePoints, points);
		}

		// Pregnant creatures nearby count toward the limit, since their young are on the way.
		private static int Expecting(GameObject mine, Vector3 position, float range)
		{
			int count = 0;
			foreach (Character other in Character.GetAllCharacters())
			{
				ZDO zdo = Zdo(other, mine.name, position, range);
				if (zdo != null && zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0) count++;
			}
			return count;
		}

		private static int Partners(string prefab, Vector3 position, float range)
		{
			int count = 0;
			foreach (Character other in Character.GetAllCharacters())
			{
				ZDO zdo = Zdo(other, prefab, position, range);
				if (zdo != null && other.IsTamed() && zdo.GetLong(ZDOVars.s_pregnant, 0L) == 0) count++;
			}
			return count;
		}

		/// <summary>
		/// Returns the data of a non-player character of the given prefab within range, or null.
		/// </summary>
		private static ZDO Zdo(Character other, string prefab, Vector3 position, float range)
		{
			if (other == null || other.IsPlayer() || Utils.GetPrefabName(other.gameObject) != prefab
				|| Vector3.Distance(other.transform.position, position) > range) return null;
			var view = other.GetComponent<ZNetView>();
			return view != null && view.IsValid() ? view.GetZDO() : null;
		}
	}
}
