/*
 * Builds and refreshes two in-game panels: the hall job board's lists and editor, and the
 * household overview of nearby companions and tames. Hall buttons never alter the plan that was
 * drawn; each one either passes a job id and a delegate that alters that job to HallChange, or
 * re-reads the plan stored on the board's ZDO under "MP_HallJobs", changes it and hands it to
 * HallSave, so a click acts on the latest stored plan. _hallEditing holds the id of the job whose
 * editor is open, with 0 meaning none, and the list, add and edit builders all read or reset it.
 * HallTick closes the hall panel when its conditions fail and otherwise redraws it every 1.5
 * seconds, while FillHousehold rebuilds its list only when a fingerprint of the shown creatures
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    static partial class AdminPanel
    {
        /// <summary>
        /// Bit mask tested against HallPlanner.HandsFor(kind) in HallTaken. A kind whose hands
        /// value shares any set bit with it is covered by the steward alone.
        /// </summary>
        const int StewardHands = 169;

        /// <summary>
        /// Decides whether anyone can work the job, which HallStatus uses to tell a job nobody is
        /// free for apart from one that is waiting. The steward check comes first. Without it, the
        /// answer depends on companions being allowed on the plan and at least one crew member of
        /// the right trade being counted.
        /// </summary>
        static bool HallTaken(HallJob job, Bryti steward, HallPlan plan)
        {
            // Any bit in common is enough, so a kind needing several hands is still covered when
            // the steward has only one of them.
            if (steward != null && ((int)HallPlanner.HandsFor(job.Kind) & StewardHands) != 0)
            {
                return true;
            }
            // When companions are not allowed, crew are never counted, and kinds the steward
            // cannot cover report nobody.
            if (!plan.Companions)
            {
                return false;
            }
            HallCrewCount(out int handy, out int smiths, out int farmers, out int cooks);
            // Each kind maps to one trade count. Kinds not listed fall to default and report
            // nobody, even when crew exist.
            switch (job.Kind)
            {
                case HallKind.Lights:
                case HallKind.Fuel:
                case HallKind.Tames:
                case HallKind.Haul:
                    return handy > 0;
                case HallKind.Furnace:
                case HallKind.Repairs:
                    return smiths > 0;
                case HallKind.Fields:
                    return farmers > 0;
                case HallKind.Kitchen:
                    return cooks > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Short label for a job row. Kinds that work on a single item add its display name after
        /// the kind name.
        /// </summary>
        static string HallSummary(HallJob job)
        {
            string kind = HallBoard.KindName(job.Kind);
            switch (job.Kind)
            {
                case HallKind.Furnace:
                case HallKind.Kitchen:
                    // Assumes Item is never null: an empty string means no item has been picked
                    // yet.
                    return job.Item.Length > 0 ? kind + ": " + HallBoard.ItemName(job.Item) : kind;
                case HallKind.Haul:
                    // For Haul, an empty item means no fixed item, and the row says so instead of
                    // showing the bare kind.
                    return job.Item.Length > 0 ? kind + ": " + HallBoard.ItemName(job.Item) : kind + ": " + Loc.T("hall_haul_matching");
                default:
                    return kind;
            }
        }

        /// <summary>
        /// Text for the progress column. Done is capped at Target, so Done 12 with Target 10 shows
        /// "10/10". With Target 0 only the raw count shows, e.g. "12". Jobs that are not counted
        /// show nothing.
        /// </summary>
        static string HallProgress(HallJob job)
        {
            if (!job.Counted)
            {
                return "";
            }
            return job.Target > 0
                ? Mathf.Min(job.Done, job.Target).ToString(CultureInfo.InvariantCulture) + "/" + job.Target.ToString(CultureInfo.InvariantCulture)
                : job.Done.ToString(CultureInfo.InvariantCulture);
        }

        // What the board says it is doing about this job right now, and why
        // not: an off job and a job nobody is free for are different things
        // to say.
        static string HallStatus(HallJob job, Bryti steward, HallPlan plan)
        {
            // The checks run in a fixed order, so an off job reads as off even if it is finished,
            // and a need is shown only once someone can take the job.
            if (!job.On)
            {
                return Loc.T("hall_state_off");
            }
            if (job.Finished)
            {
                return "<color=#8FD18F>" + Loc.T("hall_state_done") + "</color>";
            }
            if (!HallTaken(job, steward, plan))
            {
                return "<color=#A99BB0>" + Loc.T("hall_state_nobody") + "</color>";
            }
            if (job.Need.Length > 0)
            {
                return "<color=orange>" + HallBoard.NeedText(job.Need) + "</color>";
            }
            // Any Time value other than Day gives the night wording, which includes the third
            // value the time button cycles through.
            return HallBoard.Runs(job)
                ? Loc.T("hall_state_going")
                : Loc.T(job.Time == HallTime.Day ? "hall_state_wait_day" : "hall_state_wait_night");
        }

        /// <summary>
        /// Rebuilds the job rows from scratch on every call. The scroll position is kept across the
        /// rebuild so the periodic refresh does not jump the list back to the top.
        /// </summary>
        static void FillHallList(HallPlan plan, Bryti steward)
        {
            // With no scroller, 1 stands for the top of the list.
            float at = _hallScroller != null ? _hallScroller.verticalNormalizedPosition : 1f;
            Clear(_hallList);
            bool manage = HallEditor();
            if (plan.Jobs.Count == 0)
            {
                Note(_hallList, Loc.T("hall_no_jobs"));
            }
            foreach (HallJob job in plan.Jobs)
            {
                // Only the id is copied for the button closures. Each closure finds its job again
                // by id at click time, so it never alters a stale copy.
                int id = job.Id;
                RectTransform row = CardRow(_hallList, 38f);
                Text summary = Label(row, HallSummary(job), 15, Gold, TextAnchor.MiddleLeft, false);
                summary.verticalOverflow = VerticalWrapMode.Truncate;
                Sized(summary, 210f, -1f);
                Sized(Label(row, HallProgress(job), 15, TextColor, TextAnchor.MiddleCenter, false), 70f, -1f);
                Text state = Label(row, HallStatus(job, steward, plan), 14, TextColor, TextAnchor.MiddleLeft, false);
                state.verticalOverflow = VerticalWrapMode.Truncate;
                Sized(state, -1f, -1f, 1f);
                if (manage)
                {
                    // (p + 2) % 3 steps priority down by one and wraps: 0→2, 2→1, 1→0. The button
                    // is highlighted when the priority is 0.
                    SmallButton(row, HallBoard.PriorityName(job.Priority), 90f, job.Priority == 0, () => HallChange(id, delegate (HallJob j) { j.Priority = (j.Priority + 2) % 3; }, null));
                    // Time cycles through its three values, 0→1→2→0.
                    SmallButton(row, HallBoard.TimeName(job.Time), 100f, false, () => HallChange(id, delegate (HallJob j) { j.Time = (HallTime)(((int)j.Time + 1) % 3); }, null));
                    SmallButton(row, Loc.T(job.On ? "hall_on" : "hall_off_short"), 60f, job.On, delegate
                    {
                        // Switching a job off also clears its Need, so a stale need does not come
                        // back when it is switched on again.
                        HallChange(id, delegate (HallJob j) { j.On = !j.On; if (!j.On) { j.Need = ""; } }, null);
                    });
                    SmallButton(row, Loc.T("hall_edit"), 70f, _hallEditing == id, delegate
                    {
                        // Clicking Edit on the job already open closes the editor. The panel is
                        // then redrawn at once, not at the next tick.
                        _hallEditing = _hallEditing == id ? 0 : id;
                        FillHall(true);
                    });
                    SmallButton(row, "X", 40f, false, delegate
                    {
                        // Deletion reads the stored plan fresh, not the plan that drew this row,
                        // so a job removed elsewhere in the meantime is simply not found and
                        // nothing is saved.
                        HallPlan now = HallBoard.Unpack(_hallBoard.View.GetZDO().GetString("MP_HallJobs", string.Empty));
                        HallJob gone = now.Find(id);
                        if (gone != null)
                        {
                            now.Jobs.Remove(gone);
                            // If the open editor belongs to the removed job, it is closed so
                            // FillHallEdit does not look for a missing id.
                            if (_hallEditing == id)
                            {
                                _hallEditing = 0;
                            }
                            HallSave(now, Loc.T("hall_told_removed", HallBoard.KindName(gone.Kind)));
                        }
                    });
                }
            }
            if (_hallScroller != null)
            {
                Canvas.ForceUpdateCanvases();
                _hallScroller.verticalNormalizedPosition = at;
            }
        }

        /// <summary>
        /// Shows the add buttons only to someone HallEditor allows, and only while the plan has
        /// fewer than 16 jobs.
        /// </summary>
        static void FillHallAdd(HallPlan plan)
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
            // Buttons are laid out four to a row. With 10 kinds, the rows hold 4, 4 and 2, because
            // the inner bound stops at the end of HallKinds.
            for (int i = 0; i < HallKinds.Length; i += 4)
            {
                RectTransform row = Row(_hallAdd, 34f);
                for (int k = i; k < i + 4 && k < HallKinds.Length; k++)
                {
                    HallKind kind = HallKinds[k];
                    SmallButton(row, "+ " + HallBoard.KindName(kind), -1f, false, delegate
                    {
                        // The cap is checked again against the stored plan, because the plan may
                        // have grown since these buttons were drawn.
                        HallPlan now = HallBoard.Unpack(_hallBoard.View.GetZDO().GetString("MP_HallJobs", string.Empty));
                        if (now.Jobs.Count >= 16)
                        {
                            return;
                        }
                        HallJob added = HallBoard.NewJob(now, kind);
                        List<string> items = HallItems(added);
                        // Furnace and Kitchen jobs start with the first item their stations offer.
                        // Haul keeps its empty item, which means no fixed item.
                        if (items.Count > 0 && (kind == HallKind.Furnace || kind == HallKind.Kitchen))
                        {
                            added.Item = items[0];
                        }
                        now.Jobs.Add(added);
                        // The new job's editor opens straight away, so its settings can be filled
                        // in before it is used.
                        _hallEditing = added.Id;
                        HallSave(now, Loc.T("hall_told_added", HallBoard.KindName(kind)));
                    });
                }
            }
        }

        /// <summary>
        /// Draws the editor for the job in _hallEditing. Which rows appear depends on the job's
        /// kind, and each control changes the stored job by id.
        /// </summary>
        static void FillHallEdit(HallPlan plan)
        {
            Clear(_hallEdit);
            HallJob job = _hallEditing > 0 ? plan.Find(_hallEditing) : null;
            // A job deleted meanwhile, or a viewer who may not edit, closes the editor by
            // resetting the id to 0.
            if (job == null || !HallEditor())
            {
                _hallEditing = 0;
                return;
            }
            int id = job.Id;
            SubHeader(_hallEdit, Loc.T("hall_editing", HallBoard.KindName(job.Kind)));
            // The note's key is built from the lowercased kind name, so each HallKind needs a
            // matching "hall_kind_note_" text.
            Note(_hallEdit, Loc.T("hall_kind_note_" + job.Kind.ToString().ToLowerInvariant()));

            if (job.Kind == HallKind.Furnace || job.Kind == HallKind.Kitchen || job.Kind == HallKind.Haul)
            {
                // The item list is built once per draw, and the arrow closures step through that
                // same list.
                List<string> items = HallItems(job);
                if (job.Kind == HallKind.Haul)
                {
                    // For Haul, an empty entry at the front lets the arrows cycle back to no fixed
                    // item.
                    items.Insert(0, "");
                }
                RectTransform pick = Row(_hallEdit, 34f);
                Sized(Label(pick, Loc.T("hall_item_" + job.Kind.ToString().ToLowerInvariant()), 14, Muted, TextAnchor.MiddleLeft, false), 200f, -1f);
                SmallButton(pick, "<", 44f, false, delegate { HallStepItem(id, items, -1); });
                string shown = job.Item.Length > 0 ? HallBoard.ItemName(job.Item) : job.Kind == HallKind.Haul ? Loc.T("hall_haul_matching") : Loc.T("hall_pick_none");
                Sized(Label(pick, shown, 15, Gold, TextAnchor.MiddleCenter, false), 260f, -1f);
                SmallButton(pick, ">", 44f, false, delegate { HallStepItem(id, items, 1); });
                // Haul's list always holds the blank entry, so a count of 1 still means the source
                // chest offered nothing.
                if (items.Count == 0 || (items.Count == 1 && job.Kind == HallKind.Haul))
                {
                    Sized(Label(pick, Loc.T("hall_pick_empty"), 13, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
                }
            }
            if (job.Kind == HallKind.Haul)
            {
                HallChestRow(id, "hall_from", job.From, true);
                HallChestRow(id, "hall_to", job.To, false);
            }
            if (job.Kind == HallKind.Fields)
            {
                // Fields reuses the job's To chest as its seed chest.
                HallChestRow(id, "hall_seed_chest", job.To, false);
            }

            // Kinds without a key here get no target row. Going by these keys, Fuel, Repairs and
            // Lights have no target.
            string target = job.Kind == HallKind.Furnace ? "hall_target_furnace" : job.Kind == HallKind.Kitchen ? "hall_target_kitchen" : job.Kind == HallKind.Haul ? "hall_target_haul" : job.Kind == HallKind.Fields ? "hall_target_fields" : job.Kind == HallKind.Tames ? "hall_target_tames" : null;
            if (target != null)
            {
                HallNumberRow(id, target, job.Target, delegate (HallJob j, int v) { j.Target = v; }, 0, 9999);
            }
            // Only Fields is missing from the keep list, so a Fields job shows no keep row.
            string keep = job.Kind == HallKind.Furnace ? "hall_keep_furnace" : job.Kind == HallKind.Kitchen ? "hall_keep_kitchen" : job.Kind == HallKind.Fuel ? "hall_keep_fuel" : job.Kind == HallKind.Tames ? "hall_keep_tames" : job.Kind == HallKind.Repairs ? "hall_keep_repairs" : job.Kind == HallKind.Haul ? "hall_keep_haul" : job.Kind == HallKind.Lights ? "hall_keep_lights" : null;
            if (keep != null)
            {
                HallNumberRow(id, keep, job.Keep, delegate (HallJob j, int v) { j.Keep = v; }, 0, 9999);
            }

            RectTransform foot = Row(_hallEdit, 34f);
            // Start over is offered only for counted jobs. It resets Done to 0 and clears Need.
            if (job.Counted)
            {
                SmallButton(foot, Loc.T("hall_start_over"), 180f, false, () => HallChange(id, delegate (HallJob j) { j.Done = 0; j.Need = ""; }, Loc.T("hall_told_start_over")));
            }
            Spacer(foot);
            SmallButton(foot, Loc.T("hall_edit_done"), 140f, false, delegate
            {
                _hallEditing = 0;
                FillHall(true);
            });
        }

        /// <summary>
        /// A labelled row with -10, -1, +1 and +10 buttons around the current value. Each press is
        /// clamped to least..most, e.g. a value of 5 pressed -10 becomes 0, not -5.
        /// </summary>
        static void HallNumberRow(int id, string key, int value, Action<HallJob, int> set, int least, int most)
        {
            RectTransform row = Row(_hallEdit, 34f);
            Sized(Label(row, Loc.T(key), 14, Muted, TextAnchor.MiddleLeft, false), 300f, -1f);
            foreach (int by in new[] { -10, -1 })
            {
                SmallButton(row, by.ToString(CultureInfo.InvariantCulture), 54f, false, delegate
                {
                    // The current value is read from the stored job when the button is clicked,
                    // not from the drawn value, so quick repeated clicks add up correctly.
                    HallChange(id, delegate (HallJob j) { set(j, Mathf.Clamp(HallValue(j, key) + by, least, most)); }, null);
                });
            }
            Sized(Label(row, value.ToString(CultureInfo.InvariantCulture), 16, Gold, TextAnchor.MiddleCenter, false), 80f, -1f);
            foreach (int by in new[] { 1, 10 })
            {
                SmallButton(row, "+" + by.ToString(CultureInfo.InvariantCulture), 54f, false, delegate
                {
                    HallChange(id, delegate (HallJob j) { set(j, Mathf.Clamp(HallValue(j, key) + by, least, most)); }, null);
                });
            }
            Spacer(row);
        }

        static int HallValue(HallJob job, string key)
        {
            // The key decides the field: any key starting with "hall_keep" maps to Keep, and every
            // other key maps to Target. A new key must follow that prefix rule to land on the
            // right field.
            return key.StartsWith("hall_keep", StringComparison.Ordinal) ? job.Keep : job.Target;
        }

        /// <summary>
        /// Moves the job's item by one step, with wrap-around, through the list built when the
        /// editor was drawn.
        /// </summary>
        static void HallStepItem(int id, List<string> items, int by)
        {
            if (items.Count == 0)
            {
                return;
            }
            HallChange(id, delegate (HallJob j)
            {
                int at = items.IndexOf(j.Item);
                // An item not found in the list jumps to index 0 whatever the direction. Otherwise
                // it wraps: with 3 items, index 0 stepped by -1 gives (0 - 1 + 3) % 3 = 2.
                at = at < 0 ? 0 : ((at + by + items.Count) % items.Count);
                j.Item = items[at];
            }, null);
        }

        // What can be smelted or cooked is read from the board's own
        // stations, and what can be hauled from the source chest. The job's
        // item is kept in when it is not itself on the list.
        static List<string> HallItems(HallJob job)
        {
            List<string> items = new List<string>();
            if (_hallBoard == null)
            {
                return items;
            }
            // Furnace and Kitchen offer the output prefab names of every conversion on the board's
            // scanned stations, with duplicates dropped.
            HallScan scan = HallScan.Of(_hallBoard);
            if (job.Kind == HallKind.Furnace)
            {
                foreach (Smelter station in scan.Smelters)
                {
                    if (station.m_conversion == null)
                    {
                        continue;
                    }
                    foreach (Smelter.ItemConversion recipe in station.m_conversion)
                    {
                        string made = recipe?.m_to?.gameObject.name;
                        if (!string.IsNullOrEmpty(made) && !items.Contains(made))
                        {
                            items.Add(made);
                        }
                    }
                }
            }
            else if (job.Kind == HallKind.Kitchen)
            {
                foreach (CookingStation station in scan.Cookers)
                {
                    if (station.m_conversion == null)
                    {
                        continue;
                    }
                    foreach (CookingStation.ItemConversion recipe in station.m_conversion)
                    {
                        string made = recipe?.m_to?.gameObject.name;
                        if (!string.IsNullOrEmpty(made) && !items.Contains(made))
                        {
                            items.Add(made);
                        }
                    }
                }
            }
            else if (job.Kind == HallKind.Haul)
            {
                // Haul offers the drop prefab names of the stacks now in the source chest. If that
                // chest is not found, only the job's own item can appear.
                Container taking = HallChests.ById(_hallBoard, job.From);
                if (taking != null)
                {
                    foreach (ItemDrop.ItemData stack in taking.GetInventory().GetAllItems())
                    {
                        string made = stack?.m_dropPrefab?.name;
                        if (!string.IsNullOrEmpty(made) && !items.Contains(made))
                        {
                            items.Add(made);
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(job.Item) && !items.Contains(job.Item))
            {
                // The job's current item goes first, so the arrows start from it, and HallStepItem
                // finds it instead of jumping to index 0.
                items.Insert(0, job.Item);
            }
            return items;
        }

        // A chest's given name, or its own, with its distance from the player.
        static string HallChestName(Container chest)
        {
            if (chest == null)
            {
                return Loc.T("hall_pick_none");
            }
            string name = ChestNames.NameOf(chest);
            if (string.IsNullOrEmpty(name))
            {
                // Shown converts the chest's own m_name, used only when ChestNames has no name for
                // it.
                name = Shown(chest.m_name);
            }
            Player player = Player.m_localPlayer;
            // The distance is rounded to whole metres. With no local player, only the name is
            // shown.
            return player != null
                ? name + " (" + Loc.T("area_metres", Mathf.RoundToInt(Vector3.Distance(player.transform.position, chest.transform.position))) + ")"
                : name;
        }

        /// <summary>
        /// One chest picker row. from selects whether the row edits the job's From or To chest.
        /// </summary>
        static void HallChestRow(int id, string key, ZDOID current, bool from)
        {
            RectTransform row = Row(_hallEdit, 34f);
            Sized(Label(row, Loc.T(key), 14, Muted, TextAnchor.MiddleLeft, false), 200f, -1f);
            SmallButton(row, "<", 44f, false, () => HallStepChest(id, from, -1));
            Container chest = HallChests.ById(_hallBoard, current);
            // An unset id shows none. A set id whose chest is not among the board's chests shows
            // as lost.
            Text name = Label(row, current.IsNone() ? Loc.T("hall_pick_none") : chest != null ? HallChestName(chest) : Loc.T("hall_chest_lost"), 15, Gold, TextAnchor.MiddleCenter, false);
            name.verticalOverflow = VerticalWrapMode.Truncate;
            Sized(name, 300f, -1f);
            SmallButton(row, ">", 44f, false, () => HallStepChest(id, from, 1));
            Spacer(row);
        }

        static void HallStepChest(int id, bool from, int by)
        {
            // The choices are built fresh on each click from the board's chests, in HallChests
            // order.
            List<Container> chests = HallChests.Of(_hallBoard);
            // ZDOID.None sits at index 0 so stepping can clear the choice. Chests without a valid
            // network view are left out, since they have no id to store.
            List<ZDOID> ids = new List<ZDOID> { ZDOID.None };
            foreach (Container other in chests)
            {
                ZNetView view = other.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    ids.Add(view.GetZDO().m_uid);
                }
            }
            HallChange(id, delegate (HallJob j)
            {
                ZDOID now = from ? j.From : j.To;
                int at = ids.IndexOf(now);
                // A stored id not in the list falls back to index 0, which clears the choice.
                // Otherwise it wraps like the item picker.
                at = at < 0 ? 0 : ((at + by + ids.Count) % ids.Count);
                if (from)
                {
                    j.From = ids[at];
                }
                else
                {
                    j.To = ids[at];
                }
                // Changing either chest clears Need, so a need reported for the old chest is not
                // shown again.
                j.Need = "";
            }, null);
        }

        /// <summary>
        /// Runs regularly while the hall panel may be open. It closes the panel once it should no
        /// longer be shown and otherwise refreshes it on a timer.
        /// </summary>
        internal static void HallTick()
        {
            if (_hall == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // The panel closes when the player is gone or dead, the board is missing or no longer
            // standing, HallBoard.On is false, or the player is more than HallReach from the
            // board.
            if (player == null || player.IsDead() || _hallBoard == null || !_hallBoard.Standing
                || !HallBoard.On || Vector3.Distance(player.transform.position, _hallBoard.transform.position) > HallReach)
            {
                CloseHall();
                return;
            }
            // Only one of these panels is kept open: opening any other closes the hall.
            if (AreaOpen || HouseholdOpen || BarracksOpen || LoadoutOpen)
            {
                CloseHall();
                return;
            }
            // Cancel is ignored while Typing() is true, so pressing it in a text field does not
            // close the panel.
            if (ControllerUi.CancelPressed() && !Typing())
            {
                CloseHall();
                return;
            }
            // Unscaled time keeps the 1.5 second refresh running even when the game's time scale
            // changes. FillHall(false) is the timed redraw, while buttons call FillHall(true).
            if (Time.unscaledTime >= _hallAt)
            {
                _hallAt = Time.unscaledTime + 1.5f;
                FillHall(false);
            }
        }

        // The household's overview: companions and tames nearby, each with
        // where it is and what it is doing, and buttons to call them all in
        // or have them all stay.
        internal static bool HouseholdOpen => _house != null;

        /// <summary>
        /// Builds the household window. The creature rows are filled by FillHousehold.
        /// </summary>
        internal static void OpenHousehold()
        {
            if (Player.m_localPlayer == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            // When tames are switched off, the player gets a message and no window is opened.
            if (!HouseholdControl.TamesOn)
            {
                Tell(Loc.T("house_off"));
                return;
            }
            CloseLoadout(false);
            CloseBarracks();
            CloseTames();
            CloseArea();
            // Any open household window is closed first so it is rebuilt rather than duplicated.
            CloseHousehold();
            // Clearing the last fingerprint makes sure the first FillHousehold draws rows, even if
            // the creatures are the same as when the window was last open.
            _houseShown = null;
            RectTransform shell = Shell("CysaRaHousehold", HouseWidth, _barrPosition, false, out Text title);
            _house = shell.gameObject;
            title.text = Loc.T("house_title");
            RectTransform call = Row(shell, 34f);
            _houseHead = Label(call, "", 15, TextColor, TextAnchor.MiddleLeft, false);
            Sized(_houseHead, -1f, -1f, 1f);
            SmallButton(call, Loc.T("house_call_all"), 150f, false, delegate
            {
                // Both buttons also set _houseAt to 1.2 seconds from now, on the same unscaled
                // clock the hall refresh uses.
                HouseholdControl.Follow(null);
                _houseAt = Time.unscaledTime + 1.2f;
            });
            SmallButton(call, Loc.T("house_all_stay"), 150f, false, delegate
            {
                HouseholdControl.Stay(null);
                _houseAt = Time.unscaledTime + 1.2f;
            });

            RectTransform HouseHead = Row(shell, TameReach);
            BarrColumn(HouseHead, Loc.T("barr_col_name"), 170f);
            BarrColumn(HouseHead, Loc.T("house_col_what"), 150f);
            BarrColumn(HouseHead, Loc.T("barr_col_health"), 90f);
            BarrColumn(HouseHead, Loc.T("house_col_mood"), 100f);
            BarrColumn(HouseHead, Loc.T("house_col_doing"), -1f);
            _houseList = MakeScroll(shell, out _houseScroller);
            // The scroll area gets a fixed height of 380 so a long list scrolls instead of growing
            // the window.
            Sized(_houseScroller.transform as RectTransform, -1f, 380f, 1f);
            RectTransform HouseFoot = Row(shell, 36f);
            Sized(Label(HouseFoot, Loc.T("house_foot_note"), 13, Muted, TextAnchor.MiddleLeft, false), -1f, -1f, 1f);
            SmallButton(HouseFoot, Loc.T("barr_close"), 110f, false, CloseHousehold);
            FillHousehold();
            Hold();
            ControllerUi.Focus(_house);
        }

        /// <summary>
        /// Destroys the window and nulls every reference to it. FillHousehold then returns early,
        /// because _house is null.
        /// </summary>
        internal static void CloseHousehold()
        {
            if (_house == null)
            {
                return;
            }
            UnityEngine.Object.Destroy(_house);
            _house = null;
            _houseList = null;
            _houseScroller = null;
            _houseHead = null;
            Hold();
        }

        // Where something is: distance and a compass point.
        static string Way(Vector3 from, Vector3 to)
        {
            // Height is dropped, so distance and direction are measured on the ground plane only.
            Vector3 turned = to - from;
            turned.y = 0f;
            int distance = Mathf.RoundToInt(turned.magnitude);
            // Anything under 10 metres away gets the close-by text with no direction.
            if (distance < 10)
            {
                return Loc.T("tamer_close_by");
            }
            // Atan2(x, z) gives 0° along +z and 90° along +x. Adding 360 and taking % 360 keeps
            // the angle in 0..360.
            float angle = (Mathf.Atan2(turned.x, turned.z) * Mathf.Rad2Deg + 360f) % 360f;
            // Eight 45° sectors, rounded to the nearest. For example, an offset of (10, 0, 10)
            // gives 45° and point 1, while 350° rounds to 8, which % 8 turns back into 0.
            int point = Mathf.RoundToInt(angle / 45f) % 8;
            return Loc.T("tamer_where", distance, Loc.T(Ways[point]));
        }

        static string Mood(Character body, ZDO zdo, bool companion)
        {
            // Below 35% health, hurt is reported ahead of hunger or wants.
            if (body.GetHealthPercentage() < 0.35f)
            {
                return Loc.T("house_mood_hurt");
            }
            if (companion)
            {
                if (CompanionFeeder.WantsFood(body, zdo))
                {
                    return Loc.T("house_mood_hungry");
                }
                // A companion with any need text reads as wanting something. Otherwise it reads as
                // content.
                return CompanionJobs.NeedText(zdo).Length > 0 ? Loc.T("house_mood_wanting") : Loc.T("house_mood_content");
            }
            Tameable tame = body.GetComponent<Tameable>();
            // A tame without a Tameable component always reads as content.
            return tame != null && tame.IsHungry() ? Loc.T("house_mood_hungry") : Loc.T("house_mood_content");
        }

        /// <summary>
        /// One-line activity text, always ending with where the creature is relative to the player.
        /// </summary>
        static string Doing(Character body, ZDO zdo, bool companion, Player player)
        {
            string name = player.GetPlayerName();
            string follow = zdo.GetString(ZDOVars.s_follow, string.Empty);
            string at = Way(player.transform.position, body.transform.position);
            if (companion)
            {
                string job = zdo.GetString("MP_Task", string.Empty);
                // Following is also assumed when no task is stored but a follow target is set. The
                // player's own name gives the "following you" wording.
                if (job == "Following" || (job.Length == 0 && follow.Length > 0))
                {
                    job = follow == name ? Loc.T("barr_following_you") : Loc.T("barr_following", follow);
                }
                string need = CompanionJobs.NeedText(zdo);
                if (need.Length == 0)
                {
                    // Idle text is used only when there is no need text, so at most one of the two
                    // is added after the task.
                    need = CompanionBehaviour.IdleText(zdo);
                }
                if (need.Length > 0)
                {
                    job = job.Length > 0 ? job + ", " + need : need;
                }
                return job.Length > 0 ? job + ". " + at : at;
            }
            // Vector3.zero from WorkAreas.MemberOf stands for no work area.
            Vector3 area = WorkAreas.MemberOf(zdo);
            string doing;
            // For a tame, following the player wins, then area membership, then holding. A tame
            // following someone else falls through to the later checks.
            if (follow == name)
            {
                doing = Loc.T("barr_following_you");
            }
            else if (area != Vector3.zero)
            {
                WorkMarker near = WorkAreas.Find(area);
                // If the area's marker cannot be found, the far-marker text stands in for its
                // title.
                doing = Loc.T("area_hover_member", near != null ? near.Info.Title : Loc.T("area_far_marker"));
            }
            else if (HouseholdControl.Holding(zdo))
            {
                doing = Loc.T("house_state_holding");
            }
            else
            {
                doing = Loc.T("house_state_roaming");
            }
            return doing + ". " + at;
        }

        /// <summary>
        /// Rebuilds the household list, but only when what it would show has changed.
        /// </summary>
        static void FillHousehold()
        {
            if (_house == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Companions are listed only while HouseholdControl.On is set. Tames are listed
            // whenever the window is open.
            List<Character> companions = HouseholdControl.On ? HouseholdControl.Companions(player, 100f) : new List<Character>();
            List<Character> tames = HouseholdControl.Tames(player, 100f);
            Vector3 here = player.transform.position;
            // Both lists are sorted by ground distance, nearest first, so the cap below keeps the
            // nearest 60 tames.
            companions.Sort((a, b) => Utils.DistanceXZ(a.transform.position, here).CompareTo(Utils.DistanceXZ(b.transform.position, here)));
            tames.Sort((a, b) => Utils.DistanceXZ(a.transform.position, here).CompareTo(Utils.DistanceXZ(b.transform.position, here)));
            if (tames.Count > 60)
            {
                tames.RemoveRange(60, tames.Count - 60);
            }
            List<string> parts = new List<string>();
            foreach (Character it in companions)
            {
                ZDO zdo = TameControl.ZdoOf(it);
                // Each fingerprint part joins the ZDO id, its data revision and the distance in 5
                // metre steps. A creature at 12 m gives 2 and one at 13 m gives 3, so small
                // movements do not force a redraw.
                parts.Add(zdo.m_uid.ToString() + zdo.DataRevision + Mathf.RoundToInt(Utils.DistanceXZ(it.transform.position, here) / 5f));
            }
            foreach (Character tame in tames)
            {
                ZDO zdo = TameControl.ZdoOf(tame);
                parts.Add(zdo.m_uid.ToString() + zdo.DataRevision + Mathf.RoundToInt(Utils.DistanceXZ(tame.transform.position, here) / 5f));
            }
            string shape = string.Join(";", parts);
            // An unchanged fingerprint skips the rebuild, which keeps scroll position and buttons
            // steady between timed refreshes.
            if (shape == _houseShown)
            {
                return;
            }
            _houseShown = shape;
            // The tame count shown is taken after the cap, so it never exceeds 60.
            _houseHead.text = Loc.T("house_head", companions.Count, tames.Count);

            float at = _houseScroller != null ? _houseScroller.verticalNormalizedPosition : 1f;
            Clear(_houseList);
            if (companions.Count + tames.Count == 0)
            {
                Note(_houseList, Loc.T("house_none_listed"));
            }
            if (companions.Count > 0)
            {
                SubHeader(_houseList, Loc.T("house_companions"));
            }
            foreach (Character it in companions)
            {
                HouseRow(it, player, true);
            }
            if (tames.Count > 0)
            {
                SubHeader(_houseList, Loc.T("house_tames"));
            }
            foreach (Character tame in tames)
            {
                HouseRow(tame, player, false);
            }
            if (_houseScroller != null)
            {
                // Layout is forced to update before the saved scroll position is restored, so the
                // position applies to the new content size.
                Canvas.ForceUpdateCanvases();
                _houseScroller.verticalNormalizedPosition = at;
            }
        }
    }
}
