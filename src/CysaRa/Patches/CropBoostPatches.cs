using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Two ways of growing crops faster, both stacking on top of the game's own growth: rain on a
    // plant that has no roof above it, and a bee hive within pollination range.
    //
    // The boost moves the plant's planting time back, which is the same as the plant being
    // older: a boost of 0.5 makes it grow half as fast again, and the sum of both is capped at 1.
    [HarmonyPatch]
    internal static class CropBoostPatches
    {
        /// <summary>
        /// Found by name; null if the field is missing, in which case no boost is given.
        /// </summary>
        private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantView =
            SafeAccess.FieldRef<Plant, ZNetView>("m_nview");

        /// <summary>
        /// Keyed weakly, so a plant that is destroyed drops its stamp without any cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Plant, Stamp> LastBoost =
            new ConditionalWeakTable<Plant, Stamp>();

        // The boost is applied at most every ten seconds, and one step makes up no more than
        // thirty seconds, so a plant that was left alone for a long time does not leap ahead.
        private const double StepSeconds = 10.0;
        /// <summary>
        /// Steps are also capped, so after a long break the plant catches up at most 30 seconds
        /// times the boost.
        /// </summary>
        private const double MaxStepSeconds = 30.0;

        // Hives currently built, so a crop can find the ones within reach without searching
        // the world.
        private static readonly HashSet<Beehive> Hives = new HashSet<Beehive>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), "Awake")]
        private static void TrackHive(Beehive __instance)
        {
            // Only the hives that were really built: a hive is also spawned for the hover of a
            // piece the player is still holding, and those must not count.
            ZNetView view = __instance.GetComponent<ZNetView>();
            // A hive with no network object is a placement ghost.
            if (view == null || view.GetZDO() == null) return;

            // Destroyed hives compare equal to null in Unity and are pruned whenever a new one is
            // added.
            Hives.RemoveWhere(IsGone);
            Hives.Add(__instance);
        }

        // The hover of a hive tells about the boost, so the player can see why crops grow
        // faster: how far the bees reach and by how much. The game builds the text fresh every
        // time it is shown, so the line is added each time.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), "GetHoverText")]
        private static void BeesHelpCrops(Beehive __instance, ref string __result)
        {
            // A boost of 0.35 reads as 35 percent; anything above 1 reads as 100, matching the cap
            // in BoostAt.
            float boost = Plugin.BeehiveCropBoost?.Value ?? 0f;
            if (boost <= 0f || __instance == null || string.IsNullOrEmpty(__result)) return;

            // Clamped the same way as in NearHive, so the text shows the range that is really
            // used.
            float range = Mathf.Clamp(Plugin.BeehivePollinationRange?.Value ?? 10f, 1f, 30f);
            __result += "\n" + Loc.T("rest_bees_crops", Mathf.RoundToInt(range),
                Mathf.RoundToInt(Mathf.Min(boost, 1f) * 100f));
        }

        private static bool IsGone(Beehive hive) => hive == null;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Plant), "SUpdate")]
        private static void BoostGrowth(Plant __instance)
        {
            float rain = Plugin.RainCropBoost == null ? 0f : Plugin.RainCropBoost.Value;
            float bees = Plugin.BeehiveCropBoost?.Value ?? 0f;
            // Both boosts off means no work at all per plant.
            if (rain <= 0f && bees <= 0f || ZNet.instance == null) return;

            ZNetView view = PlantView != null ? PlantView(__instance) : null;
            // Only the owner of the plant's data writes it, so two machines never both move the
            // same planting time.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            long now = ZNet.instance.GetTime().Ticks;
            Stamp stamp = LastBoost.GetOrCreateValue(__instance);
            // First sight of a plant, or time that went back (a new world or a clock reset), only
            // starts the timer.
            if (stamp.Ticks == 0 || now < stamp.Ticks)
            {
                stamp.Ticks = now;
                return;
            }

            // Ticks are 100 ns, so 1e7 ticks make one second.
            double elapsed = (now - stamp.Ticks) / 1e7; // ticks are 100 ns
            if (elapsed < StepSeconds) return;
            // The stamp moves on even when no boost is given, so a plant that is wilted or dry
            // does not bank time for later.
            stamp.Ticks = now;
            if (elapsed > MaxStepSeconds) elapsed = MaxStepSeconds;

            // Only a healthy plant is pushed; a wilted one is left to the game.
            if (__instance.GetStatus() != Plant.Status.Healthy) return;

            // The rain and the hives are added up together, capped at 1, so a crop under a roof
            // still gets its bees.
            bool wet, pollinated;
            float boost = BoostAt(__instance, out wet, out pollinated);
            if (boost <= 0f) return;

            ZDO zdo = view.GetZDO();
            long planted = zdo.GetLong(ZDOVars.s_plantTime, 0L);
            // A plant with no planting time recorded yet is left alone.
            if (planted == 0) return;

            // Bringing the planting time back is the same as the plant being older.
            long step = (long)(elapsed * boost * 1e7);
            zdo.Set(ZDOVars.s_plantTime, planted - step);
        }

        // The boost a plant gets right now, and what it owes it to.
        internal static float BoostAt(Plant plant, out bool wet, out bool bees)
        {
            wet = false;
            bees = false;

            float rain = Plugin.RainCropBoost == null ? 0f : Plugin.RainCropBoost.Value;
            float beeBoost = Plugin.BeehiveCropBoost?.Value ?? 0f;
            if (plant == null || rain <= 0f && beeBoost <= 0f) return 0f;

            Vector3 pos = plant.transform.position;
            float boost = 0f;

            if (rain > 0f && EnvMan.IsWet())
            {
                // A roof above the plant keeps the rain off it.
                Cover.GetCoverForPoint(pos + Vector3.up * 0.5f, out _, out bool covered);
                if (!covered) { boost += rain; wet = true; }
            }

            if (beeBoost > 0f && NearHive(pos)) { boost += beeBoost; bees = true; }

            // The cap of 1 means a plant never grows more than twice as fast.
            return Mathf.Min(boost, 1f);
        }

        private static bool NearHive(Vector3 pos)
        {
            float range = Mathf.Clamp(Plugin.BeehivePollinationRange?.Value ?? 10f, 1f, 30f);
            float rangeSquared = range * range;

            foreach (Beehive hive in Hives)
            {
                if (hive == null) continue;
                // Squared distances, so no square root is taken for each hive.
                if ((hive.transform.position - pos).sqrMagnitude <= rangeSquared) return true;
            }
            return false;
        }

        private sealed class Stamp { public long Ticks; }
    }
}
