/*
 * Runs three in-game self-checks on the admin panel as coroutines, and each one reports through a
 * TestPilot.Check with Expect, Put and Skip. PilotLeverPull pulls the Placing group's master lever
 * again and again on live config entries while preset storage points at a throwaway temp folder.
 * Afterwards it restores every saved value and confirms that the player's preset and lever files
 * kept their write times. PromoPanel and PilotWorldToolsGroup open the F9 panel, count or look up
 * its UI elements, and take screenshots. All three share the panel's static fields _panel,
 * _entryList, _scroller and _settingSearch.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

internal static partial class AdminPanel
{
    private static IEnumerator PilotLeverPull(TestPilot.Check c)
    {
        // When no network instance exists the condition is false, so the test still runs offline.
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            c.Skip("connected to someone else's server, so the pull test stays off");
            yield break;
        }

        var parts = LeverParts(PilotLeverGroup);
        // At least three switches are needed because the steps below address parts[0] and parts[2]
        // directly.
        if (!c.Expect(parts.Count >= 3, "the Placing group has fewer than 3 lever switches"))
            yield break;

        int keyCount = Plugin.Settings.Keys.Count;
        // Each switch's value is snapshotted by definition so the finally block can put it back
        // even if a step throws.
        var saved = parts.ToDictionary(p => p.Definition, p => p.Entry.GetSerializedValue());

        // The test must leave the player's own files alone, so remember when they were last written.
        string presetPath = PresetStorePath;
        string leverPath = LeverStorePath;
        // DateTime.MinValue marks a missing file, so the final comparison also catches the file
        // being created during the test.
        DateTime presetStamp = File.Exists(presetPath) ? File.GetLastWriteTimeUtc(presetPath) : DateTime.MinValue;
        DateTime leverStamp = File.Exists(leverPath) ? File.GetLastWriteTimeUtc(leverPath) : DateTime.MinValue;

        string scratchDir = Path.Combine(Path.GetTempPath(), "cysara-pilot-levers-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratchDir);
        // Both paths were read before this redirect, so they still name the player's real files;
        // the redirect is cleared first thing in finally.
        _presetStoreDir = scratchDir;
        try
        {
            // This leaves a known pattern: with three switches it is on, off, on.
            foreach (var part in parts)
                part.Entry.SetSerializedValue("false");
            parts[0].Entry.SetSerializedValue("true");
            parts[2].Entry.SetSerializedValue("true");

            // With some switches on, one pull should turn every one off, and the next pull should
            // bring back exactly the two that were on.
            PullLever(PilotLeverGroup, "pilot");
            c.Expect(LeverParts(PilotLeverGroup).All(p => !p.On), "pulling the lever off left a feature on");

            PullLever(PilotLeverGroup, "pilot");
            var restored = LeverParts(PilotLeverGroup);
            c.Put("restored", string.Join(",", restored.Where(p => p.On).Select(p => p.Definition.Key).ToArray()));
            c.Expect(restored[0].On && restored[2].On, "pulling the lever on did not bring back what was on");
            c.Expect(restored.Count(p => p.On) == 2, "pulling the lever on switched on more than was on before");

            // A second off/on round checks that the remembered choices survive being used once.
            PullLever(PilotLeverGroup, "pilot");
            PullLever(PilotLeverGroup, "pilot");
            c.Expect(LeverParts(PilotLeverGroup).Count(p => p.On) == 2, "a second round lost the choices");

            // Part 2 is switched off by hand while part 0 stays on, so off-then-on must restore
            // only part 0, giving a count of 1.
            parts[2].Entry.SetSerializedValue("false");
            PullLever(PilotLeverGroup, "pilot");
            PullLever(PilotLeverGroup, "pilot");
            c.Expect(LeverParts(PilotLeverGroup).Count(p => p.On) == 1 && LeverParts(PilotLeverGroup)[0].On,
                "a switch turned off by hand came back on with the lever");

            c.Expect(Plugin.Settings.Keys.Count == keyCount, "the lever added or removed a config key");
        }
        finally
        {
            _presetStoreDir = null;
            foreach (var pair in saved)
                Plugin.Settings[pair.Key].SetSerializedValue(pair.Value);
            // Save persists the restored values back to the config.
            Plugin.Settings.Save();
            try
            {
                // A failed cleanup of the temp folder is ignored so it cannot fail the check.
                Directory.Delete(scratchDir, true);
            }
            catch (Exception)
            {
            }
        }

        c.Expect((File.Exists(presetPath) ? File.GetLastWriteTimeUtc(presetPath) : DateTime.MinValue) == presetStamp,
            "the pull test wrote the player's own presets file");
        c.Expect((File.Exists(leverPath) ? File.GetLastWriteTimeUtc(leverPath) : DateTime.MinValue) == leverStamp,
            "the pull test wrote the player's own lever file");
        yield return null;
    }

    internal static IEnumerator PromoPanel(TestPilot.Check c, Func<string, TestPilot.Check, IEnumerator> capture)
    {
        // The mod filter is set and the search cleared before opening, so the first count covers
        // the unfiltered category view.
        _mod = OursWord;
        _settingSearch = "";
        Open(Tab.Settings);
        yield return new WaitForSecondsRealtime(2f);
        if (!c.Expect(_panel != null && _entryList != null, "the settings tab did not open"))
            yield break;

        // The true argument includes inactive objects, and only switches under a parent named
        // "Lever" count as category levers.
        int levers = _entryList.GetComponentsInChildren<SwitchLook>(true)
            .Count(s => s.transform.parent != null && s.transform.parent.name == "Lever");
        c.Put("category_levers", levers);
        yield return capture("11a_f9_category_levers", c);

        // Searching for the group's localized name narrows the list so that the "Setting" switches
        // counted next are that group's rows.
        _settingSearch = Loc.T(PilotLeverGroup);
        RefreshSettings(false);
        yield return new WaitForSecondsRealtime(1f);
        int switches = _entryList.GetComponentsInChildren<SwitchLook>(true)
            .Count(s => s.transform.parent != null && s.transform.parent.name == "Setting");
        c.Put("setting_switches", switches);
        yield return capture("11b_f9_switches", c);

        // The search is cleared and refreshed so the panel is not left filtered before it closes.
        _settingSearch = "";
        RefreshSettings(false);
        yield return new WaitForSecondsRealtime(0.5f);
        Close();
    }

    internal static IEnumerator PilotWorldToolsGroup(TestPilot.Check c)
    {
        Open(Tab.Commands);
        yield return new WaitForSecondsRealtime(2f);
        if (!c.Expect(_panel != null && _scroller != null, "the F9 commands tab opened"))
        {
            Close();
            yield break;
        }

        string title = Loc.T("panel_group_worldtools");
        Text[] texts = _panel.GetComponentsInChildren<Text>(true);
        // The heading is found by exact match on its localized text.
        Text header = texts.FirstOrDefault(t => t.text == title);
        if (!c.Expect(header != null, "the F9 commands tab has a heading called " + title))
        {
            Close();
            yield break;
        }

        var group = Groups.First(g => g.Key == "panel_group_worldtools");
        var missing = group.Value
            .Select(m => Loc.T(m.Label))
            .Where(label => !texts.Any(t => t.text == label))
            .ToList();
        // The count is reported as found over total, for example "5/6" when one label is missing.
        c.Put("buttons", (group.Value.Length - missing.Count).ToString() + "/" + group.Value.Length.ToString());
        c.Expect(missing.Count == 0, "every World tools button is in the group, missing: " + string.Join(", ", missing.ToArray()));

        // Scroll so the heading sits at the top of the view.
        Canvas.ForceUpdateCanvases();
        RectTransform content = _scroller.content;
        RectTransform view = _scroller.viewport != null ? _scroller.viewport : (RectTransform)_scroller.transform;
        var corners = new Vector3[4];
        header.rectTransform.GetWorldCorners(corners);
        // corners[1] is the heading's top-left corner, so offset is its distance below the
        // content's top edge.
        float offset = content.rect.yMax - content.InverseTransformPoint(corners[1]).y;
        // The minimum of 1 avoids dividing by zero when content fits in the view. Example: content
        // 1000, view 400 gives range 600; offset 308 gives (300/600) = 0.5, so the position is
        // 0.5, where 1 means top.
        float range = Mathf.Max(1f, content.rect.height - view.rect.height);
        _scroller.verticalNormalizedPosition = 1f - Mathf.Clamp01((offset - 8f) / range);
        yield return new WaitForSecondsRealtime(0.5f);

        header.rectTransform.GetWorldCorners(corners);
        var viewCorners = new Vector3[4];
        view.GetWorldCorners(viewCorners);
        // The heading counts as visible when its top and bottom lie within the viewport, allowing
        // one unit of slack.
        bool inView = corners[1].y <= viewCorners[1].y + 1f && corners[0].y >= viewCorners[0].y - 1f;
        c.Put("heading_in_view", inView);
        c.Expect(inView, "the World tools heading scrolls into view");

        string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
        Directory.CreateDirectory(dir);
        // Waiting for the end of the frame lets the capture see the fully rendered panel.
        yield return new WaitForEndOfFrame();
        string shot = Path.Combine(dir, "worldtools1126_f9.png");
        // The capture method is looked up by reflection, and the null-conditional calls skip the
        // shot if the module is absent.
        Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
            ?.GetMethod("CaptureScreenshot", new[] { typeof(string) })
            ?.Invoke(null, new object[] { shot });
        c.Put("shot", shot);
        yield return new WaitForSecondsRealtime(1.5f);
        Close();
    }
}
