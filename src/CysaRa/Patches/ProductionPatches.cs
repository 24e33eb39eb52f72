using System.Runtime.CompilerServices;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Production that the game already has, tuned by plain knobs. A speed above 1
    /// shortens that stage and below 1 lengthens it, always against the game's own
    /// value held once per piece, so returning a knob to 1 gives the vanilla value.
    /// </summary>
    [HarmonyPatch]
    static class ProductionPatches
    {
        // The game's own values, held once so returning a knob to 1 really is vanilla.
        sealed class Original { public float Value; public bool Infinite; public int Honey; }
        /// <summary>
        /// Weak tables drop an entry when its piece is destroyed. The first value read for a piece
        /// counts as the game's value from then on.
        /// </summary>
        static readonly ConditionalWeakTable<Beehive, Original> BeehiveTimes = new ConditionalWeakTable<Beehive, Original>();
        static readonly ConditionalWeakTable<Smelter, Original> SmelterTimes = new ConditionalWeakTable<Smelter, Original>();
        static readonly ConditionalWeakTable<Fermenter, Original> FermenterTimes = new ConditionalWeakTable<Fermenter, Original>();
        static readonly ConditionalWeakTable<Fireplace, Original> FireplaceFuelTimes = new ConditionalWeakTable<Fireplace, Original>();

        [HarmonyPrefix, HarmonyPatch(typeof(Beehive), "UpdateBees")]
        static void TuneBeehive(Beehive __instance)
        {
            // Capacity is set straight from the knob instead of scaled, so the stored Honey is
            // never read back.
            Original times = BeehiveTimes.GetValue(__instance, b => new Original { Value = b.m_secPerUnit, Honey = b.m_maxHoney });
            // Speed is clamped at 0.01, which at most makes a stage 100 times longer and never
            // divides by zero.
            float speed = Mathf.Max(0.01f, Plugin.BeehiveSpeedMultiplier.Value);
            __instance.m_secPerUnit = times.Value / speed;
            __instance.m_maxHoney = Mathf.Max(1, Plugin.BeehiveCapacity.Value);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        static void CountHoney(Beehive __instance, out int __state)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // The honey level before vanilla empties the hive is read here, because the postfix
            // runs after it is reset.
            __state = nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
        }

        /// <summary>
        /// Only the extra honey, and only when the hive held some before it was
        /// emptied; vanilla already drops the base amount. The extra is spawned
        /// in stacks at the hive's spawn point.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        static void ExtraHoney(Beehive __instance, int __state)
        {
            int multiplier = Mathf.Max(1, Plugin.BeehiveHoneyMultiplier.Value);
            if (__state <= 0 || multiplier <= 1 || __instance.m_honeyItem == null ||
                __instance.m_spawnPoint == null || Game.instance == null) return;

            // For example, 4 honey at a multiplier of 3 adds 8 before ScaleDrops applies the
            // world's drop scaling.
            int extra = Game.instance.ScaleDrops(__instance.m_honeyItem.m_itemData, __state * (multiplier - 1));
            // A stack size of 0 or less is treated as 1, so the loop always ends.
            int perStack = Mathf.Max(1, __instance.m_honeyItem.m_itemData.m_shared.m_maxStackSize);
            int stacks = 0;
            while (extra > 0)
            {
                int amount = Mathf.Min(extra, perStack);
                Vector2 jitter = Random.insideUnitCircle * 0.5f;
                // Each stack is lifted another 0.25 m so the stacks do not spawn inside one
                // another.
                Vector3 at = __instance.m_spawnPoint.position + new Vector3(jitter.x, 0.25f * stacks, jitter.y);
                ItemDrop drop = Object.Instantiate(__instance.m_honeyItem, at, Quaternion.identity).GetComponent<ItemDrop>();
                if (drop != null) drop.SetStack(amount);
                extra -= amount;
                stacks++;
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        static void TuneSmelter(Smelter __instance)
        {
            // The combined speed can go above the knob when OneFurnace adds its own factor.
            Original times = SmelterTimes.GetValue(__instance, s => new Original { Value = s.m_secPerProduct });
            // The knob times the furnace's own factor from OneFurnace.
            float speed = Mathf.Max(0.01f, Plugin.SmelterSpeedMultiplier.Value) * OneFurnace.SpeedFor(__instance);
            // Never below one second per product, or the original time if that is shorter.
            __instance.m_secPerProduct = Mathf.Max(Mathf.Min(1f, times.Value), times.Value / speed);
        }

        // The fermentation duration this mod gives a fermenter, for the ferment display.
        internal static float FermenterDuration(Fermenter fermenter)
        {
            // Uses the same table as the patch, so the display and the fermenter agree on the base
            // time.
            return FermenterTimes.GetValue(fermenter, f => new Original { Value = f.m_fermentationDuration }).Value
                / Mathf.Max(0.01f, Plugin.FermenterSpeedMultiplier.Value);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
        static void TuneFermenter(Fermenter __instance)
        {
            Original times = FermenterTimes.GetValue(__instance, f => new Original { Value = f.m_fermentationDuration });
            float speed = Mathf.Max(0.01f, Plugin.FermenterSpeedMultiplier.Value);
            __instance.m_fermentationDuration = times.Value / speed;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        static void TuneFireplace(Fireplace __instance)
        {
            Original times = FireplaceFuelTimes.GetValue(__instance, f => new Original { Value = f.m_secPerFuel, Infinite = f.m_infiniteFuel });
            float rate = Mathf.Max(0.01f, Plugin.FireplaceFuelMultiplier.Value);
            // This multiplies instead of dividing: a rate of 2 makes each fuel last twice as long.
            __instance.m_secPerFuel = times.Value * rate;
            // A fireplace that is infinite in vanilla stays infinite even when the setting is off.
            __instance.m_infiniteFuel = times.Infinite || Plugin.InfiniteFireplaceFuel.Value;
        }
    }
}
