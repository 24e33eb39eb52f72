/*
 * Awards tamed creatures extra stars for kills, using pure arithmetic in TameStarsMath and game
 * hooks in TameStarsPatches. A kill's worth comes from comparing the foe's health with the
 * creature's own. Each star costs a clamped kill setting times the level, and progress left over
 * after one star carries toward the next. The patches register TameStars at game start and pass
 * each damage and death event to it. They also insert TameStars' hover lines after a tame's name,
 * with a memo holding the built text.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class TameStarsMath
    {
        /// <summary>
        /// Levels run from Plain to Top, and only levels 1 and 2 earn progress, so at most two
        /// stars can be gained.
        /// </summary>
        internal const int Plain = 1;
        internal const int Top = 3;

        internal const int KillsAtStart = 20;
        internal const int FewestKills = 5;
        internal const int MostKills = 200;
        internal const float Least = 0.02f;
        internal const float MostPerKill = 1.5f;
        internal const float Helped = 0.5f;

        internal static bool Bad(float value) { return float.IsNaN(value) || float.IsInfinity(value); }

        /// <summary>
        /// Clamps the configured kill count into 5..200, so a setting of 3 becomes 5 and 500
        /// becomes 200.
        /// </summary>
        internal static int Kills(int setting) { return Math.Max(FewestKills, Math.Min(MostKills, setting)); }

        internal static float Worth(float foeHealth, float ownHealth)
        {
            if (Bad(foeHealth) || foeHealth <= 0f)
            {
                return 0f;
            }

            // Own health below 1 or not finite counts as 1, which keeps the division finite.
            float own = Bad(ownHealth) || ownHealth < 1f ? 1f : ownHealth;
            float ratio = foeHealth / own;

            // For example, a foe with 50 health against an animal with 200 gives a ratio of 0.25
            // and a worth of 0.5. A foe with 1000 against 100 gives about 3.16, which is capped to
            // 1.5.
            if (ratio < Least)
            {
                // Anything too much weaker than the animal itself counts for nothing.
                return 0f;
            }

            // Square root rather than the ratio itself, and capped, so no single kill counts for too much.
            return Math.Min(MostPerKill, (float)Math.Sqrt(ratio));
        }

        internal static bool Earns(int level) { return level >= Plain && level < Top; }

        internal static int Stars(int level) { return Math.Max(0, Math.Min(2, level - 1)); }

        /// <summary>
        /// With a setting of 20, level 1 needs 20 and level 2 needs 40.
        /// </summary>
        internal static float Need(int level, int kills) { return Kills(kills) * Math.Max(Plain, Math.Min(2, level)); }

        internal static float Gain(int level, float xp, float add, int kills, out int after)
        {
            // Whatever is left over after reaching the next star carries over towards the one after it.
            after = Math.Max(Plain, level);
            float stored = Bad(xp) || xp < 0f ? 0f : xp;

            // Only a level at or above Top fails here, because after is at least Plain.
            if (!Earns(after))
            {
                return 0f;
            }

            if (Bad(add) || add <= 0f)
            {
                return stored;
            }

            // Each call adds at most 1.5. For example, level 1 with 19.5 stored gains 1.5 to reach
            // 21, which passes the 20 needed, so it becomes level 2 with 1 left.
            stored += Math.Min(add, MostPerKill);

            while (Earns(after) && stored >= Need(after, kills))
            {
                stored -= Need(after, kills);
                after++;
            }

            // Reaching Top drops whatever is left over.
            return Earns(after) ? stored : 0f;
        }

        internal static float ToNext(int level, float xp, int kills)
        {
            if (!Earns(level))
            {
                return 0f;
            }

            float stored = Bad(xp) || xp < 0f ? 0f : xp;
            return Math.Max(0f, Need(level, kills) - stored);
        }

        internal static int Percent(int level, float xp, int kills)
        {
            if (!Earns(level))
            {
                return 100;
            }

            float stored = Bad(xp) || xp < 0f ? 0f : xp;
            int value = (int)Math.Floor(stored * 100f / Need(level, kills));
            // Capped at 99, so 100 only shows once the level has actually risen.
            return Math.Max(0, Math.Min(99, value));
        }
    }

    [HarmonyPatch]
    internal static class TameStarsPatches
    {
        private static readonly HoverMemo Memo = new HoverMemo();

        [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void Listen()
        {
            try
            {
                TameStars.Register();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Tame stars could not listen for kills: " + ex.Message);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void Fought(Character __instance, HitData hit)
        {
            if (!TameStars.On)
            {
                return;
            }

            try
            {
                TameStars.Hit(__instance, hit);
            }
            catch (Exception ex)
            {
                // Logged only at debug level, since this runs on every damage.
                Plugin.Log.LogDebug("Tame stars hit: " + ex.Message);
            }
        }

        /// <summary>
        /// As a prefix, this sees the character before OnDeath runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void Fell(Character __instance)
        {
            try
            {
                TameStars.Died(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Tame stars kill: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony priority 200 is below the default, so this postfix runs after default-priority
        /// ones and sees their text.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(200), HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static void Shown(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !TameStars.On)
            {
                return;
            }

            Character character = __instance != null ? __instance.GetComponent<Character>() : null;
            long lvl = TameStars.LevelOfTame(character);
            long pct = TameStars.Percent(character);

            // Level and percent go into the lookup, so a change in either rebuilds the lines.
            if (Memo.Try(__instance, lvl, pct, __result, out string seen))
            {
                __result = seen;
                return;
            }

            // The text as it came in is kept alongside the result.
            string before = __result;
            string lines = TameStars.Hover(__instance);

            if (!string.IsNullOrEmpty(lines))
            {
                // Right after the first line, which holds the name, rather than at the end.
                int newline = __result.IndexOf('\n');
                // For example, "Boar\n[E] Pet" becomes "Boar\n" plus the lines, then "\n[E] Pet".
                __result = newline < 0 ? __result + "\n" + lines : __result.Substring(0, newline) + "\n" + lines + __result.Substring(newline);
            }

            Memo.Keep(__instance, lvl, pct, before, __result, 0.5f);
        }
    }
}
