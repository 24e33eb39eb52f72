/*
 * Puts up to two stones under a spawn location: AddTo acts only when the location's object name
 * starts with "StartTemple" and the instance is not headless, and each stone's own setting decides
 * whether it is placed. Place clones one shared template and fills in its rune text. The template
 * comes from Template, which keeps it in static fields after the first success or failure. A
 * GroundSnap on each clone then drops it onto the terrain. A stone is skipped when the location
 * already holds a child of that name, so calling AddTo again adds no second stone.
 */
using System;
using UnityEngine;

namespace CysaRa.Content
{
    // The Hall of Mead stone and the Bug Smashers' stone, set beside the spawn stones.
    //
    // Each stone is a copy of the game's runestone in the meadows, taken from the game once
    // it is there: no asset here, the game's own prefab.
    internal static class MeadStone
    {
        internal const string Label = "MP_Hall_Of_Mead";
        /// <summary>
        /// Place checks for this child name to tell whether the stone is already set.
        /// </summary>
        internal const string ObjectName = "MP_HallOfMead";

        private static GameObject _template;
        /// <summary>
        /// Once set, Template returns null at once without asking the game again.
        /// </summary>
        private static bool _templateFailed;
        /// <summary>
        /// Keeps the info line to one per run, though AddTo runs for each matching location.
        /// </summary>
        private static bool _logged;

        internal const string BugLabel = "MP_Bug_Smashers";
        internal const string BugObjectName = "MP_BugSmashers";

        private static bool _bugLogged;

        internal static void AddTo(Location location)
        {
            if (location == null || Jotunn.Managers.GUIManager.IsHeadless()
                || !location.gameObject.name.StartsWith("StartTemple", StringComparison.Ordinal))
            {
                return;
            }

            if (Plugin.SupporterNames != null && Plugin.SupporterNames.Value)
            {
                // The offset is local to the location, here 13 m along its negative z; the Bug
                // Smashers' stone sits 3.5 m to the side of it.
                var placed = Place(location, ObjectName, Label, Loc.Token("rest_hall_title"), Saga.HallOfMeadText(), new Vector3(0f, 0f, -13f));
                if (placed && !_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo("Set the Hall of Mead stone beside the spawn stones, with " + Supporters.Names.Count + " supporter name(s).");
                }
            }

            if (Contributors.On)
            {
                var placed = Place(location, BugObjectName, BugLabel, Loc.Token("rest_bugs_title"), Saga.BugSmashersText(), new Vector3(3.5f, 0f, -13f));
                if (placed && !_bugLogged)
                {
                    _bugLogged = true;
                    Plugin.Log.LogInfo("Set the Bug Smashers' stone beside the Hall of Mead, with " + Contributors.All.Count + " name(s).");
                }
            }
        }

        private static bool Place(Location location, string objectName, string label, string title, string text, Vector3 offset)
        {
            if (location.transform.Find(objectName) != null)
            {
                // False here also skips the info log, because nothing new was placed.
                return false;
            }

            var template = Template();
            if (template == null)
            {
                return false;
            }

            try
            {
                // The clone is parented to the location, so the local offset and identity rotation
                // follow the location's own placement.
                var stone = UnityEngine.Object.Instantiate(template, location.transform);
                stone.name = objectName;
                stone.transform.localPosition = offset;
                stone.transform.localRotation = Quaternion.identity;

                // The template is the object that holds the RuneStone, so the clone has one.
                var rune = stone.GetComponent<RuneStone>();
                rune.m_name = title;
                rune.m_topic = title;
                rune.m_label = label;
                rune.m_locationName = "";
                // The random texts are swapped for an empty list, leaving only the text set next.
                rune.m_randomTexts = new System.Collections.Generic.List<RuneStone.RandomRuneText>();
                rune.m_text = text;

                // Puts it on the ground.
                stone.AddComponent<GroundSnap>();
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not set " + title + " stone: " + ex.Message);
                return false;
            }
        }

        // The game's runestone in the meadows, taken from its zone location. A failure is
        // remembered, so it is not asked for again.
        private static GameObject Template()
        {
            if (_template != null || _templateFailed)
            {
                return _template;
            }

            try
            {
                var from = Jotunn.Managers.ZoneManager.Instance.GetZoneLocation("Runestone_Meadows");
                if (from == null)
                {
                    _templateFailed = true;
                    Plugin.Log.LogWarning("No meadows runestone to copy, so the Hall of Mead stone is left out.");
                    return null;
                }

                // The asset is loaded before it is read, so Asset is filled in.
                from.m_prefab.Load();
                var prefab = from.m_prefab.Asset;

                var rune = prefab != null ? prefab.GetComponentInChildren<RuneStone>(true) : null;
                if (rune == null)
                {
                    _templateFailed = true;
                    Plugin.Log.LogWarning("The meadows runestone has no rune stone in it, so the Hall of Mead stone is left out.");
                    return null;
                }

                // Only the object carrying the RuneStone is kept, not the whole zone prefab.
                _template = rune.gameObject;
                return _template;
            }
            catch (Exception ex)
            {
                _templateFailed = true;
                Plugin.Log.LogWarning("Could not load a runestone for the Hall of Mead: " + ex.Message);
                return null;
            }
        }

        // Leaves the stone where the ground is, and gives up after twenty seconds.
        private sealed class GroundSnap : MonoBehaviour
        {
            private static readonly int UpdateTiming = Timing.Part("GroundSnap.Update, every one of them");

            private float _waited;
            /// <summary>
            /// Static, so the mask lookup is shared by every stone; zero means not yet looked up.
            /// </summary>
            private static int _terrain;

            private void Update()
            {
                var measure = Timing.Begin();
                try
                {
                    _waited += Time.deltaTime;

                    if (_terrain == 0)
                    {
                        _terrain = LayerMask.GetMask("terrain");
                    }

                    // The ray starts 60 m above the stone and runs 200 m down, so it reaches from
                    // 60 m above to 140 m below: a stone at y = 30 is checked from 90 down to
                    // -110.
                    if (Physics.Raycast(transform.position + Vector3.up * 60f, Vector3.down, out var hit, 200f, _terrain))
                    {
                        transform.position = hit.point;
                        // Disabled after one hit, so the stone is moved only once.
                        enabled = false;
                        return;
                    }

                    if (_waited > 20f)
                    {
                        // With no terrain hit in 20 seconds, the stone stays where it was placed.
                        enabled = false;
                    }
                }
                finally
                {
                    // Inside finally, so the time is recorded on the early return as well.
                    Timing.Add(UpdateTiming, measure);
                }
            }
        }
    }
}
