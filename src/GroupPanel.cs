/*
 * Builds one controller-navigable window over two social systems, guilds and parties, and shows
 * one of them at a time through a tab that falls back to whichever side is switched on. Each
 * redraw destroys every child of the wood panel and rebuilds titles, buttons and scrollable
 * rosters from the static state in Guilds and Parties. It also records the view versions and
 * invite flags it drew from, and Tick compares them with the live values to trigger the next
 * redraw. Buttons and rows get "mp_"-prefixed names so D-pad focus can be found again by name
 * after a rebuild. Text prompts close the panel and hand input to one shared Receiver, and the
 * panel reopens on the same tab once the prompt is answered or gone.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// One window for everything social: group up, see who is about, decide who goes with you.
    /// It woke up as the guild screen and grew the party side when a party turned into more
    /// than one person, because two windows about the same people was one too many. G.2.8.
    /// </summary>
    internal static class GroupPanel
    {
        /// <summary>
        /// Which half of the window is drawn; any requested value passes through Allowed before
        /// use, so a tab for a disabled side is swapped for the other.
        /// </summary>
        internal enum Tab { Party, Guild }

        /// <summary>
        /// Design size of the panel; PanelScale is given this size and may scale it to the game's
        /// window setting.
        /// </summary>
        private const float Width = 1040f;
        /// <summary>
        /// Also reused as the width of the invite text block on both tabs.
        /// </summary>
        private const float Tall = 700f;

        /// <summary>
        /// Null means closed: IsOpen, Tick, Refresh and Close all test this before touching the
        /// window.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Survives Close, so a reopen after a text prompt returns to the same side.
        /// </summary>
        private static Tab _tab;
        /// <summary>
        /// Set by Ask once the panel has been closed for a prompt; Tick reopens the panel when the
        /// prompt is no longer visible.
        /// </summary>
        private static bool _waiting;

        // What was on the panel last, so a row that changes underneath us gets redrawn rather
        // than left stale. Both halves: either side being turned off between two looks at the
        // world is a real state, not a rendering error.
        private static bool _shownInvite;
        private static int _shownState;
        private static int _shownPartyState;
        private static bool _shownPartyInvite;
        /// <summary>
        /// Chooses the guild tab's right column: false shows chat, true shows member history. It
        /// lives outside the panel, so the choice survives redraws and closes.
        /// </summary>
        private static bool _showLog;

        /// <summary>
        /// Id of the guild roster row last clicked; if that member is no longer in the roster,
        /// GuildSelected finds nothing and no member actions are drawn.
        /// </summary>
        private static long _selected;
        /// <summary>
        /// Same as _selected but for the party roster, kept apart so switching tabs keeps both
        /// picks.
        /// </summary>
        private static long _partySelected;
        /// <summary>
        /// First Button made during the current redraw, used as Settle's fallback focus; roster
        /// rows made by Row never fill it.
        /// </summary>
        private static GameObject _first;
        /// <summary>
        /// Every "mp_" button and row of the current draw, by object name; cleared on each rebuild
        /// and on Close, so it never points at a previous draw's objects.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Keyed = new Dictionary<string, GameObject>();
        private static string _shownGuild = "";

        /// <summary>
        /// One receiver is reused for every prompt; its Entry field says what the typed text is
        /// for.
        /// </summary>
        private static readonly Receiver Input = new Receiver();

        /// <summary>Name of the item with D-pad focus, kept across a redraw.</summary>
        private static string _focus = "";

        internal static bool IsOpen => _panel != null;

        /// <summary>
        /// Remember which item the console is on. Every click rebuilds the panel (to redraw a
        /// name, a rank, a roster row), and rebuilding destroys the item focus was on, so the
        /// engine falls back to the <i>first</i> selectable child of the panel — which before
        /// this was Close, the top-right "X", at the far corner. Jotunn's BlockInput hides the
        /// cursor and relies on focus to drive the panel; if focus has fallen off the content,
        /// pad stick = D-pad just did nothing ("cannot navigate the panel"). So when our view
        /// is refreshed, settle D-pad focus back on whatever the player last picked.
        /// </summary>
        private static void Remember()
        {
            // No event system means there is no focus to read, so the last remembered name is
            // kept.
            if (EventSystem.current == null)
            {
                return;
            }
            var current = EventSystem.current.currentSelectedGameObject;
            // Only our own "mp_" items are remembered; focus on anything else leaves the previous
            // name in place for Settle to use.
            if (current != null && current.name.StartsWith("mp_", StringComparison.Ordinal))
            {
                _focus = current.name;
            }
        }

        internal static void Open()
        {
            // Defaults to the guild side when guilds are on, otherwise the party side; Allowed
            // still gets the final say.
            Open(Guilds.On ? Tab.Guild : Tab.Party);
        }

        internal static void Open(Tab tab)
        {
            // Nothing to attach to on a headless server, before the local player exists or before
            // the custom GUI root is built.
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            _tab = Allowed(tab);
            // Already open: only the tab is changed and redrawn, so no second panel is made and
            // input is not blocked twice.
            if (_panel != null)
            {
                Refresh();
                return;
            }

            var gui = GUIManager.Instance;
            var center = new Vector2(0.5f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero,
                Width, Tall, false);
            // The game's own window-size setting: without this the panel ignored it and was
            // fixed width, which is why it "stayed the same size" to one person. G.2.9.
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Tall), 0.30f);
            // Called after Attach so it uses the scaled size.
            PanelScale.KeepOnScreen((RectTransform)_panel.transform);
            // Paired with BlockInput(false) in Close, which only runs it when a panel exists, so
            // the two calls stay balanced.
            GUIManager.BlockInput(true);
            Refresh();
        }

        /// <summary>
        /// When both sides are off, a Guild request becomes Party and a Party request becomes
        /// Guild; the result is not checked again.
        /// </summary>
        private static Tab Allowed(Tab tab)
        {
            if (tab == Tab.Guild && !Guilds.On)
            {
                return Tab.Party;
            }
            if (tab == Tab.Party && !Parties.On)
            {
                return Tab.Guild;
            }
            return tab;
        }

        internal static void Tick()
        {
            // Checked before the _panel test because the panel is null for the whole time a prompt
            // is up.
            if (_waiting)
            {
                // Stay away while the window that asked us a question is still showing.
                if (TextInput.IsVisible())
                {
                    return;
                }
                // Clearing the flag first makes this reopen run once; Open(_tab) builds a fresh
                // panel on the remembered tab.
                _waiting = false;
                Open(_tab);
                return;
            }
            if (_panel == null)
            {
                return;
            }
            // Losing the local player or pressing the controller's cancel closes the window.
            if (Player.m_localPlayer == null || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            // Runs every tick so the focus name is current before any redraw below destroys the
            // focused item.
            Remember();
            // Refresh stores these same five values, so a single change in guild name, invite or
            // view version causes exactly one redraw.
            if (_shownGuild != Guilds.MyGuild || _shownInvite != Guilds.HasInvite || _shownState != Guilds.ViewVersion
                || _shownPartyState != Parties.ViewVersion || _shownPartyInvite != Parties.HasInvite)
            {
                Refresh();
            }
        }

        private static void Close()
        {
            if (_panel != null)
            {
                // Unity's Destroy finishes at the end of the frame, but _panel is nulled at once,
                // so IsOpen turns false immediately.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // The dictionary would otherwise hold objects that are being destroyed.
                Keyed.Clear();
                GUIManager.BlockInput(false);
            }
        }

        private static void Reopen()
        {
            // SetText calls this after the last prompt in a chain, and clearing the flag keeps
            // Tick from opening the panel a second time.
            _waiting = false;
            Open(_tab);
        }

        private static void Refresh()
        {
            if (_panel == null)
            {
                return;
            }

            // Removes only the previous draw's children; the panel object, its scaling and the
            // input block stay in place.
            for (var i = _panel.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            }
            Keyed.Clear();
            // Snapshot compared by Tick; taken before drawing so the draw and the snapshot
            // describe the same state.
            _shownGuild = Guilds.MyGuild;
            _shownInvite = Guilds.HasInvite;
            _shownState = Guilds.ViewVersion;
            _shownPartyState = Parties.ViewVersion;
            _shownPartyInvite = Parties.HasInvite;
            // Reset so the first Button of this draw becomes the fallback; Close at 184 is always
            // created first, so without a remembered name focus lands on Close.
            _first = null;
            // A side may have been switched off since the last draw, so the tab is checked again
            // here.
            _tab = Allowed(_tab);

            var gui = GUIManager.Instance;
            Title(gui, Loc.T("groups_panel_title"));
            Button(gui, "close", Loc.T("guilds_panel_close"), new Vector2(435f, 315f), 100f, Close);
            Tabs(gui);

            if (_tab == Tab.Guild)
            {
                GuildTab(gui);
            }
            else
            {
                PartyTab(gui);
            }

            Settle();
        }

        /// <summary>
        /// Point the D-pad back at a sensible item once the rows are rebuilt. Re-finds the item
        /// that had focus by name, falling back to the first button, and selects it directly.
        /// </summary>
        private static void Settle()
        {
            GameObject target = null;
            // Unity's null check also rejects an object that has been destroyed but is still
            // referenced.
            if (_focus.Length > 0 && Keyed.TryGetValue(_focus, out var found) && found != null)
            {
                target = found;
            }
            if (target == null)
            {
                target = _first;
            }
            if (target != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(target);
                // Recording the chosen name makes the next redraw aim at the same item, including
                // the fallback.
                _focus = target.name;
            }
            ControllerUi.Focus(_panel);
        }

        private static void Tabs(GUIManager gui)
        {
            // Either side off means only one tab exists, so a hint line is drawn in place of tab
            // buttons.
            if (!Parties.On || !Guilds.On)
            {
                // With one side off there is only one tab, and a tab you cannot change is noise.
                Text(gui, Loc.T(_tab == Tab.Guild ? "groups_panel_guild_hint" : "groups_panel_party_hint"),
                    new Vector2(0f, 236f), 16, 900f, 24f);
                return;
            }
            // The "_on" label key marks the active tab; clicking sets the tab and redraws at once.
            Button(gui, "tabparty", Loc.T(_tab == Tab.Party ? "groups_panel_tab_party_on" : "groups_panel_tab_party"),
                new Vector2(-110f, 240f), 200f, () => { _tab = Tab.Party; Refresh(); });
            Button(gui, "tabguild", Loc.T(_tab == Tab.Guild ? "groups_panel_tab_guild_on" : "groups_panel_tab_guild"),
                new Vector2(110f, 240f), 200f, () => { _tab = Tab.Guild; Refresh(); });
        }

        // ------------------------------------------------------------ guild tab

        private static void GuildTab(GUIManager gui)
        {
            // A pending invite takes over the whole tab; nothing else is drawn until it is
            // answered.
            if (Guilds.HasInvite)
            {
                Text(gui, Loc.T("guilds_panel_invite", Guilds.InviteFrom, Guilds.InviteGuild),
                    new Vector2(0f, 120f), 20, Tall, 80f);
                Button(gui, "accept", Loc.T("guilds_panel_accept"), new Vector2(-105f, 20f), 180f,
                    () => Guilds.Send("accept", ""));
                Button(gui, "decline", Loc.T("groups_panel_decline"), new Vector2(105f, 20f), 180f,
                    () => Guilds.Send("decline", ""));
                return;
            }

            // No guild yet: only the create prompt is offered, with a name of at most 24
            // characters.
            if (string.IsNullOrEmpty(Guilds.MyGuild))
            {
                Text(gui, Loc.T("guilds_panel_start"), new Vector2(0f, 120f), 20, 760f, 90f);
                Button(gui, "create", Loc.T("guilds_panel_create"), new Vector2(0f, 20f), 240f,
                    () => Ask(Entry.Create, Loc.T("guilds_panel_name"), 24));
                return;
            }

            Text(gui, Guilds.MyGuild, new Vector2(0f, 204f), 26, 900f, 34f, gui.NorseBold, gui.ValheimOrange);
            Text(gui, Loc.T("guilds_panel_you_are", Guilds.MyRankName), new Vector2(-245f, 172f), 17, 430f, 24f);
            Text(gui, string.IsNullOrEmpty(Guilds.MyGoal) ? Loc.T("guilds_panel_no_goal") : Guilds.MyGoal,
                new Vector2(245f, 172f), 17, 430f, 24f);
            Text(gui, Loc.T("guilds_panel_members"), new Vector2(-245f, 142f), 17, 430f, 24f, gui.NorseBold, gui.ValheimOrange);
            // Global chat and member history used to be one column sharing a space; the column
            // is now a toggle, so each gets the whole right side instead of roughly half a line
            // each. The member list on the left keeps its place. G.2.8.
            Button(gui, "swap", Loc.T(_showLog ? "groups_panel_show_chat" : "groups_panel_show_log"),
                new Vector2(245f, 142f), 240f, () => { _showLog = !_showLog; Refresh(); });
            // Two scroll columns at x -245 and 245: members on the left, chat or history on the
            // right.
            Roster(gui, -245f, GuildRows);
            // The cast gives the conditional a delegate type, since two bare method groups have
            // none of their own.
            Roster(gui, 245f, _showLog ? (Action<GUIManager, RectTransform>)LogRows : ChatRows);
            GuildButtons(gui);
        }

        /// <summary>Global chat for the whole guild, newest at the bottom.</summary>
        private static void ChatRows(GUIManager gui, RectTransform content)
        {
            foreach (var line in Guilds.ChatHistory)
            {
                Line(gui, content, line.Name + ": " + line.Text);
            }
        }

        /// <summary>Member history — joins, leaves, ranks, group-ups. Plain text, D-pad safe.</summary>
        private static void LogRows(GUIManager gui, RectTransform content)
        {
            var history = Guilds.MemberHistory;
            if (history.Count == 0)
            {
                // A line is shown only when there are no entries; entries that all give empty text
                // leave the column blank.
                Line(gui, content, Loc.T("guilds_history_none"));
                return;
            }
            foreach (var entry in history)
            {
                var text = Guilds.LogText(entry);
                // Entries whose LogText is empty are skipped rather than drawn as blank rows.
                if (text.Length > 0)
                {
                    Line(gui, content, text);
                }
            }
        }

        private static void GuildRows(GUIManager gui, RectTransform content)
        {
            foreach (var mate in Guilds.Roster)
            {
                var target = mate;
                // The key "g" plus the member id gives each row a stable name, so focus returns to
                // the same member after the redraw.
                Row(gui, content, "g" + target.Id, GuildRowText(target), () =>
                {
                    _selected = target.Id;
                    Refresh();
                });
            }
        }

        private static void GuildButtons(GUIManager gui)
        {
            // Rank 1 or higher gets invite and goal; only rank 2 gets rename and rank names, and
            // anyone below 2 gets the ask button in that slot.
            var bottom = -202f;
            if (Guilds.MyRank >= 1)
            {
                Button(gui, "ginvite", Loc.T("guilds_panel_invite_button"), new Vector2(-380f, bottom), 160f,
                    () => Ask(Entry.Invite, Loc.T("guilds_panel_player"), 40));
                Button(gui, "ggoal", Loc.T("guilds_panel_set_goal"), new Vector2(-200f, bottom), 160f,
                    () => Ask(Entry.Goal, Loc.T("guilds_panel_goal_input"), 120));
            }
            Button(gui, "gchat", Loc.T("guilds_panel_chat"), new Vector2(0f, bottom), 160f,
                () => Ask(Entry.Chat, Loc.T("guilds_panel_chat_input"), 120));
            if (Guilds.MyRank == 2)
            {
                Button(gui, "grename", Loc.T("guilds_panel_rename"), new Vector2(180f, bottom), 160f,
                    () => Ask(Entry.Rename, Loc.T("guilds_panel_name"), 24));
                Button(gui, "granks", Loc.T("guilds_panel_rank_names"), new Vector2(360f, bottom), 160f,
                    () => Ask(Entry.RankMember, Loc.T("guilds_panel_rank_member"), 24));
            }
            else
            {
                Button(gui, "gask", Loc.T("groups_panel_ask"), new Vector2(180f, bottom), 200f,
                    () => Guilds.Send("ask", ""));
            }

            var picked = GuildSelected();
            // Your own row can be selected but never gets member actions.
            if (picked != null && picked.Value.Id != Player.m_localPlayer.GetPlayerID())
            {
                var mate = picked.Value;
                Text(gui, Loc.T("guilds_panel_selected", mate.Name, Guilds.RankLabelOf(mate.Rank),
                    Loc.T(mate.Online ? "guilds_list_online" : "guilds_list_offline")),
                    new Vector2(-330f, -250f), 16, 360f, 26f);

                // Each action button moves x on by its width plus 10. A leader picking an online
                // member gets kick at -90, promote at 70, leader at 230 and party invite at 420.
                var x = -90f;
                // Kick is offered only for members of lower rank than you.
                if (Guilds.MyRank >= 1 && mate.Rank < Guilds.MyRank)
                {
                    Button(gui, "gkick", Loc.T("guilds_panel_kick"), new Vector2(x, -250f), 150f, () => Guilds.Send("kick", mate.Name));
                    x += 160f;
                }
                if (Guilds.MyRank == 2 && mate.Rank < 2)
                {
                    // Rank 1 is offered demote and rank 0 promote; the same verb goes to the
                    // server and picks the label.
                    var verb = mate.Rank == 1 ? "demote" : "promote";
                    Button(gui, "grank", Loc.T(verb == "promote" ? "guilds_panel_promote" : "guilds_panel_demote"),
                        new Vector2(x, -250f), 150f,
                        () => Guilds.Send(verb, mate.Name));
                    x += 160f;
                    Button(gui, "glead", Loc.T("groups_panel_make_leader"), new Vector2(x, -250f), 180f,
                        () => Guilds.Send("leader", mate.Name));
                    x += 190f;
                }
                // Pulling a mate with you goes through the party. G.2.8.
                if (Parties.On && mate.Online && (!Parties.InParty || Parties.AmLeader))
                {
                    Button(gui, "gparty", Loc.T("groups_panel_add_to_party"), new Vector2(x, -250f), 200f,
                        () => Parties.Send("invite", mate.Name));
                }
            }

            // Leave is always shown; disband only for rank 2.
            Button(gui, "gleave", Loc.T("guilds_panel_leave"), new Vector2(-100f, -306f), 160f,
                () => Guilds.Send("leave", ""));
            if (Guilds.MyRank == 2)
            {
                Button(gui, "gdisband", Loc.T("guilds_panel_disband"), new Vector2(100f, -306f), 160f,
                    () => Guilds.Send("disband", ""));
            }
        }

        // ------------------------------------------------------------ party tab

        private static void PartyTab(GUIManager gui)
        {
            // As on the guild side, a party invite replaces the rest of the tab.
            if (Parties.HasInvite)
            {
                Text(gui, Loc.T("groups_panel_party_invite", Parties.InviteFrom),
                    new Vector2(0f, 120f), 20, Tall, 80f);
                Button(gui, "paccept", Loc.T("guilds_panel_accept"), new Vector2(-105f, 20f), 180f,
                    () => Parties.Send("accept", ""));
                Button(gui, "pdecline", Loc.T("groups_panel_decline"), new Vector2(105f, 20f), 180f,
                    () => Parties.Send("decline", ""));
                return;
            }

            if (!Parties.InParty)
            {
                Text(gui, Loc.T("groups_panel_party_start"), new Vector2(0f, 120f), 20, 760f, 90f);
                Button(gui, "pinvite", Loc.T("groups_panel_party_invite_button"), new Vector2(0f, 20f), 280f,
                    () => Ask(Entry.PartyInvite, Loc.T("guilds_panel_player"), 40));
                // Joining by name is offered only to players who have a guild.
                if (Guilds.On && !string.IsNullOrEmpty(Guilds.MyGuild))
                {
                    Button(gui, "pjoin", Loc.T("groups_panel_party_join"), new Vector2(0f, -38f), 280f,
                        () => Ask(Entry.PartyJoin, Loc.T("guilds_panel_player"), 40));
                }
                return;
            }

            // Header reads current member count against Parties.Limit.
            Text(gui, Loc.T("groups_panel_party_head", Parties.Roster.Count.ToString(),
                Parties.Limit.ToString()), new Vector2(0f, 204f), 22, 900f, 30f, gui.NorseBold, gui.ValheimOrange);
            Text(gui, Loc.T("groups_panel_members"), new Vector2(-245f, 142f), 17, 430f, 24f, gui.NorseBold, gui.ValheimOrange);
            // The right column holds a fixed explanation instead of a second list.
            Text(gui, Loc.T("groups_panel_party_about"), new Vector2(245f, 100f), 16, 430f, 240f);

            Roster(gui, -245f, PartyRows);
            PartyButtons(gui);
        }

        private static void PartyRows(GUIManager gui, RectTransform content)
        {
            foreach (var mate in Parties.Roster)
            {
                var target = mate;
                // "p" plus the id keeps party row names apart from guild rows, which use "g".
                Row(gui, content, "p" + target.Id, PartyRowText(target), () =>
                {
                    _partySelected = target.Id;
                    Refresh();
                });
            }
        }

        private static void PartyButtons(GUIManager gui)
        {
            var bottom = -202f;
            // Leaders invite; others get an ask button in the same spot with the same width.
            if (Parties.AmLeader)
            {
                // Same "pinvite" key as the not-in-party view, so a remembered focus on it
                // survives moving from one layout to the other.
                Button(gui, "pinvite", Loc.T("groups_panel_party_invite_button"), new Vector2(-300f, bottom), 220f,
                    () => Ask(Entry.PartyInvite, Loc.T("guilds_panel_player"), 40));
            }
            else
            {
                Button(gui, "pask", Loc.T("groups_panel_ask"), new Vector2(-300f, bottom), 220f,
                    () => Parties.Send("ask", ""));
            }
            Button(gui, "pchat", Loc.T("groups_panel_party_chat"), new Vector2(-60f, bottom), 220f,
                () => Ask(Entry.PartyChat, Loc.T("groups_panel_party_chat_input"), 120));

            var picked = PartySelected();
            if (picked != null && picked.Value.Id != Player.m_localPlayer.GetPlayerID())
            {
                var mate = picked.Value;
                Text(gui, Loc.T("groups_panel_selected", mate.Name), new Vector2(-330f, -250f), 16, 360f, 26f);
                var x = -90f;
                // Leaders at -90 get kick, then make-leader at 70, which sends the party "promote"
                // verb, and duel, if shown, follows at 260.
                if (Parties.AmLeader)
                {
                    Button(gui, "pkick", Loc.T("guilds_panel_kick"), new Vector2(x, -250f), 150f, () => Parties.Send("kick", mate.Name));
                    x += 160f;
                    Button(gui, "plead", Loc.T("groups_panel_make_leader"), new Vector2(x, -250f), 180f,
                        () => Parties.Send("promote", mate.Name));
                    x += 190f;
                }
                // Duel is offered only while Parties reports friendly fire off.
                if (Parties.FriendlyFireOff)
                {
                    Button(gui, "pduel", Loc.T("groups_panel_duel"), new Vector2(x, -250f), 160f, () => Parties.Send("duel", mate.Name));
                }
            }

            Button(gui, "pleave", Loc.T("groups_panel_party_leave"), new Vector2(-100f, -306f), 180f,
                () => Parties.Send("leave", ""));
            if (Parties.AmLeader)
            {
                Button(gui, "pdisband", Loc.T("guilds_panel_disband"), new Vector2(100f, -306f), 160f,
                    () => Parties.Send("disband", ""));
            }
        }

        // ------------------------------------------------------------ rows

        private static string GuildRowText(Guilds.Mate mate)
        {
            // A trailing "  <" marks the selected row, since rows are rebuilt rather than
            // highlighted.
            var mark = mate.Id == _selected ? "  <" : "";
            // The in-party tag appears only while you are in a party that contains this member.
            var party = Parties.On && Parties.InParty && Parties.HasMate(mate.Id) ? "  " + Loc.T("groups_panel_in_party") : "";
            return mate.Name + "   " + Guilds.RankLabelOf(mate.Rank) + "   "
                + Loc.T(mate.Online ? "guilds_list_online" : "guilds_list_offline") + party + mark;
        }

        private static string PartyRowText(Parties.Mate mate)
        {
            var mark = mate.Id == _partySelected ? "  <" : "";
            // Tags the party leader and anyone you are duelling with.
            var lead = mate.Id == Parties.LeaderId ? "   " + Loc.T("parties_list_leader") : "";
            var duel = Parties.InDuelWith(mate.Id) ? "   " + Loc.T("parties_list_duel") : "";
            return mate.Name + lead + "   " + Loc.T(mate.Online ? "guilds_list_online" : "guilds_list_offline")
                + duel + mark;
        }

        private static void Roster(GUIManager gui, float x, Action<GUIManager, RectTransform> fill)
        {
            // Vertical-only scroll view, 430 by 300, with a dark brown background.
            var scroll = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                gui.ValheimScrollbarHandleColorBlock, new Color(0.15686275f, 0.10196078f, 0.06274510f, 1f), 430f, 300f);
            var rect = (RectTransform)scroll.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, -22f);

            var scrollRect = scroll.GetComponentInChildren<ScrollRect>();
            var content = scrollRect != null ? scrollRect.content : null;
            // Without a content transform there is nowhere to put rows, so the column stays empty.
            if (content == null)
            {
                return;
            }
            // Rows stretch to the column's width but keep their own heights from Height, and the
            // content grows to fit them so the view can scroll.
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fill(gui, content);
            // Called after filling so all rows exist when it is set up.
            ControllerUi.FollowSelection(scrollRect);
        }

        private static void Row(GUIManager gui, RectTransform content, string key, string text, Action action)
        {
            var item = gui.CreateButton(text, content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, 375f, 42f);
            // The "mp_" prefix is what Remember accepts, so roster rows can hold restored focus
            // too.
            item.name = "mp_" + key;
            Keyed[item.name] = item;
            // The layout group controls child height, so the 42 given to CreateButton only sticks
            // through a LayoutElement.
            Height(item, 42f);
            item.GetComponent<Button>()?.onClick.AddListener(() => action());
        }

        private static void Line(GUIManager gui, RectTransform content, string value)
        {
            // Plain text, not a button, so it takes no focus and gets no key.
            var item = gui.CreateText(value, content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, gui.AveriaSerif, 16, gui.ValheimBeige, true, Color.black, 375f, 46f, false);
            var text = item.GetComponent<UnityEngine.UI.Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleLeft;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            // Fixed at 46; longer text wraps inside that height rather than growing the row.
            Height(item, 46f);
        }

        private static void Ask(Entry entry, string prompt, int limit)
        {
            // Without the game's text input the click does nothing and the panel stays open.
            if (TextInput.instance == null)
            {
                return;
            }
            // Close comes first, then the waiting flag, because Close leaves _waiting alone and
            // Tick must see it set while the panel is null.
            Close();
            _waiting = true;
            // Set before the request so the receiver prefills and handles the text for this
            // prompt.
            Input.Entry = entry;
            TextInput.instance.RequestText(Input, prompt, limit);
        }

        private static Guilds.Mate? GuildSelected()
        {
            // Linear search by id; returns null when the selection is unset or the member has
            // gone.
            foreach (var mate in Guilds.Roster)
            {
                if (mate.Id == _selected)
                {
                    return mate;
                }
            }
            return null;
        }

        private static Parties.Mate? PartySelected()
        {
            foreach (var mate in Parties.Roster)
            {
                if (mate.Id == _partySelected)
                {
                    return mate;
                }
            }
            return null;
        }

        private static void Title(GUIManager gui, string value)
            => Text(gui, value, new Vector2(0f, 290f), 34, 620f, 46f, gui.NorseBold, gui.ValheimOrange);

        private static void Text(GUIManager gui, string value, Vector2 position, int size, float width, float height)
            => Text(gui, value, position, size, width, height, gui.AveriaSerif, gui.ValheimBeige);

        /// <summary>
        /// Every text block is centred on the panel and wraps within the given width.
        /// </summary>
        private static void Text(GUIManager gui, string value, Vector2 position, int size, float width, float height,
            Font font, Color color)
        {
            var item = gui.CreateText(value, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                position, font, size, color, true, Color.black, width, height, false);
            var text = item.GetComponent<UnityEngine.UI.Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleCenter;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
        }

        private static void Button(GUIManager gui, string key, string value, Vector2 position, float width, Action action)
        {
            var item = gui.CreateButton(value, _panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                position, width, 42f);
            item.name = "mp_" + key;
            Keyed[item.name] = item;
            // A button with no Button component is still drawn and keyed but does nothing when
            // pressed.
            item.GetComponent<Button>()?.onClick.AddListener(() => action());
            // Only the first Button of a draw is kept as the fallback; later ones leave it
            // unchanged.
            if (_first == null)
            {
                _first = item;
            }
        }

        private static void Height(GameObject item, float value)
        {
            // Reuses an existing LayoutElement so a second call does not stack components.
            var element = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
            element.minHeight = value;
            element.preferredHeight = value;
        }

        /// <summary>
        /// Last name typed into create, invite, party invite or party join; all four share it as
        /// their prefill.
        /// </summary>
        private static string _name = "";

        /// <summary>The window's own keyboard, for the things that are names rather than prose.</summary>
        private sealed class Receiver : TextReceiver
        {
            public Entry Entry;

            public string GetText()
            {
                if (Entry == Entry.Goal) return Guilds.MyGoal;
                if (Entry == Entry.Rename) return Guilds.MyGuild;
                // Rank entries index RankNames by their offset from RankMember: member 0, officer
                // 1, leader 2.
                if (Entry >= Entry.RankMember) return Guilds.RankNames[(int)Entry - (int)Entry.RankMember];
                // Chat prompts start empty; the four name prompts start from the last name typed.
                return Entry == Entry.Create || Entry == Entry.Invite || Entry == Entry.PartyInvite || Entry == Entry.PartyJoin ? _name : "";
            }

            public void SetText(string text)
            {
                // Null becomes empty and surrounding spaces are removed before anything is sent.
                var value = (text ?? "").Trim();
                switch (Entry)
                {
                    case Entry.Goal: Guilds.Send("goal", value); break;
                    case Entry.Chat: Guilds.Send("chat", value); break;
                    case Entry.Rename: Guilds.Send("rename", value); break;
                    case Entry.PartyChat: Parties.Send("chat", value); break;
                    case Entry.PartyInvite:
                        _name = value;
                        Parties.Send("invite", value);
                        break;
                    case Entry.PartyJoin:
                        _name = value;
                        Parties.Send("join", value);
                        break;
                    case Entry.Create:
                        _name = value;
                        Guilds.Send("create", value);
                        break;
                    case Entry.Invite:
                        _name = value;
                        Guilds.Send("invite", value);
                        break;
                    default:
                        // Enum subtraction gives the rank index, so an officer name goes out as "1
                        // " followed by the name.
                        Guilds.Send("rankname", (Entry - Entry.RankMember) + " " + value);
                        // Member then officer then leader: each step asks again through this same
                        // receiver and returns before Reopen, so the panel stays closed and Tick
                        // keeps waiting.
                        if (Entry == Entry.RankMember)
                        {
                            Entry = Entry.RankOfficer;
                            TextInput.instance?.RequestText(this, Loc.T("guilds_panel_rank_officer"), 24);
                            return;
                        }
                        if (Entry == Entry.RankOfficer)
                        {
                            Entry = Entry.RankLeader;
                            TextInput.instance?.RequestText(this, Loc.T("guilds_panel_rank_leader"), 24);
                            return;
                        }
                        break;
                }
                // Every single prompt and the last rank prompt end here, reopening the panel on
                // the same tab.
                Reopen();
            }
        }

        /// <summary>
        /// Order matters: the three rank entries must stay last and consecutive, because GetText's
        /// &gt;= test and both subtractions rely on it.
        /// </summary>
        private enum Entry
        {
            Create, Invite, Goal, Chat, Rename, PartyInvite, PartyJoin, PartyChat,
            RankMember, RankOfficer, RankLeader
        }
    }
}
