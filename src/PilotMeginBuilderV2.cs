/*
 * Registers three screenshot suites with TestPilot and runs each as a coroutine of named steps.
 * Every suite's first step finds the cysara.lodge plugin and caches its assembly in _asm, which
 * the reflection helpers need before they can reach any Lodge type. The steps then switch config
 * settings, wait for LodgeNet and the admin rank, teach arts, and drive BuilderPanel through its
 * static members. Each step records values with c.Put and checks them with c.Expect, and
 * screenshot paths are collected in Saved for the final step. The static fields are shared by all
 * three suites, and each suite clears Saved when it starts.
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
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Looking at the Megin builder V2, once with every optional Megin setting
    // off and once with every one of them on.
    internal static class PilotMeginBuilderV2
    {
        /// <summary>
        /// S is the key of the V2 suite, the group name of its steps, and the name of the
        /// screenshot folder that all three suites write into.
        /// </summary>
        const string S = "meginbuilder2";
        const string Busy = "meginbusy";
        /// <summary>
        /// Stays null until a first step finds the plugin, and T returns null while it is unset.
        /// </summary>
        static Assembly _asm;
        /// <summary>
        /// Paths of the screenshots taken in the current suite. Each suite clears it at its start
        /// and reports it in its last step.
        /// </summary>
        static readonly List<string> Saved = new List<string>();

        /// <summary>
        /// The indexer replaces any suite already registered under the same key rather than
        /// throwing.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["meginclassic"] = ClassicSuite;
            TestPilot.Suites[Busy] = BusySuite;
        }

        /// <summary>
        /// Prefixes the Lodge namespace, so "BuilderPanel" is looked up as
        /// "CysaRa.Lodge.BuilderPanel" in the cached assembly.
        /// </summary>
        static Type T(string name) { return _asm == null ? null : _asm.GetType("CysaRa.Lodge." + name); }
        /// <summary>
        /// Reads a static property, giving null when AccessTools finds no such property.
        /// </summary>
        static object Prop(string type, string name) { return global::HarmonyLib.AccessTools.Property(T(type), name)?.GetValue(null); }
        /// <summary>
        /// Calls a static method found by name alone. A missing method throws here instead of
        /// failing later on a null result.
        /// </summary>
        static object Invoke(string type, string method, params object[] args)
        {
            MethodInfo m = AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// Looks the plugin up again on every call, so it only works once the plugin is loaded. The
        /// dictionary indexer throws when the key is absent.
        /// </summary>
        static ConfigFile Cfg() { return Chainloader.PluginInfos["cysara.lodge"].Instance.Config; }
        /// <summary>
        /// Writes only settings that exist, so a key that is missing from the config is skipped
        /// without any error.
        /// </summary>
        static void Set(string section, string key, object value)
        {
            var d = new ConfigDefinition(section, key);
            if (Cfg().ContainsKey(d)) Cfg()[d].BoxedValue = value;
        }
        /// <summary>
        /// Resolves to shots/meginbuilder2 two folders above TestPilot's output folder, creating it
        /// if needed.
        /// </summary>
        static string Dir()
        {
            string d = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
            Directory.CreateDirectory(d);
            return d;
        }
        /// <summary>
        /// The real-time waits ignore Time.timeScale, and waiting for the end of the frame lets the
        /// settled UI finish rendering before capture. The file is named after the shot and
        /// TestPilot's Tag. ScreenCapture is reached by reflection, so if that type or method is
        /// missing nothing is captured, yet the path is still recorded. The closing wait gives time
        /// before the next step changes the screen.
        /// </summary>
        static IEnumerator Snap(string name, TestPilot.Check c)
        {
            yield return new WaitForSecondsRealtime(1.2f);
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(Dir(), name + "_" + TestPilot.Instance.Tag + ".png");
            Type sc = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            sc?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            Saved.Add(path); c.Put("shot_" + name, path);
            yield return new WaitForSecondsRealtime(0.8f);
        }

        // ------------------------------------------------------------------
        // Every optional Megin setting on, looking at the new builder.
        // ------------------------------------------------------------------
        static readonly string[] BusySections =
            { "Lodge", "Lodge - Forms", "Lodge - Megin arts", "Lodge - Signatures", "Lodge - Paths" };
        /// <summary>
        /// Holds the value each switched setting had before this suite turned it on, keyed by its
        /// definition. The last Busy step restores these values.
        /// </summary>
        static readonly Dictionary<ConfigDefinition, object> BusyKept = new Dictionary<ConfigDefinition, object>();

        /// <summary>
        /// Runs in this order: switch every bool in the listed sections on, get ready, teach arts,
        /// then check readability on opening, at the bottom of the list and after picking an art.
        /// Finally the kept settings are put back.
        /// </summary>
        static IEnumerator BusySuite(TestPilot t)
        {
            Saved.Clear(); BusyKept.Clear();
            PluginInfo info = null;

            yield return t.Run(Busy, "Lodge loaded and every optional Megin setting on", c =>
            {
                // TryGetValue leaves info null when the plugin is absent, and the guard then ends
                // this step early.
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                c.Put("lodge_version", info.Metadata.Version);
                // "Lodge - Quests" is not one of BusySections, so this switch is not kept in
                // BusyKept and is not restored.
                Set("Lodge - Quests", "Lodge quests", true);
                int on = 0;
                // Iterates over a copy of the keys. Only bool settings in BusySections are
                // recorded and switched on; other types are left untouched.
                foreach (var key in Cfg().Keys.ToList())
                {
                    if (Array.IndexOf(BusySections, key.Section) < 0) continue;
                    if (Cfg()[key].SettingType != typeof(bool)) continue;
                    BusyKept[key] = Cfg()[key].BoxedValue;
                    Cfg()[key].BoxedValue = true;
                    on++;
                }
                c.Put("switches_on", on);
                // Passes only when at least 41 switches were turned on.
                c.Expect(on > 40, "fewer than 40 optional switches found");
            });
            // The remaining steps all need the Lodge assembly, so the suite ends here when the
            // first step did not set it.
            if (_asm == null) yield break;

            yield return t.Run(Busy, "Lodge ready and admin max",
                c => Ready(c), 90f);
            yield return t.Run(Busy, "teach some arts", c => { Teach(c); });
            yield return t.Run(Busy, "builder opens with every name readable",
                c => BusyOpen(c), 60f);
            yield return t.Run(Busy, "the shape list scrolls to the elements",
                c => BusyBottom(c), 40f);
            yield return t.Run(Busy, "a learned art picks and stays readable",
                c => BusyArt(c), 40f);
            // Closes the builder before restoring the settings, then reports how many were
            // restored and the screenshot paths.
            yield return t.Run(Busy, "settings put back and screenshots saved", c =>
            {
                Invoke("BuilderPanel", "Close");
                foreach (var kv in BusyKept) Cfg()[kv.Key].BoxedValue = kv.Value;
                c.Put("restored", BusyKept.Count);
                c.Put("shots", string.Join(";", Saved.ToArray()));
                c.Expect(Saved.Count > 0, "no screenshots");
            });
        }

        // The button text against its button, on the panel as it stands. A name
        // that does not fit its button is counted as cut, a button too small for
        // a single line as having no room.
        static RectTransform ShapeList() { return AccessTools.Field(T("BuilderPanel"), "_shapes")?.GetValue(null) as RectTransform; }

        /// <summary>
        /// Forces a canvas rebuild so the rects are current, then measures every active shape
        /// button whose label is not blank. Results are stored under the given tag as counts, the
        /// narrowest label width, and a shortened list of failures. The check needs more than 20
        /// buttons, no button without room and no cut name.
        /// </summary>
        static void Readable(TestPilot.Check c, string tag)
        {
            RectTransform list = ShapeList();
            if (!c.Expect(list != null, "no shape list")) return;
            Canvas.ForceUpdateCanvases();
            int buttons = 0, blank = 0, cut = 0;
            float narrowest = float.MaxValue;
            var bad = new List<string>();
            foreach (Button b in list.GetComponentsInChildren<Button>(false))
            {
                var text = b.GetComponentInChildren<Text>(false);
                if (text == null || text.text.Trim().Length == 0) continue;
                buttons++;
                Rect r = text.rectTransform.rect;
                narrowest = Mathf.Min(narrowest, r.width);
                // With Best Fit off the text lays out at the smallest size it may
                // take, wrapped to the line it has. Measured at that size against
                // the rectangle it has, so a shrunken row that still clips is caught too.
                var gen = text.GetGenerationSettings(new Vector2(r.width, 0f));
                gen.resizeTextForBestFit = false;
                // Measures at the smallest size the label can shrink to. For example, a Best Fit
                // label with a minimum of 10 is measured at 10, while a fixed label of 14 is
                // measured at 14.
                gen.fontSize = text.resizeTextForBestFit ? text.resizeTextMinSize : text.fontSize;
                gen.verticalOverflow = VerticalWrapMode.Overflow;
                gen.horizontalOverflow = HorizontalWrapMode.Wrap;
                // A scale factor of 1 keeps the measurement in the same units as the label's rect,
                // so the two can be compared directly.
                gen.scaleFactor = 1f;
                // Gives the height of the whole label when it wraps to the rect's width.
                float h = text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, gen);
                // Text wraps only at spaces and line breaks, so the longest word is the widest
                // piece that can never wrap. "Iron\nWolf" splits into "Iron" and "Wolf".
                string longest = text.text.Split(new[] { ' ', '\n' })
                                          .OrderByDescending(word => word.Length).First();
                float w = text.cachedTextGeneratorForLayout.GetPreferredWidth(longest, gen);
                // A rect narrower or shorter than one font size counts as having no room. For
                // example, at size 14 a 120x12 rect counts as blank. Otherwise the label counts as
                // cut when its height or its longest word exceeds the rect by more than one unit.
                if (r.width < gen.fontSize || r.height < gen.fontSize)
                { blank++; bad.Add(text.text.Replace("\n", " / ") + "=no room " + r.width.ToString("0") + "x" + r.height.ToString("0")); }
                else if (h > r.height + 1f || w > r.width + 1f)
                { cut++; bad.Add(text.text.Replace("\n", " / ") + "=" + w.ToString("0") + "x" + h.ToString("0") + " in " + r.width.ToString("0") + "x" + r.height.ToString("0")); }
            }
            c.Put(tag + "_buttons", buttons);
            c.Put(tag + "_blank", blank);
            c.Put(tag + "_cut", cut);
            // Records 0 instead of float.MaxValue when no labelled button was found.
            c.Put(tag + "_narrowest", narrowest == float.MaxValue ? 0f : narrowest);
            c.Put(tag + "_bad", TestPilot.Short(string.Join("; ", bad.ToArray()), 600));
            c.Expect(buttons > 20, "fewer than 20 shape buttons");
            c.Expect(blank == 0, blank + " shape buttons have no room for text");
            c.Expect(cut == 0, cut + " shape buttons cut their name");
        }

        /// <summary>
        /// Closes and reopens the builder with argument 0 so the check sees a freshly built panel.
        /// The step stops before measuring if the panel did not open.
        /// </summary>
        static IEnumerator BusyOpen(TestPilot.Check c)
        {
            Invoke("BuilderPanel", "Close");
            yield return new WaitForSeconds(0.5f);
            Invoke("BuilderPanel", "Open", 0);
            yield return new WaitForSeconds(2.5f);
            c.Put("v2", Prop("BuilderPanel", "LooksV2"));
            if (!c.Expect((bool)Prop("BuilderPanel", "IsOpen"), "builder did not open")) yield break;
            Readable(c, "open");
            yield return Snap("meginbusy_open", c);
        }

        // Scrolled to the end, the last header of the shape list must sit inside
        // the view.
        static IEnumerator BusyBottom(TestPilot.Check c)
        {
            // Looks for the ScrollRect among the shape list's parents. When there is none, it
            // still takes a screenshot so the failure can be seen.
            RectTransform shapes = ShapeList();
            ScrollRect scroll = shapes != null ? shapes.GetComponentInParent<ScrollRect>() : null;
            c.Put("scrolls", scroll != null);
            if (!c.Expect(scroll != null, "the shape list does not scroll")) { yield return Snap("meginbusy_bottom", c); yield break; }
            Canvas.ForceUpdateCanvases();
            c.Put("list_height", shapes.rect.height);
            c.Put("view_height", scroll.viewport.rect.height);

            // A normalized position of 0 is the bottom of the scroll range. The half-second wait
            // lets the content settle before it is measured.
            scroll.verticalNormalizedPosition = 0f;
            yield return new WaitForSeconds(0.5f);
            Canvas.ForceUpdateCanvases();
            Text last = null;
            // A header is taken to be any text of size 20 or more that is not inside a button. The
            // last one in hierarchy order is kept.
            foreach (Text t in shapes.GetComponentsInChildren<Text>(false))
                if (t.GetComponentInParent<Button>() == null && t.fontSize >= 20) last = t;
            bool inView = false;
            if (last != null)
            {
                // Corner 0 is the bottom-left and corner 2 the top-right. Both are moved into the
                // viewport's local space and compared to its rect with one unit of slack. When no
                // header is found, inView stays false and the check fails.
                var corners = new Vector3[4];
                last.rectTransform.GetWorldCorners(corners);
                Rect view = scroll.viewport.rect;
                Vector3 low = scroll.viewport.InverseTransformPoint(corners[0]);
                Vector3 high = scroll.viewport.InverseTransformPoint(corners[2]);
                inView = low.y >= view.yMin - 1f && high.y <= view.yMax + 1f;
                c.Put("last_header", last.text);
            }
            c.Put("last_header_in_view", inView);
            c.Expect(inView, "the last header is not in view at the bottom");
            yield return Snap("meginbusy_bottom", c);
            // Scrolls back to the top so the next step starts from the head of the list.
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Takes the first interactable button found inside a ScrollRect nested below the shape
        /// list. It clicks it through onClick, which skips pointer input, then checks readability
        /// again under the "art" tag.
        /// </summary>
        static IEnumerator BusyArt(TestPilot.Check c)
        {
            RectTransform shapes = ShapeList();
            Button art = null;
            if (shapes != null)
                foreach (ScrollRect sr in shapes.GetComponentsInChildren<ScrollRect>(false))
                    foreach (Button b in sr.GetComponentsInChildren<Button>(false))
                        if (art == null && b.interactable) art = b;
            if (!c.Expect(art != null, "no learned art button to pick")) yield break;
            c.Put("art", art.GetComponentInChildren<Text>().text.Replace("\n", " / "));
            art.onClick.Invoke();
            yield return new WaitForSeconds(1.5f);
            Readable(c, "art");
            yield return Snap("meginbusy_art", c);
        }

        /// <summary>
        /// Runs these steps: turn on the catalog, the V2 look and every Megin arts switch, then
        /// open, pick, filter, search and reopen classic, taking a screenshot of each.
        /// </summary>
        static IEnumerator Suite(TestPilot t)
        {
            Saved.Clear();
            PluginInfo info = null;

            yield return t.Run(S, "Lodge loaded and the catalog switched on", c =>
            {
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                Set("Lodge", "The Lodge", true);
                Set("Lodge - Quests", "Lodge quests", true);
                // Note the default look, then switch to the new one.
                var look = new ConfigDefinition("Lodge - Display", "Builder look");
                c.Expect(Cfg().ContainsKey(look), "no Builder look setting");
                // Records the look's default before forcing "V2", and does so only when the
                // setting exists.
                if (Cfg().ContainsKey(look)) { c.Put("look_default", Cfg()[look].DefaultValue); Cfg()[look].BoxedValue = "V2"; }

                // Switch every optional art on.
                int on = 0;
                foreach (var key in Cfg().Keys.ToList())
                {
                    // Only bool settings in "Lodge - Megin arts" are switched on. This suite does
                    // not restore them afterwards.
                    if (key.Section != "Lodge - Megin arts") continue;
                    if (Cfg()[key].SettingType != typeof(bool)) continue;
                    Cfg()[key].BoxedValue = true; on++;
                }
                c.Put("art_switches_on", on);
                c.Expect(on > 0, "no Megin arts switches found");
            });
            if (_asm == null) yield break;

            yield return t.Run(S, "Lodge ready and admin max",
                c => Ready(c), 90f);
            yield return t.Run(S, "teach some arts", c => { Teach(c); });

            yield return t.Run(S, "V2 builder opens with the catalog", c => Open(c), 60f);

            yield return t.Run(S, "pick an open art", c => PickOne(c, false, "meginb2_art"), 30f);
            yield return t.Run(S, "pick a locked art says why", c => PickOne(c, true, "meginb2_locked"), 30f);
            // Filtered's arguments are family, search text, tier, state and affinity, passed
            // unchanged to PilotFilter. Blank or 0 values are sent as they are.
            yield return t.Run(S, "family tab", c => Filtered(c, "fylgja", "", 0, 0, "", "meginb2_family"), 30f);
            yield return t.Run(S, "wheel and filters", c => Filtered(c, "", "", 3, 0, "hamr", "meginb2_filtered"), 30f);
            yield return t.Run(S, "search", c => Filtered(c, "", "bjarn", 0, 0, "", "meginb2_search"), 30f);
            // Classic switches the look to Classic for its screenshot and sets it back to V2
            // afterwards.
            yield return t.Run(S, "classic still opens", c => Classic(c), 40f);

            yield return t.Run(S, "screenshots saved", c =>
            {
                c.Put("shots", string.Join(";", Saved.ToArray()));
                c.Expect(Saved.Count > 0, "no screenshots");
            });
        }

        // Every optional Megin art at its default. The classic builder opens and
        // no Builder look setting is offered.
        static IEnumerator ClassicSuite(TestPilot t)
        {
            Saved.Clear();
            PluginInfo info = null;

            yield return t.Run("meginclassic", "Lodge loaded with every arts switch at its default", c =>
            {
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                Set("Lodge", "The Lodge", true);
                Set("Lodge - Quests", "Lodge quests", true);
                var look = new ConfigDefinition("Lodge - Display", "Builder look");
                // This suite expects the Builder look setting to be absent and every arts switch
                // to be off by default. It counts the switches without changing them.
                c.Expect(!Cfg().ContainsKey(look), "the Builder look setting is still offered");
                int on = 0;
                foreach (var key in Cfg().Keys.ToList())
                {
                    if (key.Section != "Lodge - Megin arts") continue;
                    if (Cfg()[key].SettingType != typeof(bool)) continue;
                    if ((bool)Cfg()[key].BoxedValue) on++;
                }
                c.Put("art_switches_on", on);
                c.Expect(on == 0, "an arts switch is on by default");
            });
            if (_asm == null) yield break;

            yield return t.Run("meginclassic", "Lodge ready and admin max",
                c => Ready(c), 90f);
            yield return t.Run("meginclassic", "classic builder with the defaults",
                c => ClassicShot(c, "meginb2c_default"), 40f);

            // Every optional art switched on and some arts taught, then the
            // classic builder again.
            yield return t.Run("meginclassic", "arts switched on and taught", c =>
            {
                // Turns every arts switch on for this run and teaches arts before the second
                // classic screenshot. Nothing is restored afterwards.
                int on = 0;
                foreach (var key in Cfg().Keys.ToList())
                {
                    if (key.Section != "Lodge - Megin arts") continue;
                    if (Cfg()[key].SettingType != typeof(bool)) continue;
                    Cfg()[key].BoxedValue = true; on++;
                }
                c.Put("art_switches_on", on);
                Teach(c);
            });
            yield return t.Run("meginclassic", "classic builder with the arts on",
                c => ClassicShot(c, "meginb2c_arts"), 40f);

            yield return t.Run("meginclassic", "screenshots saved", c =>
            {
                c.Put("shots", string.Join(";", Saved.ToArray()));
                c.Expect(Saved.Count > 0, "no screenshots");
            });
        }

        /// <summary>
        /// Passes only when the panel is open and not in the V2 look. It closes the panel again
        /// after the screenshot so the next step starts closed.
        /// </summary>
        static IEnumerator ClassicShot(TestPilot.Check c, string shot)
        {
            Invoke("BuilderPanel", "Close");
            yield return new WaitForSeconds(0.5f);
            Invoke("BuilderPanel", "Open", 0);
            yield return new WaitForSeconds(2f);
            c.Put("v2", Prop("BuilderPanel", "LooksV2"));
            c.Expect((bool)Prop("BuilderPanel", "IsOpen") && !(bool)Prop("BuilderPanel", "LooksV2"), "classic did not open");
            yield return Snap(shot, c);
            Invoke("BuilderPanel", "Close");
        }

        /// <summary>
        /// Polls LodgeNet's Ready flag every half second for up to 40 seconds, which is 80 polls.
        /// It then sends the admin command and polls the rank for up to 20 seconds until it reaches
        /// 4. The check requires the final rank to be exactly 4.
        /// </summary>
        static IEnumerator Ready(TestPilot.Check c)
        {
            float wait = 0; while (!(bool)Prop("LodgeNet", "Ready") && wait < 40f) { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready")) yield break;
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            Player p = PilotKit.Me;
            wait = 0; while (Convert.ToInt32(Invoke("Lodge", "RankOf", p)) < 4 && wait < 20f) { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Put("rank", Invoke("Lodge", "RankOf", p));
            c.Put("affinity", Invoke("Lodge", "AffinityOf", p));
            c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", p)) == 4, "rank did not reach Meistari");
        }

        /// <summary>
        /// Adds art ids from ArtBook.Arts straight into the player's state list. It skips
        /// techniques, the "odr" affinity and ids already known, and stops adding after 24 new
        /// ones. n counts only ids that were added.
        /// </summary>
        static void Teach(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            object state = Invoke("Lodge", "State", p);
            IList arts = Traverse.Create(state).Field("arts").GetValue<IList>();
            IEnumerable cat = Prop("ArtBook", "Arts") as IEnumerable;
            int n = 0;
            if (arts == null || cat == null) { c.Fail("no arts list"); return; }
            foreach (object a in cat)
            {
                if (Traverse.Create(a).Field("technique").GetValue<bool>()) continue;
                if (Traverse.Create(a).Field("affinity").GetValue<string>() == "odr") continue;
                string id = Traverse.Create(a).Field("id").GetValue<string>();
                if (n >= 24 || arts.Contains(id)) continue;
                arts.Add(id); n++;
            }
            c.Put("taught", n);
            c.Expect(n > 0, "taught nothing");
        }

        /// <summary>
        /// Records the panel's reported state before checking it, so a failed run still shows the
        /// counts and status. The check needs the panel open in the V2 look with more than 150
        /// cards.
        /// </summary>
        static IEnumerator Open(TestPilot.Check c)
        {
            Invoke("BuilderPanel", "Close");
            yield return new WaitForSeconds(0.5f);
            Invoke("BuilderPanel", "Open", 0);
            yield return new WaitForSeconds(2.5f);
            c.Put("open", Prop("BuilderPanel", "IsOpen"));
            c.Put("v2", Prop("BuilderPanel", "LooksV2"));
            c.Put("cards_total", Prop("BuilderPanel", "CardsTotal"));
            c.Put("cards_shown", Prop("BuilderPanel", "CardsShown"));
            c.Put("look_assets", Prop("BuilderPanel", "LookReport"));
            c.Put("status", Prop("BuilderPanel", "StatusText"));
            c.Expect((bool)Prop("BuilderPanel", "IsOpen"), "builder did not open");
            c.Expect((bool)Prop("BuilderPanel", "LooksV2"), "builder is not V2");
            c.Expect(Convert.ToInt32(Prop("BuilderPanel", "CardsTotal")) > 150, "fewer than 150 cards");
            yield return Snap("meginb2_open", c);
        }

        static IEnumerator PickOne(TestPilot.Check c, bool locked, string shot)
        {
            // Convert.ToString turns a null result into an empty string, which counts as having no
            // card to pick.
            string id = Convert.ToString(Invoke("BuilderPanel", "PilotFirst", locked));
            c.Put("pick", id);
            if (!c.Expect(id.Length > 0, "no card to pick")) yield break;
            bool picked = (bool)Invoke("BuilderPanel", "PilotChoose", id);
            yield return new WaitForSeconds(1.5f);
            c.Put("focus", Prop("BuilderPanel", "FocusShape"));
            c.Put("status", Prop("BuilderPanel", "StatusText"));
            // The pick passes only when PilotChoose returned true and the focused shape is the
            // chosen id.
            c.Expect(picked && Convert.ToString(Prop("BuilderPanel", "FocusShape")) == id, "the card did not take focus");
            c.Expect(Convert.ToString(Prop("BuilderPanel", "StatusText")).Length > 0, "no status line");
            yield return Snap(shot, c);
        }

        static IEnumerator Filtered(TestPilot.Check c, string family, string text, int tier, int state, string affinity, string shot)
        {
            // The panel gets one second to apply the filter, and then at least one card must still
            // be shown.
            Invoke("BuilderPanel", "PilotFilter", family, text, tier, state, affinity);
            yield return new WaitForSeconds(1f);
            c.Put("cards_shown", Prop("BuilderPanel", "CardsShown"));
            c.Expect(Convert.ToInt32(Prop("BuilderPanel", "CardsShown")) > 0, "the filter left no card");
            yield return Snap(shot, c);
        }

        static IEnumerator Classic(TestPilot.Check c)
        {
            Invoke("BuilderPanel", "Close");
            // The look is switched while the panel is closed so the next Open builds the classic
            // look. It is set back to V2 after the screenshot.
            Set("Lodge - Display", "Builder look", "Classic");
            yield return new WaitForSeconds(0.5f);
            Invoke("BuilderPanel", "Open", 0);
            yield return new WaitForSeconds(2f);
            c.Put("v2", Prop("BuilderPanel", "LooksV2"));
            c.Expect((bool)Prop("BuilderPanel", "IsOpen") && !(bool)Prop("BuilderPanel", "LooksV2"), "classic did not open");
            yield return Snap("meginb2_classic", c);
            Invoke("BuilderPanel", "Close");
            Set("Lodge - Display", "Builder look", "V2");
        }
    }
}
