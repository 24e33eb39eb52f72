using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Each faction has one capital among its villages, its seat. This finds the seat of a faction,
    /// counts the villages it still has, gives the line that describes them, and on the large map
    /// shows one written line naming every active faction that has no seat at all.
    /// </summary>
    [HarmonyPatch]
    internal static class FactionSeats
    {
        private static GameObject _hint;
        private static Text _hintText;
        private static Minimap _builtFor;
        private static float _nextHint;
        private static bool _failed;

        // The seat of a faction: its first capital village that still stands. Null where a faction
        // has no standing capital.
        internal static VillageLife.Known SeatOf(int faction)
        {
            foreach (VillageLife.Known villages in VillageLife.HeardNow)
            {
                // The first matching capital in HeardNow order wins; a sunk capital is skipped, so
                // a second standing capital can take its place.
                if (villages != null && villages.Capital && villages.Clan == faction && !VillageSite.Sunk(villages.Centre))
                {
                    return villages;
                }
            }
            return null;
        }

        // How many standing villages a faction has.
        internal static int VillagesOf(int faction)
        {
            int villages = 0;

            foreach (VillageLife.Known place in VillageLife.HeardNow)
            {
                if (place != null && place.Clan == faction && !VillageSite.Sunk(place.Centre))
                {
                    villages++;
                }
            }

            return villages;
        }

        // One faction's place on the map: the name and position of its seat together with the count
        // of its villages. Empty where a faction is not active.
        internal static string SeatLine(int faction)
        {
            // A faction not yet on the map has no seat to say, which is the same as having none.
            if (!FactionBook.Active(faction))
            {
                return "";
            }

            int villages = VillagesOf(faction);

            // With the idea off only the count of villages is said, and nothing when there are none.
            if (!FactionWar.On)
            {
                // With the idea off, zero villages gives an empty line rather than a count of
                // zero.
                return villages <= 0 ? "" : Loc.T("factions_panel_villages", villages);
            }

            VillageLife.Known seat = SeatOf(faction);

            if (seat == null)
            {
                // Seatless but active factions still get a line, unlike the count-only case above.
                return Loc.T("factions_panel_seat_none");
            }

            return Loc.T("factions_panel_seat", VillageLore.Shown(seat.Centre, seat.Start), Mathf.RoundToInt(seat.Centre.x),
                Mathf.RoundToInt(seat.Centre.z), villages);
        }

        // Which active factions have no seat, for the warning line. Empty when every one of them has one.
        private static string Missing()
        {
            // Nothing is lost when the idea is off.
            if (!FactionWar.On)
            {
                return "";
            }

            List<string> missing = null;

            // Factions are numbered 1 to 5; index 0 is never asked.
            for (int i = 1; i <= 5; i++)
            {
                if (FactionBook.Active(i) && SeatOf(i) == null)
                {
                    (missing ?? (missing = new List<string>())).Add(FactionBook.Name(i));
                }
            }

            return missing == null ? "" : Loc.T("map_seat_none", string.Join(", ", missing));
        }

        // Keeps the warning line on the large map, refreshed at most once a second.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
        private static void Keep(Minimap __instance)
        {
            if (_failed || __instance == null)
            {
                return;
            }

            try
            {
                // Outside the large map, or with the idea off, the line is hidden.
                if (__instance.m_mode != Minimap.MapMode.Large || !FactionWar.On)
                {
                    if (_hint != null && _hint.activeSelf)
                    {
                        _hint.SetActive(false);
                    }

                    return;
                }

                // A new Minimap instance, as after loading another world, leaves the old line on a
                // root that may be gone, so the line is rebuilt for the map at hand.
                if (_hint == null || _builtFor != __instance)
                {
                    if (!Build(__instance))
                    {
                        return;
                    }
                }

                // Throttled to once a second, since Missing walks every known village for each of
                // the five factions and Update runs every frame.
                if (Time.time < _nextHint)
                {
                    return;
                }

                _nextHint = Time.time + 1f;

                string missing = Missing();

                _hintText.text = missing;

                // SetActive is called only on a change, so a steady line costs no activation work
                // each tick.
                if (_hint.activeSelf != (missing.Length > 0))
                {
                    _hint.SetActive(missing.Length > 0);
                }
            }
            catch (Exception err)
            {
                // One failure switches the line off for the rest of the session, so the error is
                // logged once rather than every frame.
                _failed = true;

                if (_hint != null)
                {
                    _hint.SetActive(false);
                }

                Plugin.Log.LogError($"The map line about faction seats tripped up, so it stays hidden this session. This is only logged once. {err}");
            }
        }

        // Builds the warning line as a UI text on the large map's root.
        private static bool Build(Minimap map)
        {
            // Any earlier line is destroyed first so at most one hint object ever exists.
            if (_hint != null)
            {
                UnityEngine.Object.Destroy(_hint);
                _hint = null;
            }

            // Recorded even when the build fails below, so a failed build is not retried each
            // frame for the same map.
            _builtFor = map;

            RectTransform board = map.m_largeRoot != null ? map.m_largeRoot.transform as RectTransform : null;

            if (board == null || Jotunn.Managers.GUIManager.Instance == null)
            {
                return false;
            }

            var gui = Jotunn.Managers.GUIManager.Instance;
            Vector2 bottom = new Vector2(0.5f, 1f);

            // Anchored at the top centre and moved 150 units down, 900 by 60 in size, so two
            // wrapped rows fit.
            GameObject rows = gui.CreateText("", board, bottom, bottom, new Vector2(0f, -150f),
                gui.AveriaSerifBold, 18, new Color(0.95f, 0.85f, 0.6f, 1f), true, Color.black, 900f, 60f, false);
            Text text = rows != null ? rows.GetComponent<Text>() : null;

            if (text == null)
            {
                if (rows != null)
                {
                    UnityEngine.Object.Destroy(rows);
                }

                return false;
            }

            rows.name = "CysaRaSeatHint";

            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The line must not swallow clicks meant for the map beneath it.
            text.raycastTarget = false;

            _hint = rows;
            _hintText = text;
            // Zero lets the first Update after a build fill the text at once instead of waiting up
            // to a second.
            _nextHint = 0f;

            return true;
        }
    }
}
