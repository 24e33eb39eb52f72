/*
 * Runs in-game checks of the F9 settings panel and of the starting values the host keeps. Each
 * check is a method or coroutine given a TestPilot.Check, which records findings with Put and
 * verdicts with Expect. The runner methods pass checks to TestPilot.Run one after another, then in
 * finally put back the preview flag, the search text, the panel and the starting values setting.
 * The checks share the panel's static state (_mod, _settingSearch, StartPreview, _entryList,
 * _describe): they set fields, call Open or RefreshSettings, and wait in real time before reading
 * the laid-out UI. Requests are built in memory by PilotRequest and passed straight to
 * OnStartRequest under the local UID, so each check that sends them first sets the setting and
 * calls StartValuesReset itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        /// <summary>
        /// Runs the starting value checks in sequence; each yield waits for t.Run to finish one
        /// check before the next begins. Several checks switch the starting values setting, so its
        /// local value is read first and written back in finally. The finally block runs when the
        /// sequence ends or when its enumerator is disposed early.
        /// </summary>
        private static IEnumerator PilotF9Char(TestPilot t)
        {
            bool wasOn = StartValuesSetting != null && StartValuesSetting.LocalValue;
            try
            {
                // The mark checks touch no starting values, and the later checks each set the
                // setting and the store they need, so none leans on what the one before left.
                yield return t.Run("f9char1205", "the mark follows how each setting is handled", _ => PilotMarkCounts(_));
                yield return t.Run("f9char1205", "F9 shows the mark on own settings and not on server ones", _ => PilotMarkShown(_), 90f);
                yield return t.Run("f9char1205", "off: the server answers nothing", _ => PilotOffSilent(_));
                yield return t.Run("f9char1205", "the host keeps starting values in its own file", _ => PilotStore(_));
                yield return t.Run("f9char1205", "a new character takes only values it never changed", _ => PilotTake(_));
                yield return t.Run("f9char1205", "F9 shows the starting value actions", _ => PilotActionsShown(_, "f9char_action"), 90f);
            }
            finally
            {
                // Clears what the panel checks leave set: the preview flag, the search filter and
                // the open panel.
                StartPreview = false;
                _settingSearch = "";
                Close();
                // Guarded because wasOn is false when the setting does not exist, and there is
                // then nothing to write back.
                if (StartValuesSetting != null) StartValuesSetting.Entry.BoxedValue = wasOn;
            }
        }
        // Asks how every visible row came out: how many labels there are, how many are cut or too small, and
        // whether each control sits inside the one row it belongs to. Laid-out rectangles only; nothing renders.
        private static void PilotRowCheck(TestPilot.Check c, string starter, bool wantStarter)
        {
            // Forces a layout pass so that rectangles and each label's cachedTextGenerator match
            // the last refresh; without it the counts could read a stale layout.
            Canvas.ForceUpdateCanvases();
            int cutLabels = 0;
            int labelCount = 0;
            int starterWords = 0;
            var bad = new List<string>();
            // Takes labels from both Look and SwitchLook rows. Inactive objects are searched too,
            // but only labels active in the hierarchy are kept, so hidden rows are left out.
            var labels = _entryList.GetComponentsInChildren<Look>(true).Where(look => look.Label != null && look.Label.gameObject.activeInHierarchy).Select(look => look.Label).ToList();
            labels.AddRange(_entryList.GetComponentsInChildren<SwitchLook>(true).Where(look => look.Label != null && look.Label.gameObject.activeInHierarchy).Select(look => look.Label));
            foreach (Text label in labels)
            {
                TextGenerator generator = label.cachedTextGenerator;
                // A label with no generated lines or no text was never drawn, and is neither
                // counted nor judged.
                if (generator.lineCount == 0 || string.IsNullOrEmpty(label.text)) continue;
                labelCount++;
                if (label.text == starter) starterWords++;
                // With best fit on, the size that matters is the one the generator picked, not the
                // configured fontSize.
                int used = label.resizeTextForBestFit ? generator.fontSizeUsedForBestFit : label.fontSize;
                // Fewer visible characters than the text holds means the label was truncated.
                bool shortened = generator.characterCountVisible < label.text.Length;
                // A label passes only when it is one line, untruncated and at least size 13. For
                // example, a best-fit label shrunk to 11 is logged as "text 1 lines at 11" and
                // counted.
                if (generator.lineCount == 1 && !shortened && used >= 13) continue;
                cutLabels++;
                bad.Add(label.text + " " + generator.lineCount + " lines at " + used + (shortened ? " cut" : ""));
            }

            int outOfRow = 0;
            int narrowSliders = 0;
            var corners = new Vector3[4];
            var innerCorners = new Vector3[4];
            // Only active horizontal groups named Setting count as rows; the false argument leaves
            // inactive ones out.
            foreach (HorizontalLayoutGroup group in _entryList.GetComponentsInChildren<HorizontalLayoutGroup>(false).Where(g => g.gameObject.name == "Setting"))
            {
                var row = (RectTransform)group.transform;
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
                // gives the left edge and index 2 the right edge.
                row.GetWorldCorners(corners);
                for (int i = 0; i < row.childCount; i++)
                {
                    var child = row.GetChild(i) as RectTransform;
                    // Inactive children and children with ignoreLayout set are skipped, because
                    // the layout group does not place them.
                    if (child == null || !child.gameObject.activeSelf) continue;
                    var le = child.GetComponent<LayoutElement>();
                    if (le != null && le.ignoreLayout) continue;
                    child.GetWorldCorners(innerCorners);
                    // A child fails when either horizontal edge passes the row's edge by more than
                    // half a unit in world space; only horizontal overflow is checked.
                    if (innerCorners[2].x > corners[2].x + 0.5f || innerCorners[0].x < corners[0].x - 0.5f)
                    {
                        outOfRow++;
                        bad.Add(child.gameObject.name + " leaves its row");
                    }
                    // Sliders are judged by their local rect width against AreaListReach.
                    if (child.GetComponent<Slider>() != null && child.rect.width < AreaListReach)
                    {
                        narrowSliders++;
                        bad.Add("slider " + child.rect.width.ToString("0") + " px");
                    }
                }
            }

            c.Put("labels_seen", labelCount);
            c.Put("starter_buttons", starterWords);
            // Only the first PresetLimit problems go into the summary.
            c.Put("wrong", string.Join(" | ", bad.Take(PresetLimit).ToArray()));
            // More than ten laid-out labels is required as proof that the list filled; fewer fails
            // even when nothing else is wrong.
            c.Expect(labelCount > 10, "only " + labelCount + " labels were laid out");
            c.Expect(cutLabels == 0, cutLabels + " labels wrap, are cut or are smaller than 13");
            c.Expect(outOfRow == 0, outOfRow + " controls leave their row");
            c.Expect(narrowSliders == 0, narrowSliders + " sliders are narrower than 60 px");
            // wantStarter flips the last check. With starting values shown, at least one label
            // must equal the Starter text; without them, none may.
            c.Expect(wantStarter ? starterWords > 0 : starterWords == 0, wantStarter ? "no Starter buttons were shown" : "Starter buttons are shown to a player without them");
        }

        /// <summary>
        /// Shows the Compass row with starting values off and no preview, scrolls it into view,
        /// runs the row check expecting no Starter button, and saves a screenshot named shot.
        /// </summary>
        private static IEnumerator PilotPlainShown(TestPilot.Check c, string shot)
        {
            StartValuesSetting.Entry.BoxedValue = false;
            StartValuesReset();
            StartPreview = false;
            _mod = OursWord;
            _settingSearch = "Compass";
            Open(Tab.Settings);
            // Waits in real time, which keeps counting when the game's time scale is zero, so the
            // tab can build.
            yield return new WaitForSecondsRealtime(2f);
            // Expect returns its verdict, so a tab that failed to open ends the check here instead
            // of failing on null fields below.
            if (!c.Expect(_panel != null && _entryList != null, "the settings tab did not open")) yield break;
            Text title = PilotNameOf(SettingWords.Title("Compass"));
            if (title != null)
            {
                // The title's parent is the row rectangle to scroll to. If the title is missing,
                // the row check still runs on wherever the list stands.
                var area = title.transform.parent as RectTransform;
                var scroll = _entryList.GetComponentInParent<ScrollRect>();
                if (area != null && scroll != null && scroll.content != null)
                {
                    // Bring the row's top edge up to the top of the list
                    Canvas.ForceUpdateCanvases();
                    RectTransform content = scroll.content;
                    // Maps the row's top edge into the content's space and measures how far it
                    // sits below the content's top.
                    Vector3 top = content.InverseTransformPoint(area.TransformPoint(new Vector3(0f, area.rect.yMax, 0f)));
                    float fromTop = content.rect.yMax - top.y;
                    // The scrollable range is the content height minus the viewport height, or
                    // minus the scroll rect's own height when no viewport is set.
                    float height = content.rect.height - (scroll.viewport != null ? scroll.viewport.rect.height : ((RectTransform)scroll.transform).rect.height);
                    // Position 1 is the top, so the row lands 8 units below the view's top. For
                    // example, content 1000 high in a 400 viewport gives a range of 600, and a row
                    // 308 down gives 1 - 300/600 = 0.5. A range of 1 or less means there is
                    // nothing to scroll.
                    scroll.verticalNormalizedPosition = height > 1f ? 1f - Mathf.Clamp01((fromTop - 8f) / height) : 1f;
                }
            }
            // One more second lets the scroll position take effect before rectangles are measured.
            yield return new WaitForSecondsRealtime(1f);
            c.Put("language", Loc.Current());
            // Passes the localized Starter label so the row check can count buttons that carry it;
            // none may appear here.
            PilotRowCheck(c, Loc.T("panel_start_button"), false);
            yield return PilotShot(c, shot);
        }

        // Checks the setting rows with and without the Starter buttons in each listed language.
        private static IEnumerator PilotF9CharLang(TestPilot t)
        {
            bool wasOn = StartValuesSetting != null && StartValuesSetting.LocalValue;
            try
            {
                // Each language runs both row checks. Screenshot names carry the language, so
                // shots from different languages do not overwrite each other.
                string[] languages = { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };
                for (int i = 0; i < languages.Length; i++)
                {
                    string lang = languages[i];
                    // The panel is closed before switching language and again between the two
                    // checks, so each check opens its own panel.
                    Close();
                    PilotLanguage.Use(lang);
                    yield return new WaitForSecondsRealtime(1f);
                    yield return t.Run("f9charlang", lang + ": with Starter every row button sits on one line inside its row", _ => PilotActionsShown(_, "f9char_action_" + lang), 90f);
                    Close();
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return t.Run("f9charlang", lang + ": without Starter every row button sits on one line inside its row", _ => PilotPlainShown(_, "f9char_plain_" + lang), 90f);
                }
            }
            finally
            {
                // The language is restored first, then the same cleanup as in PilotF9Char runs.
                PilotLanguage.Restore();
                StartPreview = false;
                _settingSearch = "";
                Close();
                if (StartValuesSetting != null) StartValuesSetting.Entry.BoxedValue = wasOn;
            }
        }

        // Asks how the settings were marked, against how each is handled: OnlyYours for a player option for now,
        // OnlyYours never for a server setting
        private static void PilotMarkCounts(TestPilot.Check c)
        {
            // Tallies every plugin setting by how ConfigSync handles it, and compares that with
            // whether OnlyYours marks it.
            int synced = 0, marked = 0, options = 0, optionsMarked = 0, wrong = 0;
            foreach (ConfigDefinition def in Plugin.Settings.Keys)
            {
                string setting = def.Section + "/" + def.Key;
                // want is the mark: a synced setting must not have it, and a local setting that is
                // not a player option must have it.
                bool want = ConfigSync.OnlyYours(setting);
                if (ConfigSync.IsSynced(setting))
                {
                    synced++;
                    if (want) {wrong++; c.Note("synced but marked: " + setting);}
                }
                else
                {
                    // Player options are counted, and tallied again when marked; a local
                    // non-option without the mark adds to wrong. For example, a synced setting
                    // that OnlyYours returns true for adds one to wrong and notes "synced but
                    // marked".
                    if (ConfigSync.IsOption(setting)) {options++; if (want) optionsMarked++;}
                    else if (!want) {wrong++; c.Note("local but not marked: " + setting);}
                    if (want) marked++;
                }
            }
            c.Put("synced", synced);
            c.Put("marked", marked);
            c.Put("options", options);
            c.Put("options_marked_solo", optionsMarked);
            c.Expect(wrong == 0, wrong + " settings marked against how they are handled");
            // Every player option must carry the mark, so the two option counts must match.
            c.Expect(optionsMarked == options, "in a solo world every player option is the player's own, " + optionsMarked + " of " + options + " marked");
            c.Expect(!ConfigSync.OnlyYours("0 - Features/Starting values for new players"), "the new server setting must not be marked");
            c.Expect(ConfigSync.OnlyYours(PilotPlainKey), "Panel scale must be marked");
        }

        /// <summary>
        /// Finds a setting row's title label. The text must equal search, or start with search
        /// followed by two spaces, so a title with text appended after it still matches. Inactive
        /// labels are searched too; the first one whose nearest Look is named Setting wins, and
        /// null means there is no such row.
        /// </summary>
        private static Text PilotNameOf(string search)
        {
            foreach (var text in _entryList.GetComponentsInChildren<Text>(true))
            {
                if (text.text == null) continue;
                if ((text.text != search && !text.text.StartsWith(search + "  ", StringComparison.Ordinal))) continue;
                Look look = text.GetComponentInParent<Look>();
                if (look != null && look.gameObject.name == "Setting") return text;
            }
            return null;
        }

        /// <summary>
        /// Saves a screenshot into a shots folder beside the pilot's output folder and records its
        /// path under shot_ plus the name.
        /// </summary>
        private static IEnumerator PilotShot(TestPilot.Check c, string name)
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
            Directory.CreateDirectory(dir);
            // Waits for the end of the frame so the capture holds the rendered panel.
            yield return new WaitForEndOfFrame();
            string file = Path.Combine(dir, name + ".png");
            // ScreenCapture is looked up by reflection from its module. If the type or method is
            // not found, the null checks skip the capture, but the path is still recorded.
            var cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            cap?.GetMethod("CaptureScreenshot", new[] {typeof(string)})?.Invoke(null, new object[] {file});
            c.Put("shot_" + name, file);
            // Pauses a second before the next step changes the screen.
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Fakes a pointer entering the first active Setting row that has an Enter handler; the
        /// mark checks then read _describe. With no such row it only waits.
        /// </summary>
        private static IEnumerator PilotHover(TestPilot.Check c)
        {
            Look look = _entryList.GetComponentsInChildren<Look>().FirstOrDefault(l => l.Enter != null && l.gameObject.name == "Setting");
            if (look != null) look.OnPointerEnter(null);
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Checks the mark in three steps on one open panel: first the Compass title and its help
        /// text, then a server setting, then a screenshot of the whole unfiltered page.
        /// </summary>
        private static IEnumerator PilotMarkShown(TestPilot.Check c)
        {
            // tag is the localized mark text that titles are searched for.
            string tag = Loc.T("panel_yours_tag");
            _mod = OursWord;
            _settingSearch = "Compass";
            Open(Tab.Settings);
            yield return new WaitForSecondsRealtime(2f);
            if (!c.Expect(_panel != null && _entryList != null && _describe != null, "the settings tab did not open")) yield break;
            Text own = PilotNameOf(SettingWords.Title("Compass"));
            c.Put("own_title", own == null ? null : own.text);
            c.Expect(own != null && own.text.Contains(tag), "the Compass title carries the just you mark");
            // The mark must not recolour the title, so the title colour is compared with
            // TextColor.
            c.Expect(own != null && own.color == TextColor, "the marked title keeps the normal text colour");
            yield return PilotHover(c);
            c.Put("own_about", _describe.text);
            c.Expect(_describe.text.Contains(Loc.T("panel_about_yours_option")), "the help box says the player option is just yours for now");
            yield return PilotShot(c, "f9char_mark");

            // Rebuilds the list with a new filter on the already open panel, then waits for it to
            // settle.
            _settingSearch = "Stack size multiplier";
            RefreshSettings(true);
            yield return new WaitForSecondsRealtime(1.5f);
            Text server = PilotNameOf(SettingWords.Title("Stack size multiplier"));
            c.Put("server_title", server == null ? null : server.text);
            c.Expect(server != null && !server.text.Contains(tag), "a server setting has no mark");
            yield return PilotHover(c);
            // Neither the own-setting help line nor the player-option help line may appear for a
            // server setting.
            c.Expect(!_describe.text.Contains(Loc.T("panel_about_yours")) && !_describe.text.Contains(Loc.T("panel_about_yours_option")), "a server setting has no just yours line");
            yield return PilotShot(c, "f9char_server");

            _settingSearch = "";
            _mod = OursWord;
            RefreshSettings(true);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return PilotShot(c, "f9char_page");
        }

        /// <summary>
        /// Writes a request in this order: op, pair count, each key then its value, key count, each
        /// key. Null values or keys write a count of 0, so StartClear with one key writes op, 0, 1,
        /// key.
        /// </summary>
        private static ZPackage PilotRequest(string op, IEnumerable<KeyValuePair<string, string>> values, IEnumerable<string> keys)
        {
            var pkg = new ZPackage();
            pkg.Write(op);
            // Both sequences are turned into lists first, so each Count is written before the
            // items it counts.
            var pairs = (values ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            var cleared = (keys ?? Enumerable.Empty<string>()).ToList();
            pkg.Write(pairs.Count);
            foreach (KeyValuePair<string, string> pair in pairs) {pkg.Write(pair.Key); pkg.Write(pair.Value);}
            pkg.Write(cleared.Count);
            foreach (string key in cleared) pkg.Write(key);
            // Rewinds so the reader starts at the op rather than at the end of what was written.
            pkg.SetPos(0);
            return pkg;
        }

        /// <summary>
        /// With the setting off, sends a set request from the local UID and expects no opened
        /// store, no file and no starting value actions.
        /// </summary>
        private static void PilotOffSilent(TestPilot.Check c)
        {
            StartValuesSetting.Entry.BoxedValue = false;
            StartValuesReset();
            // RecentRequests is cleared before every fake request in these checks.
            RecentRequests.Clear();
            OnStartRequest(ZNet.GetUID(), PilotRequest(StartSet, new[] {new KeyValuePair<string, string>(PilotOwnKey, "true")}, null));
            // StartFilePath may return null, which the file check accepts as no file.
            string file = StartFilePath();
            c.Put("file", file);
            c.Expect(_startStore == null, "with the setting off the server did not even open its store");
            c.Expect(file == null || !File.Exists(file), "with the setting off no file is written");
            c.Expect(!StartActionsShown(), "with the setting off F9 shows no starting value actions");
        }

        /// <summary>
        /// Sends one set request with four pairs: the own Compass key, Panel scale, a server key
        /// and a key that matches no setting. Only the first two may be kept, both in the file and
        /// in StartKnown.
        /// </summary>
        private static void PilotStore(TestPilot.Check c)
        {
            StartValuesSetting.Entry.BoxedValue = true;
            StartValuesReset();
            RecentRequests.Clear();
            long self = ZNet.GetUID();
            OnStartRequest(self, PilotRequest(StartSet, new[]
            {
                new KeyValuePair<string, string>(PilotOwnKey, "true"),
                new KeyValuePair<string, string>(PilotPlainKey, "1.1"),
                new KeyValuePair<string, string>(PilotServerKey, "5"),
                new KeyValuePair<string, string>("1 - Quality of Life/No such setting", "true")
            }, null));
            string path = StartFilePath();
            c.Put("file", path);
            // A missing file reads as empty text, so the Contains checks fail instead of throwing.
            string text = path != null && File.Exists(path) ? File.ReadAllText(path) : "";
            c.Put("file_text", text);
            // Each kept value appears as the key, a tab, then the value.
            c.Expect(text.Contains("1 - Quality of Life/Compass\ttrue"), "the own setting is in the server file");
            c.Expect(text.Contains("1 - Quality of Life/Panel scale\t1.1"), "Panel scale is in the server file");
            c.Expect(!text.Contains(PilotServerKey), "a server setting is turned down");
            c.Expect(!text.Contains("No such setting"), "an unknown setting is turned down");
            c.Expect(StartKnown.ContainsKey(PilotOwnKey) && StartKnown.Count == 2, "the admin view heard back the two kept values, has " + StartKnown.Count);

            // Clearing Panel scale must leave Compass in both the file and the admin view.
            OnStartRequest(self, PilotRequest(StartClear, null, new[] {PilotPlainKey}));
            text = File.Exists(path) ? File.ReadAllText(path) : "";
            c.Expect(!text.Contains(PilotPlainKey) && text.Contains(PilotOwnKey), "clearing one keeps the other");
            c.Expect(!StartKnown.ContainsKey(PilotPlainKey), "the admin view dropped the cleared one");

            // After a reset the store must read back from the file, which shows that the clear was
            // saved.
            StartValuesReset();
            c.Expect(StartStore() != null && StartStore().Has(PilotOwnKey) && !StartStore().Has(PilotPlainKey), "the file reads back after a reset");

            OnStartRequest(self, PilotRequest(StartClearAll, null, null));
            c.Expect(StartStore().Count == 0, "clear all empties the store");

            // An ask is built by hand because PilotRequest only writes pairs and keys: the op
            // followed by a long, here 123. Sent from the host's own UID, it must serve nothing.
            ZPackage ask = new ZPackage();
            ask.Write(StartAsk);
            ask.Write(123L);
            ask.SetPos(0);
            OnStartRequest(self, ask);
            c.Expect(StartStore().ServedCount == 0, "the host never serves itself");
        }

        /// <summary>
        /// Calls TakeStartValues with three pairs and checks that only the untouched own setting
        /// changes.
        /// </summary>
        private static void PilotTake(TestPilot.Check c)
        {
            ConfigEntryBase own = Plugin.Settings[new ConfigDefinition("1 - Quality of Life", "Compass")];
            ConfigEntryBase plain = Plugin.Settings[new ConfigDefinition("1 - Quality of Life", "Panel scale")];
            string ownBefore = own.GetSerializedValue();
            string plainBefore = plain.GetSerializedValue();
            // Serializes the default the same way stored values are written, so it can be set with
            // SetSerializedValue and compared as text.
            string ownDefault = Serialize(own.DefaultValue, own.SettingType);
            ConfigEntryBase server = Plugin.Settings[new ConfigDefinition("1 - Quality of Life", "Stack size multiplier")];
            string serverBefore = server.GetSerializedValue();
            try
            {
                // Compass at its default stands for a value the player never changed, and Panel
                // scale at 1.3 stands for one the player did change.
                own.SetSerializedValue(ownDefault);
                plain.SetSerializedValue("1.3");
                // The offered value is the opposite of the default, so a take is visible; for
                // example, a default of "false" offers "true".
                string takenValue = ownDefault == "true" ? "false" : "true";
                TakeStartValues(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(PilotOwnKey, takenValue),
                    new KeyValuePair<string, string>(PilotPlainKey, "0.9"),
                    new KeyValuePair<string, string>(PilotServerKey, "5")
                });
                c.Put("own_after", own.GetSerializedValue());
                c.Put("plain_after", plain.GetSerializedValue());
                c.Expect(own.GetSerializedValue() == takenValue, "an untouched own setting took the starting value");
                c.Expect(plain.GetSerializedValue() == "1.3", "a setting the player changed kept his value");
                c.Expect(server.GetSerializedValue() == serverBefore, "a server setting was not taken");
            }
            finally
            {
                // Restores both touched settings and saves, even when a check throws.
                own.SetSerializedValue(ownBefore);
                plain.SetSerializedValue(plainBefore);
                Plugin.Settings.Save();
            }
        }

        /// <summary>
        /// Stores a starting value for Compass through the host path and opens the panel in
        /// preview. Then it checks the row's Starter button, the all-changed action and the row
        /// layout, and finally removes the stored value and its file.
        /// </summary>
        private static IEnumerator PilotActionsShown(TestPilot.Check c, string shot)
        {
            StartValuesSetting.Entry.BoxedValue = true;
            StartValuesReset();
            RecentRequests.Clear();
            // The stored Compass value is what the Starter button's lit state is checked against
            // below.
            OnStartRequest(ZNet.GetUID(), PilotRequest(StartSet, new[] {new KeyValuePair<string, string>(PilotOwnKey, "true")}, null));
            StartPreview = true;
            _mod = OursWord;
            _settingSearch = "Compass";
            Open(Tab.Settings);
            yield return new WaitForSecondsRealtime(2f);
            if (!c.Expect(_panel != null && _entryList != null, "the settings tab did not open")) yield break;
            string button = Loc.T("panel_start_button");
            Text title = PilotNameOf(SettingWords.Title("Compass"));
            // The title's parent is the row strip; the Starter button is the Look in it whose
            // label equals the localized button text.
            Transform strip = title != null ? title.transform.parent : null;
            Look starter = strip != null ? strip.GetComponentsInChildren<Look>(true).FirstOrDefault(look => look.Label != null && look.Label.text == button) : null;
            // Invoking the strip's Enter handler stands in for hovering, before the help text is
            // recorded as about.
            if (strip != null && strip.GetComponent<Look>() != null) strip.GetComponent<Look>().Enter?.Invoke();
            c.Expect(starter != null, "the Compass row has the Starter button");
            c.Expect(starter != null && starter.Active, "the button is lit because the server keeps a starting value for it");
            Look changed = _entryList.GetComponentsInChildren<Look>(true).FirstOrDefault(look => look.Label != null && look.Label.text == Loc.T("panel_start_all"));
            c.Expect(changed != null, "the one action for all changed settings is there");
            // The listing starts at the top, so bring the Compass row up under the search box or it is off the bottom of the panel
            var scroll = _entryList.GetComponentInParent<ScrollRect>();
            if (scroll != null && scroll.content != null && strip is RectTransform area)
            {
                Canvas.ForceUpdateCanvases();
                RectTransform content = scroll.content;
                Vector3 top = content.InverseTransformPoint(area.TransformPoint(new Vector3(0f, area.rect.yMax, 0f)));
                float fromTop = content.rect.yMax - top.y;
                float height = content.rect.height - (scroll.viewport != null ? scroll.viewport.rect.height : ((RectTransform)scroll.transform).rect.height);
                scroll.verticalNormalizedPosition = height > 1f ? 1f - Mathf.Clamp01((fromTop - 8f) / height) : 1f;
                // Records the measured offset so a bad scroll can be read from the results.
                c.Put("compass_row_from_top", fromTop.ToString("0"));
            }
            yield return new WaitForSecondsRealtime(1f);
            c.Put("about", _describe.text);
            c.Put("language", Loc.Current());
            c.Put("label", button);
            // This time at least one Starter label is expected.
            PilotRowCheck(c, button, true);
            yield return PilotShot(c, shot);
            // Cleans up in order: clear all through the handler, read the file path, call
            // StartValuesReset, then delete the file if it exists.
            OnStartRequest(ZNet.GetUID(), PilotRequest(StartClearAll, null, null));
            string file = StartFilePath();
            StartValuesReset();
            if (file != null && File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// Runs the three lever checks in order and closes the panel after the last one.
        /// </summary>
        private static IEnumerator PilotLevers(TestPilot t)
        {
            yield return t.Run("levers1201", "F9 shows a lever on every category and group, and on and off switches for on and off settings", _ => PilotLeverLooks(_), AreaListReach);
            yield return t.Run("levers1201", "a lever that mixes server and own switches shows and pulls the same switches", _ => PilotLeverMixed(_), 30f);
            yield return t.Run("levers1201", "a group lever switches its features off and brings back what was on", _ => PilotLeverPull(_), AreaListReach);
            Close();
        }

        /// <summary>
        /// Tells switches apart by parent name: those under Lever objects are category and group
        /// levers, and those under Setting are setting switches.
        /// </summary>
        private static IEnumerator PilotLeverLooks(TestPilot.Check c)
        {
            _mod = OursWord;
            _settingSearch = "";
            Open(Tab.Settings);
            yield return new WaitForSecondsRealtime(2f);
            if (!c.Expect(_panel != null && _entryList != null, "the settings tab did not open")) yield break;
            int categoryLevers = _entryList.GetComponentsInChildren<SwitchLook>(true).Count(s => s.transform.parent != null && s.transform.parent.name == "Lever");
            c.Put("category_levers", categoryLevers);
            // There must be at least one lever for each entry in PlaceOrder.
            c.Expect(categoryLevers >= PlaceOrder.Length, "fewer category levers than categories: " + categoryLevers);

            // Filters by the localized group name and refreshes the open panel, so that group's on
            // and off settings are listed.
            _settingSearch = Loc.T(PilotLeverGroup);
            RefreshSettings(false);
            yield return new WaitForSecondsRealtime(1f);
            int shown = _entryList.GetComponentsInChildren<SwitchLook>(true).Count(s => s.transform.parent != null && s.transform.parent.name == "Setting");
            c.Put("setting_switches", shown);
            c.Expect(shown > 0, "no on and off setting shows as a switch");
            // Back to the full list for whatever runs after this set
            _settingSearch = "";
            RefreshSettings(false);
        }

        // A lever that mixes a server switch with the player's own counts only the switches the player can pull;
        // a lever with only server switches shows them all
        private static IEnumerator PilotLeverMixed(TestPilot.Check c)
        {
            // Builds one server switch that is on and cannot be reached, plus two of the player's
            // own switches that are off.
            var all = new List<LeverPart> {new LeverPart {Synced = true, On = true, Reachable = false}, new LeverPart {Synced = false, On = false, Reachable = true}, new LeverPart {Synced = false, On = false, Reachable = true}};
            // LeverView is expected to drop the unreachable server switch and leave the two own
            // ones.
            var view = LeverView(all);
            c.Put("view", view.Count);
            c.Expect(view.Count == 2 && view.All(p => p.Reachable), "a player's lever counts switches the server holds");
            // With only the two own switches left, both off, the lever must not offer to turn off
            // and must read the off text.
            c.Expect(!LeverTurnsOff(view), "a player's lever reads on because of a server switch they cannot pull");
            c.Expect(LeverState(view) == Loc.T("panel_off"), "a player's lever does not read off when all their own switches are off");
            // Turning one own switch on gives 1 of 2 on, so the lever may turn off and must read
            // the some text with 1 and 2.
            all[1].On = true;
            c.Expect(LeverTurnsOff(LeverView(all)) && LeverState(LeverView(all)) == Loc.T("panel_lever_some", 1, 2), "a player's lever does not count their own switch that is on");

            // When every switch is a server switch, none is reachable, and the view must keep
            // both.
            var mixed = new List<LeverPart> {new LeverPart {Synced = true, On = true, Reachable = false}, new LeverPart {Synced = true, On = false, Reachable = false}};
            c.Expect(LeverView(mixed).Count == 2, "a lever with only server switches does not show what the server has");
            // Yields one frame before the check ends.
            yield return null;
        }
    }
}
