using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;
using Valheim.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class RadialMenu
    {
        // Adds this mod's page to Valheim's own radial menu, while the setting is on and there's something to show.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RadialBase), "ConstructRadial")]
        private static void AddPage(RadialBase __instance, List<RadialMenuElement> elements)
        {
            // Does nothing while the setting is off or missing, and only acts on the game's own
            // top-level radial config. The nested pages this mod builds never get a second page
            // added.
            if (elements == null || Plugin.RadialMenuPage == null || !Plugin.RadialMenuPage.Value) return;
            if (!(__instance.CurrentConfig is ValheimRadialConfig)) return;
            if (RadialData.SO == null || RadialData.SO.GroupElement == null) return;
            try
            {
                // With no buttons to show, the page is left out altogether rather than added
                // empty.
                if (Entries().Count == 0) return;
                // The page config is made once and reused. HideAndDontSave keeps it out of the
                // scene and stops it being unloaded between menus.
                if (_page == null)
                {
                    _page = ScriptableObject.CreateInstance<Page>();
                    _page.hideFlags = HideFlags.HideAndDontSave;
                }
                GroupElement page = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
                page.Init(_page, __instance.CurrentConfig, __instance);
                elements.Add(page);
                // Logged only on the first add, since the menu is rebuilt each time it opens.
                if (!_loggedPage)
                {
                    _loggedPage = true;
                    Plugin.Log.LogInfo("Added the CysaRa page to the radial menu: " + Entries().Count.ToString()
                        + " buttons and Change keys.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't add the CysaRa page to the radial menu: " + e.Message);
            }
        }

        private static readonly MethodInfo NameSetter = SafeAccess.Setter(typeof(RadialMenuElement), "Name");
        private static readonly MethodInfo SubTitleSetter = SafeAccess.Setter(typeof(RadialMenuElement), "SubTitle");
        private static readonly List<Entry> ExtrasCache = new List<Entry>();
        private static readonly HashSet<string> AllowedExact = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> AllowedTypes = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> FailedLogged = new HashSet<string>(StringComparer.Ordinal);

        // One action on the radial menu: what it says, which icon, and what it does.
        internal sealed class Entry
        {
            public readonly string Label;
            public readonly string Icon;
            public readonly Action Run;
            public readonly Func<bool> On;
            // The full name of the method it calls, checked against what the server allows.
            public readonly string Method;
            // Set only on a setting change, so the page can show whether it may be changed and its value.
            public readonly SettingActions.Change Setting;
            public Func<bool> Locked;

            public Entry(string label, string icon, Action run, Func<bool> on, string method = null,
                SettingActions.Change setting = null)
            {
                Label = label;
                Icon = icon;
                Run = run;
                On = on;
                Method = method;
                Setting = setting;
            }
        }

        // The pages behind the menus, made once and kept out of the scene.
        private static KeysPage _keysPage;
        private static Page _page;
        private static bool _loggedPage;

        // A picked button, run once the menu has closed.
        private static Entry _queued;
        private static int _queuedFrame;
        private static bool _checkedKeys;

        internal sealed class Page : ScriptableObject, IRadialConfig
        {
            public string LocalizedName
            {
                get { return "CysaRa"; }
            }

            public Sprite Sprite
            {
                get { return IconFor("MeadTasty"); }
            }

            public void InitRadialConfig(RadialBase radial)
            {
                Build(radial);
            }
        }

        internal sealed class KeysPage : ScriptableObject, IRadialConfig
        {
            public string LocalizedName
            {
                get { return Loc.T("feata_change_keys"); }
            }

            public Sprite Sprite
            {
                get { return IconFor("Chain"); }
            }

            public void InitRadialConfig(RadialBase radial)
            {
                BuildKeys(radial);
            }
        }

        // Valheim's sprites are drawn for a menu with room; the mod's share the wheel, so they go in smaller.
        private const float IconScale = 0.7f;

        // A picked button runs once the menu has closed, not in the frame of the click that picked it.
        private static void Build(RadialBase radial)
        {
            // Name and SubTitle are set by reflection. If either setter wasn't found, the page
            // stays empty rather than showing unnamed buttons.
            if (NameSetter == null || SubTitleSetter == null) return;

            List<RadialMenuElement> elements = new List<RadialMenuElement>();
            foreach (Entry entry in Entries())
            {
                GroupElement element = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
                NameSetter.Invoke(element, new object[] { entry.Label });
                Sprite sprite = IconFor(entry.Icon);
                element.Icon.gameObject.SetActive(sprite != null);
                element.Icon.sprite = sprite;
                element.Icon.rectTransform.localScale = new Vector3(IconScale, IconScale, 1f);

                // A copy per loop pass, so each delegate holds its own entry.
                Entry picked = entry;
                element.Interact = delegate
                {
                    // Picking a button only queues it; Tick runs it after the menu has closed. A
                    // second pick in the same menu replaces the first.
                    _queued = picked;
                    _queuedFrame = Time.frameCount;
                    return true;
                };
                element.CloseOnInteract = delegate { return true; };

                if (entry.On != null)
                {
                    bool isOn = SafeOn(entry);
                    element.Activated = isOn ? 1f : 0f;
                    // A server-locked toggle gets the server's on/off wording, so it reads
                    // differently from one the player set. A throwing Locked or On check counts as
                    // false.
                    string state = entry.Locked != null && SafeLocked(entry)
                        ? (isOn ? "radialhud_server_on" : "radialhud_server_off")
                        : (isOn ? "feata_on" : "feata_off");
                    SubTitleSetter.Invoke(element, new object[] { Loc.T(state) });
                }
                else if (entry.Setting != null)
                {
                    // A hosted setting greys out a player who can't change it, and names what it's set to.
                    bool allowed = SettingActions.MayChange(entry.Setting);
                    // Lit only for a toggle the player may change that is on right now.
                    element.Activated = allowed && entry.Setting.Toggle && SettingActions.IsOn(entry.Setting) ? 1f : 0f;
                    SubTitleSetter.Invoke(element, new object[]
                        { allowed ? SettingActions.ValueText(entry.Setting) : Loc.T("feata_radial_method_blocked") });
                }
                else if (entry.Method != null && !MethodAllowed(entry.Method))
                {
                    // A method the server doesn't allow shows as blocked instead of a button that can only be refused.
                    element.Activated = 0f;
                    SubTitleSetter.Invoke(element, new object[] { Loc.T("feata_radial_method_blocked") });
                }

                elements.Add(element);
            }

            // Left out when HouseholdControl returns null.
            RadialMenuElement household = HouseholdControl.Entry(radial, _page);
            if (household != null) elements.Add(household);

            // Made once and reused, like the main page.
            if (_keysPage == null)
            {
                _keysPage = ScriptableObject.CreateInstance<KeysPage>();
                _keysPage.hideFlags = HideFlags.HideAndDontSave;
            }
            GroupElement keysLink = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
            // The main page is passed in as the parent, so the keys page can lead back to it.
            keysLink.Init(_keysPage, _page, radial);
            elements.Add(keysLink);

            radial.ConstructRadial(elements);
        }

        // The change-keys menu: every key the mod answers to, under the name its own settings box gives it,
        // with the key it has now. Picking one listens for the new key.
        private static void BuildKeys(RadialBase radial)
        {
            if (NameSetter == null || SubTitleSetter == null) return;

            List<RadialMenuElement> elements = new List<RadialMenuElement>();
            foreach (KeyValuePair<string, ConfigEntryBase> row in KeySettings())
            {
                GroupElement element = UnityEngine.Object.Instantiate<GroupElement>(RadialData.SO.GroupElement);
                NameSetter.Invoke(element, new object[] { row.Key });
                SubTitleSetter.Invoke(element, new object[] { KeyText(row.Value) });
                element.Icon.gameObject.SetActive(false);

                var picked = row;
                element.Interact = delegate
                {
                    // The rebind is queued like any other button, so it only starts listening
                    // after the menu has closed.
                    _queued = new Entry(picked.Key, "", () => StartRebind(picked.Key, picked.Value), null);
                    _queuedFrame = Time.frameCount;
                    return true;
                };
                element.CloseOnInteract = delegate { return true; };
                elements.Add(element);
            }
            radial.ConstructRadial(elements);
        }

        // Every key setting of the mod, under the name its settings box gives it, sorted by that name,
        // then Better UI's HUD edit key when it's there.
        private static List<KeyValuePair<string, ConfigEntryBase>> KeySettings()
        {
            var list = new List<KeyValuePair<string, ConfigEntryBase>>();
            if (Plugin.PlanModeKey != null)
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in
                    Plugin.PlanModeKey.ConfigFile.OrderBy(p => p.Key.Key).ToList())
                {
                    // Only keyboard-shortcut and plain key-code settings are listed; every other
                    // setting in the file is skipped.
                    if (pair.Value.SettingType == typeof(KeyboardShortcut) || pair.Value.SettingType == typeof(KeyCode))
                        list.Add(new KeyValuePair<string, ConfigEntryBase>(pair.Key.Key, pair.Value));
                }
            }
            ConfigEntry<KeyCode> hud = BetterUiKey();
            if (hud != null) list.Add(new KeyValuePair<string, ConfigEntryBase>(Loc.T("feata_betterui_key"), hud));
            return list;
        }

        private static string KeyText(ConfigEntryBase entry)
        {
            object value = entry.BoxedValue;
            if (value is KeyboardShortcut shortcut)
                return shortcut.MainKey == KeyCode.None ? Loc.T("feata_not_set") : shortcut.ToString();
            KeyCode key = value is KeyCode ? (KeyCode)value : KeyCode.None;
            return key == KeyCode.None ? Loc.T("feata_not_set") : key.ToString();
        }

        private static ConfigEntryBase _rebinding;
        private static string _rebindingLabel;
        private static float _rebindingSince;
        private static KeyCode[] _allKeys;

        private static void StartRebind(string label, ConfigEntryBase entry)
        {
            _rebinding = entry;
            _rebindingLabel = label;
            _rebindingSince = Time.time;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                Loc.T("feata_press_new_key", label, KeyText(entry)));
        }

        // Polled every frame while one is being changed: the first key pressed becomes the key, Backspace
        // clears it, and fifteen seconds of nothing leaves it as it was. Escape is never taken as a key.
        private static void ListenForKey()
        {
            Player player = Player.m_localPlayer;
            // A missing player or more than fifteen seconds without a key both end the rebind with
            // the old key kept. The message is only shown when there is a player to show it to.
            if (player == null || Time.time - _rebindingSince > 15f)
            {
                if (player != null) player.Message(MessageHud.MessageType.Center,
                    Loc.T("feata_no_key_pressed", _rebindingLabel, KeyText(_rebinding)));
                _rebinding = null;
                return;
            }
            // The first 0.2 seconds are ignored so the press that picked the row isn't read as the
            // new key.
            if (Time.time - _rebindingSince < 0.2f) return;

            // On a controller, B cancels and leaves the key as it was, same as Escape. It is polled because
            // the menu is still open and still catching that button, so nothing else would ever hear it.
            if (ControllerUi.CancelPressed())
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("feata_key_stays", _rebindingLabel, KeyText(_rebinding)));
                _rebinding = null;
                return;
            }

            // Built once. Escape, controller B, both main mouse buttons and the modifiers are
            // never taken as a main key. Escape and B cancel, the mouse buttons pick rows, and the
            // modifiers are read alongside the main key. Distinct drops the enum's duplicate
            // values.
            if (_allKeys == null)
                _allKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k =>
                    k != KeyCode.None && k != KeyCode.Escape && k != KeyCode.JoystickButton1
                    && k != KeyCode.Mouse0 && k != KeyCode.Mouse1
                    && Array.IndexOf(Modifiers, k) < 0).Distinct().ToArray();

            KeyCode pressed = KeyCode.None;
            // Only the first match in enum order counts when several keys go down in the same
            // frame.
            foreach (KeyCode key in _allKeys) if (Input.GetKeyDown(key)) { pressed = key; break; }
            if (pressed == KeyCode.None) return;

            ConfigEntryBase entry = _rebinding;
            // Cleared before the write, so a setter that throws doesn't leave the listener
            // running.
            _rebinding = null;
            bool clear = pressed == KeyCode.Backspace;
            // Backspace clears the binding and takes no modifiers. Any other key keeps whichever
            // modifiers are held at that moment, so Ctrl held with F7 gives Ctrl+F7.
            KeyCode[] mods = clear
                ? new KeyCode[0]
                : Modifiers.Where(m => Keys.Held(m)).ToArray();
            if (entry.SettingType == typeof(KeyboardShortcut))
                entry.BoxedValue = clear ? KeyboardShortcut.Empty : new KeyboardShortcut(pressed, mods);
            else
                entry.BoxedValue = clear ? KeyCode.None : pressed;
            // The change is written to disk even when the config file doesn't save on set, so it
            // survives a restart.
            if (!entry.ConfigFile.SaveOnConfigSet) entry.ConfigFile.Save();

            string result = clear ? Loc.T("feata_key_cleared", _rebindingLabel) : Loc.T("feata_key_now", _rebindingLabel, KeyText(entry));
            Plugin.Log.LogInfo("Radial menu: " + result);
            player.Message(MessageHud.MessageType.Center, result);
            // Clearing the flag makes the next Tick run the clash check against the new key.
            _checkedKeys = false;
        }

        // Run from the mod's Update: listens for a new key while one is being changed,
        // and runs what was picked once the menu has gone (same frame would also act on the click that picked it).
        internal static void Tick()
        {
            if (_rebinding != null) ListenForKey();
            // Runs every frame, even when no key is being changed; it is told whether one is, so a
            // key pressed to rebind isn't also acted on as an action key.
            KeyActions.Tick(_rebinding != null);

            // The frame check keeps a button from running in the same frame as the click that
            // queued it, and the radial check waits for the menu to be gone. A queued button stays
            // queued while the menu is still showing.
            if (_queued != null && Time.frameCount > _queuedFrame && !Hud.InRadial())
            {
                Entry entry = _queued;
                // Cleared before running, so a button that throws is not retried every frame.
                _queued = null;
                Run(entry);
            }
            // Checked once per run after a character exists, and again whenever a rebind resets
            // the flag.
            if (!_checkedKeys && Player.m_localPlayer != null)
            {
                _checkedKeys = true;
                WarnKeyClash();
            }
        }

        // A method button runs only when the server allows it; a failure is logged once and shown to the player.
        internal static void Run(Entry entry)
        {
            if (Player.m_localPlayer == null) return;
            // Checked again at run time, since the server's list or the player's admin status can
            // change after the menu was drawn.
            if (entry.Method != null && !MethodAllowed(entry.Method))
            {
                Plugin.Log.LogInfo("Radial menu: refused " + entry.Method + " for " + entry.Label
                    + ", the server hasn't allowed it.");
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Loc.T("feata_radial_method_refused", entry.Method));
                return;
            }
            try
            {
                entry.Run();
            }
            catch (Exception e)
            {
                // A method button's real error comes wrapped by Invoke, so the inner message is
                // shown instead.
                string reason = e is TargetInvocationException && e.InnerException != null
                    ? e.InnerException.Message : e.Message;
                // Logged once per label and reason, but shown to the player on every failure.
                if (FailedLogged.Add(entry.Label + "|" + reason))
                    Plugin.Log.LogWarning("Radial menu button " + entry.Label + " failed: " + reason);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("feata_button_failed", entry.Label, reason));
            }
        }

        // Refused unless the server lists it, by its full name or by its type followed by .*.
        // Server and the local admin are allowed everything.
        internal static bool MethodAllowed(string full)
        {
            try
            {
                // Everything is allowed with no network, on the server, and for the local admin.
                if (ZNet.instance == null || ZNet.instance.IsServer() || AdminPanel.LocalAdmin()) return true;
                // Comma or semicolon separated, read again whenever the text changes.
                string text = Plugin.RadialMenuAllowedMethods?.Value ?? "";
                // Parsed again only when the text differs from what was last read. Blank items are
                // skipped, and ".*" alone adds nothing.
                if (text != _allowedText)
                {
                    _allowedText = text;
                    AllowedExact.Clear();
                    AllowedTypes.Clear();
                    foreach (string raw in text.Split(',', ';'))
                    {
                        string item = raw.Trim();
                        if (item.EndsWith(".*", StringComparison.Ordinal))
                        {
                            string type = item.Substring(0, item.Length - 2).Trim();
                            if (type.Length > 0) AllowedTypes.Add(type);
                        }
                        else if (item.Length > 0)
                            AllowedExact.Add(item);
                    }
                }
                if (AllowedExact.Contains(full)) return true;
                int dot = full.LastIndexOf('.');
                // "A.B.Run" is allowed when "A.B.*" is listed. A name with no dot, or one starting
                // with a dot, only passes by an exact match.
                return dot > 0 && AllowedTypes.Contains(full.Substring(0, dot));
            }
            catch (Exception e)
            {
                if (FailedLogged.Add("allowed|" + e.Message))
                    Plugin.Log.LogWarning("Radial menu: couldn't check the allowed methods, refusing: " + e.Message);
                // Any error while checking refuses the method, and each distinct message is logged
                // once.
                return false;
            }
        }

        private static bool SafeLocked(Entry entry)
        {
            try { return entry.Locked(); } catch { return false; }
        }

        private static bool SafeOn(Entry entry)
        {
            try { return entry.On(); } catch { return false; }
        }

        // The extras text and the allowed-methods text they were last parsed from.
        private static string _extrasText;
        private static string _allowedText;

        // What's on the menu: this mod's own things first, then whatever the extras setting says.
        private static List<Entry> Entries()
        {
            List<Entry> list = new List<Entry>();

            // Entries() runs on every menu build, so each flag is read fresh and only allowed
            // features appear.
            if (Plans.Allowed)
                list.Add(new Entry(Loc.T("feata_plan_mode"), "Hammer", Plans.Toggle, () => Plans.Active));
            if (BuildCamera.Allowed)
                list.Add(new Entry(Loc.T("feata_build_camera"), "Lantern", BuildCamera.Toggle, () => BuildCamera.Active));
            if (WorldGrid.Allowed)
                list.Add(new Entry(Loc.T("feata_world_grid"), "Hammer", WorldGrid.Toggle, () => WorldGrid.On));
            if (ZoneBorders.Allowed)
                list.Add(new Entry(Loc.T("feata_zone_borders"), "Hammer", ZoneBorders.Toggle, () => ZoneBorders.On));
            if (Excavation.Allowed)
                list.Add(new Entry(Loc.T("feata_excavation"), "PickaxeAntler", Excavation.OpenFromRadial, null));
            if (Groups.Any)
                list.Add(new Entry(Groups.RadialLabel(), "Coins", Groups.FromRadial, null));
            if (UpgradeTree.On)
                list.Add(new Entry(UpgradeTree.RadialLabel(), "Coins", UpgradeTree.FromRadial, null));
            // One row per quickslot item and one eat row when there's food in the food slots.
            SlotEntries(list);
            list.Add(new Entry(Loc.T("feata_guide"), "Coins", () => AdminPanel.OpenFromRadial(false), null));
            if (AdminPanel.AdminAvailable)
                list.Add(new Entry(Loc.T("feata_admin_panel"), "Wishbone", () => AdminPanel.OpenFromRadial(true), null));
            HudToggles.Add(list);

            list.AddRange(Extras());
            return list;
        }

        // Quickslot rows only appear for an item in that slot; the eat row only with food in the food slots.
        private static void SlotEntries(List<Entry> list)
        {
            if (!SlotsApi.IsActive()) return;
            List<ItemDrop.ItemData> quick = SlotsApi.GetQuickItems();
            // The slot number is kept in its own variable so each delegate uses its own slot. The
            // label counts from one, so slot 0 shows as 1.
            for (int i = 0; i < quick.Count; i++)
            {
                ItemDrop.ItemData item = quick[i];
                if (item?.m_shared == null) continue;
                int slot = i;
                string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
                list.Add(new Entry(Loc.T("slots_radial_quick", slot + 1, name),
                    item.m_dropPrefab != null ? item.m_dropPrefab.name : "Torch",
                    () => SlotsApi.UseQuickSlot(slot), () => item.m_equipped));
            }
            foreach (ItemDrop.ItemData item in SlotsApi.GetFoodItems())
            {
                if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                list.Add(new Entry(Loc.T("slots_radial_eat"),
                    item.m_dropPrefab != null ? item.m_dropPrefab.name : "CookedMeat",
                    () => SlotsApi.EatFromFoodSlots(), null));
                // Only one eat row is added, however many food slots hold food.
                break;
            }
        }

        private static readonly KeyCode[] Modifiers = new[]
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt
        };

        private static List<Entry> Extras()
        {
            string text = Plugin.RadialMenuExtras?.Value ?? "";
            // The parsed list is reused until the text changes. Callers get the shared list
            // itself, not a copy.
            if (text == _extrasText) return ExtrasCache;

            _extrasText = text;
            ExtrasCache.Clear();
            foreach (string raw in text.Split(';'))
            {
                int cut = raw.IndexOf('=');
                // Parts without "=", or with nothing before it, are skipped.
                if (cut <= 0) continue;
                string label = raw.Substring(0, cut).Trim();
                string target = raw.Substring(cut + 1).Trim();

                Entry entry = ParseExtra("Radial menu extras", label, target);
                if (entry != null) ExtrasCache.Add(entry);
            }
            return ExtrasCache;
        }

        // A single extras line's action, as what the menu runs when the button is picked.
        internal static Entry ParseExtra(string source, string label, string target)
        {
            string icon = "";
            // Anything after "|" is read as an icon only when it starts with "icon:". Either way
            // it is cut off from the target.
            int at = target.IndexOf('|');
            if (at >= 0)
            {
                string tail = target.Substring(at + 1).Trim();
                if (tail.StartsWith("icon:", StringComparison.OrdinalIgnoreCase)) icon = tail.Substring(5).Trim();
                target = target.Substring(0, at).Trim();
            }
            if (label.Length == 0) return null;

            if (target.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
            {
                KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(target.Substring(4).Trim());
                // Deserialize gives no main key for a name it doesn't know, and that is taken as a
                // bad line.
                if (shortcut.MainKey == KeyCode.None)
                {
                    Plugin.Log.LogWarning(source + ": " + label + " has a key the game doesn't know: " + target
                        + ". Use Unity key names like F7, P or LeftControl.");
                    return null;
                }
                return new Entry(label, icon, () => VirtualKeys.Press(shortcut), null);
            }

            if (target.StartsWith("method:", StringComparison.OrdinalIgnoreCase))
            {
                string full = target.Substring(7).Trim();
                MethodInfo method = FindMethod(full);
                if (method == null)
                {
                    Plugin.Log.LogWarning(source + ": " + label + " points at " + full
                        + ", which isn't a public static method with no arguments in any loaded mod.");
                    return null;
                }
                // The full name is kept so the server's allow list is checked when the button is
                // drawn and when it is run.
                return new Entry(label, icon, () => method.Invoke(null, null), null, full);
            }

            // An in-client setting (Hud, Hud outside combat, and the rest of SettingActions'
            // set), written as toggle:Hud, disable:Hud or step:Hud.
            if (SettingActions.IsSettingAction(target))
            {
                SettingActions.Change change = SettingActions.Parse(source, label, target);
                return change == null ? null : new Entry(label, icon, () => SettingActions.Run(change), null, null, change);
            }

            // An admin panel command, run the same way a key runs it.
            if (target.StartsWith("command:", StringComparison.OrdinalIgnoreCase))
            {
                string line = target.Substring(8).Trim();
                if (line.Length == 0)
                {
                    Plugin.Log.LogWarning(source + ": " + label + " has command: with nothing after it. Write an admin panel command, like command: god.");
                    return null;
                }
                return new Entry(label, icon, () => AdminTools.Execute(line, AdminTools.Source.Key), null);
            }

            Plugin.Log.LogWarning(source + ": " + label + " needs key:, method:, toggle:, step: or command: in front of " + target + ".");
            return null;
        }

        // `Some.Full.Type.MethodName`, a public static method with no arguments, found by name
        // so the mod works with other mods without being built against them.
        private static MethodInfo FindMethod(string full)
        {
            try
            {
                int dot = full.LastIndexOf('.');
                // The dot must split a non-empty type name from a non-empty method name.
                if (dot <= 0 || dot >= full.Length - 1) return null;
                Type type = AccessTools.TypeByName(full.Substring(0, dot));
                // Open generic types and methods can't be invoked without type arguments, so they
                // are turned down.
                if (type == null || type.ContainsGenericParameters) return null;
                MethodInfo method = type.GetMethod(full.Substring(dot + 1),
                    BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (method == null || method.ContainsGenericParameters) return null;
                return method;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Radial menu extras: couldn't look up " + full + ": " + e.Message);
                return null;
            }
        }

        private static UnityEngine.Sprite IconFor(string prefab)
        {
            // Returns no icon before ObjectDB exists, and for a name that isn't an item prefab.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            GameObject dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = dropPrefab != null ? dropPrefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.GetIcon() : null;
        }

        private const string BetterUiGuid = "MK_BetterUI";
        private static System.Reflection.FieldInfo _betterUiEditing;
        private static System.Reflection.FieldInfo _betterUiLayer;
        private static System.Reflection.FieldInfo _betterUiEnabled;
        private static System.Reflection.MethodInfo _betterUiShow;
        private static bool _betterUiLooked;

        private static PluginInfo BetterUi()
        {
            PluginInfo info;
            // Only counts as present when the plugin has loaded an instance.
            return Chainloader.PluginInfos.TryGetValue(BetterUiGuid, out info) && info.Instance != null ? info : null;
        }

        private static void FindBetterUi()
        {
            // The lookup runs once per session, even when Better UI is missing.
            if (_betterUiLooked) return;
            _betterUiLooked = true;
            PluginInfo info = BetterUi();
            if (info == null) return;

            Assembly asm = info.Instance.GetType().Assembly;
            Type hud = asm.GetType("BetterUI.GameClasses.BetterHud");
            Type custom = asm.GetType("BetterUI.Patches.CustomHud");
            if (hud != null)
            {
                _betterUiEditing = AccessTools.Field(hud, "isEditing");
                _betterUiLayer = AccessTools.Field(hud, "activeLayer");
                _betterUiEnabled = AccessTools.Field(hud, "enablePlayerHudEditing");
            }
            if (custom != null)
                _betterUiShow = AccessTools.Method(custom, "ShowTemplates", new[] { typeof(bool), typeof(int) });

            // Direct toggling needs all four members. Missing any one falls back to pressing the
            // key.
            bool usable = _betterUiEditing != null && _betterUiLayer != null && _betterUiEnabled != null && _betterUiShow != null;
            Plugin.Log.LogInfo(usable
                ? "Better UI found: the radial menu opens its HUD editor directly."
                : "Better UI found, but not the parts this version of CysaRa knows, so the radial menu "
                + "presses its HUD editor key instead.");
        }

        // Better UI's own HUD edit key, from its config.
        private static ConfigEntry<KeyCode> BetterUiKey()
        {
            PluginInfo info = BetterUi();
            if (info == null) return null;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
                if (pair.Key.Key == "togglePlayerHudEditModeKey" && pair.Value is ConfigEntry<KeyCode> found) return found;
            return null;
        }

        private static bool BetterUiEditing()
        {
            FindBetterUi();
            return _betterUiEditing != null && _betterUiEditing.GetValue(null) is bool on && on;
        }

        // Better UI's HUD edit mode, switched directly when its fields are there, else by pressing its own key.
        private static void ToggleBetterUi()
        {
            Player player = Player.m_localPlayer;
            FindBetterUi();

            // Switched off in Better UI means there's nothing to bring up.
            if (_betterUiEnabled != null && !(_betterUiEnabled.GetValue(null) is bool enabled && enabled))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("feata_betterui_off"));
                return;
            }

            if (_betterUiEditing != null && _betterUiLayer != null && _betterUiShow != null)
            {
                // Reads the current state and flips it, then tells the editor to match on its
                // active layer.
                bool editing = !BetterUiEditing();
                _betterUiEditing.SetValue(null, editing);
                _betterUiShow.Invoke(null, new object[] { editing, (int)_betterUiLayer.GetValue(null) });
                player.Message(MessageHud.MessageType.Center, Loc.T(editing ? "feata_hud_on" : "feata_hud_off"));
                return;
            }

            // Otherwise the key Better UI's own config has for this does the same, through its own path.
            ConfigEntry<KeyCode> key = BetterUiKey();
            if (key != null)
            {
                VirtualKeys.Press(new KeyboardShortcut(key.Value));
                return;
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("feata_betterui_unreachable"));
        }

        // Better UI's HUD edit key and a plan mode key without modifiers on the same key get in each other's way,
        // so that's checked once a character is in and again after a key changes.
        private static void WarnKeyClash()
        {
            ConfigEntry<KeyCode> key = BetterUiKey();
            if (key == null || key.Value == KeyCode.None || !Plans.Allowed || Plugin.PlanModeKey == null) return;
            KeyboardShortcut plan = Plugin.PlanModeKey.Value;
            // A clash only counts when the plan key has no modifiers; Ctrl+F7 against a plain F7
            // is left alone.
            if (plan.MainKey != key.Value || plan.Modifiers.Any()) return;

            string message = Loc.T("feata_key_clash", key.Value);
            Plugin.Log.LogWarning(message);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
        }
    }
}
