/*
 * Builds two admin windows: the hall job board and the household roster. The hall part draws one
 * row per job of a HallPlan with its summary, progress and status. For editors it adds buttons
 * that change a job by id through HallChange, or that re-read the plan stored under "MP_HallJobs"
 * on the board's network object before adding or removing and saving through HallSave. HallTick
 * closes the hall window when the player dies, walks out of reach or opens another panel, and
 * otherwise redraws it every 1.5 seconds. The household part builds its window once in
 * OpenHousehold; FillHousehold rebuilds the rows only when a fingerprint of the listed creatures
 * changes. Both parts share static fields for the open window, the job being edited and the last
 * fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using CysaRa.Loadouts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        /// <summary>
        /// A job counts as taken if a steward exists and the job kind's hands include the Dvergr
        /// flag. Otherwise the plan must allow companions and the crew count for that kind must be
        /// positive. For example, a Fields job with a steward whose hands lack Dvergr still falls
        /// through to the growers count.
        /// </summary>
        private static bool HallTaken(HallJob job, Bryti steward, HallPlan plan)
        {
            if (steward != null && (HallPlanner.HandsFor(job.Kind) & HallHands.Dvergr) != 0)
                return true;
            if (!plan.Companions)
                return false;
            int tamers;
            int smiths;
            int growers;
            int kitchen;
            // All four crew counts are filled, but each kind reads only one of them: Lights, Fuel,
            // Tames and Haul share the tamers count.
            HallCrewCount(out tamers, out smiths, out growers, out kitchen);
            switch (job.Kind)
            {
                case HallKind.Lights:
                case HallKind.Fuel:
                case HallKind.Tames:
                case HallKind.Haul: return tamers > 0;
                case HallKind.Furnace:
                case HallKind.Repairs: return smiths > 0;
                case HallKind.Fields: return growers > 0;
                case HallKind.Kitchen: return kitchen > 0;
                // Any kind not listed above can never be taken by companions.
                default: return false;
            }
        }
        /// <summary>
        /// Furnace and Kitchen show their item only when one is set. Haul with no item shows the
        /// "matching" text instead, so an empty item there reads as a real choice rather than a
        /// gap.
        /// </summary>
        private static string HallSummary(HallJob job)
        {
            string kind = HallBoard.KindName(job.Kind);
            switch (job.Kind)
            {
                case HallKind.Furnace:
                case HallKind.Kitchen:
                    return job.Item.Length > 0
                        ? kind + ": " + HallBoard.ItemName(job.Item)
                        : kind;
                case HallKind.Haul:
                    return job.Item.Length > 0
                        ? kind + ": " + HallBoard.ItemName(job.Item)
                        : kind + ": " + Loc.T("hall_haul_matching");
                default: return kind;
            }
        }
        /// <summary>
        /// Uncounted jobs show nothing. With a target, Done is capped at it, so Done 12 and Target
        /// 10 reads "10/10"; with Target 0, the raw count "12" is shown. Invariant culture keeps
        /// the digits free of locale grouping.
        /// </summary>
        private static string HallProgress(HallJob job)
        {
            if (!job.Counted)
                return "";
            return job.Target > 0
                ? Mathf.Min(job.Done, job.Target).ToString(CultureInfo.InvariantCulture) + "/" + job.Target.ToString(CultureInfo.InvariantCulture)
                : job.Done.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The checks run in priority order: off beats finished, finished beats unstaffed,
        /// unstaffed beats a shortage, and only then is running against waiting decided. The colour
        /// tags are Unity rich text.
        /// </summary>
        private static string HallStatus(HallJob job, Bryti steward, HallPlan plan)
        {
            if (!job.On)
                return Loc.T("hall_state_off");
            if (job.Finished)
                return "<color=#8FD18F>" + Loc.T("hall_state_done") + "</color>";
            if (!HallTaken(job, steward, plan))
                return "<color=#A99BB0>" + Loc.T("hall_state_nobody") + "</color>";
            if (job.Need.Length > 0)
                return "<color=orange>" + HallBoard.NeedText(job.Need) + "</color>";
            // Any time setting other than Day that is not running shows the night wait text,
            // including the third cycle value.
            return HallBoard.Runs(job)
                ? Loc.T("hall_state_going")
                : Loc.T(job.Time == HallTime.Day ? "hall_state_wait_day" : "hall_state_wait_night");
        }
        /// <summary>
        /// The scroll position is saved before the list is cleared, so a periodic redraw does not
        /// jump the view back to the top.
        /// </summary>
        private static void FillHallList(HallPlan plan, Bryti steward)
        {
            float wasAt = _hallScroller != null ? _hallScroller.verticalNormalizedPosition : 1f;
            Clear(_hallList);
            // Non-editors get only the three label cells per row and no buttons.
            bool mine = HallEditor();
            if (plan.Jobs.Count == 0)
                Note(_hallList, Loc.T("hall_no_jobs"));
            foreach (HallJob job in plan.Jobs)
            {
                // Closures capture the job id, not the HallJob object, so each change is applied
                // to whatever job carries that id when clicked.
                int id = job.Id;
                RectTransform row = CardRow(_hallList, 38f);
                Text name = Label(row, HallSummary(job), 15, Gold, TextAnchor.MiddleLeft, false);
                name.verticalOverflow = VerticalWrapMode.Overflow;
                Sized(name, 210f, -1f);
                Sized(Label(row, HallProgress(job), 15, TextColor, TextAnchor.MiddleCenter, false), 70f, -1f);
                Text state = Label(row, HallStatus(job, steward, plan), 14, TextColor, TextAnchor.MiddleLeft, false);
                state.verticalOverflow = VerticalWrapMode.Overflow;
                Sized(state, -1f, -1f, 1f);
                if (mine)
                {
                    // (p + 2) % 3 steps priority downward with wrap: 2 to 1 to 0 to 2. The button
                    // is highlighted at priority 0.
                    SmallButton(row, HallBoard.PriorityName(job.Priority), 90f, job.Priority == 0,
                        delegate { HallChange(id, delegate(HallJob j) { j.Priority = (j.Priority + 2) % 3; }); });
                    // The time setting cycles through three values: 0 to 1 to 2 and back to 0.
                    SmallButton(row, HallBoard.TimeName(job.Time), 100f, false,
                        delegate { HallChange(id, delegate(HallJob j) { j.Time = (HallTime)((int)(j.Time + 1) % 3); }); });
                    SmallButton(row, Loc.T(job.On ? "hall_on" : "hall_off_short"), 60f, job.On,
                        delegate
                        {
                            // Switching a job off also clears its need text, so it is switched
                            // back on with no leftover shortage.
                            HallChange(id, delegate(HallJob j) { j.On = !j.On; if (!j.On) j.Need = ""; });
                        });
                    // Clicking edit on the job already being edited closes the editor; 0 means no
                    // job is selected.
                    SmallButton(row, Loc.T("hall_edit"), 70f, _hallEditing == id,
                        delegate { _hallEditing = (_hallEditing == id) ? 0 : id; FillHall(true); });
                    SmallButton(row, "X", 40f, false, delegate
                    {
                        // Removal works on a plan freshly unpacked from the board rather than the
                        // one this row was drawn from. If the job is already gone, nothing is
                        // saved.
                        HallPlan fresh = HallBoard.Unpack(_hallBoard.View.GetZDO().GetString("MP_HallJobs", string.Empty));
                        HallJob kill = fresh.Find(id);
                        if (kill != null)
                        {
                            fresh.Jobs.Remove(kill);
                            // Clears the edit selection if the removed job was the one open in the
                            // editor.
                            if (_hallEditing == id) _hallEditing = 0;
                            HallSave(fresh, Loc.T("hall_told_removed", HallBoard.KindName(kill.Kind)));
                        }
                    });
                }
            }
            // Forcing a canvas update lays out the new rows first; otherwise the saved normalized
            // position would be applied to the old content height.
            if (_hallScroller != null)
            {
                Canvas.ForceUpdateCanvases();
                _hallScroller.verticalNormalizedPosition = wasAt;
            }
        }
        /// <summary>
        /// Non-editors see a note instead of add buttons. At 16 jobs a "full" note replaces them.
        /// </summary>
        private static void FillHallAdd(HallPlan plan)
        {
            Clear(_hallAdd);
            if (!HallEditor())
            {
                Note(_hallAdd, Loc.T("hall_not_yours"));
                return;
            }
            if (plan.Jobs.Count >= 16)
            {
                Note(_hallAdd, Loc.T("hall_full", 16));
                return;
            }
            SubHeader(_hallAdd, Loc.T("hall_add"));
            // Add buttons are laid out four per row; ten kinds, say, would give rows of 4, 4 and
            // 2.
            for (int start = 0; start < HallKinds.Length; start += 4)
            {
                RectTransform line = Row(_hallAdd, 34f);
                for (int i = start; i < start + 4 && i < HallKinds.Length; i++)
                {
                    // The kind is copied out of the shared loop index so each button's closure
                    // keeps its own kind.
                    HallKind kind = HallKinds[i];
                    SmallButton(line, "+ " + HallBoard.KindName(kind), -1f, false,
                        delegate
                        {
                            // The 16-job limit is checked again against freshly stored data, since
                            // the plan drawn here may be stale by the time of the click.
                            HallPlan fresh = HallBoard.Unpack(_hallBoard.View.GetZDO().GetString("MP_HallJobs", string.Empty));
                            if (fresh.Jobs.Count >= 16)
                                return;
                            HallJob added = HallBoard.NewJob(fresh, kind);
                            // Furnace and Kitchen jobs start with the first product found. Haul
                            // keeps an empty item, which means matching.
                            List<string> picks = HallItems(added);
                            if (picks.Count > 0 && (kind == HallKind.Furnace || kind == HallKind.Kitchen))
                                added.Item = picks[0];
                            fresh.Jobs.Add(added);
                            // A new job opens straight into the editor.
                            _hallEditing = added.Id;
                            HallSave(fresh, Loc.T("hall_told_added", HallBoard.KindName(kind)));
                        });
                }
            }
        }
        /// <summary>
        /// If the selected job no longer exists or the player cannot edit, the selection resets to
        /// 0 and the editor stays empty. Deleting a job therefore also closes its editor.
        /// </summary>
        private static void FillHallEdit(HallPlan plan)
        {
            Clear(_hallEdit);
            HallJob job = _hallEditing > 0 ? plan.Find(_hallEditing) : null;
            if (job == null || !HallEditor())
            {
                _hallEditing = 0;
                return;
            }
            int id = job.Id;
            SubHeader(_hallEdit, Loc.T("hall_editing", HallBoard.KindName(job.Kind)));
            // The note key is built from the lower-cased kind name, for example Furnace gives
            // "hall_kind_note_furnace".
            Note(_hallEdit, Loc.T("hall_kind_note_" + job.Kind.ToString().ToLowerInvariant()));

            if (job.Kind == HallKind.Furnace || job.Kind == HallKind.Kitchen || job.Kind == HallKind.Haul)
            {
                List<string> items = HallItems(job);
                // Haul gets an empty entry at the front, so stepping through items can return to
                // "matching".
                if (job.Kind == HallKind.Haul)
                    items.Insert(0, "");
                RectTransform pick = Row(_hallEdit, 34f);
                Sized(Label(pick, Loc.T("hall_item_" + job.Kind.ToString().ToLowerInvariant()), 14, Muted,
                    TextAnchor.MiddleLeft, false), 200f, -1f);
                // The arrows step through the item list captured when this editor was drawn, not a
                // list rebuilt at click time.
                SmallButton(pick, "<", 44f, false, delegate { HallStepItem(id, items, -1); });
                string name = job.Item.Length > 0 ? HallBoard.ItemName(job.Item)
                    : job.Kind == HallKind.Haul ? Loc.T("hall_haul_matching") : Loc.T("hall_pick_none");
                Sized(Label(pick, name, 15, Gold, TextAnchor.MiddleCenter, false), 260f, -1f);
                SmallButton(pick, ">", 44f, false, delegate { HallStepItem(id, items, 1); });
                // The "nothing to pick" label appears when there are no real options; for Haul, a
                // single entry is only the inserted empty one.
                if (items.Count == 0 || (items.Count == 1 && job.Kind == HallKind.Haul))
                    Sized(Label(pick, Loc.T("hall_pick_empty"), 13, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
            }
            // Haul uses both From and To chests. Fields stores its seed chest in To.
            if (job.Kind == HallKind.Haul)
            {
                HallChestRow(id, "hall_from", job.From, true);
                HallChestRow(id, "hall_to", job.To, false);
            }
            if (job.Kind == HallKind.Fields)
                HallChestRow(id, "hall_seed_chest", job.To, false);

            // Only five kinds have a target row and seven have a keep row; both are limited to 0
            // to 9999.
            string targetKey = null;
            switch (job.Kind)
            {
                case HallKind.Furnace: targetKey = "hall_target_furnace"; break;
                case HallKind.Kitchen: targetKey = "hall_target_kitchen"; break;
                case HallKind.Haul: targetKey = "hall_target_haul"; break;
                case HallKind.Fields: targetKey = "hall_target_fields"; break;
                case HallKind.Tames: targetKey = "hall_target_tames"; break;
            }
            if (targetKey != null)
                HallNumberRow(id, targetKey, job.Target, delegate(HallJob j, int v) { j.Target = v; }, 0, 9999);

            string keepKey = null;
            switch (job.Kind)
            {
                case HallKind.Furnace: keepKey = "hall_keep_furnace"; break;
                case HallKind.Kitchen: keepKey = "hall_keep_kitchen"; break;
                case HallKind.Fuel: keepKey = "hall_keep_fuel"; break;
                case HallKind.Tames: keepKey = "hall_keep_tames"; break;
                case HallKind.Repairs: keepKey = "hall_keep_repairs"; break;
                case HallKind.Haul: keepKey = "hall_keep_haul"; break;
                case HallKind.Lights: keepKey = "hall_keep_lights"; break;
            }
            if (keepKey != null)
                HallNumberRow(id, keepKey, job.Keep, delegate(HallJob j, int v) { j.Keep = v; }, 0, 9999);

            RectTransform foot = Row(_hallEdit, 34f);
            // Start over appears only for counted jobs and resets both the done count and the need
            // text.
            if (job.Counted)
                SmallButton(foot, Loc.T("hall_start_over"), 180f, false,
                    delegate { HallChange(id, delegate(HallJob j) { j.Done = 0; j.Need = ""; }, Loc.T("hall_told_start_over")); });
            Spacer(foot);
            SmallButton(foot, Loc.T("hall_edit_done"), 140f, false, delegate { _hallEditing = 0; FillHall(true); });
        }
        /// <summary>
        /// Draws -10, -1, the current value, +1 and +10. Each button reads the live field through
        /// HallValue at click time rather than the drawn value, then clamps: 5 with -10 gives 0,
        /// and 9995 with +10 gives 9999.
        /// </summary>
        private static void HallNumberRow(int id, string key, int value, Action<HallJob, int> set, int least, int most)
        {
            RectTransform line = Row(_hallEdit, 34f);
            Sized(Label(line, Loc.T(key), 14, Muted, TextAnchor.MiddleLeft, false), 300f, -1f);
            foreach (int by in new[] { -10, -1 })
            {
                int step = by;
                SmallButton(line, step.ToString(CultureInfo.InvariantCulture), 54f, false,
                    delegate { HallChange(id, delegate(HallJob j) { set(j, Mathf.Clamp(HallValue(j, key) + step, least, most)); }); });
            }
            Sized(Label(line, value.ToString(CultureInfo.InvariantCulture), 16, Gold, TextAnchor.MiddleCenter, false), 80f, -1f);
            foreach (int by in new[] { 1, 10 })
            {
                int step = by;
                SmallButton(line, "+" + step.ToString(CultureInfo.InvariantCulture), 54f, false,
                    delegate { HallChange(id, delegate(HallJob j) { set(j, Mathf.Clamp(HallValue(j, key) + step, least, most)); }); });
            }
            Spacer(line);
        }
        /// <summary>
        /// Any key starting "hall_keep" maps to Keep and every other key maps to Target. This must
        /// agree with the set delegates passed to HallNumberRow.
        /// </summary>
        private static int HallValue(HallJob job, string key)
        {
            return key.StartsWith("hall_keep", StringComparison.Ordinal) ? job.Keep : job.Target;
        }
        /// <summary>
        /// An item not found in the list snaps to index 0. Otherwise the index wraps: with 3 items
        /// at 0, stepping -1 gives (0 - 1 + 3) % 3 = 2. Adding Count keeps the operand
        /// non-negative, because C# % keeps the sign.
        /// </summary>
        private static void HallStepItem(int id, List<string> items, int by)
        {
            if (items.Count == 0)
                return;
            HallChange(id, delegate(HallJob j)
            {
                int at = items.IndexOf(j.Item);
                at = at < 0 ? 0 : (at + by + items.Count) % items.Count;
                j.Item = items[at];
            });
        }
        /// <summary>
        /// Furnace and Kitchen collect the output prefab names of the scanned smelters and cooking
        /// stations. Haul collects the drop prefabs of items in the source chest. Names are
        /// de-duplicated in first-seen order. Other kinds return an empty list, as does a missing
        /// board.
        /// </summary>
        private static List<string> HallItems(HallJob job)
        {
            List<string> names = new List<string>();
            if (_hallBoard == null)
                return names;
            HallScan scan = HallScan.Of(_hallBoard);
            switch (job.Kind)
            {
                case HallKind.Furnace:
                    foreach (Smelter smelter in scan.Smelters)
                        if (smelter.m_conversion != null)
                            foreach (Smelter.ItemConversion step in smelter.m_conversion)
                            {
                                // Null-conditionals skip conversion entries that have no output
                                // item.
                                string made = step?.m_to?.gameObject.name;
                                if (!string.IsNullOrEmpty(made) && !names.Contains(made))
                                    names.Add(made);
                            }
                    break;
                case HallKind.Kitchen:
                    foreach (CookingStation station in scan.Cookers)
                        if (station.m_conversion != null)
                            foreach (CookingStation.ItemConversion step in station.m_conversion)
                            {
                                string made = step?.m_to?.gameObject.name;
                                if (!string.IsNullOrEmpty(made) && !names.Contains(made))
                                    names.Add(made);
                            }
                    break;
                case HallKind.Haul:
                    Container source = HallChests.ById(_hallBoard, job.From);
                    if (source != null)
                        foreach (ItemDrop.ItemData item in source.GetInventory().GetAllItems())
                        {
                            string prefab = item?.m_dropPrefab?.name;
                            if (!string.IsNullOrEmpty(prefab) && !names.Contains(prefab))
                                names.Add(prefab);
                        }
                    break;
            }
            // A current item no longer offered is put first, so it stays visible and stepping
            // starts from it.
            if (!string.IsNullOrEmpty(job.Item) && !names.Contains(job.Item))
                names.Insert(0, job.Item);
            return names;
        }
        /// <summary>
        /// Uses the custom chest name when there is one, else the chest's shown name. It adds the
        /// rounded distance in metres from the local player when there is one.
        /// </summary>
        private static string HallChestName(Container chest)
        {
            if (chest == null)
                return Loc.T("hall_pick_none");
            string name = ChestNames.NameOf(chest);
            if (string.IsNullOrEmpty(name))
                name = Shown(chest.m_name);
            Player carrier = Player.m_localPlayer;
            if (carrier != null)
                name += " (" + Loc.T("area_metres", Mathf.RoundToInt(Vector3.Distance(carrier.transform.position, chest.transform.position))) + ")";
            return name;
        }
        /// <summary>
        /// Shows "none" for an unset id and "lost" for an id no longer found among the board's
        /// chests.
        /// </summary>
        private static void HallChestRow(int id, string key, ZDOID current, bool from)
        {
            RectTransform line = Row(_hallEdit, 34f);
            Sized(Label(line, Loc.T(key), 14, Muted, TextAnchor.MiddleLeft, false), 200f, -1f);
            SmallButton(line, "<", 44f, false, delegate { HallStepChest(id, from, -1); });
            Container now = HallChests.ById(_hallBoard, current);
            Text shown = Label(line, current.IsNone() ? Loc.T("hall_pick_none")
                : now != null ? HallChestName(now) : Loc.T("hall_chest_lost"), 15, Gold, TextAnchor.MiddleCenter, false);
            shown.verticalOverflow = VerticalWrapMode.Overflow;
            Sized(shown, 300f, -1f);
            SmallButton(line, ">", 44f, false, delegate { HallStepChest(id, from, 1); });
            Spacer(line);
        }
        /// <summary>
        /// The chest list is rebuilt at click time with None first, so stepping can unset the
        /// chest; chests without a valid network view are skipped. Changing either chest clears the
        /// need text.
        /// </summary>
        private static void HallStepChest(int id, bool from, int by)
        {
            List<Container> chests = HallChests.Of(_hallBoard);
            List<ZDOID> ids = new List<ZDOID> { ZDOID.None };
            foreach (Container chest in chests)
            {
                ZNetView view = chest.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                    ids.Add(view.GetZDO().m_uid);
            }
            HallChange(id, delegate(HallJob j)
            {
                ZDOID at = from ? j.From : j.To;
                int index = ids.IndexOf(at);
                // Same wrap as HallStepItem: an unknown id snaps to None at index 0.
                index = index < 0 ? 0 : (index + by + ids.Count) % ids.Count;
                if (from)
                    j.From = ids[index];
                else
                    j.To = ids[index];
                j.Need = "";
            });
        }

        /// <summary>
        /// Does nothing when the hall window is closed. Otherwise it closes the window on death, a
        /// missing or fallen board, the board system being off, leaving reach, or another panel
        /// opening.
        /// </summary>
        internal static void HallTick()
        {
            if (_hall == null)
                return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || _hallBoard == null || !_hallBoard.Standing || !HallBoard.On
                || Vector3.Distance(player.transform.position, _hallBoard.transform.position) > HallReach)
            {
                CloseHall();
                return;
            }
            if (AreaOpen || HouseholdOpen || BarracksOpen || LoadoutOpen)
            {
                CloseHall();
                return;
            }
            // Cancel is ignored while a text field is being typed in, so the window does not close
            // mid-entry.
            if (ControllerUi.CancelPressed() && !Typing())
            {
                CloseHall();
                return;
            }
            // The refresh uses unscaled time, so the 1.5 second rhythm holds regardless of time
            // scale.
            if (Time.unscaledTime >= _hallAt)
            {
                _hallAt = Time.unscaledTime + 1.5f;
                FillHall(false);
            }
        }

        /// <summary>
        /// The household window counts as open exactly while its root object exists.
        /// </summary>
        internal static bool HouseholdOpen { get { return _house != null; } }

        /// <summary>
        /// Needs a local player and a non-headless GUI, and refuses with a message when tames are
        /// off. It closes every other panel and any old copy of itself first, so only one panel is
        /// up at a time.
        /// </summary>
        internal static void OpenHousehold()
        {
            if (Player.m_localPlayer == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
                return;
            if (!HouseholdControl.TamesOn)
            {
                Tell(Loc.T("house_off"));
                return;
            }
            CloseLoadout(false);
            CloseBarracks();
            CloseTames();
            CloseArea();
            CloseHousehold();
            // Clearing the fingerprint makes the first FillHousehold below always build the rows.
            _houseShown = null;
            Text title;
            RectTransform frame = Shell("CysaRaHousehold", HouseWidth, _barrPosition, false, out title);
            _house = frame.gameObject;
            title.text = Loc.T("house_title");
            RectTransform control = Row(frame, 34f);
            _houseHead = Label(control, "", 15, TextColor, TextAnchor.MiddleLeft, false);
            Sized(_houseHead, -1f, -1f, 1f);
            SmallButton(control, Loc.T("house_call_all"), 150f, false,
                delegate { HouseholdControl.Follow(null); _houseAt = Time.unscaledTime + 1.2f; });
            SmallButton(control, Loc.T("house_all_stay"), 150f, false,
                delegate { HouseholdControl.Stay(null); _houseAt = Time.unscaledTime + 1.2f; });
            RectTransform head = Row(frame, TameReach);
            BarrColumn(head, Loc.T("barr_col_name"), LeverWidth);
            BarrColumn(head, Loc.T("house_col_what"), 150f);
            BarrColumn(head, Loc.T("barr_col_health"), 90f);
            BarrColumn(head, Loc.T("house_col_mood"), 100f);
            BarrColumn(head, Loc.T("house_col_doing"), -1f);
            _houseList = MakeScroll(frame, out _houseScroller);
            Sized((RectTransform)_houseScroller.transform, -1f, 380f, 1f);
            RectTransform foot = Row(frame, 36f);
            Sized(Label(foot, Loc.T("house_foot_note"), 13, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
            SmallButton(foot, Loc.T("barr_close"), 110f, false, delegate { CloseHousehold(); });
            FillHousehold();
            Hold();
            ControllerUi.Focus(_house);
        }

        /// <summary>
        /// Nulling the references makes HouseholdOpen false and makes FillHousehold return early.
        /// </summary>
        internal static void CloseHousehold()
        {
            if (_house == null)
                return;
            UnityEngine.Object.Destroy(_house);
            _house = null;
            _houseList = null;
            _houseScroller = null;
            _houseHead = null;
            Hold();
        }

        // Where from the player's own side, eight ways round, in paces.
        private static string Way(Vector3 from, Vector3 to)
        {
            // Height is dropped so only horizontal distance and bearing count; anything under 10
            // paces just reads "close by".
            Vector3 off = to - from;
            off.y = 0f;
            int paces = Mathf.RoundToInt(off.magnitude);
            if (paces < 10)
                return Loc.T("tamer_close_by");
            // Atan2(x, z) measures the bearing from +z toward +x. An offset of (10, 0, 10) gives
            // 45 degrees, so sector 1. The final % 8 folds a rounding up to 8, such as 350
            // degrees, back to sector 0.
            int way = Mathf.RoundToInt((Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg + 360f) % 360f / 45f) % 8;
            return Loc.T("tamer_where", paces, Loc.T(Ways[way]));
        }

        /// <summary>
        /// Health below 35% wins for everyone. Companions then check hunger, then open needs, and
        /// are otherwise content; tames are checked only for hunger.
        /// </summary>
        private static string Mood(Character body, ZDO zdo, bool companion)
        {
            if (body.GetHealthPercentage() < 0.35f)
                return Loc.T("house_mood_hurt");
            if (companion)
            {
                if (CompanionFeeder.WantsFood(body, zdo))
                    return Loc.T("house_mood_hungry");
                if (CompanionJobs.NeedText(zdo).Length > 0)
                    return Loc.T("house_mood_wanting");
                return Loc.T("house_mood_content");
            }
            Tameable tame = body.GetComponent<Tameable>();
            if (tame != null && tame.IsHungry())
                return Loc.T("house_mood_hungry");
            return Loc.T("house_mood_content");
        }

        // One or two phrases for what this one is doing right now.
        private static string Doing(Character body, ZDO zdo, bool companion, Player player)
        {
            string me = player.GetPlayerName();
            // The follow target is compared with the local player's name to choose "following you"
            // over "following someone".
            string follows = zdo.GetString(ZDOVars.s_follow, string.Empty);
            string where = Way(player.transform.position, body.transform.position);
            if (companion)
            {
                string task = zdo.GetString("MP_Task", string.Empty);
                // A stored task of "Following", or an empty task while a follow target is set, is
                // replaced by the following text. The need text, or else idle text, is then
                // appended after a comma.
                if (task == "Following" || (task.Length == 0 && follows.Length > 0))
                    task = follows == me ? Loc.T("barr_following_you") : Loc.T("barr_following", follows);
                string want = CompanionJobs.NeedText(zdo);
                if (want.Length == 0)
                    want = CompanionBehaviour.IdleText(zdo);
                if (want.Length > 0)
                    task = task.Length > 0 ? task + ", " + want : want;
                return task.Length > 0 ? task + ". " + where : where;
            }
            // A zero region means the tame is not in any work area. After that check, holding is
            // tested, and roaming is the fallback.
            Vector3 region = WorkAreas.MemberOf(zdo);
            string state;
            if (follows == me)
                state = Loc.T("barr_following_you");
            else if (region != Vector3.zero)
            {
                WorkMarker marker = WorkAreas.Find(region);
                state = Loc.T("area_hover_member", marker != null ? marker.Info.Title : Loc.T("area_far_marker"));
            }
            else if (HouseholdControl.Holding(zdo))
                state = Loc.T("house_state_holding");
            else
                state = Loc.T("house_state_roaming");
            return state + ". " + where;
        }

        // Refresh, and only rebuild rows when something one of them shows has actually changed.
        private static void FillHousehold()
        {
            if (_house == null)
                return;
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // Companions are listed only when household control is on. Both lists cover 100
            // metres, are sorted nearest first by horizontal distance, and tames are cut to the 60
            // nearest.
            List<Character> companions = HouseholdControl.On ? HouseholdControl.Companions(player, 100f) : new List<Character>();
            List<Character> all = HouseholdControl.Tames(player, 100f);
            Vector3 here = player.transform.position;
            companions.Sort((Character a, Character b) => Utils.DistanceXZ(a.transform.position, here).CompareTo(
                Utils.DistanceXZ(b.transform.position, here)));
            all.Sort((Character a, Character b) => Utils.DistanceXZ(a.transform.position, here).CompareTo(
                Utils.DistanceXZ(b.transform.position, here)));
            if (all.Count > 60)
                all.RemoveRange(60, all.Count - 60);
            // Each fingerprint entry joins the object id, its data revision and its distance in 5
            // metre steps. Moving from 12 m (2.4, rounds to 2) to 13 m (2.6, rounds to 3) changes
            // it, as does any data change, and either one forces a rebuild.
            List<string> facts = new List<string>();
            foreach (Character body in companions)
            {
                ZDO z = TameControl.ZdoOf(body);
                facts.Add(z.m_uid.ToString() + z.DataRevision.ToString() +
                    Mathf.RoundToInt(Utils.DistanceXZ(body.transform.position, here) / 5f).ToString());
            }
            foreach (Character body in all)
            {
                ZDO z = TameControl.ZdoOf(body);
                facts.Add(z.m_uid.ToString() + z.DataRevision.ToString() +
                    Mathf.RoundToInt(Utils.DistanceXZ(body.transform.position, here) / 5f).ToString());
            }
            string shown = string.Join(";", facts);
            if (shown == _houseShown)
                return;
            _houseShown = shown;
            // The header counts both lists even when nothing else changed, since it is only set on
            // a rebuild.
            _houseHead.text = Loc.T("house_head", companions.Count, all.Count);
            float wasAt = _houseScroller != null ? _houseScroller.verticalNormalizedPosition : 1f;
            Clear(_houseList);
            // One note covers the case where both lists are empty; each section header appears
            // only when its own list has rows.
            if (companions.Count + all.Count == 0)
                Note(_houseList, Loc.T("house_none_listed"));
            if (companions.Count > 0)
            {
                SubHeader(_houseList, Loc.T("house_companions"));
                foreach (Character body in companions)
                    HouseRow(body, player, true);
            }
            if (all.Count > 0)
            {
                SubHeader(_houseList, Loc.T("house_tames"));
                foreach (Character body in all)
                    HouseRow(body, player, false);
            }
            if (_houseScroller != null)
            {
                Canvas.ForceUpdateCanvases();
                _houseScroller.verticalNormalizedPosition = wasAt;
            }
        }
    }
}
