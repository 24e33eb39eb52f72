/*
 * Registers a test suite under the key "devgamepad" that tries each way the devcommands or host
 * cheat switch could be flipped without a real player click: console and chat calls, the
 * AdminTools sources, the radial menu's command line, synthetic UI submit and click events on the
 * panel's devcommands button, a replayed remap close sequence, and the host cheats call. Each
 * probe first forces Terminal.m_cheat off through Off, performs the action, records the flag with
 * Put and expects it still off. All runs the checks in a fixed order after PilotDev5.Day and a one
 * second wait. Panel and Remap are coroutines that yield frames so UI events and panel state
 * settle between steps.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CysaRa.Content
{
    // Checks that controller presses, binds, other mods and console lines never
    // switch devcommands or host cheats on.
    internal static class PilotDevGamepad
    {
        /// <summary>
        /// Keys the suite in TestPilot.Suites and is passed to every t.Run so each result is
        /// grouped under it.
        /// </summary>
        private const string S = "devgamepad";

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            yield return new WaitForSeconds(1f);
            yield return t.Run(S, "a key bind or another mod asking the console for devcommands leaves them off", Console);
            yield return t.Run(S, "the radial menu, custom keys, join commands and the command search never switch devcommands on", Sources);
            yield return t.Run(S, "gamepad A, Enter and a fake click on the devcommands button leave them off",
                c => Panel(c), 30f);
            yield return t.Run(S, "the settings close sequence of a remap mod leaves devcommands off",
                c => Remap(c), 30f);
            yield return t.Run(S, "a controller press on a panel cheat button does not turn host cheats on", CheatButton);
            // Turns cheats back on once the checks finish, since each of them left the flag forced
            // off.
            Terminal.m_cheat = true;
        }

        /// <summary>
        /// Each probe calls this first so a true left by an earlier step can neither hide nor fake
        /// a result.
        /// </summary>
        private static void Off()
        {
            Terminal.m_cheat = false;
        }

        // A bind style call, a plain call from code and a line with devcommands
        // after ; are each exercised.
        private static void Console(TestPilot.Check c)
        {
            // Expect is used as a guard here: with no console there is nothing to call, so the
            // failure is recorded and the check stops.
            if (!c.Expect(global::Console.instance != null, "no console"))
            {
                return;
            }
            Off();
            // Snapshot of the guard's refusal counter, so the final expectation counts only
            // refusals made during this check.
            int kept0 = AdminTools.DevKeptOff;

            // Silent, skipping the allowed check.
            global::Console.instance.TryRunCommand("devcommands", true, true);
            c.Put("after_bind_style_call", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "a bind style console call (silent, skip allowed check) turned devcommands on");

            // A plain call from code.
            Off();
            global::Console.instance.TryRunCommand("devcommands", false, false);
            c.Put("after_plain_call", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "a plain console call from code turned devcommands on");

            // A line with devcommands after ;.
            Off();
            global::Console.instance.TryRunCommand("god; devcommands", false, false);
            c.Put("after_split_line", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "devcommands hidden after ; turned them on");

            // The chat call runs only when a chat exists, so the refusal threshold below does not
            // depend on it.
            if (Chat.instance != null)
            {
                Off();
                Chat.instance.TryRunCommand("devcommands", false, false);
                c.Put("after_chat_call", Terminal.m_cheat);
                c.Expect(!Terminal.m_cheat, "a chat call from code turned devcommands on");
            }
            c.Put("kept_off_count", AdminTools.DevKeptOff - kept0);
            // The three console calls above must each add a refusal, so the difference must be at
            // least 3, or 4 when chat also ran.
            c.Expect(AdminTools.DevKeptOff - kept0 >= 3, "the console guard did not count its refusals");
        }

        // The other routes to the same switch: keys, join commands, the panel
        // and the radial menu.
        private static void Sources(TestPilot.Check c)
        {
            // Each source gets its own Off, so a leak is reported against the source that caused
            // it; the Put key becomes for example "after_key".
            foreach (AdminTools.Source s in new[] { AdminTools.Source.Key, AdminTools.Source.Join, AdminTools.Source.Panel })
            {
                Off();
                AdminTools.Execute("devcommands", s);
                c.Put("after_" + s.ToString().ToLowerInvariant(), Terminal.m_cheat);
                c.Expect(!Terminal.m_cheat, "devcommands turned on from " + s.ToString());
            }

            // The radial menu's command: line.
            Off();
            // Builds the entry the radial menu would make from a "command: devcommands" line; Run
            // may be null, hence the null-conditional invoke.
            RadialMenu.Entry entry = RadialMenu.ParseExtra("Radial menu extras", "Dev", "command: devcommands");
            c.Put("radial_entry_built", entry != null && entry.Run != null);
            if (entry != null)
            {
                entry.Run?.Invoke();
            }
            c.Put("after_radial_line", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "a radial button with command: devcommands turned them on");
        }

        private static IEnumerator Panel(TestPilot.Check c)
        {
            Off();
            // The two yielded frames give the panel time to build its Commands tab before the
            // button is looked up.
            AdminPanel.OpenCommandsForPilot();
            yield return null;
            yield return null;
            GameObject button = AdminPanel.DevButtonForPilot();
            c.Put("panel_open", AdminPanel.IsOpen);
            c.Put("dev_button_found", button != null);
            if (button == null)
            {
                // The panel is closed before leaving so it does not stay open for the checks that
                // follow.
                c.Skip("the devcommands button is not on the Commands tab here (not admin?)");
                AdminPanel.Close();
                yield break;
            }

            // What a controller leaves behind: the submit did not come from a mouse,
            // and nothing was really clicked, so this is the gamepad's A button.
            EventSystem events = EventSystem.current;
            if (events != null)
            {
                // Selecting the button mirrors controller navigation, where the selected object is
                // what receives submit.
                events.SetSelectedGameObject(button);
            }
            // A plain BaseEventData carries no pointer at all, which is what gamepad A or Enter
            // delivers.
            ExecuteEvents.Execute(button, new BaseEventData(events), ExecuteEvents.submitHandler);
            yield return null;
            c.Put("after_submit", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "gamepad A / Enter submit on the devcommands button turned them on");

            // The fake click: a synthetic event with no mouse button behind it.
            PointerEventData click = new PointerEventData(events)
            {
                button = PointerEventData.InputButton.Left,
                eligibleForClick = true,
                pointerPress = button
            };
            // The constructed PointerEventData claims a left button and click eligibility, but no
            // mouse input took place.
            ExecuteEvents.Execute(button, click, ExecuteEvents.pointerClickHandler);
            yield return null;
            c.Put("after_fake_click", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "a click with no real mouse button behind it turned devcommands on");

            // The same button object is kept and submitted to again after the close and one frame.
            AdminPanel.Close();
            yield return null;

            // A submit that comes after the panel closed changes nothing either.
            ExecuteEvents.Execute(button, new BaseEventData(events), ExecuteEvents.submitHandler);
            c.Put("after_submit_closed", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "a submit after the panel closed turned devcommands on");
        }

        // A remap mod's settings close sequence. Its library is looked for by
        // name, and the sequence is replayed by hand either way.
        private static IEnumerator Remap(TestPilot.Check c)
        {
            // Holds the name of the last loaded assembly whose name contains both "Zen" and
            // "ModLib", compared case-insensitively; it is only reported, and the sequence below
            // runs either way.
            string zen = null;
            foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // An assembly name can be null, so it falls back to empty before the searches.
                string n = a.GetName().Name ?? "";
                if (n.IndexOf("Zen", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && n.IndexOf("ModLib", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    zen = n;
                }
            }
            c.Put("zen_modlib", zen ?? "not installed here, the close sequence is replayed by hand");
            Off();
            AdminPanel.OpenCommandsForPilot();
            yield return null;
            GameObject button = AdminPanel.DevButtonForPilot();
            EventSystem events = EventSystem.current;
            if (events != null && button != null)
            {
                // Selecting before the close leaves the event system pointing at the button, the
                // state a settings close can leave behind.
                events.SetSelectedGameObject(button);
            }
            AdminPanel.Close();
            yield return null;
            // Submits to whatever is still selected after the close, if anything.
            if (events != null && events.currentSelectedGameObject != null)
            {
                ExecuteEvents.Execute(events.currentSelectedGameObject, new BaseEventData(events), ExecuteEvents.submitHandler);
            }
            // The steps after a remap close: a silent bind style console call and a Key source
            // execute, both of which must leave the flag off.
            global::Console.instance?.TryRunCommand("devcommands", true, true);
            AdminTools.Execute("devcommands", AdminTools.Source.Key);
            yield return null;
            c.Put("after_remap_close", Terminal.m_cheat);
            c.Expect(!Terminal.m_cheat, "the remap and settings close sequence turned devcommands on");
        }

        private static void CheatButton(TestPilot.Check c)
        {
            Off();
            c.Put("real_click_now", AdminPanel.RealClick());
            // RealClick is read once for the log and again for the call; with no mouse click
            // during a test the call is expected to return false and leave cheats off.
            bool said = AdminTools.HostCheats(null, AdminPanel.RealClick());
            c.Put("host_cheats_turned_on", said);
            c.Put("cheat_after", Terminal.m_cheat);
            c.Expect(!said && !Terminal.m_cheat, "a panel press with no real mouse click turned host cheats on");
        }
    }
}
