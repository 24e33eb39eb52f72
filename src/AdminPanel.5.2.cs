/*
 * Part of the admin panel covering three things: an "admintip" pilot test, the keepsake checklist
 * card, and the weather row. The test filters the settings tab to one setting, fakes a hover on a
 * setting card, checks that the help box text changes, and saves screenshots. The weather code
 * reads the installed weathers from EnvMan through reader fields that may be null, and ranks them
 * by wave strength. The chosen weather is applied with the console commands "env" and "resetenv",
 * and each change relabels the weather button from the weather now held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content;

internal static partial class AdminPanel
{
    internal static void RegisterPilot()
    {
        // Assigning through the indexer replaces any suite already stored under "admintip".
        TestPilot.Suites["admintip"] = PilotTip;
    }

    private static IEnumerator PilotTip(TestPilot t)
    {
        yield return t.Run("admintip", "the help box shows the hovered setting", c => PilotTipBody(c), AreaListReach);
        // Close runs only after the yielded Run has finished, so the panel stays open for the
        // whole check.
        Close();
    }

    private static IEnumerator PilotTipBody(TestPilot.Check c)
    {
        // These filter fields are set before Open so they are in place when the tab is built.
        _mod = OursWord;
        _settingSearch = "Compass";
        Open(Tab.Settings);
        // Real-time waits ignore Time.timeScale, so the test still advances while the game is
        // paused.
        yield return new WaitForSecondsRealtime(2f);
        if (!c.Expect(_panel != null && _entryList != null && _describe != null, "the settings tab did not open")) { yield break; }
        // Kept as the baseline that the hovered text is compared against.
        string before = _describe.text;
        Look card = null;
        foreach (Look l in _entryList.GetComponentsInChildren<Look>())
        {
            // Take the first setting card that has a hover.
            if (l.Enter != null && l.gameObject.name == "Setting") { card = l; break; }
        }
        if (!c.Expect(card != null, "no setting card to hover")) { yield break; }
        // The hover handler is called directly with no pointer event data.
        card.OnPointerEnter(null);
        yield return new WaitForSecondsRealtime(1f);
        c.Put("hint", before);
        c.Put("shown", _describe.text);
        c.Expect(_describe.text != before, "the help box did not change on hover");
        // A few screenshots so the tester can see the text on the board.
        string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
        Directory.CreateDirectory(dir);
        for (int i = 0; i < 3; i++)
        {
            // Waiting for the end of the frame lets the frame finish rendering before the capture.
            yield return new WaitForEndOfFrame();
            string shot = Path.Combine(dir, "admintip_" + i + ".png");
            // ScreenCapture is looked up by reflection; if the type or method is not found, the ?.
            // calls skip the capture, yet the path is still recorded.
            Type cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            cap?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { shot });
            c.Put("shot_" + i, shot);
            yield return new WaitForSecondsRealtime(1f);
        }
    }

    // The keepsake checklist.
    private static void VetrCard(Transform parent)
    {
        HashSet<string> mine = Vetr.Seen(Player.m_localPlayer);
        // The card is skipped only when the feature is off and nothing has been found yet; finds
        // made earlier still show it.
        if (!Vetr.On && mine.Count == 0) { return; }
        int have = 0;
        foreach (Vetr.Keepsake k in Vetr.All)
        {
            if (mine.Contains(k.Short)) { have++; }
        }
        StringBuilder body = new StringBuilder();
        // The header gets the found count and the total, for example 3 and 8.
        body.Append(Vetr.SeasonOn ? Loc.T("vetr_guide_on", have, Vetr.All.Length) : Loc.T("vetr_guide_off", have, Vetr.All.Length));
        foreach (Vetr.Keepsake k in Vetr.All)
        {
            bool found = mine.Contains(k.Short);
            string name = Loc.T("vetr_" + k.Token + "_name");
            body.Append('\n');
            // Found keepsakes get a green [x]; the rest get an empty box in the Muted colour.
            body.Append(found ? "<color=#9fd47a>[x] " + name + "</color>" : "<color=#" + ColorUtility.ToHtmlStringRGB(Muted) + ">[  ] " + name + "</color>");
        }
        body.Append('\n');
        body.Append(Vetr.Complete(mine) ? Loc.T("vetr_guide_done") : Loc.T("vetr_guide_trophy"));
        GuideCard(parent, Loc.T("vetr_guide_title"), body.ToString());
    }

    // The installed weathers read for the picker, with their wind read for the sort,
    // the biggest waves first. Names seen before are skipped. A failed read gives an
    // empty list.
    private static List<WeatherChoice> WeatherChoices()
    {
        List<WeatherChoice> choices = new List<WeatherChoice>();
        EnvMan env = EnvMan.instance;
        // A missing environment or list reader leaves envs null, which returns the empty list.
        List<EnvSetup> envs = env != null && WeatherList != null ? WeatherList(env) : null;
        if (envs == null || WeatherName == null)
        {
            return choices;
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (EnvSetup e in envs)
        {
            if (e == null)
            {
                continue;
            }
            string name = WeatherName(e);
            // seen.Add returns false for a repeated name, so the first weather with that name
            // wins.
            if (string.IsNullOrEmpty(name) || !seen.Add(name))
            {
                continue;
            }
            // A wind reader that is missing counts as zero.
            float low = WeatherWindLow != null ? WeatherWindLow(e) : 0f;
            float high = WeatherWindHigh != null ? WeatherWindHigh(e) : 0f;
            // The raw sum is only the tiebreak so two weathers a hair apart keep their real order.
            choices.Add(new WeatherChoice
            {
                Name = name,
                Waves = Mathf.Clamp(low, WindFloor, 1f) * 2f + Mathf.Clamp(high, WindFloor, 1f),
                Raw = Mathf.Min(low, 1000f) * 2f + Mathf.Min(high, 1000f)
            });
        }
        // The sort is descending by Waves, then descending by Raw, then ascending by ordinal name,
        // so the order is stable and choices[0] has the biggest waves.
        choices.Sort((a, b) =>
        {
            int byWaves = b.Waves.CompareTo(a.Waves);
            if (byWaves != 0) { return byWaves; }
            int byRaw = b.Raw.CompareTo(a.Raw);
            return byRaw != 0 ? byRaw : string.CompareOrdinal(a.Name, b.Name);
        });
        return choices;
    }

    internal static List<string> WeatherNames()
    {
        List<string> names = new List<string>();
        foreach (WeatherChoice w in WeatherChoices()) { names.Add(w.Name); }
        // This list drops the wave order and is re-sorted alphabetically, ignoring case.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    // The weather with the biggest waves. Blank when the environment list could not be read.
    private static string BiggestWaves()
    {
        List<WeatherChoice> choices = WeatherChoices();
        return choices.Count > 0 ? choices[0].Name : "";
    }

    private static string HeldWeather()
    {
        EnvMan env = EnvMan.instance;
        if (env == null || WeatherHeld == null) { return ""; }
        // A null held weather becomes "", which the label shows as the normal weather.
        return WeatherHeld(env) ?? "";
    }

    private static string WeatherLabel()
    {
        string held = HeldWeather();
        return Loc.T("panel_weather_pick", string.IsNullOrEmpty(held) ? Loc.T("panel_weather_normal") : held);
    }

    private static void RefreshWeather()
    {
        if (_weatherButton != null) { SetText(_weatherButton, WeatherLabel()); }
    }

    // Forces the world's weather with `env`, held until `resetenv` gives it back.
    private static void SetWeather(string name)
    {
        // If there is no name, no console, or no permission, the call returns without any message.
        if (string.IsNullOrEmpty(name) || Console.instance == null || !Allowed()) { return; }
        Run("env " + name);
        RefreshWeather();
        Say(Loc.T("panel_weather_set", name));
    }

    private static void ReleaseWeather()
    {
        if (Console.instance == null || !Allowed()) { return; }
        Run("resetenv");
        RefreshWeather();
        Say(Loc.T("panel_weather_released"));
    }

    // A dropdown of the weathers in the world, plus Release back to the real weather.
    // The button itself names what is held so the choice reads at a glance.
    private static void WeatherRow(Transform parent)
    {
        // This is read once when the row is built and is used only for the button label; the click
        // reads the list again.
        string biggest = BiggestWaves();
        RectTransform row = Row(parent, 40f);
        _weatherButton = MakeButton(row, WeatherLabel(), false, null, false);
        Sized(_weatherButton, 0f, 38f, 1f);
        _weatherButton.onClick.AddListener(() =>
        {
            List<WeatherChoice> all = WeatherChoices();
            if (all.Count == 0)
            {
                Say(Loc.T("panel_weather_none"));
                return;
            }
            List<string> choices = new List<string>();
            foreach (WeatherChoice w in all) { choices.Add(w.Name); }
            // The first name is kept so the picker can tag the biggest-waves entry.
            string top = choices[0];
            // The picker gets the held weather as the current choice, SetWeather as the callback,
            // and a formatter that tags only the top entry.
            ShowPicker((RectTransform)_weatherButton.transform, choices, HeldWeather(), SetWeather, delegate (string option)
            {
                return string.Equals(option, top, StringComparison.Ordinal) ? Loc.T("panel_weather_waves_tag", option) : option;
            });
        });
        // Blank when the list could not be read, and the dropdown alone covers it then.
        Sized(MakeButton(row, Loc.T("panel_weather_waves", string.IsNullOrEmpty(biggest) ? Loc.T("panel_weather_unknown") : biggest), false, () =>
        {
            // Reading again at click time follows the weathers installed now, not those seen when
            // the row was built.
            string best = BiggestWaves();
            if (string.IsNullOrEmpty(best))
            {
                Say(Loc.T("panel_weather_none"));
                return;
            }
            SetWeather(best);
        }, false), 0f, 38f, 1f);
        Sized(MakeButton(row, Loc.T("panel_weather_release"), false, ReleaseWeather, false), 0f, 38f, 1f);
    }
}
