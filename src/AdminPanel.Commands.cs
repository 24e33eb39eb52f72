/*
 * Builds and runs the admin panel's navigation and its command page. PaintNav redraws the rail
 * highlight and the row of leaf buttons for the open tab, and keeps arrays that FocusTarget later
 * pairs by index. StepTab cycles pages for a controller. The command page pairs a text box with a
 * usage label, a suggestion row, a search list and fixed button groups. Every edit stores the text
 * in _commandLine, redraws suggestions at once and defers the search list through Later. Segment
 * cuts the line at its last ';' so suggestions and search only see the final command. TurnOn
 * applies a setting on the server directly, or sends it to the server from a client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        /// <summary>
        /// Redraws the rail and the leaf row for the current _tab. Rail buttons are matched to
        /// NavOrder by index, so both must list the entries in the same order. _leafButtons and
        /// _leafTabs are rebuilt together so that index i in each refers to the same leaf.
        /// </summary>
        private static void PaintNav()
        {
            // Only used at the end, to pick which hint goes on the right of the leaf row.
            bool admin = PanelAdmin();

            Nav parent = NavOf(_tab);
            if (_navButtons != null)
            {
                for (int i = 0; i < _navButtons.Length; i++)
                {
                    // Highlights the rail entry that owns the open tab.
                    SetActive(_navButtons[i], NavOrder[i] == parent);

                    // A rail entry with nothing under it is not an entry, so it drops out.
                    _navButtons[i].gameObject.SetActive(LeavesOf(NavOrder[i]).Count > 0);
                }
            }

            // With no leaf row the rail state above is still applied, but nothing else is drawn.
            if (_leafRow == null) return;
            Clear(_leafRow);

            List<Tab> leaves = LeavesOf(parent);
            _leafButtons = new Button[leaves.Count];
            _leafTabs = leaves.ToArray();
            for (int i = 0; i < leaves.Count; i++)
            {
                Tab leaf = leaves[i];
                // The leaf is copied inside the loop body so each button's lambda opens its own
                // tab rather than one shared loop value.
                Button leafButton = MakeButton(_leafRow, TabName(leaf), leaf == _tab, () => Open(leaf), true);
                Sized(leafButton, 168f, 30f, 0f);

                Squeeze(leafButton, 88f);
                _leafButtons[i] = leafButton;
            }
            // The spacer sits between the leaf buttons and the right-aligned hint.
            Spacer(_leafRow);

            // The controller hint wins over the public hint; an admin without a controller gets no
            // hint at all.
            if (ControllerUi.Active())
            {
                Text hint = Label(_leafRow, Loc.T("panel_pad_hint"), 13, Muted, TextAnchor.MiddleRight, false);
                Sized(hint, 320f, -1f, 0f);
                Squeeze(hint, 0f);
            }
            else if (!admin)
            {
                Text hint = Label(_leafRow, Loc.T("panel_nav_public_hint"), 13, Muted, TextAnchor.MiddleRight, false);
                Sized(hint, 320f, -1f, 0f);
                Squeeze(hint, 0f);
            }
        }

        // The button that names the open page, for the controller to point at.
        private static GameObject FocusTarget()
        {
            // Prefers the leaf button of the open tab; the loop stops at the shorter array, so
            // mismatched lengths cannot index past either.
            if (_leafButtons != null && _leafTabs != null)
            {
                for (int i = 0; i < _leafButtons.Length && i < _leafTabs.Length; i++)
                {
                    if (_leafTabs[i] == _tab) return _leafButtons[i].gameObject;
                }
            }

            // Falls back to the rail entry of the tab's parent, but only while that entry is
            // shown; returns null when neither is found.
            if (_navButtons != null)
            {
                Nav parent = NavOf(_tab);
                for (int i = 0; i < _navButtons.Length; i++)
                {
                    if (NavOrder[i] == parent && _navButtons[i].gameObject.activeSelf) return _navButtons[i].gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves through the reachable tabs with wrap-around. With 5 tabs at index 4 and step 1,
        /// (4+1)%5 gives 0; at index 0 with step -1, C#'s % gives -1, which becomes 4 below. A
        /// current tab missing from the list always lands on the first tab, whatever the step.
        /// </summary>
        private static void StepTab(int step)
        {
            List<Tab> visible = ReachableTabs();
            if (visible.Count == 0) return;

            int at = visible.IndexOf(_tab);
            int next = (at < 0 ? 0 : at + step) % visible.Count;
            if (next < 0) next += visible.Count;
            Open(visible[next]);
        }

        /// <summary>
        /// Collects shortcut buttons in order, then lays them out four to a row. Entries that open
        /// another window close the panel first and then hand over to that window.
        /// </summary>
        private static void HomeLinks(Transform parent)
        {
            var links = new List<KeyValuePair<string, UnityAction>>();
            links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Leaderboard), () => Open(Tab.Leaderboard)));

            if (Factions.On)
                links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Factions), () => Open(Tab.Factions)));

            if (CysaRa.Content.Groups.Any)
                links.Add(new KeyValuePair<string, UnityAction>(CysaRa.Content.Groups.RadialLabel(), () =>
                {
                    Close();
                    CysaRa.Content.Groups.FromRadial();
                }));

            if (UpgradeTree.On)
                links.Add(new KeyValuePair<string, UnityAction>(UpgradeTree.RadialLabel(), () =>
                {
                    Close();
                    UpgradeTree.FromRadial();
                }));

            if (CharacterImport.On)
                links.Add(new KeyValuePair<string, UnityAction>(Loc.T("importer_title"), () =>
                {
                    Close();
                    CharacterImportPanel.Open();
                }));

            if (Excavation.Allowed)
                links.Add(new KeyValuePair<string, UnityAction>(Loc.T("feata_excavation"), () =>
                {
                    Close();
                    Excavation.OpenFromRadial();
                }));

            // The admin-only shortcuts are added last, so they fill the end of the grid.
            if (PanelAdmin())
            {
                links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Settings), () => Open(Tab.Settings)));
                links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Players), () => Open(Tab.Players)));
                links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Commands), () => Open(Tab.Commands)));
            }

            SubHeader(parent, Loc.T("panel_home_jump"));
            // Seven links give one full row and a second row of three buttons plus one spacer;
            // short rows are padded so every row holds four cells.
            for (int i = 0; i < links.Count; i += 4)
            {
                RectTransform row = Row(parent, 38f);
                for (int c = 0; c < 4; c++)
                {
                    if (i + c >= links.Count)
                    {
                        Spacer(row);
                        continue;
                    }

                    KeyValuePair<string, UnityAction> link = links[i + c];
                    Sized(MakeButton(row, link.Key, false, link.Value, false), 0f, 36f, 1f);
                }
            }
        }

        // True on the server itself, or for an allowed client that is connected to one.
        internal static bool CanChangeServer()
        {
            // Without a network instance there is no server to change.
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return true;
            return Allowed() && ZNet.instance.GetServerPeer() != null;
        }

        internal static void TurnOn(string section, string key, string value)
        {
            // On a client this check also ensures the server peer used below is not null.
            if (!CanChangeServer()) return;

            if (ZNet.instance.IsServer())
            {
                // On the server the change is applied in place and its result message is shown.
                Say(SetHere(section, key, value));
                return;
            }

            // The fields are written in a fixed order (OursWord, section, key, value), and the
            // receiving handler must read them in that same order. A null value is sent as an
            // empty string.
            var pkg = new ZPackage();
            pkg.Write(OursWord);
            pkg.Write(section);
            pkg.Write(key);
            pkg.Write(value ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, SetRpc, pkg);
        }

        /// <summary>
        /// Lists other detected mods as cards. Check runs first so All reflects the current state,
        /// and nothing is drawn when the list is empty. Each card shows the mod name, with its
        /// parts in smaller, muted text.
        /// </summary>
        private static void OverlapCards()
        {
            CysaRa.OtherMods.Check();
            IReadOnlyList<CysaRa.OtherMods.Found> found = CysaRa.OtherMods.All;
            if (found.Count == 0) return;

            Header(_content, Loc.T("compat_panel_header"));
            Note(_content, Loc.T("compat_panel_note"));
            foreach (CysaRa.OtherMods.Found other in found)
            {
                LabelCell(CardRow(_content, 62f),
                    other.Mod + "\n<size=13><color=#a99bb0>" + CysaRa.OtherMods.Parts(other) + "</color></size>");
            }
        }

        // The body face for the open panel, for anything drawn into it rather than built on
        // top of it.
        internal static Font PanelFont { get { return BodyFont; } }

        // Straight to the console line, on the page that holds it, with focus in the box so
        // the next key goes into the command instead of the game. A player who may not open
        // the panel does not get the panel from a binding either.
        internal static void OpenPalette()
        {
            // Needs a local player and a graphical client; otherwise the call does nothing.
            if (Player.m_localPlayer == null || GUIManager.IsHeadless()) return;
            if (!PanelAdmin())
            {
                Say(NotAdminText());
                return;
            }

            // The flag is set before Open, and BuildCommands reads and clears it once the page
            // exists.
            _paletteFocus = true;
            Open(Tab.Commands);
        }

        /// <summary>
        /// Refreshes the search list after a command was run elsewhere. This only happens while the
        /// commands page is open and the line is blank, and the refresh is deferred through Later.
        /// </summary>
        internal static void CommandSaid()
        {
            if (_panel != null && _tab == Tab.Commands && _commandFound != null && (_commandLine ?? "").Trim().Length == 0)
            {
                Later(FillFound);
            }
        }

        /// <summary>
        /// Drops the command page's widget references. Suggest, FillFound, UseLine, Refocus and
        /// FillCommandList check these for null and return early.
        /// </summary>
        private static void ForgetPalette()
        {
            _commandField = null;
            _suggestRow = null;
            _usageText = null;
            _commandHead = null;
            _commandFound = null;
            _commandRest = null;
        }

        /// <summary>
        /// A vertical group whose children take the full width but keep their own height, spaced 6
        /// apart.
        /// </summary>
        private static RectTransform Stack(Transform parent)
        {
            RectTransform rect = NewRect("Stack", parent);
            var group = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return rect;
        }

        /// <summary>
        /// Builds the commands page from top to bottom: id cards, the input line with its buttons,
        /// the usage label, the suggestion row, the search list and the fixed groups. _content is
        /// replaced by a fresh scroll area, so earlier references to it no longer point at this
        /// page.
        /// </summary>
        private static void BuildCommands()
        {
            _content = FullScroll();

            _commandHead = Stack(_content);

            RectTransform line = Row(_content, 40f);
            // Starts from the saved _commandLine, so text typed before a rebuild is kept.
            _commandField = CreateInputField(line, Loc.T("admin_palette_hint"), InputField.ContentType.Standard, _commandLine, null);
            _commandField.gameObject.AddComponent<CaretEnd>();
            Sized(_commandField, 0f, 38f, 1f);

            Squeeze(_commandField, 160f);

            // On each edit the text is saved first, because Suggest and FillFound both read
            // _commandLine rather than the field.
            _commandField.onValueChanged.AddListener(delegate(string value)
            {
                _commandLine = value ?? "";
                Suggest();
                Later(FillFound);
            });
            // onEndEdit also fires when focus simply leaves the box, so the line only runs if
            // Return or keypad Enter is held.
            _commandField.onEndEdit.AddListener(delegate(string _)
            {
                if (Keys.Held(KeyCode.Return) || Keys.Held(KeyCode.KeypadEnter)) RunLine();
            });

            FixedButton(line, Loc.T("admin_run"), 90f, false, RunLine);
            // The key-binding button exists only with local dev tools on.
            if (AdminTools.LocalDevOn)
                FixedButton(line, Loc.T("admin_key"), 80f, false, BindTyped);

            _usageText = Label(_content, "", 14, Muted, TextAnchor.UpperLeft, false);
            _suggestRow = Row(_content, 30f);

            _commandFound = Stack(_content);
            _commandRest = Stack(_content);

            // Suggestions are drawn once from the restored line, before any edit happens.
            Suggest();
            FillCommandList();

            // Focus asked for before the page existed waits until the page does.
            if (_paletteFocus)
            {
                _paletteFocus = false;
                _focusWanted = _commandField.gameObject;
            }
        }

        private static void RunLine()
        {
            // An empty line, or a player who is not allowed, leaves the line untouched and runs
            // nothing.
            string line = (_commandLine ?? "").Trim();
            if (line.Length == 0) return;
            if (!Allowed()) return;

            // The line is cleared before running. SetTextWithoutNotify stops onValueChanged from
            // firing, so the listener does not redraw suggestions in the middle of the run.
            _commandLine = "";
            if (_commandField != null) _commandField.SetTextWithoutNotify("");

            // A line whose first word is DevWord goes through RunDeliberate; any other line runs
            // directly.
            if (FirstWord(line) == DevWord)
                RunDeliberate(() => AdminTools.Execute(line, AdminTools.Source.Panel));
            else
                AdminTools.Execute(line, AdminTools.Source.Panel);

            // Suggestions are redrawn for the now empty line, and the whole list is rebuilt a
            // frame later.
            Suggest();
            Later(FillCommandList);
        }

        private static void BindTyped()
        {
            // Binding needs a non-empty line; a blank one only shows a message.
            string line = (_commandLine ?? "").Trim();
            if (line.Length == 0)
            {
                Say(Loc.T("admin_key_needs_line"));
                return;
            }

            BindLine(line);
        }

        /// <summary>
        /// Setting text, unlike SetTextWithoutNotify, raises onValueChanged, so _commandLine and
        /// the suggestions follow. A vertical position of 1 scrolls to the top, where the box is.
        /// </summary>
        private static void UseLine(string text)
        {
            if (_commandField == null) return;
            _commandField.text = text;

            if (_scroller != null) _scroller.verticalNormalizedPosition = 1f;
            // The search list and focus wait for Later, so they run after the click that called
            // this one is finished.
            Later(delegate()
            {
                FillFound();
                Refocus();
            });
        }

        private static void Refocus()
        {
            if (_commandField == null) return;

            // The clicked entry still owns the selection until the next frame, so the box
            // asserts the caret once.
            var caret = _commandField.GetComponent<CaretEnd>();
            if (caret != null) caret.Pending = true;
            _commandField.ActivateInputField();
        }

        // Which word of the last command on the line is being typed, and what part of it the
        // text has. Anything up to the last ';' is handed back as it stands.
        private static string Segment(out List<string> words, out int index, out string partial)
        {
            // Example: "time 12; tp Pla" splits at the ';', giving the lead "time 12;" and the
            // final part " tp Pla".
            string line = _commandLine ?? "";
            int split = line.LastIndexOf(';');
            string lead = split >= 0 ? line.Substring(0, split + 1) : "";
            string final = split >= 0 ? line.Substring(split + 1) : line;

            words = AdminTools.Words(final);
            // If the final part is empty or ends in whitespace, a new word is starting: index is
            // the word count and partial is empty. If "tp " gives one word, index is 1. Otherwise
            // the last word is still being typed: if "tp Pla" gives two words, index is 1 and
            // partial is "Pla".
            if (final.Length == 0 || char.IsWhiteSpace(final[final.Length - 1]))
            {
                index = words.Count;
                partial = "";
            }
            else
            {
                index = words.Count - 1;
                partial = words[words.Count - 1];
            }
            return lead;
        }

        /// <summary>
        /// Fills the usage label and up to eight suggestion buttons for the word being typed. While
        /// the first word is typed (index 0) it offers nothing and shows the general help. The verb
        /// is looked up in a fixed order: built verb, alias, OursWord, then a plugin console
        /// command.
        /// </summary>
        private static void Suggest()
        {
            if (_suggestRow == null) return;
            Clear(_suggestRow);

            List<string> words;
            int index;
            string partial;

            string lead = Segment(out words, out index, out partial);

            List<string> options = new List<string>();
            string usage = Loc.T("admin_palette_help");
            // Both the usage label and the suggestion row stay hidden while the line is blank.
            bool named = (_commandLine ?? "").Trim().Length > 0;

            if (index > 0)
            {
                string verb = words[0].ToLowerInvariant();
                AdminTools.Verb built = AdminTools.Find(verb);
                string alias = AdminTools.AliasOf(verb);

                if (built != null)
                {
                    usage = AdminTools.Usage(built);
                    if (built.Args.Length > 0)
                    {
                        // The argument kind is clamped to the last one. With two arguments and
                        // index 4, Min(3, 1) picks Args[1]; tp switches to places from its third
                        // word on.
                        AdminTools.Arg step = built.Args[Mathf.Min(index - 1, built.Args.Length - 1)];
                        if (verb == "tp" && index >= 3)
                            step = AdminTools.Arg.Place;

                        // typed is the word before the one being typed, not partial; at index 1 it
                        // is empty.
                        string typed = index >= 2 ? words[index - 1] : "";

                        // Past the last argument nothing is offered, unless the kind is a place.
                        // With one argument and index 2, 1 < 1 fails, so there are no options.
                        if (index - 1 < built.Args.Length || step == AdminTools.Arg.Place)
                            options = AdminTools.Candidates(step, typed).ToList();
                    }
                }
                else if (alias != null)
                {
                    usage = Loc.T("admin_alias_is", verb, alias);
                }
                else if (verb == OursWord)
                {
                    usage = OursUsage(words);
                    options = OursOptions(words, index).ToList();
                }
                else
                {
                    // A plugin's own verb offers the same list Tab offers in the console.
                    Terminal.ConsoleCommand built2 = null;
                    bool builtIn = AdminTools.Commands != null && AdminTools.Commands.TryGetValue(verb, out built2) && built2 != null;

                    if (builtIn)
                    {
                        usage = verb + "   " + built2.Description;

                        // Second word only.
                        if (index == 1)
                        {
                            // A plugin's tab list that throws or returns null gives an empty list
                            // instead of breaking the panel.
                            try { options = built2.GetTabOptions() ?? new List<string>(); }
                            catch (Exception) { options = new List<string>(); }
                        }
                    }
                }
            }

            if (_usageText != null)
            {
                _usageText.text = usage;
                _usageText.gameObject.SetActive(named);
            }
            _suggestRow.gameObject.SetActive(named && options.Count > 0);

            foreach (string shown in Rank(options, partial).Take(8))
            {
                string chosen = shown;

                // Lead and kept words are captured per button, so each click rebuilds the line
                // from the state that drew it.
                string beginning = lead;
                List<string> kept = words.Take(index).ToList();
                Button choice = MakeButton(_suggestRow, shown, false, delegate()
                {
                    // Example: lead "time 12;", kept ["tp"] and chosen "Home" give "time 12; tp "
                    // plus the quoted choice and a trailing space. The space means the next
                    // Segment starts a new word.
                    UseLine((beginning.Length > 0 && !beginning.EndsWith(" ", StringComparison.Ordinal) ? beginning + " " : beginning)
                        + (kept.Count > 0 ? AdminTools.Join(kept) + " " : "") + AdminTools.Quote(chosen) + " ");
                }, true);
                // The width is 8 per character plus 30, clamped to 60..240. "Home" gives 62, a
                // two-letter word is raised to 60, and a 30-letter one is capped at 240.
                Sized(choice, Mathf.Clamp(shown.Length * 8f + 30f, 60f, 240f), 30f, 0f);
                Squeeze(choice, 40f);
            }
        }

        /// <summary>
        /// Drops empty entries and duplicates. An empty needle keeps the original order. Otherwise
        /// prefix matches come first and then substring matches, each case-insensitive and ordered
        /// by length (OrderBy is stable, so ties keep their order). An exact match is removed
        /// because choosing it would add nothing. For "he" over [sethealth, heal, he], the result
        /// is heal, then sethealth.
        /// </summary>
        private static IEnumerable<string> Rank(IEnumerable<string> options, string partial)
        {
            string needle = (partial ?? "").Trim();
            var all = options.Where(o => !string.IsNullOrEmpty(o)).Distinct().ToList();
            if (needle.Length == 0) return all;

            var starts = all.Where(o => o.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
                .OrderBy(o => o.Length);
            var contains = all.Where(o => !o.StartsWith(needle, StringComparison.OrdinalIgnoreCase)
                && o.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(o => o.Length);

            return starts.Concat(contains).Where(o => !string.Equals(o, needle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An empty needle matches everything. Null texts are skipped, and any text containing the
        /// needle, ignoring case, counts as a hit.
        /// </summary>
        private static bool Hit(string needle, params string[] texts)
        {
            if (needle.Length == 0) return true;
            foreach (string text in texts)
                if (text != null && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void FillCommandList()
        {
            // Runs only while the commands page and both stacks exist, so a deferred call after
            // leaving the page does nothing.
            if (_content == null || _tab != Tab.Commands || _commandHead == null || _commandRest == null) return;

            Clear(_commandHead);
            IdCards(_commandHead);
            FillFound();

            Clear(_commandRest);
            ClassicGroups(_commandRest);
            AliasSection(_commandRest);
        }

        /// <summary>
        /// Searches only while the first word is being typed; any later word, or an empty first
        /// word, hides the list.
        /// </summary>
        private static void FillFound()
        {
            if (_commandFound == null || _tab != Tab.Commands) return;
            Clear(_commandFound);

            List<string> toks;
            int idx;
            string part;
            Segment(out toks, out idx, out part);
            string needle = idx == 0 ? (part ?? "").Trim() : "";

            if (needle.Length == 0)
            {
                _commandFound.gameObject.SetActive(false);
                return;
            }

            // Built commands first, then aliases, the shelf buttons and the other plugins'
            // commands.
            var matched = new List<KeyValuePair<string, string>>();

            foreach (AdminTools.Verb built in AdminTools.Verbs.Where(v => Hit(needle, v.Name, v.About)))
                matched.Add(new KeyValuePair<string, string>(built.Name, built.About));

            foreach (KeyValuePair<string, string> pair in AdminTools.AllAliases.Where(p => Hit(needle, p.Key, p.Value)))
                matched.Add(new KeyValuePair<string, string>(pair.Key, pair.Value));

            // Remote admins never see the DevWord shelf entry here, which matches the filter in
            // ClassicGroups.
            bool remote = RemoteAdmin();

            foreach (KeyValuePair<string, Command[]> group in Groups)
                foreach (Command shelf in group.Value
                    .Where(c => (!remote || c.Text != DevWord) && Hit(needle, Loc.T(c.Label), c.Text)))
                {
                    matched.Add(new KeyValuePair<string, string>(shelf.Text, Loc.T(shelf.Label)));
                }

            // Plugin commands are left out when secret or when a built verb has the same name, and
            // are sorted by name. The built verbs, aliases and shelf entries keep their own order.
            if (AdminTools.Commands != null)
                foreach (Terminal.ConsoleCommand plugin in AdminTools.Commands.Values
                    .Where(c => c != null && !c.IsSecret && AdminTools.Find(c.Command) == null
                        && Hit(needle, c.Command, c.Description))
                    .OrderBy(c => c.Command, StringComparer.OrdinalIgnoreCase))
                    matched.Add(new KeyValuePair<string, string>(plugin.Command, plugin.Description));

            // With no matches the list still becomes visible, showing only the note.
            if (matched.Count == 0)
                Note(_commandFound, Loc.T("admin_found_none", needle));

            // Only the first FoundShown entries are drawn, in the order in which they were added.
            foreach (KeyValuePair<string, string> hit in matched.Take(FoundShown))
            {
                string name = hit.Key;
                RectTransform pick = Row(_commandFound, 32f);
                // Clicking fills the name plus a space, so Segment moves on to the first argument.
                Button choice = MakeButton(pick, name + "   <color=#a99bb0>" + NoTags(hit.Value) + "</color>",
                    false, () => UseLine(name + " "), false);

                Sized(choice, 0f, 30f, 1);
                Look look = choice.GetComponent<Look>();
                if (look != null && look.Label != null)
                {
                    look.Label.alignment = TextAnchor.MiddleLeft;
                    look.Label.resizeTextMaxSize = 14;
                }
            }
            _commandFound.gameObject.SetActive(true);
        }

        /// <summary>
        /// True for a known verb that takes no arguments, or for heal, kill, where or alias when
        /// Find knows them; an unknown name is false.
        /// </summary>
        private static bool Bare(string name)
        {
            AdminTools.Verb verb = AdminTools.Find(name);
            return verb != null && (verb.Args.Length == 0
                || name == "heal" || name == "kill" || name == "where" || name == "alias");
        }

        // A name pasted in from outside could read as a tag to the label parser rather than as
        // something typed, so one stands between the characters that would give it away.
        private static string NoTags(string text)
        {
            // A zero-width space after each '<' keeps text like "<b>" from parsing as rich-text
            // markup. Newlines become spaces so the label stays on one line.
            return (text ?? "").Replace("<", "<\u200B").Replace('\n', ' ');
        }

        // The player's id as a card with a copy button beside it, and a card for the feeds.
        private static void IdCards(RectTransform parent)
        {
            // The card is taller when the lock is set, to fit the second, muted line. Copy does
            // nothing while the id is empty.
            string self = AdminLock.LocalIdText();
            bool locked = AdminLock.IsSet;

            RectTransform card = CardRow(parent, locked ? 60f : 46f);
            LabelCell(card, Loc.T("panel_steam_id", string.IsNullOrEmpty(self) ? Loc.T("panel_steam_id_unknown") : self) +
                (locked ? "\n<size=13><color=#a99bb0>" + Loc.T("panel_locked_note") + "</color></size>" : ""));
            FixedButton(card, Loc.T("panel_copy"), 90f, false, delegate()
            {
                if (string.IsNullOrEmpty(self)) return;
                GUIUtility.systemCopyBuffer = self;
                Say(Loc.T("panel_copied", self));
            });

            LabelCell(CardRow(parent, 46f), Loc.T("panel_feeds",
                Loc.T(Plugin.ServerLeaderboard != null && Plugin.ServerLeaderboard.Value ? "panel_on_lower" : "panel_off_lower"),
                DiscordText()));
        }

        // Three columns, or two on a narrow panel.
        private static int Across { get { return Narrow ? 2 : 3; } }

        /// <summary>
        /// Draws each group as a header plus a grid of buttons. The buttons are first collected as
        /// builders, because the rows they go into can only be made once the total count is known.
        /// With 7 buttons in 3 columns, the rows hold 3, 3 and then 1 plus two spacers.
        /// </summary>
        private static void ClassicGroups(RectTransform parent)
        {
            bool remote = RemoteAdmin();

            foreach (KeyValuePair<string, Command[]> group in Groups)
            {
                Header(parent, Loc.T(group.Key));

                var buttons = new List<Action<Transform>>();
                // Remote admins lose the DevWord button, as in FillFound.
                foreach (Command command in group.Value.Where(c => !remote || c.Text != DevWord))
                {
                    Command shown = command;
                    buttons.Add(row => CommandButton(row, shown));
                }

                string[] verbs;
                // Extra verb and typed buttons appear only with local dev tools on, and only in
                // the groups named here.
                if (AdminTools.LocalDevOn && GroupVerbs.TryGetValue(group.Key, out verbs))
                    foreach (string name in verbs)
                    {
                        string beside = name;
                        buttons.Add(row => VerbButton(row, beside));
                    }

                // The CysaRa block is the other sort of group: not a list of console
                // commands at all, so its buttons fill the line rather than sending anything.
                if (AdminTools.LocalDevOn && group.Key == "panel_group_cysara")
                    foreach (Command ours in OursTyped)
                    {
                        Command beside = ours;
                        buttons.Add(row => TypedButton(row, beside));
                    }

                if (AdminTools.LocalDevOn && group.Key == "panel_group_worldtools")
                    foreach (Command tool in WorldToolsTyped)
                    {
                        Command beside = tool;
                        buttons.Add(row => TypedButton(row, beside));
                    }

                int columns = Across;
                for (int at = 0; at < buttons.Count; at += columns)
                {
                    RectTransform row = Row(parent, 40f);
                    for (int col = 0; col < columns; col++)
                    {
                        if (at + col < buttons.Count) buttons[at + col](row);
                        else Spacer(row);
                    }
                }

                // Some groups get extra rows below their grid: map rows after cheats, weather and
                // siege rows after time, and a water button after the CysaRa group.
                if (group.Key == "panel_group_cheats") MapRows(parent);

                if (group.Key == "panel_group_time")
                {
                    WeatherRow(parent);
                    SiegeRows(parent);
                }

                if (group.Key == "panel_group_cysara")
                    Sized(MakeButton(Row(parent, 40f), Loc.T("newest_water_clear_button", 50), false,
                        delegate()
                        {
                            // Permission is checked again at click time, not just when the button
                            // was drawn.
                            if (Allowed()) FlowingWater.AskClear();
                        }, false), 0f, 38f, 1f);
            }
        }

        // Fills the console line with the verb; kill and where are run as they are.
        private static void VerbButton(Transform row, string name)
        {
            // The label text comes from the key "admin_btn_" plus the verb name.
            Sized(MakeButton(row, Loc.T("admin_btn_" + name), false, delegate()
            {
                if (name == "kill" || name == "where") { Run(name); return; }
                UseLine(name + " ");
            }, false), 0f, 38f, 1f);
        }

        // A button whose text is filled into the line rather than sent.
        private static void TypedButton(Transform row, Command command)
        {
            string line = command.Text;
            Sized(MakeButton(row, Loc.T(command.Label), false, () => UseLine(line), false), 0f, 38f, 1f);
        }

        /// <summary>
        /// Passes every word after the first to Diagnostics.Answer. If that throws, the error is
        /// logged and shown, and nothing is recorded.
        /// </summary>
        private static void RunOurs(string text)
        {
            List<string> said;
            try { said = Diagnostics.Answer(AdminTools.Words(text).Skip(1).ToArray()); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Admin command " + text + " failed: " + e);
                Say(Loc.T("admin_cmd_failed", OursWord, e.Message));
                return;
            }

            // The first answer line is shown, or a "ran" message if there was none. More than one
            // line wraps it in the console pointer message, and only that shown line is recorded.
            string line = said.Count > 0 ? said[0] : Loc.T("panel_ran", text);
            Say(said.Count > 1 ? Loc.T("panel_mp_console", line) : line);
            AdminTools.Record(text, line);
        }
    }
}
