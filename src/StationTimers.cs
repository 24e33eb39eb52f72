/*
 * Harmony postfixes add timing lines to the hover text of smelters, cooking stations, fireplaces,
 * fermenters, beehives and sap collectors. Each one reads the station's networked ZDO through a
 * reflected m_nview field, works out seconds left from the stored progress and the component's
 * rate fields, and appends the result to __result. Smelters, cooking stations, fireplaces and
 * fermenters build their lines in the shared Lines builder: they clear it first, append to it, and
 * add it to the text at the end. The other postfixes append to the result directly. All of them do
 * nothing unless On holds, and the style option picks between the bar, the text or both.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using CysaRa.Patches;

namespace CysaRa.Content
{
    /// <summary>
    /// <para>Adds remaining-time lines and progress bars to the hover text of smelters,
    /// cooking stations, fireplaces, beehives and sap collectors, and a line with the
    /// number of chests feeding the station. The timer style option decides whether the
    /// bar, the text or both are shown.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class StationTimers
    {
        /// <summary>
        /// While this is null, On is false, so every postfix returns and leaves the hover text
        /// unchanged.
        /// </summary>
        internal static PlayerOption<bool> Enabled;

        /// <summary>
        /// Long divides by this to express a duration in days. For example, 2700 seconds becomes
        /// "1.5".
        /// </summary>
        private const float DaySeconds = 1800f;

        private static bool On
        {
            // Hover additions are skipped on headless servers, when there is no ZNet instance, and
            // while the option is set aside.
            get { return Enabled != null && Enabled.Value && !Enabled.Aside && !GUIManager.IsHeadless() && ZNet.instance != null; }
        }

        /// <summary>Whether text lines are shown; only the "Bar" style turns them off.</summary>
        private static bool Text
        {
            // A missing option counts as "Both". Any value other than "Bar", including an unknown
            // one, keeps the text lines.
            get { return !string.Equals(Plugin.FermenterTimerStyle?.Value ?? "Both", "Bar", StringComparison.OrdinalIgnoreCase); }
        }

        private static bool ShowBar
        {
            // This mirrors Text: only "Text" hides the bar, so an unknown style shows both.
            get { return !string.Equals(Plugin.FermenterTimerStyle?.Value ?? "Both", "Text", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// These refs can be null, and each postfix checks its own ref before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView =
            SafeAccess.FieldRef<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView =
            SafeAccess.FieldRef<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView =
            SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Beehive, ZNetView> HiveView =
            SafeAccess.FieldRef<Beehive, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<SapCollector, ZNetView> SapView =
            SafeAccess.FieldRef<SapCollector, ZNetView>("m_nview");
        /// <summary>
        /// When this is null, Cooking treats a station that requires fire as lit.
        /// </summary>
        private static readonly Func<CookingStation, bool> FireLit =
            SafeAccess.Call<Func<CookingStation, bool>>(typeof(CookingStation), "IsFireLit");

        /// <summary>The extra lines gathered for one hover text.</summary>
        private static readonly StringBuilder Lines = new StringBuilder();

        /// <summary>The station's ZDO, or null when its view is missing or not valid.</summary>
        private static ZDO Zdo(ZNetView view)
        {
            // Every caller returns early on null, so an invalid view adds nothing.
            if (view == null || !view.IsValid()) return null;
            return view.GetZDO();
        }

        /// <summary>Seconds spelt out and, from a day on, in game days too: the same duration in two units.</summary>
        private static string Long(double seconds)
        {
            string spell = FermenterTimerPatches.Spell(seconds);
            // For example, 900 seconds returns only the spelled form, while 3600 seconds also
            // passes "2" days to the "qol_timer_days" string.
            return seconds < DaySeconds
                ? spell
                : Loc.T("qol_timer_days", spell,
                    (seconds / DaySeconds).ToString("0.#", CultureInfo.InvariantCulture));
        }

        /// <summary>Adds a line with the number of chests feeding the station, when there are any.</summary>
        private static void Fed(Component station)
        {
            // The line goes into the shared Lines builder, so callers must clear Lines before this
            // call and append Lines afterwards.
            int n = StationAutomation.FeedingChests(station);
            if (n > 0)
                Lines.Append('\n').Append(Loc.Plural("qol_timer_fed", n));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        private static void SmelterOre(Smelter __instance, ref string __result)
        {
            if (!On || SmelterView == null || string.IsNullOrEmpty(__result)) return;
            ZDO z = Zdo(SmelterView(__instance));
            if (z == null) return;

            // Lines is static and shared by several postfixes, so it is cleared before each use.
            Lines.Clear();
            int queued = z.GetInt(ZDOVars.s_queued, 0);
            // A windmill's power output scales the speed, and without a windmill the rate is 1.
            float rate = __instance.m_windmill != null ? __instance.m_windmill.GetPowerOutput() : 1f;
            float smelt = __instance.m_secPerProduct;
            // A smelter with no fuel capacity counts as always fueled.
            bool fueled = __instance.m_maxFuel == 0 || z.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
            if (queued > 0 && smelt > 0f)
            {
                float bake = z.GetFloat(ZDOVars.s_bakeTimer, 0f);
                // The bar shows the fraction of the current piece: a bake timer of 15 with a smelt
                // time of 30 gives 0.5.
                if (ShowBar) Lines.Append('\n').Append(FermenterTimerPatches.Bar(bake / smelt));
                if (Text)
                {
                    if (!fueled)
                        Lines.Append('\n').Append(Loc.T("qol_timer_no_fuel"));
                    else if (rate <= 0.01f)
                        Lines.Append('\n').Append(Loc.T("qol_timer_no_wind"));
                    else
                    {
                        // Example: smelt 30, bake 10, rate 1 and queued 3 give first 20 and all 20
                        // + 2 × 30 = 80.
                        double first = Math.Max(0d, smelt - bake) / rate;
                        double all = first + (queued - 1) * smelt / rate;
                        Lines.Append('\n').Append(Loc.T("qol_timer_next", FermenterTimerPatches.Spell(first)));
                        if (queued > 1) Lines.Append('\n').Append(Loc.T("qol_timer_all", queued, Long(all)));
                    }
                }
            }
            // Finished pieces waiting to be taken are reported even when nothing is queued.
            int waiting = z.GetInt(ZDOVars.s_spawnAmount, 0);
            if (waiting > 0 && Text) Lines.Append('\n').Append(Loc.T("qol_timer_waiting", waiting));
            Fed(__instance);
            __result += Lines.ToString();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        private static void SmelterFuel(Smelter __instance, ref string __result)
        {
            // The guard on m_fuelPerProduct keeps the division below from dividing by zero.
            if (!On || !Text || SmelterView == null || string.IsNullOrEmpty(__result) ||
                __instance.m_fuelPerProduct <= 0) return;
            ZDO z = Zdo(SmelterView(__instance));
            if (z == null) return;
            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
            int queued = z.GetInt(ZDOVars.s_queued, 0);
            if (fuel <= 0f || queued <= 0) return;
            float rate = __instance.m_windmill != null ? __instance.m_windmill.GetPowerOutput() : 1f;
            // One piece every smelt time for this many fuel.
            double smelted = fuel * (__instance.m_secPerProduct / __instance.m_fuelPerProduct) / Mathf.Max(0.01f, rate);
            __result += "\n" + Loc.T("qol_timer_fuel", Long(smelted));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CookingStation), "HoverText")]
        private static void Cooking(CookingStation __instance, ref string __result)
        {
            // __result is only checked for null here, so an empty hover text still gets the extra
            // lines.
            if (!On || CookView == null || __instance.m_slots == null || __result == null) return;
            ZDO z = Zdo(CookView(__instance));
            if (z == null) return;

            Lines.Clear();
            // A station counts as burning if it needs fire and the fire is lit, or if it burns its
            // own fuel and has some left.
            bool burning = (__instance.m_requireFire && (FireLit == null || FireLit(__instance))) ||
                           (__instance.m_useFuel && z.GetFloat(ZDOVars.s_fuel, 0f) > 0f);
            for (int i = 0; i < __instance.m_slots.Length; i++)
            {
                // The slot's prefab name and its cooked time are read from the same key as a
                // string and as a float. An empty name means the slot is empty.
                string prefab = z.GetString("slot" + i, "");
                if (prefab.Length == 0) continue;
                float cooked = z.GetFloat("slot" + i, 0f);
                int status = z.GetInt("slotstatus" + i, 0);
                CookingStation.ItemConversion conv = null;
                // A slot matches a conversion by either its raw or its cooked prefab, so cooked
                // items still find their cook time.
                foreach (var c in __instance.m_conversion)
                {
                    if (c?.m_from == null || c.m_to == null) continue;
                    if (c.m_from.gameObject.name != prefab && c.m_to.gameObject.name != prefab) continue;
                    conv = c;
                    break;
                }
                string name = LocalName(prefab);
                // Status 2, or an item with no matching conversion, is reported as burnt.
                if (status == 2 || conv == null)
                    Lines.Append('\n').Append(Loc.T("qol_timer_slot_burnt", name));
                else if (status == 1)
                {
                    if (__instance.m_canOvercookItems)
                        Lines.Append('\n').Append(Loc.T("qol_timer_slot_burns", name,
                            FermenterTimerPatches.Spell(conv.m_cookTime * 2f - cooked)));
                    else
                        Lines.Append('\n').Append(Loc.T("qol_timer_slot_done", name));
                }
                else if (!burning)
                    Lines.Append('\n').Append(Loc.T("qol_timer_slot_cold", name));
                else
                    Lines.Append('\n').Append(Loc.T("qol_timer_slot_left", name,
                        FermenterTimerPatches.Spell(conv.m_cookTime - cooked)));
            }
            if (__instance.m_useFuel && Text)
            {
                float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
                // The fuel line is left out when FireKeeping.OvenForever reports true.
                if (fuel > 0f && !FireKeeping.OvenForever())
                    Lines.Append('\n').Append(Loc.T("qol_timer_fuel", Long(fuel * __instance.m_secPerFuel)));
            }
            Fed(__instance);
            __result += Lines.ToString();
        }

        private static string LocalName(string prefab)
        {
            // If the item prefab or ObjectDB is missing, the raw prefab name is shown, localized
            // if possible.
            var shared = prefab;
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item != null) shared = item.m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(shared) : shared;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static void Fire(Fireplace __instance, ref string __result)
        {
            if (!On || !Text || FireView == null || string.IsNullOrEmpty(__result)) return;
            // No burn timer is shown for fires that never run out, whether by their own setting or
            // by the plugin option.
            if (__instance.m_infiniteFuel || (Plugin.InfiniteFireplaceFuel != null && Plugin.InfiniteFireplaceFuel.Value)) return;
            ZNetView view = FireView(__instance);
            ZDO z = Zdo(view);
            if (z == null) return;

            // A resting fire shows only the resting line: no burn time and no fed count.
            if (FireKeeping.Resting(view))
            {
                __result += "\n" + Loc.T("qol_torch_resting");
                return;
            }
            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel > 0f && __instance.m_secPerFuel > 0f)
                __result += "\n" + Loc.T("qol_timer_burns", Long(fuel * __instance.m_secPerFuel));
            // The burn line above is appended directly, so Lines is cleared only now, for the fed
            // count.
            Lines.Clear();
            Fed(__instance);
            __result += Lines.ToString();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        private static void Fermenting(Fermenter __instance, ref string __result)
        {
            // Fermenters only get the fed count, since their timer comes from elsewhere.
            if (!On || __instance == null || string.IsNullOrEmpty(__result)) return;
            Lines.Clear();
            Fed(__instance);
            __result += Lines.ToString();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), "GetHoverText")]
        private static void Hive(Beehive __instance, ref string __result)
        {
            if (!On || HiveView == null || string.IsNullOrEmpty(__result) || __instance.m_secPerUnit <= 0f) return;
            ZDO z = Zdo(HiveView(__instance));
            // Players without access under the ward rules see no hive timer.
            if (z == null || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            int level = z.GetInt(ZDOVars.s_level, 0);
            // A full hive shows only the full line, without a bar.
            if (level >= __instance.m_maxHoney)
            {
                __result += "\n" + Loc.T("qol_timer_full");
                return;
            }
            float part = z.GetFloat(ZDOVars.s_product, 0f);
            // Example: secPerUnit 1200, part 300, max 4 and level 1 give a bar of 0.25, next 900,
            // rest 2400 and until full 3300.
            Progress(part / __instance.m_secPerUnit, __instance.m_secPerUnit - part,
                (__instance.m_maxHoney - level - 1) * __instance.m_secPerUnit, ref __result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SapCollector), "GetHoverText")]
        private static void Sap(SapCollector __instance, ref string __result)
        {
            if (!On || SapView == null || string.IsNullOrEmpty(__result) || __instance.m_secPerUnit <= 0f) return;
            ZDO z = Zdo(SapView(__instance));
            if (z == null) return;
            int level = z.GetInt(ZDOVars.s_level, 0);
            // The sap collector follows the same rule as the hive, but without the access check.
            if (level >= __instance.m_maxLevel)
            {
                __result += "\n" + Loc.T("qol_timer_full");
                return;
            }
            float part = z.GetFloat(ZDOVars.s_product, 0f);
            Progress(part / __instance.m_secPerUnit, __instance.m_secPerUnit - part,
                (__instance.m_maxLevel - level - 1) * __instance.m_secPerUnit, ref __result);
        }

        /// <summary>Beehives and sap pitchers run one timer: the step in hand and the rest of the fill.</summary>
        private static void Progress(float part, float next, float rest, ref string result)
        {
            // Progress appends to result directly and never touches Lines.
            if (ShowBar) result += "\n" + FermenterTimerPatches.Bar(part);
            if (!Text) return;
            result += "\n" + Loc.T("qol_timer_next", FermenterTimerPatches.Spell(Mathf.Max(0f, next)));
            // rest is zero while the last unit is filling, so only the next line appears.
            if (rest > 0f) result += "\n" + Loc.T("qol_timer_until_full", Long(Mathf.Max(0f, next) + rest));
        }
    }
}
