/*
 * Runs the Lodge plugin's Mímir quiz from start to finish as a test suite, reaching every Lodge
 * type, property and method by reflection through the plugin's assembly. Suite runs the steps in a
 * fixed order, and each step depends on the ones before it. Fresh resets the test character, and
 * Ask answers every question and fills Picked. Result scores Picked again and stores _expected,
 * Swear checks that the server kept _expected, and Again replays Picked and then turns the quiz
 * switch off. _asm and _cfg are set by the first step, so the helpers find nothing until it has
 * run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Mímir's questions for the Megin affinity.
    /// The answers give a result on the wheel, the client offers the pick
    /// and the server decides whether to keep it.
    /// </summary>
    internal static class PilotMeginQuiz
    {
        /// <summary>
        /// Key under which Register files this suite in TestPilot.Suites, and the first argument of
        /// each t.Run.
        /// </summary>
        private const string S = "meginquiz";
        /// <summary>
        /// Serves both as the config section name and as the Lodge type name, so Invoke(Section,
        /// ...) calls CysaRa.Lodge.Lodge for AffinityOf, RankOf and State.
        /// </summary>
        private const string Section = "Lodge";
        private const string QuizKey = "Mimir questions";
        private const string FirstKey = "Mimir names first affinity";

        /// <summary>
        /// Paths of the screenshots Screen saved itself; shots that fall back to PilotDev5.Shot are
        /// not added here.
        /// </summary>
        private static readonly List<string> Shots = new List<string>();
        /// <summary>
        /// Answer ids chosen in Ask, one per question in order; Result scores them again and Again
        /// replays them.
        /// </summary>
        private static readonly List<string> Picked = new List<string>();
        /// <summary>
        /// Affinity id that Result expects the server to keep, read back in Swear.
        /// </summary>
        private static string _expected = "";
        private static Assembly _asm;
        private static ConfigFile _cfg;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static Type T(string name)
        {
            // Returns null while _asm is unset or no type has that name.
            return _asm?.GetType("CysaRa.Lodge." + name);
        }

        private static object Prop(string type, string name)
        {
            // Reads a static property and returns null when the property is not found, so callers
            // that cast the result to bool need it present.
            return AccessTools.Property(T(type), name)?.GetValue(null);
        }

        private static object Invoke(string type, string method, params object[] args)
        {
            // Only static methods are called, since null is passed as the target; a missing method
            // throws at once, naming the type and method.
            MethodInfo m = AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        private static string Stage
        {
            get
            {
                // Null becomes an empty string, so the messages that print the stage stay
                // readable.
                return (string)Prop("MimirQuiz", "Stage") ?? "";
            }
        }

        private static int Affinity
        {
            get
            {
                // Affinity of the local character as an int; Fresh treats 0 as no affinity, and
                // Swear turns the number back into an Affinity enum value.
                return Convert.ToInt32(Invoke(Section, "AffinityOf", PilotKit.Me));
            }
        }

        private static int Rank
        {
            get
            {
                // Rank as an int; Fresh climbs it to 2 and checks it there.
                return Convert.ToInt32(Invoke(Section, "RankOf", PilotKit.Me));
            }
        }

        /// <summary>
        /// A switch the dialog will take on.
        /// </summary>
        private static void Set(string key, object value)
        {
            // Setting BoxedValue changes the live entry, which Again relies on to switch the quiz
            // off without a restart; a key the plugin does not define is skipped, as is any key
            // while _cfg is still null.
            ConfigDefinition d = new ConfigDefinition(Section, key);
            if (_cfg != null && _cfg.ContainsKey(d))
                _cfg[d].BoxedValue = value;
        }

        private static IEnumerator Until(Func<bool> done, float most)
        {
            // Polls every 0.25 seconds until done() is true or most seconds have passed, e.g. most
            // 15 allows at most 60 checks; a timeout is not reported, so callers test the
            // condition again afterwards.
            float waited = 0f;
            while (!done() && waited < most)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
        }

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Waiting for the end of the frame lets the frame finish rendering before it is
            // captured.
            yield return new WaitForEndOfFrame();
            // The run tag is part of the file name, so shots from different runs do not overwrite
            // each other.
            string png = System.IO.Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            bool saved = false;
            try
            {
                // ScreenCapture is looked up by its assembly-qualified name, so a missing module
                // leaves cap null and the code falls back below.
                Type cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                MethodInfo shot = cap != null ? cap.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                Texture2D t = shot != null ? shot.Invoke(null, null) as Texture2D : null;
                if (t != null)
                {
                    System.IO.File.WriteAllBytes(png, t.EncodeToPNG());
                    // The texture is only needed for the PNG bytes and is destroyed once they are
                    // written.
                    UnityEngine.Object.Destroy(t);
                    saved = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and counted as not saved, which sends the shot to the
                // fallback.
                TestPilot.Log("meginquiz screen shot failed: " + ex.Message);
            }
            if (saved)
            {
                Shots.Add(png);
                c.Put("shot_" + name, png);
                TestPilot.Log("screenshot " + png);
                // A realtime wait, so it does not depend on the game's time scale.
                yield return new WaitForSecondsRealtime(0.3f);
            }
            else yield return PilotDev5.Shot(name, c);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Drops shots from an earlier run, so the last step lists only this run's shots.
            Shots.Clear();
            yield return t.Run(S, "Lodge loaded, Mímir's questions and the first pick on by default", c =>
            {
                PluginInfo info;
                // A missing plugin leaves info null, and the Expect below ends the step.
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded"))
                    return;
                // Keeping the plugin's assembly and config lets every later step reach Lodge types
                // by name.
                _asm = info.Instance.GetType().Assembly;
                _cfg = info.Instance.Config;
                c.Put("version", info.Metadata.Version.ToString());
                ConfigDefinition qd = new ConfigDefinition(Section, QuizKey);
                ConfigDefinition fd = new ConfigDefinition(Section, FirstKey);
                // Both quiz settings must exist and default to true; DefaultValue is cast to bool,
                // so a setting of another type throws.
                if (c.Expect(_cfg.ContainsKey(qd), "no setting " + QuizKey))
                    c.Expect((bool)_cfg[qd].DefaultValue, QuizKey + " is not on by default");
                if (c.Expect(_cfg.ContainsKey(fd), "no setting " + FirstKey))
                    c.Expect((bool)_cfg[fd].DefaultValue, FirstKey + " is not on by default");
                // The switches are turned on either way, so the rest of the suite still runs when
                // a default check failed.
                Set("The Lodge", true);
                Set(QuizKey, true);
                Set(FirstKey, true);
                // Ensure returns false when the quiz data does not load, and Problem is shown in
                // the message.
                c.Expect((bool)Invoke("QuizBook", "Ensure"), "quiz data did not load: " + Prop("QuizBook", "Problem"));
                // The question count is read through Traverse without knowing the list's element
                // type.
                c.Put("questions", Traverse.Create(T("QuizBook")).Field("Questions").Property("Count").GetValue());
            });
            // Without the assembly no later step can reach Lodge, so the suite ends here.
            if (_asm == null)
                yield break;

            // The steps share state through Picked and _expected, so they have to run in this
            // order.
            yield return t.Run(S, "a Veiðimaðr with no affinity", c => Fresh(c), 90f);
            yield return t.Run(S, "Mímir offers the questions at the well, one at a time", c => Ask(c), 60f);
            yield return t.Run(S, "the result shows the rune, the name and the wheel", c => Result(c), 30f);
            yield return t.Run(S, "swearing it changes the affinity on the server", c => Swear(c), 60f);
            yield return t.Run(S, "the questions can be asked again and the switch turns them off", c => Again(c), 60f);
            yield return t.Run(S, "shots", c =>
            {
                c.Put("shots", string.Join(" | ", Shots.ToArray()));
                c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 200));
                // Both switches are turned on again, so the character is left with the quiz on.
                Set(FirstKey, true);
                Set(QuizKey, true);
            });
        }

        private static IEnumerator Fresh(TestPilot.Check c)
        {
            // Waits up to 40 seconds for the Lodge network, then checks again because Until does
            // not report a timeout.
            yield return Until(() => (bool)Prop("LodgeNet", "Ready"), 40f);
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready"))
                yield break;
            // Values from before the reset go into the report for comparison.
            c.Put("aff_before", Affinity);
            c.Put("rank_before", Rank);
            // clean slate, the test keeps using one character
            c.Put("reset", TestPilot.Short(PilotMore.Cmd("mpl_lodge reset confirm"), 200));
            // The effect of the command is awaited for up to 15 seconds, until rank and affinity
            // are both 0.
            yield return Until(() => Rank == 0 && Affinity == 0, 15f);
            yield return new WaitForSeconds(1f);
            // Climbs one rank at a time and waits for each rank before sending the next command.
            c.Put("rank1", TestPilot.Short(PilotMore.Cmd("mpl_lodge rank 1"), 200));
            yield return Until(() => Rank == 1, 15f);
            c.Put("rank2", TestPilot.Short(PilotMore.Cmd("mpl_lodge rank 2"), 200));
            yield return Until(() => Rank == 2, 15f);
            c.Put("rank", Rank);
            c.Put("aff", Affinity);
            c.Expect(Rank == 2, "rank is not Veiðimaðr");
            c.Expect(Affinity == 0, "affinity is not empty");
            // The changes counter must be 0, because the first pick can only be tested on a
            // character that has never changed affinity.
            int ch = Traverse.Create(Invoke(Section, "State", PilotKit.Me)).Field("changes").GetValue<int>();
            c.Put("changes", ch);
            c.Expect(ch == 0, "the test character has changed affinity before, the first pick cannot be tested");
        }

        private static IEnumerator Ask(TestPilot.Check c)
        {
            // Clears the remembered offer first, so the well can offer again to a character that
            // already saw it.
            Invoke("MimirQuiz", "SetOffered", PilotKit.Me, false);
            bool offered = (bool)Invoke("MimirQuiz", "OfferAtWell", PilotKit.Me);
            c.Expect(offered, "the well did not offer the questions");
            c.Expect((bool)Invoke("MimirQuiz", "Offered", PilotKit.Me), "the offer was not remembered");
            // A second call must return false, because the offer is made once until it is cleared.
            c.Expect(!(bool)Invoke("MimirQuiz", "OfferAtWell", PilotKit.Me), "the offer came twice");
            // Gives the dialog time to open before the stage is read.
            yield return new WaitForSeconds(0.6f);
            c.Expect(Stage == "intro", "no intro, stage " + Stage);
            yield return Screen("quiz_intro", c);

            Invoke("MimirQuiz", "Begin");
            yield return new WaitForSeconds(0.5f);
            c.Expect(Stage == "question", "no question, stage " + Stage);
            yield return Screen("quiz_question", c);

            // answer with the option weighing most on `skot` and step back once,
            // the back has to undo exactly one answer
            System.Collections.IList questions = (System.Collections.IList)AccessTools.Field(T("QuizBook"), "Questions").GetValue(null);
            Picked.Clear();
            for (int qi = 0; qi < questions.Count; qi++)
            {
                System.Collections.IList opts = Traverse.Create(questions[qi]).Field("answers").GetValue<System.Collections.IList>();
                int best = 0, score = int.MinValue;
                for (int o = 0; o < opts.Count; o++)
                {
                    Traverse opt = Traverse.Create(opts[o]);
                    Dictionary<string, int> w = opt.Field("weights").GetValue<Dictionary<string, int>>();
                    // An option marked odd scores -100, one with a skot weight scores that weight
                    // times 10 minus its number of weights, and any other scores -50; e.g. skot 3
                    // among two weights scores 28 and beats skot 2 alone at 19.
                    int s = opt.Field("odd").GetValue<int>() > 0 ? -100 : (w.TryGetValue("skot", out int sk) ? sk * 10 - w.Count : -50);
                    // The strict comparison keeps the earlier option on a tie.
                    if (s > score) { score = s; best = o; }
                }
                // The id is stored once before answering, so Picked holds one id per question even
                // though the second question is answered twice.
                Picked.Add(Traverse.Create(opts[best]).Field("id").GetValue<string>());
                // On the second question it answers, then steps back; Index must be 1 again, back
                // on that same question, and the Answer below replaces the undone answer.
                if (qi == 1)
                {
                    // answer, step back, the next answer replaces it
                    Invoke("MimirQuiz", "Answer", best);
                    Invoke("MimirQuiz", "Back");
                    c.Expect(Convert.ToInt32(Prop("MimirQuiz", "Index")) == 1, "Back did not step back");
                }
                Invoke("MimirQuiz", "Answer", best);
                yield return new WaitForSeconds(0.15f);
            }
            c.Put("answers", string.Join(",", Picked.ToArray()));
            // After the last answer the stage must be result.
            c.Expect(Stage == "result", "no result after the last answer, stage " + Stage);
        }

        private static IEnumerator Result(TestPilot.Check c)
        {
            // Outcome is the result the quiz computed from the answers given in Ask.
            object oc = Prop("MimirQuiz", "Outcome");
            if (!c.Expect(oc != null, "no outcome"))
                yield break;
            string affinity = Traverse.Create(oc).Field("Id").GetValue<string>();
            string common = Traverse.Create(oc).Field("Common").GetValue<string>();
            // Scoring Picked directly must give the same Id, which shows that the back step on the
            // second question left no trace.
            object again = Invoke("QuizBook", "Score", Picked);
            c.Put("result", affinity);
            c.Put("common", common);
            c.Put("mode", Prop("MimirQuiz", "Mode"));
            c.Expect(Traverse.Create(again).Field("Id").GetValue<string>() == affinity,
                "scoring the same answers again gave another result");
            // The result must be one of the six wheel ids.
            c.Expect(Array.IndexOf(new string[]{ "styrkr", "hamr", "smid", "odr", "stjorn", "skot" }, affinity) >= 0,
                "the result is not on the wheel: " + affinity);
            // Mode first means the result is offered as the first pick, which Fresh prepared by
            // checking that changes is 0.
            c.Expect((string)Prop("MimirQuiz", "Mode") == "first", "the result does not offer the first pick");
            // For odr the expected affinity is the outcome's Common id; for any other result it is
            // the result itself.
            _expected = affinity == "odr" ? common : affinity;
            yield return new WaitForSeconds(0.5f);
            yield return Screen("quiz_result", c);
        }

        private static IEnumerator Swear(TestPilot.Check c)
        {
            // The server decides whether to keep the pick, so the code waits up to 20 seconds for
            // the affinity to become non-zero.
            Invoke("MimirQuiz", "Swear");
            yield return Until(() => Affinity != 0, 20f);
            // The int affinity is turned back into the Affinity enum, and Omen.Id gives its wheel
            // id for the comparison.
            string got = (string)Invoke("Omen", "Id", Enum.ToObject(T("Affinity"), Affinity));
            c.Put("affinity", got);
            c.Put("reason", Prop("MimirQuiz", "LastReason"));
            c.Expect(got == _expected, "affinity is " + got + ", expected " + _expected);
            c.Expect(!(bool)Prop("MimirQuiz", "IsOpen"), "the window stayed open after swearing");
            yield return new WaitForSeconds(1.5f);
            yield return Screen("quiz_sworn", c);
            // the kept pick has to survive the next hello
            Invoke("LodgeNet", "SendHello");
            // Five seconds give the hello time to be answered before the affinity is read again.
            yield return new WaitForSeconds(5f);
            string again = (string)Invoke("Omen", "Id", Enum.ToObject(T("Affinity"), Affinity));
            c.Put("after_hello", again);
            c.Expect(again == _expected, "the server took the pick back on the next hello: " + again);
        }

        private static IEnumerator Again(TestPilot.Check c)
        {
            // the second run with the same answers
            c.Expect((bool)Invoke("MimirQuiz", "Open"), "the questions did not open again");
            Invoke("MimirQuiz", "Begin");
            foreach (string id in Picked)
            {
                // The current question comes from Index on each pass, so each id is looked up
                // among the answers of the question now shown.
                System.Collections.IList questions = (System.Collections.IList)AccessTools.Field(T("QuizBook"), "Questions").GetValue(null);
                System.Collections.IList opts = Traverse.Create(questions[Convert.ToInt32(Prop("MimirQuiz", "Index"))]).Field("answers").GetValue<System.Collections.IList>();
                for (int o = 0; o < opts.Count; o++)
                    if (Traverse.Create(opts[o]).Field("id").GetValue<string>() == id)
                    { Invoke("MimirQuiz", "Answer", o); break; }
            }
            yield return new WaitForSeconds(0.5f);
            c.Put("mode_again", Prop("MimirQuiz", "Mode"));
            // Mode same means the replayed answers give the affinity the character already holds.
            c.Expect((string)Prop("MimirQuiz", "Mode") == "same", "the same answers do not say it is already yours");
            yield return Screen("quiz_again", c);
            Invoke("MimirQuiz", "Close");
            // and the switch has to take effect without a restart
            Set(QuizKey, false);
            yield return new WaitForSeconds(0.5f);
            // On must read false half a second after the switch changes.
            c.Expect(!(bool)Prop("MimirQuiz", "On"), "the switch did not turn the questions off");
            // Clearing the offer means a refusal below comes from the switch, not from the offer
            // already made in Ask.
            Invoke("MimirQuiz", "SetOffered", PilotKit.Me, false);
            c.Expect(!(bool)Invoke("MimirQuiz", "OfferAtWell", PilotKit.Me), "the well offered the questions with the switch off");
            // The switch is turned back on for the later steps.
            Set(QuizKey, true);
        }
    }
}
