/*
 * Adds the workshop guidance: a guide line on the tooltip of each known device item, and a
 * one-time Hugin talk. Prefabs maps prefab names to guide keys, Line turns a key into localized
 * text, and the Tooltip postfix appends that text to the game's item tooltip. Body joins the intro
 * and every key in Devices into one page. Listen, a postfix on the player's update, checks the
 * local player every two seconds and, once HallowHunt is on and a pumpkin is held, shows the
 * Hallow pieces talk at most once, because _told is static and never cleared here.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Hugin teaches the workshop: one Hallow-gated talk page, given once a
    // pumpkin is in the bag, and a line on each device's hover tooltip.
    [HarmonyPatch]
    internal static class RuneGuide
    {
        /// <summary>
        /// Passed to BossHugin.Show as the name of the talk.
        /// </summary>
        internal const string HuginName = "mp_hallow_pieces";

        /// <summary>
        /// Time.time before which Listen skips its checks; it starts at zero, so the first update
        /// checks at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Set on the first attempt to show the talk, whether Show returns true, returns false or
        /// throws.
        /// </summary>
        private static bool _told;

        /// <summary>
        /// Counts only the talks that BossHugin.Show reported as shown.
        /// </summary>
        internal static int Said;

        internal static void Register() { }

        // The line for a device's tooltip, or null: not one of ours, or the
        // devices are off.
        internal static string Line(string prefab)
        {
            string key;
            // The lookup is ordinal, so the name must match exactly, case included; a rune piece
            // and its part version map to the same key and so get the same line.
            if (string.IsNullOrEmpty(prefab) || !RuneDevices.On || !Prefabs.TryGetValue(prefab, out key)) return null;
            return Loc.T("rune_guide_" + key);
        }

        // The whole device page, one section per device, in the order the list
        // gives them.
        internal static string Body()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Loc.T("rune_guide_intro"));
            // Each section starts on a new line after the intro. Unlike Line, Body does not check
            // RuneDevices.On.
            foreach (string key in Devices) sb.Append('\n').Append(Loc.T("rune_guide_" + key));
            return sb.ToString();
        }

        /// <summary>
        /// Harmony postfix on the GetTooltip overload with these six parameter types; it runs after
        /// the game has built the tooltip text.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            // A null result, a null item or an item without a drop prefab leaves the tooltip
            // unchanged.
            if (__result == null || item == null || item.m_dropPrefab == null) return;
            string line = Line(item.m_dropPrefab.name);
            // A blank line separates the guide line from the game's own text.
            if (line != null) __result += "\n\n" + line;
        }

        /// <summary>
        /// The bag must not be null; Listen checks GetInventory before calling. The drop prefab
        /// name must match exactly.
        /// </summary>
        internal static bool HasPumpkin(Inventory bag)
        {
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "MP_HallowPumpkin") return true;
            }
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // The cheap exits come first: instances other than the local player, a talk already
            // tried, or a call still inside the two-second wait.
            if (__instance != Player.m_localPlayer || _told || Time.time < _next) return;
            // The wait is renewed before the remaining checks, so a dead player or a bag with no
            // pumpkin is checked again two seconds later.
            _next = Time.time + 2f;
            if (!HallowHunt.On || __instance.IsDead() || __instance.GetInventory() == null || !HasPumpkin(__instance.GetInventory())) return;

            // Setting the flag before the call means a throw or a false return still ends all
            // further attempts.
            _told = true;
            try
            {
                if (BossHugin.Show(__instance, HuginName, Loc.T("hallow_pieces_hugin_body"), Loc.T("hallow_pieces_hugin_label"), Loc.T("hallow_pieces_hugin_topic")))
                {
                    Said++;
                    Plugin.Log.LogInfo("Hugin was given the Hallow pieces tip, now that a pumpkin is in the bag.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Hugin could not be given the Hallow pieces tip, so nothing is said. " + ex.Message);
            }
        }

        internal static readonly string[] Devices = new string[] {
            "battery", "post", "eldflaug", "leapshield", "leapstone", "vindbelgr", "loftbelgr",
            "eldkoll", "vatnsmunnr", "runaljos", "stikill", "sled", "hvel", "valshamr",
            "leidarsteinn", "svifsteinn", "jafnsteinn", "fylgivagn", "eldmunnr", "hrimmunnr",
            "gneistmunnr", "ljosgeisli", "spegill", "skotbelgr", "smidshofud", "vogga",
            "vaengr", "gneistasteinn"
        };

        private static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "MP_DeviceBattery", "battery" }, { "MP_DeviceBatteryBig", "battery" },
            { "MP_BatteryPost", "post" },
            { "MP_Rune_Eldflaug", "eldflaug" }, { "MP_Part_Eldflaug", "eldflaug" },
            { "MP_RuneLeapShield", "leapshield" }, { "MP_LeapStone", "leapstone" },
            { "MP_Rune_Vindbelgr", "vindbelgr" }, { "MP_Part_Vindbelgr", "vindbelgr" },
            { "MP_Rune_Loftbelgr", "loftbelgr" }, { "MP_Part_Loftbelgr", "loftbelgr" },
            { "MP_Rune_Eldkoll", "eldkoll" }, { "MP_Part_Eldkoll", "eldkoll" },
            { "MP_Rune_Vatnsmunnr", "vatnsmunnr" }, { "MP_Part_Vatnsmunnr", "vatnsmunnr" },
            { "MP_Rune_Runaljos", "runaljos" },
            { "MP_Rune_Stikill", "stikill" },
            { "MP_RuneSled", "sled" },
            { "MP_Rune_Hvel", "hvel" }, { "MP_Part_Hvel", "hvel" },
            { "MP_Rune_Valshamr", "valshamr" },
            { "MP_Rune_Leidarsteinn", "leidarsteinn" }, { "MP_Rune_Svifsteinn", "svifsteinn" },
            { "MP_Rune_Jafnsteinn", "jafnsteinn" }, { "MP_Rune_Fylgivagn", "fylgivagn" },
            { "MP_Rune_Eldmunnr", "eldmunnr" }, { "MP_Part_Eldmunnr", "eldmunnr" },
            { "MP_Rune_Hrimmunnr", "hrimmunnr" }, { "MP_Part_Hrimmunnr", "hrimmunnr" },
            { "MP_Rune_Gneistmunnr", "gneistmunnr" }, { "MP_Part_Gneistmunnr", "gneistmunnr" },
            { "MP_Rune_Ljosgeisli", "ljosgeisli" }, { "MP_Part_Ljosgeisli", "ljosgeisli" },
            { "MP_Rune_Spegill", "spegill" }, { "MP_Part_Spegill", "spegill" },
            { "MP_Rune_Skotbelgr", "skotbelgr" }, { "MP_Part_Skotbelgr", "skotbelgr" },
            { "MP_Part_Smidshofud", "smidshofud" }, { "MP_Part_Vogga", "vogga" },
            { "MP_Part_Vaengr", "vaengr" }, { "MP_Part_Gneistasteinn", "gneistasteinn" }
        };
    }
}
