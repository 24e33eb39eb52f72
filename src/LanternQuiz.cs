/*
 * Runs a three-question quiz that maps answers to one of seven colours, plus a hearth-side picker
 * that sets a colour directly. Both entry points share one set of static fields and draw into a
 * single wooden panel. Each click rebuilds the panel's contents from those fields: `Begin` resets
 * the quiz state, each answer advances `_step`, and the third answer fills `_result` through
 * `Score`. `Choose` applies a colour through `LanternRing`, `Close` tears the panel down, and a
 * `Player.Update` postfix closes it on death, cancel, distance or the ring being switched off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The Lantern Ring's entrance quiz, and the way a seeker can give a <see cref="RuneHearthLook"/> another
    /// colour. Three questions; each answer adds three points to one strand and one point to another, and
    /// the highest total names the colour. Ties go to the strand the <i>last</i> question favoured.
    ///
    /// <para>Two openings. <see cref="Ask"/> is the ring's: it watches the worn ring and asks the seeker
    /// once — a ring dropped and re-worn is asked again. <see cref="Picker"/> is the hearth's button, which
    /// lists the colours directly and can restart the quiz.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class LanternQuiz
    {
        private const float Width = 620f;
        private const float RowHeight = 50f;

        /// <summary>
        /// Colour ids 0 to 6 serve as slots in the seven-entry tally and as the ids passed to
        /// `LanternRing`. The picker loops from G to I, so these values must stay contiguous.
        /// </summary>
        private const int G = 0, Y = 1, R = 2, B = 3, O = 4, V = 5, I = 6;

        /// <summary>Per question, then per answer: the strand it adds three points to and the one it
        /// adds one point to.</summary>
        private static readonly int[][][] Answers = new[]
        {
            new[]
            {
                new[] { R, G },
                new[] { I, V },
                new[] { O, B },
                new[] { G, B },
            },
            new[]
            {
                new[] { V, O },
                new[] { B, V },
                new[] { Y, O },
                new[] { O, Y },
            },
            new[]
            {
                new[] { G, O },
                new[] { R, V },
                new[] { Y, V },
                new[] { I, B },
            },
        };

        /// <summary>
        /// Non-null exactly while the dialogue is shown; `IsOpen` and `Tick` both test it.
        /// </summary>
        private static GameObject _panel;
        private static readonly List<GameObject> Buttons = new List<GameObject>();
        /// <summary>
        /// Index of the question being shown, from 0 to 2. It reaches 3 after the last answer.
        /// </summary>
        private static int _step;
        /// <summary>
        /// The answer chosen for each question, with -1 for none yet. `Begin` resets it and `Score`
        /// skips -1 entries.
        /// </summary>
        private static readonly int[] Picked = new[] { -1, -1, -1 };
        /// <summary>
        /// Colour chosen by the quiz, or -1 while questions remain. A value of 0 or more makes
        /// `Build` show the result page.
        /// </summary>
        private static int _result = -1;
        private static bool _picker;
        /// <summary>
        /// Set by `Picker` and cleared by `Ask` and `Close`. While set, `Tick` enforces the 8-unit
        /// distance and `Choose` counts the change against the rest timer.
        /// </summary>
        private static RuneHearthLook _hearth;
        private static ItemDrop.ItemData _askedFor;
        /// <summary>
        /// Both timestamps start at -100 so the 90-second and half-second windows count as already
        /// passed from the first frame.
        /// </summary>
        private static float _askedAt = -100f;
        private static float _openedAt = -100f;

        internal static bool IsOpen => _panel != null;

        /// <summary>What the quiz does with a set of picks: the highest net of "+3 for one strand, +1 for
        /// the other" over the three questions, every tie falling to the strand the last question favoured
        /// (and from there to the lowest colour).</summary>
        internal static int Score(int[] picked)
        {
            var tally = new int[7];
            for (int q = 0; q < 3; q++)
            {
                int a = picked[q];
                // Unanswered (-1) or out-of-range picks add nothing. All -1 leaves every slot at
                // 0, so the lowest colour, G, wins.
                if (a < 0 || a > 3) continue;
                tally[Answers[q][a][0]] += 3;
                tally[Answers[q][a][1]] += 1;
            }
            int best = 0;
            for (int i = 0; i < tally.Length; i++)
                best = Mathf.Max(best, tally[i]);
            // Walks the questions backwards and returns the first three-point strand that holds
            // the top score. Example picks {2,0,2} give O=4, V=4, Y=3, B=1. Question 3's Y is
            // short, question 2's V matches, so V wins over the lower-indexed O.
            for (int q = 2; q >= 0; q--)
            {
                int a = picked[q];
                if (a < 0 || a > 3) continue;
                int c = Answers[q][a][0];
                if (tally[c] == best) return c;
            }
            // Reached only when no picked three-point strand holds the top score; the lowest tied
            // colour wins.
            for (int i = 0; i < tally.Length; i++)
                if (tally[i] == best) return i;
            return G;
        }

        // ----- entry points ---------------------------------------------------------------------

        /// <summary>Asked once per spell of wearing the ring; repeated calls for the same ring within
        /// ninety seconds do nothing.</summary>
        internal static void Ask(Player player)
        {
            if (player == null || player != Player.m_localPlayer || IsOpen || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
                return;
            ItemDrop.ItemData ring = LanternRing.WornRing(player);
            // The same ring within ninety seconds of the last ask is skipped. `PutOn` clears
            // `_askedFor` on a fresh equip, so putting the ring on again asks at once.
            if (ring == _askedFor && Time.time - _askedAt < 90f) return;
            // These checks come after the repeat check but before the ask is recorded, so a busy
            // moment does not use up the ask.
            if (Ui.Busy() || KeyActions.Typing() || player.IsDead() || player.InCutscene()) return;
            _askedFor = ring;
            _askedAt = Time.time;
            // Clearing `_hearth` makes the ring's quiz result uncounted in `Choose` and turns off
            // the distance check in `Tick`.
            _hearth = null;
            _picker = false;
            Begin();
        }

        /// <summary>The hearth's button: pick a colour directly or take the quiz again.</summary>
        internal static void Picker(RuneHearthLook hearth)
        {
            // Calls `Build` directly rather than `Begin`, because `_picker` alone selects the
            // colour list whatever the quiz fields hold.
            if (Player.m_localPlayer == null || IsOpen || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            _hearth = hearth;
            _picker = true;
            Build();
        }

        // ----- the dialogue ---------------------------------------------------------------------

        private static void Begin()
        {
            _picker = false;
            _step = 0;
            _result = -1;
            for (int i = 0; i < Picked.Length; i++) Picked[i] = -1;
            Build();
        }

        private static void Close()
        {
            // Input is unblocked only when a panel actually existed, so an extra `Close` leaves
            // the input state alone.
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                Buttons.Clear();
                GUIManager.BlockInput(false);
            }
            // Callers that still need the hearth must copy it before calling `Close`, as `Choose`
            // and the oath row do.
            _hearth = null;
        }

        // ----- the ring being worn --------------------------------------------------------------

        /// <summary>Every time the local player equips the ring with equip effects triggered.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void PutOn(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __result)
        {
            // Reacts only to a successful equip of the ring by the local player with equip effects
            // on.
            if (!__result || !triggerEquipEffects || __instance != Player.m_localPlayer || !LanternRing.IsRing(item)) return;
            try
            {
                Player player = (Player)__instance;
                if (!LanternRing.On) { player.Message(MessageHud.MessageType.Center, Loc.T("lantern_ring_equip_off"), 0, null, false); return; }
                // A ring that already has a colour is left alone. Otherwise the ask memory is
                // wiped so the next `Ask` goes ahead.
                if (LanternRing.ColourOf(player) != -1) return;
                _askedFor = null;
                _askedAt = -100f;
                if (Ui.Busy()) player.Message(MessageHud.MessageType.Center, Loc.T("lantern_ring_equip_asleep"), 0, null, false);
            }
            catch (Exception e) { Plugin.Detail("Lantern Ring equip check tripped up: " + e.Message); }
        }

        // ----- and coming off -------------------------------------------------------------------

        /// <summary>A dead seeker can't read the quiz, walking away from the hearth dismisses it, and
        /// switching the ring off in the menu ends it.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Tick(Player __instance)
        {
            if (_panel == null || __instance != Player.m_localPlayer) return;
            try
            {
                // The distance applies only when opened from a hearth. More than 8 units from it
                // closes the panel.
                bool moved = _hearth != null && Vector3.Distance(__instance.transform.position, _hearth.transform.position) > 8f;
                // A cancel press within half a second of the panel opening is ignored.
                bool cancel = Time.time - _openedAt > 0.5f && ControllerUi.CancelPressed();
                if (__instance.IsDead() || cancel || moved || (_picker && _hearth == null) || !LanternRing.On) Close();
            }
            catch (Exception) { Close(); }
        }

        // ----- panels ---------------------------------------------------------------------------

        private static void Build()
        {
            // Rebuilt from scratch on every call. `Show` reuses the existing panel and swaps out
            // its children.
            var rows = new List<Row>();
            string title, body;
            if (_picker)
            {
                title = Loc.T("lantern_pick_title");
                Player p = Player.m_localPlayer;
                int ringColour = LanternRing.ColourOf(p);
                float left = LanternRing.RestLeft(p);
                // The oath row comes first when enabled. It copies `_hearth` before `Close` clears
                // it, then hands the hearth on to `RingOath.Begin`.
                if (RingOath.On)
                    rows.Add(new Row
                    {
                        Text = Loc.T("ring_oath_pick"),
                        Tone = LanternRing.Tone(ringColour),
                        Click = () => { RuneHearthLook hh = _hearth; Close(); RingOath.Begin(hh); },
                    });
                // Remaining rest is shown as whole minutes rounded up, so 125 seconds displays as
                // 3.
                body = left > 0f ? Loc.T("lantern_pick_rest", Mathf.CeilToInt(left / 60f).ToString(CultureInfo.InvariantCulture))
                     : Loc.T("lantern_pick_body", LanternRing.NameOf(ringColour));
                for (int c = G; c <= I; c++)
                {
                    // A fresh copy per pass, so each row's lambda keeps its own colour.
                    int colour = c;
                    rows.Add(new Row { Text = LanternRing.NameOf(colour) + "   " + LanternRing.ThemeOf(colour), Tone = LanternRing.Tone(colour), Click = () => Choose(colour, counted: true) });
                }
                rows.Add(new Row { Text = Loc.T("lantern_pick_again"), Click = () =>
                {
                    // Retaking the quiz is refused while the rest timer runs, with the same
                    // minutes message.
                    if (LanternRing.RestLeft(Player.m_localPlayer) > 0f)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T("lantern_pick_rest", Mathf.CeilToInt(LanternRing.RestLeft(Player.m_localPlayer) / 60f).ToString(CultureInfo.InvariantCulture)), 0, null, false);
                        return;
                    }
                    // Keeps the hearth across `Begin`, so the retaken quiz's result counts as a
                    // hearth change and the distance check stays on.
                    RuneHearthLook h = _hearth;
                    Begin();
                    _hearth = h;
                }});
            }
            else if (_result >= 0)
            {
                title = Loc.T("lantern_quiz_title");
                // The lore key is built from the colour's name in lower case.
                body = Loc.T("lantern_quiz_result", LanternRing.NameOf(_result), LanternRing.ThemeOf(_result)) + "\n\n" + Loc.T("lantern_lore_" + LanternRing.Names[_result].ToLowerInvariant());
                int result = _result;
                // The result counts against the rest timer only when the quiz was reached from a
                // hearth.
                rows.Add(new Row { Text = Loc.T("lantern_quiz_take"), Tone = LanternRing.Tone(result), Click = () => Choose(result, counted: _hearth != null) });
            }
            else
            {
                title = Loc.T("lantern_quiz_title");
                body = Loc.T("lantern_quiz_q" + (_step + 1).ToString(CultureInfo.InvariantCulture));
                for (int answer = 0; answer < 4; answer++)
                {
                    int pick = answer;
                    // Answer labels use keys such as `lantern_quiz_q2_c`: the one-based question
                    // number, then a letter from a to d.
                    rows.Add(new Row { Text = Loc.T("lantern_quiz_q" + (_step + 1).ToString(CultureInfo.InvariantCulture) + "_" + "abcd"[answer]), Click = () =>
                    {
                        // Records the answer and steps forward. After the third, `_result` is set,
                        // so the rebuild shows the result page.
                        Picked[_step] = pick;
                        _step++;
                        if (_step >= Picked.Length) _result = Score(Picked);
                        Build();
                    }});
                }
            }
            // Every page ends with a close row.
            rows.Add(new Row { Text = Loc.T("lantern_quiz_close"), Click = Close });
            Show(title, body, rows);
        }

        private static void Choose(int colour, bool counted)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Close(); return; }
            int current = LanternRing.ColourOf(player);
            // A counted switch to a different colour is refused while rest time remains. The panel
            // stays open so another row can be chosen.
            if (counted && current != -1 && current != colour && LanternRing.RestLeft(player) > 0f)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_pick_rest", Mathf.CeilToInt(LanternRing.RestLeft(player) / 60f).ToString(CultureInfo.InvariantCulture)), 0, null, false);
                return;
            }
            RuneHearthLook hearth = _hearth;
            Close();
            // Choosing the colour already held only shows a message and leaves the ring untouched.
            // The hearth is retoned in either case.
            if (current == colour)
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_pick_same", LanternRing.NameOf(colour)), 0, null, false);
            else LanternRing.SetColour(player, colour, counted);
            if (hearth != null) hearth.Retone(colour);
        }

        private static void Show(string title, string body, List<Row> rows)
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null) return;
            // Panel height is 240 plus 50 per row. A question page has five rows, giving 490; the
            // picker with the oath row has ten, giving 740.
            float bodyH = 120f;
            float height = 120f + bodyH + RowHeight * rows.Count;

            if (_panel == null)
            {
                var half = new Vector2(0.5f, 0.5f);
                // Created once per opening. Input blocking and the cancel grace period start here,
                // not on rebuilds.
                _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, half, half, Vector2.zero, Width, height, false);
                _panel.name = "CysaRaLanternQuiz";
                PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, height), 0.3f);
                PanelScale.KeepOnScreen((RectTransform)_panel.transform);
                GUIManager.BlockInput(true);
                _openedAt = Time.time;
            }
            else // children die, the wood stays
            {
                // Unity's `Destroy` takes effect at the end of the frame, so the old children
                // linger until then. `Buttons` is cleared below so it lists only the new ones.
                for (int i = _panel.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
                ((RectTransform)_panel.transform).sizeDelta = new Vector2(Width, height);
            }
            Buttons.Clear();

            Text titleText = gui.CreateText(title, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), gui.NorseBold, 30, gui.ValheimOrange, true, Color.black, Width - 40f, 44f, false).GetComponent<Text>();
            if (titleText != null) titleText.alignment = TextAnchor.MiddleCenter;
            // The body is a fixed 120-unit box starting 75 below the top. Long text shrinks down
            // to size 11, and anything beyond that is cut off.
            Text bodyText = gui.CreateText(body, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -75f - bodyH * 0.5f), gui.AveriaSerifBold, 18, gui.ValheimBeige, true, Color.black, Width - 60f, bodyH, false).GetComponent<Text>();
            if (bodyText != null)
            {
                bodyText.alignment = TextAnchor.MiddleCenter;
                bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
                bodyText.verticalOverflow = VerticalWrapMode.Truncate;
                bodyText.resizeTextForBestFit = true;
                bodyText.resizeTextMinSize = 11;
                bodyText.resizeTextMaxSize = 18;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                // Rows start 100 below the body box, 50 apart, each 44 tall.
                GameObject button = gui.CreateButton(row.Text, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -100f - bodyH - RowHeight * i), Width - 60f, RowHeight - 6f);
                button.name = "mp_lantern_" + i;
                Text label = button.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.horizontalOverflow = HorizontalWrapMode.Wrap;
                    label.resizeTextForBestFit = true;
                    label.resizeTextMinSize = 10;
                    label.resizeTextMaxSize = Mathf.Max(10, label.fontSize);
                }
                // Copies the handler into a local for the listener. If a handler throws, the error
                // is logged and the panel closed rather than left half-built.
                Action click = row.Click;
                button.GetComponent<Button>()?.onClick.AddListener(() =>
                {
                    try { click(); }
                    catch (Exception e) { Plugin.Detail("A Lantern Ring button tripped up: " + e.Message); Close(); }
                });
                // Toned rows take the colour blended a quarter of the way toward white; rows
                // without a tone keep the default label colour.
                if (row.Tone != null && label != null) label.color = Color.Lerp((Color)row.Tone, Color.white, 0.25f);
                Buttons.Add(button);
            }
            // Selecting the first button gives keyboard and controller navigation a starting
            // point.
            if (Buttons.Count > 0 && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(Buttons[0]);
            ControllerUi.Focus(_panel);
        }

        /// <summary>
        /// One button row: its label, its click handler, and an optional tint.
        /// </summary>
        private sealed class Row
        {
            public string Text;
            public Action Click;
            public Color? Tone;
        }
    }
}
