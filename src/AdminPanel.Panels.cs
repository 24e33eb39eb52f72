using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content {
  // Household rows, the map, the panel's navigation and the command palette.
  internal static partial class AdminPanel {
    // === Household ===============================================

    static void HouseRow(Character body, Player player, bool companion) {
      var zdo = TameControl.ZdoOf(body);
      if (zdo == null) return;
      var row = CardRow(_houseList, 38f);
      var who = companion ? body.m_name : body.GetHoverName();
      var name = Label(row, who, 16, Gold, TextAnchor.MiddleLeft)
        .Sized(154f);
      name.verticalOverflow = VerticalWrapMode.Truncate;
      string kind;
      if (companion) {
        kind = Loc.T("compb_role_" + CompanionRole.Read(body.GetComponent<ZNetView>()));
        var job = CompanionJobs.Read(zdo, out _);
        if (job != default(JobKind)) kind = kind + ", " + CompanionJobs.JobTitle(job);
      } else kind = Shown(body.m_name);
      var role = Label(row, kind, 14, TextColor, TextAnchor.MiddleLeft).Sized(150f);
      role.verticalOverflow = VerticalWrapMode.Truncate;
      var hp = Mathf.CeilToInt(body.GetHealth());
      var max = Mathf.RoundToInt(body.GetMaxHealth());
      Label(row, Loc.T("barr_health", hp, max), 14, TextColor, TextAnchor.MiddleLeft)
        .Sized(90f);
      Label(row, Mood(body, zdo, companion), 14, TextColor, TextAnchor.MiddleLeft)
        .Sized(100f);
      var doing = Label(row, Doing(body, zdo, companion, player), 13, TextColor,
        TextAnchor.MiddleLeft);
      doing.verticalOverflow = VerticalWrapMode.Truncate;
      doing.Sized(-1f, -1f, 1f);
      var picked = body;
      var attached = zdo.GetString(ZDOVars.s_follow,
        string.Empty) == player.GetPlayerName();
      SmallButton(row, Loc.T(attached ? "house_stay" : "house_follow"), 104f,
        attached, () => {
          // The follow target is read again at click time, since the row's label may be up to a
          // refresh old.
          if (zdo.GetString(ZDOVars.s_follow,
            string.Empty) == player.GetPlayerName()) HouseholdControl.Stay(picked);
          else HouseholdControl.Follow(picked);
          // Pulls the next household refresh one second out, so the row repaints soon with the new
          // state.
          _houseAt = Time.unscaledTime + 1f;
        });
      var stance = HouseholdControl.StanceOf(zdo);
      SmallButton(row, HouseholdControl.StanceName(stance), 130f, stance != 0,
        () => {
        // Stances cycle 0, 1, 2, 0, read from the live value rather than the one the button was
        // drawn with.
        HouseholdControl.SetStance(picked,
          (HouseholdControl.StanceOf(zdo) + 1) % 3);
        _houseAt = Time.unscaledTime + 1f;
      });
      // A companion's kit from the same rows, only within reach.
      if (companion && CompanionLoadout.On) SmallButton(row,
        Loc.T("cai_house_gear"), 90f, false, () => {
        // The distance is checked at click time, because the player may have moved since the row
        // was drawn.
        if (Vector3.Distance(player.transform.position, picked.transform.position)
          > LoutReach) {
          Tell(Loc.T("barr_loadout_far", picked.m_name));
          return;
        }
        CloseHousehold();
        OpenLoadout(picked, null);
      });
    }

    // Re-read until the window closes.
    internal static void HouseholdTick() {
      if (_house == null) return;
      var player = Player.m_localPlayer;
      if (player == null || player.IsDead()
        || !HouseholdControl.TamesOn) {
        CloseHousehold();
        return;
      }
      // Cancel is ignored while typing, so leaving a text field does not also close the window.
      if (ControllerUi.CancelPressed() && !Typing()) {
        CloseHousehold();
        return;
      }
      // Refreshes no more than every 1.5 seconds unless a button has set an earlier time. Closing
      // is checked on every tick.
      if (Time.unscaledTime < _houseAt) return;
      _houseAt = Time.unscaledTime + 1.5f;
      FillHousehold();
    }

    // === The map ==================================================

    static void MapRows(Transform parent) {
      _mapBox = NewRect("AdminMap", parent);
      var layout = _mapBox.gameObject.AddComponent<VerticalLayoutGroup>();
      layout.spacing = 6f;
      layout.childControlWidth = true;
      layout.childControlHeight = true;
      layout.childForceExpandWidth = true;
      layout.childForceExpandHeight = false;
      // The handler is subscribed only once, even when the map rows are rebuilt many times.
      if (!_mapHooked) {
        _mapHooked = true;
        AdminTools.MapChanged += FillMap;
      }
      FillMap();
    }

    // Painted again on every map change.
    static void FillMap() {
      // MapChanged can fire while no map box exists, so this returns without doing anything.
      if (_mapBox == null) return;
      Clear(_mapBox);
      SubHeader(_mapBox, Loc.T("admin_map_title"));
      var toggles = Row(_mapBox, 40f);
      MapToggle(toggles, "admin_map_all", AdminTools.MapAllOn, "all");
      MapToggle(toggles, "admin_map_fog", AdminTools.MapFogOn, "fog");
      MapToggle(toggles, "admin_map_click", AdminTools.MapClickOn, "click");
      if (AdminTools.MapAllOn) {
        var per = Across;
        // Six kinds laid out Across per row. With 4 per row this gives rows of 4 and 2, and the
        // second row is padded with 2 spacers.
        for (var kind = 0; kind < 6; kind += per) {
          var row = Row(_mapBox, 40f);
          for (var k = 0; k < per; k++) {
            if (kind + k < 6) MapKindButton(row, kind + k);
            else Spacer(row);
          }
        }
        Note(_mapBox, AdminTools.MapWaiting
          ? Loc.T("admin_map_waiting")
          : Loc.T("admin_map_count", AdminTools.MapPinCount,
            AdminTools.MapPlaceCount, 400));
      }
      // A reminder while map clicks are on.
      if (AdminTools.MapClickOn) Note(_mapBox, Loc.T("admin_map_click_hint"));
    }

    // Lit when on.
    static void MapToggle(Transform row, string key, bool on, string word) {
      MakeButton(row, Loc.T(key, Loc.T(on ? "panel_on" : "panel_off")),
        on, () => Run("cysara map " + word + (on ? " off" : " on")), false)
        .Sized(0f, 38f, 1f);
    }

    static void MapKindButton(Transform row, int kind) {
      MakeButton(row, AdminTools.MapKindLabel(kind), AdminTools.MapKindOn(kind),
        () => { if (Allowed()) AdminTools.MapToggleKind(kind); }, false)
        .Sized(0f, 38f, 1f);
    }

    // === The panel's navigation ===================================

    // The nav group a leaf page belongs to; anything unfamiliar reads as Home.
    static Nav NavOf(Tab tab) {
      // The first group in NavOrder that lists the tab wins.
      foreach (var nav in NavOrder)
        if (Array.IndexOf(NavLeaves[nav], tab) >= 0) return nav;
      return Nav.Home;
    }

    // The leaves a player may open: the staff ones are left out for a
    // non-admin.
    static List<Tab> LeavesOf(Nav nav) {
      var admin = PanelAdmin();
      return NavLeaves[nav].Where(tab => admin || PublicTab(tab)).ToList();
    }

    // Every leaf the arrow keys can reach, in nav order.
    static List<Tab> ReachableTabs() {
      var all = new List<Tab>();
      foreach (var nav in NavOrder) all.AddRange(LeavesOf(nav));
      return all;
    }

    static string NavName(Nav nav) =>
      Loc.T("panel_nav_" + nav.ToString().ToLowerInvariant());

    static string TabName(Tab tab) => tab == Tab.Audit
      ? Loc.T("audit_button")
      : Loc.T("panel_tab_" + tab.ToString().ToLowerInvariant());

    // The two nav levels at the top of the panel, both pinned above its
    // scroller: the group row, then the current group's own leaves under it.
    static void BuildNav(RectTransform panel) {
      var row = NewRect("Tabs", panel);
      row.anchorMin = new Vector2(0, 1);
      row.anchorMax = new Vector2(1, 1);
      row.pivot = new Vector2(.5f, 1);
      row.offsetMin = new Vector2(18, -100);
      row.offsetMax = new Vector2(-18, -66);
      var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
      layout.spacing = 6f;
      layout.childControlWidth = true;
      layout.childControlHeight = true;
      layout.childForceExpandWidth = true;
      layout.childForceExpandHeight = true;
      _navButtons = new Button[NavOrder.Length];
      for (var k = 0; k < NavOrder.Length; k++) {
        var target = NavOrder[k];
        _navButtons[k] = MakeButton(row, NavName(target), false,
          () => OpenNav(target), true);
      }
      // Fixed height on its own strip, one level down.
      _leafRow = NewRect("SubTabs", panel);
      _leafRow.anchorMin = new Vector2(0, 1);
      _leafRow.anchorMax = new Vector2(1, 1);
      _leafRow.pivot = new Vector2(.5f, 1);
      _leafRow.offsetMin = new Vector2(18, -134);
      _leafRow.offsetMax = new Vector2(-18, -104);
      var leafs = _leafRow.gameObject.AddComponent<HorizontalLayoutGroup>();
      leafs.spacing = 6f;
      leafs.childControlWidth = true;
      leafs.childControlHeight = true;
      leafs.childForceExpandWidth = false;
      leafs.childForceExpandHeight = true;
      leafs.childAlignment = TextAnchor.MiddleLeft;
    }

    // Lands on the group's first page, or the page already showing when the
    // group holds it. An empty group only says why.
    static void OpenNav(Nav nav) {
      var leaves = LeavesOf(nav);
      if (leaves.Count == 0) { Say(NotAdminText()); return; }
      // Staying on the current page keeps the view steady when its own group is picked again.
      Open(leaves.Contains(_tab) ? _tab : leaves[0]);
    }

    // Which group row entry and leaf sit lit, and which groups have anywhere
    // to go for the signed-in role.
    static void PaintNav() {
      var admin = PanelAdmin();
      var nav = NavOf(_tab);
      if (_navButtons != null)
        for (var k = 0; k < _navButtons.Length; k++) {
          SetActive(_navButtons[k], NavOrder[k] == nav);
          // A group is hidden when the current role can open none of its leaves.
          _navButtons[k].gameObject.SetActive(LeavesOf(NavOrder[k]).Count > 0);
        }
      if (_leafRow == null) return;
      Clear(_leafRow);
      var leaves = LeavesOf(nav);
      // The buttons and tabs arrays are filled in step, index for index, and FocusTarget relies on
      // this.
      _leafButtons = new Button[leaves.Count];
      _leafTabs = leaves.ToArray();
      for (var k = 0; k < leaves.Count; k++) {
        var target = leaves[k];
        var leaf = MakeButton(_leafRow, TabName(target), target == _tab,
          () => Open(target), true).Sized(168f, 30f);
        Squeeze(leaf, 88f);
        _leafButtons[k] = leaf;
      }
      // The spacer pushes the hint that follows to the right end of the row.
      Spacer(_leafRow);
      // The hint sits at the row's right end, with a width and a right anchor.
      if (ControllerUi.Active()) {
        var hint = Label(_leafRow, Loc.T("panel_pad_hint"), 13, Muted,
          TextAnchor.MiddleRight).Sized(320f);
        Squeeze(hint, 0f);
      } else if (!admin) {
        var why = Label(_leafRow, Loc.T("panel_nav_public_hint"), 13, Muted,
          TextAnchor.MiddleRight).Sized(320f);
        Squeeze(why, 0f);
      }
    }

    // The control a gamepad should stand on this paint, or null when the panel
    // has none.
    static GameObject FocusTarget() {
      // Both lengths are checked, in case the two arrays ever differ in size.
      if (_leafButtons != null && _leafTabs != null)
        for (var k = 0; k < _leafButtons.Length && k < _leafTabs.Length; k++)
          if (_leafTabs[k] == _tab) return _leafButtons[k].gameObject;
      if (_navButtons != null) {
        // The leaf row outranks the group button, so this only stands when
        // no leaf matched.
        var nav = NavOf(_tab);
        for (var k = 0; k < _navButtons.Length; k++)
          if (NavOrder[k] == nav && _navButtons[k].gameObject.activeSelf)
            return _navButtons[k].gameObject;
      }
      return null;
    }

    // Walks the reachable leaves, wrapping at both ends.
    static void StepTab(int step) {
      var all = ReachableTabs();
      if (all.Count == 0) return;
      var at = all.IndexOf(_tab);
      // An unknown current page starts at the first leaf instead of stepping from it. With 5
      // leaves, at 0 and step -1, next is -1 % 5 = -1, which the next line turns into 4.
      var next = (at < 0 ? 0 : at + step) % all.Count;
      // C# keeps the sign of the left side in %, so a negative remainder is wrapped up by the
      // count here.
      Open(all[next < 0 ? next + all.Count : next]);
    }

    // The home page's jump buttons, four to a row.
    static void HomeLinks(Transform parent) {
      var links = new List<KeyValuePair<string, UnityAction>>();
      links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Leaderboard),
        () => Open(Tab.Leaderboard)));
      if (Factions.On)
        links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Factions),
          () => Open(Tab.Factions)));
      if (CysaRa.Content.Groups.Any)
        links.Add(new KeyValuePair<string, UnityAction>(
          CysaRa.Content.Groups.RadialLabel(), () => {
            Close();
            CysaRa.Content.Groups.FromRadial();
          }));
      if (UpgradeTree.On)
        links.Add(new KeyValuePair<string, UnityAction>(UpgradeTree.RadialLabel(),
          () => {
            Close();
            UpgradeTree.FromRadial();
          }));
      if (CharacterImport.On)
        links.Add(new KeyValuePair<string, UnityAction>(Loc.T("importer_title"),
          () => {
            Close();
            CharacterImportPanel.Open();
          }));
      if (Excavation.Allowed)
        links.Add(new KeyValuePair<string, UnityAction>(Loc.T("feata_excavation"),
          () => {
            Close();
            Excavation.OpenFromRadial();
          }));
      if (PanelAdmin()) {
        links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Settings),
          () => Open(Tab.Settings)));
        links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Players),
          () => Open(Tab.Players)));
        links.Add(new KeyValuePair<string, UnityAction>(TabName(Tab.Commands),
          () => Open(Tab.Commands)));
      }
      SubHeader(parent, Loc.T("panel_home_jump"));
      // Rows of four. Seven links give one full row and a row of three plus a spacer.
      for (var at = 0; at < links.Count; at += 4) {
        var row = Row(parent, 38f);
        for (var k = 0; k < 4; k++) {
          if (at + k < links.Count) {
            var link = links[at + k];
            MakeButton(row, link.Key, false, link.Value, false).Sized(0f, 36f, 1f);
          } else Spacer(row);
        }
      }
    }

    // === Server settings ==========================================

    // The host changes its own settings; a client needs the rights and a
    // server to send to.
    internal static bool CanChangeServer() {
      if (ZNet.instance == null) return false;
      // The host applies settings directly. A client sends them by routed RPC to the server peer
      // and shows no result here.
      if (ZNet.instance.IsServer()) return true;
      return Allowed() && ZNet.instance.GetServerPeer() != null;
    }

    internal static void TurnOn(string section, string key, string value) {
      if (!CanChangeServer()) return;
      if (ZNet.instance.IsServer()) {
        Say(SetHere(section, key, value));
        return;
      }
      var package = new ZPackage();
      package.Write(OursWord);
      package.Write(section);
      package.Write(key);
      package.Write(value ?? "");
      ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid,
        SetRpc, package);
    }

    // === Other mods found =========================================

    static void OverlapCards() {
      OtherMods.Check();
      var all = OtherMods.All;
      if (all.Count == 0) return;
      Header(_content, Loc.T("compat_panel_header"));
      Note(_content, Loc.T("compat_panel_note"));
      foreach (var found in all) {
        var row = CardRow(_content, 62f);
        LabelCell(row, found.Mod + "\n<size=13><color=#a99bb0>" +
          OtherMods.Parts(found) + "</color></size>");
      }
    }

    // The panel's body font, for other panels to draw in.
    internal static Font PanelFont { get { return BodyFont; } }

    // --- Command palette ------------------------------------------------
    // Opens the Commands tab with its line focused.
    internal static void OpenPalette() {
      if (Player.m_localPlayer == null || GUIManager.IsHeadless()) return;
      if (!PanelAdmin()) { Say(NotAdminText()); return; }
      _paletteFocus = true;
      Open(Tab.Commands);
    }

    // Called after a command; refreshes the Commands page's found list while
    // its line is empty.
    internal static void CommandSaid() {
      // The found list is refilled only while the line is empty, so a typed filter is never
      // replaced.
      if (_panel != null && _tab == Tab.Commands && _commandFound != null &&
        (_commandLine ?? "").Trim().Length == 0) Later(FillFound);
    }

    // The palette widgets as the page last made them. A rebuild gets rid
    // of them, so whoever paints another tab steps aside from them first.
    static void ForgetPalette() {
      _commandField = null;
      _suggestRow = null;
      _usageText = null;
      _commandHead = null;
      _commandFound = null;
      _commandRest = null;
    }

    // A vertical box, so a part of a page repaints with no rebuild.
    static RectTransform Stack(Transform parent) {
      var box = NewRect("Stack", parent);
      var layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
      layout.spacing = 6f;
      layout.childControlWidth = true;
      layout.childControlHeight = true;
      layout.childForceExpandWidth = true;
      layout.childForceExpandHeight = false;
      return box;
    }

    static void BuildCommands() {
      _content = FullScroll();
      _commandHead = Stack(_content);
      var row = Row(_content, 40f);
      _commandField = CreateInputField(row,
        Loc.T("admin_palette_hint"), InputField.ContentType.Standard, _commandLine);
      // CaretEnd moves the caret to the end of the text when Refocus sets Pending.
      _commandField.gameObject.AddComponent<CaretEnd>();
      _commandField.Sized(0f, 38f, 1f);
      Squeeze(_commandField, 160f);
      // Re-suggested on every edit.
      _commandField.onValueChanged.AddListener(value => {
        _commandLine = value ?? "";
        Suggest();
        Later(FillFound);
      });
      // Runs the line only when the field was left with Enter.
      _commandField.onEndEdit.AddListener(_ => {
        // onEndEdit also fires when focus is lost, so only a held Enter runs the line.
        if (Keys.Held(KeyCode.Return) ||
          Keys.Held(KeyCode.KeypadEnter)) RunLine();
      });
      FixedButton(row, Loc.T("admin_run"), 90f, false, RunLine);
      if (AdminTools.LocalDevOn)
        FixedButton(row, Loc.T("admin_key"), 80f, false, BindTyped);
      _usageText = Label(_content, "", 14, Muted, TextAnchor.UpperLeft);
      _suggestRow = Row(_content, 30f);
      _commandFound = Stack(_content);
      // The names not chosen, below whichever list the line asked for.
      _commandRest = Stack(_content);
      Suggest();
      FillCommandList();
      // Opened through the palette, the line takes the focus.
      if (_paletteFocus) {
        _paletteFocus = false;
        // The focus is handed over through _focusWanted and applied later, since the field was
        // only just built.
        _focusWanted = _commandField.gameObject;
      }
    }

    static void RunLine() {
      var line = (_commandLine ?? "").Trim();
      if (line.Length == 0) return;
      if (!Allowed()) return;
      // The line is cleared without firing onValueChanged, so that no suggestion pass runs on a
      // stale line.
      _commandLine = "";
      if (_commandField != null) _commandField.SetTextWithoutNotify("");
      // Lines starting with the dev word go through RunDeliberate and not straight to Execute.
      if (FirstWord(line) == DevWord) {
        RunDeliberate(() => AdminTools.Execute(line, AdminTools.Source.Panel));
      } else AdminTools.Execute(line, AdminTools.Source.Panel);
      Suggest();
      Later(FillCommandList);
    }

    // Binds the typed line to a key.
    static void BindTyped() {
      var line = (_commandLine ?? "").Trim();
      if (line.Length == 0) { Say(Loc.T("admin_key_needs_line")); return; }
      BindLine(line);
    }

    // Puts a line in the box and hands the box the caret again.
    static void UseLine(string text) {
      if (_commandField == null) return;
      _commandField.text = text;
      // Scrolls back to the top, where the command line sits.
      if (_scroller != null) _scroller.verticalNormalizedPosition = 1f;
      // Refreshed a frame later, then focused again.
      Later(() => { FillFound(); Refocus(); });
    }

    // Gives the box the caret back, at the end of its text.
    static void Refocus() {
      if (_commandField == null) return;
      var caret = _commandField.GetComponent<CaretEnd>();
      if (caret != null) caret.Pending = true;
      _commandField.ActivateInputField();
    }

    // The part of the line after its last ';', split into words, and which
    // word the caret is on.
    static string Segment(out List<string> words, out int index, out string partial) {
      var line = _commandLine ?? "";
      var cut = line.LastIndexOf(';');
      // Only the part after the last ';' is read.
      var head = cut >= 0 ? line.Substring(0, cut + 1) : "";
      var tail = cut >= 0 ? line.Substring(cut + 1) : line;
      words = AdminTools.Words(tail);
      // A trailing space starts a new, empty word, which is what the next
      // suggestion is for.
      if (tail.Length == 0 || char.IsWhiteSpace(tail[tail.Length - 1])) {
        index = words.Count; partial = ""; return head;
      }
      // Here the tail ends in a non-space character, so words holds at least one entry and the
      // last one is the partial.
      index = words.Count - 1; partial = words[words.Count - 1];
      return head;
    }

    // The verb's usage where the line names one, the palette's help where it
    // does not, and the options offered for the word the caret is on.
    static void Suggest() {
      if (_suggestRow == null) return;
      Clear(_suggestRow);
      var head = Segment(out var words, out var index, out var partial);
      var options = new List<string>();
      var usage = Loc.T("admin_palette_help");
      var typed = (_commandLine ?? "").Trim().Length > 0;
      if (index > 0) {
        var verb = words[0].ToLowerInvariant();
        var found = AdminTools.Find(verb);
        var alias = AdminTools.AliasOf(verb);
        if (found != null) {
          usage = AdminTools.Usage(found);
          // Surplus words reuse the last slot.
          if (found.Args.Length != 0) {
            // The slot for word index i is Args[i - 1], capped at the last slot. With three slots,
            // the fifth word (index 5) reads Args[2].
            var kind = found.Args[Mathf.Min(index - 1, found.Args.Length - 1)];
            // tp's third word on is read as a place.
            if (verb == "tp" && index >= 3) kind = AdminTools.Arg.Place;
            var previous = index >= 2 ? words[index - 1] : "";
            // Past the verb's last slot only places are still offered.
            if (index - 1 < found.Args.Length || kind == AdminTools.Arg.Place)
              options = AdminTools.Candidates(kind, previous).ToList();
          }
        } else if (alias != null) {
          usage = Loc.T("admin_alias_is", verb, alias);
        } else if (verb == OursWord) {
          usage = OursUsage(words);
          options = OursOptions(words, index).ToList();
        } else {
          // A vanilla or other-mod command as the console sees it.
          Terminal.ConsoleCommand command;
          if (AdminTools.Commands != null &&
            AdminTools.Commands.TryGetValue(verb, out command) && command != null) {
            usage = verb + "   " + command.Description;
            if (index == 1) {
              // A console command's tab options are offered only for its first argument. A
              // throwing or null provider gives an empty list, so one bad command cannot break the
              // palette.
              try { options = command.GetTabOptions() ?? new List<string>(); }
              catch (Exception) { options = new List<string>(); }
            }
          }
        }
      }
      // The usage shows only once something is typed.
      if (_usageText != null) {
        _usageText.text = usage;
        _usageText.gameObject.SetActive(typed);
      }
      // The row is hidden on an empty line even when options exist, so nothing is offered before
      // typing starts.
      _suggestRow.gameObject.SetActive(typed && options.Count > 0);
      // At most eight buttons are made, and they follow Rank's order.
      foreach (var option in Rank(options, partial).Take(8)) {
        // Copies taken per option, because the lambda runs later when clicked, after the loop's
        // values have moved on.
        var chosen = option;
        var lead = head;
        var kept = words.Take(index).ToList();
        // Measured to its text rather than left to the row's equal split.
        MakeButton(_suggestRow, option, false, () => UseLine(
            (lead.Length > 0 && !lead.EndsWith(" ", StringComparison.Ordinal)
              ? lead + " " : lead) +
            (kept.Count > 0 ? AdminTools.Join(kept) + " " : "") +
            AdminTools.Quote(chosen) + " "), true)
          .Sized(Mathf.Clamp(option.Length * 8f + 30f, AreaListReach, 240f), 30f);
        Squeeze(_suggestRow.GetChild(_suggestRow.childCount - 1)
          .GetComponent<RectTransform>(), 40f);
      }
    }

    // Names starting with what was typed lead, names holding it follow, so a
    // partial word still shows what it could become.
    static IEnumerable<string> Rank(IEnumerable<string> options, string partial) {
      var needle = (partial ?? "").Trim();
      // Empty options and duplicates are removed before ranking, so each button is shown once.
      var pool = options.Where(o => !string.IsNullOrEmpty(o)).Distinct().ToList();
      // An empty partial returns every distinct option unranked, in the order the source gave
      // them.
      if (needle.Length == 0) return pool;
      // Shortest first, so a partial answer lists Mute before Muted.
      var leading = pool.Where(o => o.StartsWith(needle, StringComparison.OrdinalIgnoreCase))
        .OrderBy(o => o.Length);
      var inside = pool.Where(o => !o.StartsWith(needle, StringComparison.OrdinalIgnoreCase) &&
        o.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(o => o.Length);
      // An option equal to what was typed is dropped, since choosing it would change nothing.
      return leading.Concat(inside).Where(o =>
        !string.Equals(o, needle, StringComparison.OrdinalIgnoreCase));
    }
  }
}
