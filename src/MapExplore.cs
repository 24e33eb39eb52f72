using HarmonyLib;

namespace CysaRa.Content
{
	/// <summary>
	/// The world map's reveal radius, scaled by the player's own multiplier
	/// for land and for sea.
	/// </summary>
	[HarmonyPatch]
	internal static class MapExplore
	{
		/// <summary>The most the multiplier is allowed to reach.</summary>
		internal const float MostTimes = 15f;

		/// <summary>The most the setting itself is worth.</summary>
		internal const float MostSetting = 10f;

		/// <summary>
		/// The minimap whose game radius is held in _gameRadius; a new minimap reads its own again.
		/// </summary>
		private static Minimap _from;
		private static float _gameRadius;

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Minimap), "UpdateExplore")]
		private static void WidenExplore(Minimap __instance, Player player)
		{
			if (__instance == null || player == null)
			{
				return;
			}
			// The game's own radius is read once per minimap, so the widening never compounds.
			if (__instance != _from)
			{
				_from = __instance;
				// Read before any widening is written, so later ticks scale from the game's value
				// and not from an already scaled one.
				_gameRadius = __instance.m_exploreRadius;
			}
			else if (ExploreTimer != null && ExploreTimer(__instance) + UnityEngine.Time.deltaTime <= __instance.m_exploreInterval)
			{
				// Not an explore tick, so nothing to write.
				return;
			}
			__instance.m_exploreRadius = _gameRadius * Times(player);
		}

		/// <summary>
		/// The player's own radius factor for the tick.
		/// </summary>
		private static float Times(Player player)
		{
			float sight = ExplorationSkill.SightFactor(player);
			float boost = ExplorationSkill.RadiusBonus();
			if (!AtSea(player))
			{
				// For example land 3, boost 0.5 and sight 1 give 4.5; the product is capped at 15.
				return UnityEngine.Mathf.Min(Multiplier(Plugin.ExploreRadiusLand) * (1f + boost) * sight, MostTimes);
			}
			else
			{
				// At sea the sailing bonus adds to the same factor as the boost before the cap.
				return UnityEngine.Mathf.Min(Multiplier(Plugin.ExploreRadiusSea) * (1f + MidgardSkills.SailingExploreBonus() + boost) * sight, MostTimes);
			}
		}

		private static bool AtSea(Player player)
		{
			// Steering counts as at sea, as does standing aboard the local ship.
			if (player.GetControlledShip() != null)
			{
				return true;
			}
			Ship local = Ship.GetLocalShip();
			return local != null && local.IsPlayerInBoat(player);
		}

		/// <summary>
		/// One of the two radius multipliers, clamped to the setting's range.
		/// </summary>
		private static float Multiplier(Synced<float> setting)
		{
			if (setting == null)
			{
				return 1f;
			}
			// A setting of 20 counts as 10, and 0.2 counts as 0.5.
			return UnityEngine.Mathf.Clamp(setting.Value, 0.5f, MostSetting);
		}

		/// <summary>
		/// <c>Minimap.m_exploreTimer</c>, which the game keeps private.
		/// </summary>
		private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, float> ExploreTimer = SafeAccess.FieldRef<Minimap, float>("m_exploreTimer");

	}
}
