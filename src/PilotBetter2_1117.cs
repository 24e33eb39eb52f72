using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Unlock pop ups bundled into one per kind with every entry still written to the log, unlock pop ups
// one by one with the setting off, and the map pin search on the big map.
internal static class PilotBetter2_1117
{
    /// <summary>
    /// Suite key, also the name of this suite's folder under shots.
    /// </summary>
    private const string S = "better2_1117";

    internal static void Register()
    {
        // Registering again under the same key replaces the earlier suite rather than adding a
        // second one.
        TestPilot.Suites[S] = Suite;
    }

    /// <summary>
    /// The three checks run in order; afterwards both settings go back to their off values so later
    /// suites start from the game's own behaviour.
    /// </summary>
    private static IEnumerator Suite(TestPilot t)
    {
        yield return t.Run(S, "unlock pop ups bundle into one per kind and still log every entry", c => Bundle(c), 60f);
        yield return t.Run(S, "unlock pop ups stay one by one as in the game", c => Plain(c), 60f);
        yield return t.Run(S, "map pin search keeps only matching pins and brings them all back", c => PinSearch(c), 60f);
        PilotKit.Cfg("1 - Quality of Life", "New unlock pop ups", "As in the game");
        PilotKit.Cfg("1 - Quality of Life", "Map pin search", false);
    }

    // How many unlock messages are waiting for their turn, as the game itself holds them.
    private static int Queued()
    {
        // -1 means the field could not be read as a collection, which no check here takes for
        // zero.
        return Traverse.Create(MessageHud.instance).Field("m_unlockMsgQueue").GetValue() is System.Collections.ICollection q ? q.Count : -1;
    }

    private static int Logged()
    {
        return Traverse.Create(MessageHud.instance).Field("m_messageLog").GetValue() is System.Collections.ICollection l ? l.Count : -1;
    }

    // The titles and descriptions of the pop ups on screen, from the game's own pool.
    private static System.Collections.Generic.List<string> Titles()
    {
        var names = new System.Collections.Generic.List<string>();
        if (Traverse.Create(MessageHud.instance).Field("m_unlockMessages").GetValue() is not System.Collections.Generic.List<GameObject> pool)
        {
            return names;
        }

        foreach (var message in pool)
        {
            if (message == null)
            {
                continue;
            }

            var title = message.transform.Find("UnlockMessage/UnlockTitle");
            var desc = message.transform.Find("UnlockMessage/UnlockDescription");
            // A pop up missing its title or description shows "?" in that half, so the entry still
            // counts toward the total.
            names.Add((title != null ? title.GetComponent<TMPro.TMP_Text>()?.text : "?") + " / "
                + (desc != null ? desc.GetComponent<TMPro.TMP_Text>()?.text : "?"));
        }

        return names;
    }

    // Wait until none are left.
    private static IEnumerator WaitForSlots()
    {
        // Gives up after 40 waits of half a second, about 20 seconds, and then goes on even if pop
        // ups remain.
        for (var i = 0; i < 40 && (Queued() > 0 || Titles().Count > 0); i++)
        {
            yield return new WaitForSeconds(0.5f);
        }
    }

    // Six wooden pieces and wood arrive. The game would show seven pop ups, one after the other.
    private static IEnumerator Bundle(TestPilot.Check c)
    {
        PilotKit.Cfg("1 - Quality of Life", "New unlock pop ups", "Bundle together");
        // Pop ups left over from earlier would shift the counts, so the test waits for the screen
        // to clear first.
        yield return WaitForSlots();

        var hud = MessageHud.instance;
        // Counts are taken as differences from here, so entries already in the log or queue do not
        // matter.
        var logBefore = Logged();
        var queuedBefore = Queued();
        string[] pieces = { "$piece_woodwall", "$piece_wooddoor", "$piece_woodfloor1", "$piece_woodstair", "$piece_woodroof", "$piece_woodpole" };
        foreach (var piece in pieces)
        {
            hud.QueueUnlockMsg(null, "$msg_newpiece", piece);
        }

        // One item after six pieces gives two kinds: a group of six and a group of one.
        hud.QueueUnlockMsg(null, "$msg_newitem", "$item_wood");

        // Read in the same frame as the calls, before any frame could release them to the game's
        // queue.
        c.Put("queued_right_after", Queued() - queuedBefore);
        c.Put("waiting_groups", UnlockPopups.WaitingCount);

        // Nothing may have been handed to the game's own queue yet.
        c.Expect(Queued() - queuedBefore == 0, "the pop ups went straight into the game's queue");
        c.Expect(UnlockPopups.WaitingCount == 2, "they were not gathered into two kinds");

        var bundledBefore = UnlockPopups.Bundled;
        // Gives the bundled groups time to reach the screen.
        yield return new WaitForSeconds(2.5f);
        var titles = Titles();
        c.Put("shown", string.Join(" | ", titles.ToArray()));
        c.Put("log_added", Logged() - logBefore);
        c.Put("bundled", UnlockPopups.Bundled - bundledBefore);

        // Every entry was still written to the message log, where the player can read it.
        c.Expect(Logged() - logBefore == 7, "the log did not get every entry");
        c.Expect(UnlockPopups.Bundled - bundledBefore == 6, "the six pieces were not bundled");

        var sawBundle = false;
        var kept = false;
        foreach (var title in titles)
        {
            // The bundle title carries its count, here "(6)".
            sawBundle |= title.Contains("(6)");
            // Trimmed because the localized text may carry padding that the title does not.
            kept |= title.Contains(Loc.T("rest_unlock_bundle_more", "", 2).Trim());
        }

        c.Expect(sawBundle, "no pop up says (6)");
        c.Expect(kept, "the bundle does not say how many more");
        c.Expect(titles.Count == 2, "expected two pop ups on screen, saw " + titles.Count);
    }

    // Three pieces with the setting at the game's own value. Each goes straight to the game's queue.
    private static IEnumerator Plain(TestPilot.Check c)
    {
        PilotKit.Cfg("1 - Quality of Life", "New unlock pop ups", "As in the game");
        yield return WaitForSlots();

        var hud = MessageHud.instance;
        var queuedBefore = Queued();
        hud.QueueUnlockMsg(null, "$msg_newpiece", "$piece_woodwall");
        hud.QueueUnlockMsg(null, "$msg_newpiece", "$piece_wooddoor");
        hud.QueueUnlockMsg(null, "$msg_newpiece", "$piece_woodfloor1");

        c.Put("queued_right_after", Queued() - queuedBefore);
        c.Put("waiting_groups", UnlockPopups.WaitingCount);

        // With bundling off, each of the three calls reaches the game's queue at once.
        c.Expect(Queued() - queuedBefore == 3, "the game's own queue did not get all three");
        c.Expect(UnlockPopups.WaitingCount == 0, "something was held back with bundling off");
        yield return new WaitForSeconds(1f);
    }

    private static bool Visible(Minimap.PinData pin)
    {
        return pin != null && pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf;
    }

    // Big map, three pins: two that name copper, one tin.
    // The copper pair must stay up, the tin pin must go, and clearing brings the tin pin back.
    private static IEnumerator PinSearch(TestPilot.Check c)
    {
        var map = Minimap.instance;
        var ground = PilotKit.Me.transform.position;
        // Pins sit 250 units from the player in three directions so each has its own place on the
        // big map.
        var deep = map.AddPin(ground + new Vector3(250f, 0f, 0f), Minimap.PinType.Icon0, "Copper deep", true, false, 0, default);
        // Lower case "copper" here versus "Copper" above checks that the search ignores case.
        var hill = map.AddPin(ground + new Vector3(-250f, 0f, 0f), Minimap.PinType.Icon1, "copper hill", true, false, 0, default);
        var river = map.AddPin(ground + new Vector3(0f, 0f, 250f), Minimap.PinType.Icon2, "Tin by the river", true, false, 0, default);
        // Makes the map rebuild its pin icons so the new pins get UI elements that Visible can
        // read.
        Traverse.Create(map).Field("m_pinUpdateRequired").SetValue(true);

        // Off: the box stays away.
        PilotKit.Cfg("1 - Quality of Life", "Map pin search", false);
        map.SetMapMode(Minimap.MapMode.Large);
        yield return new WaitForSeconds(1.5f);
        var box = GameObject.Find("CysaRaMapPinSearch");
        c.Put("box_with_setting_off", box != null && box.activeInHierarchy);
        c.Expect(box == null || !box.activeInHierarchy, "the search box shows with the setting off");

        PilotKit.Cfg("1 - Quality of Life", "Map pin search", true);
        yield return new WaitForSeconds(1f);
        box = GameObject.Find("CysaRaMapPinSearch");
        c.Put("box_with_setting_on", box != null && box.activeInHierarchy);
        // Without the box there is nothing to type into; the map is closed before bailing out.
        if (!c.Expect(box != null && box.activeInHierarchy, "no search box on the big map"))
        {
            map.SetMapMode(Minimap.MapMode.Small);
            yield break;
        }

        var beforeDeep = Visible(deep);
        var beforeHill = Visible(hill);
        var beforeRiver = Visible(river);
        c.Put("visible_before", beforeDeep + "," + beforeHill + "," + beforeRiver);
        // Only one copper pin has to be on screen, since the two sit on opposite sides and one may
        // fall outside the view.
        c.Expect(beforeRiver && (beforeDeep || beforeHill), "the test pins are not on screen to begin with");

        var field = box.GetComponent<TMPro.TMP_InputField>();
        field.text = "copper";
        yield return new WaitForSeconds(1f);
        c.Put("hides", MapPinSearch.Hides(deep) + "," + MapPinSearch.Hides(hill) + "," + MapPinSearch.Hides(river));
        c.Put("visible_while_searching", Visible(deep) + "," + Visible(hill) + "," + Visible(river));
        // The copper pins are compared with their own earlier state rather than required to show,
        // since one may have been off screen.
        c.Expect(Visible(deep) == beforeDeep && Visible(hill) == beforeHill, "a copper pin changed while searching copper");
        c.Expect(!Visible(river), "the tin pin stayed while searching copper");
        yield return Snap("pin_search");

        field.text = "";
        yield return new WaitForSeconds(1f);
        c.Put("visible_after_clear", Visible(deep) + "," + Visible(hill) + "," + Visible(river));
        c.Expect(Visible(river) == beforeRiver && Visible(deep) == beforeDeep && Visible(hill) == beforeHill, "the pins did not all come back after clearing");

        // Typing while it is on screen, then closing the map, so the search does not follow the next map.
        field.text = "tin";
        yield return new WaitForSeconds(0.5f);
        // Closing the map with "tin" still typed must clear the search.
        map.SetMapMode(Minimap.MapMode.Small);
        yield return new WaitForSeconds(0.5f);
        c.Put("needle_after_close", MapPinSearch.Needle);
        c.Expect(MapPinSearch.Needle.Length == 0, "the search stayed after closing the map");

        // The pins are removed only when every step ran; an early exit above leaves them on the
        // map.
        map.RemovePin(deep);
        map.RemovePin(hill);
        map.RemovePin(river);
    }

    // The whole screen, written to a shots folder two levels above the test output.
    private static IEnumerator Snap(string name)
    {
        // Waits for the end of the frame so the rendered frame is complete.
        yield return new WaitForEndOfFrame();
        var dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
        System.IO.Directory.CreateDirectory(dir);
        // Looked up by name so this builds without a reference to the screen capture module; when
        // it is missing, no shot is taken.
        var capture = System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
        capture?.GetMethod("CaptureScreenshot", new System.Type[] { typeof(string) })?.Invoke(null, new object[] { System.IO.Path.Combine(dir, name + ".png") });
        // Real time, so the wait still ends while the game's time scale is changed.
        yield return new WaitForSecondsRealtime(.8f);
    }
}
