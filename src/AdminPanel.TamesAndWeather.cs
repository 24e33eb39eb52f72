/*
 * Runs the tames window that a tamer desk opens, the map pins for single tames, a relayed
 * world-setting switch, the keepsake guide card, the weather row and the pilot checks for the
 * admin tip. OpenTames builds the window and sets _tamesAskAt to zero, so the next TamesTick asks
 * at once. TamesArrived stores the listing and FillTames lays it out, then calls FillKinds, which
 * rebuilds the breeding section only when its signature string changes. Mark, MarkFar, ClearMarks
 * and MarksTick share the Marks dictionary, which holds at most MostMarks pins. The weather
 * choices are read through the WeatherList and WeatherName delegates and applied with the console
 * commands env and resetenv.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        // ── The pens' list ───────────────────────────────────────────────────────────────────────

        // The tames list opened from a tamer desk: a row for each tame with where it is, the kinds that
        // breed below it, and buttons to mark them on the map.
        internal static void OpenTames(TamerDesk desk)
        {
            // Nothing is built without a standing desk, a graphics client and the front GUI
            // canvas.
            if (desk == null || !desk.Standing || GUIManager.IsHeadless() ||
                GUIManager.CustomGUIFront == null) return;
            // The other windows are closed first, and this one too, so opening again replaces the
            // window rather than stacking a second copy.
            CloseLoadout(false);
            CloseBarracks();
            CloseTames();
            _tamesDesk = desk;
            // The old listing and kind signature are dropped, so the first fill shows the counting
            // text and FillKinds is sure to rebuild for the new data.
            _tamesData = null;
            _tamesKindsShown = null;

            RectTransform shell = Shell("CysaRaTames", 900f, _barrPosition, false, out Text title);
            _tames = shell.gameObject;
            title.text = Loc.T("tamer_title");
            _tamesHead = Label(shell, Loc.T("tamer_counting"), 15, TextColor, TextAnchor.MiddleLeft, false);
            _tamesHead.Sized(-1, 24);
            // The header widths follow the label widths in TameRow, so the columns line up with
            // the rows under them.
            RectTransform head = Row(shell, TameReach);
            BarrColumn(head, Loc.T("barr_col_name"), 180f);
            BarrColumn(head, Loc.T("tamer_col_kind"), 140f);
            BarrColumn(head, Loc.T("tamer_col_stars"), AreaListReach);
            BarrColumn(head, Loc.T("barr_col_health"), 96f);
            BarrColumn(head, Loc.T("barr_col_where"), -1f);
            _tamesList = MakeScroll(shell, out _tamesScroller);
            ((RectTransform)_tamesScroller.transform).Sized(-1, 300f);
            // What the pens are breeding, laid out once the listing the count comes from has landed.
            _tamesKinds = Column(shell, -1f);
            RectTransform foot = Row(shell, 36f);
            // The foot note depends on WorkAreas.On, the same flag that adds the to-pen button to
            // each row.
            Label(foot, WorkAreas.On ? Loc.T("tamer_foot_note_pen") : Loc.T("tamer_foot_note"),
                13, Muted, TextAnchor.MiddleLeft, false).Sized(-1, -1);
            SmallButton(foot, Loc.T("tamer_mark_far"), 150f, false, MarkFar);
            SmallButton(foot, Loc.T("tamer_unmark"), 120f, false, () =>
            {
                ClearMarks();
                Tell(Loc.T("tamer_unmarked"));
            });
            // Refresh only moves the next ask to zero, so the following TamesTick asks at once
            // instead of waiting up to three seconds.
            SmallButton(foot, Loc.T("barr_refresh"), 100f, false, () => _tamesAskAt = 0f);
            SmallButton(foot, Loc.T("barr_close"), 100f, false, CloseTames);

            // With _tamesData still null this shows the counting text until the first listing
            // lands.
            FillTames();
            Hold();
            _tamesAskAt = 0f;
            ControllerUi.Focus(_tames);
        }

        internal static void CloseTames()
        {
            // Does nothing when no window is up, so callers can close without checking first.
            if (_tames == null) return;
            Object.Destroy(_tames);
            _tames = null;
            // _tamesData and _tamesKindsShown are left as they are here; OpenTames clears them
            // when the window opens again.
            _tamesHead = null;
            _tamesList = null;
            _tamesKinds = null;
            _tamesScroller = null;
            _tamesDesk = null;
            Hold();
        }

        // A fresh listing from the server, kept and laid out when the book is standing.
        internal static void TamesArrived(TamerSteward.Listing listing)
        {
            // A listing that arrives after the window closed is thrown away.
            if (_tames == null || listing == null) return;
            _tamesData = listing;
            FillTames();
        }

        // Laid out from whatever the listing says.
        private static void FillTames()
        {
            if (_tames == null) return;
            // There are three states: no listing yet reads as counting, a listing that is not
            // Ready reads as off, and otherwise the rows are shown.
            if (_tamesData == null)
            {
                _tamesHead.text = Loc.T("tamer_counting");
                Clear(_tamesList);
                Clear(_tamesKinds);
                _tamesKindsShown = null;
                return;
            }
            if (!_tamesData.Ready)
            {
                _tamesHead.text = Loc.T("tamer_off");
                Clear(_tamesList);
                Clear(_tamesKinds);
                _tamesKindsShown = null;
                return;
            }

            Player player = Player.m_localPlayer;
            Vector3 here = player != null ? player.transform.position : Vector3.zero;
            // Far means more than 100 units away on the ground plane, measured from the world
            // origin when there is no local player. For example, 5 rows with 2 far give the header
            // 5, 3 near and 2 far.
            int far = _tamesData.Rows.Count(r => Utils.DistanceXZ(r.At, here) > 100f);
            _tamesHead.text = _tamesData.Rows.Count == 0
                ? Loc.T("tamer_head_none")
                : Loc.T("tamer_head", _tamesData.Rows.Count, _tamesData.Rows.Count - far, far);

            // The list is built again, but the scroll is put back where it stood.
            float place = _tamesScroller != null ? _tamesScroller.verticalNormalizedPosition : 1f;
            // The current position is read before clearing, and it defaults to 1 (the top) when
            // there is no scroller.
            Clear(_tamesList);
            if (_tamesData.Rows.Count == 0)
            {
                Note(_tamesList, Loc.T("tamer_none"));
            }
            foreach (TamerSteward.Row row in _tamesData.Rows) TameRow(row, here);
            if (_tamesScroller != null)
            {
                // Forcing the canvases to update first gives the content its new height, so the
                // saved normalized position is applied to the rebuilt list rather than the old
                // one.
                Canvas.ForceUpdateCanvases();
                _tamesScroller.verticalNormalizedPosition = place;
            }
            FillKinds();
        }

        private static string KindName(int prefab)
        {
            // The lookup runs by prefab hash. A character prefab gives its shown name, any other
            // object gives its object name, and an unknown prefab or missing scene gives "?".
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character ch = obj != null ? obj.GetComponent<Character>() : null;
            return ch == null ? (obj != null ? obj.name : "?") : Shown(ch.m_name);
        }

        private static string TameName(TamerSteward.Row row)
        {
            // A blank or whitespace-only name falls back to the kind name.
            string named = (row.Name ?? "").Trim();
            return named.Length > 0 ? named : KindName(row.Prefab);
        }

        // Where a tame is, measured here: him, or so near no direction is worth speaking, or a distance
        // in paces and one of eight ways. The player's forward is left out deliberately, so this reads
        // the same whichever way he is looking and says nothing about which way that is.
        private static string WhereTame(TamerSteward.Row row, Vector3 here)
        {
            Player player = Player.m_localPlayer;
            // A Follow entry that matches the local player's name exactly wins over any distance,
            // and an empty Follow never counts.
            if (player != null && row.Follow.Length > 0 && row.Follow == player.GetPlayerName())
            {
                return Loc.T("tamer_following_you");
            }
            // Height is zeroed so only ground distance counts, and under 10 units the row reads as
            // close by.
            Vector3 step = row.At - here;
            step.y = 0f;
            int paces = Mathf.RoundToInt(step.magnitude);
            if (paces < 10) return Loc.T("tamer_close_by");
            // Atan2(x, z) gives the angle from the +z axis turning toward +x, and adding 360
            // before the modulo brings it into 0 to 360. For example, step (10, 0, 10) gives 45
            // degrees and point 1, while (-1, 0, 10) gives about 354 degrees, rounds to 8 and
            // folds to 0.
            float turn = (Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg + 360f) % 360f;
            int point = Mathf.RoundToInt(turn / 45f) % 8;
            return Loc.T("tamer_where", paces, Loc.T(Ways[point]));
        }

        private static void TameRow(TamerSteward.Row row, Vector3 here)
        {
            RectTransform line = CardRow(_tamesList, 38f);
            Text namea = Label(line, TameName(row), 16, Gold, TextAnchor.MiddleLeft, false);
            namea.verticalOverflow = VerticalWrapMode.Truncate;
            namea.Sized(164, -1, 0);
            Text kind = Label(line, KindName(row.Prefab), 14, TextColor, TextAnchor.MiddleLeft, false);
            kind.verticalOverflow = VerticalWrapMode.Truncate;
            kind.Sized(140, -1, 0);
            // Level 1 shows no stars and level 3 shows two with the plural text; levels below 1
            // are clamped to zero stars.
            int stars = Mathf.Max(0, row.Level - 1);
            Label(line, stars > 0 ? Loc.T(stars == 1 ? "tamewin_star" : "tamewin_stars", stars) : "",
                14, Gold, TextAnchor.MiddleLeft, false).Sized(AreaListReach, -1, 0);
            Label(line, TameHealth(row), 14, TextColor, TextAnchor.MiddleLeft, false)
                .Sized(96, -1, 0);
            string where = WhereTame(row, here);
            if (row.Pregnant) where += ", " + Loc.T("tamer_pregnant");
            Text wherea = Label(line, where, 14, TextColor, TextAnchor.MiddleLeft, false);
            wherea.verticalOverflow = VerticalWrapMode.Truncate;
            wherea.Sized(-1, -1);
            TamerSteward.Row picked = row;
            // The fourth argument is true when this tame already holds a mark.
            SmallButton(line, Loc.T("tamer_mark"), 86f, Marks.ContainsKey(row.Id),
                () => { Mark(picked, true); FillTames(); });
            if (WorkAreas.On)
            {
                SmallButton(line, Loc.T("tamer_to_pen"), 96f, false, () => SendToPen(picked));
            }
        }

        // Told to the server, which works it out: this one, his nearest pen, somewhere close in.
        private static void SendToPen(TamerSteward.Row row)
        {
            Player player = Player.m_localPlayer;
            if (player == null || row == null) return;
            // Only pens within 300 units of the player are looked up, and the first one returned
            // is sent with the tame's id.
            List<WorkMarker> pens =
                WorkAreas.Mine(player, player.transform.position, 300f, true);
            if (pens.Count == 0) { Tell(Loc.T("tamer_pen_none")); return; }
            TamerSteward.AskPen(row.Id, pens[0].View.GetZDO().m_uid);
            // The next ask is pulled to 1.5 seconds ahead, so the list soon reflects the move.
            _tamesAskAt = Time.unscaledTime + 1.5f;
        }

        private static string TameHealth(TamerSteward.Row row)
        {
            // A negative health leaves the column blank.
            if (row.Health < 0) return "";
            // Current health is rounded up and the maximum to the nearest whole number. For
            // example, 12.2 of 40 shows 13 of 40, and a maximum of 0 or less shows the current
            // value alone.
            int now = Mathf.CeilToInt(row.Health);
            int full = Mathf.RoundToInt(row.Max);
            return full <= 0 ? Loc.T("barr_health_only", now) : Loc.T("barr_health", now, full);
        }

        // The kinds that can breed, with a switch each, rebuilt only when a count or a switch changes so
        // a click does not tear down the row it came from for nothing.
        private static void FillKinds()
        {
            if (_tamesKinds == null || _tamesData == null) return;
            Dictionary<int, List<TamerSteward.Row>> kinds = new Dictionary<int, List<TamerSteward.Row>>();
            foreach (TamerSteward.Row row in _tamesData.Rows)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.Prefab) : null;
                // Only kinds whose prefab carries a Procreation component are grouped, so tames
                // that cannot breed get no line here.
                if (prefab == null || prefab.GetComponent<Procreation>() == null) continue;
                if (!kinds.TryGetValue(row.Prefab, out List<TamerSteward.Row> same))
                {
                    same = new List<TamerSteward.Row>();
                    kinds[row.Prefab] = same;
                }
                same.Add(row);
            }
            // Kinds are ordered by shown name, ignoring case.
            List<int> order = kinds.Keys.OrderBy(k => KindName(k), StringComparer.OrdinalIgnoreCase).ToList();
            // The signature joins prefab, count and number of NoBreed tames for each kind, as in
            // "123:3:1;456:2:0". When it matches the last one, the existing rows and buttons are
            // kept.
            string shown = string.Join(";", order.Select(k =>
                k + ":" + kinds[k].Count + ":" + kinds[k].Count(r => r.NoBreed)));
            if (shown == _tamesKindsShown) return;
            _tamesKindsShown = shown;
            Clear(_tamesKinds);
            // With no breeding kinds, the section stays empty with no header.
            if (order.Count == 0) return;

            SubHeader(_tamesKinds, Loc.T("tamer_breeding"));
            foreach (int prefab in order)
            {
                List<TamerSteward.Row> rows = kinds[prefab];
                // A kind reads as off only when every tame of it has NoBreed; a mix counts as on.
                bool off = rows.All(r => r.NoBreed);
                int cap = TamerSteward.CapForKind(prefab);
                string text;
                // A cap of 0 gets the world-off text and no button. A cap above 0 adds the limit
                // text, and a negative cap shows neither limit text nor world-off text but keeps
                // the button.
                if (cap == 0) text = Loc.T("tamer_kind_world_off", KindName(prefab), rows.Count);
                else if (off) text = Loc.T("tamer_kind_off", KindName(prefab), rows.Count);
                else text = Loc.T("tamer_kind_on", KindName(prefab), rows.Count);
                if (cap > 0) text += " " + Loc.T("tamer_kind_cap", cap);

                RectTransform line = CardRow(_tamesKinds, 34f);
                Text said = Label(line, text, 14, TextColor, TextAnchor.MiddleLeft, false);
                said.verticalOverflow = VerticalWrapMode.Truncate;
                said.Sized(-1, -1);
                if (cap == 0) continue;

                int kind = prefab;
                // want is the new NoBreed value: pressing on a kind that is breeding sends true,
                // and the same value is written to the local rows.
                bool want = !off;
                SmallButton(line, Loc.T(off ? "tamer_breed_on" : "tamer_breed_off"), 200f, off, () =>
                {
                    TamerSteward.AskBreed(kind, want);
                    if (_tamesData != null)
                    {
                        // The local rows are changed at once so the signature differs and
                        // FillKinds redraws the new label before the server answers; the re-ask
                        // 1.5 seconds later brings the real state.
                        foreach (TamerSteward.Row tame in _tamesData.Rows)
                        {
                            if (tame.Prefab == kind) tame.NoBreed = want;
                        }
                    }
                    Tell(Loc.T(want ? "tamer_told_off" : "tamer_told_on", KindName(kind)));
                    _tamesAskAt = Time.unscaledTime + 1.5f;
                    FillKinds();
                });
            }
        }

        // ── The marks on the map ─────────────────────────────────────────────────────────────────

        // A pin for one tame, replacing its old one, and with show the book closes onto the map there.
        private static void Mark(TamerSteward.Row row, bool show)
        {
            Minimap map = Minimap.instance;
            if (map == null || row == null) return;
            // The tame's old pin is removed before the cap is checked, so re-marking a tame that
            // is already marked never counts it twice and still works when the marks are full.
            if (Marks.TryGetValue(row.Id, out Minimap.PinData old) && old != null) map.RemovePin(old);
            Marks.Remove(row.Id);
            if (Marks.Count >= MostMarks)
            {
                Tell(Loc.T("tamer_marks_full", MostMarks));
                return;
            }
            Minimap.PinData pin = map.AddPin(row.At, Minimap.PinType.Icon3, TameName(row), false, false, 0L,
                default(Splatform.PlatformUserID));
            // When no pin comes back, nothing is stored and the window stays open.
            if (pin == null) return;
            Marks[row.Id] = pin;
            if (show)
            {
                CloseTames();
                map.ShowPointOnMap(row.At);
            }
        }

        private static void MarkFar()
        {
            if (_tamesData == null || !_tamesData.Ready) return;
            Player player = Player.m_localPlayer;
            Vector3 here = player != null ? player.transform.position : Vector3.zero;
            int marked = 0;
            foreach (TamerSteward.Row row in _tamesData.Rows)
            {
                // The cap is checked before each mark, so marking stops once MostMarks is reached.
                // For example, with a cap of 10, 8 marks held and 5 far tames, 2 are marked and 2
                // is reported.
                if (Utils.DistanceXZ(row.At, here) > 100f && Marks.Count < MostMarks)
                {
                    Mark(row, false);
                    marked++;
                }
            }
            Tell(marked > 0 ? Loc.T("tamer_marked_far", marked) : Loc.T("tamer_none_far"));
            // The refresh updates the mark buttons on the rows.
            FillTames();
        }

        private static void ClearMarks()
        {
            Minimap map = Minimap.instance;
            foreach (Minimap.PinData pin in Marks.Values)
            {
                // Without a map the pins cannot be removed, but the dictionary is still emptied.
                if (map != null && pin != null) map.RemovePin(pin);
            }
            Marks.Clear();
            if (_tames != null) FillTames();
        }

        // Once a second: a mark the player has walked up to is found and taken off the map.
        internal static void MarksTick(Player player)
        {
            // Throttled to once per second of game time, which unlike the unscaled clock used for
            // asking does not run while the time scale is zero.
            if (Marks.Count == 0 || Time.time < _marksAt) return;
            _marksAt = Time.time + 1f;
            Minimap map = Minimap.instance;
            // Without a map or player, the marks are forgotten and no pins are removed.
            if (map == null || player == null)
            {
                Marks.Clear();
                return;
            }
            // Matches are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. Null entries are dropped along with marks
            // within FoundWithin on the ground plane.
            List<ZDOID> found = null;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> mark in Marks)
            {
                if (mark.Value == null ||
                    Utils.DistanceXZ(mark.Value.m_pos, player.transform.position) < FoundWithin)
                {
                    if (found == null) found = new List<ZDOID>();
                    found.Add(mark.Key);
                }
            }
            if (found == null) return;
            foreach (ZDOID id in found)
            {
                if (Marks.TryGetValue(id, out Minimap.PinData pin) && pin != null) map.RemovePin(pin);
                Marks.Remove(id);
            }
        }

        // The book closes when he walks off, dies or the desk goes, and otherwise asks again every few seconds.
        internal static void TamesTick()
        {
            if (_tames == null) return;
            Player player = Player.m_localPlayer;
            // The 7 unit reach from the desk is a full 3D distance, unlike the ground-plane
            // measures used elsewhere in this code.
            if (player == null || player.IsDead() || _tamesDesk == null || !_tamesDesk.Standing ||
                !TamerSteward.On ||
                Vector3.Distance(player.transform.position, _tamesDesk.transform.position) > 7f)
            {
                CloseTames();
                return;
            }
            // Cancel closes the window unless a text field is being typed in.
            if (ControllerUi.CancelPressed() && !Typing())
            {
                CloseTames();
                return;
            }
            // Asks every three real seconds. Refresh, a pen request or a breed switch move this
            // time earlier.
            if (Time.unscaledTime >= _tamesAskAt)
            {
                _tamesAskAt = Time.unscaledTime + 3f;
                TamerSteward.Ask();
            }
        }

        // A world setting switched from outside the panel, only for someone the panel opens for.
        internal static bool TreeSwitchAllowed
        {
            get
            {
                // Any exception from the checks is read as not allowed.
                try { return PanelAdmin() && AdminLock.LocalAllowed(); }
                catch (Exception) { return false; }
            }
        }

        internal static string SwitchTreeSetting(string key, string value)
        {
            if (!TreeSwitchAllowed) return Loc.T("t21_msg_not_admin");
            // On the server the setting is applied directly. On a client it is sent as a routed
            // RPC, and the empty string returned means sent, while any other text is a message to
            // show.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return SetHere("6 - World", key, value);
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || ZRoutedRpc.instance == null) return Loc.T("panel_no_server");
            // The write order (word, section, key, value) has to match the order the receiver
            // reads in, and a null value is sent as empty.
            ZPackage package = new ZPackage();
            package.Write(OursWord);
            package.Write("6 - World");
            package.Write(key);
            package.Write(value ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SetRpc, package);
            return "";
        }

        // ── The keepsakes guide ──────────────────────────────────────────────────────────────────

        private static void VetrCard(Transform parent)
        {
            HashSet<string> seen = Vetr.Seen(Player.m_localPlayer);
            // The card is hidden only when Vetr is off and nothing has been found; finds already
            // made keep it visible.
            if (!Vetr.On && seen.Count == 0) return;
            int found = 0;
            foreach (Vetr.Keepsake keepsake in Vetr.All)
            {
                if (seen.Contains(keepsake.Short)) found++;
            }
            StringBuilder text = new StringBuilder();
            text.Append(Vetr.SeasonOn
                ? Loc.T("vetr_guide_on", found, Vetr.All.Length)
                : Loc.T("vetr_guide_off", found, Vetr.All.Length));
            foreach (Vetr.Keepsake keepsake in Vetr.All)
            {
                bool has = seen.Contains(keepsake.Short);
                string name = Loc.T("vetr_" + keepsake.Token + "_name");
                text.Append('\n');
                // Found keepsakes show as green [x] entries and the rest as muted [  ] entries.
                text.Append(has
                    ? "<color=#9fd47a>[x] " + name + "</color>"
                    : "<color=#" + ColorUtility.ToHtmlStringRGB(Muted) + ">[  ] " + name + "</color>");
            }
            text.Append('\n');
            // The footer changes once Complete reports the seen set is whole.
            text.Append(Vetr.Complete(seen) ? Loc.T("vetr_guide_done") : Loc.T("vetr_guide_trophy"));
            GuideCard(parent, Loc.T("vetr_guide_title"), text.ToString());
        }

        // ── The weather ──────────────────────────────────────────────────────────────────────────

        // Every weather the world knows once, the biggest waves first: wind held above the floor, the
        // low end counted twice, then the raw wind, then the name.
        private static List<WeatherChoice> WeatherChoices()
        {
            List<WeatherChoice> choices = new List<WeatherChoice>();
            EnvMan env = EnvMan.instance;
            // WeatherList and WeatherName are required and an empty list is returned without them,
            // while missing wind readers count as 0.
            List<EnvSetup> setups = env != null && WeatherList != null ? WeatherList(env) : null;
            if (setups == null || WeatherName == null) return choices;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (EnvSetup setup in setups)
            {
                if (setup == null) continue;
                string name = WeatherName(setup);
                // Names are deduplicated ordinally, so the first setup bearing a name is the one
                // kept.
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                float low = WeatherWindLow != null ? WeatherWindLow(setup) : 0f;
                float high = WeatherWindHigh != null ? WeatherWindHigh(setup) : 0f;
                choices.Add(new WeatherChoice
                {
                    Name = name,
                    Waves = Mathf.Clamp(low, WindFloor, 1f) * 2f + Mathf.Clamp(high, WindFloor, 1f),
                    Raw = Mathf.Min(low, 1000f) * 2f + Mathf.Min(high, 1000f)
                });
            }
            // The sort puts larger Waves first, then larger Raw, then names in ordinal ascending
            // order.
            choices.Sort((a, b) =>
            {
                int byWaves = b.Waves.CompareTo(a.Waves);
                if (byWaves != 0) return byWaves;
                int byRaw = b.Raw.CompareTo(a.Raw);
                return byRaw != 0 ? byRaw : string.CompareOrdinal(a.Name, b.Name);
            });
            return choices;
        }

        internal static List<string> WeatherNames()
        {
            List<string> names = new List<string>();
            foreach (WeatherChoice choice in WeatherChoices()) names.Add(choice.Name);
            // The wave order is dropped here and the names are sorted alphabetically, ignoring
            // case.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private static string BiggestWaves()
        {
            List<WeatherChoice> choices = WeatherChoices();
            return choices.Count > 0 ? choices[0].Name : "";
        }

        private static string HeldWeather()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || WeatherHeld == null) return "";
            // An empty result means nothing is held, which WeatherLabel shows as normal weather.
            return WeatherHeld(env) ?? "";
        }

        private static string WeatherLabel()
        {
            string held = HeldWeather();
            return Loc.T("panel_weather_pick", string.IsNullOrEmpty(held) ? Loc.T("panel_weather_normal") : held);
        }

        private static void RefreshWeather()
        {
            if (_weatherButton != null) SetText(_weatherButton, WeatherLabel());
        }

        private static void SetWeather(string name)
        {
            // Needs a console and permission; the name is placed after "env" as it stands.
            if (string.IsNullOrEmpty(name) || Console.instance == null || !Allowed()) return;
            Run("env " + name);
            RefreshWeather();
            Say(Loc.T("panel_weather_set", name));
        }

        private static void ReleaseWeather()
        {
            if (Console.instance == null || !Allowed()) return;
            Run("resetenv");
            RefreshWeather();
            Say(Loc.T("panel_weather_released"));
        }

        private static void WeatherRow(Transform parent)
        {
            string biggest = BiggestWaves();
            RectTransform row = Row(parent, 40f);
            _weatherButton = MakeButton(row, WeatherLabel(), false, null, false);
            _weatherButton.Sized(0, 38f);
            _weatherButton.onClick.AddListener(() =>
            {
                // Choices are read again on each click, so weathers loaded after the row was built
                // still appear.
                List<WeatherChoice> choices = WeatherChoices();
                if (choices.Count == 0)
                {
                    Say(Loc.T("panel_weather_none"));
                    return;
                }
                List<string> names = new List<string>();
                foreach (WeatherChoice choice in choices) names.Add(choice.Name);
                string top = names[0];
                // The picker lists names in wave order, marks the held weather and calls
                // SetWeather on a pick. Only the top entry gets the waves tag.
                ShowPicker((RectTransform)_weatherButton.transform, names, HeldWeather(), SetWeather,
                    option => string.Equals(option, top, StringComparison.Ordinal)
                        ? Loc.T("panel_weather_waves_tag", option)
                        : option);
            });
            // The button text is worked out once when the row is built, but a click looks up the
            // biggest weather again before setting it.
            MakeButton(row, Loc.T("panel_weather_waves",
                    string.IsNullOrEmpty(biggest) ? Loc.T("panel_weather_unknown") : biggest), false, () =>
                {
                    string now = BiggestWaves();
                    if (string.IsNullOrEmpty(now))
                    {
                        Say(Loc.T("panel_weather_none"));
                        return;
                    }
                    SetWeather(now);
                }, false).Sized(0, 38f);
            MakeButton(row, Loc.T("panel_weather_release"), false, ReleaseWeather, false).Sized(0, 38f);
        }

        // ── The test pilot ───────────────────────────────────────────────────────────────────────

        internal static void RegisterPilot()
        {
            // Each suite is stored in TestPilot.Suites under the key given here.
            TestPilot.Suites["admintip"] = PilotTip;
            TestPilot.Suites["levers1201"] = PilotLevers;
            TestPilot.Suites["f9char1205"] = PilotF9Char;
            TestPilot.Suites["f9charlang"] = PilotF9CharLang;
        }

        private static IEnumerator PilotTip(TestPilot t)
        {
            yield return t.Run("admintip", "the help box shows the hovered setting", c => PilotTipBody(c),
                AreaListReach);
            // Runs after the check finishes, whatever its outcome.
            Close();
        }

        // Opens the settings on one of ours, hovers a setting card, checks the help box changed and
        // leaves a few screenshots beside the run's output.
        private static IEnumerator PilotTipBody(TestPilot.Check c)
        {
            // The mod and the search text are set before opening, so the settings tab opens
            // filtered to the Compass entries; two real seconds are then allowed for layout.
            _mod = OursWord;
            _settingSearch = "Compass";
            Open(Tab.Settings);
            yield return new WaitForSecondsRealtime(2f);
            if (!c.Expect(_panel != null && _entryList != null && _describe != null, "the settings tab did not open"))
                yield break;

            string before = _describe.text;
            Look hovered = null;
            // The first Look named "Setting" that has an Enter handler is taken.
            foreach (Look look in _entryList.GetComponentsInChildren<Look>())
            {
                if (look.Enter != null && look.gameObject.name == "Setting")
                {
                    hovered = look;
                    break;
                }
            }
            if (!c.Expect(hovered != null, "no setting card to hover")) yield break;

            // OnPointerEnter is called directly with no event data, standing in for a real hover.
            hovered.OnPointerEnter(null);
            yield return new WaitForSecondsRealtime(1f);
            c.Put("hint", before);
            c.Put("shown", _describe.text);
            c.Expect(_describe.text != before, "the help box did not change on hover");

            // The shots folder sits beside OutDir, and CreateDirectory is harmless when it already
            // exists.
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
            System.IO.Directory.CreateDirectory(dir);
            for (int i = 0; i < 3; i++)
            {
                yield return new WaitForEndOfFrame();
                string shot = System.IO.Path.Combine(dir, "admintip_" + i + ".png");
                // ScreenCapture is found by reflection with null-conditional calls, so when it is
                // absent no image is written but the path is still recorded. The capture follows
                // WaitForEndOfFrame so the frame is fully drawn.
                Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
                    ?.GetMethod("CaptureScreenshot", new[] { typeof(string) })
                    ?.Invoke(null, new object[] { shot });
                c.Put("shot_" + i, shot);
                yield return new WaitForSecondsRealtime(1f);
            }
        }
    }
}
