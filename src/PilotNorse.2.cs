/*
 * Registers two test suites for the option that adds the meaning to Norse names, and runs them
 * through TestPilot. Set writes the setting, calls NorseNames.Refresh and waits, so it has to run
 * before any text is read. Suite reads localized names with the option off, on, and off again.
 * Between those passes it runs in-game checks of the boss bar, map pins, the Guide page and the
 * Megin builder. These reach private game and add-on members through reflection and save
 * screenshots through Snap. The static fields _lodge, _boss and Pins carry state between these
 * steps, and Builder needs _lodge to be set first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Exercises NorseNames: what every name reads as with the option on and off.
    /// </summary>
    internal static class PilotNorse
    {
        /// <summary>
        /// The suite key, which also serves as the group name passed to every t.Run here.
        /// </summary>
        private const string S = "norsenames";
        private const string Section = "1 - Quality of Life";
        private const string Key = "Show what Norse names mean";

        internal static void Register()
        {
            // The full suite goes in under S, and a second entry runs only the Megin builder
            // check.
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["norsebuilder"] = BuilderOnly;
        }

        /// <summary>
        /// Assembly of the "cysara.lodge" plugin, or null when that plugin is not loaded. Suite and
        /// BuilderOnly set it, and Builder skips when it is null.
        /// </summary>
        private static Assembly _lodge;
        private static GameObject _boss;

        /// <summary>
        /// Waits for the end of the frame so the capture sees a fully drawn frame. The file goes to
        /// OutDir/../shots/norse as name_tag.png, so "boss_off" with tag X becomes boss_off_X.png.
        /// </summary>
        private static IEnumerator Snap(string name, TestPilot.Check c)
        {
            yield return new WaitForEndOfFrame();
            var root = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "norse"));
            Directory.CreateDirectory(root);
            var path = Path.Combine(root, name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is looked up by name at run time. If the type or method is not found,
            // the null-conditional calls skip the capture, but the path is still recorded.
            var cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            cap?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { path });
            c.Put("shot_" + name, path);
            // The wait uses real time, so it does not depend on time scale, and it leaves time for
            // the capture to be written before the next step changes the screen.
            yield return new WaitForSecondsRealtime(1.5f);
        }

        /// <summary>
        /// Refresh runs right after the config write so the new value takes effect. The 0.6s
        /// game-time wait follows before any caller reads text.
        /// </summary>
        private static IEnumerator Set(bool on)
        {
            PilotKit.Cfg(Section, Key, on);
            NorseNames.Refresh();
            yield return new WaitForSeconds(0.6f);
        }

        // Every name the player is meant to read is read with the option on
        // and with it off.
        private static IEnumerator Suite(TestPilot t)
        {
            // If the plugin is absent, info stays null, so _lodge stays null and the Lodge setting
            // is not touched.
            Chainloader.PluginInfos.TryGetValue("cysara.lodge", out var info);
            _lodge = info?.Instance?.GetType().Assembly;
            // The Lodge keeps its own setting; it is turned on here through
            // that setting.
            if (info?.Instance != null)
                info.Instance.Config[new ConfigDefinition("Lodge", "The Lodge")].BoxedValue = true;
            // Starts from off so the first pass checks the baseline text.
            yield return Set(false);

            yield return t.Run(S, "off: every name reads exactly as before", c =>
            {
                c.Put("option", Plugin.NorseMeanings.Value);
                c.Expect(!Plugin.NorseMeanings.Value, "option should start off");
                // Only keys that have plain text in the current language are counted. Keys with
                // none are skipped and do not fail the check.
                var glossed = 0;
                foreach (var key in NorseNames.GlossedKeys)
                {
                    var plain = Loc.FindIn(Loc.Current(), key);
                    if (plain == null) continue;
                    glossed++;
                    // Each key is checked twice: through the mod's own lookup and through the
                    // game's $mp_ token path.
                    c.Expect(Loc.T(key) == plain, key + " changed with the option off: " + Loc.T(key));
                    c.Expect(Localization.instance.Localize("$mp_" + key) == plain, "$mp_" + key + " changed with the option off: " + Localization.instance.Localize("$mp_" + key));
                }
                c.Put("keys", glossed);
                c.Put("thogn", Loc.T("thogn_name"));
                c.Put("village", NorseNames.Village("Hrafnvik"));
                // With the option off, Village must hand the name back unchanged.
                c.Expect(NorseNames.Village("Hrafnvik") == "Hrafnvik", "village name changed with the option off");
                c.Expect(Loc.T("thogn_altar_hover") == Loc.FindIn(Loc.Current(), "thogn_altar_hover"), "altar hover changed with the option off");
            });

            yield return Set(true);

            yield return t.Run(S, "on: names carry their meaning in every language", c =>
            {
                c.Put("thogn", Loc.T("thogn_name"));
                c.Put("thogn_token", Localization.instance.Localize("$mp_thogn_name"));
                c.Put("hover", Loc.T("thogn_altar_hover"));
                c.Put("bench", Loc.T("jarlsbench"));
                c.Put("steward", Loc.T("stew_name"));
                c.Put("village", NorseNames.Village("Hrafnvik"));
                // Records how the village name that is actually looked up reads once it is
                // glossed.
                c.Put("saltvik", NorseNames.Village(Loc.T("village_name")));
                c.Put("seat", NorseNames.Village("Nastrond"));
                c.Expect(Loc.T("thogn_name") == "Thogn the Unanswering (Silence)", "thogn_name is " + Loc.T("thogn_name"));
                c.Expect(Localization.instance.Localize("$mp_thogn_name") == "Thogn the Unanswering (Silence)", "the game token is " + Localization.instance.Localize("$mp_thogn_name"));
                c.Expect(Loc.T("hraevengr_name") == "Hrævængr the Hallsold (Carrion Wing)", "hraevengr_name is " + Loc.T("hraevengr_name"));
                c.Expect(Loc.T("thogn_altar_hover").EndsWith("Thogn the Unanswering (Silence)"), "altar hover is " + Loc.T("thogn_altar_hover"));
                c.Expect(Loc.T("jarlsbench") == "Jarl's Bench (Chieftain's Bench)", "bench is " + Loc.T("jarlsbench"));
                c.Expect(NorseNames.Village("Hrafnvik") == "Hrafnvik (Raven Bay)", "village is " + NorseNames.Village("Hrafnvik"));
                c.Expect(NorseNames.Village("Saltvik") == "Saltvik (Salt Bay)", "Saltvik is " + NorseNames.Village("Saltvik"));
                // The trophy name stays plain.
                c.Expect(Loc.T("thogn_trophy_name") == Loc.FindIn(Loc.Current(), "thogn_trophy_name"),
                    "trophy name should stay plain");
                // Other languages get the meaning in their own words; a name
                // that is already a translation is kept as it stands.
                foreach (var lang in new[] { "Russian", "Spanish", "Portuguese_Brazilian", "Italian" })
                {
                    var name = NorseNames.Gloss(lang, "thogn_name", Loc.FindIn(lang, "thogn_name"));
                    var card = NorseNames.Gloss(lang, "gravejarl_name", Loc.FindIn(lang, "gravejarl_name"));
                    var there = NorseNames.VillageMeaning(lang, "Hrafnvik");
                    c.Put(lang, name + " | " + card + " | " + there);
                    c.Expect(name.EndsWith(" (" + Loc.FindIn(lang, "norse_m_thogn") + ")"), lang + " Thogn is " + name);
                    // The village meaning must exist and must not contain the Norse stem "Hrafn",
                    // so it has to be a real translation.
                    c.Expect(!string.IsNullOrEmpty(there) && there.IndexOf("Hrafn", StringComparison.Ordinal) < 0,
                        lang + " village is " + there);
                }
                // Here the plain Russian name already is a translation, so Gloss must return it
                // unchanged rather than adding a meaning.
                c.Expect(NorseNames.Gloss("Russian", "gravejarl_name", Loc.FindIn("Russian", "gravejarl_name")) == Loc.FindIn("Russian", "gravejarl_name"),
                    "Russian Gravejarl is already a translation and should not repeat itself");
            });

            // Boss, MapPins and Builder each finish with the option on.
            yield return t.Run(S, "boss bar and hover name show the meaning", (TestPilot.Check c) => Boss(c), 90f);
            yield return t.Run(S, "map pins show the meaning and lose it when off", (TestPilot.Check c) => MapPins(c), 90f);
            yield return t.Run(S, "the Guide has a Norse words page", (TestPilot.Check c) => GuidePage(c), 60f);
            yield return t.Run(S, "the Megin builder shows the meaning", (TestPilot.Check c) => Builder(c), 120f);

            // The option is switched off last, to check that meanings are removed. This also
            // leaves the option off when the suite ends.
            yield return Set(false);
            yield return t.Run(S, "off again: names are back to plain", c =>
            {
                c.Put("thogn", Loc.T("thogn_name"));
                c.Put("thogn_token", Localization.instance.Localize("$mp_thogn_name"));
                c.Expect(Loc.T("thogn_name") == "Thogn the Unanswering", "thogn_name is " + Loc.T("thogn_name"));
                c.Expect(Localization.instance.Localize("$mp_thogn_name") == "Thogn the Unanswering", "the game token is " + Localization.instance.Localize("$mp_thogn_name"));
            });
        }

        // The name the boss bar is actually showing right now, read through
        // the EnemyHud's own table, keyed by the creature.
        private static string HudName(Character who)
        {
            // m_huds is EnemyHud's private table keyed by Character. HudName returns null until
            // the bar for this creature exists, and Boss uses that as its wait signal.
            var h = AccessTools.Field(typeof(EnemyHud), "m_huds")
                .GetValue(EnemyHud.instance) as System.Collections.IDictionary;
            if (h == null || !h.Contains(who)) return null;
            // The entry's m_name is read only if it is a TMP_Text; anything else yields null.
            return Traverse.Create(h[who]).Field("m_name")
                .GetValue() is TMPro.TMP_Text t ? t.text : null;
        }

        // Thogn is raised in front of the player with the option off, then the
        // option is switched on and the bar is read again in place.
        private static IEnumerator Boss(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // God mode keeps the boss from killing the player during the test.
            me.SetGodMode(true);
            // The bar is first built with the option off so the plain name is drawn.
            yield return Set(false);

            _boss = BossOrigin.Raise(PilotKit.Prefab("MP_Thogn"), PilotKit.Ahead(9f, 0f), Quaternion.identity);
            if (!c.Expect(_boss != null, "could not spawn MP_Thogn")) yield break;
            var boss = _boss.GetComponent<Character>();
            PilotKit.Aim(_boss.transform.position - me.transform.position);

            // The bar is drawn once the creature comes into view; wait for it.
            var waited = 0f;
            // Polls every 0.5s for up to 15s (30 polls). If the bar never appears, off stays null
            // and the expectation below fails.
            while (HudName(boss) == null && waited < 15f)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            yield return new WaitForSeconds(1f);
            // Unity's overloaded equality makes a destroyed Character compare equal to null.
            if (!c.Expect(boss != null, "MP_Thogn was gone before its name could be read")) yield break;

            var off = HudName(boss);
            c.Put("bar_off", off);
            c.Put("hover_off", Localization.instance.Localize(boss.GetHoverName()));
            yield return Snap("boss_off", c);

            // The option is switched without respawning, so this checks that a bar already drawn
            // picks up the meaning.
            yield return Set(true);
            yield return new WaitForSeconds(0.5f);
            var on = HudName(boss);
            c.Put("bar_on", on);
            c.Put("hover_on", Localization.instance.Localize(boss.GetHoverName()));
            yield return Snap("boss_on", c);

            c.Expect(off == "Thogn the Unanswering", "boss bar off is " + off);
            c.Expect(on == "Thogn the Unanswering (Silence)", "boss bar on is " + on);
            c.Expect(Localization.instance.Localize(boss.GetHoverName()) == "Thogn the Unanswering (Silence)",
                "hover name is " + Localization.instance.Localize(boss.GetHoverName()));

            // The boss is removed and the field cleared so later checks do not meet it.
            PilotKit.Remove(_boss);
            _boss = null;
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Pins placed by MapPins. They are kept so their labels can be read, so they can be told
        /// apart from other pins, and so they can be removed afterwards.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

        /// <summary>
        /// Returns the text the map label shows, or null when the pin or its label is missing.
        /// </summary>
        private static string PinShown(Minimap.PinData pin)
        {
            if (pin == null) return null;
            var text = pin.m_NamePinData?.PinNameText;
            return text != null ? text.text : null;
        }

        // Pins on the world map carry the meaning while the option is on and
        // lose it when it goes off.
        private static IEnumerator MapPins(TestPilot.Check c)
        {
            var map = Minimap.instance;
            var at = PilotKit.Me.transform.position;
            // The English key stands for the Lodge being installed. The two hall pins, and indexes
            // 1 and 2 of the label lists, exist only when it is true.
            var lodge = Loc.Has("English", "lodgew_hall_name");
            c.Put("lodge_words", lodge);

            // The boss pin gets a $mp_ token, while the hall pins get names that are already
            // looked up. Index 0 is always the boss pin because it is added first.
            Pins.Add(map.AddPin(at + new Vector3(30, 0, 10), Minimap.PinType.Boss,
                "$mp_thogn_hugin_label", false, false));
            if (lodge)
            {
                Pins.Add(map.AddPin(at + new Vector3(-30, 0, -10), Minimap.PinType.Icon3,
                    Loc.FindIn(Loc.Current(), "lodgew_hall_name"), false, false));
                Pins.Add(map.AddPin(at + new Vector3(0, 0, 40), Minimap.PinType.Icon3,
                    Loc.FindIn(Loc.Current(), "lodgea_hall_name"), false, false));
            }

            yield return Set(true);
            // The large map is opened and given 2.5s before the labels are read.
            map.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSeconds(2.5f);
            var on = Pins.Select(PinShown).ToList();
            c.Put("pins_on", string.Join(" | ", on.Select(s => s ?? "null").ToArray()));
            // Pins for the two halls that were not placed by this test.
            var byHand = new List<string>();
            // Walks every pin through the private m_pins list to collect hall pins placed
            // elsewhere, outside Pins. These are only recorded, not checked.
            foreach (var pin in Traverse.Create(map).Field("m_pins").GetValue<List<Minimap.PinData>>())
            {
                var shown = PinShown(pin);
                if (shown != null && (shown.StartsWith("Ýdalir") || shown.StartsWith("Himinbjörg"))
                    && !Pins.Contains(pin))
                    byHand.Add(shown);
            }
            c.Put("capital_pins_on", string.Join(" | ", byHand.ToArray()));
            yield return Snap("map_on", c);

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

            // Cleanup: small map, remove this test's pins, and clear the list so a rerun starts
            // empty. The option is then turned back on.
            map.SetMapMode(Minimap.MapMode.Small);
            foreach (var pin in Pins) map.RemovePin(pin);
            Pins.Clear();
            yield return Set(true);
        }

        /// <summary>
        /// Collects text from both legacy Text and TextMeshPro components, including inactive
        /// children. A null root gives an empty list.
        /// </summary>
        private static List<string> PanelTexts(GameObject root)
        {
            var texts = new List<string>();
            if (root == null) return texts;
            foreach (var t in root.GetComponentsInChildren<Text>(true)) texts.Add(t.text);
            foreach (var t in root.GetComponentsInChildren<TMPro.TMP_Text>(true)) texts.Add(t.text);
            return texts;
        }

        // The Guide is an admin tab; it is opened straight on its Norse page.
        private static IEnumerator GuidePage(TestPilot.Check c)
        {
            // GuidePage and Tab are nested enums of AdminPanel found by name. _guidePage is set
            // before Open so the panel opens straight on the Norse page.
            var page = AccessTools.Inner(typeof(AdminPanel), "GuidePage");
            var tab = AccessTools.Inner(typeof(AdminPanel), "Tab");
            AccessTools.Field(typeof(AdminPanel), "_guidePage").SetValue(null,
                System.Enum.Parse(page, "Norse"));
            AccessTools.Method(typeof(AdminPanel), "Open", new[] { tab })
                .Invoke(null, new[] { System.Enum.Parse(tab, "Guide") });
            yield return new WaitForSeconds(2f);

            // If _panel is null, PanelTexts returns an empty list and the Contains expectations
            // fail, but the screenshot is still taken.
            var panel = AccessTools.Field(typeof(AdminPanel), "_panel").GetValue(null) as GameObject;
            var texts = PanelTexts(panel);
            var joined = string.Join("\n", texts.ToArray());
            c.Put("lines", texts.Count);
            c.Put("sample", TestPilot.Short(joined, 600));
            c.Expect(joined.Contains("Þögn, say THURGN"), "no Þögn row in the Guide");
            c.Expect(joined.Contains(Loc.T("norse_letters_title")), "no letters card");
            c.Expect(joined.Contains("hrafn = Raven"), "no village parts");

            // The Ýdalir row is only promised when the Lodge is installed.
            if (Loc.Has("English", "lodgew_hall_name"))
                c.Expect(joined.Contains("Ýdalir, say EE-dah-leer"), "no Ýdalir row with the add-on loaded");

            yield return Snap("guide_norse", c);

            // The scroll view is moved to 0.45, where 1 is the top and 0 the bottom, for a second
            // screenshot further down the page.
            var scroll = panel != null ? panel.GetComponentsInChildren<UnityEngine.UI.ScrollRect>().FirstOrDefault() : null;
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
        /// Repeats Suite's Lodge lookup because Builder depends on _lodge. Builder sets the option
        /// itself, and this suite ends with it off.
        /// </summary>
        private static IEnumerator BuilderOnly(TestPilot t)
        {
            Chainloader.PluginInfos.TryGetValue("cysara.lodge", out var info);
            _lodge = info?.Instance?.GetType().Assembly;
            if (info?.Instance != null)
                info.Instance.Config[new ConfigDefinition("Lodge", "The Lodge")].BoxedValue = true;
            yield return t.Run(S, "the Megin builder shows the meaning", (TestPilot.Check c) => Builder(c), 120f);
            yield return Set(false);
        }

        // The builder panel is opened with the option on and with it off, and
        // its texts are searched for the meanings of the Megin words.
        private static IEnumerator Builder(TestPilot.Check c)
        {
            // The three Lodge types are fetched by full name from the plugin's assembly.
            if (_lodge == null) { c.Skip("Megin is not installed in this game"); yield break; }
            var net = _lodge.GetType("CysaRa.Lodge.LodgeNet");
            var lodge = _lodge.GetType("CysaRa.Lodge.Lodge");
            var panelType = _lodge.GetType("CysaRa.Lodge.BuilderPanel");

            // LodgeNet may not be ready yet, so this is waited for rather than
            // assumed.
            var waited = 0f;
            // Polls Ready every 0.5s for up to 40s (80 polls). The time waited is recorded.
            while (!(bool)AccessTools.Property(net, "Ready").GetValue(null) && waited < 40f)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Put("ready_after", waited);
            if (!c.Expect((bool)AccessTools.Property(net, "Ready").GetValue(null), "LodgeNet never got ready")) yield break;

            // After the admin command, this waits up to 20s for RankOf to reach at least 4. The
            // rank and affinity are recorded, not checked.
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 200));
            waited = 0f;
            while (Convert.ToInt32(AccessTools.Method(lodge, "RankOf").Invoke(null, new object[] { PilotKit.Me })) < 4 && waited < 20f)
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Put("rank", AccessTools.Method(lodge, "RankOf").Invoke(null, new object[] { PilotKit.Me }));
            c.Put("affinity", AccessTools.Method(lodge, "AffinityOf").Invoke(null, new object[] { PilotKit.Me }));

            var open = AccessTools.Method(panelType, "Open");
            var close = AccessTools.Method(panelType, "Close");
            var panelField = AccessTools.Field(panelType, "_panel");
            // The " (meaning)" suffix for each Megin word in the current language. A text counts
            // as glossed if it contains any of them. The list is built once and reused for both
            // passes.
            var meanings = NorseNames.Words.Where(w => w.Group == "megin")
                .Select(w => " (" + Loc.T("norse_m_" + w.Id) + ")").ToList();

            yield return Set(true);
            open.Invoke(null, new object[] { 0 });
            yield return new WaitForSeconds(2f);
            var on = PanelTexts(panelField.GetValue(null) as GameObject);
            var glossed = on.Where(s => meanings.Any(s.Contains)).ToList();
            c.Put("texts_on", on.Count);
            c.Put("glossed_on", TestPilot.Short(string.Join(" | ", glossed.ToArray()), 500));
            yield return Snap("builder_on", c);

            // The panel is closed and reopened so its texts are built again with the option off.
            close.Invoke(null, null);
            yield return Set(false);
            open.Invoke(null, new object[] { 0 });
            yield return new WaitForSeconds(2f);
            var off = PanelTexts(panelField.GetValue(null) as GameObject);
            var glossedOff = off.Where(s => meanings.Any(s.Contains)).ToList();
            c.Put("texts_off", off.Count);
            c.Put("glossed_off", TestPilot.Short(string.Join(" | ", glossedOff.ToArray()), 300));
            yield return Snap("builder_off", c);
            close.Invoke(null, null);

            // Expectations come after both passes so both screenshots and records are taken even
            // when a check fails.
            c.Expect(on.Count > 0, "the builder did not open");
            c.Expect(glossed.Count > 0, "no Megin word carried its meaning in the builder");
            c.Expect(glossedOff.Count == 0, "Megin words still carried meanings with the option off");
            // Leaves the option on, as Boss and MapPins do.
            yield return Set(true);
        }
    }
}
