/*
 * Runs an in-game test suite against a separately loaded plugin, reaching its types only by name
 * through reflection. The first step finds the plugin, keeps its assembly and config in static
 * fields, checks two setting defaults and forces three switches on; if the plugin is missing, the
 * suite stops there. The later steps share state and must run in order. Fresh resets the test
 * character to rank 2 with no affinity, and Ask walks the quiz and fills Picked. Result rescores
 * Picked and sets _expected, Swear checks that the sworn affinity survives a server greeting, and
 * Again replays Picked and tests the off switch.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Mímir's questions. The Lodge is loaded and reached through its assembly.
    internal static class PilotMeginQuiz
    {
        /// <summary>
        /// Key under which the suite is registered, and the group name passed to every t.Run.
        /// </summary>
        private const string S = "meginquiz";
        private const string Section = "Lodge";
        private const string QuizKey = "Mimir questions";
        private const string FirstKey = "Mimir names first affinity";
        /// <summary>
        /// Paths written by Screen during the current run. The list is cleared when Suite starts
        /// and reported in the last step.
        /// </summary>
        private static readonly List<string> Shots = new List<string>();
        /// <summary>
        /// Answer ids chosen in Ask, one per question in order. Result rescores them and Again
        /// replays them, so both depend on Ask having run.
        /// </summary>
        private static readonly List<string> Picked = new List<string>();
        /// <summary>
        /// Set only in the first step. Until then T returns null and Set does nothing.
        /// </summary>
        private static Assembly _asm;
        private static ConfigFile _cfg;
        /// <summary>
        /// Written by Result and read by Swear as the affinity id the swear should produce.
        /// </summary>
        private static string _expected = "";

        internal static void Register()
        {
            // Assigning by key replaces any suite already registered under the same name.
            TestPilot.Suites[S] = Suite;
        }

        private static Type T(string name)
        {
            // Types are looked up by simple name in the plugin's namespace, so T("QuizBook") asks
            // for "CysaRa.Lodge.QuizBook". Before the assembly is known this yields null.
            return _asm?.GetType("CysaRa.Lodge." + name);
        }

        private static object Prop(string type, string name)
        {
            // Reads a static property. A missing type or property gives null, so a caller that
            // casts the result to bool throws at the cast.
            return AccessTools.Property(T(type), name)?.GetValue(null);
        }

        private static object Invoke(string type, string method, params object[] args)
        {
            // Only static methods are called, since the target is null. A missing method throws
            // here rather than returning null, which fails the check with the method's name.
            MethodInfo m = AccessTools.Method(T(type), method);
            if (m == null)
            {
                throw new MissingMethodException(type, method);
            }
            return m.Invoke(null, args);
        }

        /// <summary>
        /// Falls back to "" so that stage comparisons fail with a message instead of throwing.
        /// </summary>
        private static string Stage => (string)Prop("MimirQuiz", "Stage") ?? "";
        /// <summary>
        /// Affinity and rank are the plugin's integer values for this character; Fresh and Swear
        /// treat an affinity of 0 as none.
        /// </summary>
        private static int Affinity => Convert.ToInt32(Invoke(Section, "AffinityOf", PilotKit.Me));
        private static int Rank => Convert.ToInt32(Invoke(Section, "RankOf", PilotKit.Me));

        private static void Set(string key, object value)
        {
            // Only entries the plugin has bound are written. An unknown key, or a call before _cfg
            // is set, is ignored.
            ConfigDefinition def = new ConfigDefinition(Section, key);
            if (_cfg != null && _cfg.ContainsKey(def))
            {
                _cfg[def].BoxedValue = value;
            }
        }

        /// <summary>
        /// Polls every 0.25 s of scaled game time, and stops as soon as done() holds or the summed
        /// waits reach most. With most = 15 that is at most 60 polls. A timeout is not reported, so
        /// callers test the condition again afterwards.
        /// </summary>
        private static IEnumerator Until(Func<bool> done, float most)
        {
            float waited = 0f;
            while (!done() && waited < most)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
        }

        // ScreenCapture is looked up by name, so invoke it through reflection.
        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Capturing after the frame has finished rendering gets the whole picture on screen.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            bool done = false;
            try
            {
                // If the module is absent, GetType returns null and the null-conditional chain
                // leaves t null, which sends control to the fallback below.
                Type cap = Type.GetType("UnityEngine.ScreenCapture, " + "UnityEngine.ScreenCaptureModule");
                MethodInfo m = cap?.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes);
                Texture2D t = m?.Invoke(null, null) as Texture2D;
                if (t != null)
                {
                    File.WriteAllBytes(path, ImageConversion.EncodeToPNG(t));
                    // The captured texture is destroyed once its PNG bytes are on disk.
                    UnityEngine.Object.Destroy(t);
                    done = true;
                }
            }
            catch (Exception ex)
            {
                TestPilot.Log("meginquiz screen shot failed: " + ex.Message);
            }
            // The outcome leaves the try in a flag because C# does not allow a yield inside a try
            // that has a catch.
            if (done)
            {
                Shots.Add(path);
                c.Put("shot_" + name, path);
                TestPilot.Log("screenshot " + path);
                // A realtime wait, so a changed time scale does not stretch it.
                yield return new WaitForSecondsRealtime(0.3f);
                yield break;
            }
            // Used when the capture failed or gave no texture; this path adds nothing to Shots
            // here.
            yield return PilotDev5.Shot(name, c);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            Shots.Clear();
            // A synchronous step, and the only place _asm and _cfg are assigned.
            yield return t.Run(S, "Lodge loaded, Mímir's questions and the first pick on by default", new Action<TestPilot.Check>(c =>
            {
                PluginInfo p;
                // TryGetValue leaves p null when the plugin is not loaded, and p?.Instance covers
                // that case.
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out p);
                if (!c.Expect(p?.Instance != null, "Lodge not loaded"))
                {
                    return;
                }
                _asm = p.Instance.GetType().Assembly;
                _cfg = p.Instance.Config;
                c.Put("version", p.Metadata.Version.ToString());
                ConfigDefinition q = new ConfigDefinition(Section, QuizKey);
                ConfigDefinition f = new ConfigDefinition(Section, FirstKey);
                if (c.Expect(_cfg.ContainsKey(q), "no setting Mimir questions"))
                {
                    // DefaultValue is checked, so the test holds whatever the player has set.
                    c.Expect((bool)_cfg[q].DefaultValue, "Mimir questions is not on by default");
                }
                if (c.Expect(_cfg.ContainsKey(f), "no setting Mimir names first affinity"))
                {
                    c.Expect((bool)_cfg[f].DefaultValue, "Mimir names first affinity is not on by default");
                }
                // The three switches are forced on so the rest of the run does not depend on the
                // player's config.
                Set("The Lodge", true);
                Set(QuizKey, true);
                Set(FirstKey, true);
                // The message reads Problem before the check, so a load failure carries the
                // plugin's own explanation.
                c.Expect((bool)Invoke("QuizBook", "Ensure"), "quiz data did not load: " + Prop("QuizBook", "Problem"));
                c.Put("questions", Traverse.Create(T("QuizBook")).Field("Questions").Property("Count").GetValue());
            }));
            // Every later step needs the assembly, so the suite ends here when the first step
            // could not find it.
            if (_asm == null)
            {
                yield break;
            }

            yield return t.Run(S, "a Veiðimaðr with no affinity", new Func<TestPilot.Check, IEnumerator>(c => Fresh(c)), 90f);
            yield return t.Run(S, "Mímir offers the questions at the well, one at a time", new Func<TestPilot.Check, IEnumerator>(c => Ask(c)), 60f);
            yield return t.Run(S, "the result shows the rune, the name and the wheel", new Func<TestPilot.Check, IEnumerator>(c => Result(c)), 30f);
            yield return t.Run(S, "swearing it changes the affinity on the server", new Func<TestPilot.Check, IEnumerator>(c => Swear(c)), 60f);
            yield return t.Run(S, "the questions can be asked again and the switch turns them off", new Func<TestPilot.Check, IEnumerator>(c => Again(c)), 60f);
            yield return t.Run(S, "shots", new Action<TestPilot.Check>(c =>
            {
                c.Put("shots", string.Join(" | ", Shots.ToArray()));
                // The switches are left on at the end so later suites start from the default
                // state.
                c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 200));
                Set(FirstKey, true);
                Set(QuizKey, true);
            }));
        }

        private static IEnumerator Fresh(TestPilot.Check c)
        {
            yield return Until(() => (bool)Prop("LodgeNet", "Ready"), 40f);
            // Ready is read again because Until returns silently on timeout.
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready"))
            {
                yield break;
            }
            c.Put("aff_before", Affinity);
            c.Put("rank_before", Rank);
            // A clean slate: reset, then raise to Veiðimaðr with no affinity.
            c.Put("reset", TestPilot.Short(PilotMore.Cmd("mpl_lodge reset confirm"), 200));
            // Both values must reach 0 before ranking up. Ranks are then raised one at a time,
            // each awaited, up to 2.
            yield return Until(() => Rank == 0 && Affinity == 0, 15f);
            yield return new WaitForSeconds(1f);
            c.Put("rank1", TestPilot.Short(PilotMore.Cmd("mpl_lodge rank 1"), 200));
            yield return Until(() => Rank == 1, 15f);
            c.Put("rank2", TestPilot.Short(PilotMore.Cmd("mpl_lodge rank 2"), 200));
            yield return Until(() => Rank == 2, 15f);
            c.Put("rank", Rank);
            c.Put("aff", Affinity);
            c.Expect(Rank == 2, "rank is not Veiðimaðr");
            c.Expect(Affinity == 0, "affinity is not empty");
            object st = Invoke(Section, "State", PilotKit.Me);
            // The failure text ties a nonzero change count to the first-pick path being
            // untestable.
            int changes = Traverse.Create(st).Field("changes").GetValue<int>();
            c.Put("changes", changes);
            c.Expect(changes == 0, "the test character has changed affinity before, the first pick cannot be tested");
        }

        private static IEnumerator Ask(TestPilot.Check c)
        {
            // Mímir asks once per person, remembered: ask him afresh.
            Invoke("MimirQuiz", "SetOffered", PilotKit.Me, false);
            // OfferAtWell must succeed once, with Offered then true, and refuse the second time,
            // which shows the offer is remembered.
            bool offered = (bool)Invoke("MimirQuiz", "OfferAtWell", PilotKit.Me);
            c.Expect(offered, "the well did not offer the questions");
            c.Expect((bool)Invoke("MimirQuiz", "Offered", PilotKit.Me), "the offer was not remembered");
            c.Expect(!(bool)Invoke("MimirQuiz", "OfferAtWell", PilotKit.Me), "the offer came twice");
            yield return new WaitForSeconds(0.6f);
            c.Expect(Stage == "intro", "no intro, stage " + Stage);
            yield return Screen("quiz_intro", c);
            Invoke("MimirQuiz", "Begin");
            yield return new WaitForSeconds(0.5f);
            c.Expect(Stage == "question", "no question, stage " + Stage);
            yield return Screen("quiz_question", c);
            // Questions is read as a non-generic IList because its element type is only reachable
            // by reflection.
            System.Collections.IList qs = (System.Collections.IList)AccessTools.Field(T("QuizBook"), "Questions").GetValue(null);
            Picked.Clear();
            for (int i = 0; i < qs.Count; i++)
            {
                System.Collections.IList answers = Traverse.Create(qs[i]).Field("answers").GetValue<System.Collections.IList>();
                // Take the answer that weighs most toward the hunt, never an odd one.
                int best = 0;
                int bestScore = int.MinValue;
                for (int k = 0; k < answers.Count; k++)
                {
                    Traverse a = Traverse.Create(answers[k]);
                    Dictionary<string, int> w = a.Field("weights").GetValue<Dictionary<string, int>>();
                    int odd = a.Field("odd").GetValue<int>();
                    // An odd answer scores -100, and one without a "skot" weight scores -50.
                    // Otherwise the score is the skot weight times 10 minus the number of weights,
                    // so {skot:2} scores 19 and beats {skot:2, hamr:1} at 18. The strict > keeps
                    // the earliest answer on a tie.
                    int score = odd > 0 ? -100 : (w.TryGetValue("skot", out int sk) ? sk * 10 - w.Count : -50);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = k;
                    }
                }
                Picked.Add(Traverse.Create(answers[best]).Field("id").GetValue<string>());
                // At the second question the answer is given, taken back, and Index must read 1
                // again. The answer at 228 then repeats it, so Picked still holds one id per
                // question.
                if (i == 1)
                {
                    // A step back and an answer again, as a hand may change its mind.
                    Invoke("MimirQuiz", "Answer", best);
                    Invoke("MimirQuiz", "Back");
                    c.Expect(Convert.ToInt32(Prop("MimirQuiz", "Index")) == 1, "Back did not step back");
                }
                Invoke("MimirQuiz", "Answer", best);
                yield return new WaitForSeconds(0.15f);
            }
            c.Put("answers", string.Join(",", Picked.ToArray()));
            c.Expect(Stage == "result", "no result after the last answer, stage " + Stage);
        }

        private static IEnumerator Result(TestPilot.Check c)
        {
            // Without an outcome there is nothing to compare, so the step ends.
            object outcome = Prop("MimirQuiz", "Outcome");
            if (!c.Expect(outcome != null, "no outcome"))
            {
                yield break;
            }
            string id = Traverse.Create(outcome).Field("Id").GetValue<string>();
            string common = Traverse.Create(outcome).Field("Common").GetValue<string>();
            // Scoring the same answers again gives the same result.
            object again = Invoke("QuizBook", "Score", Picked);
            c.Put("result", id);
            c.Put("common", common);
            c.Put("mode", Prop("MimirQuiz", "Mode"));
            c.Expect(Traverse.Create(again).Field("Id").GetValue<string>() == id, "scoring the same answers again gave another result");
            // The six ids an outcome may carry.
            string[] wheel = { "styrkr", "hamr", "smid", "odr", "stjorn", "skot" };
            c.Expect(Array.IndexOf(wheel, id) >= 0, "the result is not on the wheel: " + id);
            // "first" is expected because Fresh left the character with no affinity and no
            // changes.
            c.Expect((string)Prop("MimirQuiz", "Mode") == "first", "the result does not offer the first pick");
            // For odr the sworn affinity is the common name.
            _expected = id == "odr" ? common : id;
            yield return new WaitForSeconds(0.5f);
            yield return Screen("quiz_result", c);
        }

        private static IEnumerator Swear(TestPilot.Check c)
        {
            Invoke("MimirQuiz", "Swear");
            // A timeout here shows up as the mismatch reported below.
            yield return Until(() => Affinity != 0, 20f);
            // The integer is turned back into the plugin's Affinity enum so that Omen.Id can give
            // an id comparable with _expected.
            string now = (string)Invoke("Omen", "Id", System.Enum.ToObject(T("Affinity"), Affinity));
            c.Put("affinity", now);
            c.Put("reason", Prop("MimirQuiz", "LastReason"));
            c.Expect(now == _expected, "affinity is " + now + ", expected " + _expected);
            c.Expect(!(bool)Prop("MimirQuiz", "IsOpen"), "the window stayed open after swearing");
            yield return new WaitForSeconds(1.5f);
            yield return Screen("quiz_sworn", c);
            // The server must not take the pick back on the next greeting.
            Invoke("LodgeNet", "SendHello");
            // A fixed pause for the server's reply before the affinity is read again.
            yield return new WaitForSeconds(5f);
            string after = (string)Invoke("Omen", "Id", System.Enum.ToObject(T("Affinity"), Affinity));
            c.Put("after_hello", after);
            c.Expect(after == _expected, "the server took the pick back on the next hello: " + after);
        }

        private static IEnumerator Again(TestPilot.Check c)
        {
            // Again, with the same answers: the same rune, and nothing to swear.
            c.Expect((bool)Invoke("MimirQuiz", "Open"), "the questions did not open again");
            Invoke("MimirQuiz", "Begin");
            foreach (string id in Picked)
            {
                // The answer list comes from the current Index rather than the loop counter, and
                // the answer is matched by id because Answer takes a position.
                System.Collections.IList a = Traverse.Create(((System.Collections.IList)AccessTools.Field(T("QuizBook"), "Questions").GetValue(null))[Convert.ToInt32(Prop("MimirQuiz", "Index"))]).Field("answers").GetValue<System.Collections.IList>();
                for (int k = 0; k < a.Count; k++)
                {
                    if (Traverse.Create(a[k]).Field("id").GetValue<string>() == id)
                    {
                        Invoke("MimirQuiz", "Answer", k);
                        break;
                    }
                }
            }
            yield return new WaitForSeconds(0.5f);
            c.Put("mode_again", Prop("MimirQuiz", "Mode"));
            // "same" is expected because this rune was already sworn in Swear.
            c.Expect((string)Prop("MimirQuiz", "Mode") == "same", "the same answers do not say it is already yours");
            yield return Screen("quiz_again", c);
            Invoke("MimirQuiz", "Close");
            // With the switch off, On must read false, and even with the offer memory cleared the
            // well must refuse. The switch is restored before the step ends.
            Set(QuizKey, false);
            yield return new WaitForSeconds(0.5f);
            c.Expect(!(bool)Prop("MimirQuiz", "On"), "the switch did not turn the questions off");
            Invoke("MimirQuiz", "SetOffered", PilotKit.Me, false);
            c.Expect(!(bool)Invoke("MimirQuiz", "OfferAtWell", PilotKit.Me), "the well offered the questions with the switch off");
            Set(QuizKey, true);
        }
    }
}
