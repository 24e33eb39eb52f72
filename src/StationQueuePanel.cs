/*
 * Draws and keeps current a single wooden window for one station, where the player sets whether
 * that station's kind fuels itself and how far it reaches, how this one station differs, which
 * resources are left alone, and this station's own production queue. Open stores the station and
 * its network view in static fields and calls Build, which records what it reads from the ZDO and
 * the config as a snapshot and then redraws every child of the panel. Tick closes the window when
 * the player or station is gone or out of reach, and otherwise compares the live values with that
 * snapshot every half second, rebuilding on any difference. Button handlers change kind settings
 * through EditKind, the station's plan through Apply, or the pause flag through SetPaused, and
 * each edit that goes through ends in Build. Because all state is static, only one window can
 * exist at a time.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class StationQueuePanel
    {
        /// <summary>
        /// Panel width in UI units; rows are placed by x offsets from the centre, so they fit
        /// within about ±300.
        /// </summary>
        private const float Width = 640f;
        private const float RowHeight = 40f;
        /// <summary>
        /// Distance in metres between the player and the station beyond which Tick closes the
        /// window.
        /// </summary>
        private const float Reach = 5f;
        /// <summary>
        /// Seconds between Tick's comparisons of live state with the snapshot.
        /// </summary>
        private const float Reread = 0.5f;
        /// <summary>
        /// Section and the two keys name the config entries AdminPanel.SetHere writes: ServerKey
        /// holds the host's list by kind, YoursKey the local player's list.
        /// </summary>
        private const string Section = "5 - Production";
        private const string ServerKey = "Stations fuel themselves by kind";
        private const string YoursKey = "Your stations by kind";

        private static GameObject _panel;
        private static Component _station;
        private static ZNetView _view;
        /// <summary>
        /// Snapshot of what Build last drew: queue string, done count, paused flag and both choice
        /// lists. Tick rebuilds when any of them changes; Close clears it.
        /// </summary>
        private static string _seen;
        private static int _seenDone = -1;
        private static bool _seenPaused;
        private static string _seenChoices;
        /// <summary>
        /// Measured in unscaled time, so the re-read still happens when the game's time scale is
        /// zero.
        /// </summary>
        private static float _rereadAt;
        /// <summary>
        /// Amount given to the next added queue line, kept between 1 and 999. Close does not reset
        /// it, so it carries over to the next window.
        /// </summary>
        private static int _amount = 10;
        /// <summary>
        /// One index shared by the take row and the add row. It may go out of range after a press,
        /// because Build wraps it before use, and Open sets it back to 0.
        /// </summary>
        private static int _pick;

        internal static bool IsOpen => _panel != null;

        /// <summary>
        /// Returns without opening when the view is invalid, in a headless instance, or when there
        /// is no GUI front to draw on.
        /// </summary>
        internal static void Open(Component station, ZNetView view)
        {
            if (station == null || view == null || !view.IsValid())
            {
                return;
            }
            if (GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // Closing first destroys any earlier panel and releases its input block before the new
            // station is stored.
            Close();
            _station = station;
            _view = view;
            _pick = 0;
            Build();
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                // Input is released only when a panel existed, so each BlockInput(true) in Build
                // is matched by exactly one release.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                GUIManager.BlockInput(false);
            }
            _station = null;
            _view = null;
            _seen = null;
            _seenDone = -1;
            _seenChoices = null;
        }

        /// Tick from Update. Closes when the player is gone, dead or walked off,
        /// or the station is gone. And re-reads, so it never shows a stale queue.
        internal static void Tick()
        {
            if (_panel == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Turning station automation off also closes an open window.
            if (player == null || player.IsDead() || !StationAutomation.On)
            {
                Close();
                return;
            }
            if (_station == null || _view == null || !_view.IsValid()
                || Vector3.Distance(player.transform.position, _station.transform.position) > Reach)
            {
                Close();
                return;
            }

            // Throttles the comparison: a pass at 10.0 s sets the next one for 10.5 s.
            if (Time.unscaledTime < _rereadAt)
            {
                return;
            }
            _rereadAt = Time.unscaledTime + Reread;

            ZDO zdo = _view.GetZDO();
            // Any one of the four values differing from what was drawn triggers a full rebuild.
            if (zdo.GetString("MP_StationQueue", "") != _seen
                || zdo.GetInt("MP_StationQueueDone", 0) != _seenDone
                || StationPause.Paused(_view) != _seenPaused
                || ChoiceText() != _seenChoices)
            {
                Build();
            }
        }

        private static void Build()
        {
            // Close rather than only return, so a stale panel is not left blocking input.
            if (_view == null || !_view.IsValid() || _station == null)
            {
                Close();
                return;
            }

            // The snapshot is taken before drawing, so Tick compares against exactly the state
            // this build shows.
            ZDO zdo = _view.GetZDO();
            _seen = zdo.GetString("MP_StationQueue", "");
            _seenDone = zdo.GetInt("MP_StationQueueDone", 0);
            _seenPaused = StationPause.Paused(_view);
            _seenChoices = ChoiceText();
            _rereadAt = Time.unscaledTime + Reread;

            GUIManager gui = GUIManager.Instance;
            // The first build creates the panel with a placeholder height of 400, and the real
            // height is set at the end.
            if (_panel == null)
            {
                Vector2 centre = new Vector2(0.5f, 0.5f);
                _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, centre, centre,
                    Vector2.zero, Width, 400f, false);
                GUIManager.BlockInput(true);
            }
            else
            {
                // Later builds destroy every old child instead. Unity runs Destroy at the end of
                // the frame, so the old widgets are gone before the new ones are rendered.
                for (int i = _panel.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
                }
            }

            string type = StationRules.TypeOf(_station);
            string kind = KindName(type);
            List<ItemDrop> inputs = StationQueue.Inputs(_station);
            StationQueue.Plan plan = StationQueue.Read(_view);

            // Y values are offsets downward from the panel's top. Each section takes a start y and
            // returns where the next one should begin.
            Write(StationName(), new Vector2(0f, -RowHeight), 600f, 30, gui.NorseBold, gui.ValheimOrange, TextAnchor.MiddleCenter);

            float y = KindRows(type, kind, -84f);
            y = StationRows(type, plan, y - 10f);
            if (inputs.Count > 0)
            {
                y = TakeRows(type, kind, inputs, plan, y - 10f);
            }
            // The queue section appears only when queues are enabled and this station can take
            // one.
            if (StationQueue.On && StationQueue.Queueable(_station))
            {
                y = QueueRows(inputs, plan, y - 10f);
            }

            y -= RowHeight + 4f;
            Press(Loc.T("squeue_close"), new Vector2(0f, y), 280f, Close);
            Write(Loc.T("squeue_shift_hint"), new Vector2(0f, y - RowHeight), 580f, 14,
                gui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);

            // The final y gives the height. For example, a last y of -600 makes the panel 680
            // tall, which leaves room for the hint line and a margin.
            float height = -y + 80f;
            RectTransform rect = (RectTransform)_panel.transform;
            rect.sizeDelta = new Vector2(Width, height);
            PanelScale.Attach(rect, new Vector2(Width, height), 0.3f);
            PanelScale.KeepOnScreen(rect);
            ControllerUi.Focus(_panel);
        }

        /// <summary>What every station of this kind does: run on fuel, and
        /// how far it reaches.</summary>
        private static float KindRows(string type, string kind, float y)
        {
            GUIManager gui = GUIManager.Instance;
            // True in single player, where ZNet is absent, and on the server.
            bool host = Host();
            // on tells whether this kind may fuel itself; serverOff tells whether the server's
            // list is what turned it off.
            bool on = StationRules.KindAllowed(type, out bool serverOff);
            float cap = StationRules.Cap(_station, StationAutomation.BaseReach);
            // The reach number is read once at build time, and the buttons below step from this
            // captured value.
            int reach = Mathf.RoundToInt(StationRules.KindReach(_station, StationAutomation.BaseReach));

            Write(Loc.T(host ? "stchoice_every_world" : "stchoice_every_yours", kind),
                new Vector2(0f, y), 580f, 19, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= RowHeight;

            // The fuel toggle stores the opposite of the on value drawn. A client cannot override
            // a kind the server turned off and only gets a message.
            Press(Loc.T("stchoice_fuel", OnOff(on)), new Vector2(-140f, y), 300f, () =>
            {
                if (serverOff && !host)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        Loc.T("stchoice_note_server_off", kind));
                    return;
                }
                EditKind(type, c => c.On = !on);
            });

            Write(Loc.T("stchoice_reach_label"), new Vector2(70f, y), 90f, 17, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleRight);
            // One metre a press, or ten with shift, clamped in KindReach. With reach 20 and shift
            // held, minus asks for 10.
            Press("-", new Vector2(146f, y), RowHeight, () => KindReach(type, reach - Step(), cap, host));
            // The middle button stores a reach of 0, the same value KindReach stores when a client
            // asks for their cap or more.
            Press(Loc.T("stchoice_reach", reach), new Vector2(214f, y), 84f, () => EditKind(type, c => c.Reach = 0));
            Press("+", new Vector2(282f, y), RowHeight, () => KindReach(type, reach + Step(), cap, host));

            y -= 36f;
            // The server-off note comes first; otherwise hosts see the host note and clients see
            // their own cap rounded to whole metres.
            string note = serverOff ? Loc.T("stchoice_note_server_off", kind)
                : host ? Loc.T("stchoice_note_host")
                : Loc.T("stchoice_note_yours", Mathf.RoundToInt(cap));
            Write(note, new Vector2(0f, y), 580f, 14, gui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);

            return y - 24f;
        }

        /// <summary>This one station, around the kind rule.</summary>
        private static float StationRows(string type, StationQueue.Plan plan, float y)
        {
            GUIManager gui = GUIManager.Instance;
            // With no plan, the station follows its kind and has no reach of its own.
            bool always = plan?.Always == true;
            bool kindOn = StationRules.KindAllowed(type, out bool serverOff);
            int own = plan?.Reach ?? 0;
            float cap = StationRules.Cap(_station, StationAutomation.BaseReach);
            int kindReach = Mathf.RoundToInt(StationRules.KindReach(_station, StationAutomation.BaseReach));

            Write(Loc.T("stchoice_this_one"), new Vector2(0f, y), 580f, 19, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= RowHeight;

            // Cycle receives kindOn | serverOff, so a kind the server switched off counts as on
            // here. A following station then goes to paused rather than to always.
            Press(StateText(always), new Vector2(-140f, y), 300f, () => Cycle(always, kindOn | serverOff));

            Write(Loc.T("stchoice_reach_label"), new Vector2(70f, y), 90f, 17, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleRight);
            // With no reach of its own (own is 0), the steps start from the kind's reach. For
            // example, kind reach 20 with shift held asks for 10.
            Press("-", new Vector2(146f, y), RowHeight, () => StationReach((own > 0 ? own : kindReach) - Step(), cap));
            // An own reach above the current cap is shown at the cap: own 30 with cap 25 shows 25.
            Press(own > 0 ? Loc.T("stchoice_reach", Mathf.Min(own, Mathf.RoundToInt(cap))) : Loc.T("stchoice_reach_same"),
                new Vector2(214f, y), 84f, () => StationReach(0, cap));
            Press("+", new Vector2(282f, y), RowHeight, () => StationReach((own > 0 ? own : kindReach) + Step(), cap));

            y -= 36f;
            Write(Loc.T("stchoice_note_station"), new Vector2(0f, y), 580f, 14, gui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);

            return y - 24f;
        }

        private static string StateText(bool always)
        {
            // Paused takes precedence over the always flag in the label, matching the first branch
            // of Cycle.
            if (_seenPaused)
            {
                return Loc.T("stchoice_state_paused");
            }
            return always ? Loc.T("stchoice_state_always") : Loc.T("stchoice_state_follow");
        }

        /// <summary>The resources this kind of station takes on its own. The
        /// arrows pick a resource; the two buttons set whether the kind or
        /// just this station leaves it.</summary>
        private static float TakeRows(string type, string kind, List<ItemDrop> inputs, StationQueue.Plan plan, float y)
        {
            GUIManager gui = GUIManager.Instance;
            // Wraps the index into range, including negative values. With 3 inputs, -1 gives ((-1
            // % 3) + 3) % 3 = 2, and 3 gives 0.
            _pick = ((_pick % inputs.Count) + inputs.Count) % inputs.Count;
            ItemDrop pick = inputs[_pick];

            Write(Loc.T("stchoice_takes_title"), new Vector2(0f, y), 580f, 19, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= RowHeight;

            // The arrows only move the index and rebuild; the wrap happens in the next build.
            Press("<", new Vector2(-130f, y), RowHeight, () => { _pick--; Build(); });
            Icon(pick, new Vector2(-86f, y));
            Write(StationQueue.Name(pick), new Vector2(10f, y), 150f, 17, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
            Press(">", new Vector2(130f, y), RowHeight, () => { _pick++; Build(); });

            y -= 42f;
            // kindLeaves is the kind's rule for the shown resource; serverLeaves tells whether the
            // server's list sets it.
            bool kindLeaves = StationRules.KindLeaves(_station, pick, out bool serverLeaves);
            // Resources are matched by prefab name in this station's skip list; a null plan means
            // nothing is skipped.
            bool mine = plan != null && plan.Skip.Contains(pick.gameObject.name);

            Press(kindLeaves ? Loc.T("stchoice_kind_leaves") : Loc.T("stchoice_kind_takes"),
                new Vector2(-150f, y), 280f, () =>
                {
                    // A client cannot undo a leave the server set and only gets a message.
                    if (serverLeaves && !Host())
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            Loc.T("stchoice_server_leaves", StationQueue.Name(pick), kind));
                        return;
                    }
                    EditKind(type, c =>
                    {
                        // Removes the prefab name from the kind's leave list when the kind leaves
                        // it, and adds it otherwise.
                        if (kindLeaves) { c.RemoveLeave(pick.gameObject.name); }
                        else { c.AddLeave(pick.gameObject.name); }
                    });
                });
            Press(mine ? Loc.T("stchoice_one_leaves") : Loc.T("stchoice_one_takes"),
                new Vector2(150f, y), 280f, () => ToggleSkip(pick));

            y -= 36f;
            // Lists every input this station leaves after kind, server and station rules are all
            // applied.
            Write(LeftText(inputs), new Vector2(0f, y), 580f, 14, gui.AveriaSerif, Color.gray, TextAnchor.MiddleCenter);

            return y - 24f;
        }

        /// <summary>One list per station, so one can run a long order while
        /// another makes only what was asked of it.</summary>
        private static float QueueRows(List<ItemDrop> inputs, StationQueue.Plan plan, float y)
        {
            GUIManager gui = GUIManager.Instance;
            // A missing plan counts as an empty queue.
            int count = plan?.Lines.Count ?? 0;

            Write(Loc.T("stchoice_queue_title"), new Vector2(0f, y), 580f, 19, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleCenter);
            y -= 36f;

            Write(NowText(), new Vector2(0f, y), 580f, 17, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
            y -= RowHeight;

            if (count == 0)
            {
                // The empty message takes the first row slot, which is why the step below reserves
                // at least one row.
                Write(Loc.T("squeue_empty"), new Vector2(0f, y), 580f, 16, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
            }
            for (int i = 0; i < count; i++)
            {
                StationQueue.Line line = plan.Lines[i];
                // A line whose prefab is no longer an input of this station shows its raw prefab
                // name in grey and has no icon.
                ItemDrop input = StationQueue.InputFor(_station, line.Prefab);
                string name = input != null ? StationQueue.Name(input) : line.Prefab;
                // The loop variable is shared by all the closures in the loop, so each row
                // captures its own copy; without it every button would act on index count.
                int index = i;
                float row = y - i * RowHeight;

                Icon(input, new Vector2(-292f, row));
                Write((i + 1).ToString() + ". " + name, new Vector2(-142f, row), 260f, 18, gui.AveriaSerif,
                    input != null ? gui.ValheimBeige : Color.gray, TextAnchor.MiddleLeft);

                Write(line.Amount.ToString(), new Vector2(18f, row), 60f, 18, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
                // Plus and minus change the stored line directly through Apply, clamped to 1–999
                // in Change.
                Press("-", new Vector2(70f, row), RowHeight, () => Change(index, -Step()));
                Press("+", new Vector2(114f, row), RowHeight, () => Change(index, Step()));
                Press(Loc.T("squeue_up"), new Vector2(170f, row), 60f, () => Move(index, -1));
                Press(Loc.T("squeue_down"), new Vector2(234f, row), 60f, () => Move(index, 1));
                Press("X", new Vector2(288f, row), RowHeight, () => Remove(index));
            }
            y -= RowHeight * Mathf.Max(1, count) + 6f;

            if (inputs.Count > 0)
            {
                _pick = ((_pick % inputs.Count) + inputs.Count) % inputs.Count;
                ItemDrop pick = inputs[_pick];
                Write(Loc.T("squeue_add_label"), new Vector2(-262f, y), 80f, 18, gui.AveriaSerif, gui.ValheimOrange, TextAnchor.MiddleLeft);
                Press("<", new Vector2(-196f, y), RowHeight, () => { _pick--; Build(); });
                Icon(pick, new Vector2(-152f, y));
                Write(StationQueue.Name(pick), new Vector2(-62f, y), 140f, 17, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleLeft);
                Press(">", new Vector2(28f, y), RowHeight, () => { _pick++; Build(); });
                // These buttons change only the pending _amount, not the plan. From 10,
                // shift-minus gives Clamp(0, 1, 999) = 1.
                Press("-", new Vector2(76f, y), RowHeight, () => { _amount = Mathf.Clamp(_amount - Step(), 1, 999); Build(); });
                Write(_amount.ToString(), new Vector2(124f, y), 50f, 18, gui.AveriaSerif, gui.ValheimBeige, TextAnchor.MiddleCenter);
                Press("+", new Vector2(172f, y), RowHeight, () => { _amount = Mathf.Clamp(_amount + Step(), 1, 999); Build(); });
                // The resource is fixed when the button is drawn, while the amount is read from
                // _amount when pressed.
                Press(Loc.T("squeue_add"), new Vector2(252f, y), 100f, () => AddLine(pick));
                y -= RowHeight + 6f;
            }

            bool repeat = plan?.Repeat == true;
            Press(Loc.T("squeue_repeat", OnOff(repeat)), new Vector2(-150f, y), 280f, ToggleRepeat);
            Press(Loc.T("squeue_clear"), new Vector2(150f, y), 280f, ClearQueue);

            return y - 6f;
        }

        private static bool Host()
        {
            return ZNet.instance == null || ZNet.instance.IsServer();
        }

        private static string KindName(string type)
        {
            string key = "stchoice_kind_" + type;
            // The key is looked up in the English table, not the current language. When it is
            // missing, StationChoiceMath.Word turns the type into the name.
            return Loc.Has("English", key) ? Loc.T(key) : StationChoiceMath.Word(type);
        }

        private static string LeftText(List<ItemDrop> inputs)
        {
            var left = new List<string>();
            foreach (ItemDrop input in inputs)
            {
                // The station and its view are both passed, so this station's own skips count
                // alongside the kind rules.
                if (StationRules.Leaves(_station, _view, input))
                {
                    left.Add(StationQueue.Name(input));
                }
            }
            return left.Count == 0
                ? Loc.T("stchoice_left_none")
                : Loc.T("stchoice_left_list", string.Join(", ", left.ToArray()));
        }

        /// What the window's settings are, so it redraws when someone else does.
        private static string ChoiceText()
        {
            // Null config entries read as empty strings, so this text stays comparable when a
            // setting is missing.
            return (StationRules.ByKind?.Value ?? "") + "|" + (StationRules.YourByKind?.Value ?? "");
        }

        /// <summary>Changes one kind's line of the chosen list: your own as a
        /// client, the server's as host.</summary>
        private static void EditKind(string type, System.Action<StationChoice> change)
        {
            bool host = Host();
            // A client can edit only its own list, and only when that list does not follow the
            // server.
            if (!host && (StationRules.YourByKind == null || StationRules.YourByKind.FollowsServer))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("stchoice_server_picks"));
                return;
            }

            Dictionary<string, StationChoice> yours =
                StationChoiceMath.Parse(StationRules.YourByKind?.LocalValue ?? "");

            // As a client, the change goes into its own list, the whole list is formatted and
            // written back, and the window redraws.
            if (!host)
            {
                change(StationChoiceMath.Get(yours, type));
                AdminPanel.SetHere(Section, YoursKey, StationChoiceMath.Format(yours));
                Build();
                return;
            }

            Dictionary<string, StationChoice> server =
                StationChoiceMath.Parse(StationRules.ByKind?.LocalValue ?? "");
            // The reach is computed from both lists and capped by the kind's range. It is used
            // only when the host's own entry has a reach to fold in.
            float range = StationRules.Range(StationRules.KindOf(_station), StationAutomation.BaseReach);
            int reach = Mathf.RoundToInt(
                StationChoiceMath.Reach(server, yours, type, 0, StationChoiceMath.Cap(server, type, range)));

            StationChoice kind = StationChoiceMath.Get(server, type);
            if (yours.TryGetValue(type, out StationChoice copied))
            {
                // The host's own choice for this kind is folded into the
                // server's list and then dropped from its own.
                if (copied.On == false)
                {
                    kind.On = false;
                }
                // A positive own reach is replaced by that capped combined value rather than
                // copied as it is.
                if (copied.Reach > 0)
                {
                    kind.Reach = reach;
                }
                foreach (string prefab in copied.Leave)
                {
                    kind.AddLeave(prefab);
                }
                yours.Remove(type);
                // The host's list is written without this kind before the server list is written.
                AdminPanel.SetHere(Section, YoursKey, StationChoiceMath.Format(yours));
            }
            // The change runs after folding, so the press acts on the merged server entry.
            change(kind);
            AdminPanel.SetHere(Section, ServerKey, StationChoiceMath.Format(server));
            Build();
        }

        private static void KindReach(string type, int metres, float cap, bool host)
        {
            // A host may go up to 100 m; a client up to its cap, rounded and at least 1. With cap
            // 24.6 a client's most is 25, and asking for 26 clamps to 25 and is stored as 0. A
            // host asking for 100 keeps 100.
            int most = host ? 100 : Mathf.Max(1, Mathf.RoundToInt(cap));
            int set = Mathf.Clamp(metres, 1, most);
            EditKind(type, c => c.Reach = !host && set >= most ? 0 : set);
        }

        /// <summary>Clamped to your own reach; zero puts the choice back on
        /// the kind.</summary>
        private static void StationReach(int metres, float cap)
        {
            int most = Mathf.Max(1, Mathf.RoundToInt(cap));
            Apply(plan =>
            {
                // Zero or less stores 0. Anything else is clamped, so with cap 30 a request for 45
                // stores 30.
                plan.Reach = metres <= 0 ? 0 : Mathf.Clamp(metres, 1, most);
                return plan.Bare ? null : plan;
            });
        }

        /// <summary>Paused goes back on; always pauses; following pauses, or
        /// runs always when its kind is off.</summary>
        private static void Cycle(bool always, bool kindOn)
        {
            if (_seenPaused)
            {
                SetPaused(false);
            }
            else if (always)
            {
                // Clearing always can leave the plan with nothing in it, so it is dropped before
                // pausing.
                Apply(plan => { plan.Always = false; return plan.Bare ? null : plan; });
                SetPaused(true);
            }
            else if (!kindOn)
            {
                // The always flag keeps the plan even when nothing else is set.
                Apply(plan => { plan.Always = true; return plan; });
            }
            else
            {
                SetPaused(true);
            }
        }

        /// <summary>Toggles one resource out of this station's take. A plan
        /// left bare is dropped.</summary>
        private static void ToggleSkip(ItemDrop input)
        {
            string prefab = input.gameObject.name;
            Apply(plan =>
            {
                // Remove returns false when the name is absent, so one call either drops it or
                // adds it.
                if (!plan.Skip.Remove(prefab))
                {
                    plan.Skip.Add(prefab);
                }
                return plan.Bare ? null : plan;
            });
        }

        private static string StationName()
        {
            // Takes the Piece on the station or on a parent, falls back to the GameObject's name,
            // and localizes the result when localization is loaded.
            Piece piece = _station != null ? _station.GetComponent<Piece>() ?? _station.GetComponentInParent<Piece>() : null;
            string raw = piece != null ? piece.m_name : _station != null ? _station.name : "";
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }

        private static string NowText()
        {
            // Find fails when there is no current line, and the text then says nothing is running.
            if (!StationQueue.Find(_view, _station, out StationQueue.Head head))
            {
                return Loc.T("squeue_now_none");
            }
            if (head.Finished)
            {
                return Loc.T("squeue_now_done");
            }
            // The done count is shown no higher than the amount: 12 done of 10 shows 10 of 10.
            return Loc.T("squeue_now", StationQueue.Name(head.Input), Mathf.Min(head.Done, head.Amount), head.Amount);
        }

        private static string OnOff(bool on)
        {
            return Loc.T(on ? "squeue_on" : "squeue_off");
        }

        /// <summary>Ten a press while shift is held, one otherwise.</summary>
        private static int Step()
        {
            return Keys.Held(KeyCode.LeftShift) || Keys.Held(KeyCode.RightShift) ? 10 : 1;
        }

        /// <summary>Checks the ward, then edits this station's plan and
        /// redraws.</summary>
        private static void Apply(Func<StationQueue.Plan, StationQueue.Plan> change)
        {
            if (_view == null || _station == null)
            {
                return;
            }
            // A ward check at the station's position; edits inside a ward the player may not use
            // are refused with the game's private-zone message.
            if (!PrivateArea.CheckAccess(_station.transform.position, 0f, true, false))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return;
            }
            // Edit returning false gives the busy message and skips the rebuild.
            if (!StationQueue.Edit(_view, _station, change))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("squeue_busy"));
                return;
            }
            Build();
        }

        /// <summary>Adds one line, unless the list is full.</summary>
        private static void AddLine(ItemDrop input)
        {
            Apply(plan =>
            {
                // At most 8 lines. When full, the plan is returned unchanged, so the window still
                // redraws.
                if (plan.Lines.Count >= 8)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("squeue_full", 8));
                    return plan;
                }
                plan.Lines.Add(new StationQueue.Line { Prefab = input.gameObject.name, Amount = _amount });
                return plan;
            });
        }

        private static void Change(int index, int by)
        {
            Apply(plan =>
            {
                // The index was fixed when the row was drawn, so it is checked against the plan
                // being edited.
                if (index >= 0 && index < plan.Lines.Count)
                {
                    plan.Lines[index].Amount = Mathf.Clamp(plan.Lines[index].Amount + by, 1, 999);
                }
                return plan;
            });
        }

        private static void Move(int index, int by)
        {
            Apply(plan =>
            {
                int to = index + by;
                // Moving the first row up or the last row down does nothing.
                if (index >= 0 && index < plan.Lines.Count && to >= 0 && to < plan.Lines.Count)
                {
                    (plan.Lines[index], plan.Lines[to]) = (plan.Lines[to], plan.Lines[index]);
                }
                return plan;
            });
        }

        private static void Remove(int index)
        {
            Apply(plan =>
            {
                if (index >= 0 && index < plan.Lines.Count)
                {
                    plan.Lines.RemoveAt(index);
                }
                // Removing the last line drops the plan when nothing else remains in it.
                return plan.Bare ? null : plan;
            });
        }

        private static void ToggleRepeat()
        {
            Apply(plan => { plan.Repeat = !plan.Repeat; return plan; });
        }

        private static void ClearQueue()
        {
            // Reach, skips and the always flag survive; those are not the list.
            Apply(plan =>
            {
                // With no plan there is nothing to clear.
                if (plan == null)
                {
                    return null;
                }
                plan.Lines.Clear();
                plan.Repeat = false;
                return plan.Bare ? null : plan;
            });
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("squeue_cleared"));
        }

        /// <summary>Pauses or resumes this station from here. Checks the ward,
        /// then takes ownership to write the flag.</summary>
        private static void SetPaused(bool paused)
        {
            if (_view == null || _station == null)
            {
                return;
            }
            if (!PrivateArea.CheckAccess(_station.transform.position, 0f, true, false))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return;
            }

            // Ownership is claimed and then checked again; if another peer still owns the ZDO, the
            // flag is not written.
            if (!_view.IsOwner())
            {
                _view.ClaimOwnership();
            }
            if (!_view.IsOwner())
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("squeue_busy"));
                return;
            }

            // The next Build reads the paused state again, so the label changes at once.
            _view.GetZDO().Set("MP_StationPaused", paused);
            Build();
        }

        private static void Write(string text, Vector2 position, float width, int size,
            Font font, Color colour, TextAnchor anchor)
        {
            GUIManager gui = GUIManager.Instance;
            // A top-centre pivot and anchor make position.y the distance down from the panel's top
            // edge.
            Vector2 pivot = new Vector2(0.5f, 1f);
            GameObject gameObject = gui.CreateText(text, _panel.transform, pivot, pivot, position,
                font, size, colour, true, Color.black, width, 36f, false);
            Text label = gameObject != null ? gameObject.GetComponent<Text>() : null;
            if (label != null)
            {
                label.alignment = anchor;
                // Text wraps across the given width and is cut off below the 36-unit height rather
                // than spilling.
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;
            }
        }

        private static void Icon(ItemDrop input, Vector2 position)
        {
            Sprite sprite = null;
            // If getting the icon throws, the item simply gets no icon.
            try
            {
                sprite = input?.m_itemData?.GetIcon();
            }
            catch (Exception)
            {
                sprite = null;
            }
            if (sprite == null)
            {
                return;
            }

            // The icon uses the panel's layer so it is drawn with the rest of the UI.
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform)) { layer = _panel.layer };
            RectTransform rect = (RectTransform)iconObject.transform;
            rect.SetParent(_panel.transform, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(32f, 32f);
            Image image = iconObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // Not a raycast target, so the icon does not catch clicks meant for nearby buttons.
            image.raycastTarget = false;
        }

        private static void Press(string text, Vector2 position, float width, Action click)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 pivot = new Vector2(0.5f, 1f);
            // Buttons are 34 units high, inside the 40-unit rows.
            GameObject gameObject = gui.CreateButton(text, _panel.transform, pivot, pivot, position, width, 34f);
            Button button = gameObject != null ? gameObject.GetComponent<Button>() : null;
            if (button != null)
            {
                button.onClick.AddListener(() => click());
            }
        }
    }
}
