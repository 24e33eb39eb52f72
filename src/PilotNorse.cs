/*
 * Registers two in-game test suites for the option that adds the meaning to Norse names, as in
 * "Thogn the Unanswering (Silence)". The full suite turns the option off, on and off again. Along
 * the way it checks the raw localized strings, the boss health bar and hover name, map pins, the
 * Guide's Norse page and the add-on's builder panel, and it saves screenshots through Snap. Both
 * suite entry points first look up the add-on plugin and store its assembly in _lodge, which
 * Builder needs. Every change to the option goes through Set, so the name cache is refreshed and
 * the UI has time to catch up before anything is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class PilotNorse
    {
        /// <summary>
        /// S is both the registered suite name and the group name passed to every Run; Section and
        /// Key name the config entry that Set writes.
        /// </summary>
        const string S = "norsenames", Section = "1 - Quality of Life",
            Key = "Show what Norse names mean";
        /// <summary>
        /// Assembly of the add-on plugin when it is loaded, otherwise null; Suite and BuilderOnly
        /// set it, and Builder skips its check when it is null.
        /// </summary>
        static Assembly _lodge;
        /// <summary>
        /// Boss spawned by Boss, held so it can be removed afterwards and then reset to null.
        /// </summary>
        static GameObject _boss;
        /// <summary>
        /// Pins added by MapPins in a fixed order: the boss pin, then the two hall pins when the
        /// add-on's words exist. The checks index the shown names 0 to 2 by that order, and the
        /// list is cleared once the pins are removed.
        /// </summary>
        static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

        /// <summary>
        /// Assigning by key replaces any suite already registered under the same name.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["norsebuilder"] = BuilderOnly;
        }

        static IEnumerator Snap(string name, TestPilot.Check c)
        {
            // Waits for end of frame so the frame is fully drawn. The file lands at
            // OutDir/../shots/norse/<name>_<tag>.png, for example boss_off_<tag>.png.
            // ScreenCapture is reached through reflection; if the type or method is not found, the
            // null-conditionals skip the capture but the path is still recorded. The 1.5 s
            // real-time pause gives the capture time before the next step changes the screen.
            yield return new WaitForEndOfFrame();
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "norse"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
            Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
                ?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            c.Put("shot_" + name, path);
            yield return new WaitForSecondsRealtime(1.5f);
        }

        /// <summary>
        /// Writes the option, calls NorseNames.Refresh so name text follows the new value, then
        /// waits 0.6 s of game time before callers read any text.
        /// </summary>
        static IEnumerator Set(bool on)
        {
            PilotKit.Cfg(Section, Key, on);
            NorseNames.Refresh();
            yield return new WaitForSeconds(0.6f);
        }

        static IEnumerator Suite(TestPilot t)
        {
            // TryGetValue leaves li null when the add-on is absent, so _lodge stays null. When it
            // is present, its "The Lodge" option is switched on so its words and builder exist for
            // the later checks.
            PluginInfo li; Chainloader.PluginInfos.TryGetValue("cysara.lodge", out li);
            _lodge = li?.Instance?.GetType().Assembly;
            if (li?.Instance != null)
                li.Instance.Config[new ConfigDefinition("Lodge", "The Lodge")].BoxedValue = true;
            // The first check needs the option off so it can compare every name with its
            // untranslated source.
            yield return Set(false);

            // For each glossed key, both the mod's own lookup and the game token "$mp_" + key must
            // equal the raw string from the current language table. Keys with no entry in that
            // language are skipped and not counted, so "keys" reports how many were actually
            // compared.
            yield return t.Run(S, "off: every name reads exactly as before", c =>
            {
                c.Put("option", Plugin.NorseMeanings.Value);
                c.Expect(!Plugin.NorseMeanings.Value, "option should start off");
                int plain = 0;
                foreach (string key in NorseNames.GlossedKeys)
                {
                    string untouched = Loc.FindIn(Loc.Current(), key);
                    if (untouched == null) continue;
                    plain++;
                    c.Expect(Loc.T(key) == untouched, key + " changed with the option off: " + Loc.T(key));
                    c.Expect(Localization.instance.Localize("$mp_" + key) == untouched,
                        "$mp_" + key + " changed with the option off: " + Localization.instance.Localize("$mp_" + key));
                }
                c.Put("keys", plain);
                c.Put("thogn", Loc.T("thogn_name"));
                c.Put("village", NorseNames.Village("Hrafnvik"));
                c.Expect(NorseNames.Village("Hrafnvik") == "Hrafnvik", "village name changed with the option off");
                c.Expect(Loc.T("thogn_altar_hover") == Loc.FindIn(Loc.Current(), "thogn_altar_hover"),
                    "altar hover changed with the option off");
            });

            yield return Set(true);
            // The expected strings are English, with the meaning in parentheses after the name;
            // the trophy name is not glossed, so it must still equal its raw string.
            yield return t.Run(S, "on: names carry their meaning in every language", c =>
            {
                c.Put("thogn", Loc.T("thogn_name"));
                c.Put("thogn_token", Localization.instance.Localize("$mp_thogn_name"));
                c.Put("hover", Loc.T("thogn_altar_hover"));
                c.Put("bench", Loc.T("jarlsbench"));
                c.Put("steward", Loc.T("stew_name"));
                c.Put("village", NorseNames.Village("Hrafnvik"));
                c.Put("saltvik", NorseNames.Village(Loc.T("village_name")));
                c.Put("seat", NorseNames.Village("Nastrond"));
                c.Expect(Loc.T("thogn_name") == "Thogn the Unanswering (Silence)",
                    "thogn_name is " + Loc.T("thogn_name"));
                c.Expect(Localization.instance.Localize("$mp_thogn_name") == "Thogn the Unanswering (Silence)",
                    "the game token is " + Localization.instance.Localize("$mp_thogn_name"));
                c.Expect(Loc.T("hraevengr_name") == "Hrævængr the Hallsold (Carrion Wing)",
                    "hraevengr_name is " + Loc.T("hraevengr_name"));
                c.Expect(Loc.T("thogn_altar_hover").EndsWith("Thogn the Unanswering (Silence)"),
                    "altar hover is " + Loc.T("thogn_altar_hover"));
                c.Expect(Loc.T("jarlsbench") == "Jarl's Bench (Chieftain's Bench)",
                    "bench is " + Loc.T("jarlsbench"));
                c.Expect(NorseNames.Village("Hrafnvik") == "Hrafnvik (Raven Bay)",
                    "village is " + NorseNames.Village("Hrafnvik"));
                c.Expect(NorseNames.Village("Saltvik") == "Saltvik (Salt Bay)", "Saltvik is " + NorseNames.Village("Saltvik"));
                c.Expect(Loc.T("thogn_trophy_name") == Loc.FindIn(Loc.Current(), "thogn_trophy_name"),
                    "trophy name should stay plain");

                // Each language glosses its own wording.
                foreach (string lang in new[] { "Russian", "Spanish", "Portuguese_Brazilian", "Italian" })
                {
                    // Gloss is called with each language's own raw wording, so other languages are
                    // tested without switching the game's language. Thogn must end with that
                    // language's own norse_m_thogn in parentheses, and the village meaning must be
                    // non-empty and must not contain "Hrafn", meaning it is actually translated.
                    string th = NorseNames.Gloss(lang, "thogn_name", Loc.FindIn(lang, "thogn_name"));
                    string gv = NorseNames.Gloss(lang, "gravejarl_name", Loc.FindIn(lang, "gravejarl_name"));
                    string vi = NorseNames.VillageMeaning(lang, "Hrafnvik");
                    c.Put(lang, th + " | " + gv + " | " + vi);
                    c.Expect(th.EndsWith(" (" + Loc.FindIn(lang, "norse_m_thogn") + ")"), lang + " Thogn is " + th);
                    c.Expect(!string.IsNullOrEmpty(vi) && vi.IndexOf("Hrafn", StringComparison.Ordinal) < 0,
                        lang + " village is " + vi);
                }
                // A language whose own wording equals its meaning does not repeat itself.
                c.Expect(NorseNames.Gloss("Russian", "gravejarl_name", Loc.FindIn("Russian", "gravejarl_name"))
                         == Loc.FindIn("Russian", "gravejarl_name"), "Russian Gravejarl is already a translation and should not repeat itself");
            });

            // Boss and Builder set the option themselves; MapPins and Builder end by setting it on
            // again. The last argument is passed to Run with each case.
            yield return t.Run(S, "boss bar and hover name show the meaning", Boss, 90);
            yield return t.Run(S, "map pins show the meaning and lose it when off", MapPins, 90);
            yield return t.Run(S, "the Guide has a Norse words page", GuidePage, 60);
            yield return t.Run(S, "the Megin builder shows the meaning", Builder, 120);

            // The suite ends with the option off, and the final check confirms the names drop the
            // meaning again.
            yield return Set(false);
            yield return t.Run(S, "off again: names are back to plain", c =>
            {
                c.Put("thogn", Loc.T("thogn_name"));
                c.Put("thogn_token", Localization.instance.Localize("$mp_thogn_name"));
                c.Expect(Loc.T("thogn_name") == "Thogn the Unanswering", "thogn_name is " + Loc.T("thogn_name"));
                c.Expect(Localization.instance.Localize("$mp_thogn_name") == "Thogn the Unanswering",
                    "the game token is " + Localization.instance.Localize("$mp_thogn_name"));
            });
        }

        /// <summary>
        /// Reads EnemyHud's private m_huds dictionary, keyed by Character, and returns the text of
        /// that HUD's m_name label. It returns null while the character has no HUD yet, which is
        /// why Boss polls it.
        /// </summary>
        static string HudName(Character who)
        {
            var dict = AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance) as System.Collections.IDictionary;
            if (dict == null || !dict.Contains(who)) return null;
            var label = Traverse.Create(dict[who]).Field("m_name").GetValue() as TMP_Text;
            return label?.text;
        }

        static IEnumerator Boss(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // God mode keeps the player alive while standing near the boss. The cinematic intro
            // setting is recorded, switched off for the test and restored at the end.
            me.SetGodMode(true);
            bool intro = BossDirector.Intro != null && BossDirector.Intro.Value;
            c.Put("boss_intro_was", intro);
            PilotKit.Cfg("6 - World", "Cinematic boss intro", false);
            yield return Set(false);

            // Spawns the boss 9 units ahead and turns the player toward it, which also frames it
            // for the screenshots.
            _boss = BossOrigin.Raise(PilotKit.Prefab("MP_Thogn"), PilotKit.Ahead(9f, 0), Quaternion.identity);
            if (!c.Expect(_boss != null, "could not spawn MP_Thogn")) yield break;
            Character boss = _boss.GetComponent<Character>();
            PilotKit.Aim(_boss.transform.position - me.transform.position);

            // Polls every 0.5 s until the bar shows a name, giving up after 15 s of counted
            // waiting; the extra second lets the label settle.
            float waited = 0;
            while (string.IsNullOrEmpty(HudName(boss)) && waited < 15)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            // Unity's overloaded null check makes this true once the boss object has been
            // destroyed.
            if (!c.Expect(boss != null, "MP_Thogn was gone before its name could be read")) yield break;
            string off = HudName(boss);
            c.Put("bar_off", off); c.Put("bar_wait_s", waited);
            c.Put("boss_name_token", boss.m_name);
            c.Put("boss_name_shown", Localization.instance.Localize(boss.m_name));
            c.Put("hover_off", Localization.instance.Localize(boss.GetHoverName()));
            yield return Snap("boss_off", c);

            // The option is switched on without respawning, so the check covers a bar that is
            // already shown updating its text.
            yield return Set(true);
            yield return new WaitForSeconds(0.5f);
            string on = HudName(boss);
            c.Put("bar_on", on);
            c.Put("hover_on", Localization.instance.Localize(boss.GetHoverName()));
            yield return Snap("boss_on", c);
            c.Expect(off == "Thogn the Unanswering", "boss bar off is " + off);
            c.Expect(on == "Thogn the Unanswering (Silence)", "boss bar on is " + on);
            c.Expect(Localization.instance.Localize(boss.GetHoverName()) == "Thogn the Unanswering (Silence)",
                "hover name is " + Localization.instance.Localize(boss.GetHoverName()));

            PilotKit.Remove(_boss); _boss = null;
            PilotKit.Cfg("6 - World", "Cinematic boss intro", intro);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Returns the text of the pin's name label, or null when the pin, its name data or its
        /// label is missing.
        /// </summary>
        static string PinShown(Minimap.PinData pin)
        {
            if (pin == null) return null;
            var label = pin.m_NamePinData?.PinNameText;
            return label?.text;
        }

        /// <summary>
        /// The add-on's words are detected by the presence of an English key. The hall pins are
        /// named with raw current-language strings, so any meaning on them must come from how the
        /// pin is displayed. The boss pin uses a game token instead.
        /// </summary>
        static IEnumerator MapPins(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            Vector3 me = PilotKit.Me.transform.position;
            bool lodge = Loc.Has("English", "lodgew_hall_name");
            c.Put("lodge_words", lodge);
            Pins.Add(map.AddPin(me + new Vector3(30, 0, 10), Minimap.PinType.Boss, "$mp_thogn_hugin_label", false, false, 0));
            if (lodge)
            {
                Pins.Add(map.AddPin(me + new Vector3(-30, 0, -10), Minimap.PinType.Icon3,
                    Loc.FindIn(Loc.Current(), "lodgew_hall_name"), false, false, 0));
                Pins.Add(map.AddPin(me + new Vector3(0, 0, 40), Minimap.PinType.Icon3,
                    Loc.FindIn(Loc.Current(), "lodgea_hall_name"), false, false, 0));
            }

            yield return Set(true);
            // Opens the large map so the pin labels are built, then waits 2.5 s before reading
            // them.
            map.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSeconds(2.5f);
            var on = Pins.Select(PinShown).ToList();
            c.Put("pins_on", string.Join(" | ", on.Select(s => s ?? "null").ToArray()));
            var capitalsOn = new List<string>();
            // Scans the map's private m_pins for capital pins the game placed itself, excluding
            // the test's own pins; these are recorded only and not checked.
            foreach (var other in Traverse.Create(map).Field("m_pins").GetValue<List<Minimap.PinData>>())
            {
                string n = PinShown(other);
                if (n != null && (n.StartsWith("Ýdalir") || n.StartsWith("Himinbjörg")) && !Pins.Contains(other)) capitalsOn.Add(n);
            }
            c.Put("capital_pins_on", string.Join(" | ", capitalsOn.ToArray()));
            yield return Snap("map_on", c);

            // The indices follow the order in which the pins were added to Pins.
            c.Expect(on[0] == "Thogn the Unanswering (Silence)", "boss pin on is " + on[0]);
            if (lodge)
            {
                c.Expect(on[1] == "Ýdalir (Yew Dales)", "Ýdalir pin on is " + on[1]);
                c.Expect(on[2] == "Himinbjörg (Heaven's Fell)", "Himinbjörg pin on is " + on[2]);
            }

            yield return Set(false);
            yield return new WaitForSeconds(1f);
            var off = Pins.Select(PinShown).ToList();
            c.Put("pins_off", string.Join(" | ", off.Select(s => s ?? "null").ToArray()));
            yield return Snap("map_off", c);

            c.Expect(off[0] == "Thogn the Unanswering", "boss pin off is " + off[0]);
            if (lodge)
            {
                c.Expect(off[1] == "Ýdalir", "Ýdalir pin off is " + off[1]);
                c.Expect(off[2] == "Himinbjörg", "Himinbjörg pin off is " + off[2]);
            }

            // Restores the small map, removes only the test's pins, and leaves the option on.
            map.SetMapMode(Minimap.MapMode.Small);
            foreach (var pin in Pins) map.RemovePin(pin);
            Pins.Clear();
            yield return Set(true);
        }

        /// <summary>
        /// Collects text from both legacy UI Text and TextMeshPro components, including inactive
        /// children. A null root gives an empty list.
        /// </summary>
        static List<string> PanelTexts(GameObject root)
        {
            var texts = new List<string>();
            if (root == null) return texts;
            foreach (var t in root.GetComponentsInChildren<Text>(true)) texts.Add(t.text);
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true)) texts.Add(t.text);
            return texts;
        }

        /// <summary>
        /// Sets AdminPanel's private static _guidePage to the Norse value before opening the Guide
        /// tab, so the panel opens straight on that page. Enum.Parse throws if either name is not a
        /// member of its enum.
        /// </summary>
        static IEnumerator GuidePage(TestPilot.Check c)
        {
            Type guide = AccessTools.Inner(typeof(AdminPanel), "GuidePage");
            Type tab = AccessTools.Inner(typeof(AdminPanel), "Tab");
            AccessTools.Field(typeof(AdminPanel), "_guidePage").SetValue(null, Enum.Parse(guide, "Norse"));
            AccessTools.Method(typeof(AdminPanel), "Open", new[] { tab }).Invoke(null, new[] { Enum.Parse(tab, "Guide") });
            yield return new WaitForSeconds(2f);

            var panel = AccessTools.Field(typeof(AdminPanel), "_panel").GetValue(null) as GameObject;
            var texts = PanelTexts(panel);
            string flat = string.Join("\n", texts.ToArray());
            c.Put("lines", texts.Count);
            c.Put("sample", TestPilot.Short(flat, 600));
            // These are literal English strings, so the check assumes English text.
            c.Expect(flat.Contains("Þögn, say THURGN"), "no Þögn row in the Guide");
            c.Expect(flat.Contains(Loc.T("norse_letters_title")), "no letters card");
            c.Expect(flat.Contains("hrafn = Raven"), "no village parts");
            if (Loc.Has("English", "lodgew_hall_name"))
                c.Expect(flat.Contains("Ýdalir, say EE-dah-leer"), "no Ýdalir row with the add-on loaded");

            yield return Snap("guide_norse", c);
            // A normalized position of 0.45 scrolls a little below the middle (0 is the bottom, 1
            // the top) to capture the rest of the page.
            var scroll = panel != null ? panel.GetComponentsInChildren<ScrollRect>().FirstOrDefault() : null;
            if (scroll != null)
            {
                scroll.verticalNormalizedPosition = 0.45f;
                yield return new WaitForSeconds(0.5f);
                yield return Snap("guide_norse_more", c);
            }
            AdminPanel.Close();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Runs only the builder check, with the same add-on setup as Suite, and leaves the option
        /// off afterwards.
        /// </summary>
        static IEnumerator BuilderOnly(TestPilot t)
        {
            PluginInfo li; Chainloader.PluginInfos.TryGetValue("cysara.lodge", out li);
            _lodge = li?.Instance?.GetType().Assembly;
            if (li?.Instance != null)
                li.Instance.Config[new ConfigDefinition("Lodge", "The Lodge")].BoxedValue = true;
            yield return t.Run(S, "the Megin builder shows the meaning", Builder, 120);
            yield return Set(false);
        }

        // A word that already said what it means comes out twice.
        static bool Twice(string text)
        {
            // Finds pairs of adjacent parenthesized groups such as "(Might) (might)", whose
            // contents hold no nested parentheses. Both are compared lowercased and trimmed, so
            // that example returns true, while "(Might) (Bench)" returns false.
            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(text ?? "", @"\(([^()]+)\) \(([^()]+)\)"))
            {
                string a = m.Groups[1].Value.Trim().ToLowerInvariant();
                string b = m.Groups[2].Value.Trim().ToLowerInvariant();
                // The length checks matter after Trim: a group of only spaces becomes "", and
                // every string contains "".
                if (a.Length > 0 && b.Length > 0 && (a.Contains(b) || b.Contains(a))) return true;
            }
            return false;
        }

        static IEnumerator Builder(TestPilot.Check c)
        {
            // Without the add-on there is no builder to open.
            if (_lodge == null) { c.Skip("Megin is not installed in this game"); yield break;}
            Type net = _lodge.GetType("CysaRa.Lodge.LodgeNet");
            Type lodgeT = _lodge.GetType("CysaRa.Lodge.Lodge");
            Type panelT = _lodge.GetType("CysaRa.Lodge.BuilderPanel");

            float waited = 0;
            // Polls the add-on's Ready property through reflection every 0.5 s for up to 40 s; the
            // bool cast throws if the property is missing.
            while (!(bool)AccessTools.Property(net, "Ready").GetValue(null) && waited < 40)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("ready_after", waited);
            if (!c.Expect((bool)AccessTools.Property(net, "Ready").GetValue(null), "LodgeNet never got ready")) yield break;
            // Issues the admin command, then waits up to 20 s for RankOf to report 4 or more. Rank
            // and affinity are recorded but not checked.
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max")));
            waited = 0;
            while (Convert.ToInt32(AccessTools.Method(lodgeT, "RankOf").Invoke(null, new object[] { PilotKit.Me })) < 4
                   && waited < 20)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("rank", AccessTools.Method(lodgeT, "RankOf").Invoke(null, new object[] { PilotKit.Me }));
            c.Put("affinity", AccessTools.Method(lodgeT, "AffinityOf").Invoke(null, new object[] { PilotKit.Me }));

            MethodInfo open = AccessTools.Method(panelT, "Open"), close = AccessTools.Method(panelT, "Close");
            FieldInfo panelF = AccessTools.Field(panelT, "_panel");
            // Which words carry a meaning, and what they mean.
            var meanings = NorseNames.Words
                .Where(w => w.Group == "megin")
                .Select(w => " (" + Loc.T("norse_m_" + w.Id) + ")").ToList();
            var ours = NorseNames.Words
                .Where(w => w.Group == "megin" && !NorseNames.MeginGlosses(Loc.Current(), w.Keys[0]))
                .Select(w => " (" + Loc.T("norse_m_" + w.Id) + ")").ToList();
            c.Put("megin_glosses_itself", (meanings.Count - ours.Count) + " of " + meanings.Count);
            yield return Set(true);
            // Opens the builder with argument 0, then reads its root from the private static
            // _panel field.
            open.Invoke(null, new object[] { 0 });
            yield return new WaitForSeconds(2f);
            var eng = PanelTexts(panelF.GetValue(null) as GameObject);
            // A text counts when it contains any of the meaning suffixes.
            var shownEng = eng.Where(s => meanings.Any(s.Contains)).ToList();
            c.Put("texts_on", eng.Count);
            c.Put("glossed_on", TestPilot.Short(string.Join(" | ", shownEng.ToArray()), 500));
            yield return Snap("builder_on", c);

            close.Invoke(null, null);
            yield return Set(false);
            open.Invoke(null, new object[] { 0 });
            yield return new WaitForSeconds(2f);
            var plain = PanelTexts(panelF.GetValue(null) as GameObject);
            var offGlossed = plain.Where(s => ours.Any(s.Contains)).ToList();
            // Doubling is checked on the texts captured with the option on, not the ones captured
            // off.
            var doubled = eng.Where(Twice).ToList();
            c.Put("doubled_on", TestPilot.Short(string.Join(" | ", doubled.ToArray()), 300));
            c.Put("texts_off", plain.Count);
            c.Put("glossed_off", TestPilot.Short(string.Join(" | ", offGlossed.ToArray()), 300));
            yield return Snap("builder_off", c);
            close.Invoke(null, null);

            // All checks run after both captures, so the screenshots of both states are saved even
            // when a check fails.
            c.Expect(eng.Count > 0, "the builder did not open");
            c.Expect(shownEng.Count > 0, "no Megin word carried its meaning in the builder");
            c.Expect(offGlossed.Count == 0, "Megin words still carried CysaRa meanings with the option off");
            c.Expect(doubled.Count == 0, "a Megin word carried its meaning twice with the option on");

            // Leaves the option on; BuilderOnly turns it off afterwards.
            yield return Set(true);
        }
    }
}
