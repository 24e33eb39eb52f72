/*
 * Builds parts of the admin panel: one household row per tame or companion, a timed refill of that
 * list, setting "levers", the Lighter preset, the admin map controls, memory-cost notes and the
 * two-row navigation. A lever click runs LeverParts to gather the bool settings behind a token,
 * and PullLever to switch them. PullLever saves which ones it switched off in a small store on
 * this computer, so the next pull can switch back only those. Household buttons and HouseholdTick
 * share _houseAt as the time of the next refill. The lever index and the Lighter key set are each
 * built once and cached in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

internal static partial class AdminPanel
{
    /// <summary>
    /// Adds one fixed-width row for a single tame or companion. It reads the live ZDO for follow
    /// state and stance, and every button reads it again when clicked.
    /// </summary>
    private static void HouseRow(Character body, Player player, bool companion)
    {
        ZDO zdo = TameControl.ZdoOf(body);
        // A body with no ZDO gets no row at all, since following and stance both come from it.
        if (zdo == null) return;

        RectTransform row = CardRow(_houseList, 38f);

        // Companions show their m_name and other tames show their hover name.
        Text who = Label(row, companion ? body.m_name : body.GetHoverName(),
            16, Gold, TextAnchor.MiddleLeft, false);
        who.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(who, 154f);

        string doing;
        if (companion)
        {
            ZNetView view = body.GetComponent<ZNetView>();
            // The role text comes from a localisation key made from the role's enum name, so each
            // role value needs a matching "compb_role_" entry.
            doing = Loc.T("compb_role_" + CompanionRole.Read(view).ToString());

            // What it is doing, next to the role it was given.
            var job = CompanionJobs.Read(zdo, out _);
            if (job != JobKind.None) doing += ", " + CompanionJobs.JobTitle(job);
        }
        else
        {
            doing = Shown(body.m_name);
        }
        Text what = Label(row, doing, 14, TextColor, TextAnchor.MiddleLeft, false);
        what.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(what, 150f);

        // Current health is rounded up, so a tame at 0.4 health shows 1 and not 0. The maximum is
        // rounded to the nearest whole number.
        int hp = Mathf.CeilToInt(body.GetHealth());
        int hpMax = Mathf.RoundToInt(body.GetMaxHealth());
        Text health = Label(row, Loc.T("barr_health", hp, hpMax), 14, TextColor, TextAnchor.MiddleLeft, false);
        Sized(health, 90f);

        Text mood = Label(row, Mood(body, zdo, companion), 14, TextColor, TextAnchor.MiddleLeft, false);
        Sized(mood, 100f);

        Text doingNow = Label(row, Doing(body, zdo, companion, player), 13, TextColor, TextAnchor.MiddleLeft, false);
        doingNow.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(doingNow, -1f, -1f, 1f);

        Character picked = body;
        // The tame follows this player when the ZDO's follow string is exactly the player's name.
        bool following = zdo.GetString(ZDOVars.s_follow, string.Empty) == player.GetPlayerName();
        // The label names the action a click would take, and the button is highlighted while the
        // tame is following.
        SmallButton(row, Loc.T(following ? "house_stay" : "house_follow"), 104f, following, () =>
        {
            // Ask again from zdo, not from `following`, which is frozen at
            // the value you saw when you opened the tab.
            if (zdo.GetString(ZDOVars.s_follow, string.Empty) == player.GetPlayerName()) HouseholdControl.Stay(picked);
            else HouseholdControl.Follow(picked);
            // Moves the next refill to one second after the click, so the list is rebuilt soon and
            // shows the new order.
            _houseAt = Time.unscaledTime + 1f;
        });

        int stance = HouseholdControl.StanceOf(zdo);
        SmallButton(row, HouseholdControl.StanceName(stance), 130f, stance != 0, () =>
        {
            // Steps the stance 0 → 1 → 2 → 0 from the value stored now, not the one seen when the
            // row was built. For example, stance 2 becomes (2 + 1) % 3 = 0.
            HouseholdControl.SetStance(picked, (HouseholdControl.StanceOf(zdo) + 1) % 3);
            _houseAt = Time.unscaledTime + 1f;
        });

        // One door into what a companion has strapped on.
        if (companion && CompanionLoadout.On)
        {
            SmallButton(row, Loc.T("cai_house_gear"), 90f, false, () =>
            {
                // Distance is checked at click time, so a companion that walked away since the row
                // was built is refused with a message.
                if (Vector3.Distance(player.transform.position, picked.transform.position) > LoutReach)
                {
                    Tell(Loc.T("barr_loadout_far", picked.m_name));
                    return;
                }
                // Only one of these windows at a time.
                CloseHousehold();
                OpenLoadout(picked, null);
            });
        }
    }

    /// <summary>
    /// Refill the household while it is open, so what you have just
    /// told one of yours to do is what it says it is doing.
    /// </summary>
    internal static void HouseholdTick()
    {
        // Does nothing unless the household window is open.
        if (_house == null) return;

        Player player = Player.m_localPlayer;
        // The window closes if there is no local player, the player is dead, or tames are switched
        // off.
        if (player == null || player.IsDead() || !HouseholdControl.TamesOn)
        {
            CloseHousehold();
            return;
        }
        // Cancel closes the window, but not while the player is typing in a field.
        if (ControllerUi.CancelPressed() && !Typing())
        {
            CloseHousehold();
            return;
        }
        if (Time.unscaledTime < _houseAt) return;

        // Between clicks the list refills every 1.5 seconds. A click that set _houseAt one second
        // ahead wins until that time passes.
        _houseAt = Time.unscaledTime + 1.5f;
        FillHousehold();
    }

    /// <summary>
    /// Where this computer keeps what its levers switched off, beside
    /// the preset store.
    /// </summary>
    private static string LeverStorePath =>
        Path.Combine(Path.GetDirectoryName(PresetStorePath), LeverStoreName);

    /// <summary>
    /// Index from a token to the LeverSwitches rows behind it, built on first use. Each row is
    /// listed under its own subgroup token (row[2]) and under the second entry of that subgroup's
    /// SettingSubgroups row. A lever on either token therefore reaches it. Rows whose row[2] is not
    /// in SubgroupIndex are left out.
    /// </summary>
    private static Dictionary<string, List<string[]>> LeversByToken
    {
        get
        {
            if (_leversByToken != null) return _leversByToken;

            var map = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
            foreach (string[] row in LeverSwitches)
            {
                if (!SubgroupIndex.TryGetValue(row[2], out int subgroup)) continue;
                AddLever(map, row[2], row);
                AddLever(map, SettingSubgroups[subgroup][1], row);
            }
            _leversByToken = map;
            return map;
        }
    }

    /// <summary>
    /// Gets or creates the list for a token, so one token can gather rows from several subgroups.
    /// </summary>
    private static void AddLever(Dictionary<string, List<string[]>> map, string token, string[] row)
    {
        if (!map.TryGetValue(token, out List<string[]> rows))
        {
            rows = new List<string[]>();
            map[token] = rows;
        }
        rows.Add(row);
    }

    /// <summary>
    /// Returns the bool settings behind a token, each with its current value and whether this
    /// player may change it. The result is an empty list when there are no settings, no token, or
    /// an unknown token.
    /// </summary>
    private static List<LeverPart> LeverParts(string token)
    {
        var parts = new List<LeverPart>();
        var config = Plugin.Settings;
        if (config == null || token == null
            || !LeversByToken.TryGetValue(token, out var rows)) return parts;

        // "headed" is true only on a connected client that is not the server. In single player and
        // on the server, every part can be reached.
        bool headed = ZNet.instance != null && !ZNet.instance.IsServer();
        bool wants = headed && LocalAdmin();

        foreach (string[] row in rows)
        {
            // Rows hold the key at index 0 and the section at index 1. ConfigDefinition takes the
            // section first.
            var definition = new ConfigDefinition(row[1], row[0]);
            if (!config.ContainsKey(definition)) continue;

            ConfigEntryBase entry = config[definition];
            // Only bool entries become lever parts. Missing and non-bool rows are skipped.
            if (entry == null || entry.SettingType != typeof(bool)) continue;

            string full = Full(definition);
            bool synced = ConfigSync.IsSynced(full);
            // What this client has written, or what the server currently
            // holds for it.
            string raw = headed && synced
                ? ConfigSync.EffectiveValue(full) ?? entry.GetSerializedValue()
                : entry.GetSerializedValue();

            parts.Add(new LeverPart
            {
                Definition = definition,
                Entry = entry,
                Synced = synced,
                On = IsTrue(raw),
                Reachable = !headed || !synced || wants
            });
        }
        return parts;
    }

    /// <summary>
    /// Gets or creates the named dictionary inside folder. A value of any other type under that
    /// name is replaced.
    /// </summary>
    private static Dictionary<string, object> MapOf(Dictionary<string, object> folder, string name)
    {
        if (folder.TryGetValue(name, out object found) && found is Dictionary<string, object> existing)
            return existing;

        var map = new Dictionary<string, object>();
        folder[name] = map;
        return map;
    }

    /// <summary>
    /// Shows the reachable parts. When none are reachable it shows all of them, so a locked lever
    /// still shows the real state.
    /// </summary>
    private static List<LeverPart> LeverView(List<LeverPart> parts)
    {
        List<LeverPart> reachable = parts.Where(p => p.Reachable).ToList();
        return reachable.Count > 0 ? reachable : parts;
    }

    private static bool LeverTurnsOff(List<LeverPart> view)
    {
        // The switch shows "on", meaning a pull turns it off, when any part in the view is on.
        return view.Any(p => p.On);
    }

    /// <summary>
    /// Gives all, none, or "some" with counts. For example, 3 of 5 parts on gives the some text
    /// with 3 and 5.
    /// </summary>
    private static string LeverState(List<LeverPart> parts)
    {
        int on = parts.Count(p => p.On);
        if (on == 0) return Loc.T("panel_off");
        if (on != parts.Count) return Loc.T("panel_lever_some", on, parts.Count);
        return Loc.T("panel_on");
    }

    /// <summary>
    /// Switches every reachable part behind a token. When any of them is on, it turns those off and
    /// records each in the lever store. Otherwise it turns back on what the store recorded.
    /// </summary>
    private static void PullLever(string token, string name)
    {
        if (!Allowed()) return;

        // Parts this player cannot change are left out of both the change and the store.
        List<LeverPart> parts = LeverParts(token).Where(p => p.Reachable).ToList();
        if (parts.Count == 0)
        {
            Say(Loc.T("panel_lever_locked"));
            return;
        }

        bool remote = RemotePresets();
        Dictionary<string, object> store = ReadStore(LeverStorePath);
        Dictionary<string, object> folder = FolderOf(store);
        // Turning off wins whenever at least one reachable part is on.
        bool turnOff = LeverTurnsOff(parts);
        // Turning on puts back only what was remembered, when anything was.
        bool remembered = !turnOff
            && parts.Any(p => MapOf(folder, LeverWhere(p, remote)).ContainsKey(p.Definition.Key));

        var changes = new List<Change>();
        foreach (LeverPart part in parts)
        {
            Dictionary<string, object> map = MapOf(folder, LeverWhere(part, remote));
            string key = part.Definition.Key;
            if (turnOff)
            {
                if (part.On)
                {
                    // Only parts that were on are recorded, so a setting that was already off
                    // stays off when the lever is pulled back. For example, with A and C on and B
                    // off, the next pull turns A and C back on and leaves B off.
                    map[key] = "true";
                    changes.Add(new Change { Definition = part.Definition, Entry = part.Entry, Value = "false" });
                }
            }
            else
            {
                // On this path every reachable part is off. It is turned on if nothing was
                // recorded, or if its own key was recorded.
                bool restore = !remembered || map.ContainsKey(key);
                string was = map.TryGetValue(key, out object stored) && stored is string text ? text : "true";
                // The record is cleared whether or not the part is restored, so the store only
                // holds what is currently switched off by a lever.
                map.Remove(key);
                if (restore && IsTrue(was))
                    changes.Add(new Change { Definition = part.Definition, Entry = part.Entry, Value = "true" });
            }
        }
        // The store is written even with no changes, which keeps the removals from the step above.
        WriteStore(store, LeverStorePath);

        string label = Loc.T("panel_lever_label", name);
        if (changes.Count > 0)
        {
            // The undo point is taken before the changes are sent, and only when there is
            // something to send.
            TakeUndo(label, remote);
            SendChanges(changes, label, out _);
        }
        // The message also appears when the count is zero.
        Say(Loc.T(turnOff ? "panel_lever_said_off" : "panel_lever_said_on", name, changes.Count));
        RefreshSettings(true);
    }

    private static string LeverWhere(LeverPart part, bool remote)
    {
        // Synced settings changed while presets go to the server are recorded apart from local
        // ones. Server values and this computer's values then keep separate memories.
        return remote && part.Synced ? LeverServer : LeverLocal;
    }

    /// <summary>
    /// Puts a lever switch on the right of a fold's header. It shrinks the header label to make
    /// room, and clicking runs PullLever for the token.
    /// </summary>
    private static void LeverOn(RectTransform fold, Text label, string token, string name)
    {
        List<LeverPart> parts = LeverParts(token);
        // Tokens with no bool settings get no switch.
        if (parts.Count == 0) return;

        List<LeverPart> view = LeverView(parts);
        bool reachable = view.Any(p => p.Reachable);
        // "held" counts parts this player cannot change. For example, 5 parts with 2 reachable
        // gives 3. It is zero when nothing is reachable, because the view then holds all of them.
        int held = reachable ? parts.Count - view.Count : 0;

        // Leaves 182 units free on the right of the label for the switch.
        Stretch(label.rectTransform, label.rectTransform.offsetMin.x, 0f, 182f, 0f);
        RectTransform holder = NewRect("Lever", fold);
        // The switch is placed by hand, so the fold's layout group does not move it.
        holder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        Anchor(holder, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f),
            new Vector2(-8f, 0f), new Vector2(LeverWidth, -4f));

        Button lever = MakeSwitch(holder, LeverTurnsOff(view), LeverState(view), true);
        Stretch((RectTransform)lever.transform, 0f, 0f, 0f, 0f);
        lever.interactable = reachable;
        lever.GetComponent<SwitchLook>().Paint();

        string about = AboutTitle(name) + "\n\n" + Loc.T("panel_lever_about", name)
            + (reachable ? "" : "\n\n<color=#a99bb0>" + Loc.T("panel_lever_locked") + "</color>")
            + (held > 0 ? "\n\n<color=#a99bb0>" + Loc.T("panel_lever_held", held) + "</color>" : "");
        lever.gameObject.AddComponent<Look>().Enter = () => ShowAbout(Wrap(about, null), true);

        // The token and name are copied into locals that the click handler keeps.
        string target = token;
        string shown = name;
        lever.onClick.AddListener(() => PullLever(target, shown));
    }

    // A capsule knob at the end of its track, with the state word beside it.
    private static Button MakeSwitch(Transform parent, bool on, string text, bool trackRight)
    {
        RectTransform root = NewRect("Switch", parent);
        // A clear image covering the whole switch is the button's target, so a click anywhere on
        // it counts.
        Image hit = root.gameObject.AddComponent<Image>();
        hit.color = new Color(0f, 0f, 0f, 0f);

        // trackRight places the track at the right end and the text on the left. Otherwise the two
        // are swapped.
        float side = trackRight ? 1f : 0f;
        RectTransform trackRect = NewRect("Track", root);
        Anchor(trackRect, new Vector2(side, 0.5f), new Vector2(side, 0.5f), new Vector2(side, 0.5f),
            Vector2.zero, new Vector2(40f, 20f));
        Image track = Fill(trackRect.gameObject, Pill, Deep);
        // Track, ring and knob take no raycasts, so clicks fall through to the root image.
        track.raycastTarget = false;

        RectTransform ringRect = NewRect("Ring", trackRect);
        Stretch(ringRect, 0f, 0f, 0f, 0f);
        Image ring = Fill(ringRect.gameObject, PillRing, Edge);
        ring.raycastTarget = false;

        RectTransform knob = NewRect("Knob", trackRect);
        knob.sizeDelta = new Vector2(14f, 14f);
        Image knobImage = Fill(knob.gameObject, Pill, Muted);
        knobImage.raycastTarget = false;

        Text label = Label(root, text, 14, TextColor,
            trackRight ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft, false);
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 10;
        label.resizeTextMaxSize = 14;
        // The label is inset 48 units on the track's side: 40 for the track and 8 for the gap.
        Stretch(label.rectTransform, trackRight ? 0f : 48f, 0f, trackRight ? 48f : 0f, 0f);

        Button button = root.gameObject.AddComponent<Button>();
        // No keyboard or pad navigation and no built-in colour change. SwitchLook paints every
        // state.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.transition = Selectable.Transition.None;
        button.targetGraphic = hit;
        // Focus is dropped after each click.
        button.onClick.AddListener(Unfocus);

        SwitchLook look = root.gameObject.AddComponent<SwitchLook>();
        look.Track = track;
        look.Ring = ring;
        look.Knob = knob;
        look.KnobImage = knobImage;
        look.Label = label;
        look.On = on;
        look.Paint();
        return button;
    }

    /// <summary>
    /// Updates an existing switch in place. It does nothing for a null button or one without a
    /// SwitchLook, and null text becomes empty.
    /// </summary>
    private static void SetSwitch(Button button, bool on, string text)
    {
        SwitchLook look = button != null ? button.GetComponent<SwitchLook>() : null;
        if (look == null) return;

        look.On = on;
        if (look.Label != null) look.Label.text = text ?? "";
        look.Paint();
    }

    /// <summary>
    /// The setting keys the Lighter game preset switches off, read once
    /// from the list shipped inside the assembly.
    /// </summary>
    internal static HashSet<string> LighterSwitches()
    {
        // The set is cached after the first read, including an empty set after a failure, so the
        // list is never read twice.
        if (_lighter != null) return _lighter;

        // Keys are matched without regard to case.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (Stream stream = typeof(AdminPanel).Assembly.GetManifestResourceStream(LighterData))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning("The Lighter game preset is missing its list (CysaRa.Data.lighter-game.json), so it changes nothing.");
                }
                else
                {
                    using (var reader = new StreamReader(stream))
                    {
                        // The list must be an object whose "off" array holds objects with a "key"
                        // string. Anything else adds nothing.
                        var off = (Supporters.MiniJson.Parse(reader.ReadToEnd()) as IDictionary)?["off"] as IList;
                        if (off != null)
                        {
                            foreach (object item in off)
                            {
                                if (!(item is IDictionary entry)) continue;
                                string key = entry["key"] as string;
                                // Keys are trimmed, and blank ones are skipped.
                                if (key != null && key.Trim().Length > 0) keys.Add(key.Trim());
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Lighter game preset could not read its list, so it changes nothing: " + e.Message);
        }
        _lighter = keys;
        return _lighter;
    }

    /// <summary>
    /// Turns off each sendable setting whose trimmed key is in the Lighter set and that is not
    /// already "false", so settings already off are not sent again.
    /// </summary>
    private static List<Change> LighterChanges(bool remote)
    {
        HashSet<string> lighter = LighterSwitches();
        var changes = new List<Change>();
        foreach (SettingRow row in Sendable())
        {
            if (lighter.Contains(row.Definition.Key.Trim()) && !Same(Now(row, remote), "false"))
                changes.Add(new Change { Definition = row.Definition, Entry = row.Entry, Value = "false" });
        }
        return changes;
    }

    private static void LoadLighter()
    {
        if (!Allowed()) return;
        // Where the current values are read from, and where changes are sent, depend on whether
        // presets go to the server.
        Apply(LighterChanges(RemotePresets()), Loc.T("admin_preset_lighter"), true);
    }

    private static void MapRows(Transform parent)
    {
        _mapBox = NewRect("AdminMap", parent);
        VerticalLayoutGroup rows = _mapBox.gameObject.AddComponent<VerticalLayoutGroup>();
        rows.spacing = 6f;
        rows.childControlWidth = true;
        rows.childControlHeight = true;
        rows.childForceExpandWidth = true;
        rows.childForceExpandHeight = false;

        // FillMap is subscribed to MapChanged only once, however many times the tab is built. It
        // always fills the newest _mapBox.
        if (!_mapHooked)
        {
            _mapHooked = true;
            AdminTools.MapChanged += FillMap;
        }
        FillMap();
    }

    private static void FillMap()
    {
        // Does nothing once there is no map box.
        if (_mapBox == null) return;

        Clear(_mapBox);
        SubHeader(_mapBox, Loc.T("admin_map_title"));

        RectTransform toggles = Row(_mapBox, 40f);
        MapToggle(toggles, "admin_map_all", AdminTools.MapAllOn, "all");
        MapToggle(toggles, "admin_map_fog", AdminTools.MapFogOn, "fog");
        MapToggle(toggles, "admin_map_click", AdminTools.MapClickOn, "click");

        if (AdminTools.MapAllOn)
        {
            int across = Across;
            // Lays six kind buttons out in rows of Across, padding the last row with spacers. For
            // example, with Across = 4 the rows are kinds 0 to 3, then 4 and 5 with two spacers.
            for (int first = 0; first < 6; first += across)
            {
                RectTransform kinds = Row(_mapBox, 40f);
                for (int i = 0; i < across; i++)
                {
                    if (first + i < 6) MapKindButton(kinds, first + i);
                    else Spacer(kinds);
                }
            }
            // The count note replaces the waiting text once AdminTools reports it is no longer
            // waiting.
            Note(_mapBox, AdminTools.MapWaiting
                ? Loc.T("admin_map_waiting")
                : Loc.T("admin_map_count", AdminTools.MapPinCount, AdminTools.MapPlaceCount, 400));
        }
        if (AdminTools.MapClickOn)
            Note(_mapBox, Loc.T("admin_map_click_hint"));
    }

    /// <summary>
    /// The click runs the console command for the opposite state. For example, fog shown off runs
    /// "cysara map fog on".
    /// </summary>
    private static void MapToggle(Transform row, string key, bool on, string word)
    {
        Sized(MakeButton(row, Loc.T(key, Loc.T(on ? "panel_on" : "panel_off")), on,
            () => Run("cysara map " + word + (on ? " off" : " on")), false), 0f, 38f, 1f);
    }

    private static void MapKindButton(Transform row, int kind)
    {
        Sized(MakeButton(row, AdminTools.MapKindLabel(kind), AdminTools.MapKindOn(kind), () =>
        {
            // Permission is checked again at click time.
            if (Allowed()) AdminTools.MapToggleKind(kind);
        }, false), 0f, 38f, 1f);
    }

    /// <summary>
    /// A feature index outside SettingFeatures costs 0.
    /// </summary>
    static int MemoryOf(int feature)
    {
        return feature < 0 || feature >= SettingFeatures.Length
            ? 0 : FeatureMemory.Mb(SettingFeatures[feature][0]);
    }

    /// <summary>
    /// Gives an empty string when the cost is 0, so callers can always append it.
    /// </summary>
    static string MemoryNote(int feature)
    {
        int mb = MemoryOf(feature);
        return mb > 0
            ? "   <color=#a99bb0>·   " + Loc.T("memcost_about", mb) + "</color>" : "";
    }

    /// <summary>
    /// What a setting in the row asks of the machine, or 0: only for the
    /// mod's own settings, and only the one that switches its feature.
    /// </summary>
    static int MainMemory(SettingRow row)
    {
        // Gives 0 for other mods' settings, for rows with no feature in range, and for any key
        // other than the feature's switch key (index 2, compared without regard to case).
        if (row == null || !row.Mod.Ours) return 0;
        int feature = FeatureOf(row);
        if (feature < 0 || feature >= SettingFeatures.Length
            || !string.Equals(SettingFeatures[feature][2], row.Definition.Key,
                   StringComparison.OrdinalIgnoreCase)) return 0;
        return MemoryOf(feature);
    }

    /// <summary>
    /// The cost, written on the card as a muted line. Fold settings
    /// leave it out.
    /// </summary>
    static void MemoryLabel(Transform card, SettingRow row)
    {
        // Settings inside a fold get no memory line.
        if (_inFold) return;
        int mb = MainMemory(row);
        if (mb <= 0) return;
        Text memory = Label(card, Loc.T("memcost_about", mb),
            13, Muted, TextAnchor.MiddleLeft, false);
        memory.horizontalOverflow = HorizontalWrapMode.Wrap;
        memory.verticalOverflow = VerticalWrapMode.Truncate;
        memory.resizeTextForBestFit = true;
        memory.resizeTextMinSize = 9;
        memory.resizeTextMaxSize = 13;
        Sized(memory, 96f);
        Squeeze(memory, 0f);
    }

    static string MemoryAbout(SettingRow row)
    {
        int mb = MainMemory(row);
        return mb > 0 ? "\n" + Loc.T("memcost_line", mb) : "";
    }

    /// <summary>
    /// Returns the first place in NavOrder that lists the tab, or Home when none does.
    /// </summary>
    static Nav NavOf(Tab tab)
    {
        foreach (Nav nav in NavOrder)
        {
            if (Array.IndexOf(NavLeaves[nav], tab) >= 0) return nav;
        }
        return Nav.Home;
    }

    static List<Tab> LeavesOf(Nav nav)
    {
        // Players who are not admins only see public tabs, so a place can end up with no pages.
        bool admin = PanelAdmin();
        return NavLeaves[nav].Where(tab => admin || PublicTab(tab)).ToList();
    }

    /// <summary>
    /// Every page this panel is allowed to open, in the order the
    /// rail reaches them.
    /// </summary>
    static List<Tab> ReachableTabs()
    {
        var reached = new List<Tab>();
        foreach (Nav nav in NavOrder) reached.AddRange(LeavesOf(nav));
        return reached;
    }

    static string NavName(Nav nav)
    {
        return Loc.T("panel_nav_" + nav.ToString().ToLowerInvariant());
    }

    static string TabName(Tab tab)
    {
        // Audit uses its own label key, and every other tab uses a key made from its lowercase
        // name.
        return tab == Tab.Audit ? Loc.T("audit_button") : Loc.T("panel_tab_" + tab.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Builds two rows pinned to the top of the panel. The places row sits 66 to 100 units down,
    /// and the pages row 104 to 134 units down.
    /// </summary>
    static void BuildNav(RectTransform panel)
    {
        // ── Row 1: the places ════════════════════════════════
        RectTransform nav = NewRect("Tabs", panel);
        nav.anchorMin = new Vector2(0f, 1f);
        nav.anchorMax = new Vector2(1f, 1f);
        nav.pivot = new Vector2(0.5f, 1f);
        nav.offsetMin = new Vector2(18f, -100f);
        nav.offsetMax = new Vector2(-18f, -66f);
        HorizontalLayoutGroup cols = nav.gameObject.AddComponent<HorizontalLayoutGroup>();
        cols.spacing = 6f;
        cols.childControlWidth = true;
        cols.childControlHeight = true;
        cols.childForceExpandWidth = true;
        cols.childForceExpandHeight = true;

        // _navButtons is indexed in the same order as NavOrder.
        _navButtons = new Button[NavOrder.Length];
        for (int i = 0; i < NavOrder.Length; i++)
        {
            // Each iteration copies its place so that every button opens its own place.
            Nav target = NavOrder[i];
            _navButtons[i] = MakeButton(nav, NavName(target), false, () => OpenNav(target), true);
        }

        // ── Row 2: the pages under the place you are on ══════════════
        _leafRow = NewRect("SubTabs", panel);
        _leafRow.anchorMin = new Vector2(0f, 1f);
        _leafRow.anchorMax = new Vector2(1f, 1f);
        _leafRow.pivot = new Vector2(0.5f, 1f);
        _leafRow.offsetMin = new Vector2(18f, -134f);
        _leafRow.offsetMax = new Vector2(-18f, -104f);
        HorizontalLayoutGroup leafCols = _leafRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        leafCols.spacing = 6f;
        leafCols.childControlWidth = true;
        leafCols.childControlHeight = true;
        // Page buttons keep their own widths and line up on the left, unlike place buttons, which
        // share the row evenly.
        leafCols.childForceExpandWidth = false;
        leafCols.childForceExpandHeight = true;
        leafCols.childAlignment = TextAnchor.MiddleLeft;
    }

    /// <summary>
    /// Stays on the current page if it belongs to this place, and otherwise opens the place's first
    /// page. A place with no pages shows the not-admin text.
    /// </summary>
    static void OpenNav(Nav nav)
    {
        List<Tab> leaves = LeavesOf(nav);
        if (leaves.Count == 0)
        {
            Say(NotAdminText());
            return;
        }

        Open(leaves.Contains(_tab) ? _tab : leaves[0]);
    }
}
