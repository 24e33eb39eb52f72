using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Testpilot for the Lantern Ring oath: fake speech, board-for-board coverage of every
/// lantern, the speak-it-right rule, the sworn reward, the once-a-day rule, and the
/// config switch.
/// </summary>
internal static class PilotRingOath
{
    /// <summary>
    /// Suite key under which Register files this test, and the first argument of every t.Run, so
    /// all results land under one name.
    /// </summary>
    private const string S = "ringoath";
    private static RuneHearthLook _hearth;
    private static bool _moved;

    /// <summary>No sound at all: -95 dB.</summary>
    private static readonly Func<float, float, float> Silence = (t, e) => -95f;

    /// <summary>Proper speech covering the whole line, with short pauses.</summary>
    private static readonly Func<float, float, float> Full = (t, e) =>
        t < 0.4f || t > 0.4f + e * 1.05f ? -95f
        : Mathf.Repeat(t * 10f, 3f) < 0.5f ? -75f : -24f;

    /// <summary>So short. Only half the speech.</summary>
    private static readonly Func<float, float, float> Half = (t, e) =>
        t < 0.4f || t > 0.4f + e * 0.5f ? -95f : -24f;

    /// <summary>Proper speaking, just over the -45 dB threshold: -41 dB.</summary>
    private static readonly Func<float, float, float> Quiet = (t, e) =>
        t < 0.4f || t > 0.4f + e * 1.05f ? -95f
        : Mathf.Repeat(t * 10f, 3f) < 0.5f ? -75f : -41f;

    /// <summary>A clear, strong shout: -18 dB.</summary>
    private static readonly Func<float, float, float> Shout = (t, e) =>
        t < 0.4f || t > 0.4f + e * 1.05f ? -95f
        : Mathf.Repeat(t * 10f, 3f) < 0.5f ? -75f : -18f;

    /// <summary>Steady room hum around -40 dB.</summary>
    private static readonly Func<float, float, float> Hum = (t, e) => -40f + 3f * Mathf.Sin(t * 7f);

    /// <summary>Speaking at -18 dB over the hum, with pauses down to the hum.</summary>
    private static readonly Func<float, float, float> HumSpeech = (t, e) =>
        t < 0.4f || t > 0.4f + e * 1.05f ? (-40f + 3f * Mathf.Sin(t * 7f))
        : Mathf.Repeat(t * 10f, 3f) < 0.5f ? -40f : -18f;

    /// <summary>Blips of noise, each shorter than a sound might stay on.</summary>
    private static readonly Func<float, float, float> Blips = (t, e) =>
        Mathf.Repeat(t, 0.6f) < 0.1f ? -24f : -95f;

    internal static void Register()
    {
        TestPilot.Suites[S] = Oath;
    }

    // The seconds below are the fake voice's own clock, 20 ms apiece, not frame time.

    /// <summary>Every sample the fake voice would give, between when a line opens and when it has to be done.</summary>
    private static float[] Timeline(Func<float, float, float> shape, float expected, float seconds)
    {
        // Samples are 20 ms apart, so a 20 second timeline gives about 1000 levels. Whatever a
        // line has not decided by the end is returned as Listening.
        int count = Mathf.CeilToInt(seconds / 0.02f);
        float[] levels = new float[count];
        for (int i = 0; i < count; i++)
            levels[i] = shape(i * 0.02f, expected);
        return levels;
    }

    /// <summary>The threshold a quiet room settles on under a shape, measured the way the oath does: the top of its before time.</summary>
    private static float Calibrated(Func<float, float, float> shape)
    {
        OathMath.Room room = new();
        // About 35 samples of the half-second-plus before a line opens. Every speech shape is at
        // -95 dB while t is below 0.4, so only Hum-like shapes give this room anything to hear.
        for (float time = -0.7f; time < 0f; time += 0.02f)
            room.Add(shape(time, 0f));
        // -45 is the default sensitivity the rest of the suite assumes. "loudness and room"
        // expects a quiet room to leave it exactly there.
        return OathMath.Calibrate(-45f, room.Floor);
    }

    /// <summary>One oath's worth of lines, against the sensitivity it runs at. Returns the average shout share; passed counts the lines taken.</summary>
    private static float Oath(Func<float, float, float> shape, out int passed)
    {
        passed = 0;
        float above = 0f;
        // Calibrated once per shape and shared by all four lines, as one oath would be.
        float threshold = Calibrated(shape);
        for (int step = 0; step < 4; step++)
        {
            // Lines of 1.6, 2.0, 2.4 and 2.8 seconds, so the share is tested over more than one
            // line length.
            float expected = 1.6f + 0.4f * step;
            OathMath.Line line = new();
            if (Run(Timeline(shape, expected, 20f), expected, threshold, line) != OathMath.Verdict.Passed)
                continue;
            passed++;
            above += OathMath.Shout(line.Above);
        }
        // Divides by 4, not by passed, so an oath that drops lines gets a smaller shout share.
        // Example: two passed lines at share 1 give 0.5.
        return above / 4f;
    }

    /// <summary>One line's worth of samples, run the way the oath runs it.</summary>
    private static OathMath.Verdict Run(float[] levels, float expected)
    {
        // Plain detection at the default -45 dB threshold with a fresh line, with no room
        // calibration.
        return Run(levels, expected, -45f, new OathMath.Line());
    }

    private static OathMath.Verdict Run(float[] levels, float expected, float threshold, OathMath.Line line)
    {
        // Begin must come before any Feed, so each run starts from the line's opening state.
        line.Begin(expected, threshold);
        OathMath.Verdict verdict = OathMath.Verdict.Listening;
        foreach (float level in levels)
        {
            // Each sample counts as 20 ms, matching Timeline's spacing.
            verdict = line.Feed(level, 0.02f);
            // Stops at the first verdict, so samples after a pass or fail are never fed.
            if (verdict != OathMath.Verdict.Listening)
                break;
        }

        return verdict;
    }

    /// <summary>Server-side Ring oath.</summary>
    private static IEnumerator Setting(bool on, TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Ring oath", on,
            () => RingOath.Enabled != null && RingOath.Enabled.Value == on, c);
    }

    /// <summary>The whole oath, from the picker: the hearth button, every lantern, the sworn reward, the once-a-day rule and the config switch.</summary>
    private static IEnumerator Oath(TestPilot t)
    {
        PilotRings.On();
        Player p = PilotKit.Me;
        // Cleared so that no shape left over from an earlier run feeds the first checks.
        RingOath.Fake = null;

        yield return t.Run(S, "off by default", c =>
        {
            // Values are put before the expects, so a failing default still shows what was
            // actually read.
            c.Put("ring_oath", RingOath.Enabled != null && RingOath.Enabled.Value);
            c.Put("minutes", RingOath.MinutesNow);
            c.Put("drain_cut", RingOath.DrainCutNow);
            c.Put("power_up", RingOath.PowerUpNow);
            c.Put("sensitivity", RingOath.ThresholdNow);
            c.Put("shout_bonus", RingOath.ShoutNow);
            c.Expect(RingOath.ShoutBonus != null && Mathf.Approximately(RingOath.ShoutNow, 1f),
                "Oath shout bonus does not start at 1");
            c.Expect(RingOath.Enabled != null && !RingOath.Enabled.Value, "Ring oath is on before the test turned it on");
            c.Expect(Mathf.Approximately(RingOath.MinutesNow, 10f) && Mathf.Approximately(RingOath.DrainCutNow, 30f)
                     && Mathf.Approximately(RingOath.PowerUpNow, 10f),
                "reward defaults are not 10 minutes, 30 and 10 percent");
        });

        yield return t.Run(S, "detection rules", c =>
        {
            for (int i = 0; i < 7; i++)
            {
                string key = LanternRing.Names[i].ToLowerInvariant();
                for (int step = 1; step <= 4; step++)
                {
                    // Key is like "ring_oath_<lantern>_<1..4>". An untranslated key comes back
                    // starting with "ring_oath", which the next check catches.
                    string line = Loc.T("ring_oath_" + key + "_" + step.ToString(CultureInfo.InvariantCulture));
                    c.Expect(!line.StartsWith("ring_oath", StringComparison.Ordinal), "no text for " + key + " line " + step);
                    // Expected length comes from the translated line itself, so each lantern's
                    // real text sets its own timing.
                    float expected = OathMath.Expected(line);

                    // Real text from the translation files, not a made-up word.
                    c.Expect(Run(Timeline(Full, expected, 20f), expected) == OathMath.Verdict.Passed,
                        key + " line " + step + " full speech did not pass");
                    // Half of a line must come back as Short, not Silent, because some speech was
                    // heard.
                    c.Expect(Run(Timeline(Half, expected, 20f), expected) == OathMath.Verdict.Short,
                        key + " line " + step + " half speech did not fail");
                }
            }

            // A line of 2.4 seconds: proper speech covers it, silence, blips and steady noise do not.
            float expected2 = 2.4f;
            c.Put("full", Run(Timeline(Full, expected2, 20f), expected2));
            c.Put("silence", Run(Timeline(Silence, expected2, 20f), expected2));
            c.Put("half", Run(Timeline(Half, expected2, 20f), expected2));
            c.Put("blips", Run(Timeline(Blips, expected2, 20f), expected2));
            // Steady -30 dB for 30 seconds of samples instead of 20, with no pauses at all.
            c.Put("steady_noise", Run(Timeline((t, e) => -30f, expected2, 30f), expected2));
            c.Expect(Run(Timeline(Silence, expected2, 20f), expected2) == OathMath.Verdict.Silent,
                "silence did not fail as silence");
            c.Expect(Run(Timeline(Blips, expected2, 20f), expected2) == OathMath.Verdict.Short,
                "noise blips did not fail");
            c.Expect(Run(Timeline((t, e) => -30f, expected2, 30f), expected2) == OathMath.Verdict.Noise,
                "steady noise did not fail");
        });

        yield return t.Run(S, "loudness and room", c =>
        {
            // The room calibrates the way the oath does: over the hum you stand in, never
            // below the threshold setting. A quiet room changes nothing.
            float threshold = Calibrated(Full);
            // Hum swings -40 ±3 dB, so the room floor sits near -37.
            float sopping = Calibrated(Hum);
            c.Put("threshold_quiet_room", threshold);
            c.Put("threshold_hum_room", sopping);
            c.Expect(Mathf.Approximately(threshold, -45f),
                "a quiet room moved the threshold off the sensitivity setting");
            c.Expect(sopping >= -33.5f && sopping > -37f,
                "a humming room did not raise the threshold over the hum");

            int louder, softer, yelled, idle, sopped;
            // The fake voices differ only in level: Full at -24, Quiet at -41, Shout at -18 dB,
            // all with the same pauses.
            float louderPower = Oath(Full, out louder);
            float softerPower = Oath(Quiet, out softer);
            float yelledPower = Oath(Shout, out yelled);
            // The share is thrown away; only the count matters, and it must be zero.
            Oath(Hum, out idle);
            float sopPower = Oath(HumSpeech, out sopped);
            // Stands in as a 10-point base bonus, so Boost 1.5 reads as 15 and Boost 1 as 10.
            const float might = 10f;
            c.Put("loud_lines", louder);
            c.Put("loud_power", might * OathMath.Boost(louderPower, 1f));
            c.Put("quiet_lines", softer);
            c.Put("quiet_power", might * OathMath.Boost(softerPower, 1f));
            c.Put("shout_lines", yelled);
            c.Put("shout_power", might * OathMath.Boost(yelledPower, 1f));
            c.Put("hum_lines", idle);
            c.Put("hum_speech_lines", sopped);
            c.Put("hum_speech_power", might * OathMath.Boost(sopPower, 1f));
            // A -24 dB voice must land between base and cap: above 13, so a Boost over 1.3.
            c.Expect(louder == 4 && might * OathMath.Boost(louderPower, 1f) > 13f,
                "loud speech did not pass with a bigger bonus");
            // -18 dB is expected to hit the cap exactly, 10 × 1.5 = 15.
            c.Expect(yelled == 4 && Mathf.Abs(might * OathMath.Boost(yelledPower, 1f) - 15f) < 0.01f,
                "a clear shout did not reach one and a half times the bonus");
            // -41 dB is just over the -45 threshold, so it passes every line but adds no shout
            // bonus.
            c.Expect(softer == 4 && Mathf.Abs(might * OathMath.Boost(softerPower, 1f) - might) < 0.01f,
                "quiet speech over the threshold did not pass with the base bonus");
            c.Expect(idle == 0, "room hum passed a line after calibration");
            c.Expect(sopped == 4, "speech over room hum did not pass after calibration");

            // With the shout bonus at 0 the boost stays plain; a shout's bonus maxes out at
            // half again as much, and the meter hints follow the level against the threshold.
            c.Expect(Mathf.Approximately(OathMath.Boost(1f, 0f), 1f)
                     && Mathf.Approximately(OathMath.Boost(5f, 3f), 1.5f),
                "the shout bonus is not off at 0 or capped at one and a half");
            // Hint depends on level against threshold and on how far the line has gone. -60 under
            // -45 asks for louder, -40 keeps going, -20 is good.
            c.Expect(OathMath.Advice(-60f, -45f, 0f) == OathMath.Hint.Louder
                     && OathMath.Advice(-40f, -45f, 0.2f) == OathMath.Hint.KeepGoing
                     && OathMath.Advice(-20f, -45f, 0.2f) == OathMath.Hint.Good,
                "the meter hints are wrong");
        });

        // Run while the switch is still in its default off state, before anything turns it on.
        yield return t.Run(S, "off means nothing happens", c => Off(c, p), 60f);

        // Everything else runs with the switch on, so turn it on now and bring it back off last.
        yield return Setting(true, null);

        yield return t.Run(S, "no microphone says so", c => NoMic(c, p), 30f);

        // Out loud, miss it, miss it twice, miss it three times: broken off, nothing kept.
        yield return t.Run(S, "fails then breaks off", c => Fails(c, p), 120f);

        // A room that never goes quiet passes nothing, however loud it goes.
        yield return t.Run(S, "noisy room stays quiet", c => Noisy(c, p), 60f);

        // Four lines said properly: a power bonus for minutes, Oathbound, the ring refilled, one oath a day.
        yield return t.Run(S, "full oath rewards", c => Reward(c, p), 120f);
        yield return t.Run(S, "once a day", c => Daily(c, p), 30f);

        // The switch goes back off last, and ending the oath ends the reward straight away.
        yield return t.Run(S, "turned off ends the reward", c => After(c, p), 60f);

        // Leaves no fake voice and no running oath behind for later suites.
        RingOath.Fake = null;
        RingOath.Stop();
    }

    private static IEnumerator Hearth(TestPilot.Check c, Player p)
    {
        PilotRings.EnsureRing(p, 2);
        // Rebuilt when the cached hearth is gone or its network view is no longer valid, for
        // example after a zone unload.
        bool fresh = _hearth == null || _hearth.GetComponent<ZNetView>() == null || !_hearth.GetComponent<ZNetView>().IsValid();
        if (fresh)
        {
            // _moved makes the move to the test spot happen only once per session.
            if (!_moved) { _moved = true; yield return PilotRingLooks.Open(c); }
            PilotRingLooks.Clear(p.transform.position, 25f);
            // Earlier hearths nearby are removed so Interact and the picker reach only the new
            // one.
            c.Put("old_hearths_cleared", PilotRings.ClearHearths(p));
            yield return new WaitForSeconds(1f);
            _hearth = PilotRings.BuildHearth(p, PilotKit.Ahead(3f));
            // Gives the new hearth time to spawn and register before it is used.
            yield return new WaitForSeconds(3f);
        }

        c.Expect(_hearth != null, "could not build a rune hearth");
    }

    /// <summary>Puts a player back where they have not sworn today and is not bound.</summary>
    private static void Forget(Player p)
    {
        if (p.m_customData != null)
            p.m_customData.Remove("mp_lr_oath_day");
        SEMan sman = ((Character)p).GetSEMan();
        // Both the status and the day key are cleared, so each run begins unbound and unsworn.
        if (RingOath.Oathbound != null && sman != null && sman.HaveStatusEffect(RingOath.Oathbound.NameHash()))
            sman.RemoveStatusEffect(RingOath.Oathbound.NameHash(), true);
    }

    /// <summary>The first row of the dedication picker, if one is open.</summary>
    private static string FirstRow()
    {
        GameObject panel = GameObject.Find("CysaRaLanternQuiz");
        Transform row = panel != null ? panel.transform.Find("mp_lantern_0") : null;
        UnityEngine.UI.Text text = row != null ? row.GetComponentInChildren<UnityEngine.UI.Text>() : null;
        // Empty when the picker is closed, which never equals the oath's row text.
        return text != null ? text.text : "";
    }

    private static IEnumerator Off(TestPilot.Check c, Player p)
    {
        yield return Setting(false, c);
        yield return Hearth(c, p);
        if (_hearth == null)
            yield break;

        Forget(p);
        RingOath.Fake = Full;

        // Code may call Begin directly, not through the panel.
        bool asked = RingOath.Begin(_hearth);
        c.Put("began_while_off", asked);
        c.Expect(!asked && !RingOath.Running, "the oath started with Ring oath off");

        // The panel still offers the other dedications, the oath is not among them, and
        // choosing one dedicates it with nothing of the oath.
        _hearth.Interact(p, false, true);
        yield return new WaitForSeconds(0.5f);
        string firstRow = FirstRow();
        c.Put("picker_first_row_off", firstRow);
        c.Expect(firstRow != Loc.T("ring_oath_pick"), "the picker offers the oath with Ring oath off");
        // Chooses another dedication, which must leave drain and power at 1.
        PilotRings.Click(8);
        yield return new WaitForSeconds(0.3f);
        c.Expect(Mathf.Approximately(RingOath.Drain, 1f) && Mathf.Approximately(RingOath.Might(p), 1f),
            "off still changes drain or power");
        RingOath.Fake = null;
    }

    private static IEnumerator NoMic(TestPilot.Check c, Player p)
    {
        yield return Hearth(c, p);
        Forget(p);
        // No fake voice, so Begin has to look at the real microphone state.
        RingOath.Fake = null;
        c.Put("proximity_voice", ProximityVoice.On);
        c.Put("oath_ready", ProximityVoice.OathReady());
        c.Put("devices", string.Join(", ", Microphone.devices));
        RingOath.LastSaid = null;

        bool began = RingOath.Begin(_hearth);
        c.Put("began", began);
        c.Put("said", RingOath.LastSaid);
        c.Expect(!began && RingOath.LastSaid == "ring_oath_need_mic",
            "with no microphone the oath said " + RingOath.LastSaid);

        // They mean Proximity voice, not some other microphone.
        yield return PilotKit.ServerCfg("6 - World", "Proximity voice", false, () => !ProximityVoice.On, c);
        RingOath.LastSaid = null;
        began = RingOath.Begin(_hearth);
        c.Put("said_voice_off", RingOath.LastSaid);
        c.Expect(!began && RingOath.LastSaid == "ring_oath_need_mic",
            "with Proximity voice off the oath said " + RingOath.LastSaid);
    }

    private static IEnumerator Wait(Func<bool> done, float most)
    {
        // Returns as soon as done is true, or after roughly the given seconds, counted as 0.1 s
        // per wait.
        for (float waited = 0f; waited < most && !done(); waited += 0.1f)
            yield return new WaitForSeconds(0.1f);
    }

    private static IEnumerator Fails(TestPilot.Check c, Player p)
    {
        yield return Hearth(c, p);
        Forget(p);
        LanternCharge.Fill(LanternRing.WornRing(p), LanternCharge.Full);
        // Leaves about 20 charge, so a wrongful refill after breaking off would be plain.
        LanternCharge.Spend(p, LanternCharge.Now(p) - 20f, false);
        float low = LanternCharge.Now(p);

        RingOath.Fake = Silence;

        // Using the hearth opens the dedication picker, with the oath offered first.
        _hearth.Interact(p, false, true);
        yield return new WaitForSeconds(0.5f);
        string firstRow = FirstRow();
        c.Put("picker_first_row", firstRow);
        c.Expect(firstRow == Loc.T("ring_oath_pick"), "the picker does not offer the oath first");

        // The first row is Swear the oath.
        PilotRings.Click(0);
        yield return new WaitForSeconds(0.5f);
        c.Expect(RingOath.Running, "picking Swear the oath did not start it");
        GameObject panel = GameObject.Find("CysaRaRingOath");
        string shown = "";
        if (panel != null)
            foreach (UnityEngine.UI.Text text in panel.GetComponentsInChildren<UnityEngine.UI.Text>())
                shown += text.text + " | ";
        c.Put("oath_panel", shown);
        c.Expect(panel != null && panel.activeInHierarchy && shown.Contains(Loc.T("ring_oath_red_1")),
            "the oath panel does not show the first line");
        yield return PilotDev5.Shot("ring_oath_line", c);

        // Silence is refused and asked again, and three failed tries in a row break it off.
        yield return Wait(() => RingOath.Fails >= 1, 15f);
        c.Put("silence_verdict", RingOath.LastVerdict);
        c.Put("silence_said", RingOath.LastSaid);
        c.Expect(RingOath.LastVerdict == OathMath.Verdict.Silent && RingOath.LastSaid == "ring_oath_silent",
            "silence was not refused with the silence message");
        c.Expect(RingOath.Running && RingOath.Step == 0, "silence did not leave the first line open for a retry");

        RingOath.Fake = Blips;
        yield return Wait(() => RingOath.Fails >= 2, 15f);
        c.Put("blips_verdict", RingOath.LastVerdict);
        c.Expect(RingOath.LastVerdict == OathMath.Verdict.Short && RingOath.LastSaid == "ring_oath_short",
            "noise blips were not refused");

        RingOath.Fake = Half;
        yield return Wait(() => RingOath.Fails >= 3, 15f);
        // A short extra wait lets the break-off finish after the third fail is counted.
        yield return new WaitForSeconds(0.3f);
        c.Put("half_verdict", RingOath.LastVerdict);
        c.Put("after_three", RingOath.LastSaid);
        c.Expect(RingOath.LastVerdict == OathMath.Verdict.Short, "half speech was not refused");
        c.Expect(!RingOath.Running && RingOath.LastSaid == "ring_oath_broken", "three misses did not break the oath off");
        // A broken oath must leave the day, the ring and the status exactly as they were.
        c.Expect(!RingOath.SwornToday(p), "a broken oath used up the day");
        c.Expect(Mathf.Abs(LanternCharge.Now(p) - low) < 0.5f, "a broken oath filled the ring");
        c.Expect(!RingOath.Bound(p), "a broken oath gave Oathbound");
        RingOath.Fake = null;
    }

    private static IEnumerator Noisy(TestPilot.Check c, Player p)
    {
        yield return Hearth(c, p);
        Forget(p);
        RingOath.Fake = Hum;
        bool began = RingOath.Begin(_hearth);
        c.Expect(began, "the oath did not start, said " + RingOath.LastSaid);

        // Calibration measures the room before the line opens.
        yield return Wait(() => !RingOath.Calibrating, 5f);
        // Gives the meter time to show hum levels against the lifted threshold.
        yield return new WaitForSeconds(0.6f);

        GameObject panel = GameObject.Find("CysaRaRingOath");
        Transform meter = panel != null ? panel.transform.Find("Meter") : null;
        RectTransform level = meter != null ? meter.Find("Level") as RectTransform : null;
        RectTransform mark = meter != null ? meter.Find("Mark") as RectTransform : null;
        c.Put("room_floor", RingOath.RoomFloor);
        c.Put("threshold_used", RingOath.ThresholdUsed);
        c.Put("level", RingOath.LevelNow);
        c.Put("hint", RingOath.HintNow);
        c.Put("meter_fill", level != null ? level.anchorMax.x : -1f);
        c.Put("meter_mark", mark != null ? mark.anchorMin.x : -1f);
        string shown = "";
        if (panel != null)
            foreach (UnityEngine.UI.Text text in panel.GetComponentsInChildren<UnityEngine.UI.Text>())
                shown += text.text + " | ";
        c.Put("oath_panel", shown);
        c.Expect(meter != null && level != null && mark != null, "the loudness meter is missing");
        // Hum is around -40 dB, so the calibrated threshold has to sit above it.
        c.Expect(RingOath.ThresholdUsed > -40f,
            "calibration did not lift the threshold over the room hum");
        c.Expect(RingOath.HintNow == OathMath.Hint.Louder && shown.Contains(Loc.T("ring_oath_louder")),
            "the meter does not ask for a louder voice over the hum");
        // Fill below the threshold mark means the hum reads as too quiet.
        c.Expect(level != null && mark != null && level.anchorMax.x < mark.anchorMin.x,
            "the meter shows the hum over the threshold mark");
        yield return PilotDev5.Shot("ring_oath_meter", c);

        // The hum alone never passes a line.
        yield return Wait(() => RingOath.Fails >= 1 || !RingOath.Running, 15f);
        c.Put("hum_verdict", RingOath.LastVerdict);
        c.Put("hum_running", RingOath.Running);
        c.Put("hum_step", RingOath.Step);
        c.Put("hum_said", RingOath.LastSaid);
        c.Put("hum_line_clock", RingOath.LineClock);
        c.Put("hum_fails", RingOath.Fails);
        c.Put("hearth_distance", _hearth != null ? Vector3.Distance(p.transform.position, _hearth.transform.position) : -1f);
        c.Expect(RingOath.Fails >= 1 && RingOath.Passed == 0 && RingOath.LastVerdict != OathMath.Verdict.Passed,
            "room hum passed a line");
        // Stopped by hand, since the hum would otherwise keep failing until the oath breaks off.
        RingOath.Stop();
        RingOath.Fake = null;
    }

    private static IEnumerator Reward(TestPilot.Check c, Player p)
    {
        yield return Hearth(c, p);
        Forget(p);

        // A short ring, so the refill is something rather than nothing.
        LanternCharge.Spend(p, LanternCharge.Now(p) - 15f, false);
        float low = LanternCharge.Now(p);
        // Power cost read before the reward, to check the 0.7 factor later.
        float cost = LanternPowers.CostTimes;
        c.Put("charge_before", low);

        // What a frame costs with nothing going on.
        List<float> idle = [];
        // 120 frames of baseline with nothing running, to compare against frames during the oath.
        for (int i = 0; i < 120; i++)
        {
            yield return null;
            idle.Add(Time.unscaledDeltaTime);
        }

        RingOath.Fake = Full;
        int swornBefore = RingOath.Sworn;
        bool began = RingOath.Begin(_hearth);
        c.Expect(began, "a full oath did not start, said " + RingOath.LastSaid);

        List<float> during = [];
        float waited = 0f;
        // Capped at 60 seconds so a stuck oath cannot hang the suite.
        while (RingOath.Running && waited < 60f)
        {
            yield return null;
            during.Add(Time.unscaledDeltaTime);
            waited += Time.unscaledDeltaTime;
        }

        c.Put("seconds", waited);
        c.Put("lines_passed", RingOath.Passed);
        c.Put("fails", RingOath.Fails);
        c.Put("frame_ms_idle_avg", Avg(idle) * 1000f);
        c.Put("frame_ms_oath_avg", Avg(during) * 1000f);
        c.Put("frame_ms_oath_worst", Most(during) * 1000f);
        c.Put("frame_ms_idle_worst", Most(idle) * 1000f);
        c.Expect(RingOath.Sworn == swornBefore + 1 && RingOath.Passed == 4 && RingOath.Fails == 0,
            "full speech did not pass all four lines");
        c.Expect(RingOath.LastSaid == "ring_oath_done", "no done message, said " + RingOath.LastSaid);

        yield return new WaitForSeconds(0.5f);
        yield return PilotDev5.Shot("ring_oath_done", c);

        // The refill.
        float high = LanternCharge.Now(p);
        c.Put("charge_after", high);
        c.Expect(high >= LanternCharge.Full - 0.5f, "the ring was not refilled, it holds " + high);

        // The reward: Oathbound for the configured minutes, 30% off drain, a 10-15% power bump.
        c.Expect(RingOath.Bound(p), "no Oathbound status");
        StatusEffect se = ((Character)p).GetSEMan().GetStatusEffect(RingOath.Oathbound.NameHash());
        c.Put("oathbound_ttl", se != null ? se.m_ttl : -1f);
        c.Expect(se != null && Mathf.Abs(se.m_ttl - RingOath.MinutesNow * 60f) < 1f, "Oathbound does not last the set minutes");
        // Expected power: 1 + 0.1 × Boost. A full shout gives Boost 1.5, so 1.15; base speech
        // gives 1.10. Above 1.13 means this loud oath earned a real part of the bonus.
        float might = 1f + 0.1f * OathMath.Boost(RingOath.ShoutShare, RingOath.ShoutNow);
        c.Put("drain", RingOath.Drain);
        c.Put("might", RingOath.Might(p));
        c.Put("cost_before", cost);
        c.Put("cost_after", LanternPowers.CostTimes);
        c.Put("shout_share", RingOath.ShoutShare);
        c.Put("threshold_used", RingOath.ThresholdUsed);
        // 0.7 is the 30 percent drain cut from the default DrainCutNow.
        c.Expect(Mathf.Abs(RingOath.Drain - 0.7f) < 0.001f && Mathf.Abs(RingOath.Might(p) - might) < 0.001f
                 && RingOath.Might(p) > 1.13f && RingOath.Might(p) <= 1.1501f,
            "Oathbound is not 30 percent less drain and a loud oath's 10 to 15 percent more power");
        c.Expect(Mathf.Abs(LanternPowers.CostTimes - cost * 0.7f) < 0.001f, "power cost did not drop while Oathbound");

        c.Put("day", RingOath.Today());
        c.Expect(RingOath.SwornToday(p), "the day was not recorded");
        RingOath.Fake = null;
    }

    private static float Avg(List<float> list)
    {
        float sum = 0f;
        foreach (float f in list) sum += f;
        // Empty list gives 0, not a division by zero.
        return list.Count > 0 ? sum / list.Count : 0f;
    }

    private static float Most(List<float> list)
    {
        // Starts at 0, so an empty list gives 0.
        float max = 0f;
        foreach (float f in list) max = Mathf.Max(max, f);
        return max;
    }

    private static IEnumerator Daily(TestPilot.Check c, Player p)
    {
        // Runs straight after Reward, so the day is already recorded as sworn.
        yield return Hearth(c, p);
        RingOath.Fake = Full;

        bool again = RingOath.Begin(_hearth);
        c.Put("again_said", RingOath.LastSaid);
        c.Expect(!again && RingOath.LastSaid == "ring_oath_today", "a second oath the same day was not refused");

        // A new day opens it again.
        p.m_customData["mp_lr_oath_day"] = (RingOath.Today() - 1).ToString(CultureInfo.InvariantCulture);
        bool next = RingOath.Begin(_hearth);
        c.Put("next_day_began", next);
        c.Expect(next && RingOath.Running, "the oath did not open again on a new day");
        // Only the reopening is tested; stopping keeps this from swearing a second reward.
        RingOath.Stop();

        // Back to sworn today.
        p.m_customData["mp_lr_oath_day"] = RingOath.Today().ToString(CultureInfo.InvariantCulture);
        RingOath.Fake = null;
    }

    private static IEnumerator After(TestPilot.Check c, Player p)
    {
        // Depends on Reward having just granted Oathbound.
        c.Expect(RingOath.Bound(p), "Oathbound was gone before the setting was turned off");
        yield return Setting(false, c);
        c.Put("drain_off", RingOath.Drain);
        c.Put("might_off", RingOath.Might(p));
        // Turning the switch off must end the reward at once, not when its time runs out.
        c.Expect(!RingOath.Bound(p) && Mathf.Approximately(RingOath.Drain, 1f) && Mathf.Approximately(RingOath.Might(p), 1f),
            "Oathbound still works with Ring oath off");
        Forget(p);
    }
}
