using HarmonyLib;

namespace CysaRa.Content
{
	// Sweeping language variants: this runs the same SetupLanguage the game runs on a
	// language switch, and holds the reported language steady meanwhile so the rest of the
	// mod keeps translating into it.
	internal static class PilotLanguage
	{
		private static Harmony _harmony;
		private static string _shown;

		internal static void Use(string language)
		{
			if (Localization.instance == null) return;
			if (_harmony == null)
			{
				// The patch is applied once, on first use, and stays in place; while _shown is
				// null it lets the game's own method run.
				_harmony = new Harmony("cysara.pilot.language");
				_harmony.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.GetSelectedLanguage)),
					prefix: new HarmonyMethod(typeof(PilotLanguage), nameof(Selected)));
			}
			_shown = language;
			// Runs the game's own setup with the chosen language, while the patch makes
			// GetSelectedLanguage report that same language.
			Localization.instance.SetupLanguage(language);
		}

		internal static void Restore()
		{
			// Cleared first, so the GetSelectedLanguage call below reaches the game's own setting
			// again.
			_shown = null;
			if (Localization.instance != null) Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
		}

		private static bool Selected(ref string __result)
		{
			// Returning false skips the original method and hands back the forced language.
			if (_shown == null) return true;
			__result = _shown;
			return false;
		}
	}
}
